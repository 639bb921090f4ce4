using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace SelleLix.PluginCore.Roslyn;

/// <summary>
/// Compiles and safety-checks snippets, keeping the last result so the run takes the very result
/// the bridge checked (on the UI thread) instead of compiling again on AutoCAD's thread.
/// </summary>
public sealed class SnippetChecker
{
    private readonly object _gate = new();
    private CheckedSnippet? _kept;

    /// <summary>Checks the snippet and keeps the result for a later <see cref="Take"/>.</summary>
    public CheckedSnippet Check(string code, ScriptOptions options, Type globalsType, SandboxPolicy policy)
    {
        var result = Compute(code, options, globalsType, policy);
        lock (_gate) _kept = result;
        return result;
    }

    /// <summary>Hands over the kept result when it was checked with the same code, options,
    /// globals type and policy; otherwise checks afresh.</summary>
    public CheckedSnippet Take(string code, ScriptOptions options, Type globalsType, SandboxPolicy policy)
    {
        lock (_gate)
        {
            if (_kept != null && _kept.Matches(code, options, globalsType, policy))
            {
                var kept = _kept;
                _kept = null;
                return kept;
            }
        }
        return Compute(code, options, globalsType, policy);
    }

    private static CheckedSnippet Compute(string code, ScriptOptions options, Type globalsType, SandboxPolicy policy)
    {
        // Refused by source (directives, host checks): nothing is compiled.
        var refused = SemanticSafetyAnalyzer.CheckSource(code, policy);
        if (refused != null)
            return new CheckedSnippet(code, options, globalsType, policy, null!, ImmutableArray<Diagnostic>.Empty, refused);

        var script = CSharpScript.Create<object>(code, options, globalsType);
        var errors = script.Compile().Where(d => d.Severity == DiagnosticSeverity.Error).ToImmutableArray();
        if (errors.Length > 0)
            return new CheckedSnippet(code, options, globalsType, policy, script, errors, null!);

        return new CheckedSnippet(code, options, globalsType, policy, script, errors,
            SemanticSafetyAnalyzer.Check(script.GetCompilation(), policy));
    }
}
