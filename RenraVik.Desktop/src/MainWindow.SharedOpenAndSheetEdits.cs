/*
 * Swaps a new job into the window, either from a verified complete package or from a shared
 * snapshot, or applies prepared renravik edits to the current job. Each path first loads the
 * candidate PDF bytes with the Windows.Data.Pdf reader and passes the result to RenderAsync before
 * any window state changes. After those awaits it checks again that no other operation started or
 * replaced the job. The two open methods then snapshot history, protected sources, side index,
 * output path and button state, and set busy and restoring. On any exception they put the snapshot
 * back and rethrow.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.BundleQueue;
using RenraVik.Control;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using SharedRegistration;
using RenraVik.WindowsDelivery;
using RenraVik.Workflow;
using Windows.Data.Pdf;
using Windows.Storage;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens a package as a detached job and takes its timeline, assets, details and any approved
    /// proof from the package.
    /// </summary>
    internal async Task AcceptSharedPackageAsync(VerifiedRepeatPackage verified, string title)
    {
        // Both flags are shared with other operations, so opening while either is set would change
        // the job under them.
        if (busy || draftSaving) throw new LayoutException("Wait for the current operation before opening a complete shared package.");
        var package = verified.Package;
        var layout = package.Manifest.Job.Layout;
        // The hash and revision are captured so the check after the awaits can see whether another
        // handler replaced or edited the job.
        var oldSha = job?.Sha256;
        var oldRevision = revision;
        // This stream is only used to validate the package and is disposed afterwards; the job is
        // rebuilt from the bytes later.
        var stream = new MemoryStream(package.Working.SourceBytes());
        try
        {
            var document = await PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
            // PageCount is unsigned, so it is widened to long before comparing with the package's
            // page list.
            if (document.PageCount != package.Working.Pages.Count) throw new LayoutException("Native reader and package page counts disagree. Current work was preserved.");
            await RenderAsync(document, 0, 180, 12000000);
        }
        finally { stream.Dispose(); }
        // The awaits above return to the UI thread, where other handlers may have run; a changed
        // hash or revision aborts before any state is touched.
        if (busy || draftSaving || job?.Sha256 != oldSha || revision != oldRevision)
            throw new LayoutException("The main job changed during package validation. Review opening it again.");
        // The GUID in "N" format gives each open its own folder under the store's assets
        // directory.
        var tempRoot = Path.Combine(productionStore.Root, "assets", Guid.NewGuid().ToString("N"));
        var assets = ProductionPackage.MaterializeRecipeAssets(package, tempRoot);
        // A null snapshot means there was no job, so the failure path closes the window's job
        // instead of restoring one.
        var previousSnapshot = job is null ? null : Current();
        var previousChecks = ReadCheckOptions();
        var previousCommitted = committed; var previousPrevious = previous;
        // previousCommitted is taken first, so a failure restores the record without the current
        // check selection added here.
        if (committed is not null) committed = committed with { CheckSelection = previousChecks };
        var previousProtected = protectedSources.ToArray();
        var previousIndex = sideIndex;
        var previousSelectionIndex = ExperienceInput.SelectedIndex;
        var previousOutput = lastOutput; var previousOutputText = OutputPathText.Text;
        var previousOpen = OpenOutputButton.IsEnabled; var previousLocate = LocateButton.IsEnabled;
        // From here on, sourceRevision and revision differ from any copy taken before this point.
        busy = true; restoring = true; debounce.Stop(); sourceRevision++; revision++;
        try
        {
            // A sheet size outside the beginner policy moves the experience selector to index 1.
            if (Beginner && !PaperPolicy.BeginnerSize(layout.SheetWidth, layout.SheetHeight)) ExperienceInput.SelectedIndex = 1;
            job = PdfJob.FromBytes(package.Working.SourceBytes(), "Shared-complete-package.pdf");
            OnDocumentOpened();
            // A package without a recorded timeline gets a new one started from the job, layout
            // and materialized assets.
            jobTimeline = package.Manifest.Job.Timeline ?? JobTimeline.Start(job, layout, assets);
            originalProductionSource = package.Original;
            commands = assets;
            productionDetails = package.Manifest.Details;
            productionProof = package.ApprovedProof;
            // The proof hashes are recorded only when an approved proof came with the package;
            // otherwise both stay empty.
            proofWorkingSha = productionProof is null ? "" : job.Sha256;
            proofLayoutSha = productionProof is null ? "" : ProductionPackage.LayoutHash(layout);
            // Only commands with a non-empty file path add that path, in full form, to
            // protectedSources.
            foreach (var request in commands.Where(c => c.File.Length > 0))
                protectedSources.Add(Path.GetFullPath(request.File));
            ApplySettings(layout);
            LoadCheckOptions(productionDetails.Checks ?? new());
            sideIndex = 0; await DisplayJobAsync();
            // DisplayJobAsync is expected to fill imposed and plan; if either is null, the throw
            // sends control to the rollback below.
            if (imposed is null || plan is null) throw new LayoutException("The package layout could not be displayed. Previous work will be restored.");
            lastOutput = null; OutputPathText.Text = "";
            OpenOutputButton.IsEnabled = LocateButton.IsEnabled = false;
            // restoring is cleared before CommitHistory so the open is recorded under changeName;
            // the finally clears it again on failure paths.
            restoring = false; changeName = "Open detached complete shared package"; CommitHistory(); FitClick(this, new RoutedEventArgs());
            StatusText.Text = $"Opened detached complete package for {title}. Recorded approval is operator-supplied; no shared revision changed. Undo restores previous work.";
        }
        catch (Exception exception)
        {
            ExperienceInput.SelectedIndex = previousSelectionIndex;
            protectedSources.Clear(); foreach (var path in previousProtected) protectedSources.Add(path);
            // Check options are reloaded after the job is restored or closed, so the job change
            // cannot leave other values in place.
            if (previousSnapshot is not null) await RestoreAsync(previousSnapshot);
            else CloseCurrentJob();
            LoadCheckOptions(previousChecks);
            committed = previousCommitted; previous = previousPrevious; sideIndex = previousIndex;
            lastOutput = previousOutput; OutputPathText.Text = previousOutputText;
            OpenOutputButton.IsEnabled = previousOpen; LocateButton.IsEnabled = previousLocate;
            UpdateHistory();
            // ExceptionDispatchInfo rethrows the original exception and keeps its stack trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
        }
        finally { restoring = false; busy = false; }
    }

    /// <summary>
    /// Opens a shared revision's PDF and layout as a detached job without importing production
    /// details, proofs or approvals.
    /// </summary>
    internal async Task OpenVerifiedSharedSnapshotAsync(SuiteJob shared, PdfJob source, string workspaceId)
    {
        if (busy || draftSaving) throw new LayoutException("Wait for the current PDF/save operation before opening the shared snapshot.");
        var oldSha = job?.Sha256;
        var layout = shared.Layout ?? new();
        // Imposer.Create runs only as a check; its result is discarded, and an exception here ends
        // the open before anything changes.
        Imposer.Create(source.Pages, layout);
        var stream = new MemoryStream(source.SourceBytes());
        try
        {
            var document = await PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
            if (document.PageCount != source.Pages.Count)
                throw new LayoutException("The native PDF reader disagrees with the saved page count. The current job has not changed.");
            await RenderAsync(document, 0, 180, 12000000);
        }
        finally { stream.Dispose(); }
        // Only busy, draftSaving and the job hash are compared here; the revision counter is not.
        if (busy || draftSaving || job?.Sha256 != oldSha)
            throw new LayoutException("The current job changed during validation. Review the shared snapshot again.");
        var previousSnapshot = job is null ? null : Current();
        var previousCommitted = committed; var previousPrevious = previous;
        var previousProtected = protectedSources.ToArray();
        var previousIndex = sideIndex;
        var previousSelectionIndex = ExperienceInput.SelectedIndex;
        var previousOutput = lastOutput; var previousOutputText = OutputPathText.Text;
        var previousOpen = OpenOutputButton.IsEnabled; var previousLocate = LocateButton.IsEnabled;
        busy = true; restoring = true; debounce.Stop(); sourceRevision++; revision++;
        try
        {
            if (Beginner && !PaperPolicy.BeginnerSize(layout.SheetWidth, layout.SheetHeight)) ExperienceInput.SelectedIndex = 1;
            job = source; OnDocumentOpened();
            // The details are replaced with a note naming the title, workspace, job id and
            // revision, so any approval from earlier work is dropped.
            productionDetails = new("", "", "", $"Detached shared snapshot: {shared.Title}; workspace {workspaceId}; job {shared.Id}; revision {shared.Revision}.\nManual production details, proofs and approvals are not imported by this PDF/layout snapshot. Save changes back through Shared jobs deliberately.");
            ApplySettings(layout); sideIndex = 0;
            await DisplayJobAsync();
            if (imposed is null || plan is null)
                throw new LayoutException($"The saved layout could not be displayed. The prior working job will be restored. {StatusText.Text}");
            lastOutput = null; OutputPathText.Text = "";
            OpenOutputButton.IsEnabled = LocateButton.IsEnabled = false;
            restoring = false; changeName = $"Open shared revision {shared.Revision}";
            CommitHistory(); FitClick(this, new RoutedEventArgs());
            StatusText.Text = $"Opened '{shared.Title}', shared revision {shared.Revision}, as a detached PDF/layout snapshot. Undo restores prior work; Shared jobs saves changes explicitly.";
        }
        catch (Exception exception)
        {
            ExperienceInput.SelectedIndex = previousSelectionIndex;
            protectedSources.Clear(); foreach (var path in previousProtected) protectedSources.Add(path);
            if (previousSnapshot is not null) await RestoreAsync(previousSnapshot);
            else CloseCurrentJob();
            committed = previousCommitted; previous = previousPrevious; sideIndex = previousIndex;
            lastOutput = previousOutput; OutputPathText.Text = previousOutputText;
            OpenOutputButton.IsEnabled = previousOpen; LocateButton.IsEnabled = previousLocate;
            UpdateHistory();
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
        }
        finally { restoring = false; busy = false; }
    }

    /// <summary>
    /// Applies a prepared edit whose output PDF becomes the preview, and clears approval, proof and
    /// print checks because the sheets changed.
    /// </summary>
    private async Task ApplySheetEditsAsync(SheetEditingPrepared prepared)
    {
        if (DocumentViewBusy) throw new LayoutException("Wait for the current job operation.");
        // The prepared edit is checked here, after the document loads, and again inside the gate,
        // because each await can let the job change.
        EnsurePreparedJob(prepared);
        // changed stays false until state is first modified, so a failure before that point needs
        // no restore.
        var oldSnapshot = Current(); bool changed = false;
        Imposer.Create(prepared.Original.Source.Pages, prepared.Layout);
        var stream = new MemoryStream(prepared.After.SourceBytes());
        PdfDocument? document;
        // On success the stream stays open because it is handed to previewStream below.
        try { document = await PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream()); EnsurePreparedJob(prepared); }
        catch { stream.Dispose(); throw; }
        busy = true; debounce.Stop(); revision++;
        try
        {
            // previewGate serializes access to previewStream and previewDocument with other
            // preview work.
            await previewGate.WaitAsync();
            try
            {
                EnsurePreparedJob(prepared); ApplySettings(prepared.Layout); changed = true;
                productionDetails = productionDetails with { Approval = null };
                productionProof = null; proofWorkingSha = proofLayoutSha = "";
                InvalidatePrintChecks();
                // The old preview stream is disposed only when the new one takes its place.
                previewStream?.Dispose(); previewStream = stream; previewDocument = document;
                imposed = prepared.After.SourceBytes(); plan = prepared.Plan;
                // The current side is kept where possible: sideIndex 5 with 3 sheets becomes 2.
                sideIndex = Math.Clamp(sideIndex, 0, plan.Sheets.Count - 1);
                changeName = "Edit renravik steps"; await ShowSideAsync();
                LayoutErrorPanel.Visibility = Visibility.Collapsed; lastLayoutProblem = null; ClearProblemHighlight();
                ExportButton.IsEnabled = true; CommitHistory(); UpdateMonitor();
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(23, 48, 71));
                StatusText.Text = $"Applied {prepared.Layout.SheetEdits?.Length ?? 0} renravik steps · source pages retained · checks and approval need renewal.";
            }
            finally { previewGate.Release(); }
        }
        catch (Exception exception)
        {
            // The stream is disposed only if it was not adopted as the preview; otherwise it would
            // be disposed twice.
            if (!ReferenceEquals(previewStream, stream)) stream.Dispose();
            if (changed) await RestoreAsync(oldSnapshot);
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
        }
        finally { busy = false; }
    }
}
