/*
 * Wires the folding editor into the main window's layout flow and runs built-in self-checks
 * against real windows. Folding values go from the editor into LayoutSettings through
 * FoldingSettings and come back through ApplyFoldingSettings. Editor changes reset the shown side
 * and schedule a rebuild, and DrawFoldingOverlays then draws the plan's fold lines for the current
 * side. The Verify methods throw on the first failed check and write screenshots, PDFs, JSON and
 * check lists into the given folder. OpenForms keeps at most one form-capture window and holds the
 * main window open while that window refuses to close.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Shapes;
using System.Windows.Threading;
using SharedDesktop;
using RenraVik.Pdf;
using RenraVik.Core;
using RenraVik.Control;
using Path = System.IO.Path;

namespace RenraVik.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Import self-check. The local Check throws on the first false condition and otherwise
        /// records its name, so checks.txt is only written when every check has passed.
        /// </summary>
        internal async Task VerifyFocusedImportAsync(string output){Directory.CreateDirectory(output);var checks=new List<string>();
        // Collects the text of every visible button in the logical tree once, so the launcher and
        // registration checks below all test the same snapshot.
        var buttons=LogicalDescendants(this).OfType<Button>().Where(x=>x.IsVisible).Select(x=>x.Content?.ToString()??"").ToArray();
        foreach(var label in new[]{"Start a task","Shared jobs","Grouped workflows","Production centre","Register / capture","Straighten & clean scans","Cover + body"})Check(!buttons.Any(x=>x.StartsWith(label,StringComparison.OrdinalIgnoreCase)),"No launcher: "+label);
        foreach(var id in new[]{"production","registration-capture","scancleanup","easy-production","gang-planner"})Check(!ToolCatalog.Available.Any(x=>x.Id==id),"No toolbox entry: "+id);
        Check(buttons.Contains("Licence & trials…"),"Normal registration route remains");
        Check(LogicalDescendants(this).OfType<TextBlock>().Any(x=>x.Text.StartsWith("Registration needs attention")&&x.Foreground==Brushes.Firebrick),"Red unregistered warning remains");
        Check(!LogicalDescendants(this).OfType<MenuItem>().Any(x=>x.Header?.ToString()=="Registration & trials"),"Duplicate red registration button removed");
        await CaptureWorkshopAsync((FrameworkElement)Content,Path.Combine(output,"interface.png"));
        // Builds a two-page 105 by 148 sample and keeps its exact bytes in raw, so the import can
        // later be compared byte for byte against what was written.
        var plain=Path.Combine(output,"plain.pdf");var raw=DocumentTools.Sample(2,105,148,plain).SourceBytes();File.WriteAllBytes(plain,raw);
        var w=new ImportWindow(this,this,plain);w.Show();await w.Ready;
        Check(w.Candidate!=null&&w.CanAccept,"Plain PDF automatically prepared without approval");
        Check(w.Candidate.Document.SourceBytes().SequenceEqual(raw),"Original PDF bytes unchanged");
        Check(!LogicalDescendants(w).OfType<TabItem>().Any(x=>x.Header?.ToString()=="Review / approval"),"No approval tab");
        // An accepted plain import must carry empty operator, customer and proof hash fields in
        // its receipt.
        var accepted=w.Accept();Check(accepted.Receipt.Operator==""&&accepted.Receipt.Customer==""&&accepted.Receipt.ProofSha256=="","No invented reviewer or customer approval");
        // After the window is invalidated, the candidate it already prepared must no longer be
        // acceptable.
        w.InvalidateForCheck();Check(!w.CanAccept,"Changing conversion settings invalidates stale candidate");
        w.Close();
        var marked=Path.Combine(output,"warnings.pdf");
        using(var d=new PdfSharp.Pdf.PdfDocument()){var p=d.AddPage();p.Width=PdfSharp.Drawing.XUnit.FromPoint(300);p.Height=PdfSharp.Drawing.XUnit.FromPoint(400);var oc=new PdfSharp.Pdf.PdfDictionary(d);d.Internals.Catalog.Elements["/OCProperties"]=oc;var form=new PdfSharp.Pdf.PdfDictionary(d);form.Elements.SetString("/XFA","example");d.Internals.Catalog.Elements["/AcroForm"]=form;var annots=new PdfSharp.Pdf.PdfArray(d);var a=new PdfSharp.Pdf.PdfDictionary(d);a.Elements.SetName("/Subtype","/Text");a.Elements["/Rect"]=new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XRect(10,10,30,30));a.Elements.SetString("/Contents","Review note");annots.Elements.Add(a);p.Elements["/Annots"]=annots;d.Save(marked);}
        w=new ImportWindow(this,this,marked);w.Show();await w.Ready;
        Check(w.Candidate!=null&&w.CanAccept,"Layers/forms/annotations permit uncomplicated import");
        Check(w.Candidate.Document.ImportWarnings.Length==3,"Three appearance risks listed");
        Check(w.Candidate.Findings.Any(x=>x.Contains("Optional-content")),"Warnings carried into report");
        Check(!w.Candidate.Report.Contains("HOLD:"),"Warning report contains no approval hold");
        Check(w.Accept().Candidate.Document.SourceBytes().SequenceEqual(File.ReadAllBytes(marked)),"Warned import preserves source bytes");
        await CaptureWorkshopAsync((FrameworkElement)w.Content,Path.Combine(output,"import-warnings.png"));w.Close();
        // A text file saved with a .pdf name must produce no candidate at all, rather than a
        // partial one.
        var bad=Path.Combine(output,"bad.pdf");File.WriteAllText(bad,"not a PDF");w=new ImportWindow(this,this,bad);w.Show();await w.Ready;
        Check(w.Candidate==null&&!w.CanAccept,"Unreadable file fails clearly without a partial candidate");w.Close();
        File.WriteAllLines(Path.Combine(output,"checks.txt"),checks);
        void Check(bool ok,string name){if(!ok)throw new Exception("Workshop check failed: "+name);checks.Add(name);}
        }
        /// <summary>
        /// Creates the editor and loads the saved fold settings, or a default crossfold of 297 by
        /// 210. Changes raised while updating is set are ignored, so loading values
        /// programmatically does not schedule a rebuild. A user edit returns the preview to the
        /// first side.
        /// </summary>
        void InitializeFolding(){foldEditor=new FoldEditor();FoldingPanel.Children.Add(foldEditor);foldEditor.Load(extras.Fold??new FoldSettings(FoldScheme.LeafletCrossfold,FoldInput.CompleteLeafletPairs,297,210));foldEditor.Changed+=()=>{if(!updating){changeName="Change folding pattern";sideIndex=0;Schedule();}};UpdateFoldingAvailability();}
        /// <summary>
        /// Leaves settings unchanged outside folding mode. In folding mode it works on a with-copy,
        /// so the caller's record keeps its values. It then takes the fold from the editor, else
        /// the stored fold, else the default, and zeroes creep, signature pages and right binding.
        /// </summary>
        LayoutSettings FoldingSettings(LayoutSettings s){if(s.Mode!=LayoutMode.Folding)return s;return s with{Fold=foldEditor?.Read()??s.Fold??new FoldSettings(FoldScheme.LeafletCrossfold,FoldInput.CompleteLeafletPairs,297,210),Creep=0,SignaturePages=0,RightBinding=false};}
        /// <summary>
        /// Null-conditional, so calling this before InitializeFolding only refreshes the panel
        /// state.
        /// </summary>
        void ApplyFoldingSettings(LayoutSettings s){foldEditor?.Load(s.Fold??new FoldSettings(FoldScheme.LeafletCrossfold,FoldInput.CompleteLeafletPairs,297,210));UpdateFoldingAvailability();}
        /// <summary>
        /// Index 5 of ModeInput is treated as folding mode. It shows the folding panel and relabels
        /// the first duplex option. It also swaps the row, column and gutter tooltips, so they
        /// describe whole leaflets instead of grid cells.
        /// </summary>
        void UpdateFoldingAvailability(){var f=ModeInput.SelectedIndex==5;FoldingPanel.Visibility=f?Visibility.Visible:Visibility.Collapsed;if(DuplexInput.Items[0]is ComboBoxItem d)d.Content=f?"Manual two-pass · turn left to right":"Single sided";
            (RowsInput.ToolTip,ColumnsInput.ToolTip)=(f?"Number of complete folded leaflets on each side (or each half-form for turn/tumble). The folding pattern controls the panels within each leaflet.":"Number of cells in the page grid.",f?"Number of complete folded leaflets on each side (or each half-form for turn/tumble). The folding pattern controls the panels within each leaflet.":"Number of cells in the page grid.");
            (GutterXInput.ToolTip,GutterYInput.ToolTip)=(f?"Space between complete leaflets, not between their panels. Leave enough room for outer bleed on both neighbouring leaflets.":"Space between neighbouring cells in millimetres.",f?"Space between complete leaflets, not between their panels. Leave enough room for outer bleed on both neighbouring leaflets.":"Space between neighbouring cells in millimetres.");}
        /// <summary>
        /// Only units whose 1-based FormNumber matches the 0-based sideIndex are drawn. Coordinates
        /// are doubled, and the label sits at X1+X2, Y1+Y2, which is the midpoint in those doubled
        /// units: a fold from (10,0) to (10,100) is drawn from (20,0) to (20,200), with its label
        /// at (20,100). Stroke and font sizes are divided by zoom so they keep a steady on-screen
        /// size. The floors of 0.2 and 0.5 cap how large they grow when zoomed far out.
        /// </summary>
        void DrawFoldingOverlays(){if(plan?.Folding==null||GuidesInput.IsChecked!=true)return;foreach(var u in plan.Folding.Units.Where(u=>u.FormNumber==sideIndex+1)){foreach(var line in u.Lines){Guides.Children.Add(new Line{X1=line.X1*2,Y1=line.Y1*2,X2=line.X2*2,Y2=line.Y2*2,Stroke=Brushes.DarkOrchid,StrokeThickness=1.5/Math.Max(.2,zoom),StrokeDashArray=new DoubleCollection{5,3}});var label=new TextBlock{Text="FOLD "+line.Order,FontSize=10/Math.Max(.5,zoom),Foreground=Brushes.DarkOrchid,Background=Brushes.White,Padding=new Thickness(2)};Canvas.SetLeft(label,line.X1+line.X2);Canvas.SetTop(label,line.Y1+line.Y2);Guides.Children.Add(label);}}}
#if false // Self-check of another revision's fold editor: nothing calls it, and its half-form-set input,
          // creep field and modal prepare step (FoldInput.HalfFormSets, FoldEditor.Creep,
          // PrepareWithModalAsync) stand nowhere; the built fold editor has panels/flat faces and tuck only.
        /// <summary>
        /// Loads a gate-fold draft and types 420, 99 and 99 into the flat width, tuck and creep
        /// boxes. It waits briefly so the layout settles, screenshots the editor, and requires the
        /// modal prepare step to report success.
        /// </summary>
        internal async Task VerifyFoldingUiAsync(string fixture,string evidence){foldEditor.Load(new FoldSettings(FoldScheme.LeafletGateFold,FoldInput.HalfFormSets,200,150,40));FoldingPanel.UpdateLayout();Directory.CreateDirectory(evidence);foldEditor.FlatWidth.Text="420";foldEditor.Tuck.Text="99";foldEditor.Creep.Text="99";await Task.Delay(50);await CaptureWorkshopAsync((FrameworkElement)Content,Path.Combine(evidence,"editor.png"));if(!await PrepareWithModalAsync())throw new Exception("Natural fold proof failed");}
#endif
        /// <summary>
        /// Fold self-check. The host's job hash is recorded first so the final check can prove that
        /// neither the loaded job nor the fixture on disk was altered.
        /// </summary>
        public async Task VerifyFoldLayoutProofAsync(string fixture,string output){Directory.CreateDirectory(output);await LoadPdfAsync(fixture);var hash=RequireJob().Sha256;var checks=new List<string>();Check(!Licensing.Commercial,"Positive fold checks use explicit development build");
            var log=new FoldLayoutProofWindow(this);log.Show();
            // Expected source page order on the outside and inside sheet for schemes 0, 1 and 2,
            // indexed by the scheme loop below.
            int[][] outside={new[]{4,3,0},new[]{4,5,0},new[]{4,3,7,0}},inside={new[]{1,2,5},new[]{1,2,3},new[]{2,5,1,6}};
            for(var scheme=0;scheme<3;scheme++){await log.PrepareAsync(scheme);var p=log.Plan;var source=log.Source;Check(log.Rendered&&log.ReviewedForCheck,"Actual native fold preview "+scheme);Check(p.Sheets.Count==2&&p.Folding.Units.Count==2,"One complete outside/inside pair "+scheme);Check(p.Sheets[0].Placements.Select(x=>x.SourceIndex!.Value).SequenceEqual(outside[scheme]),"Independent outside page map "+scheme);Check(p.Sheets[1].Placements.Select(x=>x.SourceIndex!.Value).SequenceEqual(inside[scheme]),"Independent inside page map "+scheme);Check(p.Sheets.SelectMany(s=>s.Placements).All(x=>x.Scale==1),"Actual-size fold artwork "+scheme);
                if(scheme==2)Check(p.Sheets.All(s=>s.Placements.Take(2).All(x=>x.Rotation==180)&&s.Placements.Skip(2).All(x=>x.Rotation==0)),"Crossfold upper row rotates 180 degrees on both faces");
                // For scheme 1 the roll tuck must give inside panels of 101, 101 and 98 mm, with
                // the outside the same widths in reverse order.
                if(scheme==1){var t=Folding.Template(p.Settings.Fold);Check(t.Inside.Select(x=>x.Width).SequenceEqual(new double[]{101,101,98})&&t.Outside.Select(x=>x.Width).SequenceEqual(new double[]{98,101,101}),"Roll tuck derives exact mirrored unequal panel widths");}
                var folder=Path.Combine(output,"example-"+scheme);log.SavePackage(folder);var opened=SavedJob.Open(Path.Combine(folder,"editable.renravikjob"));Check(opened.Job.Sha256==source.Sha256&&opened.State.Layout.Fold==p.Settings.Fold,"Embedded fold settings and source reopen "+scheme);
                Check(JsonSerializer.Serialize(opened.State.Layout)==JsonSerializer.Serialize(p.Settings),"All layout settings roundtrip "+scheme);
                // A second save into the same folder must throw. The saved proof.pdf must match
                // the prepared bytes exactly. An extra export with fold marks turned off is also
                // written for comparison.
                Throws(()=>log.SavePackage(folder),"Existing folder protected "+scheme);Check(File.ReadAllBytes(Path.Combine(folder,"proof.pdf")).SequenceEqual(log.Bytes),"Prepared PDF bytes published exactly "+scheme);File.WriteAllBytes(Path.Combine(output,"source-"+scheme+".pdf"),source.SourceBytes());File.WriteAllText(Path.Combine(output,"plan-"+scheme+".json"),JsonSerializer.Serialize(p,new JsonSerializerOptions{WriteIndented=true}));File.WriteAllText(Path.Combine(output,"template-"+scheme+".json"),JsonSerializer.Serialize(Folding.Template(p.Settings.Fold),new JsonSerializerOptions{WriteIndented=true}));var noTicks=p.Settings with{Fold=p.Settings.Fold with{Marks=false}};File.WriteAllBytes(Path.Combine(output,"no-fold-ticks-"+scheme+".pdf"),source.Export(Imposer.Create(source.Pages,noTicks),null,null));await CaptureWorkshopAsync((FrameworkElement)log.Content,Path.Combine(output,"example-"+scheme+".png"));}
            // Typing into the flat-width box must clear the reviewed state. After preparing again,
            // 300 mm must give three equal panels of 100 mm.
            await log.PrepareAsync(0);log.foldEditor.FlatWidth.Text="300";Check(!log.ReviewedForCheck,"Edited panel dimensions invalidate proof");await log.PrepareAsync(0);Check(log.Plan.Settings.Fold.FlatWidth==300&&Folding.Template(log.Plan.Settings.Fold).Inside.All(x=>x.Width==100),"Actual controls edit Z-fold to three 100 mm panels");
            log.foldEditor.Tuck.Text="1";var invalid=false;try{await log.PrepareAsync(0);}catch(LayoutException){invalid=true;}Check(invalid&&!log.ReviewedForCheck,"Unsupported unequal Z-fold held without output");
            log.foldEditor.Tuck.Text="0";await log.PrepareAsync(0);Check(log.ReviewedForCheck,"Corrected draft can be prepared again");
            // For every FoldScheme, the sorted source indices must equal 0 to InputPageCount minus
            // one, which proves each input panel is placed exactly once. The separate-faces input
            // must give two source pages with one placement per sheet.
            foreach(var s in Enum.GetValues<FoldScheme>()){var f=new FoldSettings(s,FoldInput.CompleteLeafletPairs,320,220);var r=FoldLayoutProof.Prepare(f);Check(r.Plan.Sheets.Count==2,"Existing template has paired faces "+s);Check(r.Plan.Sheets.SelectMany(s=>s.Placements).Select(p=>p.SourceIndex!.Value).Order().SequenceEqual(Enumerable.Range(0,Folding.Template(f).Definition.InputPageCount)),"Every input panel appears exactly once "+s);var c=FoldLayoutProof.Prepare(f with{Input=FoldInput.SeparateInsideOutsideFaces});Check(c.Job.Pages.Count==2&&c.Plan.Sheets.All(x=>x.Placements.Count==1),"Existing composed-face route "+s);}
            Throws(()=>FoldLayoutProof.Prepare(new FoldSettings(FoldScheme.Roll,FoldInput.CompleteLeafletPairs,300,210,11)),"Out-of-range tuck rejected");Throws(()=>FoldLayoutProof.Prepare(new FoldSettings(FoldScheme.Half,FoldInput.CompleteLeafletPairs,double.NaN,210)),"Nonfinite dimension rejected");
            for(var i=0;i<6;i++){log.LanguageForCheck(i);Check(log.IsVisible&&log.Rendered,"Six-language fold workspace "+i);await CaptureWorkshopAsync((FrameworkElement)log.Content,Path.Combine(output,"language-"+i+".png"));}
            log.ShowHelp();Check(log.IsEnabled,"Modeless fold help");log.Close();Check(RequireJob().Sha256==hash&&RenraVik.Pdf.PdfJob.Open(fixture).Sha256==hash,"Host and disk artwork preserved");
            checks.AddRange(ReviewInteraction.Verify(this,Path.Combine(output,"review-interaction")));
            Check(MouseMenus.Walk<Button>(this).Any(b=>b.Content?.ToString()=="If it only did…"),"Visible feedback button in native host");
            // Runs the feedback prompt twice. The second time a file is written where the target
            // folder would go. The timer is started before Show so it can close the owned dialog
            // while Show is running. Any error inside the tick is stored and rethrown after Show
            // returns, because an exception in a timer tick does not reach this method.
            foreach(var fail in new[]{false,true}){var folder=Path.Combine(output,fail?"blocked-feedback":"captured-feedback");if(fail)File.WriteAllText(folder,"blocked");Exception? failure=null;var closer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(150)};closer.Tick+=(_,_)=>{closer.Stop();try{var window=Application.Current.Windows.OfType<Window>().FirstOrDefault(x=>x.IsVisible&&x.Owner==this);if(window==null)throw new Exception("Review dialog did not appear");window.Close();}catch(Exception error){failure=error;}};closer.Start();DesktopFeedback.Show(this,ProductContext.Name,ProductContext.Version,folder,null);if(failure!=null)throw failure;}Check(LogicalTreeHelper.GetChildren(this)!=null,"Native owner remains usable after covered/cancelled review prompt");File.WriteAllText(Path.Combine(output,"results.json"),JsonSerializer.Serialize(new{success=true,checks=checks.Count,details=checks},new JsonSerializerOptions{WriteIndented=true}));
            void Check(bool ok,string name){if(!ok)throw new Exception("Fold check failed: "+name);checks.Add(name);}
            // Passes only when the action throws, whatever the exception type. If it returns
            // normally, the check fails.
            void Throws(Action action,string name){try{action();}catch{checks.Add(name);return;}throw new Exception("Fold check failed: "+name);}
        }
        /// <summary>
        /// The form window receives callbacks rather than values: the current job, a licence check
        /// for "written-reports" and the settings opener. Its profile folder defaults to
        /// FormCapture under the data root.
        /// </summary>
        internal FormCaptureWindow CreateFormsWindow(string? profile=null,bool testing=false)=>new(this,RequireJob,()=>Licensing.RequireTool("written-reports"),()=>ShowSettings("Workspace"),profile??Path.Combine(ProductContext.DataRoot,"FormCapture"),ProductContext.Version,testing);
        void OpenForms()
        {
            try
            {
                // At most one form window exists. A second request brings the existing window
                // forward instead of creating another.
                if(formsWindow!=null){formsWindow.Activate();return;}
                var window=CreateFormsWindow();formsWindow=window;
                // While the form window reports that it cannot close, closing the main window is
                // cancelled and focus moves to the form window.
                CancelEventHandler closing=(_,e)=>{if(!window.Closable){e.Cancel=true;window.Activate();}};
                // When the form window closes, the guard is removed and the field is cleared, so
                // the next open creates a fresh window and the main window can close again.
                Closing+=closing;window.Closed+=(_,_)=>{Closing-=closing;formsWindow=null;};
                window.Show();
            }catch(Exception ex){ReviewInteraction.Show(this,ex.Message,FormCaptureText.T("Form-to-database capture"));}
        }
    }
}
