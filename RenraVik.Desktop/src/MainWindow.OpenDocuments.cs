/*
 * Keeps several PDF jobs open side by side and adds a tab strip for switching between them, plus a
 * UI self-test for the suggested-font search. Each OpenDocumentSlot stores one document's
 * snapshot, Undo history, committed state, view and draft fields. CaptureActiveDocument copies the
 * live window fields into the active slot, and SwitchDocumentAsync copies a slot back and restores
 * its snapshot. Opening, switching and workspace loading all call RequireDocumentSwitchable first,
 * so no pending edit ends up on the wrong PDF. Workspaces save every slot in one package and
 * reopen it as new slots with fresh histories, up to eight documents in total.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RenraVik.Core;
using RenraVik.Control;
using RenraVik.Pdf;

namespace RenraVik.App;

/// <summary>Small WPF entry point for the RenraVik desktop workbench.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Runs the font-search window through a set of scenarios: a normal search, pick, review, apply
    /// and Undo/Redo; cancelling mid-search; the source changing during and after a search; a font
    /// file changing after inspection; and closing mid-search. Screenshots, the reviewed PDF and a
    /// JSON result file go into the evidence folder.
    /// </summary>
    internal async Task VerifyOcrSuggestionsUiAsync(string fixture, string evidence)
    {
        Directory.CreateDirectory(evidence);
        List<string> checks = [];
        // Throws with the check's name on the first failure, so checks holds only the checks that
        // passed before it; the catch block reports that partial list.
        void Check(bool ok, string name)
        {
            if (!ok) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        // Waits for LastOperation after Close, so a window's background work has finished before
        // the next scenario changes the job.
        async Task CloseAsync(OcrFontWindow window)
        {
            window.Close();
            await window.LastOperation;
        }
        try
        {
            ExperienceInput.SelectedIndex = 2;
            await LoadPdfAsync(fixture);
            PdfJob source = RequireJob();
            // Baseline Undo count: searching and choosing must leave it unchanged, and Apply must
            // raise it by exactly one.
            int historyCount = history.UndoCount;
            string noto = Path.Combine(AppContext.BaseDirectory, "Fonts", "NotoSans-Regular.ttf");
            string malgun = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "malgun.ttf");
            // The record carries the loaded job's hash and one recognized word that mixes two
            // scripts, so candidate coverage depends on both.
            OcrRecord record = new(source.Sha256, "reviewed-test",
                [new RecognizedPage(0, "漢字한국", [new RecognizedWord("漢字한국", 20, 55, 60, 10)], 0)], null);
            // FontPaths limits the search to these two files; the second is expected to rank first
            // and pass the coverage check at 51.
            OcrFontWindow window = new(this, source, record) { FontPaths = () => [noto, malgun] };
            window.Show();
            await window.Ready;
            Check(window.FindFontsButton.IsEnabled && window.FindFontsButton.ToolTip.ToString()!.Contains("No text leaves"),
                "Explicit local-font search is available with privacy and limit hover guidance");
            await ClickOcrFontAsync(window, window.FindFontsButton);
            Check(window.SearchResult?.Candidates.Length == 2 && window.SearchResult.Candidates[0].Path == malgun &&
                window.Suggestions.Items.Count == 2,
                "Actual Find button presents ranked candidates from inspected font bytes");
            Check(window.SearchPanel.IsExpanded && window.SearchStatus.Text.Contains("128 MiB") &&
                window.SearchStatus.Text.Contains("Large CJK"),
                "Search stop and incomplete-installed-font coverage explanation stays visible");
            // Proves the search is read-only: the same PDF hash and Undo count, nothing prepared,
            // Apply disabled, and the font choice still at its first entry.
            Check(RequireJob().Sha256 == source.Sha256 && history.UndoCount == historyCount &&
                window.Prepared == null && !window.ApplyButton.IsEnabled && window.FontInput.SelectedIndex == 0,
                "Searching neither applies a font nor changes PDF, pending layer or Undo");
            window.Suggestions.SelectedIndex = 0;
            Check(window.UseFontButton.IsEnabled && window.CandidateInfo.Text.Contains("All glyphs present") &&
                window.CandidateInfo.Text.Contains("license"),
                "Selected row explains actual coverage and embedding rights before capture");
            window.UpdateLayout();
            await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(evidence, "84-ocr-font-suggestions.png"));
            await ClickOcrFontAsync(window, window.UseFontButton);
            Check(!window.SearchPanel.IsExpanded && window.Prepared == null && !window.ApplyButton.IsEnabled &&
                window.Status.Text.Contains("nothing has been applied"),
                "Using a suggestion captures its matching font but still requires explicit full review");
            await ClickOcrFontAsync(window, window.ReviewButton);
            Check(window.Prepared != null && window.HasPreview && window.Report.CanApply &&
                window.Prepared.Record.Font.Sha256 == window.SearchResult!.Candidates[0].FontSha256,
                "Complete text and actual before/after PDF are reviewed against the chosen captured font");
            Check(window.Dimensions.Text.Contains("before 210 × 297 mm") && MouseMenus.Walk<PreviewZoom>(window).Count() == 2,
                "Existing paired dimensions and mouse zoom remain available");
            await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(evidence, "85-ocr-suggested-font-review.png"));
            File.WriteAllBytes(Path.Combine(evidence, "suggested-ui.pdf"), window.Prepared!.Document.SourceBytes());
            // Hash of the reviewed output, taken before Apply, so the committed job and the Redo
            // result can be compared with it.
            string expected = window.Prepared.Document.Sha256;
            window.Acknowledge.IsChecked = true;
            await ClickOcrFontAsync(window, window.ApplyButton);
            Check(RequireJob().Sha256 == expected && history.UndoCount == historyCount + 1,
                "Only acknowledged Apply commits one Undo entry");
            // Undo and Redo work on the shared history with committed as the current state, and
            // each result goes through RestoreAsync.
            await RestoreAsync(history.Undo(committed));
            Check(RequireJob().Sha256 == source.Sha256, "Undo restores the exact pre-search source");
            await RestoreAsync(history.Redo(committed));
            Check(RequireJob().Sha256 == expected, "Redo restores the exact reviewed suggested-font PDF");
            // Undoes once more, so the later scenarios start from the original fixture hash.
            await RestoreAsync(history.Undo(committed));

            using ManualResetEventSlim started = new();
            using ManualResetEventSlim resume = new();
            // Makes the font enumeration block: started tells the test that the search is running,
            // and the search thread waits until resume is set.
            IEnumerable<string> BlockingFonts()
            {
                started.Set();
                resume.Wait();
                return [noto];
            }

            OcrFontWindow cancel = new(this, RequireJob(), record) { FontPaths = BlockingFonts };
            cancel.Show();
            await cancel.Ready;
            Click(cancel.FindFontsButton);
            // Waits off the UI thread so the dispatcher stays free to run the search window;
            // returns false if the search has not started after 30 seconds.
            bool running = await Task.Run(() => started.Wait(TimeSpan.FromSeconds(30)));
            Check(running && cancel.CancelSearchButton.IsEnabled, "A running search exposes a working cancel control");
            // The cancel click comes before resume is released, so cancellation happens while the
            // scan is still blocked.
            Click(cancel.CancelSearchButton);
            resume.Set();
            await cancel.LastOperation;
            Check((cancel.SearchResult?.Cancelled ?? false) && cancel.Suggestions.Items.Count == 0 &&
                RequireJob().Sha256 == source.Sha256 && !cancel.ApplyButton.IsEnabled,
                "Cancelling active search presents only completed checks and makes no partial edit");
            await CloseAsync(cancel);

            // The same events are reused, so they are reset before the next blocking scenario.
            started.Reset();
            resume.Reset();
            OcrFontWindow stale = new(this, RequireJob(), record) { FontPaths = BlockingFonts };
            stale.Show();
            await stale.Ready;
            Click(stale.FindFontsButton);
            if (!await Task.Run(() => started.Wait(TimeSpan.FromSeconds(30))))
                throw new Exception("Search did not start");
            // Replaces the job while the search is blocked; the new hash is kept so the test can
            // prove the stale search did not overwrite it.
            await CreateSampleAsync(1, 148, 210);
            string changed = RequireJob().Sha256;
            resume.Set();
            await stale.LastOperation;
            Check(stale.SearchResult == null && stale.Suggestions.Items.Count == 0 &&
                stale.Status.Text.Contains("changed") && RequireJob().Sha256 == changed,
                "Source replacement during search discards stale candidates and blocks selection");
            await CloseAsync(stale);

            // Reloads the fixture because the previous scenario replaced the job with a generated
            // sample.
            await LoadPdfAsync(fixture);
            OcrFontWindow staleChoice = new(this, RequireJob(), record) { FontPaths = () => [noto, malgun] };
            staleChoice.Show();
            await staleChoice.Ready;
            await ClickOcrFontAsync(staleChoice, staleChoice.FindFontsButton);
            staleChoice.Suggestions.SelectedIndex = 0;
            // This time the source changes after the search has finished but before Use is
            // clicked, so completed suggestions must be discarded.
            await CreateSampleAsync(1, 148, 210);
            await ClickOcrFontAsync(staleChoice, staleChoice.UseFontButton);
            Check(staleChoice.SearchResult == null && staleChoice.Suggestions.Items.Count == 0 &&
                staleChoice.Prepared == null && staleChoice.SearchStatus.Text.Contains("discarded"),
                "A later source change clears already-completed suggestions before candidate selection");
            await CloseAsync(staleChoice);

            await LoadPdfAsync(fixture);
            string copy = Path.Combine(evidence, "changed-after-search.ttf");
            // Works on a copy so the font file can be overwritten at 150, after inspection,
            // without touching the real fonts.
            File.Copy(noto, copy, true);
            OcrFontWindow modified = new(this, RequireJob(), record) { FontPaths = () => [copy] };
            modified.Show();
            await modified.Ready;
            await ClickOcrFontAsync(modified, modified.FindFontsButton);
            modified.Suggestions.SelectedIndex = 0;
            // Overwrites the ranked candidate with different bytes after the search and selection,
            // before it is used.
            File.Copy(malgun, copy, true);
            await ClickOcrFontAsync(modified, modified.UseFontButton);
            Check(modified.Prepared == null && !modified.ApplyButton.IsEnabled &&
                modified.Status.Text.Contains("changed since the search"),
                "A font changed after inspection cannot silently substitute for the ranked candidate");
            await ClickOcrFontAsync(modified, modified.ReviewButton);
            Check(modified.Prepared == null && modified.Status.Text.Contains("changed since the search"),
                "Changed candidate stays held through Review until a fresh choice");
            await CloseAsync(modified);

            started.Reset();
            resume.Reset();
            OcrFontWindow closing = new(this, RequireJob(), record) { FontPaths = BlockingFonts };
            closing.Show();
            await closing.Ready;
            Click(closing.FindFontsButton);
            if (!await Task.Run(() => started.Wait(TimeSpan.FromSeconds(30))))
                throw new Exception("Search did not start");
            // Closes while the scan is blocked, and only then releases it, so the search finishes
            // against a closed window.
            closing.Close();
            resume.Set();
            await closing.LastOperation;
            await CloseAsync(closing);
            // The fixture was reloaded at 142, so an unchanged job still has the original source
            // hash.
            Check(RequireJob().Sha256 == source.Sha256, "Closing during scan drains without changing the job");
            // On success, writes every passed check name with passed=true.
            File.WriteAllText(Path.Combine(evidence, "ocr-suggestions-ui-results.json"),
                JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks },
                    new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            // On failure, writes the checks that passed plus the exception text, then rethrows so
            // the caller still sees the failure.
            File.WriteAllText(Path.Combine(evidence, "ocr-suggestions-ui-results.json"),
                JsonSerializer.Serialize(new { passed = false, count = checks.Count, checks, error = ex.ToString() },
                    new JsonSerializerOptions { WriteIndented = true }));
            throw;
        }
    }

    /// <summary>
    /// Each document gets its own history from here, so Undo never crosses documents; retained
    /// snapshots are sized by the delegate below.
    /// </summary>
    private static UndoHistory<Snapshot> NewDocumentHistory() => new(
        30,
        // Count every retained byte: working document and optional
        // original/proof snapshots.
        s => s.Document.ByteLength + (s.Original?.ByteLength ?? 0) +
             (s.Proof?.Length ?? 0),
        536870912);

    /// <summary>
    /// Puts the tab strip and its action buttons into the panel holding ExperienceInput, only when
    /// that panel is a StackPanel; the tab selection handler is attached either way.
    /// </summary>
    private void InitializeOpenDocuments()
    {
        if (ExperienceInput.Parent is FrameworkElement information &&
            information.Parent is StackPanel informationPanel)
        {
            DockPanel stack = new() { Margin = new Thickness(0, 3, 0, 0) };
            WrapPanel actions = new();
            // The actions panel is added first and docked right, so documentTabs, the last child,
            // fills the remaining width.
            DockPanel.SetDock(actions, Dock.Right);
            stack.Children.Add(actions);
            stack.Children.Add(documentTabs);
            // Inserted at index 1 so the strip sits directly after the panel's first child.
            informationPanel.Children.Insert(1, stack);
            void Add(string label, Action action)
            {
                System.Windows.Controls.Button button = new()
                {
                    Content = $"{OfficeCopy.PrimarySymbol} {SharedDesktop.DesktopLanguage.Translate(label)}",
                    Margin = new Thickness(0, 0, 6, 4), MinHeight = 26,
                    Padding = new Thickness(8, 2, 8, 2), ToolTip = SharedDesktop.DesktopLanguage.Translate(label)
                };
                button.Click += (_, __) => action();
                actions.Children.Add(button);
            }
            Add("Add document…", () => OpenClick(this, new()));
            Add("Save workspace…", () => SaveWorkspaceClick(this, new()));
            Add("Open workspace…", () => OpenWorkspaceClick(this, new()));
            Add("Assemble open…", ShowDocumentAssembly);
            Add("Reports…", ShowWrittenReports);
        }
        // Ignores selection changes raised during a tab rebuild, events bubbling from nested
        // selectors, and reselection of the document that is already active.
        documentTabs.SelectionChanged += async (_, e) =>
        {
            if (updatingDocuments ||
                !ReferenceEquals(e.Source, documentTabs) ||
                documentTabs.SelectedItem is not System.Windows.Controls.TabItem item ||
                item.Tag is not Guid id || id == activeDocument)
                return;
            try { await SwitchDocumentAsync(id); }
            catch (Exception ex) { Error(ex.Message); UpdateDocumentTabs(); }
        };
    }

    /// <summary>
    /// Throws instead of returning false, so callers stop with a readable message. Owned windows of
    /// the listed types may stay open; any other visible owned window blocks switching.
    /// </summary>
    private void RequireDocumentSwitchable()
    {
        if (busy || draftSaving || closeFlowActive)
            throw new LayoutException("Wait for the current document operation before switching documents.");
        Window? owned = OwnedWindows.Cast<Window>().FirstOrDefault(w =>
            w.IsVisible && w is not ManualWindow && w is not PortraitDocumentWindow &&
            !ReferenceEquals(w, hotWindow) && !ReferenceEquals(w, bundleWindow) &&
            !ReferenceEquals(w, routingWindow) && w is not PasswordVaultWindow);
        if (owned != null)
            throw new LayoutException($"Finish or close '{owned.Title}' before switching documents so its edits remain attached to the correct PDF.");
        if (tapeDrafts.Length > 0)
            throw new LayoutException("Apply or clear the staged masking tape before switching documents.");
    }

    /// <summary>
    /// No-op without a job. If no slot matches activeDocument, for example the first load or after
    /// OpenAdditionalDocumentAsync cleared it, a new slot is created, added and made active.
    /// </summary>
    private void CaptureActiveDocument()
    {
        if (job == null)
            return;
        Snapshot state = Current();
        OpenDocumentSlot slot = documents
            .FirstOrDefault(d => d.Id == activeDocument)!;
        if (slot == null)
        {
            slot = new() { Name = Path.GetFileName(job.SourcePath), State = state, History = history };
            documents.Add(slot);
            activeDocument = slot.Id;
        }
        // Runs for new and existing slots alike, so the slot always mirrors the current name,
        // history and view fields.
        slot.Name = Path.GetFileName(job.SourcePath);
        slot.State = state;
        slot.History = history;
        slot.Committed = committed;
        slot.Previous = previous;
        slot.Side = sideIndex;
        slot.View = PreviewViewInput.SelectedIndex;
        slot.Rotation = viewRotation;
        slot.Zoom = zoom;
        slot.DraftId = draftId;
        slot.DraftHash = draftSavedHash;
        slot.Output = lastOutput;
    }

    /// <summary>
    /// Rebuilds all tabs from documents. updatingDocuments stays set while SelectedItem is
    /// assigned, so the selection handler does not start a switch.
    /// </summary>
    private void UpdateDocumentTabs()
    {
        if (documentTabs == null) return;
        updatingDocuments = true;
        try
        {
            documentTabs.Items.Clear();
            foreach (OpenDocumentSlot document in documents)
            {
                System.Windows.Controls.TabItem item = new()
                {
                    Header = document.Name,
                    Tag = document.Id,
                    ToolTip = $"{document.State.Document.Pages.Count} pages · independent layout and Undo"
                };
                documentTabs.Items.Add(item);
                if (document.Id == activeDocument) documentTabs.SelectedItem = item;
            }
        }
        finally { updatingDocuments = false; }
    }

    /// <summary>
    /// Skipped during a rebuild, so capturing state cannot re-enter the tab update already under
    /// way.
    /// </summary>
    private void SyncOpenDocument()
    {
        if (updatingDocuments) return;
        CaptureActiveDocument();
        UpdateDocumentTabs();
    }

    /// <summary>
    /// Captures the current document before the limit check, since the capture may add its slot;
    /// eight slots is the maximum.
    /// </summary>
    internal async Task OpenAdditionalDocumentAsync(string path)
    {
        RequireDocumentSwitchable();
        CaptureActiveDocument();
        if (documents.Count >= 8)
            throw new LayoutException("Eight documents are already open. Save and close one before adding another.");
        Guid? prior = activeDocument;
        // Detach the current document before Open… runs. A cancelled/failed
        // Open never turns the old document into a stale duplicate.
        activeDocument = null;
        // Resets every per-document field, so the new PDF starts with an empty history, no
        // commands or timeline, a new draft id and no rotation.
        history = NewDocumentHistory();
        committed = previous = null!;
        jobTimeline = null;
        commands = [];
        job = null;
        draftId = Guid.NewGuid().ToString("N");
        draftSavedHash = "";
        viewRotation = 0; ViewRotationTransform.Angle = 0;
        // Starts from the startup layout with sheet names, sheet edits and manual items cleared,
        // so none carry over from the previous document.
        ApplySettings((programPreferences.StartupLayout ?? new())
            with { SheetNames = null, SheetEdits = null, ManualItems = [] });
        await LoadPdfAsync(path);
        // A null job means the load failed or was cancelled. The status text is read before
        // switching back overwrites it. The prior document is restored without capturing, because
        // the detached blank state must not be saved into any slot.
        if (job == null)
        {
            string failure = StatusText.Text;
            if (prior is { } existing) await SwitchDocumentAsync(existing, captureCurrent: false);
            else CloseCurrentJob();
            throw new LayoutException("Document was not opened. " + failure);
        }
        CaptureActiveDocument();
        UpdateDocumentTabs();
    }

    /// <summary>
    /// captureCurrent is false when the current state is already captured or already gone, which
    /// also skips the switchability check.
    /// </summary>
    private async Task SwitchDocumentAsync(Guid id, bool captureCurrent = true)
    {
        if (captureCurrent)
        {
            RequireDocumentSwitchable();
            CaptureActiveDocument();
        }
        OpenDocumentSlot target = documents.FirstOrDefault(d => d.Id == id) ??
            throw new LayoutException("This open document is no longer available.");
        // Stops pending debounced work and measurement, so nothing scheduled for the old document
        // runs against the new one.
        debounce.Stop();
        ClearMeasurement();
        activeDocument = target.Id;
        history = target.History;
        previous = target.Previous;
        sideIndex = target.Side;
        viewRotation = target.Rotation;
        ViewRotationTransform.Angle = viewRotation;
        draftId = target.DraftId;
        draftSavedHash = target.DraftHash;
        lastOutput = target.Output;
        bool oldUpdating = updating;
        // Sets the view selector with updating raised, then puts the flag back to its old value
        // instead of clearing it.
        updating = true;
        PreviewViewInput.SelectedIndex = target.View;
        updating = oldUpdating;
        // Check results belong to the old document, so they are cleared and the user is asked to
        // run checks again.
        printReport = null; selectedCheck = null;
        checkFindings.Items.Clear(); checkDetail.Text = "";
        checkSummary.Text = "Run checks for this document.";
        await RestoreAsync(target.State);
        // Set again after RestoreAsync, so committed and previous hold the slot's values even if
        // the restore changes them; a slot without a committed state uses its restored state.
        committed = target.Committed ?? target.State;
        previous = target.Previous;
        SetZoom(target.Zoom);
        UpdateLayout();
        DrawGuides();
        UpdateHistory();
        OutputPathText.Text = lastOutput ?? "";
        OpenOutputButton.IsEnabled = LocateButton.IsEnabled = lastOutput != null;
        UpdateDocumentTabs();
        StatusText.Text = $"Active document: {target.Name} · its own pages, layout and Undo history.";
    }

    /// <summary>
    /// Removes the active slot and clears activeDocument, so a later capture cannot bring the
    /// closed document back.
    /// </summary>
    private void ForgetClosedDocument()
    {
        if (activeDocument is { } id)
            documents.RemoveAll(d => d.Id == id);
        activeDocument = null;
        UpdateDocumentTabs();
    }

    /// <summary>
    /// Shows the last remaining tab. There is nothing to capture, because the closed slot is
    /// already gone.
    /// </summary>
    private async Task CloseActiveDocumentAsync()
    {
        ForgetClosedDocument();
        CloseCurrentJob();
        if (documents.Count > 0)
            await SwitchDocumentAsync(documents[^1].Id, captureCurrent: false);
    }

    private void SaveWorkspaceClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (busy) throw new LayoutException("Wait for the current operation.");
            // Captured before the dialog opens, so the active slot is current even if the user
            // takes time there.
            CaptureActiveDocument();
            Microsoft.Win32.SaveFileDialog d = new()
            {
                Filter = "RenraVik workspace (*.renravikworkspace)|*.renravikworkspace",
                FileName = "RenraVik-workspace.renravikworkspace",
                InitialDirectory = PreferredOutputFolder
            };
            if (d.ShowDialog(this) == true) SaveWorkspace(d.FileName);
        }
        catch (Exception ex) { Error(ex.Message); }
    }

    /// <summary>
    /// Captures first, so the saved active document includes its latest edits.
    /// </summary>
    internal void SaveWorkspace(string path)
    {
        CaptureActiveDocument();
        if (documents.Count == 0) throw new LayoutException("Open a document first.");
        ProtectSource(path);
        WorkspaceDocument[] stored = documents.Select(d =>
        {
            Snapshot state = d.State;
            // Keeps the approved proof only when both its document hash and layout hash still
            // match the slot's state; a proof of an older state is saved as null.
            byte[]? approved = state.ProofWorking == state.Document.Sha256 &&
                state.ProofLayout == ProductionPackage.LayoutHash(state.Layout)
                ? state.Proof : null;
            return new WorkspaceDocument(
                d.Name, state.Document, state.Original, state.Layout,
                state.Commands, state.Details with { Checks = state.CheckSelection ?? state.Details.Checks },
                approved, state.Timeline);
        }).ToArray();
        // FindIndex returns -1 when no slot is active; Math.Max turns that into 0.
        int active = Math.Max(0, documents.FindIndex(d =>
            d.Id == activeDocument));
        WorkspacePackage.Save(path, stored, active, !ProductContext.IsOffice);
        StatusText.Text = $"Saved all {stored.Length} open documents, their layouts and retained job steps · {path}";
    }

    private async void OpenWorkspaceClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Microsoft.Win32.OpenFileDialog d = new()
            {
                Filter = "RenraVik workspace (*.renravikworkspace)|*.renravikworkspace"
            };
            if (d.ShowDialog(this) == true) await OpenWorkspaceAsync(d.FileName);
        }
        catch (Exception ex) { Error(ex.Message); }
    }

    /// <summary>
    /// Marks the window busy while the package is read in the background, so other operations wait.
    /// </summary>
    internal async Task OpenWorkspaceAsync(string path)
    {
        RequireDocumentSwitchable();
        CaptureActiveDocument();
        busy = true;
        WorkspaceContents contents;
        try
        {
            contents = await Task.Run(() => WorkspacePackage.Open(path, false));
        }
        finally { busy = false; }
        // Checked and captured again after the await, because the user could start work or change
        // documents while the read ran.
        RequireDocumentSwitchable();
        CaptureActiveDocument();
        // The limit counts current plus incoming documents, for example 6 open + 3 stored = 9,
        // which is refused before anything is added.
        if (documents.Count + contents.Documents.Length > 8)
            throw new LayoutException("Opening this workspace would exceed eight documents. Save and close some current documents first.");
        List<OpenDocumentSlot> restored = [];
        foreach (WorkspaceStoredDocument stored in contents.Documents)
        {
            OpenPackage p = stored.Package;
            // Each document's recipe assets go into their own new GUID folder under the production
            // store, so documents never share asset files.
            string assets = Path.Combine(productionStore.Root, "assets", Guid.NewGuid().ToString("N"));
            var recipe = ProductionPackage.MaterializeRecipeAssets(
                p, assets);
            SavedState s = p.Manifest.Job;
            // The proof hashes are computed from the loaded document and layout, so the proof
            // passes the match test in SaveWorkspace when it is saved again.
            Snapshot state = new(p.Working, s.Layout, recipe, p.Manifest.Details,
                p.Original, p.ApprovedProof,
                p.ApprovedProof == null ? "" : p.Working.Sha256,
                p.ApprovedProof == null ? "" :
                    ProductionPackage.LayoutHash(s.Layout),
                p.Manifest.Details.Checks, s.Timeline);
            restored.Add(new OpenDocumentSlot
            {
                Name = stored.Name, State = state, Committed = state,
                History = NewDocumentHistory()
            });
            // Adds the working PDF path and every recipe tool file that has a path to
            // protectedSources.
            protectedSources.Add(Path.GetFullPath(p.Working.SourcePath));
            foreach (ToolRequest tool in recipe.Where(s => s.File.Length > 0))
                protectedSources.Add(Path.GetFullPath(tool.File));
        }
        // Slots are added only after every document has been built, so an exception partway
        // through adds no tabs.
        documents.AddRange(restored);
        // Opens the package's active document; the current one was already captured at 456.
        await SwitchDocumentAsync(restored[contents.ActiveIndex].Id, captureCurrent: false);
    }
}
