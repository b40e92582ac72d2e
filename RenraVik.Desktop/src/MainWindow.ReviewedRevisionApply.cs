/*
 * Replaces the active job with a new revision in one of three ways: applying a reviewed
 * flattening, installing a job assembled from several PDFs, or applying a tool result. Each path
 * first refuses while busy and checks that the current job's Sha256 still matches what the caller
 * reviewed. It then calls Imposer.Create and discards the result, so that layout check runs before
 * any shared field changes. Only after that does it set busy and write job, commands,
 * protectedSources, proof state and history. The assembly path snapshots that state beforehand and
 * restores it if any later step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App
{
    public partial class MainWindow
    {
    /// <summary>
    /// A null original means the flattened document becomes a brand-new job rather than a revision
    /// of the open one.
    /// </summary>
    public async Task ApplyFlatteningCandidateAsync(RenraVik.Pdf.PdfJob? original, RenraVik.Pdf.FlatteningCandidate candidate)
    {
        if (busy) throw new LayoutException("Wait for the current document operation.");
        // The check compares both the job hash and the exact source bytes, so a reopened file with
        // the same name but different content is rejected.
        if (original is not null &&
            (job?.Sha256 != original.Sha256 || !original.SourceBytes().SequenceEqual(candidate.OriginalBytes)))
            throw new LayoutException("The working source changed since flattening review. Prepare and review it again.");
        candidate.VerifyEngines();
        var flattened = candidate.Document; var s = ReadSettings();
        // With no prior job, layout falls back to single mode on the first page, dropping manual
        // items and sheet edits that belonged to another document.
        if (original is null) s = s with { Mode = LayoutMode.Single, ManualItems = [], SheetEdits = null, SelectedPage = 0 };
        Imposer.Create(flattened.Pages, s);
        var baselineSha = job?.Sha256;
        // The bitmap is discarded; rendering here makes any failure surface before state is
        // touched.
        await ToolBitmapAsync(flattened, 0, 750);
        if (busy || job?.Sha256 != baselineSha)
            throw new LayoutException("The working source changed during flattening preview. Prepare and review it again.");
        var req = new ToolRequest("flattening", "all", 0, 0, 0, 0, candidate.Journal);
        // A new job starts its command list with just this request; otherwise it is appended to
        // the existing commands.
        var combined = original is null ? [req] : commands.Append(req).ToArray();
        // Without a stored timeline, one is rebuilt from the original and its current commands so
        // the new step has a predecessor.
        var tl = original is null
            ? JobTimeline.Start(flattened, s)
            : jobTimeline ?? JobTimeline.Start(original, s, commands);
        tl = tl.Record("Flatten reviewed appearance", flattened, s, combined,
            original is null ? [] : commands);
        // The original bytes are attached to the last command of the step just recorded, which is
        // the flattening request appended above.
        tl = tl.CaptureStepAsset(tl.Steps[^1].Id, tl.Steps[^1].Commands.Length - 1,
            candidate.OriginalBytes);

        // Busy is set only after every check, so an exception above leaves it unchanged.
        busy = true; debounce.Stop();
        try
        {
            if (original is null)
            {
                ResetProduction(flattened);
                protectedSources.Add(Path.GetFullPath(candidate.SourcePath));
            }
            // The revision's bytes differ from whatever was proofed, so approval and proof hashes
            // are cleared.
            productionDetails = productionDetails with { Approval = null };
            productionProof = null;
            proofWorkingSha = proofLayoutSha = "";
            job = flattened; commands = combined; jobTimeline = tl; changeName = "Flatten reviewed appearance";
            ApplySettings(s); await DisplayJobAsync();
            StatusText.Text =
                "Flattened revision applied. The original bytes and conversion settings are retained " +
                "privately in job history. Create a new customer proof of this exact revision before " +
                "recording approval.";
        }
        finally { busy = false; }
    }
    public async Task ApplyAssemblyAsync(
        RenraVik.Pdf.PdfJob? assembled, string archive, string expectedCurrentSha,
        IReadOnlyList<string> sourcePaths)
    {
        if (busy || draftSaving) throw new LayoutException("Wait for the current job operation or save to finish, then apply the assembly again.");
        if (job?.Sha256 != expectedCurrentSha)
            throw new LayoutException("The main job changed while this assembly was open. Close and reopen Assemble PDFs so you can review which job will be replaced.");
        var s = ReadSettings();
        // Signature imposition is not carried over to assembled pages; the layout falls back to
        // single mode without manual items.
        if (s.Mode == LayoutMode.Booklet) s = s with { Mode = LayoutMode.Single, ManualItems = [] };
        s = s with { SelectedPage = 0 };
        Imposer.Create(assembled!.Pages, s);
        // Prove the revision entirely offscreen before changing the active
        // job, inputs, change history, output field, or private originals.
        using (var check = new MemoryStream(assembled.SourceBytes()))
        {
            var doc = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(check.AsRandomAccessStream());
            // The WinRT reader must count the same pages as the assembled job, for example 12 and
            // 12, or nothing is applied.
            if (doc.PageCount != assembled.Pages.Count)
                throw new LayoutException(
                    "The PDF preview reader disagrees with the assembled page count. The current job has not changed.");
            await RenderAsync(doc, 0, 180, 12_000_000);
        }
        // Completion of an async validation never revalidates that the
        // baseline is still current. Apply only from this exact captured SHA.
        if (busy || draftSaving || job?.Sha256 != expectedCurrentSha)
            throw new LayoutException("The main job changed or started saving during preview validation. Wait for it to finish and review the assembly again.");
        // These snapshots are what the catch block restores if installing the assembly fails.
        var prevCurrent = job is null ? null : Current(); var committedBefore = committed; var previousBefore = previous;
        var protectedBefore = protectedSources.ToArray();
        var outputBefore = lastOutput; var outputTextBefore = OutputPathText.Text;
        var outputOpenBefore = OpenOutputButton.IsEnabled; var locateBefore = LocateButton.IsEnabled;
        var sideBefore = sideIndex;
        // Both revision counters are bumped together with busy and restoring set, so no render can
        // run during the swap.
        busy = restoring = true; debounce.Stop(); sourceRevision++; revision++;   // nothing may render between grid replacement below
        try
        {
            job = assembled; OnDocumentOpened();
            changeName = "Assemble PDFs";
            productionDetails = new(
                "", "", "", "Assembly originals and page map: " + archive +
                "\nKeep this folder with the repeat job. A normal RenraVik job package embeds the combined source, not the separate assembly originals.",
                null, null, null, null, null);
            // Directory.GetFiles throws if the archive folder is absent, which routes through the
            // rollback below.
            foreach (var original in Directory.GetFiles(Path.Combine(archive, "Originals.ready", "artwork"), "*.pdf"))
                protectedSources.Add(Path.GetFullPath(original));
            foreach (var p in sourcePaths)
                protectedSources.Add(Path.GetFullPath(p));
            protectedSources.Add(Path.GetFullPath(assembled.SourcePath));
            ApplySettings(s); sideIndex = 0;
            await DisplayJobAsync();
            // A null imposed result or plan after display means the layout could not be built,
            // which is treated as a failure and rolled back.
            if (imposed is null || plan is null)
                throw new LayoutException("The assembly could not be displayed with these press settings. The previous job will be restored. " + StatusText.Text);
            lastOutput = null; OpenOutputButton.IsEnabled = LocateButton.IsEnabled = false; OutputPathText.Text = "";
            // Restoring is cleared before CommitHistory so the new job is recorded as a normal
            // change.
            restoring = false;
            CommitHistory();
            FitClick(this, new()); StatusText.Text = $"Assembled {assembled.Pages.Count} reading-order pages. Originals and page map saved in {archive}. Undo restores the previous job.";
        }
        catch (Exception ex)
        {
            // The protected set is rebuilt from its snapshot, discarding paths added for the
            // failed assembly.
            protectedSources.Clear();
            foreach (var p in protectedBefore) protectedSources.Add(p);
            if (prevCurrent is not null) await RestoreAsync(prevCurrent);
            else CloseCurrentJob();
            committed = committedBefore; previous = previousBefore; sideIndex = sideBefore;
            lastOutput = outputBefore; OutputPathText.Text = outputTextBefore;
            OpenOutputButton.IsEnabled = outputOpenBefore; LocateButton.IsEnabled = locateBefore;
            UpdateHistory();
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
        }
        finally { restoring = busy = false; }
    }
    private async Task ApplyChangeAsync(
        string description, ToolRequest[] steps,
        RenraVik.Pdf.PdfJob? original, LayoutSettings? layoutOverride,
        RenraVik.Pdf.PdfJob result, bool allowInvalidLayout = false)
    {
        // Licence checks run for the change and for every step kind before any state is read or
        // changed.
        Licensing.Require(LicenceTier.Professional, description);
        foreach (var s in steps) Licensing.RequireTool(s.Kind);
        if (busy) throw new LayoutException("Wait for the current document operation.");
        if (RequireJob().Sha256 != original!.Sha256)
            throw new LayoutException("The working PDF changed after this preview. Reopen the tool and review the current revision.");
        busy = true; debounce.Stop();
        try
        {
            // The selected page is clamped to the result, so page 7 on a 5-page result becomes 4;
            // a result with no pages makes Math.Clamp throw ArgumentException.
            var s = (layoutOverride ?? ReadSettings()) with
            {
                SelectedPage = Math.Clamp((layoutOverride ?? ReadSettings()).SelectedPage, 0,
                    result.Pages.Count - 1)
            };
            // The layout check is skipped when the caller allows an invalid layout or in the
            // Office product context.
            if (!allowInvalidLayout && !ProductContext.IsOffice)
                Imposer.Create(result.Pages, s);
            foreach (var request in steps.Where(s => !string.IsNullOrWhiteSpace(s.File)))
                protectedSources.Add(Path.GetFullPath(request.File));
            changeName = description;
            // Approval and proof survive only when the tool left the bytes unchanged.
            if (result.Sha256 != original.Sha256)
            {
                productionDetails = productionDetails with { Approval = null };
                productionProof = null; proofWorkingSha = proofLayoutSha = "";
            }
            commands = [.. commands, .. steps]; job = result;
            ApplySettings(s); await DisplayJobAsync();
            // When an invalid layout was allowed and nothing could be imposed, history is
            // committed explicitly.
            if (allowInvalidLayout && imposed is null) CommitHistory();
        }
        finally { busy = false; }
    }
    }
}
