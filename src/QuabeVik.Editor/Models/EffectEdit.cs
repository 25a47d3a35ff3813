/*
 * Holds editable effect data: an effect with named tracks, each track carrying timing, intensity,
 * priority and name settings plus a short-keyed flag map. The static Copy methods build deep
 * copies, with the effect copy calling the track copy for each entry. The copy gets new
 * dictionaries, so adding or removing tracks or flags on it leaves the source unchanged.
 */
using System;
using System.Collections.Generic;
using IxreZa;
namespace QuabeVik.Editor.Models;
public class EffectEdit_EffectObj
{
    public string name = String.Empty;
    public string uuid = string.Empty;
    public bool keep;
    public Dictionary<string, EffectEdit_TrackObj> trackList = new();
    /// <summary>
    /// src and its trackList must be non-null, or the copy throws.
    /// </summary>
    public static EffectEdit_EffectObj Copy(EffectEdit_EffectObj src)
    {
        Dictionary<string, EffectEdit_TrackObj> dict = new Dictionary<string, EffectEdit_TrackObj>();
        foreach (KeyValuePair<string, EffectEdit_TrackObj> pair in src.trackList)
            dict.Add(pair.Key, EffectEdit_TrackObj.Copy(pair.Value));
        return new EffectEdit_EffectObj { name = src.name, uuid = src.uuid, keep = src.keep, trackList = dict };
    }
}

public class EffectEdit_TrackObj
{
    public Eff_ActionType ActionType { get; set; }
    public Eff_IntensityMode IntensityMode { get; set; }
    public short Priority { get; set; }
    public bool Once { get; set; }
    public string EditName { get; set; } = string.Empty;
    public string StopName { get; set; } = string.Empty;
    public int Interval { get; set; }
    public int StartTime { get; set; }
    public int EndTime { get; set; }
    public int StartIntensity { get; set; }
    public int EndIntensity { get; set; }
    public Dictionary<short, bool> index { get; set; } = new Dictionary<short, bool>();
    public string Uuid { get; set; } = string.Empty;
    public static EffectEdit_TrackObj Copy(EffectEdit_TrackObj s)
    {
        return new EffectEdit_TrackObj { ActionType = s.ActionType, IntensityMode = s.IntensityMode,
            Priority = s.Priority, Once = s.Once, EditName = s.EditName, StopName = s.StopName,
            Interval = s.Interval, StartTime = s.StartTime, EndTime = s.EndTime,
            StartIntensity = s.StartIntensity, EndIntensity = s.EndIntensity, Uuid = s.Uuid,
            index = s.index == null ? new Dictionary<short, bool>() : new Dictionary<short, bool>(s.index) };
    }
}
