// Stand-in for AutoCAD's Autodesk.AutoCAD.EditorInput namespace: only the types and members the plug-in calls.
using System.Collections;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput;

// Host/test surface (not part of AutoCAD's API):
//   editor.Enqueue("10,20", "5", "", "^C", "1A", "1A 1B")   answers for the Get* prompts, in order.
//   editor.ReadAnswer = message => Console.ReadLine();      asked when the queue is empty (null = cancel);
//                                                            with no queue and no ReadAnswer a prompt is cancelled.
// Answers: "" is Enter (PromptStatus.None, or OK with the default value or keyword where the options set one); "^C" is a cancel (PromptStatus.Cancel); a keyword (global,
// local or display name) gives PromptStatus.Keyword (OK for GetKeywords) with StringResult = global name;
// a point is "x,y" or "x,y,z" ("@dx,dy" is relative to the base point or the last point); a number is
// invariant culture; an entity is its handle in hex; a selection is handles separated by spaces or commas,
// or "ALL" for all of model space. Input a prompt cannot take is reported and the prompt asks again.
// Each prompt and its answer are echoed to standard output, as is everything WriteMessage writes.

public enum PromptStatus
{
    Keyword = -5005,
    Cancel = -5002,
    Error = -5001,
    None = 5000,
    OK = 5100,
}

public enum SamplerStatus
{
    OK = 0,
    NoChange = 1,
    Cancel = 2,
}

[Flags]
public enum UserInputControls
{
    NoZeroResponseAccepted = 4,
    Accept3dCoordinates = 128,
}

public class Keyword
{
    internal Keyword(string globalName, string localName, string displayName)
    {
        GlobalName = globalName; LocalName = localName; DisplayName = displayName;
    }
    internal string GlobalName { get; }
    internal string LocalName { get; }
    /// <summary>
    /// Always true in this stub. In AutoCAD, Keyword.Enabled can be set to false to make a keyword
    /// unavailable, but here every added keyword can always match.
    /// </summary>
    public bool Enabled => true;
    public string DisplayName { get; }
}

public class KeywordCollection : IEnumerable
{
    private readonly List<Keyword> items = new();
    public int Count => items.Count;
    public string Default { internal get; set; } = "";
    public void Add(string globalName) => Add(globalName, globalName, globalName);
    public void Add(string globalName, string localName, string displayName) => items.Add(new Keyword(globalName, localName, displayName));
    public IEnumerator GetEnumerator() => items.GetEnumerator();

    internal string? Match(string answer) => items.FirstOrDefault(k => k.Enabled &&
        (string.Equals(k.GlobalName, answer, StringComparison.OrdinalIgnoreCase)
         || string.Equals(k.LocalName, answer, StringComparison.OrdinalIgnoreCase)
         || string.Equals(k.DisplayName, answer, StringComparison.OrdinalIgnoreCase)))?.GlobalName;
}

public class PromptOptions
{
    internal PromptOptions(string message) { Message = message; }
    public KeywordCollection Keywords { get; } = new();
    public bool AppendKeywordsToMessage { internal get; set; } = true;
    public string Message { get; set; }

    /// <summary>The message, and the global keyword names separated by spaces.</summary>
    public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
    {
        Message = messageAndKeywords;
        foreach (var k in globalKeywords.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
    }
}

public class PromptPointOptions : PromptOptions
{
    public PromptPointOptions(string message) : base(message) { }
    public Point3d BasePoint { internal get; set; }
    public bool AllowNone { internal get; set; }
    public bool UseBasePoint { internal get; set; }
}

public class PromptDoubleOptions : PromptOptions
{
    public PromptDoubleOptions(string message) : base(message) { }
    public bool AllowNegative { internal get; set; } = true;
    public bool AllowNone { internal get; set; }
    public bool AllowZero { internal get; set; } = true;
    public bool UseDefaultValue { internal get; set; }
    public double DefaultValue { internal get; set; }
}

public class PromptIntegerOptions : PromptOptions
{
    public PromptIntegerOptions(string message) : base(message) { }
    public bool AllowNone { internal get; set; }
    public bool UseDefaultValue { internal get; set; }
    public int DefaultValue { internal get; set; }
    public int LowerLimit { internal get; set; } = int.MinValue;
    public int UpperLimit { internal get; set; } = int.MaxValue;
}

public class PromptEntityOptions : PromptOptions
{
    public PromptEntityOptions(string message) : base(message) { }
    public bool AllowNone { internal get; set; }
}

public class PromptKeywordOptions : PromptOptions
{
    public PromptKeywordOptions(string message) : base(message) { }
    public bool AllowNone { internal get; set; }
}

public class PromptSelectionOptions
{
    public PromptSelectionOptions() { }
    public string MessageForAdding { get; set; } = "Select objects";
}

public class PromptResult
{
    internal PromptResult(PromptStatus status, string stringResult = "") { Status = status; StringResult = stringResult; }
    public PromptStatus Status { get; }
    public string StringResult { get; }
}

public class PromptPointResult : PromptResult
{
    internal PromptPointResult(PromptStatus status, Point3d value = default, string stringResult = "") : base(status, stringResult) { Value = value; }
    public Point3d Value { get; }
}

public class PromptDoubleResult : PromptResult
{
    internal PromptDoubleResult(PromptStatus status, double value = 0, string stringResult = "") : base(status, stringResult) { Value = value; }
    public double Value { get; }
}

public class PromptIntegerResult : PromptResult
{
    internal PromptIntegerResult(PromptStatus status, int value = 0, string stringResult = "") : base(status, stringResult) { Value = value; }
    public int Value { get; }
}

public class PromptEntityResult : PromptResult
{
    internal PromptEntityResult(PromptStatus status, ObjectId id = default, string stringResult = "") : base(status, stringResult) { ObjectId = id; }
    public ObjectId ObjectId { get; }
}

public class SelectedObject
{
    internal SelectedObject(ObjectId id) { ObjectId = id; }
    public ObjectId ObjectId { get; }
}

public class SelectionSet : IEnumerable
{
    private readonly ObjectId[] ids;
    internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
    public int Count => ids.Length;
    public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    public IEnumerator GetEnumerator() => ids.Select(i => new SelectedObject(i)).ToList().GetEnumerator();
}

public class PromptSelectionResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet? value = null) { Status = status; Value = value!; }
    public PromptStatus Status { get; }
    public SelectionSet Value { get; }
}

