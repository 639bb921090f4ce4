using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;

namespace SelleLix.AutoCADPlugin
{
    [SupportedOSPlatform("windows")]
    public class App : IExtensionApplication
    {
        /// <summary>True once the assembly resolver has been registered.</summary>
        private static bool _resolverRegistered;

        /// <summary>
        /// Registers an assembly resolver that looks for a missing dependency next to this DLL
        /// and loads it explicitly. No-op after the first registration.
        /// </summary>
        private static void EnsureDependencyResolver()
        {
            // The flag is set before the directory lookup, so a failed lookup is not retried on a
            // later call in this process.
            if (_resolverRegistered) return;
            _resolverRegistered = true;

            string? dir = null;
            try { dir = Path.GetDirectoryName(typeof(App).Assembly.Location); }
            catch { dir = null; }
            // With no directory (empty Location), no resolver is added and dependencies resolve
            // only through the runtime's normal probing.
            if (string.IsNullOrEmpty(dir)) return;

            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                try
                {
                    // Only the simple name is used, so a DLL of any version or culture in the
                    // folder satisfies the request.
                    string name = new AssemblyName(args.Name).Name ?? "";
                    // Satellite resource lookups are declined so the runtime falls back to neutral
                    // resources instead of probing this folder.
                    if (name.Length == 0 || name.EndsWith(".resources",
                            StringComparison.OrdinalIgnoreCase))
                        return null;

                    // dir is captured by the handler and fixed for the life of the process.
                    string candidate = Path.Combine(dir!, name + ".dll");
                    if (File.Exists(candidate))
                    {
                        PluginLog.Debug("Resolve", name + " -> " + candidate);
                        return Assembly.LoadFrom(candidate);
                    }
                }
                catch (Exception ex)
                {
                    PluginLog.Error("Resolve", "failed for " + args.Name + ": " + ex.Message);
                }
                // Null means "not handled", which lets other resolvers or the runtime's own
                // failure take over.
                return null;
            };
        }

        /// <summary>
        /// Loads every dependency DLL beside this one up front, skipping this assembly and any
        /// assembly already loaded in the process.
        /// </summary>
        private static void PreBindDependencies(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

            int loaded = 0, skipped = 0;
            // Simple names of assemblies already in the process; a DLL with one of these names is
            // skipped rather than loaded a second time from this folder.
            var already = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { already.Add(a.GetName().Name ?? ""); } catch { }
            }
            var self = typeof(App).Assembly.GetName().Name ?? "";

