/*
 * Automated checks for the indexed bundle window and the ink inspection window, plus the helpers
 * that open ink inspection on either the source job or the assembled press sheets. The bundle run
 * prepares three examples and checks page counts, bookmark targets and saved bytes. It reopens
 * each saved project, reverses its order, and checks that edits clear the review. It then tests
 * rejection of an unsupported file, a cancelled close, and all six translations. The ink run
 * renders separations through an installed Ghostscript engine, probes single points, saves a
 * report, and confirms that changed options drop the old proof. Both runs end by checking that the
 * working source is unchanged.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Core;
using RenraVik.Pdf;
using SharedPrinting;
using SharedDesktop;
using System.Collections.Generic;

namespace RenraVik.App;
public partial class MainWindow
{
    /// <summary>
    /// The hash is taken when the fixture is loaded. Only passing checks are listed in
    /// results.json, because it is written at the end of a run that failed checks stop.
    /// </summary>
    public async Task VerifyIndexedBundleAsync(string fixture,string output)
    {Directory.CreateDirectory(output);await LoadPdfAsync(fixture);var original=RequireJob().Sha256;
        var checks=new List<string>();bool C(bool ok,string n){Require(ok,n);checks.Add("PASS: "+n);return ok;}
        C(!Licensing.Commercial,"Positive bundle checks explicitly use development build");
        var w=CreateIndexedBundleWindow();w.Show();
        for(int i=0;i<3;i++)
        {
            await w.ExerciseForCheck(i);C(w.Prepared!=null&&w.Rendered,"Actual Load example and Prepare button workflow "+i);
            // Expected page totals come per example: 32, 39 and 47.
            var r=w.Prepared;C(r.Pages==new[]{32,39,47}[i],"Exact native bundle pages "+i);
            // Native generation creates real clickable bookmarks; their destinations are independent of labels.
            var nav=DocumentNavigation.Inspect(PdfJob.FromBytes(r.Pdf,"native.pdf"),default,true);
            // Every example's first bookmark points at page 2. The later targets differ per
            // example, and the last one in example 2 is page 39.
            C(nav.Bookmarks.Select(b=>b.Page).SequenceEqual(i==0?new[]{2,14}:i==1?new[]{2,11,28}:new[]{2,9,22,39}),"Actual native bookmark destinations "+i);
            var f=Path.Combine(output,"example-"+i);w.SaveForCheck(f);
            C(File.ReadAllBytes(Path.Combine(f,"bundle.pdf")).SequenceEqual(r.Pdf),"Native saves exact reviewed PDF "+i);
            // A portable project can be reopened as editable sources; rebuild the same draft without changing its order.
            w.OpenForCheck(Path.Combine(f,"editable.renravikbundle"));await w.PrepareForCheck();
            // Rebuilding from the reopened project must give the same fingerprint as the first
            // preparation.
            C(w.Prepared.Fingerprint==r.Fingerprint,"Portable project reopens same editable sources/settings "+i);
            // Reversing the order must clear Prepared before anything is rebuilt, so the old
            // review cannot be saved by mistake.
            w.ReverseForCheck();C(w.Prepared==null,"Changing ordered draft clears review "+i);await w.PrepareForCheck();
            // After the reversal, the first entry must come from the source that was last before.
            C(w.Prepared.Entries[0].SourceSha256==r.Entries[^1].SourceSha256,"Reopened source order genuinely editable "+i);
            w.CleanForCheck();await CaptureWorkshopAsync((FrameworkElement)w.Content,Path.Combine(output,"example-"+i+".png"));
        }
        // Unsupported drop is visible and does not replace or clear current work.
        var unsupported=Path.Combine(output,"unsupported.xlsx");File.WriteAllText(unsupported,"unsupported attachment");
        int before=w.CountForCheck;bool rejected=false;
        // Only a LayoutException whose message names the unsupported attachment counts as a
        // rejection; any other exception ends the run. The entry count must not change either way.
        try{w.ImportForCheck(new[]{unsupported});}catch(LayoutException e){rejected=e.Message.Contains("Unsupported attachment");}
        C(rejected&&w.CountForCheck==before,"Unsupported attachment visibly rejected and existing draft preserved");

        w.TitleForCheck("Unsaved edited title");
        C(w.Prepared==null,"Edited title invalidates review");
        // The 300 ms wait gives any page render already in progress time to finish, so the next
        // check catches a late render that sets Rendered again.
        await Task.Delay(300);
        C(!w.Rendered,"Late asynchronous page render cannot restore stale preview");
        // A DispatcherTimer tick runs on the UI thread. It can fire while Close is still running
        // only if Close keeps messages moving, for example by showing a prompt. The tick stops the
        // timer itself, and any failure it records is thrown once Close returns.
        Exception failure=null;var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(150)};
        timer.Tick+=(_,_)=>{try{Require(w.IsVisible&&w.IsEnabled&&w.CountForCheck==before,"Covered/resized cancel-exit preserves responsive dirty workspace");}
                    catch(Exception ex){failure=ex;}finally{timer.Stop();}};timer.Start();
        w.Close();if(failure!=null)throw failure;
        // A window that is still visible after Close shows that the close was cancelled and the
        // unsaved work kept.
        C(w.IsVisible&&w.IsEnabled&&w.CountForCheck==before,"Covered/resized cancel-exit preserves responsive dirty workspace");
        w.CleanForCheck();
        foreach(var language in DesktopLanguage.Codes)
        {   // Visit every key, not just the aggregate header; a missing-key English fallback must fail.
            // UpdateLayout refreshes the translated bindings before the title is compared and
            // before the window is captured.
            DesktopLanguage.Set(language);w.UpdateLayout();
            C(w.Title==DesktopLanguage.Translate("PDF bundles and attachments — DG004 / DG006"),"Six-language primary title "+language);
            var complete=w.LanguageCompleteForCheck();
            C(complete,"Audience/scenarios/examples actually translated "+language);
            await CaptureWorkshopAsync((FrameworkElement)w.Content,Path.Combine(output,"language-"+language+".png"));
            await CaptureWorkshopAsync(w.HelpContentForCheck,Path.Combine(output,"help-"+language+".png"));
        }
        // Sets the language back to English so the host is not left in the last language of the
        // loop.
        DesktopLanguage.Set("en");w.HelpForCheck();C(w.IsEnabled,"Searchable bundle help stays modeless");w.Close();
        C(RequireJob().Sha256==original&&PdfJob.Open(fixture).Sha256==original,"Host and original artwork unchanged");
        File.WriteAllText(Path.Combine(output,"results.json"),JsonSerializer.Serialize(new{success=true,checks=checks.Count,details=checks},new JsonSerializerOptions{WriteIndented=true}));
    }
    internal IndexedBundleWindow CreateIndexedBundleWindow()=>new(this);
    /// <summary>
    /// In source-page mode, returns the current job. Otherwise wraps the imposed renravik bytes
    /// in a new job, and throws a LayoutException when no preview has been built yet.
    /// </summary>
    internal PdfJob CaptureInkInspectionSource(bool sourcePages)
    {
        if(sourcePages)return RequireJob();
        return PdfJob.FromBytes(imposed??throw new LayoutException("Build a valid renravik preview first, or switch to source-page view."),
            "Captured press sheets.pdf");
    }
    internal void ShowInkInspectionWindow()
    {var captured=CaptureInkInspectionSource(SourceView);var inspector=new InkInspectionWindow(this,this,captured);inspector.Show();}

    /// <summary>
    /// When no owner is given, the main window owns the inspector.
    /// </summary>
    internal void ShowInkInspectionFor(PdfJob captured,Window owner=null)
    {var inspector=new InkInspectionWindow(this,owner??this,captured);inspector.Show();}

    internal async Task VerifyInkProofUiAsync(string input,string output)
    {
        Directory.CreateDirectory(output);
        // Each result line gets PASS or FAIL from its own outcome.
        var checks=new List<string>();bool C(bool ok,string n){Require(ok,n);checks.Add((ok?"PASS: ":"FAIL: ")+n);return ok;};
        // Selects experience option 2 before loading the input.
        ExperienceInput.SelectedIndex=2;
        await LoadPdfAsync(input);var source=RequireJob();
        C(CaptureInkInspectionSource(true).Sha256==source.Sha256,"Source-view inspection captures the exact current source revision");
        // Renravik capture must match the current imposed bytes exactly, so marks and sheet
        // edits are covered too.
        C(CaptureInkInspectionSource(false).SourceBytes().SequenceEqual(imposed!),
            "Renravik inspection captures the actual assembled PDF including marks and sheet edits");
        // Without an installed engine, this check stops at once with an explicit message.
        var engine=GhostscriptInkProof.FindInstalledEngine()??throw new Exception("Qualified external Ghostscript engine is missing.");
        var profile=GhostscriptInkProof.SuggestedProfile(engine);
        var options=new InkProofOptions(engine,profile,1,72,true,false,1,300);
        var w=new InkInspectionWindow(this,this,source);w.Show();

        w.SetOptions(options);await w.RenderAsync();
        C(w.Result!=null&&w.HasPreview,"Native ink window renders actual captured page and composited plates");
        C(w.Result.Review.SourceSha256==source.Sha256&&w.Result.Plates.Count==6,"Source identity and six qualified colourant planes retained");
        // At one probe point, the process ink total must be above 199.
        C(w.Probe(80,40).ProcessTac>199,"Pointer reads actual overprinted process plate values");
        // This second probe point must read more than 99 on the White colourant, and the pointer
        // text must show White 100%.
        var white=w.Probe(30,110);C(white.Colourants["White"]>99&&w.Pointer.Contains("White 100%"),
            "Pointer distinguishes spot-white ink from process-white paper");
        await CaptureWorkshopAsync((FrameworkElement)w.Content,Path.Combine(output,"110-ink-overprint.png"));
        w.SelectOnlyPlate("White");w.UpdateLayout();C(w.HasPreview,"Individual spot white separation displays as an ink coverage mask");
        await CaptureWorkshopAsync((FrameworkElement)w.Content,Path.Combine(output,"111-ink-white-plate.png"));
        // Display mode 2 must show 320 in the status text.
        w.SelectDisplay(2);w.UpdateLayout();C(w.Status.Contains("320"),"Rendered process TAC maximum is shown without summing object colours");
        await CaptureWorkshopAsync((FrameworkElement)w.Content,Path.Combine(output,"112-ink-tac.png"));
        var report=Path.Combine(output,"retained-ink-proof.json");w.SaveReport(report);
        // The saved report is read back from disk, and its Review.Fingerprint must equal the one
        // held in memory.
        using(var doc=JsonDocument.Parse(File.ReadAllBytes(report)))
            C(doc.RootElement.GetProperty("Review").GetProperty("Fingerprint").GetString()==w.Result.Review.Fingerprint,
                "Saved report carries exact retained renderer, profile and plate identities");

        // Changing optional simulation settings cannot leave an older processed proof looking current.
        w.SetOptions(options with{SimulateOverprint=false});
        // Changing an option must clear the result and the preview at once, before any new render.
        C(w.Result==null&&!w.HasPreview,"Changing overprint invalidates the old retained raster and report state");
        await w.RenderAsync();
        // With overprint off, the same probe point must read below 101, clearly lower than the
        // earlier reading above 199.
        C(w.Result!=null&&w.Probe(80,40).ProcessTac<101,"Overprint-off comparison renders a genuinely different process plate set");
        w.SetOptions(options with{CmykProfilePath=Path.Combine(output,"missing.icc")});await w.RenderAsync();
        // With the profile path set to a missing file, rendering must leave no result at all, and
        // the status must report a hold.
        C(w.Result==null&&w.Status.Contains("held"),"Missing profile produces an explicit hold without retaining an older proof");

        // Closing the inspector is followed by a check that the working source hash still matches
        // the one from load.
        w.Close();C(RequireJob().Sha256==source.Sha256,"Inspection never changes working source bytes");
        File.WriteAllText(Path.Combine(output,"ink-proof-ui-results.json"),JsonSerializer.Serialize(
            new{passed=true,count=checks.Count,checks},new JsonSerializerOptions{WriteIndented=true}));
    }
}
