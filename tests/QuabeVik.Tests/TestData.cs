using Avalonia;
using System.IO.Compression;
using IxreZa;
using QuabeVik.Daemon.Effects;

// The daemon's library root, config folder and console are process-wide: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(QuabeVik.Tests.TestApp))]

namespace QuabeVik.Tests;

/// <summary>A scratch folder that holds the effect library and the config for one test.</summary>
public sealed class Workspace : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("quabevik-test-").FullName;

    public Workspace()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path("config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path("share")).FullName);
        EffectLibrary.SetAppsRoot(Root);
    }

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    /// <summary>Names, as QUABEVIK_EDITOR_PATH, an editor that only writes its arguments to the returned file.</summary>
    public string FakeEditor()
    {
        var editor = Path("editor.sh");
        File.WriteAllText(editor, $"#!/bin/sh\necho \"$@\" > {Path("editor-args")}\n");
        File.SetUnixFileMode(editor, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("QUABEVIK_EDITOR_PATH", editor);
        return Path("editor-args");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("QUABEVIK_EDITOR_PATH", null);
        Directory.Delete(Root, recursive: true);
    }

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

/// <summary>A WebSocket client speaking the daemon's frames: {"Method","ReqId","Body"} in, {"Method","Result"} out, base64 bodies.</summary>
public sealed class RpcClient : IDisposable
{
    private readonly System.Net.WebSockets.ClientWebSocket _socket = new();
    private int _reqId;

    /// <summary>With an origin, connects as a browser page does.</summary>
    public static async Task<RpcClient> ConnectAsync(string? origin = null)
    {
        var client = new RpcClient();
        if (origin != null) client._socket.Options.SetRequestHeader("Origin", origin);
        await client._socket.ConnectAsync(new Uri("ws://127.0.0.1:18233/v1/tact/"), CancellationToken.None);
        return client;
    }

    public async Task<string> CallAsync(string method, string body = "")
    {
        var request = new Newtonsoft.Json.Linq.JObject
        {
            ["Method"] = method,
            ["ReqId"] = (++_reqId).ToString(),
            ["Body"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(body)),
        };
        await _socket.SendAsync(System.Text.Encoding.UTF8.GetBytes(request.ToString()), System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None);
        return Decode((await ReceiveAsync()).Value<string>("Result"));
    }

    /// <summary>The next frame, or null when none comes within the timeout.</summary>
    public async Task<Newtonsoft.Json.Linq.JObject> ReceiveAsync(int timeoutMs = 10000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        var buffer = new byte[1 << 16];
        using var ms = new MemoryStream();
        System.Net.WebSockets.WebSocketReceiveResult received;
        do
        {
            received = await _socket.ReceiveAsync(buffer, cts.Token);
            ms.Write(buffer, 0, received.Count);
        } while (!received.EndOfMessage);
        return Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
    }

    public static string Decode(string? base64) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64 ?? ""));

    public void Dispose() => _socket.Dispose();
}

/// <summary>Serves fixed bytes over HTTP on a free loopback port, as the pack downloads come.</summary>
public sealed class FileServer : IDisposable
{
    private readonly System.Net.HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();
    public string BaseUrl { get; }

    public FileServer()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = ServeAsync();
    }

    public string Add(string name, byte[] data)
    {
        _files["/" + name] = data;
        return BaseUrl + name;
    }

    public void Clear() => _files.Clear();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            System.Net.HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var data))
                await context.Response.OutputStream.WriteAsync(data);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>The player app's App (its resources and theme) hosts the headless windows of both GUIs.</summary>
public static class TestApp
{
    public static FileServer Api { get; } = new();

    public static Avalonia.AppBuilder BuildAvaloniaApp()
    {
        // The app reads the player API's address once: tests serve what they need from Api.
        Environment.SetEnvironmentVariable("QUABEVIK_API_HOST", Api.BaseUrl + "v1/");
        Environment.SetEnvironmentVariable("QUABEVIK_MODLIST_BASE", Api.BaseUrl + "modlist");
        // Skia draws the text, so the app's own fonts load as they do on a desktop.
        var builder = Avalonia.AppBuilder.Configure<QuabeVik.App.App>().UseSkia().WithInterFont();
        return Avalonia.Headless.AvaloniaHeadlessPlatformExtensions.UseHeadless(builder, new Avalonia.Headless.AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

/// <summary>The BlueZ-and-vest stand-in (stubs/bluez) in a scratch folder, for one test.</summary>
public sealed class VestStandIn : IDisposable
{
    private static readonly string Script = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bluez/vest-standin"));
    public string Dir { get; } = Directory.CreateTempSubdirectory("quabevik-vest-").FullName;
    public string Address { get; }
    public string WritesLog => System.IO.Path.Combine(Dir, "writes.log");

    /// <summary>With a service UUID, the vest's firmware offers that GATT service instead of its own.</summary>
    public VestStandIn(string? service = null)
    {
        Run("start", service);
        Address = File.ReadAllLines(System.IO.Path.Combine(Dir, "address"))[0];
    }

    public void Drop() => Run("drop");

    public bool Connected() => Run("connected").Trim() == "true";

    private string Run(string verb, string? service = null)
    {
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("bash", [Script, verb, Dir, service ?? ""]) { RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"vest-standin {verb} failed");
        return output;
    }

    public void Dispose()
    {
        Run("stop");
        Directory.Delete(Dir, recursive: true);
    }
}

/// <summary>The daemon as its own process, as a user starts it, with its config and library in a workspace.</summary>
public sealed class DaemonProcess : IDisposable
{
    private readonly System.Diagnostics.Process _process;
    private readonly System.Text.StringBuilder _output = new();
    public string Output { get { lock (_output) return _output.ToString(); } }
    public StreamWriter Input => _process.StandardInput;

    public DaemonProcess(Workspace ws, VestStandIn? vest, params string[] args)
    {
        var start = new System.Diagnostics.ProcessStartInfo(System.IO.Path.ChangeExtension(typeof(QuabeVik.Daemon.Effects.EffectLibrary).Assembly.Location, null), args)
        {
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
        };
        start.Environment["XDG_CONFIG_HOME"] = ws.Path("config");
        start.Environment["XDG_DATA_HOME"] = ws.Path("share");
        if (vest != null) start.Environment["DBUS_SYSTEM_BUS_ADDRESS"] = vest.Address;
        _process = System.Diagnostics.Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
    }

    public async Task WaitForOutputAsync(string text, int timeoutMs = 40000)
    {
        for (var waited = 0; !Output.Contains(text); waited += 100)
        {
            if (waited > timeoutMs) throw new TimeoutException($"no \"{text}\" in:\n{Output}");
            await Task.Delay(100);
        }
    }

    public int WaitForExit()
    {
        _process.WaitForExit(20000);
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
