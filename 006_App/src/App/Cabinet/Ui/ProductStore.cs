/*
 * Stores each product's data in the drawing as a sub-dictionary of a named root, keyed by product
 * id. Inside it, the product JSON and several string maps are Xrecords under short keys. Reads and
 * writes go through GetEntry and the chunked text helpers of ElevationRepository, all inside the
 * caller's transaction. A per-database cache of view extents serves FindProductsNear.
 * WriteProduct, DeleteProductData and ClearViewBoundsCache drop entries from it, so the cache
 * matches the stored product after every write made through this class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Zennevio.Core;

namespace App.Cabinet.Ui;

/// <summary>
/// The per-product data in the drawing. Each product is one dictionary in a named-object-dictionary
/// entry, keyed by product Id; inside it the product JSON and its handle maps (view key or board id
/// to entity handle) are Xrecords holding their JSON split across Text values, as in
/// ElevationRepository.
/// </summary>
internal static class ProductStore
{
    /// <summary>
    /// Name of the root entry in the named-object dictionary. PRODUCT, PAGE, LABEL and DIM are the
    /// fixed Xrecord keys inside each product's sub-dictionary.
    /// </summary>
    private const string DictionaryName = "ELVAVIO_PRODUCTS";
    private const string ProductKey = "PRODUCT";
    private const string PageKey = "PAGE";
    private const string LabelKey = "LABEL";
    private const string DimensionKey = "DIM";

    /// <summary>View extents per product, per database; dropped when the product is written or deleted.</summary>
    private static readonly Dictionary<Database, Dictionary<string, List<(double MinX, double MinY, double MaxX, double MaxY)>>> ViewBounds = new();

    /// <summary>
    /// Returns null both when nothing is stored and when the stored JSON fails to parse, so callers
    /// cannot tell the two apart.
    /// </summary>
    public static Product? ReadProduct(Database database, Transaction transaction, string productId)
    {
        string? json = ReadText(database, transaction, productId, ProductKey);
        if (json is null)
        {
            return null;
        }

        try
        {
            return ProductJson.Read(json);
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
            return null;
        }
    }

    /// <summary>
    /// The written product may have different views, so its cached extents are dropped and
    /// recomputed on the next lookup.
    /// </summary>
    public static void WriteProduct(Database database, Transaction transaction, Product product)
    {
        WriteText(database, transaction, product.Id, ProductKey, ProductJson.Write(product));
        ForgetBounds(database, product.Id);
    }

    /// <summary>
    /// The cache entry is dropped even if no stored entry exists. Every Xrecord inside the entry is
    /// erased before ElevationRepository.Delete removes the entry from the root.
    /// </summary>
    public static void DeleteProductData(Database database, Transaction transaction, string productId)
    {
        ForgetBounds(database, productId);
        DBDictionary? entry = GetEntry(database, transaction, productId, false);
        if (entry is null)
        {
            return;
        }

        foreach (DBDictionaryEntry item in entry)
        {
            transaction.GetObject(item.Value, OpenMode.ForWrite).Erase();
        }

        ElevationRepository.Delete(database, transaction, productId, DictionaryName);
    }

    /// <summary>
    /// Lazily yields the root's keys, which are product ids; a drawing with no root yields nothing.
    /// </summary>
    public static IEnumerable<string> EnumerateProductKeys(Database database, Transaction transaction)
    {
        DBDictionary? root = ElevationRepository.GetRoot(database, transaction, false, DictionaryName);
        if (root is null)
        {
            yield break;
        }

        foreach (DBDictionaryEntry entry in root)
        {
            yield return entry.Key;
        }
    }

    /// <summary>The Xrecord holding the product JSON; it is opened for write by every WriteProduct and erased with the product.</summary>
    public static ObjectId FindEntryId(Database database, Transaction transaction, string productId)
    {
        DBDictionary? entry = GetEntry(database, transaction, productId, false);
        // ObjectId.Null when the product or its PRODUCT record is absent.
        return entry is not null && entry.Contains(ProductKey) ? entry.GetAt(ProductKey) : ObjectId.Null;
    }

    public static Dictionary<string, string> ReadPageMap(Database database, Transaction transaction, string productId)
        => ReadMap(database, transaction, productId, PageKey);

    /// <summary>Writes the page map (view edge key to line handle) that ReadPageMap reads.</summary>
    public static void ari(Database database, Transaction transaction, string productId, Dictionary<string, string> map)
        => WriteMap(database, transaction, productId, PageKey, map);

    public static Dictionary<string, string> ReadLabelMap(Database database, Transaction transaction, string productId)
        => ReadMap(database, transaction, productId, LabelKey);

    public static void WriteLabelMap(Database database, Transaction transaction, string productId, Dictionary<string, string> map)
        => WriteMap(database, transaction, productId, LabelKey, map);

    public static Dictionary<string, string> ReadDimensionMap(Database database, Transaction transaction, string productId)
        => ReadMap(database, transaction, productId, DimensionKey);

    /// <summary>
    /// The suffix is used directly as the Xrecord key, next to PRODUCT, PAGE, LABEL and DIM. A
    /// suffix equal to one of those addresses that record.
    /// </summary>
    public static Dictionary<string, string> ReadSuffixedMap(Database database, Transaction transaction, string productId, string suffix)
        => ReadMap(database, transaction, productId, suffix);

    public static void WriteSuffixedMap(Database database, Transaction transaction, string productId, string suffix, Dictionary<string, string> map)
        => WriteMap(database, transaction, productId, suffix, map);

    /// <summary>
    /// Drops every cached extent for the database, for use when its products change outside
    /// WriteProduct and DeleteProductData.
    /// </summary>
    public static void ClearViewBoundsCache(Database database)
    {
        lock (ViewBounds)
        {
            ViewBounds.Remove(database);
        }
    }

    /// <summary>
    /// Ids of the products with a view whose extents, grown by margin on every side, overlap the
    /// box (minX, minY)-(maxX, maxY).
    /// </summary>
    public static IEnumerable<string> FindProductsNear(Database database, Transaction transaction,
        double minX, double minY, double maxX, double maxY, double margin)
    {
        var result = new List<string>();
        // The keys are copied to a list before the per-product reads run in the same transaction.
        foreach (string productId in EnumerateProductKeys(database, transaction).ToList())
        {
            foreach (var box in GetViewBounds(database, transaction, productId))
            {
                // Overlap test on both axes with the view box grown by margin. For a view spanning
                // X 0..100 with margin 10 and a query spanning X 105..200, 0-10 <= 200 and 100+10
                // >= 105, so X overlaps.
                if (box.MinX - margin <= maxX && box.MaxX + margin >= minX
                    && box.MinY - margin <= maxY && box.MaxY + margin >= minY)
                {
                    result.Add(productId);
                    // One overlapping view is enough; the product is listed once.
                    break;
                }
            }
        }

        return result;
    }

    private static List<(double MinX, double MinY, double MaxX, double MaxY)> GetViewBounds(Database database, Transaction transaction, string productId)
    {
        lock (ViewBounds)
        {
            // A cache hit returns the stored list itself, not a copy.
            if (ViewBounds.TryGetValue(database, out var byProduct) && byProduct.TryGetValue(productId, out var cached))
            {
                return cached;
            }
        }

        // Computed outside the lock, so two callers can build the same list; the later store
        // replaces the earlier one.
        var bounds = new List<(double MinX, double MinY, double MaxX, double MaxY)>();
        Product? product = ReadProduct(database, transaction, productId);
        // An unreadable or missing product caches an empty list, and FindProductsNear skips that
        // product until the cache entry is dropped.
        if (product is not null)
        {
            foreach (ViewPlacement view in product.Views)
            {
                bounds.Add(Zennevio.Geometry2.Sections.Extents(product, view));
            }
        }

        lock (ViewBounds)
        {
            if (!ViewBounds.TryGetValue(database, out var byProduct))
            {
                // The per-database dictionary is created on the first miss for that database.
                ViewBounds[database] = byProduct = new Dictionary<string, List<(double MinX, double MinY, double MaxX, double MaxY)>>();
            }

            byProduct[productId] = bounds;
        }

        return bounds;
    }

    private static void ForgetBounds(Database database, string productId)
    {
        lock (ViewBounds)
        {
            if (ViewBounds.TryGetValue(database, out var byProduct))
            {
                byProduct.Remove(productId);
            }
        }
    }

    /// <summary>
    /// A missing record, JSON that fails to parse, or the literal JSON null all give a new empty
    /// map.
    /// </summary>
    private static Dictionary<string, string> ReadMap(Database database, Transaction transaction, string productId, string key)
    {
        string? json = ReadText(database, transaction, productId, key);
        if (json is null)
        {
            return new Dictionary<string, string>();
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
            return new Dictionary<string, string>();
        }
    }

    private static void WriteMap(Database database, Transaction transaction, string productId, string key, Dictionary<string, string> map)
        => WriteText(database, transaction, productId, key, JsonSerializer.Serialize(map));

    private static string? ReadText(Database database, Transaction transaction, string productId, string key)
    {
        // An empty id never reaches the dictionary lookup.
        if (string.IsNullOrEmpty(productId))
        {
            return null;
        }

        DBDictionary? entry = GetEntry(database, transaction, productId, false);
        return entry is null || !entry.Contains(key) ? null : ElevationRepository.ReadChunks(transaction, entry.GetAt(key));
    }

    /// <summary>
    /// GetEntry with create true creates the root and the entry when absent, which the
    /// null-forgiving operator relies on.
    /// </summary>
    private static void WriteText(Database database, Transaction transaction, string productId, string key, string text)
        => ElevationRepository.WriteChunks(transaction, GetEntry(database, transaction, productId, true)!, key, text);

    private static DBDictionary? GetEntry(Database database, Transaction transaction, string productId, bool create)
    {
        DBDictionary? root = ElevationRepository.GetRoot(database, transaction, create, DictionaryName);
        if (root is null)
        {
            return null;
        }

        if (root.Contains(productId))
        {
            // An existing entry is opened for read only.
            return (DBDictionary)transaction.GetObject(root.GetAt(productId), OpenMode.ForRead);
        }

        if (!create)
        {
            return null;
        }

        // SetAt needs the root open for write, and GetRoot may have returned it open for read.
        if (!root.IsWriteEnabled)
        {
            root.UpgradeOpen();
        }

        var entry = new DBDictionary();
        root.SetAt(productId, entry);
        // Registers the new dictionary with the transaction, so it is committed or rolled back
        // together with the caller's other changes.
        transaction.AddNewlyCreatedDBObject(entry, true);
        return entry;
    }
}
