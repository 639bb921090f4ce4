namespace SelleLix.PluginCore.Roslyn;

/// <summary>Which members of one type snippets may use (constructors are <c>.ctor</c>).</summary>
public sealed class TypeRule
{
    private readonly bool _onlyListed;
    private readonly HashSet<string> _members;

    private TypeRule(bool onlyListed, string[] members, bool allowsInheritance)
    {
        _onlyListed = onlyListed;
        _members = new HashSet<string>(members, StringComparer.Ordinal);
        AllowsInheritance = allowsInheritance;
    }

    public static TypeRule DenyAll { get; } = new(true, Array.Empty<string>(), false);
    public static TypeRule AllowAll { get; } = new(false, Array.Empty<string>(), true);
    public static TypeRule Only(params string[] members) => new(true, members, false);
    public static TypeRule AllExcept(params string[] members) => new(false, members, false);

    public bool Allows(string memberName) => _members.Contains(memberName) == _onlyListed;

    /// <summary>Whether a snippet may derive from the type: only when every member is allowed.</summary>
    public bool AllowsInheritance { get; }
}
