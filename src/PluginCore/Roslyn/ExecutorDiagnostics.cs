using System.IO;
using System.Reflection;

namespace SelleLix.PluginCore.Roslyn;

/// <summary>
/// Diagnostics for the wrapper/payload seam. When the executor cannot be
/// reached — missing assemblies, a payload mismatch, a dependency version
/// clash — this class writes a concrete report (decoded type-load chains,
/// the loaded and shipped dependency lists) and returns a short reference
/// the customer can quote.
/// </summary>
public static class ExecutorDiagnostics
{
    /// <summary>
    /// Flattens an exception into a searchable string, walking inner exceptions and
    /// pulling out type-load specifics (fusion log / file name / loader exceptions).
    /// </summary>
    public static string DescribeException(Exception ex)
    {
        var sb = new System.Text.StringBuilder();
        int depth = 0;
        // The depth cap of 8 bounds the walk, and any deeper inner exceptions are left out without
        // a marker. Each level indents two spaces more than its parent.
        for (Exception? e = ex; e != null && depth < 8; e = e.InnerException, depth++)
        {
            sb.Append(' ', depth * 2).Append(e.GetType().FullName).Append(": ").AppendLine(e.Message);
            // Reading these properties can itself throw. Catching here keeps one unreadable level
            // from losing the rest of the chain.
            try
            {
                // Load failures name the assembly that would not load; surfacing it turns
                // "not available" into an actionable report.
                string? fusionLog = (e as System.IO.FileLoadException)?.FusionLog ?? (e as FileNotFoundException)?.FusionLog;
                if (!string.IsNullOrWhiteSpace(fusionLog))
                    sb.Append(' ', depth * 2 + 2).Append("fusion: ").AppendLine(fusionLog.Trim());

                string? fileName = (e as System.IO.FileLoadException)?.FileName ?? (e as FileNotFoundException)?.FileName;
                if (!string.IsNullOrWhiteSpace(fileName))
                    sb.Append(' ', depth * 2 + 2).Append("file: ").AppendLine(fileName);

                // ReflectionTypeLoadException hides what it knows behind LoaderExceptions.
                if (e is ReflectionTypeLoadException rtle && rtle.LoaderExceptions != null)
                {
                    // At most three loader messages are kept per exception. Entries in
                    // LoaderExceptions can be null, so each one is checked.
                    foreach (var le in rtle.LoaderExceptions.Take(3))
                    {
                        if (le != null) sb.Append(' ', depth * 2 + 2).Append("loader: ").AppendLine(le.Message);
                    }
                }
            }
            catch (Exception probeFailure)
            {
                sb.Append(' ', depth * 2 + 2).Append("(detail unreadable: ")
                  .Append(probeFailure.GetType().Name).AppendLine(")");
            }
        }
        // TrimEnd drops the last AppendLine's newline. A null ex skips the loop and returns an
        // empty string.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// True when <paramref name="ex"/> indicates the executor could not start,
    /// not that the model's code was faulty. Type-load/programming failures
    /// must not be converted into model-correctable snippet errors.
    /// </summary>
    public static bool IsEngineFault(Exception ex)
    {
        int depth = 0;
        // This uses the same depth cap as DescribeException, so a load failure nested more than 8
        // levels down counts as a snippet error.
        for (Exception? e = ex; e != null && depth < 8; e = e.InnerException, depth++)
        {
            // A match at any depth counts, for example a TargetInvocationException wrapping a
            // FileNotFoundException. MissingMemberException also catches MissingMethodException
            // and MissingFieldException.
            if (e is TypeInitializationException
                || e is System.IO.FileLoadException
                || e is FileNotFoundException
                || e is BadImageFormatException
                || e is TypeLoadException
                || e is MissingMemberException
                || e is ReflectionTypeLoadException)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Every existing directory that might hold the plugin's dependency DLLs: the assembly's own
    /// <c>Location</c>, the loader's published payload locations (baseline and user payload), and
    /// the host's extra dependency directories.
    /// </summary>
    public static IEnumerable<string> DependencyDirs()
    {
        var dirs = new List<string>();
        // Add takes a file path and records its directory. Empty paths and directories that don't
        // exist are dropped, and duplicates are removed case-insensitively.
        void Add(string? path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                var dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)
                    && !dirs.Contains(dir, StringComparer.OrdinalIgnoreCase))
                    dirs.Add(dir);
            }
            catch { }
        }

        // Each source is wrapped on its own so that one failing source cannot drop the others.
        // Location is empty for assemblies loaded from bytes, and Add skips that.
        try { Add(typeof(ExecutorDiagnostics).Assembly.Location); } catch { }
        try { Add(AppDomain.CurrentDomain.GetData("SelleLix.Loader.BaselinePayload") as string); } catch { }
        try { Add(AppDomain.CurrentDomain.GetData("SelleLix.Loader.UserPayloadCache") as string); } catch { }
        try
        {
            // The placeholder file name lets GetDirectoryName give back the root itself, so extra
            // roots pass through the same Add.
            foreach (var root in HostFacts.ExtraDependencyDirs())
                Add(System.IO.Path.Combine(root, "x.dll"));
        }
        catch { }
        return dirs;
    }

