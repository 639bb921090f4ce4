using System.Runtime.ExceptionServices;
using Autodesk.AutoCAD.DatabaseServices;
using SelleLix.AutoCADPlugin.Drawing;
using Xunit;

namespace SelleLix.Tests.AddIn;

public class PlotAndPushTests
{
    [Fact]
    public void Plot_command_plots_the_queued_layouts_to_pdf()
    {
        Acad.Load();
        var (doc, _) = Acad.Sample();
        var plots = new List<LayoutPlotter.PlotOutcome>();
        foreach (var layout in new[] { "layout1", "Model", "Sheet 9" })
            LayoutPlotCommand.Enqueue(() => plots.Add(LayoutPlotter.Plot(doc, layout)));
        LayoutPlotCommand.Enqueue(() => throw new InvalidOperationException("a later plot failed"));
        Acad.Command(doc, "SELLELIXPLOTLAYOUT");

        Assert.Equal(3, plots.Count);
        Assert.True(plots[0].Ok, plots[0].Error);
        Assert.Equal(("Layout1", "Layout1.pdf", "DWG To PDF.pc3"), (plots[0].LayoutName, plots[0].FileName, plots[0].Device));
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(plots[0].Base64)));
        Assert.Contains("Model space has no page setup to plot", plots[1].Error);
        Assert.Equal("There is no layout named 'Sheet 9' in this drawing. It has: Layout1, Layout2.", plots[2].Error);
        Assert.Equal("Model", LayoutManager.Current.CurrentLayout);
    }

    [Fact]
    public void Switching_layout_raises_the_active_layout_push()
    {
        Acad.Load();
        var doc = Acad.NewDrawing();
        // The push names the palette (WPF), which cannot load here: the handler fails as it is compiled.
        var failures = new List<string>();
        EventHandler<FirstChanceExceptionEventArgs> seen = (_, e) => failures.Add(e.Exception.Message);
        AppDomain.CurrentDomain.FirstChanceException += seen;
        try { LayoutManager.Current.CurrentLayout = "Layout2"; }
        finally { AppDomain.CurrentDomain.FirstChanceException -= seen; }

        Assert.Contains(failures, m => m.Contains("PresentationFramework"));
        Assert.Equal("Layout2", (string?)Acad.Json(DrawingReader.BuildActiveLayout(doc))["layout"]);
    }
}
