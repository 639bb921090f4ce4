// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices), written for running the add-in off AutoCAD.
// A drawing is a plain in-memory table of objects by handle; transactions keep a copy of every object
// they change and put it back on Abort (or Dispose without Commit).
using System.Collections;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode { ForRead, ForWrite }

/// <summary>Drawing units (the INSUNITS codes).</summary>
public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }

public readonly struct Handle
{
    public Handle(long value) { Value = value; }
    public long Value { get; }
    public override string ToString() => Value.ToString("X");
}

public readonly struct ObjectId : IEquatable<ObjectId>
{
    internal ObjectId(Database db, long handle) { Db = db; H = handle; }
    internal Database? Db { get; }
    internal long H { get; }

    public static ObjectId Null => default;
    public bool IsNull => Db is null;
    /// <summary>Erased, or rolled back out of the drawing.</summary>
    public bool IsErased => Db?.Find(H)?.IsErased ?? !IsNull;
    public Handle Handle => new(H);
    public RXClass? ObjectClass => Db?.Find(H)?.Class;

    public bool Equals(ObjectId other) => Db == other.Db && H == other.H;
    public override bool Equals(object? obj) => obj is ObjectId o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(Db, H);
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    public override string ToString() => "(" + Handle + ")";
}

public class ObjectIdCollection : IEnumerable
{
    private readonly List<ObjectId> _ids = new();
    /// <summary>
    /// Only construction, Count and enumeration exist here; AutoCAD's collection also has Add,
    /// Remove and an indexer.
    /// </summary>
    public ObjectIdCollection(IEnumerable<ObjectId> ids) { _ids.AddRange(ids); }
    public int Count => _ids.Count;
    public IEnumerator GetEnumerator() => _ids.GetEnumerator();
}

public struct Extents3d
{
    public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
    public Point3d MinPoint { get; private set; }
    public Point3d MaxPoint { get; private set; }

    public void AddExtents(Extents3d other)
    {
        MinPoint = new Point3d(Math.Min(MinPoint.X, other.MinPoint.X), Math.Min(MinPoint.Y, other.MinPoint.Y), Math.Min(MinPoint.Z, other.MinPoint.Z));
        MaxPoint = new Point3d(Math.Max(MaxPoint.X, other.MaxPoint.X), Math.Max(MaxPoint.Y, other.MaxPoint.Y), Math.Max(MaxPoint.Z, other.MaxPoint.Z));
    }
}

public readonly struct Extents2d
{
    public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
    public Point2d MinPoint { get; }
    public Point2d MaxPoint { get; }
}

/// <summary>One drawing: objects by handle (handed out in order), its tables, dictionaries and layouts.</summary>
public sealed class Database
{
    private static long _lastPointer = 0x7000;
    private readonly Dictionary<long, DBObject> _objects = new();
    private long _lastHandle;

    /// <summary>AutoCAD's default new drawing: model space, layouts Layout1 and Layout2, layer 0.</summary>
    internal Database()
    {
        TransactionManager = new TransactionManager(this);
        var nod = new DBDictionary();
        NamedObjectsDictionaryId = Add(nod);
        BlockTableId = Add(new BlockTable());
        LayerTableId = Add(new LayerTable());
        ViewTableId = Add(new ViewTable());
        LayoutDictionaryId = nod.SetAt("ACAD_LAYOUT", new DBDictionary());
        PlotSettingsDictionaryId = nod.SetAt("ACAD_PLOTSETTINGS", new DBDictionary());
        ((LayerTable)Find(LayerTableId.H)!).Add(new LayerTableRecord { Name = "0" });
        NewLayout("Model", true);
        NewLayout("Layout1", false);
        NewLayout("Layout2", false);
    }

