using Microsoft.CodeAnalysis;

namespace SelleLix.PluginCore.Roslyn;

/// <summary>
/// What the snippet sandbox admits: whole namespaces (by exact name), per-type member rules, refused
/// parameter types, and the host's own checks and member classification.
/// </summary>
public sealed class SandboxPolicy
{
    /// <summary>Appended to file-access refusals: how the snippet may get at files instead.</summary>
    public string FileAccessHint { get; set; } = "";

    /// <summary>Exact namespace names: <c>System</c> does not admit <c>System.IO</c>.</summary>
    public ISet<string> AllowedNamespaces { get; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Keyed by full metadata name (<c>System.Progress`1</c>, nested <c>Outer+Inner</c>).</summary>
    public IDictionary<string, TypeRule> TypeRules { get; } = new Dictionary<string, TypeRule>(StringComparer.Ordinal);

    /// <summary>Parameter types (full metadata name) that refuse any member taking them, with the reason.</summary>
    public IDictionary<string, string> RefusedParameterTypes { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

    public Func<string, SafetyResult?>? CheckSource { get; set; }
    public Func<IOperation, HostMemberClassification?>? ClassifyOperation { get; set; }
    public Func<ISymbol, HostMemberClassification?>? ClassifyMember { get; set; }

    /// <summary>The rule of the type's original definition, or null when it has none.</summary>
    public TypeRule? RuleFor(INamedTypeSymbol type) =>
        TypeRules.TryGetValue(SymbolNames.FullMetadataName(type.OriginalDefinition), out var rule) ? rule : null;

    public bool IsNamespaceAllowed(string ns) => AllowedNamespaces.Contains(ns ?? "");

    /// <summary>Whether the type carries <see cref="ScriptSurfaceAttribute"/>.</summary>
    public static bool IsScriptSurface(INamedTypeSymbol type) =>
        type.OriginalDefinition.GetAttributes().Any(a => a.AttributeClass != null
            && SymbolNames.FullMetadataName(a.AttributeClass) == typeof(ScriptSurfaceAttribute).FullName);
}
