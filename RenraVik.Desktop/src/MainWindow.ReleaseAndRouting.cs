/*
 * Drives the live main window and its tool windows as self-checks. One routine confirms that an
 * unregistered install shows the expected menus and that every output writer refuses with a
 * registration message and leaves no file behind. A second routine walks one production job
 * through release policy, proof export, release review and package saving. Both record each passed
 * check's description and write the list as evidence only at the end, because the first failing
 * check throws. The routing methods keep one shared list of hot-folder routing sessions, allow at
 * most one running queue per canonical input folder, and keep a stopped session's last records
 * until a new queue starts on the same folder.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs on the UI thread because it walks the window's logical tree and opens owned windows.
    /// Checks run in a fixed order, and any unmet expectation throws and skips everything after it.
    /// </summary>
    public async Task VerifyRegistrationStandardAsync(string output)
    {
        // The output folder receives the screenshots, the probe paths that must stay absent, and
        // the final checks list.
        Directory.CreateDirectory(output);
        var checks = new List<string>();
        // Throws on a false condition so that later checks never run against a broken state;
        // otherwise it records the description for checks.txt.
        void Expect(bool condition, string description)
        {
            if (!condition) throw new InvalidOperationException(description + " failed visible verification.");
            checks.Add(description);
        }
        Expect(LogicalDescendants(this).OfType<Border>().Any(x => x.Name == "FocusedLanguageControl" &&
            x.BorderThickness.Left == 1), "Language retains its own visible box");
        // Captions are matched by case-insensitive prefix, so a header that only starts with one
        // of these (for example with a trailing ellipsis) still counts as present.
        string[] removedCaptions =
        [
            "Batch stamps", "Business card multi-up", "Automatic Booklet", "Images and contact",
            "Imposition proof gallery", "Fold layout proofs", "PDF bundles", "PDF compression",
            "PDF integrity", "PDF toolbox", "Screenshot documentation", "Print coverage and preflight",
            "Document comparison", "Form-to-database", "Invoice and receipt", "Scan cleanup batch",
            "OCR document search", "Order pool", "NCR / cards / gang"
        ];
        // Gathers header text from headered items such as menu items, plus button contents. A null
        // header or content becomes an empty string, so StartsWith never sees null.
        var visibleText = LogicalDescendants(this).OfType<HeaderedItemsControl>().Select(x => x.Header?.ToString() ?? "")
            .Concat(LogicalDescendants(this).OfType<Button>().Select(x => x.Content?.ToString() ?? "")).ToArray();
        foreach (var caption in removedCaptions)
            Expect(!visibleText.Any(x => x.StartsWith(caption, StringComparison.OrdinalIgnoreCase)),
                "Removed added launcher: " + caption);
        Expect(LogicalDescendants(this).OfType<Button>().Any(x => x.Content?.ToString() == "Settings & preferences…"),
            "Original preferences retained");
        // Captures the main window before the registration state is changed, as evidence of the
        // interface it checked.
        await CaptureWorkshopAsync((FrameworkElement)Content!, Path.Combine(output, "focused-interface.png"));
        Expect(Licensing.Commercial && Licensing.UsesSharedRegistration,
            "Shipped native host enforces common registration");
        // Gives shared registration a brand name unique to this run (a new GUID in N format), so
        // the following HasActive check reads state that no earlier run could have created.
        SharedRegistration.Brand.Configure("isolated-native-registration-" + Guid.NewGuid().ToString("N"),
            ProductContext.Name, ProductContext.Version);
        Expect(!SharedRegistration.LicensingClient.HasActive(), "No implicit trial or activation");
        Expect(!LogicalDescendants(this).OfType<MenuItem>().Any(x => x.Header?.ToString() == "Registration & trials"),
            "Duplicate registration menu removed");
        Expect(LogicalDescendants(this).OfType<MenuItem>().Any(x => x.Header?.ToString() == "Language"),
            "Visible main Language menu");
        // Opens the registration window owned by this window and waits 150 ms before its button
        // captions are read.
        var window = new SharedRegistration.RegistrationWindow { Owner = this };
        window.Show();
        await Task.Delay(150);
        var captions = LogicalDescendants(window).OfType<Button>().Select(x => x.Content?.ToString()).ToArray();
        // Both trials must be offered as separate buttons with these exact captions, which are
        // compared for exact equality.
        Expect(captions.Contains("Start my 7-day email trial now"), "Explicit initial seven-day control");
        Expect(captions.Contains("Start my separate 30-day full trial now"), "Explicit fresh thirty-day control");
        await CaptureWorkshopAsync((FrameworkElement)window.Content!, Path.Combine(output, "registration.png"));
        window.Close();
        // The gate passes only if RequireTool throws a LayoutException that mentions Registration.
        // No throw leaves the flag false, and any other exception type escapes and aborts the run.
        bool splitHeld = false;
        try { Licensing.RequireTool("split"); }
        catch (LayoutException ex) { splitHeld = ex.Message.Contains("Registration"); }
        Expect(splitHeld, "Unregistered split production rejected with guidance");
        foreach (var tool in new[] { "text", "extract", "cropbleed" })
        {
            var held = false;
            try { Licensing.RequireTool(tool); }
            catch (LayoutException ex) { held = ex.Message.Contains("Registration"); }
            Expect(held, "Unregistered new module policy rejected: " + tool);
        }
        // Prepares a real one-image job from the first built-in example, so the save below
        // receives valid input and any refusal comes from the writer's own gate.
        var imageOptions = new ImageWorkshop.Options("Pages", 150, 3, 4, 210, 297, 10, 4, true);
        ImageWorkshop.Prepared imageResult = ImageWorkshop.Prepare(new(1, imageOptions, [ImageWorkshop.Examples(1)[0]]),
            CancellationToken.None);
        bool imageHeld = false;
        try { ImageWorkshop.SavePdf(imageResult, Path.Combine(output, "unlicensed-image.pdf")); }
        catch (LayoutException ex) { imageHeld = ex.Message.Contains("Registration"); }
        // Passing needs both the registration message and the absence of a file at the target
        // path.
        Expect(imageHeld && !File.Exists(Path.Combine(output, "unlicensed-image.pdf")),
            "Actual image output writer enforces registration without publishing");
        // A one-page 210 x 297 sample job; its Sha256 serves as both the row's hash and the hash
        // passed to Save.
        PdfJob stampJob = DocumentTools.Sample(1, 210, 297, "synthetic-gate.pdf");
        var stampPlan = StampBatch.Prepare([new(new StampBatch.Row("gate", "all", "A", "CASE-", stampJob.Sha256), stampJob)],
            new("{case}{bates}", 1, 1, 6, 10, 10, 10), CancellationToken.None);
        bool stampHeld = false;
        try { StampBatch.Save(stampPlan, [stampJob.Sha256], output, "unlicensed-stamps", CancellationToken.None); }
        catch (LayoutException ex) { stampHeld = ex.Message.Contains("Registration"); }
        // The stamp writer would publish into a folder, so the check is that the unlicensed-stamps
        // folder was never created.
        Expect(stampHeld && !Directory.Exists(Path.Combine(output, "unlicensed-stamps")),
            "Actual stamp output writer enforces registration without publishing");
        var bookletExample = BookletMaker.Example(0);
        var bookletReview = BookletMaker.Prepare(bookletExample.Item1, bookletExample.Item2, CancellationToken.None);
        bool bookletHeld = false;
        // Item1 of the example pair is the job; its Sha256 accompanies the prepared review into
        // SavePdf.
        try { BookletMaker.SavePdf(bookletReview, bookletExample.Item1.Sha256,
            Path.Combine(output, "unlicensed-booklet.pdf"), CancellationToken.None); }
        catch (LayoutException ex) { bookletHeld = ex.Message.Contains("Registration"); }
        Expect(bookletHeld && !File.Exists(Path.Combine(output, "unlicensed-booklet.pdf")),
            "Actual booklet output writer enforces registration");
        var cardWindow = CreateBusinessCardWindow(this, Path.Combine(output, "card-profile"), true);
        bool cardHeld = false;
        try
        {
            // ExportPdf is private, so reflection invokes it, and exceptions thrown during Invoke
            // arrive wrapped in TargetInvocationException. The check passes only if the
            // LayoutException is thrown while Invoke runs. An exception carried by the returned
            // Task would surface unwrapped and is not caught here.
            await (Task)typeof(BusinessCardWindow).GetMethod("ExportPdf",
                BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(cardWindow, null)!;
        }
        catch (TargetInvocationException ex) when (ex.InnerException is LayoutException layout)
        { cardHeld = layout.Message.Contains("Registration"); }
        finally { cardWindow.Close(); }
        Expect(cardHeld, "Actual business card export callback enforces registration before file dialog");
        var gallery = CreateImpositionProofWindow();
        bool galleryHeld = false;
        // Closing in finally disposes of the gallery window whether or not the save threw.
        try { gallery.SavePackage(Path.Combine(output, "unlicensed-imposition-proof")); }
        catch (LayoutException ex) { galleryHeld = ex.Message.Contains("Registration"); }
        finally { gallery.Close(); }
        Expect(galleryHeld && !Directory.Exists(Path.Combine(output, "unlicensed-imposition-proof")),
            "Actual imposition proof writer enforces registration before publication");
        var fold = new FoldLayoutProofWindow(this);
        bool foldHeld = false;
        try { fold.SavePackage(Path.Combine(output, "unlicensed-fold-proof")); }
        catch (LayoutException ex) { foldHeld = ex.Message.Contains("Registration"); }
        finally { fold.Close(); }
        Expect(foldHeld && !Directory.Exists(Path.Combine(output, "unlicensed-fold-proof")),
            "Actual fold proof writer enforces registration before publication");
        bool bundleHeld = false;
        // The writer receives a null document and no inputs, so passing depends on its
        // registration check running before these are used. Any exception other than
        // LayoutException escapes the catch and fails the run.
        try { IndexedBundle.SavePackage(null!, Array.Empty<IndexedBundle.Input>(), new("Document bundle", "B", 1, false, false),
            Path.Combine(output, "unlicensed-indexed-bundle"), CancellationToken.None); }
        catch (LayoutException ex) { bundleHeld = ex.Message.Contains("Registration"); }
        Expect(bundleHeld && !Directory.Exists(Path.Combine(output, "unlicensed-indexed-bundle")),
            "Actual indexed bundle writer enforces registration before publication");
        bool compressionHeld = false;
        // Same pattern with a null source and an empty string. Only a registration refusal with no
        // file written passes.
        try { PdfCompression.SavePdf(Path.Combine(output, "unlicensed-compression.pdf"), null!, "", CancellationToken.None); }
        catch (LayoutException ex) { compressionHeld = ex.Message.Contains("Registration"); }
        Expect(compressionHeld && !File.Exists(Path.Combine(output, "unlicensed-compression.pdf")),
            "Actual compression writer enforces registration before publication");
        var qualityWindow = CreatePdfQualityWindow(true, Path.Combine(output, "integrity-gate"));
        bool reportHeld = false;
        // ExportReport is invoked with false as its single argument; its refusal arrives wrapped
        // because it is thrown during Invoke.
        try { typeof(PdfQualityWindow).GetMethod("ExportReport",
            BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(qualityWindow, [false]); }
        catch (TargetInvocationException ex) when (ex.InnerException is LayoutException layout)
        { reportHeld = layout.Message.Contains("Registration"); }
        finally { qualityWindow.Close(); }
        Expect(reportHeld, "Actual integrity report callback enforces registration before file dialog");
        bool toolboxHeld = false;
        try { PdfToolbox.Export(Path.Combine(output, "unlicensed-toolbox"), null!, null, CancellationToken.None); }
        catch (LayoutException ex) { toolboxHeld = ex.Message.Contains("Registration"); }
        Expect(toolboxHeld && !Directory.Exists(Path.Combine(output, "unlicensed-toolbox")),
            "Actual document toolbox writer enforces registration before publication");
        // ExportPdfForCheck starts an operation. Awaiting it swallows the expected
        // LayoutException, and the 30 ms delay gives the status text time to update before it is
        // read.
        var screenshotWindow = CreateScreenshotGuideWindow(Path.Combine(output, "screenshot-gate"), true);
        screenshotWindow.Show(); screenshotWindow.ChooseExampleForCheck(0);
        screenshotWindow.ExportPdfForCheck();
        try { await screenshotWindow.OperationForCheck; } catch (LayoutException) { }
        await Task.Delay(30);
        Expect(screenshotWindow.StatusForCheck.Contains("Registration"), "Actual screenshot PDF export click reports registration denial without file dialog");
        screenshotWindow.Close();
        // Repeats the earlier HasActive check, proving that showing and closing the registration
        // window did not start a trial.
        Expect(!SharedRegistration.LicensingClient.HasActive(), "Opening and closing registration did not start trial");
        var ocrWindow = CreateOcrSearchWindow(Path.Combine(output, "ocr-gate"), true);
        ocrWindow.Show();
        // The window's own VerifyExportDenied helper performs the click and reports pass or fail
        // as its result.
        Expect(await ocrWindow.VerifyExportDenied(),
            "Actual OCR CSV export click visibly denies unregistered output before dialog");
        ocrWindow.Close();
        var hotExampleWindow = new HotFoldersWindow(this);
        hotExampleWindow.Show();
        // The hot-folder window needs a path for its probe; the description also requires that no
        // watcher starts.
        Expect(await hotExampleWindow.VerifyExportDenied(Path.Combine(output, "hot-example-gate")),
            "Actual hot-folder log export click denies unregistered output before dialog without starting watcher");
        hotExampleWindow.Close();
        var coverage = CreateCoverageAuditWindow(Path.Combine(output, "coverage-gate"), true);
        coverage.Show();
        Expect(coverage.VerifyExportDenied(),
            "Actual coverage CSV export denies unregistered output before dialog");
        coverage.Close();
        var comparisonWindow = CreateDocumentComparisonWindow(this, Path.Combine(output, "comparison-gate"), true);
        comparisonWindow.Show();
        Expect(await comparisonWindow.VerifyExportDenied(),
            "Actual comparison report export denies unregistered output before dialog");
        comparisonWindow.Close();
        var scanWindow = CreateScanBatchWindow(Path.Combine(output, "scan-gate"), true);
        // Same pattern as the screenshot check but without the extra delay: wait for the
        // operation, ignore its LayoutException, then read the status.
        scanWindow.Show(); scanWindow.ExportForCheck();
        try { await scanWindow.OperationForCheck; } catch (LayoutException) { }
        Expect(scanWindow.StatusForCheck.Contains("Registration"), "Actual scan export visibly denies unregistered output before dialog");
        scanWindow.Close();
        var receiptWindow = CreateReceiptWindow(Path.Combine(output, "receipts-gate"), true);
        receiptWindow.Show(); receiptWindow.ExportForCheck();
        try { await receiptWindow.OperationForCheck; } catch (LayoutException) { }
        Expect(receiptWindow.StatusForCheck.Contains("Registration"), "Actual receipt CSV export visibly denies unregistered output before dialog");
        receiptWindow.Close();
        // Reuses the captions read from the registration window before it closed; null captions
        // count as no match.
        Expect(!captions.Any(x => x?.StartsWith("Speak") ?? false), "Registration has no Speak controls");
        Expect(Icon is not null, "Main window has the deployed product icon");
        Exception? feedbackError = null;
        // The timer fires every 200 ms while DesktopFeedback.Show runs and presses the feedback
        // window's verification send. The first error stops the timer and is stored, because an
        // exception inside a tick handler would not reach this method.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += (_, _) =>
        {
            try { SharedDesktop.FeedbackWindow.ClickSendForVerification(); }
            catch (Exception ex) { feedbackError = ex; timer.Stop(); }
        };
        timer.Start();
        SharedDesktop.DesktopFeedback.Show(this, ProductContext.Name, ProductContext.Version,
            Path.Combine(output, "feedback-check"), null);
        timer.Stop();
        // Rethrows the stored feedback error only after Show has returned and the timer is
        // stopped.
        if (feedbackError is not null) throw feedbackError;
        // Reached only when every expectation above has passed.
        File.WriteAllLines(Path.Combine(output, "checks.txt"), checks);
    }
internal async Task VerifyReleaseUiAsync(string fixture, string evidence)
    {
        // The evidence folder receives the source, the proof and printer PDFs, their sidecars, the
        // package, a screenshot and the results JSON.
        Directory.CreateDirectory(evidence); var checks=new List<string>();
        void Expect(bool condition,string description){if(!condition)throw new InvalidOperationException(description+" failed.");checks.Add(description);}
        // Writes a two-page 148 x 210 sample as the source PDF, which then becomes the loaded job.
        var source=Path.Combine(evidence,"release-source.pdf");File.WriteAllBytes(source,DocumentTools.Sample(2,148,210,source).SourceBytes());
        ExperienceInput.SelectedIndex=2;ApplySettings(new());await LoadPdfAsync(source);
        // A single one-up, unscaled 210 x 297 sheet. It is kept so it can be restored after the
        // stale-layout check and reused for the delivery preview.
        var layout=new LayoutSettings { SheetWidth=210,SheetHeight=297,Rows=1,Columns=1,Mode=LayoutMode.NUp,Scaling=Scaling.None };
        await ApplyProductionLayout(layout,"Release fixture layout");
        // Limits the print checks to Fonts, with embedded fonts required.
        LoadCheckOptions(new PrintCheckOptions(0,false,0){ Selected=new[]{"Fonts"},RequireEmbeddedFonts=true });
        var production=new ProductionCentreWindow(this);production.Show();
        // Finds the policy box by one of its item texts; Single throws if no box or more than one
        // box matches.
        var policy=production.Walk<ComboBox>().Single(c=>c.Items.Contains("Require recorded proof approval and release review"));
        Expect(policy.SelectedIndex==0&&productionDetails.ReleasePolicy==null,"Existing jobs start with standard export and no inferred release policy");
        // The undo count taken before the change lets the next check prove that applying the
        // policy added exactly one undo step.
        int undoBefore=history.UndoCount;policy.SelectedIndex=2;ClickButton(production,"Apply production release policy");production.Close();
        Expect(productionDetails.ReleasePolicy?.RequireRecordedProofApproval==true&&history.UndoCount==undoBefore+1,"Actual policy control applies required approval as one Undo step");
        await RestoreAsync(history.Undo(committed));Expect(productionDetails.ReleasePolicy==null,"Undo removes the optional release policy");
        await RestoreAsync(history.Redo(committed));Expect(productionDetails.ReleasePolicy?.RequireRecordedProofApproval==true,"Redo restores required proof approval");
        // InitialBuild is awaited so that PreparedProof has been produced before it is checked.
        var export=new ExportWindow(this,RequireJob(),plan!,ReadCheckOptions(),new ProofOptions(48,30.0,true,true));export.Show();await export.InitialBuild;
        Expect(export.PreparedProof!=null,"A held production job can still prepare a customer proof");
        // Saving in the initially selected mode yields a customer proof even while the policy
        // holds printer delivery.
        string proofPath=Path.Combine(evidence,"customer-proof.pdf");bool saved=await export.SaveToAsync(proofPath);
        Expect(saved&&File.Exists(proofPath),"Customer proof saves while approval-gated printer delivery remains held");
        Expect(productionProof!=null&&productionDetails.Approval==null,"Proof export attaches exact proof without inventing approval");
        // Switches to the mode that the next checks treat as printer output, and ticks the box
        // that accepts warnings. Any refusal that follows is then caused by the release gate.
        export.ModeInput.SelectedIndex=1;export.Walk<CheckBox>().Single(c=>c.Content?.ToString()=="Allow warnings / incomplete checks, disclosed in report").IsChecked=true;
        // The hook receives each review window as it opens, which lets the check inspect or fill
        // it before the save continues.
        await export.BuildAsync();ProductionReleaseWindow? lastReview=null;export.ReleaseReviewForVerification=w=>lastReview=w;
        string held=Path.Combine(evidence,"held.pdf");saved=await export.SaveToAsync(held);
        // Without a recorded approval the save must fail and write nothing, yet a review window
        // must still have been created.
        Expect(!saved&&!File.Exists(held)&&lastReview!=null,"Missing approval cannot write a printer PDF after findings were explicitly accepted: "+export.ExportStatus);
        RecordProductionApproval("Generated customer decision","Fixture email reference; operator-entered only");
        // Acknowledgement must stay disabled with neither field filled and with only the operator
        // filled. It becomes enabled once both operator and reference are entered. Cancel is then
        // chosen.
        export.ReleaseReviewForVerification=w=>{Expect(w.Review.Findings.Length>0&&w.Acknowledgement.IsEnabled==false,"Findings display and block acknowledgement until operator names");w.OperatorInput.Text="Release operator"; Expect(w.Acknowledgement.IsEnabled==false,"Blank reference still blocks");w.ReferenceInput.Text="Order 48 / quote Q-2026 / customer email 2026-03-03";Expect(w.Acknowledgement.IsEnabled,"Named release notes enable acknowledgement");w.Close();};
        string cancelled=Path.Combine(evidence,"cancelled.pdf");saved=await export.SaveToAsync(cancelled);
        Expect(!saved&&!File.Exists(cancelled),"Cancelling release writes no output");
        export.ReleaseReviewForVerification=w=>{w.OperatorInput.Text="Generated operator";w.ReferenceInput.Text="Sample order / customer email";w.Acknowledgement.IsChecked=true;};
        string released=Path.Combine(evidence,"released-printer.pdf");saved=await export.SaveToAsync(released);
        Expect(saved,"Actual gated export saves a released printer PDF: "+export.ExportStatus);
        // The release record is a JSON sidecar stored next to the PDF under the same name plus
        // .release.json.
        var releaseRecord=System.Text.Json.JsonSerializer.Deserialize<ProductionReleaseRecord>(File.ReadAllBytes(released+".release.json"))!;
        // The recorded hashes must equal fresh hashes of the saved PDF and of the separate checks
        // sidecar.
        Expect(releaseRecord.Review.ActualOutputSha==ProductionPackage.Hash(File.ReadAllBytes(released))&&releaseRecord.Review.PreparedCheckReportSha==ProductionPackage.Hash(File.ReadAllBytes(released+".release-checks.json")),"Saved release independently binds final PDF and exact prepared-check bytes");
        Expect(releaseRecord.Review.ApprovalProofSha==ProductionPackage.Hash(File.ReadAllBytes(proofPath))&&releaseRecord.Operator=="Generated operator"&&releaseRecord.ReviewAcknowledged,"Release identifies retained proof and explicit operator attestation");
        string oldOutputHash=ProductionPackage.Hash(File.ReadAllBytes(released));
        // A second save to the same released path must fail, which the unchanged hash of the
        // existing PDF confirms.
        saved=await export.SaveToAsync(released);
        Expect(!saved&&ProductionPackage.Hash(File.ReadAllBytes(released))==oldOutputHash,"Earlier released PDF and evidence cannot be overwritten");
        var beforeChange=productionDetails;
        // The hook swaps in a with-expression copy of productionDetails with changed operator instructions
        // while the review is open, so the acknowledged review no longer matches the job. The
        // original details are restored afterwards.
        export.ReleaseReviewForVerification=w=>{productionDetails=beforeChange with{OperatorInstructions=beforeChange.OperatorInstructions+" Leave the last position blank."};w.Acknowledgement.IsChecked=true;};
        string changed=Path.Combine(evidence,"changed-during-review.pdf");saved=await export.SaveToAsync(changed);
        Expect(!saved&&!File.Exists(changed),"Stale review cannot produce output");productionDetails=beforeChange;
        export.ReleaseReviewForVerification=w=>{w.OperatorInput.Text="Generated operator";w.ReferenceInput.Text="Sample order / customer email";w.Acknowledgement.IsChecked=true;};
        // Changes only the top margin to 12 after the preview was built; the export status must
        // then report that the layout changed.
        await ApplyProductionLayout(CurrentLayout()with{Top=12},"Release fixture stale layout");
        string obsolete=Path.Combine(evidence,"obsolete-layout.pdf");saved=await export.SaveToAsync(obsolete);
        Expect(!saved&&!File.Exists(obsolete)&&export.ExportStatus.Contains("layout changed"),"A layout changed after preview blocks export before release");
        // Restores the layout that was reviewed, so the package is saved from the same state as
        // the release.
        export.Close();await ApplyProductionLayout(layout,"Restore reviewed layout");
        var priorProof=productionProof;var priorApproval=productionDetails.Approval;
        string packagePath=Path.Combine(evidence,"release-policy.renravikpack");SaveProductionPackage(packagePath);
        // Reopens the saved package with the flag set to true; approval is compared by equality
        // and the proof by byte hash.
        var package=ProductionPackage.Open(packagePath,true);
        Expect(package.Manifest.Details.ReleasePolicy?.RequireRecordedProofApproval==true&&package.Manifest.Details.Approval==priorApproval&&ProductionPackage.Hash(package.ApprovedProof!)==ProductionPackage.Hash(priorProof!),"Complete package retains policy, matching approval and exact proof");
        var delivery=PrintDelivery.Prepare(RequireJob(),layout,ReadCheckOptions(),true);
        // A standalone review window built only for the screenshot, filled in and acknowledged
        // before capture and closed afterwards.
        var visible=new ProductionReleaseWindow(this,RequireJob(),layout,productionDetails,productionProof!,delivery,delivery.Pdf,ProductionReleaseMode.NormalExport,new(true,true),()=>true);
        visible.Show();visible.OperatorInput.Text="Review operator";visible.ReferenceInput.Text="Sample order / customer email";visible.Acknowledgement.IsChecked=true;
        await CaptureWorkshopAsync((FrameworkElement)visible.Content!,Path.Combine(evidence,"71-production-release-review.png"));visible.Close();
        // Written only after every check has passed, so passed is always true and count equals the
        // number of recorded checks.
        File.WriteAllText(Path.Combine(evidence,"release-ui-results.json"),System.Text.Json.JsonSerializer.Serialize(new{passed=true,count=checks.Count,checks},new System.Text.Json.JsonSerializerOptions{ WriteIndented=true }));
    }

    /// <summary>
    /// Exposes the same list that the methods below change, as a read-only view rather than a copy.
    /// </summary>
    internal IReadOnlyList<RoutingSession> RoutingSessions=>routingSessions;

    /// <summary>
    /// Keeps one routing window. A second call brings the existing one forward, and the Closed
    /// handler clears the field so the next call builds a new window.
    /// </summary>
    internal void ShowRouting()
    {
        if(routingWindow!=null){routingWindow.Activate();return;}
        routingWindow=new RoutingWindow(this);
        routingWindow.Closed+=(_,_)=>routingWindow=null;
        routingWindow.Show();
    }

    internal async Task<RoutingSession> StartRoutingAsync(CapturedRoutingProfile profile)
    {
        // Input folders are compared after canonicalisation and ignoring case, so two profiles
        // whose input paths differ only in letter case count as the same folder.
        var input=HotFolderQueue.CanonicalFolder(profile.Definition.Input);
        if(routingSessions.Any(s=>s.Running&&
            HotFolderQueue.CanonicalFolder(s.Queue.Definition.Input).Equals(
                input,StringComparison.OrdinalIgnoreCase)))
            throw new LayoutException("This router Input is already running. Stop it before starting another captured revision.");
        // The queue is constructed on a thread-pool thread with Windows queue delivery, so
        // construction work stays off the UI thread.
        var queue=await Task.Run(()=>new RoutingQueue(profile,
            new RenraVik.WindowsDelivery.WindowsQueueDelivery()));
        try
        {
            // Stopped sessions for this input are dropped only after Start succeeds, so a failed
            // start keeps the previous records visible. A running session and its stopped
            // predecessor never coexist for one folder.
            queue.Start();var session=new RoutingSession(queue);
            routingSessions.RemoveAll(s=>!s.Running&&
                HotFolderQueue.CanonicalFolder(s.Queue.Definition.Input).Equals(
                    input,StringComparison.OrdinalIgnoreCase));
            routingSessions.Add(session);return session;
        }
        catch
        {
            // A queue that fails to start is disposed and the exception rethrown, so no session is
            // added for it.
            await queue.DisposeAsync();throw;
        }
    }

    internal async Task StopRoutingAsync(RoutingSession session)
    {
        // Stopping an already stopped session does nothing.
        if(!session.Running)return;
        // The snapshot is taken after the queue stops and before disposal, so it holds the final
        // records. Running becomes false only after disposal completes, so if StopAsync or
        // DisposeAsync throws, the session stays marked as running.
        await session.Queue.StopAsync();session.LastRecords=session.Queue.Snapshot();
        await session.Queue.DisposeAsync();session.Running=false;
    }
}
