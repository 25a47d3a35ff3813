/*
 * Converts an EffectObject's tracks into two device frames, one for vibration and one for
 * electrical output. Each frame is 0x68 0x68, a segment-count byte, a run of 16-byte segments,
 * then a 0x16 tail byte. An instance keeps state across calls: the scale applied to every
 * electrical strength, and an ID counter with a uuid-to-ID map. A keep effect must go through
 * RegisterKeepEffect before Encode, because its vibration segments and any later stop track read
 * its ID from that map.
 */
namespace QuabeVik.Daemon.Effects;

/// <summary>EffectObject → 设备帧编码。持有已注册持续效果的 ID 与电流百分比状态,非静态。</summary>
public class EffectFrameEncoder
{
    /// <summary>
    /// Multiplies every electrical strength written by BuildElectricalBytes,
    /// BuildElectricalBytesOnce and BuildWindowsTestFrames; until ModifyElectricalPercent runs
    /// those strengths all encode as zero.
    /// </summary>
    private double _electricalPercent; // 默认 0=不输出电流

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ushort> _registeredEffectIds = new(); // 持续效果 uuid→ID
    /// <summary>
    /// Starts at 1 and is incremented before each use, so the first registered ID is 2; non-keep
    /// vibration segments reuse whatever value it currently holds.
    /// </summary>
    private ushort _idCount = 1;

    /// <summary>
    /// Looked up by track index 0 to 19; every entry names cmd 1 or 4, so front indexes only ever
    /// set bits in the first and fourth mask words of a vibration segment.
    /// </summary>
    private static readonly (byte cmd, ushort bits)[] FrontDot =
    {
        (1, 0x8000), (1, 0x0400), (4, 0x8000), (4, 0x0400), (1, 0x4000), (1, 0x0200), (4, 0x4000), (4, 0x0200),
        (1, 0x2000), (1, 0x0100), (4, 0x2000), (4, 0x0100), (1, 0x1000), (1, 0x0080), (4, 0x1000), (4, 0x0080),
        (1, 0x0800), (1, 0x0040), (4, 0x0800), (4, 0x0040)
    };

    /// <summary>
    /// Looked up by track index minus 100, so indexes 100 to 119; entries name cmd 2 or 3 only,
    /// filling the second and third mask words.
    /// </summary>
    private static readonly (byte cmd, ushort bits)[] BackDot =
    {
        (2, 0x8000), (2, 0x0400), (3, 0x8000), (3, 0x0400), (2, 0x4000), (2, 0x0200), (3, 0x4000), (3, 0x0200),
        (2, 0x2000), (2, 0x0100), (3, 0x2000), (3, 0x0100), (2, 0x1000), (2, 0x0080), (3, 0x1000), (3, 0x0080),
        (2, 0x0800), (2, 0x0040), (3, 0x0800), (3, 0x0040)
    };

    /// <summary>电流档位 slider → 百分比 = (100+1400*slider/1000)/1000(整数除法)。
    /// 档位 0 为 10%,档位越高百分比越大,但增幅很小,用来压低电流上限。</summary>
    public void ModifyElectricalPercent(int slider)
    {
        // Only 1400 * slider / 1000 is integer division; the last division is floating point.
        // Example: slider 500 gives 700000 / 1000 = 700, then (100 + 700) / 1000.0 = 0.8; slider 0
        // gives 0.1.
        _electricalPercent = (100 + 1400 * slider / 1000) / 1000.0;
    }

    /// <summary>Windows 测试帧对:马达帧(固定内容)+ 电击帧(电击强度 = 500 × 当前电流百分比)。</summary>
    public (byte[] shakeFrame, byte[] electricalFrame) BuildWindowsTestFrames()
    {
        ReadOnlySpan<byte> shakeFrame = stackalloc byte[]
        {
            0x68, 0x68, 0x01, 0x02, // 帧头
            0x00, 0x00, 0x00, 0x01,
            0xF4,
            0x00, 0x46,
            0xFF, 0xC0,
            0xFF, 0xC0,
            0xFF, 0xC0,
            0xFF, 0xC0,
            0x16                    // 尾字节
        };

        // Truncates toward zero; at a percent of 0.8 this is 400, written as ch 0x01 and cl 0x90.
        int electrical = (int)(500 * _electricalPercent);
        byte ch = (byte)(electrical >> 8 & 0xFF);
        byte cl = (byte)(electrical & 0xFF);
        ReadOnlySpan<byte> electricalFrame = stackalloc byte[]
        {
            0x68, 0x68, 0x01, 0x11, // 帧头
            0x16,
            0x02, 0xBF,
            0x03, 0xE8,
            0x01, 0x00,
            ch, cl, ch, cl,         // 电击强度(两路)
            0xF0, 0x00, 0xF0, 0x00, // 电击 MASK
            0x16                    // 尾字节
        };
        return (shakeFrame.ToArray(), electricalFrame.ToArray());
    }

    /// <summary>为持续效果分配递增的设备 ID 并按 uuid 登记。</summary>
    public ushort RegisterKeepEffect(string uuid)
    {
        // Every call takes a fresh ID, even for a uuid already registered; the map entry is
        // overwritten, so a later stop track targets only the newest ID.
        _idCount++;
        _registeredEffectIds[uuid] = _idCount;
        return _idCount;
    }

