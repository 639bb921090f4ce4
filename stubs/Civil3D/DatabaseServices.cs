// Stand-in for Civil 3D's .NET API (Autodesk.Civil.DatabaseServices), written for running the add-in off AutoCAD.
// Civil objects are ordinary objects of the AutoCAD stand-in's drawing: the drawn ones in model space,
// the others (profiles, sample-line groups, sites, networks, point groups) in the drawing's Civil dictionary.
using Autodesk.AutoCAD.DatabaseServices;
using AcadEntity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace Autodesk.Civil.DatabaseServices;

/// <summary>A named Civil 3D entity.</summary>
public class Entity : AcadEntity
{
    protected Entity(string name, string className, string dxfName) : base(className, dxfName, "AeccDbMgd") { Name = name; }
    public string Name { get; set; }
}

public class Alignment : Entity
{
    internal Alignment(string name) : base(name, "AeccDbAlignment", "AECC_ALIGNMENT") { }
    public ObjectIdCollection GetProfileIds() => CivilData.Find<Profile>(Database!, p => p.AlignmentId == ObjectId);
    public ObjectIdCollection GetSampleLineGroupIds() => CivilData.Find<SampleLineGroup>(Database!, g => g.ParentAlignmentId == ObjectId);
}

public class Profile : Entity
{
    internal Profile(string name, ObjectId alignmentId) : base(name, "AeccDbVAlignment", "AECC_PROFILE") { AlignmentId = alignmentId; }
    public ObjectId AlignmentId { get; }
}

public class SampleLineGroup : Entity
{
    internal SampleLineGroup(string name, ObjectId alignmentId) : base(name, "AeccDbSampleLineGroup", "AECC_SAMPLE_LINE_GROUP") { ParentAlignmentId = alignmentId; }
    public ObjectId ParentAlignmentId { get; }
}

public class Site : DBObject
{
    internal Site(string name) : base("AeccDbSite", "AECC_SITE", "AeccDbMgd") { Name = name; }
    public string Name { get; set; }
    public ObjectIdCollection GetFeatureLineIds() => CivilData.Find<FeatureLine>(Database!, f => f.SiteId == ObjectId);
    public ObjectIdCollection GetParcelIds() => CivilData.Find<Parcel>(Database!, p => p.SiteId == ObjectId);
}

public class Parcel : Entity
{
    internal Parcel(string name, ObjectId siteId) : base(name, "AeccDbParcel", "AECC_PARCEL") { SiteId = siteId; }
    public ObjectId SiteId { get; }
}

public class FeatureLine : Entity
{
    internal FeatureLine(string name, ObjectId siteId) : base(name, "AeccDbFeatureLine", "AECC_FEATURE_LINE") { SiteId = siteId; }
    /// <summary>Null for a feature line outside any site.</summary>
    public ObjectId SiteId { get; }
}

public class Surface : Entity
{
    internal Surface(string name) : base(name, "AeccDbSurfaceTin", "AECC_TIN_SURFACE") { }
}

public class Corridor : Entity
{
    internal Corridor(string name) : base(name, "AeccDbCorridor", "AECC_CORRIDOR") { }
}

public class Network : Entity
{
    internal Network(string name) : base(name, "AeccDbNetwork", "AECC_NETWORK") { }
}

public class PressurePipeNetwork : Entity
{
    internal PressurePipeNetwork(string name) : base(name, "AeccDbPressurePipeNetwork", "AECC_PRESSURE_PIPE_NETWORK") { }
}

public class CogoPoint : Entity
{
    internal CogoPoint(string name) : base(name, "AeccDbCogoPoint", "AECC_COGO_POINT") { }
}

public class PointGroup : DBObject
{
    internal PointGroup(string name) : base("AeccDbPointGroup", "AECC_POINT_GROUP", "AeccDbMgd") { Name = name; }
    public string Name { get; set; }
}

public class CorridorCollection : ObjectIdCollection
{
    internal CorridorCollection(IEnumerable<ObjectId> ids) : base(ids) { }
}

public class PointGroupCollection : ObjectIdCollection
{
    internal PointGroupCollection(IEnumerable<ObjectId> ids) : base(ids) { }
}

public class CogoPointCollection : ObjectIdCollection
{
    internal CogoPointCollection(IEnumerable<ObjectId> ids) : base(ids) { }
    public new uint Count => (uint)base.Count;
}

/// <summary>Where a drawing keeps its Civil objects, and the lookups over them.</summary>
internal static class CivilData
{
    /// <summary>The named-objects dictionary entry that makes a drawing a Civil drawing.</summary>
    internal const string Key = "AECC_CIVIL_DATA";

    internal static bool IsCivil(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var civil = ((DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead)).Contains(Key);
        tr.Commit();
        return civil;
    }

    /// <summary>The ids of the drawing's Civil objects of type T (model space and the Civil dictionary).</summary>
    internal static ObjectIdCollection Find<T>(Database db, Func<T, bool>? where = null) where T : DBObject
    {
        var ids = new List<ObjectId>();
        using var tr = db.TransactionManager.StartTransaction();
        var model = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        var held = nod.Contains(Key)
            ? ((DBDictionary)tr.GetObject(nod.GetAt(Key), OpenMode.ForRead)).Select(e => e.Value)
            : Enumerable.Empty<ObjectId>();
        foreach (var id in model.Cast<ObjectId>().Concat(held))
            if (tr.GetObject(id, OpenMode.ForRead) is T t && (where?.Invoke(t) ?? true)) ids.Add(id);
        tr.Commit();
        return new ObjectIdCollection(ids);
    }
}
