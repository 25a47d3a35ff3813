/*
 * Manages each app's effect data on disk. It resolves the root directory, moving an older sibling
 * "apps" folder into place, indexes effect files by uuid, lets user copies override them, and
 * installs or removes packages. The root lives in one static field, so SetAppsRoot redirects every
 * path helper at once. Effects sit under AppsRoot/{appId}/eff, customize.info in AppsRoot/{appId},
 * and user copies in a "custom" folder beside AppsRoot. CollectEffectFilePaths is the index that
 * LoadApp and StartCustomizeEffect read. Installs download and MD5-check a package, extract it
 * with ModFs to a temporary folder, copy files out, and delete the temporaries in finally blocks.
 */
using System.Collections.Concurrent;
using FlatSharp;
using IxreZa;
using IxreZa.ModPack;
using IxreZa.Utils;

namespace QuabeVik.Daemon.Effects;

/// <summary>服务端效果库:按 appId 加载效果素材(自定义优先)。
/// 素材结构:
///   素材↔data/apps/{appId}/eff/*.eff_asset
///   custom↔data/custom/{appId}/*.eff_asset(用户自定义副本,原素材不动)
///   customize.info↔apps/{appId}/customize.info(自定义记录)</summary>
public static class EffectLibrary
{
    /// <summary>
    /// Runs once at type initialisation, so the legacy folder move can happen on first use of any
    /// member. Both this and SetAppsRoot always assign a non-null path, which the null-forgiving
    /// AppsRoot relies on.
    /// </summary>
    private static string? _appsRoot = InitAppsRoot();

    /// <summary>
    /// Read by GetInstalledModFiles only when quabevik.info lists no ModFiles; written by
    /// InstallModFromUrlAsync with paths relative to the game folder.
    /// </summary>
    private const string ModFilesManifest = "installed-mod-files.txt"; // 旧版安装记录(仅用于迁移/兜底卸载)

