/*
 * Builds an inventory of Civil objects in a drawing, read through the caller's transaction: for
 * each kind it records the full id count and up to MaxNames sorted names. Read visits the kinds in
 * a fixed order and passes each id list to Named. Every Named call shares one Result and its
 * stopwatch, so kinds read later get less of the time budget and may end with fewer names or none.
 * Profiles, sample line groups, parcels and site feature lines are found by opening their parent
 * alignments or sites. Failures on single objects are logged and skipped rather than ending the
 * read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

namespace SelleLix.AutoCADPlugin.Drawing
{
    internal static class CivilReader
    {
        /// <summary>
        /// Upper bound on the names kept per kind; counts are not capped.
        /// </summary>
        internal const int MaxNames = 50;
        // Time budget for collecting names across all kinds; counts are always
        // complete, names stop once the budget is spent.
        internal const int BudgetMs = 150;

        // Kept out of line so the Civil3D assemblies are only bound when this
        // method actually runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Result Read(Transaction tr, Database db)
        {
            var doc = CivilDocument.GetCivilDocument(db); // throws when Civil3D is absent
            var r = new Result();
            // The stopwatch starts here and every Named call below reads it, so the budget covers
            // all kinds together, and kinds near the end are the first to lose names.
            r.sw.Start();

            // Alignment and site ids are read once and reused as parents for profiles, sample line
            // groups, feature lines and parcels.
            var alignments = Ids(doc.GetAlignmentIds());
            var sites = Ids(doc.GetSiteIds());

            Named(r, "alignments", alignments, id => Name(tr, id));
            // Profiles are labelled through Owned, so profile "EG" on alignment "Main" becomes "EG
            // (Main)".
            Named(r, "profiles", ChildIds<Alignment>(tr, alignments, a => a.GetProfileIds()), id => Owned(tr, id));
            Named(r, "surfaces", Ids(doc.GetSurfaceIds()), id => Name(tr, id));
            Named(r, "corridors", Ids(doc.CorridorCollection), id => Name(tr, id));
            Named(r, "pipeNetworks", Ids(doc.GetPipeNetworkIds()), id => Name(tr, id));
            try
            {
                // Pressure networks live in a separate assembly that may not be
                // available; failing to read them must not abort the rest.
                ReadPressureNetworks(tr, db, r);
            }
            catch (Exception ex) { PluginLog.Debug("Civil", $"pressure networks unavailable: {ex.GetType().Name}"); }
            Named(r, "pointGroups", Ids(doc.PointGroups), id => Name(tr, id));

            // COGO points get a count only; names stays null, and the attribute on Kind.names
            // leaves it out of the JSON.
            r.objects["cogoPoints"] = new Kind { count = (int)doc.CogoPoints.Count };

            var fl = Ids(doc.GetSitelessFeatureLineIds());
            // The feature line count is the siteless lines plus the lines read from every site.
            fl.AddRange(ChildIds<Site>(tr, sites, s => s.GetFeatureLineIds()));
            Named(r, "featureLines", fl, id => Name(tr, id));

            Named(r, "sites", sites, id => Name(tr, id));
            Named(r, "parcels", ChildIds<Site>(tr, sites, s => s.GetParcelIds()), id => Name(tr, id));
            Named(r, "sampleLineGroups", ChildIds<Alignment>(tr, alignments, a => a.GetSampleLineGroupIds()), id => Owned(tr, id));

            return r;
        }

        // Separate, non-inlined method so the pressure pipes assembly is only
        // bound here; a load failure surfaces as an exception caught by Read.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ReadPressureNetworks(Transaction tr, Database db, Result r)
        {
            var doc = CivilDocument.GetCivilDocument(db);
            var ids = Ids(doc.GetPressurePipeNetworkIds());
            Named(r, "pressureNetworks", ids, id => Name(tr, id));
        }

        /// <summary>
        /// Keeps only the ObjectId elements of a non-generic enumeration and drops anything else.
        /// </summary>
        private static List<ObjectId> Ids(IEnumerable source)
        {
            var o = new List<ObjectId>();
            foreach (var x in source)
                if (x is ObjectId id) o.Add(id);
            return o;
        }

        // Collects the child ids of every parent of type T; parents that fail
        // to open or enumerate are skipped.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<ObjectId> ChildIds<T>(Transaction tr, List<ObjectId> parents,
            Func<T, ObjectIdCollection> children) where T : class
        {
            var o = new List<ObjectId>();
            foreach (var id in parents)
            {
                try { if (tr.GetObject(id, OpenMode.ForRead) is T p) o.AddRange(Ids(children(p))); }
                catch (Exception ex) { PluginLog.Debug("Civil", $"child ids: {ex.GetType().Name}"); }
            }
            return o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Name(Transaction tr, ObjectId id)
        {
            var o = tr.GetObject(id, OpenMode.ForRead);
            // Civil entities and point groups expose Name; any other object gives null, which
            // Named drops.
            if (o is Autodesk.Civil.DatabaseServices.Entity e) return e.Name;
            if (o is PointGroup g) return g.Name;
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Owned(Transaction tr, ObjectId id)
        {
            var o = tr.GetObject(id, OpenMode.ForRead);
            ObjectId parent = ObjectId.Null;
            string name = null;
            if (o is Profile p) { name = p.Name; parent = p.AlignmentId; }
            else if (o is SampleLineGroup g) { name = g.Name; parent = g.ParentAlignmentId; }
            // Objects that are neither a profile nor a sample line group, or have no name, give
            // null.
            if (name == null) return null;
            if (parent.IsNull) return name;
            // If the parent alignment can't be read, the bare name is returned without the suffix.
            try { return name + " (" + Name(tr, parent) + ")"; } catch { return name; }
        }

        private static void Named(Result r, string kind, List<ObjectId> ids, Func<ObjectId, string> name)
        {
            var names = new List<string>();
            // The number of names a read without the time limit could reach: 80 ids give 50, and
            // 12 ids give 12.
            int needed = Math.Min(ids.Count, MaxNames);
            foreach (var id in ids)
            {
                if (names.Count >= MaxNames) break;
                // The budget is checked before each name, so one slow name can run past it; once
                // it is spent, each later kind keeps its count but collects no names.
                if (r.sw.ElapsedMilliseconds >= BudgetMs) break;
                try { var n = name(id); if (!string.IsNullOrEmpty(n)) names.Add(n); }
                catch (Exception ex) { PluginLog.Debug("Civil", $"{kind} name: {ex.GetType().Name}"); }
            }
            // A kind that falls short marks the result truncated only when the budget is spent at
            // that point; names lost only to empty values or exceptions leave the flag false.
            if (names.Count < needed && r.sw.ElapsedMilliseconds >= BudgetMs) r.truncated = true;
            // The ordinal sort gives a culture-independent order, but the names kept are the first
            // ones reached in id order, not the alphabetically first.
            names.Sort(StringComparer.Ordinal);
            r.objects[kind] = new Kind { count = ids.Count, names = names };
        }

        /// <summary>
        /// One kind's entry: the total id count and, when collected, the sorted names.
        /// </summary>
        internal sealed class Kind
        {
            public int count;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public List<string> names;
        }

        internal sealed class Result
        {
            /// <summary>
            /// Set by any Named call whose kind was cut short by the shared time budget.
            /// </summary>
            public bool truncated;
            public readonly Dictionary<string, Kind> objects = new Dictionary<string, Kind>();
            public readonly Stopwatch sw = new Stopwatch();
        }
    }
}
