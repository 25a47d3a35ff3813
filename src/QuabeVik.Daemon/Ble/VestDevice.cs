/*
 * Keeps one BLE link to a vest through BlueZ over D-Bus and streams effect frames to it. RunAsync
 * loops over ConnectOnceAsync, which scans, connects with retries, resolves characteristics and
 * hooks notifications and disconnects; the loop then polls until the link drops and waits 5
 * seconds before trying again. ProcessSendQueueAsync runs for the whole loop, and SendPairAsync
 * only enqueues for it. The sender merges queued pairs at most once per send interval and writes
 * them under _writeLock. A generation counter, bumped on disconnect, write failure or clear, makes
 * the sender drop pairs queued before the bump.
 */
using System.Collections.Concurrent;
using Linux.Bluetooth;
using Linux.Bluetooth.Extensions;

namespace QuabeVik.Daemon.Ble;

/// <summary>
/// 背心 BLE 连接状态机(BlueZ dbus 方式): 定时扫描 → 发现后连接 → 等待 ServicesResolved →
/// 按服务集解析特征 → 订阅状态通知 → 写入效果帧。
/// 写入采用写无响应。
/// </summary>
public class VestDevice
{
    /// <summary>
    /// Minimum gap between the starts of two batch writes; pairs that arrive within it are merged
    /// into the next batch.
    /// </summary>
    private const int SendIntervalMs = 70;
    /// <summary>
    /// Chunk size for each WriteValueAsync call; a 300-byte batch goes out as 128, 128 and 44
    /// bytes.
    /// </summary>
    private const int MaxWriteBytes = 128;

    /// <summary>
    /// Raised only for notifications that VestStatus.ApplyNotification accepted as status reports.
    /// </summary>
    public event Action<byte[]>? NotificationReceived;

    /// <summary>
    /// Raised at the end of a successful ConnectOnceAsync, with the connected device's address.
    /// </summary>
    public event Action<string>? DeviceConnected;

    // 设备名前缀(白名单过滤,避免连上附近其他设备)。
    private static readonly string[] DeviceNamePrefixes = ["Quabevik_C", "Ture"];

    // 按优先顺序尝试。
    // fff0 是补充机型,放在已验证的 6e40 和 2760 之后。
    private static readonly (string Service, string Write, string? Notify)[] ServiceSets =
    [
        ("6e400001-b5a3-f393-e0a9-e50e24dcca9e", "6e400002-b5a3-f393-e0a9-e50e24dcca9e", "6e400003-b5a3-f393-e0a9-e50e24dcca9e"),
        ("00002760-08c2-11e1-9073-0e8ac72e1011", "00002760-08c2-11e1-9073-0e8ac72e0011", "00002760-08c2-11e1-9073-0e8ac72e0012"),
        ("00002760-08c2-11e1-9073-0e8ac72e1001", "00002760-08c2-11e1-9073-0e8ac72e0001", "00002760-08c2-11e1-9073-0e8ac72e0002"),
        ("0000fff0-0000-1000-8000-00805f9b34fb", "0000fff2-0000-1000-8000-00805f9b34fb", null),
    ];

    /// <summary>
    /// Written in place of an empty shake or electrical frame, so each pair always adds two frames
    /// to the batch.
    /// </summary>
    private static readonly byte[] EmptyFrame = [0x68, 0x68, 0x00, 0x16];

    /// <summary>
    /// Serialises batch writes against DisconnectCurrentAsync and ClearPendingEffectsAsync, so a
    /// disconnect or clear waits for an in-flight batch to finish.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Released once per enqueued pair, so the sender wakes once per pair; a wakeup that finds the
    /// queue already drained writes nothing.
    /// </summary>
    private readonly SemaphoreSlim _sendSignal = new(0);
    /// <summary>
    /// Each entry carries the generation read when it was enqueued; entries whose generation no
    /// longer matches are skipped when dequeued.
    /// </summary>
    private readonly ConcurrentQueue<(long Generation, byte[] Shake, byte[] Electrical)> _sendQueue = new();
    private readonly VestStatus _status = new();

    // targetMac optional: when null, the daemon scans for known device name prefixes (multi-vest).
    private string? _targetMac;
    /// <summary>
    /// Only ever incremented, by InvalidateQueuedEffects; read with Interlocked by both enqueuers
    /// and the sender.
    /// </summary>
    private long _sendGeneration;

    public VestStatus Status => _status;

    public bool IsConnected => _connected;

    // 上次提交写入的 tick 毫秒。
    private long _lastSendTime;

