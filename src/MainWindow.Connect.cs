/*
 * Starts a remote viewing session from this window and returns the viewer window that shows it.
 * The core method runs gates first: video must be enabled, a device must be present, no update may
 * be pending and trial rules must allow it. It then reuses any open viewer for the same ID, or
 * asks the server for a new session and connects a relay with its ticket. The per-ID cleanup is
 * stored in viewerSessions before the relay connects, so a failed setup, or a later connect to the
 * same ID, can end that server session.
 */
using System.Text.Json;
using System.Net.Http;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Threading;
using Crm.RemoteControl.Transport;
using Crm.RemoteControl.Client;
using System.IO;
using Microsoft.Win32;
using System.Text.Encodings.Web;

namespace Crm.RemoteControl;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns either an already open viewer or a new one; throws InvalidOperationException when a
    /// precondition fails. Optional arguments replace the targetId and targetPassword fields when
    /// supplied.
    /// </summary>
    private async Task<ViewerWindow> ConnectCoreAsync(CancellationToken cancellation = default, string? remoteId = null, bool assistant = false, string? remotePassword = null, SavedComputer? savedComputer = null)
    {
        if (!Video.CodecRuntime.IsEnabled) throw new InvalidOperationException(L.T("Activez d’abord la vidéo."));
        RequireDevice();
        // The check result is stored in availableUpdate, so other code in this window can see that
        // an update is pending.
        availableUpdate = await updates.CheckAsync(CurrentVersion(), cancellation);
        if (availableUpdate is not null)
        {
            status.Text = L.T("Mettez à jour ce PC avant de vous connecter.");
            // Only a non-assistant connect starts the install; either way the exception below
            // stops this connection.
            if (!assistant) await InstallAvailableUpdateAsync();
            throw new InvalidOperationException(L.T("Mettez à jour ce PC avant de vous connecter."));
        }
        if (crm.Device.Trial && !crm.Device.TrialConsole) throw new InvalidOperationException(L.T("Ce PC est le récepteur de l’essai. Lancez la connexion depuis le PC de contrôle."));
        // A trial console without an operator token obtains one before posting the session.
        if (crm.Device.Trial && string.IsNullOrEmpty(crm.OperatorToken)) await StartTrialAsync();
        if (savedComputer is null && (remoteId ?? targetId.Text).Trim().Length == 0) throw new InvalidOperationException(L.T("Saisissez l’identifiant du bloc 2 du PC distant."));
        // Priority is the saved computer's DeviceId, then remoteId, then the trimmed text box.
        var connectedId = savedComputer?.DeviceId ?? (remoteId ?? targetId.Text).Trim();
        // Matching is ordinal and case-sensitive, so IDs that differ only in case open separate
        // viewers; a window whose session has finished is left for a new session.
        var connectedSession = new ConnectedSession { connectedId = connectedId };
        var existing = Application.Current?.Windows.OfType<ViewerWindow>().FirstOrDefault(connectedSession.IsConnectedViewer);
        if (existing is not null)
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Show(); existing.Activate(); return existing;
        }
        // Any earlier server session for this ID is ended before a new one is requested.
        if (viewerSessions.TryGetValue(connectedId, out var previousCleanup)) await previousCleanup.EndAsync();
        var sessionClient = crm;
        // An automatic saved computer is addressed by its Id as partnerDeviceId; any other target
        // is addressed by ID and password.
        var session = await sessionClient.PostAsync("sessions", savedComputer is { Automatic: true } ? (object)new { partnerDeviceId = savedComputer.Id } : new { targetDeviceId = connectedId, targetPassword = remotePassword ?? targetPassword.Password }, cancellation);
        if (!assistant) targetPassword.Clear();
        // Remembering the ID is best effort: file and permission errors are only recorded and do
        // not stop the connection.
        try
        {
            recentComputerHistory.Remember(sessionClient.Origin, connectedId);
            RefreshRecentIds();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Diagnostics.Record("console.history", exception);
        }
        if (crm.Device.Trial) { targetId.IsReadOnly = true; targetId.IsEnabled = false; }
        var relay = new RelayConnection();
        var cleanup = new ViewerSessionCleanup(sessionClient, session.GetProperty("sessionId").GetString()!);
        viewerSessions[connectedId] = cleanup;
        // On any failure below, the relay is disposed and the server session ended, then the
        // original exception is rethrown; a failure during that cleanup is recorded instead of
        // replacing it.
        try
        {
            // A session without a protocol property, or with a value below 2, runs as protocol 1
            // with no relay recovery.
            var modern = session.TryGetProperty("protocol", out var protocol) && protocol.GetInt32() >= 2;
            await relay.ConnectAsync(session.GetProperty("relayUrl").GetString()!, crm.Origin.ToString(), session.GetProperty("sessionId").GetString()!, "viewer", session.GetProperty("ticket").GetString()!, cancellation, modern);
            // On recovery the relay asks the server for a fresh ticket for the same session,
            // authenticating with this device's token.
            if (modern) relay.AllowRecovery(recoveryCancellation => sessionClient.PostAsync("sessions/recover", new
            {
                sessionId = session.GetProperty("sessionId").GetString()!,
                preparationId = session.GetProperty("preparationId").GetString()!,
                deviceToken = crm.DeviceToken,
            }, recoveryCancellation).ContinueWith(response => response.Result.GetProperty("ticket").GetString()!, recoveryCancellation));
            var displayName = session.TryGetProperty("targetName", out var targetName) ? targetName.GetString() : savedComputer?.Name;
            // Checked here so that a cancelled connect never opens a window.
            cancellation.ThrowIfCancellationRequested();
            var viewer = CreateSessionViewer(relay, connectedId, sessionClient, session, cleanup, displayName, modern ? protocol.GetInt32() : 1, savedComputer is not null || computerEntries.Any(computer => EquivalentComputerIds(computer.DeviceId, connectedId)));
            viewer.Show();
            return viewer;
        }
        catch (Exception) { relay.Dispose(); try { await cleanup.EndAsync(); } catch (Exception cleanupFailure) when (cleanupFailure is not OutOfMemoryException) { Diagnostics.Record("viewer.setup-cleanup", cleanupFailure); } throw; }
    }
}
