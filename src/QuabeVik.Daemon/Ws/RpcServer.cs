/*
 * Runs a loopback WebSocket RPC server: each request is JSON with a method name and a Base64 body,
 * and each reply carries the same method name with a Base64 result. OnMessageReceived decodes the
 * message and records the register_app and subscribe_feedback bindings for the connection. Every
 * other method goes to HandleRequestAsync, whose handlers each return a plain result string.
 * Registered effects are encoded once into a shake frame and an electrical frame and kept in
 * _registered, so a play request only looks up the pair and hands it to the vest. Every accepted
 * play also pushes effect_feedback to subscribed connections, and connection GUIDs key the maps
 * that the disconnect handler cleans up.
 */
using System.Collections.Concurrent;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuabeVik.Daemon.Ble;
using QuabeVik.Daemon.Effects;
using WatsonWebsocket;

namespace QuabeVik.Daemon.Ws;

/// <summary>
/// 服务端 WebSocket（端口 18233）。
/// 消息格式：{ "Method": "...", "Body": "<base64>" }，Result 同样 base64。
/// </summary>
public class RpcServer : IDisposable
{
    private const int Port = 18233;
    private readonly WatsonWsServer _server;
    private readonly VestDevice _vest;
    /// <summary>
    /// The set_electrical and register handlers change state on this shared encoder, and later
    /// Encode calls use it.
    /// </summary>
    private readonly EffectFrameEncoder _encoder;

    /// <summary>内存中当前已注册的效果：uuid → 效果 + 预编码帧对。</summary>
    private readonly ConcurrentDictionary<string, (EffectObject effect, byte[] shake, byte[] electrical)> _registered = new();

    /// <summary>
    /// Persisted settings: each handler that changes a field calls Save right away, so changes are
    /// written out at once rather than at shutdown.
    /// </summary>
    private readonly DaemonConfig _config;
    /// <summary>上一次按内容播放的时间：10ms 内的重复内容播放直接忽略。</summary>
    private long _lastPlayByContent;
    /// <summary>
    /// Per-uuid time of the last accepted play, in Environment.TickCount64 milliseconds; the shown
    /// code only adds or overwrites entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _lastPlayByUuid = new();

    /// <summary>反馈订阅者：订阅 subscribe_feedback 后，每次播放都会收到一条 effect_feedback 推送。</summary>
    private readonly ConcurrentDictionary<Guid, byte> _feedbackSubscribers = new();

    /// <summary>register_app 认领关系：某应用首次注册 → 该 WS 连接绑定 app_id。</summary>
    private readonly ConcurrentDictionary<Guid, string> _registeredAppClients = new();

    /// <summary>
    /// Handlers are attached here, before StartAsync, so they are in place before any client can
    /// connect.
    /// </summary>
    public RpcServer(VestDevice vest, EffectFrameEncoder encoder, DaemonConfig config)
    {
        _vest = vest;
        _encoder = encoder;
        _config = config;
        // 只绑定回环地址。
        _server = new WatsonWsServer("127.0.0.1", Port, ssl: false);
        _server.MessageReceived += OnMessageReceived;
        // A connection whose handshake carried an Origin header is disconnected at once and is not
        // logged as connected.
        _server.ClientConnected += (_, e) =>
        {
            // 浏览器页面的连接带 Origin 头:拒绝,只服务本机程序。
            if (e.HttpRequest.Headers["Origin"] is not null)
            {
                _server.DisconnectClient(e.Client.Guid);
                return;
            }
            Console.WriteLine($"[WS] 客户端接入: {e.Client.IpPort}");
        };
        // The connection loses its feedback subscription and app binding. Pending effects are
        // cleared only when no remaining connection is bound to the same app id, compared
        // case-insensitively: with two connections registered as "GameA" and "gamea", closing one
        // leaves pending effects alone.
        _server.ClientDisconnected += (sender, e) =>
        {
            _feedbackSubscribers.TryRemove(e.Client.Guid, out _);
            if (_registeredAppClients.TryRemove(e.Client.Guid, out var appId))
            {
                // 该应用已没有其他连接时，清掉所有待执行的效果。
                if (!_registeredAppClients.Values.Any(value => value.Equals(appId, StringComparison.OrdinalIgnoreCase)))
                {
                    // Not awaited: the event handler does not wait for clearing to finish.
                    _ = _vest.ClearPendingEffectsAsync();
                }
            }
            Console.WriteLine($"[WS] 客户端断开: {e.Client.IpPort}");
        };
    }

