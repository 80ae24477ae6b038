/*
 * Drives the main window from start-up to exit and builds its settings pane. A one-shot guard
 * starts the background work. That work restores a saved identity in the full window, loads
 * licence details and starts hosting, then leaves two loops running: PollUpdatesAsync, started
 * without being awaited, and a five-second state poll that also refreshes saved computers.
 * Settings buttons and switches set the shared busy flag, so only one action runs at a time, and
 * the state poll skips its request while the flag is set. Licence details feed
 * refreshSettingsRights, and closing cancels the shared stop token that ends the loops.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Crm.Connect.RemoteControl;
using Crm.RemoteControl.Client;
using Crm.RemoteControl.Transport;
using Crm.RemoteControl.Video;
using Crm.RemoteControl.Windows;

namespace Crm.RemoteControl;

public sealed partial class MainWindow : Window
{
    private readonly bool startMinimized;
    /// <summary>
    /// Set before the work starts, so every later call returns early even while the first run is
    /// still going.
    /// </summary>
    private bool coreWorkQueued;

    /// <summary>
    /// The reception-only window receives help without a licence; the full window activates one.
    /// </summary>
    private Task AuthorizeAsync() => quick ? StartReceiverAsync() : ActivateLicenseAsync();

    /// <summary>
    /// Starts the background work once, however often the window's events ask for it, and then
    /// lowers a window that was started minimised: to the tray when there is one.
    /// </summary>
    private void QueueCoreWorkThenLowerWindow()
    {
        if (coreWorkQueued) return;
        coreWorkQueued = true;
        // Discarded task: RunCoreWorkAsync catches its own start-up failures and then stays in the
        // state loop until stop is cancelled, so the caller must not wait for it.
        _ = RunCoreWorkAsync();
        // Lowering happens only on the first call; with a tray the window is hidden, otherwise it
        // is minimised.
        if (!startMinimized) return;
        if (tray is not null) Hide();
        else WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Restores first, then starts the side services, then enters the polling loops; the task
    /// completes only when the state loop ends.
    /// </summary>
    private async Task RunCoreWorkAsync()
    {
        try
        {
            // The reception-only window never loads or saves an identity.
            var identity = quick ? null : IdentityStore.Load();
            // Without a saved identity nothing is restored, and the state poll skips every tick
            // until some other path gives crm a device.
            if (identity is not null)
            {
                // The client must exist before the next calls, because LoadLicenceDetailsAsync
                // dereferences crm with the null-forgiving operator.
                crm = new CrmClient(identity.Origin) { Device = identity };
                origin.Text = identity.Origin;
                deviceId.Text = identity.Id;
                SetActivated(true);
                // Licence details are awaited before hosting and the forced refresh, so
                // privateServerAllowed and the settings rights are already current.
                await LoadLicenceDetailsAsync();
                BeginHosting();
                await RefreshComputerSlotsAsync(force: true);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any non-cancellation failure is recorded and shown; start-up still goes on to the
            // side services and polling below.
            Diagnostics.Record("console.start", exception);
            status.Text = exception.Message;
        }
        if (!quick)
        {
            // Each side service has its own try, so one failing neither stops the other nor the
            // polling loops.
            try { StartAssistantConnector(); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { Diagnostics.Record("assistant.start", exception); }
            try { if (!embedded) WindowsStartup.Configure(); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { Diagnostics.Record("console.startup-task", exception); }
        }
        _ = PollUpdatesAsync();
        // Awaited last, so the method only finishes once stop is cancelled.
        await PollStateAsync();
    }

    /// <summary>
    /// Licence holder and term, when the service gives them; they also decide whether an activated
    /// PC may move to a private server.
    /// </summary>
    private async Task LoadLicenceDetailsAsync()
    {
        try
        {
            // The whole reply is kept in licenceDetails; the request uses the window's stop token.
            var details = await crm!.PostAsync("licence", new { }, stop.Token);
            licenceDetails = details;
            // Only a JSON true enables it; a missing property, false or a string such as "true"
            // leaves it false.
            privateServerAllowed = details.TryGetProperty("privateServer", out var allowed) && allowed.ValueKind == JsonValueKind.True;
            if (details.TryGetProperty("holderName", out var holder)) accountCompany.Text = holder.GetString() ?? "";
            // validUntil is read as Unix seconds and shown as a local short date; a non-number
            // leaves the subscription text unchanged.
            if (details.TryGetProperty("validUntil", out var until) && until.ValueKind == JsonValueKind.Number)
                accountSubscription.Text = "Subscription Until " + DateTimeOffset.FromUnixTimeSeconds(until.GetInt64()).ToLocalTime().ToString("d");
        }
        catch (HttpRequestException exception)
        {
            // Only HTTP failures are absorbed here; other exceptions reach the caller, which
            // records them.
            Diagnostics.Record("console.licence", exception);
        }
        // Runs whether the request worked or not; the ?. skips it when no settings content has set
        // the callback.
        refreshSettingsRights?.Invoke();
    }

    /// <summary>
    /// Follows the service's view of this PC every five seconds. Transient failures are counted
    /// and shown only once they repeat; the saved computers are refreshed on their own schedule.
    /// </summary>
    private async Task PollStateAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            // The delay comes first, so the first state request goes out five seconds after the
            // loop starts.
            try { await Task.Delay(TimeSpan.FromSeconds(5), stop.Token); }
            catch (OperationCanceledException) { return; }
            // continue also skips the slot refresh, so nothing runs while there is no device or a
            // settings action holds busy.
            if (crm?.Device is null || busy) continue;
            try
            {
                var state = await crm.PostAsync("state", new { }, stop.Token);
                // temporaryAllowed is optional and counts as false when absent; sessionActive is
                // required, and GetProperty throws when it is missing, which the catch below
                // handles.
                SetTemporaryAccessState(state.TryGetProperty("temporaryAllowed", out var allowed) && allowed.GetBoolean(),
                    state.GetProperty("sessionActive").GetBoolean());
                stateConnection.Record(null);
                // The status is cleared only when this loop put the warning there, so other
                // messages are left alone.
                if (stateConnectionWarning) { stateConnectionWarning = false; status.Text = ""; }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Transient errors are not logged each time; the warning appears once Record
                // reports repeats and stays until a success clears it.
                if (!TransientConnection.IsTransient(exception)) Diagnostics.Record("console.state", exception);
                if (stateConnection.Record(exception) && !stateConnectionWarning)
                {
                    stateConnectionWarning = true;
                    status.Text = L.T("Service injoignable. Nouvelle tentative en cours…");
                }
            }
            // Reached after both success and failure; without force it waits for
            // nextComputerRefresh.
            await RefreshComputerSlotsAsync(force: false);
        }
    }

    /// <summary>
    /// Ends everything this window started; runs from Closing, which cannot wait, so the reception
    /// window's disconnect is waited for a few seconds at most.
    /// </summary>
    private void StopReceiverAndExit()
    {
        // The flags are set before anything is cancelled, so code resuming after a cancellation
        // already sees the window closing.
        closing = true;
        receiving = false;
        assistantServer?.Dispose();
        assistantServer = null;
        hostStop?.Cancel();
        // Cancelling stop ends both polling loops and any request running with its token.
        stop.Cancel();
        if (quick && crm?.Device is not null)
        {
            // Captured in a local so the lambda keeps this client even if crm changes.
            var client = crm;
            // Task.Run keeps the request off the UI thread, so blocking on Wait cannot deadlock
            // the dispatcher; after three seconds the window stops waiting. No token is passed,
            // since stop was just cancelled.
            try { Task.Run(() => client.PostAsync("disconnect", new { })).Wait(TimeSpan.FromSeconds(3)); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { Diagnostics.Record("console.exit", exception); }
        }
    }

    /// <summary>
    /// Start-up passes force to bypass the schedule; the poll loop does not.
    /// </summary>
    private async Task RefreshComputerSlotsAsync(bool force)
    {
        // Saved computers belong to a licensed, non-trial device.
        if (quick || crm?.Device is not { Trial: false }) return;
        if (!force && DateTime.UtcNow < nextComputerRefresh) return;
        await RefreshComputersAsync();
    }

    /// <summary>
    /// status is cleared only when ConnectCoreAsync returns; exceptions pass to the caller.
    /// </summary>
    private async Task<ViewerWindow> OpenViewerAsync(SavedComputer? savedComputer, string? remoteId, string? remotePassword,
        CancellationToken cancellation, bool assistant = false)
    {
        status.Text = L.T("Connexion au PC distant…");
        var viewer = await ConnectCoreAsync(cancellation, remoteId, assistant, remotePassword, savedComputer);
        status.Text = "";
        return viewer;
    }

    /// <summary>
    /// From protocol 5 on, one relay carries the first window and every extra screen window; the
    /// session ends when the last of them closes.
    /// </summary>
    private ViewerWindow CreateSessionViewer(IViewerConnection relay, string connectedId, CrmClient sessionClient, JsonElement session,
        ViewerSessionCleanup cleanup, string? displayName, int protocol, bool alreadySaved)
    {
        // opening is a one-permit semaphore, so window openings in this session run one at a time.
        var viewerSession = new ViewerSession
        {
            sessionCleanup = cleanup,
            owner = this,
            sessionClient = sessionClient,
            opening = new SemaphoreSlim(1, 1),
            windows = [],
            connectedId = connectedId,
            remoteName = displayName ?? connectedId,
            protocol = protocol,
            session = session,
            alreadySaved = alreadySaved
        };
        // Below protocol 5 there is no group, and the relay goes straight to the single viewer.
        if (protocol >= 5) viewerSession.group = new ViewerConnectionGroup(relay, viewerSession.EndSessionAsync);
        return viewerSession.CreateViewer(viewerSession.group?.Primary ?? relay, false);
    }

    /// <summary>IDs typed with spaces, dashes or another case name the same computer.</summary>
    private static bool EquivalentComputerIds(string left, string right) =>
        string.Equals(new string(left.Where(char.IsLetterOrDigit).ToArray()), new string(right.Where(char.IsLetterOrDigit).ToArray()),
            StringComparison.OrdinalIgnoreCase);

    private void BuildPermanentSettings()
    {
        // Fills permanentAccess, which BuildSettingsContent adds only to the full window.
        var section = Card(permanentAccess, L.T("Accès permanent"));
        section.Children.Add(Label(L.T("Mots de passe permanents de ce PC")));
        section.Children.Add(passwords);
        var label = new TextBox { MaxLength = 60 };
        var password = new PasswordBox { MaxLength = 200 };
        section.Children.Add(Label(L.T("Nom de l’accès")));
        section.Children.Add(label);
        section.Children.Add(Label(L.T("Mot de passe")));
        section.Children.Add(PasswordField(password));
        var notice = SettingsNotice();
        var add = SettingsButton(L.T("Ajouter l’accès permanent"), async () =>
        {
            // The trimmed name must be non-empty and the password at least 8 characters, so a
            // 7-character password is rejected; throwing lets SettingsButton show the message.
            if (label.Text.Trim().Length == 0 || password.Password.Length < 8)
                throw new InvalidOperationException(L.T("Saisissez un nom et un mot de passe d’au moins 8 caractères."));
            await AddPasswordAsync(label.Text.Trim(), password.Password);
            // The fields clear only after AddPasswordAsync succeeds, so a failed add keeps what
            // was typed.
            label.Clear();
            password.Clear();
            notice.Text = L.T("Accès permanent ajouté.");
        }, notice);
        var revoke = SettingsButton(L.T("Révoquer l’accès sélectionné"), RevokeAsync, notice);
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Both buttons get the same right and bottom margin so the wrap panel spaces them evenly
        // when they wrap.
        foreach (var button in new[] { add, revoke }) { button.Margin = new Thickness(0, 0, 8, 8); actions.Children.Add(button); }
        section.Children.Add(actions);
        section.Children.Add(notice);
    }

    private StackPanel BuildSettingsContent()
    {
        // The reception-only window gets only options and licences, without activation, permanent
        // access, startup or server settings.
        var content = new StackPanel { Margin = new Thickness(22) };
        Action? refreshActivation = null;
        Panel? serverPanel = null;
        if (!quick)
        {
            // The returned callback is kept for refreshSettingsRights.
            refreshActivation = BuildActivationSettings(content);
            content.Children.Add(permanentAccess);
        }
        var options = Card(content, L.T("Options"));
        var notice = SettingsNotice();
        if (!quick) AddAssistantOptions(options);
        // The switch starts from CodecRuntime.IsEnabled and is reset from it after every click.
        var video = SettingsSwitch("VideoEnabled", L.T("Vidéo"), CodecRuntime.IsEnabled);
        options.Children.Add(SettingsRow(L.T("Vidéo"), video));
        SwitchAction(video, async () =>
        {
            await ConfigureVideoAsync();
            // Hosting waits for video, so turning it on lets an activated PC receive at once.
            if (CodecRuntime.IsEnabled && activated && !receiving) BeginHosting();
            // Copies whatever status shows once the video has been configured.
            notice.Text = status.Text;
        }, () => CodecRuntime.IsEnabled, notice);
        if (!quick)
        {
            var startup = SettingsSwitch("StartWithWindows", L.T("Démarrer avec Windows"), WindowsStartup.Enabled);
            options.Children.Add(SettingsRow(L.T("Démarrer avec Windows"), startup));
            SwitchAction(startup, () =>
            {
                // Configure returns false when it cannot apply the choice; the switch then reverts
                // through WindowsStartup.Enabled.
                if (!WindowsStartup.Configure(startup.IsChecked == true))
                    notice.Text = L.T("Disponible uniquement pour Remote Control installé dans Program Files.");
                return Task.CompletedTask;
            }, () => WindowsStartup.Enabled, notice);
            serverPanel = BuildServerSettings(content);
        }
        options.Children.Add(notice);
        var licences = Card(content, L.T("Licences des composants"));
        var licencesNotice = SettingsNotice();
        licences.Children.Add(SettingsButton(L.T("Afficher les licences"), () =>
        {
            // The window hosting content at click time is passed to ShowLicenses.
            ShowLicenses(Window.GetWindow(content));
            return Task.CompletedTask;
        }, licencesNotice));
        licences.Children.Add(licencesNotice);
        // Stored on the window so LoadLicenceDetailsAsync can run it again once licence details
        // arrive.
        refreshSettingsRights = () =>
        {
            refreshActivation?.Invoke();
            // An activated PC stays on its server unless its licence allows a private one.
            if (serverPanel is not null) serverPanel.IsEnabled = !activated || privateServerAllowed;
        };
        // Run once now so the pane starts in the right state.
        refreshSettingsRights();
        return content;
    }

    private StackPanel BuildServerSettings(Panel content)
    {
        var section = Card(content, L.T("Serveur privé"));
        section.Children.Add(Label(L.T("Adresse du service utilisé pour l’activation et les connexions")));
        // Starts from the current origin text.
        var address = new TextBox { Name = "PrivateServerOrigin", Text = origin.Text };
        AutomationProperties.SetName(address, L.T("Serveur privé"));
        section.Children.Add(address);
        var notice = SettingsNotice();
        var save = SettingsButton(L.T("Utiliser ce serveur"), () =>
        {
            // Only absolute http or https addresses pass; a host without a scheme is not absolute
            // and fails.
            if (!Uri.TryCreate(address.Text.Trim(), UriKind.Absolute, out var server) || server.Scheme is not ("https" or "http"))
                throw new InvalidOperationException(L.T("Adresse de serveur invalide."));
            PrivateServerPreference.Save(server.ToString());
            origin.Text = address.Text = server.ToString();
            // The recent IDs are reloaded for the new origin.
            RefreshRecentIds();
            // Saving does not activate; the notice asks the user to activate on the new server.
            notice.Text = L.T("Serveur enregistré. Activez ce PC sur ce serveur.");
            return Task.CompletedTask;
        }, notice);
        var reset = SettingsButton(L.T("Revenir au service VELRILOR"), () =>
        {
            PrivateServerPreference.Clear();
            // Clearing the preference returns both boxes to the managed platform origin.
            origin.Text = address.Text = ManagedPlatform.Origin;
            RefreshRecentIds();
            notice.Text = L.T("Service VELRILOR rétabli.");
            return Task.CompletedTask;
        }, notice);
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var button in new[] { save, reset }) { button.Margin = new Thickness(0, 0, 8, 8); actions.Children.Add(button); }
        section.Children.Add(actions);
        section.Children.Add(notice);
        return section;
    }

    private static TextBlock SettingsNotice() => new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Foreground = Brush("#667085"),
        Margin = new Thickness(0, 6, 0, 0)
    };

    /// <summary>
    /// Runs a settings action under the shared busy flag; its failure is shown in the notice.
    /// </summary>
    private Button SettingsButton(string text, Func<Task> action, TextBlock notice)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 8, 12, 8) };
        button.Click += async (_, _) =>
        {
            // Clicks during any busy action are ignored; the switches share this flag.
            if (busy) return;
            busy = true;
            button.IsEnabled = false;
            notice.Text = "";
            try { await action(); }
            catch (Exception x)
            {
                // Cancellation is not logged and gets a fixed message; other errors show their own
                // message.
                if (x is not OperationCanceledException) Diagnostics.Record("settings.action", x);
                notice.Text = x is OperationCanceledException ? L.T("Opération annulée ou expirée.") : x.Message;
            }
            finally { busy = false; button.IsEnabled = true; }
        };
        return button;
    }

    private static CheckBox SettingsSwitch(string name, string label, bool isChecked)
    {
        // Name and automation name let UI automation find the switch.
        var toggle = new CheckBox { Name = name, IsChecked = isChecked, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(toggle, label);
        return toggle;
    }

    /// <summary>
    /// A switch shows the real state after each click, whether the action worked or not.
    /// </summary>
    private void SwitchAction(CheckBox toggle, Func<Task> action, Func<bool> state, TextBlock notice) =>
        toggle.Click += async (_, _) =>
        {
            // WPF has already flipped the box, so a click while busy is undone by restoring the
            // real state.
            if (busy) { toggle.IsChecked = state(); return; }
            busy = true;
            toggle.IsEnabled = false;
            try { await action(); }
            catch (Exception x) when (x is not OutOfMemoryException)
            {
                // Every failure except out-of-memory is logged and shown; the finally block then
                // restores the switch from state().
                Diagnostics.Record("settings.switch", x);
                notice.Text = x.Message;
            }
            finally { busy = false; toggle.IsEnabled = true; toggle.IsChecked = state(); }
        };

    private static DockPanel SettingsRow(string label, UIElement control)
    {
        var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The control docks right before the label is added, so the label, as the last child,
        // fills the remaining width on the left.
        DockPanel.SetDock(control, Dock.Right);
        row.Children.Add(control);
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        return row;
    }
}
