/*
 * Keeps elevation groups stored in the drawing in step with their member products. ApplyElevation
 * reloads members, drops any whose data is gone, runs ElevationEngine.Apply, then writes and
 * redraws members and generated products before saving the group and rebuilding its composite
 * through ApplyComposite. RemoveGroupsByIds takes products out of every group that holds them,
 * erasing groups left empty and reapplying the rest. SyncProductElevation turns size or placement
 * edits on one product into group edits and reapplies; otherwise it rebuilds only the composite.
 * All work runs in the caller's transaction and reports through the given editor.
 */
namespace App.Cabinet.Ui;

using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using App.Strings;
using Zennevio.Core;

/// <summary>
/// Пересборка элевации в чертеже: применение к продуктам, проекции, сечения,
/// удаление продуктов и групп, реакция на правку размеров шкафа.
/// </summary>
internal static class ElevationSynchronizer
{
    /// <summary>
    /// Returns true when the group was applied or erased as empty, and false when the engine fails.
    /// On the false path nothing has been written yet, so a caller can still save its own version
    /// of the group. The reset flag goes to the engine and also discards stored placements of
    /// generated products.
    /// </summary>
    public static bool ApplyElevation(
        Database database,
        Transaction transaction,
        Editor editor,
        ElevationGroup group,
        bool reset = false)
    {
        // Only members whose product data can still be read are collected; the rest are treated as
        // missing below.
        Dictionary<string, Product> productsById = new Dictionary<string, Product>();

        foreach (ElevationMember member in group.Members)
        {
            if (ProductStore.ReadProduct(database, transaction, member.ProductId) is Product p)
            {
                productsById[member.ProductId] = p;
            }
        }
        // The missing ids are materialized with ToList before the loop because each Remove call
        // replaces group.
        foreach (string missing in (from m in @group.Members
                                    where !productsById.ContainsKey(m.ProductId)
                                    select m.ProductId).ToList())
        {
            group = ElevationEdit.Remove(group, missing);
        }
        if (group.Members.Count == 0)
        {
            EraseGroup(database, transaction, group);
            editor.WriteMessage(StringTable.StringAt118() + group.Name + StringTable.GroupEmptiedText());
            return true;
        }

        ElevationOutcome o = ElevationEngine.Apply(group, productsById, reset);
        if (!o.Ok)
        {
            editor.WriteMessage(StringTable.ElevationFailedText() + o.Message);
            return false;
        }
        // Generated ids recorded on the group but not produced again are deleted; for example,
        // recorded {A, B} with only A produced deletes B.
        HashSet<string> keep = new HashSet<string>(o.GeneratedProducts.Select(p => p.Id),
            StringComparer.Ordinal);
        foreach (string stale in group.GeneratedProductIds)
        {
            if (!keep.Contains(stale))
            {
                ProductStore.DeleteProductData(database, transaction, stale);
            }
        }
        foreach (Product p in o.Products)
        {
            ProductStore.WriteProduct(database, transaction, p);
            ProductDrawer.DrawProduct(database, transaction, p, false, false, null);
        }

        // Every section-prefixed key collapses to the single section key, so this set holds the
        // view kinds that members actually carry.
        HashSet<string> authoredProductKeys = new HashSet<string>(
            o.Products.SelectMany(p => p.Views.Select(v => NormalizeProductKey(v.Key))), StringComparer.Ordinal);
        foreach (Product proj in o.GeneratedProducts)
        {
            Product existing = ProductStore.ReadProduct(database, transaction, proj.Id);
            // A stored generated product keeps only views it already had or that some member
            // authors; if its stored views were all removed, it stays empty.
            if (!reset && existing != null)
            {
                if (existing.Views.Count > 0)
                {
                    HashSet<string> existingKeys = new HashSet<string>(
                        existing.Views.Select(v => v.Key), StringComparer.Ordinal);
                    proj.Views.RemoveAll(v =>
                        !existingKeys.Contains(v.Key)
                        && !authoredProductKeys.Contains(NormalizeProductKey(v.Key)));
                }
                else
                {
                    proj.Views.Clear();
                }
                // A user-moved view keeps its offset from the automatic origin: stored auto (100,
                // 50) and actual (120, 40) give dx 20 and dy -10, so a new auto origin (200, 50)
                // becomes (220, 40).
                foreach (ViewPlacement nv in proj.Views)
                {
                    ViewPlacement v = existing.Views.FirstOrDefault(x => x.Key == nv.Key);
                    if (v != null && v.UserPlaced && v.AutoOriginX != null && v.AutoOriginY != null)
                    {
                        double dx = v.OriginX - v.AutoOriginX.Value;
                        double dy = v.OriginY - v.AutoOriginY.Value;
                        nv.OriginX = (nv.AutoOriginX ?? nv.OriginX) + dx;
                        nv.OriginY = (nv.AutoOriginY ?? nv.OriginY) + dy;
                        nv.UserPlaced = true;
                    }
                }
            }
            else if (authoredProductKeys.Count > 0)
            {
                proj.Views.RemoveAll(v => !authoredProductKeys.Contains(NormalizeProductKey(v.Key)));
            }
            // Section views are dropped from generated products unless some member has a section
            // view.
            if (proj.Views.Count > 0 && o.Products.Count > 0)
            {
                proj.Views.RemoveAll(v =>
                    NormalizeProductKey(v.Key) == StringTable.SectionKey()
                    && !authoredProductKeys.Contains(StringTable.SectionKey()));
            }
            ProductStore.WriteProduct(database, transaction, proj);
            ProductDrawer.DrawProduct(database, transaction, proj, false, false, null);
        }

        // The engine's returned group is saved, not the locally pruned one.
        ElevationRepository.Save(database, transaction, o.Group);
        ApplyComposite(database, transaction, o.Group, o.Products, o.GeneratedProducts);
        editor.WriteMessage(StringTable.StringAt118() + o.Message);
        return true;
    }

