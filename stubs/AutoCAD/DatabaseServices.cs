// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices namespace (database core): only what the plug-in calls.
using System.Collections;
using System.IO;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

// In-memory drawing database. Objects are kept by handle; an ObjectId is (database, handle).
// Events, in the order the host raises them: AppendEntity / SymbolTable.Add / DBDictionary.SetAt
// -> ObjectAppended; GetObject(ForWrite) or UpgradeOpen -> ObjectOpenedForModify; Erase ->
// ObjectErased(Erased = true); Commit -> ObjectModified for each object opened for write that was
// not created in the transaction. Disposing a transaction without Commit rolls back the objects it
// added (they leave the database) and un-erases the objects it erased (ObjectErased, Erased = false).

public enum OpenMode { ForRead = 0, ForWrite = 1 }

public enum DxfCode
{
    Start = 0,
    Text = 1,
    ExtendedDataAsciiString = 1000,
    ExtendedDataRegAppName = 1001,
    ExtendedDataReal = 1040,
}

public enum DuplicateRecordCloning { Ignore = 1 }

public enum FindFileHint { Default = 0 }

public struct Handle : IEquatable<Handle>
{
    internal readonly long Value;
    public Handle(long value) { Value = value; }
    public bool Equals(Handle other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is Handle h && Equals(h);
    public override int GetHashCode() => Value.GetHashCode();
    /// <summary>Upper-case hex, as stored and parsed back with Convert.ToInt64(s, 16).</summary>
    public override string ToString() => Value.ToString("X");
}

public struct ObjectId : IEquatable<ObjectId>
{
    internal readonly Database? Db;
    internal readonly long H;
    internal ObjectId(Database db, long handle) { Db = db; H = handle; }

    public static ObjectId Null => default;
    public bool IsNull => Db == null;
    public bool IsValid => Db != null && Db.Lookup(H) != null;
    public bool IsErased => Db?.Lookup(H)?.Erased == true;
    internal DBObject? Object => Db?.Lookup(H);

    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    public bool Equals(ObjectId other) => ReferenceEquals(Db, other.Db) && H == other.H;
    public override bool Equals(object? obj) => obj is ObjectId o && Equals(o);
    public override int GetHashCode() => Db == null ? 0 : HashCode.Combine(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Db), H);
    /// <summary>
    /// Prints the handle in hex, whereas AutoCAD's ObjectId prints a number in parentheses taken
    /// from the object's id, not its handle.
    /// </summary>
    public override string ToString() => Db == null ? "(0)" : $"({H:X})";
}

public struct TypedValue
{
    public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
    public short TypeCode { get; }
    public object Value { get; }
    public override string ToString() => $"({TypeCode},{Value})";
}

public sealed class ResultBuffer : DisposableWrapper, IEnumerable
{
    private readonly List<TypedValue> values = new();
    public ResultBuffer() { }
    public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values); }
    public TypedValue[] AsArray() => values.ToArray();
    public void Add(TypedValue value) => values.Add(value);
    public IEnumerator GetEnumerator() => values.GetEnumerator();
}

public class ObjectEventArgs : EventArgs
{
    internal ObjectEventArgs(DBObject obj) { DBObject = obj; }
    public DBObject DBObject { get; }
}

public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

public class ObjectErasedEventArgs : EventArgs
{
    internal ObjectErasedEventArgs(DBObject obj, bool erased) { DBObject = obj; Erased = erased; }
    public DBObject DBObject { get; }
    public bool Erased { get; }
}

public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

/// <summary>A container of database objects (block, symbol table, dictionary).</summary>
internal interface IOwner
{
    void Remove(DBObject child);
}

public class DBObject : Drawable
{
    internal Database? Db;
    internal long H;
    internal ObjectId Owner;
    internal bool Erased;
    internal bool WriteOpen;
    // XData per registered application, in the order first written.
    private readonly List<(string App, List<TypedValue> Items)> xdata = new();

    public Database Database => Db!;
    public Handle Handle => new(H);
    public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(Db, H);
    public ObjectId OwnerId => Owner;
    /// <summary>Objects not yet in a database are always writable.</summary>
    public bool IsWriteEnabled => Db == null || WriteOpen;