    /// <summary>EffectObject → (震动帧, 电击帧)。振动=0x01/0x02(持续 0x03/0x04);持续电击=0x11;单次电击=0x10;停止=0x20。</summary>
    public (byte[] shake, byte[] electrical) Encode(EffectObject obj)
    {
        var shakeBytes = new List<byte> { 0x68, 0x68 };
        var electricalBytes = new List<byte> { 0x68, 0x68 };
        int shake = 0;
        int electrical = 0;

        // The counters must match the segments actually written, because they become the count
        // byte.
        foreach (var track in obj.trackList)
        {
            if (track.action_type == ActionType.Stop)
            {
                // Both frames are tried with the same stopName, and a frame gains a segment and a
                // count only when that name is registered. The loop ends here, so tracks after the
                // first Stop are never encoded.
                if (BuildStopBytes(shakeBytes, track)) shake++;
                if (BuildStopBytes(electricalBytes, track)) electrical++;
                break;
            }

            if (track.action_type == ActionType.Shake)
            {
                BuildShakeBytes(shakeBytes, track, obj.keep, obj.uuid);
                shake++;
                // FadeInAndOut writes two segments, the rise and then the fall, so it adds a
                // second count.
                if (track.intensity_mode == IntensityMode.FadeInAndOut) shake++;
            }

            if (track.action_type == ActionType.Electrical)
            {
                // Sets Const on the caller's track object itself; the electrical segments read
                // only start_intensity.
                track.intensity_mode = IntensityMode.Const;
                electrical++;
                if (track.once) BuildElectricalBytesOnce(electricalBytes, track);
                else BuildElectricalBytes(electricalBytes, track);
            }
        }

        // The count byte goes right after the two header bytes and keeps only its low 8 bits.
        // Example: one Const shake track gives a frame of 2 + 1 + 16 + 1 = 20 bytes.
        shakeBytes.Insert(2, (byte)shake);
        shakeBytes.Add(0x16);
        electricalBytes.Insert(2, (byte)electrical);
        electricalBytes.Add(0x16);

        // A frame with no segments comes back as an empty array instead of a bare header and tail.
        return (shake > 0 ? shakeBytes.ToArray() : Array.Empty<byte>(),
                electrical > 0 ? electricalBytes.ToArray() : Array.Empty<byte>());
    }

    /// <summary>
    /// Writes one 16-byte segment: flag, ID, big-endian start and end time, two intensity bytes,
    /// and four big-endian mask words. FadeInAndOut builds a second segment in fadeOutBytes and
    /// appends it after the first.
    /// </summary>
    private void BuildShakeBytes(List<byte> bytes, TrackObject track, bool keep, string uuid)
    {
        var fadeOutBytes = new List<byte>();

        // Const picks 0x01 or 0x03, and the other modes 0x02 or 0x04; keep selects the higher
        // value of each pair.
        byte eventFlag = track.intensity_mode == IntensityMode.Const
            ? (byte)(keep ? 0x03 : 0x01)
            : (byte)(keep ? 0x04 : 0x02);
        // 持续效果使用登记时分配的 ID(停止命令按它停),其余使用当前 ID
        byte effectId = (byte)(keep ? _registeredEffectIds.GetValueOrDefault(uuid) : _idCount);

        // A keep effect whose uuid was never registered gets ID 0 from GetValueOrDefault; only the
        // low byte of any ID is written.
        bytes.Add(eventFlag);
        bytes.Add(effectId);

        if (track.intensity_mode == IntensityMode.FadeInAndOut)
        {
            fadeOutBytes.Add(eventFlag);
            fadeOutBytes.Add(effectId);
        }

        if (track.intensity_mode == IntensityMode.FadeInAndOut)
        {
            // Example: start 100 and end 300 give middle 200. The first segment runs 100→200 from
            // start to end intensity, the second 200→300 with the intensities swapped; an odd sum
            // rounds down.
            int middleTime = (track.end_time + track.start_time) / 2;
            AddBigEndian(bytes, track.start_time);
            AddBigEndian(bytes, middleTime);
            AddBigEndian(fadeOutBytes, middleTime);
            AddBigEndian(fadeOutBytes, track.end_time);
        }
        else
        {
            AddBigEndian(bytes, track.start_time);
            AddBigEndian(bytes, track.end_time);
        }

        // Intensities keep only their low 8 bits.
        byte startIntensity = (byte)track.start_intensity;
        byte endIntensity = (byte)track.end_intensity;
        switch (track.intensity_mode)
        {
            case IntensityMode.Const:
                bytes.Add(startIntensity);
                bytes.Add(startIntensity);
                break;
            case IntensityMode.Fade:
                bytes.Add(startIntensity);
                bytes.Add(endIntensity);
                break;
            case IntensityMode.FadeInAndOut:
                bytes.Add(startIntensity);
                bytes.Add(endIntensity);
                fadeOutBytes.Add(endIntensity);
                fadeOutBytes.Add(startIntensity);
                break;
        }

        // Each index ORs one bit into one mask word; indexes 0..19 use FrontDot, 100..119 use
        // BackDot, and any other value, including negatives and 20..99, is ignored.
        ushort cmd1 = 0, cmd2 = 0, cmd3 = 0, cmd4 = 0;
        foreach (int indexNum in track.index)
        {
            if (indexNum < 100)
            {
                if (indexNum >= 0 && indexNum < FrontDot.Length)
                {
                    var (cmd, bits) = FrontDot[indexNum];
                    if (cmd == 0x01) cmd1 |= bits;
                    if (cmd == 0x04) cmd4 |= bits;
                }
            }
            else
            {
                int n = indexNum - 100;
                if (n >= 0 && n < BackDot.Length)
                {
                    var (cmd, bits) = BackDot[n];
                    if (cmd == 0x02) cmd2 |= bits;
                    if (cmd == 0x03) cmd3 |= bits;
                }
            }
        }

        // Masks are written in cmd order 1, 2, 3, 4, high byte first. They are also copied into
        // fadeOutBytes, which is discarded unless the mode is FadeInAndOut.
        foreach (ushort mask in new[] { cmd1, cmd2, cmd3, cmd4 })
        {
            bytes.Add((byte)(mask >> 8 & 0xFF));
            bytes.Add((byte)(mask & 0xFF));
            fadeOutBytes.Add((byte)(mask >> 8 & 0xFF));
            fadeOutBytes.Add((byte)(mask & 0xFF));
        }

        if (track.intensity_mode == IntensityMode.FadeInAndOut)
            bytes.AddRange(fadeOutBytes);
    }

