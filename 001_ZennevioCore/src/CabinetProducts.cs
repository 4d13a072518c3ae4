namespace Zennevio.Core;

/// <summary>
/// Rebuilds a <see cref="Product"/>'s generated results from its editable
/// <see cref="Product.Cabinet"/> definition. The single place that keeps
/// <see cref="Product.Boards"/>, <see cref="Product.SpaceTree"/>,
/// <see cref="Product.Holes"/>, <see cref="Product.Grooves"/>,
/// <see cref="Product.Fittings"/> and <see cref="Product.Warnings"/> in sync
/// with a Bottom / Top / Wall cabinet.
/// </summary>
public static class CabinetProducts
{
    /// <summary>
    /// Builds the product's <see cref="Product.Cabinet"/> into its generated
    /// results. Returns false (with <paramref name="error"/>) when the cabinet
    /// is missing or its rules cannot be applied.
    /// </summary>
    public static bool TryRebuild(Product p, out string error)
    {
        error = "";
        // Nothing on the product is changed when the cabinet definition is absent.
        if (p.Cabinet == null) { error = "该产品没有柜体类型定义。"; return false; }

        var build = CabinetBuilder.Build(p.Cabinet);
        // Only the first build error is reported; on failure the product's generated results are
        // left untouched.
        if (!build.Ok) { error = build.Errors[0]; return false; }

        // Propagate the rebuild's re-bound boundary ids back onto the
        // editable definition entities, so confirming a space decomposition
        // survives a later rebuild (parametric edit). Entities without a
        // re-bound entry keep their stored ids.
        if (build.ReboundBoundaries.Count > 0)
        {
            // Keys are the entity kind prefix plus its Id, so a group, drawer and door sharing an
            // Id never collide.
            foreach (var g in p.Cabinet.Groups)
                if (build.ReboundBoundaries.TryGetValue(CabinetIds.GroupPrefix + g.Id, out var ids)) g.BoundaryIds = ids;
            foreach (var d in p.Cabinet.Drawers)
                if (build.ReboundBoundaries.TryGetValue(CabinetIds.DrawerPrefix + d.Id, out var ids)) d.BoundaryIds = ids;
            foreach (var cd in p.Cabinet.CellDoors)
                if (build.ReboundBoundaries.TryGetValue(CabinetIds.CellDoorPrefix + cd.Id, out var ids)) cd.BoundaryIds = ids;
        }

        // Boards are assigned to the product before materials are resolved, because
        // MaterialAssign.Resolve receives the product and runs over p.Boards.
        p.Boards = build.Boards;
        // Resolve each board's material now that the finished part list exists.
        foreach (var b in p.Boards) b.MaterialId = MaterialAssign.Resolve(p, b);
        p.Holes = build.Holes;
        p.Grooves = build.Grooves;
        p.Fittings = build.Fittings;
        p.Warnings = build.Warnings;
        // The space tree is built from the product last, after boards, holes, grooves, fittings
        // and warnings are all in place.
        p.SpaceTree = SpaceTreeBuilder.Build(p);
        return true;
    }
}
