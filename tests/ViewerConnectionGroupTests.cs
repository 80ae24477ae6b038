/*
 * Tests ViewerConnectionGroup over an in-memory FakeConnection pair: relay is the group's end and
 * host the far end. The group multiplexes several views onto one connection. Each OpenAsync
 * announces a new stream number, wrapped packets go to their own view, control state goes to every
 * view, and clipboard traffic follows the view that turned clipboard mode on. The session-end
 * callback only counts its calls, so a test can check that the session ends once.
 */
using Crm.RemoteControl.Transport;

namespace Crm.RemoteControl.Tests;

public class ViewerConnectionGroupTests
{
    private readonly FakeConnection relay, host;
    private readonly ViewerConnectionGroup group;
    private int sessionEnds;
    /// <summary>
    /// Each use makes a fresh token that cancels after 10 seconds.
    /// </summary>
    private static CancellationToken Soon => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    public ViewerConnectionGroupTests()
    {
        (relay, host) = FakeConnection.Pair();
        group = new(relay, () => { Interlocked.Increment(ref sessionEnds); return Task.CompletedTask; });
    }

    [Fact]
    public async Task WrappedPacketsReachTheirView()
    {
        IViewerConnection first = await group.OpenAsync("A", Soon), second = await group.OpenAsync("B", Soon);
        // Open packets carry stream numbers 1 and 2, in opening order.
        Assert.Equal(DisplayStreamProtocol.OpenPacket(1, "A"), await host.ReceiveAsync(Soon));
        Assert.Equal(DisplayStreamProtocol.OpenPacket(2, "B"), await host.ReceiveAsync(Soon));
        byte[] video = WireProtocol.VideoPacket(2, 2, [7]);
        await host.SendAsync(DisplayStreamProtocol.Wrap(2, video), Soon);
        // Closing stream 1 ends the first view, whose receive then returns null.
        await host.SendAsync(DisplayStreamProtocol.ClosePacket(1), Soon);
        Assert.Equal(video, await second.ReceiveAsync(Soon));
        Assert.Null(await first.ReceiveAsync(Soon));
        await second.SendAsync([WireProtocol.Quality, 3], Soon);
        // A view's own sends reach the host wrapped with its stream number.
        Assert.Equal(DisplayStreamProtocol.Wrap(2, [WireProtocol.Quality, 3]), await host.ReceiveAsync(Soon));
    }

    [Fact]
    public async Task ControlStateReachesEveryViewAndIsReplayedToALateOne()
    {
        IViewerConnection early = await group.OpenAsync("A", Soon);
        byte[] state = [WireProtocol.ControlState, .. "{}"u8];
        await host.SendAsync(state, Soon);
        Assert.Equal(state, await group.Primary.ReceiveAsync(Soon));
        Assert.Equal(state, await early.ReceiveAsync(Soon));
        IViewerConnection late = await group.OpenAsync("B", Soon);
        // A view opened later still gets the last control state, replayed to it.
        Assert.Equal(state, await late.ReceiveAsync(Soon));
    }

    [Fact]
    public async Task ClipboardTrafficFollowsTheClipboardModeOwner()
    {
        IViewerConnection view = await group.OpenAsync("A", Soon);
        byte[] on = [WireProtocol.ClipboardMode, 1], off = [WireProtocol.ClipboardMode, 0];
        byte[] ready = [WireProtocol.Ready], ack = [WireProtocol.ClipboardAck];
        await view.SendAsync(on, Soon);
        await group.Primary.SendAsync(off, Soon);
        await group.Primary.SendAsync(ready, Soon);
        // Discard view A's open packet.
        await host.ReceiveAsync(Soon);
        // The host gets the view's "on" but not the primary's "off": while the view owns clipboard
        // mode, the primary's mode packet is dropped.
        Assert.Equal(on, await host.ReceiveAsync(Soon));
        Assert.Equal(ready, await host.ReceiveAsync(Soon));
        byte[] text = [WireProtocol.Clipboard, (byte)'x'];
        await host.SendAsync(text, Soon);
        await host.SendAsync(ack, Soon);
        await host.SendAsync(ready, Soon);
        // Ready goes to the primary, while clipboard text and its acknowledgement go to the
        // clipboard owner.
        Assert.Equal(ready, await group.Primary.ReceiveAsync(Soon));
        Assert.Equal(text, await view.ReceiveAsync(Soon));
        Assert.Equal(ack, await view.ReceiveAsync(Soon));
        await view.SendAsync(off, Soon);
        Assert.Equal(off, await host.ReceiveAsync(Soon));
    }

    [Fact]
    public async Task AtMostEightViewsAreOpen()
    {
        // A token that is already cancelled fails the open.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => group.OpenAsync("A", new(true)));
        List<IViewerConnection> views = [];
        // Seven views plus the primary make eight, so a ninth open is refused.
        for (int i = 0; i < 7; i++) views.Add(await group.OpenAsync("A", Soon));
        await Assert.ThrowsAsync<InvalidOperationException>(() => group.OpenAsync("A", Soon));
        await views[0].EndAsync();
        // Ending one view frees its slot.
        await group.OpenAsync("A", Soon);
    }

    [Fact]
    public async Task ClosingTheLastViewEndsTheSessionOnce()
    {
        IViewerConnection view = await group.OpenAsync("A", Soon);
        // Ending the primary alone does not end the session while a view is still open.
        await group.Primary.EndAsync();
        Assert.Equal(0, sessionEnds);
        view.Dispose();
        await view.EndAsync();
        await group.Primary.EndAsync();
        // Dispose followed by repeated ends still ends the session once and the relay once.
        Assert.Equal((1, 1), (sessionEnds, relay.Ends));
        await Assert.ThrowsAsync<ObjectDisposedException>(() => group.OpenAsync("B", Soon));
    }
}
