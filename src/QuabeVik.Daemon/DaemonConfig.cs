/*
 * Keeps user preferences as indented JSON in a quabevik folder under the per-user application-data
 * directory. Load reads the file and Save writes it back. Neither method throws: a missing file,
 * an unreadable file or JSON that deserializes to null all give defaults, and write errors are
 * only logged.
 */
using Newtonsoft.Json;

namespace QuabeVik.Daemon;

// 持久化的用户偏好
// 落盘到 ~/.config/quabevik/daemon.json
public class DaemonConfig
{
    // 最后一台连接成功的设备 MAC,由 BLE 连接成功的回调写入
    public string? LastDeviceMac { get; set; }
    // "电量"滑块值 0-1000
    public int ElectricalSlider { get; set; } = 500;

    // 上次是手动断开的:只代表"本次启动不要自动重连",设备连接一旦成功就被清掉
    public bool AutoConnectSuspended { get; set; }

    // 效果库根目录,传给 EffectLibrary.SetAppsRoot
    public string? WorkspaceRoot { get; set; }
    private static string ConfigDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "quabevik");
    private static string ConfigPath => Path.Combine(ConfigDir, "daemon.json");

    public static DaemonConfig Load()
    {
        try
        {
            // A file holding just "null" deserializes to null, so the fallback still returns a
            // usable object.
            if (File.Exists(ConfigPath))
                return JsonConvert.DeserializeObject<DaemonConfig>(File.ReadAllText(ConfigPath)) ?? new DaemonConfig();
        }
        catch (Exception e)
        {
            Console.WriteLine($"[配置] 读取失败,使用默认值: {e.Message}");
        }
        return new DaemonConfig();
    }

    public void Save()
    {
        try
        {
            // Does nothing if the folder already exists; without it the first save on a fresh
            // machine would fail.
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
        catch (Exception e)
        {
            Console.WriteLine($"[配置] 保存失败: {e.Message}");
        }
    }
}