            foreach (var path in Directory.EnumerateFiles(dir, "*.dll"))
            {
                var name = Path.GetFileNameWithoutExtension(path);
                // The file name is compared with assembly simple names, so this holds only when
                // each DLL's file name matches its assembly name.
                if (name.Equals(self, StringComparison.OrdinalIgnoreCase) ||
                    already.Contains(name))
                {
                    skipped++;
                    continue;
                }
                try
                {
                    Assembly.LoadFrom(path);
                    loaded++;
                }
                catch (BadImageFormatException)
                {
                    // Resource/native stub - not loadable as a managed assembly.
                    skipped++;
                }
                catch (Exception ex)
                {
                    skipped++;
                    PluginLog.Debug("App", $"pre-bind skipped {name}: {ex.GetType().Name}");
                }
            }
            // Totals cover every *.dll in the folder, for example 12 files giving 9 loaded and 3
            // skipped.
            PluginLog.Info("App", $"pre-bound {loaded} dependency DLL(s), skipped {skipped}");
        }

        /// <summary>
        /// One running copy of the add-in per process. Returns false when another copy from a
        /// DIFFERENT path already claimed the process: the caller must then initialize nothing.
        /// Same path = same copy = initialize again.
        /// </summary>
        private static bool ClaimProcess()
        {
            string mine = "";
            // Location can throw; mine then stays empty and is compared as an empty path.
            try { mine = typeof(App).Assembly.Location ?? ""; }
            catch (Exception) { }

            var domain = AppDomain.CurrentDomain;
            // AppDomain data is shared by every copy loaded into the process, whereas static
            // fields belong to each loaded copy, so only this can see another copy's claim.
            var owner = domain.GetData(LoadedFromKey) as string;
            // Paths are compared case-insensitively, so the same file reached with different
            // casing counts as the same copy.
            if (owner != null && !string.Equals(owner, mine, StringComparison.OrdinalIgnoreCase))
            {
                // Recorded so SELLELIXDIAG can show which copy was skipped.
                domain.SetData(DuplicateSkippedKey, mine);
                PluginLog.Warn("App", $"second copy of the add-in at {mine} not started: already running from {owner}. Remove the per-user or the all-users install.");
                return false;
            }
            // A copy from the same path overwrites the claim with an identical value, so a reload
            // initializes again.
            domain.SetData(LoadedFromKey, mine);
            return true;
        }

        // ------------------------------------------------------------------
        // IExtensionApplication lifecycle.
        // ------------------------------------------------------------------
        public void Initialize()
        {
            // Shadow-copy load: initialize nothing.
            if (PluginCore.Roslyn.RoslynIsolation.IsShadowCopy)
            {
                // Returns before ClaimProcess, so a shadow copy never claims the process.
                return;
            }
            if (!ClaimProcess())
                return;   // ClaimProcess logged + recorded why.

            // The resolver is added before pre-binding, so DLLs loaded during pre-bind can still
            // resolve their own dependencies.
            EnsureDependencyResolver();
            try { PreBindDependencies(Path.GetDirectoryName(typeof(App).Assembly.Location) ?? ""); }
            catch (Exception ex) { PluginLog.Warn("App", $"pre-bind failed: {ex.Message}"); } // fall through: the resolver covers it per-load, slower

            PluginCore.BuildInfo.HostAssembly = typeof(App).Assembly;

            try
            {
                // Falls back to "unknown" when the metadata entry is absent.
                PluginState.HostAcadVersion = PluginCore.BuildInfo.ReadMeta("SelleLix.AcadVersion", "unknown");
                PluginLog.Info("App", $"=== SelleLix AutoCAD add-in Initialize ===");
                PluginLog.Info("App", $"session_id={PluginState.SessionId} " +
                    $"plugin_version={PluginCore.BuildInfo.PluginVersion} commit={PluginCore.BuildInfo.Commit} " +
                    $"acad_target={PluginState.HostAcadVersion} " +
                    $"base_url={AcadEnvironment.BaseUrl} " +
                    $"dev_mode={PluginCore.DevEnvironment.IsDevMode}");

                Updater.AutoUpdater.HostAcadVersion = PluginState.HostAcadVersion; // per-version
                PluginCore.Roslyn.HostFacts.Host = "autocad";
                PluginCore.Roslyn.HostFacts.ProductLabel = "AutoCAD";
                // Lambdas, so the version and session id are read each time they are asked for,
                // not fixed here.
                PluginCore.Roslyn.HostFacts.HostVersion = () =>
                    $"{Autodesk.AutoCAD.ApplicationServices.Core.Application.Version} " +
                    $"(target {PluginState.HostAcadVersion})";
                PluginCore.Roslyn.HostFacts.SessionId = () => PluginState.SessionId;
                PluginCore.Roslyn.HostFacts.DiagnosticsPath = "/api/revit/diagnostics";

                // An update already staged earlier is scheduled for exit before the new check
                // below runs.
                if (Updater.AutoUpdater.HasPendingUpdate)
                {
                    try { Updater.AutoUpdater.ScheduleApplyOnExit(typeof(App).Assembly.Location); }
                    catch (Exception ex) { PluginLog.Error("Updater", "schedule failed", ex); }
                }

                // Updater network I/O off the main thread so it never stalls AutoCAD coming up.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var creds = AcadEnvironment.LoadCredentials();
                        // Not signed in, or no API key: the update check is skipped entirely.
                        if (creds is null || string.IsNullOrEmpty(creds.ApiKey)) return;
                        var staged = await Updater.AutoUpdater.CheckAndDownloadAsync(creds);
                        if (staged)
                            Updater.AutoUpdater.ScheduleApplyOnExit(typeof(App).Assembly.Location);
                    }
                    catch (Exception ex) { PluginLog.Error("Updater", "check failed", ex); }
                });

                // Install only subscribes to Idle; the tab is built later.
                Ribbon.Install();

                // Push the active layout on layout and document switches.
                Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.LayoutSwitched += (_, _) => PushActiveLayout();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += (_, _) => PushActiveLayout();

                // Hooked after the ribbon and event wiring; an exception above leaves it unhooked.
                Roslyn.AgentUndoGroup.Hook(); // per-AI-turn Undo

                Updater.StartupPing.SendOkPingInBackground();
            }
            catch (Exception ex)
            {
                // Any exception skips every step after it, so the add-in stays loaded but only
                // partly wired.
                PluginLog.Error("App", $"Initialize failed", ex);
            }
        }

        /// <summary>
        /// These keys are how separate copies detect each other; copies using different keys would
        /// not see one another's claim.
        /// </summary>
        private const string LoadedFromKey = "SelleLix.AutoCAD.LoadedFrom";
        private const string DuplicateSkippedKey = "SelleLix.AutoCAD.DuplicateSkipped";

        /// <summary>
        /// Posts the active drawing's layout state to the palette, only on events (layout switch,
        /// document switch), marshalled through the action queue. No-op while the palette was never opened.
        /// </summary>
        internal static void PushActiveLayout()
        {
            try
            {
                // Both Control and Bridge are null until the palette has been shown once.
                var bridge = PaletteHost.Control?.Bridge;
                if (bridge is null) return;
                // The document is captured now, so the queued action reads this document even if
                // another one becomes active before it runs.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc is null) return;
                Bridge.AcadActionQueue.Enqueue(() =>
                    bridge.Post("activeLayout", Drawing.DrawingReader.BuildActiveLayout(doc)), null);
            }
            catch (Exception ex) { PluginLog.Error("App", "PushActiveLayout failed", ex); }
        }

        public void Terminate()
        {
            // Undo groups are closed before the final log line; a failure here is only logged, so
            // Terminate still completes.
            try { Roslyn.AgentUndoGroup.CloseAll("AutoCAD shutting down"); }
            catch (Exception ex) { PluginLog.Warn("App", "undo close on terminate failed: " + ex.Message); }
            PluginLog.Info("App", $"=== SelleLix AutoCAD add-in Terminate ===");
        }

        // ------------------------------------------------------------------
        // Commands. SELLELIXDIAG prints what DLL is loaded, where, and with
        // what base URL, and also writes the same lines to the log.
        // ------------------------------------------------------------------

        [CommandMethod("SELLELIX")]
        public void OpenPalette()
        {
            try
            {
                PaletteHost.Show();
            }
            catch (Exception ex)
            {
                // The session id goes into both the log and the dialog so a user's report can be
                // matched to its log entries.
                PluginLog.Error("App", $"OpenPalette failed (reference {PluginState.SessionId})", ex);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(
                    "SelleLix couldn't open. Please try again, or restart AutoCAD; if this keeps " +
                    "happening, contact support@vendor.example and quote reference " + PluginState.SessionId + ".");
            }
        }

        [CommandMethod("SELLELIXDIAG")]
        public void Diagnostics()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document, ed is null and the lines are still written to the log.
            var ed = doc?.Editor;

            // Locate our own assembly safely.
            string? assemblyPath = "";
            // Location can throw; the path line then shows empty.
            try { assemblyPath = typeof(App).Assembly.Location; }
            catch { }

            var (managedInstalled, managedDir) = Updater.AutoUpdater.ManagedInstallState();
            var lines = new[]
            {
                "",
                "=== SelleLix diagnostics ===",
                $"  plugin version : {PluginCore.BuildInfo.PluginVersion}",
                $"  commit         : {PluginCore.BuildInfo.Commit}",
                $"  acad target    : {PluginState.HostAcadVersion}",
                $"  session id     : {PluginState.SessionId}",
                $"  dll path       : {assemblyPath}",
                $"  base url       : {AcadEnvironment.BaseUrl}",
                $"  signed in      : {AcadEnvironment.IsSignedIn()}",
                $"  dev mode       : {PluginCore.DevEnvironment.IsDevMode} ({AcadEnvironment.Label})",
                $"  updater marker : {Updater.AutoUpdater.GetLocalVersion()}",
                $"  pending update : {Updater.AutoUpdater.HasPendingUpdate}",
                $"  managed install: {managedInstalled} ({managedDir})",
                $"  duplicate copy : {AppDomain.CurrentDomain.GetData(DuplicateSkippedKey) as string ?? "none"}",
                $"  log file       : {Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}\\SelleLix\\debug.log",
            }
            .Concat(CivilDiagnosticLines(doc))
            .Append("");

            foreach (var line in lines)
            {
                // Each message starts with a newline so every line appears on its own line of the
                // command window.
                ed?.WriteMessage("\n" + line);
                // Trim drops the indentation; the blank first and last lines are logged as empty
                // entries.
                PluginLog.Info("Diag", line.Trim());
            }
        }

        /// <summary>
        /// Civil 3D object counts for the drawing when Civil 3D is loaded. One read-only transaction
        /// under the document lock.
        /// </summary>
        private static IEnumerable<string> CivilDiagnosticLines(Autodesk.AutoCAD.ApplicationServices.Document? doc)
        {
            bool loaded = Drawing.ClassDump.Civil3dLoaded();
            var lines = new List<string> { "  civil 3d       : " + (loaded ? "loaded" : "not loaded") };
            // Without Civil 3D or an open document, only the status line is returned.
            if (!loaded || doc is null) return lines;
            try
            {
                // The transaction is never committed, so disposing it aborts it and the drawing is
                // left unchanged.
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var civilResult = Drawing.CivilReader.Read(tr, doc.Database);
                    foreach (var kv in civilResult.objects)
                        lines.Add($"  civil {kv.Key} : {kv.Value.count}");
                    // Truncated = the reader stopped early; both the flag and the elapsed time are reported.
                    lines.Add($"  civil truncated: {civilResult.truncated} ({civilResult.sw.ElapsedMilliseconds} ms)");
                }
            }
            catch (System.Exception ex) { lines.Add("  civil read     : failed (" + ex.GetType().Name + ")"); }
            return lines;
        }
    }

    /// <summary>
    /// Shared Palette + its PaletteSet.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static class PaletteHost
    {
        private static PaletteSet? _ps;
        private static Views.StructuredPaletteControl? _control;
        private static bool _dockCheckedThisSession;
        /// <summary>
        /// AutoCAD stores a palette set's size, dock and location under this GUID; changing it
        /// loses every user's saved layout.
        /// </summary>
        private static readonly Guid PaletteId =
            new Guid("CDE8F80D-8EAA-49B6-813E-E5C3E3AE23E0");

        /// <summary>Shared WebView control, for environment switches. Null before first Show.</summary>
        internal static Views.StructuredPaletteControl? Control => _control;

        /// <summary>True while the palette set exists, is visible and is not rolled up.</summary>
        internal static bool IsShowing
        {
            get
            {
                // Any exception reading the palette state counts as not showing.
                try { return _ps != null && _ps.Visible && !_ps.RolledUp; }
                catch { return false; }
            }
        }

        /// <summary>Window handle of the palette set, or zero before first Show.</summary>
        internal static IntPtr Handle
        {
            get
            {
                try { return _ps is null ? IntPtr.Zero : _ps.Handle; }
                catch { return IntPtr.Zero; }
            }
        }

        /// <summary>
        /// Creates the palette set on first use, shows it, and docks it right on its first open.
        /// </summary>
        internal static void Show()
        {
            // Created once per process; later calls reuse the same set and control.
            if (_ps is null)
            {
                _ps = new PaletteSet("SelleLix", PaletteId)
                {
                    // AutoCAD persists size/dock/location across restarts; docking right is only
                    // seeded on the first open (DockRightOnFirstOpen below).
                    Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowCloseButton |
                            PaletteSetStyles.ShowAutoHideButton,
                    MinimumSize = new System.Drawing.Size(360, 400),
                    Size = new System.Drawing.Size(460, 800),
                    DockEnabled = DockSides.Left | DockSides.Right,
                };
                _control = new Views.StructuredPaletteControl();
                _ps.AddVisual("Chat", _control);
                PluginLog.Info("Palette", "paletteset created");
            }
            // Made visible before the dock check so a dock set there applies to a shown palette.
            _ps.Visible = true;

            // First open on this machine+profile docks right, every later open is wherever the user left it.
            DockRightOnFirstOpen(_ps);

            // Runs on every Show, not only when the palette is created.
            _control?.EnsureInitializedAsync();
        }

        /// <summary>Seeds the right dock on the palette's first open on this machine + AutoCAD profile.</summary>
        private static void DockRightOnFirstOpen(PaletteSet ps)
        {
            // The flag is set before any check, so a failure below is not retried until the next
            // session.
            if (_dockCheckedThisSession) return;   // at most once per plugin session
            _dockCheckedThisSession = true;

            string key;
            try { key = ProductProfileKey(); }
            catch (Exception ex) { PluginLog.Warn("Palette", $"first-open dock skipped (could not read product/profile): {ex.GetType().Name}: {ex.Message}"); return; }

            try
            {
                // Each record line is trimmed and matched exactly, case-sensitive.
                if (File.Exists(DockedProfilesFile) &&
                    File.ReadAllLines(DockedProfilesFile).Any(l => string.Equals(l.Trim(), key, StringComparison.Ordinal)))
                {
                    PluginLog.Info("Palette", $"already docked once in {key}");
                    return;
                }
            }
            catch (Exception ex) { PluginLog.Warn("Palette", $"first-open dock skipped (could not read {DockedProfilesFile}): {ex.GetType().Name}: {ex.Message}"); return; }   // fail closed — never guess

            // Docking happens before recording, so a failed dock is never written to the file.
            try { ps.Dock = DockSides.Right; }
            catch (Exception ex) { PluginLog.Warn("Palette", $"first-open dock failed (non-fatal, palette stays as restored): {ex.GetType().Name}: {ex.Message}"); return; }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DockedProfilesFile)!);
                // A key is only appended when absent, so each product/profile pair appears at most
                // once.
                File.AppendAllText(DockedProfilesFile, key + Environment.NewLine);
                PluginLog.Info("Palette", $"first open in {key} — docked right");
            }
            catch (Exception ex) { PluginLog.Warn("Palette", $"docked right in {key} but could not record it (will dock again next session): {ex.GetType().Name}: {ex.Message}"); }
        }

        /// <summary>
        /// "machine + profile" key from AutoCAD's own state. Line breaks are stripped because the
        /// key is one line of the record file.
        /// </summary>
        private static string ProductProfileKey()
        {
            var product = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.UserRegistryProductRootKey ?? "";
            var profile = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CPROFILE") as string ?? "";
            // An empty product key throws, which makes the caller skip docking for this session.
            if (product.Length == 0) throw new InvalidOperationException("empty UserRegistryProductRootKey");
            // For product "P" and profile "Default" the key is "P|Default"; an empty profile still
            // gives "P|".
            return (product + "|" + profile).Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Product/profile keys in which the palette has already been docked right once.
        /// </summary>
        private static readonly string DockedProfilesFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SelleLix", "palette-docked-autocad-profiles.txt");
    }
}