    /// <summary>Replaces the data of each application named (1001) in the buffer; an application
    /// given with no items loses its data.</summary>
    public ResultBuffer XData
    {
        // Nothing here checks that the object is open for write or that each application named is
        // in the RegAppTable; AutoCAD throws in either case.
        set
        {
            if (value == null) return;
            string? app = null;
            List<TypedValue>? items = null;
            void Flush()
            {
                if (app == null) return;
                int i = xdata.FindIndex(x => string.Equals(x.App, app, StringComparison.OrdinalIgnoreCase));
                if (items!.Count == 0) { if (i >= 0) xdata.RemoveAt(i); }
                else if (i >= 0) xdata[i] = (xdata[i].App, items);
                else xdata.Add((app, items));
            }
            foreach (TypedValue v in value)
            {
                if (v.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                {
                    Flush();
                    app = Convert.ToString(v.Value) ?? "";
                    items = new List<TypedValue>();
                }
                else items?.Add(v);
            }
            Flush();
        }
    }

    /// <summary>[ (1001, app), items... ] or null when the application has no data here.</summary>
    public ResultBuffer? GetXDataForApplication(string applicationName)
    {
        foreach (var (app, items) in xdata)
        {
            if (!string.Equals(app, applicationName, StringComparison.OrdinalIgnoreCase)) continue;
            var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, app));
            foreach (var v in items) rb.Add(v);
            return rb;
        }
        return null;
    }

    /// <summary>
    /// There is no check that the object is open for write, unlike AutoCAD, which throws
    /// eNotOpenForWrite when the object is open only for read.
    /// </summary>
    public void Erase()
    {
        if (Erased) return;
        Erased = true;
        if (Db == null) return;
        Db.TransactionManager.Top?.ErasedHere.Add(this);
        Db.RaiseErased(this, true);
    }

    public void UpgradeOpen()
    {
        if (Db == null || WriteOpen) return;
        var top = Db.TransactionManager.Top;
        WriteOpen = true;
        top?.OpenedForWrite.Add(this);
        Db.RaiseOpenedForModify(this);
    }

    internal void Unerase()
    {
        if (!Erased) return;
        Erased = false;
        Db?.RaiseErased(this, false);
    }
}

