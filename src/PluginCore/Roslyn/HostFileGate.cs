using System.IO;

namespace SelleLix.PluginCore.Roslyn;

/// <summary>
/// The host's wiring into the shared file-access gate: every file a host operation reads or
/// writes on a snippet's behalf is validated and put to the user before it is touched.
/// </summary>
internal sealed class HostFileGate
{
    private readonly SnippetFiles _files;

    internal HostFileGate(SnippetFiles files) => _files = files;

    /// <summary>
    /// Validates <paramref name="path"/> and its extension, then asks the user for read access
    /// to that one file.
    /// </summary>
    public string ApproveRead(string path, string argName, string operation, IReadOnlyCollection<string> extensions)
    {
        var full = Check(path, argName, FileAccessKind.Read, extensions);
        // The prompt names the normalised full path, not the caller's raw argument.
        _files.Ask(new FileAccessRequest(FileAccessKind.Read, operation, new[] { full }, SnippetFiles.ParentOf(full)));
        return full;
    }

    /// <summary>Validates an output path and the existence of its folder, without asking.</summary>
    public string CheckOutput(string path, string argName, IReadOnlyCollection<string> extensions)
    {
        var full = Check(path, argName, FileAccessKind.Write, extensions);

        var parent = SnippetFiles.ParentOf(full);
        // The folder check applies only to local-disk paths; other paths skip it.
        if (SnippetPaths.OnLocalDisk(full) && !Directory.Exists(parent))
            throw new ArgumentException(
                $"{argName}: the folder '{parent}' does not exist. Create it first with files.CreateFolder.",
                argName);

        return full;
    }

    /// <summary>
    /// Asks the user for write access to <paramref name="fullPath"/>, telling them whether an
    /// existing file would be replaced.
    /// </summary>
    /// <returns>True when the file already exists on local disk, so the approved write replaces it.</returns>
    public bool ApproveWrite(string? fullPath, string description)
    {
        // existed can be true only for local-disk paths.
        var existed = SnippetPaths.OnLocalDisk(fullPath) && File.Exists(fullPath);
        _files.Ask(SnippetFiles.WriteRequest(fullPath, existed, description));
        return existed;
    }

    /// <summary>Asks the user to approve replacing an existing file.</summary>
    public void ApproveOverwrite(string? fullPath, string description)
    {
        _files.Ask(SnippetFiles.WriteRequest(fullPath, true, description));
    }

    // ------- staged delivery -------

    /// <summary>A fresh, empty folder the host hands to an export; nothing else ever appears in it.</summary>
    public HostFileGate.Staging Stage() => new();

    /// <summary>
    /// Makes everything the export produced in the staging folder real at <paramref name="destination"/>.
    ///
    /// <para>An export may write a set of files. The destination gets the produced file that is
    /// the main result; every other produced file is placed beside it under its own name. Each
    /// one is validated and walked through <see cref="ApproveWrite"/> before anything is placed.</para>
    /// </summary>
    /// <returns>The absolute path of every file delivered, destination first.</returns>
    public string[] Deliver(HostFileGate.Staging staging, string destination, string description)
    {
        // Any subfolder rejects the whole export before anything is copied. Files are sorted
        // case-insensitively so the choice of main file and the order of prompts stay stable.
        var produced = Directory.GetDirectories(staging.Folder).Length != 0
            ? throw new InvalidOperationException($"Revit's {description} made folders as well as files; that is not supported, so nothing was written.")
            : Directory.GetFiles(staging.Folder)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
        if (produced.Length == 0)
            throw new InvalidOperationException($"Revit's {description} produced no file; nothing was written.");

        var main = MainFile(produced, destination, description);
        var folder = SnippetFiles.ParentOf(destination);

        var deliveries = new List<(string StagedFile, string Destination, string What)> { (main, destination, description) };
        foreach (var extra in produced.Where(f => f != main))
        {
            var name = Path.GetFileName(extra);
            // Each extra file is validated under its own name in the destination folder. One name
            // that is not allowed aborts the delivery before any prompt is shown.
            var target = SnippetPaths.Validate(Path.Combine(folder, name), FileAccessKind.Write);
            if (!target.Allowed)
                throw new FileAccessDeniedException(
                    $"Revit's {description} also made '{name}', which may not be written there ({target.Reason}). Nothing was written.");
            deliveries.Add((extra, target.FullPath!, "a file Revit's " + description + " made alongside " + Path.GetFileName(destination)));
        }

        // Every touch goes through the gate before anything is placed.
        var replace = new bool[deliveries.Count];
        // Every approval is collected before the first copy, so each prompt is answered while
        // nothing has been written yet.
        for (int i = 0; i < deliveries.Count; i++)
            replace[i] = ApproveWrite(deliveries[i].Destination, Describe(deliveries[i].StagedFile, deliveries[i].What));

        for (int i = 0; i < deliveries.Count; i++)
            Place(deliveries[i].StagedFile, deliveries[i].Destination, replace[i], Describe(deliveries[i].StagedFile, deliveries[i].What));

        return deliveries.Select(d => d.Destination).ToArray();
    }

