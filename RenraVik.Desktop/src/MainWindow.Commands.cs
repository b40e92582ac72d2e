/*
 * The main window's own commands that its partials call but no file held: status and error
 * reporting, zoom and side navigation, the preview mouse (measure, manual drag, tape, pan), paper
 * and orientation choice, the open/export/output buttons, accepting reviewed documents, the task
 * guide, manuals and the studio menu.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
    /// <summary>
    /// Error and SetStatus write the same StatusText. SetStatus must reset the colour, or a normal
    /// message would stay red after an error.
    /// </summary>
    internal void Error(string message) { StatusText.Foreground = Brushes.Firebrick; StatusText.Text = message; }
    void SetStatus(string message) { StatusText.Foreground = new SolidColorBrush(Color.FromRgb(23, 48, 71)); StatusText.Text = message; }
    internal LayoutSettings CurrentLayout() => ReadSettings();
    /// <summary>
    /// While busy, Open is disabled and the AppStarting cursor shows; a null cursor returns to the
    /// inherited one.
    /// </summary>
    void UpdateBusyControls() { OpenButton.IsEnabled = !busy; Cursor = busy ? Cursors.AppStarting : null; }

    void SetZoom(double value)
    {
        // Zoom is limited to 5 %–1600 %; for example 14 × 1.25 = 17.5 is held at 16. Guides are
        // redrawn because they depend on the scale.
        zoom = Math.Clamp(value, 0.05, 16); ZoomTransform.ScaleX = ZoomTransform.ScaleY = zoom;
        ZoomText.Text = $"{zoom:0%}"; DrawGuides();
    }
    void ZoomInClick(object sender, RoutedEventArgs e) => SetZoom(zoom * 1.25);
    void ZoomOutClick(object sender, RoutedEventArgs e) => SetZoom(zoom / 1.25);
    /// <summary>Fits the displayed page or side, turned by the view rotation, into the viewport.</summary>
    void FitClick(object sender, RoutedEventArgs e)
    {
        // At 90° or 270° the width and height swap, so the turned page is what gets fitted.
        double width = SheetSurface.Width, height = SheetSurface.Height;
        if (viewRotation % 180 != 0) (width, height) = (height, width);
        // This skips when the surface is empty or the viewport is not measured yet. It keeps 40
        // units of margin. Example: surface 500×1000 in a 1040×840 viewport gives min(2, 0.8) =
        // 0.8.
        if (width > 0 && height > 0 && PreviewScroll.ViewportWidth > 0)
            SetZoom(Math.Min((PreviewScroll.ViewportWidth - 40) / width, (PreviewScroll.ViewportHeight - 40) / height));
    }
    void PreviousClick(object sender, RoutedEventArgs e) => Step(-1);
    void NextClick(object sender, RoutedEventArgs e) => Step(1);
    async void Step(int by)
    {
        try
        {
            // In source view, changing PageList.SelectedIndex raises PageSelectionChanged, which
            // draws the page. In the imposed view the side index is clamped and drawn here. Being
            // async void, failures must be caught here and shown.
            if (SourceView) { if (job is not null) PageList.SelectedIndex = Math.Clamp(PageList.SelectedIndex + by, 0, job.Pages.Count - 1); }
            else if (plan is not null) { sideIndex = Math.Clamp(sideIndex + by, 0, plan.Sheets.Count - 1); await ShowSideAsync(); }
        }
        catch (Exception ex) { Error(ex.Message); }
    }
    /// <summary>Shows side sideIndex of the imposed preview at two units per millimetre.</summary>
    internal async Task ShowSideAsync()
    {
        if (plan is not { } layout || previewDocument is not { } document || SourceView) return;
        // Each call takes a new revision number. After the await, a result is dropped if a newer
        // call started, the plan was replaced, or the view switched to source. This stops a slow
        // earlier render from overwriting a later one.
        int rev = ++renderRevision; int side = sideIndex = Math.Clamp(sideIndex, 0, layout.Sheets.Count - 1);
        var bitmap = await RenderAsync(document, side, 2400, 16_000_000);
        if (rev != renderRevision || !ReferenceEquals(layout, plan) || SourceView) return;
        // The surface uses two units per millimetre, so a 210 mm sheet is 420 units wide.
        SheetSurface.Width = layout.Settings.SheetWidth * 2; SheetSurface.Height = layout.Settings.SheetHeight * 2;
        PreviewImage.Source = bitmap; EmptyMessage.Visibility = Visibility.Collapsed;
        PreviewTitle.Text = SheetTitle(layout, side);
        SheetDetails.Text = $"{layout.Settings.SheetWidth:0.##} × {layout.Settings.SheetHeight:0.##} mm";
        NavigationText.Text = $"Side {side + 1} / {layout.Sheets.Count}";
        // At the first or last side only one direction stays enabled. With 4 sides, side 0
        // disables Previous and side 3 disables Next.
        PreviousButton.IsEnabled = side > 0; NextButton.IsEnabled = side < layout.Sheets.Count - 1;
        UpdateMainNavigator(); DrawGuides();
    }
    void UpdateMainNavigator()
    {
        // The count is pages in source view, sheets in the imposed view, and 0 without a job or
        // plan. The position is 1-based, and a missing selection (-1) shows as 1.
        int count = job is null ? 0 : SourceView ? job.Pages.Count : plan?.Sheets.Count ?? 0;
        mainNavigator.IsEnabled = count > 0;
        if (count > 0) mainNavigator.SetRange(count, (SourceView ? Math.Max(0, PageList.SelectedIndex) : sideIndex) + 1);
    }
    async void PageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The updating flag suppresses reactions to changes made by code. Outside source view, a
        // page selection goes to Schedule instead of being drawn here.
        if (updating || job is null) return;
        try { if (SourceView) { UpdateMainNavigator(); await ShowSourceAsync(); } else Schedule(); }
        catch (Exception ex) { Error(ex.Message); }
    }
    /// <summary>Layout changes that depend on the mode: manual panel, booklet copies, folding.</summary>
    void SetModeAvailability(int mode)
    {
        // The mode arrives as an int and is compared with the enum value, so only Manual shows the
        // manual panel.
        ManualPanel.Visibility = mode == (int)LayoutMode.Manual ? Visibility.Visible : Visibility.Collapsed;
        UpdateProductionAvailability(); UpdateFoldingAvailability();
    }
    void PaperChanged(object sender, SelectionChangedEventArgs e)
    {
        // Entries without a string tag, or with a tag missing from Imposer.Papers, leave the size
        // fields untouched.
        if (updating || (PaperInput.SelectedItem as ComboBoxItem)?.Tag is not string paper || !Imposer.Papers.TryGetValue(paper, out var size)) return;
        bool landscape = OrientationInput.SelectedIndex == 1; updating = true;
        // Landscape puts the longer edge in width and portrait the shorter. Example: 210×297 in
        // landscape becomes 297 × 210. Setting updating around both writes lets handlers that
        // check it ignore them, so one Schedule follows.
        WidthInput.Text = (landscape ? Math.Max(size.Width, size.Height) : Math.Min(size.Width, size.Height)).ToString("0.###");
        HeightInput.Text = (landscape ? Math.Min(size.Width, size.Height) : Math.Max(size.Width, size.Height)).ToString("0.###");
        updating = false; Schedule();
    }
    void OrientationChanged(object sender, SelectionChangedEventArgs e)
    {
        // This returns when a field does not parse or the size already matches the orientation.
        // Example: 210 wide, 297 high with landscape selected gives 210 > 297 false against true,
        // so the fields swap to 297 × 210.
        if (updating || !double.TryParse(WidthInput.Text, out double width) || !double.TryParse(HeightInput.Text, out double height) || width > height == (OrientationInput.SelectedIndex == 1)) return;
        updating = true; (WidthInput.Text, HeightInput.Text) = (HeightInput.Text, WidthInput.Text); updating = false; Schedule();
    }

    // The preview mouse: measuring and manual dragging take the press first, then masking tape on
    // the source page; any other press pans. Alt always pans.
    void PreviewPointerDown(object sender, MouseButtonEventArgs e)
    {
        // This walks up from the pressed element and leaves presses on a scroll bar to the bar
        // itself. The walk stops at non-visual nodes, which VisualTreeHelper.GetParent does not
        // accept.
        for (var node = e.OriginalSource as DependencyObject; node is not null; node = node is Visual ? VisualTreeHelper.GetParent(node) : null) if (node is ScrollBar) return;
        if (MeasureDown(e) || ManualDown(e)) return;
        // Tape drawing needs the tape window, source view, a job, no busy work and no Alt key. The
        // start is kept in surface coordinates, and capturing the mouse keeps move and release
        // events coming when the pointer leaves the preview.
        if (tapeWindow is not null && SourceView && job is not null && !busy && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        { tapeStart = e.GetPosition(SheetSurface); tapePage = Math.Max(0, PageList.SelectedIndex); PreviewScroll.CaptureMouse(); e.Handled = true; return; }
        // Panning starts from the pointer position in the viewer and the scroll offsets at the
        // press.
        panStart = e.GetPosition(PreviewScroll); panX = PreviewScroll.HorizontalOffset; panY = PreviewScroll.VerticalOffset;
        PreviewScroll.CaptureMouse(); PreviewScroll.Cursor = Cursors.SizeAll;
    }
    void PreviewPointerMove(object sender, MouseEventArgs e)
    {
        if (MeasureMove(e) || ManualMove(e)) return;
        UpdatePointer(e);
        if (tapeStart is { } start)
        {
            Point end = e.GetPosition(SheetSurface);
            // Min and max let a drag in any direction work, and each corner is clamped to the
            // surface before halving into millimetres. Example: start (100,50), end (40,250) gives
            // the rectangle (20, 25, 30, 100).
            double x1 = Math.Clamp(Math.Min(start.X, end.X), 0, SheetSurface.Width), y1 = Math.Clamp(Math.Min(start.Y, end.Y), 0, SheetSurface.Height);
            double x2 = Math.Clamp(Math.Max(start.X, end.X), 0, SheetSurface.Width), y2 = Math.Clamp(Math.Max(start.Y, end.Y), 0, SheetSurface.Height);
            tapeStroke = new PageRectangle(x1 / 2, y1 / 2, (x2 - x1) / 2, (y2 - y1) / 2); tapeWindow?.ShowStroke(tapeStroke); DrawGuides();
        }
        else if (panStart is { } pan && e.LeftButton == MouseButtonState.Pressed)
        { Point p = e.GetPosition(PreviewScroll); PreviewScroll.ScrollToHorizontalOffset(panX - (p.X - pan.X)); PreviewScroll.ScrollToVerticalOffset(panY - (p.Y - pan.Y)); }
    }
    void PreviewPointerUp(object sender, MouseButtonEventArgs e)
    {
        if (MeasureUp(e) || ManualUp(e)) return;
        if (tapeStart is not null)
        {
            // Strokes under half a millimetre on either edge are treated as a click.
            if (tapeStroke is { Width: > .5, Height: > .5 } stroke) StageTape(tapePage, stroke);
            // The stroke state and mouse capture are cleared whether or not the stroke was staged;
            // a 0.4 mm wide stroke is dropped here.
            CancelTapeStroke(); DrawGuides(); e.Handled = true; return;
        }
        if (panStart is null) return;
        // The cursor goes back to the cross only while the measure toggle is on.
        panStart = null; PreviewScroll.ReleaseMouseCapture(); PreviewScroll.Cursor = measureToggle.IsChecked == true ? Cursors.Cross : Cursors.Arrow;
    }
    void PreviewWheel(object sender, MouseWheelEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        // Without Ctrl the event stays unhandled, so the viewer scrolls as usual. The wheel steps
        // by 10 %, finer than the 25 % of the buttons.
        SetZoom(e.Delta > 0 ? zoom * 1.1 : zoom / 1.1); e.Handled = true;
    }
    void CancelTapeStroke() { tapeStart = null; tapeStroke = null!; PreviewScroll.ReleaseMouseCapture(); }
    internal void StageTape(int page, PageRectangle rectangle)
    {
        // The current list is pushed before the new one is built. The collection expression makes
        // a new collection, so the saved list is not changed and undo can restore it.
        tapeHistory.Push("Draw tape", tapeDrafts);
        tapeDrafts = [.. tapeDrafts, new TapeDraft(page, rectangle)];
        tapeWindow?.UpdateDrafts(tapeDrafts); DrawGuides();
    }
    /// <summary>Pending tape belongs to the document it was drawn on; another document drops it.</summary>
    void CheckTapeDocument()
    {
        // Drafts are tied to the document's SHA-256. A different hash drops the drafts, the undo
        // history and any stroke in progress.
        if (job is null || tapeDocumentSha == job.Sha256) return;
        tapeDocumentSha = job.Sha256; tapeDrafts = []; tapeHistory.Clear(); CancelTapeStroke(); tapeWindow?.UpdateDrafts(tapeDrafts);
    }
    internal void OpenMaskingTape()
    {
        var document = RequireJob();
        // Only one tape window exists; a second request brings it to the front.
        if (tapeWindow is { } open) { open.Activate(); return; }
        tapeDocumentSha = document.Sha256; PreviewViewInput.SelectedIndex = 1;
        tapeWindow = new MaskingWindow(this);
        // On close the field is cleared so the next request opens a fresh window, and any
        // half-drawn stroke is cancelled.
        tapeWindow.Closed += (_, _) => { tapeWindow = null; CancelTapeStroke(); DrawGuides(); };
        tapeWindow.UpdateDrafts(tapeDrafts); tapeWindow.Show(); DrawGuides();
    }

    async void OpenClick(object sender, RoutedEventArgs e)
    {
        // The first filter entry lists every accepted extension; the second shows PDF files only.
        var dialog = new OpenFileDialog { Filter = "Supported documents|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.docx;*.doc;*.rtf;*.odt;*.xlsx;*.xls;*.ods;*.pptx;*.ppt;*.odp;*.renravikimport|PDF|*.pdf" };
        if (dialog.ShowDialog(this) != true) return;
        try { await LoadPdfAsync(dialog.FileName); } catch (Exception ex) { Error(ex.Message); }
    }
    void ExportClick(object sender, RoutedEventArgs e) { try { ShowExportWindow(); } catch (Exception ex) { Error(ex.Message); } }
    void AutoFitClick(object sender, RoutedEventArgs e)
    {
        // The auto-fitted settings are applied only if AutoFit returns without throwing.
        try { ApplySettings(Imposer.AutoFit(RequireJob().Pages, ReadSettings())); Schedule(); } catch (Exception ex) { Error(ex.Message); }
    }
    void SizePapers(object sender, RoutedEventArgs e) => ShowAutoSize();
    void InfoClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var document = RequireJob();
            SharedDesktop.LocalizedDialogs.Show(this, $"{Path.GetFileName(document.SourcePath)}\n{document.Pages.Count} pages · {(document.MixedSizes ? "mixed sizes" : "consistent media size")}\nSHA-256 {document.Sha256}\n{commands.Length} recorded editing commands",
                "Document information", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { Error(ex.Message); }
    }
    void CompletedExport(string path)
    {
        // The open and locate buttons stay disabled until the first export gives them a path.
        lastOutput = path; OutputPathText.Text = path; OpenOutputButton.IsEnabled = LocateButton.IsEnabled = true;
        SetStatus("Saved · " + path);
    }
    void OpenOutputClick(object sender, RoutedEventArgs e)
    { try { if (lastOutput is not null) Process.Start(new ProcessStartInfo(lastOutput) { UseShellExecute = true }); } catch (Exception ex) { Error(ex.Message); } }
    /// <summary>
    /// Explorer's /select switch with the quoted path opens the folder with the file selected.
    /// </summary>
    void LocateClick(object sender, RoutedEventArgs e)
    { try { if (lastOutput is not null) Process.Start("explorer.exe", $"/select,\"{lastOutput}\""); } catch (Exception ex) { Error(ex.Message); } }

    /// <summary>
    /// Replaces the job with a reviewed result of source, which must still be the open document.
    /// sheetLayout replaces the form's layout; applySettings checks that layout against the result
    /// before anything changes. One history step named name records the steps.
    /// </summary>
    internal async Task AcceptReviewedDocumentAsync(PdfJob source, PdfJob result, string name, ToolRequest[] steps, bool applySettings = true, LayoutSettings? sheetLayout = null)
    {
        // Both refusals happen before any state changes. The hash check refuses a result reviewed
        // from a document that is no longer open.
        if (busy) throw new LayoutException("Wait for the current document operation to finish.");
        if (RequireJob().Sha256 != source.Sha256) throw new LayoutException("The PDF changed after this review. Prepare and review it again.");
        var settings = sheetLayout ?? ReadSettings();
        // The selected page is clamped into the result: page 7 of a 5-page result becomes 4.
        settings = settings with { SelectedPage = Math.Clamp(settings.SelectedPage, 0, result.Pages.Count - 1) };
        // Imposer.Create is called only for its check: a layout that cannot impose the result
        // throws here, before the job is touched. Office skips this check.
        if (applySettings && !ProductContext.IsOffice) Imposer.Create(result.Pages, settings);
        busy = true; debounce.Stop();
        // Steps are appended to the recorded commands under one change name. The finally block
        // clears busy even when display fails.
        try { commands = [.. commands, .. steps]; changeName = name; job = result; ApplySettings(settings); await DisplayJobAsync(); }
        finally { busy = false; }
    }
    /// <summary>
    /// ApplyFlatteningCandidateAsync under its callers' argument order: a candidate reviewed from
    /// the open job (source) replaces it as one step; one reviewed from an external original
    /// becomes a new job whose one conversion step keeps the raw original.
    /// </summary>
    internal Task AcceptFlatteningAsync(FlatteningCandidate candidate, PdfJob? source = null) => ApplyFlatteningCandidateAsync(source, candidate);
    /// <summary>Opens a PDF; a password-protected one is opened with the owner password the operator types.</summary>
    async Task<PdfJob> OpenWithPasswordAsync(string path)
    {
        // Only a LayoutException mentioning "password-protected" leads to the prompt; any other
        // failure propagates unchanged.
        try { return await Task.Run(() => PdfJob.Open(path)); }
        catch (LayoutException error) when (error.Message.Contains("password-protected"))
        {
            var password = new PasswordBox { Margin = new Thickness(12) };
            var ask = new Window { Owner = this, Title = "Owner password · " + Path.GetFileName(path), Width = 380, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, Content = password };
            // Enter confirms the dialog. Closing it any other way rethrows the original error, and
            // a wrong password fails in OpenProtected.
            password.KeyDown += (_, e) => { if (e.Key == Key.Enter) ask.DialogResult = true; };
            if (ask.ShowDialog() != true) throw;
            return await Task.Run(() => PdfJob.OpenProtected(path, password.Password));
        }
    }
    internal static byte[] ScanPng(ScanPixels pixels)
    {
        var encoder = new PngBitmapEncoder();
        // Pixels are 32-bit BGRA at 96 DPI with a stride of width × 4; a 100-pixel row is 400
        // bytes.
        encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(pixels.Width, pixels.Height, 96, 96, PixelFormats.Bgra32, null, pixels.Bgra, pixels.Width * 4)));
        using var stream = new MemoryStream(); encoder.Save(stream); return stream.ToArray();
    }

    void SelectFinding(object sender, SelectionChangedEventArgs e)
    {
        // A selection without a PrintCheck tag clears both the chosen check and its detail text.
        selectedCheck = (checkFindings.SelectedItem as ListBoxItem)?.Tag as PrintCheck;
        checkDetail.Text = selectedCheck?.Detail ?? ""; DrawGuides();
    }
    /// <summary>A suggested layout fix is applied only when the open document can be imposed with it.</summary>
    void ApplyLayoutFix(LayoutFix fix) { Imposer.Create(RequireJob().Pages, fix.Settings); ApplySettings(fix.Settings); Schedule(); }
    static bool SameTool(ToolSpec tool, ToolRequest request) => tool.Id == request.Kind;
    /// <summary>A repair tool opened from a finding takes the bleed the checks require.</summary>
    FieldSpec BindCheckField(ToolSpec spec, FieldSpec field) => spec.Id == "repairbleed" && field.Key == "A" ? field with { Value = requiredBleed.Text } : field;
    void EditBoxes()
    {
        try
        {
            // RequireJob throws when no document is open. With a check selected, each field passes
            // through WithSelectedCheckRange before the modal tool opens.
            RequireJob(); var spec = ToolCatalog.All.First(t => t.Id == "pageboxes");
            new ToolWindow(this, selectedCheck is null ? spec : spec with { Fields = spec.Fields.Select(WithSelectedCheckRange).ToArray() }).ShowDialog();
        }
        catch (Exception ex) { Error(ex.Message); }
    }
    async Task SaveCheckReportAsync()
    {
        try
        {
            // A report is saved only if it was made from the open document's hash; a stale report
            // is refused.
            var report = printReport is { } r && r.SourceSha256 == RequireJob().Sha256 ? r : throw new LayoutException("Run checks on the current PDF first.");
            var dialog = new SaveFileDialog { Filter = "Check report (*.json)|*.json", FileName = "RenraVik-check-report.json" };
            if (dialog.ShowDialog(this) != true) return;
            ProtectSource(dialog.FileName);
            await File.WriteAllTextAsync(dialog.FileName, System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            SetStatus("Check report saved · " + dialog.FileName);
        }
        catch (Exception ex) { Error(ex.Message); }
    }
    /// <summary>
    /// Closing either tool window reruns the print checks; the sender is asserted to be non-null.
    /// </summary>
    void CheckToolClosed(object? sender, EventArgs e) => OnRerunPrintChecks(sender!, e);
    void WhiteOverprintRepairClosed(object? sender, EventArgs e) => OnRerunPrintChecks(sender!, e);

    /// <summary>
    /// The guide window is closed before the command runs, so any dialog the command opens is not
    /// behind it.
    /// </summary>
    void TaskGuideOpenPdf(Window window) { window.Close(); OpenClick(this, new RoutedEventArgs()); }
    void TaskGuideOpenJob(Window window) { window.Close(); OpenJobClick(this, new RoutedEventArgs()); }
    void TaskGuideOpenSample(Window window) { window.Close(); SampleClick(this, new RoutedEventArgs()); }
    /// <summary>The task guide's list is its "TaskList"; GuidedTaskDetail draws the selected task.</summary>
    void ShowGuidedTaskDetail(StackPanel detail, GuidedTask task)
    {
        var window = Window.GetWindow(detail);
        // The list is looked up by its logical name "TaskList" in the guide window.
        new GuidedTaskDetail { owner = this, window = window, detail = detail, list = (ListBox)LogicalTreeHelper.FindLogicalNode(window, "TaskList") }.ShowSelected(this, null!);
    }

    void InitializeManuals()
    {
        var manualsItem = new MenuItem { Header = "_Manuals", Foreground = Brushes.White, ToolTip = "F1" };
        manualsItem.Click += HelpClick; DocumentationMenu.Items.Add(manualsItem);
    }
    internal ManualWindow OpenManual(string id)
    {
        // One manual window is created on demand. Its Closed handler clears the field so a later
        // call builds a new one, and Activate brings it to the front.
        if (manuals is null) { manuals = new ManualWindow(this); manuals.Closed += (_, _) => manuals = null; manuals.Show(); }
        manuals.Navigate(id); manuals.Activate(); return manuals;
    }
    /// <summary>The studio screens and their guide, in the documentation menu.</summary>
    void InitializeStudio()
    {
        var studio = new MenuItem { Header = "_Studio", Foreground = Brushes.White }; DocumentationMenu.Items.Add(studio);
        // Each studio entry shows failures in the status line instead of letting them escape the
        // menu. Items are black because the top-level menu text is white.
        void Add(string title, Action open) => MouseMenus.Action(studio, title, () => { try { open(); } catch (Exception ex) { Error(ex.Message); } }).Foreground = Brushes.Black;
        Add("OCR search…", OpenOcrSearch);
        Add("Forms capture…", OpenForms);
        Add("Document comparison…", OpenDocumentComparison);
        Add("Coverage audit…", OpenCoverageAudit);
        Add("PDF quality…", () => OpenPdfQuality(false));
        Add("PDF integrity…", () => OpenPdfQuality(true));
        Add("Receipts…", OpenReceipts);
        Add("Scan batch…", OpenScanBatch);
        Add("PDF toolbox…", OpenPdfToolbox);
        Add("Indexed bundles…", OpenIndexedBundle);
        Add("Screenshot guide…", OpenScreenshotGuide);
        Add("Stamp batch…", OpenStampBatch);
        Add("Images and contact sheets…", () => CreateImageWorkshopWindow(this).Show());
        Add("Automatic booklet maker…", () => CreateBookletMakerWindow(this).Show());
        Add("Business card multi-up…", () => CreateBusinessCardWindow(this).Show());
        Add("Imposition proof…", () => CreateImpositionProofWindow().Show());
        // Grouped storage uses the first running grouped session; with none running, the
        // LayoutException is shown as an error.
        Add("Grouped storage · retire and restore deliveries…", () => ShowGroupedRetentionWindow((bundleSessions.FirstOrDefault(s => s.Running) ?? throw new LayoutException("Start a grouped workflow first.")).Queue));
        Add("Production, studio & delivery guide", () => SharedDesktop.LocalizedDialogs.Show(this, StudioHelp, "Studio"));
    }
}

/// <summary>Wording the document strip shares: the marker in front of its action captions.</summary>
internal static class OfficeCopy
{
    /// <summary>
    /// A compile-time constant, so each caller embeds its value.
    /// </summary>
    internal const string PrimarySymbol = "▸";
}
