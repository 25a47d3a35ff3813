using System.IO.Compression;
using IxreZa;
using QuabeVik.Daemon.Effects;

// The daemon's library root, config folder and console are process-wide: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuabeVik.Tests;

/// <summary>A scratch folder that holds the effect library and the config for one test.</summary>
public sealed class Workspace : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("quabevik-test-").FullName;

    public Workspace()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path("config")).FullName);
        EffectLibrary.SetAppsRoot(Root);
    }

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    public void Dispose() => Directory.Delete(Root, recursive: true);

    public static Eff_EffectObject Effect(string uuid, string name, params Eff_TrackObject[] tracks) =>
        new() { Uuid = uuid, Name = name, TrackList = tracks };

    public static Eff_TrackObject Shake(int start, int end, int intensity, params short[] index) =>
        new() { StartTime = start, EndTime = end, StartIntensity = intensity, EndIntensity = intensity, Index = index };

    public static byte[] Bytes<T>(T table, FlatSharp.ISerializer<T> serializer) where T : class
    {
        var buffer = new byte[serializer.GetMaxSize(table)];
        return buffer.AsSpan(0, serializer.Write(buffer, table)).ToArray();
    }

    /// <summary>A ModFs pack (zip) holding the given files, by relative path.</summary>
    public string Pack(string name, Dictionary<string, byte[]> files)
    {
        var path = Path(name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (rel, data) in files)
        {
            using var s = zip.CreateEntry(rel).Open();
            s.Write(data);
        }
        return path;
    }

    /// <summary>Runs the daemon's own Main in this process and returns its exit code and console text.</summary>
    public static (int Code, string Output) RunDaemon(params string[] args)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            var main = typeof(EffectLibrary).Assembly.EntryPoint!;
            var code = (int)main.Invoke(null, [args])!;
            return (code, output.ToString());
        }
        finally
        {
            Console.SetOut(previous);
        }
    }
}