public class Database : DisposableWrapper
{
    private readonly Dictionary<long, DBObject> objects = new();
    private long nextHandle = 0x10;
    private readonly Dictionary<string, ObjectId> tables = new();

    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        TransactionManager = new TransactionManager(this);
        var bt = new BlockTable();
        BlockTableId = Add(bt, ObjectId.Null);
        LayerTableId = Add(new LayerTable(), ObjectId.Null);
        LinetypeTableId = Add(new LinetypeTable(), ObjectId.Null);
        var textStyles = new TextStyleTable();
        Add(textStyles, ObjectId.Null);
        DimStyleTableId = Add(new DimStyleTable(), ObjectId.Null);
        RegAppTableId = Add(new RegAppTable(), ObjectId.Null);
        NamedObjectsDictionaryId = Add(new DBDictionary(), ObjectId.Null);
        if (!buildDefaultDrawing) return;
        ModelSpaceId = bt.AddRecord(new BlockTableRecord { Name = "*Model_Space" });
        bt.AddRecord(new BlockTableRecord { Name = "*Paper_Space" });
        ((LayerTable)LayerTableId.Object!).AddRecord(new LayerTableRecord { Name = "0" });
        foreach (var lt in new[] { "ByBlock", "ByLayer", "Continuous" })
            ((LinetypeTable)LinetypeTableId.Object!).AddRecord(new LinetypeTableRecord { Name = lt });
        var standardText = textStyles.AddRecord(new SymbolTableRecord { Name = "Standard" });
        Dimstyle = ((DimStyleTable)DimStyleTableId.Object!).AddRecord(new DimStyleTableRecord { Name = "Standard", Dimtxsty = standardText });
        ((RegAppTable)RegAppTableId.Object!).AddRecord(new RegAppTableRecord { Name = "ACAD" });
    }

    internal ObjectId ModelSpaceId { get; private set; }

    public ObjectId BlockTableId { get; }
    public ObjectId DimStyleTableId { get; }
    public ObjectId LayerTableId { get; }
    public ObjectId LinetypeTableId { get; }
    public ObjectId NamedObjectsDictionaryId { get; }
    public ObjectId RegAppTableId { get; }
    /// <summary>The current dimension style.</summary>
    public ObjectId Dimstyle { get; private set; }
    public TransactionManager TransactionManager { get; }

    private DimStyleTableRecord? CurrentDimStyle => Dimstyle.Object as DimStyleTableRecord;
    public double Dimscale => CurrentDimStyle?.Dimscale ?? 1.0;
    public double Dimtxt => CurrentDimStyle?.Dimtxt ?? 2.5;

    /// <summary>A copy (not in the database) of the current dimension style.</summary>
    public DimStyleTableRecord GetDimstyleData()
    {
        var copy = new DimStyleTableRecord();
        if (CurrentDimStyle != null) copy.CopyFrom(CurrentDimStyle);
        return copy;
    }

    /// <summary>True for any handle this database holds, erased objects included.</summary>
    public bool TryGetObjectId(Handle handle, out ObjectId id)
    {
        bool found = objects.ContainsKey(handle.Value);
        id = found ? new ObjectId(this, handle.Value) : ObjectId.Null;
        return found;
    }

    public void CloseInput(bool closeFile) { }

    /// <summary>The stand-in's linetype files hold every linetype name: the named one is added
    /// to the linetype table unless it is there already.</summary>
    public void LoadLineTypeFile(string linetypeName, string filename)
    {
        var table = (LinetypeTable)LinetypeTableId.Object!;
        if (!table.Has(linetypeName)) table.AddRecord(new LinetypeTableRecord { Name = linetypeName });
    }

    /// <summary>The stand-in holds drawings in memory only; it cannot read DWG files.</summary>
    public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password)
    {
        if (!File.Exists(fileName)) throw new FileNotFoundException(fileName);
        throw new NotSupportedException("The AutoCAD stand-in cannot read DWG files: " + fileName);
    }

    /// <summary>Copies block table records (with their entities) into the owner table of another
    /// database; with Ignore, a record whose name exists there is not copied.</summary>
    public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
    {
        var target = id.Object as SymbolTable ?? throw new ArgumentException("eInvalidInput");
        foreach (ObjectId source in identifiers)
        {
            if (source.Object is not SymbolTableRecord rec) continue;
            if (target.Has(rec.Name))
            {
                mapping.Pairs.Add(new IdPair(source, target[rec.Name], false));
                continue;
            }
            var clone = rec.CloneRecord();
            var newId = target.AddRecord(clone);
            // The mapping gets one pair per record only, and deferTranslation is not used;
            // AutoCAD's mapping also holds a pair for each cloned entity.
            if (rec is BlockTableRecord sb && clone is BlockTableRecord tb)
                foreach (ObjectId e in sb)
                    if (e.Object is Entity ent) tb.AppendEntity(ent.CloneEntity());
            mapping.Pairs.Add(new IdPair(source, newId, true));
        }
    }

    public event ObjectErasedEventHandler? ObjectErased;
    public event ObjectEventHandler? ObjectAppended;
    public event ObjectEventHandler? ObjectModified;
    public event ObjectEventHandler? ObjectOpenedForModify;

    internal DBObject? Lookup(long handle) => objects.TryGetValue(handle, out var o) ? o : null;

    /// <summary>Makes obj resident, owned by owner, open for write in the top transaction.</summary>
    internal ObjectId Add(DBObject obj, ObjectId owner)
    {
        if (obj.Db != null) throw new InvalidOperationException("eAlreadyInDb");
        obj.Db = this;
        obj.H = nextHandle++;
        obj.Owner = owner;
        objects[obj.H] = obj;
        var top = TransactionManager.Top;
        if (top != null) { obj.WriteOpen = true; top.Created.Add(obj); }
        ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
        return obj.ObjectId;
    }

    /// <summary>Takes a rolled-back object out of the database and its owner.</summary>
    internal void Remove(DBObject obj)
    {
        (obj.Owner.Object as IOwner)?.Remove(obj);
        objects.Remove(obj.H);
        obj.Db = null;
        obj.WriteOpen = false;
    }

    internal void RaiseErased(DBObject obj, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));
    internal void RaiseOpenedForModify(DBObject obj) => ObjectOpenedForModify?.Invoke(this, new ObjectEventArgs(obj));
    internal void RaiseModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
}

