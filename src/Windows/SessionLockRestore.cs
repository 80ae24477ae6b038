using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Crm.RemoteControl.Windows;

/// <summary>
/// The workstation lock as it was when the first viewer joined, put back when the last one leaves:
/// a session that was locked is locked again, so a remote user who unlocked it leaves it locked.
/// </summary>
public sealed class SessionLockRestore(Func<Task> restore)
{
    public static SessionLockRestore Capture() => new(IsLocked() ? Relock : () => Task.CompletedTask);

    public Task RestoreAsync() => restore();

    private static Task Relock() => Task.Run(() =>
    {
        if (!IsLocked() && !LockWorkStation())
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    });

    private static bool IsLocked()
    {
        // WTSSessionInfoEx (25) returns a WTSINFOEXW: its level-1 data starts at offset 8 and its
        // SessionFlags, at offset 16, is WTS_SESSIONSTATE_LOCK (0) while the session is locked. An
        // unknown state counts as unlocked.
        if (!WTSQuerySessionInformationW(0, Process.GetCurrentProcess().SessionId, 25, out var buffer, out _))
        {
            return false;
        }

        try
        {
            return Marshal.ReadInt32(buffer, 16) == 0;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(nint server, int session, int infoClass, out nint buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();
}
