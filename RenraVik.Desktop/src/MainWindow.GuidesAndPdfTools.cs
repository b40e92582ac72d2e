/*
 * Draws page-box and sheet guides on the Guides canvas, opens the PDF quality, object-editing and
 * toolbox windows, and runs self-checks that drive those real windows against the loaded job.
 * Guide drawing has two modes. In source view it shows one page's labelled boxes and their sizes.
 * Otherwise it shows the current imposed sheet side, with margins, cells and each placed page's
 * boxes moved onto the sheet. Each self-check adds PASS/FAIL lines through a local Check helper
 * and writes them to JSON in the output folder. They share the window's job, history, committed,
 * jobTimeline, proof and approval state, and use RestoreAsync after Undo or Redo to apply the
 * restored state.
 */
using Microsoft.Win32;
using RenraVik.Pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenraVik.Core;
using RenraVik.Workflow;
using SharedDesktop;
namespace RenraVik.App;
public partial class MainWindow : Window
{
    /// <summary>
    /// Clears the canvas and rebuilds every overlay, so it can run after any change. It returns
    /// early while Guides is null, when no job is loaded, or, in sheet view, when no plan exists.
    /// </summary>
    internal void DrawGuides()
    {
        // For each ticked box kind, it finds the page's box, projects its bounds through the given
        // matrix with height r, and draws it dashed when the PDF left the box at its default (not
        // Explicit).
        void DrawBoxes(SourcePage page,RenraVik.Core.Matrix matrix,double r,bool labels){
            foreach (var(t,c) in boxChecks.Where(y=>y.Value.IsChecked==true))
            {var box=PageGeometry.Box(page,t);var rect=PageGeometry.Project(box.Bounds,matrix,r);
            var colour=(Brush)new BrushConverter().ConvertFromString(BoxColours[t].Colour)!;
            Dashed(rect,colour,!box.Explicit,1.3);
            // The label is the last character of the box's label, plus "*" for a default box. The
            // font size divides by zoom, but zoom never counts below .4: at zoom 2 the size is
            // 5.5, and at zoom .2 it is 27.5. Each box kind is shifted right by its enum value
            // times 26/zoom, so at zoom 1 kind 2 sits 52 units along. This keeps tags that share a
            // corner from covering each other.
            if(labels){var tag=new TextBlock{Text=BoxColours[t].Label[^1]+(box.Explicit?"":"*"),Foreground=Brushes.White,Background=colour,Padding=new Thickness(3,1,3,1),FontSize=11/Math.Max(.4,zoom)}; Canvas.SetLeft(tag,Math.Max(0,rect.X*2)+(int)t*26/Math.Max(.4,zoom)); Canvas.SetTop(tag,Math.Max(0,rect.Y*2));Guides.Children.Add(tag);} }
        }
        // The null check on Guides must come before Clear, and clearing happens before the job
        // check so a closed job leaves no stale guides.
        if (Guides == null) return;Guides.Children.Clear();if (job==null) return;
        if(SourceView){
            // Clamp turns a SelectedIndex of -1 (no selection) into page 0.
            int i=Math.Clamp(PageList.SelectedIndex,0,job.Pages.Count-1);var page=job.Pages[i];
            DrawBoxes(page,PageGeometry.Upright(page),page.Size(BoxKind.Media).Height,true);
            // The legend lists each ticked box as width×height to one decimal place, using the
            // same upright projection as the drawn rectangles, so the two always agree.
            BoxLegendText.Text=string.Join("  ·  ",boxChecks.Where(k=>k.Value.IsChecked==true).Select(k=>{var box=PageGeometry.Box(page,k.Key);var rect=PageGeometry.Project(box.Bounds,PageGeometry.Upright(page),page.Size(BoxKind.Media).Height);return $"{k.Key} {rect.Width:0.#}×{rect.Height:0.#}"+(box.Explicit?"":" (default*)");}));
            // Source view also adds tape and check overlays, then returns so no sheet guides are
            // drawn over a single page.
            DrawTapeOverlays();DrawCheckOverlay();return;
        }
        if (plan==null) return; var s=plan.Settings;
        // The margin guide is the sheet minus all four margins. For example, a sheet 640 wide with
        // Left 20 and Right 20 gives a rectangle 600 wide starting at x 20.
        if(GuidesInput.IsChecked==true)Dashed(new PageRectangle(s.Left,s.Top,s.SheetWidth-s.Left-s.Right,s.SheetHeight-s.Top-s.Bottom),Brushes.SlateGray,false,1);
        // sideIndex is clamped so a stale index after the sheet count shrinks still picks a real
        // side.
        foreach(var placement in plan.Sheets[Math.Clamp(sideIndex,0,plan.Sheets.Count-1)].Placements)
        {if(GuidesInput.IsChecked==true)Dashed(new PageRectangle(placement.CellX,placement.CellY,placement.CellWidth,placement.CellHeight),Brushes.SlateGray,true,.6);
            // Cells without a SourceIndex (blank positions) get only their dashed cell guide.
            // Placed pages get their boxes moved by Imposer.Transform onto the sheet and measured
            // from the sheet height, without labels.
            if(placement.SourceIndex is{} source) DrawBoxes(job.Pages[source],Imposer.Transform(job.Pages[source],placement,s),s.SheetHeight,false);}
        BoxLegendText.Text=boxChecks.Values.Any(c=>c.IsChecked==true)?"Original source boxes projected onto the sheet · dashed = PDF default · select Source page for labelled box dimensions":"";DrawPressOverlays();
    }
    /// <summary>
    /// Opened modally, so the main window waits until the editor closes.
    /// </summary>
    internal void ShowPdfObjectEditingWindow()=>new PdfObjectEditingWindow(this).ShowDialog();
    /// <summary>
    /// The quality window gets RequireJob to fetch the current job when needed, a renderer at 750,
    /// and a way to open the Workspace settings page.
    /// </summary>
    internal PdfQualityWindow CreatePdfQualityWindow(bool integrity,string? profile=null)=>new(this,integrity,RequireJob,(pdf,page)=>ToolBitmapAsync(pdf,page,750),()=>ShowSettings("Workspace"),profile);
    void OpenPdfQuality(bool integrity)
    {
        // At most one quality window exists per mode: integrity and compression each have their
        // own cached field.
        var existing=integrity?integrityReview:compressionReview;
        // Reusing the window restores it if minimised and brings it forward instead of opening a
        // second one.
        if(existing!=null){if(existing.WindowState==WindowState.Minimized)existing.WindowState=WindowState.Normal;existing.Activate();return;}
        var window=CreatePdfQualityWindow(integrity);if(integrity)integrityReview=window;else compressionReview=window;
        // Clearing the field on Closed lets the next request make a fresh window.
        window.Closed+=(_,_)=>{if(integrity)integrityReview=null;else compressionReview=null;};window.Show();
    }
    /// <summary>
    /// Yields the root first, then each child's subtree depth-first in visual-tree order.
    /// </summary>
    static IEnumerable<DependencyObject> VisualDescendantsQuality(DependencyObject root){yield return root;for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++) foreach(var child in VisualDescendantsQuality(VisualTreeHelper.GetChild(root,i))) yield return child;}
    /// <summary>
    /// Checks the object editor end to end. It opens it on the input PDF, prepares and acknowledges
    /// an edit, applies it, and checks proof invalidation, Undo/Redo, job history and saved-job
    /// round trips.
    /// </summary>
    internal async Task VerifyObjectEditingUiAsync(string input,string output)
    {
        Directory.CreateDirectory(output);var checks=new List<string>();ExperienceInput.SelectedIndex=2;await LoadPdfAsync(input);var original=RequireJob();var window=new PdfObjectEditingWindow(this);window.Show();await window.Ready;
        bool Check(bool ok,string name){checks.Add((ok?"PASS ":"FAIL ")+name);return ok;}
        // An action that completes without throwing is recorded as FAIL. Any exception counts as
        // the expected refusal.
        async Task ExpectStatus(Func<Task> action,string name){try{await action();Check(false,name);}catch(Exception){Check(true,name);}}
        try
        {
            Check(window.Prepared==null && RequireJob().Sha256==original.Sha256,"Opening object editor leaves exact source unchanged");
            // Two page inspections start together. Only the later request, page 2, may remain as
            // the inspected page.
            await Task.WhenAll(window.InspectPageForCheck(1),window.InspectPageForCheck(2));Check(window.InspectedPage==2,"Rapid page changes retain only the latest inspection and original preview");
            await window.InspectPageForCheck(1);
            window.SetTestChange(10,5,120,"CAB ABC");await window.PrepareAsync();
            Check(window.Prepared!=null && window.HasPreview,"Actual supported text candidate renders paired native previews");
            await ExpectStatus(()=>window.ApplyAsync(),"Unacknowledged object edit cannot apply");
            // Altering any value of the change must drop the prepared candidate, so a new
            // PrepareAsync and acknowledgement are needed.
            window.SetTestChange(12,5,120,"CAB ABC");Check(window.Prepared==null,"Changing an edit invalidates retained candidate and acknowledgement");
            await window.PrepareAsync();var result=window.Prepared!;window.Acknowledge();
            // A test proof and approval are recorded first so the next checks can prove that
            // applying an edit clears them.
            var proof=DeliveryPdf.Information("TEST ONLY","No customer approval is requested or sent.");CaptureProductionProof(original,ReadSettings(),proof,"TEST ONLY");RecordProductionApproval("TEST","TEST ONLY");
            // The undo count is read just before Apply so the check can confirm the edit adds
            // exactly one step.
            var undo=history.UndoCount;await window.ApplyAsync();
            Check(RequireJob().Sha256==result.Document.Sha256,"Apply retains the exact reviewed candidate bytes");
            Check(!ApprovalCurrent && productionProof==null,"Object changes invalidate previous proof and approval");
            Check(history.UndoCount==undo+1,"One object edit is one shared Undo step");
            Check(Enumerable.Single(jobTimeline.Steps[^1].Commands).Kind=="objectedit","Exact object edit is retained in job history");
            // Undo and Redo act on committed, and RestoreAsync puts the returned state into the
            // workspace. The approval should come back with the original bytes.
            await RestoreAsync(history.Undo(committed));Check(RequireJob().Sha256==original.Sha256 && ApprovalCurrent,"Undo restores original artwork and its earlier approval state");
            await RestoreAsync(history.Redo(committed));Check(RequireJob().Sha256==result.Document.Sha256 && !ApprovalCurrent,"Redo restores edited revision with a fresh proof hold");
            var saved=Path.Combine(output,"object-edited.renravikjob");SavedJob.Save(saved,RequireJob(),ReadSettings(),commands,jobTimeline);
            var reopened=SavedJob.Open(saved);Check(reopened.Job.Sha256==result.Document.Sha256 && reopened.State.Timeline!=null,"Saved object-edited job retains exact revision and history");
            await CaptureWorkshopAsync((FrameworkElement)window.Content,Path.Combine(output,"object-edit-review.png"));window.Close();Check(!window.IsVisible,"Object editor closes cleanly");
            File.WriteAllText(Path.Combine(output,"object-edit-ui-results.json"),System.Text.Json.JsonSerializer.Serialize(new{passed=checks.Count(c=>c.StartsWith("PASS ")),failed=checks.Count(c=>c.StartsWith("FAIL ")),checks},new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
        }finally{window.Close();}
    }
    /// <summary>
    /// Checks the flattening workflow. A raw interactive PDF is refused on plain import, then
    /// admitted through a reviewed flattening candidate, proofed and approved. A second raster
    /// conversion must then clear that approval until Undo.
    /// </summary>
    internal async Task VerifyRevisedProofUiAsync(string rawPath,string output)
    {
        Directory.CreateDirectory(output);var checks=new List<string>();
        bool Check(bool ok,string name){checks.Add((ok?"PASS ":"FAIL ")+name);return ok;}
        // The action is run directly, and only an exception it throws counts as PASS.
        void Expect(Action action,string name){try{action();Check(false,name);}catch(Exception){Check(true,name);}}
        async Task ExpectAsync(Func<Task> action,string name){try{await action();Check(false,name);}catch(Exception){Check(true,name);}}
        // A one-page generated sample is loaded first. It becomes the earlier job used by the last
        // check, where an unrelated source must not replay the review.
        ExperienceInput.SelectedIndex=2;var simpleSource=Path.Combine(output,"earlier.pdf");var earlier=DocumentTools.Sample(1,70,100,simpleSource);File.WriteAllBytes(simpleSource,earlier.SourceBytes());await LoadPdfAsync(simpleSource);RequireJob();var undo=history.UndoCount;
        var raw=File.ReadAllBytes(rawPath);
        Expect(()=>LoadPdfAsync(rawPath),"Interactive raw source remains rejected by default PDF import");
        var candidate=await PdfFlattening.PrepareAsync(raw,rawPath,new(FlatteningMode.RequestedOutput,FlatteningAppearance.AsIs,300));
        await AcceptFlatteningAsync(candidate);
        Check(RequireJob().Sha256==candidate.Document.Sha256,"Flattening imports only exact reviewed admitted output");
        // The single conversion step should hold one asset, the raw original. Its reference is
        // kept for the save and package checks.
        Check(jobTimeline?.Steps.Length==1,"Flattened import has exactly one retained conversion step");var rawAsset=jobTimeline.Steps[0].Assets.Single();
        Check(jobTimeline.ReadCapturedAsset(rawAsset).SequenceEqual(raw),"Captured raw original is retained by checksum without reopening its file");
        Check(history.UndoCount==undo+1,"Flattened import is one Undoable workspace operation");
        var saved=Path.Combine(output,"flattened.renravikjob");SavedJob.Save(saved,RequireJob(),ReadSettings(),commands,jobTimeline);
        var reopened=SavedJob.Open(saved);Check(reopened.State.Timeline!.ReadCapturedAsset(rawAsset).SequenceEqual(raw) && reopened.Job.Sha256==candidate.Document.Sha256,"Saved job reopens exact raw asset and converted working revision");
        var package=Path.Combine(output,"flattened.renravikpack");SaveProductionPackage(package);var workflow=ProductionPackage.Open(package);
        Check(workflow.Manifest.Job.Timeline!.ReadCapturedAsset(rawAsset).SequenceEqual(raw),"Complete repeat package retains the private raw original");
        Expect(()=>RecordProductionApproval("TEST CUSTOMER","0+CMYK+BLEED"),"New flattened revision cannot inherit an old proof approval");
        // The proof is rendered from the same working job and layout it is captured against, so
        // the approval is tied to that revision's hash.
        var working=RequireJob();var settings=ReadSettings();var options=new ProofOptions(72,30,true,false);
        var proof=DeliveryPdf.Proof(await RenderProofPagesAsync(working,Imposer.Create(working.Pages,settings),options),working,Imposer.Create(working.Pages,settings),options);
        File.WriteAllBytes(Path.Combine(output,"revised-proof.pdf"),proof);CaptureProductionProof(working,settings,proof,"TEST ONLY");RecordProductionApproval("TEST CUSTOMER","TEST ONLY - no communication");
        Check(ApprovalCurrent && productionDetails!.Approval!.WorkingSha==working.Sha256,"Reproof approval binds the exact flattened revision and layout");
        // The second candidate is built from the flattened working bytes, rasterising every page
        // at 150.
        var grayCandidate=await PdfFlattening.PrepareAsync(working.SourceBytes(),working.SourcePath,new(FlatteningMode.RequestAllPageRasterization,FlatteningAppearance.AsIs,150));
        undo=history.UndoCount;await AcceptFlatteningAsync(grayCandidate,working);
        Check(RequireJob().Sha256==grayCandidate.Document.Sha256 && history.UndoCount==undo+1,"Further raster conversion applies exact bytes in one Undo step");
        Check(!ApprovalCurrent && productionProof==null,"Further appearance revision clears old proof and approval");
        Check(jobTimeline.Steps.Length==2,"Applying retained candidate does not duplicate conversion steps");
        Expect(()=>RecordProductionApproval("TEST CUSTOMER","0+CMYK+BLEED"),"Changed appearance requires another exact revision proof");
        await RestoreAsync(history.Undo(committed));Check(RequireJob().Sha256==working.Sha256 && ApprovalCurrent,"Undo restores prior reviewed vector revision and exact proof approval");
        await RestoreAsync(history.Redo(committed));Check(!ApprovalCurrent && RequireJob().Sha256==grayCandidate.Document.Sha256,"Redo restores raster revision with approval hold");
        // Passing the earlier sample as the base makes the sources differ, so accepting must
        // throw.
        await ExpectAsync(()=>AcceptFlatteningAsync(grayCandidate,earlier),"Changed-source sequence cannot blindly replay appearance review");
        await CaptureWorkshopAsync((FrameworkElement)Content,Path.Combine(output,"revised-proof-workspace.png"));
        File.WriteAllText(Path.Combine(output,"revised-proof-ui-results.json"),System.Text.Json.JsonSerializer.Serialize(new{passed=checks.Count(c=>c.StartsWith("PASS ")),failed=checks.Count(c=>c.StartsWith("FAIL ")),checks},new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
    }
    /// <summary>
    /// Gives the toolbox a 750 renderer, the desktop translator, and a speech-draft button factory,
    /// then adds a way to open the Workspace settings page.
    /// </summary>
    internal PdfToolboxWindow CreatePdfToolboxWindow()
    {
        var window=new PdfToolboxWindow(this,(pdf,page)=>ToolBitmapAsync(pdf,page,750),DesktopLanguage.Translate,(box,context)=>SpeechDraft.WithButton(box,context));
        window.AddDesktopFacilities(()=>ShowSettings(("Workspace")));
        return window;
    }
    /// <summary>Exercise every shipped worked example and portable repeat package through the actual Windows window.</summary>
    public async Task VerifyPdfToolboxAsync(string fixture,string output)
    {
        Directory.CreateDirectory(output);await LoadPdfAsync(fixture);var original=RequireJob().Sha256;var checks=new List<string>();
        bool Check(bool ok,string name){checks.Add((ok?"PASS ":"FAIL ")+name);return ok;}
        Check(!Licensing.Commercial,"Positive toolbox integration checks use explicit development build");
        for(int i=0;i<3;i++)
        {
            var window=CreatePdfToolboxWindow();window.Show();window.LoadExample(i);await window.Prepare();
            Check(window.RenderedForCheck,"Actual Windows PDF preview "+i);Check(window.ResultForCheck!.Rows[0].OutputPages==(i==2?4:3),"Expected numbered output pages "+i);
            if(i==1) Check(window.ResultForCheck.Rows.Single(x=>x.Id=="damaged").Status=="Failed","Damaged batch input identified");
            await window.Export(Path.Combine(output,"example-"+i));var repeat=Path.Combine(output,"example-"+i+".renravikpack");window.SaveForCheck(repeat);
            window.OpenForCheck(repeat);await window.Prepare();Check(window.RenderedForCheck,"Portable snapshot reopens and renders "+i);
            // Editing the range must drop the retained result and preview. Preparing again with
            // range "1" must yield exactly one output page.
            window.RangeForCheck("1");Check(window.ResultForCheck==null && !window.RenderedForCheck,"Edited range clears retained review "+i);
            await window.Prepare();Check(window.ResultForCheck!.Rows[0].OutputPages==1,"Reopened range truly editable "+i);
            window.CleanForCheck();await CaptureWorkshopAsync((FrameworkElement)window.Content,Path.Combine(output,"example-"+i+".png"));window.Close();
        }
        // For each interface language it opens the toolbox, compares the title with the translated
        // text, and captures the Help window, found as the only window owned by the toolbox.
        foreach(var language in DesktopLanguage.Codes)
        {
            DesktopLanguage.Set(language,false);var window=CreatePdfToolboxWindow();window.Show();window.UpdateLayout();
            Check(window.Title==DesktopLanguage.Translate("PDF toolbox — document sequences"),"Primary language title "+language);
            window.Help();var help=Application.Current.Windows.OfType<Window>().Single(w=>ReferenceEquals(w.Owner,window));
            await CaptureWorkshopAsync((FrameworkElement)window.Content,Path.Combine(output,"language-"+language+".png"));
            await CaptureWorkshopAsync((FrameworkElement)help.Content,Path.Combine(output,"help-"+language+".png"));
            Check(window.IsEnabled,"Modeless Help leaves editor enabled "+language);window.CleanForCheck();window.Close();
        }
        // Resets to English, then confirms that both the loaded job and the fixture file on disk
        // still hash to the starting value.
        DesktopLanguage.Set("en",false);Check(RequireJob().Sha256==original && PdfJob.Open(fixture).Sha256==original,"Main host job and original file unchanged");
        File.WriteAllText(Path.Combine(output,"results.json"),System.Text.Json.JsonSerializer.Serialize(new{passed=checks.Count(c=>c.StartsWith("PASS ")),failed=checks.Count(c=>c.StartsWith("FAIL ")),checks},new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
    }
    /// <summary>Common book page names offered as presets.</summary>
    internal static PageNamePreset[] DefaultPageNames()=>[new("Front cover","Covers",true),new("Inside front cover","Covers",true),new("Inside back cover","Covers",true),new("Back cover","Covers",true),new("Title page","General",true),new("Contents","General",true),new("Chapter start","General",true),new("Notes","General",true),new("Blank page","General",true)];
}
