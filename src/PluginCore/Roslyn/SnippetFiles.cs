using System.IO;

namespace SelleLix.PluginCore.Roslyn;

/// <summary>
/// The snippet's <c>files</c>: file access the user approves. Each call validates its path, asks the
/// user (unless a folder was allowed for this run), and only then touches the disk.
/// </summary>
public sealed class SnippetFiles
{
    private readonly Func<FileAccessRequest, FileAccessDecision> _ask;
    private readonly List<(string Folder, FileAccessKind Kind)> _allowedFolders = new();

    public SnippetFiles(Func<FileAccessRequest, FileAccessDecision> ask) => _ask = ask;

    public string ReadAllText(string path)
    {
        var full = Normalize(path, nameof(path), FileAccessKind.Read);
        Ask(new FileAccessRequest(FileAccessKind.Read, "read a file", new[] { full }, ParentOf(full)));
        return File.ReadAllText(full);
    }

    public void WriteAllText(string path, string text)
    {
        var full = Normalize(path, nameof(path), FileAccessKind.Write);
        Ask(WriteRequest(full, File.Exists(full), $"write {(text ?? "").Length:N0} characters of text"));
        File.WriteAllText(full, text ?? "");
    }

    public string[] ListFiles(string folder)
    {
        var full = Normalize(folder, nameof(folder), FileAccessKind.Read);
        Ask(new FileAccessRequest(FileAccessKind.Read, "list the files in a folder", new[] { full }, full));
        return Directory.GetFiles(full);
    }

    public void CreateFolder(string folder)
    {
        var full = Normalize(folder, nameof(folder), FileAccessKind.Write);
        Ask(new FileAccessRequest(FileAccessKind.Write, "create a folder", new[] { full }, ParentOf(full)));
        Directory.CreateDirectory(full);
    }

    /// <summary>
    /// Passes without asking inside a folder the user allowed for this run (for this kind of access);
    /// otherwise asks, with the snippet's time budget paused while the user thinks. Deny throws
    /// <see cref="FileAccessDeniedException"/>.
    /// </summary>
    internal void Ask(FileAccessRequest request)
    {
        if (request.Paths.Count > 0 && request.Paths.All(p => _allowedFolders.Any(a => a.Kind == request.Kind && SnippetPaths.IsInside(p, a.Folder))))
            return;

        FileAccessDecision decision;
        using (LoopGuard.Suspend())
            decision = _ask(request);

        switch (decision)
        {
            case FileAccessDecision.AllowOnce:
                return;
            case FileAccessDecision.AllowFolderForRun when !string.IsNullOrEmpty(request.Folder):
                _allowedFolders.Add((request.Folder, request.Kind));
                return;
            case FileAccessDecision.AllowFolderForRun:
                return;
            default:
                throw new FileAccessDeniedException(
                    $"The user denied {request.Kind.ToString().ToLowerInvariant()} access to {string.Join(", ", request.Paths)} ({request.Operation}). " +
                    "Do not retry it; tell the user what the file was needed for.");
        }
    }

    /// <summary>The validated full path, or an ArgumentException naming the argument and why.</summary>
    internal static string Normalize(string path, string argName, FileAccessKind kind)
    {
        var check = SnippetPaths.Validate(path, kind);
        if (!check.Allowed)
            throw new ArgumentException($"{argName}: {check.Reason}.", argName);
        return check.FullPath!;
    }

    internal static string ParentOf(string path) => Path.GetDirectoryName(path) ?? path;

    /// <summary>A Write request that says whether an existing file is replaced.</summary>
    internal static FileAccessRequest WriteRequest(string? fullPath, bool existed, string description) =>
        new(FileAccessKind.Write,
            description + (existed ? " (replaces the existing file)" : " (a new file)"),
            new[] { fullPath ?? "" }, ParentOf(fullPath ?? ""));
}
