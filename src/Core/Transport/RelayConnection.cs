using System.Net.WebSockets;
using Crm.RemoteControl.Client;

namespace Crm.RemoteControl.Transport;

/// <summary>One side's WebSocket to the session relay, {relayUrl}?sessionId=…&amp;role=…&amp;ticket=….
/// Sends go one at a time. With recovery allowed (protocol 2 and up), a dropped socket is replaced
/// on a fresh ticket, RecoveryGeneration rises and pending receives go on.</summary>
public sealed class RelayConnection : IViewerConnection
{
    private readonly object gate = new();
    private readonly SemaphoreSlim sending = new(1, 1), recovering = new(1, 1);
    private string address = "", origin = "";
    private bool modern, disposed;
    private ClientWebSocket? socket;
    private Task<byte[]?>? pending;
    private Func<CancellationToken, Task<string>>? recovery;
    private Task? ending;
    private int generation;

    public int RecoveryGeneration => Volatile.Read(ref generation);

    private ClientWebSocket Socket => socket ?? throw new InvalidOperationException("Relais non connecté.");

    private bool Recoverable => modern && recovery is not null && ending is null && !disposed;

    public async Task ConnectAsync(string relayUrl, string origin, string sessionId, string role, string ticket,
                                   CancellationToken cancellation, bool modern)
    {
        address = $"{relayUrl}?sessionId={Uri.EscapeDataString(sessionId)}&role={Uri.EscapeDataString(role)}&ticket=";
        // The handshake names the service that handed out the ticket, as a browser's Origin would.
        this.origin = new Uri(origin).GetLeftPart(UriPartial.Authority);
        this.modern = modern;
        ClientWebSocket opened = await OpenAsync(ticket, cancellation).ConfigureAwait(false);
        lock (gate)
        {
            if (disposed)
            {
                opened.Dispose();
                throw new ObjectDisposedException(nameof(RelayConnection));
            }
            socket = opened;
        }
    }

    /// <summary>ticket asks the service for a fresh relay ticket of the same session and role.</summary>
    public void AllowRecovery(Func<CancellationToken, Task<string>> ticket) => recovery = ticket;

    public async Task SendAsync(byte[] packet, CancellationToken cancellation)
    {
        await sending.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // A send that meets a dropped socket is tried once more on the recovered one.
            for (bool retried = false; ; retried = true)
            {
                int seen;
                ClientWebSocket current;
                lock (gate)
                {
                    seen = generation;
                    current = Socket;
                }
                try
                {
                    await current.SendAsync(packet, WebSocketMessageType.Binary, true, cancellation).ConfigureAwait(false);
                    return;
                }
                catch (Exception) when (!retried && !cancellation.IsCancellationRequested && Recoverable)
                {
                    await RecoverAsync(seen, cancellation).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            sending.Release();
        }
    }

    public async Task<byte[]?> ReceiveAsync(CancellationToken cancellation, int maximum = WireProtocol.MaximumMessageBytes)
    {
        while (true)
        {
            int seen;
            Task<byte[]?> receiving;
            lock (gate)
            {
                seen = generation;
                // Cancelling a WebSocket read aborts the socket, so the read itself is not cancelled:
                // an abandoned read is kept for the next call (or EndAsync) and loses no message.
                receiving = pending ??= WireProtocol.ReceiveAsync(Socket, CancellationToken.None, maximum);
            }
            try
            {
                return await receiving.WaitAsync(cancellation).ConfigureAwait(false);
            }
            catch (Exception cause) when (receiving.IsFaulted && cause is not InvalidDataException && Recoverable)
            {
                lock (gate)
                    if (pending == receiving) pending = null;
                await RecoverAsync(seen, cancellation).ConfigureAwait(false);
            }
            finally
            {
                if (receiving.IsCompleted)
                    lock (gate)
                        if (pending == receiving) pending = null;
            }
        }
    }

    private async Task RecoverAsync(int seen, CancellationToken cancellation)
    {
        await recovering.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // A send and a receive that both meet the drop recover it once.
            if (generation != seen) return;
            ClientWebSocket fresh = await ReopenAsync(cancellation).ConfigureAwait(false), old;
            lock (gate)
            {
                if (disposed || ending is not null)
                {
                    fresh.Dispose();
                    throw new ObjectDisposedException(nameof(RelayConnection));
                }
                old = Socket;
                socket = fresh;
                generation++;
            }
            old.Dispose();
        }
        finally
        {
            recovering.Release();
        }
    }

    private async Task<ClientWebSocket> ReopenAsync(CancellationToken cancellation)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                string ticket = await recovery!(cancellation).ConfigureAwait(false);
                return await OpenAsync(ticket, cancellation).ConfigureAwait(false);
            }
            catch (Exception cause) when (attempt < 3 && !cancellation.IsCancellationRequested &&
                                          (TransientConnection.IsTransient(cause) ||
                                           cause.InnerException is { } inner && TransientConnection.IsTransient(inner)))
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellation).ConfigureAwait(false);
            }
        }
    }

    private async Task<ClientWebSocket> OpenAsync(string ticket, CancellationToken cancellation)
    {
        var opened = new ClientWebSocket();
        opened.Options.SetRequestHeader("Origin", origin);
        // Pings that go unanswered fail the socket, so a link that died silently counts as a drop.
        opened.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        opened.Options.KeepAliveTimeout = TimeSpan.FromSeconds(15);
        try
        {
            await opened.ConnectAsync(new Uri(address + Uri.EscapeDataString(ticket)), cancellation).ConfigureAwait(false);
            return opened;
        }
        catch
        {
            opened.Dispose();
            throw;
        }
    }

    /// <summary>Sends a stop and closes, once; the connection is disposed after.</summary>
    public Task EndAsync()
    {
        lock (gate) return ending ??= Task.Run(FinishAsync);
    }

    private async Task FinishAsync()
    {
        try
        {
            ClientWebSocket? current;
            lock (gate) current = socket;
            if (current?.State is not (WebSocketState.Open or WebSocketState.CloseReceived)) return;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await sending.WaitAsync(timeout.Token).ConfigureAwait(false);
            try
            {
                await current.SendAsync(new[] { WireProtocol.Stop }, WebSocketMessageType.Binary, true, timeout.Token)
                    .ConfigureAwait(false);
                await current.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
            }
            finally
            {
                sending.Release();
            }
            // The relay answers the close; packets still arriving before it are dropped.
            try
            {
                while (current.State == WebSocketState.CloseSent &&
                       await ReceiveAsync(timeout.Token).ConfigureAwait(false) is not null) { }
            }
            catch (Exception cause) when (cause is WebSocketException or OperationCanceledException or InvalidDataException) { }
        }
        finally
        {
            Dispose();
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            socket?.Dispose();
        }
    }
}
