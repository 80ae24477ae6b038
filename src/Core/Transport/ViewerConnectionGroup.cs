/*
 * Shares one relay among a primary view and up to seven screen views, each exposed as its own
 * IViewerConnection. One background loop starts on the first receive from any view, reads the
 * relay, and routes each packet into one view's bounded queue, or into every queue for control
 * state. Sends go straight to the relay, with display packets wrapped in the view's id. Ending the
 * last view stops the loop, ends the relay and runs the end-session callback.
 */
using System.Threading.Channels;

namespace Crm.RemoteControl.Transport;

/// <summary>Presents one control relay as the primary viewer plus independent screen-control session views.</summary>
public sealed class ViewerConnectionGroup
{
    private readonly IViewerConnection relay;
    private readonly Func<Task> endSession;
    private readonly object gate = new();
    /// <summary>
    /// Open views by id, with 0 as the primary; a view missing from here is treated as closed.
    /// </summary>
    private readonly Dictionary<int, View> views = [];
    private readonly CancellationTokenSource stop = new();
    private int nextId;
    /// <summary>
    /// Receiver of incoming clipboard packets; it starts at the primary and moves to whichever view
    /// turns clipboard mode on.
    /// </summary>
    private int clipboardView;
    private Task? reading;
    private Task? ending;
    /// <summary>
    /// Latest control-state packet, queued first for views opened later.
    /// </summary>
    private byte[]? controlState;

    public IViewerConnection Primary { get; }

    public ViewerConnectionGroup(IViewerConnection relay, Func<Task> endSession)
    {
        this.relay = relay;
        this.endSession = endSession;
        View primary = new(this, 0);
        views.Add(0, primary);
        Primary = primary;
    }

    public async Task<IViewerConnection> OpenAsync(string display, CancellationToken cancellation)
    {
        View view;
        lock (gate)
        {
            if (ending is not null || stop.IsCancellationRequested)
                throw new ObjectDisposedException(nameof(ViewerConnectionGroup));
            // The limit counts the primary, leaving room for seven extra screens.
            if (views.Count >= 8)
                throw new InvalidOperationException(L.T("Huit fenêtres d’écran sont déjà ouvertes."));
            view = new View(this, ++nextId);
            views.Add(view.Id, view);
            if (controlState is not null) view.Queue.Writer.TryWrite(controlState);
        }
        try
        {
            await relay.SendAsync(
                DisplayStreamProtocol.OpenPacket(view.Id, display),
                cancellation).ConfigureAwait(false);
            return view;
        }
        catch (Exception cause)
        {
            // A view whose open packet fails is closed again to free its slot; a cleanup failure
            // is thrown together with the original error.
            try { await view.EndAsync().ConfigureAwait(false); }
            catch (Exception cleanupFailure)
            { throw new AggregateException(cause, cleanupFailure); }
            throw;
        }
    }

    private void StartReading()
    {
        lock (gate)
            reading ??= Task.Run(ReadAsync);
    }

