namespace SelleLix.PluginCore.Roslyn;

/// <summary>One file access a snippet asks the user for.</summary>
public sealed class FileAccessRequest
{
    public FileAccessRequest(FileAccessKind kind, string operation, string[] paths, string folder)
    {
        Kind = kind;
        Operation = operation;
        Paths = paths;
        Folder = folder;
    }

    public FileAccessKind Kind { get; }

    /// <summary>What the snippet does, in words the user reads.</summary>
    public string Operation { get; }

    public IReadOnlyList<string> Paths { get; }

    /// <summary>The folder "allow this folder for this run" would cover; empty when none.</summary>
    public string Folder { get; }
}