    /// <summary>
    /// Until this completes, no client can connect.
    /// </summary>
    public async Task StartAsync()
    {
        await _server.StartAsync();
        Console.WriteLine($"[WS] 服务已启动 ws://127.0.0.1:{Port}/v1/tact/");
    }

    /// <summary>收到的数据体用 UTF8 解码，空 body 直接取空串。</summary>
    private async void OnMessageReceived(object? sender, MessageReceivedEventArgs e)
    {
        // Failures in parsing or sending are only logged, so a malformed request gets no reply.
        // Handler failures are different: they are caught below and answered.
        try
        {
            var json = Encoding.UTF8.GetString(e.Data.ToArray());
            var req = JObject.Parse(json);
            var method = req.Value<string>("Method") ?? string.Empty;
            // The body may be missing, Base64 or raw text; DecodeBody turns all of these into a
            // string, empty when absent.
            var body = DecodeBody(req.Value<string>("Body"));

            string result;
            // For register_app, this binds the connection to the first ';'-separated field as its
            // app id, which the disconnect cleanup uses. The request still continues to
            // HandleRequestAsync, which loads the library. A blank app id skips the binding but
            // not the load.
            if (method == "register_app")
            {
                var appId = body.Split(';').FirstOrDefault() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(appId))
                {
                    _registeredAppClients[e.Client.Guid] = appId;
                }
            }

            // subscribe_feedback is answered here because it needs the connection GUID, which
            // HandleRequestAsync does not receive. Subscribing again just overwrites the same key.
            if (method == "subscribe_feedback")
            {
                _feedbackSubscribers[e.Client.Guid] = 1;
                Console.WriteLine($"[WS] 反馈订阅: {e.Client.IpPort}");
                result = "ok";
            }
            else
            {
                try
                {
                    result = await HandleRequestAsync(method, body);
                }
                catch (Exception ex)
                {
                    // 处理失败也要回复,否则调用方一直等结果。
                    result = $"error: {ex.Message}";
                }
            }

            // The reply echoes the request method, which lets the caller pair replies with
            // requests. The result is always Base64 of UTF-8 text, error strings included.
            var resp = new JObject
            {
                ["Method"] = method,
                ["Result"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(result)),
            };
            await _server.SendAsync(e.Client.Guid, resp.ToString(Formatting.None), System.Net.WebSockets.WebSocketMessageType.Text);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WS] 处理消息异常: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps a decoded method name to its handler and returns the result text. Unknown methods are
    /// logged but still answered with ok. Exceptions that escape a branch become an error reply in
    /// OnMessageReceived.
    /// </summary>
    private async Task<string> HandleRequestAsync(string method, string body)
    {
        switch (method)
        {
            case "register_app":
                return HandleRegisterApp(body);

            case "seek_by_uuid":
                return HandleSeekByUuid(body);

            // play and play_effect_by_uuid are aliases with the same app_id;uuid body.
            case "play":
            case "play_effect_by_uuid":
                return HandlePlayByUuid(body);

            case "customize_effect":
                return HandleCustomizeEffect(body);

            case "revert_effect":
                return HandleRevertEffect(body);

            case "install_eff_from_url":
                /* Body：{"app_id":..,"url":..,"md5":..}。 */
                return await HandleInstallEffFromUrlAsync(body);

            case "install_mod_from_url":
                /* Body：{"app_id":..,"url":..,"md5":..,"game_path":".."}。 */
                return await HandleInstallModFromUrlAsync(body);

            case "get_status":
                return await HandleGetStatusAsync();

            case "registe":
                return HandleRegiste(body);

            case "play_effect_by_content":
                return HandlePlayByContent(body);

            case "test":
                return await HandleWindowsTestAsync();

            case "ble_scan":
                return await HandleBleScanAsync();

            case "ble_connect":
                /* Body：目标地址。用户手动选设备才把自动连接解除暂停。 */
                _config.AutoConnectSuspended = false;
                _config.Save();
                // ConnectTo is not awaited for a result, so ok only means the request was passed
                // on, not that the device is connected.
                _vest.ConnectTo(body.Trim());
                Console.WriteLine($"[WS] 请求连接 {body.Trim()}");
                return "ok";

            case "ble_disconnect":
                /* 主动断开的同时暂停自动连接，否则会被自动重连。 */
                _config.AutoConnectSuspended = true;
                _config.Save();
                // SuspendAsync is not awaited, so the reply can arrive before disconnection
                // completes.
                _ = _vest.SuspendAsync();
                return "ok";

            case "set_electrical":
                // A non-numeric body is ignored and still answered ok. Numbers are clamped before
                // they are stored, saved and given to the encoder: 1500 becomes 1000 and -5
                // becomes 0.
                if (int.TryParse(body, out var percent))
                {
                    _config.ElectricalSlider = Math.Clamp(percent, 0, 1000);
                    _config.Save();
                    _encoder.ModifyElectricalPercent(_config.ElectricalSlider);
                    Console.WriteLine($"[WS] 电击强度已设为 {_config.ElectricalSlider}");
                }
                return "ok";

            case "get_electrical":
                return _config.ElectricalSlider.ToString();

            case "set_workspace":
                /* 设为空串 = 恢复默认存储目录。Body：目标目录路径。 */
                var ws = body.Trim();
                // A whitespace-only body trims to empty and resets the value to null, which
                // get_workspace reports as an empty string.
                _config.WorkspaceRoot = ws.Length == 0 ? null : ws;
                _config.Save();
                // The library root is switched after saving, so later installs, loads and
                // get_library use the new directory.
                EffectLibrary.SetAppsRoot(_config.WorkspaceRoot);
                Console.WriteLine($"[WS] 工作目录已设为 {_config.WorkspaceRoot ?? "(默认)"}");
                return "ok";

            case "get_workspace":
                return _config.WorkspaceRoot ?? "";

            case "get_library":
                return HandleGetLibrary();

            case "uninstall_app":
                /* Body：直接是 app_id 或 JSON {"app_id":..,"game_path":".."}。 */
                try
                {
                    var trimmed = body.Trim();
                    string appId;
                    string? gamePath = null;
                    // A body starting with '{' is always read as JSON, so an app id that itself
                    // begins with '{' cannot be sent in the plain form.
                    if (trimmed.StartsWith('{'))
                    {
                        var req = JObject.Parse(trimmed);
                        appId = req.Value<string>("app_id") ?? "";
                        gamePath = req.Value<string>("game_path");
                    }
                    else
                    {
                        appId = trimmed;
                    }
                    // The return value only changes the log line; the reply is ok whether or not
                    // the app was installed.
                    var existed = EffectLibrary.UninstallApp(appId, gamePath);
                    Console.WriteLine($"[WS] 卸载 {appId}(游戏目录: {gamePath ?? "-"}): {(existed ? "完成" : "未安装")}");
                    return "ok";
                }
                catch (Exception ex)
                {
                    return $"error: {ex.Message}";
                }

            default:
                Console.WriteLine($"[WS] 未知方法: {method}");
                return "ok";
        }
    }

