/*
 * Gives tests an in-memory viewer connection: Pair crosses two unbounded channels so each side's
 * outbox is the other's inbox. Sends never wait, receives wait for the next packet, and ending one
 * side completes its outbox, after which the peer drains what was queued and then receives null.
 */
using System.Threading.Channels;
using Crm.RemoteControl.Transport;

namespace Crm.RemoteControl.Tests;

/// <summary>In-memory IViewerConnection: what one side of a Pair sends, the other receives;
/// EndAsync closes this side's sending, so the peer then receives null.</summary>
public sealed class FakeConnection(Channel<byte[]> inbox, Channel<byte[]> outbox) : IViewerConnection
{
    public int Ends;
    public int RecoveryGeneration => 0;

    public static (FakeConnection, FakeConnection) Pair()
    {
        Channel<byte[]> a = Channel.CreateUnbounded<byte[]>(), b = Channel.CreateUnbounded<byte[]>();
        return (new(a, b), new(b, a));
    }

    public Task SendAsync(byte[] packet, CancellationToken cancellation) =>
        outbox.Writer.WriteAsync(packet, cancellation).AsTask();

    /// <summary>
    /// WaitToReadAsync gives false only once the peer has ended and the queue is empty, which
    /// yields null; a packet above maximum throws InvalidDataException.
    /// </summary>
    public async Task<byte[]?> ReceiveAsync(CancellationToken cancellation,
                                            int maximum = WireProtocol.MaximumMessageBytes) =>
        await inbox.Reader.WaitToReadAsync(cancellation) && inbox.Reader.TryRead(out byte[]? packet)
            ? packet.Length <= maximum ? packet : throw new InvalidDataException()
            : null;

    public Task EndAsync()
    {
        // Ends counts every end, including those through Dispose; TryComplete returns false on a
        // repeat instead of throwing, so a second end only raises the count.
        Interlocked.Increment(ref Ends);
        outbox.Writer.TryComplete();
        return Task.CompletedTask;
    }

    public void Dispose() => EndAsync();
}
