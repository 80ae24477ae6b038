/*
 * Checks the host's sizing and pointer arithmetic without capturing any screen. Each test covers
 * one piece: the capture size picked for each quality level, whether a quality-1 frame encoded
 * from a blank buffer still fits in one wrapped relay message, and whether absolute pointer
 * coordinates land on the intended pixel of one display inside a multi-monitor desktop.
 */
using Crm.RemoteControl.Transport;
using Crm.RemoteControl.Windows;
using H264Sharp;

namespace Crm.RemoteControl.Tests;

public sealed class HostAgentTests
{
    /// <summary>
    /// From the data: qualities 0 and 1 keep 1920×1080, 2 gives 1600×900 and 3 gives 1280×720.
    /// Quality 0 halves 3840×2160 to 1920×1080, and odd sizes come back even (1365×767 becomes
    /// 1364×766).
    /// </summary>
    [Theory]
    [InlineData(1920, 1080, 1, 1920, 1080)]
    [InlineData(1920, 1080, 0, 1920, 1080)]
    [InlineData(1920, 1080, 3, 1280, 720)]
    [InlineData(1920, 1080, 2, 1600, 900)]
    [InlineData(1366, 768, 4, 1366, 768)]
    [InlineData(1365, 767, 1, 1364, 766)]
    [InlineData(3840, 2160, 0, 1920, 1080)]
    public void EachQualityCapturesAtItsSize(int width, int height, int quality, int expectedWidth, int expectedHeight) =>
        Assert.Equal((expectedWidth, expectedHeight), HostFrames.CaptureSize(width, height, quality));

    [Theory]
    [InlineData(3840, 2160)]
    [InlineData(5120, 1440)]
    [InlineData(7680, 4320)]
    [InlineData(2560, 1600)]
    public void HighQualityStaysWithinOneRelayMessageEvenInAScreenWindow(int width, int height)
    {
        var (w, h) = HostFrames.CaptureSize(width, height, 1);
        Assert.True(w <= width && h <= height);
        // Downscaling keeps the display's shape.
        Assert.InRange((double)w / h, (double)width / height * 0.99, (double)width / height * 1.01);
        // An all-zero BGRA buffer, 4 bytes per pixel, encoded as a full frame.
        byte[] frame = H264Encoder.Encode(new byte[w * h * 4], w, h, false);
        // Wrapped for display stream 1, the way it would cross the relay.
        byte[] wrapped = DisplayStreamProtocol.Wrap(1, WireProtocol.VideoPacket(w, h, frame));
        Assert.True(wrapped.Length <= WireProtocol.MaximumMessageBytes);
        // It still uses most of the room: not a needless downscale.
        Assert.True(wrapped.Length > WireProtocol.MaximumMessageBytes * 0.98);
    }

    [Fact]
    public void AWideDisplayIsKeptUnder4096PixelsASide()
    {
        // 8192×1024 is halved to 4096×512, which keeps the 8:1 shape and passes
        // ValidateDimensions.
        var (w, h) = HostFrames.CaptureSize(8192, 1024, 1);
        Assert.Equal((4096, 512), (w, h));
        WireProtocol.ValidateDimensions(w, h);
    }

    // Windows turns an absolute VIRTUALDESK coordinate back into the pixel origin + value × span / 65536.
    private static (int, int) Back((int X, int Y) point, ScreenArea desktop) =>
        (desktop.X + (int)((long)point.X * desktop.Width / 65536), desktop.Y + (int)((long)point.Y * desktop.Height / 65536));

    [Fact]
    public void ViewerPointsLandOnTheSamePixelsOfTheirDisplay()
    {
        // A 1280×1024 display left of a 1920×1080 primary one, and a 2560×1440 one right of it.
        ScreenArea left = new(-1280, -200, 1280, 1024), primary = new(0, 0, 1920, 1080), right = new(1920, 0, 2560, 1440);
        // Union bounds: x runs from -1280 to 1920 + 2560 = 4480, a width of 5760; y runs from -200
        // to the 1440 bottom of the right display, a height of 1640.
        var desktop = ScreenArea.Union([left, primary, right]);
        Assert.Equal(new ScreenArea(-1280, -200, 5760, 1640), desktop);

        Assert.Equal((0, 0), Back(HostFrames.Pointer(0, 0, primary, desktop), desktop));
        Assert.Equal((1919, 1079), Back(HostFrames.Pointer(65535, 65535, primary, desktop), desktop));
        Assert.Equal((960, 540), Back(HostFrames.Pointer(32768, 32768, primary, desktop), desktop));
        Assert.Equal((-1280, -200), Back(HostFrames.Pointer(0, 0, left, desktop), desktop));
        // The left display's last pixel is (-1280 + 1279, -200 + 1023) = (-1, 823).
        Assert.Equal((-1, 823), Back(HostFrames.Pointer(65535, 65535, left, desktop), desktop));
        Assert.Equal((4479, 1439), Back(HostFrames.Pointer(65535, 65535, right, desktop), desktop));
        // Every pixel column of a display is reachable and lands where the viewer pointed.
        for (int column = 0; column < primary.Width; column++)
        {
            // Columns are spread evenly over 0..65535, so column 0 maps to 0 and column 1919 to
            // 65535.
            int x = (int)Math.Round(column * 65535.0 / (primary.Width - 1));
            Assert.Equal(column, Back(HostFrames.Pointer(x, 0, primary, desktop), desktop).Item1);
        }
    }
}
