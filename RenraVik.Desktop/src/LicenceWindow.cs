/*
 * Builds a licensing dialog in code and sends every network action through one button helper. That
 * helper uses the working flag so only one request runs at a time, and it disables all network
 * buttons while a request runs. Email verification stores a session token and the verified
 * address. Trial and activation requests then require that pair, add the device identifier, send
 * the request to the licence client and store the returned lease before redrawing the status text.
 * Any exception thrown inside an action, including a validation failure, is shown as the message
 * in the result line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Core;

namespace RenraVik.App;
using Control = System.Windows.Controls.Control;

internal sealed class LicenceWindow:Window
{
 /// <summary>
 /// Stays null when configuration loading fails; every network button is then created disabled, and
 /// the state text explains that no service is configured.
 /// </summary>
 private readonly LicenceConfiguration? configuration;
 private readonly TextBlock state=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,10,0,12)};
 private readonly TextBlock result=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,12,0,0),Foreground=System.Windows.Media.Brushes.DarkSlateBlue};
 private readonly TextBox email=new(), code=new(), activation=new(), reason=new(){AcceptsReturn=true,MinHeight=60,TextWrapping=TextWrapping.Wrap};
 private readonly Dictionary<string,TextBox> details=[];
 private readonly List<Button> networkButtons=[];
 private readonly CheckBox ready=new(){Content="I am ready to start my separate 30-day trial now.",Margin=new(0,10,0,10)};
 /// <summary>
 /// Set only by a successful verify call and cleared after a new code is requested, so a fresh code
 /// request invalidates any earlier verification.
 /// </summary>
 private string session="",verifiedEmail="";
 /// <summary>
 /// Prevents overlapping requests and blocks closing the window until the current request finishes.
 /// </summary>
 private bool working;
 internal string Status=>state.Text;
 internal int TierCount=>3;
 public LicenceWindow(Window owner)
 {
  Owner=owner;Title=ProductContext.Name+" · Licence & trials";Width=850;Height=820;MinWidth=650;MinHeight=600;
  Background=System.Windows.Media.Brushes.White;
  // A failure here is shown in the result line rather than stopping the window from being built.
  try{configuration=Licensing.Configuration();}catch(Exception ex){result.Text=ex.Message;}
  var root=new DockPanel{Margin=new(20),Background=System.Windows.Media.Brushes.White};Content=root;
  var close=new Button{Content="Close",HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,12,0,0)};close.Click+=(_,_)=>Close();
  DockPanel.SetDock(close,Dock.Bottom);root.Children.Add(close);
  var panel=new StackPanel();root.Children.Add(new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  panel.Children.Add(new TextBlock{Text="Licences and separate trials",FontSize=23,FontWeight=FontWeights.SemiBold});
  panel.Children.Add(state);
  Note(panel,"Office · office PDF operations and Windows printing · per activated computer\nBusiness / Print · Office plus prepress, imposition and production · per activated computer\nAutomation · both levels plus hot-folder automation · one site, 25 activated computers, including home workers");
  Note(panel,"All levels retain full output quality. A seat is an activated computer. Beginner, Standard and Advanced change guidance only.");
  var tabs=new TabControl{Margin=new(0,14,0,0)};panel.Children.Add(tabs);
  var activationTab=new StackPanel{Margin=new(12)};
  tabs.Items.Add(new TabItem{Header="Email & activation",Content=activationTab});
  Label(activationTab,"Email",email);
  // The session is cleared only after the request succeeds; if sending fails, an earlier
  // verification stays usable.
  Button(activationTab,"Send verification code",async()=>{await Send("email/request",new Dictionary<string,object>{["email"]=email.Text.Trim()});session=verifiedEmail="";result.Text="Code sent. Enter the six-digit code from your email.";});
  Label(activationTab,"Six-digit code",code);
  // Keeps the email returned by the service; RequireSession later compares the email box with it
  // ignoring case, so editing the address after verifying forces re-verification.
  Button(activationTab,"Verify email",async()=>{var value=await Send("email/verify",new Dictionary<string,object>{["email"]=email.Text.Trim(),["code"]=code.Text.Trim()});session=value.GetProperty("session").GetString()!;verifiedEmail=value.GetProperty("email").GetString()!;result.Text="Email verified. Choose a trial or activate your purchased licence.";});
  Label(activationTab,"Purchased licence / site activation key",activation);
  Button(activationTab,"Activate this computer",async()=>await Activate("activate",new Dictionary<string,object>{["activationKey"]=activation.Text.Trim()}));
  // Refresh returns null when no activation is saved for this account; in either case the state
  // panel is redrawn.
  Button(activationTab,"Refresh this computer’s licence",async()=>{using var client=new LicenceClient(configuration!);var lease=await client.RefreshAsync();result.Text=lease is null?"No saved activation on this Windows account. Verify email, then activate or choose a trial.":"Licence refreshed.";RefreshState();});
  var trials=new StackPanel{Margin=new(12)};
  tabs.Items.Add(new TabItem{Header="7 days / 30 days",Content=trials});
  Note(trials,"Verify your email in the first tab. The standalone 7-day trial starts only when you press its button. It does not start or consume your separate 30-day trial.");
  Button(trials,"Start standalone 7-day trial now",async()=>await Activate("trial/start",new Dictionary<string,object>{["kind"]="trial7"}));
  Note(trials,"Plan your full 30-day evaluation, enter the registration details below, then start when ready. The service issues it automatically. Trial seat allowances are shown after activation.");
  // Keys are the field names sent with the 30-day trial request; the boxes are read only when the
  // trial is started.
  foreach(var (key,title) in new[]{("fullName","Full name"),("organisation","Organisation / individual"),("address","Address"),("city","City / town"),("postcode","Postcode"),("country","Country"),("telephone","Telephone")})
  {var box=new TextBox();details.Add(key,box);Label(trials,title,box);}
  trials.Children.Add(ready);
  Button(trials,"Start separate 30-day trial now",async()=>
  {
   // The button wrapper catches this and shows it as the result text, so the request stops before
   // any network call.
   if(ready.IsChecked!=true)throw new LayoutException("Confirm that you are ready to begin the separate 30-day evaluation.");
   // Copies every registration box as a trimmed string, then adds the kind; Activate later adds
   // the session and device to the same dictionary.
   var fields=details.ToDictionary(p=>p.Key,p=>(object?)p.Value.Text.Trim());fields["kind"]="trial30";
   await Activate("trial/start",fields);
  });
  var extension=new StackPanel{Margin=new(12)};
  tabs.Items.Add(new TabItem{Header="Agreed extension",Content=extension});
  Note(extension,"Verify the registered licence owner’s email, then explain the additional time needed. This records a pending request. An authorised Front Office human or AI approver must grant an expiry and record the agreement. Refresh the licence after approval.");
  Label(extension,"Reason and requested time",reason);
  Button(extension,"Request an agreed extension",async()=>
  {
   // The session check runs before the saved lease is read, so an unverified user sees the email
   // prompt before any missing-licence message.
   RequireSession();var lease=SavedLicenceId();var value=await Send("extension/request",new Dictionary<string,object>{["session"]=session,["licenceId"]=lease,["reason"]=reason.Text.Trim()});result.Text=value.GetProperty("message").GetString();
  });
  panel.Children.Add(result);RefreshState();
  Closing+=(_,e)=>{if(working){e.Cancel=true;result.Text="Wait for the licensing request to finish before closing.";}};
 }
 private void RefreshState()
 {
  // Without configuration, only the edition text is shown and Licensing.Current is never called.
  if(configuration is null){state.Text="Hosting connection pending · no activation service is configured in this build. No trial has started. "+(Licensing.Commercial?"Commercial operations require activation.":"This is the unrestricted development edition.");return;}
  try
  {
   var lease=Licensing.Current();
   // Both expiry fields are Unix seconds converted to local time; a null LicenceExpiresAt is shown
   // as a purchased licence with no fixed end.
   state.Text=(Licensing.Commercial?"Commercial edition. ":"Development edition. ")+(lease is null?"No trial or licence has been activated.":
    $"{Licensing.TierName(lease.Tier)} · {lease.Kind} · {lease.Seats} computer seat(s)\n"+(lease.LicenceExpiresAt is {} trialEnd?$"Trial / agreed expiry: {DateTimeOffset.FromUnixTimeSeconds(trialEnd).ToLocalTime():g}\n":"Purchased licence · no fixed expiry\n")+$"Online refresh due by {DateTimeOffset.FromUnixTimeSeconds(lease.LeaseExpiresAt).ToLocalTime():g}\nLicence reference: {lease.LicenceId}");
  }catch(Exception ex){state.Text=ex.Message;}
 }
 private static string SavedLicenceId()
 {
  // Rejects a missing file, or one larger than 32768 bytes, before reading it, so an oversized
  // file is never loaded.
  if(!File.Exists(Licensing.LeasePath) || new FileInfo(Licensing.LeasePath).Length>32768)throw new LayoutException("Activate a trial first; there is no saved licence reference.");
  // The saved file is an envelope whose Payload is Base64-encoded lease JSON; only the licence id
  // is taken from it here.
  var signed=JsonSerializer.Deserialize<SignedLicence>(File.ReadAllBytes(Licensing.LeasePath),Licensing.Json)!;var lease=JsonSerializer.Deserialize<LicenceLease>(Convert.FromBase64String(signed.Payload),Licensing.Json)!;return lease.LicenceId;
 }
 private void RequireSession()
 {
  // Fails if no verify call has succeeded, or if the email box, after trimming, now differs from
  // the verified address ignoring case.
  if(string.IsNullOrEmpty(session) || !string.Equals(email.Text.Trim(),verifiedEmail,StringComparison.OrdinalIgnoreCase))throw new LayoutException("Verify your current email address in the first tab.");
 }
 private async Task<JsonElement> Send(string action,Dictionary<string,object?> fields)
 {
  // The buttons are already disabled in this case; this covers any path that reaches Send anyway.
  if(configuration is null)throw new LayoutException("The hosting service is not configured yet.");
  // A new client is created and disposed for each request.
  using var client=new LicenceClient(configuration);
  return await client.SendAsync(action,fields);
 }
 private async Task Activate(string action,Dictionary<string,object?> fields)
 {
  // Checks the session before anything is sent; the caller's dictionary is changed in place to
  // carry the session and device.
  RequireSession();fields["session"]=session;fields["device"]=Licensing.DeviceId();
  // The response is stored before the state is redrawn, so RefreshState reads the new lease.
  var value=await Send(action,fields);LicenceClient.Store(value,configuration!);RefreshState();
  result.Text="This computer is activated. ";
  // Only responses that include activationKey fill the key box; the key is appended to the success
  // message.
  if(value.TryGetProperty("activationKey",out var key)){activation.Text=key.GetString()!;result.Text+="The trial activation key is in the Email & activation tab. Retain it privately if using additional permitted trial seats.";}
 }
 private static void Note(Panel panel,string text)=>panel.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new(0,6,0,8)});
 private static void Label(Panel panel,string title,Control input){panel.Children.Add(new TextBlock{Text=title,Margin=new(0,8,0,3)});panel.Children.Add(input);}
 /// <summary>
 /// Every network button is created here, so all of them share the working flag and are enabled or
 /// disabled together.
 /// </summary>
 private void Button(Panel panel,string title,Func<Task> run)
 {
  var button=new Button{Content=title,HorizontalAlignment=HorizontalAlignment.Left,Margin=new(0,8,0,5),IsEnabled=configuration is not null};networkButtons.Add(button);panel.Children.Add(button);
  button.Click+=async(_,_)=>
  {
   // Rechecking working ignores clicks that arrive before the buttons are disabled.
   if(working)return;working=true;foreach(var item in networkButtons)item.IsEnabled=false;result.Text="Contacting the licence service…";
   // Any exception from the action becomes the result text; finally re-enables the buttons only
   // when configuration exists, so a failed request never leaves them locked.
   try{await run();}
   catch(Exception ex){result.Text=ex.Message;}
   finally{working=false;foreach(var item in networkButtons)item.IsEnabled=configuration is not null;}
  };
 }
}
