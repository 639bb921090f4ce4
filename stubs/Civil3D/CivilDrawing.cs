// Stand-in for Civil 3D's .NET API: the host's own side, written for running the add-in off AutoCAD.
// Tests make a Civil drawing of a stand-in drawing with this class; each call adds one named object.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;

namespace AcadStandIn;

public sealed class CivilDrawing
{
    private readonly Database _db;
    private CivilDrawing(Database db) { _db = db; }

    /// <summary>Makes the drawing a Civil drawing (idempotent).</summary>
    public static CivilDrawing Make(Database db)
    {
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            if (!nod.Contains(CivilData.Key)) nod.SetAt(CivilData.Key, new DBDictionary());
            tr.Commit();
        }
        return new CivilDrawing(db);
    }

    public ObjectId Alignment(string name) => InModel(new Alignment(name));
    public ObjectId Profile(ObjectId alignment, string name) => Held(new Profile(name, alignment));
    public ObjectId SampleLineGroup(ObjectId alignment, string name) => Held(new SampleLineGroup(name, alignment));
    public ObjectId Site(string name) => Held(new Site(name));
    public ObjectId Parcel(ObjectId site, string name) => InModel(new Parcel(name, site));
    /// <summary>A feature line of the site, or outside any site when <paramref name="site"/> is null.</summary>
    public ObjectId FeatureLine(string name, ObjectId site = default) => InModel(new FeatureLine(name, site));
    public ObjectId Surface(string name) => InModel(new Surface(name));
    public ObjectId Corridor(string name) => InModel(new Corridor(name));
    public ObjectId PipeNetwork(string name) => Held(new Network(name));
    public ObjectId PressureNetwork(string name) => Held(new PressurePipeNetwork(name));
    public ObjectId PointGroup(string name) => Held(new PointGroup(name));
    public ObjectId CogoPoint(string name) => InModel(new CogoPoint(name));

    private ObjectId InModel(Autodesk.AutoCAD.DatabaseServices.Entity e)
    {
        using var tr = _db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(_db.BlockTableId, OpenMode.ForRead);
        var id = ((BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite)).AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
        tr.Commit();
        return id;
    }

    private ObjectId Held(DBObject o)
    {
        using var tr = _db.TransactionManager.StartTransaction();
        var nod = (DBDictionary)tr.GetObject(_db.NamedObjectsDictionaryId, OpenMode.ForRead);
        var held = (DBDictionary)tr.GetObject(nod.GetAt(CivilData.Key), OpenMode.ForWrite);
        int n = held.Count + 1;
        while (held.Contains($"{o.GetType().Name}-{n}")) n++;
        var id = held.SetAt($"{o.GetType().Name}-{n}", o);
        tr.AddNewlyCreatedDBObject(o, true);
        tr.Commit();
        return id;
    }
}
