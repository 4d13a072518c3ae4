/*
 * Applies view-level edits without modifying the source product. Move and Erase work on a clone
 * and return an EditOutcome that carries either the edited clone or the unchanged source with a
 * message. Both group line records by ViewKey and use linesPerView to require that every distinct
 * line of a view is included, so edits always act on whole views. Successful edits increment
 * Revision. CopyViews instead builds a separate product from the chosen views, with a new id and
 * revision 0.
 */
namespace Zennevio.Core;

/// <summary>
/// 对视图的结构编辑:按视图整体<b>移动</b>与<b>删除</b>,以及把选定视图复制为新产品。
/// </summary>
public static class ViewOps
{
    /// <summary>一条拖动记录:视图 ViewKey 上的标注线 LineKey 平移了 (Dx, Dy)。</summary>
    public readonly record struct Moved(string ViewKey, string LineKey, double Dx, double Dy);

    /// <summary>按视图整体平移:同一视图的全部尺寸线须一起拖动且位移一致。
    /// 被平移过的视图记为手工放置(见 <see cref="ViewPlacement.UserPlaced"/>),并解除对齐声明。</summary>
    public static EditOutcome Move(Product source, IReadOnlyList<Moved> moves, IReadOnlyDictionary<string, int> linesPerView)
    {
        if (moves.Count == 0) return new EditOutcome(false, source, "没有需要移动的尺寸线");
        // All edits are made on a clone, so any early failure can simply return the untouched
        // source.
        var product = source.Clone();
        var info = new List<string>();

        foreach (var group in moves.GroupBy(m => m.ViewKey))
        {
            var view = product.Views.FirstOrDefault(v => v.Key == group.Key);
            if (view == null) return new EditOutcome(false, source, "找不到要移动的视图");
            // 移动的线数按**去重后的唯一标注线**计。
            var movedLines = group.Select(m => m.LineKey).Distinct().Count();
            // A view missing from linesPerView also fails; for example, a view with 3 lines whose
            // records name only 2 distinct lines is rejected.
            if (!linesPerView.TryGetValue(group.Key, out var lineTotal) || movedLines < lineTotal)
                return new EditOutcome(false, source, "至少保留一条尺寸线");

            var first = group.First();
            // 同视图上各条线的位移必须一致。
            if (group.Any(m => !Tolerance.Same(m.Dx, first.Dx) || !Tolerance.Same(m.Dy, first.Dy)))
                return new EditOutcome(false, source, "移动方向与尺寸线相反或投影为零");
            // The pre-move origin is captured only once: starting from OriginX 100, moves of 10
            // and then 5 leave AutoOriginX at 100 and OriginX at 115.
            if (!view.AutoOriginX.HasValue) view.AutoOriginX = view.OriginX;
            if (!view.AutoOriginY.HasValue) view.AutoOriginY = view.OriginY;
            view.OriginX += first.Dx;
            view.OriginY += first.Dy;
            // 显式平移 = 用户接管:这个视图不再被对齐移走。
            view.UserPlaced = true;
            var wasAligned = !string.IsNullOrEmpty(view.AlignTo);
            view.AlignTo = "";
            view.AlignAxis = "";
            info.Add((string.IsNullOrEmpty(view.Label) ? view.Key : view.Label)
                     + (wasAligned ? "(已解除与参考视图的对齐)" : ""));
        }

        // Alignment is enforced after all moves are applied; moved views have had AlignTo cleared,
        // so they stay where they were placed.
        product.EnforceAlignment();
        product.Revision++;
        return new EditOutcome(true, product, "已移动尺寸线:" + string.Join(";", info));
    }

    /// <summary>一条被删标注线的定位(ViewKey 复合键区分跨视图)。</summary>
    public readonly record struct Erased(string ViewKey, string LineKey, string BoardId = "");

    /// <summary>删除若干标注线;只有某视图的线全部删除时才把整个视图去掉。</summary>
    public static EditOutcome Erase(Product source, IReadOnlyList<Erased> erased, IReadOnlyDictionary<string, int> linesPerView)
    {
        if (erased.Count == 0) return new EditOutcome(false, source, "没有尺寸线被删除");
        var product = source.Clone();
        var info = new List<string>();

        foreach (var group in erased.GroupBy(m => m.ViewKey))
        {
            var view = product.Views.FirstOrDefault(v => v.Key == group.Key);
            // Unknown views are skipped here, whereas Move fails on them.
            if (view == null) continue;
            // 去重后的删除线数须覆盖该视图的全部尺寸线。
            var distinctDeleted = group.Select(m => m.LineKey).Distinct().Count();
            if (!linesPerView.TryGetValue(group.Key, out var lineTotal) || distinctDeleted < lineTotal)
                return new EditOutcome(false, source, "至少保留一条尺寸线");
            product.Views.Remove(view);
            info.Add(string.IsNullOrEmpty(view.Label) ? view.Key : view.Label);
        }
        // This is reached when every group named a view that does not exist in the product.
        if (info.Count == 0) return new EditOutcome(false, source, "没有尺寸线被删除");
        product.Revision++;

        return new EditOutcome(true, product,
            product.Views.Count == 0
                ? "产品已无视图(0 板产品):" + product.Name
                : "已删除尺寸线:" + string.Join(";", info));
    }

    // ---------- 复制粘贴(产品级) ----------

    /// <summary>把源产品里 <paramref name="viewKeys"/> 指定的视图复制到一份新产品。
    /// 视图 OriginX/Y 整体平移 (<paramref name="dx"/>, <paramref name="dy"/>)。
    /// 一个视图都没选中时返回 null。</summary>
    public static Product? CopyViews(Product source, IReadOnlyCollection<string> viewKeys, double dx, double dy)
    {
        var product = source.Clone();
        product.Id = Guid.NewGuid().ToString("N");      // 新产品身份
        product.Revision = 0;                            // 新修订从 0 开始
        product.Solid3D = null;                          // 三维数据属于源产品
        // Filtering happens on the clone, so the source keeps all its views; an empty selection
        // returns null.
        product.Views = product.Views.Where(v => viewKeys.Contains(v.Key)).ToList();
        if (product.Views.Count == 0) return null;

        foreach (var v in product.Views)
        {
            v.OriginX += dx;
            v.OriginY += dy;
        }
        return product;
    }
}
