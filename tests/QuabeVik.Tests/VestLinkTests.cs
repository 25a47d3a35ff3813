using Newtonsoft.Json.Linq;
using QuabeVik.Daemon;
using QuabeVik.Daemon.Effects;

namespace QuabeVik.Tests;

/// <summary>The daemon's BLE link (VestDevice through Program and RpcServer) against the BlueZ-and-vest stand-in.</summary>
public class VestLinkTests
{
    /// <summary>
    /// CallAsync has already base64-decoded the result, so the status arrives as plain JSON text.
    /// </summary>
    private static async Task<JObject> StatusAsync(RpcClient client) => JObject.Parse(await client.CallAsync("get_status"));

    /// <summary>
    /// Re-queries get_status until its connected flag equals the wanted value, giving
    /// AppTests.Eventually a 30000 ms limit.
    /// </summary>
    private static Task WaitConnectedAsync(RpcClient client, bool connected) =>
        AppTests.Eventually(async () => (await StatusAsync(client)).Value<bool>("connected") == connected, 30000);

    /// <summary>
    /// Builds a 100 ms constant-intensity shake at 50 on indexes 1 and 2; for example, Track(300)
    /// runs from 300 to 400. The doubled braces are literal braces in the interpolated string.
    /// </summary>
    private static string Track(int start) =>
        $"{{\"start_time\":{start},\"end_time\":{start + 100},\"start_intensity\":50,\"end_intensity\":50,\"intensity_mode\":\"Const\",\"action_type\":\"Shake\",\"once\":\"False\",\"interval\":0,\"index\":[1,2]}}";

    [Fact]
    public async Task FindsConnectsReportsAndWritesEffectFrames()
    {
        using var ws = new Workspace();
        using var vest = new VestStandIn();
        using var daemon = new DaemonProcess(ws, vest);
        await daemon.WaitForOutputAsync("已记忆设备 C0:FF:EE:00:00:01");
        await daemon.WaitForOutputAsync("背心电量 100%");
        using var client = await RpcClient.ConnectAsync();
        await WaitConnectedAsync(client, true);

        var status = await StatusAsync(client);
        Assert.Equal(("Quabevik_C0FFEE", "C0:FF:EE:00:00:01", "ME01", true), (status.Value<string>("device_name"), status.Value<string>("mac"), status.Value<string>("vest_style"), status.Value<bool>("has_bluetooth")));
        // The vest's first report, sent as notifications start, stands: its next comes 2 s later.
        await AppTests.Eventually(async () => (await StatusAsync(client)).Value<int?>("left_battery") != null, 1000);
        status = await StatusAsync(client);
        Assert.Equal((100, 75, 50), (status.Value<int>("vest_battery"), status.Value<int>("left_battery"), status.Value<int>("right_battery")));
        Assert.Equal("C0:FF:EE:00:00:01", DaemonConfig.Load().LastDeviceMac);

        // Twelve back-to-back tracks, starting at 0, 100, and so on up to 1100.
        var json = $"{{\"name\":\"n\",\"uuid\":\"u\",\"keep\":\"False\",\"tracks\":[{string.Join(",", Enumerable.Range(0, 12).Select(i => Track(i * 100)))}]}}";
        Assert.Equal("ok", await client.CallAsync("play_effect_by_content", json));
        var (shake, _) = new EffectFrameEncoder().Encode(EffectObject.FromJson(json));
        // The expected log is the encoder's shake output followed by the four fixed bytes that the
        // daemon's write sequence ends with in this case.
        var expected = Convert.ToHexString([.. shake, 0x68, 0x68, 0x00, 0x16]).ToLowerInvariant();
        await Task.Delay(500);
        var lines = File.ReadAllLines(vest.WritesLog);
        Assert.Equal(expected, string.Concat(lines));
        Assert.Equal(256, lines[0].Length); // written in chunks of 128 bytes

        Assert.Equal("ok", await client.CallAsync("test"));
        var devices = JObject.Parse(await client.CallAsync("ble_scan"))["devices"]!;
        // Assert.Single fails unless the scan lists exactly one device.
        Assert.Equal("C0:FF:EE:00:00:01", Assert.Single(devices)["mac"]!.ToString());
    }

