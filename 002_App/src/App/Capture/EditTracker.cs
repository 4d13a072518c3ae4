/*
 * Keeps per-drawing bookkeeping for the edit command now running: the normalized command name,
 * buffers of edit intents, view moves and erasures keyed by product ID, tracked entity endpoints,
 * erased and cloned ObjectIds, and a product cache. Each Database maps by its native pointer to
 * its own TrackerState, created lazily by GetState; when no Database can be resolved, one shared
 * Fallback state is used. SetCommand starts a new context by clearing the buffers, except that an
 * Air command arriving while another command is recorded leaves everything in place. The Add
 * methods fill the buffers during the command, and the Get methods and Is predicates read them
 * back; parameterless overloads resolve to the active document's Database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using App.Strings;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Core.Anchors;
using Zennevio;
using Zennevio.Core;
using Zennevio.Core.ViewOps;

namespace App.Capture;

/// <summary>
/// 文档级编辑上下文。
///
/// 跟踪当前编辑命令的：
///   1. 编辑类型（_COMMAND 名）
///   2. 已被改动的产品 ID
///   3. 已被擦除的实体
///   4. 已通过克隆新增的实体
///   5. 视图操作缓冲区 — 按视图 ProductId 索引的 移/删 操作记录。
/// </summary>
internal static class EditTracker
{
    /// <summary>
    /// Normalized command names that, arriving while another command is already recorded, do not
    /// start a new context: SetCommand keeps the existing name and buffers, and CanSetCommand
    /// reports false for them. Lookups are ordinal, so entries must match the upper-case,
    /// prefix-stripped form that Sub produces.
    /// </summary>
    private static readonly HashSet<string> Air = new HashSet<string>(StringComparer.Ordinal)
    {
        Cmd.Cloneall,
        Cmd.Clonesome,
        Cmd.Cloneone,
        Cmd.Cms,
        Cmd.Cmss,
        Cmd.Cmso,
        Cmd.Cmow,
        Cmd.Cmnw,
        Cmd.Copyclip,
        Cmd.Cutclip,
        Cmd.CircleTla,
        Cmd.Offset,
        Cmd.ArrayClassic,
        Cmd.ArrayPath,
        Cmd.ArrayRect,
        Cmd.ArrayPolar,
        Cmd.Ddptype,
        Cmd.Bulletid,
        Cmd.Listed,
        Cmd.Ddselect,
        Cmd.선택추가,
        Cmd.상세,
        Cmd.선박도상세,
        Cmd.Xlist,
        Cmd.Ddchprop,
        Cmd.Props,
        Cmd.Ddmodify
    };

    // 按 Database 的非托管指针映射到独立上下文；
    // 取不到 Database 时落到哨兵 Fallback。

    private static readonly object Mapgate = new();
    /// <summary>
    /// Keyed by Database.UnmanagedObject, so a state follows the native database pointer rather
    /// than the managed wrapper instance; entries stay here until ClearDatabase removes them.
    /// </summary>
    private static readonly Dictionary<System.IntPtr, TrackerState> Map = new();

    /// <summary>
    /// Shared by every call whose Database cannot be resolved (Key gives IntPtr.Zero), so such
    /// callers read and write the same buffers; ClearDatabase(null) resets it directly.
    /// </summary>
    private static readonly TrackerState Fallback = new();

    private static Database? CurrentDb
    {
        [return: MaybeNull]
        get
        {
            // Prefers the active document's Database, then
            // HostApplicationServices.WorkingDatabase; any exception from the host yields null
            // instead of propagating.
            try
            {
                return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument?.Database
                    ?? HostApplicationServices.WorkingDatabase;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// A null argument resolves to the current Database; both a missing Database and an exception
    /// while reading the native pointer produce IntPtr.Zero, which GetState turns into the Fallback
    /// state.
    /// </summary>
    private static IntPtr Key([MaybeNull] Database db)
    {
        var d = db ?? CurrentDb;
        if (d == null)
        {
            return IntPtr.Zero;
        }

        try
        {
            return d.UnmanagedObject;
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>按（自身或当前）Database 查表，首次访问时创建；取不到 Database 时返回 Fallback 哨兵。</summary>
    internal static TrackerState GetState([MaybeNull] Database db)
    {
        var k = Key(db);
        if (k == IntPtr.Zero)
        {
            return Fallback;
        }

        // The lock covers only the lookup and insertion in Map; the returned TrackerState and its
        // collections are used afterward without a lock.
        lock (Mapgate)
        {
            if (!Map.TryGetValue(k, out var c))
            {
                Map[k] = c = new TrackerState();
            }

            return c;
        }
    }

    private static TrackerState Current => GetState(null);

    /// <summary>
    /// Stored per state and left untouched by TrackerState.Clear, so the flag survives SetCommand,
    /// ResetCommand and ClearDatabase resets.
    /// </summary>
    public static bool Suspended { get => Current.IsSuspended; set => Current.IsSuspended = value; }
    public static bool GetSuspended(Database? c) => GetState(c).IsSuspended;
    public static void SetSuspended(Database? c, bool v) => GetState(c).IsSuspended = v;
    public static string Command => Current.Command2;
    public static string GetCommand(Database? c) => GetState(c).Command2;

    // _COMMAND 类型判定 — 调用方 IsX 判定全部集中于此
    public static bool IsStretch => IsStretchCommand(null);
    /// <summary>
    /// Each GetCommand call resolves the state again; the second comparison runs only when the
    /// first one fails.
    /// </summary>
    public static bool IsStretchCommand(Database? c) => GetCommand(c) == Cmd.Stretch || GetCommand(c) == Cmd.StretchAlt;
    public static bool IsMove => IsMoveCommand(null);
    public static bool IsMoveCommand(Database? c) => GetCommand(c) == Cmd.Move;
    public static bool IsErase => IsEraseCommand(null);
    public static bool IsEraseCommand(Database? c) => GetCommand(c) == Cmd.Erase || GetCommand(c) == Cmd.Oops;
    public static bool IsCopy => GetCommand(null) == Cmd.Copy;
    public static bool IsCopyCommand(Database? c) => GetCommand(c) == Cmd.Copy;
    public static bool IsLine => GetCommand(null) == Cmd.Line;
    public static bool IsLineCommand(Database? c) => GetCommand(c) == Cmd.Line;
    public static bool IsTrimOrExtend => IsTrimOrExtendCommand(null);
    public static bool IsTrimOrExtendCommand(Database? c) => GetCommand(c) == Cmd.Trim || GetCommand(c) == Cmd.Extend;

    /// <summary>
    /// Only Rotate, Scale, Mirror and Copybase count; Move, Copy and Stretch have their own
    /// predicates and return false here.
    /// </summary>
    public static bool IsDrawingCommand(Database? c)
    {
        var cmd = GetCommand(c);
        return cmd == Cmd.Rotate || cmd == Cmd.Scale || cmd == Cmd.Mirror || cmd == Cmd.Copybase;
    }

    public static bool Ignored => IsIgnoredCommand(null);

    public static bool IsIgnoredCommand(Database? c)
    {
        var cmd = GetCommand(c);
        // Exact matches against the listed names, plus, below, any name starting with Cmd.Array
        // compared ordinally; an empty name is ignored too.
        var ignored = cmd.Length == 0 || cmd == Cmd.Line || cmd == Cmd.Boundary || cmd == Cmd.Bheditpath || cmd == Cmd.Detail;
        return ignored || cmd.StartsWith(Cmd.Array, StringComparison.Ordinal);
    }

    public static bool HasWork => HasPendingWork(null);

    public static bool HasPendingWork(Database? c)
    {
        var x = GetState(c);
        // EditIntents, Moved, BoardMoves and Erased2 are not checked directly, but every method
        // that fills them also adds the product ID to Touched2, so they still make this true. The
        // product cache does not count.
        return x.Touched2.Count > 0 || x.ErasedIds.Count > 0 || x.AppendedIds.Count > 0 || x.Tracked.Count > 0;
    }

    // 是否有待处理的编辑意图
    public static bool HasEditIntents(Database? c)
    {
        return GetState(c).EditIntents.Count > 0;
    }

    /// <summary>规范化命令名 (null 取默认值、去前导单引号与下划线、转大写)。</summary>
    private static string Sub(string? command)
    {
        // TrimStart strips any run of leading quotes and underscores: "'_move", "_'move" and
        // "move" all become "MOVE". A null name is replaced by the StringTable default before
        // trimming.
        return (command ?? StringTable.StringAt5()).TrimStart('\'', '_').ToUpperInvariant();
    }

    private static bool Game(string c)
    {
        return Air.Contains(c);
    }

    /// <summary>进入新的命令上下文。
    /// 已有命令时，集合内的命令不清空已累积的缓冲区。</summary>
    public static void SetCommand(string command)
    {
        SetCommand(null, command);
    }

    public static void SetCommand([MaybeNull] Database? db, string command)
    {
        var acc = GetState(db);
        var sub = Sub(command);
        // 已有命令时，嵌套命令不清空缓冲区
        if (acc.Command2.Length > 0 && Game(sub))
        {
            // The outer command's name stays in Command2 and is not replaced by the incoming one,
            // so the Is predicates keep answering for the outer command. This early return also
            // happens when the incoming name equals the current one.
            return;
        }

        // Clear empties every buffer and the product cache but keeps IsSuspended; the new name is
        // assigned after it.
        acc.Clear();
        acc.Command2 = sub;
    }

    /// <summary>能否以该命令名进入上下文。</summary>
    public static bool CanSetCommand(Database? db, string command)
    {
        var acc = GetState(db);
        var sub = Sub(command);
        // Unlike SetCommand, this also requires the name to differ from the current one, so
        // re-entering the same Air command reports true; with no current command, every name is
        // accepted.
        if (sub.Length > 0 && acc.Command2.Length > 0 && sub != acc.Command2 && Game(sub))
        {
            return false;
        }

        return true;
    }

    /// <summary>清空全部状态并恢复默认命令名。</summary>
    public static void ResetCommand(Database? db)
    {
        var acc = GetState(db);
        // Clear leaves Command2 alone, so assigning the default name first or last gives the same
        // result; IsSuspended keeps its value.
        acc.Command2 = StringTable.StringAt5();
        acc.Clear();
    }

    /// <summary>清空并移除该 Database 的上下文。</summary>
    public static void ClearDatabase(Database? db)
    {
        // Here null means the Fallback state, not the current document, unlike the other methods,
        // where null resolves through CurrentDb.
        if (db == null)
        {
            Fallback.Command2 = StringTable.StringAt5();
            Fallback.Clear();
            return;
        }

        var k = Key(db);
        // When the native pointer cannot be read, nothing is removed and any state created earlier
        // for this Database stays in Map.
        if (k == IntPtr.Zero)
        {
            return;
        }

        lock (Mapgate)
        {
            if (Map.TryGetValue(k, out var c))
            {
                // Resetting before removal means a caller still holding this TrackerState instance
                // sees empty buffers and the default name.
                c.Command2 = StringTable.StringAt5();
                c.Clear();
                Map.Remove(k);
            }
        }
    }

    /// <summary>记录产品的编辑意图（按插入顺序）。</summary>
    public static void AddEditIntent(string id, EditIntent intent)
    {
        AddEditIntent((Database?)null, id, intent);
    }

    public static void AddEditIntent([MaybeNull] Database db, string id, EditIntent intent)
    {
        var acc = GetState(db);
        // Intents accumulate per product in call order; duplicates are kept, and the product is
        // also marked touched.
        Bag(acc.EditIntents, id, intent);
        acc.Touched2.Add(id);
    }

    /// <summary>记录一次视图移动。</summary>
    public static void AddMoved(ProductLink vw, double dx, double dy)
    {
        AddMoved((Database?)null, vw, dx, dy);
    }

    public static void AddMoved([MaybeNull] Database db, ProductLink vw, double dx, double dy)
    {
        var acc = GetState(db);
        Bag(acc.Moved, vw.ProductId, new Moved(vw.ViewId, vw.Key, dx, dy));
        // The Moved entry and the Touched2 mark are always recorded; a BoardMove is added only
        // when BoardId is non-empty and does not start with Board.Designer.Idpfx followed by
        // "-np".
        if (!string.IsNullOrEmpty(vw.BoardId)
            && !vw.BoardId.StartsWith($"{Board.Designer.Idpfx}-np", StringComparison.Ordinal))
        {
            // The view's ViewId is stored as the BoardMove's ViewKey.
            Bag(acc.BoardMoves, vw.ProductId, new BoardMove(vw.ViewId, vw.View, vw.BoardId, dx, dy));
        }
        acc.Touched2.Add(vw.ProductId);
    }

    /// <summary>记录一次视图删除。</summary>
    public static void AddErased(ProductLink vw)
    {
        AddErased(null, vw);
    }

    public static void AddErased([MaybeNull] Database db, ProductLink vw)
    {
        var acc = GetState(db);
        Bag(acc.Erased2, vw.ProductId, new Erased(vw.ViewId, vw.Key, vw.BoardId));
        acc.Touched2.Add(vw.ProductId);
    }

    /// <summary>记录实体的原始端点，每个实体只记第一次。</summary>
    public static void AddTrackedEntity(ObjectId id, ProductLink tag, Point3d va, Point3d vb)
    {
        AddTrackedEntity((Database?)null, id, tag, va, vb);
    }

    public static void AddTrackedEntity([MaybeNull] Database db, ObjectId id, ProductLink tag, Point3d va, Point3d vb)
    {
        var acc = GetState(db);
        // First snapshot wins: a later call for the same ObjectId is ignored even with a different
        // tag or points, and does not mark that tag's ProductId as touched.
        if (acc.Tracked.ContainsKey(id))
        {
            return;
        }

        acc.Tracked[id] = new TrackedEntity(id, tag, va, vb);
        acc.Touched2.Add(tag.ProductId);
    }

    /// <summary>记录本次操作中被擦除的实体。</summary>
    public static void AddErasedId(ObjectId id)
    {
        AddErasedId((Database?)null, id);
    }

    public static void AddErasedId(Database? db, ObjectId id)
    {
        // A plain list: order is kept and the same ObjectId added twice appears twice.
        GetState(db).ErasedIds.Add(id);
    }

    /// <summary>记录本次操作中通过克隆新增的实体 (新 ObjectId)。</summary>
    public static void AddAppendedId(ObjectId id)
    {
        AddAppendedId((Database?)null, id);
    }

    public static void AddAppendedId(Database? c, ObjectId id)
    {
        GetState(c).AppendedIds.Add(id);
    }

    /// <summary>标记产品 ID 已改动。</summary>
    public static void AddTouched(string id)
    {
        AddTouched((Database?)null, id);
    }

    public static void AddTouched([MaybeNull] Database db, string id)
    {
        GetState(db).Touched2.Add(id);
    }

    /// <summary>已改动的产品 ID 集合 (字符串形式)。</summary>
    public static IReadOnlyCollection<string> Touched => Current.Touched2;
    /// <summary>
    /// These return the live state collections, not copies; later Add calls, or a Clear from
    /// SetCommand, change what a caller already holding them sees.
    /// </summary>
    public static IReadOnlyCollection<string> GetTouched(Database? db) => GetState(db).Touched2;

    /// <summary>本次操作中被擦除的实体 ObjectId 列表。</summary>
    public static IReadOnlyList<ObjectId> Erased => Current.ErasedIds;
    public static IReadOnlyList<ObjectId> GetErasedIds(Database? db) => GetState(db).ErasedIds;

    /// <summary>本次操作中通过克隆新增的 ObjectId 列表。</summary>
    public static IReadOnlyList<ObjectId> Appended => Current.AppendedIds;
    public static IReadOnlyList<ObjectId> GetAppendedIds(Database? db) => GetState(db).AppendedIds;

    /// <summary>取指定产品 ID 留下的编辑意图列表 (按插入顺序)。无记录时返回空列表。</summary>
    public static IReadOnlyList<EditIntent> GetEditIntents(string id)
    {
        return GetEditIntents((Database?)null, id);
    }

    public static IReadOnlyList<EditIntent> GetEditIntents([MaybeNull] Database db, string id)
    {
        var acc = GetState(db);
        // When the product has no entry, a shared empty array is returned and no entry is created
        // in the map.
        return Bag(acc.EditIntents, id);
    }

    public static IReadOnlyList<Moved> GetMoved(string id)
    {
        return GetMoved((Database?)null, id);
    }

    public static IReadOnlyList<Moved> GetMoved([MaybeNull] Database db, string id)
    {
        var acc = GetState(db);
        return Bag(acc.Moved, id);
    }

    public static IReadOnlyList<BoardMove> GetBoardMoves([MaybeNull] Database db, string id)
    {
        var acc = GetState(db);
        return Bag(acc.BoardMoves, id);
    }

    public static IReadOnlyList<Erased> GetErased(string id)
    {
        return GetErased((Database?)null, id);
    }

    public static IReadOnlyList<Erased> GetErased([MaybeNull] Database db, string id)
    {
        var acc = GetState(db);
        return Bag(acc.Erased2, id);
    }

    /// <summary>枚举端点快照中属于指定产品的记录。</summary>
    public static IEnumerable<TrackedEntity> EnumerateTracked(string id)
    {
        return EnumerateTracked((Database?)null, id);
    }

    public static IEnumerable<TrackedEntity> EnumerateTracked([MaybeNull] Database db, string id)
    {
        // As an iterator, this body, including GetState, runs only when enumeration starts, so a
        // null Database resolves to whichever one is current then. Every tracked entry is scanned,
        // and adding entities while enumerating makes the Dictionary enumerator throw
        // InvalidOperationException.
        var acc = GetState(db);
        foreach (TrackedEntity r in acc.Tracked.Values)
        {
            if (r.Tag.ProductId == id)
            {
                yield return r;
            }
        }
    }

    /// <summary>按 ID 取产品对象。</summary>
    public static Product? GetProduct(string productId, Database? c = null)
    {
        var db = c ?? CurrentDb;
        var acc = GetState(db);
        // The cache is checked before the null test below: with no Database, GetState falls back
        // to the Fallback state, and a product cached there can still be returned.
        if (acc.Products.TryGetValue(productId, out var cached))
        {
            return cached;
        }

        if (db == null)
        {
            return null;
        }

        // An open-close transaction is opened just for this lookup and committed even when nothing
        // is found.
        using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var p = ProductStore.Find(db, tr, productId);
            tr.Commit();
            // Only found products are cached, so a miss is queried again on the next call; the
            // cache empties with each new command context.
            if (p != null)
            {
                acc.Products[productId] = p;
            }

            return p;
        }
    }

    /// <summary>
    /// Creates the list on first use for a key, then appends, so per-key order follows call order.
    /// </summary>
    private static void Bag<T>(Dictionary<string, List<T>> c, string e, T f)
    {
        if (!c.TryGetValue(e, out List<T>? v))
        {
            c[e] = v = new List<T>();
        }

        v.Add(f);
    }

    private static IReadOnlyList<T> Bag<T>(Dictionary<string, List<T>> c, string e)
    {
        if (!c.TryGetValue(e, out List<T>? v))
        {
            return Array.Empty<T>();
        }

        return v;
    }

    /// <summary>
    /// Holds an entity's first-recorded endpoints OldA and OldB with its product link; equality and
    /// hashing use all four values plus the exact type, and ToString prints them under the label
    /// "Seg".
    /// </summary>
    internal sealed class TrackedEntity : IEquatable<TrackedEntity>
    {
        public TrackedEntity(ObjectId Id, ProductLink Tag, Point3d OldA, Point3d OldB)
        {
            this.Id = Id;
            this.Tag = Tag;
            this.OldA = OldA;
            this.OldB = OldB;
        }

        private Type EqualityContract => typeof(TrackedEntity);

        public ObjectId Id { get; init; }
        public ProductLink Tag { get; init; }

        public Point3d OldA { get; init; }

        public Point3d OldB { get; init; }

        public override string ToString()
        {
            System.Text.StringBuilder sb = new();
            sb.Append("Seg");
            sb.Append(" { ");
            if (PrintMembers(sb))
            {
                sb.Append(' ');
            }

            sb.Append('}');
            return sb.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder sb)
        {
            sb.Append("Id = ");
            sb.Append(Id.ToString());
            sb.Append(", Tag = ");
            sb.Append((object?)Tag);
            sb.Append(", OldA = ");
            sb.Append(OldA.ToString());
            sb.Append(", OldB = ");
            sb.Append(OldB.ToString());
            return true;
        }

        public static bool operator !=(TrackedEntity? left, TrackedEntity? right)
        {
            return !(left == right);
        }

        public static bool operator ==(TrackedEntity? left, TrackedEntity? right)
        {
            // Two nulls compare equal through ReferenceEquals; a null left with a non-null right
            // gives false without calling Equals.
            return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
        }

        public override int GetHashCode()
        {
            // Each step multiplies the running hash by -1521134295 and adds the next member's
            // hash; overflow wraps silently in C#'s default unchecked context.
            return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295
                + EqualityComparer<ObjectId>.Default.GetHashCode(Id)) * -1521134295
                + EqualityComparer<ProductLink>.Default.GetHashCode(Tag)) * -1521134295
                + EqualityComparer<Point3d>.Default.GetHashCode(OldA)) * -1521134295
                + EqualityComparer<Point3d>.Default.GetHashCode(OldB);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as TrackedEntity);
        }

        public bool Equals(TrackedEntity? other)
        {
            return ReferenceEquals(this, other)
                || (other is not null
                && EqualityContract == other.EqualityContract
                && EqualityComparer<ObjectId>.Default.Equals(Id, other.Id)
                && EqualityComparer<ProductLink>.Default.Equals(Tag, other.Tag)
                && EqualityComparer<Point3d>.Default.Equals(OldA, other.OldA)
                && EqualityComparer<Point3d>.Default.Equals(OldB, other.OldB));
        }

        /// <summary>
        /// Used only by Clone; copies the four property values into a new instance.
        /// </summary>
        private TrackedEntity(TrackedEntity original)
        {
            Id = original.Id;
            Tag = original.Tag;
            OldA = original.OldA;
            OldB = original.OldB;
        }

#pragma warning disable IDE1006 // 命名样式
        public TrackedEntity Clone()
        {
            return new TrackedEntity(this);
        }
#pragma warning restore IDE1006 // 命名样式

        public void Deconstruct(out ObjectId Id, out ProductLink Tag, out Point3d OldA, out Point3d OldB)
        {
            Id = this.Id;
            Tag = this.Tag;
            OldA = this.OldA;
            OldB = this.OldB;
        }
    }

    /// <summary>
    /// Recorded by AddMoved for views on a board; equality compares all five values, and doubles
    /// are compared with EqualityComparer&lt;double&gt;, which treats NaN as equal to NaN.
    /// </summary>
    public readonly struct BoardMove : IEquatable<BoardMove>
    {
        public string ViewKey { get; init; }

        public ViewKind View { get; init; }
        public string BoardId { get; init; }
        public double Dx { get; init; }
        public double Dy { get; init; }

        public BoardMove(string ViewKey, ViewKind View, string BoardId, double Dx, double Dy)
        {
            this.ViewKey = ViewKey;
            this.View = View;
            this.BoardId = BoardId;
            this.Dx = Dx;
            this.Dy = Dy;
        }

        public override string ToString()
        {
            System.Text.StringBuilder sb = new();
            sb.Append("ViewBoardMove");
            sb.Append(" { ");
            if (PrintMembers(sb))
            {
                sb.Append(' ');
            }

            sb.Append('}');
            return sb.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder sb)
        {
            sb.Append("ViewKey = ");
            sb.Append((object?)ViewKey);
            sb.Append(", View = ");
            sb.Append(View.ToString());
            sb.Append(", BoardId = ");
            sb.Append((object?)BoardId);
            sb.Append(", Dx = ");
            sb.Append(Dx.ToString());
            sb.Append(", Dy = ");
            sb.Append(Dy.ToString());
            return true;
        }

        public static bool operator !=(BoardMove left, BoardMove right)
        {
            return !(left == right);
        }

        public static bool operator ==(BoardMove left, BoardMove right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// The same multiply-and-add hash scheme as TrackedEntity, over ViewKey, View, BoardId, Dx
        /// and Dy.
        /// </summary>
        public override int GetHashCode()
        {
            return (((EqualityComparer<string>.Default.GetHashCode(ViewKey) * -1521134295
                + EqualityComparer<ViewKind>.Default.GetHashCode(View)) * -1521134295
                + EqualityComparer<string>.Default.GetHashCode(BoardId)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(Dx)) * -1521134295
                + EqualityComparer<double>.Default.GetHashCode(Dy);
        }

        public override bool Equals(object? obj)
        {
            return obj is BoardMove && Equals((BoardMove)obj);
        }

        public bool Equals(BoardMove other)
        {
            return EqualityComparer<string>.Default.Equals(ViewKey, other.ViewKey)
                && EqualityComparer<ViewKind>.Default.Equals(View, other.View)
                && EqualityComparer<string>.Default.Equals(BoardId, other.BoardId)
                && EqualityComparer<double>.Default.Equals(Dx, other.Dx)
                && EqualityComparer<double>.Default.Equals(Dy, other.Dy);
        }

        public void Deconstruct(out string ViewKey, out ViewKind View, out string BoardId, out double Dx, out double Dy)
        {
            ViewKey = this.ViewKey;
            View = this.View;
            BoardId = this.BoardId;
            Dx = this.Dx;
            Dy = this.Dy;
        }
    }

    /// <summary>
    /// One per Database in Map, plus Fallback. Clear resets every collection but neither Command2
    /// nor IsSuspended, so callers set Command2 themselves.
    /// </summary>
    internal sealed class TrackerState
    {
        /// <summary>
        /// Starts at the StringTable default, the same name ResetCommand and ClearDatabase restore.
        /// </summary>
        public string Command2 = StringTable.StringAt5();

        public bool IsSuspended;

        public readonly Dictionary<string, List<EditIntent>> EditIntents = new();
        public readonly Dictionary<string, List<Moved>> Moved = new();
        public readonly Dictionary<string, List<BoardMove>> BoardMoves = new();
        public readonly Dictionary<string, List<Erased>> Erased2 = new();
        public readonly Dictionary<ObjectId, TrackedEntity> Tracked = new();
        public readonly HashSet<string> Touched2 = new();
        public readonly List<ObjectId> ErasedIds = new();
        public readonly List<ObjectId> AppendedIds = new();
        /// <summary>
        /// Values are declared nullable, but GetProduct stores only products it actually found.
        /// </summary>
        public readonly Dictionary<string, Product?> Products = new();

        public void Clear()
        {
            EditIntents.Clear();
            Moved.Clear();
            BoardMoves.Clear();
            Erased2.Clear();
            Tracked.Clear();
            Touched2.Clear();
            ErasedIds.Clear();
            AppendedIds.Clear();
            Products.Clear();
        }
    }
}
