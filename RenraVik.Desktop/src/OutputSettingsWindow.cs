/*
 * Builds the delivery-settings dialog in code, fills each field from an initial DeliverySettings,
 * and returns the edited values as a new DeliverySettings when the user confirms. Each input is
 * registered in one of three dictionaries under a short string id when it is created, and the
 * confirm handler reads everything back through those same ids. The helper overloads come in
 * pairs: one version creates and registers a control, and the other reads a registered control by
 * id. Checks run only when the button is clicked, and any error message appears in the status text
 * instead of closing the dialog.
 */
using RenraVik.Pdf;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace RenraVik.App;
/// <summary>
/// PropertyChoice overrides ToString to return Label, so a combo box shows the friendly text while
/// the raw Value is what gets stored; DeliverySettings defaults to an empty recipient and purpose,
/// with Remember on.
/// </summary>
internal record PropertyChoice(string Value,string Label){public override string ToString()=>Label;} internal record DeliverySettings(OutputProperties Properties,OutputSecurity Security,string Recipient="",string Purpose="",bool Remember=true);
internal sealed class OutputSettingsWindow:Window{
 /// <summary>
 /// Result stays null until the confirm handler completes without an exception; every id later read
 /// back must have been registered here first, or the dictionary lookup throws.
 /// </summary>
 public DeliverySettings Result{get;private set;} readonly Dictionary<string,TextBox>texts=new();readonly Dictionary<string,ComboBox>choices=new();readonly Dictionary<string,CheckBox>flags=new();
 /// <summary>
 /// The action bar is docked to the bottom and added before the tabs, so the DockPanel's last
 /// child, the TabControl, fills the remaining space.
 /// </summary>
 public OutputSettingsWindow(Window owner,DeliverySettings initial,int pages,bool automation=false){Owner=owner;Title="Output document properties & security";Width=780;Height=790;MinHeight=620;Background=Brushes.White;var root=new DockPanel{Margin=new Thickness(22),Background=Brushes.White};Content=root;var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Brushes.Firebrick};var actions=new StackPanel();DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);var use=new Button{Content="Use these delivery settings"};actions.Children.Add(use);actions.Children.Add(status);var tabs=new TabControl();root.Children.Add(tabs);var p=initial.Properties;var s=initial.Security;
