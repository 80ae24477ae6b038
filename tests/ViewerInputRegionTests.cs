using System.Windows;
using Crm.RemoteControl;

namespace System.Windows
{
    /// <summary>The two WPF value types that ViewerInputRegion (compiled in from src/) uses, for a
    /// test host without WPF.</summary>
    internal readonly record struct Point(double X, double Y);
    internal readonly record struct Size(double Width, double Height);
}

public sealed class ViewerInputRegionTests
{
    [Fact]
    public void MapsTheLetterboxedPictureAndNothingElse()
    {
        // A 1600×900 picture in an 800×600 area is drawn at half size between 75-pixel bars.
        var area = new Size(800, 600);
        Assert.True(ViewerInputRegion.TryMap(new Point(400, 300), area, 1600, 900, out var centre));
        Assert.Equal(new Point(0.5, 0.5), centre);
        Assert.True(ViewerInputRegion.TryMap(new Point(800, 75), area, 1600, 900, out var corner));
        Assert.Equal(new Point(1, 0), corner);
        Assert.False(ViewerInputRegion.TryMap(new Point(400, 74), area, 1600, 900, out _));
        Assert.False(ViewerInputRegion.TryMap(new Point(400, 526), area, 1600, 900, out _));
        // Before the first frame there is no picture to map to.
        Assert.False(ViewerInputRegion.TryMap(new Point(400, 300), area, 0, 0, out _));
    }
}