    /// <summary>
    /// Continuous segment layout: 0x11, 0, big-endian start and end, the low byte of interval, 0,
    /// the scaled strength twice, then the four-byte mask.
    /// </summary>
    private void BuildElectricalBytes(List<byte> bytes, TrackObject track)
    {
        bytes.Add(0x11);
        bytes.Add(0x00);

        AddBigEndian(bytes, track.start_time);
        AddBigEndian(bytes, track.end_time);
        bytes.Add((byte)track.interval);
        bytes.Add(0x00);

        // Example: start_intensity 200 at percent 0.8 gives 160, written as 0x00 0xA0 for both
        // channels.
        int electrical = (int)(track.start_intensity * _electricalPercent); // Const 段
        byte eh = (byte)(electrical >> 8 & 0xFF);
        byte el = (byte)(electrical & 0xFF);

        bytes.Add(eh); bytes.Add(el); bytes.Add(eh); bytes.Add(el);

        AddElectricalMask(bytes, track);
    }

    /// <summary>
    /// Single-shot segment: start time only, four zero bytes where end and interval would be, the
    /// scaled strength once followed by two zeros, then the mask, so it is still 16 bytes.
    /// </summary>
    private void BuildElectricalBytesOnce(List<byte> bytes, TrackObject track)
    {
        bytes.Add(0x10);
        bytes.Add(0x00);

        AddBigEndian(bytes, track.start_time);
        bytes.Add(0x00);
        bytes.Add(0x00);
        bytes.Add(0x00);
        bytes.Add(0x00);

        int electrical = (int)(track.start_intensity * _electricalPercent);
        bytes.Add((byte)(electrical >> 8 & 0xFF));
        bytes.Add((byte)(electrical & 0xFF));
        bytes.Add(0x00);
        bytes.Add(0x00);

        AddElectricalMask(bytes, track);
    }

    /// <summary>
    /// Any index below 100 sets the first byte to 0xF0, and any index of 100 or more sets the
    /// third; an empty index list leaves both zero.
    /// </summary>
    private static void AddElectricalMask(List<byte> bytes, TrackObject track)
    {
        byte frontMask = 0, backMask = 0;
        foreach (int indexNum in track.index)
        {
            if (indexNum < 100) frontMask = 0xF0;
            else backMask = 0xF0;
        }
        bytes.Add(frontMask);
        bytes.Add(0x00);
        bytes.Add(backMask);
        bytes.Add(0x00);
    }

    /// <summary>停止效果字节:命令 0x20 + 已注册的效果 ID 字节 + 14 字节 0。
    /// stopName 未注册时不输出任何字节,返回 false。</summary>
    private bool BuildStopBytes(List<byte> bytes, TrackObject track)
    {
        // The key is stopName, matched against the uuids given to RegisterKeepEffect; only the low
        // byte of the ID is written.
        if (!_registeredEffectIds.TryGetValue(track.stopName, out ushort effectId)) return false; // 未注册:静默丢弃
        bytes.Add(0x20); // 停止命令
        bytes.Add((byte)effectId);
        for (int i = 0; i < 14; i++) bytes.Add(0x00);
        return true;
    }

    /// <summary>
    /// Writes the low 16 bits, high byte first: 300 becomes 0x01 0x2C, and values above 65535 lose
    /// their upper bits.
    /// </summary>
    private static void AddBigEndian(List<byte> bytes, int value)
    {
        bytes.Add((byte)(value >> 8 & 0xFF));
        bytes.Add((byte)(value & 0xFF));
    }
}