    /// <summary>
    /// Device from the last successful connection; it is not cleared on disconnect, and
    /// DisconnectCurrentAsync acts on it.
    /// </summary>
    private Device? _device;
    /// <summary>
    /// The sender takes a snapshot of this and skips a batch if it was replaced while the sender
    /// waited for the lock.
    /// </summary>
    private GattCharacteristic? _writeChar;
    private volatile bool _connected;
    /// <summary>
    /// Gates SendPairAsync separately from _connected, so ClearPendingEffectsAsync can pause intake
    /// without dropping the link.
    /// </summary>
    private volatile bool _acceptEffects;
    /// <summary>
    /// While true, RunAsync neither scans nor connects.
    /// </summary>
    private volatile bool _suspended;

    public VestDevice(string? targetMac = null, bool startSuspended = false)
    {
        _targetMac = targetMac;
        // With startSuspended true, RunAsync idles until ConnectTo is called.
        _suspended = startSuspended;
    }

    // Target (or switch to) a specific vest MAC and resume connecting.
    public void ConnectTo(string mac)
    {
        _targetMac = mac;
        _suspended = false;
        // The link is dropped only when connected to a different MAC; the disconnect is not
        // awaited, and RunAsync's poll then sees _connected false and rescans for the new target.
        if (_connected && !string.Equals(_status.Mac, mac, StringComparison.OrdinalIgnoreCase))
        {
            _ = DisconnectCurrentAsync();
        }
    }

    // Manually drop and stay idle (no auto-reconnect / no scan) until ConnectTo is called.
    public async Task SuspendAsync()
    {
        // Set before disconnecting so that RunAsync, once its poll sees the link gone, enters the
        // idle branch on its next pass instead of scanning.
        _suspended = true;
        await DisconnectCurrentAsync();
        Console.WriteLine("[BLE] 已手动断开,自动重连暂停");
    }

    public async Task<bool> HasBluetoothAsync()
    {
        try
        {
            var adaptersTask = BlueZManager.GetAdaptersAsync();
            var hasAdapter = true;
            // Adapter enumeration races a 2-second timer; if the timer wins, hasAdapter stays true
            // and the pending call is left running.
            var finished = await Task.WhenAny(adaptersTask, Task.Delay(TimeSpan.FromSeconds(2)));
            if (finished == adaptersTask)
            {
                var adapters = await adaptersTask;
                hasAdapter = adapters.Count > 0;
                // Only the count is needed, so each adapter is disposed at once.
                foreach (var adapter in adapters) adapter.Dispose();
            }

            return hasAdapter;
        }
        catch
        {
            // Any exception reports no Bluetooth.
            return false;
        }
    }

