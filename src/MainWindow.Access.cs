/*
 * Manages the access side of the main window: pairing the PC with an account through a code
 * approved in the browser, registering a trial or receiver identity, hosting incoming sessions,
 * and managing temporary and permanent passwords on the server. Pairing uses its own short-lived
 * client. The other server actions go through crm, and RequireDevice guards those that need a
 * registered device. Each activation path stops any running host, replaces crm, then calls
 * SetActivated(true) before BeginHosting. Temporary-access flags reach the UI only through
 * SetTemporaryAccessState, and the saved-computer list is re-rendered only when the server's list
 * changes.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Text.Json;
using System.IO;
using System.Windows;
using Crm.RemoteControl.Client;
using Crm.RemoteControl.Transport;
using Crm.RemoteControl.Video;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace Crm.RemoteControl;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Keeps both flags and the button's label, accessible name and colours in step. Turning access
    /// off resets the shown password to the dash placeholder. Regeneration is enabled only when
    /// access is allowed, no session is active and the window is not busy; allowed=true with
    /// sessionActive=true leaves it disabled.
    /// </summary>
    private void SetTemporaryAccessState(bool allowed, bool sessionActive)
    {
        temporaryAccessAllowed = allowed;
        temporarySessionActive = sessionActive;
        if (!allowed) temporary.Text = "—";
        var action = L.T(allowed ? "Désactiver l’accès temporaire" : "Autoriser la connexion");
        ((TextBlock)temporaryButton.Content).Text = action;
        AutomationProperties.SetName(temporaryButton, action);
        temporaryButton.Background = Brush(allowed ? "#EEF1F7" : "#5B5BD6");
        temporaryButton.Foreground = allowed ? Brush("#172033") : Brushes.White;
        regeneratePassword.IsEnabled = allowed && !sessionActive && !busy;
    }
    /// <summary>
    /// Loads the recent IDs for crm's origin or, before any client exists, for the origin text box;
    /// new Uri throws if that text is not an absolute URI. Replacing ItemsSource can reset the
    /// editable combo's text, so the typed value is saved first and restored.
    /// </summary>
    private void RefreshRecentIds()
    {
        var selected = targetId.Text;
        targetId.ItemsSource = recentComputerHistory.Load(crm?.Origin ?? new Uri(origin.Text));
        targetId.Text = selected;
    }
    /// <summary>
    /// Adds a copy button in a second, auto-width column beside the field. value is read at click
    /// time, so the copied text reflects later changes to the field.
    /// </summary>
    private FrameworkElement CopyField(FrameworkElement field, Func<string> value, string description)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(field);
        var copy = new Button
        {
            Content = GlyphIcon("\uE8C8"),
            ToolTip = description,
            Width = 36,
            Height = 36,
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brush("#EEF1F7"),
            Foreground = Brush("#172033"),
            BorderThickness = new Thickness(0)
        };
        AutomationProperties.SetName(copy, description);
        // Basing the style on the app's default button style keeps the theme. Each DataTrigger
        // disables the button while the field's Text equals a placeholder: empty, the dash, or the
        // in-session message.
        var buttonStyle = new Style(typeof(Button), (Style)FindResource(typeof(Button)));
        foreach (var placeholder in new[] { "", "—", L.T("Utilisé — session en cours") })
            buttonStyle.Triggers.Add(new DataTrigger
            {
                Binding = new Binding("Text") { Source = field },
                Value = placeholder,
                Setters = { new Setter(IsEnabledProperty, false) }
            });
        copy.Style = buttonStyle;
        copy.Click += async (_, _) =>
        {
            var text = value();
            // Repeats the placeholder check and also rejects whitespace-only text, which the
            // triggers do not catch.
            if (string.IsNullOrWhiteSpace(text) || text is "—" || text == L.T("Utilisé — session en cours")) return;
            try
            {
                // SetText throws ExternalException when another process holds the clipboard, and
                // that case only shows a retry message. After a successful copy, the glyph and
                // tooltip change for 1200 ms and then revert.
                Clipboard.SetText(text);
                copy.Content = GlyphIcon("\uE73E");
                copy.ToolTip = L.T("Copié");
                await Task.Delay(1200);
                copy.Content = GlyphIcon("\uE8C8");
                copy.ToolTip = description;
            }
            catch (ExternalException)
            {
                status.Text = L.T("Le presse-papiers est occupé. Réessayez de copier.");
            }
        };
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);
        return row;
    }
    private static TextBlock GlyphIcon(string glyph) => new()
    {
        Text = glyph,
        FontFamily = new FontFamily("Segoe MDL2 Assets"),
        FontSize = 16,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center
    };

    /// <summary>
    /// The visible TextBox shares the grid cell with the PasswordBox. PasswordRevealState handles
    /// both change events and the toggle, so it can keep the two values in sync and swap which one
    /// is shown. SetRevealed(false) starts the field hidden.
    /// </summary>
    private FrameworkElement PasswordField(PasswordBox password)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var visible = new TextBox { Visibility = Visibility.Collapsed };
        row.Children.Add(password);
        row.Children.Add(visible);
        var toggle = new Button
        {
            Content = GlyphIcon("\uE890"),
            Width = 36,
            Height = 36,
            Margin = new Thickness(8, 0, 0, 0),
            Background = Brush("#EEF1F7"),
            Foreground = Brush("#172033"),
            BorderThickness = new Thickness(0)
        };
        var state = new PasswordRevealState { visible = visible, password = password, toggle = toggle };
        password.PasswordChanged += state.OnPasswordChanged;
        visible.TextChanged += state.OnVisibleTextChanged;
        toggle.Click += state.OnToggleClick;
        state.SetRevealed(false);
        Grid.SetColumn(toggle, 1);
        row.Children.Add(toggle);
        return row;
    }
    /// <summary>
    /// The server returns a code id and a poll secret, the user approves the code in the browser,
    /// and the loop polls every 2 seconds until the status stops being "pending". timeout is linked
    /// to stop, so window shutdown and closing the code dialog both end polling. Only cancellation
    /// without stop shows the canceled-or-expired message. The 5-minute limit starts after the
    /// dialog and browser are shown.
    /// </summary>
    private async Task PairAsync(bool openBrowser = true)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        // Disposed when the method ends. crm is rebuilt afterwards from the resulting identity.
        using var pairingClient = new CrmClient(origin.Text);
        Window? codeDialog = null;
        try
        {
            var start = await pairingClient.PostAsync("pairing", new { }, stop.Token);
            var id = start.GetProperty("id").GetString()!;
            var secret = start.GetProperty("pollSecret").GetString()!;
            activationCode.Text = id;
            if (activationCodeRow is not null) activationCodeRow.Visibility = Visibility.Visible;
            status.Text = L.T("Vérifiez ce code dans le navigateur : ") + id;
            var licencePage = new Uri(pairingClient.Origin, $"account/licenses?pairing={id}");
            codeDialog = BuildPairingCodeDialog(id, licencePage, () => timeout.Cancel());
            codeDialog.Show();
            if (openBrowser) Process.Start(new ProcessStartInfo(licencePage.ToString()) { UseShellExecute = true });
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            string? licenseId = null;
            JsonElement approved;
            do
            {
                // The delay runs before each exchange, so the first poll happens 2 seconds after
                // the dialog appears. A canceled delay or request leaves the loop with
                // OperationCanceledException.
                await Task.Delay(2000, timeout.Token);
                approved = await pairingClient.PostAsync("pairing/exchange", new { id, pollSecret = secret }, timeout.Token);
            } while (approved.GetProperty("status").GetString() == "pending");
            pairingClient.OperatorId = approved.GetProperty("operatorId").GetString();
            pairingClient.OperatorToken = approved.GetProperty("token").GetString();
            if (approved.TryGetProperty("licenseId", out var approvedLicence)) licenseId = approvedLicence.GetString();
            // A stored identity is reused only when both its licence id and its origin match the
            // approval; otherwise a new device is registered. Quick mode neither loads nor saves
            // an identity.
            var existing = quick ? null : IdentityStore.Load();
            DeviceIdentity identity;
            if (existing is not null && licenseId is not null && existing.LicenseId == licenseId && new Uri(existing.Origin) == pairingClient.Origin)
                identity = existing;
            else
            {
                var created = await pairingClient.PostAsync("devices", new { name = Environment.MachineName, kind = quick ? "quick" : "installed" }, stop.Token);
                identity = new DeviceIdentity(pairingClient.Origin.ToString(), created.GetProperty("id").GetString()!,
                    created.GetProperty("deviceToken").GetString()!, quick ? "quick" : "installed", licenseId);
                if (!quick) IdentityStore.Save(identity);
            }
            // Hosting, including the service, is stopped and the old client disposed before crm is
            // replaced, so the host never runs on a disposed client.
            if (receiving) await StopHostingAsync(true);
            crm?.Dispose();
            crm = new(identity.Origin) { Device = identity };
            if (!CodecRuntime.IsEnabled)
            {
                status.Text = L.T("Préparation de la vidéo…");
                await CodecRuntime.EnableAsync();
            }
            deviceId.Text = crm.Device!.Id;
            if (!quick) PrivateServerPreference.Clear();
            await DisableTemporaryAsync();
            SetActivated(true);
            BeginHosting();
            status.Text = L.T("Accès temporaire désactivé.");
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested) { status.Text = L.T("Demande d’activation annulée ou expirée."); }
        finally
        {
            // The dialog's Closed handler calls the cancel callback, so closing it here also
            // cancels timeout, which is still undisposed at this point. The code is cleared on
            // success, failure and cancellation alike.
            codeDialog?.Close();
            activationCode.Clear();
            if (activationCodeRow is not null) activationCodeRow.Visibility = Visibility.Collapsed;
        }
    }
    /// <summary>
    /// The owner is the active application window, else this window if visible, else none. Closing
    /// the dialog clears the code box and invokes cancel.
    /// </summary>
    private Window BuildPairingCodeDialog(string code, Uri licencePage, Action cancel)
    {
        var content = new StackPanel { Margin = new Thickness(22) };
        content.Children.Add(Label(L.T("Copiez ce code dans la page Licences de votre espace client. Valable 5 minutes.")));
        var boxedCode = new TextBox
        {
            Name = "ManualActivationCode",
            Text = code,
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 18,
            Margin = new Thickness(0, 12, 0, 12)
        };
        content.Children.Add(CopyField(boxedCode, () => boxedCode.Text, L.T("Copier le code d’activation")));
        var openLicences = new Button
        {
            Content = L.T("Ouvrir la page des licences"),
            Padding = new Thickness(12)
        };
        // Lets the user reopen the licence page in the default browser through the shell, for
        // example when openBrowser was false.
        openLicences.Click += (_, _) => Process.Start(new ProcessStartInfo(licencePage.ToString()) { UseShellExecute = true });
        content.Children.Add(openLicences);
        var dialog = new Window
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ?? (IsVisible ? this : null),
            Title = L.T("Code d’activation"),
            Width = 590,
            SizeToContent = SizeToContent.Height,
            Content = content,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize
        };
        UiTheme.Apply(dialog);
        dialog.Closed += (_, _) =>
        {
            boxedCode.Clear();
            cancel();
        };
        return dialog;
    }
    /// <summary>
    /// Refused in quick mode. The request sends the machine hash and an origin-bound proof. The
    /// returned identity is saved and the operator credentials are set on crm. A non-null targetId
    /// locks the target box to that value; a null one unlocks it.
    /// </summary>
    private async Task StartTrialAsync()
    {
        if (quick) throw new InvalidOperationException(L.T("Démarrez l’essai depuis Remote Control sur le PC de contrôle."));
        await PrepareActivationAsync();
        var trial = await crm!.PostAsync("trial/start", new { machineHash = PcTrialIdentity.MachineHash(), proof = PcTrialIdentity.Secret(crm.Origin), name = Environment.MachineName, kind = "credentials" }, stop.Token);
        crm.Device = new DeviceIdentity(crm.Origin.ToString(), trial.GetProperty("id").GetString()!, trial.GetProperty("deviceToken").GetString()!, trial.GetProperty("edition").GetString()!, trial.GetProperty("licenseId").GetString()!, true, true);
        IdentityStore.Save(crm.Device);
        crm.OperatorId = trial.GetProperty("operatorId").GetString();
        crm.OperatorToken = trial.GetProperty("token").GetString();
        var fixedId = trial.GetProperty("targetId").GetString();
        targetId.IsReadOnly = fixedId is not null;
        targetId.IsEnabled = !targetId.IsReadOnly;
        if (fixedId is not null) targetId.Text = fixedId;
        await CompleteActivationAsync();
    }
    /// <summary>
    /// Sends the same hash and proof but builds a "quick" identity that is not saved to disk, then
    /// completes like the trial.
    /// </summary>
    private async Task StartReceiverAsync()
    {
        await PrepareActivationAsync();
        var receiver = await crm!.PostAsync("receiver", new { machineHash = PcTrialIdentity.MachineHash(), proof = PcTrialIdentity.Secret(crm.Origin), name = Environment.MachineName }, stop.Token);
        crm.Device = new DeviceIdentity(crm.Origin.ToString(), receiver.GetProperty("id").GetString()!, receiver.GetProperty("deviceToken").GetString()!, "quick", receiver.GetProperty("licenseId").GetString()!);
        await CompleteActivationAsync();
    }
    /// <summary>
    /// Must run before a new registration: marks the window inactive, enables video if needed,
    /// stops hosting including the service, and creates a device-less client for the origin text
    /// box.
    /// </summary>
    private async Task PrepareActivationAsync()
    {
        SetActivated(false);
        if (!CodecRuntime.IsEnabled)
        {
            status.Text = L.T("Préparation de la vidéo…");
            await CodecRuntime.EnableAsync();
        }
        if (receiving) await StopHostingAsync(true);
        crm?.Dispose();
        crm = new(origin.Text);
    }
    /// <summary>
    /// Quick mode issues a fresh temporary password. Installed mode disables temporary access
    /// instead and then loads licence details before hosting begins.
    /// </summary>
    private async Task CompleteActivationAsync()
    {
        deviceId.Text = crm!.Device!.Id;
        if (quick) await RotateAsync(); else await DisableTemporaryAsync();
        SetActivated(true);
        // Installed mode reads the new licence's holder, term and private-server right, as the
        // start does.
        if (!quick) await LoadLicenceDetailsAsync();
        BeginHosting();
        status.Text = "";
    }
    /// <summary>
    /// Hosting is refused while video is disabled. In installed mode the Windows service takes over
    /// when it can be controlled. ServiceController raises InvalidOperationException when the
    /// service is missing or cannot be controlled, and the code then falls back to the in-process
    /// HostAgent. receiving becomes true on both paths.
    /// </summary>
    private void BeginHosting()
    {
        if (!CodecRuntime.IsEnabled)
        {
            status.Text = L.T("Vidéo désactivée. Activez-la pour autoriser une session.");
            return;
        }
        receiving = true;
        if (!quick)
        {
            try
            {
                using var service = new System.ServiceProcess.ServiceController("VELRILOR.RemoteControl");
                if (service.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) service.Start();
                status.Text = L.T("Service Windows actif — accès disponible après fermeture.");
                return;
            }
            catch (InvalidOperationException) { }
        }
        // Linking to stop makes window shutdown end the agent as well. Status text from the
        // agent's thread is posted to the UI through the dispatcher.
        hostStop = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        var agent = new HostAgent(crm!);
        agent.StatusChanged += text => Dispatcher.BeginInvoke(() => status.Text = text);
        hosting = Task.Run(() => agent.RunAsync(hostStop.Token));
    }
    private async Task RotateAsync() => await RotateTemporaryAsync(false);
    private async Task ToggleTemporaryAccessAsync()
    {
        if (temporaryAccessAllowed) await DisableTemporaryAsync();
        else await RotateAsync();
    }
    /// <summary>
    /// Reads the server state before rotating, and a missing temporaryAllowed counts as false. No
    /// new password is made when access is off or a session is active, so the password in use is
    /// not replaced.
    /// </summary>
    private async Task RegenerateTemporaryAsync()
    {
        RequireDevice();
        var state = await crm!.PostAsync("state", new { }, stop.Token);
        var allowed = state.TryGetProperty("temporaryAllowed", out var value) && value.GetBoolean();
        SetTemporaryAccessState(allowed, state.GetProperty("sessionActive").GetBoolean());
        if (!allowed || temporarySessionActive) return;
        await RotateTemporaryAsync(automatic: true);
    }
    private async Task RotateTemporaryAsync(bool automatic)
    {
        RequireDevice();
        // Ten random bytes give 20 lowercase hex characters; bytes 0A FF give "0aff". The password
        // is shown only after the server accepts it.
        var password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(10)).ToLowerInvariant();
        await crm!.PostAsync("passwords", new { label = L.T("Temporaire"), password, temporary = true, automatic }, stop.Token);
        temporary.Text = password;
        SetTemporaryAccessState(true, temporarySessionActive);
        temporaryState.Text = L.T("Accès temporaire autorisé.");
        // Restarts incoming connections if the window is activated but hosting was stopped.
        if (activated && !receiving) BeginHosting();
    }
    private async Task DisableTemporaryAsync()
    {
        RequireDevice();
        await crm!.PostAsync("temporary/disable", new { }, stop.Token);
        temporary.Text = "—";
        SetTemporaryAccessState(false, temporarySessionActive);
        temporaryState.Text = L.T("Accès temporaire désactivé.");
    }
    /// <summary>
    /// The list entry keeps the server-assigned id, which RevokeAsync later sends back.
    /// </summary>
    private async Task AddPasswordAsync(string label, string password)
    {
        RequireDevice();
        var created = await crm!.PostAsync("passwords", new { label, password, temporary = false }, stop.Token);
        passwords.Items.Add(new PasswordEntry(created.GetProperty("id").GetString()!, label));
        status.Text = L.T("Accès permanent ajouté.");
    }
    private async Task RevokeAsync()
    {
        RequireDevice();
        // Returns when nothing is selected. The entry is removed only after the server call
        // returns without error.
        if (passwords.SelectedItem is not PasswordEntry entry) return;
        await crm!.PostAsync("passwords/revoke", new { id = entry.Id }, stop.Token);
        passwords.Items.Remove(entry);
    }
    /// <summary>
    /// receiving is cleared first, so other code sees hosting as off during the awaits. The method
    /// waits at most 5 seconds for the agent task and ignores its failure or timeout. It then
    /// disposes the token source.
    /// </summary>
    private async Task StopHostingAsync(bool stopService = false)
    {
        receiving = false;
        if (stopService)
        {
            try { using var service = new System.ServiceProcess.ServiceController("VELRILOR.RemoteControl"); if (service.Status != System.ServiceProcess.ServiceControllerStatus.Stopped) service.Stop(); }
            catch (InvalidOperationException) { }
        }
        hostStop?.Cancel();
        if (hosting is not null)
            try { await hosting.WaitAsync(TimeSpan.FromSeconds(5)); } catch (Exception) { }
        hosting = null; hostStop?.Dispose(); hostStop = null; temporary.Text = "—";
        // In quick mode, or when the service was stopped, the server is told of the disconnect
        // without a cancellation token, and any failure is ignored.
        if ((quick || stopService) && crm?.Device is not null)
            try { await crm.PostAsync("disconnect", new { }); } catch (Exception) { }
        status.Text = L.T("Connexions entrantes arrêtées.");
    }
    private async Task ConnectViewerAsync() => await ConnectViewerAsync(null);
    private async Task ConnectViewerAsync(SavedComputer? savedComputer) => await OpenViewerAsync(savedComputer, null, null, stop.Token);
    /// <summary>
    /// Throws a localized message when crm or its device is missing, before any device-specific
    /// server call.
    /// </summary>
    private void RequireDevice()
    {
        if (crm?.Device is null) throw new InvalidOperationException(L.T("Activez d’abord votre licence."));
    }

    /// <summary>
    /// The next automatic refresh is scheduled 30 seconds ahead even when this attempt fails.
    /// Errors other than cancellation are recorded and reported, and cancellation propagates.
    /// </summary>
    private async Task RefreshComputersAsync()
    {
        nextComputerRefresh = DateTime.UtcNow.AddSeconds(30);
        try
        {
            ApplySavedComputers(await crm!.PostAsync("computers/list", new { }, stop.Token));
            computerStatus.Text = L.T("Liste synchronisée.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Diagnostics.Record("computers.sync", exception);
            computerStatus.Text = L.T("Synchronisation indisponible. Réessayez avec Actualiser la liste.");
        }
    }

    /// <summary>
    /// Builds SavedComputer values from the server array. A missing availability becomes "unknown".
    /// lastSeenAt, softwareVersion and deviceName become null when absent or not strings, and
    /// lastSeenAt also when it fails to parse.
    /// </summary>
    private void ApplySavedComputers(JsonElement result)
    {
        var entries = result.GetProperty("computers").EnumerateArray()
            .Select(pc =>
            {
                var id = pc.GetProperty("id").GetString()!;
                var deviceId = pc.GetProperty("deviceId").GetString()!;
                var name = pc.GetProperty("name").GetString()!;
                var slot = pc.GetProperty("slot").GetInt32();
                var automatic = pc.GetProperty("automatic").GetBoolean();
                var availability = pc.TryGetProperty("availability", out var value) ? value.GetString() ?? "unknown" : "unknown";
                DateTimeOffset? seen = pc.TryGetProperty("lastSeenAt", out var lastSeen)
                    && lastSeen.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(lastSeen.GetString(), out var parsedSeen)
                        ? parsedSeen : null;
                return new SavedComputer(
                    id, deviceId, name, slot, automatic, availability, seen,
                    pc.TryGetProperty("softwareVersion", out var version) && version.ValueKind == JsonValueKind.String
                        ? version.GetString() : null,
                    pc.TryGetProperty("deviceName", out var device) && device.ValueKind == JsonValueKind.String
                        ? device.GetString() : null);
            })
            .ToArray();
        // Rejects the whole list when any slot is outside 1–6 or two computers share a slot. For
        // slots 1, 3 and 3 there are 2 distinct values for 3 entries, so it throws.
        if (entries.Any(pc => pc.Slot is < 1 or > 6) || entries.Select(pc => pc.Slot).Distinct().Count() != entries.Length)
            throw new InvalidDataException("Invalid computer slots.");
        // Open viewers get the server's non-empty device name for their remote id, even when the
        // list itself has not changed.
        foreach (var viewer in (Application.Current?.Windows.OfType<ViewerWindow>() ?? Enumerable.Empty<ViewerWindow>()).ToArray())
            if (entries.FirstOrDefault(pc => pc.DeviceId == viewer.RemoteId)?.DeviceName is { Length: > 0 } name)
                viewer.UpdateRemoteName(name);
        // Element-by-element comparison with the current entries skips re-rendering when nothing
        // changed.
        if (computerEntries.SequenceEqual(entries)) return;
        computerEntries = entries;
        RenderComputerSlots();
    }
}
