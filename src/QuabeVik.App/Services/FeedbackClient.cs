/*
 * Keeps a subscription socket to the local daemon, separate from the request client, and raises
 * EffectReceived for each pushed effect. StartAsync tears down any earlier session, connects with
 * a three-second limit, sends one subscribe_feedback request and starts ReceiveLoopAsync without
 * awaiting it. The loop decodes the base64 bodies of effect_feedback frames. It ends quietly on
 * close, error or Stop, after which StartAsync must be called again to resume.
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
/// 守护服务反馈通道客户端：订阅 subscribe_feedback，接收游戏触发的真实效果（.tact JSON）。
/// 独立于请求通道。
/// 协议：JSON帧 {"Method","ReqId","Body"}，Body = base64(.tact JSON)。
/// </summary>
public class FeedbackClient
{
    private static readonly Uri DaemonUri = new("ws://127.0.0.1:18233/v1/tact/");

    private ClientWebSocket? _socket;
    /// <summary>
    /// One token serves the connect timeout, the subscribe send and the receive loop, so cancelling
    /// it in Stop ends all of them.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>收到一条效果（.tact JSON 文本），可能在后台线程触发。</summary>
    public event Action<string>? EffectReceived;

    public async Task StartAsync()
    {
        // A second StartAsync drops the earlier socket and loop instead of keeping two
        // subscriptions open.
        Stop();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _socket = new ClientWebSocket();
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            await _socket.ConnectAsync(DaemonUri, timeout.Token).ConfigureAwait(false);
        }

        // ReqId is fixed because this socket sends only this one request, and the empty body needs
        // no base64 encoding.
        var subscribe = new JObject
        {
            ["Method"] = "subscribe_feedback",
            ["ReqId"] = "1",
            ["Body"] = string.Empty,
        };
        await _socket.SendAsync(
            new ArraySegment<byte>(Encoding.UTF8.GetBytes(subscribe.ToString(Formatting.None))),
            WebSocketMessageType.Text, true, ct).ConfigureAwait(false);

        // 后台接收循环（不 await，随 Stop 取消）
        _ = ReceiveLoopAsync(_socket, ct);
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[1 << 16];
        try
        {
            // Ends when Stop cancels the token or the socket leaves the Open state.
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult recv;
                do
                {
                    recv = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    // A close frame from the daemon ends the loop and discards any partly received
                    // message.
                    if (recv.MessageType == WebSocketMessageType.Close)
                        return;
                    ms.Write(buffer, 0, recv.Count);
                } while (!recv.EndOfMessage);

                try
                {
                    var frame = JObject.Parse(Encoding.UTF8.GetString(ms.ToArray()));
                    // Frames with any other Method are skipped, as are effect frames with an empty
                    // Body.
                    if (frame.Value<string>("Method") != "effect_feedback")
                        continue;
                    var body = frame.Value<string>("Body");
                    if (string.IsNullOrEmpty(body))
                        continue;
                    var json = Encoding.UTF8.GetString(Convert.FromBase64String(body));
                    // Runs on whatever thread resumes the receive, so handlers must marshal to the
                    // UI themselves. An exception thrown by a handler is swallowed by the catch
                    // below and skips only that frame.
                    EffectReceived?.Invoke(json);
                }
                catch
                {
                    // 一帧坏数据或处理器出错:只跳过这一帧,订阅继续
                }
            }
        }
        catch
        {
            // 断线/守护重启：静默结束（需要时重新 StartAsync）
        }
    }

    public void Stop()
    {
        // Exceptions from Cancel are ignored so the token source and socket are still disposed.
        try { _cts?.Cancel(); } catch { }
        _cts?.Dispose();
        _cts = null;
        // Disposing the socket also ends a pending ReceiveAsync, and the loop's outer catch
        // absorbs that exception.
        _socket?.Dispose();
        _socket = null;
    }
}
