using Zennevio.Core;

namespace ZennevioCore.Tests;

/// <summary>Points TemplateStore.Root at a fresh folder under the temp path; puts it back and removes the folder on dispose.
/// The classes that use it share the collection "TemplateStore.Root", so they do not run at the same time.</summary>
public sealed class TemplateRoot : IDisposable
{
    private readonly string old = TemplateStore.Root;
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zc_tpl_" + Guid.NewGuid().ToString("N"));

    public TemplateRoot() => TemplateStore.Root = Path;

    public void Dispose()
    {
        TemplateStore.Root = old;
        if (Directory.Exists(Path)) Directory.Delete(Path, true);
    }
}
