/*
 * Checks a backend for a newer add-in DLL, downloads it, vets it and stages it in a pending
 * folder, then at exit hands the swap to a detached PowerShell helper. CheckAndDownloadAsync runs
 * the gates in this order: managed-install stand-down, local-backend skip, version compare, size
 * floor, runtime-target check, then a signature check on a staged ".unverified" file, before
 * moving it to its final pending name and writing the version marker. ScheduleApplyOnExit checks
 * the pending file again (location, runtime, signature) before it spawns the copy helper. The
 * pending, version and error files are scoped by HostAcadVersion, so set it before any of these
 * calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using SelleLix.PluginCore;
using SelleLix.PluginCore.Security;

namespace SelleLix.AutoCADPlugin.Updater
{
    /// <summary>
    /// Shape of the plugin-version JSON reply. The empty-string defaults mean a field absent from
    /// the reply reads as "" rather than null.
    /// </summary>
    public class VersionInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; } = "";
        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; } = "";
        [JsonProperty("timestamp")]
        public string Timestamp { get; set; } = "";
    }

    public static class AutoUpdater
    {
        /// <summary>
        /// Root for the pending folder, the version marker and the last-error marker.
        /// </summary>
        private static readonly string AppDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SelleLix");

        /// <summary>
        /// Per-user bundle root. An assembly under it is never treated as managed, and it is the
        /// only root ScheduleApplyOnExit will let the helper overwrite.
        /// </summary>
        private static readonly string BundleRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"Autodesk\ApplicationPlugins");

        /// <summary>
        /// Per-machine bundle roots. An assembly under either of them counts as an IT-managed
        /// install.
        /// </summary>
        private static readonly string[] PerMachineBundleRoots = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         @"Autodesk\ApplicationPlugins"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         @"Autodesk\ApplicationPlugins"),
        };

        private const string DllName = "SelleLix.AutoCADPlugin.dll";

        /// <summary>
        /// One shared client with a 30 s timeout. It serves both the version query and the DLL
        /// download.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Host AutoCAD version this process runs under, e.g. "2024". It scopes the
        /// pending-update and version-marker files below.
        /// </summary>
        public static string HostAcadVersion = "";

        /// <summary>
        /// For example, HostAcadVersion "2024" gives "-2024", so PendingDir ends in
        /// "pending-update-autocad-2024". An empty version or "unknown" gives "", so the name is
        /// "pending-update-autocad".
        /// </summary>
        private static string YearSuffix =>
            !string.IsNullOrEmpty(HostAcadVersion) && HostAcadVersion != "unknown" ? $"-{HostAcadVersion}" : "";

        private static string PendingDir => Path.Combine(AppDataDir, $"pending-update-autocad{YearSuffix}");
        private static string VersionFile => Path.Combine(AppDataDir, $"version-autocad{YearSuffix}.txt");
        private static string LastErrorFile => Path.Combine(AppDataDir, $"updater-last-error-autocad{YearSuffix}.txt");

        /// <summary>
        /// For example, "autocad-2024". It is passed to the signature gate at download time and at
        /// schedule time.
        /// </summary>
        private static string SignatureChannelKey => $"autocad{YearSuffix}";

        /// <summary>
        /// Reads the 64-bit HKLM view. It returns true only when the value's text is exactly "1". A
        /// missing key, a missing value or any exception gives false.
        /// </summary>
        private static bool ReadHklmSelleLixFlag(string valueName)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var sk = baseKey.OpenSubKey(@"SOFTWARE\SelleLix"))
                    return sk?.GetValue(valueName)?.ToString() == "1";
            }
            catch { return false; }
        }

        /// <summary>
        /// The order of the checks matters. The per-user bundle is checked first, so it stays
        /// unmanaged even when the ManagedInstall flag is set; that flag only changes the reason
        /// text. Then the ManagedInstallAutoCAD flag is checked, then the per-machine path
        /// prefixes. The reason string is for logging.
        /// </summary>
        public static (bool isManaged, string reason) ManagedInstallState()
        {
            string asmPath;
            // An empty location skips both path checks. The result is then "install location
            // unknown" unless the registry flag is set.
            try { asmPath = typeof(AutoUpdater).Assembly.Location ?? ""; }
            catch (Exception ex) { asmPath = ""; PluginLog.Write("[Updater] managed-check: could not read assembly location: " + ex.Message); }

            bool machineFlag = ReadHklmSelleLixFlag("ManagedInstall");

            if (!string.IsNullOrEmpty(asmPath) &&
                asmPath.StartsWith(BundleRoot, StringComparison.OrdinalIgnoreCase))
                return (false, machineFlag ? "per-user bundle; Revit ManagedInstall=1 ignored" : "per-user bundle");

            if (ReadHklmSelleLixFlag("ManagedInstallAutoCAD"))
                return (true, "HKLM ManagedInstallAutoCAD=1");

            if (!string.IsNullOrEmpty(asmPath))
                foreach (var machineRoot in PerMachineBundleRoots)
                    if (!string.IsNullOrEmpty(machineRoot) &&
                        asmPath.StartsWith(machineRoot, StringComparison.OrdinalIgnoreCase))
                        return (true, "per-machine bundle (" + machineRoot + ")");

            return (false, string.IsNullOrEmpty(asmPath) ? "install location unknown" : "not a managed location");
        }

        /// <summary>
        /// Re-reads the registry and the assembly location on every access.
        /// </summary>
        public static bool IsManagedInstall => ManagedInstallState().isManaged;

        /// <summary>
        /// Overload for a file on disk. An open or read failure returns false with a detail message
        /// instead of throwing.
        /// </summary>
        public static bool IsRuntimeCompatible(string dllPath, out string detail)
        {
            try
            {
                using (var fs = File.OpenRead(dllPath))
                    return IsRuntimeCompatibleStream(fs, out detail);
            }
            catch (Exception ex)
            {
                detail = $"{ex.GetType().Name} reading {dllPath}: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Overload for the downloaded bytes, so a candidate can be judged before anything is
        /// written to disk.
        /// </summary>
        public static bool IsRuntimeCompatible(byte[] dll, out string detail)
        {
            try
            {
                using (var ms = new MemoryStream(dll, writable: false))
                    return IsRuntimeCompatibleStream(ms, out detail);
            }
            catch (Exception ex)
            {
                detail = $"{ex.GetType().Name} reading candidate bytes: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Scans every custom-attribute blob for the text ".NETCoreApp,Version=v". It keeps the
        /// text from there onward, trims trailing bytes, and compares it ordinally with this
        /// assembly's own TargetFrameworkAttribute. Example: candidate ".NETCoreApp,Version=v8.0"
        /// against running ".NETCoreApp,Version=v8.0" passes; v6.0 against v8.0 fails. An empty
        /// running name always fails.
        /// </summary>
        private static bool IsRuntimeCompatibleStream(Stream dll, out string detail)
        {
            detail = "";
            try
            {
                // LeaveOpen leaves the stream to the caller's using block to dispose.
                using (var pe = new PEReader(dll, PEStreamOptions.LeaveOpen))
                {
                    // A native DLL with no CLR metadata is rejected outright.
                    if (!pe.HasMetadata)
                    {
                        detail = "candidate has no CLR metadata";
                        return false;
                    }

                    var reader = pe.GetMetadataReader();
                    string? targetFramework = null;
                    // The first attribute blob that contains the marker wins, whatever the
                    // attribute's type.
                    foreach (var handle in reader.CustomAttributes)
                    {
                        var attr = reader.GetCustomAttribute(handle);
                        var valueBytes = reader.GetBlobBytes(attr.Value);
                        var valueText = Encoding.UTF8.GetString(valueBytes);
                        const string marker = ".NETCoreApp,Version=v";
                        int idx = valueText.IndexOf(marker, StringComparison.Ordinal);
                        if (idx >= 0)
                        {
                            targetFramework = valueText.Substring(idx);
                            break;
                        }
                    }
                    if (targetFramework == null)
                    {
                        detail = "could not read TargetFramework from candidate DLL";
                        return false;
                    }

                    // The raw blob continues past the framework string. The text is cut at the
                    // first of these characters so that only the name is compared.
                    int nulIdx = targetFramework.IndexOfAny(new[] { '\0', (char)1, (char)0x0E, (char)0x14 });
                    if (nulIdx >= 0) targetFramework = targetFramework.Substring(0, nulIdx);

                    var running = typeof(AutoUpdater).Assembly
                        .GetCustomAttribute<System.Runtime.Versioning.TargetFrameworkAttribute>()?.FrameworkName ?? "";
                    // Used only in the mismatch message, not in the decision.
                    string hostFramework = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;

                    bool ok = !string.IsNullOrEmpty(running) &&
                              string.Equals(targetFramework, running, StringComparison.Ordinal);
                    if (!ok)
                        detail = $"candidate targets {targetFramework}, running add-in targets {running} (host {hostFramework})";
                    return ok;
                }
            }
            catch (Exception ex)
            {
                detail = "could not inspect candidate DLL: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a new DLL sits at the final pending name and the version marker
        /// is written. Every other outcome, including any exception, returns false and is logged.
        /// </summary>
        public static async Task<bool> CheckAndDownloadAsync(AuthCredentials auth)
        {
            try
            {
                if (IsManagedInstall)
                {
                    PluginLog.Write("[Updater] IT-managed (per-machine) install — standing down.");
                    return false;
                }
                var baseUrl = auth.BaseUrl ?? "";
                // A backend on this machine never triggers an update.
                if (baseUrl.Contains("localhost") || baseUrl.Contains("127.0.0.1"))
                {
                    PluginLog.Write("[Updater] Skipping auto-update (local backend)");
                    return false;
                }

                var commit = SelleLix.PluginCore.BuildInfo.Commit;
                // Uses the build commit unless it is empty or "dev"; otherwise it uses the version
                // marker file.
                var localVersion = !string.IsNullOrEmpty(commit) && commit != "dev" ? commit : GetLocalVersion();

                var url = $"{baseUrl.TrimEnd('/')}/api/autocad/plugin-version";
                if (!string.IsNullOrEmpty(HostAcadVersion) && HostAcadVersion != "unknown")
                    url += "?acad=" + Uri.EscapeDataString(HostAcadVersion);
                // Headers on the shared client are reset on each check, so no key from an earlier
                // call lingers.
                Http.DefaultRequestHeaders.Clear();
                Http.DefaultRequestHeaders.Add("X-API-Key", auth.ApiKey);

                // GetStringAsync throws on a non-success status, and that lands in the catch
                // below.
                var resp = await Http.GetStringAsync(url);
                var remote = JsonConvert.DeserializeObject<VersionInfo>(resp);
                if (remote == null || string.IsNullOrEmpty(remote.Version))
                {
                    PluginLog.Write("[Updater] No version info from server");
                    return false;
                }

                // Plain string equality. Any difference, not only a newer version, counts as an
                // update.
                if (remote.Version == localVersion)
                {
                    PluginLog.Write($"[Updater] Up to date (version: {localVersion})");
                    return false;
                }

                PluginLog.Write($"[Updater] Update available: {localVersion} -> {remote.Version}");

                if (string.IsNullOrEmpty(remote.DownloadUrl))
                {
                    PluginLog.Write("[Updater] No download URL provided");
                    return false;
                }

                // The API key is the backend's alone: a download served from another host
                // (storage, a CDN) goes without it.
                if (!Uri.TryCreate(remote.DownloadUrl, UriKind.Absolute, out var downloadUri) ||
                    Uri.Compare(downloadUri, new Uri(baseUrl), UriComponents.SchemeAndServer, UriFormat.Unescaped,
                        StringComparison.OrdinalIgnoreCase) != 0)
                    Http.DefaultRequestHeaders.Remove("X-API-Key");
                // A download URL that is not absolute also drops the key. The request then fails
                // into the catch unless it resolves on its own.
                var dllBytes = await Http.GetByteArrayAsync(remote.DownloadUrl);
                // Replies under 10,000 bytes are treated as not a real DLL.
                if (dllBytes.Length < 10000)
                {
                    PluginLog.Write($"[Updater] Downloaded DLL too small ({dllBytes.Length} bytes), skipping");
                    return false;
                }

                // Runtime check on the in-memory bytes, before anything is written to disk.
                if (!IsRuntimeCompatible(dllBytes, out var runtimeDetail))
                {
                    PluginLog.Write(
                        $"[Updater] REJECTED update {remote.Version}: runtime mismatch ({runtimeDetail}). " +
                        "Channel served a DLL for a different .NET runtime / AutoCAD version — not staging it.");
                    RecordError($"Rejected update {remote.Version}: runtime mismatch ({runtimeDetail})");
                    return false;
                }

                Directory.CreateDirectory(PendingDir);
                var pendingPath = Path.Combine(PendingDir, DllName);
                var stagingPath = pendingPath + ".unverified";
                // Stage under a non-final name first: a rejected update must never leave a
                // .dll where the host could find it and load it on the next restart.
                await File.WriteAllBytesAsync(stagingPath, dllBytes);

                // On rejection the staged file is deleted, so only a verified DLL ever reaches the
                // final pending name.
                if (!UpdateSignatureGate.Allow(stagingPath, remote.Version, baseUrl, "autocad", SignatureChannelKey,
                        "download", out var sigReason))
                {
                    SafeDelete(stagingPath);
                    RecordError($"Rejected update {remote.Version}: {sigReason}");
                    return false;
                }

                // Overwrite replaces any older pending DLL with this one.
                File.Move(stagingPath, pendingPath, overwrite: true);

                Directory.CreateDirectory(AppDataDir);
                // From here on GetLocalVersion reports the staged version, even before the helper
                // has applied it.
                await File.WriteAllTextAsync(VersionFile, remote.Version);

                PluginLog.Write(
                    $"[Updater] Downloaded {dllBytes.Length:N0} bytes to pending-update. " +
                    "An apply-on-exit helper will swap the DLL as soon as AutoCAD closes; reopen AutoCAD to load the new version (one restart).");
                return true;
            }
            catch (Exception ex)
            {
                PluginLog.Write($"[Updater] Check failed: {ex.Message}");
                RecordError($"Check failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns "unknown" when the marker is missing or cannot be read.
        /// </summary>
        public static string GetLocalVersion()
        {
            try
            {
                return File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : "unknown";
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Only the final name counts. A leftover ".unverified" file is not a pending update.
        /// </summary>
        public static bool HasPendingUpdate
        {
            get
            {
                try
                {
                    var pendingDllFile = Path.Combine(PendingDir, DllName);
                    return File.Exists(pendingDllFile);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Does nothing when no pending DLL exists. A location failure keeps the pending file; a
        /// runtime or signature failure deletes it. The signature check reuses the version recorded
        /// at download and AcadEnvironment.BaseUrl.
        /// </summary>
        public static void ScheduleApplyOnExit(string currentDllPath)
        {
            var pendingDllFile = Path.Combine(PendingDir, DllName);
            if (!File.Exists(pendingDllFile))
                return;

            if (!IsInKnownAddinDirectory(currentDllPath))
            {
                RecordError($"ScheduleApplyOnExit: currentDllPath is not inside a known bundle root: {currentDllPath}");
                return;
            }

            if (!IsRuntimeCompatible(pendingDllFile, out var detail))
            {
                RecordError(
                    $"ScheduleApplyOnExit: pending DLL runtime mismatch ({detail}); deleting pending update " +
                    "instead of scheduling a self-brick");
                SafeDelete(pendingDllFile);
                return;
            }

            // Last-chance check: a pending file that no longer passes the signature check
            // must not be what the helper copies over the running add-in.
            if (!UpdateSignatureGate.Allow(pendingDllFile, GetLocalVersion(), AcadEnvironment.BaseUrl,
                    "autocad", SignatureChannelKey, "schedule", out var schedReason))
            {
                RecordError($"ScheduleApplyOnExit: pending DLL failed the signature check ({schedReason}); deleting it");
                SafeDelete(pendingDllFile);
                return;
            }

            // The plugin DLL cannot be overwritten from inside our own process while
            // AutoCAD is running. A detached helper retries the copy until it succeeds,
            // giving up after 30 minutes.
            var script = string.Join("\n", new[]
            {
                "$ErrorActionPreference = 'Continue'",
                $"$dll     = '{EscapeForPsSingleQuoted(currentDllPath)}'",
                $"$pending = '{EscapeForPsSingleQuoted(pendingDllFile)}'",
                "$deadline = (Get-Date).AddMinutes(30)",
                "while ((Get-Date) -lt $deadline) {",
                "  if (-not (Test-Path -LiteralPath $pending)) { exit 0 }",
                "  try {",
                "    Copy-Item -LiteralPath $pending -Destination $dll -Force -ErrorAction Stop",
                "    Remove-Item -LiteralPath $pending -Force -ErrorAction SilentlyContinue",
                "    exit 0",
                "  } catch {",
                "    Start-Sleep -Milliseconds 500",
                "  }",
                "}",
                "exit 1"
            });
            // -EncodedCommand expects Base64 of UTF-16LE, which Encoding.Unicode gives. This keeps
            // the script free of command-line quoting. The helper exits early with 0 if the
            // pending file disappears, and it retries failed copies every 500 ms.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

            try
            {
                // The helper is started and not awaited. Start may return null, which the log line
                // allows for.
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + encoded,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                var proc = Process.Start(psi);
                PluginLog.Write($"[Updater] Scheduled apply-on-exit helper (pid {proc?.Id}): " +
                                 $"will copy {pendingDllFile} -> {currentDllPath} once AutoCAD exits");
            }
            catch (Exception ex)
            {
                RecordError($"Failed to spawn apply-on-exit helper: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Doubles single quotes for a PowerShell single-quoted literal. For example, C:\a'b
        /// becomes 'C:\a''b'.
        /// </summary>
        private static string EscapeForPsSingleQuoted(string s) =>
            s.Replace("'", "''");

        /// <summary>
        /// Returns "" when no error has been recorded or the marker cannot be read.
        /// </summary>
        public static string GetLastError()
        {
            try { return File.Exists(LastErrorFile) ? File.ReadAllText(LastErrorFile).Trim() : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Only the per-user bundle root is accepted. A path under a per-machine root returns
        /// false.
        /// </summary>
        private static bool IsInKnownAddinDirectory(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            return path.StartsWith(BundleRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Overwrites the marker, so only the latest error is kept, stamped with local time. A
        /// failed write is logged, not thrown.
        /// </summary>
        private static void RecordError(string message)
        {
            PluginLog.Write("[Updater] " + message);
            try
            {
                Directory.CreateDirectory(AppDataDir);
                File.WriteAllText(LastErrorFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}");
            }
            catch (Exception ex)
            {
                PluginLog.Write($"[Updater] Could not write last-error marker file: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// A failed delete is logged and ignored.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try { File.Delete(path); }
            catch (Exception ex) { PluginLog.Write($"[Updater] Non-fatal: could not delete {path}: {ex.Message}"); }
        }
    }
}
