/*
 * Holds one effect being edited and converts it between three shapes: the editing model, a
 * FlatSharp binary file and the compact JSON play body. Load parses bytes through FromFbs, and
 * Save goes through ToFbs; both set CurrentPath. Adding, cloning and loading tracks draw generated
 * names from two counters shared across the instance, which NewEffect and FromFbs reset to zero.
 * Tracks live in trackList keyed by their Uuid, and only index entries set to true survive either
 * export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FlatSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuabeVik.Editor.Models;
using IxreZa;
namespace QuabeVik.Editor.Services;
/// <summary>Effect construction, file load/save and the play JSON the daemon
/// expects (play_effect body: {"name","uuid","keep","tracks":[{...}]}).</summary>
public class EditorManager
{
    /// <summary>
    /// Replaced wholesale by SetCurrent, NewEffect and Load; the track methods change it in place.
    /// </summary>
    public EffectEdit_EffectObj Current { get; private set; } = new();
    public string? CurrentPath { get; private set; }
    /// <summary>
    /// Next suffix for generated shake and electrical names; post-increment makes the first track
    /// shake_0 and the next shake_1.
    /// </summary>
    private int _shakeSeq, _elecSeq;

    /// <summary>
    /// Leaves CurrentPath and both name counters as they were.
    /// </summary>
    public void SetCurrent(EffectEdit_EffectObj eff) => Current = eff;

    public void NewEffect()
    {
        Current = new EffectEdit_EffectObj { uuid = Guid.NewGuid().ToString() };
        CurrentPath = null;
        _shakeSeq = _elecSeq = 0;
    }

    public void Load(string path)
    {
        var data = File.ReadAllBytes(path);
        var obj = Eff_EffectObject.Serializer.Parse(data);
        Current = FromFbs(obj);
        CurrentPath = path;
    }

    public void Save(string path)
    {
        var obj = ToFbs(Current);
        // The buffer is sized to the serializer's upper bound, and Write returns the real length,
        // so only the first len bytes reach the file.
        var buf = new byte[Eff_EffectObject.Serializer.GetMaxSize(obj)];
        int len = Eff_EffectObject.Serializer.Write(buf, obj);
        // File.Create truncates an existing file; CurrentPath changes only after the write
        // returns.
        using var fs = File.Create(path); fs.Write(buf, 0, len); CurrentPath = path;
    }

    public EffectEdit_TrackObj AddShakeTrack()
    {
        // Defaults are constant intensity 60 from time 0 to 500.
        var t = new EffectEdit_TrackObj { Uuid = Guid.NewGuid().ToString(), ActionType = Eff_ActionType.Shake,
            IntensityMode = Eff_IntensityMode.Const, EditName = $"shake_{_shakeSeq++}",
            StartTime = 0, EndTime = 500, StartIntensity = 60, EndIntensity = 60 };
        Current.trackList[t.Uuid] = t; return t;
    }

    public EffectEdit_TrackObj AddElectricalTrack()
    {
        // Same defaults as a shake track, except Once is true.
        var t = new EffectEdit_TrackObj { Uuid = Guid.NewGuid().ToString(), ActionType = Eff_ActionType.Electrical,
            IntensityMode = Eff_IntensityMode.Const, Once = true, EditName = $"electrical_{_elecSeq++}",
            StartTime = 0, EndTime = 500, StartIntensity = 60, EndIntensity = 60 };
        Current.trackList[t.Uuid] = t; return t;
    }

    public EffectEdit_TrackObj? CloneTrack(string uuid)
    {
        // An unknown uuid returns null and leaves trackList and the counters unchanged.
        if (!Current.trackList.TryGetValue(uuid, out var src)) return null;
        var c = EffectEdit_TrackObj.Copy(src);
        c.Uuid = Guid.NewGuid().ToString();
        // A clone gets a fresh Uuid and the next sequence name, so it never collides with its
        // source in trackList.
        c.EditName = c.ActionType == Eff_ActionType.Electrical ? $"electrical_{_elecSeq++}" : $"shake_{_shakeSeq++}";
        Current.trackList[c.Uuid] = c; return c;
    }

    /// <summary>
    /// An absent uuid is ignored, since Dictionary.Remove just returns false.
    /// </summary>
    public void RemoveTrack(string uuid) => Current.trackList.Remove(uuid);

    /// <summary>Play-effect JSON body consumed by the daemon's tact API.</summary>
    public string ToPlayJson()
    {
        var tracks = new JArray();
        // Tracks are written in the dictionary's enumeration order.
        foreach (var t in Current.trackList.Values)
        {
            tracks.Add(new JObject
            {
                ["start_time"] = t.StartTime,
                ["end_time"] = t.EndTime,
                ["stop_name"] = t.StopName ?? "",
                ["start_intensity"] = t.StartIntensity,
                ["end_intensity"] = t.EndIntensity,
                ["intensity_mode"] = t.IntensityMode.ToString(),
                ["action_type"] = t.ActionType.ToString(),
                ["once"] = t.Once ? "True" : "False",
                ["interval"] = t.Interval,
                ["index"] = new JArray(SelectedIndices(t))
            });
        }
        var obj = new JObject
        {
            ["name"] = Current.name,
            ["uuid"] = string.IsNullOrEmpty(Current.uuid) ? Guid.NewGuid().ToString() : Current.uuid,
            ["keep"] = Current.keep ? "True" : "False",
            ["tracks"] = tracks
        };
        // Formatting.None yields one line with no whitespace.
        return obj.ToString(Formatting.None);
    }

    /// <summary>
    /// Only body points marked true are sent; entries set to false are kept for editing but
    /// skipped.
    /// </summary>
    private static IEnumerable<int> SelectedIndices(EffectEdit_TrackObj t)
        => t.index.Where(kv => kv.Value).Select(kv => (int)kv.Key);

    private static Eff_EffectObject ToFbs(EffectEdit_EffectObj src)
    {
        var obj = new Eff_EffectObject { Keep = src.keep, Uuid = src.uuid, Name = src.name, TrackList = new List<Eff_TrackObject>() };
        foreach (var t in src.trackList.Values)
        {
            obj.TrackList.Add(new Eff_TrackObject {
                IntensityMode = t.IntensityMode, ActionType = t.ActionType, Once = t.Once, Priority = t.Priority,
                StartTime = t.StartTime, EndTime = t.EndTime, StopName = t.StopName,
                Interval = t.Interval, EditName = t.EditName, EndIntensity = t.EndIntensity,
                StartIntensity = t.StartIntensity,
                Index = t.index.Where(kv => kv.Value).Select(kv => kv.Key).ToList()
            });
        }
        return obj;
    }

    private EffectEdit_EffectObj FromFbs(Eff_EffectObject obj)
    {
        // A missing uuid becomes a fresh GUID and a missing name an empty string.
        var e = new EffectEdit_EffectObj { keep = obj.Keep, uuid = obj.Uuid ?? Guid.NewGuid().ToString(), name = obj.Name ?? "" };
        // Sequences restart on load so unnamed tracks are numbered from zero within this file.
        _shakeSeq = _elecSeq = 0;
        foreach (var t in obj.TrackList ?? new List<Eff_TrackObject>())
        {
            // Every loaded track gets a new Uuid, because the binary format does not store one.
            var tr = new EffectEdit_TrackObj { IntensityMode = t.IntensityMode, ActionType = t.ActionType, Once = t.Once,
                Priority = t.Priority, StartTime = t.StartTime, EndTime = t.EndTime, StopName = t.StopName ?? "",
                Interval = t.Interval,
                EditName = !string.IsNullOrEmpty(t.EditName) ? t.EditName : $"{(t.ActionType != Eff_ActionType.Electrical ? $"shake_{_shakeSeq++}" : $"electrical_{_elecSeq++}")}",
                EndIntensity = t.EndIntensity, StartIntensity = t.StartIntensity, Uuid = Guid.NewGuid().ToString(),
                index = new Dictionary<short, bool>() };
            // Each stored index is marked true; false entries were dropped on save, so after
            // reload only selected points exist, and duplicates collapse into one key.
            foreach (var i in t.Index ?? new List<short>()) tr.index[i] = true;
            e.trackList[tr.Uuid] = tr;
        }
        return e;
    }
}
