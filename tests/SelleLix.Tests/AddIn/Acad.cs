using AcadStandIn;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;
using SelleLix.AutoCADPlugin;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SelleLix.Tests.AddIn;

/// <summary>The stand-in AutoCAD session the add-in tests share: the add-in NETLOADed once, as AutoCAD
/// does, and drawings built through the AutoCAD API.</summary>
internal static class Acad
{
    /// <summary>SELLELIXDIAG's text in a plain AutoCAD, before the add-in's own start loaded the
    /// Civil 3D stand-in that sits beside it in the test output.</summary>
    public static string DiagnosticsBeforeCivil = "";

    public static void Load()
    {
        if (Host.CommandNames.Contains("SELLELIX")) return;
        // The add-in pings its service as it starts: it must be built against the loopback stand-in.
        SelleLix.PluginCore.BuildInfo.HostAssembly = typeof(App).Assembly;
        Assert.True(new Uri(AcadEnvironment.BaseUrl).IsLoopback,
            "build the tests with -p:SelleLixBaseUrl=http://127.0.0.2:8765, not " + AcadEnvironment.BaseUrl);
        var doc = AcApp.DocumentManager.MdiActiveDocument ?? NewDrawing();
        if (DiagnosticsBeforeCivil.Length == 0 && !SelleLix.AutoCADPlugin.Drawing.CivilAssemblies.IsLoaded)
        {
            new App().Diagnostics();
            DiagnosticsBeforeCivil = Host.EditorText(doc);
        }
        ExtensionLoader.Load(typeof(App).Assembly.Location);
    }

    public static Document NewDrawing() => AcApp.DocumentManager.Add("acad.dwt");

    /// <summary>Types a command on the drawing's command line and runs the host loop; returns the editor's new text.</summary>
    public static string Command(Document doc, string name)
    {
        var before = Host.EditorText(doc).Length;
        doc.SendStringToExecute(name + " ", false, false, false);
        Host.RunLoop();
        return Host.EditorText(doc)[before..];
    }

    public static ObjectId Add(Document doc, Entity e, string space = BlockTableRecord.ModelSpace)
    {
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var id = ((BlockTableRecord)tr.GetObject(bt[space], OpenMode.ForWrite)).AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
        tr.Commit();
        return id;
    }

    public static ObjectId Line(Document doc, double x0, double y0, double x1, double y1, string space = BlockTableRecord.ModelSpace) =>
        Add(doc, new Line(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)), space);

    /// <summary>A drawing with two lines, a circle and a proxy in model space, a line on Layout1's sheet,
    /// layers Walls (off) and Hidden (frozen, locked), and the named view Overview.</summary>
    public static (Document Doc, ObjectId Circle) Sample()
    {
        var doc = NewDrawing();
        Line(doc, 0, 0, 100, 0);
        Line(doc, 0, 0, 0, 50);
        var circle = Add(doc, new Circle(new Point3d(300, 200, 0), Vector3d.ZAxis, 20));
        Add(doc, new ProxyEntity("AecDbWall", "AEC_WALL", "Architecture object"));
        Line(doc, 10, 10, 200, 150, "*Paper_Space");
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
        layers.Add(new LayerTableRecord { Name = "Walls", IsOff = true });
        layers.Add(new LayerTableRecord { Name = "Hidden", IsFrozen = true, IsLocked = true });
        ((ViewTable)tr.GetObject(db.ViewTableId, OpenMode.ForWrite)).Add(
            new ViewTableRecord { Name = "Overview", CenterPoint = new Point2d(50, 25), Width = 120, Height = 60 });
        tr.Commit();
        return (doc, circle);
    }

    public static int CountIn(Document doc, string space = BlockTableRecord.ModelSpace)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
        return ((BlockTableRecord)tr.GetObject(bt[space], OpenMode.ForRead)).Cast<ObjectId>().Count();
    }

    public static JObject Json(object o) => JObject.FromObject(o);
}
