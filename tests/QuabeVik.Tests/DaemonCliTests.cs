/*
 * Checks the daemon's effect files and command line. Effect and game-info objects are written with
 * the generated FlatBuffers serializers and read back through DataUtils and EffectLibrary. Effect
 * packs are installed and listed by running the daemon executable, and a customized copy is shown
 * to shadow the installed effect until it is reverted. Workspace's static helpers (Effect, Shake,
 * Bytes, Pack, RunDaemon) build the inputs and capture the exit code and output. Each test owns a
 * Workspace that is disposed when it ends.
 */
using System.Diagnostics;
using IxreZa;
using IxreZa.Utils;
using Newtonsoft.Json.Linq;
using QuabeVik.Daemon;
using QuabeVik.Daemon.Effects;
using static QuabeVik.Tests.Workspace;

namespace QuabeVik.Tests;

public class DaemonCliTests
{
    [Fact]
    public void EffectFile_RoundTripsEveryTrackField()
    {
        using var ws = new Workspace();
        var electrical = new Eff_TrackObject
        {
            ActionType = Eff_ActionType.Electrical, IntensityMode = Eff_IntensityMode.FadeInAndOut, Once = true,
            StopName = "stop", Interval = 40, Priority = 3, StartTime = 100, EndTime = 900,
            StartIntensity = 10, EndIntensity = 90, Index = [0, 100, -1], EditName = "e",
        };
        // The assertions show where Shake's arguments land: 70 becomes a constant intensity, and
        // the trailing 1, 2 and 19 become the index list.
        var effect = Effect("u1", "boom", Shake(0, 500, 70, 1, 2, 19), electrical);
        effect.Keep = true;
        File.WriteAllBytes(ws.Path("boom.eff"), Bytes(effect, Eff_EffectObject.Serializer));

        // Map turns the file's Eff_ objects into the daemon's own effect form, with its ActionType
        // and IntensityMode enums and snake_case fields.
        var mapped = EffectLibrary.Map(DataUtils.LoadEffectObject(ws.Path("boom.eff"))!);

        Assert.Equal(("boom", "u1", true, 2), (mapped.name, mapped.uuid, mapped.keep, mapped.trackList.Length));
        Assert.Equal([1, 2, 19], mapped.trackList[0].index);
        Assert.Equal((ActionType.Shake, IntensityMode.Const, 70), (mapped.trackList[0].action_type, mapped.trackList[0].intensity_mode, mapped.trackList[0].end_intensity));
        var e = mapped.trackList[1];
        Assert.Equal((ActionType.Electrical, IntensityMode.FadeInAndOut, true, "stop", 40, 100, 900, 10, 90),
            (e.action_type, e.intensity_mode, e.once, e.stopName, e.interval, e.start_time, e.end_time, e.start_intensity, e.end_intensity));
        // The index list is copied as written, including -1.
        Assert.Equal([0, 100, -1], e.index);
    }

    [Fact]
    public void GameInfo_KeepsListsAndNonZeroDefaults()
    {
        using var ws = new Workspace();
        var info = new AppInfo_Game
        {
            Appid = "42", ModVersion = 7, ModFiles = ["BepInEx/plugins/a.dll", "b.txt"],
            EffObjects = [new AppInfo_EffectObject { Uuid = "x", PublicEdit = false }, new AppInfo_EffectObject { Uuid = "y" }],
        };
        File.WriteAllBytes(ws.Path("quabevik.info"), Bytes(info, AppInfo_Game.Serializer));
        File.WriteAllBytes(ws.Path("empty.info"), Bytes(new AppInfo_Game(), AppInfo_Game.Serializer));

        var parsed = DataUtils.LoadAppEffectInfo(ws.Path("quabevik.info"))!;

        // RunCmd was never set, so it reads back as null rather than an empty string.
        Assert.Equal(("42", 7, null), (parsed.Appid, parsed.ModVersion, parsed.RunCmd));
        Assert.Equal(["BepInEx/plugins/a.dll", "b.txt"], parsed.ModFiles!);
        // The second object never sets PublicEdit yet reads true, so the schema's non-zero default
        // is applied to an absent field.
        Assert.Equal([false, true], parsed.EffObjects!.Select(o => o!.PublicEdit));
        // A game written with no objects reads back an empty EffObjects list rather than null.
        Assert.Empty(DataUtils.LoadAppEffectInfo(ws.Path("empty.info"))!.EffObjects!);
    }

