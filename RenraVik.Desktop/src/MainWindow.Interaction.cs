/*
 * Provides the main window's tape-masking and measuring behaviour. Tape edits go through
 * tapeHistory, which stores the prior draft array before each change. Every edit then refreshes
 * the tape window and redraws the guides, and the drafts reach the PDF only when ApplyMaskingTapeAsync
 * replaces the job. The measuring code builds a ruler frame around PreviewScroll and keeps the two
 * endpoints in SheetSurface coordinates, where two units make one millimetre. Each endpoint is
 * tied to a key for the current document and view, so it is dropped when the view changes.
 * VerifyMeasurementAsync drives these same paths and writes a results file only when every check
 * passes.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RenraVik.Core;
using RenraVik.Pdf;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace RenraVik.App;

public partial class MainWindow
{
    /// <summary>
    /// SheetSurface units are halved to give millimetres. For endpoints (40,40) and (100,120) the
    /// vector is (60,80), its length is 100, and the result is 50. With no measurement the result
    /// is 0.
    /// </summary>
    internal double MeasuredDistance => measureStart is { } a && measureEnd is { } b ? (b - a).Length / 2 : 0;

    /// <summary>
    /// Undo is given the current drafts and returns the earlier set, which lets Redo return to it.
    /// The count guard makes the call a no-op when there is nothing to undo.
    /// </summary>
    internal void UndoTape()
    {
        if (tapeHistory.UndoCount > 0) { tapeDrafts = tapeHistory.Undo(tapeDrafts); tapeWindow?.UpdateDrafts(tapeDrafts); DrawGuides(); }
    }
    internal void RedoTape()
    {
        if (tapeHistory.RedoCount > 0) { tapeDrafts = tapeHistory.Redo(tapeDrafts); tapeWindow?.UpdateDrafts(tapeDrafts); DrawGuides(); }
    }
    internal void RecallTape()
    {
        // A missing remembered tape is reported in the tape window rather than pushing an empty
        // undo step.
        if (lastTape.Length == 0) { tapeWindow?.Message("Apply some tape first to remember its rectangles."); return; }
        // The history push comes before the drafts are replaced, so Undo brings back the pending
        // drafts that Recall overwrote.
        tapeHistory.Push("Recall tape", tapeDrafts);
        // Every remembered rectangle is moved onto the current page. Max(0, …) maps an empty
        // selection (-1) to the first page.
        tapeDrafts = lastTape.Select(t => t with { Page = Math.Max(0, PageList.SelectedIndex) }).ToArray();
        tapeWindow?.UpdateDrafts(tapeDrafts); DrawGuides();
    }
    internal void ClearTape()
    {
        // The history is pushed even when no drafts are pending, so clearing an empty list still
        // adds an undo step.
        tapeHistory.Push("Clear pending tape", tapeDrafts);
        tapeDrafts = [];
        tapeWindow?.UpdateDrafts(tapeDrafts);
        DrawGuides();
    }
    private void DrawTapeOverlays()
    {
        // Tape boxes are drawn only when the tape window is open and the source page, not the
        // imposed sheet, is shown.
        if (tapeWindow is null || !SourceView) return;
        // Page rectangles are doubled into SheetSurface units. The stroke is divided by zoom so it
        // stays about 1.5 screen pixels wide, and the 0.15 floor stops it growing without limit
        // when zoomed far out. The stroke still being dragged is dashed and more see-through than
        // finished drafts.
        void Box(PageRectangle rect, bool drawing)
        {
            Rectangle outline = new()
            {
                Width = rect.Width * 2, Height = rect.Height * 2,
                Fill = new SolidColorBrush(Color.FromArgb(drawing ? (byte)180 : (byte)235, 255, 255, 255)),
                Stroke = Brushes.Crimson,
                StrokeThickness = 1.5 / Math.Max(0.15, zoom),
                StrokeDashArray = drawing ? new DoubleCollection([4, 2]) : null
            };
            Canvas.SetLeft(outline, rect.X * 2); Canvas.SetTop(outline, rect.Y * 2); Guides.Children.Add(outline);
        }
        // Drafts for other pages stay in tapeDrafts but are not drawn.
        foreach (TapeDraft tape in tapeDrafts.Where(t => t.Page == PageList.SelectedIndex)) Box(tape.Rectangle, false);
        if (tapeStroke is not null) Box(tapeStroke, true);
    }

    /// <summary>
    /// Only the current page's drafts are masked, but they go onto every page in the range. For
    /// example, with range "1-3" and two drafts on the selected page, those two rectangles land on
    /// all three pages.
    /// </summary>
    internal async Task ApplyTapeAsync(string range)
    {
        PdfJob original = RequireJob();
        int[] pages = RenraVik.Core.PageRange.Parse(range, original.Pages.Count); int page = PageList.SelectedIndex;
        // The drafts are recorded in history before masking, so Undo afterwards gets back the
        // draft set that was applied.
        tapeHistory.Push($"Apply {tapeDrafts.Length} tape rectangles", tapeDrafts);
        PageRectangle[] rects = [.. tapeDrafts.Where(t => t.Page == page).Select(t => t.Rectangle)];
        // Each rectangle is one mask step over the range; the new job replaces the field, and the
        // preview reloads only if the shown page was masked.
        string masked = string.Join(",", pages.Select(p => p + 1));
        job = await Task.Run(() => rects.Aggregate(original, (current, r) => DocumentTools.Apply(current, new ToolRequest("mask", masked, r.X, r.Y, r.Width, r.Height))));
        if (pages.Contains(page)) await ShowSourceAsync();
        SetStatus($"Masked {pages.Length} page(s). Tape is included in preview and imposition.");
    }

    private void InitializeMeasurement()
    {
        // The toggles and the Clear button go beside the view selector only when its parent is a
        // Panel. Otherwise the buttons are skipped, but the rulers are still set up.
        if (PreviewViewInput.Parent is Panel previewHeader)
        {
            previewHeader.Children.Add(rulerToggle);
            previewHeader.Children.Add(measureToggle);
            Button clear = new() { Content = "Clear measure", Padding = new Thickness(6, 3, 6, 3) };
            clear.Click += (_, _) => ClearMeasurement();
            previewHeader.Children.Add(clear);
        }
        rulerToggle.ToolTip = "Millimetres from the displayed page/sheet's top-left corner. Rulers follow zoom, scrolling and view rotation.";
        measureToggle.ToolTip = "Drag between two points for an approximate PDF measurement. Shift constrains horizontally/vertically; Alt-drag pans. Esc clears. Overlays do not print.";
        // The frame is a 2×2 grid. A 25-pixel top row holds the horizontal ruler, a 32-pixel left
        // column holds the vertical ruler, the "mm" label sits in the corner cell, and the viewer
        // fills cell 1,1.
        rulerFrame = new Grid { Background = new SolidColorBrush(Color.FromRgb(240, 244, 247)) };
        Grid.SetRow(rulerFrame, 1);
        rulerFrame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });
        rulerFrame.RowDefinitions.Add(new RowDefinition());
        rulerFrame.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        rulerFrame.ColumnDefinitions.Add(new ColumnDefinition());
        // Preserve the named PreviewScroll for existing verifier/code. The
        // frame is inserted at its original Grid position; its scroll viewer
        // moves into the ruler-aware frame without being renamed.
        Grid previewGrid = (Grid)PreviewScroll.Parent;
        // A WPF element can have only one parent, so PreviewScroll must be removed before
        // rulerFrame can take it. Inserting the frame at the old index keeps its place in the
        // child order.
        int index = previewGrid.Children.IndexOf(PreviewScroll);
        previewGrid.Children.Remove(PreviewScroll);
        // After removal, place the existing XAML scroll viewer at 1,1.
        Grid.SetRow(PreviewScroll, 1); Grid.SetColumn(PreviewScroll, 1); rulerFrame.Children.Add(PreviewScroll);
        Grid.SetColumn(horizontalRuler, 1); rulerFrame.Children.Add(horizontalRuler);
        Grid.SetRow(verticalRuler, 1); rulerFrame.Children.Add(verticalRuler);
        rulerFrame.Children.Add(new TextBlock { Text = "mm", FontSize = 10, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        previewGrid.Children.Insert(index, rulerFrame);
        // The measure overlay is a child of SheetSurface, so it shares the sheet's zoom and
        // rotation.
        SheetSurface.Children.Add(measureOverlay);
        rulerToggle.Checked += (_, _) => SetRulersVisible(true);
        rulerToggle.Unchecked += (_, _) => SetRulersVisible(false);
        // Turning measuring on cancels any tape stroke in progress, so the two drags never run at
        // once.
        measureToggle.Checked += (_, _) => { CancelTapeStroke(); PreviewScroll.Cursor = Cursors.Cross; };
        // Turning measuring off ends a drag and its mouse capture but keeps the drawn measurement.
        measureToggle.Unchecked += (_, _) => { measuring = false; PreviewScroll.ReleaseMouseCapture(); PreviewScroll.Cursor = Cursors.Arrow; };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape && (measureStart is not null || measuring)) { ClearMeasurement(); e.Handled = true; } };
        // Layout and scroll events both fire whenever the sheet moves on screen, so the rulers
        // follow zoom, scrolling and rotation.
        PreviewScroll.LayoutUpdated += (_, _) => UpdateRulers();
        PreviewScroll.ScrollChanged += (_, _) => UpdateRulers();
        PreviewScroll.MouseLeave += (_, _) => horizontalRuler.Pointer = verticalRuler.Pointer = null;
    }
    private void SetRulersVisible(bool visible)
    {
        if (rulerFrame is null) return;
        // Collapsing the row and column to zero gives their space back to the viewer. UpdateLayout
        // then lays out again right away so the rulers track the new positions.
        rulerFrame.RowDefinitions[0].Height = new GridLength(visible ? 25 : 0);
        rulerFrame.ColumnDefinitions[0].Width = new GridLength(visible ? 32 : 0);
        horizontalRuler.Visibility = verticalRuler.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        UpdateLayout(); UpdateRulers();
    }
    private void UpdateRulers()
    {
        if (rulerFrame is null || !IsLoaded) return;
        try
        {
            // The four sheet corners are mapped into each ruler's coordinates, and the min and max
            // give the sheet's on-screen span under any rotation. At 90° or 270° the screen's
            // horizontal axis shows the sheet height, so width and height swap. The last argument
            // says whether there is a loaded preview to mark.
            Point[] sheetCorners = [new(0, 0), new(SheetSurface.Width, 0), new(0, SheetSurface.Height), new(SheetSurface.Width, SheetSurface.Height)];
            Point[] horizontal = [.. sheetCorners.Select(point => SheetSurface.TranslatePoint(point, horizontalRuler))];
            Point[] vertical = [.. sheetCorners.Select(point => SheetSurface.TranslatePoint(point, verticalRuler))];
            horizontalRuler.Track(horizontal.Min(p => p.X), horizontal.Max(p => p.X) - horizontal.Min(p => p.X),
                (viewRotation % 180 == 0 ? SheetSurface.Width : SheetSurface.Height) / 2, job is not null && PreviewImage.Source is not null);
            verticalRuler.Track(vertical.Min(p => p.Y), vertical.Max(p => p.Y) - vertical.Min(p => p.Y),
                (viewRotation % 180 == 0 ? SheetSurface.Height : SheetSurface.Width) / 2, job is not null && PreviewImage.Source is not null);
        }
        catch (InvalidOperationException)
        {
        }
    }
    private void ClearMeasurement()
    {
        measureStart = measureEnd = null; measuring = false;
        PreviewScroll.ReleaseMouseCapture(); measureOverlay.Children.Clear();
        PointerInfo.Text = "Drag to pan · Ctrl + wheel to zoom · Guides do not print";
    }
    /// <summary>
    /// The key combines the document hash with either the page index, or the sheet side plus the
    /// serialized imposition settings. A change in any of these makes DrawMeasurement drop the
    /// measurement. With no job the key is empty.
    /// </summary>
    private string MeasurementKey() => job is null ? "" : job.Sha256 + "/" +
        (SourceView ? "page/" + PageList.SelectedIndex : "sheet/" + sideIndex + "/" +
         (plan is null ? "" : JsonSerializer.Serialize(plan.Settings)));
    private Point ClampMeasurement(Point p) => new(Math.Clamp(p.X, 0, SheetSurface.Width), Math.Clamp(p.Y, 0, SheetSurface.Height));
    /// <summary>
    /// The return value tells the caller whether the press was taken for measuring. Alt, a busy
    /// state, no preview, or a press outside the sheet returns false, which leaves the press free
    /// for panning.
    /// </summary>
    private bool MeasureDown(MouseButtonEventArgs e)
    {
        if (measureToggle.IsChecked != true || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) || job is null || busy || PreviewImage.Source is null) return false;
        Point p = e.GetPosition(SheetSurface);
        if (p.X < 0 || p.Y < 0 || p.X > SheetSurface.Width || p.Y > SheetSurface.Height) return false;
        measurementPage = MeasurementKey();
        measureStart = measureEnd = p; measuring = true;
        // Capturing the mouse keeps move and release events coming when the drag leaves the
        // viewer.
        PreviewScroll.CaptureMouse(); PreviewScroll.Cursor = Cursors.Cross; e.Handled = true;
        DrawMeasurement(); return true;
    }
    private bool MeasureMove(MouseEventArgs e)
    {
        // The rulers' pointer marks update on every move, even when nothing is being measured.
        horizontalRuler.Pointer = e.GetPosition(horizontalRuler).X;
        verticalRuler.Pointer = e.GetPosition(verticalRuler).Y;
        if (!measuring || measureStart is not { } start) return false;
        Point end = ClampMeasurement(e.GetPosition(SheetSurface));
        // Shift snaps to the dominant axis, and ties go horizontal. For example, start (10,10) and
        // pointer (50,20) give |40| ≥ |10|, so the end becomes (50,10).
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            end = Math.Abs(end.X - start.X) >= Math.Abs(end.Y - start.Y) ? new(end.X, start.Y) : new(start.X, end.Y);
        measureEnd = end; e.Handled = true; DrawMeasurement(); return true;
    }
    private bool MeasureUp(MouseButtonEventArgs e)
    {
        // The release runs MeasureMove first so the last pointer position becomes the endpoint.
        if (!measuring) return false; MeasureMove(e); measuring = false; PreviewScroll.ReleaseMouseCapture(); e.Handled = true; return true;
    }
    /// <summary>
    /// Takes points in PreviewScroll coordinates, maps them onto the sheet and clamps them. No drag
    /// state or mouse capture is involved.
    /// </summary>
    internal void SetMeasurementFromViewport(Point start, Point finish)
    {
        measurementPage = MeasurementKey();
        measureStart = ClampMeasurement(PreviewScroll.TranslatePoint(start, SheetSurface));
        measureEnd = ClampMeasurement(PreviewScroll.TranslatePoint(finish, SheetSurface)); DrawMeasurement();
    }
    private void DrawMeasurement()
    {
        // When the key has changed, the clear nulls both endpoints. The key is then renewed and
        // the method returns at the null check without drawing.
        if (measurementPage != MeasurementKey()) ClearMeasurement();
        measurementPage = MeasurementKey(); measureOverlay.Children.Clear();
        UpdateRulers();
        if (measureStart is not { } a || measureEnd is not { } b) return;
        // Sizes are divided by zoom so the line, the 8-pixel dots and the caption keep the same
        // screen size. The 0.03 floor limits growth at tiny zoom.
        double scale = Math.Max(0.03, zoom);
        // Measure readout is screen metadata, never PDF content.
        measureOverlay.Children.Add(new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = Brushes.DeepPink, StrokeThickness = 2 / scale });
        // Each dot is offset by half its size so it is centred on its endpoint.
        foreach (Point p in (Point[])[a, b]) { Ellipse e = new() { Width = 8 / scale, Height = 8 / scale, Stroke = Brushes.White, Fill = Brushes.DeepPink, StrokeThickness = 1 / scale }; Canvas.SetLeft(e, p.X - 4 / scale); Canvas.SetTop(e, p.Y - 4 / scale); measureOverlay.Children.Add(e); }
        string caption = $"≈ {MeasuredDistance:0.0} mm  ·  W {Math.Abs(b.X - a.X) / 2:0.0}  H {Math.Abs(b.Y - a.Y) / 2:0.0} mm";
        TextBlock label = new()
        {
            Text = caption,
            FontSize = 12,
            Foreground = Brushes.Black,
            Background = Brushes.LightYellow,
            Padding = new Thickness(5, 3, 5, 3),
            // With the preview rotated R°, counter-rotate the caption so 'face'
            // up text is readable. Also compensate for the canvas zoom.
            LayoutTransform = new TransformGroup { Children = new TransformCollection { new ScaleTransform(1 / scale, 1 / scale), new RotateTransform(-viewRotation) } }
        };
        // The caption sits at the top-left of the measured box, 30 screen pixels above it, and is
        // clamped so it does not go past the sheet's top or left edge.
        Canvas.SetLeft(label, Math.Max(0, Math.Min(a.X, b.X)));
        Canvas.SetTop(label, Math.Max(0, Math.Min(a.Y, b.Y) - 30 / scale));
        measureOverlay.Children.Add(label);
        PointerInfo.Text = caption + " · PDF dimensions · Shift: constrain · Alt: pan · Esc: clear";
    }
    internal async Task VerifyMeasurementAsync(string output)
    {
        Directory.CreateDirectory(output); List<string> checks = [];
        // The first failed check throws, so the results file is written only when all checks pass,
        // and "passed" equals the number of checks.
        void Check(bool ok, string text) { if (!ok) throw new Exception(text); checks.Add(text); }
        string source = Path.Combine(output, "measure-source.pdf");
        // The sample has three pages, each 100 by 150.
        File.WriteAllBytes(source, DocumentTools.Sample(3, 100, 150, source).SourceBytes());
        ExperienceInput.SelectedIndex = 2; await LoadPdfAsync(source); PreviewViewInput.SelectedIndex = 1; await ShowSourceAsync();
        // The hash and undo count are saved here so later checks can show that measuring changes
        // neither.
        PdfJob original = RequireJob(); int undo = history.UndoCount;
        measureToggle.IsChecked = true;
        foreach (int rotation in (int[])[0, 90, 180, 270])
        {
            viewRotation = rotation; ViewRotationTransform.Angle = rotation;
            // Eight rotation and zoom combinations are tried. The delays let layout and scrolling
            // settle before points are mapped.
            foreach (double zoomValue in new[] { .35, 1.5 })
            {
                SetZoom(zoomValue);
                await Task.Delay(60);
                PreviewScroll.ScrollToHorizontalOffset(20); PreviewScroll.ScrollToVerticalOffset(25);
                await Task.Delay(60);
                Point a = SheetSurface.TranslatePoint(new(40, 40), PreviewScroll), b = SheetSurface.TranslatePoint(new(100, 120), PreviewScroll);
                SetMeasurementFromViewport(a, b);
                // Sheet points (40,40) and (100,120) are 100 units apart, which is 50 mm. The
                // rulers must show 2 × zoom pixels per millimetre.
                Check(Math.Abs(MeasuredDistance - 50) < .00001, $"50 mm distance survives view rotation {rotation} and zoom {zoomValue}");
                Check(Math.Abs(horizontalRuler.PixelsPerMm - zoomValue * 2) < .0001 && Math.Abs(verticalRuler.PixelsPerMm - zoomValue * 2) < .0001, $"Both ruler scales match physical millimetres at rotation {rotation} and zoom {zoomValue}");
            }
        }
        Check(RequireJob().Sha256 == original.Sha256 && history.UndoCount == undo, "Measurement and rotation do not change PDF bytes or create Undo steps");
        rulerToggle.IsChecked = false; await Task.Delay(60);
        // ActualHeight and ActualWidth are read after a delay, so they show the laid-out sizes.
        Check(rulerFrame!.RowDefinitions[0].ActualHeight == 0 && rulerFrame.ColumnDefinitions[0].ActualWidth == 0, "Hide rulers returns their space to the viewer");
        rulerToggle.IsChecked = true; await Task.Delay(60);
        Check(rulerFrame.RowDefinitions[0].ActualHeight == 25 && rulerFrame.ColumnDefinitions[0].ActualWidth == 32, "Show rulers restores both axes");
        viewRotation = 0; ViewRotationTransform.Angle = 0; FitClick(this, new()); await Task.Delay(60);
        SetMeasurementFromViewport(SheetSurface.TranslatePoint(new(40, 40), PreviewScroll), SheetSurface.TranslatePoint(new(100, 120), PreviewScroll));
        await CaptureWorkshopAsync((FrameworkElement)Content, Path.Combine(output, "source-rulers-measure.png"));
        // Changing the page changes MeasurementKey, so the next draw drops the measurement.
        PageList.SelectedIndex = 1; await ShowSourceAsync();
        Check(MeasuredDistance == 0 && measureOverlay.Children.Count == 0, "Changing source page clears its temporary measurement");
        PreviewViewInput.SelectedIndex = 0; await ShowSideAsync(); FitClick(this, new()); await Task.Delay(60);
        // The default sample is 100 mm. Measure its top edge on the imposed
        // sheet so the secondary view uses the same drag/readout machinery.
        SetMeasurementFromViewport(SheetSurface.TranslatePoint(new(40, 40), PreviewScroll), SheetSurface.TranslatePoint(new(140, 40), PreviewScroll));
        // On the imposed sheet, a horizontal span of 100 units gives 50 mm.
        Check(Math.Abs(MeasuredDistance - 50) < .00001, "Renravik view measures its actual output geometry");
        Check(Math.Abs(horizontalRuler.PixelsPerMm - zoom * 2) < .0001, "Renravik ruler follows the imposed sheet scale");
        await CaptureWorkshopAsync((FrameworkElement)Content, Path.Combine(output, "sheet-rulers-measure.png"));
        ClearMeasurement();
        Check(MeasuredDistance == 0 && measureOverlay.Children.Count == 0, "Clear removes endpoints and readout without altering the PDF");
        Check(RequireJob().Sha256 == original.Sha256 && history.UndoCount == undo, "Final source and Undo history remain unchanged");
        File.WriteAllText(Path.Combine(output, "measurement-ui-results.json"), JsonSerializer.Serialize(new { passed = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
