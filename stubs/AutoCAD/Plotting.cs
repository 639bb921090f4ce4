// Stand-in for AutoCAD's .NET API (page setups and plotting), written for running the add-in off AutoCAD.
// This "machine" has two plot devices (DWG To PDF.pc3 and None) sharing one list of papers, and two
// plot style tables. The plot engine writes a real, minimal one-page PDF of the paper size.
using System.Collections.Specialized;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Keeps each page setup as one immutable record that changes through the validator or
    /// CopyFrom. The validator checks device, paper and style table names against fixed lists and
    /// works out paper size, units and margins from the paper name. A plot needs a PlotInfo
    /// validated first; then BeginPlot, BeginDocument, the pages, EndDocument and EndPlot follow,
    /// with PlotFactory's shared state marking a plot as running.
    /// </summary>
    public enum PlotRotation { Degrees000, Degrees090, Degrees180, Degrees270 }
    public enum PlotPaperUnit { Inches, Millimeters, Pixels }
    public enum PlotType { Display, Extents, Limits, View, Window, Layout }
    /// <summary>
    /// Only two scale types exist here, while AutoCAD's StdScaleType also lists many fixed standard
    /// scales.
    /// </summary>
    public enum StdScaleType { ScaleToFit, StdScale1To1 }

    /// <summary>A page setup, new ones on device None and its first paper. Its values change through <see cref="PlotSettingsValidator"/>.</summary>
    public class PlotSettings : DBObject
    {
        internal record struct Setup(string Name, string Device, string Media, Point2d PaperSize, Extents2d Margins,
            PlotPaperUnit Units, PlotRotation Rotation, string StyleSheet, PlotType PlotType, bool UseStandardScale,
            StdScaleType StdScale);

        internal Setup S;

        public PlotSettings(bool modelType) : this(modelType, "AcDbPlotSettings", "PLOTSETTINGS") { }

        internal PlotSettings(bool modelType, string className, string dxfName) : base(className, dxfName)
        {
            ModelType = modelType;
            S = new Setup("", "", "", default, default, PlotPaperUnit.Millimeters, PlotRotation.Degrees000, "",
                PlotType.Layout, true, StdScaleType.StdScale1To1);
            PlotSettingsValidator.Current.SetPlotConfigurationName(this, "None", null);
        }

        public bool ModelType { get; }
        public string PlotSettingsName => S.Name;
        public string PlotConfigurationName => S.Device;
        public string CanonicalMediaName => S.Media;
        /// <summary>Paper width and height in millimetres.</summary>
        public Point2d PlotPaperSize => S.PaperSize;
        /// <summary>Printable area: lower-left corner and upper-right corner on the paper, in millimetres.</summary>
        public Extents2d PlotPaperMargins => S.Margins;
        public PlotPaperUnit PlotPaperUnits => S.Units;
        public PlotRotation PlotRotation => S.Rotation;
        public string CurrentStyleSheet => S.StyleSheet;

        public void CopyFrom(PlotSettings other) => Set(other.S);

        internal void Set(Setup s)
        {
            Changing();
            S = s;
        }
    }

    /// <summary>Checks and applies page-setup values against the devices, papers and style tables of this machine.</summary>
    public class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new();
        private PlotSettingsValidator() { }

        private static readonly string[] Papers =
        {
            "ISO_full_bleed_A4_(297.00_x_210.00_MM)",
            "ISO_full_bleed_A4_(210.00_x_297.00_MM)",
            "ISO_full_bleed_A3_(420.00_x_297.00_MM)",
            "ISO_full_bleed_A1_(841.00_x_594.00_MM)",
            "ISO_A4_(297.00_x_210.00_MM)",
            "ISO_A3_(420.00_x_297.00_MM)",
            "ANSI_full_bleed_A_(11.00_x_8.50_Inches)",
            "ANSI_full_bleed_B_(17.00_x_11.00_Inches)",
            "ANSI_B_(17.00_x_11.00_Inches)",
        };

        private static readonly Dictionary<string, string[]> Devices = new()
        {
            ["DWG To PDF.pc3"] = Papers,
            ["None"] = Papers,
        };

        private static readonly string[] StyleSheets = { "acad.ctb", "monochrome.ctb" };

        /// <summary>The lists are read fresh on every call; this checks the settings name a device of this machine.</summary>
        public void RefreshLists(PlotSettings settings) => PapersOf(settings);

        public StringCollection GetPlotDeviceList() => Collection(Devices.Keys);
        public StringCollection GetPlotStyleSheetList() => Collection(StyleSheets);
        public StringCollection GetCanonicalMediaNameList(PlotSettings settings) => Collection(PapersOf(settings));

        public string GetLocaleMediaName(PlotSettings settings, string canonicalName) =>
            Listed(PapersOf(settings), canonicalName, "paper").Replace('_', ' ');

        public void SetPlotConfigurationName(PlotSettings settings, string plotDeviceName, string? mediaName)
        {
            var device = Listed(Devices.Keys, plotDeviceName, "plot device");
            var papers = Devices[device];
            var media = mediaName != null ? Listed(papers, mediaName, "paper")
                : papers.Contains(settings.S.Media) ? settings.S.Media : papers[0];
            settings.Set(WithPaper(settings.S with { Device = device }, media));
        }

        public void SetCanonicalMediaName(PlotSettings settings, string mediaName) =>
            settings.Set(WithPaper(settings.S, Listed(PapersOf(settings), mediaName, $"paper on '{settings.S.Device}'")));

        /// <summary>The device's paper nearest in size to the one given.</summary>
        public void SetClosestMediaName(PlotSettings settings, double paperWidth, double paperHeight, PlotPaperUnit units, bool matchPrintableArea)
        {
            // The matchPrintableArea argument is ignored here, whereas AutoCAD can match on
            // printable area. Only the whole paper size counts, as the sum of width and height
            // differences in millimetres, so a wanted 11 x 8.5 inches (279.4 x 215.9 mm) picks
            // ANSI full bleed A over ISO full bleed A4 landscape (24.2 mm against 23.5 mm off).
            double k = units == PlotPaperUnit.Inches ? 25.4 : 1;
            var best = PapersOf(settings).OrderBy(p =>
            {
                var (w, h, _) = SizeOf(p);
                return Math.Abs(w - paperWidth * k) + Math.Abs(h - paperHeight * k);
            }).First();
            settings.Set(WithPaper(settings.S, best));
        }

        public void SetPlotRotation(PlotSettings settings, PlotRotation rotation) => settings.Set(settings.S with { Rotation = rotation });
        public void SetPlotType(PlotSettings settings, PlotType plotType) => settings.Set(settings.S with { PlotType = plotType });
        public void SetUseStandardScale(PlotSettings settings, bool useStandard) => settings.Set(settings.S with { UseStandardScale = useStandard });
        public void SetStdScaleType(PlotSettings settings, StdScaleType scaleType) => settings.Set(settings.S with { StdScale = scaleType });

        public void SetCurrentStyleSheet(PlotSettings settings, string styleSheetName) =>
            settings.Set(settings.S with { StyleSheet = Listed(StyleSheets, styleSheetName, "plot style table") });

        /// <summary>Throws unless the settings name a device of this machine and one of its papers.</summary>
        internal void Check(PlotSettings settings) => Listed(PapersOf(settings), settings.S.Media, "paper");

        private static string[] PapersOf(PlotSettings settings) =>
            Devices.TryGetValue(settings.S.Device, out var papers) ? papers
                : throw new ArgumentException($"eInvalidInput: '{settings.S.Device}' is not a plot device on this machine.");

        private static string Listed(IEnumerable<string> names, string name, string what) =>
            names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"eInvalidInput: no {what} named '{name}'.");

        /// <summary>Paper size (mm) and units read from the canonical name, e.g. "(297.00_x_210.00_MM)".</summary>
        private static (double W, double H, PlotPaperUnit Units) SizeOf(string media)
        {
            var m = Regex.Match(media, @"\(([\d.]+)_x_([\d.]+)_(MM|Inches)\)");
            double k = m.Groups[3].Value == "Inches" ? 25.4 : 1;
            return (double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * k,
                double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * k,
                k == 1 ? PlotPaperUnit.Millimeters : PlotPaperUnit.Inches);
        }

        /// <summary>Full-bleed papers print to the edge; the others keep 6.35 mm clear on every side.</summary>
        private static PlotSettings.Setup WithPaper(PlotSettings.Setup s, string media)
        {
            var (w, h, units) = SizeOf(media);
            // In AutoCAD the printable area comes from the device's configuration; here it is
            // fixed by the paper name alone.
            double m = media.Contains("full_bleed") ? 0 : 6.35;
            return s with
            {
                Media = media, PaperSize = new Point2d(w, h), Units = units,
                Margins = new Extents2d(new Point2d(m, m), new Point2d(w - m, h - m)),
            };
        }

        private static StringCollection Collection(IEnumerable<string> names)
        {
            var c = new StringCollection();
            foreach (var n in names) c.Add(n);
            return c;
        }
    }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState { NotPlotting, BackgroundPlotting, ForegroundPlotting }
    public enum PlotMessageIndex { DialogTitle }
    public enum MatchingPolicy { MatchDisabled, MatchEnabled }

    public static class PlotFactory
    {
        public static ProcessPlotState ProcessPlotState { get; internal set; }
        public static PlotEngine CreatePublishEngine() => new();
    }

    public class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings? OverrideSettings { get; set; }
        /// <summary>The settings the plot uses, set by <see cref="PlotInfoValidator.Validate"/>.</summary>
        internal PlotSettings? ValidatedSettings { get; set; }
    }

    public class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }

        public void Validate(PlotInfo info)
        {
            if (info.Layout.Db?.Find(info.Layout.H) is not Layout layout || layout.IsErased)
                throw new ArgumentException("eInvalidInput: the plot names no layout.");
            var settings = info.OverrideSettings ?? layout;
            PlotSettingsValidator.Current.Check(settings);
            if (settings.PlotConfigurationName == "None")
                throw new InvalidOperationException("eInvalidPlotInfo: the page setup has no plot device (None).");
            info.ValidatedSettings = settings;
        }
    }

    public class PlotPageInfo { }

    /// <summary>Plots one document to a file; the page is written as a PDF of the paper size at EndDocument.</summary>
    public class PlotEngine : IDisposable
    {
        private PlotInfo? _info;
        private string? _file;
        private int _pages;

        internal PlotEngine() { }

        public void BeginPlot(PlotProgressDialog? plotProgress, object? parameters)
        {
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
                throw new InvalidOperationException("eAlreadyActive: a plot is already running.");
            PlotFactory.ProcessPlotState = ProcessPlotState.ForegroundPlotting;
        }

        public void BeginDocument(PlotInfo plotInfo, string documentName, object? parameters, int copies, bool plotToFile, string fileName)
        {
            if (plotInfo.ValidatedSettings is null) throw new InvalidOperationException("eInvalidPlotInfo: validate the plot info first.");
            _info = plotInfo;
            _file = plotToFile ? fileName : null;
        }

        /// <summary>
        /// No layout graphics are drawn, so the page written at EndDocument stays blank, whereas
        /// AutoCAD plots the layout's content.
        /// </summary>
        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object? parameters) { }
        public void BeginGenerateGraphics(object? parameters) { }
        public void EndGenerateGraphics(object? parameters) { }
        public void EndPage(object? parameters) => _pages++;

        public void EndDocument(object? parameters)
        {
            if (_file is null || _info?.ValidatedSettings is not { } s || _pages == 0) return;
            var size = s.PlotPaperSize;
            bool turned = s.PlotRotation is PlotRotation.Degrees090 or PlotRotation.Degrees270;
            double w = (turned ? size.Y : size.X) * 72 / 25.4, h = (turned ? size.X : size.Y) * 72 / 25.4;
            WritePdf(_file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? _file : _file + ".pdf", w, h);
        }

        public void EndPlot(object? parameters) => PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;
        public void Dispose() => PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;

        /// <summary>One empty page of the given size in points.</summary>
        private static void WritePdf(string path, double w, double h)
        {
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Contents 4 0 R >>", w, h),
                "<< /Length 0 >>\nstream\n\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        }
    }

    /// <summary>The plot progress window; nothing is shown off AutoCAD, the values are only kept.</summary>
    public class PlotProgressDialog : IDisposable
    {
        private readonly Dictionary<PlotMessageIndex, string> _messages = new();
        public PlotProgressDialog(bool isPreview, int sheets, bool showCancelSheetButton) { }
        public void set_PlotMsgString(PlotMessageIndex index, string value) => _messages[index] = value;
        public int LowerPlotProgressRange { get; set; }
        public int UpperPlotProgressRange { get; set; }
        public int PlotProgressPos { get; set; }
        public int LowerSheetProgressRange { get; set; }
        public int UpperSheetProgressRange { get; set; }
        public int SheetProgressPos { get; set; }
        public bool IsVisible { get; set; }
        public void OnBeginPlot() { }
        public void OnEndPlot() { }
        public void OnBeginSheet() { }
        public void OnEndSheet() { }
        public void Dispose() { }
    }
}