    private async Task ReadAsync()
    {
        Exception? failure = null;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                byte[]? packet = await relay
                    .ReceiveAsync(stop.Token, WireProtocol.MaximumMessageBytes)
                    .ConfigureAwait(false);
                // A null read or a bare Stop ends the loop for every view.
                if (packet is null || packet is [WireProtocol.Stop]) break;
                View[] targets;
                lock (gate)
                {
                    if (packet.Length == 0) throw new InvalidDataException();
                    if (packet[0] == DisplayStreamProtocol.Stream)
                    {
                        DisplayStreamProtocol.Validate(
                            packet,
                            incoming: true);
                        int id = DisplayStreamProtocol.Id(packet);
                        // Views see the packet without its first five bytes; an id with no open
                        // view drops it.
                        packet = packet[5..];
                        targets = views.TryGetValue(id, out View? target)
                            ? [target]
                            : [];
                    }
                    else if (packet[0] == WireProtocol.ControlState)
                    {
                        controlState = packet;
                        targets = [.. views.Values];
                    }
                    else
                    {
                        bool clipboard = packet[0] is
                            WireProtocol.Clipboard or WireProtocol.ClipboardAck;
                        // Packets other than clipboard go to the primary and are dropped once it
                        // has closed.
                        int id = clipboard ? clipboardView : 0;
                        targets = views.TryGetValue(id, out View? target)
                            ? [target]
                            : [];
                    }
                }
                foreach (View view in targets)
                {
                    // An inner Stop ends only that screen's view.
                    if (packet is [WireProtocol.Stop])
                    {
                        view.Queue.Writer.TryComplete();
                        continue;
                    }
                    try
                    {
                        // The queue holds two packets and waits when full, so a view that stops
                        // reading stalls delivery to all views until it reads or closes.
                        await view.Queue.Writer.WriteAsync(packet, view.Stop.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (view.Stop.IsCancellationRequested) { }
                    catch (ChannelClosedException) { }
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception cause) when (cause is not OutOfMemoryException)
        { failure = cause; }
        finally
        {
            // Completing with the failure makes readers get that error after draining, or null on
            // a clean end.
            lock (gate)
                foreach (View view in views.Values)
                    view.Queue.Writer.TryComplete(failure);
        }
    }

    private Task SendAsync(View view, byte[] packet, CancellationToken cancellation)
    {
        lock (gate)
        {
            if (!views.ContainsKey(view.Id)) return Task.CompletedTask;
            // Only the current clipboard owner can turn clipboard mode off; such a request from
            // another view is dropped.
            if (packet is [WireProtocol.ClipboardMode, 1]) clipboardView = view.Id;
            else if (packet is [WireProtocol.ClipboardMode, 0] && clipboardView != view.Id)
                return Task.CompletedTask;
        }
        // Only these display-bound types carry the view id; other packets are sent unchanged.
        if (packet.Length != 0 && packet[0] is WireProtocol.Quality or
            WireProtocol.DisplaySelect or WireProtocol.DisplayInput)
            packet = DisplayStreamProtocol.Wrap(view.Id, packet);
        return relay.SendAsync(packet, cancellation);
    }

    private async Task CloseAsync(View view)
    {
        Task? last;
        lock (gate)
        {
            if (!views.Remove(view.Id)) return;
            view.Stop.Cancel();
            view.Queue.Writer.TryComplete();
            // Closing the last view finishes the whole group instead of sending a close packet.
            last = views.Count == 0 ? ending ??= FinishAsync() : null;
        }
        if (last is not null)
        {
            await last.ConfigureAwait(false);
            return;
        }
        // A close packet that fails or takes over 20 seconds is only recorded, so closing a view
        // does not throw for it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            await relay.SendAsync(DisplayStreamProtocol.ClosePacket(view.Id), timeout.Token)
                .ConfigureAwait(false);
        }
        catch (Exception cause) when (cause is not OutOfMemoryException)
        { Crm.RemoteControl.Client.Diagnostics.Record("viewer.screen-close", cause); }
    }

    private async Task FinishAsync()
    {
        // The session callback starts before the relay ends and is awaited even if ending the
        // relay throws.
        stop.Cancel();
        Task cleanup = endSession();
        try { await relay.EndAsync().ConfigureAwait(false); }
        finally { await cleanup.ConfigureAwait(false); }
    }

    private sealed class View(ViewerConnectionGroup owner, int id) : IViewerConnection
    {
        public int Id { get; } = id;
        public int RecoveryGeneration => owner.relay.RecoveryGeneration;
        public Channel<byte[]> Queue { get; } = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(2)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true
        });
        public CancellationTokenSource Stop { get; } = new();

        public Task SendAsync(byte[] packet, CancellationToken cancellation) =>
            owner.SendAsync(this, packet, cancellation);

        public async Task<byte[]?> ReceiveAsync(CancellationToken cancellation, int maximum = WireProtocol.MaximumMessageBytes)
        {
            owner.StartReading();
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellation, Stop.Token);
            // Ending the view cancels a pending read through the linked token.
            while (await Queue.Reader.WaitToReadAsync(linked.Token).ConfigureAwait(false))
                if (Queue.Reader.TryRead(out byte[]? packet))
                {
                    // The size limit is checked after dequeuing, so an oversized packet is removed
                    // before the call throws.
                    if (packet.Length > maximum) throw new InvalidDataException();
                    return packet;
                }
            return null;
        }

        private Task? closed;

        public Task EndAsync()
        {
            // Repeated calls share the single close task cached under the group's lock.
            lock (owner.gate) return closed ??= owner.CloseAsync(this);
        }

        /// <summary>
        /// Does not wait for the close; failures are recorded once it finishes.
        /// </summary>
        public void Dispose() => EndAsync().ContinueWith(
            task =>
            {
                if (task.Exception is { } cause)
                    Crm.RemoteControl.Client.Diagnostics.Record("viewer.screen-dispose", cause);
            },
            TaskScheduler.Default);
    }
}