public class TransactionManager : DisposableWrapper
{
    private readonly Database db;
    internal readonly List<Transaction> Open = new();
    internal TransactionManager(Database db) { this.db = db; }

    internal Transaction? Top => Open.Count == 0 ? null : Open[^1];

    public Transaction StartTransaction() { var t = new Transaction(this); Open.Add(t); return t; }
    public OpenCloseTransaction StartOpenCloseTransaction() { var t = new OpenCloseTransaction(this); Open.Add(t); return t; }
}

public class Transaction : DisposableWrapper
{
    private readonly TransactionManager manager;
    private bool ended;
    internal readonly List<DBObject> Created = new();
    internal readonly List<DBObject> ErasedHere = new();
    internal readonly List<DBObject> OpenedForWrite = new();

    internal Transaction(TransactionManager manager) { this.manager = manager; }

    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
    {
        if (id.IsNull) throw new InvalidOperationException("eNullObjectId");
        var obj = id.Object ?? throw new InvalidOperationException("eUnknownHandle");
        if (obj.Erased && !openErased) throw new InvalidOperationException("eWasErased");
        if (mode == OpenMode.ForWrite && !obj.WriteOpen)
        {
            obj.WriteOpen = true;
            OpenedForWrite.Add(obj);
            id.Db!.RaiseOpenedForModify(obj);
        }
        return obj;
    }

    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        if (add && obj.Db != null && !Created.Contains(obj)) Created.Add(obj);
    }

    /// <summary>The outermost commit raises ObjectModified; an inner one hands its work to the outer one.</summary>
    public void Commit()
    {
        if (ended) return;
        ended = true;
        if (manager.Open.IndexOf(this) <= 0)
            foreach (var o in OpenedForWrite)
                if (o.Db != null && !o.Erased && !Created.Contains(o)) o.Db.RaiseModified(o);
        End(true);
    }

    internal override void OnDispose()
    {
        if (ended) return;
        ended = true;
        // Rollback: objects added here leave the database, erasures made here are undone.
        for (int i = ErasedHere.Count - 1; i >= 0; i--)
            if (!Created.Contains(ErasedHere[i])) ErasedHere[i].Unerase();
        for (int i = Created.Count - 1; i >= 0; i--)
            Created[i].Db?.Remove(Created[i]);
        End(false);
    }

    private void End(bool committed)
    {
        int at = manager.Open.IndexOf(this);
        var outer = at > 0 ? manager.Open[at - 1] : null;
        if (at >= 0) manager.Open.RemoveAt(at);
        if (committed && outer != null)
        {
            // An outer transaction can still roll back what this one committed.
            outer.Created.AddRange(Created);
            outer.ErasedHere.AddRange(ErasedHere);
            outer.OpenedForWrite.AddRange(OpenedForWrite);
            return;
        }
        foreach (var o in Created) o.WriteOpen = false;
        foreach (var o in OpenedForWrite) o.WriteOpen = false;
    }
}

/// <summary>
/// Here it goes onto the same stack as StartTransaction and nests, commits and rolls back like any
/// transaction, whereas AutoCAD's open-close transaction stands apart from the transaction
/// manager's stack.
/// </summary>
public class OpenCloseTransaction : Transaction
{
    internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
}

public static class SymbolUtilityServices
{
    public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;
}

public class HostApplicationServices
{
    private static readonly HostApplicationServices current = new();
    public static HostApplicationServices Current => current;
    public static Database WorkingDatabase => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database!;

    /// <summary>The full path when the file exists, else null.</summary>
    public string? FindFile(string fileName, Database database, FindFileHint hint) =>
        File.Exists(fileName) ? Path.GetFullPath(fileName) : null;
}

// ---- symbol tables ----

public class SymbolTable : DBObject, IEnumerable, IOwner
{
    private readonly List<ObjectId> records = new();

