/*
 * Builds a registration window whose buttons call a licensing client and show the outcome in one
 * translated status line. Verifying an email stores a session, and every trial or activation
 * request requires that session for the same address. A shared busy flag lets only one request run
 * at a time. A second namespace holds JSON-saved preference and workspace state types, plus view
 * preferences bound to getter and setter delegates.
 */
using System; using System.Collections.Generic; using System.Threading.Tasks; using System.Diagnostics; using System.Text.Json; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using SharedDesktop; using DesktopInterchange;
namespace SharedRegistration
{
public sealed class RegistrationWindow : Window
{
 /// <summary>
 /// Expiry uses LicenceExpiresAt when set, otherwise LeaseExpiresAt. Every non-paid kind is treated
 /// as a trial that has LicenceExpiresAt. "trial7" gets the 7-day label and any other kind the
 /// 30-day label. Remaining days round up and stop at zero: 90000 seconds left is 1.04 days, shown
 /// as 2, and an expired trial shows 0.
 /// </summary>
 static string Describe(LicenceLease lease)
 {var expires=DateTimeOffset.FromUnixTimeSeconds(lease.LicenceExpiresAt??lease.LeaseExpiresAt).ToLocalTime();return lease.Kind=="paid"?DesktopLanguage.Format("Registered copy · {0}\nRegistration {1}\nOnline check valid until {2:f}",lease.Customer,lease.LicenceId,expires):DesktopLanguage.Format("{0} trial · {1}\nExpires {2:f}\n{3} days remaining",DesktopLanguage.Translate(lease.Kind=="trial7"?"7-day email":"30-day full"),lease.Customer,expires,Math.Max(0,Math.Ceiling((lease.LicenceExpiresAt!.Value-DateTimeOffset.UtcNow.ToUnixTimeSeconds())/86400d)));}
 public RegistrationWindow()
 {Loaded+=(_,_)=>DesktopLanguage.RegisterTree(this);Background=Brushes.White;Foreground=Brushes.Black;FontFamily=new FontFamily("Segoe UI");FontSize=14;Title=Brand.WindowTitle+" · Registration & trials";Width=740;Height=850;WindowStartupLocation=WindowStartupLocation.CenterOwner;var form=new StackPanel{Margin=new Thickness(24)};var scroll=UI.Scroll(form);scroll.Background=Brushes.White;Content=scroll;
 form.Children.Add(UI.Text("BRADELIN registration",24,true));var status=UI.Text("",14,true);
 var attentionBox=new Border{Child=status,Padding=new Thickness(10),Margin=new Thickness(0,0,0,10),BorderThickness=new Thickness(1)};
 // Highlights the status box in red when there is no current licence or the lookup throws. The
 // constructor calls it once, and it runs again after every request so the box follows the stored
 // licence.
 void Tone(){bool shouldAttract;try{shouldAttract=LicensingClient.Current()==null;}catch{shouldAttract=true;}attentionBox.BorderBrush=shouldAttract?Brushes.Firebrick:Brushes.Gray;attentionBox.Background=shouldAttract?new SolidColorBrush(Color.FromRgb(255,235,235)):Brushes.White;status.Foreground=shouldAttract?Brushes.Firebrick:Brushes.Black;}
 form.Children.Add(attentionBox);
 Tone();
 var networkProgress=new ProgressBar{IsIndeterminate=true,Height=8,Visibility=Visibility.Collapsed,Margin=new Thickness(0,4,0,12)};form.Children.Add(networkProgress);
 // Code always writes untranslated text to status.Text. The value-changed handler saves it as
 // sourceStatus and replaces it with the translation. The translating flag stops that replacement
 // from being saved as a new source, and a language change re-translates the saved source.
 string sourceStatus="";bool translating=false;var descriptor=System.ComponentModel.DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty,typeof(TextBlock));EventHandler changed=(_,_)=>{if(!translating){sourceStatus=status.Text;Refresh();}};void Refresh(){translating=true;try{status.Text=DesktopLanguage.Translate(sourceStatus);}finally{translating=false;}}
 // DesktopLanguage.Changed is static, so both handlers are detached on Closed. Otherwise they
 // would keep the closed window alive and still receive language changes.
 descriptor.AddValueChanged(status,changed);DesktopLanguage.Changed+=Refresh;Closed+=(_,_)=>{descriptor.RemoveValueChanged(status,changed);DesktopLanguage.Changed-=Refresh;};
 try{var current=LicensingClient.Current();status.Text=current==null?"No active registration. Opening the program does not start a trial.":Describe(current);}catch(Exception ex){status.Text=ex.Message;}
 form.Children.Add(UI.Text("Start a 7-day trial with verified email, or a separate 30-day trial with your full details. The 30 days start when you choose Start, even after an earlier trial. Both enable full product capacity. No card or automatic purchase.",14,false));
 var email=UI.Field(form,"Email","");var code=UI.Field(form,"Email verification code","");string session="",verifiedEmail="";
 // Each button gets a no-op action and a separate async Click handler. While a request runs, busy
 // blocks re-entry and every button is disabled. Any exception becomes the status text. The
 // finally block re-enables the buttons and reapplies Tone.
 bool busy=false;var buttons=new List<Button>();void Add(string caption,Func<Task> run){var button=UI.Button(caption,()=>{});button.Click+=async(_,_)=>{if(busy)return;busy=true;networkProgress.Visibility=Visibility.Visible;buttons.ForEach(x=>x.IsEnabled=false);status.Text="Contacting BRADELIN…";try{await run();}catch(Exception ex){status.Text=ex.Message;status.Foreground=Brushes.Firebrick;}finally{Tone();networkProgress.Visibility=Visibility.Collapsed;busy=false;buttons.ForEach(x=>x.IsEnabled=true);}};buttons.Add(button);form.Children.Add(button);}
 // Clearing the session means a fresh code must be verified before any trial or activation is
 // accepted.
 Add("Send verification code",async()=>{session="";await LicensingClient.Call("email/request",new Dictionary<string,object?>{["email"]=email.Text.Trim()});status.Text="Code sent. Enter it below and choose Verify email. No trial has started.";});
 // The session counts only for the exact address verified here. Registration compares against
 // verifiedEmail.
 Add("Verify email",async()=>{var value=await LicensingClient.Call("email/verify",new Dictionary<string,object?>{["email"]=email.Text.Trim(),["code"]=code.Text.Trim()});session=value.GetProperty("session").GetString()!;verifiedEmail=email.Text.Trim();status.Text="Email verified. Choose when to start a trial or activate your registered copy.";});
 form.Children.Add(UI.Text("Registration privacy",17,true));form.Children.Add(UI.Text("Registration sends your email and a hashed computer identity to bradelin.example. The 30-day option also sends the details below. They are used to administer licences, trial limits and support; this is not a marketing subscription. Signed activation checks allow up to 72 hours offline. Project contents and datasets are not uploaded.",12,false));
 form.Children.Add(UI.Button("Read registration privacy notice",()=>Process.Start(new ProcessStartInfo(Brand.Website+"licensing-privacy/"){UseShellExecute=true})));var accepted=UI.Check(form,"I have read the registration privacy notice",false);
 // Throws unless a session exists and the field still holds the verified address, compared trimmed
 // and ignoring case. Add shows the exception message as the status text. The privacy checkbox is
 // sent as a flag, and its state does not block the request here.
 Dictionary<string,object?> Registration() {if(session.Length==0||!verifiedEmail.Equals(email.Text.Trim(),StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Verify this email address first.");return new Dictionary<string,object?>{["session"]=session,["device"]=LicensingClient.Device,["explicitStart"]=true,["privacyAccepted"]=accepted.IsChecked==true};}
 Add("Start my 7-day email trial now",async()=>{var request=Registration();request["kind"]="trial7";status.Text=Describe(LicensingClient.Store(await LicensingClient.Call("trial/start",request)));});
 // Each dictionary key doubles as the request field name sent with the 30-day trial.
 form.Children.Add(UI.Text("Full details for the separate 30-day trial",18,true));var fields30=new Dictionary<string,TextBox>();foreach(var (key,label) in new[]{("fullName","Full name"),("organisation","Company / organisation (optional)"),("address","Postal address"),("city","Town / city"),("postcode","Postcode"),("country","Country"),("telephone","Telephone")}) fields30[key]=UI.Field(form,label,"");
 Add("Start my separate 30-day full trial now",async()=>{var request=Registration();request["kind"]="trial30";foreach(var (key,box) in fields30) request[key]=box.Text.Trim();status.Text=Describe(LicensingClient.Store(await LicensingClient.Call("trial/start",request)));});
 form.Children.Add(UI.Text("Registered copy",18,true));var activation=UI.Field(form,"Registration / activation key","");
 // Each successful response is stored before it is described, so Tone, run in Add's finally block,
 // sees the new licence.
 Add("Activate registered copy",async()=>{var request=Registration();request["activationKey"]=activation.Text.Trim();status.Text=Describe(LicensingClient.Store(await LicensingClient.Call("activate",request)));});
 Add("Test for registered copy / refresh",async()=>{status.Text=Describe((await LicensingClient.Refresh())!);});
 Add("Test for updates",async()=>{status.Text=await LicensingClient.CheckUpdates();});
 // Closing is cancelled while a request is in flight, so the window stays open until the awaited
 // call finishes and the buttons are restored.
 Closing+=(_,e)=>{if(busy){e.Cancel=true;status.Text="Waiting for the current registration request to finish. No duplicate request has been sent.";}};form.Children.Add(UI.Button("Close",Close));
 }
}
}
namespace SharedDesktop
{
/// <summary>
/// Serializes the value as indented JSON inside the writer callback that Tabular.AtomicWrite
/// receives for the given path.
/// </summary>
internal static class DesktopSettings {public static void AtomicSave<T>(string path,T value)=>Tabular.AtomicWrite(path,s=>JsonSerializer.Serialize(s,value,new JsonSerializerOptions{WriteIndented=true}));}
/// <summary>
/// Read and Apply reach the live view value directly. Minimum, Maximum and Whole describe the
/// allowed range and whether only whole numbers apply.
/// </summary>
public sealed record OcrViewPreference(string Name,Func<double> Read,Action<double> Apply,double Minimum,double Maximum,bool Whole=false,string Label="");
/// <summary>
/// System.Text.Json builds this through the parameterless constructor, so the initializers supply
/// defaults for any property absent from the saved JSON.
/// </summary>
public sealed class OcrWorkspaceState {public int Version {get;set;}=1;public string Product {get;set;}="";public double Width {get;set;}=1200;public double Height {get;set;}=800;public Dictionary<string,double> Views {get;set;}=new();}
/// <summary>
/// Nests a whole OcrWorkspaceState. A missing Workspace object deserializes to the 1200 by 800
/// default rather than null.
/// </summary>
public sealed class OcrPreferenceState {public int Version {get;set;}=1;public string Language {get;set;}="en";public bool Hover {get;set;}=true;public bool Automatic {get;set;}=false;public string StartupWorkspace {get;set;}="";public OcrWorkspaceState Workspace {get;set;}=new();}
}
