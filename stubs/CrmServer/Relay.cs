// Stand-in for the product's web service (origin), not the service: the WebSocket relay between
// a session's viewer and host.
using System.Net.WebSockets;

namespace Crm.RemoteControl.Stubs;

/// <summary>Passes one session's messages unchanged between its viewer and its host. A new socket
/// for a role replaces the old one; a message sent while the other side is absent is dropped. Each
/// viewer socket that joins is announced to the host with [7], so the host speaks again.</summary>
sealed class RelayPair
{
    private readonly object gate = new();
    private readonly Dictionary<string, Peer> peers = [];

    public async Task RunAsync(string role, WebSocket socket, CancellationToken aborted)
    {
        var self = new Peer(socket);
        Peer? replaced;
        lock (gate)
        {
            peers.TryGetValue(role, out replaced);
            peers[role] = self;
        }
        replaced?.Socket.Abort();
        var other = role == "viewer" ? "host" : "viewer";
        if (role == "viewer" && Find(other) is { } host) await host.SendAsync([7], WebSocketMessageType.Binary);
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, aborted);
                var target = Find(other);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    // A side that ends its connection ends the other side's too.
                    var status = received.CloseStatus ?? WebSocketCloseStatus.NormalClosure;
                    await self.CloseAsync(status);
                    if (target is not null) await target.CloseAsync(status);
                    return;
                }
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage) continue;
                if (target is not null) await target.SendAsync(message.ToArray(), received.MessageType);
                message.SetLength(0);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (gate)
                if (peers.GetValueOrDefault(role) == self) peers.Remove(role);
        }
    }

    /// <summary>The session ended: both sides are closed.</summary>
    public void CloseAll()
    {
        lock (gate)
            foreach (var peer in peers.Values) _ = peer.CloseAsync(WebSocketCloseStatus.NormalClosure);
    }

    private Peer? Find(string role)
    {
        lock (gate) return peers.GetValueOrDefault(role);
    }

    private sealed class Peer(WebSocket socket)
    {
        private readonly SemaphoreSlim sending = new(1, 1);
        public WebSocket Socket => socket;

        public Task SendAsync(byte[] message, WebSocketMessageType type) =>
            Exclusive(() => socket.SendAsync(message, type, true, CancellationToken.None));

        public Task CloseAsync(WebSocketCloseStatus status) => Exclusive(() =>
            socket.State is WebSocketState.Open or WebSocketState.CloseReceived
                ? socket.CloseOutputAsync(status, null, CancellationToken.None) : Task.CompletedTask);

        // A socket that fails to send is left to its own reader, which ends with it.
        private async Task Exclusive(Func<Task> send)
        {
            await sending.WaitAsync();
            try
            {
                await send();
            }
            catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
            finally
            {
                sending.Release();
            }
        }
    }
}
