/*
 * Keeps, per drawing database, a record of what the running editing command has done to products:
 * edit intents, view moves, board offsets, erased views, entity changes, erased and appended
 * object ids, plus a cache of products read from the store. Each database's state is looked up by
 * its unmanaged pointer in a lock-guarded dictionary, and a single shared default state is used
 * whenever no pointer can be read. SetCommand starts a fresh record by resetting the state, unless
 * a command is already recorded and the new one is in the nested set, in which case the running
 * command's records are kept. The Record methods append under the product id and mark that id
 * touched. The Get methods read those records back. Overloads without a database act on the active
 * document's database, or on the working database if there is no active document.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Localization;
using Zennevio.Core;
using static Zennevio.Core.ViewOps;

namespace App.Cabinet.Ui;

internal static class EditCache
{
    /// <summary>
    /// Guards only lookups, inserts and removals in States; the collections inside each EditState
    /// are read and written outside this lock.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Entries are added on first use by GetState and stay until ClearState removes them.
    /// </summary>
    private static readonly Dictionary<nint, EditState> States = new();
    /// <summary>
    /// Every call whose database pointer cannot be read ends up sharing this one instance.
    /// </summary>
    private static readonly EditState DefaultState = new();

    internal sealed class EditState
    {
        /// <summary>
        /// Reset leaves this flag and Command2 as they are, so suspension carries across command
        /// changes until a caller sets it again.
        /// </summary>
        public bool Suspended2;
        /// <summary>
        /// The product-keyed maps keep items in the order they were recorded; see Append.
        /// </summary>
        public readonly Dictionary<string, List<EditIntent>> Intents = new();
        public readonly Dictionary<string, List<Moved>> Moves = new();
        public readonly Dictionary<string, List<BoardOffset>> BoardMoves = new();
        public readonly Dictionary<string, List<Erased>> ErasedViews = new();
        /// <summary>
        /// Holds only the first change recorded for each object id; see RecordChange.
        /// </summary>
        public readonly Dictionary<ObjectId, EntityChange> Changes = new();
        /// <summary>
        /// Product ids named by any RecordEdit, RecordMove, RecordErase, RecordChange or
        /// RecordTouched call since the last reset.
        /// </summary>
        public readonly HashSet<string> Touched2 = new();
        public readonly List<ObjectId> ErasedObjects = new();
        public readonly List<ObjectId> AppendedObjects = new();
        /// <summary>
        /// Filled by GetProduct, and only with products that were actually found.
        /// </summary>
        public readonly Dictionary<string, Product> Products = new();
        public string Command2 = StringTable.GetCachedString2();

        /// <summary>
        /// Clears every collection, including the product cache, but not Suspended2 or Command2;
        /// callers that need a new command value set it themselves.
        /// </summary>
        public void Reset()
        {
            Intents.Clear();
            Moves.Clear();
            BoardMoves.Clear();
            ErasedViews.Clear();
            Changes.Clear();
            Touched2.Clear();
            ErasedObjects.Clear();
            AppendedObjects.Clear();
            Products.Clear();
        }
    }

    /// <summary>
    /// A null argument falls back to CurrentDb; the result is zero when no database is available or
    /// when reading UnmanagedObject throws.
    /// </summary>
    private static nint GetKey(Database? database)
    {
        Database? db = database ?? CurrentDb;
        if (db is null) return nint.Zero;
        try { return db.UnmanagedObject; }
        catch { return nint.Zero; }
    }

    /// <summary>
    /// Creates the state lazily under the lock, so two threads asking for the same database get the
    /// same instance.
    /// </summary>
    internal static EditState GetState(Database? db)
    {
        nint key = GetKey(db);
        if (key == nint.Zero) return DefaultState;
        lock (SyncRoot)
        {
            if (!States.TryGetValue(key, out EditState? state))
                States[key] = state = new EditState();
            return state;
        }
    }

    private static EditState Current => GetState(null);

    /// <summary>
    /// Prefers the active document's database and falls back to
    /// HostApplicationServices.WorkingDatabase; any exception while reading them yields null.
    /// </summary>
    private static Database? CurrentDb
    {
        get
        {
            try { return Application.DocumentManager?.MdiActiveDocument?.Database ?? HostApplicationServices.WorkingDatabase; }
            catch { return null; }
        }
    }

    public static bool Suspended { get => Current.Suspended2; set => Current.Suspended2 = value; }
    public static bool GetSuspended(Database? db) => GetState(db).Suspended2;
    public static void SetSuspended(Database? db, bool suspended) => GetState(db).Suspended2 = suspended;
    public static string Command => Current.Command2;
    public static string GetCommand(Database? db) => GetState(db).Command2;

    /// <summary>
    /// SetCommand stores the command normalized, so the predicates below are exact ordinal
    /// comparisons against that upper-case form.
    /// </summary>
    public static bool IsStretch => IsStretchOp(null);
    public static bool IsStretchOp(Database? db)
    {
        string command = GetCommand(db);
        return command == StringTable.cst() || command == StringTable.csu();
    }

    public static bool IsMove => IsMoveOp(null);
    public static bool IsMoveOp(Database? db) => GetCommand(db) == StringTable.csv();

    /// <summary>
    /// Same test as IsEraseOp, applied to the current database.
    /// </summary>
    public static bool IsErase
    {
        get
        {
            string command = GetCommand(null);
            return command == StringTable.csw() || command == StringTable.csx();
        }
    }

    public static bool IsEraseOp(Database? db)
    {
        string command = GetCommand(db);
        return command == StringTable.csw() || command == StringTable.csx();
    }

    public static bool IsCopy => GetCommand(null) == StringTable.csy();
    public static bool IsCopyOp(Database? db) => GetCommand(db) == StringTable.csy();
    public static bool IsLine => GetCommand(null) == StringTable.csz();
    public static bool IsLineOp(Database? db) => GetCommand(db) == StringTable.csz();

    public static bool IsTrimOrExtend => IsTrimOrExtendOp(null);
    public static bool IsTrimOrExtendOp(Database? db)
    {
        string command = GetCommand(db);
        return command == StringTable.cta() || command == StringTable.ctb();
    }

    public static bool IsAnnotationOp(Database? db)
    {
        string command = GetCommand(db);
        return command == StringTable.ctc() || command == StringTable.ctd() || command == StringTable.cte() || command == StringTable.ctf();
    }

    public static bool Ignored => IsIgnoredOp(null);
    /// <summary>
    /// Also true when no command is recorded at all, because of the Length check; the last test
    /// matches on a prefix rather than on the whole name.
    /// </summary>
    public static bool IsIgnoredOp(Database? db)
    {
        string command = GetCommand(db);
        return command.Length == 0
            || command == StringTable.ctg()
            || command == StringTable.cth()
            || command == StringTable.cti()
            || command == StringTable.ctj()
            || command.StartsWith(StringTable.ctk(), StringComparison.Ordinal);
    }

    public static bool HasWork => HasPendingWork(null);
    /// <summary>
    /// Intents are not checked directly, but RecordEdit always adds the product to Touched2, so
    /// recorded intents still make this true.
    /// </summary>
    public static bool HasPendingWork(Database? db)
    {
        EditState state = GetState(db);
        return state.Touched2.Count > 0 || state.ErasedObjects.Count > 0 || state.AppendedObjects.Count > 0 || state.Changes.Count > 0;
    }

    public static bool HasPendingIntents(Database? db) => GetState(db).Intents.Count > 0;

    /// <summary>
    /// Compared against normalized commands, so the entries must already be upper-case, with no
    /// leading quote or underscore.
    /// </summary>
    private static readonly HashSet<string> NestedCommands = new(StringComparer.Ordinal) {
        StringTable.ctm(), StringTable.ctn(), StringTable.cto(), StringTable.ctp(), StringTable.ctq(),
        StringTable.ctr(), StringTable.cts(), StringTable.ctt(), StringTable.ctu(), StringTable.ctv(), StringTable.ctw(), StringTable.ctx(), StringTable.cty(), StringTable.ctz(),
        StringTable.cua(), StringTable.cub(), StringTable.cuc(), StringTable.cud(), StringTable.cue(), StringTable.cuf(), StringTable.cug(), StringTable.cuh(), StringTable.cui(), StringTable.cuj(),
        StringTable.cuk(), StringTable.cul(), StringTable.cum()
    };
    /// <summary>
    /// Strips any number of leading apostrophes and underscores, then upper-cases with the
    /// invariant culture; for example "'_move" becomes "MOVE".
    /// </summary>
    private static string NormalizeCommand(string? command) => (command ?? StringTable.GetCachedString2()).TrimStart('\'', '_').ToUpperInvariant();
    private static bool IsNestedCommand(string command) => NestedCommands.Contains(command);

    public static void SetCommand(string? command) => SetCommand(null, command);

    /// <summary>
    /// If a command is already recorded and the new one is nested, the call returns early, leaving
    /// both Command2 and the collected records untouched. Any other command clears the records
    /// before it is stored.
    /// </summary>
    public static void SetCommand(Database? db, string? command)
    {
        EditState state = GetState(db);
        string normalized = NormalizeCommand(command);
        if (state.Command2.Length > 0 && IsNestedCommand(normalized))
            return;

        state.Reset();
        state.Command2 = normalized;
    }

    /// <summary>
    /// Returns false only when both commands are non-empty, they differ, and the new one is in the
    /// nested set.
    /// </summary>
    public static bool CanStartCommand(Database? db, string? command)
    {
        EditState state = GetState(db);
        string normalized = NormalizeCommand(command);
        return normalized.Length <= 0 || state.Command2.Length <= 0 || normalized == state.Command2 || !IsNestedCommand(normalized);
    }

    /// <summary>
    /// Unlike ClearState, this keeps the dictionary entry and leaves Suspended2 as it is.
    /// </summary>
    public static void ResetCommand(Database? db)
    {
        EditState state = GetState(db);
        state.Command2 = StringTable.GetCachedString2();
        state.Reset();
    }

    /// <summary>
    /// A null database clears only DefaultState, not the current document's state. For a database
    /// that has an entry, the entry is removed, so the next GetState creates a fresh one with
    /// Suspended2 false.
    /// </summary>
    public static void ClearState(Database? db)
    {
        if (db is null)
        {
            DefaultState.Command2 = StringTable.GetCachedString2();
            DefaultState.Reset();
            return;
        }

        nint key = GetKey(db);
        if (key == nint.Zero)
            return;
        lock (SyncRoot)
        {
            if (!States.TryGetValue(key, out EditState? state))
                return;
            state.Command2 = StringTable.GetCachedString2();
            state.Reset();
            States.Remove(key);
        }
    }

    public static void RecordEdit(string productId, EditIntent intent) => RecordEdit(null, productId, intent);
    public static void RecordEdit(Database? db, string productId, EditIntent intent)
    {
        EditState state = GetState(db);
        Append(state.Intents, productId, intent);
        state.Touched2.Add(productId);
    }

    public static void RecordMove(ProductReference reference, double dx, double dy) => RecordMove(null, reference, dx, dy);
    /// <summary>
    /// A board offset is added only when BoardId is non-empty and does not start with the ctl
    /// prefix; the plain move is always recorded.
    /// </summary>
    public static void RecordMove(Database? db, ProductReference reference, double dx, double dy)
    {
        EditState state = GetState(db);
        Append(state.Moves, reference.ProductId, new Moved(reference.ViewId, reference.Key, dx, dy));
        if (!string.IsNullOrEmpty(reference.BoardId) && !reference.BoardId.StartsWith(StringTable.ctl(), StringComparison.Ordinal))
            Append(state.BoardMoves, reference.ProductId, new BoardOffset(reference.ViewId, reference.View, reference.BoardId, dx, dy));

        state.Touched2.Add(reference.ProductId);
    }

    public static void RecordErase(ProductReference reference) => RecordErase(null, reference);
    public static void RecordErase(Database? db, ProductReference reference)
    {
        EditState state = GetState(db);
        Append(state.ErasedViews, reference.ProductId, new Erased(reference.ViewId, reference.Key, reference.BoardId));
        state.Touched2.Add(reference.ProductId);
    }

    public static void RecordChange(ObjectId id, ProductReference reference, Point3d oldA, Point3d oldB) => RecordChange(null, id, reference, oldA, oldB);
    /// <summary>
    /// The first record for an id wins. If an entity changes twice within one command, the points
    /// from the first call stay as its baseline, and the later call does not mark the product
    /// touched again.
    /// </summary>
    public static void RecordChange(Database? db, ObjectId id, ProductReference reference, Point3d oldA, Point3d oldB)
    {
        EditState state = GetState(db);
        if (state.Changes.ContainsKey(id)) return;
        state.Changes[id] = new EntityChange(id, reference, oldA, oldB);
        state.Touched2.Add(reference.ProductId);
    }

    public static void RecordErasedObject(ObjectId id) => RecordErasedObject(null, id);
    /// <summary>
    /// Plain lists: the same id recorded twice appears twice.
    /// </summary>
    public static void RecordErasedObject(Database? db, ObjectId id) => GetState(db).ErasedObjects.Add(id);
    public static void RecordAppendedObject(ObjectId id) => RecordAppendedObject(null, id);
    public static void RecordAppendedObject(Database? db, ObjectId id) => GetState(db).AppendedObjects.Add(id);
    public static void RecordTouched(string productId) => RecordTouched(null, productId);
    public static void RecordTouched(Database? db, string productId) => GetState(db).Touched2.Add(productId);

    /// <summary>
    /// These return the live collections, not copies, so later records show up in them and the next
    /// reset empties them.
    /// </summary>
    public static IReadOnlyCollection<string> Touched => Current.Touched2;
    public static IReadOnlyCollection<string> GetTouched(Database? db) => GetState(db).Touched2;
    public static IReadOnlyList<ObjectId> Erased => Current.ErasedObjects;
    public static IReadOnlyList<ObjectId> GetErasedObjects(Database? db) => GetState(db).ErasedObjects;
    public static IReadOnlyList<ObjectId> Appended => Current.AppendedObjects;
    public static IReadOnlyList<ObjectId> GetAppendedObjects(Database? db) => GetState(db).AppendedObjects;

    public static IReadOnlyList<EditIntent> GetIntents(string productId) => GetIntents(null, productId);
    /// <summary>
    /// Returns the stored list itself, or a shared empty array when the product has nothing
    /// recorded.
    /// </summary>
    public static IReadOnlyList<EditIntent> GetIntents(Database? db, string productId) => Lookup(GetState(db).Intents, productId);
    public static IReadOnlyList<Moved> GetMoves(string productId) => GetMoves(null, productId);
    public static IReadOnlyList<Moved> GetMoves(Database? db, string productId) => Lookup(GetState(db).Moves, productId);
    public static IReadOnlyList<BoardOffset> GetBoardMoves(Database? db, string productId) => Lookup(GetState(db).BoardMoves, productId);
    public static IReadOnlyList<Erased> GetErasedViews(string productId) => GetErasedViews(null, productId);
    public static IReadOnlyList<Erased> GetErasedViews(Database? db, string productId) => Lookup(GetState(db).ErasedViews, productId);

    public static IEnumerable<EntityChange> GetChanges(string? productId) => GetChanges(null, productId!);

    /// <summary>
    /// Iterator body: GetState runs only when enumeration starts, and the scan is linear over every
    /// recorded change.
    /// </summary>
    public static IEnumerable<EntityChange> GetChanges(Database? db, string productId)
    {
        foreach (EntityChange change in GetState(db).Changes.Values)
            if (change.Tag.ProductId == productId)
                yield return change;
    }

    /// <summary>
    /// The cache is checked before the null-database test; with no database, GetState falls through
    /// to DefaultState. Only non-null reads are cached, so a missing product is read from the store
    /// again on every call.
    /// </summary>
    public static Product? GetProduct(string? productId, Database? database = null)
    {
        Database? db = database ?? CurrentDb;
        EditState state = GetState(db);
        if (state.Products.TryGetValue(productId!, out Product? cached))
            return cached;
        if (db is null) return null;
        using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
        Product? product = ProductStore.ReadProduct(db, tr, productId!);
        tr.Commit();
        if (product is not null) state.Products[productId!] = product;
        return product;
    }

    /// <summary>
    /// Creates the list the first time a key is used, so callers never have to check for it.
    /// </summary>
    private static void Append<T>(Dictionary<string, List<T>> map, string key, T item)
    {
        if (!map.TryGetValue(key, out List<T>? list))
            map[key] = list = new List<T>();
        list.Add(item);
    }
    private static IReadOnlyList<T> Lookup<T>(Dictionary<string, List<T>> map, string key) =>
        map.TryGetValue(key, out List<T>? list) ? list : Array.Empty<T>();

    /// <summary>
    /// OldA and OldB hold the two points passed in when the change was first recorded.
    /// </summary>
    internal sealed record EntityChange(ObjectId Id, ProductReference Tag, Point3d OldA, Point3d OldB);
    /// <summary>
    /// ViewKey is filled from the reference's ViewId in RecordMove.
    /// </summary>
    public readonly record struct BoardOffset(string ViewKey, ViewKind View, string BoardId, double Dx, double Dy);
}
