/*
 * Lists cabinet templates. The three built-in kinds come first, and each is replaced by a saved
 * system version with the same id when TemplateStore has one. The other system templates and the
 * user templates follow. Ids are compared without regard to case, while names are compared with
 * case.
 */
namespace Zennevio.Core;

/// <summary>内置柜型（地柜/吊柜/高柜）与本机保存的柜型合在一起的目录。</summary>
public static class TemplateCatalog
{
    public const string BaseId = "base";
    public const string WallId = "wall";
    public const string TallId = "tall";

    /// <summary>地柜：原型即默认柜体参数。</summary>
    public static CabinetTemplate Base() => new()
    {
        Id = BaseId, Name = nameof(Base),
        Prototype = new CabinetSpec(),
    };

    /// <summary>吊柜：浅、无底座。</summary>
    public static CabinetTemplate Wall() => new()
    {
        Id = WallId, Name = nameof(Wall),
        Prototype = new CabinetSpec { Depth = 350, KickHeightDefault = 0, RearKick = false },
    };

    /// <summary>高柜。</summary>
    public static CabinetTemplate Tall() => new()
    {
        Id = TallId, Name = nameof(Tall),
        Prototype = new CabinetSpec { Height = 2000, ShelfCount = 4 },
    };

    /// <summary>
    /// The comparison ignores case, so "Wall" counts as built-in.
    /// </summary>
    public static bool IsBuiltin(string id) =>
        string.Equals(id, BaseId, StringComparison.OrdinalIgnoreCase)
        || string.Equals(id, WallId, StringComparison.OrdinalIgnoreCase)
        || string.Equals(id, TallId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 内置柜型在前（本机 system/accessories/ 有同 id 的定义时用它），
    /// 其后是装配件和用户柜型；同 id 只列第一份。
    /// </summary>
    public static IReadOnlyList<CabinetTemplate> All
    {
        // The list is rebuilt from TemplateStore on every read, so Find and FindDefault reload it
        // on each call.
        get
        {
            var list = new[] { Base(), Wall(), Tall() }
                .Select(b => TemplateStore.LoadSystem(b.Id) ?? b).ToList();
            // A later template whose id matches one already listed, in any case, is skipped, so
            // the built-in entries win over stored ones.
            foreach (var t in TemplateStore.ListSystem().Concat(TemplateStore.List()))
                if (!list.Any(x => string.Equals(x.Id, t.Id, StringComparison.OrdinalIgnoreCase)))
                    list.Add(t);
            return list;
        }
    }

    /// <summary>
    /// An id of "BASE" still finds the built-in base template.
    /// </summary>
    public static CabinetTemplate? Find(string id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>按 id 找默认柜型；id 为空时才按名称找。</summary>
    public static CabinetTemplate? FindDefault(string? id, string? name) =>
        !string.IsNullOrEmpty(id) ? Find(id)
        : All.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.Ordinal));
}