    public TransactionManager TransactionManager { get; }
    public ObjectId BlockTableId { get; }
    public ObjectId LayerTableId { get; }
    public ObjectId ViewTableId { get; }
    public ObjectId NamedObjectsDictionaryId { get; }
    public ObjectId LayoutDictionaryId { get; }
    public ObjectId PlotSettingsDictionaryId { get; }
    /// <summary>
    /// This is a counter value that differs per drawing, not a native pointer as in AutoCAD.
    /// </summary>
    public IntPtr UnmanagedObject { get; } = new(Interlocked.Increment(ref _lastPointer));
    /// <summary>The drawing's identity, made once when the drawing is created.</summary>
    public string FingerprintGuid { get; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
    public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
    public bool TryGetObjectId(Handle handle, out ObjectId id)
    {
        id = _objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null;
        return !id.IsNull;
    }

    /// <summary>Name of the current layout tab (CTAB).</summary>
    internal string CurrentLayout = "Model";
    internal Layout CurrentLayoutObject => LayoutNamed(CurrentLayout)!;

    internal Layout? LayoutNamed(string name) =>
        ((DBDictionary)Find(LayoutDictionaryId.H)!).Entries.Select(e => Find(e.Value.H)).OfType<Layout>()
            .FirstOrDefault(l => !l.IsErased && string.Equals(l.LayoutName, name, StringComparison.OrdinalIgnoreCase));

    internal DBObject? Find(long handle) => _objects.TryGetValue(handle, out var o) ? o : null;

    /// <summary>Puts a new object into the drawing; the running transaction takes it back if it aborts.</summary>
    internal ObjectId Add(DBObject o)
    {
        if (o.Db != null) throw new InvalidOperationException("eAlreadyInDb: the object is already in a drawing.");
        o.Db = this;
        o.H = ++_lastHandle;
        _objects[o.H] = o;
        TransactionManager.Top?.Created(o);
        return o.ObjectId;
    }

    internal void Remove(DBObject o) => _objects.Remove(o.H);

    /// <summary>A new layout tab after the others, with its own paper-space block and the default page setup.</summary>
    internal ObjectId NewLayout(string name, bool model)
    {
        var bt = (BlockTable)Find(BlockTableId.H)!;
        var layouts = (DBDictionary)Find(LayoutDictionaryId.H)!;
        int paper = layouts.Entries.Count(e => Find(e.Value.H) is Layout { ModelType: false });
        var btr = new BlockTableRecord
        {
            Name = model ? BlockTableRecord.ModelSpace : BlockTableRecord.PaperSpace + (paper == 0 ? "" : (paper - 1).ToString())
        };
        var btrId = bt.Add(btr);
        var layout = new Layout(name, layouts.Count, model) { BlockTableRecordId = btrId };
        var id = layouts.SetAt(name, layout);
        btr.LayoutId = id;
        return id;
    }
}

public class TransactionManager
{
    private readonly Database _db;
    private readonly List<Transaction> _open = new();
    internal TransactionManager(Database db) { _db = db; }

    public Transaction StartTransaction()
    {
        var t = new Transaction(_db, this);
        _open.Add(t);
        return t;
    }

    internal Transaction? Top => _open.Count == 0 ? null : _open[^1];

    internal void End(Transaction t, bool commit)
    {
        if (Top != t) throw new InvalidOperationException("eNotTopTransaction: end the transaction started last first.");
        _open.RemoveAt(_open.Count - 1);
        if (commit) Top?.Inherit(t);
        else t.Rollback();
    }
}

public class Transaction : IDisposable
{
    private readonly Database _db;
    private readonly TransactionManager _manager;
    private readonly Dictionary<DBObject, DBObject> _saved = new(ReferenceEqualityComparer.Instance);
    private readonly List<DBObject> _created = new();
    private bool _ended;

    internal Transaction(Database db, TransactionManager manager) { _db = db; _manager = manager; }

    public DBObject GetObject(ObjectId id, OpenMode mode)
    {
        if (_ended) throw new InvalidOperationException("eNoActiveTransactions: the transaction has ended.");
        if (id.IsNull) throw new ArgumentException("eNullObjectId: the object id is null.");
        if (id.Db != _db) throw new ArgumentException("eWrongDatabase: the object belongs to another drawing.");
        var o = _db.Find(id.H);
        if (o is null || o.IsErased) throw new InvalidOperationException($"eWasErased: object {id.Handle} was erased.");
        // Nothing here checks for an entity on a locked layer or a missing document lock; AutoCAD
        // refuses such an open for write with eOnLockedLayer or eLockViolation.
        if (mode == OpenMode.ForWrite) Changing(o);
        return o;
    }

    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        if (obj.Db is null) throw new InvalidOperationException("eNotInDatabase: append the object to the drawing first.");
        if (add) Created(obj);
    }

    public void Commit() => End(true);
    public void Abort() => End(false);
    public void Dispose() { if (!_ended) End(false); }

    private void End(bool commit)
    {
        if (_ended) throw new InvalidOperationException("The transaction has already ended.");
        _manager.End(this, commit);
        _ended = true;
    }

    internal void Created(DBObject o) { if (!_created.Contains(o)) _created.Add(o); }

    /// <summary>Keeps the state an object had before this transaction first changed it.</summary>
    internal void Changing(DBObject o)
    {
        if (!_created.Contains(o) && !_saved.ContainsKey(o)) _saved[o] = o.Snapshot();
    }

