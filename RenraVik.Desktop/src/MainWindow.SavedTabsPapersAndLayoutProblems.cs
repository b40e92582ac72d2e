/*
 * Implements the main window's handling of multiple open documents, paper choice and
 * layout-problem display. Saved jobs and production packages are each restored into a snapshot,
 * added as a tab slot with its own history, and then activated by switching to it. A headless
 * verification routine drives the same tab, undo, cover-and-body assembly and workspace code and
 * writes its passed checks to JSON. Paper lists and box-overlay toggles are built in code, and
 * layout exceptions become an error panel with fix buttons and a highlighted field. Changing the
 * preview view swaps between source and sheet display and refits the view.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json;
using RenraVik.Core;
using RenraVik.Pdf;
namespace RenraVik.App;
using Control = System.Windows.Controls.Control;

public partial class MainWindow : Window
{
    internal async Task OpenSavedDocumentTabAsync(string path)
    {
        // The switch guard and the capture of the current tab's state both run before any reading,
        // so a refused open leaves the active document as it was.
        RequireDocumentSwitchable();
        CaptureActiveDocument();
        // At most eight documents may be open; the ninth open is refused with a message instead of
        // replacing a tab.
        if (documents.Count >= 8)
            throw new LayoutException("Close one document before opening another saved job.");
        Snapshot restored;
        if (Path.GetExtension(path).Equals(".renravikpack", StringComparison.OrdinalIgnoreCase))
        {
            // Opening runs on a worker thread, and the UI thread is free while it awaits, so other
            // tab commands can run in the meantime.
            var opened = await Task.Run(() => ProductionPackage.Open(path, false));
            // A new "N"-format GUID gives each opened package its own folder under the store's
            // assets directory. Reopening the same package therefore never writes over assets
            // another tab is using.
            var assetFolder = Path.Combine(productionStore.Root, "assets", Guid.NewGuid().ToString("N"));
            var commands = ProductionPackage.MaterializeRecipeAssets(opened, assetFolder);
            var savedJob = opened.Manifest.Job;
            // The proof hash and layout hash are filled only when the package holds an approved
            // proof. Without one, both stay empty strings alongside the null proof.
            restored = new(opened.Working, savedJob.Layout, commands, opened.Manifest.Details,
                opened.Original, opened.ApprovedProof, opened.ApprovedProof == null ? "" : opened.Working.Sha256,
                opened.ApprovedProof == null ? "" : ProductionPackage.LayoutHash(savedJob.Layout), opened.Manifest.Details.Checks,
                savedJob.Timeline);
        }
        else
        {
            // A plain saved job carries no package details, so an all-null details record and no
            // approved proof are used. Its original is the timeline's original when one exists, or
            // else the job itself, and check options come from the current UI.
            var opened = await Task.Run(() => SavedJob.Open(path, false));
            restored = new(opened.Job, opened.State.Layout, opened.State.Commands,
                new("", "", "", "", null, null, null, null, null), opened.State.Timeline?.Original ?? opened.Job,
                null, "", "", ReadCheckOptions(), opened.State.Timeline);
        }
        // The package open may have taken time.
        RequireDocumentSwitchable();
        // Capturing again stores any edits made to the active tab while the open was awaited.
        CaptureActiveDocument();
        if (documents.Count >= 8)
            throw new LayoutException("Close one document before opening another saved job.");
        // Paths are normalised with GetFullPath before being recorded, so the same file reached
        // through a relative or differently written path gives the same entry. Only commands with
        // a non-empty File contribute.
        protectedSources.Add(Path.GetFullPath(restored.Document.SourcePath));
        foreach (var source in restored.Commands.Where(source => source.File.Length > 0))
            protectedSources.Add(Path.GetFullPath(source.File));
        // State and Committed start as the same snapshot, and the history is new, so the new tab
        // begins with nothing to undo.
        var slot = new OpenDocumentSlot
        {
            Name = Path.GetFileName(restored.Document.SourcePath),
            State = restored,
            Committed = restored,
            History = NewDocumentHistory()
        };
        documents.Add(slot);
        // The slot is already in the list, so switching to its Id can find it and make the
        // restored snapshot the active document.
        await SwitchDocumentAsync(slot.Id, false);
    }

    // Off-screen/headless proof. This exercises the same per-tab state objects,
    // undo history and opening method as the visible tab strip.
    internal async Task VerifyOpenDocumentsAsync(string output)
    {
        // Check throws with the check's name on the first failure, so the remaining checks never
        // run; passing names are kept for the results file.
        Directory.CreateDirectory(output); var checks = new List<string>();
        void Check(bool ok, string name) { if (!ok) throw new Exception(name); checks.Add(name); }
        // CheckFails counts as passed only when the action throws, whatever the exception type. If
        // the action returns normally, the check fails.
        void CheckFails(Action action, string name) { try { action(); } catch (Exception) { checks.Add(name); return; } throw new Exception(name); }
        var body = Path.Combine(output, "body.pdf"); var cover = Path.Combine(output, "cover.pdf");
        // The body is eight pages and the cover two pages of twice the body's width, matching the
        // "two cover spreads plus eight body pages" check below.
        File.WriteAllBytes(body, DocumentTools.Sample(8, 100, 150, body).SourceBytes());
        File.WriteAllBytes(cover, DocumentTools.Sample(2, 200, 150, cover).SourceBytes());
        ExperienceInput.SelectedIndex = 2; await OpenAdditionalDocumentAsync(body); var bodyId = activeDocument!.Value;
        var bodyOriginal = RequireJob(); await ApplyToolAsync(new("rotate", "1", 90, 0, 0, 0)); var bodyChanged = RequireJob();
        // bodyUndo is read again after the sheet-width change and preview refresh, so it includes
        // that layout step as well as the rotation.
        var bodyUndo = history.UndoCount; ApplySettings(ReadSettings() with { SheetWidth = 430 }); await RefreshPreviewAsync(); bodyUndo = history.UndoCount;
        await OpenAdditionalDocumentAsync(cover); var coverId = activeDocument!.Value; var coverOriginal = RequireJob();
        Check(documents.Count == 2 && documentTabs.Items.Count == 2, "Opening another PDF retains both documents in visible tabs");
        Check(history.UndoCount == 0, "The new document begins with independent Undo history");
        await ApplyToolAsync(new("rotate", "2", 180, 0, 0, 0)); var coverChanged = RequireJob(); var coverUndo = history.UndoCount;
        await SwitchDocumentAsync(bodyId, true);
        Check(RequireJob().Sha256 == bodyChanged.Sha256 && ReadSettings().SheetWidth == 430, "Switching restores that document's edited PDF and layout");
        Check(history.UndoCount == bodyUndo, "Switching restores that document's own Undo history");
        // In the body tab, the first undo reverts the 430 sheet width; the rotation is still
        // applied until the second body undo further down.
        await RestoreAsync(history.Undo(committed));
        Check(ReadSettings().SheetWidth != 430, "Undo in the body tab changes only its own layout");
        await SwitchDocumentAsync(coverId, true);
        Check(RequireJob().Sha256 == coverChanged.Sha256 && history.UndoCount == coverUndo, "Body Undo leaves cover artwork and history intact");
        await RestoreAsync(history.Undo(committed));
        Check(RequireJob().Sha256 == coverOriginal.Sha256, "Cover Undo restores its independent original");
        await SwitchDocumentAsync(bodyId, true);
        // This second body undo removes the rotation, which should bring the working PDF back to
        // bodyOriginal's hash.
        await RestoreAsync(history.Undo(committed));
        Check(RequireJob().Sha256 == bodyOriginal.Sha256, "Body Undo restores its original independently");
        var assembled = CoverBodyAssembly.Prepare(coverOriginal, bodyOriginal, CoverInputKind.SingleSpreads, false, false);
        // Two spreads give four cover pages, and 4 + 8 body pages = 12, so no body blanks are
        // needed.
        Check(assembled.Document.Pages.Count == 12 && assembled.AddedBodyBlanks == 0, "Two cover spreads plus eight body pages produce a twelve-page booklet");
        Check(assembled.PageMap[0].Contains("leaf 2") && assembled.PageMap[1].Contains("leaf 3") && assembled.PageMap[^2].Contains("leaf 4") && assembled.PageMap[^1].Contains("leaf 1"), "Left-to-right outside/inside spreads map to correct reading-order cover leaves");
        var pageLabels = PageNames.Read(assembled.Document);
        Check(pageLabels[0] == "Front cover" && pageLabels[1] == "Inside front cover" && pageLabels[^2] == "Inside back cover" && pageLabels[^1] == "Back cover", "Assembled cover roles are real PDF page labels");
        var rightBinding = CoverBodyAssembly.Prepare(coverOriginal, bodyOriginal, CoverInputKind.SingleSpreads, false, true);
        Check(rightBinding.PageMap[0].Contains("leaf 1") && rightBinding.PageMap[^1].Contains("leaf 2"), "Right-to-left binding reverses the cover-spread role mapping");
        var shortBody = DocumentTools.Apply(bodyOriginal, new("extract", "1..6", 0, 0, 0, 0));
        // A six-page body gives 4 + 6 = 10 pages, so assembly without padding must refuse. The
        // padded call below adds 2 blanks to reach 12.
        CheckFails(() => CoverBodyAssembly.Prepare(coverOriginal, shortBody, CoverInputKind.SingleSpreads, false, false), "Incomplete body signatures explain required blanks before changing content");
        var padded = CoverBodyAssembly.Prepare(coverOriginal, shortBody, CoverInputKind.SingleSpreads, true, false);
        // The padding blanks sit just before the inside back cover, which is why the
        // third-from-last entry is checked.
        Check(padded.AddedBodyBlanks == 2 && padded.PageMap[^3].StartsWith("Added body blank"), "Explicit body padding inserts blanks before the inside back cover");
        // Only the first cover page is kept and passed as outside-only, so both inside-cover
        // positions must be blank.
        var outsideOnly = CoverBodyAssembly.Prepare(DocumentTools.Apply(coverOriginal, new("extract", "1", 0, 0, 0, 0)), bodyOriginal, CoverInputKind.OutsideOnly, false, false);
        Check(outsideOnly.PageMap[1].Contains("blank inside") && outsideOnly.PageMap[^2].Contains("blank inside"), "An explicitly chosen outside-only cover has blank inside covers");
        var spine = DocumentTools.Sample(2, 210, 150, "spine.pdf");
        // The spine sample is 210 wide instead of twice the 100-wide body page, and this mismatch
        // must be refused as a two-page spread.
        CheckFails(() => CoverBodyAssembly.Prepare(spine, bodyOriginal, CoverInputKind.TwoPageSpread, false, false), "Spined or mismatched cover spreads require the appropriate separate cover workflow");
        await OpenAssembledDocumentAsync(assembled);
        // The assembled document opens as a third tab in booklet fold-and-saddle mode, leaving the
        // cover and body tabs open.
        Check(documents.Count == 3 && RequireJob().Sha256 == assembled.Document.Sha256 && ReadSettings().Mode == LayoutMode.Booklet, "Assembly opens in its own booklet tab while retaining both originals");
        var assembledId = activeDocument!.Value;
        File.WriteAllBytes(Path.Combine(output, "assembled-reading.pdf"), assembled.Document.SourceBytes());
        File.WriteAllBytes(Path.Combine(output, "assembled-imposed.pdf"), imposed!);
        var workspace = Path.Combine(output, "booklet.renravikworkspace");
        SaveWorkspace(workspace);
        var workspaceContents = WorkspacePackage.Open(workspace, true);
        // ActiveIndex is zero-based, so 2 is the assembled booklet, which was opened last and is
        // still active.
        Check(workspaceContents.Documents.Length == 3 && workspaceContents.ActiveIndex == 2, "Workspace archive retains all three documents and the active tab");
        // Package hashes are compared in tab order against the live tab snapshots, so both order
        // and content must match.
        Check(workspaceContents.Documents.Select(document => document.Package.Working.Sha256)
            .SequenceEqual(documents.Select(document => document.State.Document.Sha256)), "Workspace verifies the exact working PDF bytes for every document");
        Check(workspaceContents.Documents[0].Package.Manifest.Job.Timeline != null, "Workspace retains editable job-step history inside each document package");
        var corrupt = Path.Combine(output, "corrupt.renravikworkspace");
        File.Copy(workspace, corrupt);
        // The first document entry is replaced by a single zero byte. Opening the workspace with
        // verification must then throw.
        using (var archive = System.IO.Compression.ZipFile.Open(corrupt, System.IO.Compression.ZipArchiveMode.Update))
        {
            archive.GetEntry("document-1.renravikpack")!.Delete();
            using var replacement = archive.CreateEntry("document-1.renravikpack").Open(); replacement.WriteByte(0);
        }
        CheckFails(() => WorkspacePackage.Open(corrupt, true), "Changed workspace document data fails archive verification");
        var closeChoices = new CloseChoiceWindow(this, true, DocumentName.Text, 0, documents.Count);
        Check(closeChoices.ExitButton.Content!.ToString()!.Contains("all documents"), "Exit offers to save every open document in one workspace");
        closeChoices.Close();
        var assemblyWindow = new CoverAssemblyWindow(this, documents.Select(document => new OpenDocumentChoice(document.Id, document.Name, document.State.Document)).ToArray(), bodyId);
        assemblyWindow.Show(); await CaptureWorkshopAsync((FrameworkElement)assemblyWindow.Content, Path.Combine(output, "cover-body-setup.png")); assemblyWindow.Close();
        await CaptureWorkshopAsync((FrameworkElement)Content, Path.Combine(output, "multiple-document-tabs.png"));
        // This closes the active assembled tab; the check then expects two tabs left, a different
        // active tab and a loaded job.
        await CloseActiveDocumentAsync();
        Check(documents.Count == 2 && activeDocument != assembledId && job != null, "Closing one document leaves the other open tabs usable");
        while (documents.Count > 0) await CloseActiveDocumentAsync();
        Check(job == null && documentTabs.Items.Count == 0, "Closing the final document clears the viewer and tabs");
        await OpenWorkspaceAsync(workspace);
        Check(documents.Count == 3 && RequireJob().Sha256 == assembled.Document.Sha256, "Reopening the workspace restores all documents and its selected booklet");
        // Every edit happened in memory, so the original cover and body files must still hold the
        // bytes they were written with.
        Check(File.ReadAllBytes(body).SequenceEqual(bodyOriginal.SourceBytes()) && File.ReadAllBytes(cover).SequenceEqual(coverOriginal.SourceBytes()), "Original cover and body disk files are unchanged");
        File.WriteAllText(Path.Combine(output, "open-documents-ui-results.json"), JsonSerializer.Serialize(new { passed = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
        // The reorder checks run last, in their own subfolder of the output directory.
        await VerifyAssemblyReorderAsync(Path.Combine(output, "assembly-reorder"));
    }

    /// <summary>
    /// The null-conditional makes this false while the selector does not exist yet, unless
    /// ProductContext.IsOffice is set, which forces source view whatever the selector holds.
    /// </summary>
    bool SourceView => ProductContext.IsOffice || PreviewViewInput?.SelectedIndex == 1;

    void InitializePageWorkspace()
    {
        // Each box kind gets one coloured checkbox, and both Checked and Unchecked redraw the
        // guides. The boxChecks map is what the All and Hide buttons iterate.
        foreach (var (kind, (label, brush)) in BoxColours)
        {
            var describe = kind switch
            {
                PageBoxKind.Media => "Purple: the full physical page.",
                PageBoxKind.Crop => "Blue: the area normally displayed by a PDF viewer.",
                PageBoxKind.Bleed => "Green: the intended finished size after cutting.",
                PageBoxKind.Trim => "Red: the boundary for artwork extending beyond trim.",
                _ => "Amber: the boundary of the meaningful artwork."
            };
            var check = new CheckBox
            {
                Content = label,
                Foreground = (Brush)new BrushConverter().ConvertFromString(brush)!,
                FontWeight = FontWeights.SemiBold,
                Margin = new(0, 5, 12, 3),
                IsChecked = false,
                ToolTip = $"{describe} Dashed lines mean the PDF default is used. This overlay never prints or changes the PDF boxes."
            };
            MouseMenus.ColouredLabel(check, check.Foreground);
            boxChecks[kind] = check;
            BoxToggles.Children.Add(check);
            check.Checked += (_, _) => DrawGuides();
            check.Unchecked += (_, _) => DrawGuides();
        }
        // Setting each checkbox raises its own Checked event, so showing all boxes redraws the
        // guides once per box that was unchecked.
        Button show = new() { Content = "All boxes", Padding = new(5, 2, 5, 2), ToolTip = "Show all five PDF boundaries, including PDF default values." }; show.Click += (_, _) => { foreach (var check in boxChecks.Values) check.IsChecked = true; }; BoxToggles.Children.Add(show);
        Button hide = new() { Content = "Hide boxes", Padding = new(5, 2, 5, 2) }; hide.Click += (_, _) => { foreach (var check in boxChecks.Values) check.IsChecked = false; }; BoxToggles.Children.Add(hide);
    }

    void RefreshPapers()
    {
        if (PaperInput == null) return;
        // The previous value of updating is saved and restored at the end, not simply cleared, so
        // a call made inside another update leaves that update's suppression in place.
        var blocked = updating; updating = true; bool beginner = workshopReady && ExperienceInput.SelectedIndex == 0;
        // The typed width and height are read before the list is rebuilt. Text that does not parse
        // falls back to the stored sheet size, so a selection can still be matched.
        double width = double.TryParse(WidthInput.Text, out var parsedWidth) ? parsedWidth : extras.SheetWidth;
        double height = double.TryParse(HeightInput.Text, out var parsedHeight) ? parsedHeight : extras.SheetHeight;
        PaperInput.Items.Clear();
        foreach (var (paper, d) in PaperPolicy.Available(beginner))
            PaperInput.Items.Add(new ComboBoxItem { Content = $"{paper} · {d.Width:0.#} × {d.Height:0.#} mm", Tag = paper, ToolTip = paper is "SRA5" or "SRA6" or "SRA7" ? "Smaller nominal cut-sheet size. Confirm your stock dimensions; Custom accepts exact measurements." : "Physical sheet dimensions in millimetres." });
        // Custom is always added last, with the range shown depending on the beginner or standard
        // mode.
        PaperInput.Items.Add(new ComboBoxItem { Content = beginner ? "Custom · 50–450 mm" : "Custom · 20–2,000 mm", Tag = "Custom" });
        SelectPaper(width, height);
        PaperPolicyText.Text = beginner ? "Beginner: A3–A7, SRA3–SRA7 and Letter. Standard unlocks larger paper." : "A0–A7, SRA0–SRA7, Letter and custom sizes. SRA5–SRA7 are nominal cut sizes; match your stock.";
        updating = blocked;
    }

    void SelectCustomPaper() => PaperInput.SelectedItem = PaperInput.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Tag?.ToString() ?? "") == "Custom");

    void SelectPaper(double width, double height)
    {
        // Custom is selected first and stays selected when no listed paper matches the dimensions.
        SelectCustomPaper();
        foreach (var item in PaperInput.Items.OfType<ComboBoxItem>())
            if (Imposer.Papers.TryGetValue(item.Tag?.ToString() ?? "", out var size) && Math.Abs(Math.Min(width, height) - size.Width) < .02 && Math.Abs(Math.Max(width, height) - size.Height) < .02) { PaperInput.SelectedItem = item; return; }
    }

    /// <summary>
    /// ClearValue drops the local border colour, so the control returns to its styled border
    /// instead of a fixed colour.
    /// </summary>
    void ClearProblemHighlight() { highlightedProblem?.ClearValue(BorderBrushProperty); highlightedProblem = null; }

    void PresentLayoutProblem(Exception ex)
    {
        LayoutSettings? settings = null;
        // Settings that fail to read with a LayoutException leave settings null for the diagnosis.
        // Any other exception type escapes this method.
        try { settings = ReadSettings(); } catch (LayoutException) { }
        var problem = LayoutDiagnostics.Explain(job?.Pages ?? Array.Empty<SourcePage>(), settings, ex.Message);
        lastLayoutProblem = problem;
        // A "Beginner paper" message overrides the diagnosed title and advice with text pointing
        // to Standard mode.
        LayoutErrorTitle.Text = ex.Message.Contains("Beginner paper") ? "This paper size needs Standard mode" : problem.Title;
        LayoutErrorCause.Text = problem.Cause; LayoutErrorAdvice.Text = ex.Message.Contains("Beginner paper") ? "Choose A3–A7 or a custom size from 50 to 450 mm. Switch to Standard to keep these dimensions and unlock A0–A2 and larger custom sheets." : problem.Advice;
        LayoutFixButtons.Children.Clear();
        ClearProblemHighlight();
        Button primary = new() { Content = "Auto Fix / Auto Size…", Padding = new(8, 4, 8, 4), Margin = new(0, 2, 8, 2), ToolTip = "Preview complete proposals at 100%, preserving marks and showing every linked change." };
        primary.Click += SizePapers;
        LayoutFixButtons.Children.Add(primary);
        // Take runs before Where, so only the first three fixes are considered, and any of them
        // requiring work-area, available paper or Custom are then dropped. That can leave fewer
        // than three buttons.
        foreach (var fix in problem.Fixes.Take(3).Where(f => !f.Requires.Contains("work-area", StringComparison.OrdinalIgnoreCase) && !f.Requires.Contains("available paper", StringComparison.OrdinalIgnoreCase) && !f.Requires.Contains("Custom", StringComparison.OrdinalIgnoreCase)))
        {
            Button button = new() { Content = fix.Label, Padding = new(8, 4, 8, 4), Margin = new(0, 2, 8, 2), ToolTip = fix.Explanation + (string.IsNullOrEmpty(fix.Requires) ? "" : " Requires: " + fix.Requires) };
            // A fix that throws calls this method again, which clears and rebuilds the whole panel
            // for the new error.
            button.Click += (_, _) => { try { ApplyLayoutFix(fix); } catch (Exception another) { PresentLayoutProblem(another); } };
            LayoutFixButtons.Children.Add(button);
        }
        if (ex.Message.Contains("Beginner paper"))
        {
            Button upgrade = new() { Content = "Switch to Standard", Padding = new(8, 4, 8, 4), Margin = new(0, 2, 8, 2), ToolTip = "Keeps the entered paper dimensions and unlocks the full paper range." };
            // Index 1 is the Standard level this button names. updating is held true while the
            // stored sheet size is written back in invariant "0.#" form (320.04 becomes "320"),
            // and the papers, settings and preview are refreshed only after it is released.
            upgrade.Click += (_, _) => { ExperienceInput.SelectedIndex = 1; updating=true; WidthInput.Text=extras.SheetWidth.ToString("0.#", CultureInfo.InvariantCulture); HeightInput.Text=extras.SheetHeight.ToString("0.#", CultureInfo.InvariantCulture); updating=false; RefreshPapers(); ApplySettings(ReadSettings()); _=RefreshPreviewAsync(); };
            LayoutFixButtons.Children.Add(upgrade);
        }
        // A manual-pages layout with no items offers to place the currently selected source page.
        if (settings is { Mode: LayoutMode.Manual, ManualItems.Length: 0 })
        {
            Button addPage = new() { Content = "Add selected page", Padding = new(8, 4, 8, 4), Margin = new(0, 2, 8, 2), ToolTip = "Places the selected source page on this sheet." };
            addPage.Click += (_, _) => AddManual(sideIndex);
            LayoutFixButtons.Children.Add(addPage);
        }
        if (committed != null)
        {
            Button restore = new() { Content = "Restore last valid layout", Padding = new(8, 4, 8, 4), Margin = new(0, 2, 8, 2), ToolTip = "Keeps the current PDF and restores the last working layout settings." };
            // Restoring the committed snapshot keeps the current PDF.
            restore.Click += (_, _) => _ = RestoreAsync(committed);
            LayoutFixButtons.Children.Add(restore);
        }
        string? fieldName = problem.Field;
        if (string.IsNullOrEmpty(fieldName))
        {
            // When the diagnosis names no field, the message text picks one, checked in this
            // order. "width" and "height" match in any case, but the margin and gutter phrases
            // must be lower case.
            if (ex.Message.Contains("width", StringComparison.OrdinalIgnoreCase)) fieldName = nameof(WidthInput);
            else if (ex.Message.Contains("height", StringComparison.OrdinalIgnoreCase)) fieldName = nameof(HeightInput);
            else if (ex.Message.Contains("left margin")) fieldName = nameof(LeftInput);
            else if (ex.Message.Contains("right margin")) fieldName = nameof(RightInput);
            else if (ex.Message.Contains("gutter")) fieldName = nameof(GutterXInput);
        }
        // FindName resolves the field's XAML name. Only a Control gets the red border, and it is
        // remembered so the next ClearProblemHighlight removes it.
        if (!string.IsNullOrEmpty(fieldName) && FindName(fieldName) is FrameworkElement input)
        {
            if (input is Control control) { highlightedProblem = control; control.BorderBrush = Brushes.Firebrick; }
            Button show = new() { Content = "Show the setting", Padding = new(8, 4, 8, 4), Margin = new(0, 2, 8, 2), ToolTip = "Scrolls to the field that needs attention." };
            show.Click += (_, _) => { input.BringIntoView(); input.Focus(); if (input is TextBox text) text.SelectAll(); else if (input is ComboBox combo) combo.IsDropDownOpen = true; };
            LayoutFixButtons.Children.Add(show);
        }
        // In source view the panel stays hidden, but lastLayoutProblem is kept so switching back
        // to sheet view can show it.
        EmptyMessage.Visibility = Visibility.Collapsed; LayoutErrorPanel.Visibility = SourceView ? Visibility.Collapsed : Visibility.Visible;
        if (!SourceView)
        {
            PreviewTitle.Text = "Layout requires a correction"; SheetDetails.Text = "Choose a suggested fix below or edit the highlighted setting.";
            // Both navigation buttons are disabled until a layout fits again.
            NavigationText.Text = "Preview and export resume when the layout fits."; PreviousButton.IsEnabled = NextButton.IsEnabled = false; BoxLegendText.Text = "";
        }
        UpdateMonitor(); Error(problem.Cause);
    }

    async void PreviewViewChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Changes made while updating, or before the workshop is ready, are ignored so that
        // filling the selector in code triggers no redraw.
        if (!workshopReady || updating) return;
        // Both counters advance on every switch, so any value captured before this point no longer
        // equals the current one.
        sourceViewRevision++; renderRevision++;
        if (SourceView) { LayoutErrorPanel.Visibility = Visibility.Collapsed; await ShowSourceAsync(); }
        else
        {
            // Forgetting the source key means a later return to source view does not treat the
            // earlier image as already on screen.
            sourceOnScreenKey = null;
            // Sheet view needs both a plan and a preview document to navigate. Without them, a
            // stored layout problem is shown again instead.
            if (plan != null && previewDocument != null) await ShowSideAsync();
            else if (lastLayoutProblem != null) LayoutErrorPanel.Visibility = Visibility.Visible;
        }
        // UpdateLayout forces WPF's measure and arrange passes right away, so fitting uses the
        // sizes of the view just shown.
        UpdateLayout(); FitClick(this, new());
    }
}
