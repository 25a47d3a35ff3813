// Stand-in for the WatsonWebsocket server (not served here): the members RpcServer calls, working on
// HttpListener and System.Net.WebSockets. Every path on host:port accepts a WebSocket.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;

namespace WatsonWebsocket;

public class ClientMetadata(Guid guid, string ipPort)
{
    public Guid Guid { get; } = guid;
    public string IpPort { get; } = ipPort;
}

public class ConnectionEventArgs(ClientMetadata client, HttpListenerRequest httpRequest) : EventArgs
{
    public ClientMetadata Client { get; } = client;
    public HttpListenerRequest HttpRequest { get; } = httpRequest;
}

/// <summary>
/// Data carries no message type in this stub, so text and binary frames look alike to handlers,
/// unlike WatsonWebsocket, whose MessageReceivedEventArgs also has MessageType.
/// </summary>
public class MessageReceivedEventArgs(ClientMetadata client, ArraySegment<byte> data) : EventArgs
{
    public ClientMetadata Client { get; } = client;
    public ArraySegment<byte> Data { get; } = data;
}

public class WatsonWsServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<Guid, (WebSocket Socket, SemaphoreSlim SendLock)> _clients = new();
    private readonly CancellationTokenSource _stop = new();

    public event EventHandler<MessageReceivedEventArgs>? MessageReceived;
    public event EventHandler<ConnectionEventArgs>? ClientConnected;
    public event EventHandler<ConnectionEventArgs>? ClientDisconnected;

    public WatsonWsServer(string hostname, int port, bool ssl)
    {
        _listener.Prefixes.Add($"{(ssl ? "https" : "http")}://{hostname}:{port}/");
    }

    /// <summary>Throws HttpListenerException when the port is already taken.</summary>
    public Task StartAsync()
    {
        _listener.Start();
        _ = AcceptLoopAsync();
        return Task.CompletedTask;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            if (context.Request.IsWebSocketRequest) _ = ServeAsync(context);
            else { context.Response.StatusCode = 400; context.Response.Close(); }
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        WebSocket socket;
        try { socket = (await context.AcceptWebSocketAsync(null)).WebSocket; }
        catch { return; }
        var client = new ClientMetadata(Guid.NewGuid(), context.Request.RemoteEndPoint.ToString());
        _clients[client.Guid] = (socket, new SemaphoreSlim(1, 1));
        ClientConnected?.Invoke(this, new ConnectionEventArgs(client, context.Request));
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(buffer, _stop.Token);
                if (received.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage) continue;
                MessageReceived?.Invoke(this, new MessageReceivedEventArgs(client, message.ToArray()));
                message.SetLength(0);
            }
        }
        catch
        {
            // a dropped connection ends like a closed one
        }
        finally
        {
            _clients.TryRemove(client.Guid, out _);
            ClientDisconnected?.Invoke(this, new ConnectionEventArgs(client, context.Request));
            socket.Dispose();
        }
    }

    public async Task<bool> SendAsync(Guid guid, string data, WebSocketMessageType messageType = WebSocketMessageType.Text)
    {
        if (!_clients.TryGetValue(guid, out var client)) return false;
        await client.SendLock.WaitAsync();
        try
        {
            await client.Socket.SendAsync(Encoding.UTF8.GetBytes(data), messageType, true, _stop.Token);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            client.SendLock.Release();
        }
    }

    /// <summary>Drops the client's connection; its receive loop then ends and ClientDisconnected fires.</summary>
    public void DisconnectClient(Guid guid)
    {
        if (_clients.TryGetValue(guid, out var client)) client.Socket.Abort();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Close();
    }
}