    [Fact]
    public void InstallEff_PutsEveryPackFileFlatAndListEffShowsThem()
    {
        using var ws = new Workspace();
        var pack = ws.Pack("effects.pack", new()
        {
            ["a.eff"] = Bytes(Effect("u-a", "hit", Shake(0, 100, 50, 1)), Eff_EffectObject.Serializer),
            ["sub/b.eff_asset"] = Bytes(Effect("u-b", "kick", Shake(0, 100, 50, 1), Shake(100, 200, 50, 2)), Eff_EffectObject.Serializer),
        });

        // Saving a workspace root first shows that --install-eff installs under the configured
        // root, in data/<appid>/eff.
        new DaemonConfig { WorkspaceRoot = ws.Path("configured") }.Save();

        var (code, output) = RunDaemon("--install-eff", "42", pack);

        Assert.Equal(0, code);
        Assert.Contains("已安装 2 个文件", output);
        // sub/b.eff_asset lands directly in eff, so the folders inside the pack are dropped.
        Assert.True(File.Exists(ws.Path("configured", "data", "42", "eff", "b.eff_asset")));
        var listed = RunDaemon("--list-eff", "42");
        // Each listed line gives the uuid, the name and the track count: 1 for a.eff and 2 for
        // b.eff_asset.
        Assert.Contains("u-a  hit  (1 轨道)", listed.Output);
        Assert.Contains("u-b  kick  (2 轨道)", listed.Output);
    }

    [Fact]
    public void InstallEff_MissingArgumentsOrPackExitWithOne()
    {
        using var ws = new Workspace();
        var usage = RunDaemon("--install-eff", "42");
        var missing = RunDaemon("--install-eff", "42", ws.Path("nope.pack"));
        // --list-eff without an app id fails like the other two.
        var noApp = RunDaemon("--list-eff");

        Assert.Equal((1, 1, 1), (usage.Code, missing.Code, noApp.Code));
        Assert.Contains("用法", usage.Output);
        Assert.Contains("文件不存在", missing.Output);
    }

    [Fact]
    public void CustomizedCopyWinsUntilReverted()
    {
        using var ws = new Workspace();
        RunDaemon("--install-eff", "7", ws.Pack("p", new() { ["a.eff"] = Bytes(Effect("u", "original"), Eff_EffectObject.Serializer) }));

        // Returns the path of the customized copy for an installed uuid, and null for one that is
        // not installed, as the last assertion checks.
        var custom = EffectLibrary.StartCustomizeEffect("7", "u")!;
        File.WriteAllBytes(custom, Bytes(Effect("u", "mine"), Eff_EffectObject.Serializer));

        // After the copy is overwritten, listing shows the customized name instead of the
        // installed one.
        Assert.Contains("u  mine", RunDaemon("--list-eff", "7").Output);
        Assert.True(EffectLibrary.IsEffectCustomized("7", "u"));
        Assert.True(EffectLibrary.RevertEffect("7", "u"));
        // After RevertEffect, loading the app gives the installed effect's name again.
        Assert.Equal("original", Assert.Single(EffectLibrary.LoadApp("7")).name);
        Assert.Null(EffectLibrary.StartCustomizeEffect("7", "unknown"));
    }

    [Fact]
    public async Task Electrical_IsClampedAndStored()
    {
        using var ws = new Workspace();
        // The daemon executable is found at the test assembly's location for EffectLibrary with
        // its extension removed.
        var daemon = Path.ChangeExtension(typeof(EffectLibrary).Assembly.Location, null);
        var start = new ProcessStartInfo(daemon, ["--electrical", "1500"]) { RedirectStandardOutput = true };
        // Points XDG_CONFIG_HOME into the workspace, so daemon.json is written under
        // config/quabevik there.
        start.Environment["XDG_CONFIG_HOME"] = ws.Path("config");
        using var process = Process.Start(start)!;
        var file = ws.Path("config", "quabevik", "daemon.json");
        try
        {
            // Waits up to 100 × 100 ms = 10 s for the file, because the process keeps running
            // after storing the value. It is killed in finally for that reason.
            for (var i = 0; i < 100 && !File.Exists(file); i++) await Task.Delay(100);
            // 1500 is clamped to 1000 and stored under ElectricalSlider.
            Assert.Equal(1000, (int)JObject.Parse(File.ReadAllText(file))["ElectricalSlider"]!);
        }
        finally
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
