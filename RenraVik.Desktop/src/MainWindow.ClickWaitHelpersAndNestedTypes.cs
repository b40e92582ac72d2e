/*
 * Gathers MainWindow members for the page-guide preview, page shortcuts and print-check runs, plus
 * static helpers that press buttons and wait on other windows. Guide rectangles are drawn at twice
 * page units, with the stroke scaled against zoom. Shortcut keys become action strings handed to
 * PageCommandAsync. The Check and Verify helpers throw when their
 * condition is false, and the Check overloads record each passed name in the argument's checks
 * list. Click helpers raise Button.ClickEvent directly, then poll or await the window's own task
 * with a deadline.
 */
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Control;
using RenraVik.Pdf;
using RenraVik.Intake;
using RenraVik.Workflow;
using RenraVik.WorkspaceClient;
using SharedRegistration;
using PdfSharp.Drawing;
namespace RenraVik.App;
public partial class MainWindow : Window
{
/// <summary>
/// Zero-size or negative rectangles draw nothing. Coordinates double from page units to canvas
/// units, and thickness is divided by zoom so the line looks constant on screen. Zoom below 0.15 is
/// clamped, so at zoom 0.1 a thickness of 1 becomes about 6.67 rather than 10. Dashed guides use a
/// 4-on, 3-off pattern.
/// </summary>
void Dashed(PageRectangle r,Brush colour,bool dashed=false,double thickness=1){ if(r.Width<=0||r.Height<=0)return; var rect=new Rectangle{Width=r.Width*2,Height=r.Height*2,Stroke=colour,StrokeThickness=thickness/Math.Max(.15,zoom),StrokeDashArray=dashed?[4,3]:null}; Canvas.SetLeft(rect,r.X*2);Canvas.SetTop(rect,r.Y*2);Guides.Children.Add(rect); }
/// <summary>
/// Throws with the name when the condition fails and otherwise records it, so the list holds only
/// passed checks in call order.
/// </summary>
static void Check(bool ok,string name,ref kq result){if(!ok)throw new Exception(name);result.checks.Add(name);}
static void Check(bool ok,string name,ref ku result)
{
if(!ok)throw new Exception(name); result.checks.Add(name);
}
/// <summary>
/// Depth-first pre-order walk: each child is yielded before its own descendants. Children that are
/// not DependencyObjects, such as plain strings, are skipped, and recursion depth follows tree
/// depth.
/// </summary>
internal static IEnumerable<DependencyObject> LogicalDescendants(DependencyObject node)
{
foreach(var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
{
yield return child;
foreach(var grandchild in LogicalDescendants(child))yield return grandchild;
}
}
#if false // repeat of Require (MainWindow.SharedTablesAndCheckHelpers.cs)
/// <summary>
/// Throws a plain Exception carrying the reason when false and does nothing otherwise; Ensure,
/// Expect and Verify behave the same way.
/// </summary>
internal static void Require(bool ok,string why){if(!ok)throw new Exception(why);}
#endif
static void Check(bool value,string name,ref lk result)
{
if(!value)throw new Exception(name); result.checks.Add(name);
}
bool IsSelectedCheckTool(ToolSpec t)=>t.Id==selectedCheck.Tool;
/// <summary>
/// Only the Range field is rewritten. With no selected page it becomes "all"; otherwise the
/// zero-based page is shown one-based, so page 0 becomes "1". Other fields pass through unchanged.
/// </summary>
FieldSpec WithSelectedCheckRange(FieldSpec f)=>f.Key=="Range"?f with{Value=selectedCheck.Page is null?"all":$"{selectedCheck.Page+1}"}:f;
/// <summary>
/// Async void handler: failures are caught here and shown in the summary text, because an exception
/// leaving an async void method would not reach any caller.
/// </summary>
async void OnRunPrintChecks(object sender,EventArgs args)
{
try{await RunPrintChecksAsync();}catch(Exception e){checkSummary.Text=e.Message;}
}
async void OnRerunPrintChecks(object sender,EventArgs args)
{
try{await RunPrintChecksAsync();}catch(Exception e){checkSummary.Text=e.Message;}
}
/// <summary>
/// Behaves like the other Check overloads but throws InvalidOperationException, so a catch on that
/// type sees it.
/// </summary>
static void Check(bool value,string name,ref lw result)
{
if(!value)throw new InvalidOperationException(name); result.checks.Add(name);
}
#if false // repeats of Ensure and Expect (MainWindow.SharedTablesAndCheckHelpers.cs)
internal static void Ensure(bool value,string why){if(!value)throw new Exception(why);}
internal static void Expect(bool condition,string message){if(!condition)throw new Exception(message);}
#endif
// Clicks the single button whose Content matches, without style-based searching.
internal static void ClickButton(DependencyObject window,string content)=>window.Walk<Button>().Single(b=>b.Content?.ToString()==content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
// Polls a caller-supplied predicate until it holds, failing with the message after 45 seconds.
internal static async Task WaitUntilAsync(Func<bool> ready,string message)
{
// The predicate is tested before any delay, so one that already holds returns at once; otherwise
// it is rechecked every 40 ms.
var until=DateTime.UtcNow.AddSeconds(45);
while(!ready())
{if(DateTime.UtcNow>until)throw new InvalidOperationException(message);await Task.Delay(40);}
}
// Click a tile button and wait for it to finish running. The caption lives on the
// button's Content, so walk the tree for the matching button rather than a class-name
// heuristic. Returns with the window idle (IsBusy false), or throws with the window's status when the wait expires.
internal static async Task ClickTileAndWaitAsync(RoutingWindow window,string caption)
{
// Single throws when no button or more than one button carries this caption.
window.Walk<Button>().Single(b=>b.Content?.ToString()==caption).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
// Status is read as the argument before waiting starts, so the timeout message carries the status
// at that moment, not at expiry.
await WaitUntilAsync(()=>!window.IsBusy,window.Status);
}
static void Check(bool ok,string name,ref nc result)
{
if(!ok)throw new InvalidOperationException(name); result.checks.Add(name);
}
// Click the window's create button and wait for that window to finish.
internal static async Task ClickCreateSampleAsync(SampleWindow window)
{
// Unlike the other waits, this one never throws. After 30 seconds it returns even if the window is
// still open with the button disabled.
window.CreateButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
// Wait for the button to re-enable, for the window to close, or for 30 seconds to pass.
var until=DateTime.UtcNow.AddSeconds(30);
while(window.IsVisible&&!window.CreateButton.IsEnabled&&DateTime.UtcNow<until)await Task.Delay(30);
}
static void Check(bool pass,string description,ref nf result)
{
if(!pass)throw new InvalidOperationException(description); result.checks.Add(description);
}
// Clicks a scan-cleanup window button and waits for the window's last operation.
internal static async Task ClickScanCleanupAsync(ScanCleanupWindow window,Button button)
{
// LastOperation is read after the click is raised, and awaiting it passes on any exception that
// task ends with.
button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
await window.LastOperation;
}
// Closes the window and lets its own close path run, exactly as a user
// closing it does. Returns once the window has actually closed, or throws when
// it is still open after a bounded wait.
internal static async Task CloseScanCleanupAsync(ScanCleanupWindow window)
{
// Close runs the window's closing handlers first. The operation is then awaited before visibility
// is polled every 20 ms for up to 20 seconds.
window.Close();
await window.LastOperation;
var deadline=DateTime.UtcNow.AddSeconds(20);
while(window.IsVisible&&DateTime.UtcNow<deadline)await Task.Delay(20);
if(window.IsVisible)throw new Exception("Scan cleanup did not drain and close.");
}
// Click a Semantic Tagging window button (the window's real click wiring) and wait for it to finish.
internal static async Task ClickSemanticTaggingAsync(SemanticTaggingWindow window,Button button)
{
button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
await window.LastOperation;
}
// Polls a shared-window test condition until true, failing after 20 seconds.
internal static async Task WaitForSharedWindowAsync(Func<bool> condition)
{
// The condition is checked after each 30 ms delay and before the deadline test, so a final true
// result still wins.
var until=DateTime.UtcNow.AddSeconds(20);
while(!condition()){if(DateTime.UtcNow>until)throw new InvalidOperationException("Shared window verification timed out");await Task.Delay(30);}
}
// Replays a shared job: the window's own refusal (already completed or discarded, or in use
// by another window) reports false instead of throwing.
internal static async Task<bool> TryReplayAsync(SharedJobsWindow w)
{
// Only the two named refusal messages become false. Any other LayoutException, or any other
// exception type, still propagates.
try
{
await w.ReplayAsync();
return true; // Replayed through this window's own route.
}
catch(LayoutException e) when(e.Message.Contains("already completed or discarded")
||e.Message.Contains("Another RenraVik window is using"))
{
return false; // The window's own no-route verdict for an absent candidate.
}
}
static void Check(bool value,string name,ref no result)
{
if(!value)throw new Exception(name); result.checks.Add(name);
}
/// <summary>
/// Layout is compared as serialized JSON text, so it matches only when every serialized value
/// matches. Commands use SequenceEqual, so both order and count matter. Any single difference
/// throws.
/// </summary>
void EnsurePreparedStateUnchanged(ref SheetEditCandidate candidate)
{
var capturedNow=CaptureSheetEditingState();
// The captured source, whole layout settings and recorded steps must equal those the
// candidate was prepared under.
if(capturedNow.Source.Sha256!=candidate.prepared.Original.Source.Sha256
||JsonSerializer.Serialize(capturedNow.Layout)!=JsonSerializer.Serialize(candidate.prepared.Original.Layout)
||!capturedNow.Commands.SequenceEqual(candidate.prepared.Original.Commands))
throw new LayoutException("The source, recorded steps or sheet layout changed. Refresh the sheet editor and review a new candidate.");
}
#if false // repeat of NearlyEqual (MainWindow.SharedTablesAndCheckHelpers.cs)
// Tolerance for geometry assertions: values within 0.0002 count as equal.
internal static bool NearlyEqual(double value,double expected)=>Math.Abs(value-expected)<0.0002;
#endif
// Clicks the numeric up-arrow repeat button beside the TextBox passed.
internal static void ClickNumericUp(TextBox input)=>((RepeatButton)((StackPanel)((Grid)input.Parent).Children[1]).Children[0]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
// Shuts the standardisation window through its own close wiring and returns only once its
// work has drained and the window has really closed.
internal static async Task CloseStandardiseAsync(StandardisePagesWindow window)
{
// Ready and LastRender are both awaited, so a failure in either surfaces here before the
// visibility poll.
window.Close();
await window.Ready;
await window.LastRender;
var deadline=DateTime.UtcNow.AddSeconds(20);
while(window.IsVisible&&DateTime.UtcNow<deadline)await Task.Delay(20);
if(window.IsVisible)throw new InvalidOperationException("Standardisation window did not close after work drained.");
}
internal static void Verify(bool value,string why)
{
if(!value)throw new Exception(why);
}
// Page-level shortcuts: Delete, ctrl+c/x/v, plus ctrl+a on the
// thumbnail list when it owns the keyboard.
async void OnPageShortcutKeyDown(object sender,KeyEventArgs e)
{
// Stops when another handler already took the key, when page editing is off, or when
// PageShortcutFocus rejects the focused element.
if(e.Handled||!CanPageEdit||!PageShortcutFocus(System.Windows.Input.Keyboard.FocusedElement as DependencyObject))return;
string action=null;
// Modifiers must equal Control exactly, so Ctrl+Shift+C maps to nothing. Paste always inserts
// after the current position.
if(System.Windows.Input.Keyboard.Modifiers==ModifierKeys.Control)action=e.Key switch{Key.C=>"copy",Key.X=>"cut",Key.V=>"paste-after",_=>null};
if(System.Windows.Input.Keyboard.Modifiers==ModifierKeys.None&&e.Key==Key.Delete)action="delete";
// Ctrl+A is taken only while focus is inside the page list. Elsewhere the key stays unhandled for
// other controls.
if(System.Windows.Input.Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.A&&PageList.IsKeyboardFocusWithin)
{PageList.SelectAll();e.Handled=true;return;}
// Handled is set before the await, so the key does not travel further while the command runs.
if(action is not null){e.Handled=true;await PageCommandAsync(action);}
}
// A left click on the preview hands keyboard focus to its scroll host.
void OnPreviewMouseDown(object sender,MouseButtonEventArgs e)
{if(e.ChangedButton==MouseButton.Left)PreviewScroll.Focus();}
void Check(bool ok,string name,ref PageSelectionChecks result)
{
if(!ok)throw new Exception(name); result.checks.Add(name);
}
/// <summary>
/// Clears first, so the selection ends up exactly the given indices. An index outside the item
/// range throws.
/// </summary>
void SelectPages(int[] indices,ref PageSelectionChecks result)
{
PageList.UnselectAll();
foreach(var i in indices)PageList.SelectedItems.Add(PageList.Items[i]);
}
// Desktop-owned workspace view: window size, panels, view and tab, with no licence,
// activation or output fields.
internal sealed record DesktopWorkspaceFile(string Format="RenraVik desktop workspace",int Version=1,double Width=1480,double Height=940,bool ShowPagePanel=true,double PagePanelWidth=240,double InspectorWidth=306,double ThumbnailHeight=118,int View=0,string Tab="Layout",bool Hints=true,double NumberStep=1,string[]Favourites=null);
// HttpMessageHandler fixture answering with a canned status and body so the licence verifier's request
// and response handling run without a registration service; Body captures the request content.
sealed class LicenceTestHandler(string response,HttpStatusCode status=HttpStatusCode.OK):HttpMessageHandler
{
/// <summary>
/// Holds the body of the most recent request; each send overwrites it.
/// </summary>
internal string Body;
protected override async Task<HttpResponseMessage>SendAsync(HttpRequestMessage request,CancellationToken cancellationToken)
{
Body=await request.Content.ReadAsStringAsync(cancellationToken);
// Every request gets the same status and JSON body, whatever its method or address.
return new(status){Content=new StringContent(response,Encoding.UTF8,"application/json")};
}
}
/// <summary>
/// Calls the callback straight away on the reporting thread. Progress&lt;T&gt;, by contrast, posts
/// through its captured synchronization context.
/// </summary>
sealed class ImmediateProgress(Action<int> callback):IProgress<int>
{
public void Report(int value)=>callback(value);
}
// Per-open-document state.
sealed class OpenDocumentSlot
{
internal required string Name;
/// <summary>
/// Id and DraftId are generated fresh for each slot, so two slots opened on the same file still
/// differ.
/// </summary>
internal Guid Id=Guid.NewGuid();
/// <summary>
/// State and History are required, so a slot cannot be created without them; Committed and Previous
/// start null.
/// </summary>
internal required Snapshot State;
internal required UndoHistory<Snapshot> History;
internal Snapshot Committed;
internal Snapshot Previous;
/// <summary>
/// Zoom starts at 1, the unscaled view.
/// </summary>
internal double Zoom=1;
internal int Side;
internal int View;
internal int Rotation;
internal string Output;
internal string DraftId=Guid.NewGuid().ToString("N");
internal string DraftHash="";
}
// Remembered desktop preferences; absent keys fall back to these defaults.
internal partial record Preferences(int Level=0,bool Hints=true,string[] Favourites=null,double NumberStep=1,int ProofDpi=72,double ProofDensity=30,RenraVik.Pdf.PrintCheckOptions Checks=null,RenraVik.Core.LayoutSettings StartupLayout=null,PageNamePreset[] PageNames=null,bool ShowPagePanel=true,double PagePanelWidth=240,double InspectorWidth=306,double ThumbnailHeight=118,int StartupView=0,string StartupTab="Layout",bool FitOnOpen=true,string OutputFolder="",string PrintFileSuffix="-PRINTER",int RecoverySeconds=35,ShortcutBinding[] Shortcuts=null,bool AutoSavePreferences=false,string StartupWorkspace="");
}
