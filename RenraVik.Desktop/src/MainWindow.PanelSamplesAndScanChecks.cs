/*
 * Builds folding-panel proof samples, opens the scan-batch review window, and runs scripted
 * self-checks of the sample and scan-cleanup screens on the main window. A sample is generated off
 * the UI thread and replaces the working job. The preview is then reset to a one-up sheet sized to
 * the largest generated page. The verification methods drive real dialogs, collect a line per
 * passed Check, and write a JSON result file whether they pass or fail, rethrowing on failure. All
 * of them share the window's job, history, committed, commands, sourceRevision and busy state, so
 * they must run on the UI thread one at a time.
 */
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using SharedDesktop;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Devices.Scanners;
using Windows.Storage;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Debug = System.Diagnostics.Debug;
using Vector = System.Windows.Vector;
#pragma warning disable CA1416
namespace RenraVik.App;
public partial class MainWindow : Window
{
    // ══════════ panel sample ══════════
    internal async Task CreatePanelSampleAsync(FoldSettings settings)
    {
        // Both guards throw before busy is set and before the try block, so a rejected call never
        // clears the flag that a running operation still owns.
        if (busy) throw new LayoutException("Wait for the current operation to finish before creating a panel sample.");
        // The size limit applies only in the Beginner workspace and is checked before anything is
        // generated, so a rejected size leaves the job and history untouched.
        if (Beginner && !PaperPolicy.BeginnerSize(settings.FlatWidth,settings.FlatHeight)) throw new LayoutException("Beginner sample flat dimensions must be 50–450 mm. Choose a smaller flat face or switch workspace level.");
        busy=true;
        try
        {
            // Generation runs on a worker thread so the window stays responsive. The temp file
            // name depends only on the scheme, so repeating a sample of the same scheme reuses the
            // same path.
            var generated=await Task.Run(()=>PanelSamples.Create(settings,Path.Combine(Path.GetTempPath(),"RenraVik-"+settings.Scheme+"-sample.pdf")));
            // The job is replaced first, and the recorded command list is emptied, so any later
            // recipe starts from the generated sample rather than from earlier edits.
            job=generated; ResetProduction(generated); commands=[];
            var sizes=generated.Pages.Select(p=>p.Size(BoxKind.Media)).ToArray();
            // Width and height are maximised independently. For a gatefold with narrow wings and a
            // wide centre, the sheet takes the centre's width. An empty page list would make Max
            // throw after the job was already replaced, with finally still clearing busy.
            var maxSize=(Width:sizes.Max(s=>s.Width),Height:sizes.Max(s=>s.Height));
            // Zero margins and gutters, Fit scaling, and no marks or labels give a one-up preview
            // where each panel sits alone on a sheet as large as the biggest panel.
            ApplySettings(new LayoutSettings{Mode=LayoutMode.Folded,Fold=settings,Rows=1,Columns=1,
                SheetWidth=maxSize.Width,SheetHeight=maxSize.Height,Left=0,Right=0,Top=0,Bottom=0,GutterX=0,GutterY=0,
                Scaling=Scaling.Fit,CropMarks=false,SheetLabel=false});
            changeName="Create folding panel sample";
            await DisplayJobAsync(); FitClick(this,new());
            // The guidance depends on the input mode: Pages means separate panels to impose with
            // the matching fold, and anything else means an outside face then an inside face,
            // imposed as flat faces.
            StatusText.Text="Created "+Folding.Template(settings).Definition.Name+
                (settings.Input==FoldInput.Pages?" as separate input panels. Choose the matching fold in Easy imposition; supplied page dimensions include tuck.":
                 " as two composed faces: outside then inside. Choose Flat faces when imposing; do not rearrange the numbered panels.")+
                " Undo restores the previous job. Print and fold a numbered physical proof first.";
        }finally{busy=false;}
    }
    internal async Task VerifyPanelSamplesUiAsync(string fixture,string evidence)
    {
        Directory.CreateDirectory(evidence); var checks=new List<string>();
        try{
            // The check runs in the workspace at index 2, away from the Beginner limits. It builds
            // a baseline job that the later Undo check expects to come back with exactly three
            // pages.
            ExperienceInput.SelectedIndex=2; await CreateSampleAsync(3,148,210);
            string prior=job!.Sha256; int historyBefore=history.UndoCount;
            var dialog=new SampleWindow(this); dialog.Show();
            dialog.CountInput.Text="12";
            // Eight sample kinds are expected: the ordinary page option plus seven folding
            // templates. With no fold chosen, the count field stays editable.
            Check(dialog.SelectedFold==null && dialog.CountInput.IsEnabled && dialog.SampleKind.Items.Count==8,"Default ordinary sample keeps configurable page count beside all seven canonical folding templates",checks);
            // Orientation index 1 is landscape, so A4 must show 297 by 210, and a C-fold in
            // separate-panel mode locks the count at six.
            dialog.SelectFold(FoldScheme.CFold); dialog.Paper.SelectedItem="A4"; dialog.Orientation.SelectedIndex=1; dialog.TuckInput.Text="2";
            Check(dialog.WidthInput.Text=="297" && dialog.HeightInput.Text=="210" && dialog.CountInput.Text=="6" && !dialog.CountInput.IsEnabled,"C-fold separate-panel mode uses complete landscape A4 dimensions and fixed six-page count",checks);
            Check(dialog.Info.Text.Contains(Folding.Template(dialog.ReadFoldSettings()).Convention) && dialog.Info.Text.Contains("narrow") && dialog.Info.Text.Contains("100%"),"Sample explanation uses the canonical panel convention, tuck and physical-proof directions",checks);
            // Index 1 of the panel output is composed faces, which forces the count to 2, one
            // outside face and one inside face.
            dialog.PanelOutput.SelectedIndex=1; Check(dialog.CountInput.Text=="2","Composed-face mode visibly changes output count to exactly outside and inside",checks);
            // The 12 typed earlier must come back, which shows the dialog keeps the user's
            // ordinary count apart from the template counts.
            dialog.SampleKind.SelectedIndex=0; Check(dialog.CountInput.Text=="12" && dialog.CountInput.IsEnabled,"Switching back to ordinary pages restores the user's previous count",checks);
            // The C-fold in separate-panel mode is selected again so the screenshot and the
            // accepted sample match the settings checked above.
            dialog.SelectFold(FoldScheme.CFold); dialog.PanelOutput.SelectedIndex=0;
            await CaptureWorkshopAsync((FrameworkElement)dialog.Content,Path.Combine(evidence,"76-panel-sample-dialog.png"));
            await ClickCreateSampleAsync(dialog);
            Check(!dialog.IsVisible && job.Pages.Count==6 && history.UndoCount==historyBefore+1,"Create opens all separate panels as one Undoable working-document change",checks);
            // Outside and inside panels are merged and ordered by PageNumber, so expected[i] lines
            // up with job page i. Widths are compared within 0.002.
            var expected=Folding.Template(new FoldSettings(FoldScheme.CFold,FoldInput.Pages,297,210,2,true)).Outside
                .Concat(Folding.Template(new FoldSettings(FoldScheme.CFold,FoldInput.Pages,297,210,2,true)).Inside).OrderBy(p=>p.PageNumber).ToArray();
            Check(job.Pages.Select((p,i)=>Math.Abs(p.Size(BoxKind.Media).Width-expected[i].Width)<0.002).All(x=>x) && plan != null && ReadSettings().Fold==new FoldSettings(FoldScheme.CFold,FoldInput.Pages,297,210,2,true),
                "Actual source dimensions carry asymmetric tuck, the initial one-up preview fits the widest panel and exact fold settings remain available",checks);
            // The hash and bytes of the separate-panel sample are kept so that Redo can be shown
            // to restore exactly this document.
            string separateHash=job.Sha256; byte[] separateBytes=job.SourceBytes();
            File.WriteAllBytes(Path.Combine(evidence,"ui-separate-c-panels.pdf"),separateBytes);
            await RestoreAsync(history.Undo(committed!)); Check(job.Sha256==prior && job.Pages.Count==3,"Undo sample creation restores the exact previous source",checks);
            await RestoreAsync(history.Redo(committed!)); Check(job.Sha256==separateHash && job.Pages.Count==6,"Redo restores the complete generated sample exactly",checks);
            // Cross fold, landscape, composed output: exactly two pages of 297 by 210 are
            // expected, labelled as the outside and inside faces.
            var composed=new SampleWindow(this); composed.Show(); composed.SelectFold(FoldScheme.Cross);
            composed.Orientation.SelectedIndex=1; composed.PanelOutput.SelectedIndex=1; await ClickCreateSampleAsync(composed);
            Check(!composed.IsVisible && job.Pages.Count==2 && Math.Abs(job.Pages[0].Size(BoxKind.Media).Width-297)<0.002 && Math.Abs(job.Pages[0].Size(BoxKind.Media).Height-210)<0.002,"Cross-fold composed mode opens two actual A4 landscape faces",checks);
            Check(PdfReading.PageText(job,0).Contains("OUTSIDE FACE") && PdfReading.PageText(job,1).Contains("INSIDE FACE") && StatusText.Text.Contains("Flat faces"),
                "Outside/inside source labels and matching-imposition guidance are retained",checks);
            File.WriteAllBytes(Path.Combine(evidence,"ui-composed-cross-faces.pdf"),job.SourceBytes());
            // The hash and Undo count of the current valid job are captured, and each rejected
            // attempt below must leave both unchanged.
            string valid=job.Sha256; int beforeCommands=history.UndoCount;
            var invalid=new SampleWindow(this); invalid.Show(); invalid.SelectFold(FoldScheme.Accordion); invalid.Paper.SelectedItem="Custom";
            // An 80 by 60 accordion is too small for its panels. The dialog must stay open with
            // Create still enabled and explain the 30 mm requirement.
            invalid.WidthInput.Text="80"; invalid.HeightInput.Text="60"; await ClickCreateSampleAsync(invalid);
            Check(invalid.IsVisible && invalid.CreateButton.IsEnabled && invalid.Info.Text.Contains("30 mm") && job.Sha256==valid && history.UndoCount==beforeCommands,"Too-small panels explain the size requirement without replacing the job or adding history",checks);
            // A NaN width is non-finite and must be refused with the unfolded-face message, not
            // turned into a partial sample.
            invalid.WidthInput.Text="NaN"; await ClickCreateSampleAsync(invalid);
            Check(invalid.IsVisible && invalid.Info.Text.Contains("unfolded face") && job.Sha256==valid,"Nonfinite flat dimensions are blocked without a partial sample",checks);
            invalid.Close();
            // Index 0 switches on the Beginner workspace, so a 600 mm custom flat width must be
            // refused by the Beginner size rule.
            ExperienceInput.SelectedIndex=0; var beginner=new SampleWindow(this); beginner.Show();
            beginner.SelectFold(FoldScheme.Half); beginner.Paper.SelectedItem="Custom"; beginner.WidthInput.Text="600"; beginner.HeightInput.Text="210"; await ClickCreateSampleAsync(beginner);
            Check(beginner.IsVisible && beginner.Info.Text.Contains("Beginner") && job.Sha256==valid,"Beginner flat-size limits are enforced for generated folding samples",checks);
            beginner.Close();
            // A landscape gatefold with separate panels should give six pages with exactly two
            // distinct widths: the narrow wings and the wide centre.
            ExperienceInput.SelectedIndex=2; var gate=new SampleWindow(this); gate.Show(); gate.SelectFold(FoldScheme.Gatefold); gate.Orientation.SelectedIndex=1;
            await ClickCreateSampleAsync(gate);
            Check(!gate.IsVisible && job.Pages.Count==6 && plan!=null && job.Pages.Select(p=>p.Size(BoxKind.Media).Width).Distinct().Count()==2,"Open-gate separate sample preserves narrow wings and wide centre with a valid preview",checks);
            // The view is switched to index 1 and the side display refreshed, then fitted, before
            // the full-window screenshot is captured.
            PreviewViewInput.SelectedIndex=1; await ShowSideAsync(); FitClick(this,new());
            await CaptureWorkshopAsync((FrameworkElement)Content,Path.Combine(evidence,"77-panel-sample-open.png"));
            // A pass writes the full check list. The catch below writes the checks passed so far
            // plus the error, then rethrows so the caller still sees the failure.
            File.WriteAllText(Path.Combine(evidence,"panel-sample-ui-results.json"),JsonSerializer.Serialize(new{passed=true,count=checks.Count,checks},new JsonSerializerOptions{WriteIndented=true}));
        }catch(Exception error){File.WriteAllText(Path.Combine(evidence,"panel-sample-ui-results.json"),JsonSerializer.Serialize(new{passed=false,count=checks.Count,checks,error=error.ToString()},new JsonSerializerOptions{WriteIndented=true}));throw;}
    }
    /// <summary>
    /// Wires the batch window to this host through callbacks: the current job with its revision,
    /// page preparation, preview rendering, applying a reviewed result, undo, licence and settings
    /// access, and a profile folder. Previews are rendered at 90 DPI into Bgra32 bitmaps with a
    /// stride of width times four bytes. Each bitmap is frozen so WPF can use it across threads.
    /// </summary>
    internal ScanBatchWindow CreateScanBatchWindow(string? profile = null,bool testing=false)=>new(
        this,()=>(RequireJob(),sourceRevision),
        (p,t,progress)=>ScanBatch.Prepare(p,ScanPixelsAsync,bytes=>ScanPng(bytes),t,progress),
        async(source,page)=>{var pixels=await ScanPixelsAsync(source,page,90,CancellationToken.None);var image=BitmapSource.Create(pixels.Width,pixels.Height,96,96,PixelFormats.Bgra32,null,pixels.Bgra,pixels.Width*4);image.Freeze();return image;},
        async(original,result,expected)=>{if(sourceRevision!=expected||RequireJob().Sha256!=original.Sha256)throw new LayoutException("Host source or revision changed. Capture and review the current PDF again.");
            // Applying is refused unless both the revision and the source hash still match what
            // was captured. The single recorded command tells users to reuse the reviewed PDF or
            // .scanbatch project rather than replay the recipe.
            await AcceptReviewedDocumentAsync(original,result,"Apply reviewed scan batch",[new("scan-cleanup","all",0,0,0,0,"Manually reviewed retained scan candidate; use the saved reviewed PDF or editable .scanbatch project, not blind replay.","",0)],true,null);
        },
        async()=>{if(committed==null||history.UndoCount==0)throw new LayoutException("No host change to undo.");await RestoreAsync(history.Undo(committed));},
        ()=>Licensing.RequireTool("scan-cleanup"),()=>ShowSettings("Workspace"),profile??Path.Combine(ProductContext.DataRoot,"ScanBatch"),ProductContext.Version,testing);
    /// <summary>
    /// Only one batch window exists at a time: a second request just activates it. Closing the main
    /// window asks the batch to cancel. Closing the batch removes that handler and clears the
    /// field, so the next request builds a fresh window. Any error, including having no job, is
    /// shown in a message instead of thrown.
    /// </summary>
    void OpenScanBatch(){try{if(scanBatchWindow!=null){scanBatchWindow.Activate();return;}RequireJob();var w=CreateScanBatchWindow();scanBatchWindow=w;CancelEventHandler close=(_,e)=>{if(!w.ApproveOwnerClose())e.Cancel=true;};Closing+=close;w.Closed+=(_,_)=>{Closing-=close;scanBatchWindow=null;};w.Show();}catch(Exception error){ReviewInteraction.Show(this,error.Message,"Scan cleanup batch");}}
    /// <summary>
    /// Refused in commercial builds. It loads a generated example PDF as the host job, runs the
    /// batch window's own verification in testing mode with a profile under the output folder, and
    /// then requires the host hash to be unchanged. The window is closed even when the check fails.
    /// </summary>
    public async Task VerifyScanBatchAsync(string fixture,string output)
    {
        if(Licensing.Commercial)throw new Exception("Positive scan integration requires explicit development build.");Directory.CreateDirectory(output);var host=Path.Combine(output,"host-original.pdf");File.WriteAllBytes(host,ScanBatch.Validate(ScanBatchExamples.Create(0)).SourceBytes());await LoadPdfAsync(host);string hash=RequireJob().Sha256;var w=CreateScanBatchWindow(Path.Combine(output,"profile"),true);w.Show();try{await w.Verify(output);if(RequireJob().Sha256!=hash)throw new Exception("Scan batch did not restore exact host source.");File.WriteAllText(Path.Combine(output,"host-checks.txt"),"PASS Actual RenraVik source capture, revision guard, reviewed replacement and history Undo preserve source.\n");}finally{w.Close();}
    }
    internal async Task VerifyScanCleanupUiAsync(string fixture,string evidence)
    {
        Directory.CreateDirectory(evidence);var checks=new List<string>();try{
        // The original job and Undo count are the baseline, and every read-only step below must
        // leave them unchanged.
        ExperienceInput.SelectedIndex=2;await LoadPdfAsync(fixture);var original=RequireJob();int count=history.UndoCount;
        var window=new ScanCleanupWindow(this);window.Show();await window.Ready;
        Check(window.HasBefore && !window.HasAfter && window.Pages.Maximum==2 && window.Dimensions.Text.Contains("148 × 210"),"Initial source preview shows actual dimensions and bounded page count",checks);
        // Both preview zooms are set to 2 and the page is set to 999. Awaiting LastOperation lets
        // rendering settle, after which the page must be clamped to the document's last page, 2.
        var zooms=MouseMenus.Walk<PreviewZoom>(window).ToArray();foreach(var z in zooms)z.Set(2);window.Pages.Set(999);await window.LastOperation;
        Check(zooms.Length==2 && zooms.All(z=>z.Factor==2) && window.Pages.Value==2,"Both previews use existing mouse zoom/Fit controls and page navigation clamps to the document",checks);
        foreach(var z in zooms)z.Set(1);window.Pages.Set(1);await window.LastOperation;
        Check(!window.ApplyButton.IsEnabled && RequireJob().Sha256==original.Sha256 && history.UndoCount==count,"Opening cleanup never changes the working PDF or adds Undo history",checks);
        // The deskew estimate runs at 150 DPI, while the saved before-image is rendered separately
        // at 100 DPI as evidence.
        window.Dpi.Text="150";await ClickScanCleanupAsync(window,window.EstimateButton);
        string before=Path.Combine(evidence,"native-scan-before.png");var beforePixels=await ScanPixelsAsync(original,0,100,CancellationToken.None);File.WriteAllBytes(before,ScanPng(beforePixels));
        File.WriteAllText(Path.Combine(evidence,"native-angle-evidence.json"),JsonSerializer.Serialize(new{angle=window.Angle.Text,explanation=window.Status.Text}));
        // tan(3.5°) ≈ 0.0612, times 0.175/(148/900) ≈ 1.064, gives about 0.0651, and atan of that
        // is about 3.73°. The suggestion must be within 0.2 of the negated value, roughly −3.7.
        double expected=Math.Atan(Math.Tan(3.5*Math.PI/180)*0.175/(148d/900))*180/Math.PI;
        Check(double.TryParse(window.Angle.Text,out double suggested) && Math.Abs(suggested+expected)<0.2 && window.Status.Text.Contains("heuristic"),"Actual Windows-rendered scan gets a meaningful deskew suggestion at its physical page aspect ratio and honest confidence explanation",checks);
        window.Brightness.Text="-5";window.Contrast.Text="10";
        await ClickScanCleanupAsync(window,window.PreviewButton);
        // This page is image-only, so the after-preview must appear without the flatten
        // acknowledgement control and must report an image-only result.
        Check(window.Prepared!=null && window.HasAfter && window.Loss.Text.Contains("Image-only") && window.FlattenConsent.Visibility==Visibility.Collapsed,"Image-only source builds an actual after-PDF preview without inventing text/vector warnings",checks);
        Check(window.Dimensions.Text.Contains("unchanged page size") && RequireJob().Sha256==original.Sha256 && history.UndoCount==count,"Before/after size remains visible and preparation is read-only",checks);
        // With no acknowledgement ticked, Apply must leave the window open and the job unchanged,
        // with a status that asks for the acknowledgements.
        await ClickScanCleanupAsync(window,window.ApplyButton);
        Check(window.IsVisible && window.Status.Text.Contains("acknowledgements") && RequireJob().Sha256==original.Sha256
            ,"Apply requires the explicit selected-page rasterization acknowledgement",checks);window.UpdateLayout();
        await CaptureWorkshopAsync((FrameworkElement)window.Content,Path.Combine(evidence,"78-scan-cleanup-review.png"));
        // The prepared hash is recorded before applying, so the applied job, and later Redo, can
        // be compared byte for byte through its hash.
        string prepared=window.Prepared!.Sha256;File.WriteAllBytes(Path.Combine(evidence,"ui-cleaned-mixed.pdf"),window.Prepared.SourceBytes());
        window.RasterConsent.IsChecked=true;await ClickScanCleanupAsync(window,window.ApplyButton);
        Check(!window.IsVisible && RequireJob().Sha256==prepared && history.UndoCount==count+1,"Reviewed correction applies all selected pages in exactly one Undo step",checks);
        Check(PdfReading.PageText(RequireJob(),1)==PdfReading.PageText(original,1),"Untouched page still carries exact extractable vector text",checks);
        Check(commands.Last().Kind=="scancleanup","Recorded cleanup marker prevents an incomplete automatically captured recipe",checks);
        // Replaying the recorded cleanup must throw a LayoutException that mentions scan. If Apply
        // succeeds instead, the plain Exception thrown here escapes this catch and fails the whole
        // run.
        try{DocumentTools.Apply(original,commands.Last());throw new Exception("Cleanup replay should be held.");}catch(LayoutException error){Check(error.Message.Contains("scan",StringComparison.OrdinalIgnoreCase),"Blind recipe replay is explicitly held for manually reviewed scan cleanup",checks);}
        await RestoreAsync(history.Undo(committed!));Check(RequireJob().Sha256==original.Sha256,"Undo restores the exact original PDF bytes",checks);
        await RestoreAsync(history.Redo(committed!));Check(RequireJob().Sha256==prepared,"Redo restores the exact reviewed cleaned PDF bytes",checks);
        // Undo once more so the vector, stale and closing checks all start from the original PDF.
        await RestoreAsync(history.Undo(committed!));
        var vector=new ScanCleanupWindow(this);vector.Show();await vector.Ready;
        // Page 2 carries vector text, so preparing only that page must show the flatten
        // acknowledgement and an OCR loss warning.
        vector.Range.Text="2";vector.Dpi.Text="150";await ClickScanCleanupAsync(vector,vector.PreviewButton);
        Check(vector.Prepared!=null && vector.Pages.Value==2 && vector.HasAfter && vector.FlattenConsent.Visibility==Visibility.Visible && vector.Loss.Text.Contains("OCR"),
            "Selected vector/text page is shown automatically with visible OCR/vector loss explanation",checks);
        vector.RasterConsent.IsChecked=true;await ClickScanCleanupAsync(vector,vector.ApplyButton);
        Check(vector.IsVisible && RequireJob().Sha256==original.Sha256,"Text/vector flattening cannot apply with only the generic raster acknowledgement",checks);
        // Ticking a consent and then editing the angle must throw away the prepared result and
        // untick both consents.
        vector.FlattenConsent.IsChecked=true;vector.Angle.Text="0.1";
        Check(vector.Prepared==null && !vector.HasAfter && !vector.ApplyButton.IsEnabled && vector.RasterConsent.IsChecked==false && vector.FlattenConsent.IsChecked==false,
            "Changing settings discards stale after-preview and resets loss acknowledgements",checks);
        vector.Angle.Text="NaN";await ClickScanCleanupAsync(vector,vector.PreviewButton);
        Check(vector.Prepared==null && vector.Status.Text.Contains("finite") && RequireJob().Sha256==original.Sha256,"Invalid numeric input fails clearly without changing the PDF",checks);
        // Page 999 does not exist, so preparation must produce nothing rather than a result for
        // some other page.
        vector.Angle.Text="0";vector.Range.Text="999";await ClickScanCleanupAsync(vector,vector.PreviewButton);
        Check(vector.Prepared==null && RequireJob().Sha256==original.Sha256,"Absent page selection is rejected without a partial result",checks);
        await CloseCleanupAsync(vector);
        var stale=new ScanCleanupWindow(this);stale.Show();await stale.Ready;stale.Dpi.Text="150";await ClickScanCleanupAsync(stale,stale.PreviewButton);
        // A text edit commits a new revision while a prepared result is still pending, so applying
        // that older result must be refused.
        await ApplyToolAsync(new("text","2",15,35,10,0,"Changed while reviewing","",0));string changed=RequireJob().Sha256;
        stale.RasterConsent.IsChecked=true;await ClickScanCleanupAsync(stale,stale.ApplyButton);
        Check(stale.IsVisible && stale.Status.Text.Contains("changed") && RequireJob().Sha256==changed,"Changed working revision rejects the older prepared scan result",checks);
        await CloseCleanupAsync(stale);
        // Removes the text edit so the closing checks compare against the original hash again.
        await RestoreAsync(history.Undo(committed!));
        // Closing before the first render finishes must still let Ready complete and leave the job
        // unchanged.
        var closing=new ScanCleanupWindow(this);closing.Show();closing.Close();await closing.Ready;await CloseCleanupAsync(closing);
        Check(!closing.IsVisible && RequireJob().Sha256==original.Sha256,"Closing during initial native rendering drains safely and leaves source unchanged",checks);
        // The preview click is raised without waiting and the window is closed at once, so the 300
        // DPI rebuild is cancelled partway. LastOperation is awaited so the check runs after
        // cancellation has drained.
        var cancelling=new ScanCleanupWindow(this);cancelling.Show();await cancelling.Ready;cancelling.Dpi.Text="300";cancelling.PreviewButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));cancelling.Close();await cancelling.LastOperation;await CloseCleanupAsync(cancelling);
        Check(!cancelling.IsVisible && RequireJob().Sha256==original.Sha256,"Closing during scan rebuild cancels without applying partial pages",checks);
        File.WriteAllText(Path.Combine(evidence,"scan-cleanup-ui-results.json"),JsonSerializer.Serialize(new{passed=true,count=checks.Count,checks},new JsonSerializerOptions{WriteIndented=true}));
        }catch(Exception error){File.WriteAllText(Path.Combine(evidence,"scan-cleanup-ui-results.json"),JsonSerializer.Serialize(new{passed=false,count=checks.Count,checks,error=error.ToString()},new JsonSerializerOptions{WriteIndented=true}));throw;}
    }
}
