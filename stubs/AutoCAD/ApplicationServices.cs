// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices namespaces: only what the plug-in calls.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

// Host/test surface (not part of AutoCAD's API):
//   Document doc = Application.DocumentManager.Add("Drawing1");  a new empty drawing (model space, layer 0,
//                                                                 Standard styles, ACAD regapp), made active;
//                                                                 raises DocumentCreated, DocumentActivated.
//   doc.Editor.Enqueue("0,0", "");                                prompt answers (see EditorInput.cs).
//   doc.RunCommand("SJ2_X", () => new Commands().X());           raises CommandWillStart, runs the body, then
//                                                                 CommandEnded, or CommandCancelled when a prompt
//                                                                 was cancelled, or CommandFailed (and rethrows)
//                                                                 when the body throws.
//   Application.RaiseIdle();                                     raises Application.Idle.
//   doc.SentStrings                                              what SendStringToExecute queued, in order.
//   Model space: SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), opened in a transaction,
//   enumerates the entity ids.
// Application.ShowModalWindow shows nothing and returns null (the dialog was closed).
namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public sealed class Application
    {
        private Application() { }

        private static readonly DocumentCollection documents = new();
        private static readonly Autodesk.AutoCAD.Windows.Window mainWindow = new();
        private static readonly Dictionary<string, object> variables = new(StringComparer.OrdinalIgnoreCase)
        {
            ["OSMODE"] = 0,
            ["VIEWSIZE"] = 1000.0,
            ["SCREENSIZE"] = new Autodesk.AutoCAD.Geometry.Point2d(1600, 900),
        };

        public static DocumentCollection DocumentManager => documents;
        public static Autodesk.AutoCAD.Windows.Window MainWindow => mainWindow;

        public static bool? ShowModalWindow(System.Windows.Window formToShow) => null;
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition) => null;
        public static void ShowModelessWindow(System.Windows.Window formToShow) { }

        /// <summary>Throws for a variable that was never set.</summary>
        public static object GetSystemVariable(string name) =>
            variables.TryGetValue(name, out var v) ? v : throw new ArgumentException("eInvalidInput: " + name);

        public static void SetSystemVariable(string name, object value) => variables[name] = value;

        public static event EventHandler? Idle;

        /// <summary>Host: the application is idle (after a command).</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The AcMgd twin of Core.Application.</summary>
    public sealed class Application
    {
        private Application() { }
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static bool? ShowModalWindow(System.Windows.Window formToShow) => Core.Application.ShowModalWindow(formToShow);
    }

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string name) { GlobalCommandName = name; }
        public string GlobalCommandName { get; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class Document
    {
        internal Document(string name)
        {
            Name = name;
            Database = new Database(true, false);
            Editor = new Editor(this);
        }

        internal string Name { get; }
        internal bool InCommand;

        public Database Database { get; }
        public Editor Editor { get; }
        public DocumentLock LockDocument() => new();

        /// <summary>Host: what SendStringToExecute queued.</summary>
        public Queue<string> SentStrings { get; } = new();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) =>
            SentStrings.Enqueue(command);

        public event CommandEventHandler? CommandCancelled;
        public event CommandEventHandler? CommandEnded;
        public event CommandEventHandler? CommandFailed;
        public event CommandEventHandler? CommandWillStart;
        public event EventHandler? ImpliedSelectionChanged;

        internal void RaiseImpliedSelectionChanged() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Host: runs a command body between the command events.</summary>
        public void RunCommand(string globalName, Action command)
        {
            var args = new CommandEventArgs(globalName.ToUpperInvariant());
            CommandWillStart?.Invoke(this, args);
            InCommand = true;
            Editor.Cancelled = false;
            try
            {
                command();
            }
            catch
            {
                InCommand = false;
                CommandFailed?.Invoke(this, args);
                throw;
            }
            InCommand = false;
            if (Editor.Cancelled) CommandCancelled?.Invoke(this, args);
            else CommandEnded?.Invoke(this, args);
        }
    }

    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> documents = new();

        public Document MdiActiveDocument { get; private set; } = null!;
        public bool IsApplicationContext => false;

        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data) => callback(data);

        public event DocumentCollectionEventHandler? DocumentActivated;
        public event DocumentCollectionEventHandler? DocumentCreated;
        public event DocumentCollectionEventHandler? DocumentToBeDestroyed;

        public IEnumerator GetEnumerator() => documents.ToList().GetEnumerator();

        /// <summary>Host: a new empty drawing, made the active one.</summary>
        public Document Add(string name)
        {
            var doc = new Document(name);
            documents.Add(doc);
            MdiActiveDocument = doc;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }
    }
}
