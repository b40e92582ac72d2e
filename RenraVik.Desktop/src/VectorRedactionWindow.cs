/*
 * Runs the vector redaction workflow for one PDF job. It inspects the source for text blocks off
 * the UI thread, then collects fixed millimetre fields per page and builds an audited recipient
 * document. Save and apply stay disabled until every rebuilt page preview has actually been
 * displayed and both acknowledgement boxes are checked. The flags working, rendering, closing and
 * applied gate every action, and a generation counter together with the identity of Prepared stops
 * stale previews from being published. Any edit to fields, inputs or loss acceptance goes through
 * Invalidate, which drops the prepared copy and all review progress. The expected order is
 * OnLoaded starting InspectAsync, then adding fields, PrepareAsync, paging through previews,
 * acknowledging, and finally SaveRecipient or ApplyAsync.
 */
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenraVik.App;

sealed partial class VectorRedactionWindow : Window
{
    private readonly MainWindow host;
    private readonly PdfJob original;
    internal TextBox XInput { get; }
    internal TextBox YInput { get; }
    internal TextBox WidthInput { get; }
    internal TextBox HeightInput { get; }
    private readonly Image beforeImage;
    private readonly Image afterImage;
    private readonly TextBlock status;
    private readonly TextBlock dimensions;
    private readonly ListBox blocks;
    private readonly ListBox selections;
    private readonly List<VectorRedactionField> fields;
    /// <summary>
    /// Zero-based indexes of pages whose recipient preview was shown for the current Prepared. It
    /// is cleared whenever Prepared is replaced or discarded.
    /// </summary>
    private readonly HashSet<int> reviewedPages = new();
    private readonly Button prepare;
    private readonly Button apply;
    private readonly Button save;
    private readonly CheckBox losses;
    private readonly CheckBox reviewed;
    internal PageNavigator Navigator { get; }
    internal VectorRedactionInspection? Inspection { get; private set; }
    internal VectorRedactionPrepared? Prepared { get; private set; }
    /// <summary>
    /// Latest inspection or preparation task, so callers can await its completion.
    /// </summary>
    internal Task Ready { get; private set; } = Task.CompletedTask;
    internal Task LastRender { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Last error message. While it is non-null, save and apply stay disabled; only Invalidate and
    /// PrepareAsync reset it.
    /// </summary>
    internal string? Failure { get; private set; }
    internal bool HasPreviews => beforeImage.Source != null && afterImage.Source != null;
    internal string Status => status.Text;
    internal CheckBox LossAcknowledgement => losses;
    internal CheckBox ReviewAcknowledgement => reviewed;
    internal Button ApplyButton => apply;
    internal int FieldCount => fields.Count;
    internal int ReviewedPageCount => reviewedPages.Count;
    /// <summary>
    /// working covers inspect, prepare and apply; rendering marks an active RenderAsync loop;
    /// closing is set once a close is requested; allowClose lets the delayed second Close through;
    /// applied is permanent and freezes editing.
    /// </summary>
    bool working, rendering, closing, allowClose, applied;
    /// <summary>
    /// Bumped by Invalidate so a render that started before an edit notices the change and does not
    /// publish.
    /// </summary>
    long generation;

    static TextBlock Text() => new() { TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 5, 0, 5) };

    static TextBox Input(string value) => new() { Text = value, MinWidth = 90, MaxLength = 50 };