    /// <summary>A committed inner transaction: its changes now roll back with this one.</summary>
    internal void Inherit(Transaction inner)
    {
        foreach (var (o, copy) in inner._saved)
            if (!_created.Contains(o)) _saved.TryAdd(o, copy);
        foreach (var o in inner._created) Created(o);
    }

    internal void Rollback()
    {
        foreach (var (o, copy) in _saved) o.RestoreFrom(copy);
        foreach (var o in _created) { o.Erased = true; _db.Remove(o); }
    }
}

public class DBObject : IDisposable
{
    protected DBObject(string className, string dxfName, string appName = "ObjectDBX Classes")
    {
        // Each object gets a new RXClass instance here, whereas AutoCAD hands out one shared
        // RXClass per class.
        Class = new RXClass(className, dxfName, appName);
    }

    internal RXClass Class;
    internal Database? Db;
    internal long H;
    internal bool Erased;

    public Database? Database => Db;
    public ObjectId ObjectId => Db is null ? ObjectId.Null : new ObjectId(Db, H);
    public Handle Handle => new(H);
    public bool IsErased => Erased;

    public void UpgradeOpen() => Changing();

    /// <summary>
    /// Neither Erase nor any property setter in this stub checks how the object was opened; AutoCAD
    /// throws eNotOpenForWrite on an object opened for read.
    /// </summary>
    public void Erase()
    {
        Changing();
        Erased = true;
    }

    public void Dispose() { }

    /// <summary>Lets the running transaction keep this object's state before a change.</summary>
    protected internal void Changing() => Db?.TransactionManager.Top?.Changing(this);

    internal DBObject Snapshot()
    {
        var copy = (DBObject)MemberwiseClone();
        foreach (var f in Fields(GetType()))
            if (f.GetValue(this) is IList list && list.GetType().IsGenericType)
                f.SetValue(copy, Activator.CreateInstance(list.GetType(), list));
        return copy;
    }

    internal void RestoreFrom(DBObject copy)
    {
        foreach (var f in Fields(GetType())) f.SetValue(this, f.GetValue(copy));
    }

    private static IEnumerable<FieldInfo> Fields(Type? t)
    {
        for (; t != null && t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                yield return f;
    }
}

public class Entity : DBObject
{
    protected Entity(string className, string dxfName, string appName = "ObjectDBX Classes") : base(className, dxfName, appName) { }

    private string _layer = "0";
    /// <summary>
    /// Any name is accepted here; AutoCAD throws eKeyNotFound when no layer of that name is in the
    /// layer table.
    /// </summary>
    public string Layer { get => _layer; set { Changing(); _layer = value; } }

    public virtual Extents3d GeometricExtents =>
        throw new InvalidOperationException("eInvalidExtents: this entity has no geometric extents.");
}

public class Line : Entity
{
    private readonly Point3d _start, _end;
    public Line() : base("AcDbLine", "LINE") { }
    public Line(Point3d start, Point3d end) : this() { _start = start; _end = end; }
    /// <summary>
    /// The start and end points are fixed at construction in this stub; AutoCAD's Line lets both be
    /// set.
    /// </summary>
    public Point3d StartPoint => _start;
    public Point3d EndPoint => _end;

    public override Extents3d GeometricExtents => new(
        new Point3d(Math.Min(_start.X, _end.X), Math.Min(_start.Y, _end.Y), Math.Min(_start.Z, _end.Z)),
        new Point3d(Math.Max(_start.X, _end.X), Math.Max(_start.Y, _end.Y), Math.Max(_start.Z, _end.Z)));
}

public class Circle : Entity
{
    private readonly Point3d _center;
    private readonly double _radius;
    public Circle(Point3d center, Vector3d normal, double radius) : base("AcDbCircle", "CIRCLE")
    {
        _center = center;
        _radius = radius;
        Normal = normal;
    }
    /// <summary>
    /// The center and radius are fixed at construction here, whereas AutoCAD's Circle lets them be
    /// set.
    /// </summary>
    public Point3d Center => _center;
    public double Radius => _radius;
    public Vector3d Normal { get; }

