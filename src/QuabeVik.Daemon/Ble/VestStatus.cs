/*
 * Holds the vest's connection and battery state, filled in by VestDevice and exported as a compact
 * JSON string. ApplyNotification checks a 20-byte status frame and turns three big-endian raw
 * battery values into coarse percentages through ToPercentage. ResetBattery restores the defaults
 * when a new link starts.
 */
using Newtonsoft.Json.Linq;

namespace QuabeVik.Daemon.Ble;

/// <summary>背心连接与电量状态。</summary>
public class VestStatus
{
    public bool Connected { get; set; }

    public string? DeviceName { get; set; }

    public string? Mac { get; set; }

    /// <summary>1=ME01,2=ME02,其他=未识别。</summary>
    public int VestStyle { get; set; }

    /// <summary>背心电量。</summary>
    public int VestBatteryPercent { get; set; } = 100;

    public int? LeftBatteryPercent { get; set; }

    public int? RightBatteryPercent { get; set; }

    public DateTimeOffset LastUpdate { get; set; }

    /// <summary>新连接建立时重置电量显示。</summary>
    public void ResetBattery()
    {
        VestBatteryPercent = 100;
        LeftBatteryPercent = null;
        RightBatteryPercent = null;
    }

    /// <summary>解析 20 字节状态通知,忽略非状态报文。</summary>
    public bool ApplyNotification(byte[] data)
    {
        // Only exactly 20 bytes with these fixed header and trailer bytes pass; anything else
        // returns false and leaves the state unchanged.
        if (data.Length != 20 || data[0] != 0x68 || data[1] != 0x68 || data[2] != 0x01 || data[^1] != 0x16)
        {
            return false;
        }

        // Big-endian 16-bit value from bytes 9 and 10: 0x0F then 0xA0 gives 4000.
        var raw = (data[9] << 8) | data[10];
        var model = data[3];
        var isKnownModel = model is 0x80;
        // Model 0x80 is accepted with any raw value, 0x01 or 0x02 only when raw lies in
        // 2000..5000, and every other model byte is rejected.
        var isRawBattery = model is 0x01 or 0x02 && raw is >= 2000 and <= 5000;
        if (!isKnownModel && !isRawBattery)
        {
            return false;
        }

        // Stores the model byte itself, so a 0x80 frame sets 128, which ToJson reports as Unknown.
        VestStyle = data[3];
        VestBatteryPercent = ToPercentage(raw);
        LeftBatteryPercent = ToPercentage((data[13] << 8) | data[14]);
        RightBatteryPercent = ToPercentage((data[17] << 8) | data[18]);
        LastUpdate = DateTimeOffset.Now;
        return true;
    }

    /// <summary>电池原始值 → 百分比。</summary>
    public static int ToPercentage(int raw) => raw switch
    {
        > 3900 => 100,
        > 3700 => 75,
        > 3400 => 50,
        > 3000 => 25,
        > 2500 => 15,
        _ => 0,
    };

    public string ToJson()
    {
        // last_update is null until a notification has been accepted, since LastUpdate keeps its
        // default value before that.
        return new JObject
        {
            ["connected"] = Connected,
            ["device_name"] = DeviceName,
            ["mac"] = Mac,
            ["vest_style"] = VestStyle switch
            {
                1 => "ME01",
                2 => "ME02",
                _ => "Unknown",
            },
            ["vest_battery"] = VestBatteryPercent,
            ["left_battery"] = LeftBatteryPercent,
            ["right_battery"] = RightBatteryPercent,
            ["last_update"] = LastUpdate == default ? null : LastUpdate.ToString("O"),
        }.ToString(Newtonsoft.Json.Formatting.None);
    }
}
