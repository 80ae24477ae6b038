/*
 * Checks WireProtocol's video packet layout and limits, and its WebSocket receive. The receive
 * tests cover fragments joined up to a byte limit, text messages refused, and a graceful close
 * returning null. Pair builds two WebSockets straight over a loopback TCP connection, with no HTTP
 * handshake.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Crm.RemoteControl.Transport;

namespace Crm.RemoteControl.Tests;

public class WireProtocolTests
{
    private const int Max = WireProtocol.MaximumMessageBytes;
    private static CancellationToken Soon => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    [Fact]
    public void VideoPacketCarriesTheLargestFrame()
    {
        // The header is 9 bytes, so a frame of Max - 9 bytes fills the packet exactly.
        byte[] frame = new byte[Max - 9];
        frame[^1] = 7;
        byte[] packet = WireProtocol.VideoPacket(2, 4096, frame);
        Assert.Equal(Max, packet.Length);
        // The type byte, width 2 little-endian, then height 4096 = 0x1000 little-endian as 0, 16,
        // 0, 0.
        Assert.Equal([WireProtocol.Video, 2, 0, 0, 0, 0, 16, 0, 0], packet[..9]);
        Assert.Equal(7, packet[^1]);
    }

    /// <summary>
    /// Refused: a frame of Max - 8 bytes, one over the limit; an odd width; a zero height; a width
    /// of 4098; and 4096×2198.
    /// </summary>
    [Theory]
    [InlineData(2, 2, Max - 8)]
    [InlineData(3, 2, 0)]
    [InlineData(2, 0, 0)]
    [InlineData(4098, 2, 0)]
    [InlineData(4096, 2198, 0)]
    public void VideoPacketRefusesAnOversizedFrameOrBadDimensions(int width, int height, int frameBytes) =>
        Assert.Throws<InvalidDataException>(() => WireProtocol.VideoPacket(width, height, new byte[frameBytes]));

    [Theory]
    [InlineData(10, WebSocketMessageType.Binary, true)]
    [InlineData(9, WebSocketMessageType.Binary, false)]
    [InlineData(10, WebSocketMessageType.Text, false)]
    public async Task ReceiveAsyncJoinsFragmentsWithinTheLimit(int maximum, WebSocketMessageType type, bool accepted)
    {
        (WebSocket client, WebSocket server) = await Pair();
        await client.SendAsync(new byte[] { 1, 2, 3, 4 }, type, false, Soon);
        await client.SendAsync(new byte[] { 5, 6, 7, 8, 9, 10 }, type, true, Soon);
        // The message totals 10 bytes: a limit of 10 accepts it, 9 refuses it, and a text message
        // is refused at any size.
        Task<byte[]?> received = WireProtocol.ReceiveAsync(server, Soon, maximum);
        if (accepted) Assert.Equal([1, 2, 3, 4, 5, 6, 7, 8, 9, 10], await received);
        else await Assert.ThrowsAsync<InvalidDataException>(() => received);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ReceiveAsyncReturnsNullOnAGracefulClose(bool midMessage)
    {
        (WebSocket client, WebSocket server) = await Pair();
        // A close still returns null even when it arrives after an unfinished fragment.
        if (midMessage) await client.SendAsync(new byte[] { 1 }, WebSocketMessageType.Binary, false, Soon);
        await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, Soon);
        Assert.Null(await WireProtocol.ReceiveAsync(server, Soon));
    }

    private static async Task<(WebSocket, WebSocket)> Pair()
    {
        using TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        TcpClient client = new();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        TcpClient server = await listener.AcceptTcpClientAsync();
        // The client side is created with isServer false and the server side with true, and an
        // infinite keep-alive interval means no pings.
        return (WebSocket.CreateFromStream(client.GetStream(), false, null, Timeout.InfiniteTimeSpan),
            WebSocket.CreateFromStream(server.GetStream(), true, null, Timeout.InfiniteTimeSpan));
    }
}
