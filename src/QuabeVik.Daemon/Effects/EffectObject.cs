/*
 * Reads effect definitions from JSON into an EffectObject with its TrackObject list, and writes
 * them back out. Parsing is lenient: missing keys fall back to defaults, numbers may be given as
 * strings, unknown enum names fall to the first enum case, and flags are true only for the string
 * "True" in any case. ToJson writes the tracks under "tracks", with enums and flags as strings, in
 * the form FromJson reads.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuabeVik.Daemon.Effects;

public enum ActionType
{
    Shake,
    Electrical,
    Stop,
}

public enum IntensityMode
{
    Const,
    Fade,
    FadeInAndOut,
}

public class TrackObject
{
    public int[] index = [];
    public int start_time;
    public int end_time;
    public string stopName = string.Empty;
    public int start_intensity;
    public int end_intensity;
    public IntensityMode intensity_mode;
    public ActionType action_type;
    public bool once;
    public int interval;

    /// <summary>
    /// The string switches are case-sensitive, so "electrical" or any unknown action_type maps to
    /// Shake, and any unknown intensity_mode maps to Const.
    /// </summary>
    public static TrackObject FromJson(JObject o)
    {
        return new TrackObject
        {
            start_time = GetInt(o, "start_time"),
            end_time = GetInt(o, "end_time"),
            start_intensity = GetInt(o, "start_intensity"),
            end_intensity = GetInt(o, "end_intensity"),
            interval = GetInt(o, "interval"),
            stopName = o.Value<string>("stop_name") ?? string.Empty,
            action_type = (o.Value<string>("action_type") ?? "Shake") switch
            {
                "Electrical" => ActionType.Electrical,
                "Stop" => ActionType.Stop,
                _ => ActionType.Shake,
            },
            intensity_mode = (o.Value<string>("intensity_mode") ?? "Const") switch
            {
                "Fade" => IntensityMode.Fade,
                "FadeInAndOut" => IntensityMode.FadeInAndOut,
                _ => IntensityMode.Const,
            },
            once = string.Equals(o.Value<string>("once"), "True", StringComparison.OrdinalIgnoreCase),
            index = o["index"] is JArray ja ? ja.Select(static v => (int)v).ToArray() : [],
        };
    }

    /// <summary>
    /// Example: "start_time": "120" and 120 both give 120, while "abc" or a missing key gives
    /// defaultValue.
    /// </summary>
    private static int GetInt(JObject o, string key, int defaultValue = 0)
    {
        // 兼容数值与字符串两种写法
        var token = o[key];
        if (token is null)
        {
            return defaultValue;
        }

        // Tokens that are not strings are converted with the explicit int cast.
        return token.Type == JTokenType.String
            ? int.TryParse((string)token, out var v) ? v : defaultValue
            : (int)token;
    }
}

public class EffectObject
{
    public string name = string.Empty;
    public string uuid = string.Empty;
    public bool keep;
    public TrackObject[] trackList = [];

    public static EffectObject FromJson(string json)
    {
        var root = JObject.Parse(json);
        var effect = new EffectObject
        {
            name = root.Value<string>("name") ?? string.Empty,
            uuid = root.Value<string>("uuid") ?? string.Empty,
            keep = string.Equals(root.Value<string>("keep"), "True", StringComparison.OrdinalIgnoreCase),
        };

        // 体感包里有的用 tracks,有的用 trackList
        var tracks = new List<TrackObject>();
        // Both keys are read, so a document holding both arrays gets the tracks entries followed
        // by the trackList entries.
        foreach (var key in new[] { "tracks", "trackList" })
        {
            if (root[key] is JArray arr)
            {
                // Elements of the array that are not objects are skipped.
                tracks.AddRange(arr.OfType<JObject>().Select(TrackObject.FromJson));
            }
        }

        effect.trackList = tracks.ToArray();
        return effect;
    }

    /// <summary>
    /// Output always uses "tracks" and "stop_name", the keys FromJson reads, so an effect survives
    /// a round trip.
    /// </summary>
    public string ToJson()
    {
        return new JObject
        {
            ["name"] = name,
            ["uuid"] = uuid,
            ["keep"] = keep ? "True" : "False",
            ["tracks"] = new JArray(trackList.Select(t => new JObject
            {
                ["start_time"] = t.start_time,
                ["end_time"] = t.end_time,
                ["stop_name"] = t.stopName,
                ["start_intensity"] = t.start_intensity,
                ["end_intensity"] = t.end_intensity,
                ["intensity_mode"] = t.intensity_mode.ToString(),
                ["action_type"] = t.action_type.ToString(),
                ["once"] = t.once ? "True" : "False",
                ["interval"] = t.interval,
                ["index"] = new JArray(t.index),
            })),
        }.ToString(Formatting.None);
    }
}
