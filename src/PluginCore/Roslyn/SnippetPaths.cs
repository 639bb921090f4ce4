using System.IO;

namespace SelleLix.PluginCore.Roslyn;

/// <summary>The path rules of snippet file access, checked before the user is asked.</summary>
public static class SnippetPaths
{
    private static readonly string[] ProgramExtensions =
        { ".exe", ".dll", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".msi", ".com", ".scr" };

    /// <summary>
    /// The path must be absolute; it is normalised. A write or delete is refused for program files
    /// and inside the add-in's own folder.
    /// </summary>
    public static PathValidation Validate(string path, FileAccessKind access)
    {
        if (string.IsNullOrWhiteSpace(path))
            return new(false, "no path was given", null);
        string full;
        try
        {
            if (!Path.IsPathFullyQualified(path))
                return new(false, $"'{path}' is not an absolute path; give the full path, starting from the drive", null);
            full = Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            return new(false, $"'{path}' is not a valid path ({ex.Message})", null);
        }

        if (access != FileAccessKind.Read)
        {
            if (ProgramExtensions.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase))
                return new(false, $"program files ({string.Join(" ", ProgramExtensions)}) may not be written or deleted", full);
            var own = Path.GetDirectoryName(typeof(SnippetPaths).Assembly.Location);
            if (!string.IsNullOrEmpty(own) && IsInside(full, own))
                return new(false, "the add-in's own folder may not be written to", full);
        }
        return new(true, null, full);
    }

    /// <summary>Rooted on a local drive, not a network (UNC) path.</summary>
    public static bool OnLocalDisk(string? path) =>
        !string.IsNullOrEmpty(path) && Path.IsPathFullyQualified(path)
        && !path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith("//", StringComparison.Ordinal);

    /// <summary>Whether <paramref name="fullPath"/> is <paramref name="folder"/> or lies below it.</summary>
    internal static bool IsInside(string fullPath, string folder)
    {
        folder = Path.TrimEndingDirectorySeparator(folder);
        return string.Equals(fullPath, folder, StringComparison.OrdinalIgnoreCase)
            || fullPath.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
