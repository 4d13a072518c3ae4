/*
 * Persists cabinet templates as one JSON file per id, in two folders: Root holds user templates
 * and SystemRoot holds accessories. Reads go through Scan, which parses every *.json file in name
 * order and drops any entry without an Id or Name. Both save paths first require
 * CabinetFactory.Create to produce a product and TemplateBendTest.Run to pass with at least one
 * case. They then write a .tmp file and hand it to TemplateVerifier.Adopt. The two Replace methods
 * mirror a supplied batch by writing each valid entry and deleting every other .json file in the
 * folder.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Zennevio.Core;

/// <summary>柜型定义的本机仓库:<c>%AppData%\COMfyAccessor\Templates\*.json</c>。</summary>
public static class TemplateStore
{
    private static readonly JsonSerializerOptions JsonOpt = new()
    { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Both roots are settable, and every method reads the current value when it is called, so
    /// changing a root redirects all later reads and writes.
    /// </summary>
    public static string Root { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "COMfyAccessor", "Templates");

    /// <summary>装配件定义的本机仓库:与 <see cref="Root"/> 同构,
    /// 但指向 system/accessories/。</summary>
    public static string SystemRoot { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "COMfyAccessor", "system", "accessories");

    /// <summary>加载/解析失败的模板文件(文件名:原因),用于列表上的可见反馈。</summary>
    public static List<string> Skipped { get; } = new();

    /// <summary>
    /// Each call clears and refills Skipped, so Skipped reflects only the most recent scan of the
    /// user folder.
    /// </summary>
    public static IReadOnlyList<CabinetTemplate> List() => Scan(Root, collectSkipped: true);

    /// <summary>装配件目录(只读):本机 system/accessories/。失败文件不计入 Skipped。</summary>
    public static IReadOnlyList<CabinetTemplate> ListSystem() => Scan(SystemRoot, collectSkipped: false);

    /// <summary>按 id 读一份装配件定义:查 system/accessories/,**没有则 null**。</summary>
    public static CabinetTemplate? LoadSystem(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // The whole folder is rescanned on every lookup; if two files carry the same id, the first
        // one in case-insensitive file-name order wins.
        return ListSystem().FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private static IReadOnlyList<CabinetTemplate> Scan(string dir, bool collectSkipped)
    {
        if (collectSkipped) Skipped.Clear();
        var list = new List<CabinetTemplate>();
        if (!Directory.Exists(dir)) return list;
        // Sorting with an ordinal case-insensitive comparer gives a listing order that does not
        // depend on how the file system enumerates files.
        foreach (var path in Directory.GetFiles(dir, "*.json").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var t = JsonSerializer.Deserialize<CabinetTemplate>(File.ReadAllText(path, Encoding.UTF8), JsonOpt);
                // A file that parses but lacks Id or Name is never returned, and it is recorded
                // with its own reason, separate from parse errors.
                if (t == null || string.IsNullOrWhiteSpace(t.Id) || string.IsNullOrWhiteSpace(t.Name))
                {
                    if (collectSkipped) Skipped.Add(Path.GetFileName(path) + "(缺少必填字段)");
                    continue;
                }
                list.Add(t);
            }
            catch (Exception ex)
            {
                // Any read or parse exception drops only this file, and the loop continues with
                // the rest.
                if (collectSkipped) Skipped.Add(Path.GetFileName(path) + ":" + ex.Message);
            }
        }
        return list;
    }

    /// <summary>直接保存一份<b>系统级装配件</b>到本机 <see cref="SystemRoot"/>。</summary>
    public static bool SaveSystem(CabinetTemplate t, out string error)
    {
        error = "";
        // Unlike Save, an empty or file-name-invalid id is rejected here rather than replaced with
        // a new one.
        if (string.IsNullOrWhiteSpace(t.Id) || t.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        { error = "模板ID不合法(不能为空或含非法字符)"; return false; }
        if (string.IsNullOrWhiteSpace(t.Name))
        { error = "模板需要一个名称"; return false; }

        // 自洽校验 + 折弯灌测;通过后才落盘。
        if (CabinetFactory.Create(t, null, null, null, 0, 0, out var produceError) == null)
        { error = "模板无法产出几何产品:" + produceError; return false; }
        var report = TemplateBendTest.Run(t);
        // A report with zero cases also fails, so a template that exercises no bends is not
        // stored; the error shows the first failure or a generic message.
        if (!report.Ok || report.Cases == 0)
        { error = "模板未通过折弯灌测,不保存:" + (report.Failures.FirstOrDefault() ?? "未产出有效几何"); return false; }

        Directory.CreateDirectory(SystemRoot);
        var path = Path.Combine(SystemRoot, t.Id + ".json");
        var tmp = path + ".tmp";
        // The file is written without a BOM to a sibling .tmp path; the final .json name is
        // reached only through TemplateVerifier.Adopt.
        File.WriteAllText(tmp, JsonSerializer.Serialize(t, JsonOpt), new UTF8Encoding(false));
        TemplateVerifier.Adopt(tmp, path);
        return true;
    }

    /// <summary>**整包替换**系统级装配件缓存(来自中心的批量)。
    /// 中心之外写入的 .json 被清掉。返回:成功替换数。</summary>
    public static int ReplaceSystemCache(IEnumerable<(string id, int version, string raw)> entries)
    {
        Directory.CreateDirectory(SystemRoot);
        // Ids are matched case-insensitively when deciding which files survive the cleanup below.
        var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int n = 0;
        foreach (var (id, version, raw) in entries)
        {
            if (string.IsNullOrWhiteSpace(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
            try
            {
                var t = JsonSerializer.Deserialize<CabinetTemplate>(raw, JsonOpt);
                if (t == null) continue;
                t.Id = id; // 以 manifest 为准
                // The version can only rise: a manifest version of 3 over a stored 5 keeps 5,
                // while 7 over 5 becomes 7.
                if (version > t.Version) t.Version = version; // 版本也以 manifest 为准
                if (string.IsNullOrWhiteSpace(t.Name)) continue;
                var path = Path.Combine(SystemRoot, id + ".json");
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(t, JsonOpt), new UTF8Encoding(false));
                TemplateVerifier.Adopt(tmp, path);
                // Only ids that were written successfully are kept, so an entry that fails to
                // parse also causes its existing file to be deleted below.
                kept.Add(id);
                n++;
            }
            catch { /* 单份损坏跳过,其他继续 */ }
        }
        // 清掉中心之外的 .json
        foreach (var f in Directory.GetFiles(SystemRoot, "*.json"))
        {
            // Any .json not written in this batch is deleted, so an empty batch empties the
            // folder; a deletion that throws IOException leaves that file in place.
            if (!kept.Contains(Path.GetFileNameWithoutExtension(f)))
            {
                try { File.Delete(f); } catch (IOException) { }
            }
        }
        return n;
    }

    /// <summary>生成新的模板 ID(保存柜型/复制模板用)。</summary>
    public static string NewId() => "c" + Guid.NewGuid().ToString("N")[..10];

    public static bool Save(CabinetTemplate t, out string error)
    {
        error = "";
        // Builtin ids are refused before the id is checked, so a builtin template can only be
        // stored by first giving it a different id, as Import does.
        if (TemplateCatalog.IsBuiltin(t.Id)) { error = "内置模板不可覆盖,请另存为新模板"; return false; }
        if (string.IsNullOrWhiteSpace(t.Name)) { error = "模板需要一个名称"; return false; }
        // An empty or invalid id is replaced with NewId ("c" plus 10 hex digits) and written back
        // onto t, so the caller sees the id actually used.
        if (string.IsNullOrWhiteSpace(t.Id) || t.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) t.Id = NewId();
        if (CabinetFactory.Create(t, null, null, null, 0, 0, out var produceError) == null)
        { error = "模板无法产出几何产品:" + produceError; return false; }
        var report = TemplateBendTest.Run(t);
        if (!report.Ok || report.Cases == 0)
        { error = "模板未通过折弯灌测,不保存:" + (report.Failures.FirstOrDefault() ?? "未产出有效几何"); return false; }
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, t.Id + ".json");
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(t, JsonOpt), new UTF8Encoding(false));
        TemplateVerifier.Adopt(tmp, path);
        return true;
    }

    public static bool Delete(string id)
    {
        // Builtin or file-name-invalid ids are refused; false is also returned when no file
        // exists, so true means a file was actually removed.
        if (TemplateCatalog.IsBuiltin(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        var path = Path.Combine(Root, id + ".json");
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    /// <summary>导出为可分享的 JSON 字符串。</summary>
    public static string Export(CabinetTemplate t) => JsonSerializer.Serialize(t, JsonOpt);

    /// <summary>从 JSON 导入为一份新的用户模板(换新 ID,不覆盖对方;内置 ID 也会被换掉)。</summary>
    public static CabinetTemplate? Import(string json, out string error)
    {
        error = "";
        CabinetTemplate? t;
        try { t = JsonSerializer.Deserialize<CabinetTemplate>(json, JsonOpt); }
        catch (Exception ex) { error = "不是有效的模板 JSON:" + ex.Message; return null; }
        if (t == null) { error = "模板内容为空"; return null; }
        // Import always assigns a fresh id, so it never overwrites an existing or builtin
        // template; if Save fails, it returns null with Save's error.
        t.Id = NewId();
        return Save(t, out error) ? t : null;
    }

    /// <summary>**整体导出**本机每一份用户模板(id + JSON)。
    /// 目录没有或一份都没有就返回空集。
    /// **过滤掉内置 id 和非法文件名**,宽容过滤而非报错。</summary>
    public static List<(string id, string raw)> ExportAllUserRaw()
    {
        var list = new List<(string, string)>();
        if (!Directory.Exists(Root)) return list;
        foreach (var path in Directory.GetFiles(Root, "*.json").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var t = JsonSerializer.Deserialize<CabinetTemplate>(File.ReadAllText(path, Encoding.UTF8), JsonOpt);
                if (t == null || string.IsNullOrWhiteSpace(t.Id) || string.IsNullOrWhiteSpace(t.Name)) continue;
                // Builtin and file-name-invalid ids are dropped silently instead of failing the
                // export.
                if (TemplateCatalog.IsBuiltin(t.Id) || t.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
                // The parsed template is re-serialized, so the exported text is normalized by
                // JsonOpt rather than copied from the file's bytes.
                list.Add((t.Id, JsonSerializer.Serialize(t, JsonOpt)));
            }
            catch { /* 损坏文件跳过,其他继续 */ }
        }
        return list;
    }

    /// <summary>**整体替换**本机全部用户定义:
    /// 写入/更新 manifest 列出的每一份,删除本机有而 manifest 没列出的。
    /// 单份解析失败不影响其他;**跳过 id 与内置冲突或非法的条目**。
    /// 返回成功替换的份数。</summary>
    public static int ReplaceUserCache(IEnumerable<(string id, string raw)> entries)
    {
        Directory.CreateDirectory(Root);
        var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int n = 0;
        foreach (var (id, raw) in entries)
        {
            if (string.IsNullOrWhiteSpace(id) || TemplateCatalog.IsBuiltin(id)
                || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
            try
            {
                var t = JsonSerializer.Deserialize<CabinetTemplate>(raw, JsonOpt);
                if (t == null || string.IsNullOrWhiteSpace(t.Name)) continue;
                // The entry's id overrides any Id inside the JSON, so the file name and the stored
                // Id always agree.
                t.Id = id;
                var path = Path.Combine(Root, id + ".json");
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(t, JsonOpt), new UTF8Encoding(false));
                TemplateVerifier.Adopt(tmp, path);
                kept.Add(id);
                n++;
            }
            catch { /* 单份损坏跳过 */ }
        }
        // This mirrors the batch: user files not written in this call, including those for skipped
        // entries, are removed.
        foreach (var f in Directory.GetFiles(Root, "*.json"))
        {
            if (!kept.Contains(Path.GetFileNameWithoutExtension(f)))
            {
                try { File.Delete(f); } catch (IOException) { }
            }
        }
        return n;
    }
}
