using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Crm.RemoteControl.Windows;

/// <summary>
/// The console's tray icon. Closing the window by hand (title bar, Alt+F4, taskbar) hides it to
/// the tray until AllowShutdown; the menu opens the window again or exits. The user's close is
/// caught as SC_CLOSE before the window raises Closing, so a Close() from code (the menu's exit,
/// an update) still closes the window for real.
/// </summary>
public sealed class ConsoleTray
{
    private const int SystemCommand = 0x0112;
    private const int CloseCommand = 0xF060;
    private readonly Window window;
    private bool shutdown;

    public ConsoleTray(Window window, Action exit, string title)
    {
        this.window = window;
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(L.T("Ouvrir"), null, (_, _) => Open());
        menu.Items.Add(L.T("Quitter"), null, (_, _) =>
        {
            shutdown = true;
            exit();
        });
        var image = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application;
        var icon = new Forms.NotifyIcon { Icon = image, Text = title, ContextMenuStrip = menu, Visible = true };
        icon.DoubleClick += (_, _) => Open();
        if (new WindowInteropHelper(window).Handle != 0)
        {
            Hook();
        }
        else
        {
            window.SourceInitialized += (_, _) => Hook();
        }

        window.Closed += (_, _) =>
        {
            icon.Visible = false;
            icon.Dispose();
            menu.Dispose();
            image.Dispose();
        };
    }

    /// <summary>From now on, closing the window closes it.</summary>
    public void AllowShutdown() => shutdown = true;

    private void Hook() => HwndSource.FromHwnd(new WindowInteropHelper(window).Handle).AddHook(Filter);

    private nint Filter(nint handle, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == SystemCommand && (wParam & 0xFFF0) == CloseCommand && !shutdown)
        {
            window.Hide();
            handled = true;
        }

        return 0;
    }

    private void Open()
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }
}
