/*
 * Reads and writes the sheet settings of an AutoCAD drawing's layouts and returns each result as a
 * compact JSON string. Reads locate a layout by exact name and pass it to Describe, while the
 * options call fills a throwaway PlotSettings to list devices, style tables and one device's
 * papers with their sizes. SetPageSetup checks names against the validator's lists, builds the new
 * sheet on a scratch copy through ApplyInOrder, and copies it onto the layout, opened for write,
 * only once every step has succeeded. All methods work inside the caller's transaction, report bad
 * names as ArgumentException and wrap AutoCAD refusals in InvalidOperationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelleLix.AutoCADPlugin.Drawing;

/// <summary>Page setups — the SHEET: paper size, printable area, plotted orientation and the plot style table of a layout.</summary>
internal static class PageSetupService
{
    /// <summary>
    /// Written as schema_version into both the layout description and the options JSON.
    /// </summary>
    internal const int SchemaVersion = 1;

    /// <summary>How many names an error message lists before summarising the rest.</summary>
    private const int MaxListed = 40;

    // ---------------------------------------------------------------- READ

    /// <returns>The layout's sheet as JSON.</returns>
    internal static string PageSetupJson(Transaction tx, Database db, string layoutName)
    {
        // Throws ArgumentException listing the layouts in tab order if no key matches exactly.
        var id = FindLayout(tx, db, layoutName);
        var layout = (Layout)tx.GetObject(id, OpenMode.ForRead);
        return Describe(layout).ToString(Formatting.None);
    }

    /// <summary>What this machine can plot with. Papers are listed for one device only, read on a SCRATCH settings object, never the layout.</summary>
    /// <param name="db">Only to list the drawing's named page setups; <paramref name="tx"/> opened it.</param>
    internal static string PageSetupOptionsJson(Transaction tx, Database db, string? device)
    {
        // A blank or whitespace device becomes null, so no papers are listed and the JSON "device"
        // field is null.
        if (string.IsNullOrWhiteSpace(device)) device = null;
        var psv = PlotSettingsValidator.Current;

        var mediaArr = new JArray();
        List<string> devices;
        List<string> styleTables;
        // The scratch object is disposed at the end of this block, and no layout is opened here.
        using (var scratch = new PlotSettings(false))
        {
            // Refreshing first fills the validator's lists for this settings object before the
            // device and style table lists are read.
            psv.RefreshLists(scratch);
            devices = Sorted(psv.GetPlotDeviceList());
            styleTables = Sorted(psv.GetPlotStyleSheetList());

            if (device is not null)
            {
                // The device is checked before it is set, so an unknown name fails with the real
                // device list rather than an AutoCAD error.
                RequireListed(device, devices, "plot device", "Devices on this machine");
                psv.SetPlotConfigurationName(scratch, device, null);
                // A second refresh after the device change makes the media list that device's own.
                psv.RefreshLists(scratch);
                foreach (var media in Sorted(psv.GetCanonicalMediaNameList(scratch)))
                {
                    Point2d size;
                    try
                    {
                        // Each paper is set in turn on the scratch object so that PlotPaperSize
                        // reports that paper's size on the next line.
                        psv.SetCanonicalMediaName(scratch, media);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException($"AutoCAD listed paper '{media}' for '{device}' but would not set it: {ex.Message}", ex);
                    }
                    size = scratch.PlotPaperSize;
                    mediaArr.Add(new JObject
                    {
                        ["canonical"] = media,
                        ["locale"] = LocaleName(psv, scratch, media),
                        ["width_mm"] = Mm(size.X),
                        ["height_mm"] = Mm(size.Y),
                    });
                }
            }
        }

        // Only paper-space setups, sorted by name; the Select is lazy and runs when the JArray
        // below is built, which still happens inside the transaction.
        var named = NamedPageSetups(tx, db).Select(p => new JObject
        {
            ["name"] = p.PlotSettingsName,
            ["device"] = p.PlotConfigurationName,
            ["canonical_media"] = p.CanonicalMediaName,
        });

        return new JObject
        {
            ["schema_version"] = SchemaVersion,
            ["devices"] = new JArray(devices),
            ["device"] = device,
            ["media"] = mediaArr,
            ["plot_style_tables"] = new JArray(styleTables),
            ["named_page_setups"] = new JArray(named),
        }.ToString(Formatting.None);
    }

    // ---------------------------------------------------------------- CREATE

    /// <returns>The new paper layout as JSON, with its handle.</returns>
    internal static string NewLayout(Transaction tx, Database db, string name)
    {
        // Empty or whitespace names are refused before AutoCAD is asked.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A layout needs a name.");
        // The layout manager works on the working database, so the drawing must be that one.
        var work = HostApplicationServices.WorkingDatabase;
        // Comparing the unmanaged pointers checks that both wrappers refer to the same database
        // object.
        if (work is null || work.UnmanagedObject != db.UnmanagedObject)
            throw new InvalidOperationException("The drawing is not AutoCAD's working database; open its tab and ask again.");
        var lm = LayoutManager.Current;
        // The existence check ignores case, unlike FindLayout, and the error lists the current
        // layouts.
        if (lm.LayoutExists(name))
            throw new ArgumentException($"This drawing already has a layout named '{name}' (layout names ignore case). " +
                $"Layouts: {Listed(LayoutNames(tx, db))}.");
        ObjectId id;
        // AutoCAD's own exception is kept as the inner exception.
        try { id = lm.CreateLayout(name); }
        catch (Exception ex)
        { throw new InvalidOperationException($"AutoCAD would not create a layout named '{name}': {ex.Message}", ex); }
        var layout = (Layout)tx.GetObject(id, OpenMode.ForWrite);
        layout.Initialize();

        var j = Describe(layout);
        // Only a newly created layout gets its handle added to the description.
        j["handle"] = layout.Handle.ToString();
        return j.ToString(Formatting.None);
    }

    /// <summary>Sets a paper layout's sheet to the named device, paper (by its canonical media name) and rotation, plotting the layout at 1:1, and optionally its plot style table.</summary>
    internal static string SetPageSetup(Transaction tx, Database db, string layoutName,
        string device, string canonicalMedia, int rotationDeg, string? plotStyleTable)
    {
        // An unsupported angle such as 45 throws here, before any lookup or validator call.
        var rot = RotationFor(rotationDeg);

        var id = FindPaperLayout(tx, db, layoutName);
        var layout = (Layout)tx.GetObject(id, OpenMode.ForRead);
        var psv = PlotSettingsValidator.Current;

        // Check the names before touching the layout.
        RequireListed(device, Sorted(psv.GetPlotDeviceList()), "plot device", "Devices on this machine");
        if (plotStyleTable is not null)
            RequireListed(plotStyleTable, Sorted(psv.GetPlotStyleSheetList()), "plot style table", "Plot style tables");

        // Compose on a scratch copy and commit once, so a refused setup writes nothing to the layout.
        using var scratch = new PlotSettings(layout.ModelType);
        // The copy keeps every setting the steps do not change, and the layout itself stays
        // untouched until the final CopyFrom.
        scratch.CopyFrom(layout);
        // Holds the name of the last step reported before it ran, so the error names the call that
        // failed.
        var step = "RefreshLists";
        try
        {
            // The media step runs only after the device is set and the lists refreshed, so it
            // checks the paper against that device's papers.
            ApplyInOrder(psv, scratch, device, () =>
            {
                var media = Sorted(psv.GetCanonicalMediaNameList(scratch));
                RequireListed(canonicalMedia, media, $"paper (canonical name) on '{device}'",
                    $"Papers on '{device}' (ctx.PageSetupOptionsJson(\"{device}\") lists them with sizes)");
                psv.SetCanonicalMediaName(scratch, canonicalMedia);
            }, rot, plotStyleTable, s => step = s);
        }
        catch (ArgumentException) { throw; }
        catch (Exception ex)
        {
            // For example: "AutoCAD rejected the page setup for layout 'A1' at SetStdScaleType:
            // …".
            throw new InvalidOperationException($"AutoCAD rejected the page setup for layout '{layout.LayoutName}' at {step}: {ex.GetType().Name}: {ex.Message}", ex);
        }

        // The layout is upgraded to write only after the scratch settings were all accepted.
        layout = (Layout)tx.GetObject(id, OpenMode.ForWrite);
        layout.CopyFrom(scratch);
        return Describe(layout).ToString(Formatting.None);
    }

    /// <summary>Applies one of the drawing's named page setups to a paper layout, wholesale.</summary>
    internal static string ApplyNamedPageSetup(Transaction tx, Database db, string layoutName, string pageSetupName)
    {
        var id = FindPaperLayout(tx, db, layoutName);

        // Materialised because the list is used twice: for the lookup and for the error message.
        var named = NamedPageSetups(tx, db).ToList();
        // The match is exact and case-sensitive.
        var setup = named.FirstOrDefault(p => p.PlotSettingsName == pageSetupName);
        if (setup is null)
            throw new ArgumentException($"No layout page setup named '{pageSetupName}' in this drawing. " +
                $"Named page setups: {Listed(named.Select(p => p.PlotSettingsName))}.");

        var layout = (Layout)tx.GetObject(id, OpenMode.ForWrite);
        // Copies the setup's whole settings onto the layout, not just device and paper.
        layout.CopyFrom(setup);
        return Describe(layout).ToString(Formatting.None);
    }

    /// <summary>Applies device, paper, rotation, plot type, 1:1 scale and plot style table in a fixed order, reporting each step before it runs.</summary>
    internal static void ApplyInOrder(PlotSettingsValidator psv, PlotSettings ps, string device,
        Action setMedia, PlotRotation? rotation, string? styleSheet, Action<string> onStep)
    {
        // Each onStep call comes before its call, so if that call throws, the last name reported
        // is the step that failed.
        onStep("RefreshLists");
        psv.RefreshLists(ps);
        onStep("SetPlotConfigurationName");
        // The device must come before the refresh and the paper, because the media names are valid
        // only for the current device.
        psv.SetPlotConfigurationName(ps, device, null);
        onStep("RefreshLists(device)");
        psv.RefreshLists(ps);
        onStep("SetCanonicalMediaName");
        setMedia();
        // A null rotation leaves the existing plot rotation as it is.
        if (rotation is { } rot)
        { onStep("SetPlotRotation"); psv.SetPlotRotation(ps, rot); }
        onStep("SetPlotType");
        // The plot type, a standard scale and 1:1 are always set, so the layout is plotted at full
        // size.
        psv.SetPlotType(ps, PlotType.Layout);
        onStep("SetUseStandardScale");
        psv.SetUseStandardScale(ps, true);
        onStep("SetStdScaleType");
        psv.SetStdScaleType(ps, StdScaleType.StdScale1To1);
        if (styleSheet is not null)
        {
            onStep("SetCurrentStyleSheet");
            psv.SetCurrentStyleSheet(ps, styleSheet);
        }
    }

    // ---------------------------------------------------------------- DESCRIBE

    private static JObject Describe(Layout layout)
    {
        // The right and top values below are the paper size minus MaxPoint; for example, a width
        // of 297 and a MaxPoint.X of 291.65 give 5.35.
        Point2d paper = layout.PlotPaperSize;
        Extents2d margins = layout.PlotPaperMargins;
        string locale;
        // RefreshLists runs on a copy, so describing a layout, even one opened read-only, never
        // modifies it.
        using (var scratch = new PlotSettings(layout.ModelType))
        {
            scratch.CopyFrom(layout);
            var psv = PlotSettingsValidator.Current;
            // If the refresh fails, the locale lookup is still tried and at worst yields an empty
            // name.
            try { psv.RefreshLists(scratch); }
            catch (Exception) { /* keep the stored name */ }
            locale = LocaleName(psv, scratch, layout.CanonicalMediaName);
        }
        // An empty style sheet is reported as JSON null.
        string? table = layout.CurrentStyleSheet;
        return new JObject
        {
            ["schema_version"] = SchemaVersion,
            ["layout"] = layout.LayoutName,
            ["device"] = layout.PlotConfigurationName,
            ["canonical_media"] = layout.CanonicalMediaName,
            ["locale_media"] = locale,
            ["paper_mm"] = new JArray(Mm(paper.X), Mm(paper.Y)),
            ["printable_mm"] = new JObject
            {
                ["left"] = Mm(margins.MinPoint.X),
                ["bottom"] = Mm(margins.MinPoint.Y),
                ["right"] = Mm(paper.X - margins.MaxPoint.X),
                ["top"] = Mm(paper.Y - margins.MaxPoint.Y),
            },
            ["rotation_deg"] = DegreesOf(layout.PlotRotation),
            ["plot_style_table"] = string.IsNullOrEmpty(table) ? null : table,
            ["plot_paper_units"] = layout.PlotPaperUnits.ToString(),
        };
    }

    /// <summary>The media name as this machine reports it in dialogs. A name with no valid form here is left empty rather than guessed.</summary>
    private static string LocaleName(PlotSettingsValidator psv, PlotSettings ps, string? canonical)
    {
        // A missing canonical name or a failed lookup both give "", never an exception.
        if (string.IsNullOrEmpty(canonical)) return "";
        try { return psv.GetLocaleMediaName(ps, canonical) ?? ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>Rounds a millimetre value to 0.01.</summary>
    private static double Mm(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Any value outside the three named cases, including Degrees000, maps to 0.
    /// </summary>
    private static int DegreesOf(PlotRotation r) => r switch
    {
        PlotRotation.Degrees090 => 90,
        PlotRotation.Degrees180 => 180,
        PlotRotation.Degrees270 => 270,
        _ => 0,
    };

    /// <summary>
    /// Only the four right angles map; the ArgumentException is what SetPageSetup relies on to
    /// refuse other angles early.
    /// </summary>
    private static PlotRotation RotationFor(int degrees) => degrees switch
    {
        0 => PlotRotation.Degrees000,
        90 => PlotRotation.Degrees090,
        180 => PlotRotation.Degrees180,
        270 => PlotRotation.Degrees270,
        _ => throw new ArgumentException($"rotationDeg must be 0, 90, 180 or 270, not {degrees}."),
    };

    // ---------------------------------------------------------------- RESOLVE

    /// <returns>The object id of the layout whose name matches exactly.</returns>
    private static ObjectId FindLayout(Transaction tx, Database db, string name)
    {
        // Keys are compared with ordinal ==, so "Layout1" does not match "layout1".
        var dict = (DBDictionary)tx.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        foreach (DBDictionaryEntry e in dict)
        {
            if (e.Key == name)
                return e.Value;
        }
        throw new ArgumentException($"No layout named '{name}' (names are exact). Layouts: {Listed(LayoutNames(tx, db))}.");
    }

    private static ObjectId FindPaperLayout(Transaction tx, Database db, string name)
    {
        var id = FindLayout(tx, db, name);
        var layout = (Layout)tx.GetObject(id, OpenMode.ForRead);
        // Model space is refused, so the setup methods only write to paper-space layouts.
        if (layout.ModelType)
            throw new ArgumentException("The Model tab has no sheet to set up. Name a paper-space layout.");
        return id;
    }

    private static IEnumerable<string> LayoutNames(Transaction tx, Database db)
    {
        var dict = (DBDictionary)tx.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        var entries = new List<(int Order, string Name)>();
        foreach (DBDictionaryEntry e in dict)
        {
            var layout = (Layout)tx.GetObject(e.Value, OpenMode.ForRead);
            entries.Add((layout.TabOrder, layout.LayoutName));
        }
        // Ordered by tab position, with ordinal name order breaking ties.
        return entries.OrderBy(l => l.Order).ThenBy(l => l.Name, StringComparer.Ordinal).Select(l => l.Name);
    }

    private static IEnumerable<PlotSettings> NamedPageSetups(Transaction tx, Database db)
    {
        var dict = (DBDictionary)tx.GetObject(db.PlotSettingsDictionaryId, OpenMode.ForRead);
        var setups = new List<PlotSettings>();
        foreach (DBDictionaryEntry e in dict)
        {
            var ps = (PlotSettings)tx.GetObject(e.Value, OpenMode.ForRead);
            if (!ps.ModelType) setups.Add(ps);   // skip the model-space setups
        }
        return setups.OrderBy(p => p.PlotSettingsName, StringComparer.Ordinal);
    }

    /// <summary>
    /// Drops non-string and empty entries, removes duplicates and sorts ordinally; for example,
    /// {"b", "", "a", "b"} gives ["a", "b"].
    /// </summary>
    private static List<string> Sorted(IEnumerable names) =>
        names.Cast<object>()
            .Select(n => n as string)
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n!)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

    /// <summary>Fail with the real list before AutoCAD can.</summary>
    private static void RequireListed(string value, List<string> valid, string what, string listLabel)
    {
        // Exact, case-sensitive match against the already sorted list.
        if (valid.Contains(value, StringComparer.Ordinal))
            return;
        throw new ArgumentException($"No {what} named '{value}' (names are exact). {listLabel}: {Listed(valid)}.");
    }

    /// <summary>
    /// An empty input gives "none"; 45 names give the first 40 followed by "... and 5 more".
    /// </summary>
    internal static string Listed(IEnumerable<string> names)
    {
        var list = names.ToList();
        if (list.Count == 0) return "none";
        var head = string.Join(", ", list.Take(MaxListed));
        return list.Count <= MaxListed ? head : $"{head} ... and {list.Count - MaxListed} more";
    }
}
