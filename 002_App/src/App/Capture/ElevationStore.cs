/*
 * Stores elevation groups as JSON in Xrecords inside a dedicated sub-dictionary of the drawing's
 * named objects dictionary, keyed by group Id. Saving serializes a group, splits the JSON into
 * 200-character text values, and creates or overwrites its Xrecord. Loading joins those text
 * values in order and deserializes each record. Every lookup goes through LoadAll, so each lookup
 * reads every stored group. All methods work inside the caller's transaction, and
 * GetHostDictionary is the one place that finds or creates the host dictionary.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Zennevio.Core;
using App.Strings;

namespace App.Capture
{
    /// <summary>
    /// 提供将 ElevationGroup 实体存入或读取自 Database 的命名对象字典 (NOD) 的静态方法。
    /// </summary>
    internal static class ElevationStore
    {
        private const string ElevationsKey = "ELVAVIO_ELEVATIONS"; // Elvavio 活动立面/三维推拉主数据键（迁移期仍保持兼容）
        /// <summary>
        /// Maximum characters per text value; for example, a 450-character JSON string is stored as
        /// values of 200, 200 and 50 characters.
        /// </summary>
        private const int ChunkSize = 200;

        #region AutoCAD 字典读写方法

        /// <summary>
        /// 从当前数据库的 NOD 中加载所有立面组数据。
        /// 性能优化：使用只读模式打开字典和 Xrecord，避免不必要的图元升级。
        /// </summary>
        public static List<ElevationGroup> LoadAll(Database db, Transaction tr)
        {
            var result = new List<ElevationGroup>();
            var dict = GetHostDictionary(db, tr, false);
            if (dict == null) return result;

            // Each entry is handled in its own try block, so a record that is not an Xrecord or
            // holds invalid JSON is traced and skipped while the remaining groups still load.
            foreach (DBDictionaryEntry entry in dict)
            {
                try
                {
                    using (var data = ((Xrecord)tr.GetObject(entry.Value, OpenMode.ForRead)).Data)
                    {
                        if (data == null) continue;

                        var sb = new StringBuilder();
                        foreach (TypedValue value in data)
                        {
                            // Only text values (type code 1) are joined, in stored order, which
                            // rebuilds the JSON that SaveGroup split into chunks.
                            if (value.TypeCode == 1)
                            {
                                sb.Append((string)value.Value);
                            }
                        }

                        ElevationGroup? group = JsonSerializer.Deserialize<ElevationGroup>(sb.ToString());
                        if (group != null)
                        {
                            result.Add(group);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }
            return result;
        }

        /// <summary>
        /// 根据编号从 Database NOD 中查找指定的立面组。
        /// </summary>
        public static ElevationGroup? FindGroup(Database db, Transaction tr, string name)
        {
            // Returns the first loaded group whose Find accepts the name, in dictionary order.
            return LoadAll(db, tr).FirstOrDefault(g => g.Find(name) != null);
        }

        /// <summary>
        /// 根据立面编号或已生成的产品编号查找立面组。
        /// </summary>
        public static ElevationGroup? FindGroupByNameOrProduct(Database db, Transaction tr, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var groups = LoadAll(db, tr);
            if (name.StartsWith(StringTable.StringAt129(), StringComparison.Ordinal))
            {
                // The text after the first three characters, up to the first dot, is taken as a
                // group Id; for example, a remainder of "G7.2" gives the Id "G7".
                var rest = name.Substring(3);
                var dot = rest.IndexOf('.');
                var id = dot < 0 ? rest : rest.Substring(0, dot);
                var match = groups.FirstOrDefault(g => g.Id == id);
                if (match != null) return match;
            }
            // Fallback when the prefix is absent or no group has that Id: matches a group
            // containing an elevation with this name or a generated product Id equal to it.
            return groups.FirstOrDefault(g => g.Find(name) != null || g.GeneratedProductIds.Contains(name));
        }

        /// <summary>
        /// 将立面组实体保存到 Database NOD 中。
        /// 兼容性处理：自动拆分长文本数据 (Chunking)，规避单节点字符长度限制。
        /// </summary>
        public static void SaveGroup(Database db, Transaction tr, ElevationGroup group)
        {
            // With create set to true, GetHostDictionary never returns null, which the
            // null-forgiving operator relies on.
            var dict = GetHostDictionary(db, tr, true)!;
            var json = JsonSerializer.Serialize(group);
            var buffer = new ResultBuffer();

            int offset;
            for (offset = 0; offset < json.Length; offset += ChunkSize)
            {
                buffer.Add(new TypedValue(1, json.Substring(offset, Math.Min(ChunkSize, json.Length - offset))));
            }

            // An existing record is overwritten in place, so it keeps its object Id.
            if (dict.Contains(group.Id))
            {
                var record = (Xrecord)tr.GetObject(dict.GetAt(group.Id), OpenMode.ForWrite);
                record.Data = buffer;
            }
            else
            {
                // A dictionary just created by GetHostDictionary is already open for write, while
                // an existing one comes back read-only, so the upgrade happens only when needed.
                if (!dict.IsWriteEnabled)
                {
                    dict.UpgradeOpen();
                }
                var record = new Xrecord { Data = buffer };
                dict.SetAt(group.Id, record);
                tr.AddNewlyCreatedDBObject(record, true);
            }
        }

        /// <summary>
        /// 从 Database NOD 中永久删除指定的立面组。
        /// </summary>
        public static void DeleteGroup(Database db, Transaction tr, string id)
        {
            var dict = GetHostDictionary(db, tr, false);
            if (dict == null || !dict.Contains(id)) return;

            dict.UpgradeOpen();
            var objectId = dict.GetAt(id);
            // The key is removed from the dictionary first, then the Xrecord itself is erased
            // through the object Id saved beforehand.
            dict.Remove(id);
            tr.GetObject(objectId, OpenMode.ForWrite).Erase();
        }

        /// <summary>
        /// 获取或创建 ELVAVIO 专属的 NOD 命名对象字典节点。
        /// </summary>
        private static DBDictionary? GetHostDictionary(Database db, Transaction tr, bool create)
        {
            // 先尝试获取根目录命名对象字典，以只读模式打开
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            // An existing host dictionary is returned opened for read, so callers that write to it
            // must upgrade it first.
            if (nod.Contains(StringTable.ctm()))
            {
                return (DBDictionary)tr.GetObject(nod.GetAt(StringTable.ctm()), OpenMode.ForRead);
            }

            // Returns null only when the host dictionary is missing and create is false.
            if (!create)
            {
                return null; // 不需要创建则直接返回
            }

            // 需要创建且不存在时，才执行升级操作（ForWrite）
            nod.UpgradeOpen();

            // The new dictionary is opened for write and registered with the transaction, so it is
            // committed together with the transaction.
            var dict = new DBDictionary();
            nod.SetAt(StringTable.ctm(), dict);
            tr.AddNewlyCreatedDBObject(dict, true);
            return dict;
        }

        #endregion
    }
}