    private SymbolTableRecord? Find(string key) =>
        records.Select(r => r.Object as SymbolTableRecord)
               .FirstOrDefault(r => r != null && !r.Erased && string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));

    public ObjectId this[string key] => (Find(key) ?? throw new KeyNotFoundException("eKeyNotFound: " + key)).ObjectId;
    public bool Has(string key) => Find(key) != null;
    public ObjectId Add(SymbolTableRecord value) => AddRecord(value);

    internal ObjectId AddRecord(SymbolTableRecord value)
    {
        if (Find(value.Name) != null) throw new InvalidOperationException("eDuplicateRecordName: " + value.Name);
        var id = Db!.Add(value, ObjectId);
        records.Add(id);
        return id;
    }

    void IOwner.Remove(DBObject child) => records.Remove(child.ObjectId);
    public IEnumerator GetEnumerator() => records.Where(r => !r.IsErased).ToList().GetEnumerator();
}

public class SymbolTableRecord : DBObject
{
    public string Name { get; set; } = "";
    internal virtual SymbolTableRecord CloneRecord() => new() { Name = Name };
}

public class BlockTable : SymbolTable { }
public class LayerTable : SymbolTable { }
public class DimStyleTable : SymbolTable { }
public class RegAppTable : SymbolTable { }
public class LinetypeTable : SymbolTable { }
internal class LinetypeTableRecord : SymbolTableRecord { }
internal class TextStyleTable : SymbolTable { }

public class BlockTableRecord : SymbolTableRecord, IEnumerable, IOwner
{
    private readonly List<ObjectId> entities = new();

    public bool IsDynamicBlock { get; internal set; }
    /// <summary>Model space and paper space are layouts.</summary>
    public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The block record need not be open for write here, unlike AutoCAD, which throws
    /// eNotOpenForWrite when it is open only for read.
    /// </summary>
    public ObjectId AppendEntity(Entity entity)
    {
        if (Db == null) throw new InvalidOperationException("eNotInDatabase");
        var id = Db.Add(entity, ObjectId);
        entities.Add(id);
        return id;
    }

    void IOwner.Remove(DBObject child) => entities.Remove(child.ObjectId);
    /// <summary>The entity ids in drawing order, erased ones left out.</summary>
    public IEnumerator GetEnumerator() => entities.Where(e => !e.IsErased).ToList().GetEnumerator();
    internal override SymbolTableRecord CloneRecord() => new BlockTableRecord { Name = Name, IsDynamicBlock = IsDynamicBlock };
}

public class LayerTableRecord : SymbolTableRecord
{
    public LayerTableRecord() { }
    /// <summary>
    /// Color, LineWeight and IsPlottable can only be set by the plug-in, whereas AutoCAD's
    /// LayerTableRecord lets callers read them as well.
    /// </summary>
    public Colors.Color Color { internal get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
    public LineWeight LineWeight { internal get; set; } = LineWeight.ByLineWeightDefault;
    public bool IsLocked { get; set; }
    public bool IsOff { get; set; }
    public bool IsPlottable { internal get; set; } = true;
    internal override SymbolTableRecord CloneRecord() => new LayerTableRecord { Name = Name, Color = Color, LineWeight = LineWeight, IsLocked = IsLocked, IsOff = IsOff, IsPlottable = IsPlottable };
}

public class RegAppTableRecord : SymbolTableRecord
{
    public RegAppTableRecord() { }
}

public class DimStyleTableRecord : SymbolTableRecord
{
    public DimStyleTableRecord() { }
    /// <summary>
    /// These setters are internal, whereas AutoCAD's DimStyleTableRecord lets callers set each of
    /// these values.
    /// </summary>
    public ObjectId Dimtxsty { get; internal set; }
    public double Dimasz { get; internal set; } = 2.5;
    public double Dimexo { get; internal set; } = 0.625;
    public double Dimscale { get; internal set; } = 1.0;
    public double Dimtxt { get; internal set; } = 2.5;

    public void CopyFrom(DBObject source)
    {
        if (source is not DimStyleTableRecord s) throw new ArgumentException("eWrongObjectType");
        Dimtxsty = s.Dimtxsty; Dimasz = s.Dimasz; Dimexo = s.Dimexo; Dimscale = s.Dimscale; Dimtxt = s.Dimtxt;
    }

