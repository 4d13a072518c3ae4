using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using AppCore;
using Zennevio.Workbench.Core;

namespace Zennevio.Workbench.Admin;


public sealed class ModuleStore
{
    public const string Uncategorized = "未分类";

    public const string StylePayloadKind = "elvavio-style/1";

    public static readonly string[] DefaultCategories =
    {
        "系统模块", "户门", "室内门", "墙板", "踢脚线"
    };

    private static readonly Regex s_safeId =
        new(@"^[A-Za-z0-9_-]+$", RegexOptions.Compiled);

    private static string s_systemRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AdminSettings.AppDataFolder, "BuiltInModules");

    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AdminSettings.AppDataFolder, AdminSettings.ModuleLibraryFolder);

    public static string SystemRoot
    {
        get => s_systemRoot;
        set => s_systemRoot = value;
    }

    public string Root { get; }

    public bool IncludeSystem { get; }

    private readonly List<string> _skipped = new();

    public IReadOnlyList<string> Skipped => _skipped;

    public ModuleStore(string? root = null, bool? includeSystem = null)
    {
        Root = string.IsNullOrWhiteSpace(root) ? DefaultRoot : root;
        // The system library is merged only for the default root unless the caller says otherwise,
        // so a store opened on a snapshot or a test folder lists just its own files.
        IncludeSystem = includeSystem
            ?? (string.IsNullOrWhiteSpace(root) || string.Equals(Root, DefaultRoot, StringComparison.OrdinalIgnoreCase));
    }

    private static bool ValidAssetId(string id) => s_safeId.IsMatch(id);

    private static string ModuleFileName(string id) => id + ".dkm.json";

    // A module file is "<id>.dkm.json": both extensions are stripped to get the id.
    private static string ModuleIdFromPath(string path)
    {
        var name = Path.GetFileName(path);
        return name.EndsWith(".dkm.json", StringComparison.OrdinalIgnoreCase)
            ? name[..^".dkm.json".Length]
            : Path.GetFileNameWithoutExtension(name);
    }

    /// <summary>
    /// Lists modules (restricted to <paramref name="category"/> when given).
    /// Unreadable files are skipped rather than breaking the whole listing.
    /// </summary>
    public IReadOnlyList<ModuleItem> List(string? category = null)
    {
        // Skipped reports only the most recent List call, and only user-library problems;
        // system-library failures are dropped silently.
        _skipped.Clear();
        var list = new List<ModuleItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (IncludeSystem)
        {
            // System files are scanned first, so a user file with the same id is hidden by the
            // built-in one; Locate applies the same precedence.
            Collect(SystemRoot, system: true, report: false, list, seen);
        }
        Collect(Root, system: false, report: true, list, seen);

        var want = category == null ? null : NormalizeCategory(category);
        return list
            .Where(m => want == null || InCategory(m.Category, want))
            .OrderBy(m => EscapeCategory(m.Category), StringComparer.Ordinal)
            .ThenByDescending(m => m.IsSystem)
            .ThenBy(m => m.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Slash is swapped for \x1, which sorts below every printable character, so a parent category
    /// lists directly before its children; "a/b" sorts before "a-b" although '/' sorts after '-'.
    /// </summary>
    internal static string EscapeCategory(string category) => category.Replace('/', '\x1');

    private void Collect(
        string dir, bool system, bool report, List<ModuleItem> list, HashSet<string> seen)
    {
        if (!Directory.Exists(dir))
        {
            return;
        }
        string[] files;
        try
        {
            files = Directory.GetFiles(dir, "*.dkm.json", SearchOption.TopDirectoryOnly);
        }
        catch (Exception ex)
        {
            if (report)
            {
                _skipped.Add($"{dir}：{ex.Message}");
            }
            return;
        }
        foreach (var path in files.OrderBy(static p => p, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var file = ReadModuleFile(path);
                var id = ModuleIdFromPath(path);
                // When the id inside the file differs from the file name, the file name wins, but
                // only if it is itself a valid id; otherwise the file is rejected rather than
                // exposed under an unsafe identity.
                if (!string.Equals(file.Module.Id, id, StringComparison.Ordinal))
                {
                    if (!ValidAssetId(id))
                    {
                        throw new InvalidDataException("模块清单中的 ID 与安全的资产标识不兼容");
                    }
                    file.Module.Id = id; // the file name is the identity of record
                }
                file.Module.IsSystem = system;
                // The first occurrence of an id wins; the system library is scanned first.
                if (seen.Add(file.Module.Id))
                {
                    list.Add(file.Module);
                }
            }
            catch (Exception ex)
            {
                if (report)
                {
                    _skipped.Add($"{Path.GetFileName(path)}：{ex.Message}");
                }
            }
        }
    }

    /// <summary>Distinct categories currently in use, including every parent
    /// path of a slash-separated category, sorted.</summary>
    public IReadOnlyList<string> Categories()
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in List())
        {
            var parts = m.Category.Split('/');
            // Every prefix is added, so "a/b/c" yields "a", "a/b" and "a/b/c".
            for (int i = 1; i <= parts.Length; i++)
            {
                set.Add(string.Join("/", parts.Take(i)));
            }
        }
        // Sorting the escaped form keeps every parent path before its children, so "户门" precedes
        // "户门/木门".
        return set.OrderBy(EscapeCategory, StringComparer.Ordinal).ToList();
    }

    public ModuleItem? Get(string id)
    {
        var loc = Locate(id);
        if (loc is null)
        {
            return null;
        }
        try
        {
            var m = ReadModuleFile(loc.Value.FilePath).Module;
            m.IsSystem = loc.Value.IsSystem;
            return m;
        }
        catch
        {
            return null;
        }
    }

    public string? ReadPayload(string id)
    {
        var loc = Locate(id);
        if (loc is null)
        {
            return null;
        }
        try
        {
            return ReadModuleFile(loc.Value.FilePath).Payload;
        }
        catch
        {
            return null;
        }
    }

    public string? ReadThumbnail(string id)
    {
        var loc = Locate(id);
        if (loc is null)
        {
            return null;
        }
        try
        {
            return ReadModuleFile(loc.Value.FilePath).Thumbnail;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The raw <c>.dkm.json</c> text.</summary>
    public string? ReadRawFile(string id)
    {
        var loc = Locate(id);
        if (loc is null)
        {
            return null;
        }
        try
        {
            return File.ReadAllText(loc.Value.FilePath, Encoding.UTF8);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Saves a module and returns the stored item. When the id already exists
    /// the version is bumped, <see cref="ModuleItem.Created"/> is preserved
    /// and the previous version is archived into the hidden history folder.
    /// </summary>
    public ModuleItem Save(ModuleItem meta, string payload, string thumbnail = "")
    {
        var m = meta.Clone();
        m.Name = (m.Name ?? "").Trim();
        if (m.Name.Length == 0)
        {
            throw new ArgumentException(AdminResources.S("admin.module_name_empty"));
        }
        m.Category = NormalizeCategory(m.Category);

        var now = DateTime.Now;
        ModuleFile? existing = null;
        if (!string.IsNullOrEmpty(m.Id))
        {
            if (!ValidAssetId(m.Id))
            {
                throw new ArgumentException($"模块替换的 ID 与安全的资产标识不兼容：{m.Id}");
            }
            // Only the user library is consulted, so saving an id that exists only in the system
            // library creates a fresh user copy at version 1 with no history.
            var prev = UserPath(m.Id);
            if (File.Exists(prev))
            {
                // Unreadable old file → replace it instead of hard-failing, so a
                // corrupt module can always be fixed by re-saving it.
                try { existing = ReadModuleFile(prev); }
                catch { existing = null; }
            }
        }
        else
        {
            m.Id = NewId();
        }

        if (existing != null)
        {
            // The previous file is archived before it is overwritten; archiving failures are
            // swallowed so the save still proceeds.
            ArchiveHistory(existing);
            // The new version is always above both the stored and the requested one; stored 3 and
            // requested 5 give 6.
            m.Version = Math.Max(existing.Module.Version, m.Version) + 1;
            // A default Created on the stored file is replaced by now rather than kept as the
            // minimum date.
            m.Created = existing.Module.Created == default ? now : existing.Module.Created;
            // An empty thumbnail means "keep the current one".
            if (string.IsNullOrEmpty(thumbnail))
            {
                thumbnail = existing.Thumbnail;
            }
        }
        else
        {
            m.Version = Math.Max(1, m.Version);
            if (m.Created == default)
            {
                m.Created = now;
            }
        }
        m.Updated = now;

        WriteAtomic(new ModuleFile
        {
            Module = m,
            Payload = payload ?? "",
            Thumbnail = thumbnail ?? ""
        });
        // Re-reading returns the item as normalized by ReadModuleFile; if the freshly written file
        // is hidden by a system module of the same id, Get returns that system item instead.
        return Get(m.Id) ?? m;
    }

    /// <summary>
    /// Saves a new version of an existing module with a fresh payload (and
    /// optional refreshed dimensions). The id and
    /// <see cref="ModuleItem.Created"/> are preserved; the previous version is
    /// archived into history.
    /// </summary>
    public ModuleItem NewVersion(
        string id, string payload, double? width = null, double? depth = null, double? height = null)
    {
        // Get may return a system module, but Save always writes into the user library, so a new
        // version of a system module becomes a user copy.
        var m = Get(id) ?? throw new FileNotFoundException(AdminResources.S("admin.module_not_found"));
        if (width is { } w) m.Width = w;
        if (depth is { } d) m.Depth = d;
        if (height is { } h) m.Height = h;
        return Save(m, payload); // empty thumbnail keeps existing
    }

    /// <summary>Edits name/category/description/author on the stored module
    /// file in place (id, version, created and payload are untouched; no
    /// history snapshot — content did not change).</summary>
    public ModuleItem UpdateInfo(ModuleItem meta)
    {
        // UpdateInfo edits only user-library files; a system-only id fails here even though Rename
        // and Move found it through Get.
        var file = UserPath(meta.Id);
        if (file == null)
        {
            throw new ArgumentException(AdminResources.S("admin.module_not_found"));
        }
        if (!File.Exists(file))
        {
            throw new FileNotFoundException(AdminResources.S("admin.module_not_found"));
        }
        var existing = ReadModuleFile(file);
        var name = (meta.Name ?? "").Trim();
        if (name.Length == 0)
        {
            throw new ArgumentException(AdminResources.S("admin.module_name_empty"));
        }
        existing.Module.Name = name;
        existing.Module.Category = NormalizeCategory(meta.Category);
        existing.Module.Description = meta.Description ?? "";
        existing.Module.Author = meta.Author ?? "";
        existing.Module.Updated = DateTime.Now;
        WriteAtomic(existing);
        return existing.Module;
    }

    public ModuleItem Rename(string id, string newName)
    {
        var m = Get(id) ?? throw new FileNotFoundException(AdminResources.S("admin.module_not_found"));
        m.Name = newName;
        return UpdateInfo(m);
    }

    public ModuleItem Move(string id, string category)
    {
        var m = Get(id) ?? throw new FileNotFoundException(AdminResources.S("admin.module_not_found"));
        m.Category = category;
        return UpdateInfo(m);
    }

    private string Trash => Path.Combine(Root, ".trash");

    /// <summary>Deletion is a move into the hidden trash folder (recoverable).</summary>
    public bool Delete(string id)
    {
        var path = UserPath(id);
        if (path == null || !File.Exists(path))
        {
            return false;
        }
        Directory.CreateDirectory(Trash);
        // A sortable UTC timestamp plus a GUID keeps the name both sortable and
        // collision-free; ids cannot contain the "." delimiter, so the entry
        // name remains parseable on restore.
        var stamp = $"{DateTime.UtcNow:yyyyMMdd'T'HHmmssfff'Z'}.{Guid.NewGuid():N}.{id}.dkm.json";
        File.Move(path, Path.Combine(Trash, stamp));
        return true;
    }

    /// <summary>
    /// Entry names stored in the trash, newest first. Names that do not follow
    /// the trash naming scheme are ignored.
    /// </summary>
    public string[] DeletedEntries()
    {
        if (!Directory.Exists(Trash))
        {
            return Array.Empty<string>();
        }
        return Directory.GetFiles(Trash, "*.dkm.json")
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(static n => DeletedEntryPattern.IsMatch(n))
            .OrderByDescending(static n => n, StringComparer.Ordinal)
            .ToArray();
    }

    private static readonly Regex DeletedEntryPattern =
        new(@"^\d{8}T\d{9}Z\.[0-9a-f]{32}\.[A-Za-z0-9_-]+\.dkm\.json$",
            RegexOptions.Compiled);

    /// <summary>
    /// Restores a trashed module back into the user library.
    /// <paramref name="entry"/> must follow the <see cref="DeletedEntries"/>
    /// naming scheme; other names are rejected before any path is built.
    /// </summary>
    public string RestoreDeleted(string entry)
    {
        if (!DeletedEntryPattern.IsMatch(entry))
        {
            throw new ArgumentException(AdminResources.S("admin.module_not_restorable"));
        }
        // The pattern guarantees exactly three dot-separated fields before ".dkm.json" and ids
        // cannot contain '.', so index 2 is always the id.
        var id = entry.Split('.')[2]; // {ts}.{guid32}.{id}.dkm.json
        var target = UserPath(id);
        // Restoring never overwrites: if a module with the same id was saved after the deletion,
        // restore fails and the entry stays in the trash.
        if (File.Exists(target))
        {
            throw new IOException(AdminResources.S("admin.module_restore_exists"));
        }
        File.Move(Path.Combine(Trash, entry), target);
        return id;
    }

    /// <summary>Backup export: copies one module file to a chosen path.</summary>
    public void Export(string id, string targetPath)
    {
        var loc = Locate(id)
            ?? throw new FileNotFoundException(AdminResources.S("admin.module_not_found"));
        WriteAtomic(targetPath, ReadModuleFile(loc.FilePath));
    }

    /// <summary>
    /// Saves a module into the system library and returns the stored item
    /// together with the written envelope JSON. When the id already exists the
    /// version is bumped and <see cref="ModuleItem.Created"/> is preserved.
    /// </summary>
    public (ModuleItem Item, string Json) SaveSystem(ModuleItem meta, string payload, string thumbnail = "")
    {
        // This mirrors Save, except that no history is archived and an id may be
        // blank-but-whitespace before a new one is assigned.
        var m = meta.Clone();
        m.Name = (m.Name ?? "").Trim();
        if (m.Name.Length == 0)
        {
            throw new ArgumentException(AdminResources.S("admin.module_name_empty"));
        }
        m.Category = NormalizeCategory(m.Category);
        if (string.IsNullOrWhiteSpace(m.Id))
        {
            m.Id = NewId();
        }
        if (!ValidAssetId(m.Id))
        {
            throw new ArgumentException($"模块替换的 ID 与安全的资产标识不兼容：{m.Id}");
        }

        var now = DateTime.Now;
        var path = SystemPath(m.Id)!;
        if (File.Exists(path))
        {
            try
            {
                var existing = ReadModuleFile(path);
                m.Version = Math.Max(existing.Module.Version, m.Version) + 1;
                m.Created = existing.Module.Created == default ? now : existing.Module.Created;
                if (string.IsNullOrEmpty(thumbnail))
                {
                    thumbnail = existing.Thumbnail;
                }
            }
            catch
            {
                m.Version = Math.Max(1, m.Version);
                if (m.Created == default)
                {
                    m.Created = now;
                }
            }
        }
        else
        {
            m.Version = Math.Max(1, m.Version);
            if (m.Created == default)
            {
                m.Created = now;
            }
        }
        m.Updated = now;

        var file = new ModuleFile
        {
            Module = m,
            Payload = payload ?? "",
            Thumbnail = thumbnail ?? ""
        };
        WriteAtomic(path, file);
        // The JSON is serialized again from the same object, so it matches what was written,
        // except that IsSystem and FilePath are set afterwards.
        var json = JsonSerializer.Serialize(file, AdminSettings.JsonOptions);
        m.IsSystem = true;
        m.FilePath = path;
        return (m, json);
    }

    /// <summary>Deletes a module file from the system library.</summary>
    public bool DeleteSystem(string id)
    {
        var path = SystemPath(id);
        if (path == null || !File.Exists(path))
        {
            return false;
        }
        File.Delete(path);
        return true;
    }

    /// <summary>
    /// Replaces the whole SYSTEM library from the given entries. Entries are
    /// raw module-file JSON; each is parsed first, then the directory is
    /// rewritten so removed modules do not linger.
    /// </summary>
    /// <returns>Number of modules written.</returns>
    public static int ReplaceSystemCache(IEnumerable<(string Id, int Version, string Json)> entries)
    {
        Directory.CreateDirectory(SystemRoot);
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int written = 0;
        foreach (var (id, version, json) in entries)
        {
            if (string.IsNullOrWhiteSpace(id) || !ValidAssetId(id))
            {
                continue;
            }
            try
            {
                var file = JsonSerializer.Deserialize<ModuleFile>(json, AdminSettings.JsonOptions);
                if (file?.Module == null || string.IsNullOrWhiteSpace(file.Module.Name))
                {
                    continue;
                }
                file.Module.Id = id; // file name is the identity of record
                // The entry's version never lowers the version recorded inside the JSON; the
                // larger of the two is kept.
                file.Module.Version = Math.Max(file.Module.Version, version);
                WriteAtomic(Path.Combine(SystemRoot, id + ".dkm.json"), file);
                keep.Add(id);
                written++;
            }
            catch
            {
                // Skip unreadable entries; listing skips them too.
            }
        }
        // Remove SYSTEM module files that were not in the given set.
        foreach (var path in Directory.GetFiles(SystemRoot, "*.dkm.json"))
        {
            var existingId = ModuleIdFromPath(path);
            if (!keep.Contains(existingId))
            {
                // Only IOException is ignored; an access-denied failure propagates and leaves the
                // library partly replaced.
                try { File.Delete(path); }
                catch (IOException) { }
            }
        }
        return written;
    }

    /// <summary>
    /// Raw envelope JSON for every user-library module file (for rollback
    /// snapshots). Skips unreadable files.
    /// </summary>
    public List<(string Id, string Json)> ExportAllUserRaw()
    {
        var list = new List<(string, string)>();
        if (!Directory.Exists(Root))
        {
            return list;
        }
        foreach (var path in Directory.GetFiles(Root, "*.dkm.json", SearchOption.TopDirectoryOnly)
                     .OrderBy(static p => p, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var file = ReadModuleFile(path);
                var id = ModuleIdFromPath(path);
                if (!ValidAssetId(id))
                {
                    continue;
                }
                file.Module.Id = id;
                list.Add((id, JsonSerializer.Serialize(file, AdminSettings.JsonOptions)));
            }
            catch
            {
            }
        }
        return list;
    }

    /// <summary>
    /// Replaces the user library with the given envelope JSON set (rollback
    /// restore). Writes/overwrites listed ids and removes user module files not
    /// in the set.
    /// </summary>
    public int ReplaceUserCache(IEnumerable<(string Id, string Json)> entries)
    {
        Directory.CreateDirectory(Root);
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int written = 0;
        foreach (var (id, json) in entries)
        {
            if (string.IsNullOrWhiteSpace(id) || !ValidAssetId(id))
            {
                continue;
            }
            try
            {
                var file = JsonSerializer.Deserialize<ModuleFile>(json, AdminSettings.JsonOptions);
                if (file?.Module == null || string.IsNullOrWhiteSpace(file.Module.Name))
                {
                    continue;
                }
                file.Module.Id = id;
                WriteAtomic(Path.Combine(Root, id + ".dkm.json"), file);
                keep.Add(id);
                written++;
            }
            catch
            {
            }
        }
        // Files whose entries failed to parse are removed too, so a bad snapshot entry loses that
        // module rather than keeping the current copy.
        foreach (var path in Directory.GetFiles(Root, "*.dkm.json", SearchOption.TopDirectoryOnly))
        {
            var id = ModuleIdFromPath(path);
            if (!keep.Contains(id))
            {
                try { File.Delete(path); }
                catch (IOException) { }
            }
        }
        return written;
    }

    /// <summary>Custom import: parses one module file (validated like the
    /// scanner), assigns a new id if the file-side identity is unusable or
    /// already taken, and writes it into the user library.</summary>
    public ModuleItem Import(string sourcePath)
    {
        var file = ReadModuleFile(sourcePath);
        var m = file.Module;
        // Reject traversal/unsafe / non-strict ids like every other load path.
        if (!ValidAssetId(m.Id) || File.Exists(UserPath(m.Id)))
        {
            m.Id = NewId();
        }
        m.Category = NormalizeCategory(m.Category);
        if (m.Created == default)
        {
            m.Created = DateTime.Now;
        }
        if (m.Updated == default)
        {
            m.Updated = m.Created;
        }
        // Import keeps the file's version and payload as is and writes only into the user library;
        // no history is archived.
        WriteAtomic(file);
        return Get(m.Id) ?? m;
    }

    /// <summary>History snapshot file names for a module, newest first.
    /// <paramref name="id"/> must not contain glob metacharacters.</summary>
    public IReadOnlyList<string> History(string id)
    {
        var dir = Path.Combine(Root, ".history");
        // The id is validated before it becomes part of a search pattern, so '*' or '?' cannot
        // widen the match.
        if (!ValidAssetId(id ?? "") || !Directory.Exists(dir))
        {
            return Array.Empty<string>();
        }
        // The pattern "id.v*" also matches longer ids that start with "id.v", but valid ids
        // contain no '.', so no other module's history is included.
        return Directory.GetFiles(dir, id + ".v*.dkm.json")
            .OrderByDescending(static p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Normalizes a category into a slash-separated virtual path. Each segment
    /// is trimmed; empty input or empty/whitespace-only segments (including
    /// leading/trailing slash-only) fall back to <see cref="Uncategorized"/>.
    /// </summary>
    public static string NormalizeCategory(string? category)
    {
        // Backslashes are treated as separators, so "户门\\木门 " becomes "户门/木门"; "/ /" becomes
        // Uncategorized.
        var parts = (category ?? "")
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(static s => s.Trim())
            .Where(static s => s.Length > 0)
            .ToArray();
        return parts.Length == 0 ? Uncategorized : string.Join("/", parts);
    }

    /// <summary>
    /// The "/" suffix stops "户门" from matching "户门2"; both arguments are expected to be normalized
    /// already.
    /// </summary>
    public static bool InCategory(string itemCategory, string category) =>
        string.Equals(itemCategory, category, StringComparison.Ordinal) ||
        itemCategory.StartsWith(category + "/", StringComparison.Ordinal);

    // ---------------------------------------------------------------- core

    private static string NewId() => Guid.NewGuid().ToString("N");

    private string? UserPath(string id)
    {
        if (id == null || !ValidAssetId(id))
        {
            return null;
        }
        return Path.Combine(Root, ModuleFileName(id));
    }

    private static string? SystemPath(string id)
    {
        if (id == null || !ValidAssetId(id))
        {
            return null;
        }
        return Path.Combine(SystemRoot, ModuleFileName(id));
    }

    private (string FilePath, bool IsSystem)? Locate(string id)
    {
        if (IncludeSystem)
        {
            var sys = SystemPath(id);
            if (sys != null && File.Exists(sys))
            {
                return (sys, true);
            }
        }
        var user = UserPath(id);
        if (user != null && File.Exists(user))
        {
            return (user, false);
        }
        return null;
    }

    private static ModuleFile ReadModuleFile(string path)
    {
        string text;
        try { text = File.ReadAllText(path, Encoding.UTF8); }
        catch (Exception ex) { throw new IOException(AdminResources.S("admin.module_read_failed") + ex.Message); }
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidDataException(AdminResources.S("admin.module_file_empty"));
        }
        ModuleFile? file;
        try
        {
            file = JsonSerializer.Deserialize<ModuleFile>(text, AdminSettings.JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(AdminResources.S("admin.module_parse_failed") + ex.Message);
        }
        if (file?.Module == null)
        {
            throw new InvalidDataException(AdminResources.S("admin.module_not_found_in_file"));
        }
        // A higher format number is refused rather than read partially, so a newer writer's files
        // are never rewritten with fields lost.
        if (file.Format > 1)
        {
            throw new InvalidDataException($"模块文件格式 {file.Format} 新于 ZennevioWorkbenchAdmin，请更新程序");
        }
        var m = file.Module;
        if (string.IsNullOrWhiteSpace(m.Name))
        {
            throw new InvalidDataException(AdminResources.S("admin.module_name_empty"));
        }
        // Only an empty id falls back to the file name; Collect later overrides any mismatch.
        if (string.IsNullOrEmpty(m.Id))
        {
            // Fall back to the file name stem so the item is still addressable.
            m.Id = ModuleIdFromPath(path);
        }
        m.Name = m.Name.Trim();
        m.Category = NormalizeCategory(m.Category);
        m.Description ??= "";
        m.Author ??= "";
        m.PayloadKind ??= "";
        // Versions below 1, including a missing version that reads as 0, are raised to 1 so that
        // version arithmetic elsewhere starts from 1.
        if (m.Version < 1)
        {
            m.Version = 1;
        }
        file.Payload ??= "";
        file.Thumbnail ??= "";
        m.FilePath = path;
        return file;
    }

    /// <summary>Atomic write: temp file, then a move over the destination,
    /// UTF-8 without BOM.</summary>
    private static void WriteAtomic(string path, ModuleFile file)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // The temp file sits beside the target, so the final move stays on the same volume; it
        // does not end in ".dkm.json", so a leftover temp file is never listed as a module.
        var temp = path + ".sujxtmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(file, AdminSettings.JsonOptions),
            new UTF8Encoding(false));
        CoreHelpers.MoveFile(temp, path);
    }

    /// <summary>Writes the module file into the user library root.</summary>
    private void WriteAtomic(ModuleFile file) =>
        WriteAtomic(Path.Combine(Root, file.Module.Id + ".dkm.json"), file);

    /// <summary>Keeps the previous on-disk version in the hidden history folder.</summary>
    private void ArchiveHistory(ModuleFile previous)
    {
        try
        {
            var dir = Path.Combine(Root, ".history");
            Directory.CreateDirectory(dir);
            // The version is zero-padded to four digits so that History's ordinal descending sort
            // lists newest first; version 12 becomes "v0012", which sorts after "v0009". Versions
            // above 9999 break that ordering.
            var file = $"{previous.Module.Id}.v{previous.Module.Version:0000}.dkm.json";
            WriteAtomic(Path.Combine(dir, file), previous);
        }
        catch
        {
            // History is best-effort; never let it break the actual save.
        }
    }
}