// Local helper that creates a tab whose content is a vertically scrolling StackPanel, and returns
// that panel so the caller can fill it.
StackPanel Tab(string title){var panel=new StackPanel{Margin=new Thickness(16)};tabs.Items.Add(new TabItem{Header=title,Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});return panel;}
// Recipient and purpose use the same text registry as the PDF fields but are later passed to
// DeliverySettings, not OutputProperties.
var desc=Tab("Description");Note(desc,"Standard description fields are written to both PDF Info and XMP. Recipient/purpose below belong to your private delivery record, not the PDF.");Text(desc,"title","Title",p.Title);Text(desc,"author","Author",p.Author);Text(desc,"subject","Subject / description",p.Subject);Text(desc,"keywords","Keywords",p.Keywords);Text(desc,"recipient","Recipient / company",initial.Recipient);Text(desc,"purpose","Purpose / release reason",initial.Purpose);
var safety=Tab("Security");Flag(safety,"secure","Encrypt this delivered PDF",s.Enabled);
Note(safety,"An opening password protects access. Operation permissions rely on the receiving reader and can be ignored by some software. Your separate owner password allows full access. Proof watermarks remain useful. Passwords are not stored in job files, output metadata or check reports.");
// Both password boxes are prefilled from the initial security settings, so reopening the dialog
// shows the previous passwords.
safety.Children.Add(new TextBlock{Text="Opening password (blank allows opening without a password)"});var user=new PasswordBox{Password=s.UserPassword};safety.Children.Add(user);
safety.Children.Add(new TextBlock{Text="Owner / permissions password · at least 12 characters"});var ownerPassword=new PasswordBox{Password=s.OwnerPassword};safety.Children.Add(ownerPassword);
// Generate always overwrites the owner password; Copy does nothing when the box is empty.
var generate=new Button{Content="Generate separate owner password"};generate.Click+=(_,__)=>ownerPassword.Password=PasswordVault.GeneratePassword();safety.Children.Add(generate);var copy=new Button{Content="Copy owner password"};copy.Click+=(_,__)=>{if(ownerPassword.Password.Length>0)Clipboard.SetText(ownerPassword.Password);};safety.Children.Add(copy);
// This must run after the "secure" flag is registered, because it looks that flag up. Checked
// fires only on a transition, so an initially ticked box does not trigger it. Turning encryption
// on fills an empty owner password but never replaces one that is already there.
flags["secure"].Checked+=(_,__)=>{if(ownerPassword.Password.Length==0)ownerPassword.Password=PasswordVault.GeneratePassword();};
Flag(safety,"aes256","AES-256 / PDF 2.0 (off: AES-128 compatibility)",s.Aes256);Flag(safety,"print","Allow printing",s.Print);
Flag(safety,"quality","Allow full-quality printing",s.FullQualityPrint);Flag(safety,"modify","Allow content editing",s.Modify);
Flag(safety,"copy","Allow copying/extraction",s.Copy);Flag(safety,"annotate","Allow annotations",s.Annotate);Flag(safety,"forms","Allow filling existing forms",s.FillForms);Flag(safety,"assemble","Allow inserting/deleting/rotating pages",s.Assemble);
// In automation mode the remember box is forced on whatever initial.Remember says, and it is
// disabled so it cannot be unticked.
Flag(safety,"remember",automation?"Store automation passwords encrypted for this Windows account (required)":"Save passwords and delivery details in my encrypted local vault",automation||initial.Remember);if(automation)flags["remember"].IsEnabled=false;Note(safety,(automation?"Automation credentials are stored separately from the manual delivery vault. The profile contains an immutable reference. Other worker accounts must create their own credential. ":"")+"The vault uses Windows account protection. Keep an appropriate profile backup. Screen-reader access is not disabled. Protected exports can be reopened using the authorised opening workflow; passwords remain separate from the working job.");
// Passing a minimum makes Text wrap the box as a numeric input: the initial page is limited to 1
// up to the document's page count, and the zoom percentage to 8 up to 6400.
var view=Tab("Initial view");Note(view,"These are standard PDF opening preferences. A receiving reader can override or ignore them. UseNone means page only; UseOutlines bookmarks; UseThumbs thumbnails; UseOC layers; UseAttachments attachments. This does not create missing panels/content.");Choice(view,"layout","Page layout",p.PageLayout,DocumentDelivery.Layouts);Choice(view,"mode","Opening navigation panel",p.PageMode,DocumentDelivery.Modes);Text(view,"page","Initial page",p.StartPage.ToString(),1,pages);Choice(view,"zoom","Initial zoom: Fit page / FitH width / FitV height / FitB content / XYZ custom",p.Zoom,DocumentDelivery.Zooms);Text(view,"percent","Custom zoom percentage (XYZ)",p.ZoomPercent.ToString(),8,6400);
Flag(view,"toolbar","Hide toolbar",p.HideToolbar);Flag(view,"menubar","Hide menu bar",p.HideMenubar);Flag(view,"windowui","Hide other window controls",p.HideWindowUI);Flag(view,"fitwindow","Resize window to initial page",p.FitWindow);
Flag(view,"center","Centre window",p.CenterWindow);Flag(view,"displaytitle","Show document title instead of filename",p.DisplayTitle);Choice(view,"nonfull","Panel after leaving full screen",p.NonFullScreen,new[]{"UseNone","UseOutlines","UseThumbs","UseOC"});Choice(view,"direction","Reading direction: L2R / R2L",p.Direction,new[]{"L2R","R2L"});
// Existing custom properties are shown one per line as Name=Value; the returned TextBox is then
// made multi-line.
var custom=Tab("Custom");Note(custom,"One Name=Value per line. Names: letters/digits/._-, starting with a letter; 80 characters maximum. Standard property names are reserved. These are public properties included in the delivered PDF.");var customText=Text(custom,"custom","Custom properties",string.Join("\n",p.Custom.Select(x=>x.Key+"="+x.Value)));customText.AcceptsReturn=true;customText.Height=340;customText.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
var advanced=Tab("Advanced");Text(advanced,"language","Document language (for example en-GB)",p.Language);Choice(advanced,"scaling","Suggested print scaling",p.PrintScaling,new[]{"None","AppDefault"});Choice(advanced,"duplex","Suggested printer duplex",p.Duplex,new[]{"Simplex","DuplexFlipShortEdge","DuplexFlipLongEdge"});Flag(advanced,"tray","Suggest paper tray by PDF page size",p.PickTrayByPdfSize);Text(advanced,"copies","Suggested copies",p.Copies.ToString(),1,999);Text(advanced,"range","Suggested print range (blank means all; e.g. 1..4)",p.PrintRange);Choice(advanced,"trapped","Declared trapping status",p.Trapped,new[]{"Unknown","True","False"});Choice(advanced,"version","Minimum PDF version",p.PdfVersion==20?"2.0":"1.7",new[]{"1.7","2.0"});
Note(advanced,"Print preferences do not operate a printer driver. Trapping status only declares work already performed; it does not trap artwork. PDF version is not PDF/X certification. ICC conversion, output intents and accessibility tagging need separate validated workflows.");
// Blank lines are skipped. The text is split at the first '=', so "Job=12=A" gives the name Job
// and the value "12=A". An index below 1 rejects both a missing '=' (-1) and an empty name (0).
// Trim also removes a trailing '\r'. Names are compared case-insensitively, so "job" and "JOB"
// count as duplicates.
use.Click+=(_,__)=>{try{var c=new Dictionary<string,string>(System.StringComparer.OrdinalIgnoreCase);foreach(var line in this.Text("custom").Split('\n').Where(x=>!string.IsNullOrWhiteSpace(x))){int i=line.IndexOf('=');if(i<1)throw new System.Exception("Use Name=Value on each custom-property line.");if(!c.TryAdd(line[..i].Trim(),line[(i+1)..].Trim()))throw new System.Exception("Custom-property names must be unique.");}
// A non-numeric page, percent or copies value makes double.Parse, which uses the current culture,
// throw; the message then goes to the status line. Version "2.0" maps to 20, and anything else
// maps to 17.
var props=new OutputProperties{Title=Text("title"),Author=Text("author"),Subject=Text("subject"),Keywords=Text("keywords"),Custom=c,PageLayout=Choice("layout"),PageMode=Choice("mode"),StartPage=Int("page"),Zoom=Choice("zoom"),ZoomPercent=Number("percent"),HideToolbar=Flag("toolbar"),HideMenubar=Flag("menubar"),HideWindowUI=Flag("windowui"),FitWindow=Flag("fitwindow"),CenterWindow=Flag("center"),DisplayTitle=Flag("displaytitle"),NonFullScreen=Choice("nonfull"),Direction=Choice("direction"),Language=Text("language"),PrintScaling=Choice("scaling"),Duplex=Choice("duplex"),PickTrayByPdfSize=Flag("tray"),Copies=Int("copies"),PrintRange=Text("range"),Trapped=Choice("trapped"),PdfVersion=Choice("version")=="2.0"?20:17};
// The owner password rule applies only when encryption is on: it must be at least 12 characters
// and differ from the opening password, so "abc" or a copy of the user password is rejected.
var sec=new OutputSecurity(Flag("secure"),user.Password,ownerPassword.Password,Flag("print"),Flag("quality"),Flag("modify"),Flag("copy"),Flag("annotate"),Flag("forms"),Flag("assemble"),Flag("aes256"));if(sec.Enabled&&(sec.OwnerPassword.Length<12||sec.OwnerPassword==sec.UserPassword))throw new System.Exception("Use a distinct owner password of at least 12 characters, or generate one.");
// Result is assigned before DialogResult, so a caller that sees true always finds it set. Any
// exception above leaves the dialog open and shows its message.
Result=new DeliverySettings(props,sec,Text("recipient"),Text("purpose"),Flag("remember"));DialogResult=true;}catch(System.Exception ex){status.Text=ex.Message;}};}
 /// <summary>
 /// Creates a wrapped, muted explanatory paragraph with spacing above and below.
 /// </summary>
 static void Note(Panel p,string text)=>p.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,14),Foreground=Brushes.DarkSlateGray});
 /// <summary>
 /// Maps raw PDF names to readable labels; values not in this table fall back to showing the raw
 /// name.
 /// </summary>
 void Choice(Panel p,string id,string label,string value,string[] values){p.Children.Add(new TextBlock{Text=label,FontWeight=FontWeights.SemiBold});var labels=new Dictionary<string,string>{{"SinglePage","Single page"},{"OneColumn","Single page · continuous"},{"TwoColumnLeft","Two pages · continuous · cover on left"},{"TwoColumnRight","Two pages · continuous · cover on right"},{"TwoPageLeft","Two pages · cover on left"},{"TwoPageRight","Two pages · cover on right"},{"UseNone","Page only"},{"UseOutlines","Bookmarks panel"},{"UseThumbs","Page thumbnails"},{"FullScreen","Full screen"},{"UseOC","Layers panel"},{"UseAttachments","Attachments panel"},{"Fit","Fit whole page"},{"FitH","Fit page width"},{"FitV","Fit page height"},{"FitB","Fit visible content"},{"FitBH","Fit visible content width"},{"FitBV","Fit visible content height"},{"XYZ","Custom percentage"},{"L2R","Left to right"},{"R2L","Right to left"},{"None","No print scaling / actual size"},{"AppDefault","Reader default"},{"Simplex","Single sided"},{"DuplexFlipShortEdge","Double sided · flip short edge"},{"DuplexFlipLongEdge","Double sided · flip long edge"}};
 // SelectedValue is matched against PropertyChoice.Value. If the initial value is not in the list,
 // nothing is selected, and reading the choice back returns an empty string.
 var cb=new ComboBox{ItemsSource=values.Select(v=>new PropertyChoice(v,labels.GetValueOrDefault(v,v))).ToArray(),SelectedValuePath="Value",DisplayMemberPath="Label",SelectedValue=value,ToolTip=label};choices[id]=cb;p.Children.Add(cb);}
 void Flag(Panel p,string id,string label,bool value){var cb=new CheckBox{Content=label,IsChecked=value};flags[id]=cb;p.Children.Add(cb);}
 /// <summary>
 /// Registers the TextBox itself even when it is wrapped for numeric input, so reads and caller
 /// tweaks always act on the inner box.
 /// </summary>
 TextBox Text(Panel p,string id,string label,string value,double? min=null,double max=1000,double step=1){p.Children.Add(new TextBlock{Text=label,FontWeight=FontWeights.SemiBold});var tb=new TextBox{Text=value,ToolTip=label};texts[id]=tb;p.Children.Add(min is null?tb:NumericInput.Wrap(tb,min.Value,max,step));return tb;}
 /// <summary>
 /// A null or unticked checkbox both read as false. Int forwards the parsed number to
 /// DocumentTools.CheckedInt with the range 1 to 999999 and the field id.
 /// </summary>
 string Text(string k)=>texts[k].Text;string Choice(string k)=>choices[k].SelectedValue?.ToString()??"";bool Flag(string k)=>flags[k].IsChecked==true;double Number(string k)=>double.Parse(Text(k));int Int(string k)=>DocumentTools.CheckedInt(Number(k),1,999999,k);
}
