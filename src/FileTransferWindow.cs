/*
 * Shows a two-pane file browser, this PC on the left and the remote computer on the right, and
 * copies selections between them over a FileSession. Each Pane lists folders page by page through
 * its own FileEndpoint. Start hands a selection and the destination folder to
 * FileTransferMonitor.RunAsync, feeds progress into the bar, then refreshes both panes. The
 * buttons and Ctrl+C/Ctrl+V both lead to Start. Cancellation is layered: lifetime follows the
 * session token and the window, and each transfer and every pane listing hangs off lifetime, so
 * ending the session or closing the window stops them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Crm.RemoteControl.Files;
using Crm.RemoteControl.Windows;

namespace Crm.RemoteControl;

public sealed class FileTransferWindow : Window
{
    private readonly FileSession session;
    private readonly Pane local, remote;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly ProgressBar progress = new() { Height = 8, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 10, 0, 0) };
    private readonly Button send, receive, cancel;
    /// <summary>
    /// Non-null exactly while a transfer runs; Start uses it as the busy flag, and the Cancel
    /// button cancels it.
    /// </summary>
    private CancellationTokenSource? transfer;
    /// <summary>
    /// Linked to the session token and cancelled on Closing, so it ends with either; the panes and
    /// each transfer take their tokens from it.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// The last in-window Ctrl+C, holding the pane it came from and its paths, so a paste can start
    /// from either pane.
    /// </summary>
    private (Pane Source, string[] Paths)? copied;
    /// <summary>
    /// Clipboard sequence number read right after that copy. If it still matches at paste time,
    /// nothing has written the clipboard since, and copied is used instead of the Windows file
    /// list.
    /// </summary>
    private uint copiedSequence;

    public FileTransferWindow(FileSession session, string remoteName, SessionClipboard? clipboard = null)
    {
        UiTheme.Apply(this);
        this.session = session;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
        Title = L.T("Transfert de fichiers") + " — " + remoteName;
        Width = 1120; Height = 700; MinWidth = 900; MinHeight = 500;
        Background = new SolidColorBrush(Color.FromRgb(244, 246, 250));
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(20), Background = Background };
        Content = root;

        send = Button(L.T("Envoyer →"), () => Start(local, remote));
        receive = Button(L.T("← Recevoir"), () => Start(remote, local));
        cancel = Button(L.T("Annuler"), () => { transfer?.Cancel(); return Task.CompletedTask; });
        cancel.IsEnabled = false;
        var footer = new StackPanel();
        footer.Children.Add(progress);
        footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        actions.Children.Add(send); actions.Children.Add(receive); actions.Children.Add(cancel);
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(grid);
        // The local pane talks through session.LocalCall and the remote one through session.Call;
        // both report errors through the window's Report and stop with lifetime.
        local = new Pane(L.T("Ce PC"), new(session.LocalCall), Report, lifetime.Token);
        remote = new Pane(remoteName, new(session.Call), Report, lifetime.Token);
        grid.Children.Add(local.Root);
        Grid.SetColumn(remote.Root, 2); grid.Children.Add(remote.Root);
        foreach (var pane in new[] { local, remote })
            pane.List.PreviewKeyDown += async (_, e) =>
            {
                // Only Ctrl+C and Ctrl+V are handled; every other key, and C or V without Ctrl,
                // reaches the grid unchanged.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
                if (e.Key == Key.C)
                {
                    e.Handled = true;
                    var paths = pane.Selected();
                    if (paths.Length == 0) return;
                    try
                    {
                        // Local paths go onto the Windows clipboard as a file drop list, so other
                        // programs can paste them. Remote paths go through the session clipboard
                        // when one was given, and are otherwise only remembered in copied.
                        if (pane == local)
                        { var files = new System.Collections.Specialized.StringCollection(); files.AddRange(paths); Clipboard.SetFileDropList(files); }
                        else if (clipboard != null) await clipboard.CopyRemoteSelectionAsync(paths);
                        // The sequence number is read after the clipboard write above, so that
                        // write does not count as a later change and spoil the paste.
                        copied = (pane, paths); copiedSequence = VirtualFileClipboard.GetClipboardSequenceNumber();
                        status.Text = L.T("Sélection copiée. Choisissez le dossier de destination et collez.");
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException or TimeoutException
                        or HttpRequestException or WebSocketException or ExternalException) { Report(L.T("Le transfert a échoué. Vérifiez les fichiers, l’espace disponible et réessayez.")); }
                }
                if (e.Key == Key.V)
                {
                    e.Handled = true;
                    // Example: Ctrl+C in the remote pane, then Ctrl+V in the local pane with the
                    // sequence unchanged, starts remote→local with the remembered paths. If
                    // another program copied in between, the sequence differs, and any file drop
                    // list on the clipboard is sent from the local side into this pane's folder.
                    if (copied is { } value && copiedSequence == VirtualFileClipboard.GetClipboardSequenceNumber()) await Start(value.Source, pane, value.Paths);
                    else try { if (Clipboard.ContainsFileDropList()) await Start(local, pane, Clipboard.GetFileDropList().Cast<string>().ToArray()); } catch (ExternalException) { Report(L.T("Le presse-papiers est occupé. Réessayez de copier.")); }
                }
            };
        Loaded += async (_, _) => { await local.Initial(); await remote.Initial(); };
        // Closing stops any transfer and any pending listing, because both take their tokens from
        // lifetime.
        Closing += (_, _) => { transfer?.Cancel(); lifetime.Cancel(); };
        session.Status += SessionStatus;
        // Unsubscribes and releases lifetime's link to the session token, so the session, which
        // can outlive this window, stops holding and calling into it.
        Closed += (_, _) => { session.Status -= SessionStatus; lifetime.Dispose(); };
        status.Text = L.T("Les fichiers existants sont conservés ; les copies reçoivent un nouveau nom.");
    }
    /// <summary>
    /// Posts through the dispatcher, so Status may be raised from any thread without touching the
    /// TextBlock off the UI thread.
    /// </summary>
    private void SessionStatus(string message) => Dispatcher.BeginInvoke(() => Report(message), System.Windows.Threading.DispatcherPriority.Normal);
    private void Report(string message) => status.Text = message;
    private async Task Start(Pane source, Pane destination, string[]? selected = null)
    {
        // A paste passes an explicit selection; the buttons pass none and use the source pane's
        // grid selection.
        var paths = selected ?? source.Selected();
        // Only one transfer runs at a time; a second Send, Receive or paste while one is active is
        // ignored, as is an empty selection or a destination pane with no folder open (above a root).
        if (paths.Length == 0 || transfer != null || destination.Path.Length == 0) return;
        // Linked to lifetime, so Cancel, closing the window or the session ending all stop this
        // transfer; it is disposed when Start returns.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        transfer = operation;
        // Send and Receive stay disabled until the finally block. That block also clears transfer,
        // so the next Start can run even after a failure.
        send.IsEnabled = receive.IsEnabled = false; cancel.IsEnabled = true; progress.Value = 0;
        try
        {
            // RunAsync returns the summary shown in the status line. Both panes are then reloaded,
            // destination first, so new copies and changes at the source appear.
            status.Text = await FileTransferMonitor.RunAsync(source.Endpoint, destination.Endpoint, paths, destination.Path, ShowProgress, operation.Token);
            await destination.Navigate(destination.Path); await source.Navigate(source.Path);
        }
        catch (OperationCanceledException) { Report(L.T("Transfert annulé.")); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException
            or InvalidDataException or UnauthorizedAccessException or ArgumentException
            or HttpRequestException or WebSocketException or TimeoutException) { Report(L.T("Le transfert a échoué. Vérifiez les fichiers, l’espace disponible et réessayez.")); }
        finally { send.IsEnabled = receive.IsEnabled = true; cancel.IsEnabled = false; transfer = null; }
    }
    private static Button Button(string text, Func<Task> action)
    { var b = new Button { Content = text, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 8, 0) }; b.Click += async (_, _) => await action(); return b; }
    /// <summary>
    /// Binary units with one decimal in the current culture: 1536 gives 1.5 KB and 1048576 gives
    /// 1.0 MB; below 1024 the exact byte count is shown.
    /// </summary>
    private static string Size(long size) => size < 1024 ? $"{size} B" : size < 1048576 ? $"{size / 1024.0:0.0} KB" : size < 1073741824 ? $"{size / 1048576.0:0.0} MB" : $"{size / 1073741824.0:0.0} GB";
    /// <summary>
    /// A zero Total sets the bar to 0 rather than dividing by zero; otherwise 50 of 200 bytes shows
    /// 25%.
    /// </summary>
    private void ShowProgress(FileProgress p) { progress.Value = p.Total == 0 ? 0 : 100.0 * p.Bytes / p.Total; status.Text = p.Name + " — " + Size(p.Bytes) + " / " + Size(p.Total); }
    /// <summary>
    /// One side of the window: a header, an address bar with Parent and Refresh, and a grid of the
    /// current folder's entries, all reached through one FileEndpoint.
    /// </summary>
    private sealed class Pane
    {
        public readonly DockPanel Root = new();
        public readonly DataGrid List = new() { AutoGenerateColumns = false, CanUserResizeColumns = false, CanUserResizeRows = false, CanUserReorderColumns = false, SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.None, GridLinesVisibility = DataGridGridLinesVisibility.None, Background = Brushes.White, BorderThickness = new Thickness(0) };
        public readonly FileEndpoint Endpoint;
        private readonly TextBox address = new() { Margin = new Thickness(0, 0, 0, 6), Background = Brushes.White, Foreground = UiTheme.Ink, BorderBrush = UiTheme.Line };
        private readonly Action<string> report; private readonly CancellationToken cancellation;
        /// <summary>
        /// Bumped by each Navigate. A listing whose number is no longer current is dropped, so only
        /// the latest navigation fills the grid.
        /// </summary>
        private int generation;
        /// <summary>
        /// The folder currently shown. It is empty before the first listing and at the level above
        /// any root, where Start refuses to send.
        /// </summary>
        public string Path { get; private set; } = "";
        public string[] Selected() => List.SelectedItems.Cast<Row>().Select(r => r.Entry.Path).ToArray();
        public Pane(string name, FileEndpoint endpoint, Action<string> report, CancellationToken cancellation)
        {
            UiTheme.ConfigureList(List);
            Endpoint = endpoint; this.report = report; this.cancellation = cancellation;
            Root.Background = Brushes.White; Root.Margin = new Thickness(8); Root.LastChildFill = true;
            Root.Children.Add(UiTheme.SectionHeader(name));
            // Example: C:\Users\ trims to C:\Users and goes to C:\. From C:\, GetDirectoryName
            // returns null, so the pane goes to the empty path, the top listing.
            var parent = Button(L.T("Dossier parent"), () => Navigate(System.IO.Path.GetDirectoryName(System.IO.Path.TrimEndingDirectorySeparator(Path)) ?? ""));
            var refresh = Button(L.T("Actualiser"), () => Navigate(Path));
            var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(address, Dock.Left); bar.Children.Add(address); DockPanel.SetDock(refresh, Dock.Right); DockPanel.SetDock(parent, Dock.Right);
            parent.Margin = refresh.Margin = new Thickness(4, 0, 0, 0); bar.Children.Add(refresh); bar.Children.Add(parent);
            DockPanel.SetDock(bar, Dock.Top); Root.Children.Add(bar);
            var selection = new Style(typeof(DataGridCell));
            selection.Setters.Add(new Setter(BackgroundProperty, UiTheme.Blue));
            selection.Setters.Add(new Setter(ForegroundProperty, Brushes.White));
            selection.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
            List.CellStyle = selection;
            List.Columns.Add(new DataGridTextColumn { Header = L.T("Nom"), Binding = new System.Windows.Data.Binding(nameof(Row.Name)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            List.Columns.Add(new DataGridTextColumn { Header = L.T("Taille"), Binding = new System.Windows.Data.Binding(nameof(Row.Size)), Width = 90 });
            List.Columns.Add(new DataGridTextColumn { Header = L.T("Modifié"), Binding = new System.Windows.Data.Binding(nameof(Row.Modified)), Width = 130 });
            // Double-click opens folders only; a file row does nothing.
            List.MouseDoubleClick += async (_, _) => { if (List.SelectedItem is Row { Entry.Directory: true } row) await Navigate(row.Entry.Path); };
            // Enter goes to the typed path. If the listing fails, Path keeps its old value while
            // the box still shows the typed text.
            address.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Navigate(address.Text); };
            Root.Children.Add(List);
        }
        public async Task Initial()
        {
            // Asks for a listing with no path first and opens the folder named in the answer,
            // falling back to the empty path when the answer names none.
            try { var root=await Endpoint.Invoke(new("", "list"), cancellation); await Navigate(root.Path??""); }
            catch(Exception ex) when(IsFileFailure(ex)) { report(L.T("Accès aux fichiers refusé.")); }
        }
        public async Task Navigate(string path)
        {
            // The grid is disabled while the listing loads. The finally block re-enables it only
            // if no newer Navigate has started, leaving that to the newer call.
            int request = ++generation; List.IsEnabled = false;
            try
            {
                var rows = new List<Row>(); int total;
                do
                {
                    // Lists page by page, passing the count of rows gathered so far as the last
                    // argument, until an answer's Total is zero.
                    var answer = await Endpoint.Invoke(new FileCommand("", "list", path, null, null, 0, rows.Count), cancellation);
                    // A newer navigation began during the await, so this one stops without
                    // touching Path or the grid.
                    if (request != generation) return;
                    rows.AddRange((answer.Entries ?? []).Select(e => new Row(e))); total = answer.Total;
                    // Past 100000 rows the listing is abandoned; the IOException is caught below
                    // and reported as a folder that cannot be opened.
                    if (rows.Count > 100000) throw new IOException("Folder too large.");
                } while(total > 0);
                // Path, the address box and the rows change together, only after every page has
                // arrived.
                Path = path; address.Text = path; List.ItemsSource = rows;
            }
            catch(Exception ex) when (IsFileFailure(ex)) { report(L.T("Impossible d’ouvrir ce dossier.")); }
            finally { if (request == generation) List.IsEnabled = true; }
        }
        /// <summary>
        /// Includes OperationCanceledException, so closing the window during a listing ends in a
        /// report instead of an unhandled exception.
        /// </summary>
        private static bool IsFileFailure(Exception error) => error is IOException or InvalidDataException or UnauthorizedAccessException
            or ArgumentException or OperationCanceledException or ObjectDisposedException or HttpRequestException or WebSocketException or TimeoutException;
        /// <summary>
        /// Display wrapper: folders get an icon and a blank size. Modified is read as UTC ticks and
        /// shown in local time, and is blank when zero.
        /// </summary>
        private sealed record Row(FileEntry Entry) { public string Name => (Entry.Directory ? "📁 " : "") + Entry.Name; public string Size => Entry.Directory ? "" : FileTransferWindow.Size(Entry.Length); public string Modified => Entry.Modified == 0 ? "" : new DateTime(Entry.Modified, DateTimeKind.Utc).ToLocalTime().ToString("g"); }
    }
}
