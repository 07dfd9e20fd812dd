// Stand-in for the MegaSync relay server: the relay's work (register, lookup, forward) on an HttpListener.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;
using megasync.Shared;
using megasync.Shared.Protocol;

namespace megasync.Relay;

public sealed class RelayServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _owners = new();
    private readonly Dictionary<string, SignalingClient> _live = new();
    private readonly HashSet<WebSocket> _sockets = new();

    public RelayServer(string prefix)
    {
        _listener.Prefixes.Add(prefix);
    }

    public void Start()
    {
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }
            _ = ServeAsync(context);
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            context.Response.Close();
            return;
        }

        WebSocket socket;
        try
        {
            socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        }
        catch
        {
            return;
        }

        var connection = new SignalingClient();
        string registeredId = null;
        connection.MessageReceived += message => OnMessage(connection, ref registeredId, message);
        connection.Disconnected += () =>
        {
            lock (_gate)
            {
                _sockets.Remove(socket);
                if (registeredId != null && _live.GetValueOrDefault(registeredId) == connection)
                {
                    _live.Remove(registeredId);
                }
            }
        };
        lock (_gate)
        {
            _sockets.Add(socket);
        }
        connection.Attach(socket);
    }

    private void OnMessage(SignalingClient connection, ref string registeredId, SyncMessage message)
    {
        SyncMessage reply = null;
        SignalingClient target = null;
        lock (_gate)
        {
            switch (message)
            {
                case RegisterMessage register:
                    // The first secret hash that registers an id owns it for this run.
                    if (!_owners.TryAdd(register.Id, register.SecretHash) && _owners[register.Id] != register.SecretHash)
                    {
                        reply = new RegisteredMessage { Success = false, Reason = "This ID belongs to another device." };
                        break;
                    }
                    registeredId = register.Id;
                    _live[register.Id] = connection;
                    reply = new RegisteredMessage { Success = true };
                    break;

                case LookupRequestMessage lookup:
                    reply = new LookupResponseMessage
                    {
                        TargetId = lookup.TargetId,
                        Online = _live.TryGetValue(lookup.TargetId ?? "", out var online) && online.IsConnected
                    };
                    break;

                case RelayedMessage relayed when registeredId != null && relayed.FromId == registeredId:
                    target = _live.GetValueOrDefault(relayed.ToId ?? "");
                    break;
            }
        }

        if (reply != null)
        {
            _ = connection.SendAsync(reply);
        }
        if (target != null)
        {
            _ = target.SendAsync(message);
        }
    }

    public void Dispose()
    {
        _listener.Close();
        List<WebSocket> sockets;
        lock (_gate)
        {
            sockets = new List<WebSocket>(_sockets);
        }
        foreach (var socket in sockets)
        {
            socket.Abort();
        }
    }
}
