/*
 * Declares two private records nested in the main window: a saved computer's identity, slot and
 * last known state, and a permanent password shown by its label.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Crm.RemoteControl.Client;
using System.Windows.Threading;
using System.Net.Http;
using System.Net.Http.Json;

namespace Crm.RemoteControl;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// DeviceName is the only parameter with a default, so callers may leave it out.
    /// </summary>
    private sealed record SavedComputer(string Id, string DeviceId, string Name, int Slot, bool Automatic,
        string Availability, DateTimeOffset? LastSeenAt, string? SoftwareVersion, string? DeviceName = null);

    /// <summary>A permanent password of this PC as the list shows it: by its label.</summary>
    private sealed record PasswordEntry(string Id, string Label)
    {
        /// <summary>
        /// Lists that show an item through ToString display the label rather than the record's
        /// generated member dump.
        /// </summary>
        public override string ToString() => Label;
    }
}
