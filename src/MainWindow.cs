/*
 * Handles licence activation for this PC and the local assistant connector. The activation card,
 * the temporary activation QR dialog, the activation dialog and bundled activation all work on
 * shared state: the `crm` client and its `Device` identity, `licenceDetails`, the `activated` flag
 * and `receiving`. Each activation path saves the identity through `IdentityStore` before it
 * replaces `crm`, then runs `CompleteActivationAsync` or `SetActivated`, and finally
 * `refreshSettingsRights`. Assistant tool calls arrive on the connector's own threads and are
 * moved onto the UI dispatcher. There they list sessions or computers, open viewers, or are
 * forwarded to an open `ViewerWindow`.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Net.WebSockets;
using Crm.RemoteControl.Client;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Text;
using Crm.RemoteControl.Assistant;
using System.Windows.Media.Imaging;
using ICSharpCode.SharpZipLib.Zip;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Crm.Connect.RemoteControl;
using Crm.RemoteControl.Windows;

namespace Crm.RemoteControl;

public sealed partial class MainWindow : Window
{
	/// <summary>
	/// Licence JSON that the activation card reads for `holderName` and `validUntil`. Revocation
	/// and bundled activation reset it to null.
	/// </summary>
	JsonElement? licenceDetails;
	AssistantServer? assistantServer;
	string? assistantToken;
	/// <summary>
	/// Lets only one assistant `connect` call run at a time, so two concurrent requests cannot both
	/// pass the `busy` check and open viewers together.
	/// </summary>
	readonly SemaphoreSlim assistantConnect=new(1,1);
	readonly bool quick;
	readonly bool embedded;
	readonly WindowWorkArea windowPlacement;
	FrameworkElement? activationCard;
	readonly TextBlock receiveHeading;
	readonly TextBlock connectHeading;
	bool compactLayout;
	FrameworkElement? activationCodeRow;
	readonly TextBox activationCode=new(){IsReadOnly=true,FontFamily=new FontFamily("Consolas"),FontSize=18};
	readonly TextBox origin=new(){Text=ManagedPlatform.Origin};
	readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap};
	readonly TextBlock deviceId=new(){Text="—",FontSize=22,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center};
	readonly TextBox temporary=new(){Text="—",IsReadOnly=true,FontFamily=new FontFamily("Consolas"),FontSize=16};
	readonly ComboBox targetId=new(){IsEditable=true,MinHeight=36,Padding=new Thickness(8)};
	readonly RecentComputerHistory recentComputerHistory=new();
	readonly PasswordBox targetPassword=new();
	readonly ListBox passwords=new(){MinHeight=90};
	readonly StackPanel permanentAccess=new();
	readonly StackPanel savedComputerPanel=new(){Margin=new Thickness(0,0,0,18)};
	readonly UniformGrid savedComputers=new(){Columns=6};
	SavedComputer[] computerEntries=Array.Empty<SavedComputer>();
	readonly TextBlock computerStatus=new(){FontSize=12,Margin=new Thickness(0,8,0,0),TextWrapping=TextWrapping.Wrap};
	DateTime nextComputerRefresh;
	readonly CancellationTokenSource stop=new();
	CrmClient? crm;
	CancellationTokenSource? hostStop;
	Task? hosting;
	/// <summary>
	/// Shared guard. While it is set, the assistant toggle reverts its click and assistant
	/// `connect` calls are refused.
	/// </summary>
	bool busy;
	bool receiving;
	bool closing;
	readonly ConsoleTray tray;
	readonly Button authorize;
	readonly Button temporaryButton;
	readonly Button regeneratePassword;
		bool temporaryAccessAllowed;
	bool temporarySessionActive;
	readonly TextBlock temporaryState=new(){FontSize=12,Margin=new Thickness(0,8,0,0),TextWrapping=TextWrapping.Wrap};
	readonly SoftwareUpdates updates=new();
	UpdateManifest? availableUpdate;
	readonly Button updateButton;
	readonly TextBlock updateStatus=new(){FontSize=11,Foreground=Brush("#AAB7CA"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,6)};
	readonly ProgressBar updateProgress=new(){Height=4,Maximum=100,Visibility=Visibility.Collapsed};
	readonly Border updateCard=new(){Background=Brush("#243049"),CornerRadius=new CornerRadius(10),Padding=new Thickness(12),Margin=new Thickness(0,0,0,14),Visibility=Visibility.Collapsed};
	readonly Grid controlPanels=new();
	readonly TextBlock accountCompany=new(){Foreground=Brushes.White,FontWeight=FontWeights.SemiBold,TextTrimming=TextTrimming.CharacterEllipsis};
	readonly TextBlock accountSubscription=new(){Foreground=Brush("#AAB7CA"),FontSize=11,Margin=new Thickness(0,8,0,0)};
	readonly TextBlock accountState=new(){Foreground=Brush("#AAB7CA"),FontSize=12,TextWrapping=TextWrapping.Wrap};
	bool activated;
	readonly TransientConnection stateConnection=new();
	bool stateConnectionWarning;
	readonly Dictionary<string,ViewerSessionCleanup> viewerSessions=new();
	bool privateServerAllowed;
	/// <summary>
	/// Optional callback run after any change in activation state. It is null until set elsewhere,
	/// so every call uses `?.`.
	/// </summary>
	Action? refreshSettingsRights;

/// <summary>
/// Builds the Activation card and returns a refresher. The caller runs the refresher to bring
/// button visibility and the details text in line with the current `activated`, `crm` and
/// `licenceDetails`.
/// </summary>
Action BuildActivationSettings(StackPanel panel)
{
	var section=Card(panel,L.T("Activation"));
	var details=new TextBlock{Name="ActivationDetails",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)};
	section.Children.Add(details);
	var notice=SettingsNotice();
	var actions=new WrapPanel();
	var activate=SettingsButton(L.T("Activer ma licence"),ActivateLicenseAsync,notice);
	var activationQr=SettingsButton(L.T("QR code d’activation temporaire"),()=>ShowActivationQrAsync(Window.GetWindow(section)??this),notice);
	activationQr.Name="ActivationQr";
	var revoke=SettingsButton(L.T("Déconnecter ce PC"),async()=>
	{
		if(MessageBox.Show(Window.GetWindow(section)??this,L.T("Révoquer l’activation de ce PC ? Ses sessions seront fermées. Les autres appareils conservent leur activation."),L.T("Activation"),MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
		// The server revocation comes first. If the post throws, nothing local is stopped or
		// cleared, and the notice shows the error.
		RequireDevice();await crm!.PostAsync("activation/revoke",new{},stop.Token);await StopHostingAsync(true);
		// The client is disposed and nulled, so later code that needs a device finds no client
		// until a new activation.
		IdentityStore.Clear();crm!.Dispose();crm=null;licenceDetails=null;privateServerAllowed=false;
		deviceId.Text="—";temporary.Text="—";passwords.Items.Clear();computerEntries=Array.Empty<SavedComputer>();
		SetActivated(false);refreshSettingsRights?.Invoke();
		notice.Text=L.T("Activation révoquée pour ce PC.");
	},notice);
	revoke.Name="RevokeThisActivation";
	foreach(var button in new[]{activate,activationQr,revoke}){button.Margin=new(0,0,8,8);actions.Children.Add(button);}
	section.Children.Add(actions);section.Children.Add(notice);
	return()=>
	{
		// The pattern match is false when `crm` or its `Device` is null. Only a non-trial device
		// counts as manageable.
		var manageable=activated&&crm?.Device is{Trial:false};
		activate.Visibility=Visibility.Visible;
		activate.Content=manageable?L.T("Options d’activation"):L.T("Activer ma licence");
		activationQr.Visibility=manageable?Visibility.Visible:Visibility.Collapsed;
		revoke.Visibility=activated?Visibility.Visible:Visibility.Collapsed;
		// `holder` falls back to an empty string when no licence JSON is loaded, the property is
		// missing, or its value is null. In that case the generic "Licence active" line is shown
		// instead.
		var holder=licenceDetails is {} current&&current.TryGetProperty("holderName",out var name)?name.GetString()??"":"";
		var licence=crm?.Device?.LicenseId??"—";
		details.Text=activated
			?(string.IsNullOrWhiteSpace(holder)?L.T("Licence active"):holder)+"\n"+L.T("Numéro de licence : ")+licence+"\n"+L.T("Cet ordinateur : ")+Environment.MachineName+" ("+deviceId.Text+")"
			:L.T("Licence non activée");
		// `validUntil` is used only when it is numeric. It is read as Unix seconds and shown in
		// the local short date-time pattern "g".
		if(activated&&licenceDetails is {} loaded&&loaded.TryGetProperty("validUntil",out var validUntil)&&validUntil.ValueKind==JsonValueKind.Number)
			details.Text+=L.T("\nJusqu’au ")+DateTimeOffset.FromUnixTimeSeconds(validUntil.GetInt64()).ToLocalTime().ToString("g");
	};
}
/// <summary>
/// Asks the server for a one-device activation allowance, then draws the returned QR matrix
/// (strings of '0' and '1') as a bitmap in a modal dialog. The dialog shows a live countdown and a
/// button to copy the link.
/// </summary>
async Task ShowActivationQrAsync(Window owner)
{
	RequireDevice();
	var response=await crm!.PostAsync("activation/allowance",new{},stop.Token);
	// The parsed token is discarded. The call only checks the link, and it throws for an invalid
	// one, as the try/catch in the activation dialog relies on.
	var link=response.GetProperty("url").GetString()!;ActivationLink.Token(link);
	var expires=response.GetProperty("expiresAt").GetInt64();
	var rows=response.GetProperty("matrix").EnumerateArray().Select(x=>x.GetString()!).ToArray();
	// The 21 to 177 range matches the smallest and largest standard QR symbol sizes. Every row
	// must be as long as the row count, so the matrix is square.
	if(rows.Length<21||rows.Length>177||rows.Any(row=>row.Length!=rows.Length))throw new InvalidOperationException("Invalid QR response.");
	// Each module becomes 6×6 pixels, with a 4-module quiet zone on every side. For example, 21
	// rows give (21+8)*6 = 174 pixels square.
	const int scale=6;var size=(rows.Length+8)*scale;
		// One byte per Gray8 pixel, all set to white (255) before the dark modules are painted.
		var pixels=Enumerable.Repeat((byte)255,size*size).ToArray();
	for(var y=0;y<rows.Length;y++)for(var x=0;x<rows.Length;x++)
			if(rows[y][x]=='1')for(var dy=0;dy<scale;dy++)for(var dx=0;dx<scale;dx++)pixels[((y+4)*scale+dy)*size+(x+4)*scale+dx]=0;
	// The stride equals `size` because each Gray8 pixel takes one byte.
	var image=new Image{Width=300,Height=300,Source=BitmapSource.Create(size,size,96,96,PixelFormats.Gray8,null,pixels,size)};
	// Nearest-neighbour scaling keeps module edges sharp when the bitmap is stretched to 300
	// units.
	RenderOptions.SetBitmapScalingMode(image,BitmapScalingMode.NearestNeighbor);
	var panel=new StackPanel{Margin=new Thickness(22)};
	panel.Children.Add(Label(L.T("Valable 10 minutes pour un seul appareil. Scannez avec Android ou collez le lien dans Windows.")));
	panel.Children.Add(image);
	var remaining=SettingsNotice();
	panel.Children.Add(remaining);
	var copy=new Button{Content=L.T("Copier le lien d’activation"),Margin=new Thickness(0,12,0,0),Padding=new Thickness(12)};
	panel.Children.Add(copy);
	var dialog=new Window{Owner=owner,Title=L.T("QR code d’activation temporaire"),Width=420,SizeToContent=SizeToContent.Height,Content=panel,WindowStartupLocation=WindowStartupLocation.CenterOwner,ShowInTaskbar=false,ResizeMode=ResizeMode.NoResize};
	UiTheme.Apply(dialog);
	var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
	// Computes the seconds left from the server's `expiresAt`. For example, 125 seconds left shows
	// "2:05". At zero or below it shows the expired message and stops the timer.
	void Tick(object? _,EventArgs _2)
	{
		var left=expires-DateTimeOffset.Now.ToUnixTimeSeconds();
		remaining.Text=left<=0?L.T("Ce QR code a expiré. Fermez la fenêtre puis recommencez."):string.Format(L.T("Expire dans {0}:{1:00}"),left/60,left%60);
		if(left<=0)timer.Stop();
	}
	copy.Click+=(_,_)=>ClipboardText.Set(link);
	// One immediate tick fills in the text before the first second passes. Closing the dialog
	// stops the timer so it no longer updates a closed window.
	timer.Tick+=Tick;dialog.Closed+=(_,_)=>timer.Stop();Tick(null,EventArgs.Empty);timer.Start();
	dialog.ShowDialog();
}
/// <summary>
/// Shows a dialog with three routes: browser pairing, a manual code to copy, or a pasted temporary
/// link. Only the link route is completed here, by redeeming the token directly against the
/// configured origin.
/// </summary>
async Task ActivateLicenseAsync()
{
	var panel=new StackPanel{Margin=new Thickness(22)};
	string? selectedLink=null;
	bool useBrowser=false,useManual=false;
	// Uses the active window as owner when there is one, so the dialog opens over the settings
	// window rather than always over the main window.
	var dialog=new Window{Owner=Application.Current.Windows.OfType<Window>().FirstOrDefault(x=>x.IsActive)??this,Title=L.T("Activer ma licence"),Width=580,SizeToContent=SizeToContent.Height,Content=panel,WindowStartupLocation=WindowStartupLocation.CenterOwner,ShowInTaskbar=false};
	UiTheme.Apply(dialog);
	var browser=new Button{Content=L.T("Activer avec mon compte client"),Padding=new Thickness(12),Margin=new(0,0,0,16)};
	browser.Click+=(_,_)=>{useBrowser=true;dialog.DialogResult=true;};
	panel.Children.Add(browser);
	var manual=new Button{Name="ManualActivation",Content=L.T("Obtenir un code d’activation à copier"),Padding=new Thickness(12),Margin=new(0,0,0,16)};
	manual.Click+=(_,_)=>{useManual=true;dialog.DialogResult=true;};
	panel.Children.Add(manual);
	panel.Children.Add(Label(L.T("Collez le lien d’activation temporaire")));
	var link=new TextBox{MaxLength=512};
	panel.Children.Add(link);
	var linkNotice=SettingsNotice();
	panel.Children.Add(linkNotice);
	var activate=new Button{Content=L.T("Activer avec ce lien"),Padding=new Thickness(12),Margin=new(0,12,0,0)};
	activate.Click+=(_,_)=>
	{
		// The link is checked before the dialog closes. An invalid link leaves the dialog open
		// with a notice.
		try{ActivationLink.Token(link.Text);selectedLink=link.Text;dialog.DialogResult=true;}
		catch(Exception){linkNotice.Text=L.T("Lien d’activation invalide.");}
	};
	panel.Children.Add(activate);
	// Cancelling returns without side effects. Otherwise the pasted text is cleared from the box.
	if(dialog.ShowDialog()!=true)return;link.Clear();
	if(useBrowser||useManual)
	{
		// `true` selects browser pairing and `false` the manual code.
		await PairAsync(useBrowser);
		return;
	}
	var activationToken=ActivationLink.Token(selectedLink!);selectedLink=null;
	// Redemption is allowed only when the origin's host passes `ManagedPlatform.IsHost`.
	if(!ManagedPlatform.IsHost(new Uri(origin.Text).Host))throw new InvalidOperationException(L.T("Utilisez ce lien avec le service VELRILOR."));
	using var client=new CrmClient(origin.Text);
	// 32 random bytes become 64 lowercase hex characters, sent as the device's local secret.
	var localSecret=Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
	var request=new{code=activationToken,name=Environment.MachineName,platform="installed",localSecret};
	JsonElement response;
	// A transient failure gets exactly one retry, and not while the window is shutting down. A
	// second failure propagates to the caller.
	try{response=await client.PostAsync("activation/redeem",request,stop.Token);}
	catch(Exception ex)when(TransientConnection.IsTransient(ex)&&!stop.IsCancellationRequested)
	{response=await client.PostAsync("activation/redeem",request,stop.Token);}
	var identity=new DeviceIdentity(client.Origin.ToString(),response.GetProperty("id").GetString()!,response.GetProperty("deviceToken").GetString()!,"installed",response.GetProperty("licenseId").GetString()!,false,false);
	IdentityStore.Save(identity);
	// Hosting under the old identity stops before the client is replaced.
	if(receiving)await StopHostingAsync(true);
	crm?.Dispose();
	crm=new CrmClient(identity.Origin){Device=identity};
	deviceId.Text=identity.Id;
	// `ConfigureAwait(true)` keeps the rest of the method on the UI thread, which the control
	// updates below need.
	if(!Crm.RemoteControl.Video.CodecRuntime.IsEnabled)
		await Crm.RemoteControl.Video.CodecRuntime.EnableAsync().ConfigureAwait(true);
	await CompleteActivationAsync();refreshSettingsRights?.Invoke();
}

/// <summary>
/// Does nothing if a server already exists. With no saved token, the connector stays off.
/// </summary>
void StartAssistantConnector()
{if(assistantServer!=null)return;assistantToken=AssistantConfiguration.Load();
	if(assistantToken!=null)
	{
	// Tool calls are run on the UI dispatcher. `Unwrap` turns the nested task into the handler's
	// own task. The server listens on port 27752.
	assistantServer=new(assistantToken,(name,args,ct)=>
		Dispatcher.InvokeAsync(()=>CallAssistant(name,args,ct)).Task.Unwrap(),27752);
		// The assistant is refreshed only when `ConfigureCodex` returns true.
		if(AssistantConfiguration.ConfigureCodex(assistantToken,true))CodexRefresh.TryAsync();
	}
}
/// <summary>
/// Adds the switch that turns the assistant connector on or off. After every attempt, the switch
/// shows whether a server actually exists.
/// </summary>
void AddAssistantOptions(Panel panel)
{
	var assistant=SettingsSwitch("AssistantEnabled",L.T("Connexion ChatGPT Codex"),assistantServer!=null);
	var notice=SettingsNotice();
	assistant.ToolTip=L.T("Codex sur ce PC pourra ouvrir et contrôler vos connexions distantes autorisées. Les fenêtres de connexion restent visibles.");
	panel.Children.Add(SettingsRow(L.T("Connexion ChatGPT Codex"),assistant));
	panel.Children.Add(notice);
	assistant.Click+=async(_,_)=>
	{
		// A click during another operation is undone rather than queued.
		if(busy){assistant.IsChecked=assistantServer!=null;return;}
		busy=true;assistant.IsEnabled=false;
		try
		{
			if(assistant.IsChecked==true)
			{
				// Each enable creates a new 64-character uppercase hex token.
				var token=Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
				// The new server is stored in the fields only after the token is saved and the
				// assistant is configured. On failure it is disposed and the configuration is
				// disabled, so no half-enabled state remains.
				var replacement=new AssistantServer(token,(name,args,ct)=>
					Dispatcher.InvokeAsync(()=>CallAssistant(name,args,ct)).Task.Unwrap(),27752);
				try
				{
					AssistantConfiguration.Save(token);
					AssistantConfiguration.ConfigureCodex(token,true);
					assistantToken=token;
					assistantServer=replacement;
				}
				catch
				{
					replacement.Dispose();
					AssistantConfiguration.Disable();
					throw;
				}
			}
			else
			{
				assistantServer?.Dispose();assistantServer=null;assistantToken=null;AssistantConfiguration.Disable();AssistantConfiguration.ConfigureCodex("",false);
			}
			var applied=await CodexRefresh.TryAsync();
			// The message depends on the switch state and on whether the refresh request
			// succeeded.
			notice.Text=L.T(assistant.IsChecked!=true?"Connecteur désactivé.":applied?"Codex configuré. Actualisation automatique demandée.":"Codex configuré automatiquement. S’il ne détecte pas le connecteur, redémarrez Codex.");
		}
		catch(Exception ex)when(ex is not OutOfMemoryException)
		{
			Diagnostics.Record("assistant.settings",ex);
			notice.Text=L.T("Impossible de configurer le connecteur assistant.");
		}
		finally{busy=false;assistant.IsChecked=assistantServer!=null;assistant.IsEnabled=true;}
	};
}
/// <summary>
/// Dispatches one assistant tool call by name. Unknown or closed states throw `ArgumentException`,
/// which the connector reports to the assistant.
/// </summary>
async Task<object?> CallAssistant(string name,JsonElement args,CancellationToken cancellation)
{
	cancellation.ThrowIfCancellationRequested();
	if(closing||assistantServer==null)throw new ArgumentException("Assistant connector is disabled.");
	// Only viewers whose session has not finished can be listed or addressed.
	var viewers=Application.Current.Windows.OfType<ViewerWindow>().Where(window=>!window.SessionFinished).ToArray();
	if(name=="list_sessions")return AssistantTools.Text(viewers.Select(window=>window.AssistantState()).ToArray());
	if(name=="list_computers")
	{RequireDevice();ApplySavedComputers(await crm!.PostAsync("computers/list",new{},cancellation));
		return AssistantTools.Text(computerEntries.Select(pc=>new{pc.Id,pc.DeviceId,pc.Name,pc.Availability,pc.Automatic}).ToArray());}
	if(name=="connect")
	{
		await assistantConnect.WaitAsync(cancellation);
		try
		{
			if(busy)throw new ArgumentException("The console is busy. Retry after the current operation.");
			SavedComputer? saved=null;string? target=null,password=null;
			// The two modes exclude each other: `savedComputerId` alone, or `targetId` together
			// with `password`.
			if(args.TryGetProperty("savedComputerId",out var computerId))
			{
				if(args.TryGetProperty("targetId",out _)||args.TryGetProperty("password",out _))throw new ArgumentException("Choose savedComputerId OR targetId and password.");
				RequireDevice();var list=await crm!.PostAsync("computers/list",new{},cancellation);ApplySavedComputers(list);
				// A saved computer qualifies only when its `Automatic` flag is set. A matching id
				// without it is rejected.
				saved=computerEntries.FirstOrDefault(pc=>pc.Id==computerId.GetString()&&pc.Automatic)??throw new ArgumentException("Saved computer has no approved permanent access.");
			}
			else{target=AssistantTools.Required(args,"targetId",32);password=AssistantTools.Required(args,"password",200);}
			var window=await OpenViewerAsync(saved,target,password,cancellation,true);
			return AssistantTools.Text(window.AssistantState());
		}
		finally{assistantConnect.Release();}
	}
	// All remaining tools need the `ViewId` of an open viewer in `sessionId`.
	var id=AssistantTools.Required(args,"sessionId",32);
	var current=viewers.FirstOrDefault(window=>window.ViewId==id)??throw new ArgumentException("Unknown or closed remote session.");
	if(name=="screenshot")return current.AssistantScreenshot();
	if(name=="disconnect"){current.Close();return AssistantTools.Text(new{closed=true});}
	// Any other tool name is handed to the viewer, which decides whether it is supported.
	return await current.AssistantAction(name,args,cancellation);
}
/// <summary>
/// Applies an identity supplied by the integrated interface. An existing activation is kept only if
/// the supplied identity is the same device.
/// </summary>
public async Task ActivateBundledIdentity(DeviceIdentity identity)
{
	if(!embedded)throw new InvalidOperationException("Bundle activation requires the integrated interface.");
	var local=IdentityStore.Load();
	if(local is not null)
	{
		// Id, token and origin must all match. Origins are compared as `Uri` values, not as raw
		// strings.
		if(local.Id!=identity.Id||local.Token!=identity.Token||new Uri(local.Origin)!=new Uri(identity.Origin))
			throw new InvalidOperationException("An existing remote activation must be preserved.");
		// The locally stored origin text is kept. An existing client is reused, and hosting starts
		// only if it is not already running.
		identity=identity with { Origin=local.Origin };IdentityStore.Save(identity);crm??=new CrmClient(identity.Origin);
		crm.Device=identity;licenceDetails=null;SetActivated(true);if(!receiving)BeginHosting();refreshSettingsRights?.Invoke();return;
	}
	// With no stored identity but a device already on the client, the activation is refused, so it
	// is not overwritten.
	if(crm?.Device is not null)throw new InvalidOperationException("An existing remote activation must be preserved.");
	IdentityStore.Save(identity);crm=new CrmClient(identity.Origin){Device=identity};origin.Text=identity.Origin;deviceId.Text=identity.Id;await CompleteActivationAsync();
}

}
