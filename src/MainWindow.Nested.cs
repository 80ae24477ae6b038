/*
 * Nested helper classes for MainWindow. Each one holds the controls or session data that its event
 * handlers, predicates and async callbacks need. The classes cover three areas: keeping a masked
 * password box and a plain text box in step, and the licence field and its page link; checking
 * whether viewers and saved computers match the connected device; and managing one remote
 * session's viewer windows. For a session, ViewerSession creates each ViewerWindow, serialises
 * opening extra displays through a semaphore, polls the server for a saved-access decision, and
 * reconnects from a saved automatic entry or falls back to asking for the password.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Crm.RemoteControl.Client;
using Crm.RemoteControl.Transport;

namespace Crm.RemoteControl;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Mirrors one password between a PasswordBox and a TextBox. The syncing flag stops each change
    /// handler from firing the other again while it copies the text across.
    /// </summary>
    sealed class PasswordRevealState
    {
        public TextBox visible = null!;
        public PasswordBox password = null!;
        public Button toggle = null!;
        public bool syncing;

        /// <summary>
        /// Shows exactly one of the two inputs. The automation name is copied from the new tooltip
        /// so screen readers announce the same label.
        /// </summary>
        internal void SetRevealed(bool show)
        {
            visible.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            password.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            toggle.ToolTip = L.T(show ? "Masquer le mot de passe" : "Afficher le mot de passe");
            AutomationProperties.SetName(toggle, (string)toggle.ToolTip);
            toggle.Content = GlyphIcon(show ? "\uED1A" : "\uE890");
        }

        internal void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (syncing) return;
            syncing = true;
            visible.Text = password.Password;
            syncing = false;
            // Once the password is emptied, the field goes back to the masked state.
            if (password.Password.Length == 0) SetRevealed(false);
        }

        internal void OnVisibleTextChanged(object sender, TextChangedEventArgs e)
        {
            if (syncing) return;
            syncing = true;
            password.Password = visible.Text;
            syncing = false;
        }

        internal void OnToggleClick(object sender, RoutedEventArgs e)
        {
            // The new state is the opposite of whether the text box is currently shown.
            var show = visible.Visibility != Visibility.Visible;
            SetRevealed(show);
            if (show)
            {
                visible.Focus();
                // Moving the caret to the end lets typing continue after the existing text instead
                // of at position zero.
                visible.CaretIndex = visible.Text.Length;
                return;
            }
            password.Focus();
        }
    }

    sealed class LicenceFieldState
    {
        public TextBox field = null!;
        public Uri licencePage = null!;
        public Action cancel = null!;

        internal string GetText() => field.Text;

        internal void OpenLicencePage(object sender, RoutedEventArgs e) =>
            Process.Start(new ProcessStartInfo(licencePage.ToString()) { UseShellExecute = true });

        internal void OnCancelled(object? sender, EventArgs e)
        {
            // The field is cleared before the cancel callback runs.
            field.Clear();
            cancel();
        }
    }

    sealed class ConnectedSession
    {
        public string connectedId = null!;
        public CrmClient sessionClient = null!;
        public JsonElement session;

        /// <summary>
        /// A finished viewer never counts, even if its remote id still matches.
        /// </summary>
        internal bool IsConnectedViewer(ViewerWindow viewer) =>
            !viewer.SessionFinished && viewer.RemoteId == connectedId;

        internal async Task<string?> ResumeTicketAsync(CancellationToken ct)
        {
            // GetProperty throws if the server reply has no ticket member; a JSON null ticket
            // gives a null result.
            var current = await sessionClient.PostAsync("sessions/resume", new { sessionId = session.GetProperty("sessionId").GetString(), role = "viewer" }, ct);
            return current.GetProperty("ticket").GetString();
        }

        internal bool IsConnectedComputer(SavedComputer pc) => pc.DeviceId == connectedId;
    }

    sealed class ViewerSession
    {
        public ViewerSessionCleanup sessionCleanup = null!;
        public MainWindow owner = null!;
        public CrmClient sessionClient = null!;
        public SemaphoreSlim opening = null!;
        public HashSet<ViewerWindow> windows = null!;
        public ViewerConnectionGroup? group;
        public string connectedId = null!;
        public string remoteName = null!;
        public int protocol;
        public JsonElement session;
        public bool alreadySaved;

        internal async Task EndSessionAsync()
        {
            await sessionCleanup.EndAsync();
            // Refreshing is skipped if the owner has since switched to another client or is
            // shutting down.
            if (ReferenceEquals(owner.crm, sessionClient) && !owner.stop.IsCancellationRequested)
                await owner.RefreshComputersAsync();
        }

        internal async Task OpenDisplayAsync(ViewerWindow requester, string display)
        {
            // Serialising opens means two requests for the same display cannot both pass the
            // existing-window check and open duplicate connections.
            await opening.WaitAsync(owner.stop.Token);
            try
            {
                // The requesting window is excluded, so a request for its own display opens a new
                // connection.
                var existing = windows.FirstOrDefault(window =>
                    window != requester && !window.SessionFinished && window.SelectedDisplayName == display);
                if (existing is not null)
                {
                    if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                    existing.Show();
                    existing.Activate();
                    return;
                }
                var connection = await group!.OpenAsync(display, owner.stop.Token);
                try
                {
                    // If shutdown began while the connection was opening, the exception routes to
                    // the catch below, which ends the connection before rethrowing.
                    owner.stop.Token.ThrowIfCancellationRequested();
                    CreateViewer(connection, true).Show();
                }
                catch
                {
                    await connection.EndAsync();
                    throw;
                }
            }
            finally
            {
                opening.Release();
            }
        }

        internal ViewerWindow CreateViewer(IViewerConnection connection, bool additional)
        {
            ViewerWindow? window = null;
            // With a connection group, windows do not end the session themselves, and only grouped
            // sessions get a display-opening callback.
            Func<Task>? endSession = group == null ? EndSessionAsync : null;
            // Saving access is offered only from the first window of a session not already saved,
            // and only when the server reported canSaveAccess.
            Func<string, CancellationToken, Task>? saveAccess =
                !(additional || alreadySaved) && session.GetProperty("canSaveAccess").GetBoolean()
                    ? RequestSavedAccessAsync
                    : null;
            // The lambda reads window when it is called, after the assignment below, so it never
            // sees null.
            Func<string, Task>? openDisplay = group == null ? null : display => OpenDisplayAsync(window!, display);
            // Each feature flag turns on at a protocol level: for example, protocol 3 enables the
            // first two flags but not the levels 4 and 5 ones. Additional windows get a fresh
            // 32-hex-digit id.
            window = new ViewerWindow(
                connection,
                connectedId,
                endSession,
                saveAccess,
                protocol >= 2,
                remoteName,
                protocol >= 3,
                protocol >= 4 && !additional,
                protocol >= 5,
                session.GetProperty("sessionId").GetString(),
                openDisplay,
                additional ? Guid.NewGuid().ToString("N") : null,
                ReconnectAsync);
            windows.Add(window);
            // Removing closed windows keeps the set limited to windows that can still be reused.
            window.Closed += (_, _) => windows.Remove(window);
            return window;
        }

        internal async Task RequestSavedAccessAsync(string name, CancellationToken cancellation)
        {
            try
            {
                var request = await sessionClient.PostAsync("saved-access/request", new { sessionId = session.GetProperty("sessionId").GetString(), name }, cancellation);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // The linked token cancels on the caller's token or after five minutes, whichever
                // comes first.
                timeout.CancelAfter(TimeSpan.FromMinutes(5));
                string? state;
                do
                {
                    // The delay is inside the loop, so the first status check happens two seconds
                    // after the request.
                    await Task.Delay(2000, timeout.Token);
                    var current = await sessionClient.PostAsync("saved-access/status", new { id = request.GetProperty("id").GetString() }, timeout.Token);
                    state = current.GetProperty("status").GetString();
                }
                while (state == "pending");
                // Any final status other than approved, after pending ends, is reported as
                // refused.
                if (state != "approved")
                    throw new InvalidOperationException(L.T("L’accès permanent n’a pas été autorisé."));
                if (ReferenceEquals(owner.crm, sessionClient))
                    await owner.RefreshComputersAsync();
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Conflict)
            {
                throw new InvalidOperationException(L.T("Les six emplacements sont occupés. Supprimez d’abord un ordinateur enregistré."));
            }
        }

        internal async Task ReconnectAsync()
        {
            // Refreshing first means the lookup sees the latest saved entries.
            await owner.RefreshComputersAsync();
            var saved = owner.computerEntries.FirstOrDefault(IsAutomaticEntry);
            if (saved is not null)
            {
                await owner.OpenViewerAsync(saved, null, null, owner.stop.Token, false);
                return;
            }
            // With no automatic entry, the main window is prefilled with the device id and focused
            // for a password.
            owner.targetId.Text = connectedId;
            owner.targetPassword.Clear();
            owner.Show();
            owner.Activate();
            owner.targetPassword.Focus();
            owner.status.Text = L.T("Saisissez le mot de passe du PC pour reconnecter.");
        }

        internal bool IsAutomaticEntry(SavedComputer pc) => pc.DeviceId == connectedId && pc.Automatic;
    }

    /// <summary>
    /// Captures a viewer so its remote id can be used as a predicate over saved computers.
    /// </summary>
    sealed class ViewerComputerMatch
    {
        public ViewerWindow viewer = null!;

        internal bool IsSameComputer(SavedComputer pc) => pc.DeviceId == viewer.RemoteId;
    }
}
