/*
 * Makes one-at-a-time request/response calls to a local WebSocket daemon. CallAsync holds a
 * single-slot semaphore across send and receive, so concurrent callers queue and each read
 * response matches the request just sent. The connection opens lazily through
 * EnsureConnectedAsync. After any failure the socket is discarded, so the next call reconnects.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace QuabeVik.Editor.Services;
public class DaemonClient : IDisposable
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private ClientWebSocket? _socket;
    private int _reqId;
    private static readonly Uri DaemonUri = new("ws://127.0.0.1:18233/v1/tact/");

    public async Task<string?> CallAsync(string method, string body, CancellationToken ct = default)
    {
        // If cancellation hits while waiting, the throw happens before the try, so Release is
        // correctly skipped.
        await _lock.WaitAsync(ct);
        try
        {
            var socket = await EnsureConnectedAsync(ct);
            var req = new JObject
            {
                ["Method"] = method,
                ["ReqId"] = Interlocked.Increment(ref _reqId).ToString(),
                ["Body"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(body))
            };
            var reqBytes = Encoding.UTF8.GetBytes(req.ToString(Formatting.None));
            await socket.SendAsync(new ArraySegment<byte>(reqBytes), WebSocketMessageType.Text, true, ct);
            var buffer = new byte[65536];
            using var ms = new MemoryStream();
            WebSocketReceiveResult res;
            // A message longer than the 64 KB buffer spans several receives, each appended to ms
            // until EndOfMessage.
            do {
                res = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                ms.Write(buffer, 0, res.Count);
            } while (!res.EndOfMessage);
            var resp = JObject.Parse(Encoding.UTF8.GetString(ms.ToArray()));
            var result = resp.Value<string>("Result");
            // A missing or null Result yields null; otherwise it is Base64-decoded back to UTF-8
            // text.
            return result == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(result));
        }
        catch
        {
            // A socket in an unknown state is not reused, and the original exception still reaches
            // the caller.
            _socket?.Dispose();
            _socket = null;
            throw;
        }
        finally {
            _lock.Release();
        }
    }

    private async Task<ClientWebSocket> EnsureConnectedAsync(CancellationToken ct)
    {
        if (_socket != null && _socket.State == WebSocketState.Open)
            return _socket;
        _socket?.Dispose();
        _socket = new ClientWebSocket();
        // The connect aborts after 3 seconds or on caller cancellation, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        await _socket.ConnectAsync(DaemonUri, timeout.Token);
        return _socket;
    }

    public void Dispose()
    {
        _socket?.Dispose();
        _lock.Dispose();
    }
}
