using System.Windows;
using Crm.RemoteControl.Windows;

namespace Crm.RemoteControl;

public static class Startup
{
    /// <summary>
    /// --startup (the logon task) starts minimised, --quick opens the reception-only window,
    /// --embedded the integrated one, and --uninstall removes this install's logon tasks and exits.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Contains("--uninstall"))
        {
            WindowsStartup.RemoveForInstallation();
            return;
        }
        var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        application.Run(new MainWindow(args.Contains("--quick"), args.Contains("--startup"), args.Contains("--embedded")));
    }
}
