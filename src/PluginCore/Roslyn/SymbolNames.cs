using Microsoft.CodeAnalysis;

namespace SelleLix.PluginCore.Roslyn;

/// <summary>The names the sandbox matches rules on and shows to the assistant.</summary>
public static class SymbolNames
{
    private static readonly SymbolDisplayFormat TypeFormat = new(
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters);

    /// <summary>The namespace-qualified member the snippet used, e.g. <c>System.IO.File.ReadAllText</c>
    /// (a constructor is <c>new System.IO.FileInfo</c>).</summary>
    public static string Display(ISymbol symbol)
    {
        var owner = symbol.ContainingType;
        if (owner == null) return symbol.ToDisplayString(TypeFormat);
        var type = owner.OriginalDefinition.ToDisplayString(TypeFormat);
        return symbol is IMethodSymbol { MethodKind: MethodKind.Constructor } ? "new " + type : type + "." + symbol.Name;
    }

    /// <summary>The type's namespace, empty for the global namespace.</summary>
    public static string NamespaceOf(INamedTypeSymbol type) =>
        type.ContainingNamespace == null || type.ContainingNamespace.IsGlobalNamespace ? "" : type.ContainingNamespace.ToDisplayString();

    /// <summary>The name reflection gives the type: <c>System.Progress`1</c>, nested <c>Outer+Inner</c>.</summary>
    public static string FullMetadataName(INamedTypeSymbol type)
    {
        var name = type.MetadataName;
        for (var outer = type.ContainingType; outer != null; outer = outer.ContainingType)
            name = outer.MetadataName + "+" + name;
        var ns = NamespaceOf(type);
        return ns.Length == 0 ? name : ns + "." + name;
    }
}