    /// <summary>默认工作目录:%LocalAppData%/quabevik/data。可通过 SetAppsRoot 指定其它工作目录。</summary>
    private static string DefaultAppsRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "quabevik", "data");

    /// <summary>当前生效的效果库根目录(可由 SetAppsRoot 覆盖)。</summary>
    public static string AppsRoot => _appsRoot!;

    private static string? InitAppsRoot()
    {
        string root = DefaultAppsRoot;
        // A failed migration is logged and swallowed, so the default root is returned either way.
        MigrateLegacyAppsFolder(root);
        return root;
    }

    /// <summary>旧目录兼容迁移:data 不存在而同级的 apps 存在时,把 apps 整体移动为 data。</summary>
    private static void MigrateLegacyAppsFolder(string dataRoot)
    {
        try
        {
            string? parent = Path.GetDirectoryName(dataRoot);
            if (parent == null) return;
            string legacy = Path.Combine(parent, "apps");
            // The move happens only when the new folder is absent, so an existing data folder is
            // never overwritten or merged.
            if (!Directory.Exists(dataRoot) && Directory.Exists(legacy))
            {
                Directory.Move(legacy, dataRoot);
                Console.WriteLine($"[效果库] 目录结构对齐 Windows 版(apps → data): {legacy} → {dataRoot}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[效果库] apps → data 迁移失败,继续用旧目录: {ex.Message}");
        }
    }

    /// <summary>设置效果库根目录 = workspaceRoot/data(为空则用默认路径),并顺带迁移旧目录。
    /// 失败回退默认路径。</summary>
    public static void SetAppsRoot(string? workspaceRoot)
    {
        // Example: workspace "W" gives root "W/data"; a null, empty or whitespace argument uses
        // the default path.
        string root = string.IsNullOrWhiteSpace(workspaceRoot)
            ? DefaultAppsRoot : Path.Combine(workspaceRoot, "data");
        try
        {
            MigrateLegacyAppsFolder(root);
            // The root switches only after the directory exists. If either step throws, the
            // default path is used without being created here.
            Directory.CreateDirectory(root);
            _appsRoot = root;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[效果库] 设置工作目录失败,回退默认路径: {ex.Message}");
            _appsRoot = DefaultAppsRoot;
        }
    }

    /// <summary>素材↔data/apps/{appId}</summary>
    public static string AppDir(string appId) => Path.Combine(AppsRoot, appId);
    public static string AppEffectDir(string appId) => Path.Combine(AppsRoot, appId, "eff");
    /// <summary>custom↔data/custom/{appId}/</summary>
    private static string CustomRoot => Path.Combine(Path.GetDirectoryName(AppsRoot)!, "custom");
    /// <summary>
    /// CustomRoot is the parent of AppsRoot plus "custom", so root W/data puts copies for app "a"
    /// in W/custom/a, outside the app folder.
    /// </summary>
    private static string CustomAppDir(string appId) => Path.Combine(CustomRoot, appId);
    /// <summary>
    /// Stored inside the app folder, so UninstallApp's recursive delete removes it as well.
    /// </summary>
    private static string CustomizeInfoPath(string appId) => Path.Combine(AppDir(appId), "customize.info");

    /// <summary>当前素材已安装的 Mod 版本号(quabevik.info 的 ModVersion);无 Mod 或无素材返回 -1。</summary>
    public static int GetInstalledModVersion(string appId)
    {
        string info = Path.Combine(AppDir(appId), "quabevik.info");
        if (!File.Exists(info)) return -1;
        // A missing file, a null parse result, a null version or a parse exception all map to -1.
        try { return DataUtils.LoadAppEffectInfo(info)?.ModVersion ?? -1; }
        catch { return -1; }
    }

    /// <summary>卸载某游戏的素材(整个 apps/{appId}):先把它往游戏目录里放过的 Mod 文件清掉(按记录逐个删),
    /// 再删素材目录。gamePath 可为空 —— 清 Mod 被跳过但素材照删。返回是否确实删掉了素材。</summary>
    public static bool UninstallApp(string appId, string? gamePath = null)
    {
        string appDir = AppDir(appId);
        if (!Directory.Exists(appDir)) return false;
        // Must run before the delete below, because the list of placed files is read from inside
        // this folder.
        CleanGameModFiles(appDir, gamePath);
        // This delete is not wrapped in try, so a failure here propagates and the custom folder is
        // left in place.
        Directory.Delete(appDir, recursive: true);
        // custom 随素材一并清掉,避免留下孤儿自定义
        string customDir = CustomAppDir(appId);
        if (Directory.Exists(customDir))
        {
            try { Directory.Delete(customDir, recursive: true); } catch { /* custom 残留不影响索引,吞掉 */ }
        }
        return true;
    }

    /// <summary>把这个素材往游戏目录里放过的 Mod 文件按记录卸掉。</summary>
    private static void CleanGameModFiles(string appDir, string? gamePath)
    {
        if (string.IsNullOrEmpty(gamePath) || !Directory.Exists(gamePath)) return;
        string gameRoot = Path.GetFullPath(gamePath);
        foreach (string rel in GetInstalledModFiles(appDir))
        {
            if (string.IsNullOrWhiteSpace(rel)) continue;
            try
            {
                string relNative = rel.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                // Separators are normalised first so a record written with either slash resolves
                // on this platform; GetFullPath also collapses ".." segments.
                string p = Path.GetFullPath(Path.Combine(gameRoot, relNative));
                // Entries that resolve outside the game folder, such as "../x" or an absolute
                // path, are skipped. Only files are deleted; folders emptied by this stay behind.
                if (!IsUnderDirectory(gameRoot, p)) continue;
                if (File.Exists(p)) File.Delete(p);
            }
            catch { /* 单个文件卸不掉(被游戏占用等)不拖垮整个卸载 */ }
        }
    }

    /// <summary>fullPath 是否位于 baseFull 目录之内(不含目录本身)。</summary>
    private static bool IsUnderDirectory(string baseFull, string fullPath)
    {
        // Example: base /g with path /g/a/b gives "a/b", so true; /g itself gives "." and /x gives
        // "../x", so false. A path on another root comes back rooted and is rejected by
        // IsPathRooted.
        string relative = Path.GetRelativePath(baseFull, fullPath);
        return relative != "."
            && relative != ".."
            && !Path.IsPathRooted(relative)
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>素材里记录的"往游戏目录放过的 Mod 文件"相对路径清单。
    /// 优先读素材 quabevik.info 的 ModFiles;
    /// 兜底兼容旧版:素材目录下的 installed-mod-files.txt。</summary>
    private static IEnumerable<string> GetInstalledModFiles(string appDir)
    {
        try
        {
            var listed = DataUtils.LoadAppEffectInfo(Path.Combine(appDir, "quabevik.info"))?.ModFiles;
            // A missing, empty or unreadable list falls through to the text manifest; if that is
            // missing too, nothing is returned.
            if (listed is { Count: > 0 }) return listed;
        }
        catch { /* 读不到/解析失败 → 落到旧清单兜底 */ }
        string manifest = Path.Combine(appDir, ModFilesManifest);
        return !File.Exists(manifest) ? Enumerable.Empty<string>() : File.ReadAllLines(manifest);
    }

    /// <summary>扫描某游戏素材 eff/,按 uuid 索引效果文件路径;customize.info 中的记录优先。</summary>
    private static Dictionary<string, string> CollectEffectFilePaths(string appId)
    {
        var map = new Dictionary<string, string>();
        string dir = AppEffectDir(appId);
        if (Directory.Exists(dir))
        {
            // 同时兼容扩展名 .eff
            foreach (var file in Directory.EnumerateFiles(dir)
                .Where(f => f.EndsWith(".eff_asset", StringComparison.OrdinalIgnoreCase)
                         || f.EndsWith(".eff", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    // Each file is parsed only to read its Uuid; when two files share a uuid, the
                    // one enumerated later wins.
                    Eff_EffectObject? eff = DataUtils.LoadEffectObject(file);
                    // Files with a null Uuid are skipped without a message.
                    if (eff?.Uuid != null) map[eff.Uuid] = file;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[效果库] 解析失败 {Path.GetFileName(file)}: {ex.Message}");
                }
            }
        }

        // 自定义优先:customize.info 中的记录覆盖素材平铺区
        string ci = CustomizeInfoPath(appId);
        if (File.Exists(ci))
        {
            try
            {
                // An entry replaces the scanned path only when its own Path exists, so a deleted
                // custom copy falls back to the original file. A parse failure is logged and the
                // scanned map is returned unchanged.
                var list = AppCustomize_Game.Serializer.Parse(File.ReadAllBytes(ci)).EffectList;
                foreach (var ce in list ?? Enumerable.Empty<AppCustomize_Effect>())
                    if (ce.Uuid != null && ce.Path != null && File.Exists(ce.Path))
                        map[ce.Uuid] = ce.Path;
            }
            catch (Exception ex) { Console.WriteLine($"[效果库] 读取 customize.info 失败 {appId}: {ex.Message}"); }
        }

        return map;
    }

    /// <summary>加载某游戏的全部效果(自定义优先):uuid 相同则自定义版本胜出。</summary>
    public static List<EffectObject> LoadApp(string appId)
    {
        var effects = new List<EffectObject>();
        // Each file is parsed a second time here; files that fail now are logged and skipped, so
        // the logged count can be lower than the index size.
        foreach (var file in CollectEffectFilePaths(appId).Values)
        {
            try
            {
                Eff_EffectObject? eff = DataUtils.LoadEffectObject(file);
                if (eff == null) continue;
                effects.Add(Map(eff));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[效果库] 解析失败 {Path.GetFileName(file)}: {ex.Message}");
            }
        }
        Console.WriteLine($"[效果库] {appId}: 加载 {effects.Count} 个效果");
        return effects;
    }

    /// <summary>开始自定义效果:把素材文件复制一份到 custom/{appId}/,
    /// 写入 customize.info 指向它。原素材不改动。
    /// 返回 custom 文件路径;目标 uuid 不存在返回 null。</summary>
    public static string? StartCustomizeEffect(string appId, string uuid)
    {
        // Returns null before creating any folder when the uuid is not indexed or its file has
        // gone.
        if (!CollectEffectFilePaths(appId).TryGetValue(uuid, out string? sourcePath) || !File.Exists(sourcePath))
            return null;
        try
        {
            string dir = CustomAppDir(appId);
            Directory.CreateDirectory(dir);
            string customPath = Path.Combine(dir, Path.GetFileName(sourcePath));
            // If the uuid is already customised, the index points at the custom copy, so source
            // and destination are the same path and the copy is skipped. The comparison is ordinal
            // and case-sensitive.
            if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(customPath), StringComparison.Ordinal))
                File.Copy(sourcePath, customPath, overwrite: true);
            // Runs only after the copy succeeds, since a copy exception jumps to the catch before
            // the record is written.
            UpdateCustomizeInfo(appId, uuid, customPath);
            return customPath;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[效果库] 开始自定义效果失败 {appId}/{uuid}: {ex.Message}");
            return null;
        }
    }

    /// <summary>恢复默认:移除 customize.info 中该 uuid 的记录(记录清空则删除该文件);
    /// custom/{appId} 下的副本文件保留。无记录返回 false。</summary>
    public static bool RevertEffect(string appId, string uuid)
    {
        string ciPath = CustomizeInfoPath(appId);
        if (!File.Exists(ciPath)) return false;
        try
        {
            var files = AppCustomize_Game.Serializer.Parse(File.ReadAllBytes(ciPath))
                                            .EffectList?.ToList() ?? new List<AppCustomize_Effect>();
            // Removes every record with this uuid; if none were removed, the file is left
            // untouched.
            if (files.RemoveAll(e => e.Uuid == uuid) == 0) return false;
            // An emptied list deletes the file instead of writing an empty record; the copy under
            // custom stays on disk.
            if (files.Count == 0)
            {
                File.Delete(ciPath);
            }
            else
            {
                var custom = new AppCustomize_Game { Appid = appId, EffectList = files };
                SaveCustomizeInfo(ciPath, custom);
            }
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[效果库] 恢复默认失败 {appId}/{uuid}: {ex.Message}");
            return false;
        }
    }

    /// <summary>该 uuid 当前是否已自定义(customize.info 中存在记录)。</summary>
    public static bool IsEffectCustomized(string appId, string uuid)
    {
        string ciPath = CustomizeInfoPath(appId);
        if (!File.Exists(ciPath)) return false;
        try
        {
            var files = AppCustomize_Game.Serializer.Parse(File.ReadAllBytes(ciPath)).EffectList;
            // Only the record is checked, not whether its path exists, so this can be true while
            // CollectEffectFilePaths falls back to the original.
            return (files ?? Enumerable.Empty<AppCustomize_Effect>()).Any(e => e.Uuid == uuid);
        }
        catch { return false; }
    }

    private static void UpdateCustomizeInfo(string appId, string uuid, string customPath)
    {
        string ciPath = CustomizeInfoPath(appId);
        AppCustomize_Game custom;
        if (File.Exists(ciPath))
        {
            // An unreadable file is replaced by a fresh record, which drops any entries it held.
            try { custom = AppCustomize_Game.Serializer.Parse(File.ReadAllBytes(ciPath)); }
            catch { custom = new AppCustomize_Game { Appid = appId, EffectList = new List<AppCustomize_Effect>() }; }
        }
        else
        {
            custom = new AppCustomize_Game { Appid = appId, EffectList = new List<AppCustomize_Effect>() };
        }
        // Removes any existing record for this uuid before adding the new one, so each uuid
        // appears once.
        var files = (custom.EffectList ?? new List<AppCustomize_Effect>()).Where(e => e.Uuid != uuid).ToList();
        files.Add(new AppCustomize_Effect { Uuid = uuid, Path = customPath, Name = string.Empty, Author = string.Empty });
        SaveCustomizeInfo(ciPath, new AppCustomize_Game { Appid = appId, EffectList = files });
    }

    private static void SaveCustomizeInfo(string path, AppCustomize_Game custom)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // GetMaxSize gives an upper bound for the buffer; Write returns the bytes actually used,
        // and only that prefix is saved.
        int max = AppCustomize_Game.Serializer.GetMaxSize(custom);
        byte[] buffer = new byte[max];
        int written = AppCustomize_Game.Serializer.Write(buffer, custom);
        File.WriteAllBytes(path, buffer.AsSpan(0, written).ToArray());
    }

    /// <summary>安装素材 bundle → 解压后全部文件平铺进 data/apps/{appId}/eff/。返回处理文件数。</summary>
    public static int InstallBundle(string appId, string bundlePath)
    {
        // The GUID folder name keeps concurrent installs apart; the finally block removes the
        // folder even when reading or extracting throws.
        string tempDir = Path.Combine(Path.GetTempPath(), $"quabevik-eff-{Guid.NewGuid():N}");
        try
        {
            var fs = new ModFs();
            fs.Read(bundlePath);
            fs.ExtractToDirectory(Directory.CreateDirectory(tempDir).FullName);

            string destEff = AppEffectDir(appId);   // 素材平铺区:data/apps/{appId}/eff
            Directory.CreateDirectory(destEff);

            int count = 0;
            // Subfolders are flattened by file name, so two bundle files with the same name
            // overwrite each other in eff, and both still add to count. Existing eff files with
            // other names are kept.
            foreach (var file in Directory.EnumerateFiles(tempDir, "*", SearchOption.AllDirectories))
            {
                // bundle 内所有文件(不论子目录)直接平铺到 data/apps/{appId}/eff
                File.Copy(file, Path.Combine(destEff, Path.GetFileName(file)), overwrite: true);
                count++;
            }
            return count;
        }
        finally
        {
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true);
        }
    }

    /// <summary>从 URL 下载 bundle(MD5 校验)再 InstallBundle。返回处理文件数。</summary>
    public static async Task<int> InstallBundleFromUrlAsync(string appId, string url, string md5)
    {
        // Throws before installing when the checksum differs; an empty md5 skips the check.
        string tmp = await DownloadToTempAsync(url, md5);
        // The downloaded file is deleted whether the install succeeds or throws.
        try { return InstallBundle(appId, tmp); }
        finally { File.Delete(tmp); }
    }

    /// <summary>游戏 Mod 安装:mod 包 = 游戏 Mod + 触感素材 + quabevik.info。
    /// 解压后:mod/* → 游戏目录(并记录放入的文件);
    /// app/* → data/apps/{appId}/app;quabevik.info → data/apps/{appId}/。返回文件数。</summary>
    public static async Task<int> InstallModFromUrlAsync(string appId, string url, string md5, string? gamePath)
    {
        // Download and checksum finish before anything on disk is changed.
        string tmp = await DownloadToTempAsync(url, md5);
        string tempDir = Path.Combine(Path.GetTempPath(), $"quabevik-mod-{Guid.NewGuid():N}");
        try
        {
            var fs = new ModFs();
            fs.Read(tmp);
            fs.ExtractToDirectory(Directory.CreateDirectory(tempDir).FullName);

            // 换版 Mod:若该游戏素材目录已有上一版安装记录,先把上一版放到游戏目录的文件清掉。
            string appDir = AppDir(appId);
            // Runs before any new files are copied, while the previous quabevik.info and manifest
            // still describe the old version. Game files from the old version are therefore
            // removed before the new ones go in.
            if (Directory.Exists(appDir)) CleanGameModFiles(appDir, gamePath);

            Directory.CreateDirectory(appDir);

            string modDir = Path.Combine(tempDir, "mod");
            string assetDir = Path.Combine(tempDir, "app");
            string infoFile = Path.Combine(tempDir, "quabevik.info");

            int n = 0;
            if (Directory.Exists(modDir))
            {
                // With an invalid game path the cleanup above returned early as well; this throw
                // leaves the app folder created but not yet filled.
                if (string.IsNullOrEmpty(gamePath) || !Directory.Exists(gamePath))
                    throw new InvalidOperationException("游戏路径无效,无法把 Mod 安装到游戏目录");
                n += CopyDirectory(modDir, gamePath);
                // 记录本次往游戏目录放了哪些文件,供将来换版本/卸载时按需清理
                var rels = Directory.EnumerateFiles(modDir, "*", SearchOption.AllDirectories)
                                    .Select(f => Path.GetRelativePath(modDir, f));
                // Paths are relative to modDir, and they match paths relative to gamePath because
                // CopyDirectory keeps the same layout.
                File.WriteAllLines(Path.Combine(appDir, ModFilesManifest), rels);
            }
            if (Directory.Exists(assetDir)) n += CopyDirectory(assetDir, Path.Combine(appDir, "app"));
            if (File.Exists(infoFile))
            {
                File.Copy(infoFile, Path.Combine(appDir, "quabevik.info"), overwrite: true);
                n++;
            }
            // 兼容:非标准包(没 mod/app 子结构)→ 整包落地到素材目录
            if (!Directory.Exists(modDir) && !Directory.Exists(assetDir)) n += CopyDirectory(tempDir, appDir);
            // Example: a package holding only quabevik.info copies it once above, then again in
            // the whole-package fallback, and returns 2.
            return n;
        }
        finally
        {
            // The temporary file and folder are removed on success and on failure.
            File.Delete(tmp);
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true);
        }
    }

    /// <summary>
    /// Recreates the source's relative layout under destDir, overwriting files with the same name
    /// and leaving other files alone; returns the number of files copied.
    /// </summary>
    private static int CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        int count = 0;
        foreach (string file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(sourceDir, file);
            string dest = Path.Combine(destDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, overwrite: true);
            count++;
        }
        return count;
    }

    /// <summary>下载远端包到临时文件;md5 非空时按 MD5 校验,不符则抛异常。</summary>
    private static async Task<string> DownloadToTempAsync(string url, string? md5)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // The whole body is held in memory before hashing; a new client is made and disposed on
        // each call.
        byte[] data = await http.GetByteArrayAsync(url);
        if (!string.IsNullOrEmpty(md5))
        {
            // The hash is written as lowercase hex and compared ignoring case, so md5 can be given
            // in either case; a mismatch throws before anything is written to disk.
            string got = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(data)).ToLowerInvariant();
            if (!string.Equals(got, md5, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"MD5 校验失败(期望 {md5},实际 {got})");
        }
        string tmp = Path.Combine(Path.GetTempPath(), $"quabevik-{Guid.NewGuid():N}.pack");
        await File.WriteAllBytesAsync(tmp, data);
        return tmp;
    }

    /// <summary>FlatBuffers → 内存模型。字符串字段缺省归一化为空串,
    /// 轨道列表与索引缺省归一化为空数组。</summary>
    public static EffectObject Map(Eff_EffectObject src) => new()
    {
        name = src.Name ?? string.Empty,
        uuid = src.Uuid ?? string.Empty,
        keep = src.Keep,
        trackList = (src.TrackList ?? Enumerable.Empty<Eff_TrackObject>())
            .Select(t => new TrackObject
            {
                action_type = (ActionType)t.ActionType,
                intensity_mode = (IntensityMode)t.IntensityMode,
                once = t.Once,
                stopName = t.StopName ?? string.Empty,
                interval = t.Interval,
                start_time = t.StartTime,
                end_time = t.EndTime,
                start_intensity = t.StartIntensity,
                end_intensity = t.EndIntensity,
                index = t.Index?.Select(v => (int)v).ToArray() ?? Array.Empty<int>()
            })
            .ToArray()
    };
}
