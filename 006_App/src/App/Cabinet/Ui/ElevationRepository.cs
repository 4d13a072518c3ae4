/*
 * Stores elevation groups as JSON in Xrecords inside a named dictionary under the drawing's named
 * objects dictionary, one Xrecord per group keyed by its Id. Save serializes a group and
 * WriteChunks splits the JSON into Text values. GetAll joins each entry back with ReadChunks and
 * deserializes it, and the Find methods search that list. Every method works inside the caller's
 * transaction, and GetRoot creates the dictionary only when asked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Localization;
using Zennevio.Core;

namespace App.Cabinet.Ui;

internal static class ElevationRepository
{
    private const string DictionaryName = "ELVAVIO_ELEVATIONS";
    private const int ChunkSize = 200;

    public static List<ElevationGroup> GetAll(Database database, Transaction transaction)
    {
        var result = new List<ElevationGroup>();
        // Passing false means a read never creates the dictionary, so a drawing without it yields
        // an empty list.
        DBDictionary? dictionary = GetRoot(database, transaction, false);
        if (dictionary is null)
        {
            return result;
        }

        foreach (DBDictionaryEntry entry in dictionary)
        {
            try
            {
                string? json = ReadChunks(transaction, entry.Value);
                if (json is null)
                {
                    continue;
                }

                ElevationGroup? group = JsonSerializer.Deserialize<ElevationGroup>(json);
                if (group is not null)
                {
                    result.Add(group);
                }
            }
            catch (Exception ex)
            {
                // A failure in one entry is traced and that entry is skipped, so the remaining
                // groups still load.
                Trace.WriteLine(ex);
            }
        }

        return result;
    }

    public static ElevationGroup? FindByName(Database database, Transaction transaction, string id)
    {
        // The first group in dictionary order whose Find returns a match for id wins.
        return GetAll(database, transaction).FirstOrDefault(group => group.Find(id) is not null);
    }

    public static ElevationGroup? FindByKey(Database database, Transaction transaction, string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        List<ElevationGroup> groups = GetAll(database, transaction);
        // For ids with the cached prefix, the group Id is the text after the first three
        // characters up to the first dot; if the remainder is "g7.12", groupId is "g7".
        if (id.StartsWith(StringTable.GetCachedString141(), StringComparison.Ordinal))
        {
            string rawId = id[3..];
            int separator = rawId.IndexOf('.');
            string groupId = separator < 0 ? rawId : rawId[..separator];
            ElevationGroup? group = groups.FirstOrDefault(candidate => candidate.Id == groupId);
            if (group is not null)
            {
                return group;
            }
        }

        // This is the fallback when the prefix is absent or no group has that Id: it matches a
        // contained item or a generated product id.
        return groups.FirstOrDefault(candidate => candidate.Find(id) is not null || candidate.GeneratedProductIds.Contains(id));
    }

    public static void Save(Database database, Transaction transaction, ElevationGroup group)
    {
        // Passing true makes the first save create the dictionary; a repeated save under the same
        // Id replaces that Xrecord's whole data.
        WriteChunks(transaction, GetRoot(database, transaction, true)!, group.Id, JsonSerializer.Serialize(group));
    }

    /// <summary>The Text values of the Xrecord joined in stored order; null when it holds no data.</summary>
    internal static string? ReadChunks(Transaction transaction, ObjectId id)
    {
        using ResultBuffer? data = ((Xrecord)transaction.GetObject(id, OpenMode.ForRead)).Data;
        if (data is null)
        {
            return null;
        }

        var builder = new StringBuilder();
        foreach (TypedValue value in data)
        {
            if (value.TypeCode == (short)DxfCode.Text)
            {
                // Only Text values are joined, in stored order, so the pieces rebuild the
                // JSON that WriteChunks wrote.
                builder.Append((string)value.Value!);
            }
        }

        return builder.ToString();
    }

    /// <summary>Writes the text as an Xrecord of ChunkSize Text values under key in the dictionary.</summary>
    internal static void WriteChunks(Transaction transaction, DBDictionary dictionary, string key, string json)
    {
        var buffer = new ResultBuffer();
        // Pieces are at most ChunkSize characters, so 450 characters become 200, 200 and 50; empty
        // text leaves the buffer empty.
        for (int offset = 0; offset < json.Length; offset += ChunkSize)
        {
            buffer.Add(new TypedValue((short)DxfCode.Text, json.Substring(offset, Math.Min(ChunkSize, json.Length - offset))));
        }

        // An existing key reuses its Xrecord and keeps its ObjectId; a new key needs write access
        // because GetRoot opens an existing dictionary for read.
        if (dictionary.Contains(key))
        {
            ((Xrecord)transaction.GetObject(dictionary.GetAt(key), OpenMode.ForWrite)).Data = buffer;
        }
        else
        {
            if (!dictionary.IsWriteEnabled)
            {
                dictionary.UpgradeOpen();
            }

            var xrecord = new Xrecord { Data = buffer };
            dictionary.SetAt(key, xrecord);
            // The new Xrecord must be registered with the transaction so that it is committed with
            // it.
            transaction.AddNewlyCreatedDBObject(xrecord, true);
        }
    }

    /// <summary>
    /// The name parameter allows deleting from a dictionary other than the default one.
    /// </summary>
    public static void Delete(Database database, Transaction transaction, string id, string name = DictionaryName)
    {
        DBDictionary? dictionary = GetRoot(database, transaction, false, name);
        if (dictionary is null || !dictionary.Contains(id))
        {
            return;
        }

        // The key is removed from the dictionary and the Xrecord is then erased, so no entry
        // points at an erased object.
        dictionary.UpgradeOpen();
        ObjectId objectId = dictionary.GetAt(id);
        dictionary.Remove(id);
        transaction.GetObject(objectId, OpenMode.ForWrite).Erase();
    }

    internal static DBDictionary? GetRoot(Database database, Transaction transaction, bool create, string name = DictionaryName)
    {
        var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (named.Contains(name))
        {
            return (DBDictionary)transaction.GetObject(named.GetAt(name), OpenMode.ForRead);
        }

        if (!create)
        {
            return null;
        }

        // The named objects dictionary is opened for read, so it must be upgraded before SetAt
        // adds the new dictionary.
        named.UpgradeOpen();
        var dictionary = new DBDictionary();
        named.SetAt(name, dictionary);
        transaction.AddNewlyCreatedDBObject(dictionary, true);
        return dictionary;
    }
}
