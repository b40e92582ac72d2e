/*
 * Holds the window's scripted self-checks and the entry points to its helper screens. Each
 * self-check loads or generates PDFs, drives a real window or queue, records the result of each
 * check as a line, and writes PNG and JSON evidence files only if every step completes. The entry
 * points for cover assembly, crop and bleed, auto size and auto fix all go through the same window
 * state (the current job, the commands, the undo history, the committed snapshot and the source
 * revision). Before a reviewed result replaces that state, each path checks again that it still
 * matches the source the user reviewed.
 */
using DesktopInterchange;
using Microsoft.Win32;
using RenraVik.Control;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.WindowsDelivery;
using SharpPrintCheckOptions = RenraVik.Pdf.PrintCheckOptions;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Media = System.Windows.Media;

namespace RenraVik.App;

/// <summary>Windows-native printer-ready layout surface.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Builds two commands around a payload of more than 18 MiB. It then checks that snapshot
    /// comparison, the layout report, PDF export, sequence save, the step editor and the sequence
    /// window all handle that payload without copying it or leaking it.
    /// </summary>
    internal async Task VerifyCommandRecordsUiAsync(string evidence)
    {
        Directory.CreateDirectory(evidence);
        var checks = new List<string>();

        string sourcePath = Path.Combine(evidence, "command-source.pdf");
        // The two-page sample is written to disk first because LoadPdfAsync loads from a path.
        File.WriteAllBytes(sourcePath, DocumentTools.Sample(2, 148, 210, sourcePath).SourceBytes());
        ExperienceInput.SelectedIndex = 2;
        await LoadPdfAsync(sourcePath);
        // IncludeLayoutInfo makes the later export embed the command summary that the metadata
        // check parses.
        var layout = new LayoutSettings { SheetWidth = 420, SheetHeight = 297, IncludeLayoutInfo = true };
        await ApplyProductionLayout(layout, "Generated command report layout");
        // The marker prefix lets later checks detect any leak by text search. The 18 × 1024 × 1024
        // 'Q' characters make any full copy of the payload show up in the allocation counter.
        string fontPayload = JsonSerializer.Serialize(new { fixture = "inspection-only", fontBase64 = "FONT-DATA-MUST-NOT-LEAK-" + new string('Q', 18 * 1024 * 1024) });
        // The commands are assigned directly. CommitHistory then records them as an undo state, so
        // Current() reflects them.
        commands = new[] {
            new ToolRequest("ocr", "all", 0, 0, 0, 0, fontPayload),
            new ToolRequest("reverse", "all", 0, 0, 0, 0)
        };
        CommitHistory();
        var original = Current();
        // The equivalent snapshot uses fresh arrays, a new string built from a char array and
        // cloned records. Equality can therefore only pass by comparing values, not references.
        var equivalent = original with { Commands = new[] { original.Commands[0] with { Text = new string(fontPayload.ToCharArray()) }, original.Commands[1] with { } } };
        checks.Add(Check(Same(original, equivalent), "Snapshot comparison uses exact command record values across different arrays and strings"));
        checks.Add(Check(!Same(original, original with { Commands = new[] { original.Commands[0] with { Text = "changed" }, original.Commands[1] } }), "Changed command text is a different undo state"));
        // Reversing the same two records must count as a change, so the comparison keeps order.
        checks.Add(Check(!Same(original, original with { Commands = original.Commands.Reverse().ToArray() }), "Changed command order is a different undo state"));
        // Warm once, then measure repeated comparisons; result must allocate no
        // equivalent serialized command buffers.
        Same(original, equivalent);
        // This counter covers only the current thread. The warm-up call above keeps one-time
        // allocations out of the measured ten runs. One copy of the payload is about 36 MiB as
        // UTF-16, so the limit of under 1 MiB rules out even a single copy.
        long before = GC.GetAllocatedBytesForCurrentThread();
        for (int rep = 0; rep < 10; rep++) Same(original, equivalent);
        long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
        checks.Add(Check(allocated < 1024 * 1024, "Ten snapshot comparisons allocate under1MiB and do not serialize18MiB command strings"));

        // The report is saved as evidence before it is checked. It must stay under 32 KiB in
        // UTF-8, leave out the marker, and still carry the canonical hash and the
        // CommandsAreComplete field.
        string report = LayoutReport();
        File.WriteAllText(Path.Combine(evidence, "production-layout-report.txt"), report);
        checks.Add(Check(Encoding.UTF8.GetByteCount(report) < 32 * 1024 && !report.Contains("FONT-DATA-MUST-NOT-LEAK-", StringComparison.Ordinal), "Actual production layout report stays below32KiB without captured font data"));
        checks.Add(Check(report.Contains(CommandRecordViews.CanonicalHash(commands), StringComparison.Ordinal) && report.Contains("CommandsAreComplete", StringComparison.Ordinal), "Report identifies incomplete commands and retains exact full canonical hash"));
        // The detail text for the large step must stay under 4096 characters and mention SHA-256
        // instead of the payload.
        string detail = SequenceStepDescription(commands[0]);
        checks.Add(Check(detail.Length < 4096 && !detail.Contains("FONT-DATA-MUST-NOT-LEAK-", StringComparison.Ordinal) && detail.Contains("SHA-256", StringComparison.Ordinal), "Actual recipe detail shows bounded size/hash explanation"));

        var job = RequireJob();
        var plan = Imposer.Create(RequireJob().Pages, layout);
        // The exported bytes are reopened as a new job, so the checks read what was actually
        // written and not the state in memory.
        var exported = job.Export(plan, null, commands, false);
        var imposedJob = PdfJob.FromBytes(exported, "generated-imposed.pdf");
        File.WriteAllBytes(Path.Combine(evidence, "command-summary-imposed.pdf"), imposedJob.SourceBytes());
        // The embedded metadata must be version 3 and must mark its commands as incomplete.
        using (var meta = JsonDocument.Parse(imposedJob.LayoutInformation()))
            checks.Add(Check(meta.RootElement.GetProperty("Version").GetInt32() == 3 && meta.RootElement.GetProperty("CommandsAreComplete").GetBoolean() is false, "Export embeds explicitly incomplete version3 command summary"));
        bool imposedReplayRejected = false;
        // Only a LayoutException about complete replay records counts as a rejection; any other
        // exception ends the whole self-check. Comparing Current() with the original afterwards
        // shows the failed replay left the main job unchanged.
        try { RecipeFiles.FromLayoutInformation("Summary", imposedJob.LayoutInformation()); }
        catch (LayoutException exception) { imposedReplayRejected = exception.Message.Contains("complete replay records"); }
        checks.Add(Check(imposedReplayRejected && Same(original, Current()), "From imposed PDF rejects summary replay without changing the main job"));
        // Even with incomplete commands, the imposed PDF must still yield its two source pages
        // back.
        checks.Add(Check(DocumentTools.ExtractImposed(imposedJob).Pages.Count == 2, "Summary metadata keeps page map available for unimposition"));

        string saveProtected = Path.Combine(evidence, "protected-existing.renravikseq");
        // The existing file gets known contents, so the check can prove the refused save never
        // replaced it.
        File.WriteAllText(saveProtected, "prior-file");
        bool saveRejected = false;
        // The recipe carries the large commands, so saving must fail with a message that names the
        // 8 MiB limit.
        try { RecipeFiles.Save(saveProtected, new Recipe("Too large", commands, layout, 1, 2000)); }
        catch (LayoutException exception) { saveRejected = exception.Message.Contains("8 MiB"); }
        checks.Add(Check(saveRejected && File.ReadAllText(saveProtected) == "prior-file", "Oversized sequence refuses before replacing an existing file"));

        bool editRejected = false;
        // The editor must throw before it opens any text field for the incomplete large record.
        try { EditSequenceStep(this, commands[0]); }
        catch (LayoutException exception) { editRejected = exception.Message.Contains("large captured record"); }
        checks.Add(Check(editRejected, "Step editor refuses incomplete huge-record editing before opening a text field"));

        // The window is captured as a PNG while shown and then closed. Comparing the snapshot
        // afterwards shows that viewing the sequence changed nothing.
        var window = BuildSequenceWindow();
        window.Show();
        await CaptureWorkshopAsync(window.Content as FrameworkElement ?? throw new LayoutException("No sequence window"), Path.Combine(evidence, "85-command-record-summary.png"));
        window.Close();
        checks.Add(Check(Same(original, Current()), "Native sequence detail window opens and closes without changing exact commands"));
        // The results include the measured allocation count, so the byte figure behind the
        // allocation check is kept.
        File.WriteAllText(Path.Combine(evidence, "command-records-ui-results.json"), JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks, snapshotComparisonAllocatedBytes = allocated }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Runs a merge recipe through a watched-folder queue in a uniquely named folder under the
    /// evidence path. The second poll is given a clock three seconds later. It then checks the
    /// cleanup review window: two removals are listed, nothing is journaled, applying needs
    /// acknowledgement, the hash gate runs before the first removal, a resumed cleanup needs
    /// renewed acknowledgement and removes exactly two copies, the input and output bytes keep
    /// their hashes, and the storage state becomes Compacted while the record and the editor job
    /// stay unchanged. The finally block disposes the queue even if a check throws.
    /// </summary>
    internal async Task VerifyCompactionUiAsync(string fixture, string evidence)
    { Directory.CreateDirectory(evidence); var checks = new List<string>(); await LoadPdfAsync(fixture); string mainHash = ProductionPackage.Hash(RequireJob().SourceBytes()); string root = Path.Combine(Path.GetFullPath(evidence), "generated-queue-" + Guid.NewGuid().ToString("N")), input = Path.Combine(root, "input"); Directory.CreateDirectory(input); string source = Path.Combine(input, "customer.pdf"), linked = Path.Combine(root, "linked.pdf"); File.WriteAllBytes(source, DocumentTools.Sample(4, 148, 210, source).SourceBytes()); File.WriteAllBytes(linked, DocumentTools.Sample(1, 148, 210, linked).SourceBytes()); string name = "Generated storage review", watch = input, output = Path.Combine(root, "output"), attention = Path.Combine(root, "attention"); var recipe = new Recipe("Generated merge", [new ToolRequest("merge", "all", 0, 0, 0, 0, File: linked)], new LayoutSettings { SheetWidth = 420, SheetHeight = 297 }); var profile = new HotFolderProfile(name, watch, output, attention, recipe, new SharpPrintCheckOptions(0, false, 0) { Selected = [] }, false, 2, 1); var queue = new HotFolderQueue(profile); try { await queue.PollOnceAsync(DateTime.UtcNow); await queue.PollOnceAsync(DateTime.UtcNow.AddSeconds(3)); var record = queue.Records.Single(); checks.Add(Check(record.Status == "Complete", "Generated individual queue completes before cleanup review")); string outputHash = ProductionPackage.Hash(File.ReadAllBytes(record.OutputPath!)), sourceHash = ProductionPackage.Hash(File.ReadAllBytes(source)); var window = new HotCompactionWindow(this, queue, [record.Key]); window.Show(); await Dispatcher.Yield(DispatcherPriority.Background); while (window.Busy) await Task.Delay(10); await window.ReviewAsync(); checks.Add(Check(window.Review?.CanApply == true && window.Review.Jobs[0].Remove.Length == 2, "Native review lists captured original and recipe asset")); checks.Add(Check(window.EvidenceText.Contains("REMOVE recovery copy") && window.EvidenceText.Contains("KEEP · Input/") && window.EvidenceText.Contains("KEEP · Output/") && window.EvidenceText.Contains("SHA-256"), "Native evidence distinguishes removed copies from retained originals/output with hashes")); checks.Add(Check(window.EvidenceText.Contains("Undo cannot") && window.EvidenceText.Contains("bytes ("), "Native review explains irreversible removal and exact byte size")); checks.Add(Check(!Directory.Exists(Path.Combine(queue.StateDirectory, ".compaction")), "Opening and reviewing native window creates no cleanup journal")); bool held = false; try { await window.ApplyReviewedAsync(); } catch (LayoutException e) { held = e.Message.Contains("Acknowledge"); } checks.Add(Check(held, "Native apply requires explicit acknowledgement")); await CaptureWorkshopAsync(window.Content as FrameworkElement ?? throw new LayoutException("No cleanup window"), Path.Combine(evidence, "91-compaction-review.png")); window.AcknowledgeForCheck("Generated UI operator"); Action<string> finalGate = progress => checks.Add(Check(progress == "removing:recovery-source:0:1:hash:remove" && File.Exists(Path.Combine(queue.StateDirectory, record.Key, "source.pdf")), "Final hash gate runs before first removal and leaves recovery PDF")); queue.CompactionProgress += finalGate; await window.ApplyReviewedAsync(); queue.CompactionProgress -= finalGate; checks.Add(Check(window.LastResult?.State == "Pending" && window.History.Single().State == "Pending", "Cancellation after durable intent displays retained pending cleanup")); checks.Add(Check(File.Exists(Path.Combine(queue.StateDirectory, record.Key, "source.pdf")), "Pause before first removal keeps generated recovery PDF")); window.SelectPendingForCheck(); checks.Add(Check(window.EvidenceText.Contains("RETAINED CLEANUP REQUEST") && window.EvidenceText.Contains("REMOVE recovery copy") && window.EvidenceText.Contains("source.pdf"), "Pending selection shows exact original reviewed file list before resume")); held = false; try { await window.ResumeForCheck(); } catch (LayoutException e) { held = e.Message.Contains("acknowledge"); } checks.Add(Check(held, "Explicit resume requires renewed review acknowledgement")); window.AcknowledgeForCheck("Generated UI operator"); await window.ResumeForCheck(); checks.Add(Check(window.LastResult?.State == "Complete" && window.LastResult.RemovedFiles == 2, "Native explicit resume completes exact two-copy cleanup")); checks.Add(Check(sourceHash == ProductionPackage.Hash(File.ReadAllBytes(source)) && outputHash == ProductionPackage.Hash(File.ReadAllBytes(record.OutputPath!)), "Native cleanup preserves exact original and final output bytes")); await window.ReviewAsync(); checks.Add(Check(window.Review?.CanApply == false && window.Review.Jobs[0].Storage == "Compacted", "Native storage state distinguishes compacted from still Complete production")); checks.Add(Check(queue.Records.Single().Status == "Complete" && mainHash == ProductionPackage.Hash(RequireJob().SourceBytes()), "Cleanup leaves Complete identity and current editor job unchanged")); window.Close(); File.WriteAllText(Path.Combine(evidence, "compaction-ui-results.json"), JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true })); }
        finally { if (queue is not null) await queue.DisposeAsync(); }
    }
    /// <summary>
    /// In the Office context this shows the Office fix window and skips the licence check and
    /// sizing. Otherwise the auto-fix state is captured before the dialog opens, so the commit can
    /// record what it replaces. The apply task is discarded, so it handles its own errors.
    /// </summary>
    internal void ShowAutoSize(Window? owner = null) { try { if (ProductContext.IsOffice) { new OfficeFixWindow(this) { Owner = owner ?? this }.ShowDialog(); return; } Licensing.Require(LicenceTier.Automation, "Auto Size imposition"); var source = RequireJob(); var settings = ReadSettings(); string previous = AutoFixState(); var window = new AutoSizeWindow(this, owner ?? this, source, settings); if (window.ShowDialog() == true && window.Result is not null) _ = ApplyAutoSizeWithErrors(source, window.Result, previous); } catch (Exception exception) { Error(exception.Message); } }
    /// <summary>
    /// Passes the same job as both source and prepared document, with no extra commands. This makes
    /// the change a settings-only commit. Errors go to Error because no caller awaits this task.
    /// </summary>
    private async Task ApplyAutoSizeWithErrors(PdfJob source, LayoutSettings settings, string state) { try { await CommitAutoFixAsync(source, source, [], settings, state); } catch (Exception exception) { Error(exception.Message); } }
    /// <summary>
    /// RequireJob is called only so the window fails early when no PDF is loaded. Errors appear in
    /// a message box owned by the calling window rather than the main one.
    /// </summary>
    internal void ShowContextChecks(Window owner) { try { if (ProductContext.IsOffice) { new OfficeFixWindow(this) { Owner = owner }.ShowDialog(); return; } Licensing.Require(LicenceTier.Automation, "Auto Fix print checks"); _ = RequireJob(); new AutoFixWindow(this) { Owner = owner }.ShowDialog(); } catch (Exception exception) { System.Windows.MessageBox.Show(owner, exception.Message, "Auto Fix"); } }

    /// <summary>
    /// With no job loaded, the window opens on an example document. The licence check is passed in
    /// as a delegate, so the window runs it only when written reports are needed. The data folder
    /// defaults to CoverageReview under the data root.
    /// </summary>
    internal CoverageAuditWindow CreateCoverageAuditWindow(string? folder = null, bool testing = false) => new(
        this, job ?? CoverageAudit.Example(0), () => Licensing.RequireTool("written-reports"), folder ?? Path.Combine(ProductContext.DataRoot, "CoverageReview"), testing);

    private void OpenCoverageAudit()
    {
        try
        {
            // Only one audit window exists at a time; a second open request brings the existing
            // window forward.
            if (coverageAudit is not null) { coverageAudit.Activate(); return; }
            var window = CreateCoverageAuditWindow();
            coverageAudit = window;
            // Runs while the main window is closing: the audit cancels a running measurement or
            // offers to save its unsaved project, and the main window stays open unless it agrees.
            CancelEventHandler closing = (_, e) => { if (!window.ApproveOwnerClose()) e.Cancel = true; };
            Closing += closing;
            // The field is cleared only if it still points at this window, so a closing old
            // instance cannot clear a newer one.
            window.Closed += (_, _) => { if (ReferenceEquals(coverageAudit, window)) coverageAudit = null; };
            window.Show();
        }
        catch (Exception exception)
        {
            SharedDesktop.ReviewInteraction.Show(
                this, exception.Message, CoverageAuditText.T("Print coverage and preflight"), MessageBoxButton.OK);
        }
    }

    /// <summary>
    /// The window runs in testing mode with its profile under the output folder. Waiting for
    /// ApplicationIdle lets it finish loading before Verify runs. The preserved-source hash file is
    /// written only after the window has closed and the main PDF's SHA-256 was unchanged.
    /// </summary>
    public async Task VerifyCoverageAuditAsync(string fixture, string output)
    { Directory.CreateDirectory(output); await LoadPdfAsync(fixture); string original = RequireJob().Sha256; var window = CreateCoverageAuditWindow(Path.Combine(output, "profile"), true); window.Show(); await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle); try { await window.Verify(output); await CaptureWorkshopAsync(window.Content as FrameworkElement ?? throw new LayoutException("No coverage window"), Path.Combine(output, "coverage-native.png")); if (RequireJob().Sha256 != original) throw new Exception("Coverage modified main PDF."); } finally { window.Close(); } File.WriteAllText(Path.Combine(output, "host-source-preserved.txt"), original); }
    /// <summary>
    /// As an async void handler, it must catch everything itself. It needs at least two open
    /// documents. After the dialog closes, both chosen documents must still exist with the SHA-256
    /// values the preview was built from, so an edit made during preview is rejected.
    /// </summary>
    private async void CoverAssemblyClick(object? sender, RoutedEventArgs e)
    { try
        { RequireDocumentSwitchable(); CaptureActiveDocument(); if (documents.Count < 2) throw new LayoutException("Open the cover and body as two documents using Add document first."); var choices = documents.Select(d => new OpenDocumentChoice(d.Id, d.Name, d.State.Document)).ToArray(); var window = new CoverAssemblyWindow(this, choices, activeDocument); if (window.ShowDialog() == true && window.Result is not null) { var result = window.Result; if (!documents.Any(d => d.Id == window.CoverId && d.State.Document.Sha256 == result.CoverSha256) || !documents.Any(d => d.Id == window.BodyId && d.State.Document.Sha256 == result.BodySha256)) throw new LayoutException("A source changed after assembly preview. Review the cover and body again."); await OpenAssembledDocumentAsync(result); } }
        catch (Exception ex) { Error(ex.Message); }
    }
    internal async Task OpenAssembledDocumentAsync(CoverBodyResult result)
    {
        // The licence check and the eight-document limit both run before anything is added, so a
        // refusal leaves the open tabs unchanged.
        Licensing.Require(LicenceTier.Automation, "Cover and body assembly");
        // The active tab's state is stored before the new slot is added and switched to, so the
        // work in it is not lost.
        CaptureActiveDocument();
        if (documents.Count >= 8) throw new LayoutException("Close one document before opening the assembled booklet.");
        var settings = new LayoutSettings { Mode = LayoutMode.Booklet, Rows = 1, Columns = 2, GutterX = 0, RightBinding = result.RightBinding };
        // The single cover-body step records both source hashes, the page map, the added blank
        // pages and the binding side. The new document's command list therefore describes how it
        // was assembled.
        var steps = new[] { new ToolRequest("cover-body", "all", 0, 0, 0, 0, JsonSerializer.Serialize(new { CoverSha256 = result.CoverSha256, BodySha256 = result.BodySha256, PageMap = result.PageMap, AddedBodyBlanks = result.AddedBodyBlanks, RightBinding = result.RightBinding })) };
        // The assembled PDF serves as both the current and the starting document, and the
        // production details start empty.
        var state = new Snapshot(result.Document, settings, steps, new ProductionDetails("", "", "", "", null, null, null, null, null), result.Document, null, "", "", ReadCheckOptions());
        var slot = new OpenDocumentSlot { Name = Path.GetFileName(result.Document.SourcePath), State = state, History = NewDocumentHistory() };
        documents.Add(slot);
        await SwitchDocumentAsync(slot.Id, false);
        UpdateLayout();
        if (programPreferences.FitOnOpen) FitClick(this, new());
        // The timeline and the committed snapshot are set only after the switch, so the assembled
        // state becomes the undo baseline. CaptureActiveDocument then stores it in the new slot.
        jobTimeline = JobTimeline.Start(result.Document, settings, steps);
        committed = Current(); CaptureActiveDocument();
        StatusText.Text = "Opened assembled booklet as a new document. Cover and body originals remain in their own tabs. Review every spread before printing.";
    }

    /// <summary>
    /// The delegates read the current job and revision when they are called, not when the window is
    /// created. Verify mode turns on whenever any command-line argument starts with --verify-.
    /// </summary>
    internal CropBleedWindow CreateCropBleedWindow(Window owner) => new(
        owner,
        () => (RequireJob(), sourceRevision),
        (spec, prepared, expected) => CommitCropBleedAsync(spec, prepared, expected),
        () => UndoCropHostAsync(),
        (source, pageIndex) => PreparationBitmapAsync(source, pageIndex),
        () => Licensing.RequireTool("cropbleed"),
        Path.Combine(ProductContext.DataRoot, "CropBleed"),
        programPreferences.AutoSavePreferences,
        Environment.GetCommandLineArgs().Any(argument => argument.StartsWith("--verify-", StringComparison.Ordinal)),
        temporary => ProtectSource(temporary));

    private async Task CommitCropBleedAsync(CropBleedSpecification spec, PdfJob prepared, long expectedRevision)
    {
        // Both the revision counter and the SHA-256 must match what the preview was prepared from.
        // A stale preview is refused before anything is applied.
        if (expectedRevision != sourceRevision || spec.SourceSha256 != RequireJob().Sha256)
            throw new LayoutException("The source changed after crop preview. Prepare again.");
        // The prepared job is adopted as reviewed, and the serialized specification is kept as the
        // command text, so replay can rebuild the same geometry.
        await ApplyToolAsync(new ToolRequest(
            "cropbleed", "all", 0, 0, 0, 0,
            JsonSerializer.Serialize(spec)), prepared);
    }
    private async Task UndoCropHostAsync()
    {
        // It refuses while an operation is running or before any committed state exists. UndoCount
        // of zero means the history has nothing to restore.
        if (busy || committed is null) throw new LayoutException("Wait for the current operation to finish.");
        if (history!.UndoCount == 0) throw new LayoutException("There is no host operation to undo.");
        // Undo receives the committed state and returns the state to restore. That state is kept
        // as the previous state before RestoreAsync replaces it.
        var restored = history.Undo(committed);
        previous = committed;
        await RestoreAsync(restored);
    }

    /// <summary>
    /// Requires a non-commercial licence policy, runs the crop window's own verification, then
    /// drives the host commit directly. A revision one ahead and a wrong fingerprint must each be
    /// rejected without touching the source. The real commit must adopt the prepared bytes as one
    /// cropbleed command that survives save and reopen. Replaying the command on the original
    /// source must reproduce the same geometry. One Undo must restore the original hash, and the
    /// fixture file on disk must be unchanged.
    /// </summary>
    public async Task VerifyCropBleedAsync(string fixture, string output)
    { Directory.CreateDirectory(output); await LoadPdfAsync(fixture); string original = RequireJob().Sha256; var checks = new List<string>(); checks.Add(Check(!Licensing.Commercial, "Integrated positive crop tests use explicit development policy")); var window = CreateCropBleedWindow(this); window.Show(); await window.VerifyAsync(output); window.Close(); checks.Add(Check(RequireJob().Sha256 == original, "actual integrated Apply and host Undo restore exact original source")); var source = RequireJob(); var spec = new CropBleedSpecification(1, source.Sha256, "all", new CropBleedPreset("Print trim", "mm", 12, 12, 12, 12, 3, false, true, 2, 4)); var candidate = CropBleed.Prepare(source, spec.Pages, spec.Preset); long revisionBefore = sourceRevision; bool stale = false, wrongSource = false; try { await CommitCropBleedAsync(spec, candidate, revisionBefore + 1); } catch (LayoutException) { stale = true; } try { await CommitCropBleedAsync(spec with { SourceSha256 = "wrong" }, candidate, revisionBefore); } catch (LayoutException) { wrongSource = true; } checks.Add(Check(stale, "stale host source revision rejected")); checks.Add(Check(wrongSource, "wrong source fingerprint rejected")); checks.Add(Check(RequireJob().Sha256 == original, "rejected crop changes preserve source")); await CommitCropBleedAsync(spec, candidate, revisionBefore); checks.Add(Check(RequireJob().Sha256 == candidate.Sha256 && commands[^1].Kind == "cropbleed", "host adopts exact reviewed bytes as one crop command")); string saved = Path.Combine(output, "crop.renravikjob"); SavedJob.Save(saved, RequireJob(), ReadSettings(), commands, jobTimeline, !ProductContext.IsOffice); checks.Add(Check(File.Exists(saved), "actual native host saves crop workspace")); var (reopenedJob, reopenedState) = SavedJob.Open(saved, !ProductContext.IsOffice); checks.Add(Check(reopenedJob.Sha256 == candidate.Sha256 && reopenedState.Commands[^1].Kind == "cropbleed", "saved crop workspace reopens exact bytes and editable command")); var replay = DocumentTools.Apply(source, new ToolRequest("cropbleed", "all", 0, 0, 0, 0, JsonSerializer.Serialize(spec))); checks.Add(Check(CropBleed.Geometry(replay).SequenceEqual(CropBleed.Geometry(candidate)), "replay command preserves reviewed geometry")); await UndoCropHostAsync(); checks.Add(Check(RequireJob().Sha256 == original, "one host Undo restores original after crop commit")); checks.Add(Check(PdfJob.Open(fixture).Sha256 == original, "disk source remains byte-identical")); File.WriteAllLines(Path.Combine(output, "host-checks.txt"), checks); File.WriteAllText(Path.Combine(output, "host-results.json"), JsonSerializer.Serialize(new { passed = checks.Count, failed = 0 })); }

    /// <summary>
    /// Both presets share every value except three. In the Office context they are startup view
    /// 1, the Toolbox section and the -DOCUMENT print argument. Otherwise they are view 0, the
    /// Layout section and -PRINTER.
    /// </summary>
    internal static Preferences SuppliedPreferences() => ProductContext.IsOffice
        ? new(0, true, null, 1, 72, 30, null, null, null, true, 240, 306, 118, 1,
            "Toolbox", true, "", "-DOCUMENT", 35)
        : new(0, true, null, 1, 72, 30, null, null, null, true, 240, 306, 118, 0,
            "Layout", true, "", "-PRINTER", 35);
}
