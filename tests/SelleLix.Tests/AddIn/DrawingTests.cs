using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using SelleLix.AutoCADPlugin.Bridge;
using SelleLix.AutoCADPlugin.Drawing;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SelleLix.Tests.AddIn;

public class DrawingTests
{
    [Fact]
    public void Resolve_finds_the_drawing_a_request_names()
    {
        Acad.Load();
        var pinned = Acad.NewDrawing();
        var front = Acad.NewDrawing();
        var fp = DrawingReader.Fingerprint(pinned.Database);

        var t = DrawingTarget.Resolve(null, null);
        Assert.True(t.Doc == front && !t.Pinned && !t.Closed);
        t = DrawingTarget.Resolve(pinned.Name.ToUpperInvariant(), fp.ToLowerInvariant());
        Assert.True(t.Doc == pinned && t.Pinned && t.InBackground && t.FileName == pinned.Name.ToUpperInvariant());
        t = DrawingTarget.Resolve(pinned.Name, DrawingReader.Fingerprint(front.Database)); // another drawing under that path
        Assert.True(t.Closed && t.Doc == null);
        AcApp.DocumentManager.MdiActiveDocument = pinned;
        Assert.False(DrawingTarget.Resolve(pinned.Name, fp).InBackground);
        pinned.CloseAndDiscard();
        t = DrawingTarget.Resolve(pinned.Name, fp);
        Assert.True(t.Closed && t.FileName == pinned.Name);
    }

    [Fact]
    public void Readers_describe_the_drawing()
    {
        Acad.Load();
        var (doc, circle) = Acad.Sample();
        LayoutManager.Current.CurrentLayout = "Layout1";

        var active = Acad.Json(DrawingReader.BuildActiveLayout(doc));
        Assert.Equal(doc.Name, (string?)active["drawing"]);
        Assert.Equal(doc.Database.FingerprintGuid, (string?)active["fingerprint"]);
        Assert.Equal("Layout1", (string?)active["layout"]);
        Assert.False((bool)active["isModelSpace"]!);

        var context = Acad.Json(DrawingReader.BuildDrawingContext(doc));
        Assert.Equal("Millimeters", (string?)context["units"]);
        Assert.Equal(new[] { "Model", "Layout1", "Layout2" }, context["layouts"]!.Values<string>());
        Assert.Equal(new[] { "0", "Hidden", "Walls" }, context["layers"]!.Select(l => (string?)l["name"]));
        Assert.Equal("{\"name\":\"Hidden\",\"on\":true,\"frozen\":true,\"locked\":true}", context["layers"]![1]!.ToString(Newtonsoft.Json.Formatting.None));
        Assert.False((bool)context["layers"]![2]!["on"]!);
        Assert.Equal(new[] { "Overview" }, context["namedViews"]!.Values<string>());

        var counts = Acad.Json(DrawingReader.BuildEntityCounts(doc));
        Assert.Equal("{\"space\":\"Model\",\"total\":4,\"byDxfName\":{\"ACAD_PROXY_ENTITY\":1,\"CIRCLE\":1,\"LINE\":2}}",
            counts["spaces"]![0]!.ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal(1, (int)counts["spaces"]![1]!["total"]!);
        var civil = counts["civil"]!;
        Assert.Equal(1, (int)civil["proxyObjects"]!);
        Assert.Equal(0, (int)civil["aeccObjects"]!);
        // Civil 3D is loaded (its stand-in sits beside the add-in), but this drawing has no Civil data.
        Assert.True((bool)civil["civil3dLoaded"]!);
        Assert.False(string.IsNullOrEmpty((string?)civil["objectsError"]));

        LayoutManager.Current.CurrentLayout = "Model";
        var zoom = Acad.Json(DrawingReader.ZoomToHandle(doc, circle.Handle.ToString()));
        Assert.True((bool)zoom["zoomed"]!);
        Assert.Equal("CIRCLE", (string?)zoom["dxfName"]);
        using (var view = doc.Editor.GetCurrentView())
            Assert.Equal((300d, 200d, 56d), (view.CenterPoint.X, view.CenterPoint.Y, Math.Round(view.Width, 6)));
    }

    [Theory]
    [InlineData("FFFFF", "no object with handle FFFFF")]
    [InlineData("G1", "not hexadecimal")]
    [InlineData("", "handle is required")]
    [InlineData("3", "drawable extents")] // the layer table
    public void Zoom_to_a_handle_it_cannot_frame_says_why(string handle, string reason)
    {
        Acad.Load();
        var zoom = Acad.Json(DrawingReader.ZoomToHandle(Acad.NewDrawing(), handle));
        Assert.False((bool)zoom["zoomed"]!);
        Assert.Contains(reason, (string?)zoom["reason"]);
    }
}
