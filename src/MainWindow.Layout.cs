/*
 * Builds the whole main window in code, then wires the events that start and stop its work. The
 * constructor's quick (reception-only) flag runs through every step. It picks a small fixed window
 * and leaves out the licence, connection and saved-computer sections. It also moves the status
 * line and codec note into the activation card. Fields such as status, authorize, updateButton,
 * temporaryButton and regeneratePassword are set up here and used later by handlers such as
 * AuthorizeAsync and UpdateAsync. Loaded queues QueueCoreWorkThenLowerWindow at idle priority, and
 * Closing disposes open viewer sessions before StopReceiverAndExit.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Crm.RemoteControl.Client;
using Crm.RemoteControl.Windows;

namespace Crm.RemoteControl;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// embedded hides the version button and skips the tray, and startMinimized adds a second
    /// trigger for the startup work. receptionOnly is stored as quick, which every later branch
    /// tests.
    /// </summary>
    public MainWindow(bool receptionOnly = false, bool startMinimized = false, bool embedded = false)
    {
        this.embedded = embedded;
        this.startMinimized = startMinimized;
        quick = receptionOnly;
        if (!quick)
        {
            // The saved origin is read only in full mode, and a null result leaves origin's
            // current text as it is.
            var savedOrigin = PrivateServerPreference.Load(); if (savedOrigin is not null) origin.Text = savedOrigin;
        }
        if (quick) accountState.Text = L.T("Réception inactive");
        updates = new SoftwareUpdates(quick);
        // Dispatcher.Invoke runs the button update on this window's UI thread, whatever thread
        // raises DownloadTargetChanged.
        updates.DownloadTargetChanged += manifest =>
            Dispatcher.Invoke(() => SoftwareUpdates.ApplyChoiceTo(updateButton, manifest));
        Title = quick ? "VELRILOR Quick Connect" : "VELRILOR Remote Control";
        // Quick mode is a fixed 720 by 600 window with NoResize, while full mode opens at 1160 by
        // 820 and can shrink to 1040 by 680.
        Width = quick ? 720 : 1160;
        Height = quick ? 600 : 820;
        MinWidth = quick ? 720 : 1040;
        MinHeight = quick ? 600 : 680;
        ResizeMode = quick ? ResizeMode.NoResize : ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        windowPlacement = WindowWorkArea.Attach(this);
        UiTheme.Apply(this);

        Background = Brush("#F4F6FA");
        Foreground = Brush("#172033");
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 14;
        // Styles keyed by type apply to every TextBox and PasswordBox in the window without naming
        // a key, giving them 8 px padding and a 36 px minimum height. The 36 px square regenerate
        // button further down matches that height.
        Resources.Add(typeof(TextBox), new Style(typeof(TextBox))
        {
            Setters =
            {
                new Setter(Control.PaddingProperty, new Thickness(8)),
                new Setter(MinHeightProperty, 36.0)
            }
        });
        Resources.Add(typeof(PasswordBox), new Style(typeof(PasswordBox))
        {
            Setters =
            {
                new Setter(Control.PaddingProperty, new Thickness(8)),
                new Setter(MinHeightProperty, 36.0)
            }
        });

        var dock = new DockPanel { Background = Background };
        Content = dock;

        // With LastChildFill off, the logo docks to the top and navBottom to the bottom, and the
        // free space stays between them instead of stretching the last child.
        var nav = new DockPanel
        {
            Width = quick ? 160 : 220,
            Margin = new Thickness(quick ? 18 : 22),
            LastChildFill = false
        };
        var logo = new StackPanel();
        logo.Children.Add(new TextBlock
        {
            Text = "VELRILOR",
            FontSize = 23,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White
        });
        logo.Children.Add(new TextBlock
        {
            Text = quick ? "QUICK CONNECT" : "REMOTE CONTROL",
            FontSize = 11,
            Foreground = Brush("#AAB7CA"),
            Margin = new Thickness(0, 5, 0, 24)
        });
        DockPanel.SetDock(logo, Dock.Top);
        nav.Children.Add(logo);
        var navBottom = new StackPanel();
        var updatePanel = new StackPanel();
        updatePanel.Children.Add(new TextBlock
        {
            Text = L.T("Mise à jour disponible"),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White
        });
        updatePanel.Children.Add(updateStatus);
        updatePanel.Children.Add(updateProgress);
        updateCard.Child = updatePanel;
        navBottom.Children.Add(updateCard);
        // The star column takes the account text and the Auto column fits the 42 px settings
        // button placed in column 1.
        var accountGrid = new Grid();
        accountGrid.ColumnDefinitions.Add(new ColumnDefinition());
        accountGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var accountText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        accountText.Children.Add(accountCompany);
        accountState.Margin = new Thickness(0, 3, 0, 0);
        accountText.Children.Add(accountState);
        accountGrid.Children.Add(accountText);
        var settingsButton = new Button
        {
            Content = new TextBlock
            {
                Text = "\uE713",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 19,
                FontWeight = FontWeights.Normal
            },
            Width = 42,
            Height = 42,
            Background = Brush("#EEF1F7"),
            Foreground = Brush("#172033"),
            Padding = new Thickness(0),
            Margin = new Thickness(10, 0, 0, 0),
            ToolTip = "Settings"
        };
        AutomationProperties.SetName(settingsButton, "Settings");
        Grid.SetColumn(settingsButton, 1);
        settingsButton.Click += (_, _) => ShowOptions();
        accountGrid.Children.Add(settingsButton);
        navBottom.Children.Add(accountGrid);
        navBottom.Children.Add(accountSubscription);
        // The version label doubles as the update-check button and runs UpdateAsync. Later the
        // DownloadTargetChanged handler rewrites it through ApplyChoiceTo.
        updateButton = ActionButton("Version " + CurrentVersion(), UpdateAsync);
        if (this.embedded) updateButton.Visibility = Visibility.Collapsed;
        updateButton.Background = Brushes.Transparent;
        updateButton.Foreground = Brush("#98A2B3");
        updateButton.FontSize = 11;
        updateButton.FontWeight = FontWeights.Normal;
        updateButton.Padding = new Thickness(0);
        updateButton.Margin = new Thickness(0, 11, 0, 0);
        updateButton.HorizontalAlignment = HorizontalAlignment.Right;
        updateButton.ToolTip = L.T("Rechercher une mise à jour");
        navBottom.Children.Add(updateButton);
        DockPanel.SetDock(navBottom, Dock.Bottom);
        nav.Children.Add(navBottom);

        var sidebar = new Border { Background = Brush("#172033"), Child = nav };
        DockPanel.SetDock(sidebar, Dock.Left);
        dock.Children.Add(sidebar);

        var page = new DockPanel();
        dock.Children.Add(page);

        // The minimum width is 440 in quick mode and 720 in full mode, and the resize handler
        // below never sets Width under it.
        var body = new StackPanel
        {
            MinWidth = quick ? 440 : 720,
            Margin = quick ? new Thickness(18, 18, 18, 8) : new Thickness(28, 22, 28, 10)
        };
        var bodyScroll = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // Width starts at MinWidth and then follows the viewport minus the side margins. For
        // example, a 900 px viewport in full mode gives 900 - 28 - 28 = 844. A 700 px viewport
        // gives 644, which is raised to 720, so the horizontal scrollbar appears.
        body.Width = body.MinWidth;
        bodyScroll.ScrollChanged += (_, e) =>
        {
            // Only changes in viewport width trigger a resize, so plain vertical scrolling does
            // not reset Width.
            if (e.ViewportWidthChange != 0)
                body.Width = Math.Max(body.MinWidth, bodyScroll.ViewportWidth - body.Margin.Left - body.Margin.Right);
        };
        page.Children.Add(bodyScroll);

        // Card returns the inner panel for content, and the card element is that panel's Parent,
        // which the cast into activationCard relies on.
        var activation = Card(body, quick ? L.T("1. Recevoir de l’aide") : L.T("1. Activer Remote Control"));
        activation.Children.Add(Label(quick
            ? L.T("Autorisez la réception, puis transmettez l’identifiant et le mot de passe du bloc 2.")
            : L.T("Activez votre licence ou essayez gratuitement pendant 24 h, sans compte ni carte bancaire, avec un seul PC distant.")));
        // The row has one star column for the main button, and full mode adds two Auto columns for
        // the trial and buy buttons at columns 1 and 2.
        var actionRow = new Grid { Name = "ActivationActions" };
        actionRow.ColumnDefinitions.Add(new ColumnDefinition());
        authorize = ActionButton(quick ? L.T("Autoriser la connexion") : L.T("Activer ma licence"), AuthorizeAsync);
        actionRow.Children.Add(authorize);
        if (!quick)
        {
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var trialButton = ActionButton(L.T("Essai gratuit 24 h"), StartTrialAsync);
            trialButton.Margin = new Thickness(10, 10, 0, 0);
            Grid.SetColumn(trialButton, 1);
            actionRow.Children.Add(trialButton);
            var buyButton = ActionButton(L.T("Acheter une licence"), () =>
            {
                // UseShellExecute hands the address to the shell so it opens in the default
                // handler. A completed task is returned because ActionButton takes an asynchronous
                // action.
                Process.Start(new ProcessStartInfo("https://remote-control.velrilor.com") { UseShellExecute = true });
                return Task.CompletedTask;
            });
            buyButton.Margin = new Thickness(10, 10, 0, 0);
            Grid.SetColumn(buyButton, 2);
            actionRow.Children.Add(buyButton);
        }
        activation.Children.Add(actionRow);
        activationCard = (FrameworkElement)activation.Parent;
        if (!quick)
        {
            // The activation code row exists only in full mode and starts collapsed, so in quick
            // mode activationCodeRow is never assigned here.
            activationCodeRow = CopyField(activationCode, () => activationCode.Text, L.T("Copier le code d’activation"));
            activationCodeRow.Margin = new Thickness(0, 10, 0, 0);
            activationCodeRow.Visibility = Visibility.Collapsed;
            activation.Children.Add(activationCodeRow);
        }
        // The attribution goes into the activation card in quick mode and at the bottom of the
        // body in full mode.
        var codec = new TextBlock
        {
            Text = "OpenH264 Video Codec provided by Cisco Systems, Inc.",
            FontSize = 10,
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = Brush("#667085")
        };
        status.Margin = new Thickness(0, 8, 0, 0);
        // The trigger collapses the status line while its Text is empty, so it takes no space
        // until a message is set. Assigning Style here replaces any style status had before.
        status.Style = new Style(typeof(TextBlock))
        {
            Triggers = { new Trigger { Property = TextBlock.TextProperty, Value = "", Setters = { new Setter(VisibilityProperty, Visibility.Collapsed) } } }
        };
        if (quick)
        {
            activation.Children.Add(codec);
            activation.Children.Add(status);
        }
        // controlPanels has one column in quick mode and two in full mode. The left grid gets a 14
        // px right margin only when a right column sits beside it.
        controlPanels.ColumnDefinitions.Add(new ColumnDefinition());
        if (!quick) controlPanels.ColumnDefinitions.Add(new ColumnDefinition());
        body.Children.Add(controlPanels);
        var left = new Grid { Margin = new Thickness(0, 0, quick ? 0 : 14, 0) };
        controlPanels.Children.Add(left);

        var receive = Card(left, "2. " + L.T("Autoriser la prise en main de ce PC"), out receiveHeading);
        receive.Children.Add(Label(L.T("Votre identifiant")));
        receive.Children.Add(CopyField(deviceId, () => deviceId.Text, L.T("Copier l’identifiant")));
        receive.Children.Add(Label(L.T("Mot de passe temporaire · une seule session")));
        // The cast assumes CopyField returns a Grid, and the extra Auto column becomes index 2 for
        // the regenerate button after the field and copy columns.
        var temporaryRow = (Grid)CopyField(temporary, () => temporary.Text, L.T("Copier le mot de passe"));
        temporaryRow.Name = "TemporaryPasswordRow";
        regeneratePassword = ActionButton(L.T("Générer un nouveau mot de passe"), RegenerateTemporaryAsync);
        regeneratePassword.Name = "RegenerateTemporaryPassword";
        regeneratePassword.Content = GlyphIcon("\uE72C");
        regeneratePassword.ToolTip = L.T("Générer un nouveau mot de passe");
        AutomationProperties.SetName(regeneratePassword, (string)regeneratePassword.ToolTip);
        regeneratePassword.Width = regeneratePassword.Height = 36;
        regeneratePassword.Padding = new Thickness(8);
        regeneratePassword.Margin = new Thickness(8, 0, 0, 0);
        regeneratePassword.VerticalAlignment = VerticalAlignment.Center;
        regeneratePassword.Background = Brush("#EEF1F7");
        regeneratePassword.Foreground = Brush("#172033");
        // The regenerate button starts disabled.
        regeneratePassword.IsEnabled = false;
        temporaryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(regeneratePassword, 2);
        temporaryRow.Children.Add(regeneratePassword);
        receive.Children.Add(temporaryRow);
        temporaryButton = ActionButton(L.T("Autoriser la connexion"), ToggleTemporaryAccessAsync);
        temporaryButton.Name = "ToggleTemporaryAccess";
        // The plain caption set by ActionButton is replaced with a wrapping, centred TextBlock so
        // long translated text can wrap in the narrow card instead of being cut off.
        temporaryButton.Content = new TextBlock
        {
            Text = L.T("Autoriser la connexion"),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        receive.Children.Add(temporaryButton);
        temporaryState.Text = L.T("Accès temporaire désactivé.");
        receive.Children.Add(temporaryState);
        // BuildPermanentSettings runs only in full mode, after the receive card is complete.
        if (!quick)
        {
            BuildPermanentSettings();
        }
        if (!quick)
        {
            var right = new Grid();
            Grid.SetColumn(right, 1);
            controlPanels.Children.Add(right);
            var connect = Card(right, "3. " + L.T("Prendre la main sur un PC"), out connectHeading);
            connect.Children.Add(Label(L.T("Identifiant du PC distant")));
            connect.Children.Add(targetId);
            AutomationProperties.SetName(targetId, L.T("Identifiant du PC distant"));
            // Recent identifiers are loaded once now and reloaded each time the drop-down opens,
            // so entries added during the session show up.
            targetId.DropDownOpened += (_, _) => RefreshRecentIds();
            RefreshRecentIds();
            connect.Children.Add(Label(L.T("Mot de passe du PC distant")));
            connect.Children.Add(PasswordField(targetPassword));
            connect.Children.Add(ActionButton(L.T("Se connecter au PC"), ConnectViewerAsync));
            // savedComputerPanel is added to body after controlPanels, so the list sits below both
            // cards. In the header the refresh button is docked right before the title is added,
            // so the title fills what is left.
            body.Children.Add(savedComputerPanel);
            var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var refreshComputers = new Button
            {
                Content = "\uE72C",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8),
                ToolTip = L.T("Actualiser la liste")
            };
            AutomationProperties.SetName(refreshComputers, L.T("Actualiser la liste"));
            // force: true asks for a fresh load, and the returned task is discarded so the click
            // handler does not wait for it.
            refreshComputers.Click += (_, _) => _ = RefreshComputerSlotsAsync(force: true);
            DockPanel.SetDock(refreshComputers, Dock.Right);
            headerRow.Children.Add(refreshComputers);
            headerRow.Children.Add(new TextBlock
            {
                Text = L.T("Ordinateurs enregistrés"),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            savedComputerPanel.Children.Add(headerRow);
            savedComputerPanel.Children.Add(savedComputers);
            savedComputerPanel.Children.Add(computerStatus);
            // The saved-computer slots are drawn once now, before any refresh has run.
            RenderComputerSlots();
        }
        if (!quick)
        {
            // In full mode the status line and attribution follow the saved-computer list at the
            // end of the body.
            body.Children.Add(status);
            body.Children.Add(codec);
        }

        if (!quick)
        {
            // The tray is created only for a standalone full-mode window, and it is given Close as
            // a callback.
            if (!this.embedded)
                tray = new ConsoleTray(this, Close, "VELRILOR Remote Control");
            // When startMinimized is set, ContentRendered also calls QueueCoreWorkThenLowerWindow,
            // in addition to the Loaded handler below.
            if (startMinimized) ContentRendered += (_, _) => QueueCoreWorkThenLowerWindow();
        }
        // ApplicationIdle priority delays the call until the dispatcher has finished its
        // higher-priority layout and render work after loading.
        Loaded += (_, _) => Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            QueueCoreWorkThenLowerWindow);
        Closing += (_, _) =>
        {
            // Each viewer session is disposed before the dictionary is cleared, so none is dropped
            // undisposed, and only then does StopReceiverAndExit run.
            foreach (var cleanup in viewerSessions.Values) cleanup.Dispose();
            viewerSessions.Clear();
            StopReceiverAndExit();
        };
    }
}
