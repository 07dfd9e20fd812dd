using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using megasync.Shared.Protocol;

namespace megasync.Shared;

// One WebSocket to the relay: whole SyncMessages in, one message at a time out.
public sealed class SignalingClient
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private WebSocket _socket;
    private int _disconnected;

    public event Action<SyncMessage> MessageReceived;
    public event Action Disconnected;

    public bool IsConnected => _socket?.State == WebSocketState.Open && Volatile.Read(ref _disconnected) == 0;

    public async Task ConnectAsync(Uri uri)
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(uri, CancellationToken.None);
        Attach(socket);
    }

    // Serves an open WebSocket; the relay uses this for each device that connects to it.
    public void Attach(WebSocket socket)
    {
        _socket = socket;
        _ = ReceiveLoopAsync();
    }

    // File chunks (isBulk) are awaited one by one by their sender, so control messages take turns with them.
    public async Task SendAsync(SyncMessage message, bool isBulk = false)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(message.ToJson());
        await _sendLock.WaitAsync();
        try
        {
            await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[16 * 1024];
        var text = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                text.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }

                var message = SyncMessage.FromJson(Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length));
                text.SetLength(0);
                if (message != null)
                {
                    MessageReceived?.Invoke(message);
                }
            }
        }
        catch
        {
        }

        if (Interlocked.Exchange(ref _disconnected, 1) == 0)
        {
            _socket.Abort();
            Disconnected?.Invoke();
        }
    }
}
