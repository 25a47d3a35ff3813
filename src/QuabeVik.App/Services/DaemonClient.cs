/*
 * Sends one request at a time to the local daemon over a single reused WebSocket and returns the
 * decoded reply. CallAsync takes the semaphore and gets an open socket from EnsureConnectedAsync.
 * It then sends one JSON text frame with a base64 body, reads frames until one message is
 * complete, and decodes its Result. Any failure, cancellation included, disposes the shared socket
 * so the next call reconnects.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuabeVik.App.Services;

/// <summary>
/// 守护服务请求通道客户端（ws://127.0.0.1:18233/v1/tact/）。
/// 持久连接复用：复用一条连接，出错时丢弃重建。
/// 协议：文本帧 JSON {"Method","ReqId","Body","Result?"}，Body/Result 为 base64；
/// 请求须严格"发一条、读一条"。
/// </summary>
public class DaemonClient : IDisposable
{
    private static readonly Uri DaemonUri = new("ws://127.0.0.1:18233/v1/tact/");

    /// <summary>
    /// Held across the whole send and receive, so a reply can only be read by the caller that sent
    /// the request.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private ClientWebSocket? _socket;
    /// <summary>
    /// The reply's ReqId is never checked, so requests and replies are paired only by the lock's
    /// ordering.
    /// </summary>
    private int _reqId;

    public async Task<string?> CallAsync(string method, string body, TimeSpan timeout)
    {
        // The timeout covers waiting for the lock, connecting and the full round trip.
        using var cts = new CancellationTokenSource(timeout);
        return await CallAsync(method, body, cts.Token).ConfigureAwait(false);
    }

    public async Task<string?> CallAsync(string method, string body = "", CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false); // 请求串行化：通道是"发一读一"
        try
        {
            var socket = await EnsureConnectedAsync(ct).ConfigureAwait(false);
            var request = new JObject
            {
                ["Method"] = method,
                ["ReqId"] = Interlocked.Increment(ref _reqId).ToString(),
                ["Body"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(body)),
            };
            await socket.SendAsync(
                new ArraySegment<byte>(Encoding.UTF8.GetBytes(request.ToString(Formatting.None))),
                WebSocketMessageType.Text, true, ct).ConfigureAwait(false);

            // A reply larger than 64 KiB arrives in several parts, each appended to the stream
            // until EndOfMessage.
            var buffer = new byte[1 << 16];
            using var ms = new MemoryStream();
            WebSocketReceiveResult recv;
            do
            {
                recv = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                ms.Write(buffer, 0, recv.Count);
            } while (!recv.EndOfMessage);

            var response = JObject.Parse(Encoding.UTF8.GetString(ms.ToArray()));
            var result = response.Value<string>("Result");
            // A reply without Result yields null rather than an empty string.
            return result == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(result));
        }
        catch
        {
            // 连接出问题：丢弃，下次重连
            _socket?.Dispose();
            // This also runs on timeout, because a reply still in flight would otherwise be read
            // as the answer to the next request.
            _socket = null;
            throw;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<ClientWebSocket> EnsureConnectedAsync(CancellationToken ct)
    {
        // An open socket is reused. Any other state, or no socket at all, leads to a fresh one.
        if (_socket is { State: WebSocketState.Open })
            return _socket;
        _socket?.Dispose();
        _socket = new ClientWebSocket();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The three-second limit applies only to connecting, and the caller's token can end it
        // sooner.
        timeout.CancelAfter(TimeSpan.FromSeconds(3)); // 连接超时
        await _socket.ConnectAsync(DaemonUri, timeout.Token).ConfigureAwait(false);
        return _socket;
    }

    public void Dispose()
    {
        _socket?.Dispose();
        _lock.Dispose();
    }
}
