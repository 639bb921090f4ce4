using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using SelleLix.AutoCADPlugin.Bridge;

namespace SelleLix.AutoCADPlugin.Drawing
{
    /// <summary>
    /// The bridge's drawing reads: which drawing and layout is active, the drawing's context
    /// (units, layouts, layers, named views), entity counts per space, and zoom to a handle.
    /// Replies are plain anonymous objects with camelCase names. Runs on AutoCAD's main thread
    /// on the active drawing.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static class DrawingReader
    {
        /// <summary>Factor applied to the framed entity's extents, as for a capture.</summary>
        private const double ZoomPad = 1.4;

        /// <summary>The drawing's identity for the drawing-swap check: its fingerprint GUID,
        /// which a save-as keeps and another drawing under the same path does not have.</summary>
        internal static string Fingerprint(Database db) => db.FingerprintGuid ?? "";

        internal static object BuildActiveLayout(Document doc)
        {
            var layout = LayoutManager.Current.CurrentLayout ?? "";
            return new
            {
                drawing = DrawingTarget.FileNameOf(doc.Name),
                path = doc.Name,
                fingerprint = Fingerprint(doc.Database),
                layout,
                isModelSpace = IsModel(layout),
            };
        }

        internal static object BuildDrawingContext(Document doc)
        {
            var db = doc.Database;
            var layout = LayoutManager.Current.CurrentLayout ?? "";
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layouts = Layouts(tr, db).Select(l => l.LayoutName).ToList();
                var layers = ((SymbolTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead))
                    .Select(l => new { name = l.Name, on = !l.IsOff, frozen = l.IsFrozen, locked = l.IsLocked })
                    .OrderBy(l => l.name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var views = ViewFraming.NamedViews(tr, db).Select(v => v.Name)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                tr.Commit();
                return new
                {
                    drawing = DrawingTarget.FileNameOf(doc.Name),
                    path = doc.Name,
                    fingerprint = Fingerprint(db),
                    layout,
                    isModelSpace = IsModel(layout),
                    units = db.Insunits.ToString(),
                    layouts,
                    layers,
                    namedViews = views,
                };
            }
        }

        /// <summary>Per space (model, then each layout in tab order) the entity total and the
        /// count per DXF name, plus the Civil 3D summary: AECC and proxy counts and, with Civil 3D
        /// loaded, its objects (or the error's type name when reading them failed).</summary>
        internal static object BuildEntityCounts(Document doc)
        {
            var db = doc.Database;
            var spaces = new List<object>();
            int aecc = 0, proxies = 0;
            bool civilLoaded = ClassDump.Civil3dLoaded();
            object? civilObjects = null;
            bool civilTruncated = false;
            string? civilError = null;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var layout in Layouts(tr, db))
                {
                    var byDxfName = new SortedDictionary<string, int>(StringComparer.Ordinal);
                    int total = 0;
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead))
                    {
                        total++;
                        var dxf = id.ObjectClass?.DxfName;
                        if (string.IsNullOrEmpty(dxf)) dxf = id.ObjectClass?.Name ?? "UNKNOWN";
                        byDxfName[dxf] = byDxfName.TryGetValue(dxf, out var n) ? n + 1 : 1;
                        if (ClassDump.CountsAsAecc(id, out var isProxy)) aecc++;
                        if (isProxy) proxies++;
                    }
                    spaces.Add(new { space = layout.LayoutName, total, byDxfName });
                }
                if (civilLoaded)
                {
                    try
                    {
                        var civil = CivilReader.Read(tr, db);
                        civilObjects = civil.objects;
                        civilTruncated = civil.truncated;
                    }
                    catch (Exception ex)
                    {
                        PluginLog.Warn("DrawingReader", "Civil 3D objects unreadable: " + ex.GetType().Name + ": " + ex.Message);
                        civilError = ex.GetType().Name;
                    }
                }
                tr.Commit();
            }
            return new
            {
                spaces,
                civil = ClassDump.Summary(civilLoaded, aecc, proxies, civilObjects!, civilTruncated, civilError!),
            };
        }

        /// <summary>Frames the entity with this handle. An unknown, bad or non-drawable handle
        /// is an answer (<c>zoomed = false</c> and why), not a failure.</summary>
        internal static object ZoomToHandle(Document doc, string handle)
        {
            ObjectId id;
            Extents3d ext;
            try
            {
                id = ViewFraming.ResolveHandle(doc.Database, handle);
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    ext = ViewFraming.ExtentsOf(tr, new[] { id });
                    tr.Commit();
                }
            }
            catch (ArgumentException ex)
            {
                return new { zoomed = false, handle, reason = ex.Message };
            }
            ViewFraming.SetViewTo(doc.Editor, ext, ZoomPad);
            return new
            {
                zoomed = true,
                handle,
                dxfName = id.ObjectClass?.DxfName ?? "",
                framed = $"{id.ObjectClass?.DxfName} {handle}: ({ext.MinPoint.X:0.###},{ext.MinPoint.Y:0.###})-({ext.MaxPoint.X:0.###},{ext.MaxPoint.Y:0.###})",
            };
        }

        private static bool IsModel(string layout) =>
            string.Equals(layout, "Model", StringComparison.OrdinalIgnoreCase);

        /// <summary>Every layout (Model included), in tab order.</summary>
        private static List<Layout> Layouts(Transaction tr, Database db)
        {
            var layouts = new List<Layout>();
            foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
                layouts.Add((Layout)tr.GetObject(e.Value, OpenMode.ForRead));
            return layouts.OrderBy(l => l.TabOrder).ToList();
        }
    }
}
