/*
 * Runs scripted self-checks of the renravik editing window and the split-by-file-size window
 * against this main window, and lets staff name press sheets and spreads. Each self-check drives
 * the live window through its real load, settings, preview and history paths, adds one labelled
 * entry per check, and writes screenshots plus a JSON or text report into the chosen output
 * folder. Sheet naming captures the document and layout state before the dialog opens and refuses
 * to apply names if that state has changed by the time they come back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.BundleQueue;
namespace RenraVik.App;
public partial class MainWindow:Window
{
    /// <summary>
    /// Builds a sample PDF, opens a sheet editor on output side 2 and walks through drafting,
    /// preparing, acknowledging, applying, saving, undoing and redoing sheet edits. It checks after
    /// each step that the source hash and history depth stay as expected. The steps depend on each
    /// other's state, so their order matters.
    /// </summary>
    internal async Task VerifySheetEditingUiAsync(string output)
    {
        var checks = new List<string>();
        Directory.CreateDirectory(output);
        // Every opened editor is tracked here so the finally block can still reach any that remain
        // visible when a check throws.
        var windows = new List<SheetEditingWindow>();
        string source = Path.Combine(output, "sheet-edit-ui-source.pdf");
        var sourceJob = DocumentTools.Sample(8, 90, 120, source);
        // The sample bytes go to disk so the check after Apply can compare the working source with
        // this exact file.
        File.WriteAllBytes(source, sourceJob.SourceBytes());
        string report = Path.Combine(output, "sheet-edit-ui-results.json");
        try
        {
            ExperienceInput.SelectedIndex=2;
            // The 320 × 230 sheet size is the text later looked for in the editor's before and
            // after size labels.
            ApplySettings(new LayoutSettings{SheetWidth=320,SheetHeight=230,Rows=1,Columns=2,Duplex=DuplexMode.LongEdge,CropMarks=true,RegistrationMarks=true,SheetLabel=true});
            // The hash captured in job is the baseline that every later "source untouched" check
            // compares against.
            await LoadPdfAsync(source);PdfJob job=RequireJob();
            LayoutSettings layoutBefore=ReadSettings();
            int undoBefore=history.UndoCount;
            // Waiting for Ready means the checks below read a fully initialised editor rather than
            // a half-built one.
            SheetEditingWindow editor=CreateSheetEditingWindow(null,2);windows.Add(editor);editor.Show();await editor.Ready;
            checks.Add(Bool(editor.Background==Brushes.White&&((DockPanel)editor.Content).Background==Brushes.White,"Sheet editor and native root are opaque white"));
            checks.Add(Bool(editor.DisplayedSide==2&&editor.BeforeSize.Contains("320 × 230"),"Opening from an output side displays that actual side and physical paper dimensions"));
            checks.Add(Bool(editor.StepCount==0&&RequireJob().Sha256==job.Sha256&&history.UndoCount==undoBefore,"Opening the editor does not alter source, layout or history"));
            checks.Add(Bool(!editor.ApplyButton.IsEnabled,"No sheet edit can apply without a retained candidate and acknowledgement"));
            editor.SetTargetForCheck(3);checks.Add(Bool(editor.TargetNote.Contains("before")||editor.TargetNote.Contains("every placed copy"),"Source-page route explicitly distinguishes pre-layout source changes"));
            // A back-side shift of 5 and -2 on placed slot 1 is used here because both the side
            // selection and the slot are settings that must survive unchanged into the draft.
            var draft=new SheetEdit(SheetEditTarget.Placed,SheetEditSides.Back,"all","1","shift",5,-2,0,0,"",0);
            editor.SetStepForCheck(draft);editor.AddStep();checks.Add(Bool(editor.StepCount==1&&editor.Draft[0]==draft,"Back-side and explicit placed-slot settings are retained in full"));
            // The prepared candidate is expected to hold 4 pages, which is the production side
            // count checked two lines further on.
            await editor.PrepareAsync();checks.Add(Bool(editor.Failure==null&&editor.Prepared!=null&&editor.HasPreviews,"A placed-item change prepares and renders both actual PDFs"));
            checks.Add(Bool(editor.Prepared!.After.FontResources>0&&editor.Prepared.After.ImageResources==0,"The native candidate retains the fixture's vector text without rasterising it"));
            checks.Add(Bool(editor.Prepared.After.Pages.Count==4&&editor.AfterSize.Contains("320 × 230"),"Sheet editing retains production side count and physical paper size"));
            checks.Add(Bool(!editor.ApplyButton.IsEnabled&&RequireJob().Sha256==job.Sha256,"Preparing a result holds Apply until acknowledgement and leaves source bytes untouched"));
            editor.ReviewAcknowledgement.IsChecked=true;
            checks.Add(Bool(editor.ApplyButton.IsEnabled,"Acknowledgement enables Apply only for the prepared current draft"));
            // Typing into AInput must clear both the prepared candidate and the acknowledgement,
            // so Apply can never adopt output built from older numbers.
            editor.AInput.Text="7";
            checks.Add(Bool(editor.Prepared==null&&!editor.ApplyButton.IsEnabled&&editor.ReviewAcknowledgement.IsChecked==false,"Editing an earlier numeric setting invalidates its candidate and acknowledgement"));
            editor.ReplaceSelected();checks.Add(Bool(editor.Draft[0].A==7&&editor.StepCount==1,"Replacing an earlier step edits it without appending a duplicate"));
            // Once "NaN" is rejected, the check that follows confirms the recorded step still
            // holds 7 from the previous replacement.
            editor.AInput.Text="NaN";
            await Expect(()=>{editor.ReplaceSelected();return Task.CompletedTask;},"Nonfinite draft values cannot reach a sheet record");
            checks.Add(Bool(editor.Draft[0].A==7&&RequireJob().Sha256==job.Sha256,"Rejected numeric drafts preserve recorded steps and source bytes"));
            editor.SetStepForCheck(new SheetEdit(SheetEditTarget.Sheet,SheetEditSides.All,"all","all","scale",92,0,0,0,"",0));editor.AddStep();
            // The draft is now Placed, Sheet; the new Viewport step is expected to go in ahead of
            // Sheet, giving Placed, Viewport, Sheet.
            editor.SetStepForCheck(new SheetEdit(SheetEditTarget.Viewport,SheetEditSides.Pair,"2,4","all","rotate",180,0,0,0,"",0));editor.AddStep();
            checks.Add(Bool(editor.Draft.Select(s=>s.Target).SequenceEqual(new[]{SheetEditTarget.Placed,SheetEditTarget.Viewport,SheetEditTarget.Sheet}),"New artwork steps are explicitly inserted before whole-sheet operations"));
            // Moving the selected Viewport step up one leaves the draft as Viewport rotate,
            // Placed, Sheet.
            editor.MoveSelected(-1);
            checks.Add(Bool(editor.Draft[0].Operation=="rotate","Earlier/later controls reorder supported steps and retain their complete settings"));
            // Index 1 is now the Placed step, and moving it down would put artwork after the
            // whole-sheet scale.
            editor.SelectStepForCheck(1);await Expect(()=>{editor.MoveSelected(1);return Task.CompletedTask;},"Moving artwork after whole-sheet operations is held instead of silently changing execution order");
            editor.SetStepForCheck(new SheetEdit(SheetEditTarget.Placed,SheetEditSides.Front,"all","999","shift",2,0,0,0,"",0));
            await Expect(()=>{editor.AddStep();return Task.CompletedTask;},"A slot absent from the output side is rejected with no partial operation");
            editor.SetStepForCheck(new SheetEdit(SheetEditTarget.Viewport,SheetEditSides.Front,"all","all","shift",2,0,0,0,"",0));
            // The render is awaited so the side-4 selection is current before AddStep records it
            // as Pair with range "4".
            editor.SelectCurrentSideForCheck();editor.Navigator.Set(4,true);await editor.LastRender;editor.AddStep();
            checks.Add(Bool(editor.Draft.Any(s=>s.Sides==SheetEditSides.Pair&&s.Range=="4"),"This-displayed-side selection records the actual one-based navigator side"));
            // The draft held four steps after the side-4 shift, so removing one leaves three.
            editor.RemoveSelected();checks.Add(Bool(editor.StepCount==3,"Removing a selected step updates the draft and retains the others"));
            await editor.PrepareAsync();checks.Add(Bool(editor.Failure==null&&editor.HasPreviews,"Reordered earlier settings recalculate the complete actual output"));
            // The candidate is kept so a later check can show that re-preparing produces a
            // different object.
            var candidateBefore=editor.Prepared!;
            // Moving the left margin by 1 changes the live layout after the candidate was
            // prepared, which makes that candidate stale.
            ApplySettings(ReadSettings() with{Left=layoutBefore.Left+1});await RefreshPreviewAsync();
            editor.ReviewAcknowledgement.IsChecked=true;
            await Expect(editor.ApplyAsync,"A changed live layout rejects an older prepared sheet candidate");
            // Undoing the margin change restores the captured layout, and the editor must then
            // prepare again instead of reusing its old candidate.
            await RestoreAsync(history.Undo(committed!));await editor.PrepareAsync();
            checks.Add(Bool(editor.Prepared!=null&&editor.Prepared!=candidateBefore,"After restoring the captured job, review prepares a fresh complete candidate"));
            // Rotating source page 1 by 180 and accepting it as a reviewed document changes the
            // source hash, so the retained candidate no longer matches.
            var artwork=DocumentTools.Apply(job,new ToolRequest("rotate","1",180,0,0,0,"","",0));
            await AcceptReviewedDocumentAsync(job,artwork,"Sheet editor stale-source fixture",new[]{new ToolRequest("rotate","1",180,0,0,0,"","",0)});
            editor.ReviewAcknowledgement.IsChecked=true;
            await Expect(editor.ApplyAsync,"A source-page change rejects a retained older sheet candidate");
            await RestoreAsync(history.Undo(committed!));await editor.PrepareAsync();editor.UpdateLayout();await CaptureWorkshopAsync((FrameworkElement)editor.Content,Path.Combine(output,"102-sheet-edit-review.png"));
            // The bytes are taken before Apply so the check after it can compare them with what
            // was adopted.
            var candidate=editor.Prepared!;byte[] candidateBytes=candidate.After.SourceBytes();
            int standardDepth=history.UndoCount;
            // Proof and hash fields are given non-empty values here so the check after Apply can
            // show that Apply cleared them.
            productionProof=[1,2,3];proofWorkingSha=job.Sha256;proofLayoutSha=ProductionPackage.LayoutHash(layoutBefore);
            editor.ReviewAcknowledgement.IsChecked=true;await editor.ApplyAsync();
            // Apply must take the retained bytes byte for byte, not render them again.
            checks.Add(Bool(imposed!=null&&imposed.SequenceEqual(candidateBytes),"Apply adopts the exact retained reviewed PDF bytes"));
            checks.Add(Bool(RequireJob().Sha256==job.Sha256&&RequireJob().SourceBytes().SequenceEqual(File.ReadAllBytes(source)),"Renravik edits never replace the working source with imposed PDF or modify its file"));
            checks.Add(Bool(history.UndoCount==standardDepth+1&&ReadSettings().SheetEdits is{Length:3},"The complete sheet edit commits as one shared Undo step with reusable settings"));
            checks.Add(Bool(productionProof==null&&proofWorkingSha==""&&proofLayoutSha==""&&productionDetails.Approval==null,"Sheet edits invalidate retained proof and customer approval before recording history"));
            checks.Add(Bool(!editor.ApplyButton.IsEnabled,"The same retained result cannot be applied twice"));
            File.WriteAllBytes(Path.Combine(output,"sheet-edit-ui-applied.pdf"),imposed!);
            string reusable=Path.Combine(output,"sheet-edited.renravikjob");
            // Saving and reopening checks that the sheet edits are stored next to the unchanged
            // working pages rather than baked into them.
            SavedJob.Save(reusable,RequireJob(),ReadSettings(),commands,null,true);
            var reopened=SavedJob.Open(reusable,true);
            checks.Add(Bool(reopened.Job.Sha256==job.Sha256&&reopened.State.Layout.SheetEdits!.SequenceEqual(candidate.Layout.SheetEdits!),"Saved jobs preserve original working pages and every renravik setting independently"));
            // Undo followed by Redo must move the whole three-step edit as a single unit.
            await RestoreAsync(history.Undo(committed!));
            checks.Add(Bool(ReadSettings().SheetEdits==null&&RequireJob().Sha256==job.Sha256,"One Undo restores the previous layout and exact source"));
            await RestoreAsync(history.Redo(committed!));
            checks.Add(Bool(ReadSettings().SheetEdits?.Length==3&&RequireJob().Sha256==job.Sha256,"One Redo restores the complete sheet sequence while retaining the source"));
            await CloseToolAsync(editor);
            // A second editor is opened and closed at once to check that closing works even before
            // any work has been queued.
            var closing=CreateSheetEditingWindow();windows.Add(closing);closing.Show();closing.Close();await CloseToolAsync(closing);
            checks.Add(Bool(windows.All(w=>!w.IsVisible),"Every sheet editor closes cleanly after native work drains"));
            // This is reached only if no check threw, so failed is always 0 here. The catch block
            // instead writes failed as 1 with the exception text and rethrows it.
            File.WriteAllText(report,JsonSerializer.Serialize(new{passed=checks.Count,failed=0,checks},
                new JsonSerializerOptions{WriteIndented=true}));
        }
        catch(Exception ex)
        {File.WriteAllText(report,JsonSerializer.Serialize(new{passed=checks.Count,failed=1,checks,error=ex.ToString()},
                new JsonSerializerOptions{WriteIndented=true}));throw;}
        finally{foreach(var window in windows.Where(window=>window.IsVisible))await CloseToolAsync(window);}
    }
    /// <summary>
    /// The name is used only when names exist, a job is loaded, the names match both the job hash
    /// and this layout, and the name for this side is not empty. For example, label L with name N
    /// gives "L · N", while an empty name gives just L.
    /// </summary>
    string SheetTitle(LayoutPlan layout,int side)=>layout.Settings.SheetNames is{} names&&
        job!=null&&names.Matches(job.Sha256,layout)&&names.Names[side].Length>0?layout.Sheets[side].Label+" · "+names.Names[side]:layout.Sheets[side].Label;
    /// <summary>
    /// This is an async void handler, so any failure is shown through Error here, because no caller
    /// can await it. The state is taken before the modal dialog opens, so changes made while it is
    /// open are detected later.
    /// </summary>
    async void SheetNamesClick(object sender,RoutedEventArgs e)
    {
        try{var document=RequireJob();var layout=plan??throw new LayoutException("Build a valid layout before naming press sheets.");
            string state=AutoFixState();var dialog=new SheetNamesWindow(this,document.Sha256,layout);
            if(dialog.ShowDialog()==true&&dialog.Result!=null)await ApplySheetNamesAsync(dialog.Result,state);}
        catch(Exception ex){Error(ex.Message);}
    }
    /// <summary>
    /// The licence check sits outside the try, so a licence failure is not reported through Error
    /// here. Inside the try, the state comparison, Validate and the match against the current job
    /// and plan must all pass before the settings change. The rethrow lets an awaiting caller see
    /// the failure after it has been shown.
    /// </summary>
    internal async Task ApplySheetNamesAsync(NamedSheetSet names,string state)
    {
        Licensing.Require(LicenceTier.Full,"Renravik naming");
        try
        {
            if(AutoFixState()!=state)throw new LayoutException("The document or layout changed. Review sheet names again.");
            names.Validate();
            if(plan==null||!names.Matches(RequireJob().Sha256,plan))throw new LayoutException("Sheet names do not match this document arrangement.");
            changeName="Name press sheets";ApplySettings(ReadSettings()with{SheetNames=names});await RefreshPreviewAsync();
        }catch(Exception ex){Error(ex.Message);throw;}
    }
    void AddSheetNameMenu(ItemsControl menu)
    {MouseMenus.Action(menu,"Name press sheets / spreads…",()=>SheetNamesClick(this,new RoutedEventArgs()),job!=null&&plan!=null);}
    internal SizeSplitWindow CreateSizeSplitWindow(Window owner)=>
        new(owner,RequireJob,programPreferences.AutoSavePreferences);
 /// <summary>
 /// Checks preparation, invalidation, all six translations, help, examples and preference
 /// persistence for the size-split window, then writes one line per check to checks.txt.
 /// </summary>
 public async Task VerifySizeSplitUiAsync(string fixture,string output)
    {
        Directory.CreateDirectory(output);await LoadPdfAsync(fixture);string before=RequireJob().Sha256;var checks=new List<string>();
        // PageSize reopens the whole source for every page, so this scan parses the document once
        // per page.
        var window=CreateSizeSplitWindow(this);window.Show();long largestPage=Enumerable.Range(1,RequireJob().Pages.Count).Max(PageSize);
        // The limit is the largest single page plus 101 bytes, divided by 1,048,576. For example,
        // a largest page of 1,048,475 bytes gives exactly 1.0. Any single page then fits within
        // the limit, while the whole document still needs several parts.
        await window.PrepareForCheck((largestPage+101)/1048576m);
        checks.Add(Bool(window.Prepared?.Parts?.Count > 1,"Actual size-split window prepares measured parts"));
        await CaptureWorkshopAsync((FrameworkElement)window.Content,Path.Combine(output,"size-split.png"));
        window.InvalidateForCheck();checks.Add(Bool(window.Prepared==null,"Changing limit invalidates plan"));
        string[] languages=SizeSplitText.Codes;
        for(int l=0;l<languages.Length;l++)
        {
            string lang=languages[l];window.LanguageForCheck(lang);
            checks.Add(Bool(window.Title==SizeSplitText.Get(lang,"Split PDF by measured file size")&&
                window.HeadersForCheck().SequenceEqual(new[]{"Part","First page","Last page","Bytes","SHA256"}.Select(k=>SizeSplitText.Get(lang,k))),lang+" live title and deliberate columns"));
            // A search hit while the window stays enabled shows that the help panel does not block
            // the split window.
            window.HelpForCheck();checks.Add(Bool(window.HelpSearchForCheck("DG001")>0&&window.IsEnabled,lang+" non-modal searchable help"));
            window.HelpSearchForCheck("");window.HelpSizeForCheck(28);checks.Add(Bool(window.HelpSizeForCheck()==28,lang+" adjustable help text size"));
            // The 650 × 520 size gives each language a narrow-layout screenshot.
            window.Width=650;window.Height=520;await CaptureWorkshopAsync((FrameworkElement)window.Content,Path.Combine(output,"size-split-"+lang+"-narrow.png"));
            await CaptureWorkshopAsync(window.HelpContentForCheck(),Path.Combine(output,"size-split-help-"+lang+".png"));
        }
        // The language is reset to English before the examples, whose expected outcomes are
        // checked in that language.
        window.LanguageForCheck("en");
        await window.ExampleForCheck(1);await window.PrepareForCheck();
        checks.Add(Bool(window.Prepared?.Parts?.Count>1,"24-page isolated example prepares multiple measured parts"));
        checks.Add(Bool(RequireJob().Sha256==before,"Example leaves host source unchanged"));
        await window.ExampleForCheck(2);await window.PrepareForCheck();
        // Example 2 is expected to fail preparation, leaving Prepared null and producing no parts.
        checks.Add(Bool(window.Prepared==null,"16-page boundary example rejects oversized page without output"));
        await window.ExampleForCheck(0);
        window.Close();checks.Add(Bool(RequireJob().Sha256==before,"Preview, examples and close preserve source"));
        var prefs=new SizeSplitPreferences("fr","1.25",900,650,22,true);
        string preferencesFile=Path.Combine(output,"size-split-settings.json");prefs.Write(preferencesFile);
        checks.Add(Bool(SizeSplitPreferences.Read(preferencesFile,false)==prefs,"Module preferences persist language and geometry"));
        (prefs with{Language="de"}).Write(preferencesFile);checks.Add(Bool(File.Exists(preferencesFile+".bak"),"Preference replacement retains backup"));
        // Each module key must have exactly six translations and none of them may be blank.
        checks.Add(Bool(SizeSplitText.Entries.All(v=>v.Value.Length==6&&v.Value.All(s=>!string.IsNullOrWhiteSpace(s))),"Six nonempty translations for every module key"));
        File.WriteAllLines(Path.Combine(output,"checks.txt"),checks);
    }
    /// <summary>
    /// Measures a one-based page by copying only that page into a new in-memory PDF and returning
    /// the written length. Import mode lets PDFsharp copy pages from the opened source into another
    /// document.
    /// </summary>
    long PageSize(int number)
    {
        var stream=new MemoryStream();var writer=new SharpPdfWriter(stream);
        using var source=PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(RequireJob().SourceBytes()),PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        writer.Append(source.Pages[number-1]);writer.Finish();return stream.Length;
    }
}
