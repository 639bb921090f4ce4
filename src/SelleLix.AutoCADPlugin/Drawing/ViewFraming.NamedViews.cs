using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace SelleLix.AutoCADPlugin.Drawing
{
    /// <summary>The named-view half of the target resolution: a capture target that is not a
    /// layout is looked up among the drawing's named views.</summary>
    internal static partial class ViewFraming
    {
        /// <summary>Every named view's name, sorted ignoring case.</summary>
        internal static IReadOnlyList<string> NamedViewNames(Document doc)
        {
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var names = NamedViews(tr, doc.Database).Select(v => v.Name).ToList();
                tr.Commit();
                names.Sort(StringComparer.OrdinalIgnoreCase);
                return names;
            }
        }

        /// <summary>Make a named view current (exact name first, then ignoring case) and describe
        /// it as "named view "name"". Returns false with <paramref name="note"/> empty when the
        /// name matches nothing.</summary>
        internal static bool TrySetNamedView(Document doc, string name, out string note)
        {
            note = "";
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var views = NamedViews(tr, doc.Database);
                var match = views.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.Ordinal))
                            ?? views.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
                if (match == null) return false;
                doc.Editor.SetCurrentView(match);
                tr.Commit();
                note = "named view \"" + match.Name + "\"";
                return true;
            }
        }

        /// <summary>The drawing's named views, opened for read in <paramref name="tr"/>.</summary>
        internal static List<ViewTableRecord> NamedViews(Transaction tr, Database db) =>
            ((SymbolTable)tr.GetObject(db.ViewTableId, OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => (ViewTableRecord)tr.GetObject(id, OpenMode.ForRead))
                .ToList();
    }
}