    // Discover vests by known name prefixes for the UI (independent of the main connect loop).
    public async Task<List<(string Name, string Mac, bool Connected)>> ScanAsync(TimeSpan timeout)
    {
        var adapters = await BlueZManager.GetAdaptersAsync();
        if (adapters.Count == 0)
        {
            return [];
        }

        // Only the first adapter is used, as in ConnectOnceAsync.
        using var adapter = adapters[0];
        await adapter.SetPoweredAsync(true);
        // The connect loop may be discovering already; its search is left to it to stop.
        var loopDiscovering = await adapter.GetDiscoveringAsync();
        try
        {
            // A failure to start is ignored; the method still waits out the timeout and lists the
            // adapter's devices.
            await adapter.StartDiscoveryAsync();
        }
        catch
        {
        }

        await Task.Delay(timeout);
        try
        {
            if (!loopDiscovering) await adapter.StopDiscoveryAsync();
        }
        catch
        {
        }

        var result = new List<(string, string, bool)>();
        foreach (var device in await adapter.GetDevicesAsync())
        {
            var name = string.Empty;
            try
            {
                // A device whose name can't be read keeps an empty name and so matches no prefix.
                name = await device.GetNameAsync() ?? string.Empty;
            }
            catch
            {
            }

            if (DeviceNamePrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            {
                var mac = await device.GetAddressAsync();
                // True only for the vest this instance is currently linked to.
                var isCurrent = _connected && string.Equals(mac, _status.Mac, StringComparison.OrdinalIgnoreCase);
                result.Add((name, mac, isCurrent));
            }
        }

        return result;
    }

    private async Task DisconnectCurrentAsync()
    {
        // Intake is closed and the queue invalidated before waiting for the lock, so the sender
        // has nothing valid to write once it releases.
        _acceptEffects = false;
        InvalidateQueuedEffects();
        await _writeLock.WaitAsync();
        try
        {
            try
            {
                if (_device is not null)
                {
                    // Errors from the disconnect call are swallowed; the flags below are cleared
                    // either way.
                    await _device.DisconnectAsync();
                }
            }
            catch
            {
            }

            _connected = false;
            _status.Connected = false;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Started once and runs until ct is cancelled; it is awaited in the finally block.
        var senderTask = ProcessSendQueueAsync(ct);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (_suspended)
                    {
                        // While suspended, checks once a second for ConnectTo to clear the flag.
                        await Task.Delay(1000, ct);
                        continue;
                    }

                    // Returns without connecting if no vest is found within 30 s; the inner loop
                    // is then skipped because _connected is false, and the 5-second wait follows.
                    await ConnectOnceAsync(ct);

                    // 保持循环直到连接断开或程序退出
                    while (_connected && !ct.IsCancellationRequested)
                    {
                        // A lost link is seen only through _connected, which the Disconnected
                        // handler or a write failure clears, so a drop is noticed within about one
                        // second.
                        await Task.Delay(1000, ct);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[BLE] 连接循环异常: {ex.Message}");
                }

                // Reset after every pass, whether ConnectOnceAsync returned, threw, or the link
                // dropped.
                _connected = false;
                _status.Connected = false;
                if (!ct.IsCancellationRequested)
                {
                    Console.WriteLine("[BLE] 5 秒后重新扫描 ...");
                    try
                    {
                        await Task.Delay(5000, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
            }
        }
        finally
        {
            // Disconnect first so no write is pending; the sender ends when its WaitAsync or Delay
            // throws on the cancelled token.
            await DisconnectCurrentAsync();
            try
            {
                await senderTask;
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    // 马达+电刺激两帧作为一组排队,由发送任务按发送间隔合并写出。
    public Task<bool> SendPairAsync(byte[] shake, byte[] electrical)
    {
        // Read before the connection check: if a disconnect invalidates the queue between here and
        // Enqueue, the pair carries the old generation and is discarded.
        var generation = Interlocked.Read(ref _sendGeneration);
        // 未连接时直接拒绝,避免积压效果在重连后集中喷出。
        if (!_connected || !_acceptEffects || _writeChar is null)
        {
            Console.WriteLine("[BLE] 未连接,丢弃效果帧");
            return Task.FromResult(false);
        }

        // True means queued, not written; a later write failure is only logged.
        _sendQueue.Enqueue((generation, shake, electrical));
        _sendSignal.Release();
        return Task.FromResult(true);
    }

    private async Task ProcessSendQueueAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await _sendSignal.WaitAsync(ct);

            // Example: last write at tick 1000, wakeup at 1030, so elapsed is 30 and the sender
            // sleeps 40 ms. _lastSendTime starts at 0, so the first batch does not wait.
            var elapsed = Environment.TickCount64 - Interlocked.Read(ref _lastSendTime);
            if (elapsed < SendIntervalMs)
            {
                await Task.Delay((int)(SendIntervalMs - elapsed), ct);
            }

            // Snapshot for this batch; it is checked again under the lock before writing.
            var generation = Interlocked.Read(ref _sendGeneration);
            var aggregated = new List<byte>();
            // Drains everything queued so far, including pairs that arrived during the delay, into
            // one byte list in enqueue order, with shake before electrical for each pair.
            while (_sendQueue.TryDequeue(out var pair))
            {
                if (pair.Generation != generation)
                {
                    continue;
                }

                aggregated.AddRange(pair.Shake.Length > 0 ? pair.Shake : EmptyFrame);
                aggregated.AddRange(pair.Electrical.Length > 0 ? pair.Electrical : EmptyFrame);
            }

            if (aggregated.Count == 0)
            {
                continue;
            }

            // Captured before the lock wait so that a reconnect that replaces _writeChar in the
            // meantime is caught by the reference comparison.
            var writeChar = _writeChar;
            await _writeLock.WaitAsync(ct);
            try
            {
                // Any change since the snapshot (invalidation, disconnect, paused intake, new
                // characteristic) drops the whole batch; continue still runs the finally block
                // that releases the lock.
                if (generation != Interlocked.Read(ref _sendGeneration)
                    || !_connected
                    || !_acceptEffects
                    || writeChar is null
                    || writeChar != _writeChar)
                {
                    continue;
                }

                // BlueZ write type "command" is a write without response.
                var options = new Dictionary<string, object>
                {
                    ["type"] = "command",
                };
                // Stamped before the chunks, so the interval is measured from the start of this
                // batch.
                Interlocked.Exchange(ref _lastSendTime, Environment.TickCount64);
                // Chunks are cut at byte offsets, not at frame boundaries, so one frame can span
                // two writes.
                for (var offset = 0; offset < aggregated.Count; offset += MaxWriteBytes)
                {
                    var count = Math.Min(MaxWriteBytes, aggregated.Count - offset);
                    await writeChar.WriteValueAsync(
                        aggregated.GetRange(offset, count).ToArray(),
                        options);
                }
            }
            catch (Exception ex)
            {
                // Any write exception marks the link unusable and drops queued effects; RunAsync's
                // poll then sees _connected false and starts reconnecting.
                Console.WriteLine($"[BLE] 写入失败: {ex.Message}");
                _acceptEffects = false;
                _connected = false;
                _status.Connected = false;
                InvalidateQueuedEffects();
            }
            finally
            {
                _writeLock.Release();
            }
        }
    }

    private void InvalidateQueuedEffects()
    {
        // The bump comes first so that a batch the sender has already dequeued fails its
        // generation check under the lock; the loop then empties the rest.
        Interlocked.Increment(ref _sendGeneration);
        while (_sendQueue.TryDequeue(out _))
        {
        }
    }

    public async Task ClearPendingEffectsAsync()
    {
        _acceptEffects = false;
        // First pass stops pairs already queued from being written once the in-flight write
        // finishes.
        InvalidateQueuedEffects();

        // 等待正在进行的写入结束,但不断链。
        await _writeLock.WaitAsync();
        try
        {
            // Second pass catches pairs enqueued by a SendPairAsync call that passed its check
            // before intake was closed.
            InvalidateQueuedEffects();
            Console.WriteLine("[BLE] 游戏客户端已结束,已清空待发送效果并保持连接");
        }
        finally
        {
            // Intake reopens only if the vest is still connected and not suspended, so a
            // disconnect during the wait leaves it closed.
            _acceptEffects = _connected && !_suspended;
            _writeLock.Release();
        }
    }

    private async Task ConnectOnceAsync(CancellationToken ct)
    {
        var adapters = await BlueZManager.GetAdaptersAsync();
        if (adapters.Count == 0)
        {
            // RunAsync logs this and retries after 5 seconds.
            throw new InvalidOperationException("未找到蓝牙适配器,确认 USB 直通与 bluetooth 服务状态");
        }

        using var adapter = adapters[0];
        await adapter.SetPoweredAsync(true);

        // A null result means no match within 30 s, and the method returns without throwing.
        var device = await FindDeviceAsync(adapter, TimeSpan.FromSeconds(30));
        if (device is null)
        {
            Console.WriteLine("[BLE] 未扫描到背心");
            return;
        }

        var name = await device.GetNameAsync() ?? "?";
        var address = await device.GetAddressAsync();
        Console.WriteLine($"[BLE] 连接 {name} ({address}) ...");

        // 拆成 Connect + 等待 Connected / ServicesResolved 属性,属性等待均设超时。
        const int maxAttempts = 5;
        // Up to 5 attempts 2 s apart, each waiting up to 15 s for Connected; the fifth failure
        // throws to RunAsync.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await device.ConnectAsync(); // 无超时
                await device.WaitForPropertyValueAsync("Connected", true, TimeSpan.FromSeconds(15));
                break;
            }
            catch (Exception error)
            {
                if (attempt >= maxAttempts)
                {
                    throw new InvalidOperationException($"连接失败,已重试 {maxAttempts} 次: {error.Message}");
                }

                Console.WriteLine($"[BLE] 连接失败({attempt}/{maxAttempts}): {error.Message},2 秒后重试 ...");
                await Task.Delay(2000, ct);
            }
        }

        GattCharacteristic? writeChar, notifyChar;
        try
        {
            // Characteristics are looked up only after ServicesResolved is true; a 15 s timeout
            // throws into the catch below.
            await device.WaitForPropertyValueAsync("ServicesResolved", true, TimeSpan.FromSeconds(15));

            // 按优先服务集依次匹配写特征与通知特征
            (writeChar, notifyChar) = await ResolveCharacteristicsAsync(device);
            if (writeChar is null)
            {
                throw new InvalidOperationException("未匹配到已知写特征,固件 UUID 可能有变");
            }
        }
        catch
        {
            // The link is up but unusable: drop it, or the vest stays connected untracked.
            try
            {
                await device.DisconnectAsync();
            }
            catch
            {
            }

            // Rethrows the original exception so RunAsync logs its message.
            throw;
        }

        // Reset on each new link so battery values from an earlier vest are not shown.
        _status.ResetBattery();
        if (notifyChar is not null)
        {
            // Each notification is logged in hex, and only accepted ones are forwarded; the
            // handler is attached before StartNotifyAsync.
            notifyChar.Value += (_, args) =>
            {
                if (_status.ApplyNotification(args.Value))
                {
                    Console.WriteLine($"[BLE] 收到状态通知,原始字节={Convert.ToHexString(args.Value)}");
                    NotificationReceived?.Invoke(args.Value);
                }
                else
                {
                    Console.WriteLine($"[BLE] 忽略非状态通知,原始字节={Convert.ToHexString(args.Value)}");
                }

                return Task.CompletedTask;
            };
            await notifyChar.StartNotifyAsync();
        }

        // Clears the same state as a write failure; RunAsync's poll then starts a new scan.
        device.Disconnected += (_, _) =>
        {
            Console.WriteLine("[BLE] 设备断开");
            _acceptEffects = false;
            _connected = false;
            _status.Connected = false;
            InvalidateQueuedEffects();
            return Task.CompletedTask;
        };

        // Set only after every step above succeeded, so SendPairAsync accepts effects only once
        // notifications and disconnect handling are in place.
        _device = device;
        _writeChar = writeChar;
        _connected = true;
        _acceptEffects = true;
        _status.Connected = true;
        _status.DeviceName = name;
        _status.Mac = address;
        Console.WriteLine($"[BLE] 已连接 {name},等待效果指令");
        DeviceConnected?.Invoke(address);
    }

    /// <summary>
    /// 扫描目标 MAC;未指定时按已知设备名前缀匹配(支持附近多台背心)。
    /// </summary>
    private async Task<Device?> FindDeviceAsync(Adapter adapter, TimeSpan timeout)
    {
        Device? found = null;
        // Ends the wait at the first match instead of at the timeout; TrySetResult tolerates
        // repeated calls.
        var foundSignal = new TaskCompletionSource();

        // The handler is removed when discovery ends; found guards against matches after the
        // first.
        DeviceChangeEventHandlerAsync onDeviceFound = async (sender, args) =>
        {
            if (found is not null)
            {
                return;
            }

            var address = await args.Device.GetAddressAsync();
            var name = string.Empty;
            try
            {
                name = await args.Device.GetNameAsync() ?? string.Empty;
            }
            catch
            {
            }

            // With a target MAC, only the address must match, case-insensitively, and the name is
            // ignored; without one, any whitelisted name prefix matches.
            var matched = _targetMac is not null
                ? string.Equals(address, _targetMac, StringComparison.OrdinalIgnoreCase)
                : DeviceNamePrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));

            if (matched)
            {
                found = args.Device;
                foundSignal.TrySetResult();
            }
        };
        adapter.DeviceFound += onDeviceFound;

        Console.WriteLine(_targetMac is null
            ? "[BLE] 按设备名前缀扫描背心 ..."
            : $"[BLE] 扫描目标 {_targetMac} ...");

        await adapter.StartDiscoveryAsync();
        // Waits for a match or the timeout, whichever comes first; discovery is stopped in both
        // cases.
        await Task.WhenAny(foundSignal.Task, Task.Delay(timeout));
        await adapter.StopDiscoveryAsync();
        adapter.DeviceFound -= onDeviceFound;

        return found;
    }

