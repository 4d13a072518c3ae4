/*
 * Keeps an in-memory copy of the module list read from ModuleStore, a category tree with per-path
 * counts, a category filter and a selected id. Each page command returns a CommitResult rather
 * than throwing. Commands that change modules call the store or an AdminHost delegate, then call
 * Reload so Items and Tree match the store again. After that they re-select the affected id and
 * raise ModulesChanged. The selection is set after Reload because Reload drops any id it no longer
 * finds in Items. Commands that need a host delegate return a failed result when that delegate is
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennevio.Workbench.Admin;

/// <summary>
/// 图块库页：列表 + 树 + 详情 + 「把当前互动图纸另存为图块」。
/// <list type="bullet">
///   <item>「把当前图纸保存成图块」走 AdminHost.SaveFromDrawing → 宿主捕获图纸 → Store.Save</item>
///   <item>「在当前图纸插入」走 AdminHost.InsertModule → 宿主读 payload 落图层</item>
///   <item>「导出 / 导入」走 ModuleStore.Export/Import</item>
/// </list>
/// 宿主没接对应接口时，这些动作返回失败结果。
/// </summary>
public sealed class ModuleLibraryVm
{
    /// <summary>树里选「全部」时 Filter 存的这一值。</summary>
    public const string AllCategories = "全部";

    /// <summary>
    /// Never null after construction, because a missing host is replaced with a default AdminHost;
    /// the commands only null-check its individual delegates.
    /// </summary>
    private readonly AdminHost host;
    private readonly ModuleStore store;

    /// <summary>
    /// Select and Reload keep this only when it matches an item id. The save commands assign it
    /// directly after Reload has run, and Selected turns any id not found in Items into null.
    /// </summary>
    private string selectedId;
    /// <summary>
    /// Holds the value from fdv() when no category filter applies. Visible, Category and
    /// SaveFromDrawing compare against that same value, and any other value has already been
    /// through NormalizeCategory in the Category setter.
    /// </summary>
    private string filter = Localization.UiText.fdv();
    private IReadOnlyList<ModuleItem> items = Array.Empty<ModuleItem>();
    private IReadOnlyList<ModuleCategoryNode> tree = Array.Empty<ModuleCategoryNode>();
    private string error = Localization.UiText.cvj();

    public ModuleLibraryVm(ModuleStore store, AdminHost host = null)
    {
        this.store = store;
        this.host = host ?? new AdminHost();
        // Loads the list once here so Items, Tree and Visible are filled as soon as the page has
        // the object.
        Reload();
    }

    public ModuleStore Store => store;

    /// <summary>磁盘上一共扫到的图块(含系统占位).</summary>
    public IReadOnlyList<ModuleItem> Items
    {
        get => items;

        private set => items = value;
    }

    /// <summary>按分类路径展开出的整棵树(见 BuildTree)。</summary>
    public IReadOnlyList<ModuleCategoryNode> Tree
    {
        get => tree;

        private set => tree = value;
    }

    /// <summary>当前选中的图块 id;没选或选过已被别人删掉时返回 null。</summary>
    public string SelectedId
    {
        get => selectedId;

        private set => selectedId = value;
    }

    /// <summary>跟 Items 同物,但带上当前过滤条件。</summary>
    public IReadOnlyList<ModuleItem> Visible => filter == Localization.UiText.fdv() ? Items : Items.Where(a => ModuleStore.InCategory(a.Category, filter)).ToList();

    /// <summary>当前选中的那份图块;没选时返回 null。</summary>
    public ModuleItem Selected => SelectedId == null ? null : Items.FirstOrDefault(a => a.Id == SelectedId);

    /// <summary>Store 读取时跳过的条目,原样透传给页面去展示。</summary>
    public IReadOnlyList<string> Skipped => Store.Skipped;

    /// <summary>最近一次列表加载出的错误。</summary>
    public string Error
    {
        get => error;
        private set => error = value;
    }

    /// <summary>列表过滤的分类条件;改完 Visible 随之变化。</summary>
    public string Category
    {
        get => filter;

        // Blank input and the no-filter value both collapse to the no-filter value. Anything else
        // is passed through ModuleStore.NormalizeCategory before it is stored.
        set => filter = string.IsNullOrWhiteSpace(value) || value == Localization.UiText.fdv() ? Localization.UiText.fdv() : ModuleStore.NormalizeCategory(value);
    }

    /// <summary>
    /// 重新从 Store 读一次列表并重建树;选中项已不在时取消选中。
    /// </summary>
    public void Reload()
    {
        // Error is reset first, so a successful read clears a message left by an earlier failure.
        Error = Localization.UiText.cvj();

        try
        {
            // Filtering is applied afterwards by Visible, not by this call.
            Items = Store.List(null);
        }
        catch (Exception ex)
        {
            // On failure the list is emptied rather than left stale, and the exception text is
            // appended to the message prefix.
            Items = Array.Empty<ModuleItem>();
            Error = Localization.UiText.fdw() + ex.Message;
        }

        // The tree is rebuilt even after a failed read, so in that case it holds only the default
        // categories, each with a count of zero.
        Tree = BuildTree(Items);
        // The selection is dropped when its id is no longer in the reloaded list, for example
        // after a delete.
        if (SelectedId != null && Items.All(a => a.Id != SelectedId))
        {
            SelectedId = null;
        }
    }

    /// <summary>切换列表选中项;取到 null、或传进一个不存在的 id 都按「取消选中」处理。</summary>
    public void Select(string id)
    {
        SelectedId = id != null && Items.Any(a => a.Id == id) ? id : null;
    }

    /// <summary>
    /// 把 Items 的分类路径按「第一段 / 第二段 / 第三段」展开成一棵树,每个节点带上
    /// 自身路径、末段名、深度和它路径下的图块数。按 ModuleStore.EscapeCategory 排序。
    /// </summary>
    public static IReadOnlyList<ModuleCategoryNode> BuildTree(IEnumerable<ModuleItem> items)
    {
        // 默认分类先放进来记 0,再把每份图块计入它分类路径上的每一级。
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var one in ModuleStore.DefaultCategories)
        {
            counts[one] = 0;
        }

        foreach (var one in items)
        {
            // A category with parts A, B and C gives three keys: the first part, the first two
            // parts and all three, each joined with the separator from dtf(). Each key gets one
            // more count, so a parent's count includes every module beneath it.
            var parts = one.Category.Split('/');
            for (var end = 1; end <= parts.Length; end++)
            {
                var key = string.Join(Localization.UiText.dtf(), parts.Take(end));
                counts[key] = counts.TryGetValue(key, out var now) ? now + 1 : 1;
            }
        }

        // Keys are ordered by their escaped form using ordinal comparison, and that order is the
        // order of the flat node list the page shows.
        return counts.Keys
            .OrderBy(a => ModuleStore.EscapeCategory(a), StringComparer.Ordinal)
            .Select(
                a =>
                {
                    // Node depth is the number of '/' characters in the key. The node name is the
                    // text after the last '/', or the whole key for a top-level path.
                    var slash = a.LastIndexOf('/');

                    return new ModuleCategoryNode(a, slash < 0 ? a : a.Substring(slash + 1), a.Count(c => c == '/'), counts[a]);
                })
            .ToList();
    }

    /// <summary>让宿主捕获当前图纸,另存成一份新图块。</summary>
    public CommitResult SaveFromDrawing()
    {
        // The host delegate does the capture; without it nothing is saved.
        var action = host.SaveFromDrawing;
        if (action == null)
        {
            return new CommitResult(false, Localization.UiText.fdh());
        }

        try
        {
            var capture = action();
            if (capture == null)
            {
                return new CommitResult(false, Localization.UiText.fdx());
            }

            // A capture can report its own failure through Error, and that message is passed
            // through unchanged.
            if (capture.Error.Length > 0)
            {
                return new CommitResult(false, capture.Error);
            }

            // A blank suggested name falls back to the first numbered default name that no item in
            // Items uses.
            var name = capture.SuggestedName.Trim();
            if (name.Length == 0)
            {
                name = NextDefaultName();
            }

            // 宿主没给分类时用当前过滤条件;过滤为全部时用缺省分类。
            var category = capture.Category ?? (filter == Localization.UiText.fdv() ? Localization.UiText.fdy() : filter);
            // Author comes from the operating system user name. Store.Save returns the stored
            // item, and its id, name and version are used below.
            var item = Store.Save(
                new ModuleItem
                {
                    Name = name,
                    Category = category,
                    Width = capture.Width,
                    Depth = capture.Depth,
                    Height = capture.Height,
                    Description = capture.Description,
                    PayloadKind = capture.PayloadKind,
                    Author = Environment.UserName,
                }, capture.Payload, capture.Thumbnail);

            // Reload must run before SelectedId is set, because Reload clears any selection it
            // cannot find; by this point the new id is in Items.
            Reload();
            SelectedId = item.Id;
            // Listeners are told only after the list and the selection are current.
            host.ModulesChanged?.Invoke();

            return new CommitResult(true, Localization.UiText.fdz() + item.Name + Localization.UiText.fea() + item.Version + Localization.UiText.feb());
        }
        catch (Exception ex)
        {
            return new CommitResult(false, Localization.UiText.fec() + ex.Message);
        }
    }

    /// <summary>对当前选中的图块重新捕获一份 payload、存成它的下一个版本;系统图块不行。</summary>
    public CommitResult NewVersionFromDrawing()
    {
        // Only a selected non-system item can get a new version. The capture's name, category and
        // description are ignored; only its payload and sizes go to the store.
        var item = Selected;
        if (item == null)
        {
            return new CommitResult(false, Localization.UiText.fed());
        }

        if (item.IsSystem)
        {
            return new CommitResult(false, Localization.UiText.fee());
        }

        var action = host.SaveFromDrawing;
        if (action == null)
        {
            return new CommitResult(false, Localization.UiText.fdh());
        }

        try
        {
            var capture = action();
            if (capture == null)
            {
                return new CommitResult(false, Localization.UiText.fdx());
            }

            if (capture.Error.Length > 0)
            {
                return new CommitResult(false, capture.Error);
            }

            // The store returns the new version as an item of its own, and the selection moves to
            // that item's id.
            var fresh = Store.NewVersion(item.Id, capture.Payload, capture.Width, capture.Depth, capture.Height);
            Reload();
            SelectedId = fresh.Id;
            host.ModulesChanged?.Invoke();

            return new CommitResult(true, Localization.UiText.del() + fresh.Name + Localization.UiText.fef() + fresh.Version + Localization.UiText.feg());
        }
        catch (Exception ex)
        {
            return new CommitResult(false, Localization.UiText.feh() + ex.Message);
        }
    }

    /// <summary>把当前选中的那份图块落到现有互动图纸上。</summary>
    public CommitResult Insert()
    {
        var item = Selected;
        if (item == null)
        {
            return new CommitResult(false, Localization.UiText.fed());
        }

        // 风格包不落图层,改走 ApplyStyle。
        if (item.PayloadKind == Localization.UiText.fei())
        {
            return ApplyStyle();
        }

        var action = host.InsertModule;
        if (action == null)
        {
            return new CommitResult(false, Localization.UiText.fdh());
        }

        // The payload is read before the host is called, so a missing payload fails without
        // involving the host. Host exceptions become a failed result.
        var payload = Store.ReadPayload(item.Id);
        if (payload == null)
        {
            return new CommitResult(false, Localization.UiText.fej());
        }

        try
        {
            return action(item, payload);
        }
        catch (Exception ex)
        {
            return new CommitResult(false, Localization.UiText.fek() + ex.Message);
        }
    }

    /// <summary>
    /// 把一份 JSON 风格包另存成一份风格图块,存完重读列表并选中它。
    /// </summary>
    public CommitResult CreateStyleModule(ModuleKind kind, string name, string category, string payloadJson, string desc)
    {
        try
        {
            // A null name throws inside the try and comes back as a failed result. The saved item
            // gets the payload kind that Insert checks, so inserting it later goes to ApplyStyle.
            // A blank category falls back to fel().
            var item = Store.Save(
                new ModuleItem
                {
                    Name = name.Trim(),
                    Kind = kind,
                    Category = string.IsNullOrWhiteSpace(category) ? Localization.UiText.fel() : category.Trim(),
                    Description = desc,
                    PayloadKind = Localization.UiText.fei(),
                    Author = Environment.UserName,
                }, payloadJson, Localization.UiText.cvj());
            Reload();
            SelectedId = item.Id;
            host.ModulesChanged?.Invoke();

            return new CommitResult(true, Localization.UiText.fem() + item.Name + Localization.UiText.eqi());
        }
        catch (Exception ex)
        {
            return new CommitResult(false, Localization.UiText.fen() + ex.Message);
        }
    }

    /// <summary>把当前选中的风格包的参数交给宿主应用。</summary>
    public CommitResult ApplyStyle()
    {
        var item = Selected;
        if (item == null)
        {
            return new CommitResult(false, Localization.UiText.feo());
        }

        var action = host.ApplyModuleStyle;
        if (action == null)
        {
            return new CommitResult(false, Localization.UiText.fdh());
        }

        // As in Insert, a missing payload fails before the host delegate runs.
        var payload = Store.ReadPayload(item.Id);
        if (payload == null)
        {
            return new CommitResult(false, Localization.UiText.fep());
        }

        try
        {
            return action(item, payload);
        }
        catch (Exception ex)
        {
            return new CommitResult(false, Localization.UiText.feq() + ex.Message);
        }
    }

    /// <summary>重命名选中图块;系统图块不能改名。</summary>
    public CommitResult Rename(string newName)
    {
        // The system check throws instead of returning. WithItem then turns it into a failed
        // result carrying this message and still reloads the list.
        return WithItem(
            item =>
            {
                if (item.IsSystem)
                {
                    throw new InvalidOperationException(Localization.UiText.fof());
                }

                var renamed = Store.Rename(item.Id, newName);
                host.ModulesChanged?.Invoke();

                return Localization.UiText.fog() + renamed.Name + Localization.UiText.dza();
            });
    }

    /// <summary>把选中图块搬到另一个分类路径;系统图块不能搬。</summary>
    public CommitResult MoveTo(string newCategory)
    {
        return WithItem(
            item =>
            {
                if (item.IsSystem)
                {
                    throw new InvalidOperationException(Localization.UiText.foh());
                }

                var moved = Store.Move(item.Id, newCategory);
                host.ModulesChanged?.Invoke();

                return Localization.UiText.foi() + moved.Category + Localization.UiText.dza();
            });
    }

    /// <summary>删掉选中图块;系统图块只有宿主允许编辑时才删。</summary>
    public CommitResult Delete()
    {
        var item = Selected;
        if (item == null)
        {
            return new CommitResult(false, Localization.UiText.fed());
        }

        // System modules bypass WithItem. Only a host that allows editing them may delete one,
        // using its own delete delegate when that is set and the store's DeleteSystem otherwise.
        if (item.IsSystem)
        {
            if (!host.CanEditSystemModules)
            {
                return new CommitResult(false, Localization.UiText.fer());
            }

            var removed = host.DeleteSystemModule != null ? host.DeleteSystemModule(item.Id)
                : Store.DeleteSystem(item.Id) ? new CommitResult(true, Localization.UiText.fet() + item.Name + Localization.UiText.dza())
                : new CommitResult(false, Localization.UiText.fes());
            // The selection is cleared only on success, and the list is reloaded whether or not
            // the removal worked.
            if (removed.Ok)
            {
                SelectedId = null;
            }

            Reload();

            return removed;
        }

        // Ordinary modules go through WithItem, which reloads after DeleteItem has cleared the
        // selection.
        return WithItem(DeleteItem);
    }

    /// <summary>让宿主同步系统图块,完成后重读列表。</summary>
    public CommitResult SyncSystemModules()
    {
        var action = host.SyncSystemModules;
        if (action == null)
        {
            return new CommitResult(false, Localization.UiText.fdh());
        }

        // The host's result is returned as it is, and the list is reloaded whether or not the sync
        // succeeded.
        var result = action();
        Reload();

        return result;
    }

    /// <summary>把当前选中的那份图块另存成一份系统图块并交给宿主发布。</summary>
    public CommitResult PublishSelectedAsSystem()
    {
        var item = Selected;
        if (item == null)
        {
            return new CommitResult(false, Localization.UiText.fed());
        }

        if (!host.CanEditSystemModules)
        {
            return new CommitResult(false, Localization.UiText.feu());
        }

        var publish = host.PublishSystemModule;
        if (publish == null)
        {
            return new CommitResult(false, Localization.UiText.fdh());
        }

        var payload = Store.ReadPayload(item.Id);
        if (payload == null)
        {
            return new CommitResult(false, Localization.UiText.fep());
        }

        var thumb = Store.ReadThumbnail(item.Id) ?? Localization.UiText.cvj();
        // The clone is changed instead of the selected item. Its id gets the prefix from fev()
        // once, and an id that already starts with that prefix, in any letter case, is kept.
        var sourceItem = item.Clone();
        if (!sourceItem.Id.StartsWith(Localization.UiText.fev(), StringComparison.OrdinalIgnoreCase))
        {
            sourceItem.Id = Localization.UiText.fev() + sourceItem.Id;
        }

        // The store copy is written before the host publishes. The host receives the second
        // element of the returned tuple.
        var source = Store.SaveSystem(sourceItem, payload, thumb);
        var result = publish(sourceItem, source.Item2);
        Reload();
        // This sets the prefixed id without the existence check that Select makes. If that id is
        // not in the reloaded Items, Selected returns null.
        SelectedId = sourceItem.Id;

        return result;
    }

    public CommitResult Export(string path)
    {
        // Reload is off because exporting leaves the list unchanged. A store error becomes a
        // failed result carrying only the exception text.
        return WithItem(
            item =>
            {
                Store.Export(item.Id, path);

                return Localization.UiText.foj() + item.Name + Localization.UiText.dza();
            }, false);
    }

    public CommitResult Import(string path)
    {
        try
        {
            // Import needs no selection; the imported item becomes the selection once the list has
            // been reloaded.
            var item = Store.Import(path);
            Reload();
            SelectedId = item.Id;
            host.ModulesChanged?.Invoke();

            return new CommitResult(true, Localization.UiText.few() + item.Name + Localization.UiText.dza());
        }
        catch (Exception ex)
        {
            return new CommitResult(false, Localization.UiText.fex() + ex.Message);
        }
    }

    /// <summary>对选中这份图块做一个动作;reload 为真时无论成败都重读列表。</summary>
    private CommitResult WithItem(Func<ModuleItem, string> act, bool reload = true)
    {
        // act returns the success message and signals failure by throwing. With reload set, the
        // list is re-read on both paths, so Items reflects whatever the action managed to change.
        var item = Selected;
        if (item == null)
        {
            return new CommitResult(false, Localization.UiText.fed());
        }

        try
        {
            var message = act(item);
            if (reload)
            {
                Reload();
            }

            return new CommitResult(true, message);
        }
        catch (Exception ex)
        {
            if (reload)
            {
                Reload();
            }

            return new CommitResult(false, ex.Message);
        }
    }

    /// <summary>Items 里还没用过的第一个缺省名。</summary>
    private string NextDefaultName()
    {
        // Counts up from 1 and returns the first name no item has. For example, if fey()+1 and
        // fey()+2 are taken, it returns fey()+3. The loop ends because Items is finite.
        for (var no = 1; ; no++)
        {
            var name = Localization.UiText.fey() + no;
            if (Items.All(a => a.Name != name))
            {
                return name;
            }
        }
    }

    private string DeleteItem(ModuleItem item)
    {
        // A false return from the store becomes an exception so WithItem reports a failure. The
        // selection and listeners are touched only after a real delete.
        if (!Store.Delete(item.Id))
        {
            throw new InvalidOperationException(Localization.UiText.fez());
        }

        SelectedId = null;
        host.ModulesChanged?.Invoke();

        return Localization.UiText.ffa() + item.Name + Localization.UiText.ffb();
    }
}
