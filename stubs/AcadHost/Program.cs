// The start: a stand-in start that does AutoCAD's part for the plug-in, and no more. It is not AutoCAD.
// It opens one drawing on the AutoCAD stand-in (stubs/AutoCAD), loads the plug-in (PluginEntry.Initialize),
// runs each SJ2_... command named on its command line through its [CommandMethod] between the command
// events (and AutoCAD's own LINE: two points, one plain Line), answers the prompts from standard input (one answer a line, in the forms EditorInput.cs takes),
// raises Idle after each command, prints a summary of model space with the entities' handles (a later run
// answers an entity prompt with one of them) and calls Terminate. Where Initialize or
// a command throws, it prints the exception and goes on, as AutoCAD does.
//   dotnet run --project stubs/AcadHost -- SJ2_BOARD SJ2_CABINET < stubs/AcadHost/example.txt
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Zennevio.Cad;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

var doc = AcApp.DocumentManager.Add("Drawing1");
doc.Editor.ReadAnswer = _ => Console.ReadLine(); // end of input cancels the prompt

var plugin = new PluginEntry();
Step("Initialize", plugin.Initialize);

var commands = FindCommands(typeof(PluginEntry).Assembly);
var instances = new Dictionary<Type, object>(); // one instance per class and drawing, as AutoCAD keeps them
var toRun = new List<string>(args);
for (int next = 0; next < toRun.Count; next++)
{
    string name = toRun[next].Trim().TrimStart('_', '.').ToUpperInvariant();
    if (!commands.TryGetValue(name, out var method) && name != "LINE")
    {
        Console.WriteLine($"Unknown command \"{name}\".");
        continue;
    }
    Console.WriteLine($"\nCommand: {name}"); // AutoCAD starts each command on a new line
    Step(name, () => doc.RunCommand(name, () =>
    {
        if (method == null) { DrawLine(doc); return; }
        object? target = null;
        if (!method.IsStatic && !instances.TryGetValue(method.DeclaringType!, out target))
            instances[method.DeclaringType!] = target = Activator.CreateInstance(method.DeclaringType!)!;
        try { method.Invoke(target, null); }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        }
    }));
    Step("Idle", AcApp.RaiseIdle);
    // What the command sent to the command line runs next: its first word is the command, the rest
    // answers its prompts. A name that is no [CommandMethod] is shown and not run.
    int at = next + 1;
    while (doc.SentStrings.Count > 0)
    {
        var words = doc.SentStrings.Dequeue().Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) continue;
        if (!commands.ContainsKey(words[0].TrimStart('_', '.')))
        {
            Console.WriteLine($"SendStringToExecute: \"{string.Join(' ', words)}\" is not run by this start.");
            continue;
        }
        toRun.Insert(at++, words[0]);
        doc.Editor.Enqueue(words[1..]);
    }
}

Console.WriteLine();
PrintModelSpace(doc.Database);
Step("Terminate", plugin.Terminate);
return 0;

static void Step(string what, Action action)
{
    try { action(); }
    catch (System.Exception ex)
    {
        Console.WriteLine($"{what} failed: {ex.GetType().Name}: {ex.Message.Trim()}");
        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            Console.WriteLine($"  inner: {inner.GetType().Name}: {inner.Message.Trim()}");
    }
}

// AutoCAD's own LINE, as the host has it: two points, one plain Line appended to model space.
static void DrawLine(Document doc)
{
    var first = doc.Editor.GetPoint("Specify first point:");
    if (first.Status != PromptStatus.OK) return;
    var next = doc.Editor.GetPoint(new PromptPointOptions("Specify next point:") { UseBasePoint = true, BasePoint = first.Value });
    if (next.Status != PromptStatus.OK) return;
    using var tr = doc.Database.TransactionManager.StartTransaction();
    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
    var line = new Line(first.Value, next.Value);
    line.SetDatabaseDefaults(doc.Database);
    ms.AppendEntity(line);
    tr.AddNewlyCreatedDBObject(line, true);
    tr.Commit();
}

// Every method marked [CommandMethod] in the plug-in, by global name (as AutoCAD finds them on load).
static Dictionary<string, MethodInfo> FindCommands(Assembly assembly)
{
    Type[] types;
    try { types = assembly.GetTypes(); }
    catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray()!; }
    var found = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
    foreach (var type in types)
    {
        MethodInfo[] methods;
        try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
        catch (System.Exception) { continue; } // a type that needs WPF at load time
        foreach (var m in methods)
            foreach (var a in m.GetCustomAttributes<CommandMethodAttribute>())
                found.TryAdd(a.GlobalName, m);
    }
    return found;
}

// Model space by entity type and layer, and the products the plug-in stored in the drawing, with the
// handles of their entities (each where few, else the first and the last).
static void PrintModelSpace(Database db)
{
    Console.WriteLine("Model space:");
    using var tr = db.TransactionManager.StartTransaction();
    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
    var groups = ms.Cast<ObjectId>()
                   .Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead))
                   .GroupBy(e => (Type: e.GetType().Name, e.Layer))
                   .OrderBy(g => g.Key.Type).ThenBy(g => g.Key.Layer);
    int total = 0;
    foreach (var g in groups)
    {
        Console.WriteLine($"  {g.Key.Type,-18} layer {g.Key.Layer,-24} {g.Count(),5}  handles {Handles(g.Select(e => e.Handle.ToString()))}");
        total += g.Count();
    }
    Console.WriteLine($"  {total} entities");

    var store = typeof(PluginEntry).Assembly.GetType("App.Cabinet.Ui.ProductStore");
    var enumerate = store?.GetMethod("EnumerateProductKeys", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
    var pageMap = store?.GetMethod("ReadPageMap", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
    if (enumerate == null || pageMap == null) return;
    var keys = ((IEnumerable<string>)enumerate.Invoke(null, new object[] { db, tr })!).ToList();
    Console.WriteLine($"Products stored: {keys.Count}");
    foreach (var key in keys)
    {
        var map = (Dictionary<string, string>)pageMap.Invoke(null, new object[] { db, tr, key })!;
        Console.WriteLine($"  {key}  handles {Handles(map.Values)}");
    }
    tr.Commit();
}

static string Handles(IEnumerable<string> handles)
{
    var sorted = handles.OrderBy(h => Convert.ToInt64(h, 16)).ToList();
    return sorted.Count <= 3 ? string.Join(" ", sorted) : $"{sorted[0]} .. {sorted[^1]}";
}