    /// <summary>依次尝试各服务集,解析写特征与通知特征。</summary>
    private static async Task<(GattCharacteristic? Write, GattCharacteristic? Notify)> ResolveCharacteristicsAsync(Device device)
    {
        // The first set whose service and write characteristic both resolve wins; a missing notify
        // characteristic does not move on to the next set.
        foreach (var set in ServiceSets)
        {
            IGattService1? service = null;
            try
            {
                // A lookup error counts as a missing service.
                service = await device.GetServiceAsync(set.Service);
            }
            catch
            {
            }

            if (service is null)
            {
                continue;
            }

            GattCharacteristic? writeChar = null;
            try
            {
                writeChar = await service.GetCharacteristicAsync(set.Write);
            }
            catch
            {
            }

            if (writeChar is null)
            {
                continue;
            }

            Console.WriteLine($"[BLE] 服务 {set.Service} / 写特征 {set.Write}");

            GattCharacteristic? notifyChar = null;
            if (set.Notify is not null)
            {
                try
                {
                    notifyChar = await service.GetCharacteristicAsync(set.Notify);
                }
                catch
                {
                }
            }

            // Notify is null when the set has none, as with the fff0 set, or when the lookup
            // failed; ConnectOnceAsync then skips notification setup.
            return (writeChar, notifyChar);
        }

        // A null write characteristic makes ConnectOnceAsync disconnect and throw.
        return (null, null);
    }
}
