using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Crm.RemoteControl.Client;
using Crm.RemoteControl.Transport;

namespace Crm.RemoteControl.Tests;

[Collection(ServiceFixture.Name)]
public sealed class RelayConnectionTests(ServiceFixture service)
{
    /// <summary>
    /// Opened is the viewer's session reply and Hosted the host's first waiting-session entry;
    /// Dispose releases both clients.
    /// </summary>
    private sealed record Session(CrmClient Viewer, CrmClient Host, JsonElement Opened, JsonElement Hosted) : IDisposable
    {
        public string Id => Opened.GetProperty("sessionId").GetString()!;
        public void Dispose() { Viewer.Dispose(); Host.Dispose(); }
    }

    private async Task<Session> OpenAsync()
    {
        CrmClient viewer = service.Device(), host = service.Device();
        await host.PostAsync("passwords", new { label = "Temporaire", password = "secret", temporary = true });
        var opened = await viewer.PostAsync("sessions", new { targetDeviceId = host.Device!.Id, targetPassword = "secret" });
        var hosted = await host.PostAsync("host/wait", new { protocol = 5, version = "1.0", name = "Host" });
        // The host is a fresh device, so the session just opened is taken as the first entry of
        // its sessions list.
        return new(viewer, host, opened, hosted.GetProperty("sessions")[0]);
    }

    private static async Task<RelayConnection> ConnectAsync(JsonElement session, string role, string ticket, CancellationToken cancellation)
    {
        var relay = new RelayConnection();
        await relay.ConnectAsync(session.GetProperty("relayUrl").GetString()!, "http://localhost/", session.GetProperty("sessionId").GetString()!,
            role, ticket, cancellation, modern: true);
        return relay;
    }

    /// <summary>
    /// Asks the service for a new viewer ticket for the same session, using the preparation id from
    /// the opening reply.
    /// </summary>
    private static async Task<string> RecoverAsync(Session session, CancellationToken cancellation) =>
        (await session.Viewer.PostAsync("sessions/recover", new
        {
            sessionId = session.Id, preparationId = session.Opened.GetProperty("preparationId").GetString(), deviceToken = "token"
        }, cancellation)).GetProperty("ticket").GetString()!;

    [Fact]
    public async Task ViewerAndHostExchangePacketsAndAnEndReachesTheHost()
    {
        // A 20-second limit makes a lost message fail the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var session = await OpenAsync();
        using var viewer = await ConnectAsync(session.Opened, "viewer", session.Opened.GetProperty("ticket").GetString()!, timeout.Token);
        using var host = await ConnectAsync(session.Hosted, "host", session.Hosted.GetProperty("ticket").GetString()!, timeout.Token);
        // A receive abandoned by its caller keeps the socket and the message it was waiting for.
        using (var early = new CancellationTokenSource(50))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host.ReceiveAsync(early.Token));
        // The host speaks first: the viewer's answer then finds the host's socket on the relay.
        await host.SendAsync([WireProtocol.Video, 9], timeout.Token);
        Assert.Equal(new byte[] { WireProtocol.Video, 9 }, await viewer.ReceiveAsync(timeout.Token));
        await viewer.SendAsync(RemoteInput.Packet(1, 0, 0, 1), timeout.Token);
        Assert.Equal(RemoteInput.Packet(1, 0, 0, 1), await host.ReceiveAsync(timeout.Token));

        // Two concurrent ends still give the host a single Stop and then null for the closed
        // stream.
        await Task.WhenAll(viewer.EndAsync(), viewer.EndAsync());
        Assert.Equal(new byte[] { WireProtocol.Stop }, await host.ReceiveAsync(timeout.Token));
        Assert.Null(await host.ReceiveAsync(timeout.Token));
    }

    [Fact]
    public async Task ADroppedViewerRecoversOnAFreshTicketWhileOneWithoutRecoveryEnds()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var session = await OpenAsync();
        using var viewer = await ConnectAsync(session.Opened, "viewer", session.Opened.GetProperty("ticket").GetString()!, timeout.Token);
        using var host = await ConnectAsync(session.Hosted, "host", session.Hosted.GetProperty("ticket").GetString()!, timeout.Token);
        // The viewer now has a way to fetch a fresh ticket if the relay drops its socket.
        viewer.AllowRecovery(cancellation => RecoverAsync(session, cancellation));
        // This receive is started before the drop, and it completes only after recovery (awaited
        // at the end), so a pending receive survives the switch.
        var pending = viewer.ReceiveAsync(timeout.Token);

        // A second viewer socket on a fresh ticket makes the relay drop the first; the first then
        // recovers and drops this one, which has no recovery.
        using var other = await ConnectAsync(session.Opened, "viewer", await RecoverAsync(session, timeout.Token), timeout.Token);
        var dropped = other.ReceiveAsync(timeout.Token);
        while (viewer.RecoveryGeneration == 0) await Task.Delay(20, timeout.Token);
        Assert.Equal(1, viewer.RecoveryGeneration);
        // The dropped socket may end cleanly with null or with a WebSocketException; either is
        // accepted.
        try { Assert.Null(await dropped); }
        catch (WebSocketException) { }

        // The recovered viewer's own packet reaches the host, after the relay's [7] announcements.
        await viewer.SendAsync(RemoteInput.Packet(1, 0, 0, 1), timeout.Token);
        byte[]? received;
        // Skip any Ready packets the relay sends to announce the recovered viewer.
        do received = await host.ReceiveAsync(timeout.Token); while (received is [WireProtocol.Ready]);
        Assert.Equal(RemoteInput.Packet(1, 0, 0, 1), received);
        await host.SendAsync([WireProtocol.Video, 1], timeout.Token);
        Assert.Equal(new byte[] { WireProtocol.Video, 1 }, await pending);
    }
}