    internal override SymbolTableRecord CloneRecord() { var c = new DimStyleTableRecord { Name = Name }; c.CopyFrom(this); return c; }
}

public class ViewTableRecord : SymbolTableRecord
{
    /// <summary>
    /// The constructor is internal and Target, ViewDirection and ViewTwist are fixed values,
    /// whereas AutoCAD's ViewTableRecord has a public constructor and lets each of these be set.
    /// </summary>
    internal ViewTableRecord(Geometry.Point2d center, double height)
    {
        CenterPoint = center;
        Height = height;
    }
    public Geometry.Point2d CenterPoint { get; }
    public Geometry.Point3d Target => Geometry.Point3d.Origin;
    public Geometry.Vector3d ViewDirection => Geometry.Vector3d.ZAxis;
    public double Height { get; }
    public double ViewTwist => 0.0;
}

// ---- dictionaries and records ----

public struct DBDictionaryEntry
{
    internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    public string Key { get; }
    public ObjectId Value { get; }
}

/// <summary>Name -> object map; an erased object's entry counts as absent.</summary>
public class DBDictionary : DBObject, IEnumerable, IOwner
{
    private readonly List<(string Key, ObjectId Id)> entries = new();

    public DBDictionary() { }

    private int IndexOf(string key) => entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

    public bool Contains(string entryName)
    {
        int i = IndexOf(entryName);
        return i >= 0 && !entries[i].Id.IsErased;
    }

    public ObjectId GetAt(string entryName) =>
        Contains(entryName) ? entries[IndexOf(entryName)].Id : throw new KeyNotFoundException("eKeyNotFound: " + entryName);

    /// <summary>Adds newValue under the key; an object already there is erased and replaced.</summary>
    public ObjectId SetAt(string searchKey, DBObject newValue)
    {
        // There is no check that the dictionary is open for write, unlike AutoCAD, which throws
        // eNotOpenForWrite when it is open only for read.
        if (Db == null) throw new InvalidOperationException("eNotInDatabase");
        int i = IndexOf(searchKey);
        if (i >= 0)
        {
            var old = entries[i].Id;
            entries.RemoveAt(i);
            if (old.Object is { } o && o != newValue) o.Erase();
        }
        if (newValue.Db == null) Db.Add(newValue, ObjectId);
        else newValue.Owner = ObjectId;
        entries.Add((searchKey, newValue.ObjectId));
        return newValue.ObjectId;
    }

    /// <summary>Drops the entry; the object itself stays in the database.</summary>
    public ObjectId Remove(string key)
    {
        int i = IndexOf(key);
        if (i < 0) throw new KeyNotFoundException("eKeyNotFound: " + key);
        var id = entries[i].Id;
        entries.RemoveAt(i);
        return id;
    }

    void IOwner.Remove(DBObject child) => entries.RemoveAll(e => e.Id == child.ObjectId);

    public IEnumerator GetEnumerator() =>
        entries.Where(e => !e.Id.IsErased).Select(e => new DBDictionaryEntry(e.Key, e.Id)).ToList().GetEnumerator();
}

public class Xrecord : DBObject
{
    private TypedValue[]? data;
    public Xrecord() { }
    /// <summary>A new buffer on each read (callers dispose it).</summary>
    public ResultBuffer Data
    {
        get => data == null ? null! : new ResultBuffer(data);
        set => data = value?.AsArray();
    }
}

// ---- collections used for cloning and regions ----

public class DBObjectCollection : DisposableWrapper, IEnumerable
{
    private readonly List<DBObject> items = new();
    public DBObjectCollection() { }
    public DBObject this[int index] => items[index];
    public int Count => items.Count;
    public int Add(DBObject value) { items.Add(value); return items.Count - 1; }
    public IEnumerator GetEnumerator() => items.GetEnumerator();
}

public class ObjectIdCollection : DisposableWrapper, IEnumerable
{
    private readonly List<ObjectId> items = new();
    public ObjectIdCollection() { }
    public int Add(ObjectId value) { items.Add(value); return items.Count - 1; }
    public IEnumerator GetEnumerator() => items.GetEnumerator();
}

public class IdPair
{
    internal IdPair(ObjectId key, ObjectId value, bool cloned) { Key = key; Value = value; IsCloned = cloned; }
    public ObjectId Key { get; }
    public ObjectId Value { get; }
    public bool IsCloned { get; }
}

public class IdMapping : DisposableWrapper, IEnumerable
{
    internal readonly List<IdPair> Pairs = new();
    public IdMapping() { }
    public IEnumerator GetEnumerator() => Pairs.GetEnumerator();
}
