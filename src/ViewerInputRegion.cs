using System.Windows;

namespace Crm.RemoteControl;

/// <summary>
/// Maps a pointer position on the screen image, stretched uniformly and so letterboxed inside its
/// area, to 0..1 of the remote picture. Positions on the bars or before the first frame map to
/// nothing.
/// </summary>
internal static class ViewerInputRegion
{
    public static bool TryMap(Point position, Size area, int width, int height, out Point mapped)
    {
        mapped = default;
        if (width <= 0 || height <= 0 || area.Width <= 0 || area.Height <= 0) return false;
        double scale = Math.Min(area.Width / width, area.Height / height);
        double x = (position.X - (area.Width - width * scale) / 2) / (width * scale);
        double y = (position.Y - (area.Height - height * scale) / 2) / (height * scale);
        if (x is < 0 or > 1 || y is < 0 or > 1) return false;
        mapped = new Point(x, y);
        return true;
    }
}
