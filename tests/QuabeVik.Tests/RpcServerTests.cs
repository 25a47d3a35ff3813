using System.IO.Compression;
using System.Security.Cryptography;
using IxreZa;
using Newtonsoft.Json.Linq;
using QuabeVik.Daemon;
using QuabeVik.Daemon.Ble;
using QuabeVik.Daemon.Effects;
using QuabeVik.Daemon.Ws;
using static QuabeVik.Tests.Workspace;

namespace QuabeVik.Tests;

/// <summary>The daemon's RpcServer as Program joins it, with no vest, spoken to over a real WebSocket.</summary>
public sealed class RpcServerTests : IAsyncLifetime
{
    private readonly Workspace _ws = new();
    private RpcServer _server = null!;
    private RpcClient _client = null!;

    public async Task InitializeAsync()
    {
        var encoder = new EffectFrameEncoder();
        _server = new RpcServer(new VestDevice(), encoder, DaemonConfig.Load());
        await _server.StartAsync();
        _client = await RpcClient.ConnectAsync();
    }

    public Task DisposeAsync()
    {
        _client.Dispose();
        _server.Dispose();
        _ws.Dispose();
        return Task.CompletedTask;
    }

    internal static byte[] EffPack(params Eff_EffectObject[] effects) =>
        Zip(effects.ToDictionary(e => e.Uuid + ".eff", e => Bytes(e, Eff_EffectObject.Serializer)));