/// <summary>Filters by entity type name (DxfCode.Start, e.g. "LINE,LWPOLYLINE", * and ? allowed).</summary>
public class SelectionFilter
{
    private readonly TypedValue[] values;
    public SelectionFilter(TypedValue[] value) { values = value; }

    internal bool Accepts(Entity e)
    {
        string name = DxfName(e);
        foreach (var v in values)
        {
            // Only DxfCode.Start entries are checked here, and every other code, such as a layer
            // name, is skipped. AutoCAD's selection filter applies all the typed values it is
            // given.
            if (v.TypeCode != (short)DxfCode.Start) continue;
            var patterns = (Convert.ToString(v.Value, CultureInfo.InvariantCulture) ?? "").Split(',');
            if (!patterns.Any(p => System.Text.RegularExpressions.Regex.IsMatch(name,
                    "^" + System.Text.RegularExpressions.Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
                return false;
        }
        return true;
    }

    private static string DxfName(Entity e) => e switch
    {
        Line => "LINE",
        Polyline => "LWPOLYLINE",
        Circle => "CIRCLE",
        DBText => "TEXT",
        MText => "MTEXT",
        BlockReference => "INSERT",
        Dimension => "DIMENSION",
        Solid3d => "3DSOLID",
        Region => "REGION",
        _ => e.GetType().Name.ToUpperInvariant(),
    };
}

public class InputPointContext
{
    internal InputPointContext(Point3d p) { ComputedPoint = p; }
    public Point3d ComputedPoint { get; }
}

public class PointMonitorEventArgs : EventArgs
{
    internal PointMonitorEventArgs(InputPointContext context) { Context = context; }
    public InputPointContext Context { get; }
}

public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

public sealed class EditorUserInteraction : IDisposable
{
    public void Dispose() { }
}

public abstract class Jig
{
    internal virtual SamplerStatus RunSampler(JigPrompts prompts) => SamplerStatus.Cancel;
    internal virtual bool RunWorldDraw(WorldDraw draw) => true;
}

public abstract class DrawJig : Jig
{
    protected abstract SamplerStatus Sampler(JigPrompts prompts);
    protected abstract bool WorldDraw(WorldDraw draw);
    internal override SamplerStatus RunSampler(JigPrompts prompts) => Sampler(prompts);
    internal override bool RunWorldDraw(WorldDraw draw) => WorldDraw(draw);
}

public class JigPromptPointOptions
{
    public JigPromptPointOptions(string message) { Message = message; }
    internal string Message { get; }
    public UserInputControls UserInputControls { internal get; set; }
}

/// <summary>AcquirePoint takes the next queued answer.</summary>
public class JigPrompts
{
    private readonly Editor editor;
    internal JigPrompts(Editor editor) { this.editor = editor; }
    internal PromptPointResult? Last;

    public PromptPointResult AcquirePoint(JigPromptPointOptions options) =>
        Last = editor.GetPoint(new PromptPointOptions(options.Message) { AllowNone = true });
}

public sealed class Editor
{
    private readonly Document document;
    private readonly Queue<string> answers = new();
    private ObjectId[] implied = Array.Empty<ObjectId>();
    private Point3d lastPoint;

    internal Editor(Document document) { this.document = document; }

    /// <summary>Host/test: queues answers for the coming prompts.</summary>
    public void Enqueue(params string[] answers)
    {
        foreach (var a in answers) this.answers.Enqueue(a);
    }

    /// <summary>Host: asked for an answer when the queue is empty; null means cancel.</summary>
    public Func<string, string?>? ReadAnswer { get; set; }

    /// <summary>Set when a prompt of the running command was cancelled.</summary>
    internal bool Cancelled;

    /// <summary>
    /// Always the identity matrix in this stub, whereas AutoCAD returns the drawing's current UCS.
    /// </summary>
    public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;
    public bool IsQuiescent => !document.InCommand;

    /// <summary>
    /// The window is left as it is here. In AutoCAD the modal window is hidden until the returned
    /// EditorUserInteraction is disposed.
    /// </summary>
    public EditorUserInteraction StartUserInteraction(System.Windows.Window modalWindow) => new();

    public void WriteMessage(string message) => Console.Write(message);
    /// <summary>
    /// Empty in this stub, whereas AutoCAD refreshes the display.
    /// </summary>
    public void UpdateScreen() { }

    public event PointMonitorEventHandler? PointMonitor;

    public ViewTableRecord GetCurrentView()
    {
        double height = Convert.ToDouble(ApplicationServices.Core.Application.GetSystemVariable("VIEWSIZE"), CultureInfo.InvariantCulture);
        // The view is always centred on the origin, with VIEWSIZE as its height. AutoCAD returns
        // the active view's real centre, size and direction.
        return new ViewTableRecord(new Point2d(0, 0), height);
    }

    // ---- answers ----

    private const string CancelToken = "^C";

    /// <summary>The next answer, or null for a cancel.</summary>
    private string? Next(string message, KeywordCollection? keywords = null)
    {
        string? a = answers.Count > 0 ? answers.Dequeue() : ReadAnswer?.Invoke(message);
        if (a != null && a.Trim() == CancelToken) a = null;
        string shown = message;
        // The keywords are added to the shown prompt whenever there are any, whatever
        // AppendKeywordsToMessage holds. In AutoCAD, setting it to false leaves them off the
        // prompt.
        if (keywords != null && keywords.Count > 0)
            shown += " [" + string.Join("/", keywords.Cast<Keyword>().Select(k => k.DisplayName)) + "]";
        Console.WriteLine(shown + " " + (a ?? "*Cancel*"));
        if (a == null) Cancelled = true;
        return a?.Trim();
    }

    private static bool TryNumber(string a, out double d) =>
        double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out d);

    private bool TryPoint(string a, Point3d relativeTo, out Point3d p)
    {
        p = default;
        bool relative = a.StartsWith('@');
        var parts = (relative ? a[1..] : a).Split(',');
        if (parts.Length is < 2 or > 3) return false;
        var v = new double[3];
        for (int i = 0; i < parts.Length; i++)
            if (!TryNumber(parts[i].Trim(), out v[i])) return false;
        p = new Point3d(v[0], v[1], v[2]);
        if (relative) p = relativeTo + (p - Point3d.Origin);
        return true;
    }

    private Entity? EntityByHandle(string a)
    {
        if (!long.TryParse(a, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h)) return null;
        return document.Database.TryGetObjectId(new Handle(h), out var id) && !id.IsErased ? id.Object as Entity : null;
    }

    private void Invalid(string what) => Console.WriteLine(what);

    // ---- prompts ----

    public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

    public PromptPointResult GetPoint(PromptPointOptions options)
    {
        while (true)
        {
            string? a = Next(options.Message, options.Keywords);
            if (a == null) return new PromptPointResult(PromptStatus.Cancel);
            if (a.Length == 0) return new PromptPointResult(PromptStatus.None);
            if (options.Keywords.Match(a) is { } kw) return new PromptPointResult(PromptStatus.Keyword, default, kw);
            if (TryPoint(a, options.UseBasePoint ? options.BasePoint : lastPoint, out var p))
            {
                lastPoint = p;
                // Raised only once, for the point that was accepted. AutoCAD raises PointMonitor
                // again and again while the cursor moves during point input.
                PointMonitor?.Invoke(this, new PointMonitorEventArgs(new InputPointContext(p)));
                return new PromptPointResult(PromptStatus.OK, p);
            }
            Invalid("Point or option keyword required.");
        }
    }

    public PromptDoubleResult GetDouble(PromptDoubleOptions options)
    {
        while (true)
        {
            string? a = Next(options.Message, options.Keywords);
            if (a == null) return new PromptDoubleResult(PromptStatus.Cancel);
            if (a.Length == 0) return options.UseDefaultValue ? new PromptDoubleResult(PromptStatus.OK, options.DefaultValue) : new PromptDoubleResult(PromptStatus.None);
            if (options.Keywords.Match(a) is { } kw) return new PromptDoubleResult(PromptStatus.Keyword, 0, kw);
            if (TryNumber(a, out double d))
            {
                if (d < 0 && !options.AllowNegative) { Invalid("Value must be positive."); continue; }
                if (d == 0 && !options.AllowZero) { Invalid("Value must be nonzero."); continue; }
                return new PromptDoubleResult(PromptStatus.OK, d);
            }
            Invalid("Requires numeric value.");
        }
    }

    public PromptIntegerResult GetInteger(PromptIntegerOptions options)
    {
        while (true)
        {
            string? a = Next(options.Message, options.Keywords);
            if (a == null) return new PromptIntegerResult(PromptStatus.Cancel);
            if (a.Length == 0) return options.UseDefaultValue ? new PromptIntegerResult(PromptStatus.OK, options.DefaultValue) : new PromptIntegerResult(PromptStatus.None);
            if (options.Keywords.Match(a) is { } kw) return new PromptIntegerResult(PromptStatus.Keyword, 0, kw);
            if (int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                if (i < options.LowerLimit || i > options.UpperLimit) { Invalid("Value out of range."); continue; }
                return new PromptIntegerResult(PromptStatus.OK, i);
            }
            Invalid("Requires an integer value.");
        }
    }

    public PromptResult GetKeywords(PromptKeywordOptions options)
    {
        while (true)
        {
            string? a = Next(options.Message, options.Keywords);
            if (a == null) return new PromptResult(PromptStatus.Cancel);
            if (a.Length == 0) return options.Keywords.Default.Length > 0 ? new PromptResult(PromptStatus.OK, options.Keywords.Default) : new PromptResult(PromptStatus.None);
            if (options.Keywords.Match(a) is { } kw) return new PromptResult(PromptStatus.OK, kw);
            Invalid("Invalid option keyword.");
        }
    }

    public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

    public PromptEntityResult GetEntity(PromptEntityOptions options)
    {
        while (true)
        {
            string? a = Next(options.Message, options.Keywords);
            if (a == null) return new PromptEntityResult(PromptStatus.Cancel);
            if (a.Length == 0) return new PromptEntityResult(PromptStatus.None);
            if (options.Keywords.Match(a) is { } kw) return new PromptEntityResult(PromptStatus.Keyword, ObjectId.Null, kw);
            if (EntityByHandle(a) is { } e) return new PromptEntityResult(PromptStatus.OK, e.ObjectId);
            Invalid("Nothing selected.");
        }
    }

    public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

    public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter? filter)
    {
        string? a = Next(options.MessageForAdding);
        if (a == null) return new PromptSelectionResult(PromptStatus.Cancel);
        if (a.Length == 0) return new PromptSelectionResult(PromptStatus.None);
        IEnumerable<Entity> picked;
        if (string.Equals(a, "ALL", StringComparison.OrdinalIgnoreCase))
        {
            var ms = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(document.Database).Object!;
            picked = ms.Cast<ObjectId>().Select(i => i.Object).OfType<Entity>();
        }
        else
        {
            picked = a.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(EntityByHandle).OfType<Entity>();
        }
        var ids = picked.Where(e => filter == null || filter.Accepts(e)).Select(e => e.ObjectId).Distinct().ToArray();
        return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
    }

    /// <summary>The pickfirst set (Error when it is empty).</summary>
    public PromptSelectionResult SelectImplied()
    {
        var ids = implied.Where(i => i.IsValid && !i.IsErased).ToArray();
        return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
    }

    public void SetImpliedSelection(ObjectId[] selectedObjects)
    {
        implied = selectedObjects?.ToArray() ?? Array.Empty<ObjectId>();
        document.RaiseImpliedSelectionChanged();
    }

    /// <summary>Runs the jig once with the next queued point: Sampler, then WorldDraw.</summary>
    public PromptResult Drag(Jig jig)
    {
        var prompts = new JigPrompts(this);
        // Sampler runs once here, on a single answer, and WorldDraw then runs at most once.
        // AutoCAD's Drag keeps calling Sampler and WorldDraw as the cursor moves, until the user
        // picks a point or cancels.
        var status = jig.RunSampler(prompts);
        var last = prompts.Last ?? new PromptPointResult(PromptStatus.Cancel);
        if (status == SamplerStatus.Cancel || last.Status == PromptStatus.Cancel)
            return new PromptResult(last.Status == PromptStatus.Error ? PromptStatus.Error : PromptStatus.Cancel);
        if (last.Status == PromptStatus.None) return new PromptResult(PromptStatus.None);
        jig.RunWorldDraw(new WorldDraw());
        return new PromptResult(last.Status, last.StringResult);
    }
}