    static DockPanel Preview(Grid body, int column, string title, Image image)
    {
        var panel = new DockPanel
        {
            Background = Brushes.WhiteSmoke, Margin = new Thickness(5, 0, 0, 0)
        };
        Grid.SetColumn(panel, column);
        body.Children.Add(panel);
        var label = new TextBlock
        {
            Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(label, Dock.Top);
        panel.Children.Add(label);
        panel.Children.Add(new PreviewZoom(image));
        return panel;
    }

    /// <summary>
    /// Clicks are ignored while busy, closing or after apply. Exceptions become the Failure and
    /// status text instead of propagating.
    /// </summary>
    void Add(Panel panel, string label, Action action)
    {
        var button = new Button
        {
            Content = label, Padding = new Thickness(7, 4, 7, 4), Margin = new Thickness(1, 3, 1, 3)
        };
        button.Click += (_, _) =>
        {
            try { if (!working && !closing && !applied) action(); }
            catch (Exception ex) { Failure = ex.Message; status.Text = ex.Message; }
        };
        panel.Children.Add(button);
    }

    /// <summary>
    /// Recomputes all enablement from current state. Example: with a 3-page Prepared and 2 reviewed
    /// pages, all is false, so the review box, save and apply stay disabled.
    /// </summary>
    void Update()
    {
        var idle = !working && !closing;
        prepare.IsEnabled = idle && !applied &&
            (Inspection?.CanPrepare ?? false) && fields.Count > 0 && losses.IsChecked == true;
        bool all = Prepared != null && reviewedPages.Count == Prepared.Document.Pages.Count;
        save.IsEnabled = idle && Prepared != null && Failure == null && all &&
            losses.IsChecked == true && reviewed.IsChecked == true;
        apply.IsEnabled = save.IsEnabled && !applied;
        losses.IsEnabled = idle && !applied;
        reviewed.IsEnabled = idle && !applied && all;
        Navigator.IsEnabled = idle; blocks.IsEnabled = selections.IsEnabled = idle && !applied;
        XInput.IsEnabled = YInput.IsEnabled = WidthInput.IsEnabled = HeightInput.IsEnabled = idle && !applied;
    }

    /// <summary>
    /// Does nothing while working or after apply. Otherwise it discards the prepared result and
    /// review progress. The generation counter wraps rather than overflowing. If a render loop is
    /// already running, it sees the new generation and re-renders on its own.
    /// </summary>
    void Invalidate()
    {
        if (working || applied) return;
        unchecked { generation++; }
        Prepared = null;
        reviewedPages.Clear();
        reviewed.IsChecked = false;
        afterImage.Source = null;
        Failure = null;
        Update();
        if (IsLoaded && !rendering && !closing)
            LastRender = RenderAsync();
    }

    void RefreshFields() => selections.ItemsSource = fields.Select(f =>
        $"Page {f.Page + 1} · {f.X:0.##},{f.Y:0.##} · {f.Width:0.##} × {f.Height:0.##} mm").ToArray();

    /// <summary>
    /// Tries the current culture first, then the invariant culture. In a culture with a comma
    /// decimal separator, both "12,5" and "12.5" therefore yield 12.5. NaN and infinities are
    /// rejected.
    /// </summary>
    static double Number(TextBox input)
    {
        if ((!double.TryParse(input.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) &&
            !double.TryParse(input.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) ||
            !double.IsFinite(value))
            throw new LayoutException("Enter finite field dimensions.");
        return value;
    }

    /// <summary>
    /// At most 200 fields are allowed. The page comes from the one-based navigator value. All four
    /// numbers are parsed before the field is added, so an invalid input throws and leaves the list
    /// unchanged.
    /// </summary>
    internal void AddField()
    {
        if (fields.Count >= 200) throw new LayoutException("Choose at most 200 fields.");
        fields.Add(new VectorRedactionField(Navigator.Value - 1, Number(XInput), Number(YInput),
            Number(WidthInput), Number(HeightInput)));
        RefreshFields(); Invalidate();
        status.Text = "Field added. Preparation checks whole-block coverage and retained vector artwork on every page.";
    }

    /// <summary>
    /// Only fills the inputs, and the operator must still add the field. The block's vertical
    /// extent is snapped outward to 10 mm steps and clamped to the page. Example: Y 23.4 with
    /// Height 8 gives y 20 and bottom ceil(31.4/10)*10 = 40, so the height is 20. X is 0 and the
    /// width is the full page width.
    /// </summary>
    void SelectRowField()
    {
        if (blocks.SelectedItem is not ListBoxItem item || item.Tag is not VectorRedactionBlock block)
            throw new LayoutException("Select an admitted block first.");
        Navigator.Set(block.Page + 1, true);
        var size = original.Pages[block.Page].Size();
        double y = Math.Max(0, Math.Floor(block.Y / 10) * 10);
        double bottom = Math.Min(size.Height, Math.Ceiling((block.Y + block.Height) / 10) * 10);
        XInput.Text = "0";
        YInput.Text = y.ToString(CultureInfo.InvariantCulture);
        WidthInput.Text = size.Width.ToString("0.########", CultureInfo.InvariantCulture);
        HeightInput.Text = (bottom - y).ToString(CultureInfo.InvariantCulture);
        status.Text = "Full-width row field selected. Add it, then review whether it intersects other blocks or vector artwork.";
    }

    async Task InspectAsync()
    {
        if (working || closing) return;
        working = true; Update();
        try {
            // Inspection runs off the UI thread. When the window starts closing during the run,
            // the result is not shown.
            Inspection = await Task.Run(() => VectorRedaction.Inspect(original));
            if (closing) return;
            blocks.ItemsSource = Inspection.Blocks.Select(block => new ListBoxItem
            {
                Tag = block,
                Content = new TextBlock
                {
                    Text = $"{block.Id} · page {block.Page + 1}\n{block.X:0.##},{block.Y:0.##} · " +
                        $"{block.Width:0.##} × {block.Height:0.##} mm",
                    TextWrapping = TextWrapping.Wrap
                }
            }).ToArray();
            if (Inspection.Blocks.Length != 0) blocks.SelectedIndex = 0;
            // If the document cannot be prepared, the status shows the inspection findings instead
            // of the summary.
            status.Text = Inspection.CanPrepare
                ? $"Whole document admitted · {original.Pages.Count} pages · {Inspection.Blocks.Length} text blocks. " +
                    "Choose fixed fields; selected strings are never included in the public receipt."
                : string.Join(" ", Inspection.Findings);
            LastRender = RenderAsync();
            await LastRender;
        }
        catch (Exception ex) {
            Failure = ex.Message; status.Text = ex.Message;
        }
        finally { working = false; Update(); }
    }

    /// <summary>
    /// Any previous result and its review are cleared first, so a failed run leaves nothing to
    /// save.
    /// </summary>
    internal async Task PrepareAsync()
    {
        if (working || closing || applied) return;
        working = true; Update(); Prepared = null; reviewedPages.Clear(); reviewed.IsChecked = false; Failure = null;
        try {
            // Waits for an in-flight render so it cannot publish against the old state.
            if (rendering) await LastRender;
            RequireCurrent();
            if (Inspection?.CanPrepare != true || losses.IsChecked != true)
                throw new LayoutException("The whole document must be admitted and the stated information losses accepted first.");
            status.Text = "Removing complete selected blocks and auditing a new recipient PDF…";
            // Copies the field list so the background preparation works on a fixed snapshot.
            var captured = fields.ToArray();
            // Passes the source fingerprint along with the job so the result is tied to this exact
            // source.
            var candidate = await Task.Run(() => VectorRedaction.Prepare(original, captured, original.Sha256));
            if (closing) return;
            // Checks again after the await, because the host job may have changed while
            // preparation ran.
            RequireCurrent();
            Prepared = candidate;
            LastRender = RenderAsync();
            await LastRender;
            // RenderAsync reports failures through Failure rather than by throwing, so its outcome
            // is checked here.
            if (Failure != null) { Prepared = null; return; }
            status.Text = $"Exact recipient PDF prepared and audited. Actual page previews seen: " +
                $"{reviewedPages.Count}/{candidate.Document.Pages.Count}. Review every rebuilt page, then acknowledge and " +
                "Save recipient PDF or Apply.";
        }
        catch (Exception ex) {
            Prepared = null;
            Failure = ex.Message; status.Text = ex.Message;
        }
        finally { working = false; Update(); }
    }

    /// <summary>
    /// Renders the before preview and, when a prepared result exists, the recipient preview for the
    /// displayed page. A call made while the loop is running returns immediately; the loop catches
    /// up through its retry check instead.
    /// </summary>
    async Task RenderAsync()
    {
        if (rendering || closing) return;
        rendering = true;
        try {
            while (true) {
                int page = Navigator.Value - 1;
                var token = generation;
                VectorRedactionPrepared? candidate = Prepared;
                // Page, generation and candidate are captured before the awaits so a later change
                // can be detected afterwards.
                var before = await host.ToolBitmapAsync(original, page, 850);
                BitmapSource? after = candidate == null ? null : await host.ToolBitmapAsync(candidate.Document, page, 850);
                if (closing) return;
                // Publishes only if the page, the generation and the prepared instance are all
                // unchanged. Otherwise the loop repeats with the current values.
                if (page == Navigator.Value - 1 && token == generation && ReferenceEquals(candidate, Prepared)) {
                    beforeImage.Source = BeforeGuides(before, page);
                    afterImage.Source = after;
                    var size = original.Pages[page].Size();
                    dimensions.Text = $"Displayed page {page + 1} · {size.Width:0.##} × {size.Height:0.##} mm\n" +
                        $"{fields.Count(f => f.Page == page)} selected fields on this page";
                    if (candidate != null && after != null) {
                        // A page counts as reviewed only once its recipient bitmap for this exact
                        // Prepared is on screen.
                        reviewedPages.Add(page);
                        dimensions.Text += $"\nActual recipient pages reviewed: {reviewedPages.Count}/{candidate.Document.Pages.Count}";
                        // Leaves the status alone during preparation, because PrepareAsync writes
                        // its own message after the render.
                        if (!working && !applied)
                            status.Text = $"Exact recipient PDF prepared and audited. Actual page previews seen: " +
                                $"{reviewedPages.Count}/{candidate.Document.Pages.Count}. Review every rebuilt page, then acknowledge and " +
                                "Save recipient PDF or Apply.";
                    }
                    Update();
                    return;
                }
            }
        }
        catch (Exception ex) {
            Failure = ex.Message; status.Text = ex.Message;
            afterImage.Source = null; Prepared = null; reviewedPages.Clear(); reviewed.IsChecked = false;
            Update();
        }
        finally { rendering = false; }
    }

    /// <summary>
    /// Only decides which fields are drawn on the preview. Non-finite values, non-positive sizes
    /// and magnitudes beyond 2000 are skipped.
    /// </summary>
    static bool Finite(VectorRedactionField f) =>
        new[] { f.X, f.Y, f.Width, f.Height }.All(double.IsFinite) && f.Width > 0 && f.Height > 0 &&
        Math.Abs(f.X) <= 2000 && Math.Abs(f.Y) <= 2000 && f.Width <= 2000 && f.Height <= 2000;

    /// <summary>
    /// Converts millimetres to pixels separately per axis. Example: a 210 mm wide page rendered
    /// 1700 px wide gives sx ≈ 8.1 px per mm. Blocks are outlined in blue and fields filled
    /// translucent red. The 96 dpi target makes one drawing unit equal one pixel, and the bitmap is
    /// frozen.
    /// </summary>
    BitmapSource BeforeGuides(BitmapSource bitmap, int page)
    {
        var size = original.Pages[page].Size();
        double sx = bitmap.PixelWidth / size.Width, sy = bitmap.PixelHeight / size.Height;
        var visual = new DrawingVisual();
        using (var g = visual.RenderOpen()) {
            g.DrawImage(bitmap, new Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
            foreach (var block in Inspection?.Blocks.Where(b => b.Page == page) ?? Array.Empty<VectorRedactionBlock>())
                g.DrawRectangle(null, new Pen(Brushes.DodgerBlue, 1.3),
                    new Rect(block.X * sx, block.Y * sy, block.Width * sx, block.Height * sy));
            foreach (var field in fields.Where(f => Finite(f) && f.Page == page))
                g.DrawRectangle(new SolidColorBrush(Color.FromArgb(35, 200, 30, 30)), new Pen(Brushes.Red, 1.5),
                    new Rect(field.X * sx, field.Y * sy, field.Width * sx, field.Height * sy));
        }
        var target = new RenderTargetBitmap(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual); target.Freeze(); return target;
    }

    internal void SaveRecipient(string path)
    {
        // Repeats the same conditions Update uses, so a direct call cannot bypass review or
        // acknowledgement.
        if (working || Prepared == null || Failure != null || reviewedPages.Count != Prepared.Document.Pages.Count ||
            reviewed.IsChecked != true || losses.IsChecked != true)
            throw new LayoutException("Review every rebuilt page and acknowledge the exact recipient PDF first.");
        // After apply the host job is the prepared document, so the source comparison applies only
        // before apply.
        if (!applied) RequireCurrent();
        if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
            throw new LayoutException("Recipient delivery must be a PDF file, never a source-containing job package.");
        host.ProtectSource(path);
        var bytes = Prepared.Document.SourceBytes();
        // Re-hashes the bytes about to be written and compares them with the receipt's output
        // fingerprint.
        if (ProductionPackage.Hash(bytes) != Prepared.Receipt.OutputSha256)
            throw new LayoutException("Prepared recipient fingerprint changed.");
        // Writes to a uniquely named temporary file and then moves it over the target. The finally
        // block removes the temporary file if the move did not happen.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        status.Text = "Saved only the exact audited recipient PDF. The source and private job history were not included.";
    }

    /// <summary>
    /// Has the same guards as save plus not-yet-applied. Errors propagate to OnApply.
    /// </summary>
    internal async Task ApplyAsync()
    {
        if (working || applied || Prepared == null || Failure != null || reviewedPages.Count != Prepared.Document.Pages.Count ||
            reviewed.IsChecked != true || losses.IsChecked != true)
            throw new LayoutException("Prepare, review every rebuilt page and acknowledge the complete recipient PDF before applying.");
        RequireCurrent();
        working = true; Update();
        try {
            // Hands the prepared document to the host as one reviewed step tied to the original.
            await host.AcceptReviewedDocumentAsync(original, Prepared.Document, "Apply vector redaction",
                new[] { new ToolRequest("vectorredaction", "all", 0, 0, 0, 0,
                    "Reviewed recipient-only whole-block removal; requires a fresh source-bound review.", "", 0) },
                true, null);
            // Set only after the host accepted the document. From then on editing stays frozen and
            // Invalidate is a no-op.
            applied = true;
            status.Text = "Applied the exact recipient PDF as one Undo step. Use Save recipient PDF here for " +
                "recipient delivery; private job history retains the original.";
        }
        finally { working = false; Update(); }
    }

    /// <summary>
    /// Compares the host's current job fingerprint with the one this window was opened on.
    /// </summary>
    void RequireCurrent()
    {
        if (host.RequireJob().Sha256 != original.Sha256)
            throw new LayoutException("Source changed after admission. Reopen Vector redaction and review the current document.");
    }

    /// <summary>
    /// Writes values with up to eight decimals in invariant form, which Number accepts through its
    /// invariant fallback.
    /// </summary>
    internal void SetFieldForCheck(VectorRedactionField field)
    {
        Navigator.Set(field.Page + 1, true);
        XInput.Text = field.X.ToString("0.########", CultureInfo.InvariantCulture);
        YInput.Text = field.Y.ToString("0.########", CultureInfo.InvariantCulture);
        WidthInput.Text = field.Width.ToString("0.########", CultureInfo.InvariantCulture);
        HeightInput.Text = field.Height.ToString("0.########", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// When idle, the close proceeds with closing set. When busy, the first request is cancelled,
    /// and the handler polls every 20 ms until work ends, then closes again with allowClose.
    /// Further requests during the wait are cancelled and return early.
    /// </summary>
    async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (allowClose) return;
        e.Cancel = working || rendering;
        if (closing) return;
        closing = true; Update();
        if (!e.Cancel) return;
        while (working || rendering) await Task.Delay(20);
        allowClose = true; Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Close();
    }

    void OnInputChanged(object sender, TextChangedEventArgs e) => Invalidate();

    /// <summary>
    /// The list index equals the fields index because RefreshFields projects the fields in order.
    /// </summary>
    void RemoveSelectedField()
    {
        int index = selections.SelectedIndex;
        if (index < 0) return;
        fields.RemoveAt(index);
        RefreshFields(); Invalidate();
    }

    void ClearFields()
    {
        fields.Clear();
        RefreshFields(); Invalidate();
    }

    /// <summary>
    /// If a render loop is already active, its page check picks up the new page.
    /// </summary>
    void OnPageChanged(int page)
    {
        if (!working && !closing) LastRender = RenderAsync();
    }

    void OnPrepare(object sender, RoutedEventArgs e) => Ready = PrepareAsync();

    async void OnApply(object sender, RoutedEventArgs e)
    {
        try { await ApplyAsync(); }
        catch (Exception ex) { Failure = ex.Message; status.Text = ex.Message; Update(); }
    }

    void OnSave(object sender, RoutedEventArgs e)
    {
        try {
            var dialog = new SaveFileDialog
            {
                Title = "Save only the audited recipient PDF", Filter = "Recipient PDF (*.pdf)|*.pdf",
                FileName = "Sanitized recipient.pdf", AddExtension = true
            };
            if (dialog.ShowDialog(this) == true) SaveRecipient(dialog.FileName);
        }
        catch (Exception ex) { Failure = ex.Message; status.Text = ex.Message; }
    }

    void OnLossesChecked(object sender, RoutedEventArgs e) => Update();

    /// <summary>
    /// Withdrawing acceptance discards any prepared result. The extra Update covers the case where
    /// Invalidate returns early.
    /// </summary>
    void OnLossesUnchecked(object sender, RoutedEventArgs e)
    {
        Invalidate(); Update();
    }

    void OnReviewedChecked(object sender, RoutedEventArgs e) => Update();

    void OnReviewedUnchecked(object sender, RoutedEventArgs e) => Update();

    void OnLoaded(object sender, RoutedEventArgs e) => Ready = InspectAsync();
}
