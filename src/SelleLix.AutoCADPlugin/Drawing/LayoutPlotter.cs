/*
 * Plots one paper-space layout of a drawing to a temporary PDF and returns its contents as base64
 * inside a status record. Plot resolves the requested name against the drawing's layouts, turns
 * BACKGROUNDPLOT off and makes the target layout current, then PlotToFile picks a PDF device
 * through FindPdfDevice, applies the layout's page setup to it, validates it and drives the
 * publish engine through one document of one page. Every failure in Plot is returned through Fail,
 * which nulls Base64 so Ok reads false. Plot's finally block restores the earlier current layout
 * and BACKGROUNDPLOT value and deletes the temp folder, whether or not the plot succeeded.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SelleLix.AutoCADPlugin.Drawing
{
    /// <summary>
    /// Plots one layout (paper-space tab) to PDF and hands the bytes to the web app.
    /// The plot uses the layout's own page setup on a PDF device and runs in the foreground
    /// (BACKGROUNDPLOT=0), so it blocks until the file is written.
    /// Failure is loud (`Ok = false`), never a silent fallback to some default paper size.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static class LayoutPlotter
    {
        // Largest PDF the add-in hands to the web app.
        internal const int MaxPdfBytes = 16_000_000;

        /// <summary>
        /// Order sets preference: the first entry here that exists in AutoCAD's device list wins,
        /// whatever order AutoCAD lists its devices in.
        /// </summary>
        private static readonly string[] PdfDevices = new string[]
        {
            "DWG To PDF.pc3",
            "AutoCAD PDF (High Quality Print).pc3",
            "AutoCAD PDF (General Documentation).pc3"
        };

        /// <summary>
        /// Returned on success and failure alike, so LayoutName and Device can be filled on a
        /// failed outcome to show how far the run got.
        /// </summary>
        internal sealed class PlotOutcome
        {
            public string Base64;
            public int Bytes;
            /// <summary>
            /// Success is derived, not stored: only a non-null Base64 means Ok, and Fail nulls it.
            /// </summary>
            public bool Ok { get { return Base64 != null; } }
            public string FileName = "";
            public string LayoutName = "";
            public string Device = "";
            public string Error = "";
        }

        /// <summary>
        /// Plots `requestedLayout` (falling back to a case-insensitive match, then a trimmed
        /// case-insensitive match) and returns the PDF as base64. Never throws for an expected outcome -- those come
        /// back as <see cref="PlotOutcome.Ok"/> = false with a message the model can act on.
        /// </summary>
        internal static PlotOutcome Plot(Document doc, string requestedLayout)
        {
            // Read only for the timing in the success log line.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var outcome = new PlotOutcome();
            // These three are assigned inside the try but read in the finally; null or empty means
            // there is nothing to undo for that step.
            string savedLayout = null;
            object savedBackground = null;
            string tempRoot = "";
            try
            {
                var db = doc.Database;
                // Null becomes "", so later comparisons and the error message never see null.
                requestedLayout = (requestedLayout ?? "").Trim();
                if (string.Equals(requestedLayout, "Model", StringComparison.OrdinalIgnoreCase))
                    return Fail(outcome, "Model space has no page setup to plot. Ask for a paper-space layout tab instead.");

                // -- Resolve the layout. -------------------------------------------------------------
                ObjectId layoutId = ObjectId.Null;
                string resolvedName = "";
                var available = new List<string>();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var layoutDict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                    // Name, tab order and id are captured while the transaction is open so they
                    // can be used after it commits.
                    var all = new List<(string name, int order, ObjectId id)>();
                    foreach (DBDictionaryEntry entry in layoutDict)
                    {
                        var lay = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                        if (string.Equals(lay.LayoutName, "Model", StringComparison.OrdinalIgnoreCase)) continue;
                        all.Add((lay.LayoutName, lay.TabOrder, entry.Value));
                    }
                    // Commit only ends the read-only transaction; nothing was changed.
                    tr.Commit();
                    // Tab order is used only for the list of names in the not-found message.
                    foreach (var a in all.OrderBy(a => a.order)) available.Add(a.name);
                    // Three passes from strict to loose. For a request "sheet 1" and a tab named
                    // "Sheet 1 ", the exact and case-insensitive passes miss because of the
                    // trailing space, and the third pass matches. With no match FirstOrDefault
                    // yields the default tuple, whose id is Null and name null, hence the ?? ""
                    // below.
                    var hit = all.FirstOrDefault(a => a.name == requestedLayout);
                    if (hit.id.IsNull) hit = all.FirstOrDefault(a => string.Equals(a.name, requestedLayout, StringComparison.OrdinalIgnoreCase));
                    if (hit.id.IsNull) hit = all.FirstOrDefault(a => string.Equals(a.name.Trim(), (requestedLayout ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                    layoutId = hit.id;
                    resolvedName = hit.name ?? "";
                }
                if (layoutId.IsNull)
                {
                    string have = available.Count > 0 ? string.Join(", ", available) : "none";
                    return Fail(outcome, $"There is no layout named '{requestedLayout}' in this drawing. It has: {have}.");
                }
                outcome.LayoutName = resolvedName;

                // -- Make sure nothing is already plotting. ------------------------------------------
                if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
                    return Fail(outcome, "AutoCAD is already plotting something. Wait for it to finish and ask again.");

                // -- Foreground plot, so the call blocks until the file exists; restored in finally. --
                savedBackground = AcApp.GetSystemVariable("BACKGROUNDPLOT");
                // Value was read before being changed; if reading it threw, savedBackground stays
                // null and the finally leaves the variable alone.
                AcApp.SetSystemVariable("BACKGROUNDPLOT", 0);
                var layoutManager = LayoutManager.Current;
                // savedLayout is set only when a switch happens, so the finally restores the
                // layout only if this call changed it.
                if (!string.Equals(layoutManager.CurrentLayout, resolvedName, StringComparison.Ordinal))
                {
                    savedLayout = layoutManager.CurrentLayout;
                    layoutManager.CurrentLayout = resolvedName;
                }
                // A failure to switch is logged at debug level and the plot goes on.
                try { doc.Editor.SwitchToPaperSpace(); }
                catch (Exception ex) { PluginLog.Debug("Plot", "SwitchToPaperSpace: " + ex.Message); }

                // A fresh GUID folder per call keeps simultaneous or leftover plots from
                // colliding; the finally removes the whole folder.
                tempRoot = Path.Combine(Path.GetTempPath(), "SelleLix", "plot", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempRoot);
                // The sanitized name is also the file name reported to the caller.
                var stem = Sanitize(resolvedName);
                // AutoCAD appends the extension itself, so the plot is handed the stem without `.pdf`.
                var plotStem = Path.Combine(tempRoot, stem);
                var pdfPath = plotStem + ".pdf";

                // Null means success; any string is already a user-facing message.
                var plotError = PlotToFile(doc, layoutId, plotStem, outcome);
                if (plotError != null)
                    return Fail(outcome, plotError);
                if (!File.Exists(pdfPath))
                    return Fail(outcome, "AutoCAD reported no error but produced no file for layout '" + resolvedName + "'.");

                var info = new FileInfo(pdfPath);
                // Example: a 17,500,000-byte file reports "17.5 MB, over the 16 MB" and is not
                // read into memory.
                if (info.Length > MaxPdfBytes)
                    return Fail(outcome, $"Layout '{resolvedName}' plotted to {info.Length / 1e6:F1} MB, over the {MaxPdfBytes / 1_000_000} MB the add-in can hand to the web app. Tell the user to plot this sheet manually and upload it.");

                var bytes = File.ReadAllBytes(pdfPath);
                outcome.Bytes = bytes.Length;
                outcome.FileName = stem + ".pdf";
                // The file is read fully into memory before encoding, so base64 output is about a
                // third larger than Bytes.
                outcome.Base64 = Convert.ToBase64String(bytes);
                PluginLog.Info("Plot", $"layout={resolvedName} device={outcome.Device} bytes={bytes.Length} {sw.ElapsedMilliseconds}ms");
                return outcome;
            }
            catch (Exception ex) { return Fail(outcome, ex.GetType().Name + ": " + ex.Message); }
            finally
            {
                // Each restore has its own try so one failure does not skip the others; these
                // failures are only logged and never change the outcome.
                if (savedLayout != null)
                {
                    try { LayoutManager.Current.CurrentLayout = savedLayout; }
                    catch (Exception ex) { PluginLog.Warn("Plot", "could not restore the current layout: " + ex.Message); }
                }
                if (savedBackground != null)
                {
                    try { AcApp.SetSystemVariable("BACKGROUNDPLOT", savedBackground); }
                    catch (Exception ex) { PluginLog.Warn("Plot", "could not restore BACKGROUNDPLOT: " + ex.Message); }
                }
                // tempRoot stays empty when the run fails before the folder is named, so no delete
                // is attempted.
                if (!string.IsNullOrEmpty(tempRoot))
                {
                    try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); }
                    catch (Exception ex) { PluginLog.Warn("Plot", "temp cleanup failed (non-fatal): " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Copies the layout's page setup onto a PDF device, validates it and plots the sheet to
        /// `plotStem`. Returns null on success, otherwise a message for the model.
        /// </summary>
        static string PlotToFile(Document doc, ObjectId layoutId, string plotStem, PlotOutcome outcome)
        {
            string device = FindPdfDevice();
            if (device == null)
                return "This AutoCAD has no PDF plotter configured (DWG To PDF.pc3 is missing). Tell the user; this is a machine setup problem and retrying will not help.";
            // Recorded before the plot so a failed outcome still names the device that was tried.
            outcome.Device = device;

            PlotInfo plotInfo;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
                // A fresh PlotSettings copied from the layout is changed instead of the layout
                // itself, which stays open read-only; it reaches the plot only as
                // OverrideSettings.
                var ps = new PlotSettings(layout.ModelType);
                ps.CopyFrom(layout);
                var psv = PlotSettingsValidator.Current;
                // step names the stage reached, so the rejection message says where AutoCAD
                // refused; the callback passed to ApplyInOrder and the media fallback keep it
                // current.
                string step = "RefreshLists";
                try
                {
                    // The lambda is the media stage: the layout's exact canonical media name
                    // first, then the closest size match, and if both fail, ps keeps whatever
                    // media it already has.
                    PageSetupService.ApplyInOrder(psv, ps, device, () =>
                    {
                        try
                        {
                            psv.SetCanonicalMediaName(ps, layout.CanonicalMediaName);
                        }
                        catch (Exception ex)
                        {
                            PluginLog.Warn("Plot", $"media '{layout.CanonicalMediaName}' unavailable: {ex.Message}; closest match to {layout.PlotPaperSize.X:0.#}x{layout.PlotPaperSize.Y:0.#} mm (tab units {layout.PlotPaperUnits})");
                            step = "SetClosestMediaName";
                            try
                            {
                                // The layout's paper size is passed in as millimetres.
                                psv.SetClosestMediaName(ps, layout.PlotPaperSize.X, layout.PlotPaperSize.Y, PlotPaperUnit.Millimeters, false);
                            }
                            catch (Exception inner)
                            {
                                PluginLog.Warn("Plot", $"closest-media match failed too: {inner.Message}; keeping '{ps.CanonicalMediaName}'");
                            }
                            // Device text is amended so the caller can see that the paper was
                            // substituted and which media was used.
                            outcome.Device = device + " (closest paper match: " + ps.CanonicalMediaName + ")";
                        }
                    }, default(PlotRotation?), null, s => step = s);

                    plotInfo = new PlotInfo { Layout = layoutId, OverrideSettings = ps };
                    step = "PlotInfoValidator.Validate";
                    new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(plotInfo);
                }
                catch (Exception ex)
                {
                    // Returning here disposes the transaction without committing it.
                    return $"AutoCAD rejected the plot settings for layout '{layout.LayoutName}' at {step}: {ex.GetType().Name}: {ex.Message}";
                }
                tr.Commit();
            }

            try
            {
                // The progress dialog is required by the engine calls below but is hidden right
                // after OnBeginPlot.
                using (var engine = PlotFactory.CreatePublishEngine())
                using (var progress = new PlotProgressDialog(false, 1, true))
                {
                    progress.set_PlotMsgString(PlotMessageIndex.DialogTitle, "SelleLix");
                    progress.LowerPlotProgressRange = 0;
                    progress.UpperPlotProgressRange = 100;
                    progress.PlotProgressPos = 0;
                    progress.OnBeginPlot();
                    progress.IsVisible = false;
                    engine.BeginPlot(progress, null);
                    try
                    {
                        // plotStem is passed as the output file name with plot-to-file set to
                        // true.
                        engine.BeginDocument(plotInfo, doc.Name, null, 1, true, plotStem);
                        try
                        {
                            progress.OnBeginSheet();
                            progress.LowerSheetProgressRange = 0;
                            progress.UpperSheetProgressRange = 100;
                            progress.SheetProgressPos = 0;
                            // One page: begin, generate graphics, end, matching the single-sheet
                            // count given to the dialog and to BeginDocument.
                            engine.BeginPage(new PlotPageInfo(), plotInfo, true, null);
                            engine.BeginGenerateGraphics(null);
                            engine.EndGenerateGraphics(null);
                            engine.EndPage(null);
                            progress.OnEndSheet();
                        }
                        finally
                        {
                            // The nested finally blocks ensure EndDocument runs before EndPlot
                            // even when a page step throws.
                            engine.EndDocument(null);
                        }
                    }
                    finally
                    {
                        engine.EndPlot(null);
                        progress.OnEndPlot();
                    }
                }
            }
            catch (Exception ex)
            {
                return "AutoCAD could not plot this layout: " + ex.GetType().Name + ": " + ex.Message;
            }
            // Reached only when no engine call threw; Plot still checks separately that the file
            // exists.
            return null;
        }

        /// <summary>
        /// Returns the device list's own spelling of the match, or null when no PDF device exists
        /// or enumeration throws.
        /// </summary>
        static string FindPdfDevice()
        {
            try
            {
                var devices = new List<string>();
                foreach (string name in PlotSettingsValidator.Current.GetPlotDeviceList())
                {
                    // Null entries are dropped so the case-insensitive comparison and the join in
                    // the log never see null.
                    if (name != null) devices.Add(name);
                }
                foreach (var want in PdfDevices)
                {
                    var match = devices.FirstOrDefault(n => string.Equals(n, want, StringComparison.OrdinalIgnoreCase));
                    if (match != null) return match;
                }
                // Only the first 20 device names are logged, to keep the warning short.
                PluginLog.Warn("Plot", "no PDF device among: " + string.Join(", ", devices.Take(20)));
            }
            catch (Exception ex)
            {
                PluginLog.Warn("Plot", "device enumeration failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Example: "A/B: Plan" becomes "A_B_ Plan". Names over 80 characters are cut and trimmed
        /// again, and a name that ends up empty falls back to "layout".
        /// </summary>
        static string Sanitize(string name)
        {
            var bad = Path.GetInvalidFileNameChars();
            var clean = new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
            if (clean.Length > 80) clean = clean.Substring(0, 80).Trim();
            return clean.Length > 0 ? clean : "layout";
        }

        /// <summary>
        /// Sets Error, nulls Base64 so Ok reads false, logs a warning and returns the same object
        /// so callers can return it directly.
        /// </summary>
        static PlotOutcome Fail(PlotOutcome o, string error)
        {
            o.Base64 = null;
            o.Error = error;
            PluginLog.Warn("Plot", error);
            return o;
        }
    }
}
