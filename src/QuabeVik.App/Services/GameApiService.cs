/*
 * Fetches the supported-game list, guide pages and cover images over HTTP, and each of these has
 * its own fallback. GetGamesAsync reads a snapshot uuid, then fetches the list for that uuid, and
 * mirrors every success into a JSON file that is read back whenever any step throws.
 * ResolveGuideUrlAsync chooses a guide address, FetchGuideBlocksAsync turns that page into ordered
 * blocks, and GetImageAsync fetches the images those blocks name. GetCoverAsync checks memory
 * first, then disk, then each download source in turn.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuabeVik.App.Services
{
    /// <summary>
    /// 对接远端 HTTP API 的客户端:
    ///   • GET {ApiHost}version                 → data.uuid（游戏列表快照标识）
    ///   • GET {ApiHost}gamelist/{uuid}         → data.list（支持游戏）
    ///   • 民间补丁：从 raw.githubusercontent HapticModList 仓库拉取
    ///     （readme_link 由 index.json 指向的包信息里取 file 字段）
    /// 接口在线时用它；失败时回退到本地的游戏列表缓存，
    /// 并通过返回值中的 UsingFallback 标注数据来源。
    /// </summary>
    public class GameApiService
    {
        // ---------------- 配置 ----------------
        // 环境变量 QUABEVIK_API_HOST / QUABEVIK_MODLIST_BASE 可改指向其它服务器
        private static readonly string ApiHost = Environment.GetEnvironmentVariable("QUABEVIK_API_HOST") ?? "http://player.quabevik.example:8082/v1/";
        private static readonly string ModListBase = Environment.GetEnvironmentVariable("QUABEVIK_MODLIST_BASE") ?? "https://raw.githubusercontent.com/example-org/HapticModList/refs/heads/main";

        private static string ConfigDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "quabevik");
        private static string ListCacheFile => Path.Combine(ConfigDir, "gamelist-cache.json");
        // 游戏封面（library_600x900.jpg）缓存：磁盘 + 每次运行的内存镜像
        private static string CoverCacheDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "quabevik", "covers");
        /// <summary>
        /// One client serves every request. When the 20-second timeout is hit it surfaces as an
        /// exception, so a slow server sends GetGamesAsync to its fallback and makes GetCoverAsync
        /// move to its next source.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Keyed by app id and kept for the life of this instance. A null result is never stored,
        /// so a cover that cannot be found re-runs every download attempt on each call.
        /// </summary>
        private readonly Dictionary<int, byte[]> _coverMemCache = new();

        // Steam 公共库图 CDN，按顺序依次尝试；当游戏信息带有 image_url 时优先用它
        private static readonly string[] SteamCdns = new[]
        {
            "https://shared.cdn.queniuqe.com/store_item_assets/steam/apps/",
            "https://cdn.cloudflare.steamstatic.com/steam/apps/",
            "https://cdn.akamai.steamstatic.com/steam/apps/",
        };

        // ---------------- 游戏列表 ----------------

        /// <summary>返回 (games, usingFallback)：远端版本/列表任一失败都回读本地列表缓存。</summary>
        public async Task<(List<GameInfo> Games, bool UsingFallback)> GetGamesAsync()
        {
            // Any exception in this block lands in the catch below, whether it comes from the
            // network, a timeout or JSON that does not parse.
            try
            {
                // 1. 版本快照 uuid
                var versionJson = await _http.GetStringAsync(ApiHost + "version");
                // A missing data object or uuid gives null here, and the next line turns that into
                // an exception so the cached list is used.
                var uuid = JObject.Parse(versionJson)["data"]?.Value<string>("uuid");
                if (string.IsNullOrEmpty(uuid)) throw new InvalidOperationException("version 接口无 uuid");

                // 2. 游戏列表
                var listJson = await _http.GetStringAsync(ApiHost + "gamelist/" + uuid);
                // A missing data.list is not treated as an error. The result is an empty list
                // reported as live data, and it also overwrites the cache.
                var arr = JObject.Parse(listJson)["data"]?["list"] as JArray ?? new JArray();
                // Entries that are not objects are skipped. Missing string fields become empty,
                // except name, which becomes "?". Missing numbers and flags become 0 and false.
                var list = (from JObject j in arr.OfType<JObject>()
                            select new GameInfo(
                                j.Value<int>("appid"), j.Value<string>("name") ?? "?",
                                j.Value<int>("eff_version"), j.Value<string>("eff_download_url") ?? "", j.Value<string>("eff_md5") ?? "",
                                j.Value<int>("mod_version"), j.Value<string>("mod_download_url") ?? "", j.Value<string>("mod_md5") ?? "",
                                j.Value<bool>("install_oneclick"), j.Value<bool>("install_manual"),
                                j.Value<string>("guide_url") ?? "", j.Value<string>("executable") ?? "", j.Value<string>("image_url") ?? ""))
                    .ToList();
                // 远端成功 → 刷新本地列表缓存；缓存写入失败不影响结果
                SaveListCache(list);
                return (list, false);
            }
            catch
            {
                // When no cache file exists or it cannot be read, this is an empty list, and
                // UsingFallback is still true.
                return (LoadListCache(), true);   // 回退到本地列表缓存
            }
        }

        private static void SaveListCache(List<GameInfo> games)
        {
            try { Directory.CreateDirectory(ConfigDir); File.WriteAllText(ListCacheFile, JsonConvert.SerializeObject(games)); }
            catch { /* 缓存写回失败忽略 */ }
        }

        private static List<GameInfo> LoadListCache()
        {
            try
            {
                if (File.Exists(ListCacheFile))
                    return JsonConvert.DeserializeObject<List<GameInfo>>(File.ReadAllText(ListCacheFile)) ?? new();
            }
            catch { }
            return new();
        }

        // ---------------- 民间补丁 → Readme ----------------

        /// <summary>
        /// 从 raw.githubusercontent HapticModList 仓库拉取民间补丁资源：
        ///   • GET …/steam_{appId}/index.json    取 mods[0].file
        ///   • GET …/steam_{appId}/{file}        取包信息里的 readme_link
        /// 失败或无结果返回 null。
        /// </summary>
        public async Task<string?> GetReadmeUrlAsync(int appId)
        {
            try
            {
                var indexJson = await _http.GetStringAsync($"{ModListBase}/steam_{appId}/index.json");
                var mods = JObject.Parse(indexJson)["mods"] as JArray;
                // Only the first mod entry is consulted. A missing or empty mods array gives null,
                // which ends the lookup on the next line.
                var file = mods?.OfType<JObject>().FirstOrDefault()?.Value<string>("file");
                if (string.IsNullOrEmpty(file)) return null;
                var info = await _http.GetStringAsync($"{ModListBase}/steam_{appId}/{file}");
                // The file name from the index is read as a path relative to the same game folder.
                // A package without readme_link returns null.
                return JObject.Parse(info).Value<string>("readme_link");
            }
            catch { return null; }
        }

        /// <summary>把常见 Markdown 行内标记剥离成纯文本（粗体/斜体/代码/链接）。</summary>
        private static string StripInline(string s)
        {
            // Links are unwrapped before the emphasis markers are removed, so "[**Docs**](u)"
            // becomes "**Docs**" and then "Docs".
            s = Regex.Replace(s, @"\[([^\]]*)\]\([^)]*\)", "$1");   // [text](url) → text
            s = s.Replace("**", "").Replace("__", "").Replace("`", "");
            // The lookarounds keep this from matching doubled asterisks, so "*note*" becomes
            // "note". Underscores are removed only in pairs.
            s = Regex.Replace(s, @"(?<!\*)\*(?!\*)", "");             // 残留单 *
            return s.Trim();
        }

        /// <summary>
        /// 解析游戏的操作说明地址：优先 API 返回的 guide_url，
        /// 否则对手动安装的游戏再去 raw.githubusercontent 取民间补丁配置的 readme_link。
        /// </summary>
        public async Task<string?> ResolveGuideUrlAsync(GameInfo game)
        {
            if (!string.IsNullOrEmpty(game.GuideUrl)) return game.GuideUrl;
            // The readme lookup is tried only for manual-install games, and it also returns null
            // on any failure. Any other game without a guide URL gets null.
            if (game.InstallManual) return await GetReadmeUrlAsync(game.AppId);
            return null;
        }

        /// <summary>一块操作说明内容：heading / list / text / image。Level 用于标题层级（1~3）。</summary>
        public record GuideBlock(string Kind, string Content, int Level = 0);

        /// <summary>
        /// 拉取并解析操作说明页面，返回按文档顺序的内容块列表，供弹窗渲染为富文本。
        /// 操作说明地址常见两种形态：
        ///   • Markdown 文件（*.md 或 GitHub /blob/ 页面）→ 解析为 heading / list / text / image 块
        ///   • HTML 页面 → 取 h1~h4 / li / p / img
        /// 下载失败时抛出异常。
        /// </summary>
        public async Task<List<GuideBlock>> FetchGuideBlocksAsync(string url)
        {
            var blocks = new List<GuideBlock>();
            // The check ignores case, so ".MD" also counts. Other addresses are treated as HTML
            // unless the blob rewrite below applies.
            bool isMarkdown = url.EndsWith(".md", StringComparison.OrdinalIgnoreCase);
            // GitHub 仓库页面 /blob/ 形式 → 走 raw.githubusercontent.com 取真源码
            if (url.Contains("github.com") && url.Contains("/blob/"))
            {
                // For example, .../owner/repo/blob/main/guide.md becomes
                // .../owner/repo/main/guide.md on the raw host, which serves the Markdown source
                // rather than the rendered page.
                url = url.Replace("github.com", "raw.githubusercontent.com").Replace("/blob/", "/");
                isMarkdown = true;
            }

            var body = await _http.GetStringAsync(url);

            if (isMarkdown)
            {
                foreach (var raw in body.Split('\n'))
                {
                    var line = raw.TrimEnd();
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // 图片 ![alt](url) → image 块；同一行的剩余文本继续解析
                    var img = Regex.Match(line, @"!\[[^\]]*\]\(([^)]+)\)");
                    if (img.Success)
                    {
                        blocks.Add(new GuideBlock("image", img.Groups[1].Value));
                        // Removing the match by its index keeps any caption text around the image.
                        // So "![x](a.png) Step 1" gives an image block followed by a text block
                        // "Step 1".
                        line = line.Remove(img.Index, img.Length).Trim();
                        if (line.Length == 0) continue;
                    }

                    var trimmed = line.TrimStart();
                    if (trimmed.StartsWith('#'))
                    {
                        // Counts the leading '#' characters. "### Setup" gives 9 - 6 = 3, and
                        // "##### Notes" gives 5, which is capped to 3 below.
                        int level = trimmed.Length - trimmed.TrimStart('#').Length;
                        var content = StripInline(trimmed.TrimStart('#').Trim());
                        if (content.Length > 0)
                            blocks.Add(new GuideBlock("heading", content, Math.Min(level, 3)));
                    }
                    else
                    {
                        // Matches bullets and numbered items only when whitespace follows the
                        // marker. "2. Run it" gives "Run it", while "-x" falls through to plain
                        // text.
                        var listMatch = Regex.Match(trimmed, @"^([-*+]|\d+\.)\s+(.*)");
                        if (listMatch.Success)
                        {
                            var content = StripInline(listMatch.Groups[2].Value);
                            if (content.Length > 0) blocks.Add(new GuideBlock("list", content));
                        }
                        else
                        {
                            var content = StripInline(trimmed);
                            if (content.Length > 0) blocks.Add(new GuideBlock("text", content));
                        }
                    }
                }
                return blocks;
            }

            // ----- HTML 页面：用 HtmlAgilityPack 遍历 body 下所有元素，按 DOM 顺序输出 -----
            var doc = new HtmlDocument();
            doc.LoadHtml(body);
            var bodyNode = doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode;
            // Descendants walks the tree depth-first in document order, so the blocks keep the
            // page's order.
            var nodes = bodyNode.Descendants();

            foreach (var node in nodes)
            {
                switch (node.Name)
                {
                    case "h1":
                    case "h2":
                    case "h3":
                    case "h4":
                        {
                            // The digit in the tag name gives the level, capped at 3, so h4 is
                            // shown like h3. DeEntitize turns entities such as &amp; back into
                            // characters.
                            var text = HtmlEntity.DeEntitize(node.InnerText).Trim();
                            if (text.Length > 0)
                                blocks.Add(new GuideBlock("heading", text, Math.Min(node.Name[1] - '0', 3)));
                            break;
                        }
                    case "li":
                        {
                            var text = HtmlEntity.DeEntitize(node.InnerText).Trim();
                            if (text.Length > 0) blocks.Add(new GuideBlock("list", text));
                            break;
                        }
                    case "p":
                        {
                            // A paragraph inside a list item is already in that item's text.
                            if (node.Ancestors("li").Any()) break;
                            var text = HtmlEntity.DeEntitize(node.InnerText).Trim();
                            if (text.Length > 0) blocks.Add(new GuideBlock("text", text));
                            break;
                        }
                    case "img":
                        {
                            var src = node.GetAttributeValue("src", "");
                            if (src.Length > 0) blocks.Add(new GuideBlock("image", src));
                            break;
                        }
                }
            }

            return blocks;
        }

        // ---------------- 图片 ----------------

        /// <summary>下载图片原始字节（用于操作说明中的图片）。</summary>
        public Task<byte[]> GetImageAsync(string url) => _http.GetByteArrayAsync(url);

        /// <summary>
        /// 游戏封面：依次查内存缓存 → 磁盘缓存 → 下载。
        /// 离线也能在之前联网过的情况下显示；失败返回 null → 上层回落占位色。
        /// 下载顺序：
        ///   1) 游戏信息自带的 image_url
        ///   2) 依次回落到 Steam 公共库 CDN（shared/cloudflare/akamai）的 library_600x900.jpg
        /// image_url 可以为 null/空，此时直接用 Steam CDN。
        /// </summary>
        public async Task<byte[]?> GetCoverAsync(int appId, string? imageUrl = null)
        {
            // The dictionary is touched only inside this lock, and never across an await, which C#
            // does not allow inside a lock statement.
            lock (_coverMemCache)
                if (_coverMemCache.TryGetValue(appId, out var mem)) return mem;

            // Covers are saved as {appId}.jpg whatever their source. Once a file exists, it is
            // used on later runs ahead of imageUrl, even if that address changes.
            var diskPath = Path.Combine(CoverCacheDir, $"{appId}.jpg");
            try
            {
                if (File.Exists(diskPath))
                {
                    var bytes = await File.ReadAllBytesAsync(diskPath);
                    lock (_coverMemCache) _coverMemCache[appId] = bytes;
                    return bytes;
                }
            }
            catch { }

            if (!string.IsNullOrEmpty(imageUrl))
            {
                // 先尝试 image_url
                try
                {
                    var data = await _http.GetByteArrayAsync(imageUrl);
                    // A successful download goes to memory first and then to disk. Disk write
                    // errors are ignored, so the bytes are still returned.
                    lock (_coverMemCache) _coverMemCache[appId] = data;
                    try { Directory.CreateDirectory(CoverCacheDir); await File.WriteAllBytesAsync(diskPath, data); } catch { }
                    return data;
                }
                catch { /* 主图下载失败时回退到 Steam 库图 */ }
            }

            // Hosts are tried in array order, and a failed request moves on to the next one. The
            // first success is cached the same way as an image_url result.
            foreach (var cdn in SteamCdns)
            {
                try
                {
                    var data = await _http.GetByteArrayAsync($"{cdn}{appId}/library_600x900.jpg");
                    lock (_coverMemCache) _coverMemCache[appId] = data;
                    try { Directory.CreateDirectory(CoverCacheDir); await File.WriteAllBytesAsync(diskPath, data); } catch { }
                    return data;
                }
                catch { /* 回退下一条 CDN */ }
            }
            // Reached only when every source has failed. Nothing is cached, so the next call
            // retries all of them.
            return null;
        }
    }
}
