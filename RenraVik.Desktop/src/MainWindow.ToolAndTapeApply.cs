/*
 * Applies a document tool or masking tape to the loaded PDF job. Each path checks the busy flag,
 * builds the next job on a background task and passes its pages to Imposer.Create before
 * committing. The commit then replaces the job and the command list, sets the change name and
 * settings, and redisplays the job. The busy flag is cleared in finally, so a failed step keeps
 * the previous job and commands.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.BundleQueue;
using RenraVik.WindowsDelivery;
using PdfSharp.Pdf.IO;
using RenraVik.Control;
using RenraVik.Intake;
using Path = System.IO.Path;
using PageRange = RenraVik.Core.PageRange;

namespace RenraVik.App;

public partial class MainWindow : Window
{
 /// <summary>
 /// A caller may pass an already processed job in prepared; otherwise DocumentTools.Apply
 /// runs on a thread pool task. The product, license and busy checks throw before busy is set.
 /// </summary>
 internal async Task ApplyToolAsync(ToolRequest request, PdfJob? prepared = null)
 {
  if (ProductContext.IsOffice) ProductContext.Require(request.Kind);
  Licensing.RequireTool(request.Kind);
  if (busy) throw new LayoutException("Wait for the current document operation to finish.");
  busy = true; debounce.Stop();
  try
  {
   ValidateToolPaper(request);
   var input = RequireJob();
   var next = prepared ?? await Task.Run(() => DocumentTools.Apply(input, request));
   var settings = ReadSettings();
   if(request.Kind=="stripinfo") settings = settings with {IncludeLayoutInfo=false};
   // Gutters are raised to at least twice the bleed: with A=3, GutterX 4 and GutterY 8, the result
   // is GutterX 6 and GutterY 8.
   if(request.Kind=="repairbleed") settings = settings with {Box=BoxKind.Trim,Bleed=request.A, GutterX=Math.Max(settings.GutterX,request.A*2),GutterY=Math.Max(settings.GutterY,request.A*2)};
   // A tool may change page count (split/blank). Drop stale manual overrides
   // instead of applying them to the wrong page after the job grows or shrinks;
   // Auto remains a valid continuity-preserving choice.
   if(settings.Mode==LayoutMode.Manual && next.Pages.Count!=input.Pages.Count) settings = settings with {Mode=LayoutMode.NUp,ManualItems=Array.Empty<ManualItem>()};
   // SelectedPage is clamped to the new last page: a job that drops from 10 pages to 4 with page 7
   // selected uses 3. Any exception here aborts before the commit.
   if(!ProductContext.IsOffice) Imposer.Create(next.Pages, settings with {SelectedPage=Math.Min(settings.SelectedPage,next.Pages.Count-1)});
   if(!string.IsNullOrWhiteSpace(request.File)) protectedSources.Add(Path.GetFullPath(request.File));
   // Falls back to the raw Kind when no catalog tool matches.
   changeName = ToolCatalog.All.FirstOrDefault(t=>SameTool(t,request))?.Title ?? request.Kind;
   commands = [..commands,request]; job=next; ApplySettings(settings); await DisplayJobAsync();
  }
  finally { busy = false; }
 }
 internal async Task ApplyMaskingTapeAsync(string range)
 {
  if (busy) throw new LayoutException("Wait for the current operation to finish.");
  var input = RequireJob();
  if(tapeDrafts.Length==0) throw new LayoutException("Drag over the page to draw at least one piece of tape.");
  // Drafts are tied to the document hash they were drawn on.
  if(tapeDocumentSha!=input.Sha256) throw new LayoutException("The document changed. Reopen the masking tool and draw the rectangles again.");
  var drafts=tapeDrafts.ToArray();
  // With Multiple pages, "This page" resolves to every page your rectangles
  // were drawn on. A command stores its range, so each command carries only
  // the rectangles for those pages — Apply and Reset keep working per command.
  var multiple = drafts.Select(t=>t.Page).Distinct().Count()>1;
  // With drafts on several pages (or "current"), each command covers only its draft's page.
  var requests = drafts.Select(MaskRequest(multiple,range)).ToArray();
  // Check every rectangle against its page before mutating the loaded document.
  foreach(var request in requests)foreach(var pageIndex in PageRange.Parse(request.Range,input.Pages.Count))
  {
   var size=input.Pages[pageIndex].Size(BoxKind.Media);
   // Allows 0.00001 mm of rounding, so on a 210 mm wide page a rectangle at A=200 with C=10.000005
   // still passes.
   if(request.A<0||request.B<0||request.A+request.C>size.Width+.00001||request.B+request.D>size.Height+.00001)
    throw new LayoutException($"Tape extends beyond page {pageIndex+1} ({size.Width:0.##} × {size.Height:0.##} mm). Draw a smaller rectangle or narrow the page range.");
  }
  var settings=ReadSettings();
  // The flags are set only after validation, so an out-of-page rectangle leaves them unchanged.
  busy=applyingTape=true; debounce.Stop();
  try
  {
   // Both heavy operations must fully finish before we publish the committed
   // pair. If either throws, the original job, commands and sidecar state remain
   // untouched and another Apply can safely reuse the same draft rectangles.
   var next=await Task.Run(ApplyRequests(input,requests));
   Imposer.Create(next.Pages,settings);
   // These rectangles are now bound to the accepted document revision.
   lastTape=drafts;
   // Drafts and their history are cleared only after a successful apply.
   tapeDrafts=Array.Empty<TapeDraft>(); tapeHistory.Clear();
   job=next; tapeDocumentSha=next.Sha256;
   commands=[..commands,..requests]; changeName=$"Apply {requests.Length} pieces of masking tape"; ApplySettings(settings);
   await DisplayJobAsync(); tapeWindow?.UpdateDrafts(tapeDrafts); tapeWindow?.Message("Tape applied to the job. Red outlines are gone. Ctrl+Z in the main window undoes the complete application; Peel removes applied tape.");
  }
  finally { busy=applyingTape=false; }
 }
}
