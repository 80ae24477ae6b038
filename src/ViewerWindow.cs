/*
 * Shows one remote computer's screen and forwards local mouse, keyboard, clipboard and file
 * traffic to it over an IViewerConnection. The Loaded handler starts Receive on a worker thread,
 * which reads messages in a loop. Control-state, file, display-catalog and clipboard messages go
 * to their handlers, and every other message is decoded as an H.264 frame and copied into a
 * WriteableBitmap on the UI thread. Local input handlers and the assistant entry points both build
 * input packets and send them through Send or SendAssistant. Finish is the single shutdown path:
 * it runs once, cancels the shared stop token and releases the connection, clipboard and file
 * session. The display generation, the recovery generation and the snapshot fields tie assistant
 * input to the screen image it was computed from.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Crm.RemoteControl.Assistant;
using Crm.RemoteControl.Client;
using Crm.RemoteControl.Files;
using Crm.RemoteControl.Transport;
using Crm.RemoteControl.Video;
using Crm.RemoteControl.Windows;
using H264Sharp;

namespace Crm.RemoteControl;
/// <summary>
/// One video and input session.
/// </summary>
public sealed class ViewerWindow : Window
{
    /// <summary>
    /// Serializes AssistantAction calls so the packets of two assistant actions never interleave;
    /// the outer finally releases it even when the action throws.
    /// </summary>
    readonly SemaphoreSlim assistantAction = new(1, 1);
    /// <summary>
    /// Identifier of the latest assistant screenshot. Input requests must quote it, and each new
    /// screenshot replaces it, so an older id stops being accepted.
    /// </summary>
    string? assistantSnapshot;
    /// <summary>
    /// Pixel size of the image sent to the assistant, which can be smaller than the video;
    /// assistant click coordinates are read in this space.
    /// </summary>
    int snapshotWidth;
    int snapshotHeight;
    /// <summary>
    /// Display generation captured with the screenshot; a display switch afterwards makes assistant
    /// input be refused.
    /// </summary>
    int snapshotGeneration;
    /// <summary>
    /// Video size at screenshot time; if the stream changes resolution, the screenshot no longer
    /// matches and input is refused.
    /// </summary>
    int snapshotVideoWidth;
    int snapshotVideoHeight;
    /// <summary>
    /// Screenshot time, used for the thirty-second freshness limit in RequireAssistantInput.
    /// </summary>
    DateTime snapshotTime;
    /// <summary>
    /// Connection recovery generation at screenshot time; any recovery afterwards invalidates the
    /// screenshot.
    /// </summary>
    int snapshotRecovery;
    /// <summary>
    /// Reports session status for the assistant without throwing. screenReady and hasRecentVideo
    /// use the same two-second frame age that the input checks use.
    /// </summary>
    public object AssistantState()
        => new { sessionId = ViewId, computerId = RemoteId, computerName = RemoteName, display = SelectedDisplayName, finished, canControl,
            sharedSession = sharedControl, screenReady = displayReady && bitmap is not null && !finished, hasRecentVideo = DateTime.UtcNow - lastFrame <= TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Encodes the current frame as PNG and returns it with a new snapshot id, recording the state
    /// that RequireAssistantInput later compares against.
    /// </summary>
    public object AssistantScreenshot()
    {
        // Refuses when no frame has arrived in the last two seconds, so the assistant is not given
        // a stale image.
        if (finished || bitmap is null || !displayReady || DateTime.UtcNow - lastFrame > TimeSpan.FromSeconds(2))
            throw new ArgumentException("The remote screen is not ready. Wait for connection recovery.");
        BitmapSource image = bitmap;
        // Downscales to fit 1920 by 1080 without ever upscaling. A 3840 by 2160 stream gives
        // min(1, min(0.5, 0.5)) = 0.5 and a 1920 by 1080 PNG, while a 1280 by 720 stream gives
        // scale 1 and is sent as is.
        double scale = Math.Min(1, Math.Min(1920.0 / width, 1080.0 / height));
        if (scale < 1) image = new TransformedBitmap(bitmap, new ScaleTransform(scale, scale));
        PngBitmapEncoder encoder = new(); encoder.Frames.Add(BitmapFrame.Create(image));
        using MemoryStream stream = new(); encoder.Save(stream);
        // A fresh id per screenshot, so every earlier id stops matching.
        assistantSnapshot = Guid.NewGuid().ToString("N");
        // Stores the PNG size rather than the video size, because assistant click coordinates
        // refer to the image it was shown.
        snapshotWidth = image.PixelWidth; snapshotHeight = image.PixelHeight; snapshotGeneration = displayGeneration;
        snapshotVideoWidth = width; snapshotVideoHeight = height;
        snapshotTime = DateTime.UtcNow; snapshotRecovery = relay.RecoveryGeneration;
        // Returns a text part holding the metadata as JSON and an image part holding the base64
        // PNG.
        return new { content = new object[] {
            new { type = "text", text = JsonSerializer.Serialize(new {
                sessionId = ViewId, snapshotId = assistantSnapshot, width = snapshotWidth,
                height = snapshotHeight, computerName = RemoteName, interactive = canControl
            }) },
            new { type = "image", mimeType = "image/png", data = Convert.ToBase64String(stream.ToArray()) }
        } };
    }
    /// <summary>
    /// Throws ArgumentException unless all of these hold: shared-control support, control
    /// ownership, a frame younger than two seconds, and a screenshot younger than thirty seconds.
    /// The screenshot must also come from the same recovery generation and display generation at
    /// the same video size, and the quoted snapshotId must equal the latest one.
    /// </summary>
    void RequireAssistantInput(JsonElement arguments)
    {
        if (!sharedControl) throw new ArgumentException("Update both applications before assistant control.");
        if (finished || stop.IsCancellationRequested || !canControl)
            throw new ArgumentException("This session does not own mouse and keyboard control.");
        if (!displayReady || bitmap is null || DateTime.UtcNow - lastFrame > TimeSpan.FromSeconds(2) ||
            DateTime.UtcNow - snapshotTime > TimeSpan.FromSeconds(30) || snapshotRecovery != relay.RecoveryGeneration ||
            AssistantTools.Required(arguments, "snapshotId", 32) != assistantSnapshot ||
            snapshotGeneration != displayGeneration ||
            snapshotVideoWidth != width || snapshotVideoHeight != height)
            throw new ArgumentException("Take a fresh screenshot before input.");
    }
    /// <summary>
    /// Runs one assistant tool call under the assistantAction lock. take_control only asks the host
    /// for control. Every other action must pass RequireAssistantInput first and again before each
    /// packet, and always ends by sending the same release packet that ReleaseInput sends.
    /// </summary>
    public async Task<object> AssistantAction(string name, JsonElement args, CancellationToken cancellation)
    {
        // Rechecks the preconditions before each packet, so a display switch, recovery or loss of
        // control during a multi-packet action stops the remaining packets.
        async Task SendInput(byte[] packet)
        {
            RequireAssistantInput(args);
            cancellation.ThrowIfCancellationRequested();
            await SendAssistant(packet, cancellation);
        }
        await assistantAction.WaitAsync(cancellation);
        try
        {
            cancellation.ThrowIfCancellationRequested();
            if (finished) throw new ArgumentException("Session is closed.");
            // Taking control needs no screenshot; the reply only tells the assistant to confirm
            // ownership before sending input.
            if (name == "take_control")
            {
                if (!sharedControl) throw new ArgumentException("Update both applications before assistant control.");
                await SendAssistant([WireProtocol.ControlRequest, 1], cancellation);
                return AssistantTools.Text(new { ok = true, note = "Check list_sessions for control ownership before input." });
            }
            RequireAssistantInput(args);
            try
            {
                switch (name)
                {
                    case "click":
                        // Maps screenshot coordinates through the snapshot size rather than the
                        // video size.
                        var point = AssistantInput.Coordinates(args.GetProperty("x").GetInt32(), args.GetProperty("y").GetInt32(), snapshotWidth, snapshotHeight);
                        // A missing or unrecognised button name falls back to 1; right is 2 and
                        // middle is 3, the same numbers the local Button helper produces.
                        int button = args.TryGetProperty("button", out var rawButton) ? rawButton.GetString() switch { "right" => 2, "middle" => 3, _ => 1 } : 1;
                        // count repeats the press and release pair after a single positioning
                        // packet; for example, 2 sends two pairs at the same point.
                        int count = args.TryGetProperty("count", out var rawCount) ? rawCount.GetInt32() : 1;
                        // Kind 0 carries the position, as in the local mouse-move handler. Kinds 1
                        // and 2 carry the button, as in the local mouse-down and mouse-up
                        // handlers.
                        await SendInput(RemoteInput.Packet(0, point.X, point.Y, 0));
                        for (int index = 0; index < count; index++)
                        {
                            await SendInput(RemoteInput.Packet(1, 0, 0, button));
                            await SendInput(RemoteInput.Packet(2, 0, 0, button));
                        }
                        break;
                    case "scroll":
                        // Each step is scaled by 120, so steps 3 sends 360 and steps -1 sends
                        // -120. The local wheel handler fills this same field with the clamped
                        // e.Delta.
                        await SendInput(RemoteInput.Packet(3, 0, 0, args.GetProperty("steps").GetInt32() * 120));
                        break;
                    case "press_key":
                        // Duplicates are removed so no key is pressed twice. Keys are pressed in
                        // the given order and released in reverse: A, B, C go down as A, B, C and
                        // come up as C, B, A.
                        int[] keys = [.. args.GetProperty("keys").EnumerateArray().Select(item =>
                            AssistantInput.Key(item.GetString())).Distinct()];
                        foreach (int key in keys) await SendInput(RemoteInput.Packet(4, 0, 0, key));
                        foreach (int key in Enumerable.Reverse(keys)) await SendInput(RemoteInput.Packet(5, 0, 0, key));
                        break;
                    case "type_text":
                        // The text is read through AssistantTools.Required with 2048 as its bound.
                        // Each UTF-16 code unit becomes its own kind 7 packet, so a character
                        // outside the basic plane is sent as two packets.
                        string text = AssistantTools.Required(args, "text", 2048);
                        for (int index = 0; index < text.Length; index++)
                            await SendInput(RemoteInput.Packet(7, 0, 0, text[index]));
                        break;
                    default: throw new ArgumentException("Unsupported remote action.");
                }
            }
            finally
            {
                // Runs even after a failed or cancelled action, so nothing stays pressed on the
                // remote side. It uses its own two-second token because the caller's token may
                // already be cancelled. Failures are only recorded, so they do not hide the
                // original exception.
                try
                {
                    using CancellationTokenSource cleanup = new(TimeSpan.FromSeconds(2));
                    await SendAssistant(RemoteInput.Packet(6, 0, 0, 0), cleanup.Token);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    Diagnostics.Record("assistant.release", exception);
                }
            }
            // Sending input does not change the stored snapshot, so more input quoting the same id
            // is still accepted while the other limits hold.
            return AssistantTools.Text(new { ok = true, note = "Input sent. Take another screenshot to verify the result." });
        }
        finally { assistantAction.Release(); }
    }
    /// <summary>
    /// Unlike Send, this throws to the caller instead of finishing the session. It compares the
    /// relay's recovery generation before and after the send, so a packet sent across a recovery is
    /// reported to the assistant as an error.
    /// </summary>
    async Task SendAssistant(byte[] packet, CancellationToken cancellation)
    {
        if (finished || stop.IsCancellationRequested) throw new ArgumentException("Session is closed.");
        // Input packets carry the display generation when several displays exist. The host can
        // then match them to the screen the input was aimed at.
        if (multipleDisplays && packet[0] == WireProtocol.Input)
            packet = RemoteDisplays.InputPacket(displayGeneration, packet);
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellation);
        int generation = relay.RecoveryGeneration;
        await relay.SendAsync(packet, linked.Token);
        if (generation != relay.RecoveryGeneration)
            throw new ArgumentException("Connection recovered during the action. Take a new screenshot before retrying.");
    }
    public string SessionId { get; }
    /// <summary>
    /// Falls back to SessionId when no view id is passed.
    /// </summary>
    public string ViewId { get; }
    public string RemoteId { get; }
    public string RemoteName { get; private set; }
    /// <summary>
    /// Ignores blank names. The title shows the screen number only when this viewer can open extra
    /// display windows and a catalog has arrived, which matches the title set in
    /// ApplyDisplayCatalog.
    /// </summary>
    public void UpdateRemoteName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        RemoteName = name.Trim(); remoteNameLabel.Text = RemoteName;
        Title = "VELRILOR — " + RemoteName + " — " + (openDisplayWindow is null || displayCatalog is null
            ? L.T("Fermez cette fenêtre pour terminer") : L.T("Écran") + " " + (displayCatalog.Selected + 1));
    }
    public bool SessionFinished => finished;
    /// <summary>
    /// Null until a display catalog has been applied.
    /// </summary>
    public string? SelectedDisplayName => displayCatalog?.Displays[displayCatalog.Selected].DeviceName;
    /// <summary>
    /// Shared by all viewer windows. The most recently activated window owns clipboard sync, and
    /// Activated tells the previous owner to switch its own sync off.
    /// </summary>
    static ViewerWindow? clipboardOwner;
    /// <summary>
    /// True when the host arbitrates control among several viewers. Such a session starts read-only
    /// until a control-state message grants control.
    /// </summary>
    readonly bool sharedControl;
    /// <summary>
    /// Whether this viewer may send input; only the constructor and ApplyControlState set it.
    /// </summary>
    bool canControl;
    readonly Button controlButton = new() { Padding = new(10, 5, 10, 5), Margin = new(8) };
    readonly DockPanel controlBar = new() { Name = "ParticipantsRow", Background = new SolidColorBrush(Color.FromRgb(23, 32, 51)), Visibility = Visibility.Collapsed };
    readonly Button soloControlButton = new() { Content = L.T("Prendre le contrôle"), Padding = new(10, 5, 10, 5), Margin = new(8), Visibility = Visibility.Collapsed };
    readonly TextBlock participants = new() { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new(8) };
    readonly CheckBox clipboardToggle = new() { IsChecked = true, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new(12, 0, 12, 0) };
    readonly TextBlock remoteNameLabel = new();
    readonly Image screen = new() { Stretch = Stretch.Uniform, Focusable = true, Cursor = Cursors.Arrow };
    /// <summary>
    /// Carries every outgoing and incoming message; Finish ends it.
    /// </summary>
    readonly IViewerConnection relay;
    /// <summary>
    /// Cancelled once by Finish. Send and SendAssistant check it first, and the Receive loop stops
    /// on it.
    /// </summary>
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Set while a mouse-move packet is in flight; moves arriving meanwhile are dropped rather than
    /// queued.
    /// </summary>
    bool moving;
    /// <summary>
    /// Video size, written on the UI thread when a frame of a new size arrives and used to map
    /// pointer positions.
    /// </summary>
    int width;
    int height;
    WriteableBitmap? bitmap;
    /// <summary>
    /// Reusable buffer passed by ref to VideoPayloadDecoder.Decode for each frame.
    /// </summary>
    byte[] encodedPayload = [];
    readonly TextBlock message = new()
    {
        Foreground = Brushes.White, Margin = new(24), FontSize = 18, TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center
    };
    readonly Button reconnectButton = new()
    {
        Name = "ReconnectRemoteSession", Content = L.T("Reconnecter"), Padding = new(20, 9, 20, 9), Margin = new(12),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Prevents a second reconnect from starting while one is still running.
    /// </summary>
    bool reconnectingManually;
    bool finished;
    /// <summary>
    /// Ends the session on the server side; Finish starts it before closing the relay.
    /// </summary>
    readonly Func<Task>? endSession;
    readonly bool multipleDisplays;
    readonly WrapPanel displayButtons = new() { Name = "RemoteScreenButtons", MaxWidth = 440, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    RemoteDisplayCatalog? displayCatalog;
    readonly Func<string, Task>? openDisplayWindow;
    /// <summary>
    /// Guards against opening a display window twice from repeated menu clicks.
    /// </summary>
    bool openingDisplayWindow;
    /// <summary>
    /// Generation of the display catalog in use. Input packets and selection requests carry it when
    /// multipleDisplays is set, and 0 means no catalog has arrived yet.
    /// </summary>
    int displayGeneration;
    /// <summary>
    /// Set after a display selection is sent and cleared when a newer catalog arrives; frames are
    /// dropped in between.
    /// </summary>
    bool waitingDisplay;
    /// <summary>
    /// True once a frame has been drawn for the current display; local input, assistant input,
    /// display selection and locking all require it.
    /// </summary>
    bool displayReady;
    readonly Button saveButton;
    readonly Button lockWindowsButton;
    bool lockingWindows;
    readonly TextBlock saveFeedback = new() { TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new(14, 10, 14, 10) };
    readonly Border saveFeedbackPanel = new() { Visibility = Visibility.Collapsed };
    bool saving;
    /// <summary>
    /// Time of the last drawn frame. Several checks treat a gap of more than two seconds as a
    /// stalled stream.
    /// </summary>
    DateTime lastFrame = DateTime.UtcNow;
    /// <summary>
    /// Measures time since the window was created, for the first-frame timeout.
    /// </summary>
    readonly System.Diagnostics.Stopwatch startupWait = System.Diagnostics.Stopwatch.StartNew();
    readonly DispatcherTimer stallTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    SessionClipboard? clipboard;
    readonly FileSession? files;
    FileTransferWindow? fileWindow;
    /// <summary>
    /// True while local input is being forwarded. Mouse activity over the image sets it, and
    /// ReleaseInput or Finish clears it. Button-up, wheel and key events are forwarded only while
    /// it is set.
    /// </summary>
    bool inputActive;
    readonly Canvas pointerLayer = new() { IsHitTestVisible = false, ClipToBounds = true };
    readonly Border pointer = new()
    {
        Width = 26, Height = 26, CornerRadius = new(13), BorderBrush = Brushes.White, BorderThickness = new(3),
        Background = Brushes.Transparent, Visibility = Visibility.Collapsed,
        Child = new Border { CornerRadius = new(10), BorderBrush = new SolidColorBrush(Color.FromRgb(0, 87, 184)), BorderThickness = new(2) }
    };
    readonly TextBlock inputHint = new() { Foreground = Brushes.LightGray, Margin = new(12, 4, 12, 4), FontSize = 11, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Builds the whole window and wires every handler. Null callbacks and false flags hide or
    /// disable the matching buttons.
    /// </summary>
    public ViewerWindow(IViewerConnection connection, string deviceId, Func<Task>? endSession = null,
        Func<string, CancellationToken, Task>? saveComputer = null, bool enhanced = false,
        string? remoteName = null, bool multipleDisplays = false,
        bool fileTransfer = false, bool sharedControl = false,
        string? sessionId = null, Func<string, Task>? openDisplayWindow = null,
        string? viewId = null, Func<Task>? reconnect = null)
    {
        UiTheme.Apply(this);
        relay = connection;
        // A shared session starts without control; a non-shared session controls from the start.
        this.sharedControl = sharedControl; canControl = !sharedControl;
        SessionId = sessionId ?? Guid.NewGuid().ToString("N");
        RemoteId = deviceId;
        ViewId = viewId ?? SessionId;
        this.multipleDisplays = multipleDisplays;
        // With one display there is no catalog to wait for, so input is allowed at once. With
        // several, displayReady waits for a catalog and its first frame.
        displayReady = !multipleDisplays;
        this.endSession = endSession;
        this.openDisplayWindow = openDisplayWindow;
        string displayedTitle = string.IsNullOrWhiteSpace(remoteName) ? deviceId : remoteName.Trim();
        RemoteName = displayedTitle;
        // The file session sends through the same relay, and its responses come back through
        // Receive.
        if (fileTransfer) files = new FileSession((packet, ct) => relay.SendAsync(packet, ct));
        Title = "VELRILOR — " + displayedTitle + " — " + L.T("Fermez cette fenêtre pour terminer");
        DockPanel root = new();
        DockPanel header = new() { Background = new SolidColorBrush(Color.FromRgb(23, 32, 51)), LastChildFill = true };
        Button transfer = new() { Content = L.T("Transfert de fichiers"), Padding = new(12, 7, 12, 7), Margin = new(8), Visibility = files == null ? Visibility.Collapsed : Visibility.Visible };
        lockWindowsButton = new() { Name = "LockRemoteWindows", Content = L.T("Verrouiller Windows"), ToolTip = L.T("Verrouiller le PC distant"), Padding = new(12, 7, 12, 7), Margin = new(8), IsEnabled = false };
        lockWindowsButton.Click += async (_, _) => await LockRemoteWindowsAsync();
        // Only one file window exists per viewer; closing it clears the field, so the next click
        // creates a new one.
        transfer.Click += async (_, _) =>
        {
            await ReleaseInput();
            if (files is null) return;
            if (fileWindow is null)
            {
                fileWindow = new FileTransferWindow(files, RemoteName, clipboard) { Owner = this };
                fileWindow.Closed += (_, _) => fileWindow = null;
                fileWindow.Show();
            }
            else fileWindow.Activate();
        };
        DockPanel.SetDock(transfer, Dock.Right);
        header.Children.Add(transfer);
        saveButton = new() { Content = L.T("Enregistrer ce PC"), Name = "SaveConnectedComputer", IsEnabled = false, Padding = new(14, 7, 14, 7), Margin = new(8), Visibility = saveComputer == null ? Visibility.Collapsed : Visibility.Visible };
        DockPanel.SetDock(saveButton, Dock.Right);
        header.Children.Add(saveButton);
        clipboardToggle.Content = L.T("Presse-papiers partagé");
        DockPanel.SetDock(clipboardToggle, Dock.Right);
        header.Children.Add(clipboardToggle);
        clipboardToggle.Visibility = enhanced ? Visibility.Visible : Visibility.Collapsed;
        clipboardToggle.Click += async (_, _) => await UpdateClipboardFocus();
        ComboBox quality = new() { ItemsSource = new[] { L.T("Qualité automatique"), L.T("Haute qualité"), L.T("Équilibrée"), L.T("Faible débit"), L.T("Niveaux de gris") },
            SelectedIndex = 0, MinWidth = 140, Margin = new(8), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(quality, Dock.Right);
        header.Children.Add(quality); quality.Visibility = enhanced ? Visibility.Visible : Visibility.Collapsed;
        // The list index is sent as the byte, so reordering the items changes what is sent.
        quality.SelectionChanged += async (_, _) => await Send([WireProtocol.Quality, (byte)quality.SelectedIndex]);
        DockPanel.SetDock(soloControlButton, Dock.Right);
        header.Children.Add(soloControlButton);
        soloControlButton.Click += async (_, _) =>
        {
            await ReleaseInput();
            await Send([WireProtocol.ControlRequest, 1]);
        };
        remoteNameLabel.Text = RemoteName; remoteNameLabel.ToolTip = deviceId; remoteNameLabel.MaxWidth = 160;
        remoteNameLabel.Foreground = Brushes.White; remoteNameLabel.VerticalAlignment = VerticalAlignment.Center;
        remoteNameLabel.Margin = new(14, 0, 8, 0); remoteNameLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        // Removes the elements docked above so they can be regrouped. A WPF element can have only
        // one parent panel, so adding them to rightActions while they are still in header would
        // throw.
        header.Children.Clear();
        DockPanel.SetDock(remoteNameLabel, Dock.Left);
        header.Children.Add(remoteNameLabel);
        WrapPanel rightActions = new() { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        foreach (UIElement action in new UIElement[] { displayButtons, quality, clipboardToggle, saveButton, transfer, lockWindowsButton, soloControlButton })
            rightActions.Children.Add(action);
        header.Children.Add(rightActions);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        controlButton.Content = L.T("Prendre le contrôle"); controlButton.Click += async (_, _) =>
        {
            await ReleaseInput();
            // Sends 0 to give up control while holding it, and 1 to request it otherwise.
            await Send([WireProtocol.ControlRequest, canControl ? (byte)0 : (byte)1]);
        };
        DockPanel.SetDock(controlButton, Dock.Right);
        controlBar.Children.Add(controlButton); controlBar.Children.Add(participants);
        DockPanel.SetDock(controlBar, Dock.Top);
        root.Children.Add(controlBar);
        DockPanel feedbackPanel = new();
        Button closeFeedback = new() { Name = "CloseSaveFeedback", Content = "×", ToolTip = L.T("Fermer"), Padding = new(10, 4, 10, 4), Margin = new(0, 4, 4, 0), VerticalAlignment = VerticalAlignment.Top, Background = Brushes.Transparent, BorderThickness = new(0) };
        closeFeedback.Click += (_, _) => saveFeedbackPanel.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(closeFeedback, Dock.Right);
        feedbackPanel.Children.Add(closeFeedback);
        feedbackPanel.Children.Add(saveFeedback);
        saveFeedbackPanel.Child = feedbackPanel;
        DockPanel.SetDock(saveFeedbackPanel, Dock.Top); root.Children.Add(saveFeedbackPanel);
        inputHint.Text = L.T("Déplacez le pointeur sur l’image pour contrôler le PC.");
        DockPanel.SetDock(inputHint, Dock.Bottom);
        root.Children.Add(inputHint);
        pointerLayer.Children.Add(pointer);
        StackPanel overlay = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        overlay.Children.Add(message); overlay.Children.Add(reconnectButton);
        reconnectButton.Click += async (_, _) =>
        {
            // Only works after the session has ended. On success this window closes; on failure it
            // stays open for another try.
            if (!finished || reconnectingManually || reconnect is null) return;
            reconnectingManually = true;
            reconnectButton.IsEnabled = false;
            try
            {
                await reconnect();
                Close();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Diagnostics.Record("viewer.reconnect", exception);
                message.Text = L.T("La reconnexion a échoué. Réessayez.");
            }
            finally { reconnectingManually = false; reconnectButton.IsEnabled = true; }
        };
        // The Tag records whether a reconnect callback exists, and Finish shows the button only
        // then.
        reconnectButton.Tag = reconnect;
        Grid view = new();
        view.Children.Add(screen); view.Children.Add(pointerLayer); view.Children.Add(overlay);
        root.Children.Add(view);
        Content = root;
        saveButton.Click += async (_, _) =>
        {
            // The name dialog comes first and can be cancelled. The save is skipped if the session
            // ended while the dialog was open.
            if (saving || finished || saveComputer is null) return;
            await ReleaseInput();
            string? requestedName = ComputerNameDialog.Ask(this, RemoteName);
            if (requestedName is null || finished) return;
            saving = true;
            saveButton.IsEnabled = false;
            ShowSaveFeedback(L.T("En attente de l’accord du PC distant…") + " " +
                             L.T("Confirmez la demande sur le PC distant pour autoriser les prochaines connexions."));
            try
            {
                // Uses the session's stop token, so closing the window cancels a pending save,
                // which ends in the cancelled message.
                await saveComputer(requestedName, stop.Token);
                saveButton.Visibility = Visibility.Collapsed;
                ShowSaveFeedback(L.T("Ordinateur enregistré et synchronisé."));
            }
            catch (OperationCanceledException)
            {
                ShowSaveFeedback(L.T("Opération annulée ou expirée."), true);
            }
            catch (Exception exception)
            {
                Diagnostics.Record("viewer.save-computer", exception);
                ShowSaveFeedback(exception.Message, true);
            }
            finally { saving = false; saveButton.IsEnabled = !finished; }
        };
        message.Text = L.T("Connexion au PC distant…");
        // Each tick passes the time since the window opened, for the first-frame and stall checks.
        stallTimer.Tick += (_, _) => CheckVideoProgress(startupWait.Elapsed);
        stallTimer.Start();
        Width = 1280;
        Height = 800;
        Background = Brushes.Black;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowWorkArea.Attach(this);
        screen.PreviewMouseMove += async (_, e) =>
        {
            Point position = e.GetPosition(screen);
            // Any move that cannot be forwarded releases input. This includes a point inside the
            // image control but outside the mapped video area, so leaving the picture hands the
            // mouse back to the local machine.
            if (finished || !canControl || !displayReady || !IsActive || !ViewerInputRegion.TryMap(position, screen.RenderSize, width, height, out Point mapped))
            {
                await ReleaseInput();
                return;
            }
            inputActive = true;
            UpdatePointer(position);
            inputHint.Text = L.T("Contrôle actif — sortez de l’image pour reprendre la main ici.");
            // Drops this move if the previous move packet is still being sent.
            if (moving) return;
            moving = true;
            // mapped is scaled by 65535 and truncated, so a mapped X of 0.5 gives (int)32767.5 =
            // 32767.
            try { await Send(RemoteInput.Packet(0, (int)(mapped.X * 65535), (int)(mapped.Y * 65535), 0)); }
            finally { moving = false; }
        };
        screen.PreviewMouseDown += async (_, e) =>
        {
            Point position = e.GetPosition(screen);
            int button = Button(e.ChangedButton);
            if (finished || !canControl || !displayReady || !IsActive || button is < 1 or > 3 ||
                !ViewerInputRegion.TryMap(position, screen.RenderSize, width, height, out Point mapped)) return;
            inputActive = true;
            UpdatePointer(position);
            // Focus moves to the image so key events reach the key handlers below, and the event
            // is marked handled so local controls do not react.
            screen.Focus(); e.Handled = true;
            await Send(RemoteInput.Packet(0, (int)(mapped.X * 65535), (int)(mapped.Y * 65535), 0));
            // The button is sent only if input was not released, the window not deactivated or the
            // session not ended while the move was being sent.
            if (inputActive && IsActive && !finished) await Send(RemoteInput.Packet(1, 0, 0, Button(e.ChangedButton)));
        };
        screen.PreviewMouseUp += async (_, e) =>
        {
            int button = Button(e.ChangedButton);
            // Releases are forwarded only while input is active, even if control changed
            // meanwhile. Other buttons map to 0 and are ignored.
            if (!inputActive || button is < 1 or > 3) return;
            e.Handled = true;
            await Send(RemoteInput.Packet(2, 0, 0, Button(e.ChangedButton)));
        };
        screen.PreviewMouseWheel += async (_, e) =>
        {
            if (!inputActive) return;
            e.Handled = true;
            // The wheel delta is clamped to ±1200, so a delta of 2400 is sent as 1200.
            await Send(RemoteInput.Packet(3, 0, 0, Math.Clamp(e.Delta, -1200, 1200)));
        };
        screen.PreviewKeyDown += async (_, e) =>
        {
            // For Alt combinations WPF reports Key.System and puts the real key in SystemKey.
            int key = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
            // Only virtual-key codes from 1 to 254 are forwarded, and only while the pointer is
            // over the image and the window is active.
            if (!inputActive || !screen.IsMouseOver || !IsActive || key is < 1 or > 254) return;
            e.Handled = true;
            await Send(RemoteInput.Packet(4, 0, 0, key));
        };
        screen.PreviewKeyUp += async (_, e) =>
        {
            int key = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
            if (!inputActive || !screen.IsMouseOver || !IsActive || key is < 1 or > 254) return;
            e.Handled = true;
            await Send(RemoteInput.Packet(5, 0, 0, key));
        };
        // Leaving the image, losing keyboard focus or deactivating the window all release input.
        screen.MouseLeave += async (_, _) => await ReleaseInput();
        screen.LostKeyboardFocus += async (_, _) => await ReleaseInput();
        Deactivated += async (_, _) => await ReleaseInput();
        // The newest active window takes clipboard ownership, and the previous owner is updated
        // first so it switches its sync off.
        Activated += async (_, _) =>
        {
            ViewerWindow? previous = clipboardOwner;
            clipboardOwner = this;
            if (previous is not null && previous != this)
                await previous.UpdateClipboardFocus();
            await UpdateClipboardFocus();
        };
        // Closing the window always runs Finish, which does nothing if the session has already
        // ended.
        Closed += (_, _) => Finish(null);
        Loaded += async (_, _) =>
        {
            if (enhanced)
            {
                // The clipboard is created only in enhanced sessions and only after load; before
                // that, UpdateClipboardFocus sends nothing.
                clipboard = new SessionClipboard((packet, ct) => relay.SendAsync(packet, ct), files);
                // Clipboard events are marshalled through the dispatcher before they touch
                // controls.
                clipboard.ImageTransferFailed += text => Dispatcher.BeginInvoke(() => ShowSaveFeedback(text, true));
                clipboard.ImageTransferStatus += text => Dispatcher.BeginInvoke(() =>
                {
                    inputHint.Text = text;
                    // A later status hides a visible image-transfer failure message.
                    if (saveFeedback.Text.StartsWith("Image clipboard transfer failed.", StringComparison.Ordinal))
                        saveFeedbackPanel.Visibility = Visibility.Collapsed;
                });
                await UpdateClipboardFocus();
            }
            // Receive runs on a worker thread for the whole session, and every way it ends leads
            // to Finish.
            try { await Task.Run(Receive); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Exceptions after stop is cancelled are part of shutdown and are not reported.
                if (!stop.IsCancellationRequested)
                {
                    Diagnostics.Record("viewer.receive", exception);
                    Finish(L.T("La session distante a été interrompue."));
                }
            }
            finally { Finish(L.T(bitmap is null ? "La connexion s’est terminée avant de recevoir une image. Vérifiez le message sur le PC distant et réessayez."
                : "La connexion distante est terminée.")); }
        };
    }
    /// <summary>
    /// Called every second by stallTimer with the time since the window opened.
    /// </summary>
    void CheckVideoProgress(TimeSpan waiting)
    {
        if (finished) return;
        // No frame within FirstFrameRecovery.ViewerTimeout ends the attempt.
        if (bitmap is null && waiting >= FirstFrameRecovery.ViewerTimeout)
        {
            Diagnostics.Record("viewer.first-frame", new TimeoutException());
            Finish(L.T("Le PC distant n’a envoyé aucune image. La tentative a été fermée. Réessayez ou mettez à jour le logiciel sur le PC distant."));
            return;
        }
        // After the first frame, a gap of more than two seconds shows the reconnecting message;
        // the next drawn frame hides it again.
        if (bitmap is not null && DateTime.UtcNow - lastFrame > TimeSpan.FromSeconds(2))
        {
            message.Text = L.T("Reconnexion en cours…"); message.Visibility = Visibility.Visible;
        }
    }
    /// <summary>
    /// Applies a display catalog from the host and rebuilds one button per display. Only a
    /// generation newer than the current one is applied: with displayGeneration 3, catalogs 2 and 3
    /// are ignored and 4 is applied.
    /// </summary>
    void ApplyDisplayCatalog(RemoteDisplayCatalog catalog)
    {
        if (catalog.Generation < displayGeneration || (waitingDisplay && catalog.Generation == displayGeneration))
            return;
        if (catalog.Generation == displayGeneration) { return; }
        displayCatalog = catalog;
        if (openDisplayWindow is not null)
            Title = "VELRILOR — " + RemoteName + " — " + L.T("Écran") + " " + (catalog.Selected + 1);
        displayButtons.Children.Clear();
        for (int index = 0; index < catalog.Displays.Length; index++)
        {
            // Copied per iteration so each button's handler selects its own display.
            int selected = index;
            RemoteDisplay display = catalog.Displays[index];
            bool current = index == catalog.Selected;
            Button entry = new()
            {
                Name = "RemoteScreen" + (index + 1),
                Content = L.T("Écran") + " " + (index + 1),
                Tag = display.DeviceName,
                Padding = new(10, 6, 10, 6),
                Margin = new(3, 7, 3, 7), MinWidth = 70,
                Background = new SolidColorBrush(current ? Color.FromRgb(91, 91, 214) : Color.FromRgb(238, 241, 247)),
                Foreground = current ? Brushes.White : new SolidColorBrush(Color.FromRgb(23, 32, 51)),
                ToolTip = L.T("Écran") + " " + (index + 1) + " · " + display.Width + " × " + display.Height +
                          (display.Primary ? " ★" : "")
            };
            System.Windows.Automation.AutomationProperties.SetItemStatus(entry, current ? L.T("Sélectionné") : "");
            entry.Click += async (_, _) => await SelectDisplay(selected);
            ContextMenu menu = new();
            MenuItem item = new()
            {
                Header = L.T("Ouvrir dans une nouvelle fenêtre"), IsEnabled = openDisplayWindow is not null,
                ToolTip = openDisplayWindow is null ? L.T("Mettez à jour les deux ordinateurs pour ouvrir plusieurs écrans.") : null
            };
            // Opens the display in a separate window through the callback; failures are shown in
            // the feedback panel.
            item.Click += async (_, _) =>
            {
                if (finished || openingDisplayWindow || openDisplayWindow is null) return;
                openingDisplayWindow = true;
                try
                {
                    await ReleaseInput();
                    await openDisplayWindow(display.DeviceName);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    Diagnostics.Record("viewer.open-screen", exception);
                    ShowSaveFeedback(exception.Message, true);
                }
                finally { openingDisplayWindow = false; }
            };
            menu.Items.Add(item);
            entry.ContextMenu = menu;
            displayButtons.Children.Add(entry);
        }
        // The buttons appear only when the host reports more than one display.
        displayButtons.Visibility = catalog.Displays.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        displayGeneration = catalog.Generation;
        // The new generation clears a pending selection and blocks input until Receive draws a
        // frame for it.
        waitingDisplay = false; displayReady = false;
        UpdateLockButton();
    }
    /// <summary>
    /// Asks the host to show another display. Input stops and the buttons stay disabled until a
    /// newer catalog arrives and Receive draws a frame for it.
    /// </summary>
    async Task SelectDisplay(int index)
    {
        if (finished || !displayReady || displayCatalog is null || index == displayCatalog.Selected) return;
        await ReleaseInput();
        displayReady = false; waitingDisplay = true; displayButtons.IsEnabled = false; UpdateLockButton();
        message.Text = L.T("Changement d’écran…");
        message.Visibility = Visibility.Visible;
        // The request carries the generation of the catalog the index came from.
        await Send(RemoteDisplays.SelectionPacket(displayGeneration, index));
    }
    /// <summary>
    /// Converts the image position to canvas coordinates and centres the 26-pixel ring on it: a
    /// point at (100, 50) sets left 87 and top 37.
    /// </summary>
    void UpdatePointer(Point imagePosition)
    {
        Point overlay = screen.TranslatePoint(imagePosition, pointerLayer);
        pointer.Visibility = Visibility.Visible;
        Canvas.SetLeft(pointer, overlay.X - pointer.Width / 2);
        Canvas.SetTop(pointer, overlay.Y - pointer.Height / 2);
    }
    void ShowSaveFeedback(string text, bool error = false)
    {
        saveFeedback.Text = text;
        saveFeedback.Foreground = error ? Brushes.DarkRed : Brushes.DarkSlateGray;
        saveFeedbackPanel.Background = new SolidColorBrush(error ? Color.FromRgb(255, 235, 235) : Color.FromRgb(232, 245, 238));
        saveFeedbackPanel.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Maps WPF buttons to 1 for left, 2 for right and 3 for middle. Any other button gives 0,
    /// which the mouse handlers ignore.
    /// </summary>
    static int Button(MouseButton button) => button switch
    {
        MouseButton.Left => 1,
        MouseButton.Right => 2,
        MouseButton.Middle => 3,
        _ => 0
    };
    /// <summary>
    /// Clipboard sync is on only when this window has control, the toggle is checked, the session
    /// is running and this window is the clipboard owner. The mode byte is sent only when a
    /// clipboard object exists.
    /// </summary>
    async Task UpdateClipboardFocus()
    {
        bool active = !finished && canControl && clipboardToggle.IsChecked == true && clipboardOwner == this;
        clipboard?.SetEnabled(active);
        if (clipboard is not null) await Send([WireProtocol.ClipboardMode, active ? (byte)1 : (byte)0]);
    }
    /// <summary>
    /// Applies a host control-state message on the UI thread. Invalid values throw
    /// InvalidDataException, which reaches Receive through the awaited dispatcher call and ends the
    /// session.
    /// </summary>
    async Task ApplyControlState(HostControlState state)
    {
        if (state.Viewers is < 1 or > 4 || state.Controller is null || state.Controller.Length > 120)
            throw new InvalidDataException("Invalid control state.");
        canControl = state.CanControl; UpdateLockButton();
        // The participants bar appears only with more than one viewer. A lone viewer without
        // control gets the single take-control button instead.
        controlBar.Visibility = sharedControl && state.Viewers > 1 ? Visibility.Visible : Visibility.Collapsed;
        soloControlButton.Visibility = sharedControl && state.Viewers == 1 && !canControl ? Visibility.Visible : Visibility.Collapsed;
        // Losing control releases any held input at once.
        if (!state.CanControl) await ReleaseInput();
        controlButton.Content = L.T(canControl ? "Libérer le contrôle" : "Prendre le contrôle");
        participants.Text = state.Viewers + " " + L.T("participant(s)") + " · " +
            (state.Controller.Length == 0 ? L.T("Aucun contrôleur") : L.T("Contrôle : ") + state.Controller);
        await UpdateClipboardFocus();
    }
    /// <summary>
    /// Locking is possible only with file support, control, a drawn frame, a running session and no
    /// lock already in progress.
    /// </summary>
    void UpdateLockButton() => lockWindowsButton.IsEnabled =
        files is not null && canControl && displayReady && bitmap is not null && !finished && !lockingWindows;
    /// <summary>
    /// Sends the lock command through the file session. Cancellation, including the one Finish
    /// causes, is silent; other failures show an error.
    /// </summary>
    async Task LockRemoteWindowsAsync()
    {
        if (!lockWindowsButton.IsEnabled || files is null) return;
        lockingWindows = true; UpdateLockButton();
        try
        {
            await ReleaseInput();
            // Rechecked because control or the session may have changed during the awaited
            // release.
            if (finished || !canControl) return;
            await files.Call(new FileCommand(string.Empty, "lock-windows"), stop.Token);
            ShowSaveFeedback(L.T("Windows est verrouillé sur le PC distant."));
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Diagnostics.Record("viewer.lock-windows", exception);
            ShowSaveFeedback(L.T("Impossible de verrouiller le PC distant. Mettez à jour le logiciel distant et réessayez."), true);
        }
        finally { lockingWindows = false; UpdateLockButton(); }
    }
    /// <summary>
    /// Stops forwarding local input and resets the pointer and hint. The kind 6 packet, which also
    /// follows every assistant action, goes out only if input was active, so repeated calls send it
    /// once.
    /// </summary>
    async Task ReleaseInput()
    {
        bool wasActive = inputActive;
        inputActive = false;
        pointer.Visibility = Visibility.Collapsed;
        inputHint.Text = L.T(canControl
            ? "Déplacez le pointeur sur l’image pour contrôler le PC."
            : "Lecture seule — utilisez Prendre le contrôle pour agir.");
        // Clearing focus stops further key events from reaching the image handlers.
        if (screen.IsKeyboardFocusWithin) Keyboard.ClearFocus();
        if (wasActive) await Send(RemoteInput.Packet(6, 0, 0, 0));
    }
    /// <summary>
    /// Sender for UI events that returns silently after stop and turns any send failure into the
    /// end of the session instead of an exception.
    /// </summary>
    async Task Send(byte[] packet)
    {
        if (stop.IsCancellationRequested) return;
        // Input packets are wrapped with the display generation when several displays exist, as
        // SendAssistant also does.
        if (multipleDisplays && packet.Length != 0 && packet[0] == WireProtocol.Input)
            packet = RemoteDisplays.InputPacket(displayGeneration, packet);
        try { await relay.SendAsync(packet, stop.Token); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!stop.IsCancellationRequested)
            {
                Diagnostics.Record("viewer.send", exception);
                Finish(L.T("La session distante a été interrompue."));
            }
        }
    }
    /// <summary>
    /// Ends the session once; later calls return at once. finished is set and stop is cancelled
    /// before cleanup, so handlers and Send stop acting. The server-side end starts before the
    /// relay is closed and is awaited last.
    /// </summary>
    async void Finish(string? reason)
    {
        if (finished) return;
        if (clipboardOwner == this) clipboardOwner = null;
        finished = true;
        inputActive = false;
        pointer.Visibility = Visibility.Collapsed;
        inputHint.Visibility = Visibility.Collapsed;
        UpdateLockButton();
        stallTimer.Stop();
        saveButton.IsEnabled = false;
        stop.Cancel();
        // A null reason, as from Closed, only cleans up and leaves the message unchanged.
        if (reason is not null)
        {
            message.Text = reason;
            message.Visibility = Visibility.Visible;
            screen.Opacity = 0.25;
            reconnectButton.Visibility = reconnectButton.Tag is null ? Visibility.Collapsed : Visibility.Visible;
        }
        Task serverEnd;
        // A synchronous throw from the callback is recorded so that cleanup still runs.
        try { serverEnd = endSession?.Invoke() ?? Task.CompletedTask; }
        catch (Exception exception) { Diagnostics.Record("viewer.end", exception); serverEnd = Task.CompletedTask; }
        // If any of these steps throws, the remaining steps are skipped and the relay is disposed
        // instead.
        try { clipboard?.Dispose(); files?.Dispose(); fileWindow?.Close(); await relay.EndAsync(); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Diagnostics.Record("viewer.cleanup", exception);
            relay.Dispose();
        }
        try { await serverEnd; }
        catch (Exception exception) { Diagnostics.Record("viewer.end", exception); }
    }
    /// <summary>
    /// Reads messages on a worker thread until the relay returns null or stop is cancelled. The
    /// first byte of each message selects its handler. A message no earlier branch handles must be
    /// a video message; otherwise InvalidDataException ends the session.
    /// </summary>
    async Task Receive()
    {
        CodecRuntime.EnsureReady();
        using H264Decoder decoder = new();
        decoder.Initialize();
        // Decode target and its pixel buffer; both are replaced whenever the video size changes.
        RgbImage? rgb = null;
        byte[] pixels = [];
        try
        {
            while (!stop.IsCancellationRequested)
            {
                byte[]? data = await relay.ReceiveAsync(stop.Token, WireProtocol.MaximumMessageBytes);
                if (data is null) break;
                // Control-state messages are handled only in shared sessions, and the whole
                // message, type byte included, is capped at 2048 bytes.
                if (sharedControl && data.Length > 1 && data[0] == WireProtocol.ControlState)
                {
                    if (data.Length > 2048) throw new InvalidDataException();
                    HostControlState state = JsonSerializer.Deserialize<HostControlState>(data.AsSpan(1))
                        ?? throw new InvalidDataException();
                    // Awaited so the state is applied before the next message is read, and so its
                    // exceptions surface in this loop.
                    await Dispatcher.InvokeAsync(() => ApplyControlState(state)).Task.Unwrap();
                    continue;
                }
                // File messages go to the file session only when file transfer is on; otherwise
                // the branches below handle them.
                if (files is not null && data.Length != 0 && data[0] is WireProtocol.FileRequest or WireProtocol.FileResponse) files.Receive(data);
                else if (multipleDisplays && data.Length != 0 && data[0] == WireProtocol.DisplayCatalog)
                {
                    RemoteDisplayCatalog catalog = RemoteDisplays.ReadCatalog(data);
                    await Dispatcher.InvokeAsync(() => ApplyDisplayCatalog(catalog));
                }
                else if (data.Length != 0 && (data[0] == WireProtocol.Clipboard || data[0] == WireProtocol.ClipboardAck))
                {
                    // Clipboard messages are dropped when no clipboard object exists.
                    if (clipboard is not null) await clipboard.ApplyAsync(data);
                }
                else
                {
                    // A video message starts with the type byte, a little-endian width at offset 1
                    // and a height at offset 5. The length check requires at least one byte after
                    // this nine-byte header.
                    if (data.Length < 10 || data[0] != WireProtocol.Video) throw new InvalidDataException();
                    int incomingWidth = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(1));
                    int incomingHeight = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(5));
                    WireProtocol.ValidateDimensions(incomingWidth, incomingHeight);
                    // On a size change the buffers are reallocated, and checked arithmetic throws
                    // on overflow instead of allocating a short buffer. For 1920 by 1080, pixels
                    // holds 1920 × 1080 × 4 = 8,294,400 bytes.
                    if (incomingWidth != width || incomingHeight != height)
                    {
                        rgb?.Dispose();
                        pixels = new byte[checked(incomingWidth * incomingHeight * 4)];
                        rgb = new RgbImage(ImageFormat.Bgra, incomingWidth, incomingHeight, pixels);
                        // Width, height and the bitmap belong to the UI thread, so they are
                        // replaced there.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            width = incomingWidth; height = incomingHeight;
                            bitmap = new WriteableBitmap(incomingWidth, incomingHeight, 96, 96, PixelFormats.Bgra32, null);
                            screen.Source = bitmap;
                        });
                    }
                    // A message that yields no picture is skipped without updating the screen.
                    if (!DecodeFrame(decoder, data, incomingWidth, incomingHeight, rgb!)) continue;
                    // Awaited so the UI copy of pixels finishes before the next decode overwrites
                    // the shared buffer.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // With several displays, frames are dropped until a catalog exists and
                        // while a selection is pending.
                        if (multipleDisplays && (waitingDisplay || displayGeneration == 0)) return;
                        bitmap!.WritePixels(new System.Windows.Int32Rect(0, 0, incomingWidth, incomingHeight), pixels, incomingWidth * 4, 0);
                        lastFrame = DateTime.UtcNow;
                        message.Visibility = Visibility.Collapsed;
                        // The first drawn frame of a display enables input, the display buttons,
                        // saving and locking.
                        displayReady = true;
                        displayButtons.IsEnabled = true;
                        if (!saving && !finished) saveButton.IsEnabled = true;
                        UpdateLockButton();
                    });
                }
            }
        }
        finally { rgb?.Dispose(); }
    }
    /// <summary>
    /// Decodes one video message into output, reusing encodedPayload. Returns false when the
    /// decoder produced no picture; a picture whose size differs from the message header throws and
    /// ends the session.
    /// </summary>
    bool DecodeFrame(H264Decoder decoder, byte[] data, int width, int height, RgbImage output)
    {
        if (!VideoPayloadDecoder.Decode(decoder, data, ref encodedPayload, out var state, out var decoded)) return false;
        if (decoded.Width != width || decoded.Height != height) throw new InvalidDataException("Dimensions H.264 incohérentes.");
        Converter.Yuv2Rgb(decoded, output);
        return true;
    }

}
