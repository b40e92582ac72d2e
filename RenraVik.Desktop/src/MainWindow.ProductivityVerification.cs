/*
 * Runs a scripted self-check of the main window's productivity features, writing every sample PDF,
 * screenshot and result file under the output folder. The steps run strictly in order against one
 * shared window state: its open documents, active document, undo history, commands and current
 * layout. It opens a four-panel sample, exercises the actual-size layout solver and the windows
 * that offer it, then moves on to document assembly, written reports and keyboard-assigned saved
 * tasks. Later stages build on earlier ones; the report stage, for example, reads the document
 * that the assembly stage created. Each finding goes to Ensure as a condition, or to Expect as a
 * delegate, with a descriptive label.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each UI step is awaited before its check runs, so previews, results and history already
    /// reflect the previous action. Because it creates and shows WPF windows directly, this must
    /// run on the window's UI thread.
    /// </summary>
    internal async Task VerifyProductivityAsync(string output)
    {
        // CreateDirectory succeeds when the folder already exists, so repeated runs reuse the
        // folder and the fixed-name files are overwritten.
        Directory.CreateDirectory(output);
        // Serialised at the end, together with its Count, into the results file.
        List<string> checks = new();
        void Ensure(bool ok, string name) => checks.Check(ok, name);
        void Expect(Action action, string name) { MainWindow.Expect(action, name); checks.Add(name); }
        ExperienceInput.SelectedIndex = 2;
        string sourceFile = Path.Combine(output, "four-A4-panels.pdf");
        // The page size is off nominal A4 by fractions of a millimetre, which lets the later
        // flat-size check tell measured values from rounded ones. Four pages match the four panels
        // of Accordion4.
        PdfJob source = DocumentTools.Sample(4, 209.889, 297.011, sourceFile);
        // Sample returns the job in memory. Writing its bytes creates the disk file that is opened
        // here and compared byte for byte at the end.
        File.WriteAllBytes(sourceFile, source.SourceBytes());
        await OpenAdditionalDocumentAsync(sourceFile);

        // Inconsistent on purpose: a 297 × 210 flat face and a 1 × 2 repeat on a 450 × 320 sheet,
        // with crops, registration, label, fold marks and 3 mm bleed all on. The same object feeds
        // Validate, Propose, Explain and ApplySettings below.
        LayoutSettings failing = new LayoutSettings { Mode = LayoutMode.Folded, Fold = new FoldSettings(FoldScheme.AccordionFour, FoldInput.LeftToRight, 297, 210, 0, true), Rows = 1, Columns = 2, SheetWidth = 450, SheetHeight = 320, CropMarks = true, RegistrationMarks = true, SheetLabel = true, Bleed = 3 };
        Expect(() => AutoLayout.Validate(source.Pages, failing), "Photographed two-up mismatched flat size is reproduced as invalid");
        // Only index 0 is inspected, so the solver's preferred candidate must come first in the
        // returned list.
        var proposals = AutoLayout.Propose(source.Pages, failing);
        Ensure(proposals.Count > 0, "Linked-setting solver finds actual-size proposals");
        var first = proposals[0];
        Ensure(first.Label.StartsWith("SRA3 landscape"), "Preferred proposal is SRA3 landscape");
        // Two panels side by side give 2 × 209.889 = 419.778 wide by 297.011 high, matched within
        // 0.001 mm. A flat face rounded to 420 × 297 would fail this check.
        Ensure(Math.Abs(first.Settings.Fold.FlatWidth - 419.778) < .001 &&
            Math.Abs(first.Settings.Fold.FlatHeight - 297.011) < .001,
            "Flat face is derived from actual scanned panel dimensions without nominal rounding");
        LayoutPlan imposed = Imposer.Create(source.Pages, first.Settings);
        // A scale of exactly 1 on every placement of every sheet means no page was shrunk or
        // enlarged to fit.
        Ensure(imposed.Sheets.SelectMany(s => s.Placements).All(p => p.Scale == 1),
            "Every source placement remains exactly 100%");
        // The proposal may reduce the repeat from 1 × 2 to 1 × 1, but every mark flag and the 3 mm
        // bleed from the failing settings must survive.
        Ensure(first.Settings.Rows == 1 && first.Settings.Columns == 1 &&
            first.Settings.CropMarks && first.Settings.RegistrationMarks && first.Settings.Fold.Marks &&
            first.Settings.Bleed == 3,
            "Proposal resolves repeat count while preserving crops, registration, fold ticks and bleed");
        Ensure(first.Settings.Top == 8 && first.Explanation.Contains("8/8/8/8"),
            "Necessary 8 mm production margins are explicitly explained");

        // Explain receives the same pages and settings, and its first fix must carry the same
        // label as the first proposal.
        LayoutProblem diagnostic = LayoutDiagnostics.Explain(source.Pages, failing, "Fixture failure");
        Ensure(diagnostic.Fixes[0].Label.StartsWith("SRA3 landscape"),
            "Main diagnostic and global Auto Fix use the same preferred proposal");
        // Loading the failing settings and refreshing the preview puts the main window in its
        // failed-layout state, which the following button check looks at.
        ApplySettings(failing);
        await RefreshPreviewAsync();
        Ensure(MouseMenus.Walk<Button>(LayoutFixButtons).Any(b => b.Content?.ToString() == "Auto Fix / Auto Size…"),
            "Main failed-layout panel has a visible Auto Fix / Auto Size action");
        AutoSizeWindow sizeWindow = new AutoSizeWindow(this, this, source, failing);
        sizeWindow.Show();
        // SelectAsync(0) chooses the first proposal and is awaited so its preview image exists
        // before the check.
        await sizeWindow.SelectAsync(0);
        Ensure(MouseMenus.Walk<Image>(sizeWindow).Any(i => i.Source is not null),
            "Auto Size displays the actual generated renravik PDF preview");
        // The capture happens before Close, while the window's content is still shown.
        await CaptureWorkshopAsync((FrameworkElement)sizeWindow.Content!, Path.Combine(output, "auto-size-sra3.png"));
        sizeWindow.Close();
        int prior = history.UndoCount;
        // The current job is passed for both job arguments with no tool requests, so only the
        // layout settings change. That is why exactly one new undo entry is expected.
        await CommitAutoFixAsync(RequireJob(), RequireJob(), Array.Empty<ToolRequest>(), first.Settings, AutoFixState());
        Ensure(history.UndoCount == prior + 1 && ReadSettings().SheetWidth == 450,
            "Applying the complete size proposal records one Undo step");
        // Exports the fixed layout from the settings now held by the window, not from the proposal
        // object.
        byte[] fixedOutput = RequireJob().Export(Imposer.Create(RequireJob().Pages, ReadSettings()));
        File.WriteAllBytes(Path.Combine(output, "sra3-with-marks.pdf"), fixedOutput);

        // Three pages cannot fill Accordion4's four panels, so the solver must return no proposal
        // rather than pad or drop pages.
        PdfJob incomplete = DocumentTools.Sample(3, 210, 297, "incomplete.pdf");
        Ensure(AutoLayout.Propose(incomplete.Pages, failing).Count == 0,
            "Missing folding panels are not invented or dropped by Auto Fix");
        // After the resize the pages no longer share one size, and the check expects no 100%
        // proposal.
        PdfJob mixed = DocumentTools.Apply(source, new ToolRequest("resize", "1", 200, 297, 0, 0, "", "", 1));
        Ensure(AutoLayout.Propose(mixed.Pages, failing).Count == 0,
            "Incompatible panel sizes do not receive a false 100% fix");

        // Each scheme gets a sample whose page count comes from the fold catalogue, so the panel
        // count always fits. Every proposal found must still impose all pages at exactly 100%.
        foreach (FoldScheme scheme in new[] { FoldScheme.AccordionFour, FoldScheme.DoubleParallelFour, FoldScheme.CrossEight })
        {
            PdfJob foldSource = DocumentTools.Sample(Folding.Catalogue.Single(f => f.Scheme == scheme).InputPageCount, 100, 140, "fold.pdf");
            // `with` builds a modified copy: bleed is set to 0 and the scheme is swapped, while
            // the 297 × 210 flat face stays unchanged.
            LayoutSettings foldFailing = failing with { Fold = new FoldSettings(scheme, FoldInput.LeftToRight, 297, 210, 0, true), Bleed = 0 };
            var result = AutoLayout.Propose(foldSource.Pages, foldFailing);
            // && short-circuits, so result[0] is read only when at least one proposal exists.
            Ensure(result.Count > 0 && Imposer.Create(foldSource.Pages, result[0].Settings).Sheets.SelectMany(p => p.Placements).All(p => p.Scale == 1),
                "Actual-size inference supports " + scheme);
        }

        EasyImpositionWindow easy = new EasyImpositionWindow(this);
        easy.Show();
        // Ready is awaited so the paper list and its buttons exist before the tree is walked.
        await easy.Ready;
        Ensure(MouseMenus.Walk<Button>(easy).Any(b => b.Content?.ToString() == "Auto Fix / Auto Size…"),
            "Easy Imposition exposes Auto Size beside the paper list");
        Ensure(ContextualAutoFix.Actions(this, easy).Any(a => a.Label == "Auto Size at 100%"),
            "Easy Imposition registers its contextual solver");
        easy.Close();
        // Builds a rotate spec whose field A is set to 90 and whose other fields are kept. `with`
        // and Select produce new values, so the catalogue entry itself is not changed.
        ToolSpec rotate = ToolCatalog.All.Single(t => t.Id == "rotate") with
        {
            Fields = ToolCatalog.All.Single(t => t.Id == "rotate").Fields.Select(f => f.Key == "A" ? f with { Value = "90" } : f).ToArray()
        };
        ToolWindow tool = new ToolWindow(this, rotate);
        tool.Show();
        // Awaiting the first preview makes sure the contextual "Preview change" action has
        // something to act on.
        await tool.InitialPreview;
        Ensure(MouseMenus.Walk<Button>(tool).Any(b => b.Content?.ToString() == "Auto _Fix…"),
            "Generic tools receive the common visible Auto Fix entry");
        Ensure(ContextualAutoFix.Actions(this, tool).Any(a => a.Label == "Preview change"),
            "Context helper offers the current tool's actual preview action");
        tool.Close();
        MaskingWindow masking = new MaskingWindow(this);
        masking.Show();
        // No readiness task is awaited here; the buttons and actions are inspected right after
        // Show.
        Ensure(MouseMenus.Walk<Button>(masking).Any(b => b.Content?.ToString() == "Auto _Fix…") &&
            ContextualAutoFix.Actions(this, masking).Any(a => a.Label == "Undo the last pending rectangle"),
            "Narrow masking tool has contextual Auto Fix and reversible drawing corrections");
        masking.Close();
        StandardisePagesWindow standardiseWindow = CreateStandardisePagesWindow();
        standardiseWindow.Show();
        // This window is not awaited, so UpdateLayout forces a layout pass before the helper
        // inspects its controls.
        standardiseWindow.UpdateLayout();
        IReadOnlyList<ContextFix> standardiseFixes = ContextualAutoFix.Actions(this, standardiseWindow);
        // The helper must offer the numbered inspection step and must offer nothing that applies
        // the reviewed changes.
        Ensure(standardiseFixes.Any(a => a.Label == "1 · Inspect changes") &&
            !standardiseFixes.Any(a => a.Label.Contains("Apply reviewed")),
            "Context helper recognises numbered inspection steps without invoking Apply");
        standardiseWindow.Close();
        string oddFile = Path.Combine(output, "odd.pdf");
        string evenFile = Path.Combine(output, "even-backwards.pdf");
        string thirdFile = Path.Combine(output, "third.pdf");
        // The three samples differ in page size and count, so size retention and unequal-length
        // interleaving can both be checked.
        PdfJob odd = DocumentTools.Sample(3, 100, 150, oddFile);
        PdfJob even = DocumentTools.Sample(3, 120, 160, evenFile);
        PdfJob third = DocumentTools.Sample(2, 130, 170, thirdFile);
        foreach (PdfJob job in new[] { odd, even, third })
            File.WriteAllBytes(job.SourcePath, job.SourceBytes());
        AssemblySource[] inputs =
        {
            new("A", "Odd", odd),
            new("B", "Even backwards", even),
            new("C", "Third", third)
        };
        // Row-major order takes one page from each range in turn. Reversing B's range gives B3,
        // B2, B1, so the 3 + 3 pages become A1, B3, A2, B2, A3, B1.
        IReadOnlyList<AssemblyPage> interleaved = DocumentAssembly.Map(inputs, new[]
        {
            new AssemblyRange("A", "all"),
            new AssemblyRange("B", "all", true)
        }, AssemblyOrder.RowMajor, AssemblyRemainder.Reject);
        Ensure(interleaved.Select(p => p.SourceId + p.Page).SequenceEqual(new[] { "A1", "B3", "A2", "B2", "A3", "B1" }),
            "Odd/even interleave reverses the second scan and retains every page");
        // Ranges need not start at 1 or ascend. A gives 1,2, B gives 2,1 and C gives 1,2, so the
        // rows are A1 B2 C1 and then A2 B1 C2.
        IReadOnlyList<AssemblyPage> threeDocuments = DocumentAssembly.Map(inputs, new[]
        {
            new AssemblyRange("A", "1..2"),
            new AssemblyRange("B", "2,1"),
            new AssemblyRange("C", "all")
        }, AssemblyOrder.RowMajor, AssemblyRemainder.Reject);
        Ensure(threeDocuments.Select(p => p.SourceId + p.Page).SequenceEqual(new[] { "A1", "B2", "C1", "A2", "B1", "C2" }),
            "Three-document mapping respects row order and arbitrary source ranges");
        // A has 3 pages and C has 2, so with Reject the call is expected to fail.
        Expect(() => DocumentAssembly.Map(inputs, new[] { new AssemblyRange("A", "all"), new AssemblyRange("C", "all") }, AssemblyOrder.RowMajor, AssemblyRemainder.Reject),
            "Unequal interleave counts require an explicit policy");
        // With Append, the pairs A1 C1 A2 C2 are followed by the unmatched A3, giving 5 pages with
        // A3 last.
        AssemblyPage[] withRemainder = DocumentAssembly.Map(inputs, new[]
        {
            new AssemblyRange("A", "all"),
            new AssemblyRange("C", "all")
        }, AssemblyOrder.RowMajor, AssemblyRemainder.Append);
        Ensure(withRemainder.Length == 5 && withRemainder[^1] == new AssemblyPage("A", 3),
            "Explicit remainder policy retains all unmatched pages");
        // Manual map page numbers start at 1, so 0 is expected to fail.
        Expect(() => DocumentAssembly.Prepare(inputs, new[] { new AssemblyPage("A", 0) }),
            "Page zero in a manual map is rejected");
        Expect(() => DocumentAssembly.Prepare(inputs, new[] { new AssemblyPage("missing", 1) }),
            "Unknown source identity in a manual map is rejected");
        DocumentAssemblyResult prepared = DocumentAssembly.Prepare(inputs, interleaved);
        // Position 1 of the interleaved map is B3, from the 120 × 160 sample, so its trim width
        // must stay 120.
        Ensure(prepared.Document.Pages.Count == 6 &&
            Math.Abs(prepared.Document.Pages[1].Size(BoxKind.Trim).Width - 120) < .01,
            "Assembly retains each original page's physical size");
        // C is in the inputs but unused by this map, so its hash must not appear in the journal.
        Ensure(prepared.Journal.Contains(odd.Sha256) && prepared.Journal.Contains(even.Sha256) &&
            !prepared.Journal.Contains(third.Sha256), "Assembly journal binds only the used input hashes and exact page mapping");
        File.WriteAllBytes(Path.Combine(output, "interleaved.pdf"), prepared.Document.SourceBytes());
        await OpenAdditionalDocumentAsync(oddFile);
        // activeDocument points at the document just opened, so it is read before the next open
        // replaces it.
        Guid oddId = activeDocument!.Value;
        await OpenAdditionalDocumentAsync(evenFile);
        Guid evenId = activeDocument!.Value;
        OpenDocumentChoice[] choices = AssemblyDocuments();
        // Each open document's Guid string serves as its source id, which lets the ranges below
        // refer to the window's actual documents.
        AssemblySource[] actualInputs = choices.Select(i => new AssemblySource(i.Id.ToString(), i.Name, i.Document)).ToArray();
        IReadOnlyList<AssemblyPage> actualPages = DocumentAssembly.Map(actualInputs, new[]
        {
            new AssemblyRange(oddId.ToString(), "all"),
            new AssemblyRange(evenId.ToString(), "all", true)
        }, AssemblyOrder.RowMajor, AssemblyRemainder.Reject);
        // Prepared here and reused later, both for the commit and as the expected hash.
        DocumentAssemblyResult actualPrepared = DocumentAssembly.Prepare(actualInputs, actualPages);
        DocumentAssemblyWindow assemblyWindow = new DocumentAssemblyWindow(this, choices, oddId);
        assemblyWindow.Show();
        // Clears the window's default rows so only the two edited rows take part.
        assemblyWindow.Ranges.Clear();
        assemblyWindow.Ranges.Add(new DocumentAssemblyWindow.InputRow
        {
            SourceId = oddId.ToString(),
            Pages = "1,3"
        });
        // This row leaves Pages unset. The expected total of five pages is 2 from the odd row plus
        // the even document's 3.
        assemblyWindow.Ranges.Add(new DocumentAssemblyWindow.InputRow
        {
            SourceId = evenId.ToString(),
            Reverse = true
        });
        // BuildMap must run before PreviewAsync so Result reflects the edited rows.
        assemblyWindow.BuildMap();
        await assemblyWindow.PreviewAsync();
        Ensure(assemblyWindow.Result?.Map.Length == 5, "Native assembly table builds and previews edited multi-source ranges");
        await CaptureWorkshopAsync((FrameworkElement)assemblyWindow.Content!, Path.Combine(output, "document-map.png"));
        assemblyWindow.Close();

        // Assemble onto the destination, then restore exactly through the ordinary shared history.
        await SwitchDocumentAsync(oddId);
        int beforeUndo = history.UndoCount;
        // The destination is the odd document, now active, so its pages are replaced and one
        // history entry records the change.
        await CommitAssemblyAsync(actualPrepared, oddId, choices);
        PdfJob afterAssembly = RequireJob();
        Ensure(afterAssembly.Sha256 == actualPrepared.Document.Sha256 && history.UndoCount == beforeUndo + 1,
            "Assembly into an existing destination is exactly one Undo step");
        // Undo returns the prior state, and RestoreAsync reapplies it; the destination's hash must
        // then match the original odd sample.
        await RestoreAsync(history.Undo(committed));
        Ensure(RequireJob().Sha256 == odd.Sha256, "Undo restores the destination's original pages");
        await SwitchDocumentAsync(evenId);
        Ensure(RequireJob().Sha256 == even.Sha256, "The other open input remains unchanged");

        // The second action creates a distinct document and starts its own history.
        int beforeNew = documents.Count;
        // A null destination asks for a new document, which should add exactly one entry to
        // documents.
        await CommitAssemblyAsync(actualPrepared, null, AssemblyDocuments());
        Ensure(documents.Count == beforeNew + 1 && RequireJob().Sha256 == actualPrepared.Document.Sha256,
            "Assembly can create a separate new document");
        // Read after the new document becomes current, so the single entry is the assembly itself.
        Ensure(history.UndoCount == 1, "New-document assembly retains one undoable derivation");
        string intakeWorkspace = Path.Combine(output, "mapped.renravikworkspace");
        SaveWorkspace(intakeWorkspace);
        // Reopens the saved package from disk, so the check reads persisted commands rather than
        // in-memory state.
        WorkspaceContents intakeContents = WorkspacePackage.Open(intakeWorkspace);
        Ensure(intakeContents.Documents.Any(d => d.Package.Manifest.Job.Commands.Any(c => c.Kind == "document-assembly")),
            "Workspace retains the complete assembly provenance");
        // Replaying against the odd sample alone is expected to fail, because the recorded
        // assembly used different inputs.
        Expect(() => DocumentTools.Apply(odd, commands.Last(c => c.Kind == "document-assembly")), "An exact reviewed assembly is not blindly replayed against unrelated sources");

        // Printed reports are real PDFs with recomputable provenance.
        WrittenReportResult report = WrittenReport.Create(RequireJob(), "Working source",
            new PrintCheckOptions(3, false, 0), CurrentLayout(), commands, null, odd.Sha256);
        Ensure(report.Text.Contains(RequireJob().Sha256) && report.Text.Contains("document-assembly") &&
            report.Text.Contains("NOTCHECKED"),
            "Source report includes inspected hash, assembly history and unperformed checks");
        WrittenReportWindow.SaveNew(Path.Combine(output, "source-report.pdf"), report.Pdf);
        File.WriteAllText(Path.Combine(output, "source-report.txt"), report.Text);
        string actualOutput = Path.Combine(output, "actual-written-output.pdf");
        // Exports the current layout together with the command list, so the file carries its
        // production record.
        File.WriteAllBytes(actualOutput, RequireJob().Export(Imposer.Create(RequireJob().Pages, CurrentLayout()), editingCommands: commands));
        WrittenReportWindow outputReport = new WrittenReportWindow(this, RequireJob(), originalProductionSource, commands, CurrentLayout(),
            new PrintCheckOptions(3, false, 0), actualOutput);
        outputReport.Show();
        // Inspects the exported file from disk rather than the in-memory job.
        await outputReport.InspectAsync(2, actualOutput);
        // The hash must equal that of the file on disk and differ from the source job's hash.
        Ensure(outputReport.Result.InspectedSha256 == PdfJob.Open(actualOutput).Sha256 &&
            outputReport.Result.InspectedSha256 != RequireJob().Sha256, "Native output report inspects actual written PDF, not the source report");
        // Convert.ToHexString yields uppercase hex, so the report must print the hash in that
        // exact form.
        Ensure(outputReport.Result.Text.Contains(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(actualOutput)))) &&
            outputReport.Result.Text.Contains("EMBEDDED PRODUCTION RECORD"), "Written output hash and embedded provenance are present");
        WrittenReportWindow.SaveNew(Path.Combine(output, "output-report.pdf"), outputReport.Result.Pdf);
        await CaptureWorkshopAsync((FrameworkElement)outputReport.Content!, Path.Combine(output, "written-output-report.png"));
        outputReport.Close();
        // Rewrites the odd sample in memory with a /PageLabels entry whose /Nums array starts at
        // page index 0 with style /r, lowercase roman numerals. The disk file is not touched.
        using (MemoryStream raw = new(odd.SourceBytes()))
        using (PdfSharp.Pdf.PdfDocument styled = PdfSharp.Pdf.IO.PdfReader.Open(raw, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
        {
            PdfSharp.Pdf.PdfDictionary labels = new(styled);
            PdfSharp.Pdf.PdfArray numbers = new(styled);
            numbers.Elements.Add(new PdfSharp.Pdf.PdfInteger(0));
            PdfSharp.Pdf.PdfDictionary roman = new(styled);
            roman.Elements.SetName("/S", "/r");
            numbers.Elements.Add(roman);
            labels.Elements["/Nums"] = numbers;
            styled.Internals.Catalog.Elements["/PageLabels"] = labels;
            using MemoryStream changed = new();
            // Passing false leaves the stream open so its bytes can be read next.
            styled.Save(changed, false);
            PdfJob styledJob = PdfJob.FromBytes(changed.ToArray(), "roman-numbered.pdf");
            WrittenReportResult styledReport = WrittenReport.Create(styledJob, "Original source",
                new PrintCheckOptions(3, false, 0), null, null);
            Ensure(styledReport.Text.Contains("styled, sparse or nested") && styledReport.InspectedSha256 == styledJob.Sha256,
                "Reports retain exact identity and disclose unsupported styled numbering while still inspecting the PDF");
            // Assembling from this source is expected to fail rather than drop its page labels.
            Expect(() => DocumentAssembly.Prepare(new[] { new AssemblySource("R", "Roman-numbered", styledJob) },
                new[] { new AssemblyPage("R", 1) }),
                "Assembly holds unsupported numbering instead of silently discarding page labels");
        }
        // Only "Page boxes" is selected, so fonts must appear as explicitly not checked.
        WrittenReportResult reportSelection = WrittenReport.Create(odd, "Original source",
            new PrintCheckOptions(3, false, 0) { Selected = new[] { "Page boxes" } }, null, null);
        Ensure(reportSelection.Text.Contains("NOT CHECKED: Fonts"),
            "Unselected checks remain explicit in written reports");

        // Keyboard parity is an all-surface validation, editing-focus preservation, and one canonical task invocation.
        Ensure(KeyboardTasks.Validate(null).Any(b => b.Action == "autosize"), "Keyboard defaults expose the new contextual layout action");
        // Ctrl and Control name the same modifier, so two actions bound to Ctrl+K must conflict.
        Expect(() => KeyboardTasks.Validate(new[] { new ShortcutBinding("open", "Ctrl+K"), new ShortcutBinding("save", "Control+K") }), "Equivalent key spellings are detected as conflicts");
        Expect(() => KeyboardTasks.Validate(new[] { new ShortcutBinding("open", "Ctrl+C") }), "Normal copy accelerator cannot be hijacked");
        Expect(() => KeyboardTasks.Validate(new[] { new ShortcutBinding("open", "F1") }), "F1 remains contextual Help");
        Ensure(KeyboardTasks.EditingFocus(new TextBox()), "Text-entry focus preserves ordinary editing shortcuts");
        // `with` copies the program preferences with a single shortcut binding and leaves
        // programPreferences itself unchanged.
        Preferences keyboardPreferences = ValidatePreferences(programPreferences with { Shortcuts = new[] { new ShortcutBinding("tool:written-reports", "Ctrl+Alt+R") } }, true);
        string keyboardPath = Path.Combine(output, "keyboard-preferences.json");
        WritePreferences(keyboardPath, keyboardPreferences);
        // Reads the JSON back from disk so the check covers the whole round trip.
        Ensure(JsonSerializer.Deserialize<Preferences>(File.ReadAllText(keyboardPath))!.Shortcuts[0].Action == "tool:written-reports",
            "Shortcut mappings persist with settings");
        PersonalisationWindow settingsWindow = new PersonalisationWindow(this, keyboardPreferences, "Keyboard & tasks");
        settingsWindow.Show();
        Ensure(((HeaderedContentControl)settingsWindow.Tabs.SelectedItem).Header.ToString() == "Keyboard & tasks", "Settings exposes a dedicated keyboard/task table");
        Ensure(settingsWindow.ReadDraft().Shortcuts.Length == 1, "Settings reads the edited shortcut assignment table");
        await CaptureWorkshopAsync((FrameworkElement)settingsWindow.Content!, Path.Combine(output, "keyboard-settings.png"));
        settingsWindow.Close();
        string taskPath = Path.Combine(output, "reverse.renravikseq");
        RecipeFiles.Save(taskPath, new Recipe("Reverse task", new[] { new ToolRequest("reverse", "all") }, CurrentLayout()));
        // The binding stores the task path plus the uppercase SHA-256 of the file's bytes at
        // assignment time. That stored hash is what later detects an edited file.
        ShortcutBinding binding = new ShortcutBinding("task", "F8", taskPath, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(taskPath))));
        Ensure(KeyboardTasks.Validate(new[] { binding }).Single().TaskFile == taskPath, "A saved task can be assigned to an accelerator");
        SavedTaskWindow taskWindow = new SavedTaskWindow(this, binding);
        taskWindow.Show();
        // Ready is awaited so Prepared and the preview image exist before the check.
        await taskWindow.Ready;
        Ensure(taskWindow.Prepared is not null && MouseMenus.Walk<Image>(taskWindow).Any(i => i.Source is not null),
            "Assigned saved task prepares and displays its exact output preview");
        PdfJob beforeTask = RequireJob();
        int beforeTaskCount = history.UndoCount;
        await taskWindow.ApplyAsync();
        taskWindow.Close();
        // A reverse task reorders pages, so the page count must stay the same.
        Ensure(history.UndoCount == beforeTaskCount + 1 && RequireJob().Pages.Count == beforeTask.Pages.Count,
            "Applying a keyboard task records one Undo step");
        await RestoreAsync(history.Undo(committed));
        Ensure(RequireJob().Sha256 == beforeTask.Sha256, "Undo restores the exact PDF before keyboard task playback");
        // Appending one space changes the file's bytes and therefore its hash, while the binding
        // still holds the old hash.
        File.AppendAllText(taskPath, " ");
        SavedTaskWindow changedTask = new SavedTaskWindow(this, binding);
        bool blocked = false;
        // Only a LayoutException whose message mentions "changed" counts as blocked. Any other
        // exception propagates out of this routine.
        try { await changedTask.PrepareAsync(); }
        catch (LayoutException ex) { blocked = ex.Message.Contains("changed"); }
        Ensure(blocked, "Changed task file is held before execution until reassigned");
        changedTask.Close();

        // Original inputs are bit-for-bit unchanged, including inputs retained during multi-source work.
        Ensure(File.ReadAllBytes(sourceFile).SequenceEqual(source.SourceBytes()) &&
            File.ReadAllBytes(oddFile).SequenceEqual(odd.SourceBytes()) &&
            File.ReadAllBytes(evenFile).SequenceEqual(even.SourceBytes()),
            "Every original disk PDF remains unchanged");
        // Writes the local checks list and its Count as indented JSON.
        File.WriteAllText(Path.Combine(output, "productivity-ui-results.json"),
            JsonSerializer.Serialize(new { passed = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