    /// <summary>
    /// These extents ignore Normal and treat the circle as lying flat in its center's XY plane;
    /// AutoCAD computes them in the circle's actual plane, so a tilted circle gives other extents
    /// there.
    /// </summary>
    public override Extents3d GeometricExtents => new(
        new Point3d(_center.X - _radius, _center.Y - _radius, _center.Z),
        new Point3d(_center.X + _radius, _center.Y + _radius, _center.Z));
}

/// <summary>An entity of a class whose application is not loaded; only its original names are known.</summary>
public class ProxyEntity : Entity
{
    public ProxyEntity(string originalClassName, string originalDxfName, string applicationDescription)
        : base("AcDbProxyEntity", "ACAD_PROXY_ENTITY")
    {
        OriginalClassName = originalClassName;
        OriginalDxfName = originalDxfName;
        ApplicationDescription = applicationDescription;
    }
    public string OriginalClassName { get; }
    public string OriginalDxfName { get; }
    public string ApplicationDescription { get; }
}

/// <summary>A non-graphical object of a class whose application is not loaded.</summary>
public class ProxyObject : DBObject
{
    public ProxyObject(string originalClassName, string originalDxfName, string applicationDescription)
        : base("AcDbProxyObject", "ACAD_PROXY_OBJECT")
    {
        OriginalClassName = originalClassName;
        OriginalDxfName = originalDxfName;
        ApplicationDescription = applicationDescription;
    }
    public string OriginalClassName { get; }
    public string OriginalDxfName { get; }
    public string ApplicationDescription { get; }
}

// ---- symbol tables ---------------------------------------------------------------------

public class SymbolTable : DBObject, IEnumerable
{
    private readonly List<ObjectId> _records = new();
    protected SymbolTable(string className, string dxfName) : base(className, dxfName) { }

    public ObjectId this[string name] =>
        Records().FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId
        ?? throw new ArgumentException($"eKeyNotFound: no record named '{name}'.");

    private bool Has(string name) =>
        Records().Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

    public ObjectId Add(SymbolTableRecord record)
    {
        if (Db is null) throw new InvalidOperationException("eNotInDatabase: the table is not in a drawing.");
        if (Has(record.Name)) throw new ArgumentException($"eDuplicateRecordName: '{record.Name}' is already in the table.");
        Changing();
        var id = Db.Add(record);
        _records.Add(id);
        return id;
    }

    private IEnumerable<SymbolTableRecord> Records() =>
        _records.Select(id => Db!.Find(id.H)).OfType<SymbolTableRecord>().Where(r => !r.IsErased);

    public IEnumerator GetEnumerator() => Records().Select(r => r.ObjectId).ToList().GetEnumerator();
}

public class SymbolTableRecord : DBObject
{
    private string _name = "";
    protected SymbolTableRecord(string className, string dxfName) : base(className, dxfName) { }
    public string Name { get => _name; set { Changing(); _name = value; } }
}

public class BlockTable : SymbolTable
{
    internal BlockTable() : base("AcDbBlockTable", "TABLE") { }
}

public class BlockTableRecord : SymbolTableRecord, IEnumerable
{
    public const string ModelSpace = "*Model_Space";
    public const string PaperSpace = "*Paper_Space";
    private readonly List<ObjectId> _entities = new();

    public BlockTableRecord() : base("AcDbBlockTableRecord", "BLOCK_RECORD") { }

    /// <summary>The layout whose space this block is; null for an ordinary block.</summary>
    public ObjectId LayoutId { get; internal set; }
    public bool IsLayout => !LayoutId.IsNull;

    public ObjectId AppendEntity(Entity entity)
    {
        if (Db is null) throw new InvalidOperationException("eNotInDatabase: the block is not in a drawing.");
        Changing();
        var id = Db.Add(entity);
        _entities.Add(id);
        return id;
    }

    internal IEnumerable<Entity> Entities() =>
        _entities.Select(id => Db!.Find(id.H)).OfType<Entity>().Where(e => !e.IsErased);

    public IEnumerator GetEnumerator() => Entities().Select(e => e.ObjectId).ToList().GetEnumerator();
}

public class LayerTable : SymbolTable
{
    internal LayerTable() : base("AcDbLayerTable", "TABLE") { }
}

public class LayerTableRecord : SymbolTableRecord
{
    private bool _off, _frozen, _locked;
    public LayerTableRecord() : base("AcDbLayerTableRecord", "LAYER") { }
    public bool IsOff { get => _off; set { Changing(); _off = value; } }
    public bool IsFrozen { get => _frozen; set { Changing(); _frozen = value; } }
    public bool IsLocked { get => _locked; set { Changing(); _locked = value; } }
}

public class ViewTable : SymbolTable
{
    internal ViewTable() : base("AcDbViewTable", "TABLE") { }
}

/// <summary>A named view in the view table, or (not in a drawing) a view handed to and from the editor.</summary>
public class ViewTableRecord : SymbolTableRecord
{
    private Point2d _center;
    private double _width, _height;
    public ViewTableRecord() : base("AcDbViewTableRecord", "VIEW") { }
    public Point2d CenterPoint { get => _center; set { Changing(); _center = value; } }
    public double Width { get => _width; set { Changing(); _width = value; } }
    public double Height { get => _height; set { Changing(); _height = value; } }
}

// ---- dictionaries ----------------------------------------------------------------------

public readonly struct DBDictionaryEntry
{
    public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    public string Key { get; }
    public ObjectId Value { get; }
}

/// <summary>Named objects, keys ignoring case, enumerated in key order.</summary>
public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    private readonly List<DBDictionaryEntry> _entries = new();
    public DBDictionary() : base("AcDbDictionary", "DICTIONARY") { }