    /// <summary>
    /// Builds the composite twice: the build with the true flag supplies the placements passed to
    /// wall-board syncing, and the build with the false flag is the one stored and drawn.
    /// </summary>
    public static void ApplyComposite(
        Database database,
        Transaction transaction,
        ElevationGroup group,
        IReadOnlyList<Product> products,
        IReadOnlyList<Product> generatedProducts)
    {
        Dictionary<string, Product> productsById = products.ToDictionary(p => p.Id, StringComparer.Ordinal);
        Product composite0 = ElevationEngine.BuildComposite(group, productsById, generatedProducts, true);
        List<ViewPlacement> cutPlacements = composite0.Views.ToList();
        Product composite = ElevationEngine.BuildComposite(group, productsById, generatedProducts, false);
        Dictionary<string, string> markup = ProductStore.ReadPageMap(database, transaction, composite.Id);
        // When orphaned edges are removed, the group's sections are replaced with clones of the
        // composite's remaining views and saved. Cut placements whose key is no longer among those
        // views are dropped, while placements without CutAt stay.
        if (ProductDrawer.RemoveOrphanedEdges(database, transaction, composite, markup))
        {
            group.Sections = composite.Views.Select(c => c.Clone()).ToList();
            ElevationRepository.Save(database, transaction, group);
            cutPlacements = cutPlacements
                .Where(c => !c.CutAt.HasValue || composite.Views.Any(x => x.Key == c.Key))
                .ToList();
        }
        // The composite is written only if it has views or stored page markup; otherwise nothing
        // is written for it.
        if (composite.Views.Count > 0 || markup.Count > 0)
        {
            ProductStore.WriteProduct(database, transaction, composite);
            ProductDrawer.DrawProduct(database, transaction, composite, false, false, null);
        }
        // Wall boards are synced even when the composite was not written.
        EntitySync.SyncWallBoards(database, transaction, group, composite0, cutPlacements);
    }

