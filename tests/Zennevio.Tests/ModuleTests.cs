/*
 * Tests the on-disk module store and the two library view models built on it. Each store test
 * works in its own temporary folder. The system-cache test swaps the static SystemRoot and
 * restores it in a finally block, so later tests see the original path.
 */
using System.Text.Json;
using Zennevio.Workbench.Admin;

namespace Zennevio.Tests;

public class ModuleTests
{
    private static ModuleItem Item(string name, string category) =>
        new() { Name = name, Category = category, Width = 600, Depth = 560, Height = 720 };

    [Fact]
    public void ModuleStore_SaveListRenameMoveTrashRestore()
    {
        using var dir = new TempDir();
        // includeSystem: false keeps system modules out of every listing here.
        var store = new ModuleStore(dir.Path, includeSystem: false);
        // The name is trimmed and the category's backslash becomes a slash, giving "Door A" and
        // "户门/木门".
        var a = store.Save(Item(" Door A ", "户门\\木门 "), "{\"p\":1}");
        var b = store.Save(Item("Panel", "墙板"), "{}");

        // Each module is one file named by its id plus ".dkm.json".
        Assert.True(File.Exists(dir.File(a.Id + ".dkm.json")));
        var list = store.List();
        Assert.Equal(2, list.Count);
        Assert.Empty(store.Skipped);
        Assert.Equal("Door A", store.Get(a.Id)!.Name);
        Assert.Equal("户门/木门", store.Get(a.Id)!.Category);
        // Filtering by a parent category also returns modules in its subcategories.
        Assert.Single(store.List("户门"));
        // The parent path 户门 is listed as a category of its own, next to its child.
        Assert.Equal(new[] { "墙板", "户门", "户门/木门" }, store.Categories());

        // A new save of the same id bumps the version and archives the old one.
        var a2 = store.Save(store.Get(a.Id)!, "{\"p\":2}");
        Assert.Equal(2, a2.Version);
        // The first version sits in history after the second save.
        Assert.Single(store.History(a.Id));
        Assert.Equal("{\"p\":2}", store.ReadPayload(a.Id));

        Assert.Equal("Door B", store.Rename(a.Id, "Door B").Name);
        Assert.Equal("墙板", store.Move(a.Id, "墙板").Category);
        // After the move, both modules share the 墙板 category.
        Assert.Equal(2, store.List("墙板").Count);

        Assert.True(store.Delete(b.Id));
        Assert.Null(store.Get(b.Id));
        // The deleted module appears as one trash entry, which restore then removes.
        var entry = Assert.Single(store.DeletedEntries());
        Assert.Equal(b.Id, store.RestoreDeleted(entry));
        Assert.Equal("Panel", store.Get(b.Id)!.Name);
        Assert.Empty(store.DeletedEntries());
        // A path that leaves the trash folder is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => store.RestoreDeleted("../x.dkm.json"));
    }

    [Fact]
    public void ModuleStore_SkipsBrokenFilesAndTakesIdFromFileName()
    {
        using var dir = new TempDir();
        var store = new ModuleStore(dir.Path, includeSystem: false);
        var a = store.Save(Item("A", "x"), "");
        // A copy under another file name is listed as a second module, because the id is taken
        // from the file name.
        File.Copy(dir.File(a.Id + ".dkm.json"), dir.File("renamed_id.dkm.json"));
        // A file that fails to parse goes into Skipped instead of stopping the listing.
        File.WriteAllText(dir.File("bad.dkm.json"), "{ nope");

        var ids = store.List().Select(m => m.Id).ToList();
        Assert.Contains("renamed_id", ids);
        Assert.Contains(a.Id, ids);
        Assert.Single(store.Skipped);
        // The raw export also uses the file-name id.
        Assert.Single(store.ExportAllUserRaw(), e => e.Id == "renamed_id");
    }

    [Fact]
    public void ModuleStore_ReplaceSystemCacheKeepsOnlyGivenSet()
    {
        using var dir = new TempDir();
        var old = ModuleStore.SystemRoot;
        ModuleStore.SystemRoot = dir.File("system");
        try
        {
            // Serialises a module file with the same JSON options the admin settings use.
            string Json(string name) => JsonSerializer.Serialize(new ModuleFile { Module = Item(name, "系统模块") }, AdminSettings.JsonOptions);
            // The return value is the number of modules cached.
            Assert.Equal(2, ModuleStore.ReplaceSystemCache(new[] { ("s1", 1, Json("One")), ("s2", 3, Json("Two")) }));
            // Only s2 is stored: "bad id" contains a space and s3's JSON is broken. s1 disappears
            // because it is not in the new set.
            Assert.Equal(1, ModuleStore.ReplaceSystemCache(new[] { ("s2", 4, Json("Two")), ("bad id", 1, Json("X")), ("s3", 1, "{") }));

            // The user folder is separate, and includeSystem: true reads the system cache as well.
            var store = new ModuleStore(dir.File("user"), includeSystem: true);
            var m = Assert.Single(store.List());
            Assert.Equal("s2", m.Id);
            Assert.True(m.IsSystem);
            // The version comes from the tuple in the latest replace, not from the module JSON.
            Assert.Equal(4, m.Version);
        }
        finally
        {
            ModuleStore.SystemRoot = old;
        }
    }

    [Fact]
    public void ModuleLibraryVm_FiltersByCategory()
    {
        using var dir = new TempDir();
        var store = new ModuleStore(dir.Path, includeSystem: false);
        store.Save(Item("Door", "户门/木门"), "");
        store.Save(Item("Door 2", "户门2"), "");
        store.Save(Item("Panel", "墙板"), "");

        var vm = new ModuleLibraryVm(store);
        Assert.Equal(3, vm.Visible.Count);
        // The category is trimmed and matched by path, so "户门2" is not treated as under "户门".
        vm.Category = " 户门 ";
        Assert.Equal(new[] { "Door" }, vm.Visible.Select(m => m.Name));
        // The 户门 tree node counts only the one module below it.
        Assert.Equal(1, Assert.Single(vm.Tree, n => n.Path == "户门").Count);
        vm.Category = "";
        Assert.Equal(3, vm.Visible.Count);
    }

    [Fact]
    public void TemplateLibraryVm_ListsTemplatesAndSelectsFirst()
    {
        // The demo host supplies five templates.
        var vm = new TemplateLibraryVm(AdminDemo.Host());
        vm.Reload();
        Assert.Equal(5, vm.Rows.Count);
        // Reload selects the first row and fills Detail from it.
        Assert.Equal("tpl_base", vm.SelectedId);
        Assert.Equal("tpl_base", vm.Detail.Id);
        vm.Select("demo_pantry");
        Assert.Equal("Pantry", vm.Detail.Name);
        vm.Select("missing");
        // An unknown id clears Detail instead of keeping the previous one.
        Assert.Null(vm.Detail);
    }
}
