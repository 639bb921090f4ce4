// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput), written for running the add-in off AutoCAD.
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>A drawing's command line and its views: one current view per layout, and the text written to it.</summary>
public class Editor
{
    private readonly Document _doc;
    private readonly Dictionary<long, (Point2d Center, double Width, double Height)> _views = new();
    internal readonly StringBuilder Written = new();

    internal Editor(Document doc) { _doc = doc; }

    public ViewTableRecord GetCurrentView()
    {
        var v = View();
        return new ViewTableRecord { CenterPoint = v.CenterPoint, Width = v.Width, Height = v.Height };
    }

    public void SetCurrentView(ViewTableRecord view)
    {
        if (!(view.Width > 0 && view.Height > 0)) throw new ArgumentException("eInvalidInput: a view needs a positive width and height.");
        _views[_doc.Database.CurrentLayoutObject.Handle.Value] = (view.CenterPoint, view.Width, view.Height);
    }

    /// <summary>Leaves model space for the first paper layout; already in paper space, nothing changes.</summary>
    public void SwitchToPaperSpace()
    {
        var db = _doc.Database;
        if (!db.CurrentLayoutObject.ModelType) return;
        using var tr = db.TransactionManager.StartTransaction();
        var first = ((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
            .Select(e => (Layout)tr.GetObject(e.Value, OpenMode.ForRead))
            .Where(l => !l.ModelType).OrderBy(l => l.TabOrder).FirstOrDefault()
            ?? throw new InvalidOperationException("eNotApplicable: the drawing has no paper layout.");
        tr.Commit();
        LayoutManager.Current.CurrentLayout = first.LayoutName;
    }

    /// <summary>Off AutoCAD there is no screen to refresh.</summary>
    public void UpdateScreen() { }

    /// <summary>
    /// This stub only appends the text to Written; AutoCAD prints it on the command line.
    /// </summary>
    public void WriteMessage(string message, params object[] parameter) =>
        Written.Append(parameter.Length == 0 ? message : string.Format(message, parameter));

    /// <summary>The current layout's view: as last set, else the whole sheet (paper) or the default limits (model).</summary>
    internal ViewTableRecord View()
    {
        var layout = _doc.Database.CurrentLayoutObject;
        if (_views.TryGetValue(layout.Handle.Value, out var v))
            return new ViewTableRecord { CenterPoint = v.Center, Width = v.Width, Height = v.Height };
        // In this stub an unset model view is a fixed 420 by 297 area. AutoCAD returns the view
        // actually shown.
        var size = layout.ModelType ? new Point2d(420, 297) : layout.PlotPaperSize;
        return new ViewTableRecord { CenterPoint = new Point2d(size.X / 2, size.Y / 2), Width = size.X, Height = size.Y };
    }
}
