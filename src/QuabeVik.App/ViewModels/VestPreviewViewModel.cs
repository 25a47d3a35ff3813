/*
 * Drives a live preview of a vest with 20 vibration points and two electrode points on each side.
 * Feed parses an effect JSON into tracks and registers it with the current tick count as its
 * start. A 30 ms DispatcherTimer calls OnTick, which drops finished effects, evaluates every
 * active track at its elapsed time and keeps the highest level per point across all effects. Feed
 * can run on any thread, so the active list is guarded by a lock, while OnTick writes dot levels
 * on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json.Linq;

namespace QuabeVik.App.ViewModels;

public partial class VestPreviewViewModel : ObservableObject
{
    // 背心外框坐标（对照图顶点 148,167 / 532,152 校准）：20 个震动点 4 列 × 5 行
    private const double FrontOx = 148, FrontOy = 167;
    private const double BackOx = 532, BackOy = 152;
    /// <summary>
    /// Offsets from a side's origin, where grid index i maps to column i % 4 and row i / 4. For
    /// example, index 5 is column 1, row 1, giving offset (36, 40).
    /// </summary>
    private static readonly double[] ColX = { 8, 36, 64, 93 };
    private static readonly double[] RowY = { 4, 40, 76, 112, 148 };

    public VestDot[] FrontDots { get; } = CreateGrid(FrontOx, FrontOy);
    public VestDot[] BackDots { get; } = CreateGrid(BackOx, BackOy);
    /// <summary>
    /// Front grid, then back grid, then the four electrode dots, filled in the constructor. Clear
    /// resets every dot in it.
    /// </summary>
    public IReadOnlyList<VestDot> Dots { get; }
    // 电刺激：每侧 2 个电极点，左右相对于背心中线；Angle 呈 V 字形
    private readonly VestDot _elecFrontA = new() { X = 86.5, Y = 231.5, Angle = -64 };
    private readonly VestDot _elecFrontB = new() { X = 305.5, Y = 231.5, Angle = 64 };
    private readonly VestDot _elecBackA = new() { X = 470.5, Y = 231.5, Angle = -64 };
    private readonly VestDot _elecBackB = new() { X = 689.5, Y = 231.5, Angle = 64 };

    [ObservableProperty]
    private double _electricalFront;
    [ObservableProperty]
    private double _electricalBack;

    private readonly DispatcherTimer _timer;
    private readonly object _lock = new();
    private readonly List<ActiveEffect> _active = new();

    public VestPreviewViewModel()
    {
        Dots = FrontDots.Concat(BackDots).Concat(new[] { _elecFrontA, _elecFrontB, _elecBackA, _elecBackB }).ToArray();
        // Gives about 33 updates per second, and ticks only between Start and Stop.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Render, OnTick);
    }

    private static VestDot[] CreateGrid(double ox, double oy) =>
        Enumerable.Range(0, 20).Select(i => new VestDot { X = ox + ColX[i % 4], Y = oy + RowY[i / 4] }).ToArray();

    public void Start()
    {
        // Effects fed before Start are discarded so playback begins empty.
        lock (_lock) _active.Clear();
        Clear();
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
        lock (_lock) _active.Clear();
        Clear();
    }

    /// <summary>解析 .tact JSON，登记为一次播放（时间从当前时刻开始）。</summary>
    public void Feed(string effectJson)
    {
        var tracks = new List<Track>();
        int duration = 0;
        try
        {
            var root = JObject.Parse(effectJson);
            // Both list keys are read, so a document carrying both has all its tracks merged into
            // one effect.
            foreach (var key in new[] { "tracks", "trackList" })
            {
                if (root[key] is not JArray list) continue;
                foreach (var o in list.OfType<JObject>())
                {
                    // A missing or unknown action_type counts as a shake, and an unknown
                    // intensity_mode counts as constant.
                    int action = o.Value<string>("action_type") switch { "Electrical" => ActElectrical, "Stop" => ActStop, _ => ActShake };
                    int mode = o.Value<string>("intensity_mode") switch { "Fade" => Fade, "FadeInAndOut" => FadeInAndOut, _ => Const };
                    int[] index = o["index"] is JArray ia ? ia.Select(v => (int)v).ToArray() : Array.Empty<int>();
                    int st = GetInt(o, "start_time");
                    int en = GetInt(o, "end_time");
                    tracks.Add(new Track(action, mode, st, en,
                        GetInt(o, "start_intensity"), GetInt(o, "end_intensity"), index));
                    // Duration is the latest end_time, so the effect stays active until its last
                    // track ends, even across gaps.
                    duration = Math.Max(duration, en);
                }
            }
        }
        catch { return; }
        // A parse failure or a non-integer index returns above without registering anything. A
        // document with no tracks is ignored too.
        if (tracks.Count == 0) return;
        lock (_lock)
            _active.Add(new ActiveEffect { StartTick = Environment.TickCount64, Tracks = tracks, Duration = duration });
    }

    private void OnTick(object? sender, EventArgs e)
    {
        var now = Environment.TickCount64;
        var frontLevels = new double[20];
        var backLevels = new double[20];
        double frontE = 0, backE = 0;
        lock (_lock)
        {
            // Finished effects are removed before evaluation. An effect lasting 1000 ms is gone on
            // the first tick at or after 1000 ms.
            _active.RemoveAll(effect => now - effect.StartTick >= effect.Duration);
            foreach (var effect in _active)
            {
                int t = (int)(now - effect.StartTick);
                foreach (var track in effect.Tracks)
                {
                    // Stop tracks add nothing, and a track is active only for Start <= t < End.
                    if (track.Action == ActStop || t < track.Start || t >= track.End) continue;
                    // Intensities use a 0–100 scale mapped to 0–1, so 150 clamps to 1 and a
                    // negative value clamps to 0.
                    double lvl = Math.Clamp(IntensityAt(track, t) / 100.0, 0, 1);
                    // Vibration indexes 0–19 address the front grid and 100–119 the back. Any
                    // other vibration index is ignored.
                    foreach (int i in track.Index)
                    {
                        if (track.Action == ActElectrical)
                        {
                            // Electrical indexes below 100 drive the front and all others the
                            // back, with one level per side.
                            if (i < 100) frontE = Math.Max(frontE, lvl); else backE = Math.Max(backE, lvl);
                        }
                        else if (i is >= 0 and < 20) frontLevels[i] = Math.Max(frontLevels[i], lvl);
                        else if (i is >= 100 and < 120) backLevels[i - 100] = Math.Max(backLevels[i - 100], lvl);
                    }
                }
            }
        }
        for (int i = 0; i < 20; i++)
        {
            FrontDots[i].Level = frontLevels[i];
            BackDots[i].Level = backLevels[i];
        }
        // Both electrodes on a side share one level.
        _elecFrontA.Level = _elecFrontB.Level = frontE;
        _elecBackA.Level = _elecBackB.Level = backE;
        ElectricalFront = frontE;
        ElectricalBack = backE;
    }

    // 区间强度随时间的插值（const / fade / fade_in_and_out）
    private static double IntensityAt(Track track, int t)
    {
        // For example, a FadeInAndOut track from 0 to 100 over 0–1000 ms gives 50 at t=250, 100 at
        // t=500 and 50 again at t=750. A Fade track rises linearly from StartI to EndI instead.
        double span = track.End - track.Start;
        // When End does not exceed Start, the guard avoids dividing by a zero or negative span.
        if (span <= 0) return track.StartI;
        double x = (t - track.Start) / span;
        return track.Mode switch
        {
            Fade => track.StartI + (track.EndI - track.StartI) * x,
            FadeInAndOut => x < 0.5 ? track.StartI + (track.EndI - track.StartI) * (x * 2) : track.EndI + (track.StartI - track.EndI) * ((x - 0.5) * 2),
            _ => track.StartI,
        };
    }

    private void Clear()
    {
        foreach (var d in Dots) d.Level = 0;
        ElectricalFront = 0;
        ElectricalBack = 0;
    }

    private static int GetInt(JObject o, string key, int defaultValue = 0)
    {
        var token = o[key];
        if (token == null) return defaultValue;
        // Numbers sent as strings are parsed here, and unparsable text falls back to the default
        // instead of throwing.
        if (token.Type == JTokenType.String) // 字符串形式的数值，兜底解析
            return int.TryParse((string)token, out var v) ? v : defaultValue;
        // Other token types are cast directly, so a non-numeric value throws and Feed drops the
        // whole effect.
        return (int)token;
    }

    /// <summary>
    /// These codes are chosen by the switches in Feed and tested in OnTick.
    /// </summary>
    private const int ActShake = 0, ActElectrical = 1, ActStop = 2;
    private const int Const = 0, Fade = 1, FadeInAndOut = 2;

    private sealed class ActiveEffect
    {
        /// <summary>
        /// This is Environment.TickCount64 in milliseconds at Feed time, and all track times are
        /// relative to it.
        /// </summary>
        public long StartTick;
        public int Duration;
        public List<Track> Tracks = new();
    }

    private readonly record struct Track(int Action, int Mode, int Start, int End, int StartI, int EndI, int[] Index);
}