public sealed class DisplayPacketTests
{
    /// <summary>
    /// A catalog packet is the type byte followed by the UTF-8 JSON.
    /// </summary>
    private static byte[] Catalog(string json) => [WireProtocol.DisplayCatalog, .. Encoding.UTF8.GetBytes(json)];

    /// <summary>
    /// In JSON, "\\\\.\\DISPLAY1" decodes to \\.\DISPLAY1, the same name the round-trip test uses.
    /// </summary>
    private const string Display = """{"deviceName":"\\\\.\\DISPLAY1","width":1920,"height":1080,"primary":true}""";

    /// <summary>
    /// Refused cases: generation 0, a selection of 1 or -1 with one display, an empty or missing
    /// display list, a zero width, 17 displays, a 64 KiB padding field, and text that is not JSON.
    /// </summary>
    public static TheoryData<string> Malformed => new()
    {
        $$"""{"generation":0,"selected":0,"displays":[{{Display}}]}""",
        $$"""{"generation":1,"selected":1,"displays":[{{Display}}]}""",
        $$"""{"generation":1,"selected":-1,"displays":[{{Display}}]}""",
        """{"generation":1,"selected":0,"displays":[]}""",
        """{"generation":1,"selected":0}""",
        """{"generation":1,"selected":0,"displays":[{"deviceName":"D","width":0,"height":1080}]}""",
        $$"""{"generation":1,"selected":0,"displays":[{{string.Join(",", Enumerable.Repeat(Display, 17))}}]}""",
        $$"""{"generation":1,"selected":0,"displays":[{{Display}}],"pad":"{{new string('x', 64 * 1024)}}"}""",
        "not json",
    };

    [Theory]
    [MemberData(nameof(Malformed))]
    public void ReadCatalogRefusesMalformedCatalogs(string json) =>
        Assert.Throws<InvalidDataException>(() => RemoteDisplays.ReadCatalog(Catalog(json)));

    [Fact]
    public void PacketsReadBackWhatWasWritten()
    {
        var catalog = new RemoteDisplayCatalog(3, 1, [new(@"\\.\DISPLAY1", 1920, 1080, true), new(@"\\.\DISPLAY2", 1280, 1024, false)]);
        var read = RemoteDisplays.ReadCatalog(RemoteDisplays.CatalogPacket(catalog));
        Assert.Equal((3, 1), (read.Generation, read.Selected));
        Assert.Equal(catalog.Displays, read.Displays);
        Assert.Equal((3, 1), RemoteDisplays.ReadSelection(RemoteDisplays.SelectionPacket(3, 1)));

        // A wheel-style packet with a -120 value, wrapped below under generation 3.
        byte[] wheel = RemoteInput.Packet(3, 0, 0, -120);
        var (generation, input) = RemoteDisplays.ReadInput(RemoteDisplays.InputPacket(3, wheel));
        Assert.Equal(3, generation);
        Assert.Equal((3, 0, 0, -120), RemoteInput.Read(input));
        Assert.Equal((0, 65535, 17, 0), RemoteInput.Read(RemoteInput.Packet(0, 65535, 17, 0)));
        // Refused: a packet one byte short, a first field of 8, and a coordinate of 70000, beyond
        // 65535.
        foreach (byte[] bad in new[] { wheel[..^1], RemoteInput.Packet(8, 0, 0, 0), RemoteInput.Packet(0, 70000, 0, 0) })
            Assert.Throws<InvalidDataException>(() => RemoteInput.Read(bad));
    }
}
