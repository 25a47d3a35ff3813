// Stand-in for the player API, mod list, covers, guides and pack downloads: a small local HTTP server over
// a data folder. Usage: dotnet run --project stubs/PlayerApi -- [dataDir] [port]   (defaults: stubs/PlayerApi/data 18280)
// The app then takes QUABEVIK_API_HOST=http://127.0.0.1:18280/v1/ and QUABEVIK_MODLIST_BASE=http://127.0.0.1:18280/modlist.
//
//   GET v1/version                 → data.uuid, derived from gamelist.json
//   GET v1/gamelist/{uuid}         → data.list: gamelist.json with download urls, md5 of the served packs, cover urls
//   GET packs/{appid}/eff.pack     → ModFs pack of the effects/{appid}/*.json effects, as .eff files written by IxreZa
//   GET packs/{appid}/mod.pack     → mod/ (mods/{appid}/mod) + app/ (mods/{appid}/app) + quabevik.info written by IxreZa
//   GET anything else              → the data folder's file; "{base}" in text files becomes this server's address
// Everything is read on each request, so an edit of the data folder (e.g. a higher mod_version) shows at once.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using IxreZa;
using Newtonsoft.Json.Linq;

var dataDir = Path.GetFullPath(args.ElementAtOrDefault(0) ?? Path.Combine("stubs", "PlayerApi", "data"));
var port = int.Parse(args.ElementAtOrDefault(1) ?? "18280");
var baseUrl = $"http://127.0.0.1:{port}/";
var listener = new HttpListener();
listener.Prefixes.Add(baseUrl);
listener.Start();
Console.WriteLine($"[player-api] {dataDir} on {baseUrl}");

while (true)
{
    var context = await listener.GetContextAsync();
    var path = context.Request.Url!.AbsolutePath.Trim('/');
    try
    {
        var body = Serve(path);
        Console.WriteLine($"[player-api] {(body == null ? 404 : 200)} {path}");
        if (body == null) context.Response.StatusCode = 404;
        else await context.Response.OutputStream.WriteAsync(body);
    }
    catch (Exception e)
    {
        Console.WriteLine($"[player-api] 500 {path}: {e.Message}");
        context.Response.StatusCode = 500;
    }
    context.Response.Close();
}

byte[]? Serve(string path)
{
    var parts = path.Split('/');
    if (path == "v1/version")
        return Json(new JObject { ["code"] = 0, ["data"] = new JObject { ["uuid"] = ListUuid() } });
    if (parts is ["v1", "gamelist", var uuid])
        return uuid == ListUuid() ? Json(new JObject { ["code"] = 0, ["data"] = new JObject { ["list"] = GameList() } }) : null;
    if (parts is ["packs", var appId, "eff.pack"]) return EffPack(appId);
    if (parts is ["packs", var modAppId, "mod.pack"]) return ModPack(modAppId);

    var file = Path.GetFullPath(Path.Combine(dataDir, path));
    if (!file.StartsWith(dataDir + Path.DirectorySeparatorChar) || !File.Exists(file)) return null;
    return Path.GetExtension(file) is ".md" or ".html" or ".json"
        ? Encoding.UTF8.GetBytes(File.ReadAllText(file).Replace("{base}", baseUrl))
        : File.ReadAllBytes(file);
}

byte[] Json(JToken token) => Encoding.UTF8.GetBytes(token.ToString());

string GameListText() => File.ReadAllText(Path.Combine(dataDir, "gamelist.json"));

string ListUuid() => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(GameListText()))).ToLowerInvariant();

string Md5(byte[] data) => Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();

JArray GameList()
{
    var list = JArray.Parse(GameListText());
    foreach (var game in list.OfType<JObject>())
    {
        var appId = game.Value<string>("appid")!;
        if (EffPack(appId) is { } eff)
        {
            game["eff_download_url"] = $"{baseUrl}packs/{appId}/eff.pack";
            game["eff_md5"] = Md5(eff);
        }
        if (ModPack(appId) is { } mod)
        {
            game["mod_download_url"] = $"{baseUrl}packs/{appId}/mod.pack";
            game["mod_md5"] = Md5(mod);
        }
        if (File.Exists(Path.Combine(dataDir, "covers", appId + ".png"))) game["image_url"] = $"{baseUrl}covers/{appId}.png";
        if (game.Value<string>("guide_url") is { } guide) game["guide_url"] = guide.Replace("{base}", baseUrl);
    }
    return list;
}

byte[]? EffPack(string appId)
{
    var dir = Path.Combine(dataDir, "effects", appId);
    if (!Directory.Exists(dir)) return null;
    return Zip(Directory.GetFiles(dir, "*.json").Order().ToDictionary(
        f => Path.GetFileNameWithoutExtension(f) + ".eff",
        f => Bytes(Effect(JObject.Parse(File.ReadAllText(f))), Eff_EffectObject.Serializer)));
}

byte[]? ModPack(string appId)
{
    var dir = Path.Combine(dataDir, "mods", appId);
    var game = JArray.Parse(GameListText()).OfType<JObject>().FirstOrDefault(g => g.Value<string>("appid") == appId);
    if (!Directory.Exists(dir) || game == null) return null;
    var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order()
        .ToDictionary(f => Path.GetRelativePath(dir, f).Replace('\\', '/'), File.ReadAllBytes);
    var info = new AppInfo_Game
    {
        Appid = appId,
        ModVersion = game.Value<int>("mod_version"),
        RunCmd = game.Value<string>("run_cmd"),
        ModFiles = files.Keys.Where(f => f.StartsWith("mod/")).Select(f => f["mod/".Length..]).ToList<string?>(),
    };
    files["quabevik.info"] = Bytes(info, AppInfo_Game.Serializer);
    return Zip(files);
}

Eff_EffectObject Effect(JObject json) => new()
{
    Name = json.Value<string>("name"),
    Uuid = json.Value<string>("uuid"),
    Keep = json.Value<bool>("keep"),
    TrackList = (json["tracks"] as JArray ?? []).OfType<JObject>().Select(t => (Eff_TrackObject?)new Eff_TrackObject
    {
        ActionType = Enum.Parse<Eff_ActionType>(t.Value<string>("action_type") ?? "Shake"),
        IntensityMode = Enum.Parse<Eff_IntensityMode>(t.Value<string>("intensity_mode") ?? "Const"),
        Once = t.Value<bool>("once"),
        Interval = t.Value<int>("interval"),
        StartTime = t.Value<int>("start_time"),
        EndTime = t.Value<int>("end_time"),
        StartIntensity = t.Value<int>("start_intensity"),
        EndIntensity = t.Value<int>("end_intensity"),
        Index = (t["index"] as JArray ?? []).Select(i => (short)i).ToList(),
    }).ToList(),
};

byte[] Bytes<T>(T table, FlatSharp.ISerializer<T> serializer) where T : class
{
    var buffer = new byte[serializer.GetMaxSize(table)];
    return buffer.AsSpan(0, serializer.Write(buffer, table)).ToArray();
}

// Entries carry a fixed time, so the same files always give the same bytes and the listed md5 stays true.
byte[] Zip(Dictionary<string, byte[]> files)
{
    var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
    {
        foreach (var (name, data) in files)
        {
            var entry = zip.CreateEntry(name);
            entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var stream = entry.Open();
            stream.Write(data);
        }
    }
    return ms.ToArray();
}
