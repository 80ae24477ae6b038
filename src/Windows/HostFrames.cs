using Crm.RemoteControl.Transport;

namespace Crm.RemoteControl.Windows;

/// <summary>A rectangle in virtual-desktop pixels.</summary>
public readonly record struct ScreenArea(int X, int Y, int Width, int Height)
{
    public static ScreenArea Union(IEnumerable<ScreenArea> areas)
    {
        int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
        foreach (var area in areas)
        {
            left = Math.Min(left, area.X);
            top = Math.Min(top, area.Y);
            right = Math.Max(right, area.X + area.Width);
            bottom = Math.Max(bottom, area.Y + area.Height);
        }
        return left > right ? default : new(left, top, right - left, bottom - top);
    }
}

/// <summary>The host agent's plain rules: the size a display is captured at for a quality level,
/// the frame pace, and where a viewer's point lands on the virtual desktop.</summary>
public static class HostFrames
{
    /// <summary>Largest raw frame whose packet still fits one relay message, even wrapped for a
    /// screen window: 4 MiB less 9 bytes of video header and 5 of [16][id].</summary>
    public const int MaximumFrameBytes = WireProtocol.MaximumMessageBytes - 9 - 5;

    /// <summary>Quality [5]: 0 auto (1920×1080 pixels), 1 high (as many as fit a message),
    /// 2 balanced and 4 grey (1600×900), 3 low bitrate (1280×720). The stand-in codec's frame is
    /// 1.5 bytes a pixel plus 8. Sides stay even, at least 2, at most 4096, never above the source.</summary>
    public static (int Width, int Height) CaptureSize(int sourceWidth, int sourceHeight, int quality)
    {
        long pixels = quality switch
        {
            1 => (MaximumFrameBytes - 8) * 2L / 3,
            2 or 4 => 1600 * 900,
            3 => 1280 * 720,
            _ => 1920 * 1080
        };
        double scale = Math.Min(1, Math.Min(Math.Sqrt((double)pixels / ((long)sourceWidth * sourceHeight)),
            4096.0 / Math.Max(sourceWidth, sourceHeight)));
        return (Even(sourceWidth * scale), Even(sourceHeight * scale));
    }

    private static int Even(double size) => Math.Max(2, (int)size & ~1);

    /// <summary>A modest pace: eight frames a second, four at low bitrate.</summary>
    public static TimeSpan Interval(int quality) => TimeSpan.FromMilliseconds(quality == 3 ? 250 : 125);

    /// <summary>Maps a viewer's x, y (0..65535 over the image of display) to SendInput's absolute
    /// coordinates over the virtual desktop (MOUSEEVENTF_VIRTUALDESK), which Windows turns back
    /// into the pixel value × span / 65536.</summary>
    public static (int X, int Y) Pointer(int x, int y, ScreenArea display, ScreenArea desktop) =>
        (Axis(x, display.X, display.Width, desktop.X, desktop.Width),
         Axis(y, display.Y, display.Height, desktop.Y, desktop.Height));

    private static int Axis(int value, int start, int length, int origin, int span)
    {
        long pixel = start - origin + (long)Math.Round(value * (length - 1) / 65535.0);
        return (int)Math.Clamp((pixel * 65536 + span - 1) / Math.Max(1, span), 0, 65535);
    }
}
