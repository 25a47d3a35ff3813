/*
 * Parses command-line options, then runs the vest daemon. The install and list options return an
 * exit code before any Bluetooth work. Otherwise the saved config supplies the target device and
 * slider level, the BLE loop starts, and either a console test loop or the RPC server runs until
 * cancelled. One cancellation token, fired by Ctrl+C, SIGTERM, "q" or a failed server start, stops
 * the BLE task, which Main awaits before returning. The connect handler and RpcServer share the
 * same config object.
 */
using QuabeVik.Daemon;
using QuabeVik.Daemon.Ble;
using QuabeVik.Daemon.Effects;
using QuabeVik.Daemon.Ws;

// QuabeVik 背心 Linux 守护进程
// 用法:
//   dotnet run                           正常拉起,自动连接最近用过的设备
//   dotnet run -- --test [设备地址]      不开服务,只起 BLE + 控制台发测试帧
//   dotnet run -- --electrical 500       设置"电量"滑块值(0-1000),写入配置
//   dotnet run -- --install-eff <AppID> <效果包>  安装 .eff 效果包
//   dotnet run -- --list-eff <AppID>     列出当前 AppID 已安装的效果
static class Program
{
    // 测试震动帧
    static readonly byte[] TestShakeFrame =
    {
        0x68, 0x68, 0x01, 0x01, 0x05, 0x00, 0x00, 0x03, 0xE8, 0x50,
        0x50, 0x84, 0x04, 0x80, 0x00, 0x00, 0x00, 0x00, 0x16
    };

    static async Task<int> Main(string[] args)
    {
        var config = DaemonConfig.Load();
        // This must run before the install and list options, the encoder or the RPC server touch
        // the library so that a configured workspace root takes effect.
        EffectLibrary.SetAppsRoot(config.WorkspaceRoot);
        var installIdx = Array.IndexOf(args, "--install-eff");
        if (installIdx >= 0)
        {
            // Both AppID and path must follow the option: for args ["--install-eff", "app"],
            // installIdx is 0 and 0 + 2 >= 2, so usage is printed.
            if (installIdx + 2 >= args.Length) { Console.WriteLine("用法: --install-eff <AppID> <效果包路径(.eff ModPack 包)>"); return 1; }
            return InstallEffBundle(args[installIdx + 1], args[installIdx + 2]);
        }
        var listIdx = Array.IndexOf(args, "--list-eff");
        if (listIdx >= 0)
        {
            if (listIdx + 1 >= args.Length) { Console.WriteLine("用法: --list-eff <AppID>"); return 1; }
            foreach (var effect in EffectLibrary.LoadApp(args[listIdx + 1]))
                Console.WriteLine($"  {effect.uuid}  {effect.name}  ({effect.trackList.Length} 轨道)");
            return 0;
        }

        var testMode = args.Contains("--test");
        var eIdx = Array.IndexOf(args, "--electrical");
        // A missing or non-integer value is silently ignored and the stored slider is kept; 1500
        // would be clamped to 1000 and saved.
        if (eIdx >= 0 && eIdx + 1 < args.Length && int.TryParse(args[eIdx + 1], out var ev))
        {
            config.ElectricalSlider = Math.Clamp(ev, 0, 1000);
            config.Save();
        }
        // 命令行里的设备地址优先,否则用上次记忆的
        var targetAddress = args.FirstOrDefault(a => a.Contains(':') && a.Length == 17) ?? config.LastDeviceMac;
        if (targetAddress != null) Console.WriteLine($"[配置] 目标设备: {targetAddress}");
        if (config.AutoConnectSuspended)
            Console.WriteLine("[配置] 上次已手动断开连接,本次启动不自动重连,等待用户手动连接");

        var vest = new VestDevice(targetAddress, config.AutoConnectSuspended);
        vest.DeviceConnected += address =>
        {
            // Saves only when something changed, either a new address or a cleared suspend flag;
            // reconnecting to the same device writes nothing.
            var remembered = config.LastDeviceMac != address || config.AutoConnectSuspended;
            config.LastDeviceMac = address;
            config.AutoConnectSuspended = false;
            if (remembered) { config.Save(); Console.WriteLine($"[配置] 已记忆设备 {address}"); }
        };

        // The battery is logged only when the percent differs from the last logged value, so
        // repeated notifications at the same level stay quiet.
        var lastLoggedBattery = -1;
        vest.NotificationReceived += _ =>
        {
            if (vest.Status.VestBatteryPercent == lastLoggedBattery) return;
            lastLoggedBattery = vest.Status.VestBatteryPercent;
            Console.WriteLine($"[BLE] 背心电量 {lastLoggedBattery}%");
        };

        using var cts = new CancellationTokenSource();
        // Setting Cancel keeps the process from ending at once, so shutdown runs through the token
        // and the awaits below; the SIGTERM handler does the same.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; cts.Cancel(); });

        // Not awaited here, so the BLE loop runs alongside the test loop or the RPC server.
        var bleTask = vest.RunAsync(cts.Token);

        if (testMode)
        {
            Console.WriteLine("测试模式:等待连接后按回车发送测试震动帧,q 回车退出");
            while (!cts.IsCancellationRequested)
            {
                // Any line other than "q", including an empty one, sends a frame; end of input
                // quits like "q".
                var line = Console.ReadLine();
                if (line is null || line.Trim().ToLowerInvariant() == "q") { cts.Cancel(); break; }
                await vest.SendPairAsync(TestShakeFrame, Array.Empty<byte>());
                Console.WriteLine("[发送] " + Convert.ToHexString(TestShakeFrame) + " + 空电击帧");
            }
        }
        else
        {
            var encoder = new EffectFrameEncoder();
            encoder.ModifyElectricalPercent(config.ElectricalSlider);
            using var rpc = new RpcServer(vest, encoder, config);
            try
            {
                await rpc.StartAsync();
            }
            catch (Exception e) when (e is System.Net.HttpListenerException or System.Net.Sockets.SocketException)
            {
                Console.WriteLine("端口 18233 已被占用——大概率有另一个 daemon 实例在跑(比如 systemd 服务)。");
                Console.WriteLine("  查看: systemctl --user status quabevik-daemon");
                Console.WriteLine("  停止: systemctl --user stop quabevik-daemon");
                // The token is cancelled and the BLE task awaited, so the BLE loop stops before
                // exit code 1 is returned.
                cts.Cancel();
                await bleTask;
                return 1;
            }
            Console.WriteLine("守护进程运行中,Ctrl+C 退出");
            // A delay of -1 waits until the token is cancelled; the resulting exception is the
            // normal shutdown path.
            try { await Task.Delay(-1, cts.Token); }
            catch (OperationCanceledException) { }
        }

        await bleTask;
        Console.WriteLine("已退出");
        return 0;
    }

    // 安装效果包
    static int InstallEffBundle(string appId, string bundlePath)
    {
        // Existence is checked first for a clear message; any exception from installation is
        // reported and also returns 1.
        if (!File.Exists(bundlePath))
        { Console.WriteLine($"文件不存在: {bundlePath}"); return 1; }
        try
        {
            var count = EffectLibrary.InstallBundle(appId, bundlePath);
            Console.WriteLine($"已安装 {count} 个文件到 {EffectLibrary.AppEffectDir(appId)}");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine($"安装失败: {e.Message}");
            return 1;
        }
    }
}
