using System;
using System.Runtime.Loader;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;

namespace SelleLix.PluginCore.Roslyn;

/// <summary>One result for every consumer: the ScriptOptions that compiled it and the Compilation
/// that was analysed are the same object, and the analysed graph is the globals instance's own
/// run-time type rather than the type name the snippet wrote.</summary>
public sealed class CheckedSnippet
{
    internal CheckedSnippet(string code, ScriptOptions options, Type globalsType, SandboxPolicy policy,
        Script<object> script, System.Collections.Immutable.ImmutableArray<Diagnostic> errors, SafetyResult safety)
    {
        Code = code;
        Options = options;
        GlobalsType = globalsType;
        Policy = policy;
        Script = script;
        Errors = errors;
        Safety = safety;
    }

    internal string Code { get; }
    internal ScriptOptions Options { get; }
    internal Type GlobalsType { get; }
    internal SandboxPolicy Policy { get; }

    public Script<object> Script { get; }
    public System.Collections.Immutable.ImmutableArray<Diagnostic> Errors { get; }
    public SafetyResult Safety { get; }

    /// <summary>
    /// The cache is keyed on all four inputs. Code is compared ordinally, and globals type by Type
    /// equality. Options and policy are compared by reference, so a new but equal ScriptOptions or
    /// SandboxPolicy instance is a miss and forces a fresh compile.
    /// </summary>
    internal bool Matches(string code, ScriptOptions options, Type globalsType, SandboxPolicy policy)
    {
        return string.Equals(Code, code, StringComparison.Ordinal)
            && ReferenceEquals(Options, options)
            && GlobalsType == globalsType
            && ReferenceEquals(Policy, policy);
    }
}
