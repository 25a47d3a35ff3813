/*
 * Drives the Bluetooth discovery dialog. It asks the daemon client for a scan and lists the
 * returned devices that are not already connected, then lets the user pick one. Construction
 * starts a scan at once, which is why IsScanning begins true. Connecting sends the request, then
 * polls the daemon status until it reports that same MAC as connected. At that point
 * CloseRequested tells the host to close the dialog, and Cancel raises the same event.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json.Linq;
using QuabeVik.App.Services;

namespace QuabeVik.App.ViewModels;

/// <summary>
/// 发现设备对话框 ViewModel — 扫描并配对 QuabeVik 蓝牙设备。
/// 因为配对成功后控制反向，整个 UI 会被关闭，所以关闭逻辑交给调用方。
/// </summary>
public partial class DiscoverBleViewModel : ObservableObject
{
    private readonly DaemonClient _client;
    public event Action? CloseRequested;

    public ObservableCollection<DiscoverDeviceItem> Devices { get; } = new();

    [ObservableProperty] private bool _isScanning = true;
    [ObservableProperty] private bool _devicesEmpty;

    public DiscoverBleViewModel(DaemonClient client)
    {
        _client = client;
        // The constructor does not wait for the scan, and ScanAsync catches its own failures, so a
        // bad scan cannot break construction.
        _ = ScanAsync();
    }

    [RelayCommand]
    private async Task ScanAsync()
    {
        IsScanning = true;
        DevicesEmpty = false;
        try
        {
            var resp = await _client.CallAsync("ble_scan", "", MainViewModel.CallTimeout);
            // The list is cleared only after the call returns, so a scan that throws keeps the
            // previous list on screen.
            Devices.Clear();
            if (resp != null)
            {
                var arr = JObject.Parse(resp)["devices"] as JArray;
                // A missing or non-array "devices" field yields no items rather than an error.
                foreach (var d in arr ?? new JArray())
                {
                    // 已连接的设备排除
                    if (d.Value<bool>("connected")) continue;
                    Devices.Add(new DiscoverDeviceItem(
                        d.Value<string>("name") ?? "?",
                        d.Value<string>("mac") ?? ""));
                }
            }
        }
        catch { /* 扫描超时等失败暂不弹窗 */ }
        finally
        {
            IsScanning = false;
            // This is set in finally so the empty state shows after both failed and successful
            // scans.
            DevicesEmpty = Devices.Count == 0;
        }
    }

    [RelayCommand]
    private async Task ConnectAsync(DiscoverDeviceItem item)
    {
        item.IsConnecting = true;
        try
        {
            await _client.CallAsync("ble_connect", item.Mac, MainViewModel.CallTimeout);
            // 每秒轮询一次，等到 daemon 报告已连接（最多 25 秒）
            for (int i = 0; i < 25; i++)
            {
                await Task.Delay(1000);
                var status = await _client.CallAsync("get_status", "", MainViewModel.CallTimeout);
                if (status == null) continue;
                var obj = JObject.Parse(status);
                // Both conditions must hold: a daemon connected to some other device does not
                // count, and the MAC comparison ignores case.
                if (obj.Value<bool>("connected") &&
                    string.Equals(obj.Value<string>("mac"), item.Mac, StringComparison.OrdinalIgnoreCase))
                {
                    CloseRequested?.Invoke();
                    return;
                }
            }
        }
        catch { }
        finally
        {
            // This runs on every exit, including when all 25 polls pass without a match or a call
            // throws. In those cases only the row's animation stops and the dialog stays open for
            // another try.
            item.IsConnecting = false;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke();
}

/// <summary>发现列表项 — IsConnecting 用于单行的连接动画。</summary>
public partial class DiscoverDeviceItem : ObservableObject
{
    public string Name { get; }
    public string Mac { get; }

    [ObservableProperty] private bool _isConnecting;

    public DiscoverDeviceItem(string name, string mac)
    {
        Name = name;
        Mac = mac;
    }
}