    private static string MainFile(string[] produced, string destination, string description)
    {
        // A produced file with the destination's exact name is the main file.
        var want = Path.GetFileName(destination);
        // The name match ignores case, so "A.IFC" matches "a.ifc".
        var exact = produced.FirstOrDefault(f => string.Equals(Path.GetFileName(f), want, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;

        // No exact match: a unique file with the destination's extension, else refuse rather than
        // delivering something the caller cannot name.
        var ext = Path.GetExtension(destination);
        var byExt = produced.Where(f => string.Equals(Path.GetExtension(f), ext, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Example: a destination "a.ifc" with "x.ifc" and "x.txt" produced picks x.ifc. Two .ifc
        // files would throw instead.
        if (byExt.Length == 1) return byExt[0];
        throw new InvalidOperationException(
            $"Revit's {description} made {produced.Length} files ({string.Join(", ", produced.Select(Path.GetFileName))}) and none of them is clearly '{want}'; nothing was written.");
    }

    private void Place(string from, string to, bool replace, string description)
    {
        // replace means the file existed when approval was asked and that prompt named it as a
        // replacement. Otherwise the copy refuses to overwrite.
        if (replace) File.Copy(from, to, overwrite: true);
        else
            try { File.Copy(from, to, overwrite: false); }
            catch (IOException) when (File.Exists(to))
            {
                // Something appeared at the destination between validation and the copy.
                ApproveOverwrite(to, description);
                File.Copy(from, to, overwrite: true);
            }
    }

    /// <summary>
    /// N0 inserts group separators, for example 1234567 becomes "1,234,567" under a culture that
    /// uses commas.
    /// </summary>
    private static string Describe(string stagedFile, string what) => $"{what} ({new FileInfo(stagedFile).Length:N0} bytes)";

    private static string Check(string path, string argName, FileAccessKind access, IReadOnlyCollection<string> extensions)
    {
        var full = SnippetFiles.Normalize(path, argName, access);
        var ext = Path.GetExtension(full);
        // GetExtension includes the dot, so the allowed extensions must be given as ".ext". A path
        // with no extension yields "" and fails unless "" is listed.
        if (!extensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException(
                $"{argName}: must be a {string.Join(" / ", extensions)} file; got '{full}'.", argName);
        return full;
    }

    /// <summary>A fresh temporary folder, deleted with its contents on dispose.</summary>
    internal sealed class Staging : IDisposable
    {
        public Staging()
        {
            // The GUID gives each Stage its own fresh folder.
            Folder = Path.Combine(Path.GetTempPath(), "SelleLix-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; }

        public void Dispose()
        {
            // A failure here is logged, not thrown, so disposing in a using block never raises.
            try { Directory.Delete(Folder, recursive: true); }
            catch (Exception ex) { PluginLog.Warn("FileAccess", $"could not remove staging folder {Folder}: {ex.Message}"); }
        }
    }
}