    internal static byte[] Zip(Dictionary<string, byte[]> files)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, data) in files)
                using (var s = zip.CreateEntry(name).Open()) s.Write(data);
        return ms.ToArray();
    }

    internal static string Md5(byte[] data) => Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();

    internal static byte[] ModPack(int version, params string[] modFiles)
    {
        var info = new AppInfo_Game { Appid = "42", ModVersion = version, ModFiles = modFiles };
        var files = modFiles.Where(f => !f.StartsWith("..")).ToDictionary(f => "mod/" + f, f => new byte[] { 1 });
        files["app/readme.txt"] = [2];
        files["quabevik.info"] = Bytes(info, AppInfo_Game.Serializer);
        return Zip(files);
    }

    private const string ContentJson =
        "{\"name\":\"c\",\"uuid\":\"c-1\",\"keep\":\"False\",\"tracks\":[{\"start_time\":0,\"end_time\":100,\"start_intensity\":50," +
        "\"end_intensity\":50,\"intensity_mode\":\"Const\",\"action_type\":\"Shake\",\"once\":\"False\",\"interval\":0,\"index\":[1]}]}";

    [Fact]
    public async Task RegisterSeekPlayAndTest_AnswerAndFeedBackEveryPlay()
    {
        EffectLibrary.InstallBundle("42", _ws.Pack("p", new() { ["a.eff"] = Bytes(Effect("u", "hit", Shake(0, 100, 60, 3)), Eff_EffectObject.Serializer) }));
        using var subscriber = await RpcClient.ConnectAsync();
        Assert.Equal("ok", await subscriber.CallAsync("subscribe_feedback"));

        Assert.Equal("", await _client.CallAsync("seek_by_uuid", "42;u"));
        Assert.Equal("ok", await _client.CallAsync("play_effect_by_uuid", "42;u")); // registers on demand
        Assert.Equal("hit", JObject.Parse(await _client.CallAsync("seek_by_uuid", "42;u"))["name"]!.ToString());
        var played = await subscriber.ReceiveAsync();
        Assert.Equal("effect_feedback", played.Value<string>("Method"));
        Assert.Equal("u", JObject.Parse(RpcClient.Decode(played.Value<string>("Body")))["uuid"]!.ToString());

        Assert.Equal("ok", await _client.CallAsync("play_effect_by_content", ContentJson));
        Assert.Equal("c-1", JObject.Parse(RpcClient.Decode((await subscriber.ReceiveAsync()).Value<string>("Body")))["uuid"]!.ToString());

        Assert.Equal("ok", await _client.CallAsync("registe", ContentJson.Replace("c-1", "r-1")));
        Assert.Contains("\"r-1\"", await _client.CallAsync("seek_by_uuid", "r-1"));
        Assert.Equal("ok", await _client.CallAsync("register_app", "42;x"));
        Assert.Equal("error: vest not connected", await _client.CallAsync("test"));
    }

    [Fact]
    public async Task InstallEffFromUrl_ChecksMd5AndFields()
    {
        using var files = new FileServer();
        var pack = EffPack(Effect("u1", "one"));
        var url = files.Add("eff.pack", pack);

        Assert.StartsWith("error: ", await _client.CallAsync("install_eff_from_url", new JObject { ["app_id"] = "42" }.ToString()));
        Assert.StartsWith("error: ", await _client.CallAsync("install_eff_from_url", new JObject { ["app_id"] = "42", ["url"] = url, ["md5"] = "00" }.ToString()));
        Assert.False(Directory.Exists(EffectLibrary.AppDir("42")));
        Assert.Equal("ok", await _client.CallAsync("install_eff_from_url", new JObject { ["app_id"] = "42", ["url"] = url, ["md5"] = Md5(pack) }.ToString()));

        var app = (JObject)JObject.Parse(await _client.CallAsync("get_library"))["apps"]![0]!;
        Assert.Equal(("42", -1), (app.Value<string>("app_id"), app.Value<int>("mod_version")));
        Assert.Equal("one", app["effects"]![0]!["name"]!.ToString());
    }

    [Fact]
    public async Task InstallModFromUrl_PlacesModFilesAndUninstallRemovesOnlyThoseInsideTheGame()
    {
        using var files = new FileServer();
        var game = Directory.CreateDirectory(_ws.Path("game", "inner")).Parent!.FullName;
        var outside = _ws.Path("outside.txt");
        File.WriteAllText(outside, "keep");
        byte[] pack1 = ModPack(1, "plugins/old.dll"), pack2 = ModPack(2, "plugins/new.dll", "../outside.txt");
        var (v1, v2) = (files.Add("v1.pack", pack1), files.Add("v2.pack", pack2));
        string Body(string url, byte[]? pack) => new JObject { ["app_id"] = "42", ["url"] = url, ["md5"] = pack == null ? null : Md5(pack), ["game_path"] = game }.ToString();

        // A browser page may not install, nor may a request without the pack's md5.
        using var page = await RpcClient.ConnectAsync("http://page.example");
        await Assert.ThrowsAnyAsync<Exception>(() => page.CallAsync("install_mod_from_url", Body(v1, pack1)));
        Assert.StartsWith("error: ", await _client.CallAsync("install_mod_from_url", Body(v1, null)));
        Assert.False(Directory.Exists(Path.Combine(game, "plugins")));

        Assert.Equal("ok", await _client.CallAsync("install_mod_from_url", Body(v1, pack1)));
        Assert.True(File.Exists(Path.Combine(game, "plugins", "old.dll")));
        Assert.Equal("ok", await _client.CallAsync("install_mod_from_url", Body(v2, pack2)));

        Assert.False(File.Exists(Path.Combine(game, "plugins", "old.dll")));
        Assert.True(File.Exists(Path.Combine(EffectLibrary.AppDir("42"), "app", "readme.txt")));
        Assert.Equal(2, EffectLibrary.GetInstalledModVersion("42"));
        Assert.Equal("ok", await _client.CallAsync("uninstall_app", new JObject { ["app_id"] = "42", ["game_path"] = game }.ToString()));
        Assert.False(File.Exists(Path.Combine(game, "plugins", "new.dll")));
        Assert.True(File.Exists(outside));
        Assert.False(Directory.Exists(EffectLibrary.AppDir("42")));
    }

    [Fact]
    public async Task CustomizeAndRevert_ShowInLibrary()
    {
        EffectLibrary.InstallBundle("42", _ws.Pack("p", new() { ["a.eff"] = Bytes(Effect("u", "hit"), Eff_EffectObject.Serializer) }));
        string Body(string uuid) => new JObject { ["app_id"] = "42", ["uuid"] = uuid }.ToString();
        async Task<bool> Customized() => JObject.Parse(await _client.CallAsync("get_library"))["apps"]![0]!["effects"]![0]!.Value<bool>("customized");

        Assert.StartsWith("error: ", await _client.CallAsync("customize_effect", Body("nope")));
        var path = JObject.Parse(await _client.CallAsync("customize_effect", Body("u")))["path"]!.ToString();
        Assert.True(File.Exists(path));
        Assert.True(await Customized());
        Assert.Equal("ok", await _client.CallAsync("revert_effect", Body("u")));
        Assert.False(await Customized());
        Assert.StartsWith("error: ", await _client.CallAsync("revert_effect", Body("u")));
    }

    [Fact]
    public async Task ElectricalWorkspaceAndStatus_AreStoredAndReported()
    {
        Assert.Equal("ok", await _client.CallAsync("set_electrical", "2000"));
        Assert.Equal("1000", await _client.CallAsync("get_electrical"));
        Assert.Equal(1000, DaemonConfig.Load().ElectricalSlider);

        var other = _ws.Path("elsewhere");
        Assert.Equal("ok", await _client.CallAsync("set_workspace", other));
        Assert.Equal(other, await _client.CallAsync("get_workspace"));
        Assert.Equal(Path.Combine(other, "data"), EffectLibrary.AppsRoot);
        Assert.Equal("ok", await _client.CallAsync("set_workspace", ""));
        Assert.Equal("", await _client.CallAsync("get_workspace"));

        var status = JObject.Parse(await _client.CallAsync("get_status"));
        Assert.False(status.Value<bool>("connected"));
        Assert.False(status.Value<bool>("has_bluetooth"));
    }

    [Fact]
    public void SecondDaemonOnTheSamePort_ExitsWithTheHint()
    {
        var (code, output) = RunDaemon();

        Assert.Equal(1, code);
        Assert.Contains("端口 18233 已被占用", output);
    }
}