    internal IEnumerable<DBDictionaryEntry> Entries => _entries.Where(e => !e.Value.IsErased);
    public int Count => Entries.Count();
    public bool Contains(string key) => Entries.Any(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

    public ObjectId GetAt(string key) =>
        Entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)).Value is var id && !id.IsNull
            ? id
            : throw new ArgumentException($"eKeyNotFound: no entry '{key}'.");

    /// <summary>Puts the object into the drawing under this key (replacing an entry of that key).</summary>
    public ObjectId SetAt(string key, DBObject value)
    {
        if (Db is null) throw new InvalidOperationException("eNotInDatabase: the dictionary is not in a drawing.");
        Changing();
        _entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        var id = value.Db == Db ? value.ObjectId : Db.Add(value);
        int at = _entries.FindIndex(e => string.Compare(e.Key, key, StringComparison.OrdinalIgnoreCase) > 0);
        _entries.Insert(at < 0 ? _entries.Count : at, new DBDictionaryEntry(key, id));
        return id;
    }

    public IEnumerator<DBDictionaryEntry> GetEnumerator() => Entries.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

// ---- layouts ---------------------------------------------------------------------------

/// <summary>A layout tab: its page setup (as PlotSettings), name, tab order and space block.</summary>
public class Layout : PlotSettings
{
    internal Layout(string name, int tabOrder, bool model) : base(model, "AcDbLayout", "LAYOUT")
    {
        LayoutName = name;
        TabOrder = tabOrder;
    }
    public string LayoutName { get; }
    public int TabOrder { get; }
    public ObjectId BlockTableRecordId { get; internal set; }

    /// <summary>Sets up a new layout's viewports; the stand-in draws no viewports, so there is nothing to set up.</summary>
    public void Initialize() { }
}

/// <summary>The layouts of the working drawing (the active document's).</summary>
public class LayoutManager
{
    public static LayoutManager Current { get; } = new();
    private LayoutManager() { }

    public event EventHandler? LayoutSwitched;

    private static Database Working =>
        HostApplicationServices.WorkingDatabase ?? throw new InvalidOperationException("No drawing is open.");

    public string CurrentLayout
    {
        get => Working.CurrentLayout;
        set
        {
            var db = Working;
            var layout = db.LayoutNamed(value) ?? throw new ArgumentException($"eKeyNotFound: no layout named '{value}'.");
            if (layout.LayoutName == db.CurrentLayout) return;
            db.CurrentLayout = layout.LayoutName;
            AcadStandIn.Host.Raise(LayoutSwitched, h => h(this, EventArgs.Empty));
        }
    }

    public bool LayoutExists(string name) => Working.LayoutNamed(name) != null;

    public ObjectId CreateLayout(string name)
    {
        var db = Working;
        if (string.IsNullOrWhiteSpace(name) || db.LayoutNamed(name) != null)
            throw new ArgumentException($"eDuplicateKey: a layout named '{name}' already exists or the name is empty.");
        var bt = (BlockTable)db.Find(db.BlockTableId.H)!;
        var layouts = (DBDictionary)db.Find(db.LayoutDictionaryId.H)!;
        bt.Changing();
        layouts.Changing();
        return db.NewLayout(name, false);
    }
}

public class HostApplicationServices
{
    private HostApplicationServices() { }
    public static HostApplicationServices Current { get; } = new();
    /// <summary>
    /// This is read-only here and always the front drawing's database; AutoCAD lets WorkingDatabase
    /// be set to another database.
    /// </summary>
    public static Database? WorkingDatabase =>
        ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
    /// <summary>The product's registry root of this (stand-in) AutoCAD.</summary>
    public string UserRegistryProductRootKey => @"Software\Autodesk\AutoCAD\R25.1\ACAD-9101:409";
}
