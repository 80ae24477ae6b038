/*
 * Builds the saved-computer slot grid, switches the window between its licensed and unlicensed
 * layouts, runs the self-update flow, and provides small factories for buttons, labels, brushes
 * and cards. The shared busy flag is checked by slot clicks, action buttons and the update poll,
 * so only one of these runs at a time. stop.Token cancels server calls and ends the poll loop.
 * Updates go from PollUpdatesAsync or UpdateAsync, which store the result in availableUpdate,
 * through InstallAvailableUpdateAsync to InstallAvailableUpdateCoreAsync. That method checks for
 * sessions, downloads the installer, asks the server to prepare, stops hosting, starts the
 * installer and closes the window.
 */
using System.Text.Json;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Crm.RemoteControl.Client;
using Crm.RemoteControl.Video;
using Crm.RemoteControl.Windows;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace Crm.RemoteControl;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Clears and rebuilds exactly six fixed slots from computerEntries. An entry whose Slot is
    /// outside 1..6 is never shown, and when two entries share a slot only the first match is
    /// shown.
    /// </summary>
    private void RenderComputerSlots()
    {
        savedComputers.Children.Clear();
        for (int slot = 1; slot <= 6; slot++)
        {
            var pc = computerEntries.FirstOrDefault(entry => entry.Slot == slot);
            StackPanel content = new();
            content.Children.Add(new TextBlock{Text="\uE7F4",FontFamily=new FontFamily("Segoe MDL2 Assets"),FontSize=23,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,Margin=new Thickness(0,0,0,9)});
            content.Children.Add(new TextBlock{Text=pc?.Name??L.T("Emplacement libre"),FontSize=12,TextTrimming=TextTrimming.CharacterEllipsis,TextAlignment=TextAlignment.Center});
            if(pc!=null){
                // Any availability value other than the four listed shows the unknown label. The
                // dot colour is green for ready, amber for busy and grey for every other value.
                string state=pc.Availability switch{"ready"=>"Prêt","busy"=>"En cours d’utilisation","offline"=>"Hors ligne","connecting"=>"Connexion en cours",_=>"État inconnu"};
                content.Children.Add(new TextBlock{Text="● "+L.T(state),FontSize=10,TextAlignment=TextAlignment.Center,Foreground=Brush(pc.Availability=="ready"?"#15803D":pc.Availability=="busy"?"#B45309":"#64748B"),Margin=new Thickness(0,4,0,0)});
                bool knownVersion=Version.TryParse(pc.SoftwareVersion,out var recordedVersion)&&recordedVersion.Revision>=0;
                // Any difference is flagged in red, whether the remote version is older or newer
                // than this controller's.
                bool outdated=knownVersion&&recordedVersion!=Version.Parse(CurrentVersion());
                content.Children.Add(new TextBlock{Name="RemoteSoftwareVersion",Text=knownVersion?"v"+recordedVersion:L.T("Version inconnue"),FontSize=9,TextAlignment=TextAlignment.Center,Foreground=Brush(outdated?"#B91C1C":"#64748B"),Margin=new Thickness(0,2,0,0),ToolTip=L.T("Dernière version signalée")+": "+(knownVersion?recordedVersion!.ToString():L.T("Inconnue"))+"\n"+L.T("Ce contrôleur")+": "+CurrentVersion()});
                // The last-seen time is shown only when the PC is not reachable or not yet
                // connected. A null LastSeenAt shows the never-seen text instead.
                if(pc.Availability is "offline" or "unknown" or "connecting") content.Children.Add(new TextBlock{Text=pc.LastSeenAt?.ToLocalTime().ToString("g") ?? L.T("Jamais vu"),FontSize=9,TextAlignment=TextAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis});
            }
            // Empty slots are disabled and carry a null Tag. The sixth slot has no right margin so
            // the row ends flush.
            var button = new Button{Content=content,Tag=pc?.DeviceId,Height=110,Padding=new Thickness(8),Margin=new Thickness(0,0,slot==6?0:8,0),HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch,Background=pc==null?Brush("#EEF1F7"):Brushes.White,Foreground=Brush(pc==null?"#8994A6":"#172033"),BorderBrush=Brush("#DDE2EC"),BorderThickness=new Thickness(1),IsEnabled=pc!=null,ToolTip=pc==null?L.T("Enregistrez un PC depuis la session distante."):pc.Name+"\n"+pc.DeviceId+"\n"+L.T("Dernière présence")+": "+(pc.LastSeenAt?.ToLocalTime().ToString("f") ?? L.T("Inconnue"))};
            button.SetValue(AutomationProperties.NameProperty,(pc?.Name ?? (L.T("Emplacement libre")+" "+slot)));
            if(pc!=null)
            {
                // A click copies the device id into the target field and clears any old password.
                // Automatic entries connect at once, and other entries leave the user to type a
                // password.
                button.Click+=async(_,_)=>
                {
                    targetId.Text=pc.DeviceId;
                    targetPassword.Clear();
                    if(pc.Automatic)
                    {
                        // A click while another operation holds busy is dropped without any
                        // message.
                        if(busy) return;
                        busy=true;
                        try{await ConnectViewerAsync(pc);}catch(Exception x){status.Text=x.Message;}
                        finally{busy=false;}
                        return;
                    }
                    targetPassword.Focus();
                };
                var menu=new ContextMenu();
                var rename=new MenuItem{Header=L.T("Renommer")};
                rename.Click+=async(_,_)=>
                {
                    // A null name means the dialog was cancelled, so nothing is sent.
                    var name=ComputerNameDialog.Ask(this,pc.Name); if(name is null) return;
                    // The server's reply holds the updated list, which is applied directly. Rename
                    // sends deviceId, while delete sends the record Id. Failures appear in
                    // computerStatus rather than in the main status text.
                    try{var response=await crm!.PostAsync("computers/save",new{deviceId=pc.DeviceId,name},stop.Token);ApplySavedComputers(response);}
                    catch(Exception x){computerStatus.Text=x.Message;}
                };
                var delete=new MenuItem{Header=L.T("Supprimer")};
                delete.Click+=async(_,_)=>
                {
                    // Deletion goes ahead only if the user explicitly confirms with Yes.
                    if(WpfMessageBox.Show(this,L.T("Supprimer cet ordinateur de la liste partagée ?"),"VELRILOR",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
                    try{var response=await crm!.PostAsync("computers/delete",new{id=pc.Id},stop.Token);ApplySavedComputers(response);}
                    catch(Exception x){computerStatus.Text=x.Message;}
                };
                menu.Items.Add(rename);menu.Items.Add(delete);
                button.ContextMenu=menu;
            }
            savedComputers.Children.Add(button);
        }
    }
    private void SetActivated(bool value)
    {
        // show is true only for an activated, non-quick, non-trial device. In that case the
        // activation card is collapsed and the headings are numbered 1 and 2 instead of 2 and 3.
        bool show=!quick&&value&&crm?.Device?.Trial!=true;if(activationCard!=null)activationCard.Visibility=show?Visibility.Collapsed:Visibility.Visible;receiveHeading.Text=(show?"1. ":"2. ")+L.T("Autoriser la prise en main de ce PC");
        if(connectHeading!=null)connectHeading.Text=(show?"2. ":"3. ")+L.T("Prendre la main sur un PC");
        // Resizes the window only when the compact state actually changes: 640 high with a 600
        // minimum when compact, otherwise 820 high with a 680 minimum.
        if(!quick&&compactLayout!=show){compactLayout=show;windowPlacement.SetMinimumHeight(show?600:680);Height=show?640:820;windowPlacement.EnsureVisible();}
        // Deactivating revokes private-server permission and temporary access before activated is
        // cleared.
        if(!value){privateServerAllowed=false;SetTemporaryAccessState(false,false);}
        activated=value;
        if(!value){accountCompany.Text="";accountSubscription.Text="Subscription Until None";}
        refreshSettingsRights?.Invoke();
        controlPanels.IsEnabled=value;controlPanels.Opacity=value?1:.42;permanentAccess.IsEnabled=value;
        // Requires Trial to be explicitly false, so a missing device or a trial licence leaves
        // saved computers disabled.
        savedComputerPanel.IsEnabled=value&&!quick&&crm?.Device?.Trial==false;savedComputerPanel.Opacity=savedComputerPanel.IsEnabled?1:.42;
        computerStatus.Text=savedComputerPanel.IsEnabled?"":L.T("Activez une licence client pour synchroniser vos ordinateurs.");
        accountState.Text=quick?(value?L.T("Réception autorisée"):L.T("Réception inactive")):(value?$"{L.T("Licence active")}\n{L.T("PC : ")}{deviceId.Text}":L.T("Licence non activée"));
    }
    private static string CurrentVersion()=>typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
    private async Task ConfigureVideoAsync()
    {
        // Acts as a toggle: if video is on, hosting and its service are stopped before the codec
        // is disabled.
        if (CodecRuntime.IsEnabled)
        {
            await StopHostingAsync(stopService: true);
            CodecRuntime.Disable();
            status.Text = L.T("Vidéo désactivée.");
            return;
        }

        // Answering No leaves video disabled and downloads nothing.
        if (WpfMessageBox.Show(this,L.T("Activer la vidéo et télécharger séparément le codec fourni par Cisco ? Consultez ses conditions dans Licences des composants."),"OpenH264 Video Codec provided by Cisco Systems, Inc.",MessageBoxButton.YesNo)!=MessageBoxResult.Yes) return;
        await CodecRuntime.EnableAsync();
        status.Text = L.T("Vidéo activée. Vous pouvez vous connecter au CRM.");
    }
    private void ShowLicenses(Window? owner=null)
    {
        // Reads the embedded licence text and throws if the resource is missing. The text is shown
        // in a read-only modal window owned by the given window or by this one.
        using var stream=typeof(MainWindow).Assembly.GetManifestResourceStream("VELRILOR.Licenses.txt")
            ?? throw new InvalidOperationException(L.T("Licences absentes."));
        using var reader=new StreamReader(stream);var window=new Window{Title=L.T("VELRILOR — Licences"),Owner=owner??this,Width=800,Height=600};
        window.Content=new TextBox{Text=reader.ReadToEnd(),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new Thickness(20)};
        window.ShowDialog();
    }
    /// <summary>
    /// Checks for updates once a minute until stop is cancelled, and never runs when embedded. A
    /// tick is skipped while another operation is busy, while closing, or before activation with a
    /// device. Cancellation ends the loop; other errors are recorded and the loop keeps going.
    /// </summary>
    private async Task PollUpdatesAsync()
    {
        if (embedded) return;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMinutes(1),stop.Token);
                // continue waits a full minute before the next attempt.
                if (busy||closing||!activated||crm?.Device==null)continue;
                busy=true;
                try
                {
                    // Holds busy for the whole check and install, so slot connections and action
                    // buttons are refused meanwhile.
                    availableUpdate=await updates.CheckAsync(CurrentVersion(),stop.Token);
                    if (availableUpdate is not null) await InstallAvailableUpdateAsync();
                    else HideUpdateProgress();
                }finally{busy=false;}
            }
            catch (OperationCanceledException){break;}
            catch (Exception ex)
            {
                Diagnostics.Record("console.update",ex);
            }
        }
    }
    /// <summary>
    /// Check started by the user. On any failure it shows the retry message and rethrows to the
    /// caller. The finally block hides only the progress bar, so the message stays visible.
    /// </summary>
    private async Task UpdateAsync()
    {
        ShowUpdateProgress(L.T("Recherche de mise à jour…"),working:true);
        try
        {
            availableUpdate=await updates.CheckAsync(CurrentVersion(),stop.Token);
            if (availableUpdate== null){HideUpdateProgress();return;}
            await InstallAvailableUpdateAsync();
        }catch{ShowUpdateProgress(L.T("Mise à jour interrompue. Cliquez sur la version pour réessayer."),working:false);throw;}
        finally{updateProgress.Visibility=Visibility.Collapsed;}
    }
    /// <summary>
    /// Puts the same retry message and progress-bar cleanup around the install, so polled installs
    /// report failures in the same way as manual ones.
    /// </summary>
    private async Task InstallAvailableUpdateAsync()
    {
        try
        {
            await InstallAvailableUpdateCoreAsync();
        }catch{ShowUpdateProgress(L.T("Mise à jour interrompue. Cliquez sur la version pour réessayer."),working:false);throw;}
        finally{updateProgress.Visibility=Visibility.Collapsed;}
    }
    private void HideUpdateProgress()
    {
        updateCard.Visibility=Visibility.Collapsed;updateStatus.Text=string.Empty;updateStatus.Visibility=Visibility.Collapsed;updateProgress.Visibility=Visibility.Collapsed;
    }
    /// <summary>
    /// A null percent makes the bar indeterminate. working=false hides the bar but keeps the card
    /// and text visible.
    /// </summary>
    private void ShowUpdateProgress(string text,double? percent=null,bool working=true)
    {
        updateCard.Visibility=Visibility.Visible;updateStatus.Text=text;updateStatus.Visibility=Visibility.Visible;
        updateProgress.IsIndeterminate=percent is null;updateProgress.Value=percent ?? 0;
        updateProgress.Visibility=working?Visibility.Visible:Visibility.Collapsed;
    }
    /// <summary>
    /// Stops at the first unmet precondition and leaves a message: no update, no device, an open
    /// viewer window, or an active incoming session.
    /// </summary>
    private async Task InstallAvailableUpdateCoreAsync()
    {
        if(embedded)throw new InvalidOperationException("Update this component through Codex Settings.");
        if(availableUpdate==null)return;
        ShowUpdateProgress($"{L.T("Mise à jour disponible")} · {availableUpdate.Version}");
        // Yields at background priority so the update-available text is drawn before the server
        // call.
        await Dispatcher.Yield(DispatcherPriority.Background);
        if(crm?.Device==null){ShowUpdateProgress(L.T("Activez la connexion avant d’installer la mise à jour."),working:false);return;}
        if(WpfApplication.Current.Windows.OfType<ViewerWindow>().Any()){ShowUpdateProgress(L.T("Mise à jour disponible. Fermez les sessions distantes pour l’installer."),working:false);return;} 
        ShowUpdateProgress(L.T("Préparation de la mise à jour…"),working:true);
        // The server's state is asked as well, because an incoming session does not open a
        // ViewerWindow here.
        var state=await crm.PostAsync("state",new{},stop.Token);
        if(state.GetProperty("sessionActive").GetBoolean()){ShowUpdateProgress(L.T("Mise à jour disponible. Fermez les sessions distantes pour l’installer."),working:false);return;}
        int lastPercent=-1;
        var path=await updates.DownloadAsync(availableUpdate,stop.Token,received=>
        {
            // Turns bytes into a whole percent: 52,428,800 received of 104,857,600 gives 50. A
            // repeated percent is skipped, so the UI is redrawn at most once per percent.
            int percent=(int)(received*100/availableUpdate.SizeBytes);
            if(percent==lastPercent)return;
            lastPercent=percent;
            // At 100 the text changes to verifying and the bar becomes indeterminate.
            ShowUpdateProgress(percent==100?L.T("Vérification du téléchargement…"):$"{L.T("Téléchargement…")} {percent}%",percent==100?null:percent);
        });
        // The handle from OpenVerified stays in scope until the method returns, across prepare,
        // stopping hosting and starting the installer.
        using var verified=SoftwareUpdates.OpenVerified(path,availableUpdate);
        var prepared=await crm.PostAsync("updates/prepare",new{version=availableUpdate.Version},stop.Token);
        // The server can refuse to prepare, and in that case nothing is installed.
        if(!prepared.GetProperty("ready").GetBoolean()){ShowUpdateProgress(L.T("Mise à jour disponible. Fermez les sessions distantes pour l’installer."),working:false);return;}
        ShowUpdateProgress(L.T("Installation de la mise à jour…"),working:true);
        // Hosting and its service are stopped before the installer is started.
        await StopHostingAsync(stopService: true);
        // Quick mode starts the portable launcher with this executable's path. Otherwise the
        // downloaded installer runs silently with no restart.
        var process=quick
            ? PortableUpdate.Launcher(path,Environment.ProcessPath!,availableUpdate)
            : new ProcessStartInfo(path){UseShellExecute=true,Arguments="/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /AUTOUPDATE=1"};
        Process.Start(process);
        tray?.AllowShutdown();
        Close();
    }
    /// <summary>
    /// Every action button shares the busy flag and is disabled while its action runs. Cancellation
    /// shows a generic message and is not recorded; other errors are recorded and their message is
    /// shown.
    /// </summary>
    private Button ActionButton(string text,Func<Task> action)
    {
        Button? button=null;
        button=new Button
        {
            Content=text,
            Padding=new Thickness(12,9,12,9),
            Margin=new Thickness(0,10,0,0),
            Background=Brush("#5B5BD6"),
            Foreground=Brushes.White,
            BorderThickness=new Thickness(0)
        };
        button.Click+=async(_,_)=>
        {
            if(busy) return;
            busy=true;
            button.IsEnabled=false;
            try{await action();}
            catch(Exception x)
            {
                if(x is not OperationCanceledException)
                    Diagnostics.Record("console.action",x);
                status.Text=x is OperationCanceledException
                    ? L.T("Opération annulée ou expirée.")
                    : x.Message;
            }
            finally{busy=false;button.IsEnabled=true;SetTemporaryAccessState(temporaryAccessAllowed,temporarySessionActive);}
        };
        return button;
    }
    private static TextBlock Label(string text)=>new(){Text=text,Margin=new Thickness(0,12,0,6),Foreground=Brush("#667085"),TextWrapping=TextWrapping.Wrap};
    /// <summary>
    /// Parses colour strings such as "#5B5BD6". A string it cannot parse throws.
    /// </summary>
    private static SolidColorBrush Brush(string value)=>(SolidColorBrush)new BrushConverter().ConvertFromString(value)!;
    private static StackPanel Card(Panel parent,string title)=>Card(parent,title,out _);
    /// <summary>
    /// Wraps a heading and a new StackPanel in a rounded bordered card added to parent. It returns
    /// the inner panel for the caller's content and the heading so its text can be changed later.
    /// </summary>
    private static StackPanel Card(Panel parent,string title,out TextBlock heading)
    {
        heading=new TextBlock{Text=title,FontSize=17,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap};
        var panel=new StackPanel();panel.Children.Add(heading);
        parent.Children.Add(new Border{Background=Brushes.White,BorderBrush=Brush("#DDE2EC"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=new Thickness(20),Margin=new Thickness(0,0,0,18),Child=panel});
        return panel;
    }
    /// <summary>
    /// Opens settings as a modal window built from BuildSettingsContent.
    /// </summary>
    private void ShowOptions()
    {
        var content=BuildSettingsContent();
        var window=new Window
        {
            Title=L.T("Paramètres Remote Control"),
            Owner=this,
            Width=720,
            Height=790,
            MinWidth=640,
            MinHeight=500,
            Background=Background,
            Foreground=Foreground,
            FontFamily=FontFamily,
            FontSize=14,
            WindowStartupLocation=WindowStartupLocation.CenterOwner,
            Content=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}
        };
        UiTheme.Apply(window);
        window.Closed+=(_,_)=>
        {
            // Detaches the shared permanentAccess control so it can be placed in a new parent next
            // time, since a WPF element can have only one logical parent. It also drops the
            // callback so SetActivated stops refreshing a closed window.
            content.Children.Remove(permanentAccess);
            refreshSettingsRights=null;
        };
        window.ShowDialog();
    }
}
