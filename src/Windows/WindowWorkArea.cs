using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Crm.RemoteControl.Windows;

/// <summary>
/// Keeps a window inside the work area of its monitor (the screen less the taskbar): minimum sizes
/// that do not fit are lowered, and the window is shrunk and moved back in when it overflows.
/// </summary>
public sealed class WindowWorkArea
{
    private readonly Window window;
    private readonly double minimumWidth;
    private double minimumHeight;

    private WindowWorkArea(Window window)
    {
        this.window = window;
        minimumWidth = window.MinWidth;
        minimumHeight = window.MinHeight;
    }

    /// <summary>Takes the window's minimum size as it is now and checks the window once it is loaded.</summary>
    public static WindowWorkArea Attach(Window window)
    {
        var area = new WindowWorkArea(window);
        window.Loaded += (_, _) => area.EnsureVisible();
        return area;
    }

    public void SetMinimumHeight(double height)
    {
        minimumHeight = height;
        window.MinHeight = Math.Min(height, Area().Height);
    }

    public void EnsureVisible()
    {
        if (window.WindowState != WindowState.Normal)
        {
            return;
        }

        var area = Area();
        window.MinWidth = Math.Min(minimumWidth, area.Width);
        window.MinHeight = Math.Min(minimumHeight, area.Height);
        var width = Math.Min(double.IsNaN(window.Width) ? window.ActualWidth : window.Width, area.Width);
        var height = Math.Min(double.IsNaN(window.Height) ? window.ActualHeight : window.Height, area.Height);
        window.Width = width;
        window.Height = height;
        // Before the window is placed, Left and Top are not set yet.
        if (!double.IsNaN(window.Left) && !double.IsNaN(window.Top))
        {
            window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - width));
            window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - height));
        }
    }

    private Rect Area()
    {
        var handle = new WindowInteropHelper(window).Handle;
        var target = PresentationSource.FromVisual(window)?.CompositionTarget;
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        // 2 = MONITOR_DEFAULTTONEAREST. Without a window handle yet, the primary screen's work area.
        if (handle == 0 || target is null || !GetMonitorInfo(MonitorFromWindow(handle, 2), ref info))
        {
            return SystemParameters.WorkArea;
        }

        // The monitor's work area is in device pixels; the window's sizes are in device-independent units.
        var toUnits = target.TransformFromDevice;
        return new Rect(toUnits.Transform(new Point(info.Work.Left, info.Work.Top)),
            toUnits.Transform(new Point(info.Work.Right, info.Work.Bottom)));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Bounds
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public Bounds Monitor, Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
}
