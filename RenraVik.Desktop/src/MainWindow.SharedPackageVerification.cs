/*
 * Runs an end-to-end self-test of shared complete packages against the live window, throwing on
 * the first failed check and writing evidence files only as it goes. It builds a sample job with
 * costs, proof, approval and a one-step recipe, then captures it as a package and saves it through
 * a shared-jobs window after a review acknowledgment. Next it stages an uncertain retry and
 * reopens the downloaded package as a detached job. It finally exercises Undo and Redo. Every
 * stage reads and replaces the window's shared state (productionDetails, productionProof,
 * commands, history, committed), so the steps must run in this order.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Printing;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using Windows.Data.Pdf;
using Windows.Devices.Usb;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.Win32;
using RenraVik.BundleQueue;
using RenraVik.Control;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.Workflow;
using RenraVik.WorkspaceClient;
using RenraVik.WindowsDelivery;
using ZXing;
using ZXing.OneD;
using ZXing.Rendering;

namespace RenraVik.App;

public partial class MainWindow
{
    private async Task VerifySharedCompletePackageAsync(string evidence)
    {
        Directory.CreateDirectory(evidence);
        var checks = new List<string>();
        // Throws on the first failure, so the checks list only ever holds passed names, and the
        // results file at the end is reached only when every check passed.
        void Check(bool passed, string name)
        {
            if (!passed)
                throw new InvalidOperationException("Verification failed: " + name);
            checks.Add(name);
        }

        string source = Path.Combine(evidence, "package-source.pdf");
        // The sample PDF is written to disk because the recipe's merge command below points at
        // this path, and the recipe check later compares materialized bytes with this file.
        File.WriteAllBytes(source, DocumentTools.Sample(8, 148, 210, source).SourceBytes());
        ExperienceInput.SelectedIndex = 2;
        await LoadPdfAsync(source);
        var layout = new LayoutSettings { Mode = LayoutMode.StepRepeat, SheetWidth = 420, SheetHeight = 297, SheetLabel = false };
        await ApplyProductionLayout(layout, "Package test layout");
        byte[] proof = DocumentTools.Sample(1, 210, 297, "proof.pdf").SourceBytes();
        // The approval record is bound to the current working hash, the layout hash and the proof
        // hash, so it matches only this artwork, layout and proof combination.
        productionDetails = new ProductionDetails(
            "COMPLETE-TEST",
            "Generated customer",
            "",
            "Retained instruction",
            new StockProfile("A3", 420, 297, 120, 0.1, GrainDirection.None, 0m, null),
            null,
            new RunCosts(37, 1, 0, 3, 0, 0.01m, 0.05m, 0m, 0, 20m, 10, 0, 0, 0, "GBP"),
            new ApprovalRecord(RequireJob().Sha256, ProductionPackage.LayoutHash(layout), ProductionPackage.Hash(proof), "Operator-entered customer", DateTime.UtcNow, "Generated evidence only"),
            new PrintCheckOptions(0, false, 0) { Selected = ["Fonts"], MinimumDpi = 144 });
        productionProof = proof;
        // These proof hashes are set to the same values as the approval record above.
        proofWorkingSha = RequireJob().Sha256;
        proofLayoutSha = ProductionPackage.LayoutHash(layout);
        ApplyProductionChecks(productionDetails.Checks);
        // A single merge request referencing the source file; after reopening, the test expects
        // exactly one command whose file bytes equal this source.
        commands = [new ToolRequest("merge", "all", 0, 0, 0, 0, "", source, 0)];
        CommitProductionDetails("Generated complete package records");
        // The snapshot and Undo count are taken after the commit so the capture below can be shown
        // to add no history entry and change no job state.
        Snapshot captured = Current();
        int capturedUndoCount = history.UndoCount;

        byte[] package = await CaptureSharedPackageAsync();
        VerifiedRepeatPackage inspected = RepeatPackageTransfer.Inspect(package);
        Check(history.UndoCount == capturedUndoCount && Same(captured, Current()), "Complete capture has no Undo or current-job side effect");
        Check(inspected.Package.Manifest.Details.Costs?.Quantity == 37 && inspected.Summary.HasApproval && inspected.Summary.RecipeSteps == 1 && inspected.Package.ApprovedProof.SequenceEqual(proof), "Capture retains costs proof approval and exact recipe assets");

        string data = Path.Combine(evidence, "shared-data");
        string requests = Path.Combine(evidence, "shared-requests");
        var jobs = new SharedJobsWindow(this, requests);
        jobs.Show();
        await jobs.ConnectAsync(new SharedConnection(data, 8766, null));
        await jobs.SaveNewAsync();
        string jobId = jobs.Viewed.Id;
        int revision = jobs.Viewed.Revision;
        // The preview is tied to the current revision, and its reviewFingerprint is what the
        // confirmed save must present later.
        JsonElement preview = await jobs.ClientForVerification.CallAsync("packages.preview", new { jobId, expectedRevision = revision, name = "complete.renravikpack", packageBase64 = Convert.ToBase64String(package) });

        var review = new SharedPackageReviewWindow(jobs, inspected.Summary, "Save complete package revision", "Generated test — private production details and operator-supplied approval are retained. No customer identity is authenticated.");
        review.Show();
        // The review window must refuse acceptance until Acknowledge(true) is called.
        Check(!review.CanAccept, "Native review requires acknowledgment before complete-package handoff");
        review.Acknowledge(true);
        Check(review.CanAccept, "Explicit review acknowledgment enables the handoff choice");
        // Forces layout before the screenshot so the captured image reflects the rendered review
        // content.
        review.UpdateLayout();
        await CaptureWorkshopAsync((FrameworkElement)review.Content, Path.Combine(evidence, "79-shared-complete-package.png"));
        review.Close();

        await jobs.SaveCapturedPackageAsync(package, "complete.renravikpack", preview.GetProperty("reviewFingerprint").GetString());
        // The revision must advance by exactly one, proving the package went in as a single shared
        // revision.
        Check(jobs.Viewed.Revision == revision + 1 && jobs.Pending == null && Same(captured, Current()), "Confirmed save retains exact complete artifact in one shared revision without changing the main job");
        // Last picks the newest artifact with this role, i.e. the one just saved.
        SuiteArtifact artifact = jobs.Viewed.Artifacts.Last(a => a.Role == "repeat-package-complete");
        ControlDownload download = await jobs.ClientForVerification.DownloadAsync(jobId, artifact.Id);
        Check(download.Bytes.SequenceEqual(package), "Downloaded complete package is byte-for-byte identical to the reviewed capture");

        // A fresh preview against the new revision supplies the fingerprint the retry request
        // needs.
        JsonElement retryPreview = await jobs.ClientForVerification.CallAsync("packages.preview", new { jobId, expectedRevision = jobs.Viewed.Revision, name = "retry.renravikpack", packageBase64 = Convert.ToBase64String(package) });
        var pending = new SharedPending("package", Guid.NewGuid().ToString("N"), jobs.WorkspaceId, jobId, jobs.Viewed.Revision, "Generated", "retry.renravikpack", Convert.ToBase64String(package), null, "", 0)
            { PackageReviewFingerprint = retryPreview.GetProperty("reviewFingerprint").GetString() };
        // The request is persisted to the store before the check-in call is made directly through
        // the client. The server therefore accepts it while the window never sees the response,
        // which mimics a lost reply.
        new SharedRequestStore(requests).Save(pending);
        // The pending record supplies the idempotency key, name and package bytes, so a later
        // replay sends an identical request.
        JsonElement accepted = await jobs.ClientForVerification.CallAsync("packages.checkin", new { jobId, expectedRevision = pending.ExpectedRevision, idempotencyKey = pending.Key, name = pending.Name, packageBase64 = pending.PdfBase64, reviewFingerprint = pending.PackageReviewFingerprint, reviewAcknowledged = true });
        await jobs.RefreshAsync(jobId);
        // RefreshAsync must reload the stored request as pending, because the window never cleared
        // it.
        Check(jobs.Pending?.Kind == "package", "A retained complete-package request reloads for uncertain-response recovery");
        await jobs.ReplayAsync();
        // Replaying with the same idempotency key must land on the revision the server already
        // returned, not create another one.
        Check(jobs.Pending == null && jobs.Viewed.Revision == accepted.GetProperty("revision").GetInt32(), "Exact package retry recovers the accepted revision without a duplicate");

        string other = Path.Combine(evidence, "other.pdf");
        File.WriteAllBytes(other, DocumentTools.Sample(2, 100, 150, other).SourceBytes());
        await LoadPdfAsync(other);
        // A different document and production record establish a prior job whose restoration Undo
        // can be checked against.
        productionDetails = new ProductionDetails("OLD-WORK", "", "", "", null, null, null, null, new PrintCheckOptions(1, false, 0) { Selected = ["Lines"], MinimumDpi = 300 });
        ApplyProductionChecks(productionDetails.Checks);
        CommitProductionDetails("Previous detached job");
        Snapshot previous = Current();
        int previousUndoCount = history.UndoCount;
        // Opens from the downloaded bytes rather than the in-memory capture, so the reopened job
        // depends only on what the shared store returned.
        await AcceptSharedPackageAsync(RepeatPackageTransfer.Inspect(download.Bytes), "Generated shared package");
        // Replacing artwork and all production records must count as one Undo step, and the
        // working hash must match the package summary.
        Check(history.UndoCount == previousUndoCount + 1 && RequireJob().Sha256 == inspected.Summary.WorkingSha256, "Detached complete opening replaces artwork as exactly one Undo step");
        Check(productionDetails.JobNumber == "COMPLETE-TEST" && productionDetails.Costs?.Quantity == 37 && productionProof.SequenceEqual(proof) && ApprovalCurrent, "Detached opening restores matching production proof and operator approval records");
        Check(commands.Length == 1 && File.ReadAllBytes(commands[0].File).SequenceEqual(File.ReadAllBytes(source)), "Recipe asset is materialized from captured package bytes without executing the recipe");
        Check(ProductionCheckOptions().Selected.SequenceEqual(["Fonts"]) && ProductionCheckOptions().MinimumDpi == 144, "Packaged check choices are applied to the current screen");

        // Undo with the committed state returns a snapshot that RestoreAsync applies to the
        // screen.
        await RestoreAsync(history.Undo(committed));
        Check(Same(previous, Current()) && ProductionCheckOptions().Selected.SequenceEqual(["Lines"]), "One Undo restores previous artwork production records and check controls");
        await RestoreAsync(history.Redo(committed));
        Check(productionDetails.JobNumber == "COMPLETE-TEST" && ApprovalCurrent && ProductionCheckOptions().Selected.SequenceEqual(["Fonts"]), "Redo restores the complete detached package and checks");
        // Re-reading the job from the server confirms its revision is still the accepted one after
        // local Undo and Redo.
        JsonElement job = await jobs.ClientForVerification.CallAsync("jobs.get", new { jobId });
        Check(job.GetProperty("revision").GetInt32() == accepted.GetProperty("revision").GetInt32(), "Detached open Undo and Redo never mutate shared history");

        await LoadPdfAsync(other);
        productionDetails = new ProductionDetails("UNSAVED-CHECKS", "", "", "", null, null, null, null, null);
        CommitProductionDetails("Previous job without saved checks");
        // Check controls are changed after the commit, so the screen differs from the saved
        // record, whose Checks stays null.
        ApplyProductionChecks(new PrintCheckOptions(2, false, 0) { Selected = ["Images / DPI"], MinimumDpi = 200 });
        Snapshot unsaved = Current();
        int unsavedUndoCount = history.UndoCount;
        await AcceptSharedPackageAsync(RepeatPackageTransfer.Inspect(download.Bytes), "Generated package again");
        Check(history.UndoCount == unsavedUndoCount + 1, "Opening with unsaved prior check controls still creates exactly one Undo");
        await RestoreAsync(history.Undo(committed));
        // Undo must bring back the unsaved control values while leaving productionDetails.Checks
        // null.
        Check(Same(unsaved, Current()) && productionDetails.Checks == null && ProductionCheckOptions().Selected.SequenceEqual(["Images / DPI"]) && ProductionCheckOptions().MinimumDpi == 200, "Undo restores unsaved check controls without inventing a saved production record");

        // Disconnects before closing the window, then writes the results file with the count and
        // names of all passed checks.
        await jobs.DisconnectAsync();
        jobs.Close();
        File.WriteAllText(Path.Combine(evidence, "shared-packages-ui-results.json"), JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
