/*
 * Saves, loads, validates and applies desktop window workspaces, and backs up and resets
 * preferences. It also adapts the toolbar, tabs and labels to the office or print edition, and
 * hands a saved job package to the companion executable. Open documents can be assembled into one
 * destination document, and a single document comparison window is opened here. Workspace files
 * are always validated through ReadDesktopWorkspace before they are written, applied or made the
 * startup default. Every workspace apply goes through ValidatePreferences, and only the accepted
 * values reach the window and the favourites list.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Workflow;
using WpfButton=System.Windows.Controls.Button;
using WpfColor=System.Windows.Media.Color;
using WpfMessageBox=System.Windows.MessageBox;
using Path=System.IO.Path;

namespace RenraVik.App;

public partial class MainWindow:Window{
/// <summary>
/// Serialized workspace record. Format and Version must equal "RenraVik desktop workspace" and 1
/// on read. Favourites may be null, as the built-in fallback layouts pass.
/// </summary>
#if false // repeat of record DesktopWorkspaceFile; MainWindow.ClickWaitHelpersAndNestedTypes.cs holds the one built, with defaults
internal sealed record DesktopWorkspaceFile(string Format,int Version,double Width,double Height,bool ShowPagePanel,double PagePanelWidth,double InspectorWidth,double ThumbnailHeight,int View,string Tab,bool Hints,double NumberStep,string[] Favourites);
#endif
/// <summary>
/// When the window is maximized or minimized, RestoreBounds is stored so the normal size comes
/// back. A selected tab with a null header is saved as "Layout". If no TabItem is selected,
/// "Favourites" is saved.
/// </summary>
internal DesktopWorkspaceFile CaptureDesktopWorkspace()=>new("RenraVik desktop workspace",1,WindowState!=WindowState.Normal?RestoreBounds.Width:Width,WindowState!=WindowState.Normal?RestoreBounds.Height:Height,programPreferences.ShowPagePanel,programPreferences.PagePanelWidth,programPreferences.InspectorWidth,programPreferences.ThumbnailHeight,PreviewViewInput.SelectedIndex,InspectorTabs.SelectedItem is TabItem t?t.Header?.ToString()??"Layout":"Favourites",HintsInput.IsChecked==true,NumericInput.Step,favourites.ToArray());
/// <summary>
/// Writes to a uniquely named temp file beside the target and re-reads it as a check before the
/// overwriting move. If serialization, the check or the move throws, the finally block deletes the
/// temp file and the existing target is untouched.
/// </summary>
internal static void WriteDesktopWorkspace(string path,DesktopWorkspaceFile value){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(temporary,JsonSerializer.Serialize(value,Pretty));ReadDesktopWorkspace(temporary);File.Move(temporary,path,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
/// <summary>
/// Reading is limited to 1 MB (1048576 bytes). JSON "null" deserializes to null and is rejected as
/// empty. Width must be finite and within 600–16000, and height within 400–16000. The panel values
/// are passed to ValidatePreferences, but its returned value is not used here.
/// </summary>
internal static DesktopWorkspaceFile ReadDesktopWorkspace(string path){if(new FileInfo(path).Length>1048576)throw new LayoutException("Workspace exceeds 1 MB.");var value=JsonSerializer.Deserialize<DesktopWorkspaceFile>(File.ReadAllText(path))??throw new LayoutException("Empty workspace.");if(value.Format!="RenraVik desktop workspace"||value.Version!=1||!double.IsFinite(value.Width)||!double.IsFinite(value.Height)||value.Width<600||value.Width>16000||value.Height<400||value.Height>16000)throw new LayoutException("Unsupported or invalid workspace.");Preferences proposed=new(Hints:value.Hints,Favourites:value.Favourites,NumberStep:value.NumberStep,ShowPagePanel:value.ShowPagePanel,PagePanelWidth:value.PagePanelWidth,InspectorWidth:value.InspectorWidth,ThumbnailHeight:value.ThumbnailHeight,StartupView:value.View,StartupTab:value.Tab);ValidatePreferences(proposed,true);return value;}
/// <summary>
/// Merges the file into the current preferences and applies only what ValidatePreferences accepts.
/// workshopReady is lowered just while HintsInput is set, then restored. MinWidth and MinHeight are
/// first shrunk to the work area so Math.Clamp never gets a minimum above its maximum. Example: a
/// 1366×728 work area and a saved 1480×940 give 1366×728, with Left and Top at the work-area
/// origin.
/// </summary>
internal void ApplyDesktopWorkspace(DesktopWorkspaceFile value){var proposed=programPreferences with{ShowPagePanel=value.ShowPagePanel,PagePanelWidth=value.PagePanelWidth,InspectorWidth=value.InspectorWidth,ThumbnailHeight=value.ThumbnailHeight,StartupView=value.View,StartupTab=value.Tab,Hints=value.Hints,NumberStep=value.NumberStep,Favourites=value.Favourites};Preferences accepted=ValidatePreferences(proposed,true);programPreferences=accepted;favourites.Clear();favourites.AddRange(accepted.Favourites??[]);NumericInput.Step=accepted.NumberStep;bool previousReady=workshopReady;workshopReady=false;HintsInput.IsChecked=accepted.Hints;workshopReady=previousReady;ApplyHints(this);ApplyPersonalisation(true);var wa=SystemParameters.WorkArea;WindowState=WindowState.Normal;MinWidth=Math.Min(MinWidth,wa.Width);MinHeight=Math.Min(MinHeight,wa.Height);Width=Math.Clamp(value.Width,Math.Max(600,MinWidth),Math.Max(600,wa.Width));Height=Math.Clamp(value.Height,Math.Max(400,MinHeight),Math.Max(400,wa.Height));Left=wa.Left+(wa.Width-Width)/2;Top=wa.Top+(wa.Height-Height)/2;}
/// <summary>
/// Skipped entirely for any "--verify-" argument or an empty startup path. If the file fails to
/// read or apply, the built-in layout is applied instead and activeDesktopWorkspace is left as it
/// was.
/// </summary>
void InitializeDesktopWorkspace(){if(Environment.GetCommandLineArgs().Any(a=>a.StartsWith("--verify-")))return;if(programPreferences.StartupWorkspace.Length==0)return;try{var v=ReadDesktopWorkspace(programPreferences.StartupWorkspace);ApplyDesktopWorkspace(v);activeDesktopWorkspace=programPreferences.StartupWorkspace;}catch(Exception ex){ApplyDesktopWorkspace(new DesktopWorkspaceFile("RenraVik desktop workspace",1,1480,940,true,240,306,118,ProductContext.IsOffice?1:0,ProductContext.IsOffice?"Toolbox":"Layout",true,1,null));StatusText.Text="Startup workspace unavailable; supplied layout loaded. "+ex.Message;}}
/// <summary>
/// Appends " · startup default" only when the active path is exactly the stored startup path.
/// </summary>
internal string DesktopWorkspaceDescription=>activeDesktopWorkspace.Length==0?"Supplied / session workspace":activeDesktopWorkspace+(activeDesktopWorkspace==programPreferences.StartupWorkspace?" · startup default":"");
/// <summary>
/// choose forces the dialog even when a path is already active. Cancelling returns with nothing
/// written and the active path unchanged.
/// </summary>
internal void SaveDesktopWorkspace(bool choose){var path=activeDesktopWorkspace;if(choose||path.Length==0){var d=new SaveFileDialog{Filter="Desktop workspace|*.renravikworkspace",FileName=ProductContext.IsOffice?"My Office.renravikworkspace":"My RenraVik.renravikworkspace"};if(d.ShowDialog(this)!=true)return;path=d.FileName;}WriteDesktopWorkspace(path,CaptureDesktopWorkspace());activeDesktopWorkspace=path;StatusText.Text="Workspace saved: "+path;}
/// <summary>
/// Read or validation errors propagate to the caller before anything is applied. The open document
/// is never touched.
/// </summary>
internal void OpenDesktopWorkspace(){var d=new OpenFileDialog{Filter="Desktop workspace|*.renravikworkspace"};if(d.ShowDialog(this)!=true)return;var v=ReadDesktopWorkspace(d.FileName);ApplyDesktopWorkspace(v);activeDesktopWorkspace=d.FileName;StatusText.Text="Opened workspace: "+d.FileName+" · document unchanged";}
/// <summary>
/// Re-reads the active file so a deleted or corrupted workspace cannot become the startup default.
/// </summary>
internal void SetDesktopWorkspaceDefault(){if(activeDesktopWorkspace.Length==0)throw new LayoutException("Save or open a named workspace first.");ReadDesktopWorkspace(activeDesktopWorkspace);AcceptPreferences(programPreferences with{StartupWorkspace=activeDesktopWorkspace});}
/// <summary>
/// Clears the startup path before applying the built-in layout. The office edition gets view 1 and
/// "Toolbox", the print edition view 0 and "Layout".
/// </summary>
internal void RestoreDesktopWorkspaceDefault(){AcceptPreferences(programPreferences with{StartupWorkspace=""});ApplyDesktopWorkspace(new DesktopWorkspaceFile("RenraVik desktop workspace",1,1480,940,true,240,306,118,ProductContext.IsOffice?1:0,ProductContext.IsOffice?"Toolbox":"Layout",true,1,null));activeDesktopWorkspace="";}
/// <summary>
/// Backups go into a SettingsBackups folder beside the preferences file. Each is named by UTC time
/// down to ten-millionths of a second, so repeated resets do not collide.
/// </summary>
internal static string BackupPreferences(string path,Preferences prior){string folder=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,"SettingsBackups");string backup=Path.Combine(folder,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff")+".renraviksettings");Directory.CreateDirectory(Path.GetDirectoryName(backup)!);PersonalisationWindow.WritePortable(backup,ValidatePreferences(prior,false));return backup;}
/// <summary>
/// The backup is written first, so if it throws, the preferences file is not reset.
/// </summary>
internal static string ResetPreferencesFile(string path,Preferences prior){string backup=BackupPreferences(path,prior);WritePreferences(path,SuppliedPreferences());return backup;}
/// <summary>
/// Refused in verification mode. The backed-up state takes hints, favourites and step from the live
/// controls, so unsaved UI changes are kept. Returns the backup path.
/// </summary>
internal string RestoreFactoryPreferences(){if(Environment.GetCommandLineArgs().Any(a=>a.StartsWith("--verify-")))throw new LayoutException("Interactive reset is disabled in verification mode.");string backup=ResetPreferencesFile(preferencesPath,programPreferences with{Hints=HintsInput.IsChecked==true,Favourites=favourites.ToArray(),NumberStep=NumericInput.Step});AcceptPreferences(SuppliedPreferences());activeDesktopWorkspace="";ApplyDesktopWorkspace(new DesktopWorkspaceFile("RenraVik desktop workspace",1,1480,940,true,240,306,118,ProductContext.IsOffice?1:0,ProductContext.IsOffice?"Toolbox":"Layout",true,1,null));return backup;}

internal Preferences CurrentDesktopPreferences=>programPreferences;
internal void SetPreferenceSavingMode(bool automatic)=>AcceptPreferences(programPreferences with{AutoSavePreferences=automatic});
/// <summary>
/// Depth-first pre-order walk of the logical tree. Children that are not DependencyObjects, such as
/// plain string content, are skipped.
/// </summary>
#if false // repeat of LogicalDescendants (MainWindow.ClickWaitHelpersAndNestedTypes.cs)
static IEnumerable<DependencyObject> LogicalDescendants(DependencyObject root){foreach(var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()){yield return child;foreach(var nested in LogicalDescendants(child))yield return nested;}}
#endif
/// <summary>
/// Titles are matched ordinally against button content, including access-key underscores and
/// ellipses. In the office edition every toolbar button not listed in autoHidden is collapsed. In
/// the print edition only the three printOnlyHidden buttons are collapsed.
/// </summary>
void InitializeProductSurface(){BrandHeader.Text=ProductContext.Name;AddSharedRegistrationMenu();Title=$"{ProductContext.Name} {BuildVersion} · {ProductContext.Purpose}";VersionHeader.Text=ProductContext.Purpose.ToUpperInvariant()+" "+BuildVersion;var autoHidden=new[]{"Start a task…","Shared jobs…","Assemble PDFs…","↶ Undo","↷ Redo","_Tools & sequences…","Document window…","_Save job…","Open job…","Help & examples","Sample PDF…","Settings & preferences…","Licence & trials…","Auto Fix…","True redaction…","Tagged reading order…","Register / capture…","Straighten & clean scans…","Read aloud / OCR…"}.ToHashSet(StringComparer.Ordinal);var printOnlyHidden=new[]{"True redaction…","Tagged reading order…","Read aloud / OCR…"}.ToHashSet(StringComparer.Ordinal);if(ExperienceInput.Parent is Panel bar){foreach(var item in bar.Children.OfType<WpfButton>()){string title=item.Content?.ToString()??"";if(ProductContext.IsOffice?!autoHidden.Contains(title):printOnlyHidden.Contains(title))item.Visibility=Visibility.Collapsed;}
// The send button is added only when the experience selector sits in a Panel, after the filtering
// above, so it is never hidden by it.
var send=new WpfButton{Content="Send to "+ProductContext.OtherName+"…",ToolTip="Save a complete versioned job package and open it in the other application."};send.Click+=(_,_)=>SendToCompanion();bar.Children.Add(send);}
// Everything from here to the end of the method runs only in the office edition. Layout, Monitor
// and Checks tabs are collapsed.
if(ProductContext.IsOffice){foreach(var tab in InspectorTabs.Items.OfType<TabItem>()){string? title=tab.Header?.ToString();if(title=="Layout"||title=="Monitor"||title=="Checks")tab.Visibility=Visibility.Collapsed;}
// Index 1 is selected for both the inspector tabs and the preview view, and the view selector is
// hidden so that view stays fixed.
InspectorTabs.SelectedIndex=1;PreviewViewInput.SelectedIndex=1;PreviewViewInput.Visibility=Visibility.Collapsed;ExportButton.Content="_Save PDF…";GuidesInput.Content="Page guides";
// Renames every "Reset settings" button found anywhere in the logical tree, not only on the
// toolbar.
if(ProductContext.IsOffice)foreach(var button in LogicalDescendants(this).OfType<WpfButton>().Where(b=>Equals(b.Content?.ToString(),"Reset settings")))button.Content="Reset view";
CoachText.Text="1  Open documents   →   2  Assemble or edit   →   3  Review each page   →   4  Save or print";
// Hides these two buttons wherever they appear in the window.
foreach(var button in LogicalDescendants(this).OfType<WpfButton>()){string? title=button.Content?.ToString();if(title=="Masking tape"||title=="Cover + body…")button.Visibility=Visibility.Collapsed;}
EmptyMessage.Text="Open a PDF or image to begin your document work.";}
}
/// <summary>
/// Dispatches by extension, compared case-insensitively. .renravikpack and .renravikjob open as
/// saved document tabs, and .renravikworkspace goes to OpenWorkspaceAsync. Any other extension is
/// loaded as a PDF.
/// </summary>
internal async Task OpenStartupDocumentAsync(string path){if(Path.GetExtension(path).Equals(".renravikpack",StringComparison.OrdinalIgnoreCase)||Path.GetExtension(path).Equals(".renravikjob",StringComparison.OrdinalIgnoreCase))await OpenSavedDocumentTabAsync(path);else if(Path.GetExtension(path).Equals(".renravikworkspace",StringComparison.OrdinalIgnoreCase))await OpenWorkspaceAsync(path);else await LoadPdfAsync(path);}
/// <summary>
/// Clears the plan and sets imposed output to the untouched source bytes. After the await, if
/// another job became active, it returns without committing history or enabling export.
/// </summary>
async Task RefreshOfficeDocumentAsync(){var source=RequireJob();plan=null;imposed=source.SourceBytes();LayoutErrorPanel.Visibility=Visibility.Collapsed;lastLayoutProblem=null;ClearProblemHighlight();await ShowSourceAsync();if(!ReferenceEquals(job,source))return;CommitHistory();ExportButton.IsEnabled=true;StatusText.Text=$"Ready · {source.Pages.Count} document pages · original retained · {ProductContext.Name}";}
/// <summary>
/// The package is saved before the companion is located, so a cancel or a wrong choice still leaves
/// a usable handoff file. A user-chosen executable must have the other edition's file name and is
/// then remembered in companion-path.txt. The package's full path is passed as a single argument,
/// and all failures are reported through Error.
/// </summary>
void SendToCompanion(){try{RequireDocumentSwitchable();var source=RequireJob();var save=new SaveFileDialog{Title="Save a complete job for "+ProductContext.OtherName,Filter="Shared job package (*.renravikpack)|*.renravikpack",FileName=Path.GetFileNameWithoutExtension(source.SourcePath)+"-"+ProductContext.OtherName+".renravikpack",InitialDirectory=PreferredOutputFolder};if(save.ShowDialog(this)!=true)return;SaveProductionPackage(save.FileName);var location=CompanionExecutable();if(location.Length==0){var open=new OpenFileDialog{Title="Locate "+ProductContext.OtherName+" application (or Cancel to keep the saved handoff)",Filter="Application (*.exe)|*.exe",CheckFileExists=true};if(open.ShowDialog(this)!=true){StatusText.Text="Handoff saved. Open this package in "+ProductContext.OtherName+": "+save.FileName;return;}location=open.FileName;string expected=ProductContext.IsOffice?"RenraVikPOC.exe":"RenraVikOffice.exe";if(!Path.GetFileName(location).Equals(expected,StringComparison.OrdinalIgnoreCase))throw new LayoutException("Choose "+expected+". The handoff package remains saved.");Directory.CreateDirectory(ProductContext.DataRoot);File.WriteAllText(Path.Combine(ProductContext.DataRoot,"companion-path.txt"),location);}Process.Start(new ProcessStartInfo(location){UseShellExecute=false,ArgumentList={Path.GetFullPath(save.FileName)}});StatusText.Text="Saved and opened a job snapshot in "+ProductContext.OtherName+". Later changes remain separate until another explicit handoff.";}catch(Exception ex){Error(ex.Message);}}
/// <summary>
/// Lookup order: the remembered path if that file still exists, then the companion.json map keyed
/// by OtherName, resolved against the base directory. An empty string means not found.
/// </summary>
string CompanionExecutable(){string remembered=Path.Combine(ProductContext.DataRoot,"companion-path.txt");if(File.Exists(remembered)){string stored=File.ReadAllText(remembered).Trim();if(File.Exists(stored))return stored;}string manifest=Path.Combine(AppContext.BaseDirectory,"companion.json");if(File.Exists(manifest)&&JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(manifest))?.TryGetValue(ProductContext.OtherName,out string? relative)==true){string path=Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,relative));if(File.Exists(path))return path;}return "";}
void DirectPrintClick(object sender,RoutedEventArgs e){try{new DirectPrintWindow(this,RequireJob(),plan,AutoFixState()).ShowDialog();}catch(Exception ex){Error(ex.Message);}}
/// <summary>
/// The active document is captured first, so its latest edits are in the snapshot that is offered.
/// </summary>
internal OpenDocumentChoice[] AssemblyDocuments(){RequireDocumentSwitchable();CaptureActiveDocument();return documents.Select(d=>new OpenDocumentChoice(d.Id,d.Name,d.State.Document)).ToArray();}
/// <summary>
/// The commit is not awaited. The wrapper routes its exceptions to Error so none go unobserved.
/// </summary>
internal void ShowDocumentAssembly(){try{var choices=AssemblyDocuments();RequireJob();var window=new DocumentAssemblyWindow(this,choices,activeDocument!.Value);if(window.ShowDialog()==true&&window.Result is not null)_=CommitAssemblyWithErrorsAsync(window.Result,window.Destination,choices);}catch(Exception ex){Error(ex.Message);}}
async Task CommitAssemblyWithErrorsAsync(DocumentAssemblyResult result,Guid? destination,OpenDocumentChoice[] inputs){try{await CommitAssemblyAsync(result,destination,inputs);}catch(Exception ex){Error(ex.Message);}}
/// <summary>
/// Each previewed input must still be open with the same Id and Sha256. Otherwise the page map may
/// describe content that no longer exists.
/// </summary>
internal async Task CommitAssemblyAsync(DocumentAssemblyResult result,Guid? destination,OpenDocumentChoice[] inputs){Licensing.Require(LicenceTier.Full,"Assemble open documents");RequireDocumentSwitchable();CaptureActiveDocument();if(inputs.Any(i=>!documents.Any(d=>d.Id==i.Id&&d.State.Document.Sha256==i.Document.Sha256)))throw new LayoutException("An input changed or closed after preview. Rebuild and review the page map.");
// Without a destination, a new slot is created, capped at eight open documents, and seeded with
// the current state as both working and committed. It is named after the assembled file.
if(destination is Guid id)await SwitchDocumentAsync(id,true);else{if(documents.Count>=8)throw new LayoutException("Eight documents are open. Choose an existing destination, or close one document and preview again.");var current=Current();var slot=new OpenDocumentSlot{Name=Path.GetFileName(result.Document.SourcePath),State=current,Committed=current,History=NewDocumentHistory()};documents.Add(slot);await SwitchDocumentAsync(slot.Id,false);}
// The destination layout is reset to one-up Repeat at Fit on page 0, dropping sheet names, edits
// and manual items.
var source=RequireJob();var layout=CurrentLayout() with{SheetNames=null,SheetEdits=null,ManualItems=[],Mode=LayoutMode.Repeat,Rows=1,Columns=1,Scaling=Scaling.Fit,SelectedPage=0};
await AcceptReviewedDocumentAsync(source,result.Document,"Assemble mapped documents",[new("document-assembly","all",0,0,0,0,result.Journal)],true,layout);
// The new state is captured after display so the document tabs reflect the assembled result.
PreviewViewInput.SelectedIndex=1;await ShowSourceAsync();CaptureActiveDocument();UpdateDocumentTabs();StatusText.Text="Assembled "+result.Map.Length+" pages. Source files remain unchanged; Undo restores this destination's prior working document.";}
/// <summary>
/// Only one comparison window exists at a time. A second call restores and activates it, and the
/// Closed handler clears the field so the next call creates a new one.
/// </summary>
internal void OpenDocumentComparison(){if(comparisonWindow is not null){if(comparisonWindow.WindowState==WindowState.Minimized)comparisonWindow.WindowState=WindowState.Normal;comparisonWindow.Activate();return;}comparisonWindow=CreateDocumentComparisonWindow(this);comparisonWindow.Closed+=(_,_)=>comparisonWindow=null;comparisonWindow.Show();}
/// <summary>
/// The window reaches the host only through these callbacks. The AutoSavePreferences value is
/// copied at creation, so later changes do not reach an open window.
/// </summary>
internal DocumentComparisonWindow CreateDocumentComparisonWindow(Window owner,string? profile=null,bool testing=false)=>new(owner,()=>RequireJob(),(document,page,width)=>ToolBitmapAsync(document,page,width),()=>Licensing.Require(LicenceTier.Professional,"PDF comparison export"),window=>SharedDesktop.DesktopFeedback.Show(window,ProductContext.Name,ProductContext.Version,Path.Combine(ProductContext.DataRoot,"Feedback")),profile??Path.Combine(ProductContext.DataRoot,"DocumentComparison"),Path.Combine(AppContext.BaseDirectory,"Examples","Comparison"),programPreferences.AutoSavePreferences,testing);
/// <summary>
/// Refused in commercial builds. The fixture's SHA-256 is recorded before the window's own Verify
/// runs and compared afterwards, so any change to the host job fails the run.
/// </summary>
public async Task VerifyDocumentComparisonAsync(string fixture,string output){if(Licensing.Commercial)throw new Exception("Positive module verification requires an explicit development build.");Directory.CreateDirectory(output);await LoadPdfAsync(fixture);string original=RequireJob().Sha256;var window=CreateDocumentComparisonWindow(this,Path.Combine(output,"profile"),true);window.Show();await window.Verify(output);window.Close();if(RequireJob().Sha256!=original)throw new Exception("Comparison changed host artwork.");
// The PASS file is written only after the hash comparison above has succeeded.
File.WriteAllText(Path.Combine(output,"host-checks.txt"),"PASS Integrated native callbacks and exact original source preservation\n");}
}
