/*
 * Controls whether the installed program starts at user logon, using a per-user Task Scheduler
 * task together with a registry preference. Configure and RemoveForInstallation first check that
 * the running process is the expected executable under Program Files. They then reach the
 * scheduler's root folder through WithScheduler, which connects, runs the callback and releases
 * the COM objects. Configure builds the task definition with TaskXml, registers it and then stores
 * the chosen state, which Enabled reads back as the default.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Crm.RemoteControl.Windows;

public static class WindowsStartup
{
    private const string PreferenceKey = @"Software\VELRILOR\RemoteControl";
    public static bool Enabled => ReadPreference(Registry.CurrentUser.OpenSubKey(PreferenceKey));

    /// <summary>
    /// A missing key, a missing value or a non-integer value all count as enabled. Only a stored
    /// DWORD of 0 disables startup. The discard `using` disposes the key, including when it is
    /// null.
    /// </summary>
    private static bool ReadPreference(RegistryKey? key)
    {
        using var _ = key;
        return key?.GetValue("StartWithWindows") is not int enabled || enabled != 0;
    }

    public static bool IsInstalledExecutable(string executable)
    {
        // Relative paths and UNC paths are rejected before the file system is touched.
        if (!Path.IsPathFullyQualified(executable) || executable.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return false;
        }

        var candidate = Path.GetFullPath(executable);
        // The trailing separator makes the prefix test match only paths inside the folder. For
        // example, "C:\Program Files\" does not match "C:\Program FilesX\app.exe".
        var installDir = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
            .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(installDir, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(candidate), "Crm.RemoteControl.exe", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(candidate))
        {
            return false;
        }

        // Walks from the file itself up through each parent until GetDirectoryName returns null at
        // the root. A reparse point (a symlink or junction) anywhere on that chain fails the
        // check.
        for (var directory = candidate; !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory))
        {
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
        }

        return true;
    }

    public static string TaskXml(string executable, string userSid, bool enabled)
    {
        // The SecurityIdentifier constructor throws on a malformed SID string, so userSid is
        // validated before it goes into the XML.
        _ = new SecurityIdentifier(userSid);
        if (!Path.IsPathFullyQualified(executable))
        {
            throw new ArgumentException("An absolute executable path is required.", nameof(executable));
        }

        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        XElement E(string name, object? value) => new(ns + name, value);
        // The task fires ten seconds after this user logs on and runs interactively with the
        // highest available rights. It ignores a new start while already running, has no time
        // limit and launches with --startup from the executable's folder. The enabled flag only
        // sets Settings/Enabled, so the task exists either way.
        return new XDocument(new XDeclaration("1.0", "utf-16", null),
            new XElement(ns + "Task", new XAttribute("version", "1.2"),
                E("Triggers", new XElement(ns + "LogonTrigger", E("Enabled", "true"), E("UserId", userSid), E("Delay", "PT10S"))),
                E("Principals", new XElement(ns + "Principal", new XAttribute("id", "ConsoleUser"),
                    E("UserId", userSid), E("LogonType", "InteractiveToken"), E("RunLevel", "HighestAvailable"))),
                E("Settings", new object[] { E("MultipleInstancesPolicy", "IgnoreNew"), E("DisallowStartIfOnBatteries", "false"),
                    E("StopIfGoingOnBatteries", "false"), E("StartWhenAvailable", "true"), E("Enabled", enabled ? "true" : "false"),
                    E("ExecutionTimeLimit", "PT0S") }),
                new XElement(ns + "Actions", new XAttribute("Context", "ConsoleUser"),
                    new XElement(ns + "Exec", E("Command", executable), E("Arguments", "--startup"),
                        E("WorkingDirectory", Path.GetDirectoryName(executable))))))
            .ToString();
    }

    public static bool Configure(bool? enabled = null)
    {
        var executable = Environment.ProcessPath ?? "";
        if (!IsInstalledExecutable(executable))
        {
            return false;
        }

        var sid = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException("Windows user identity is unavailable.");
        // A null argument re-applies the stored preference.
        var selected = enabled ?? Enabled;
        WithScheduler(folder =>
        {
            dynamic task = folder;
            // Flag 6 is create-or-update and logon type 3 is interactive token. Putting the SID in
            // the task name gives each user a separate task.
            object registered = task.RegisterTask("VELRILOR Remote Control - " + sid, TaskXml(executable, sid, selected), 6, sid, null, 3, null);
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(registered);
        });
        // The preference is written only after registration succeeds; if RegisterTask throws, the
        // stored value is left unchanged.
        using var key = Registry.CurrentUser.CreateSubKey(PreferenceKey, true);
        key.SetValue("StartWithWindows", selected ? 1 : 0, RegistryValueKind.DWord);
        return true;
    }

    public static void RemoveForInstallation()
    {
        var executable = Environment.ProcessPath ?? "";
        if (!IsInstalledExecutable(executable))
        {
            return;
        }

        WithScheduler(folder =>
        {
            dynamic root = folder;
            // Flag 1 includes hidden tasks in the enumeration.
            dynamic collection = root.GetTasks(1);
            try
            {
                // The collection is 1-based. Counting down keeps the remaining indexes valid while
                // tasks are deleted.
                for (int index = collection.Count; index >= 1; index--)
                {
                    dynamic task = collection.Item(index);
                    try
                    {
                        string name = task.Name;
                        if (!name.StartsWith("VELRILOR Remote Control - ", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
                        var command = (string?)XDocument.Parse((string)task.Xml).Root?.Element(ns + "Actions")?.Element(ns + "Exec")?.Element(ns + "Command");
                        // Only tasks whose command matches this executable's path, ignoring case,
                        // are deleted. Tasks pointing at other copies stay.
                        if (string.Equals(command, executable, StringComparison.OrdinalIgnoreCase))
                        {
                            root.DeleteTask(name, 0);
                        }
                    }
                    finally
                    {
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(task);
                    }
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(collection);
            }
        });
    }

    private static void WithScheduler(Action<object> action)
    {
        // Passing true makes a missing ProgID throw instead of returning null.
        var service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true)!)!;
        object? folder = null;
        try
        {
            dynamic scheduler = service;
            scheduler.Connect();
            folder = scheduler.GetFolder("\\");
            action(folder);
        }
        finally
        {
            // folder stays null if Connect or GetFolder threw.
            if (folder is not null)
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(folder);
            }
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(service);
        }
    }
}
