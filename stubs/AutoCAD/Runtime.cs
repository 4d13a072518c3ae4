// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime namespace: only the types and members the plug-in calls.
namespace Autodesk.AutoCAD.Runtime;

[Flags]
public enum CommandFlags
{
    Modal = 0,
}

/// <summary>Marks a command method; a host finds commands by reflecting this attribute.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
    public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
    public string GlobalName { get; }
    public CommandFlags Flags { get; }
}

public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}

public class DisposableWrapper : IDisposable
{
    private static long next;
    private readonly IntPtr unmanaged = new(Interlocked.Increment(ref next));

    /// <summary>A stable, unique, non-zero value per object.</summary>
    public IntPtr UnmanagedObject => unmanaged;
    public void Dispose() => OnDispose();
    internal virtual void OnDispose() { }
}

public class RXObject : DisposableWrapper
{
    private static readonly Dictionary<Type, RXClass> classes = new();

    public static RXClass GetClass(Type t)
    {
        lock (classes)
        {
            if (!classes.TryGetValue(t, out var c)) classes[t] = c = new RXClass(t);
            return c;
        }
    }
}

public class RXClass : RXObject
{
    internal RXClass(Type type) { Type = type; }
    internal Type Type { get; }
}

/// <summary>Registration only: overrules are taken, not applied to entities.</summary>
public class Overrule : RXObject
{
    public static bool Overruling { set { } }
    public static void AddOverrule(RXClass targetClass, Overrule overrule, bool bAddAtLast) { }
    public static void RemoveOverrule(RXClass targetClass, Overrule overrule) { }
    public void SetXDataFilter(string regAppName) { }
}