    /// <summary>
    /// Deletes the group's prefixed product, every generated product and the group record; member
    /// products are left alone.
    /// </summary>
    internal static void EraseGroup(Database database, Transaction transaction, ElevationGroup group)
    {
        ProductStore.DeleteProductData(database, transaction, StringTable.StringAt129() + group.Id);
        foreach (string stale in group.GeneratedProductIds)
        {
            ProductStore.DeleteProductData(database, transaction, stale);
        }
        ElevationRepository.Delete(database, transaction, group.Id);
    }

    public static void RemoveProduct(
        Database database,
        Transaction transaction,
        Editor editor,
        string productId) => RemoveGroupsByIds(database, transaction, editor, new[] { productId });

    /// <summary>
    /// Empty ids and ids carrying the group-product prefix are ignored, so group-level products are
    /// never removed as members.
    /// </summary>
    public static void RemoveGroupsByIds(
        Database database,
        Transaction transaction,
        Editor editor,
        IReadOnlyCollection<string> productIds)
    {
        HashSet<string> removedIds = new HashSet<string>(
            productIds.Where(id => !string.IsNullOrEmpty(id)
                && !id.StartsWith(StringTable.StringAt129(), StringComparison.Ordinal)),
            StringComparer.Ordinal);
        if (removedIds.Count == 0)
        {
            return;
        }
        foreach (ElevationGroup group in ElevationRepository.GetAll(database, transaction))
        {
            if (!group.Members.Any((ElevationMember m) => removedIds.Contains(m.ProductId)))
            {
                continue;
            }
            ElevationGroup remaining = group;
            foreach (string memberId in removedIds)
            {
                if (remaining.Find(memberId) != null)
                {
                    remaining = ElevationEdit.Remove(remaining, memberId);
                }
            }
            // EraseGroup gets the original group, since it carries the full list of generated
            // product ids.
            if (remaining.Members.Count == 0)
            {
                EraseGroup(database, transaction, group);
                editor.WriteMessage(StringTable.StringAt118() + group.Name + StringTable.GroupDeletedText());
            }
            else if (!ApplyElevation(database, transaction, editor, remaining))
            {
                ElevationRepository.Save(database, transaction, remaining);
                editor.WriteMessage(StringTable.StringAt118() + remaining.Name + StringTable.GroupKeptText());
            }
        }
    }

