using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using SelleLix.AutoCADPlugin.Drawing;
using SelleLix.PluginCore.Roslyn;

namespace SelleLix.AutoCADPlugin.Roslyn
{
    /// <summary>
    /// The snippet's <c>ctx</c>: the run's transaction, database and editor, page-setup helpers
    /// (<see cref="PageSetupService"/>) and object inspection (<see cref="ClassDump"/>). Every
    /// helper works inside the run's transaction, so an aborted run leaves nothing behind. The
    /// helpers that change the drawing refuse in a read-only run.
    /// </summary>
    [ScriptSurface]
    public sealed class AcadScriptContext
    {
        private readonly bool _isWriteRun;

        public AcadScriptContext(Transaction tr, bool isWriteRun, Database db, Editor ed)
        {
            Transaction = tr;
            _isWriteRun = isWriteRun;
            Database = db;
            Editor = ed;
        }

        /// <summary>The run's transaction: committed only for an approved write run.</summary>
        public Transaction Transaction { get; }
        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>A layout's sheet (device, paper, printable area, rotation, plot style table) as JSON.</summary>
        public string PageSetupJson(string layout) => PageSetupService.PageSetupJson(Transaction, Database, layout);

        /// <summary>The plot devices, plot style tables and named page setups; with a device, its papers and their sizes.</summary>
        public string PageSetupOptionsJson(string? device = null) => PageSetupService.PageSetupOptionsJson(Transaction, Database, device);

        /// <summary>Creates a paper layout; returns it as JSON with its handle.</summary>
        public string NewLayout(string name)
        {
            RequireWriteRun(nameof(NewLayout));
            return PageSetupService.NewLayout(Transaction, Database, name);
        }

        /// <summary>Sets a paper layout's device, paper (canonical media name), rotation and plot style table, at 1:1.</summary>
        public string SetPageSetup(string layout, string device, string canonicalMedia, int rotationDeg = 0, string? plotStyleTable = null)
        {
            RequireWriteRun(nameof(SetPageSetup));
            return PageSetupService.SetPageSetup(Transaction, Database, layout, device, canonicalMedia, rotationDeg, plotStyleTable);
        }

        /// <summary>Applies one of the drawing's named page setups to a paper layout.</summary>
        public string ApplyNamedPageSetup(string layout, string pageSetupName)
        {
            RequireWriteRun(nameof(ApplyNamedPageSetup));
            return PageSetupService.ApplyNamedPageSetup(Transaction, Database, layout, pageSetupName);
        }

        /// <summary>Per space, the object classes with counts, DXF names, proxies and sample handles, plus the named-object dictionaries; JSON.</summary>
        public string ClassCensus(int maxRows = 120) => ClassDump.ClassCensus(Transaction, Database, maxRows);

        /// <summary>The readable properties of the object with this handle (hex); JSON.</summary>
        public string Describe(string handle) => ClassDump.Describe(Transaction, ViewFraming.ResolveHandle(Database, handle));

        private void RequireWriteRun(string helper)
        {
            if (!_isWriteRun)
                throw new InvalidOperationException($"ctx.{helper} changes the drawing, so it only runs once the user has approved the snippet; nothing was changed.");
        }
    }
}
