/*
 * Lets an operator set a trim box and bleed on PDF pages, either by typing millimetre values or by
 * dragging on a canvas over the rendered page, and then moves through a gated sequence: inspect,
 * prepare, acknowledge, apply. Every input edit passes through ChangedSettings, which bumps
 * settingsVersion and discards the review, the prepared PDF and the acknowledgement. Inspect and
 * Prepare run on the thread pool. After the await they compare the settings version, a JSON
 * identity of the raw inputs and the source SHA-256 with snapshots taken before it. UpdateActions
 * derives every button state from the shared busy, rendering and closing flags, and closing waits
 * until running work drains.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using DotPdf = PdfSharp.Pdf;

namespace RenraVik.App;

/// <summary>
/// The window reads the host's current working PDF through capture whenever freshness matters, and
/// hands finished results to commit.
/// </summary>
internal sealed partial class DrawPageWindow : Window
{
    private readonly MainWindow host;
    private readonly Func<PdfJob> capture;
    /// <summary>
    /// Called with the source as captured at Apply, the document returned by
    /// DrawPage.ApplyReviewed, and the prepared candidate it came from; ApplyAsync awaits it before
    /// clearing Prepared.
    /// </summary>
    private readonly Func<PdfJob, PdfJob, DrawPagePrepared, Task> commit;
    /// <summary>
    /// Optional; when null the Export button stays disabled and ExportAsync refuses.
    /// </summary>
    private readonly Func<PdfJob, int, Task>? exportImage;
    /// <summary>
    /// Cancelled only by OnClosing, so in-flight Inspect or Prepare work stops once the window is
    /// asked to close.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    private readonly ComboBox scope = new();
    private readonly ComboBox placement = new();
    private readonly ComboBox missing = new();
    private readonly ComboBox gesture = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 5) };
    private readonly TextBlock dimensions = Text();
    private readonly TextBlock beforeSize = Text();
    private readonly TextBlock afterSize = Text();
    private readonly TextBlock placementNote = Text();
    private readonly TextBlock details = Text();
    private readonly StackPanel rows = new();
    private readonly TabControl inspectorTabs = new();
    private readonly Canvas canvas = new() { Background = Brushes.White };
    private readonly ScrollViewer sourceScroll = new() { Content = new Border { BorderBrush = Brushes.DarkGray, BorderThickness = new Thickness(1), Background = Brushes.White }, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly Image afterImage = new() { Stretch = Stretch.Uniform };
    private readonly Button inspect = new(), prepare = new(), apply = new(), export = new(), save = new(), load = new();
    private readonly CheckBox reviewed = new() { IsEnabled = false };
    /// <summary>
    /// Controls that UpdateActions enables only while no inspect, prepare, render or close is in
    /// progress.
    /// </summary>
    private readonly List<FrameworkElement> settings = [];
    /// <summary>
    /// syncing makes ChangedSettings and ChangePlacement do nothing while code writes several
    /// inputs at once, so a batch of writes costs one invalidation; allowClose lets OnClosing pass
    /// once work has drained.
    /// </summary>
    private bool allowClose, busy, rendering, closing, syncing;
    /// <summary>
    /// desired is the zero-based page the previews should show; rendered is the zero-based page
    /// last shown, and -1 forces RenderAsync to draw again even when desired is unchanged.
    /// </summary>
    private int desired;
    private int rendered = -1;
    private PdfJob? source;
    private BitmapSource? sourceBitmap;
    /// <summary>
    /// settingsVersion rises on every settings change; reviewVersion and inspectedSettings record
    /// the version and Identity string an inspection started with, and CurrentReview requires both
    /// to still match.
    /// </summary>
    private long settingsVersion, reviewVersion;
    private string? inspectedSettings;
    /// <summary>
    /// scale is canvas pixels per millimetre and padding is the millimetre margin drawn around the
    /// page; DrawCanvas sets both and World uses them to map mouse positions back.
    /// </summary>
    private double zoom = 1, scale, padding;
    /// <summary>
    /// Drag state captured by BeginPointer. While dragStart is set, MovePointer recomputes from
    /// these snapshots rather than from the current inputs, so repeated moves never compound.
    /// </summary>
    private Point? dragStart;
    private Rect dragTrim, dragOuter;
    private string dragKind = "";
    private DrawPageOptions? dragOptions;
    /// <summary>
    /// Numeric inputs are millimetres; with these defaults a fresh window describes a 100 × 100
    /// trim at X 0, Y 0 with no bleed.
    /// </summary>
    internal TextBox RangeInput { get; } = Input("");
    internal TextBox XInput { get; } = Input("0");
    internal TextBox YInput { get; } = Input("0");
    internal TextBox WidthInput { get; } = Input("100");
    internal TextBox HeightInput { get; } = Input("100");
    internal TextBox LeftInput { get; } = Input("0");
    internal TextBox TopInput { get; } = Input("0");
    internal TextBox RightInput { get; } = Input("0");
    internal TextBox BottomInput { get; } = Input("0");
    internal PageNavigator Navigator { get; } = new();
    internal PreviewZoom AfterZoom { get; }
    internal DrawPageReview? Review { get; private set; }
    internal DrawPagePrepared? Prepared { get; private set; }
    /// <summary>
    /// Ready and LastRender hold the latest load, inspect or prepare task and the latest render
    /// task, so callers can await them.
    /// </summary>
    internal Task Ready { get; private set; } = Task.CompletedTask;
    internal Task LastRender { get; private set; } = Task.CompletedTask;
    internal string? Failure { get; private set; }
    internal string Status => status.Text;
    internal string Details => details.Text;
    internal string Dimensions => dimensions.Text;
    internal string PlacementNote => placementNote.Text;
    internal string BeforeSize => beforeSize.Text;
    internal string AfterSize => afterSize.Text;
    /// <summary>
    /// Acknowledgement, Apply and Export all require both the before bitmap and the after image;
    /// RenderAsync clears both on failure.
    /// </summary>
    internal bool HasPreviews => sourceBitmap is not null && afterImage.Source is not null;
    internal int DisplayedPage { get; private set; } = -1;
    internal int ReviewRowCount => rows.Children.Count;
    internal CheckBox ReviewAcknowledgement => reviewed;
    internal Button ApplyButton => apply;
    internal Canvas DrawingCanvas => canvas;
    internal double DrawingScale => scale;
    internal double DrawingPadding => padding;
    internal void SetScopeForCheck(DrawPageScope index) => scope.SelectedIndex = (int)index;
    internal void SetGestureForCheck(int index) => gesture.SelectedIndex = index;
    internal void SetPlacementForCheck(int index) => placement.SelectedIndex = index;
    private static TextBlock Text() => new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 5) };
    /// <summary>
    /// MaxLength caps typed or pasted text at 8192 characters before parsing.
    /// </summary>
    private static TextBox Input(string value) => new() { Text = value, Width = 82, MaxLength = 8192 };
    private static ComboBox Choice(string[] values) { return new ComboBox { ItemsSource = values, SelectedIndex = 0, MinWidth = 160 }; }

    /// <summary>
    /// Builds a captioned preview column: the title is docked at the top and the caption at the
    /// bottom, and the caller's later content fills the space between.
    /// </summary>
    private static DockPanel PreviewPanel(string title, TextBlock caption, Grid parent, int column)
    {
        var panel = new DockPanel { Margin = new Thickness(5), Background = new SolidColorBrush(Color.FromRgb(241, 244, 247)) };
        Grid.SetColumn(panel, column);
        parent.Children.Add(panel);
        var label = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(6) };
        DockPanel.SetDock(label, Dock.Top);
        panel.Children.Add(label);
        caption.Margin = new Thickness(7);
        DockPanel.SetDock(caption, Dock.Bottom);
        panel.Children.Add(caption);
        return panel;
    }

    /// <summary>
    /// Tries the current culture first and then the invariant culture, so under a comma-decimal
    /// culture both "2,5" and "2.5" are accepted. NumberStyles.Float allows no thousands separator,
    /// so "2.5" fails the first parse and succeeds the second. NaN and infinities are rejected, and
    /// any failure throws a LayoutException naming the field.
    /// </summary>
    private static double Number(TextBox input, string name)
        => (double.TryParse(input.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
        || double.TryParse(input.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        && double.IsFinite(value) ? value : throw new LayoutException($"{name} needs a finite number. Correct it, then inspect again.");
    /// <summary>
    /// Writes up to six decimals in the current culture, so values written back by drags parse
    /// again through Number.
    /// </summary>
    private static void SetNumber(TextBox input, double n) => input.Text = n.ToString("0.######", CultureInfo.CurrentCulture);

    /// <summary>
    /// Maps scope indexes to page selections. Index 0 uses the navigator's one-based current page,
    /// so in that mode moving between pages changes the selection itself.
    /// </summary>
    private string SelectedPages() => scope.SelectedIndex switch
    {
        0 => Navigator.Value.ToString(CultureInfo.InvariantCulture),
        1 => "odd",
        2 => "even",
        3 => RangeInput.Text,
        _ => "all"
    };
    /// <summary>
    /// Reads every input on each call, and any unparsable field throws; callers such as
    /// UpdateGeometryText and DrawCanvas catch this to show a draft state. Placement index 0 means
    /// same top-left position and any other index means centring. Missing-source index 0 holds; any
    /// other index accepts blank extension.
    /// </summary>
    private DrawPageOptions Options() => new(
        SelectedPages(), Number(XInput, "Trim X"), Number(YInput, "Trim Y"), Number(WidthInput, "Trim width"), Number(HeightInput, "Trim height"),
        Number(LeftInput, "Left bleed"), Number(TopInput, "Top bleed"), Number(RightInput, "Right bleed"), Number(BottomInput, "Bottom bleed"),
        placement.SelectedIndex == 0 ? DrawPagePlacement.SameTopLeft : DrawPagePlacement.Centre,
        missing.SelectedIndex == 0 ? DrawPageMissingPolicy.Hold : DrawPageMissingPolicy.AcceptedBlankExtension, 1);

    internal DrawPageOptions OptionsForCheck() => Options();
    internal void SetOptionsForCheck(DrawPageOptions options) => SetOptions(options);

    /// <summary>
    /// Writes all inputs with syncing on, so the per-field change handlers do nothing, then runs
    /// ChangedSettings once in finally. The pages text picks the scope: "all", "odd" and "even" map
    /// to their entries. Anything else, including a single page number, selects the range entry,
    /// and the text is copied into RangeInput.
    /// </summary>
    private void SetOptions(DrawPageOptions o)
    {
        syncing = true;
        try
        {
            scope.SelectedIndex = o.Pages.Trim().ToLowerInvariant() switch { "all" => 4, "odd" => 1, "even" => 2, _ => 3 };
            RangeInput.Text = o.Pages;
            placement.SelectedIndex = o.Placement == DrawPagePlacement.Centre ? 1 : 0;
            missing.SelectedIndex = o.MissingPolicy == DrawPageMissingPolicy.Hold ? 0 : 1;
            SetNumber(XInput, o.XMm); SetNumber(YInput, o.YMm); SetNumber(WidthInput, o.WidthMm); SetNumber(HeightInput, o.HeightMm);
            SetNumber(LeftInput, o.BleedLeftMm); SetNumber(TopInput, o.BleedTopMm); SetNumber(RightInput, o.BleedRightMm); SetNumber(BottomInput, o.BleedBottomMm);
        }
        finally { syncing = false; ChangedSettings(); }
    }

    /// <summary>
    /// Fingerprints the raw input text rather than the parsed values, so retyping "10" as "10.0"
    /// counts as a change and invalidates the review. SelectedPages is included, so in current-page
    /// scope the page number is part of it too.
    /// </summary>
    private string Identity() => JsonSerializer.Serialize(new
    {
        pages = SelectedPages(), placement = placement.SelectedIndex, missing = missing.SelectedIndex,
        x = XInput.Text, y = YInput.Text, w = WidthInput.Text, h = HeightInput.Text,
        l = LeftInput.Text, t = TopInput.Text, r = RightInput.Text, b = BottomInput.Text
    });

    /// <summary>
    /// Parses and inspects against the current source before writing anything, so invalid geometry
    /// throws and no file is produced. The file wraps the options with a schema name and version 1,
    /// which LoadSettings requires back.
    /// </summary>
    internal void SaveSettings(string path)
    {
        var options = Options();
        _ = DrawPage.Inspect(capture(), options);
        host.ProtectSource(path);
        File.WriteAllText(path, JsonSerializer.Serialize(new SettingsFile("renravik.draw-page-settings", 1, options), new JsonSerializerOptions { WriteIndented = true }));
        status.Text = "Saved reusable geometry and page selection. A new source always needs its own inspection and review.";
    }

    /// <summary>
    /// The size limit, schema and version are checked, and the options are inspected against the
    /// current source, before anything touches the inputs; a rejected file leaves the window
    /// unchanged. Loading only fills the inputs, and SetOptions still runs ChangedSettings, so a
    /// fresh inspection is required.
    /// </summary>
    internal void LoadSettings(string path)
    {
        const long Maximum = 64 * 1024;
        if (new FileInfo(path).Length > Maximum) throw new LayoutException("This settings file is too large.");
        var file = JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(path))
            ?? throw new LayoutException("The settings file is empty.");
        if (file.Schema != "renravik.draw-page-settings" || file.Version != 1 || file.Options is null)
            throw new LayoutException("Choose a supported Draw new page settings file.");
        _ = DrawPage.Inspect(capture(), file.Options);
        SetOptions(file.Options);
        status.Text = "Settings loaded. Inspect their placement on this source and prepare a fresh actual PDF before Apply.";
    }

    /// <summary>
    /// Central invalidation. Bumping settingsVersion makes any running inspect or prepare fail
    /// EnsureUnchanged. Clearing Review, Prepared, the acknowledgement and the after preview keeps
    /// Prepare and Apply disabled until a new inspection.
    /// </summary>
    private void ChangedSettings()
    {
        if (syncing) return;
        settingsVersion++;
        Review = null; Prepared = null; Failure = null; reviewed.IsChecked = false;
        afterImage.Source = null; afterSize.Text = "Settings changed · inspect and prepare a fresh PDF.";
        rows.Children.Clear(); details.Text = "";
        inspectorTabs.SelectedIndex = 0;
        UpdateGeometryText(); DrawCanvas(); UpdateActions();
    }

    /// <summary>
    /// The dimensions line shows trim size and outer size, where outer width is trim width plus
    /// left and right bleed: a 100 mm trim with 3 mm each side reads 106 mm.
    /// </summary>
    private void UpdateGeometryText()
    {
        placementNote.Text = placement.SelectedIndex == 0
            ? "Same physical X/Y from each upright page’s top-left. Mixed sizes are not scaled or rotated. Review every page for missing source extent."
            : "Centre the same trim size on each upright page, then add X/Y offsets. Mixed sizes are not scaled or rotated. Review every page for missing source extent.";
        try
        {
            var o = Options();
            dimensions.Text = $"Blue trim: {o.WidthMm:0.###} × {o.HeightMm:0.###} mm\nOrange outer: {o.WidthMm + o.BleedLeftMm + o.BleedRightMm:0.###} × {o.HeightMm + o.BleedTopMm + o.BleedBottomMm:0.###} mm · artwork 100%";
        }
        catch (LayoutException) { dimensions.Text = "Correct the numeric draft to display its dimensions."; }
    }

    /// <summary>
    /// Converts X/Y between placement modes so the trim stays at the same physical spot on the
    /// current page. Centring adds half the spare width, dx. On a 210 mm page with a 100 mm trim,
    /// dx is 55: switching from top-left with X 55 to centre writes X 0, and switching back adds 55
    /// again. Invalid inputs skip the conversion but still invalidate.
    /// </summary>
    private void ChangePlacement(bool wasCentred)
    {
        if (syncing) return;
        try
        {
            if (source is not null)
            {
                var page = source.Pages[Navigator.Value - 1].Size();
                var o = Options();
                var dx = (page.Width - o.WidthMm) / 2;
                var dy = (page.Height - o.HeightMm) / 2;
                syncing = true;
                SetNumber(XInput, o.XMm + (wasCentred ? dx : -dx));
                SetNumber(YInput, o.YMm + (wasCentred ? dy : -dy));
            }
        }
        catch (LayoutException) { }
        finally { syncing = false; ChangedSettings(); }
    }

    /// <summary>
    /// The review counts as current only if it was made for this settingsVersion, the same raw
    /// inputs and the same source hash the host holds now. Any exception, such as from capture,
    /// counts as not current.
    /// </summary>
    private bool CurrentReview()
    {
        try { return source is not null && Review is not null
                     && reviewVersion == settingsVersion && inspectedSettings == Identity()
                     && capture().Sha256 == source.Sha256; }
        catch { return false; }
    }

    /// <summary>
    /// Applies only when the host is in beginner mode; a single reviewed page whose output size
    /// PaperPolicy rejects holds the whole operation.
    /// </summary>
    private bool BeginnerHeld()
        => host.Beginner && Review is not null
        && Review.Pages.Any(p => !PaperPolicy.BeginnerSize(p.OutputWidthMm, p.OutputHeightMm));

    private const string BeginnerRemedy = "Beginner outer page sizes are 50–450 mm. Change the dimensions or use the main Standard workspace for other supported sizes.";

    /// <summary>
    /// Enabling cascades. Prepare needs a current, applicable review. The acknowledgement box needs
    /// a prepared PDF with both previews and no failure. Apply needs the box ticked, and Export
    /// needs Apply to be available. The canvas is disabled when the host's document has changed
    /// since source was captured, so drawing never targets stale page sizes.
    /// </summary>
    private void UpdateActions()
    {
        var ready = !busy && !rendering && !closing;
        var reviewCurrent = CurrentReview();
        foreach (var item in settings) item.IsEnabled = ready;
        // The range text box is shown only for the range scope, index 3.
        RangeInput.Visibility = scope.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
        inspect.IsEnabled = ready;
        prepare.IsEnabled = ready && reviewCurrent && Review!.CanApply && !BeginnerHeld();
        reviewed.IsEnabled = ready && reviewCurrent && Prepared is not null && HasPreviews && Failure is null && !BeginnerHeld();
        apply.IsEnabled = reviewed.IsEnabled && reviewed.IsChecked == true;
        export.IsEnabled = apply.IsEnabled && exportImage is not null;
        bool sourceCurrent;
        try { sourceCurrent = source is not null && source.Sha256 == capture().Sha256; }
        catch { sourceCurrent = false; }
        Navigator.IsEnabled = ready;
        canvas.IsEnabled = ready && sourceCurrent;
        rows.IsEnabled = ready;
    }

    /// <summary>
    /// Turns options into the trim rectangle on the current page, in page millimetres. With centre
    /// placement the offset is added to the centred position: a 100 × 100 trim on a 210 × 297 page
    /// at X 0, Y 0 lands at 55, 98.5.
    /// </summary>
    private Rect Trim(DrawPageOptions o)
    {
        var size = source!.Pages[Navigator.Value - 1].Size();
        var dx = o.Placement == DrawPagePlacement.Centre ? (size.Width - o.WidthMm) / 2 : 0;
        var dy = o.Placement == DrawPagePlacement.Centre ? (size.Height - o.HeightMm) / 2 : 0;
        return new(o.XMm + dx, o.YMm + dy, o.WidthMm, o.HeightMm);
    }
    /// <summary>
    /// Grows the trim by each bleed: trim (55, 98.5, 100, 100) with 3 mm on every side gives (52,
    /// 95.5, 106, 106).
    /// </summary>
    private static Rect Outer(Rect trim, DrawPageOptions o) => new(trim.X - o.BleedLeftMm, trim.Y - o.BleedTopMm, trim.Width + o.BleedLeftMm + o.BleedRightMm, trim.Height + o.BleedTopMm + o.BleedBottomMm);
    /// <summary>
    /// Converts canvas pixels to page millimetres: at scale 2 and padding 15, pixel (40, 60)
    /// becomes (5, 15).
    /// </summary>
    private Point World(Point p) => new(p.X / scale - padding, p.Y / scale - padding);

    /// <summary>
    /// Zoom is kept between 0.25× and 8×.
    /// </summary>
    private void SetZoom(double value)
    {
        zoom = Math.Clamp(value, 0.25, 8);
        DrawCanvas();
    }

    /// <summary>
    /// Does nothing until the bitmap for the navigator's page has been rendered. Padding is
    /// recalculated only while no drag is active, so the page does not shift under the pointer
    /// mid-drag.
    /// </summary>
    private void DrawCanvas()
    {
        if (source is null || sourceBitmap is null || DisplayedPage != Navigator.Value) return;
        var size = source.Pages[Navigator.Value - 1].Size();
        if (dragStart is null)
        {
            // Padding grows to keep the whole outer box visible plus 5 mm, so an outer box
            // reaching 20 mm left of the page gives 25 mm padding. It never drops below 15 mm or
            // exceeds 2000 mm, and stays at 15 when the draft is outside the checked ranges.
            padding = 15;
            try
            {
                var pending = Options();
                if (pending.WidthMm is >= 1 and <= 2000 && pending.HeightMm is >= 1 and <= 2000
                    && Math.Abs(pending.XMm) <= 10000 && Math.Abs(pending.YMm) <= 10000
                    && new[] { pending.BleedLeftMm, pending.BleedTopMm, pending.BleedRightMm, pending.BleedBottomMm }.All(n => n is >= 0 and <= 100))
                {
                    var pendingOuter = Outer(Trim(pending), pending);
                    padding = Math.Min(2000, Math.Max(15, new[] { -pendingOuter.Left + 5, -pendingOuter.Top + 5, pendingOuter.Right - size.Width + 5, pendingOuter.Bottom - size.Height + 5 }.Max()));
                }
            }
            catch (LayoutException) { }
        }
        // Fits the page plus padding on both sides into the scroll area less 24 pixels (at least
        // 50), takes the tighter axis, then applies zoom. A 210 mm page with 15 mm padding in a
        // 504 px wide viewer gives 480 / 240 = 2 pixels per mm horizontally before zoom.
        scale = Math.Max(0.01, Math.Min(Math.Max(50, sourceScroll.ActualWidth - 24) / (size.Width + 2 * padding), Math.Max(50, sourceScroll.ActualHeight - 24) / (size.Height + 2 * padding)) * zoom);
        canvas.Width = (size.Width + 2 * padding) * scale;
        canvas.Height = (size.Height + 2 * padding) * scale;
        canvas.Children.Clear();
        // The page bitmap is stretched to the page's millimetre size, so geometry and artwork
        // share one coordinate system. It ignores hit testing, so mouse events reach the canvas.
        var sourceImage = new Rectangle { Width = size.Width * scale, Height = size.Height * scale,
            Fill = new ImageBrush(sourceBitmap) { Stretch = Stretch.Fill }, IsHitTestVisible = false };
        Canvas.SetLeft(sourceImage, padding * scale); Canvas.SetTop(sourceImage, padding * scale);
        canvas.Children.Add(sourceImage);
        try
        {
            var o = Options();
            // For drafts outside these ranges the boundaries are skipped and only the page image
            // remains.
            if (o.WidthMm is < 1 or > 2000 || o.HeightMm is < 1 or > 2000
                || Math.Abs(o.XMm) > 1000000 || Math.Abs(o.YMm) > 1000000
                || new[] { o.BleedLeftMm, o.BleedTopMm, o.BleedRightMm, o.BleedBottomMm }.Any(n => n is < 0 or > 100)) return;
            var trim = Trim(o);
            var outer = Outer(trim, o);
            // Each side where the outer box leaves the page gets a red strip covering the part
            // beyond the page. If outer.Left is -3, the strip runs from -3 to 0 and is 3 mm wide;
            // strips on adjacent sides overlap at the corners.
            if (outer.Left < 0) Missing(new(outer.Left, outer.Top, Math.Min(outer.Right, 0) - outer.Left, outer.Height));
            if (outer.Right > size.Width) Missing(new(Math.Max(outer.Left, size.Width), outer.Top, outer.Right - Math.Max(outer.Left, size.Width), outer.Height));
            if (outer.Top < 0) Missing(new(outer.Left, outer.Top, outer.Width, Math.Min(outer.Bottom, 0) - outer.Top));
            if (outer.Bottom > size.Height) Missing(new(outer.Left, Math.Max(outer.Top, size.Height), outer.Width, outer.Bottom - Math.Max(outer.Top, size.Height)));
            // The outer box is drawn dashed orange and the trim solid blue.
            AddBoundary(outer, Brushes.DarkOrange, true);
            AddBoundary(trim, Brushes.DodgerBlue, false);
        }
        catch (Exception e) when (e is LayoutException or ArgumentException or OverflowException) { }
        // Strips with no width or height are skipped.
        void Missing(Rect r)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            var rect = new Rectangle { Width = r.Width * scale, Height = r.Height * scale,
                Fill = new SolidColorBrush(Color.FromArgb(85, 215, 35, 35)), IsHitTestVisible = false };
            Canvas.SetLeft(rect, (r.X + padding) * scale); Canvas.SetTop(rect, (r.Y + padding) * scale);
            canvas.Children.Add(rect);
        }
    }

    /// <summary>
    /// Handle squares are 8 pixels, offset by 4 so each is centred on its point. Like the outline
    /// they ignore hit testing, because BeginPointer finds handles by distance instead.
    /// </summary>
    private void AddBoundary(Rect rectangle, Brush colour, bool bleed)
    {
        var shape = new Rectangle { Width = rectangle.Width * scale, Height = rectangle.Height * scale,
            Stroke = colour, StrokeThickness = 2, IsHitTestVisible = false };
        if (bleed) shape.StrokeDashArray = [5, 3];
        Canvas.SetLeft(shape, (rectangle.X + padding) * scale);
        Canvas.SetTop(shape, (rectangle.Y + padding) * scale);
        canvas.Children.Add(shape);
        foreach (var (_, p) in Handles(rectangle))
        {
            var handle = new Rectangle { Width = 8, Height = 8, Fill = Brushes.White, Stroke = colour, StrokeThickness = 2, IsHitTestVisible = false };
            Canvas.SetLeft(handle, (p.X + padding) * scale - 4); Canvas.SetTop(handle, (p.Y + padding) * scale - 4);
            canvas.Children.Add(handle);
        }
    }

    /// <summary>
    /// Edge codes use the letters l, t, r and b. Resize and the bleed drag test for each letter, so
    /// "lt" moves both the left and top edges and "l" only the left.
    /// </summary>
    private static IEnumerable<(string Edge, Point Point)> Handles(Rect r)
    {
        yield return ("lt", r.TopLeft); yield return ("rt", r.TopRight); yield return ("lb", r.BottomLeft); yield return ("rb", r.BottomRight);
        yield return ("l", new(r.Left, r.Top + r.Height / 2)); yield return ("r", new(r.Right, r.Top + r.Height / 2));
        yield return ("t", new(r.Left + r.Width / 2, r.Top)); yield return ("b", new(r.Left + r.Width / 2, r.Bottom));
    }

    /// <summary>
    /// Returns whether a drag started, and the caller captures the mouse only on true. Refuses
    /// while work is running or when the host's document differs from the source the bitmap came
    /// from.
    /// </summary>
    internal bool BeginPointer(Point mm)
    {
        if (busy || rendering || closing || sourceBitmap is null || source is null) return false;
        try
        {
            if (source.Sha256 != capture().Sha256)
            {
                status.Text = "The working source changed. Inspect again before drawing on its current pages.";
                return false;
            }
            var o = Options();
            var trim = Trim(o); var outer = Outer(trim, o);
            // Seven screen pixels expressed in millimetres, so the grab radius stays the same on
            // screen at any zoom.
            var hit = 7.0 / scale;
            // Orange handles come first and OrderBy is stable, so at equal distance bleed wins;
            // with zero bleed the two boxes coincide and gesture 0 grabs the bleed handle. Gesture
            // 1 keeps only trim handles and gesture 2 only bleed handles.
            var nearest = Handles(outer).Select(h => ("bleed:" + h.Edge, (h.Point - mm).Length))
                .Concat(Handles(trim).Select(h => ("trim:" + h.Edge, (h.Point - mm).Length)))
                .Where(h => h.Item2 <= hit && (gesture.SelectedIndex != 1 || h.Item1.StartsWith("trim:"))
                                           && (gesture.SelectedIndex != 2 || h.Item1.StartsWith("bleed:")))
                .OrderBy(h => h.Item2).ToList();
            // FirstOrDefault of an empty list yields a default tuple whose name is null, hence the
            // fallback to empty.
            dragKind = nearest.FirstOrDefault().Item1 ?? "";
            if (dragKind == "" && gesture.SelectedIndex == 2)
            {
                status.Text = "Drag an orange corner or edge handle to edit bleed, or enter exact bleed numbers.";
                return false;
            }
            // Without a handle, gesture 1 moves the trim when the press is inside it; every other
            // case starts drawing a new trim from this point.
            if (dragKind == "") dragKind = gesture.SelectedIndex == 1 && trim.Contains(mm) ? "move" : "draw";
            // The snapshots are taken here so MovePointer always measures from the press position.
            dragStart = mm; dragTrim = trim; dragOuter = outer; dragOptions = o;
            return true;
        }
        catch (Exception e) when (e is LayoutException or ArgumentException)
        {
            status.Text = "Correct the numeric dimensions before drawing. " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Every move rebuilds geometry from the drag-start snapshot and writes all eight numbers back,
    /// which redraws and invalidates once through ChangedSettings.
    /// </summary>
    internal void MovePointer(Point mm)
    {
        if (dragStart is not Point start || dragOptions is null || source is null) return;
        var trim = dragTrim; var outer = dragOuter; var options = dragOptions;
        var delta = mm - start;
        // Drawing spans the press and the pointer in either direction, at least 1 mm each way:
        // press (10, 10) with pointer (4, 30) gives (4, 10, 6, 20).
        if (dragKind == "draw")
            trim = new(Math.Min(start.X, mm.X), Math.Min(start.Y, mm.Y), Math.Max(1, Math.Abs(mm.X - start.X)), Math.Max(1, Math.Abs(mm.Y - start.Y)));
        else if (dragKind == "move")
            trim.Offset(delta);
        else if (dragKind.StartsWith("trim:")) trim = Resize(dragTrim, dragKind[5..], mm, 1);
        else if (dragKind.StartsWith("bleed:"))
        {
            // Each grabbed bleed edge follows the pointer but is clamped between the trim edge and
            // 100 mm beyond it; edges the handle does not name keep their drag-start position.
            // With trim left at 20, pointer X 12 gives 8 mm left bleed, and pointer X 25 clamps to
            // 20, giving 0.
            var edge = dragKind[6..];
            var innerLeft = edge.Contains('l') ? Math.Clamp(mm.X, trim.Left - 100, trim.Left) : outer.Left;
            var innerRight = edge.Contains('r') ? Math.Clamp(mm.X, trim.Right, trim.Right + 100) : outer.Right;
            var innerTop = edge.Contains('t') ? Math.Clamp(mm.Y, trim.Top - 100, trim.Top) : outer.Top;
            var innerBottom = edge.Contains('b') ? Math.Clamp(mm.Y, trim.Bottom, trim.Bottom + 100) : outer.Bottom;
            options = options with { BleedLeftMm = trim.Left - innerLeft, BleedTopMm = trim.Top - innerTop, BleedRightMm = innerRight - trim.Right, BleedBottomMm = innerBottom - trim.Bottom };
        }
        // Converts the absolute trim position back to X/Y inputs by removing the centring offset,
        // the reverse of what Trim adds.
        var size = source.Pages[Navigator.Value - 1].Size();
        var dx = options.Placement == DrawPagePlacement.Centre ? (size.Width - trim.Width) / 2 : 0;
        var dy = options.Placement == DrawPagePlacement.Centre ? (size.Height - trim.Height) / 2 : 0;
        syncing = true;
        try
        {
            SetNumber(XInput, trim.X - dx); SetNumber(YInput, trim.Y - dy); SetNumber(WidthInput, trim.Width); SetNumber(HeightInput, trim.Height);
            SetNumber(LeftInput, options.BleedLeftMm); SetNumber(TopInput, options.BleedTopMm); SetNumber(RightInput, options.BleedRightMm); SetNumber(BottomInput, options.BleedBottomMm);
        }
        finally { syncing = false; ChangedSettings(); }
    }

    /// <summary>
    /// Applies the final position, then clears the drag so DrawCanvas can recompute padding for the
    /// finished geometry.
    /// </summary>
    internal void EndPointer(Point mm) { MovePointer(mm); dragStart = null; dragOptions = null; DrawCanvas(); }

    /// <summary>
    /// Moves only the named edges and stops each at minimum from the opposite edge, so edges cannot
    /// cross. With left 10 and right 50, dragging "l" to X 60 gives left 49 and width 1.
    /// </summary>
    private static Rect Resize(Rect r, string edge, Point p, double minimum)
    {
        var left = edge.Contains('l') ? Math.Min(p.X, r.Right - minimum) : r.Left;
        var top = edge.Contains('t') ? Math.Min(p.Y, r.Bottom - minimum) : r.Top;
        var right = edge.Contains('r') ? Math.Max(p.X, r.Left + minimum) : r.Right;
        var bottom = edge.Contains('b') ? Math.Max(p.Y, r.Top + minimum) : r.Bottom;
        return new(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Ignored while other work runs. Resetting rendered makes RenderAsync draw even when the page
    /// index is unchanged.
    /// </summary>
    internal async Task LoadAsync()
    {
        if (busy || rendering || closing) return;
        source = capture();
        desired = Math.Clamp(desired, 0, source.Pages.Count - 1);
        Navigator.SetRange(source.Pages.Count, desired + 1);
        rendered = -1;
        LastRender = RenderAsync();
        await LastRender;
    }

    /// <summary>
    /// Called after each await to reject results computed for settings or a source that have
    /// changed since.
    /// </summary>
    private void EnsureUnchanged(long version, string identity, PdfJob captured)
    {
        if (version != settingsVersion || identity != Identity() || captured.Sha256 != capture().Sha256)
            throw new LayoutException("The source or settings changed. Inspect and review a fresh candidate; no change was applied.");
    }

    /// <summary>
    /// Clears previous results first, so nothing from an earlier run stays usable during this one.
    /// Version, identity and options are captured before the await and EnsureUnchanged checks them
    /// after, so edits made during inspection discard its result. Cancellation during close exits
    /// quietly; other failures are shown and leave Review null.
    /// </summary>
    internal async Task InspectAsync()
    {
        if (busy || rendering || closing) return;
        busy = true; Failure = null; Review = null; Prepared = null;
        reviewed.IsChecked = false; afterImage.Source = null; rows.Children.Clear(); details.Text = "";
        UpdateActions();
        try
        {
            var captured = capture();
            var options = Options();
            var version = settingsVersion;
            var identity = Identity();
            source = captured;
            desired = Math.Clamp(Navigator.Value - 1, 0, captured.Pages.Count - 1);
            Navigator.SetRange(captured.Pages.Count, desired + 1);
            status.Text = "Inspecting placement, page selection and missing source extent…";
            var value = await Task.Run(() => DrawPage.Inspect(captured, options, cancellation.Token), cancellation.Token);
            if (closing) return;
            EnsureUnchanged(version, identity, captured);
            // These two snapshots are what CurrentReview later compares against the live settings.
            Review = value; reviewVersion = version; inspectedSettings = identity;
            ShowReview(value);
            // When the shown page is outside the selection, the preview moves to the first
            // selected page.
            if (!value.Pages.Any(p => p.Page == desired + 1))
            {
                desired = value.Pages[0].Page - 1;
                Navigator.Set(desired + 1, false);
            }
            rendered = -1;
            LastRender = RenderAsync();
            await LastRender;
            // The status checks the beginner hold first, then whether the plan can be applied.
            if (Failure is null)
                status.Text = BeginnerHeld() ? BeginnerRemedy : value.CanApply
                    ? "Inspect the per-page rows, then prepare the actual PDF for review."
                    : "HELD · no selected pages will change. Read the page results and adjust the boundaries or explicitly accept blank extension.";
        }
        catch (OperationCanceledException) when (closing) { return; }
        catch (Exception e)
        {
            Failure = e.Message; Review = null; Prepared = null;
            status.Text = "Draw page inspection failed: " + e.Message;
        }
        finally { busy = false; UpdateActions(); FinishClose(); }
    }

    /// <summary>
    /// Adds one button per reviewed page, coloured by held, blank extension or fit; clicking a
    /// button moves the navigator to that page. The summary notes that source extent says nothing
    /// about ink coverage.
    /// </summary>
    private void ShowReview(DrawPageReview value)
    {
        inspectorTabs.SelectedIndex = 1;
        rows.Children.Clear();
        foreach (var p in value.Pages)
        {
            var block = new TextBlock { TextWrapping = TextWrapping.Wrap,
                Text = $"Page {p.Page} · {(p.Held ? "HELD" : p.HasMissingSourceExtent ? "BLANK EXTENSION" : "SOURCE EXTENT FITS")}\n{p.SourceWidthMm:0.###} × {p.SourceHeightMm:0.###} → {p.OutputWidthMm:0.###} × {p.OutputHeightMm:0.###} mm outer\nTrim X {p.XMm:0.###}, Y {p.YMm:0.###} · {p.WidthMm:0.###} × {p.HeightMm:0.###} mm\nMissing L/T/R/B: {p.MissingLeftMm:0.###} / {p.MissingTopMm:0.###} / {p.MissingRightMm:0.###} / {p.MissingBottomMm:0.###} mm\n{p.Reason}",
                Foreground = p.Held ? Brushes.Firebrick : p.HasMissingSourceExtent ? Brushes.DarkOrange : Brushes.DarkSlateGray };
            var button = new Button { Content = block, HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 3, 0, 5), ToolTip = string.Join("\n", p.Notes) };
            var page = p.Page;
            button.Click += (_, _) => Navigator.Set(page, true);
            rows.Children.Add(button);
        }
        details.Text = $"{(BeginnerHeld() ? "HELD · " + BeginnerRemedy + "\n\n" : "")}{value.Pages.Count} selected page(s). {(value.CanApply ? "All selected geometry can be prepared. " : "No partial Apply is allowed. ")}Source extent is not an ink-coverage or bleed-quality check.\n\n" + string.Join("\n\n", value.Notes);
    }

    /// <summary>
    /// Prepares from the options stored in the review rather than the current inputs; CurrentReview
    /// and EnsureUnchanged make sure the two still agree. If the prepared plan's fingerprint
    /// differs from the inspected one it throws, so the preview always matches what was reviewed.
    /// </summary>
    internal async Task PrepareAsync()
    {
        if (busy || rendering || closing) return;
        busy = true; Failure = null; Prepared = null;
        afterImage.Source = null; reviewed.IsChecked = false;
        UpdateActions();
        try
        {
            if (!CurrentReview() || source is null || Review is null) throw new LayoutException("Inspect the current source and settings first.");
            if (!Review.CanApply) throw new LayoutException("The selected geometry is held. Read the page rows and adjust the boundaries.");
            if (BeginnerHeld()) throw new LayoutException(BeginnerRemedy);
            // Uses the inspected source object; EnsureUnchanged compares its hash with the host's
            // current document after the await.
            var captured = source;
            var review = Review;
            var version = settingsVersion;
            var identity = Identity();
            status.Text = "Preparing the exact PDF and rendering its actual appearance…";
            var value = await Task.Run(() => DrawPage.Prepare(captured, review.Options, cancellation.Token), cancellation.Token);
            if (closing) return;
            EnsureUnchanged(version, identity, captured);
            if (value.Review.Fingerprint != review.Fingerprint) throw new LayoutException("The page plan changed. Inspect again.");
            Prepared = value; rendered = -1;
            LastRender = RenderAsync();
            await LastRender;
            if (Failure is null) status.Text = "Actual before/after PDFs are ready. Review the page rows and artwork, acknowledge, then Apply as one Undo step.";
        }
        catch (OperationCanceledException) when (closing) { return; }
        catch (Exception e)
        {
            Failure = e.Message; Prepared = null; afterImage.Source = null;
            status.Text = "Draw page preview failed: " + e.Message;
        }
        finally { busy = false; UpdateActions(); FinishClose(); }
    }

    /// <summary>
    /// One loop serves navigation. While a render runs, NavigatorChanged only updates desired, and
    /// the loop keeps going until the shown page matches. Before and after bitmaps come from the
    /// host for the same page index, and the after side stays empty when nothing is prepared.
    /// </summary>
    private async Task RenderAsync()
    {
        if (rendering || source is null || closing) return;
        rendering = true; UpdateActions();
        var captured = source;
        var version = settingsVersion;
        try
        {
            while (!closing && rendered != desired)
            {
                var page = Math.Clamp(desired, 0, captured.Pages.Count - 1);
                var candidate = Prepared?.Document;
                var beforeImage = await host.ToolBitmapAsync(captured, page, 1200);
                if (closing) return;
                BitmapSource? afterImage = candidate is null ? null : await host.ToolBitmapAsync(candidate, page, 1200);
                // A settings change or a new source during rendering abandons the result without
                // setting rendered.
                if (closing || version != settingsVersion || captured != source) return;
                // If navigation moved on during the awaits, these bitmaps are dropped and the loop
                // renders the new page.
                if (desired == page)
                {
                    sourceBitmap = beforeImage;
                    // The local afterImage shadows the field, so the field is reached through
                    // this.
                    this.afterImage.Source = afterImage;
                    rendered = page;
                    DisplayedPage = page + 1;
                    var size = captured.Pages[page].Size();
                    beforeSize.Text = $"Source page {page + 1} / {captured.Pages.Count} · full upright MediaBox\n{size.Width:0.###} × {size.Height:0.###} mm · source {captured.Sha256[..12]}…";
                    var review = Review?.Pages.FirstOrDefault(p => p.Page == page + 1);
                    // Three captions: nothing prepared yet; a page outside the selection, which
                    // stays as it was; or the reviewed trim and outer size.
                    afterSize.Text = candidate is null ? "No prepared PDF yet. Draw or edit, inspect the page rows, then preview."
                        : review is null ? $"Page {page + 1} is outside the selection and is unchanged.\nCandidate {candidate.Sha256[..12]}…"
                        : $"Page {page + 1} · trim {review.WidthMm:0.###} × {review.HeightMm:0.###} mm\nOuter page {review.OutputWidthMm:0.###} × {review.OutputHeightMm:0.###} mm · artwork 100%\nCandidate {candidate.Sha256[..12]}…";
                    DrawCanvas();
                }
            }
        }
        catch (Exception e)
        {
            // Clearing both previews makes HasPreviews false, which keeps the acknowledgement and
            // Apply disabled.
            Failure = e.Message; sourceBitmap = null; afterImage.Source = null;
            status.Text = "Actual PDF preview failed; Apply is held. " + e.Message;
        }
        finally { rendering = false; UpdateActions(); FinishClose(); }
    }

    /// <summary>
    /// The guards throw instead of returning so ApplyClicked can show the reason. Every gate from
    /// UpdateActions is checked again here, because Apply can be invoked directly.
    /// </summary>
    internal async Task ApplyAsync()
    {
        if (busy || rendering || closing || !CurrentReview() || Prepared is null || Failure is not null || !HasPreviews)
            throw new LayoutException("Prepare actual before/after PDFs for the current source and settings before Apply.");
        if (reviewed.IsChecked != true) throw new LayoutException("Acknowledge the actual page and missing-source review before Apply.");
        if (BeginnerHeld()) throw new LayoutException(BeginnerRemedy);
        busy = true; UpdateActions();
        try
        {
            // Passes the host's current document with the reviewed fingerprint, and
            // DrawPage.ApplyReviewed decides whether the candidate still fits it. Commit is
            // awaited before Prepared and the acknowledgement are cleared, so a failing commit
            // leaves them in place and the exception reaches ApplyClicked.
            var captured = capture();
            var candidate = Prepared;
            var prepared = DrawPage.ApplyReviewed(captured, candidate, candidate.Review.Fingerprint, true, cancellation.Token);
            await commit(captured, prepared, candidate);
            // After clearing, a second Apply needs a fresh preparation.
            Prepared = null; reviewed.IsChecked = false;
            status.Text = "Applied the exact reviewed PDF as one Undo step. Main Undo/Redo restores the previous/result document. Inspect again to draw on the current result; the previews retain the last reviewed change.";
        }
        finally { busy = false; UpdateActions(); FinishClose(); }
    }

    /// <summary>
    /// Exports the page shown in the navigator, as a zero-based index, from the prepared document
    /// rather than the source.
    /// </summary>
    private async Task ExportAsync()
    {
        if (!CurrentReview() || Prepared is null || reviewed.IsChecked != true || !HasPreviews || Failure is not null || exportImage is null)
            throw new LayoutException("Prepare and acknowledge the current actual PDF before exporting its image.");
        busy = true; UpdateActions();
        try { await exportImage(Prepared.Document, Navigator.Value - 1); }
        finally { busy = false; UpdateActions(); FinishClose(); }
    }

    /// <summary>
    /// The first close request sets closing and cancels running work. While busy or rendering, the
    /// close is cancelled, and FinishClose completes it once the last task's finally runs.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (allowClose) return;
        closing = true; cancellation.Cancel();
        if (busy || rendering)
        {
            e.Cancel = true;
            status.Text = "Cancelling preparation and draining the active PDF preview before closing…";
            return;
        }
        allowClose = true;
    }

    /// <summary>
    /// Posted through the dispatcher so Close runs after the current finally block unwinds;
    /// allowClose lets OnClosing pass it and prevents a second posting.
    /// </summary>
    private void FinishClose()
    {
        if (closing && !busy && !rendering && !allowClose)
        {
            allowClose = true;
            Dispatcher.BeginInvoke(Close);
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    private static void AddHeading(string text, Panel controls)
        => controls.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 3) });

    /// <summary>
    /// The hint becomes the input's tooltip.
    /// </summary>
    internal static void AddField(Panel parent, string label, FrameworkElement input, string hint)
    {
        var field = new StackPanel { Margin = new Thickness(0, 0, 8, 3) };
        field.Children.Add(new TextBlock { Text = label });
        field.Children.Add(input);
        input.ToolTip = hint;
        parent.Children.Add(field);
    }

    private static void AddToolbarButton(string text, Action action, Panel toolbar)
    {
        var button = new Button { Content = text, Padding = new Thickness(6, 2, 6, 2) };
        button.Click += (_, _) => action();
        toolbar.Children.Add(button);
    }

    private void ZoomOut() => SetZoom(zoom / 1.25);
    private void ZoomIn() => SetZoom(zoom * 1.25);
    private void ResetZoom() => SetZoom(1);

    private void SettingTextChanged(object sender, TextChangedEventArgs e) => ChangedSettings();
    private void ScopeChanged(object sender, SelectionChangedEventArgs e) => ChangedSettings();
    private void MissingChanged(object sender, SelectionChangedEventArgs e) => ChangedSettings();

    /// <summary>
    /// wasCentred is true when the previous item's text was "Centre on each page"; ChangePlacement
    /// uses it to convert X/Y.
    /// </summary>
    private void PlacementChanged(object sender, SelectionChangedEventArgs e)
        => ChangePlacement(e.RemovedItems.Count > 0 && e.RemovedItems[0]?.ToString() == "Centre on each page");

    /// <summary>
    /// Gesture 0 shows a crosshair and the other gestures a move cursor.
    /// </summary>
    private void GestureChanged(object sender, SelectionChangedEventArgs e)
        => canvas.Cursor = gesture.SelectedIndex == 0 ? Cursors.Cross : Cursors.SizeAll;

    /// <summary>
    /// Stores the task in Ready so callers can await the inspection or preparation.
    /// </summary>
    private void InspectClicked(object sender, RoutedEventArgs e) => Ready = InspectAsync();
    private void PrepareClicked(object sender, RoutedEventArgs e) => Ready = PrepareAsync();

    /// <summary>
    /// As the async void event entry point, it catches every exception and shows it in the status
    /// line.
    /// </summary>
    private async void ApplyClicked(object sender, RoutedEventArgs e)
    {
        try { await ApplyAsync(); }
        catch (Exception ex) { status.Text = ex.Message; UpdateActions(); }
    }

    private async void ExportClicked(object sender, RoutedEventArgs e)
    {
        try { await ExportAsync(); }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    private void SaveClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save Draw new page settings",
                Filter = "Draw page settings (*.drawpage.json)|*.drawpage.json",
                FileName = "Draw page.drawpage.json",
                AddExtension = true
            };
            if (dialog.ShowDialog(this) == true) SaveSettings(dialog.FileName);
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    private void LoadClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new OpenFileDialog
            {
                Title = "Load Draw new page settings",
                Filter = "Draw page settings (*.drawpage.json)|*.drawpage.json|JSON (*.json)|*.json"
            };
            if (dialog.ShowDialog(this) == true) LoadSettings(dialog.FileName);
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    private void ReviewedChecked(object sender, RoutedEventArgs e) => UpdateActions();
    private void ReviewedUnchecked(object sender, RoutedEventArgs e) => UpdateActions();

    /// <summary>
    /// Ignored during batch writes, busy work or closing. In current-page scope the page number is
    /// part of the selection, so navigating invalidates the review. A new render starts only when
    /// none is running, because a running one picks up desired.
    /// </summary>
    private void NavigatorChanged(int page)
    {
        if (syncing || busy || closing) return;
        desired = Navigator.Value - 1;
        if (scope.SelectedIndex == 0) ChangedSettings();
        if (!rendering) LastRender = RenderAsync();
    }

    private void SourceScrollSizeChanged(object sender, SizeChangedEventArgs e) => DrawCanvas();

    /// <summary>
    /// Mouse positions are mapped to millimetres first, and capture keeps move and up events
    /// arriving when the pointer leaves the canvas.
    /// </summary>
    private void CanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (BeginPointer(World(e.GetPosition(canvas))))
        {
            canvas.CaptureMouse();
            e.Handled = true;
        }
    }

    private void CanvasMouseMove(object sender, MouseEventArgs e)
    {
        if (dragStart is not null)
        {
            MovePointer(World(e.GetPosition(canvas)));
            e.Handled = true;
        }
    }

    private void CanvasMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (dragStart is not null)
        {
            EndPointer(World(e.GetPosition(canvas)));
            canvas.ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    /// <summary>
    /// This also fires after the release in CanvasMouseUp. If capture is lost some other way,
    /// clearing here ends the drag without a final move.
    /// </summary>
    private void CanvasLostMouseCapture(object sender, MouseEventArgs e)
    {
        dragStart = null;
        dragOptions = null;
    }

    /// <summary>
    /// Ctrl plus wheel zooms by 1.25 or its inverse 0.8 per notch; other wheel events are left for
    /// scrolling.
    /// </summary>
    private void CanvasMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            SetZoom(zoom * (e.Delta > 0 ? 1.25 : 0.8));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Captures the source and starts the first render once the window is loaded.
    /// </summary>
    private void WindowLoaded(object sender, RoutedEventArgs e) => Ready = LoadAsync();

    /// <summary>
    /// The saved settings file's shape; LoadSettings requires the schema name and version 1.
    /// </summary>
    private sealed record SettingsFile(string Schema, int Version, DrawPageOptions Options);
}

/// <summary>The page scopes in the order of the scope list (see SelectedPages).</summary>
internal enum DrawPageScope { CurrentPage, Odd, Even, Range, All }