    [Fact]
    public async Task ManualDisconnectSuspendsUntilConnectAndADroppedVestIsFoundAgain()
    {
        using var ws = new Workspace();
        using var vest = new VestStandIn();
        using var daemon = new DaemonProcess(ws, vest);
        await daemon.WaitForOutputAsync("守护进程运行中");
        using var client = await RpcClient.ConnectAsync();
        await WaitConnectedAsync(client, true);

        Assert.Equal("ok", await client.CallAsync("ble_disconnect"));
        await WaitConnectedAsync(client, false);
        Assert.True(DaemonConfig.Load().AutoConnectSuspended);
        // Waits 6000 ms to check that a manual disconnect is not undone by automatic reconnection.
        await Task.Delay(6000); // past the reconnect pause: still down
        Assert.False((await StatusAsync(client)).Value<bool>("connected"));

        Assert.Equal("ok", await client.CallAsync("ble_connect", "C0:FF:EE:00:00:01"));
        await WaitConnectedAsync(client, true);
        Assert.False(DaemonConfig.Load().AutoConnectSuspended);

        // After the drop, the link must go down and then come back without another ble_connect
        // call.
        vest.Drop();
        await WaitConnectedAsync(client, false);
        await WaitConnectedAsync(client, true);
    }

    [Fact]
    public async Task AVestWithoutAKnownServiceIsDisconnectedAgain()
    {
        using var ws = new Workspace();
        using var vest = new VestStandIn("0000abcd-0000-1000-8000-00805f9b34fb");
        using var daemon = new DaemonProcess(ws, vest);
        await daemon.WaitForOutputAsync("未匹配到已知写特征");

        Assert.False(vest.Connected());
    }

    [Fact]
    public void KeepEffectFramesAndTheirStopCarryTheRegisteredId()
    {
        var encoder = new EffectFrameEncoder();
        // The registered ID is cast to a byte so it can be compared with single frame bytes.
        var id = (byte)encoder.RegisterKeepEffect("k");
        var (keep, _) = encoder.Encode(EffectObject.FromJson($"{{\"uuid\":\"k\",\"keep\":\"True\",\"tracks\":[{Track(0)}]}}"));
        var (shake, electrical) = encoder.Encode(EffectObject.FromJson("{\"uuid\":\"s\",\"tracks\":[{\"action_type\":\"Stop\",\"stop_name\":\"k\"}]}"));

        Assert.Equal((0x03, id), (keep[3], keep[4]));
        // The stop frame is 20 bytes long, with the registered ID at offset 4; the shake and
        // electrical outputs must both equal it.
        byte[] stop = [0x68, 0x68, 0x01, 0x20, id, .. new byte[14], 0x16];
        Assert.Equal(stop, shake);
        Assert.Equal(stop, electrical);
    }

    [Fact]
    public async Task TestMode_EnterSendsTheTestFramePairAndQQuits()
    {
        using var ws = new Workspace();
        using var vest = new VestStandIn();
        using var daemon = new DaemonProcess(ws, vest, "--test");
        await daemon.WaitForOutputAsync("已连接");
        // An empty line (Enter) makes test mode send its frame pair, which the "[发送]" marker
        // confirms.
        daemon.Input.WriteLine();
        daemon.Input.Flush();
        await daemon.WaitForOutputAsync("[发送]");
        await Task.Delay(500);
        daemon.Input.WriteLine("q");
        daemon.Input.Flush();

        Assert.Equal(0, daemon.WaitForExit());
        // Trim removes the line breaks between the two logged writes, so the expected value is
        // both writes as one hex string.
        Assert.Equal("6868010105000003e8505084048000000000166868" + "0016", File.ReadAllText(vest.WritesLog).Trim());
    }
}
