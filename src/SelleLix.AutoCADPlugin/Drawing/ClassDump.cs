/*
 * Produces JSON diagnostics on which object classes a drawing holds, for spotting Civil (Aecc)
 * objects and proxies. ClassCensus walks every layout block record and the top-level entries of
 * the named objects dictionary. CensusOf groups each layout's entities by runtime class name, with
 * counts, sample handles and proxy origin. Describe reflects over one object's public properties
 * and shortens each value through Render. Summary and CountsAsAecc serve a caller that does its
 * own AECC and proxy tally. The caps on spaces, dictionaries, class rows and properties each set a
 * flag in the output when they cut something off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace SelleLix.AutoCADPlugin.Drawing
{
    [SupportedOSPlatform("windows")]
    internal static class ClassDump
    {
        /// <summary>
        /// Default cap on the distinct class names listed per space.
        /// </summary>
        private const int MaxClassRows = 120;
        private const int MaxSampleHandles = 3;
        private const int MaxProperties = 60;
        private const int MaxValueChars = 200;
        private const int MaxDictionaries = 40;
        private const int MaxSpaces = 40;

        // Case-insensitive Aecc-prefix test.
        private static bool IsAecc(string name) =>
            name != null && name.StartsWith("Aecc", StringComparison.OrdinalIgnoreCase);

        internal static bool Civil3dLoaded() => CivilAssemblies.IsLoaded;

        internal static object Summary(
            bool civil3dLoaded, int aeccObjects, int proxyObjects,
            object objects = null, bool objectsTruncated = false, string objectsError = null)
        {
            // When no object inventory was produced (both objects and objectsError are null), the
            // shorter shape is returned so those fields don't appear in the output at all.
            if (objects == null && objectsError == null)
                return new { civil3dLoaded, aeccObjects, proxyObjects };
            return new { civil3dLoaded, aeccObjects, proxyObjects, objects, objectsTruncated, objectsError };
        }

        // An entry counts as AECC when its class or DXF name carries the Aecc
        // prefix. isProxy reports whether the class looks like a proxy or zombie.
        internal static bool CountsAsAecc(ObjectId id, out bool isProxy)
        {
            isProxy = false;
            try
            {
                var name = id.ObjectClass?.Name;
                var dxf = id.ObjectClass?.DxfName;
                // Proxy detection here goes by name only, and the object is never opened. A DXF
                // name containing PROXY, or a class name containing Proxy or Zombie, counts in any
                // letter case.
                isProxy = (dxf != null && dxf.IndexOf("PROXY", StringComparison.OrdinalIgnoreCase) >= 0)
                    || (name != null && name.IndexOf("Proxy", StringComparison.OrdinalIgnoreCase) >= 0)
                    || (name != null && name.IndexOf("Zombie", StringComparison.OrdinalIgnoreCase) >= 0);
                return IsAecc(name) || IsAecc(dxf);
            }
            catch (Exception) { return false; }
        }

        // ---- census -------------------------------------------------------

        internal static string ClassCensus(Transaction tr, Database db, int maxRows = MaxClassRows)
        {
            var spaces = new List<object>();
            bool spacesTruncated = false;

            // Only layout records, the model and paper spaces, are censused; after MaxSpaces the
            // loop keeps running only to set the flag.
            foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (!btr.IsLayout) continue;
                if (spaces.Count >= MaxSpaces) { spacesTruncated = true; continue; }
                spaces.Add(CensusOf(tr, btr.Name, btr, maxRows));
            }

            var dictionaries = new List<object>();
            bool dictTruncated = false;
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            int d = 0;
            foreach (DBDictionaryEntry e in nod)
            {
                // d is tested before it is incremented, so the first MaxDictionaries entries are
                // kept, and one more entry sets dictTruncated and stops the loop.
                if (d++ >= MaxDictionaries) { dictTruncated = true; break; }
                var entryClass = new Dictionary<string, int>(StringComparer.Ordinal);
                int subEntries = 0;
                string entryKind = "UNKNOWN";
                try
                {
                    // entryKind is set before the object is opened, so it survives a failure
                    // there. Only entries that are themselves dictionaries are expanded, one level
                    // deep, by tallying their children by class name. A failure midway keeps the
                    // partial tally and logs it.
                    entryKind = e.Value.ObjectClass?.Name ?? "UNKNOWN";
                    if (tr.GetObject(e.Value, OpenMode.ForRead) is DBDictionary sub)
                        foreach (DBDictionaryEntry se in sub)
                        {
                            subEntries++;
                            var cn = se.Value.ObjectClass?.Name ?? "UNKNOWN";
                            entryClass[cn] = entryClass.TryGetValue(cn, out var v) ? v + 1 : 1;
                        }
                }
                catch (Exception ex) { PluginLog.Debug("ClassDump", $"dict {e.Key}: {ex.Message}"); }
                // The output field entryClass holds entryKind, while subClasses holds the local
                // dictionary that is named entryClass.
                dictionaries.Add(new { key = e.Key, entryClass = entryKind, subEntries, subClasses = entryClass });
            }

            var payload = new { civil3dLoaded = Civil3dLoaded(), spaces, spacesTruncated, dictionaries, dictTruncated };
            return JsonConvert.SerializeObject(payload);
        }

        private static object CensusOf(Transaction tr, string spaceName, BlockTableRecord btr, int maxRows)
        {
            var rows = new Dictionary<string, ClassRow>(StringComparer.Ordinal);
            int entities = 0;
            bool classesSkipped = false;
            foreach (ObjectId id in btr)
            {
                // entities counts every entry in the block record, including entries whose class
                // gets no row.
                entities++;
                string cn, dxf, app;
                try
                {
                    // Any failure to read the class falls back to UNKNOWN, so all such entities
                    // merge into a single row.
                    cn = id.ObjectClass?.Name ?? "UNKNOWN";
                    dxf = id.ObjectClass?.DxfName ?? "";
                    app = id.ObjectClass?.AppName ?? "";
                }
                catch (Exception) { cn = "UNKNOWN"; dxf = ""; app = ""; }

                ClassRow row;
                if (!rows.TryGetValue(cn, out row))
                {
                    if (rows.Count >= maxRows) { classesSkipped = true; continue; } // bound the payload, keep counting below only for known rows
                    row = new ClassRow { ClassName = cn, DxfName = dxf, AppName = app };
                    rows[cn] = row;
                }
                row.Count++;
                // Samples are the handles of the first three entities of that class met in
                // iteration order.
                if (row.Samples.Count < MaxSampleHandles) row.Samples.Add(id.Handle.ToString());

                // Only the first entity of each class is opened for the proxy test, and its result
                // stands for the whole row. ProxyChecked is set in finally, so an open that fails
                // is not retried for that class.
                if (!row.ProxyChecked)
                {
                    try
                    {
                        var obj = tr.GetObject(id, OpenMode.ForRead);
                        if (obj is ProxyEntity pe) { row.IsProxy = true; row.OriginalClassName = pe.OriginalClassName; row.OriginalDxfName = pe.OriginalDxfName; }
                        else if (obj is ProxyObject po) { row.IsProxy = true; row.OriginalClassName = po.OriginalClassName; row.OriginalDxfName = po.OriginalDxfName; }
                    }
                    catch (Exception ex) { PluginLog.Debug("ClassDump", $"proxy read: {ex.Message}"); }
                    finally { row.ProxyChecked = true; }
                }
            }

            // Rows are listed with the most frequent classes first.
            var list = rows.Values
                .OrderByDescending(r => r.Count)
                .Select(r => new
                {
                    className = r.ClassName,
                    dxfName = r.DxfName,
                    appName = r.AppName,
                    count = r.Count,
                    isProxy = r.IsProxy,
                    originalClassName = r.OriginalClassName,
                    originalDxfName = r.OriginalDxfName,
                    sampleHandles = r.Samples
                })
                .ToList();

            return new { space = spaceName, entities, truncated = classesSkipped, classes = list };
        }

        // ---- describe -----------------------------------------------------

        // Lists the readable public properties of a DBObject with rendered
        // values, capped at maxProperties.
        internal static string Describe(Transaction tr, ObjectId id, int maxProperties = MaxProperties)
        {
            // Opens the object read-only in the caller's transaction; if the open fails, the
            // exception leaves Describe.
            var o = tr.GetObject(id, OpenMode.ForRead);
            var type = o.GetType();
            var props = new Dictionary<string, object>(StringComparer.Ordinal);
            int n = 0;
            bool propertiesSkipped = false;

            foreach (PropertyInfo pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Write-only and indexed properties are skipped and don't count toward the cap.
                if (!pi.CanRead || pi.GetIndexParameters().Length > 0) continue;
                // The flag is set only when a further readable property exists after maxProperties
                // have been rendered; exactly maxProperties readable properties leave it false.
                if (n >= maxProperties) { propertiesSkipped = true; break; }
                n++;
                try { props[pi.Name] = Render(pi.GetValue(o)); }
                catch (TargetInvocationException tie) { props[pi.Name] = "(threw " + (tie.InnerException?.GetType().Name ?? "Exception") + ")"; }
                catch (Exception ex) { props[pi.Name] = "(threw " + ex.GetType().Name + ")"; }
            }

            string origClass = null, origDxf = null, appDesc = null;
            if (o is ProxyEntity pe) { origClass = pe.OriginalClassName; origDxf = pe.OriginalDxfName; appDesc = pe.ApplicationDescription; }
            else if (o is ProxyObject po) { origClass = po.OriginalClassName; origDxf = po.OriginalDxfName; appDesc = po.ApplicationDescription; }

            // isProxy is true only for a proxy entity or object whose original class name was read
            // as non-null, unlike the name-based test in CountsAsAecc.
            var payload = new
            {
                handle = id.Handle.ToString(),
                runtimeType = id.ObjectClass?.Name ?? "UNKNOWN",
                dxfName = id.ObjectClass?.DxfName ?? "",
                appName = id.ObjectClass?.AppName ?? "",
                isProxy = origClass != null,
                originalClassName = origClass,
                originalDxfName = origDxf,
                applicationDescription = appDesc,
                propertiesTruncated = propertiesSkipped,
                properties = props
            };
            return JsonConvert.SerializeObject(payload);
        }

        /// <summary>
        /// Turns a property value into a scalar that JSON.NET writes plainly. Primitives pass
        /// through, enums become their names, and ids become handle strings, with a null id as
        /// null. Points use ToString. Anything else becomes its type name in parentheses, so nested
        /// objects are never serialized.
        /// </summary>
        private static object Render(object v)
        {
            switch (v)
            {
                case null: return null;
                // A 250-character string becomes its first 200 characters followed by "…".
                case string s: return s.Length > MaxValueChars ? s.Substring(0, MaxValueChars) + "…" : s;
                case bool:
                case byte:
                case sbyte:
                case short:
                case ushort:
                case int:
                case uint:
                case long:
                case ulong:
                case float:
                case double:
                case decimal:
                    return v;
                case Enum e: return e.ToString();
                case ObjectId oid: return oid.IsNull ? null : oid.Handle.ToString();
                case Point2d p2: return p2.ToString();
                case Point3d p3: return p3.ToString();
                default: return "(" + v.GetType().Name + ")";
            }
        }

        /// <summary>
        /// One census row per class name within a space; the proxy fields come from the first
        /// entity of that class that was opened.
        /// </summary>
        private sealed class ClassRow
        {
            public int Count;
            public bool IsProxy;
            public bool ProxyChecked;
            public string OriginalClassName;
            public string OriginalDxfName;
            public string ClassName = "";
            public string DxfName = "";
            public string AppName = "";
            public readonly List<string> Samples = new List<string>();
        }
    }
}
