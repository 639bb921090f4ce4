// Stand-in for Civil 3D's .NET API (Autodesk.Civil.ApplicationServices), written for running the add-in off AutoCAD.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.ApplicationServices;

/// <summary>The Civil 3D side of a drawing.</summary>
public class CivilDocument
{
    private readonly Database _db;
    private CivilDocument(Database db) { _db = db; }

    /// <summary>Throws for a drawing that holds no Civil 3D data (a plain AutoCAD drawing).</summary>
    public static CivilDocument GetCivilDocument(Database db) =>
        CivilData.IsCivil(db) ? new CivilDocument(db)
            : throw new InvalidOperationException("This drawing is not a Civil 3D drawing: it holds no Civil 3D data.");

    internal Database Database => _db;

    public ObjectIdCollection GetAlignmentIds() => CivilData.Find<Alignment>(_db);
    public ObjectIdCollection GetSiteIds() => CivilData.Find<Site>(_db);
    public ObjectIdCollection GetSurfaceIds() => CivilData.Find<Surface>(_db);
    public ObjectIdCollection GetPipeNetworkIds() => CivilData.Find<Network>(_db);
    public ObjectIdCollection GetSitelessFeatureLineIds() => CivilData.Find<FeatureLine>(_db, f => f.SiteId.IsNull);
    public CorridorCollection CorridorCollection => new(CivilData.Find<Corridor>(_db).Cast<ObjectId>());
    public PointGroupCollection PointGroups => new(CivilData.Find<PointGroup>(_db).Cast<ObjectId>());
    public CogoPointCollection CogoPoints => new(CivilData.Find<CogoPoint>(_db).Cast<ObjectId>());
}

/// <summary>Pressure networks (AeccPressurePipesMgd in Civil 3D).</summary>
public static class CivilDocumentPressurePipesExtension
{
    public static ObjectIdCollection GetPressurePipeNetworkIds(this CivilDocument document) =>
        CivilData.Find<PressurePipeNetwork>(document.Database);
}
