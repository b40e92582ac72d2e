/*
 * Lets the user plan, preview and apply page turning, resizing and artwork scaling for the current
 * job, one step at a time. InspectAsync takes a snapshot of the job and options and computes a
 * per-page review on a worker thread. PrepareAsync builds the candidate PDF from that same
 * snapshot. RenderAsync shows one page of each PDF side by side, and ApplyAsync passes the
 * verified result to the commit delegate. Every option edit raises settingsVersion, and
 * CurrentReview also compares an Identity JSON snapshot and the job's Sha256, so stale results can
 * never be prepared or applied. The busy, rendering and closing flags stop these operations from
 * overlapping and hold back the window's close until running work has drained.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class StandardisePagesWindow : Window
{
    /// <summary>
    /// Supplies the Beginner mode flag, the page list selection and ToolBitmapAsync, which renders
    /// every preview bitmap.
    /// </summary>
    private readonly MainWindow host;
    /// <summary>
    /// Called again at each stage, so edits made to the working job while the dialog is open are
    /// caught by comparing Sha256 values.
    /// </summary>
    private readonly Func<PdfJob> capture;
    /// <summary>
    /// Receives the freshly captured job, the verified result and the prepared data, in that order;
    /// ApplyAsync awaits it before clearing Prepared.
    /// </summary>
    private readonly Func<PdfJob, PdfJob, StandardisationPrepared, Task> commit;
    /// <summary>
    /// Cancelled once, when closing starts; it is never replaced, so no further worker call can run
    /// after the first close attempt.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();

    private readonly TextBlock details = Text(), status = Text(), reference = Text(), beforeSize = Text(),
        afterSize = Text(), limits = Text(), summary = Text(), artworkHint = Text(),
        sizeOrigin = Text(), selectionOrigin = Text();
    private readonly Image beforeImage = new(), afterImage = new();
    private readonly StackPanel pages = new();
    private readonly ComboBox orientation = Choice<StandardOrientation>();
    private readonly ComboBox direction = Choice<StandardRotationDirection>(),
        size = Choice<StandardPageSize>(),
        artwork = Choice<StandardArtworkFit>();
    private readonly Button inspect = new(), prepare = new(), apply = new();
    private readonly CheckBox reviewed = new()
    {
        Margin = new(0, 7, 0, 7)
    };
    /// <summary>
    /// UpdateActions enables every control in this list only while no inspection, preparation,
    /// render or close is in progress.
    /// </summary>
    private readonly List<FrameworkElement> settings = [];
    /// <summary>
    /// Square tolerance in millimetres; the shortcuts and page matching reject values outside 0–2.
    /// </summary>
    private readonly TextBox tolerance = new() { Width = 70, Text = "2" };
    /// <summary>
    /// One-based source page number used by MatchSelectedPage; PageNavigated keeps it in step with
    /// the previewed page.
    /// </summary>
    private readonly TextBox matchPage = new() { Width = 70, Text = "1" };
    private readonly ComboBox preset = new() { Width = 175 };
    private readonly ComboBox selection = new() { Width = 175 };
    private readonly Button swap = new()
    {
        Content = "Swap width/height",
        Width = 145,
        Margin = new(0, 0, 8, 4)
    };
    private readonly Button match = new()
    {
        Content = "Match this page",
        Width = 130,
        Margin = new(0, 0, 8, 4)
    };
    private readonly StackPanel directionPanel, customPanel, artworkPanel;
    /// <summary>
    /// UpdateActions skips the visibility toggle while this is null.
    /// </summary>
    private FrameworkElement? tolerancePanel;

    internal TextBox PageRangeInput { get; }
    internal TextBox WidthInput { get; } = new() { Width = 96 };
    internal TextBox HeightInput { get; } = new() { Width = 96 };
    internal PageNavigator Navigator { get; }
    internal PreviewZoom BeforeZoom { get; }
    internal PreviewZoom AfterZoom { get; }
    internal StandardisationReview? Review { get; private set; }
    internal StandardisationPrepared? Prepared { get; private set; }
    /// <summary>
    /// Holds the task of the last Inspect or Prepare click, so callers can await its completion.
    /// </summary>
    internal Task Ready { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// The most recent render task, kept so callers can await the preview that an inspection,
    /// preparation or navigation started.
    /// </summary>
    internal Task? LastRender { get; private set; }
    private PdfJob? source;
    /// <summary>
    /// busy covers Inspect, Prepare and Apply; rendering covers RenderAsync. allowClose lets the
    /// deferred close pass through OnClosing, and syncing silences PageNavigated while the
    /// navigator range is reset.
    /// </summary>
    private bool busy, rendering, closing, allowClose, syncing;
    internal string Status => status.Text;
    internal string Details => details.Text;
    internal string Reference => reference.Text;
    internal string BeforeSize => beforeSize.Text;
    internal string AfterSize => afterSize.Text;
    internal string Summary => summary.Text;
    internal bool DirectionVisible => directionPanel.Visibility == Visibility.Visible;
    internal bool CustomVisible => customPanel.Visibility == Visibility.Visible;
    internal bool ArtworkVisible => artworkPanel.Visibility == Visibility.Visible;
    internal string SizeOrigin => sizeOrigin.Text;
    internal string SelectionOrigin => selectionOrigin.Text;
    internal string? Failure { get; private set; }
    internal bool HasPreviews => beforeImage.Source is not null && afterImage.Source is not null;
    internal int DisplayedPage { get; private set; }
    internal CheckBox ReviewAcknowledgement => reviewed;
    internal Button ApplyButton => apply;
    /// <summary>
    /// desired and rendered are indexes into Review.Pages; rendered is -1 when nothing current is
    /// shown, which forces RenderAsync to draw again.
    /// </summary>
    private int desired, rendered, syncingValue;
    /// <summary>
    /// reviewVersion stays at -1 until an inspection succeeds, so it can never equal
    /// settingsVersion, which starts at 0.
    /// </summary>
    private long settingsVersion = 0, reviewVersion = -1;
    /// <summary>
    /// Identity JSON taken when the current review was started; CurrentReview requires the live
    /// options to still match it exactly.
    /// </summary>
    private string? inspectedSettings;
    private const string BeginnerRemedy =
        "Beginner page sizes are 50–450 mm. Choose a target within those limits or switch the main " +
        "workspace to Standard for 20–2,000 mm, then inspect again.";

    private static TextBlock Text() => new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 5, 0, 5)
    };

    /// <summary>
    /// Each item pairs an enum value with its Friendly label, so SelectedValue returns the enum
    /// value itself and the first declared value starts selected.
    /// </summary>
    private static ComboBox Choice<T>() where T : struct, Enum => new()
    {
        Width = 175,
        ItemsSource = Enum.GetValues<T>().Select(v => new KeyValuePair<T, string>(v, Friendly(v))).ToArray(),
        DisplayMemberPath = nameof(KeyValuePair<T, string>.Value),
        SelectedValuePath = nameof(KeyValuePair<T, string>.Key),
        SelectedIndex = 0
    };

    /// <summary>
    /// Enum values not listed here are shown with their ToString name.
    /// </summary>
    private static string Friendly<T>(T value) where T : struct, Enum => value switch
    {
        StandardOrientation.NoChange => "Keep each orientation",
        StandardPageSize.NoChange => "Keep each page size",
        StandardPageSize.MatchLargest => "Match largest page",
        StandardPageSize.MatchSmallest => "Match smallest page",
        StandardPageSize.Custom => "Custom size",
        StandardArtworkFit.Proportional => "Fit proportionally",
        StandardArtworkFit.Stretch => "Stretch to fill",
        StandardArtworkFit.OneHundredPercent => "Keep artwork at 100%",
        StandardRotationDirection.Clockwise => "↻ Clockwise 90°",
        StandardRotationDirection.Anticlockwise => "↺ Anticlockwise 90°",
        _ => value.ToString()!
    };

    /// <summary>
    /// Tries the current culture first and then the invariant culture. In a culture that uses a
    /// comma as the decimal mark, "2,5" parses as 2.5 on the first try and "2.5" parses on the
    /// second. NaN and infinities are refused even when they parse.
    /// </summary>
    private static double Number(TextBox input, string label)
    {
        if ((!double.TryParse(input.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) &&
            !double.TryParse(input.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) ||
            !double.IsFinite(value))
            throw new LayoutException($"{label} needs a finite number. Correct the value, then inspect again.");
        return value;
    }

    /// <summary>
    /// Writes the inputs with round-trip "R" formatting, so Number reads back the same double. The
    /// origin label is set last because ChangedSettings clears it, and the input edits above may
    /// trigger ChangedSettings.
    /// </summary>
    private void SetFixedSize(double width, double height, string origin)
    {
        size.SelectedValue = StandardPageSize.Custom;
        WidthInput.Text = width.ToString("R", CultureInfo.CurrentCulture);
        HeightInput.Text = height.ToString("R", CultureInfo.CurrentCulture);
        sizeOrigin.Text = $"{origin} · saved as fixed Custom dimensions.";
        sizeOrigin.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Paper entries store width and height; landscape swaps them. The preset list is returned to
    /// its first entry so the same name can be picked again and raise a new selection change.
    /// </summary>
    internal void UseNamedSize(string name)
    {
        if (!Imposer.Papers.TryGetValue(name, out var paper))
            throw new LayoutException("Choose a supported named paper size.");
        var landscape = orientation.SelectedValue is StandardOrientation.Landscape;
        SetFixedSize(landscape ? paper.height : paper.width, landscape ? paper.width : paper.height, name);
        preset.SelectedIndex = 0;
    }

    /// <summary>
    /// Copies a source page's MediaBox size as fixed Custom dimensions, turned to the chosen
    /// orientation. With Portrait and a tolerance of 2, a 297 × 210 page differs by 87 and is wider
    /// than tall, so it becomes 210 × 297. A 210 × 211 page is within tolerance and keeps its
    /// order.
    /// </summary>
    internal void MatchSelectedPage(int? pageNumber = null)
    {
        var captured = capture();
        if (pageNumber is { } selected)
            matchPage.Text = selected.ToString(CultureInfo.CurrentCulture);
        // The page number is one-based, so page 1 maps to Pages[0].
        if (!int.TryParse(
                matchPage.Text, NumberStyles.Integer, CultureInfo.CurrentCulture,
                out var page) ||
            page < 1 || page > captured.Pages.Count)
            throw new LayoutException($"Choose a source page number from 1 to {captured.Pages.Count} to copy its size.");
        var (width, height) = captured.Pages[page - 1].Size(BoxKind.Media);
        var tol = Number(tolerance, "Square tolerance");
        if (tol is < 0 or > 2) throw new LayoutException("Square tolerance must be 0–2 mm.");
        if (Math.Abs(width - height) > tol &&
            ((orientation.SelectedValue is StandardOrientation.Portrait && width > height) ||
            (orientation.SelectedValue is StandardOrientation.Landscape && height > width)))
            (width, height) = (height, width);
        SetFixedSize(
            width,
            height,
            $"Copied page {page} after orientation: {width:0.###} × {height:0.###} mm");
        status.Text = "Page size copied. Inspect and preview the fixed dimensions before applying; " +
            "a saved sequence will reuse this size.";
    }

    /// <summary>
    /// Turns a shortcut into page-range text. Matching pages are listed in ascending order and
    /// joined into runs, so pages 1,2,3,5,7,8 become "1-3,5,7-8". "All pages" writes "all" and
    /// returns before any range is built.
    /// </summary>
    internal void SelectSourcePages(string choice)
    {
        var captured = capture();
        if (choice == "All pages")
        {
            PageRangeInput.Text = "all";
            selectionOrigin.Text = "All source pages, including square pages.";
            return;
        }
        int[] pages;
        if (choice == "Current page")
        {
            // Prefers this dialog's own previewed page. Next it uses the owner's page, but only if
            // the owner shows the source with the same Sha256. Otherwise it falls back to the host
            // page list, where a missing selection of -1 becomes 0 and is then clamped to page 1.
            var window = Owner as PortraitDocumentWindow;
            var displayedPage = window is not null && window.IsSource &&
                window.DisplayedPage > 0 && window.DisplayedSourceSha == captured.Sha256
                ? window.DisplayedPage
                : host.PageList.SelectedIndex + 1;
            pages = [Math.Clamp(
                DisplayedPage > 0 ? DisplayedPage : displayedPage,
                1, captured.Pages.Count)];
        }
        else if (choice is "All portrait pages" or "All landscape pages")
        {
            var square = Number(tolerance, "Square tolerance");
            if (square is < 0 or > 2) throw new LayoutException("Square tolerance must be 0–2 mm.");
            // The comparison is strict, so a page whose sides differ by no more than the tolerance
            // counts as square and falls in neither orientation.
            pages = captured.Pages.Where(p =>
            {
                var (width, height) = p.Size(BoxKind.Media);
                return choice == "All portrait pages"
                    ? height - width > square
                    : width - height > square;
            }).Select(p => p.Index + 1).ToArray();
        }
        else throw new LayoutException("Choose a supported source-page selection shortcut.");
        // Throwing here leaves PageRangeInput untouched, as the message tells the user.
        if (pages.Length == 0)
            throw new LayoutException(
                "No source pages match this orientation; square pages are excluded. The previous selection was kept.");
        var runs = new List<string>();
        var start = pages[0];
        var end = start;
        foreach (var page in pages.Skip(1))
        {
            if (page == end + 1)
                end = page;
            else
            {
                runs.Add(start == end
                    ? start.ToString(CultureInfo.InvariantCulture)
                    : $"{start}-{end}");
                start = end = page;
            }
        }
        // Closes the final run, which the loop never adds.
        runs.Add(start == end
            ? start.ToString(CultureInfo.InvariantCulture)
            : $"{start}-{end}");
        var value = string.Join(",", runs);
        if (value.Length > 8192)
            throw new LayoutException("This captured selection exceeds the supported page-range length. Choose a smaller range.");
        // The range is written before the origin text, because PageRangeChanged replaces that text
        // on every range edit.
        PageRangeInput.Text = value;
        selectionOrigin.Text = $"Captured {pages.Length} {(choice == "Current page" ? "current" : choice == "All portrait pages" ? "portrait" : "landscape")} page(s). Saved sequences reuse these page numbers; choose again to refresh.";
    }

    /// <summary>
    /// Width and height are parsed only for Custom size, but the tolerance is always parsed, so
    /// invalid tolerance text blocks every inspection.
    /// </summary>
    private StandardisationOptions Options() => new(
        PageRangeInput.Text, (StandardOrientation)orientation.SelectedValue!,
        (StandardRotationDirection)direction.SelectedValue!, (StandardPageSize)size.SelectedValue!,
        (StandardArtworkFit)artwork.SelectedValue!,
        size.SelectedValue is StandardPageSize.Custom ? Number(WidthInput, "Custom width") : null,
        size.SelectedValue is StandardPageSize.Custom ? Number(HeightInput, "Custom height") : null,
        Number(tolerance, "Square tolerance"), 1);

    internal StandardisationOptions OptionsForCheck() => Options();

    internal void SetOptionsForCheck(StandardisationOptions value)
    {
        PageRangeInput.Text = value.Pages;
        orientation.SelectedValue = value.Orientation;
        direction.SelectedValue = value.Direction;
        size.SelectedValue = value.Size;
        artwork.SelectedValue = value.Artwork;
        // Width and height are written only when the options carry them, so the previous text
        // stays for non-Custom sizes.
        if (value.WidthMm is { } width)
            WidthInput.Text = width.ToString(CultureInfo.CurrentCulture);
        if (value.HeightMm is { } height)
            HeightInput.Text = height.ToString(CultureInfo.CurrentCulture);
        tolerance.Text = value.SquareToleranceMm.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Serialises the raw text of the inputs, so "2" and "2.0" count as different settings even
    /// though they parse to the same number.
    /// </summary>
    private string Identity() => System.Text.Json.JsonSerializer.Serialize(new
    {
        pages = PageRangeInput.Text,
        orientation = orientation.SelectedValue,
        direction = direction.SelectedValue,
        size = size.SelectedValue,
        artwork = artwork.SelectedValue,
        width = WidthInput.Text,
        height = HeightInput.Text,
        square = tolerance.Text
    });

    /// <summary>
    /// Runs on every option edit. It raises the version, which outdates any review in progress, and
    /// drops the acknowledgement, the plan, the after preview and the page list, so nothing built
    /// from old options can be prepared or applied.
    /// </summary>
    private void ChangedSettings()
    {
        settingsVersion++;
        reviewed.IsChecked = false;
        Prepared = null;
        Review = null;
        afterImage.Source = null;
        afterSize.Text = "Options changed · inspect and prepare a new preview.";
        sizeOrigin.Text = "";
        sizeOrigin.Visibility = Visibility.Collapsed;
        rendered = -1;
        reference.Text = "Options changed · inspect to see the current reference and target.";
        pages.Children.Clear();
        details.Text = "";
        UpdateActions();
    }

    /// <summary>
    /// A review is current only if it was made from the same job hash, the same settings version
    /// and the same option text. If capture or Identity throws, the review is treated as not
    /// current instead of passing the exception to UpdateActions.
    /// </summary>
    private bool CurrentReview()
    {
        try
        {
            return source is not null && Review is not null && reviewVersion == settingsVersion &&
                inspectedSettings == Identity() && capture().Sha256 == source.Sha256;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The single place that sets control state. Preparation needs a current, applicable review
    /// that Beginner limits do not hold. Acknowledgement also needs a prepared plan with changes,
    /// both previews and no failure, and Apply needs the box ticked.
    /// </summary>
    private void UpdateActions()
    {
        var idle = !busy && !rendering && !closing;
        var current = CurrentReview();
        limits.Text = host.Beginner
            ? "Beginner: changed page sizes must remain within 50–450 mm. Switch the main workspace to Standard for 20–2,000 mm."
            : "Custom/target page sizes: 20–2,000 mm. Orientation-only changes retain existing paper dimensions.";
        foreach (var control in settings)
            control.IsEnabled = idle;
        var custom = size.SelectedValue is StandardPageSize.Custom;
        WidthInput.IsEnabled = HeightInput.IsEnabled = idle && custom;
        swap.IsEnabled = idle && custom;
        customPanel.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        var turning = orientation.SelectedValue is not StandardOrientation.NoChange;
        var resizing = size.SelectedValue is not StandardPageSize.NoChange;
        direction.IsEnabled = idle && turning;
        directionPanel.Visibility = turning ? Visibility.Visible : Visibility.Collapsed;
        if (tolerancePanel is not null)
            tolerancePanel.Visibility = turning ? Visibility.Visible : Visibility.Collapsed;
        artwork.IsEnabled = idle && resizing;
        artworkPanel.Visibility = resizing ? Visibility.Visible : Visibility.Collapsed;
        artworkHint.Text = resizing
            ? artwork.SelectedValue switch
            {
                StandardArtworkFit.OneHundredPercent => "Centre artwork at 100%. Paper must contain the whole original page; a smaller target is held for explicit crop review.",
                StandardArtworkFit.Stretch => "Fill the paper with separate width and height scales. Shapes, photos and type can distort.",
                _ => "Enlarge or reduce evenly to fit the whole page. Centre it and show any blank bands."
            }
            : "Artwork stays at 100%. Paper keeps each page's own size after any turn.";
        // The summary is only rebuilt from the choices while no review is current, so the counts
        // written by ShowReview stay until the options change.
        if (!current)
        {
            summary.Text = !turning && !resizing
                ? "Keep every selected page as it is."
                : $"{(turning
                    ? "Turn only mismatches " + (direction.SelectedValue is StandardRotationDirection.Clockwise ? "↻ clockwise" : "↺ anticlockwise") + " to " + orientation.SelectedValue!.ToString()!.ToLowerInvariant()
                    : "Keep each orientation")}. {(resizing
                    ? "Use a common paper size; " + (artwork.SelectedValue is StandardArtworkFit.OneHundredPercent ? "keep artwork at 100%." : artwork.SelectedValue is StandardArtworkFit.Stretch ? "stretch artwork to fill." : "fit artwork proportionally.")
                    : "Keep paper and artwork sizes.")}";
        }
        inspect.IsEnabled = idle;
        // Review! is reached only when current is true, and that already proves Review is not
        // null.
        prepare.IsEnabled = idle && current && Review!.CanApply && !BeginnerHeld();
        reviewed.IsEnabled = idle && current && Prepared is not null &&
            Prepared.Review.ChangedPages > 0 && !BeginnerHeld() && HasPreviews && Failure is null;
        apply.IsEnabled = reviewed.IsEnabled && reviewed.IsChecked == true;
        pages.IsEnabled = idle;
        Navigator.IsEnabled = !busy && !closing && current;
    }

    /// <summary>
    /// Only pages whose paper size changes are checked against PaperPolicy.BeginnerSize; pages that
    /// are only turned keep their own size and are never held here.
    /// </summary>
    private bool BeginnerHeld() => host.Beginner && Review is not null &&
        Review.Pages.Any(p => p.Resized && !PaperPolicy.BeginnerSize(p.AfterWidthMm, p.AfterHeightMm));

    /// <summary>
    /// Writes the counts, the reference line and one button per reviewed page. A button moves both
    /// previews to its page through the navigator without changing the page range.
    /// </summary>
    private void ShowReview(StandardisationReview value)
    {
        var turns = value.Pages.Count(p => p.QuarterTurnDegrees != 0);
        var unchanged = value.Pages.Count(p => !p.Changed);
        summary.Text =
            $"{value.Pages.Count} selected · {turns} to turn · " +
            $"{value.ResizedPages} paper sizes to change · {unchanged} unchanged. " +
            (!value.CanApply || BeginnerHeld() ? "Held: review the explanation before applying."
                : value.ChangedPages == 0 ? "No job change is needed."
                    : "Preview the actual result before applying.");
        reference.Text = value.ReferencePage is { } referencePage
            ? $"Reference: document page {referencePage} · {value.TargetWidthMm:0.###} × " +
                $"{value.TargetHeightMm:0.###} mm after orientation · chosen by physical area"
            : value.TargetWidthMm is { } width && value.TargetHeightMm is { } height
                ? $"Custom target: {width:0.###} × {height:0.###} mm · dimensions are used exactly as entered"
                : "Keep sizes: each page keeps its own paper size after any required quarter-turn.";
        pages.Children.Clear();
        for (var offset = 0; offset < value.Pages.Count; offset++)
        {
            // A for-loop variable is shared by every closure, so each button captures its own copy
            // of the offset.
            var index = offset;
            var page = value.Pages[offset];
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = $"Page {page.Page} · {(page.Held ? "HELD" : page.Changed ? "CHANGE" : "UNCHANGED")}",
                FontWeight = FontWeights.SemiBold,
                Foreground = page.Held ? Brushes.Firebrick : page.Changed ? Brushes.DarkSlateBlue : Brushes.DarkSlateGray
            });
            stack.Children.Add(new TextBlock
            {
                Text = PageDescription(page),
                TextWrapping = TextWrapping.Wrap
            });
            var button = new Button
            {
                Content = stack,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new(0, 4, 0, 7),
                ToolTip = "Show this source page in both previews. This does not change the page selection."
            };
            button.Click += (_, _) => Navigator.Set(index + 1, true);
            pages.Children.Add(button);
        }
        details.Text = (BeginnerHeld() ? "HELD · " + BeginnerRemedy + "\n\n" : "") +
            $"{value.ChangedPages} page(s) need changes; {value.ResizedPages} need resizing.\n" +
            (value.CanApply ? "The requested transformation is supported."
                : "HELD · no pages will be changed. Read the explanation and suggested remedies below.") +
            "\n\n" + string.Join("\n\n", value.Notes);
    }

    /// <summary>
    /// A positive QuarterTurnDegrees is shown as clockwise and a negative one as anticlockwise.
    /// Scales that differ by no more than 0.000001 count as equal, so 0.5 × 0.5 reports proportions
    /// retained and 0.5 × 0.6 warns of distortion.
    /// </summary>
    private static string PageDescription(StandardisationPage page)
    {
        var turn = page.QuarterTurnDegrees == 0
            ? "No extra turn"
            : $"{(page.QuarterTurnDegrees > 0 ? "↻" : "↺")} {Math.Abs(page.QuarterTurnDegrees)}° {(page.QuarterTurnDegrees > 0 ? "clockwise" : "anticlockwise")}";
        var equal = Math.Abs(page.ScaleX - page.ScaleY) <= 0.000001 ? "Equal scales · proportions retained." : "DIFFERENT SCALES · artwork will distort.";
        var bands = $"Blank bands · left {page.BlankLeftMm:0.###}, right {page.BlankRightMm:0.###}, " +
            $"top {page.BlankTopMm:0.###}, bottom {page.BlankBottomMm:0.###} mm";
        return $"{page.BeforeWidthMm:0.###} × {page.BeforeHeightMm:0.###} → {page.AfterWidthMm:0.###} × {page.AfterHeightMm:0.###} mm\n" +
            $"{turn} · PDF rotation {page.RotationBefore}° → {page.RotationAfter}°\n" +
            $"Artwork width {page.ScaleX * 100d:0.###}% · height {page.ScaleY * 100d:0.###}%\n" +
            $"{equal}\n{bands}\n{page.Reason}\n{string.Join("\n", page.Notes)}";
    }

    /// <summary>
    /// Throws if the settings version, the option text or the job hash moved while worker code ran,
    /// so a result from an old snapshot is never stored.
    /// </summary>
    private void EnsureUnchanged(long version, string identity, PdfJob captured)
    {
        if (version != settingsVersion || identity != Identity() || capture().Sha256 != captured.Sha256)
            throw new LayoutException("The source document or options changed while this review was " +
                "being prepared. Inspect again; no changes were applied.");
    }

    /// <summary>
    /// Clears every earlier result first, so the controls show nothing stale while the calculation
    /// runs. Then it takes the job, options, version and identity together before the worker call,
    /// and checks them again afterwards.
    /// </summary>
    internal async Task InspectAsync()
    {
        if (busy || rendering || closing) return;
        busy = true; Failure = null; Review = null; Prepared = null; inspectedSettings = null;
        reviewVersion = -1;
        reviewed.IsChecked = false; pages.Children.Clear(); details.Text = "";
        beforeImage.Source = afterImage.Source = null; beforeSize.Text = afterSize.Text = "";
        DisplayedPage = 0; rendered = -1; UpdateActions();
        try
        {
            var captured = capture();
            var options = Options();
            var version = settingsVersion;
            var identity = Identity();
            source = captured;
            status.Text = "Calculating the actual page rotations, sizes and artwork scales…";
            var review = await Task.Run(() => PageStandardisation.Inspect(
                captured, options, cancellation.Token), cancellation.Token);
            // Returning here still runs the finally block, which lets FinishClose complete a close
            // that is waiting.
            if (closing) return;
            EnsureUnchanged(version, identity, captured);
            Review = review;
            inspectedSettings = identity;
            reviewVersion = version;
            ShowReview(review);
            // The syncing flag stops PageNavigated from starting its own render while the range is
            // reset; the render below then shows the first reviewed page.
            syncing = true;
            Navigator.SetRange(review.Pages.Count, 1);
            desired = 0;
            syncing = false;
            LastRender = RenderAsync();
            await LastRender;
            if (Failure is null)
                status.Text = BeginnerHeld()
                    ? BeginnerRemedy
                    : !review.CanApply
                    ? "Changes are held. The page details explain the problem and the available remedies. No partial changes are applied."
                        : review.ChangedPages == 0
                            ? "All selected pages already match these choices. No job change or Undo step is needed; you can still preview both PDFs."
                            : "Inspect the per-page changes, then prepare the actual before/after PDF. The working job is still unchanged.";
        }
        catch (OperationCanceledException) when (closing)
        {
            return;
        }
        catch (Exception exception)
        {
            Failure = exception.Message;
            Review = null;
            Prepared = null;
            status.Text = "Standardisation could not be inspected: " + exception.Message;
        }
        finally { busy = false; UpdateActions(); FinishClose(); }
    }

    /// <summary>
    /// Builds the candidate PDF from the inspected snapshot and its stored options, not from a new
    /// capture. The fingerprint check then makes sure the prepared plan is the one the user
    /// reviewed.
    /// </summary>
    internal async Task PrepareAsync()
    {
        if (busy || rendering || closing) return;
        busy = true; Failure = null; Prepared = null; afterImage.Source = null;
        reviewed.IsChecked = false; UpdateActions();
        try
        {
            if (!CurrentReview() || source is null || Review is null)
                throw new LayoutException("Inspect the current source and options before preparing a PDF.");
            if (BeginnerHeld()) throw new LayoutException(BeginnerRemedy);
            if (!Review.CanApply)
                throw new LayoutException("The inspected changes are held. Read the per-page details " +
                    "and remedies, change the options, then inspect again.");
            var captured = source;
            var review = Review;
            var version = settingsVersion;
            var identity = Identity();
            status.Text = "Preparing and rendering the exact standardised PDF…";
            var prepared = await Task.Run(() => PageStandardisation.Prepare(
                captured, review.Options, cancellation.Token), cancellation.Token);
            if (closing) return;
            EnsureUnchanged(version, identity, captured);
            if (prepared.Review.Fingerprint != review.Fingerprint)
                throw new LayoutException("The calculated page plan changed. Inspect the source again before accepting a preview.");
            Prepared = prepared;
            // Setting rendered to -1 forces the current page to be drawn again, now with the after
            // image.
            rendered = -1;
            LastRender = RenderAsync();
            await LastRender;
            if (Failure is null)
                status.Text = review.ChangedPages == 0
                    ? "Both previews are the unchanged source. Apply is unavailable because no change or Undo step is needed."
                    : "Both previews show actual PDFs. Check the sizes, rotation, scaling and blank bands, acknowledge the review, then Apply.";
        }
        catch (OperationCanceledException) when (closing)
        {
            return;
        }
        catch (Exception exception)
        {
            Failure = exception.Message;
            Prepared = null;
            afterImage.Source = null;
            afterSize.Text = "No current prepared PDF.";
            status.Text = "Standardisation preview could not finish: " + exception.Message;
        }
        finally { busy = false; UpdateActions(); FinishClose(); }
    }

    /// <summary>
    /// Renders until the shown page matches desired. Navigation only changes desired while a render
    /// runs, so this loop picks up the newest request. The same zero-based page index is used in
    /// the source and the prepared PDF.
    /// </summary>
    private async Task RenderAsync()
    {
        if (rendering || source is null || Review is null || closing) return;
        rendering = true; UpdateActions();
        var captured = source;
        var review = Review;
        var version = settingsVersion;
        try
        {
            while (!closing && rendered != desired)
            {
                var index = Math.Clamp(desired, 0, review.Pages.Count - 1);
                var pageNumber = review.Pages[index].Page;
                var candidate = Prepared?.Document;
                var before = await host.ToolBitmapAsync(captured, pageNumber - 1, 750);
                if (closing) return;
                var after = candidate is not null
                    ? await host.ToolBitmapAsync(candidate, pageNumber - 1, 750)
                    : null;
                // Stops without showing anything if the options or the review changed during
                // rendering.
                if (closing || version != settingsVersion || review != Review) return;
                // If the user moved on while these bitmaps rendered, they are dropped and the loop
                // draws the newer page.
                if (desired == index)
                {
                    beforeImage.Source = before;
                    afterImage.Source = after;
                    var page = review.Pages[index];
                    beforeSize.Text = $"Document page {pageNumber} · MediaBox\n" +
                        $"{page.BeforeWidthMm:0.###} × {page.BeforeHeightMm:0.###} mm · PDF rotation {page.RotationBefore}°\n" +
                        $"Captured source · {captured.ByteLength / 1024d:0.#} KiB";
                    afterSize.Text = candidate is null
                        ? "No prepared PDF yet. Inspect the plan, then preview."
                        : $"Document page {pageNumber} · MediaBox\n" +
                          $"{page.AfterWidthMm:0.###} × {page.AfterHeightMm:0.###} mm · PDF rotation {page.RotationAfter}°\n" +
                          $"Artwork {page.ScaleX * 100d:0.###}% width / {page.ScaleY * 100d:0.###}% height · {candidate.ByteLength / 1024d:0.#} KiB";
                    rendered = index;
                    DisplayedPage = pageNumber;
                }
            }
        }
        catch (Exception exception)
        {
            Failure = exception.Message;
            status.Text = "PDF preview failed: " + exception.Message + " Apply is held. Inspect and preview again to retry.";
        }
        finally { rendering = false; UpdateActions(); FinishClose(); }
    }

    /// <summary>
    /// Failed preconditions throw instead of returning, so ApplyClicked can show why Apply did
    /// nothing. The job is captured again and checked against the prepared plan's fingerprint
    /// before commit is awaited.
    /// </summary>
    internal async Task ApplyAsync()
    {
        if (busy || rendering || closing || !CurrentReview() || Prepared is null || Failure is not null ||
            !HasPreviews)
            throw new LayoutException("Prepare both actual previews for the current document and options before applying.");
        if (BeginnerHeld()) throw new LayoutException(BeginnerRemedy);
        if (Prepared.Review.ChangedPages == 0)
            throw new LayoutException("No page changes are needed. The job and Undo history remain unchanged.");
        if (reviewed.IsChecked != true)
            throw new LayoutException("Acknowledge the actual before/after page review before applying.");
        busy = true; UpdateActions();
        try
        {
            var captured = capture();
            var prepared = Prepared;
            var verified = PageStandardisation.ApplyReviewed(
                captured, prepared, prepared.Review.Fingerprint, true, cancellation.Token);
            await commit(captured, verified, prepared);
            // Clearing Prepared and the acknowledgement disables Apply, so the same plan cannot be
            // committed twice.
            Prepared = null;
            reviewed.IsChecked = false;
            status.Text = "Reviewed page standardisation applied as one Undo step. Original files remain unchanged; inspect print checks and page boxes before production.";
        }
        finally { busy = false; UpdateActions(); FinishClose(); }
    }

    /// <summary>
    /// The first close attempt cancels running work. If work is active, the close is refused and
    /// FinishClose retries once the work's finally block runs. allowClose lets that retry through.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (allowClose) return;
        closing = true;
        cancellation.Cancel();
        if (busy || rendering)
        {
            e.Cancel = true;
            status.Text = "Cancelling preparation and draining the active PDF preview before closing…";
            return;
        }
        allowClose = true;
    }

    /// <summary>
    /// Close is queued on the dispatcher instead of called directly, so it runs after the finishing
    /// operation has unwound.
    /// </summary>
    private void FinishClose()
    {
        if (!closing || busy || rendering || allowClose) return;
        allowClose = true;
        Dispatcher.BeginInvoke(Close);
    }

    /// <summary>
    /// Adds a label above the control, shows the hint as a tooltip and returns the row so callers
    /// can keep it.
    /// </summary>
    internal static StackPanel Row(Panel parent, string label, FrameworkElement control, string hint)
    {
        var row = new StackPanel { Margin = new(0, 0, 12, 4) };
        row.Children.Add(new TextBlock { Text = label });
        row.Children.Add(control);
        control.ToolTip = hint;
        parent.Children.Add(row);
        return row;
    }

    /// <summary>
    /// Each assignment is a separate text edit, so any change handler attached to the inputs runs
    /// for each one.
    /// </summary>
    private void SwapClicked(object sender, RoutedEventArgs e)
    {
        (WidthInput.Text, HeightInput.Text) = (HeightInput.Text, WidthInput.Text);
    }

    private void CloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OptionTextChanged(object sender, TextChangedEventArgs e)
    {
        ChangedSettings();
    }

    private void OptionSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ChangedSettings();
    }

    /// <summary>
    /// UseNamedSize resets the preset list, which raises this handler again; the name check keeps
    /// that reset from being taken as a paper choice.
    /// </summary>
    private void PresetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (preset.SelectedItem is string name && Imposer.Papers.ContainsKey(name))
            UseNamedSize(name);
    }

    /// <summary>
    /// Entry 0 is ignored, so the reset in finally does not rerun a shortcut, and resetting always
    /// lets the same shortcut be chosen again. Errors only update the status text.
    /// </summary>
    private void SelectionShortcutChanged(object sender, SelectionChangedEventArgs e)
    {
        if (selection.SelectedIndex > 0 && selection.SelectedItem is string choice)
        {
            try
            {
                SelectSourcePages(choice);
            }
            catch (Exception exception)
            {
                status.Text = exception.Message;
            }
            finally
            {
                selection.SelectedIndex = 0;
            }
        }
    }

    private void PageRangeChanged(object sender, TextChangedEventArgs e)
    {
        selectionOrigin.Text = "Enter all, a page, or ranges: 1,3-5,8-10";
    }

    private void MatchClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            MatchSelectedPage();
        }
        catch (Exception exception)
        {
            status.Text = exception.Message;
        }
    }

    private void InspectClicked(object sender, RoutedEventArgs e)
    {
        // The task is kept in Ready so callers can await the whole inspection.
        Ready = InspectAsync();
    }

    private void PrepareClicked(object sender, RoutedEventArgs e)
    {
        Ready = PrepareAsync();
    }

    /// <summary>
    /// async void is needed for an event handler, so every exception is caught here, shown in the
    /// status and followed by a control refresh.
    /// </summary>
    private async void ApplyClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            await ApplyAsync();
        }
        catch (Exception exception)
        {
            status.Text = exception.Message;
            UpdateActions();
        }
    }

    private void ReviewChecked(object sender, RoutedEventArgs e)
    {
        UpdateActions();
    }

    private void ReviewUnchecked(object sender, RoutedEventArgs e)
    {
        UpdateActions();
    }

    /// <summary>
    /// Reads the navigator's one-based value instead of the parameter and converts it to an index
    /// into Review.Pages. It also updates matchPage so "Match this page" copies the page being
    /// previewed. A render is started only if none is running; a running loop sees the new desired
    /// value.
    /// </summary>
    private void PageNavigated(int page)
    {
        if (syncing || busy || closing || !CurrentReview()) return;
        desired = Navigator.Value - 1;
        matchPage.Text = Review!.Pages[desired].Page.ToString(CultureInfo.CurrentCulture);
        if (!rendering)
            LastRender = RenderAsync();
    }
}
