using App.Cabinet.Ui;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Zennevio.Cad;
using Zennevio.Core;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// One AutoCAD application stand-in is shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests;

/// <summary>Points the user's ApplicationData folder (XDG_CONFIG_HOME on Linux), where the settings and templates
/// live, at a fresh temporary folder for the run, then makes the first licence check once. In this unenforced
/// build that check shows the development banner through WPF (Dispatcher), which is absent on Linux and throws;
/// every later check passes.</summary>
public sealed class LicenceFixture : IDisposable
{
    private readonly DirectoryInfo appData = Directory.CreateTempSubdirectory();

    public LicenceFixture()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData.FullName);
        if (AcApp.DocumentManager.MdiActiveDocument == null) AcApp.DocumentManager.Add("Drawing0");
        try { LicenseHost.Ensure("SJ2_BOARD"); }
        catch { }
    }

    public void Dispose() => appData.Delete(true);
}

[CollectionDefinition("cad")]
public sealed class CadCollection : ICollectionFixture<LicenceFixture> { }

/// <summary>Each test works on a fresh drawing, made the active document.</summary>
[Collection("cad")]
public abstract class CadTest
{
    private static int drawings;
    protected readonly Document Doc;
    protected Database Db => Doc.Database;

    protected CadTest(LicenceFixture licence)
    {
        Doc = AcApp.DocumentManager.Add("Drawing" + Interlocked.Increment(ref drawings));
    }

    /// <summary>Runs a command between the command events with queued answers; returns what it wrote.</summary>
    protected string Run(string name, Action body, params string[] answers)
    {
        Doc.Editor.Enqueue(answers);
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { Doc.RunCommand(name, body); }
        finally { Console.SetOut(old); old.Write(sw.ToString()); }
        return sw.ToString();
    }

    protected T Read<T>(Func<Transaction, T> read)
    {
        using var tr = Db.TransactionManager.StartOpenCloseTransaction();
        return read(tr);
    }

    protected List<string> ProductIds() => Read(tr => ProductStore.EnumerateProductKeys(Db, tr).ToList());
    protected Product? Stored(string id) => Read(tr => ProductStore.ReadProduct(Db, tr, id));
    protected List<ElevationGroup> Groups() => Read(tr => ElevationRepository.GetAll(Db, tr));

    protected List<Entity> ModelSpace() => Read(tr =>
        ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForRead))
            .Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList());

    /// <summary>Model-space lines tagged with the product, with their XData reference.</summary>
    private protected List<(Line Line, ProductReference Ref)> Lines(string productId) => ModelSpace().OfType<Line>()
        .Select(l => (l, BoardEntityReader.ReadXData(l)))
        .Where(x => x.Item2?.ProductId == productId).Select(x => (x.l, x.Item2!)).ToList();

    /// <summary>Handle (hex) of a board line of the product, for an entity prompt.</summary>
    private protected string Pick(string productId, Func<ProductReference, bool>? where = null) =>
        Lines(productId).First(x => where == null || where(x.Ref)).Line.Handle.ToString();

    /// <summary>Runs a command and returns the id of the one product it added.</summary>
    protected string Added(string name, Action body, params string[] answers)
    {
        var before = ProductIds();
        Run(name, body, answers);
        return Assert.Single(ProductIds().Except(before));
    }

    protected string Board(double x = 0, double y = 0) =>
        Added("SJ2_BOARD", () => new Commands().CreateBoard(), $"{x},{y}", "800", "720");

    /// <summary>The admin default template (Enter at the template prompt), 600 x 560 x 720.</summary>
    protected string Cabinet(double x = 0, double y = 0) =>
        Added("SJ2_CABINET", () => new Commands().CreateCabinet(), "", $"{x},{y}", "600", "560", "720");

    protected static ViewPlacement Front(Product p) => p.Views.First(v => v.Kind == ViewKind.Front && v.ShowDoors && !v.CutAt.HasValue);
}
