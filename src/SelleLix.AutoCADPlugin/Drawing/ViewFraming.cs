using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace SelleLix.AutoCADPlugin.Drawing
{
    /// <summary>
    /// The framing and restore half of <see cref="ViewCapture"/>: <c>Snapshot</c>/<c>Apply</c>,
    /// <c>ExtentsOf</c>, <c>SetViewTo</c>/<c>SetViewToWindow</c>, <c>ResolveHandle</c>, and the
    /// layout resolution.
    ///
    /// Everything here touches the drawing and must run on AutoCAD's main thread.
    ///
    /// Lengths stay in the drawing's units end to end; nothing re-derives a size from pixels.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static partial class ViewFraming
    {
        /// <summary>Everything <see cref="Apply"/> needs to put the user's view back: the
        /// current layout and the current view.</summary>
        internal readonly struct Restore
        {
            /// <summary>
            /// Null when that half of the snapshot failed; Apply then skips it.
            /// </summary>
            internal readonly string? Layout;
            internal readonly ViewTableRecord? View;

            internal Restore(string? layout, ViewTableRecord? view)
            {
                Layout = layout;
                View = view;
            }
        }

        /// <summary>
        /// Each half is captured on its own. A failure is logged and leaves that field null rather
        /// than losing the other half.
        /// </summary>
        internal static Restore Snapshot(Document doc)
        {
            string? layout = null;
            ViewTableRecord? view = null;
            try { layout = LayoutManager.Current.CurrentLayout; }
            catch (Exception ex) { PluginLog.Debug("ViewFraming", "layout snapshot failed: " + ex.Message); }
            try { view = doc.Editor.GetCurrentView(); }
            catch (Exception ex) { PluginLog.Debug("ViewFraming", "view snapshot failed: " + ex.Message); }
            return new Restore(layout, view);
        }

        /// <summary>Put the drawing back how <see cref="Snapshot"/> found it. Best-effort in both
        /// halves: a failed layout switch must not stop the view restore, and a failed view
        /// restore must not be what the caller's exception surfaces as.</summary>
        internal static void Apply(Document doc, in Restore r)
        {
            try
            {
                // Only switches when the current layout differs (ordinal), avoiding a needless
                // layout switch.
                if (r.Layout != null &&
                    !string.Equals(LayoutManager.Current.CurrentLayout, r.Layout, StringComparison.Ordinal))
                {
                    LayoutManager.Current.CurrentLayout = r.Layout;
                }
            }
            catch (Exception ex) { PluginLog.Warn("ViewFraming", "layout restore failed: " + ex.Message); }
            try
            {
                if (r.View != null) doc.Editor.SetCurrentView(r.View);
            }
            catch (Exception ex) { PluginLog.Warn("ViewFraming", "view restore failed: " + ex.Message); }
            // The snapshot's view is disposed here, so each Restore is meant to be applied once.
            try { r.View?.Dispose(); } catch { }
        }

        /// <summary>A handle (hex) -> its ObjectId, or an ArgumentException that says why.</summary>
        internal static ObjectId ResolveHandle(Database db, string handleHex)
        {
            if (string.IsNullOrWhiteSpace(handleHex))
            {
                throw new ArgumentException("handle is required");
            }
            // HexNumber accepts bare hex digits only: "1A3" gives 419, while "0x1A3" is rejected.
            if (!long.TryParse(handleHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var raw))
            {
                throw new ArgumentException($"handle '{handleHex}' is not hexadecimal");
            }
            // A null or erased id is reported the same as an unknown handle.
            if (!db.TryGetObjectId(new Handle(raw), out var id) || id.IsNull || id.IsErased)
            {
                throw new ArgumentException($"no object with handle {handleHex} in this drawing");
            }
            return id;
        }

        /// <summary>The union of the extents of a set of already-resolved entities, in the
        /// drawing's units. An empty or entirely non-drawable set is an argument error rather
        /// than a 0x0 view.</summary>
        internal static Extents3d ExtentsOf(Transaction tr, IEnumerable<ObjectId> ids)
        {
            Extents3d? union = null;
            foreach (var id in ids)
            {
                // Objects that are not entities are skipped without logging.
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                Extents3d e3;
                try { e3 = e.GeometricExtents; }
                catch (Exception ex)
                {
                    // An entity without geometric extents is skipped rather than failing the
                    // whole fit.
                    PluginLog.Debug("ViewFraming", $"no extents for {id.Handle}: {ex.Message}");
                    continue;
                }
                // Extents3d is a struct, so it is copied, merged and stored back; the nullable's
                // value cannot be changed in place.
                if (union == null) union = e3;
                else { var merged = union.Value; merged.AddExtents(e3); union = merged; }
            }
            if (union == null) throw new ArgumentException("none of those handles has drawable extents");
            return union.Value;
        }

        /// <summary>Point the camera at a bounding box: centre on it and make the view as wide
        /// and as tall as the box times <paramref name="pad"/>.</summary>
        internal static void SetViewTo(Editor ed, Extents3d ext, double pad)
        {
            // The 1e-6 floor keeps a point or a straight horizontal or vertical line from giving a
            // zero-sized view. A 100 x 50 box with pad 1.1 gives a 110 x 55 view.
            var w = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, 1e-6);
            var h = Math.Max(ext.MaxPoint.Y - ext.MinPoint.Y, 1e-6);
            using var v = new ViewTableRecord();
            v.CenterPoint = new Point2d(
                (ext.MinPoint.X + ext.MaxPoint.X) / 2d,
                (ext.MinPoint.Y + ext.MaxPoint.Y) / 2d);
            v.Width = w * pad;
            v.Height = h * pad;
            ed.SetCurrentView(v);
        }

        /// <summary>Frame an explicit rectangle (drawing units); the view keeps the rectangle's
        /// own aspect.</summary>
        internal static void SetViewToWindow(Editor ed, double x0, double y0, double x1, double y1)
        {
            // Corners may come in either order; min and max normalise them.
            var minX = Math.Min(x0, x1);
            var maxX = Math.Max(x0, x1);
            var minY = Math.Min(y0, y1);
            var maxY = Math.Max(y0, y1);
            using var v = new ViewTableRecord();
            v.CenterPoint = new Point2d((minX + maxX) / 2d, (minY + maxY) / 2d);
            v.Width = Math.Max(maxX - minX, 1e-6);
            v.Height = Math.Max(maxY - minY, 1e-6);
            ed.SetCurrentView(v);
        }

        /// <summary>Every layout's tab name, sorted ignoring case.</summary>
        internal static IReadOnlyList<string> LayoutNames(Document doc)
        {
            var names = new List<string>();
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var dict = (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead);
                foreach (var entry in dict)
                {
                    names.Add(entry.Key);
                }
                tr.Commit();
                // The names are dictionary keys, so this sort ignores tab order, unlike the
                // tab-order listing in PageSetupService.
                names.Sort(StringComparer.OrdinalIgnoreCase);
                return names;
            }
        }

        /// <summary>Make a named layout current and describe it as "model space" or
        /// "layout "name"". Returns false with <paramref name="note"/> empty when the name
        /// matches nothing.</summary>
        internal static bool TrySetLayout(Document doc, string name, out string note)
        {
            note = "";
            // "model" in any case maps to "Model". An exact match is preferred, then the first
            // case-insensitive match in sorted order.
            var wanted = string.Equals(name, "model", StringComparison.OrdinalIgnoreCase) ? "Model" : name;
            // The second lookup runs, and opens a second transaction, only when no exact match
            // exists.
            var match = LayoutNames(doc).FirstOrDefault(n => string.Equals(n, wanted, StringComparison.Ordinal))
                        ?? LayoutNames(doc).FirstOrDefault(n => string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase));
            if (match == null) return false;
            if (!string.Equals(LayoutManager.Current.CurrentLayout, match, StringComparison.Ordinal))
            {
                LayoutManager.Current.CurrentLayout = match;
            }
            note = string.Equals(match, "Model", StringComparison.OrdinalIgnoreCase)
                ? "model space"
                : "layout \"" + match + "\"";
            return true;
        }
    }
}