    /// <summary>
    /// The group is found by the edited product's id; an unrelated product returns at once.
    /// </summary>
    public static void SyncProductElevation(
        Database database,
        Transaction transaction,
        Editor editor,
        Product before,
        Product after)
    {
        ElevationGroup elevationGroup = ElevationRepository.FindByKey(database, transaction, after.Id);
        if (elevationGroup == null)
        {
            return;
        }

        // Edits to the prefixed group product become the group's sections, after which control
        // falls through to the composite rebuild below.
        if (after.Id == StringTable.StringAt129() + elevationGroup.Id)
        {
            elevationGroup.Sections = after.Views.Select(c => c.Clone()).ToList();
            ElevationRepository.Save(database, transaction, elevationGroup);
        }
        else if (before.Cabinet != null && after.Cabinet != null)
        {
            ElevationMember elevationMember = elevationGroup.Find(after.Id);
            if (elevationMember != null)
            {
                // Size changes smaller than 1E-06 are ignored.
                bool widthChanged = Math.Abs(before.Cabinet.Width - after.Cabinet.Width) >= 1E-06;
                bool depthChanged = Math.Abs(before.Cabinet.Depth - after.Cabinet.Depth) >= 1E-06;
                bool heightChanged = Math.Abs(before.Cabinet.Height - after.Cabinet.Height) >= 1E-06;
                // Placement changes count through BuildViewKeys, so moving a non-cut view also
                // reapplies the elevation.
                bool markupChanged = !string.Equals(BuildViewKeys(before), BuildViewKeys(after), StringComparison.Ordinal);
                if (widthChanged || depthChanged || heightChanged || markupChanged)
                {
                    ElevationGroup updated = elevationGroup.Clone();
                    if (widthChanged)
                    {
                        // A sole member sets the wall length directly: width 600 with trims 3 and
                        // 3 gives 606.
                        if (updated.Members.Count == 1)
                        {
                            updated.WallLength = after.Cabinet.Width + updated.LeftTrim + updated.RightTrim;
                        }
                        else
                        {
                            updated = ElevationEdit.SetWidth(updated, after.Id, after.Cabinet.Width);
                        }
                    }

                    // The member is looked up again in the edited copy, while layer checks below
                    // still use the original member.
                    ElevationMember elevationMember2 = updated.Find(after.Id);
                    if (elevationMember2 != null)
                    {
                        // Depth becomes an override, and it also sets wall depth when this is the
                        // only Hideout member, or total depth when it is the only non-Hideout
                        // member.
                        if (depthChanged)
                        {
                            elevationMember2.DepthOverride = after.Cabinet.Depth;
                            if (elevationMember.Layer == ElevationLayer.Hideout && updated.Members.Count((ElevationMember member) => member.Layer == ElevationLayer.Hideout) == 1)
                            {
                                updated.WallDepth = after.Cabinet.Depth;
                            }
                            else if (elevationMember.Layer != ElevationLayer.Hideout && updated.Members.Count((ElevationMember member) => member.Layer != ElevationLayer.Hideout) == 1)
                            {
                                updated.TotalDepth = after.Cabinet.Depth;
                            }
                        }

                        // The only Base member sets the shared base height and clears its own
                        // override; any other member gets a height override.
                        if (heightChanged)
                        {
                            if (elevationMember.Layer == ElevationLayer.Base && updated.Members.Count((ElevationMember member) => member.Layer == ElevationLayer.Base) == 1)
                            {
                                updated.BaseHeight = after.Cabinet.Height;
                                elevationMember2.HeightOverride = null;
                            }
                            else
                            {
                                elevationMember2.HeightOverride = after.Cabinet.Height;
                            }
                        }
                    }

                    // Success returns. A failed width change in a multi-member group throws, and
                    // any other failure falls through to a composite-only rebuild from the stored
                    // group.
                    if (!ApplyElevation(database, transaction, editor, updated))
                    {
                        if (widthChanged && updated.Members.Count > 1)
                        {
                            throw new InvalidOperationException(StringTable.WidthChangeFailedText());
                        }
                    }
                    else
                    {
                        return;
                    }
                }
            }
        }

        // Unreadable member or generated ids are skipped when rebuilding from stored data.
        List<Product> members = (from m in elevationGroup.Members
                              select ProductStore.ReadProduct(database, transaction, m.ProductId) into p
                              where p != null
                              select p).ToList();
        List<Product> generated = (from id in elevationGroup.GeneratedProductIds
                               select ProductStore.ReadProduct(database, transaction, id) into p
                               where p != null
                               select p).ToList();
        ApplyComposite(database, transaction, elevationGroup, members, generated);
    }

    /// <summary>
    /// Every key starting with the section prefix maps to the one section key; other keys pass
    /// through unchanged.
    /// </summary>
    internal static string NormalizeProductKey(string key)
    {
        if (!key.StartsWith(StringTable.SectionKeyPrefix(), StringComparison.Ordinal))
        {
            return key;
        }

        return StringTable.SectionKey();
    }

    /// <summary>
    /// Builds a comparable signature from non-cut views sorted by key, with origins rounded to
    /// three decimals, so 10.0004 and 10.0001 both count as 10 and compare equal.
    /// </summary>
    internal static string BuildViewKeys(Product product)
    {
        return string.Join(StringTable.KeySeparator(),
            from v in product.Views
            where !v.CutAt.HasValue
            orderby v.Key
            select string.Format(StringTable.PlacementFormat(), v.Key,
                Math.Round(v.OriginX, 3), Math.Round(v.OriginY, 3)));
    }
}
