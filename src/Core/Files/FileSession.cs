using System.Collections.Concurrent;

namespace Crm.RemoteControl.Files;

/// <summary>One side of a transfer: the remote PC through the relay or this PC.</summary>
public sealed class FileEndpoint(Func<FileCommand, CancellationToken, Task<FileReply>> call)
{
    public Task<FileReply> Invoke(FileCommand command, CancellationToken cancellation) => call(command, cancellation);
}

/// <summary>The viewer's file channel: [12] requests go out through send and Receive completes
/// them with the matching [13] reply. A reply with an Error throws IOException.</summary>
public sealed class FileSession : IDisposable
{
    private static readonly string home = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    private readonly Func<byte[], CancellationToken, Task> send;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<FileReply>> pending = new();
    private readonly CancellationTokenSource closed = new();

    public FileSession(Func<byte[], CancellationToken, Task> send) => this.send = send;

    /// <summary>Tells the window about the channel; may be raised on any thread.</summary>
    public event Action<string>? Status;

    /// <summary>Cancelled when the session is disposed.</summary>
    public CancellationToken Token => closed.Token;

    public async Task<FileReply> Call(FileCommand command, CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(closed.IsCancellationRequested, this);
        cancellation.ThrowIfCancellationRequested();
        command = command with { Id = FileProtocol.Id() };
        var reply = new TaskCompletionSource<FileReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[command.Id] = reply;
        // Dispose may have run after the check above and before the call was registered.
        if (closed.IsCancellationRequested) reply.TrySetException(Closed());
        try
        {
            using (cancellation.Register(() => reply.TrySetCanceled(cancellation)))
            {
                await send(FileProtocol.Request(command), cancellation).ConfigureAwait(false);
                return Checked(await reply.Task.ConfigureAwait(false));
            }
        }
        finally { pending.TryRemove(command.Id, out _); }
    }

    /// <summary>Runs the command on this PC; the starting folder is the desktop.</summary>
    public Task<FileReply> LocalCall(FileCommand command, CancellationToken cancellation) =>
        Task.Run(() => Checked(FileCommands.Handle(command, home)), cancellation);

    /// <summary>Takes a [13] reply from the relay; a reply nobody waits for any more is dropped,
    /// and so are requests, which only the host serves.</summary>
    public void Receive(byte[] packet)
    {
        if (packet.Length == 0 || packet[0] != Transport.WireProtocol.FileResponse) return;
        FileReply reply = FileProtocol.ReadResponse(packet);
        if (reply.Id is not null && pending.TryRemove(reply.Id, out var call)) call.TrySetResult(reply);
    }

    public void Dispose()
    {
        if (closed.IsCancellationRequested) return;
        closed.Cancel();
        foreach (var call in pending.Values) call.TrySetException(Closed());
        Status?.Invoke(L.T("La session de transfert de fichiers est terminée."));
    }

    private static IOException Closed() => new(L.T("La session de transfert de fichiers est terminée."));

    private static FileReply Checked(FileReply reply) => reply.Error is { } error ? throw new IOException(error) : reply;
}