    /// <summary>Watched assemblies that are *actually loaded*, with version, path, and load context — the
    /// ground truth of what the host resolved and from where.</summary>
    public static string DescribeLoadedRoslyn()
    {
        try
        {
            var lines = new List<string>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name;
                try { name = asm.GetName().Name ?? ""; } catch { continue; }
                if (!WatchedPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase))) continue;

                // These defaults stay in place for dynamic assemblies and for assemblies with no
                // on-disk Location.
                string ver = "?", path = "(dynamic)";
                try { ver = asm.GetName().Version?.ToString() ?? "?"; } catch { }
                try { if (!asm.IsDynamic && !string.IsNullOrEmpty(asm.Location)) path = asm.Location; } catch { }
                lines.Add($"{name} {ver} @ {path}{ContextTag(asm)}");
            }
            // Sorting keeps the order the same from one report to the next, so two reports can be
            // compared line by line.
            lines.Sort(StringComparer.OrdinalIgnoreCase);
            return lines.Count == 0 ? "(none loaded)" : string.Join(Environment.NewLine, lines);
        }
        catch (Exception ex)
        {
            return "(unreadable: " + ex.GetType().Name + ")";
        }
    }

    /// <summary>One-line distinct assemblies for the chat status line (token-conscious — no paths).</summary>
    public static string SummarizeLoadedRoslyn()
    {
        try
        {
            var names = new List<string>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name;
                try { name = asm.GetName().Name ?? ""; } catch { continue; }
                // Only Microsoft.CodeAnalysis names go in here, unlike the wider WatchedPrefixes
                // set used in the full report.
                if (!name.StartsWith("Microsoft.CodeAnalysis", StringComparison.OrdinalIgnoreCase)) continue;
                string ver = "?";
                try { ver = asm.GetName().Version?.ToString() ?? "?"; } catch { }
                names.Add(name + " " + ver + ContextTag(asm));
            }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            // Sorting happens before Take(6), so the same six names are shown each time.
            return names.Count == 0 ? "none loaded" : string.Join(", ", names.Take(6));
        }
        catch (Exception ex)
        {
            return "(unreadable: " + ex.GetType().Name + ")";
        }
    }

    /// <summary>Dependency DLLs *sitting on disk*, with file version, across every discovered
    /// directory — what is shipped versus what actually loaded.</summary>
    public static string DescribeShippedRoslyn()
    {
        try
        {
            var lines = new List<string>();
            foreach (var dir in DependencyDirs())
            {
                string[] files;
                try { files = Directory.GetFiles(dir, "Microsoft.CodeAnalysis*.dll"); }
                catch { lines.Add(dir + ": (unlistable)"); continue; }

                if (files.Length == 0)
                {
                    lines.Add(dir + ": (no Microsoft.CodeAnalysis*.dll)");
                    continue;
                }
                var parts = files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Select(f =>
                {
                    string ver = "?";
                    // This is the file's version resource, which can differ from the assembly
                    // version shown in the loaded list.
                    try { ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(f).FileVersion ?? "?"; } catch { }
                    return System.IO.Path.GetFileNameWithoutExtension(f) + " " + ver;
                });
                lines.Add(dir + ": " + string.Join(", ", parts));
            }
            return lines.Count == 0 ? "(no dependency directory found)" : string.Join(Environment.NewLine, lines);
        }
        catch (Exception ex)
        {
            return "(unreadable: " + ex.GetType().Name + ")";
        }
    }

    /// <summary>
    /// Writes one full diagnostic report and fires it to the HQ endpoint,
    /// then returns a short reference the UI puts in the agent message so the
    /// customer can quote it. At most one report per <paramref name="status"/>
    /// per session: the read-only probe legitimately retries many times.
    /// Never throws.
    /// </summary>
    public static string ReportOnce(string status, Exception ex, string details)
    {
        // The status is marked before any work starts. A report that then fails to serialise is
        // still counted as sent, and the status comparison is case-sensitive.
        lock (_gate)
        {
            if (_reported.Contains(status)) return "(already sent earlier this session)";
            _reported.Add(status);
        }

        // The id is created before serialising, so the unserialisable path can still hand back a
        // reference.
        var reportId = NewReportId();
        string json;
        try
        {
            var report = ReportFields(reportId, status, HostFacts.Host);
            // Best turns a throwing probe into an "(unreadable: Type)" value, so one bad field
            // cannot stop the report.
            report["exception"] = Best(() => ex.ToString());
            report["exception_chain"] = Best(() => DescribeException(ex));
            report["details"] = details;
            report["loaded_assemblies"] = Best(DescribeLoadedRoslyn);
            report["shipped_assemblies"] = Best(DescribeShippedRoslyn);
            report["dependency_dirs"] = Best(() => string.Join(" | ", DependencyDirs()));
            json = Serialize(report);
        }
        catch (Exception serializeEx)
        {
            PluginLog.Warn("RoslynExec", "diagnostic report could not be serialised: " + serializeEx.Message);
            return reportId + " (not sent: unserialisable)";
        }

        // This runs fire-and-forget, so the caller gets the id right away. The local save comes
        // before the dev-mode check, so dev mode still keeps the file.
        _ = Task.Run(async () =>
        {
            SaveLocal(reportId, json);
            if (DevEnvironment.IsDevMode)
            {
                PluginLog.Info("RoslynExec", $"dev mode — diagnostic report {reportId} kept local only");
                return;
            }
            string url;
            try
            {
                // The credential store can be absent (never signed in) or unreadable;
                // neither may stop the send.
                var baseUrl = AuthStore.Load()?.BaseUrl ?? AuthStore.DefaultBaseUrl;
                url = DiagnosticsUrl(baseUrl);
            }
            catch (Exception sendEx)
            {
                PluginLog.Warn("RoslynExec", $"diagnostic report {reportId} POST failed: {sendEx.GetType().Name}: {sendEx.Message}");
                return;
            }
            // PostReportAsync catches its own failures, so nothing escapes this task.
            await PostReportAsync(url, json, "RoslynExec", $"diagnostic report {reportId}").ConfigureAwait(false);
        });
        return reportId;
    }

    /// <summary>
    /// Short, file-safe, greppable report id: the first twelve hex characters of a new GUID.
    /// The local file is <c>executor-{id}.json</c>.
    /// </summary>
    internal static string NewReportId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// The wire fields shared by every report: identity, versions, host, runtime, machine and session.
    /// </summary>
    internal static Dictionary<string, object?> ReportFields(string reportId, string status, string host)
    {
        return new Dictionary<string, object?>
        {
            ["report_id"] = reportId,
            ["status"] = status,
            ["timestamp_utc"] = DateTime.UtcNow.ToString("o"),
            ["plugin_version"] = Best(() => BuildInfo.PluginVersion),
            ["commit"] = Best(() => BuildInfo.Commit),
            ["payload_file_version"] = Best(() => System.Diagnostics.FileVersionInfo
                .GetVersionInfo(typeof(ExecutorDiagnostics).Assembly.Location).FileVersion ?? ""),
            ["host"] = host,
            ["host_version"] = Best(() => HostFacts.HostVersion?.Invoke() ?? ""),
            // The host version again, under the field name earlier reports used.
            ["revit_version"] = Best(() => HostFacts.HostVersion?.Invoke() ?? ""),
            ["host_runtime"] = Best(() => System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription),
            ["payload_target_runtime"] = Best(() => typeof(ExecutorDiagnostics).Assembly
                .GetCustomAttribute<System.Runtime.Versioning.TargetFrameworkAttribute>()?.FrameworkName ?? ""),
            ["machine"] = Best(() => Environment.MachineName),
            ["windows_user"] = Best(() => Environment.UserName),
            // Stamped by the host; empty when the host did not provide one.
            ["session_id"] = Best(() => HostFacts.SessionId?.Invoke() ?? ""),
        };
    }

    internal static string Serialize(Dictionary<string, object?> fields)
        => Newtonsoft.Json.JsonConvert.SerializeObject(fields, Newtonsoft.Json.Formatting.Indented);

    /// <summary>
    /// The report endpoint: the base URL without trailing slashes, followed by the host's diagnostics path.
    /// </summary>
    internal static string DiagnosticsUrl(string baseUrl) => (baseUrl ?? "").TrimEnd('/') + HostFacts.DiagnosticsPath;

    /// <summary>
    /// POSTs one serialised diagnostics report to <paramref name="url"/> and logs the HTTP status.
    /// Never throws: a failed delivery must degrade to "the log and the local file still hold the
    /// evidence". Returns true when the server acknowledged the report (a 2xx response), false on
    /// any HTTP or transport failure.
    /// </summary>
    internal static async Task<bool> PostReportAsync(string url, string json, string category, string what)
    {
        try
        {
            using var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
            // The 10-second timeout on Http shows up as an exception, which is caught below and
            // returns false.
            using var response = await Http.PostAsync(url, content).ConfigureAwait(false);
            // The status code is logged for non-2xx responses as well.
            PluginLog.Info(category, what + " POST " + url + " -> " + ((int)response.StatusCode));
            return response.IsSuccessStatusCode;
        }
        catch (Exception sendEx)
        {
            PluginLog.Warn(category, what + " POST failed: " + sendEx.GetType().Name + ": " + sendEx.Message);
            return false;
        }
    }

    private static readonly string[] WatchedPrefixes =
        { "Microsoft.CodeAnalysis", "System.Collections.Immutable",
          "System.Reflection.Metadata", "System.Runtime.CompilerServices.Unsafe" };

    private static readonly object _gate = new();
    private static readonly HashSet<string> _reported = new(StringComparer.Ordinal);

    private static readonly System.Net.Http.HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    private static void SaveLocal(string reportId, string json)
    {
        try
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SelleLix", "diagnostics");
            Directory.CreateDirectory(dir);
            // The file name carries the report id, so a quoted reference finds the local file.
            File.WriteAllText(System.IO.Path.Combine(dir, "executor-" + reportId + ".json"), json);
        }
        catch (Exception ex)
        {
            PluginLog.Warn("RoslynExec", $"diagnostic report {reportId} local save failed: " + ex.Message);
        }
    }

    private static string ContextTag(System.Reflection.Assembly asm)
    {
        // The load context shows which context resolved the assembly. A null context shows as "?",
        // and a failure gives no tag.
        try { return " [" + (System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(asm)?.Name ?? "?") + "]"; }
        catch { return ""; }
    }

    private static string Best(Func<string> probe)
    {
        // A null probe result becomes an empty string.
        try { return probe() ?? ""; } catch (Exception e) { return "(unreadable: " + e.GetType().Name + ")"; }
    }
}