    /// <summary>下载并安装效果包，返回 ok 或错误信息。</summary>
    private static async Task<string> HandleInstallEffFromUrlAsync(string body)
    {
        try
        {
            var req = JObject.Parse(body);
            var appId = req.Value<string>("app_id") ?? "";
            var url = req.Value<string>("url") ?? "";
            var md5 = req.Value<string>("md5");
            // All three fields are required, and an empty string counts as missing.
            if (appId.Length == 0 || url.Length == 0 || string.IsNullOrEmpty(md5))
            {
                return "error: app_id/url/md5 缺失";
            }

            Console.WriteLine($"[WS] 下载效果包 {appId}: {url}");
            // count is the number of installed files and is used only for logging.
            var count = await EffectLibrary.InstallBundleFromUrlAsync(appId, url, md5);
            Console.WriteLine($"[WS] 效果包安装完成 {appId}: {count} 个文件");
            return "ok";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WS] 效果包安装失败: {ex.Message}");
            return $"error: {ex.Message}";
        }
    }

    /// <summary>下载并安装游戏 mod 包，game_path 为游戏目录。</summary>
    private static async Task<string> HandleInstallModFromUrlAsync(string body)
    {
        try
        {
            var req = JObject.Parse(body);
            var appId = req.Value<string>("app_id") ?? "";
            var url = req.Value<string>("url") ?? "";
            var md5 = req.Value<string>("md5");
            // game_path is optional; when absent it is passed on as null.
            var gamePath = req.Value<string>("game_path");
            if (appId.Length == 0 || url.Length == 0 || string.IsNullOrEmpty(md5))
            {
                return "error: app_id/url/md5 缺失";
            }

            Console.WriteLine($"[WS] 下载 Mod 包 {appId}: {url}(游戏目录: {gamePath ?? "-"})");
            var count = await EffectLibrary.InstallModFromUrlAsync(appId, url, md5, gamePath);
            // The mod version is read after installing, so the log shows the version now on disk.
            Console.WriteLine($"[WS] Mod 安装完成 {appId}: {count} 个文件,版本 {EffectLibrary.GetInstalledModVersion(appId)}");
            return "ok";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WS] Mod 安装失败: {ex.Message}");
            return $"error: {ex.Message}";
        }
    }

    private async Task<string> HandleGetStatusAsync()
    {
        // Starts from the vest status JSON and adds has_bluetooth, which is queried again on every
        // call.
        var node = JObject.Parse(_vest.Status.ToJson());
        node["has_bluetooth"] = await _vest.HasBluetoothAsync();
        return node.ToString(Formatting.None);
    }

    private async Task<string> HandleBleScanAsync()
    {
        // The reply waits on a scan with a six-second window, so this request is answered no
        // sooner than the scan allows.
        var devs = await _vest.ScanAsync(TimeSpan.FromSeconds(6));
        var arr = new JArray(devs.Select(d => new JObject { ["name"] = d.Name, ["mac"] = d.Mac, ["connected"] = d.Connected }));
        return new JObject { ["devices"] = arr }.ToString(Formatting.None);
    }

    /// <summary>
    /// Builds the library from the subdirectories of AppsRoot, each directory name serving as the
    /// app id. If the root does not exist, the apps array is empty.
    /// </summary>
    private static string HandleGetLibrary()
    {
        var apps = new JArray();
        if (Directory.Exists(EffectLibrary.AppsRoot))
        {
            foreach (var dir in Directory.EnumerateDirectories(EffectLibrary.AppsRoot))
            {
                var id = Path.GetFileName(dir);
                var effs = new JArray(EffectLibrary.LoadApp(id).Select(e => new JObject
                {
                    ["uuid"] = e.uuid,
                    ["name"] = e.name,
                    ["customized"] = EffectLibrary.IsEffectCustomized(id, e.uuid),
                }));
                apps.Add(new JObject
                {
                    ["app_id"] = id,
                    ["mod_version"] = EffectLibrary.GetInstalledModVersion(id),
                    ["effects"] = effs,
                });
            }
        }
        return new JObject { ["apps"] = apps }.ToString(Formatting.None);
    }

    /// <summary>Body：app_id;...。载入该应用的效果库并预编码。</summary>
    private string HandleRegisterApp(string body)
    {
        // Only the first ';' field is used; the rest of the body is ignored.
        var appId = body.Split(';').FirstOrDefault() ?? string.Empty;
        Console.WriteLine($"[WS] register_app: {appId}");
        foreach (var effect in EffectLibrary.LoadApp(appId))
        {
            if (effect.keep)
            {
                /* 常驻效果记下 uuid。 */
                _encoder.RegisterKeepEffect(effect.uuid);
            }
            // Each effect is encoded once here. uuids from every app share one map, so registering
            // the same uuid again replaces the entry with a fresh encoding, and the last
            // registration wins.
            var (shakeFrame, electricalFrame) = _encoder.Encode(effect);
            _registered[effect.uuid] = (effect, shakeFrame, electricalFrame);
            Console.WriteLine($"[WS]   已注册 {effect.uuid} ({effect.name})");
        }

        return "ok";
    }

    /// <summary>Body：app_id;uuid。只返回效果内容，不执行。</summary>
    private string HandleSeekByUuid(string body)
    {
        // Accepts app_id;uuid or a bare uuid; with more than two fields only the second is used.
        // An unregistered uuid yields an empty string rather than an error.
        var parts = body.Split(';');
        var uuid = parts.Length > 1 ? parts[1] : parts[0];
        return _registered.TryGetValue(uuid, out var item) ? item.effect.ToJson() : string.Empty;
    }

    /// <summary>
    /// body = {"app_id": "...", "uuid": "..."}。
    /// 把效果库里 uuid 对应的效果落盘为可编辑文件，返回其路径。
    /// </summary>
    private static string HandleCustomizeEffect(string body)
    {
        try
        {
            var req = JObject.Parse(body);
            var appId = req.Value<string>("app_id") ?? "";
            var uuid = req.Value<string>("uuid") ?? "";
            // A null path means the uuid was not found in that app's library.
            var path = EffectLibrary.StartCustomizeEffect(appId, uuid);
            if (path == null)
            {
                return "error: 效果库里找不到这个效果";
            }
            return new JObject { ["path"] = path }.ToString(Formatting.None);
        }
        catch (Exception ex)
        {
            return $"error: {ex.Message}";
        }
    }

    /// <summary>revert_effect：撤销效果的自定义记录。</summary>
    private static string HandleRevertEffect(string body)
    {
        try
        {
            var req = JObject.Parse(body);
            var appId = req.Value<string>("app_id") ?? "";
            var uuid = req.Value<string>("uuid") ?? "";
            return EffectLibrary.RevertEffect(appId, uuid) ? "ok" : "error: 没有找到自定义记录";
        }
        catch (Exception ex)
        {
            return $"error: {ex.Message}";
        }
    }

    /// <summary>Body：完整效果 JSON（游戏直接携带内容注册）。</summary>
    private string HandleRegiste(string body)
    {
        // Registers one effect from full JSON in the body, unlike register_app, which loads a
        // whole app. A parse failure propagates to the error reply in OnMessageReceived.
        var effect = EffectObject.FromJson(body);
        if (effect.keep)
        {
            _encoder.RegisterKeepEffect(effect.uuid);
        }
        var (shakeFrame, electricalFrame) = _encoder.Encode(effect);
        _registered[effect.uuid] = (effect, shakeFrame, electricalFrame);
        Console.WriteLine($"[WS] registe: {effect.uuid} ({effect.name})");
        return "ok";
    }

    /// <summary>Body：app_id;uuid。100ms 内同一 uuid 的重复播放直接忽略。</summary>
    private string HandlePlayByUuid(string body)
    {
        var parts = body.Split(';');
        var uuid = parts.Length > 1 ? parts[1] : parts[0];

        // The 100 ms window is per uuid: plays at 1000 and 1050 ms keep only the first, while a
        // play at 1120 ms passes. The time is recorded before the lookup, so an unknown uuid also
        // starts a window.
        var now = Environment.TickCount64;
        if (_lastPlayByUuid.TryGetValue(uuid, out var lastPlay) && now - lastPlay < 100)
        {
            return "ok";
        }
        _lastPlayByUuid[uuid] = now;

        // Fallback: the app named in the first field is loaded only when the uuid is unknown and
        // an app id was given. A bare uuid never triggers loading.
        if (!_registered.TryGetValue(uuid, out var item) && parts.Length > 1)
        {
            /* 兼容：未先调用 register_app 的写法，直接按 app_id 取库。 */
            HandleRegisterApp(parts[0]);
            _registered.TryGetValue(uuid, out item);
        }

        // If the lookup failed, item stays the default tuple with both frames null, which is how a
        // missing effect is detected. A single missing frame is sent as an empty array.
        if (item.electrical is not null || item.shake is not null)
        {
            // Not awaited: the caller gets ok, and feedback is broadcast without waiting to learn
            // whether the vest accepted the frames.
            _ = _vest.SendPairAsync(item.shake ?? Array.Empty<byte>(), item.electrical ?? Array.Empty<byte>());
            BroadcastFeedback(item.effect);
        }
        else
        {
            Console.WriteLine($"[WS] play_effect_by_uuid: 未找到 uuid {uuid}");
        }

        return "ok";
    }

    /// <summary>Body：效果 JSON，直接播放（免注册 uuid）；10ms 内的重复播放直接忽略。</summary>
    private string HandlePlayByContent(string body)
    {
        // One global window: two different contents within 10 ms still collapse into one play.
        // When concurrent requests read the same last value, CompareExchange lets only one store
        // now and play; the others return ok. With last=500, now=505 is dropped, and now=512 plays
        // unless another thread updated first.
        var now = Environment.TickCount64;
        var last = Interlocked.Read(ref _lastPlayByContent);
        if (now - last < 10 || Interlocked.CompareExchange(ref _lastPlayByContent, now, last) != last)
        {
            return "ok";
        }
        var effect = EffectObject.FromJson(body);
        effect.keep = false; /* content 播放是一次性的 */
        // Encoded on every call and never stored in _registered.
        var (shakeFrame, electricalFrame) = _encoder.Encode(effect);
        _ = _vest.SendPairAsync(shakeFrame, electricalFrame);
        BroadcastFeedback(effect);
        return "ok";
    }

    /// <summary>发送测试帧，并向反馈订阅者推送对应的测试效果。</summary>
    private async Task<string> HandleWindowsTestAsync()
    {
        var (shakeFrame, electricalFrame) = _encoder.BuildWindowsTestFrames();
        // Unlike the play handlers, this awaits the send and returns an error without feedback
        // when the send fails.
        if (!await _vest.SendPairAsync(shakeFrame, electricalFrame))
        {
            return "error: vest not connected";
        }
        // The test frames are described as an effect, so subscribers receive them like a normal
        // play; the JSON is parsed on every call.
        BroadcastFeedback(EffectObject.FromJson(
            "{\"name\":\"test\",\"uuid\":\"test\",\"keep\":\"False\",\"priority\":0,\"tracks\":[\n" +
            "  {\"start_time\":0,\"end_time\":500,\"stop_name\":\"\",\"start_intensity\":70,\"end_intensity\":70,\n" +
            "   \"intensity_mode\":\"Const\",\"action_type\":\"Shake\",\"once\":\"False\",\"interval\":0,\n" +
            "   \"index\":[0,1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,\n" +
            "            100,101,102,103,104,105,106,107,108,109,110,111,112,113,114,115,116,117,118,119]},\n" +
            "  {\"start_time\":703,\"end_time\":1000,\"stop_name\":\"\",\"start_intensity\":100,\"end_intensity\":0,\n" +
            "   \"intensity_mode\":\"Const\",\"action_type\":\"Electrical\",\"once\":\"False\",\"interval\":0,\n" +
            "   \"index\":[0,100]}]}"));
        Console.WriteLine("[WS] 已发送 Windows 同款 TEST 帧");
        return "ok";
    }

    /// <summary>
    /// Pushes the effect JSON, Base64-encoded like other bodies, to every subscriber. A subscriber
    /// is removed when SendAsync returns false or throws, so closed connections drop out on the
    /// next broadcast. Callers do not wait for delivery.
    /// </summary>
    private async void BroadcastFeedback(EffectObject effect)
    {
        if (_feedbackSubscribers.IsEmpty)
        {
            return;
        }

        var frame = new JObject
        {
            ["Method"] = "effect_feedback",
            ["Body"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(effect.ToJson())),
        }.ToString(Formatting.None);
        // Entries may be removed while Keys is being enumerated; ConcurrentDictionary permits
        // this.
        foreach (var guid in _feedbackSubscribers.Keys)
        {
            try
            {
                if (!await _server.SendAsync(guid, frame, System.Net.WebSockets.WebSocketMessageType.Text))
                {
                    _feedbackSubscribers.TryRemove(guid, out _);
                }
            }
            catch
            {
                _feedbackSubscribers.TryRemove(guid, out _);
            }
        }
    }

    /// <summary>协议中 body 字段为 Base64 编码的字符串，空 body 表示无参数。</summary>
    private static string DecodeBody(string? base64)
    {
        // Null and empty both mean no parameters.
        if (string.IsNullOrEmpty(base64))
        {
            return string.Empty;
        }

        try
        {
            // For example, "b2s=" decodes to "ok". Plain text such as "70" is not valid Base64 and
            // comes back unchanged, so a raw body passes through only when it does not also parse
            // as Base64.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
        catch (FormatException)
        {
            // 不是 Base64 时按原文处理
            return base64;
        }
    }

    /// <summary>
    /// Only the server is disposed; the vest, encoder and config passed in are not disposed here.
    /// </summary>
    public void Dispose() => _server.Dispose();
}
