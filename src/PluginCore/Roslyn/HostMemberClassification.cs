namespace SelleLix.PluginCore.Roslyn;

/// <summary>How the host sorts a member a snippet uses, with the short label the user is shown.</summary>
public sealed class HostMemberClassification
{
    public HostMemberClassification(HostMemberKind kind, string label)
    {
        Kind = kind;
        Label = label;
    }

    public HostMemberKind Kind { get; }
    public string Label { get; }
}
