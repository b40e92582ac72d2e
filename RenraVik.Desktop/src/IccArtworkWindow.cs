/*
 * Runs a three-step RGB-to-CMYK conversion of PDF artwork. The user captures two ICC profiles and
 * confirms them. InspectAsync then captures the job and lists its eligible paints and photos as
 * checkboxes. PrepareAsync builds a separate converted job for the ticked items, and ApplyAsync
 * passes the captured and converted jobs to the commit callback. Every input change goes through
 * ChangedSettings or ChangedSelection, which discard the prepared result and its review tick, and
 * UpdateActions recomputes every enabled state from the shared busy, rendering and closing flags.
 * RenderAsync draws before and after bitmaps for the navigator's page, and closing waits for
 * running work through FinishClose.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfClipboard = System.Windows.Clipboard;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfControl = System.Windows.Controls.Control;
using WpfDockPanel = System.Windows.Controls.DockPanel;
using WpfDrawingContext = System.Windows.Media.DrawingContext;
using WpfGrid = System.Windows.Controls.Grid;
using WpfGroupBox = System.Windows.Controls.GroupBox;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfImage = System.Windows.Controls.Image;
using WpfImageSource = System.Windows.Media.ImageSource;
using WpfPen = System.Windows.Media.Pen;
using WpfRichTextBox = System.Windows.Controls.RichTextBox;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfStreamGeometry = System.Windows.Media.StreamGeometry;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;
using WpfTabControl = System.Windows.Controls.TabControl;
using WpfTabItem = System.Windows.Controls.TabItem;
using WpfTextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTextWrapping = System.Windows.TextWrapping;
using WpfThickness = System.Windows.Thickness;
using WpfUserControl = System.Windows.Controls.UserControl;
using WpfWindow = System.Windows.Window;
using WpfWindowStartupLocation = System.Windows.WindowStartupLocation;

using PageRange = RenraVik.Core.PageRange;
namespace RenraVik.App;

/// <summary>
/// Owns all conversion state for one job; inspection, preparation and apply are kept strictly
/// sequential by the busy and rendering flags.
/// </summary>
internal sealed partial class IccArtworkWindow : WpfWindow
{
    /// <summary>
    /// Used only to render page bitmaps for both the captured and prepared jobs.
    /// </summary>
    private readonly MainWindow host;
    /// <summary>
    /// Returns the live job; it is called again at several points so its Sha256 can be compared
    /// with the captured source.
    /// </summary>
    private readonly Func<PdfJob> capture;
    /// <summary>
    /// Receives the job captured just before apply, the converted job and the prepared result.
    /// </summary>
    private readonly Func<PdfJob, PdfJob, IccArtworkPrepared, Task> commit;
    /// <summary>
    /// Cancelled once when closing starts; its token is passed to inspection and preparation.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();

    private readonly WpfTextBlock sourceProfileText = Text();
    private readonly WpfTextBlock destinationProfileText = Text();
    private readonly WpfTextBlock details = Text();
    private readonly WpfTextBlock status = Text();
    private readonly WpfTextBlock beforeSize = Text();
    private readonly WpfTextBlock afterSize = Text();
    private readonly WpfImage beforeImage = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly WpfImage afterImage = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    /// <summary>
    /// Unhighlighted bitmaps, kept so DrawImageLocations can add or remove the photo outlines
    /// without rendering the page again.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapSource? rawBefore;
    private System.Windows.Media.Imaging.BitmapSource? rawAfter;
    private readonly WpfCheckBox showImageLocations = new() { Content = "Draw uncropped photo locations", IsChecked = false, Margin = new WpfThickness(0, 0, 0, 8) };
    private readonly WpfStackPanel paints = new();
    /// <summary>
    /// Each checkbox's Tag holds the paint id string that SelectedIds reads back.
    /// </summary>
    private readonly List<WpfCheckBox> choices = [];
    private readonly List<WpfCheckBox> imageChoices = [];

    private readonly WpfButton inspect = new() { Content = "1. Inspect and capture exact baseline", Margin = new WpfThickness(0, 0, 0, 8) };
    private readonly WpfButton prepare = new() { Content = "2. Prepare conversion preview…", Margin = new WpfThickness(0, 0, 0, 8), IsEnabled = false };
    private readonly WpfButton apply = new() { Content = "3. Apply the prepared conversion", Margin = new WpfThickness(0, 0, 0, 10), IsEnabled = false };
    private readonly WpfComboBox intent = new() { Margin = new WpfThickness(0, 0, 0, 10) };
    private readonly WpfCheckBox profileAcknowledgement = new() { Content = "I identified both ICC profiles and confirm this is the intended source conversion.", Margin = new WpfThickness(0, 0, 0, 10) };
    private readonly WpfCheckBox reviewed = new() { Content = "I reviewed these uncropped source and prepared proofs for every selected paint and photo.", Margin = new WpfThickness(0, 0, 0, 10) };

    private CapturedIccProfile? sourceProfile;
    private CapturedIccProfile? destinationProfile;
    /// <summary>
    /// Full SHA-256 hex strings, part of SettingsIdentity, so a profile with the same file name but
    /// different bytes still counts as a settings change.
    /// </summary>
    private string? sourceProfileHash;
    private string? destinationProfileHash;
    private PdfJob? source;
    private IccArtworkRequest? request;
    /// <summary>
    /// Set for the whole of inspect, prepare or apply; rendering covers RenderAsync only.
    /// </summary>
    private bool busy;
    private bool rendering;
    /// <summary>
    /// Becomes true at the first close request and never resets; allowClose lets the deferred
    /// second Close pass OnClosing.
    /// </summary>
    private bool closing;
    private bool allowClose;
    /// <summary>
    /// Suppresses ChangedSettingsWithToolbar while the navigator range is being reset.
    /// </summary>
    private bool syncing;
    /// <summary>
    /// Zero-based index into request.Pages that the navigator asks for; rendered is the index last
    /// drawn, and -1 forces the next RenderAsync loop to draw.
    /// </summary>
    private int desired;
    private int rendered = -1;
    /// <summary>
    /// SettingsIdentity as it stood when the current Review's request was built; null means no
    /// current review.
    /// </summary>
    private string? inspectedSettings;
    internal int HighlightCount { get; private set; }

    internal WpfTextBox PageRangeInput { get; }
    internal PageNavigator Navigator { get; }
    internal PreviewZoom BeforeZoom { get; }
    internal PreviewZoom AfterZoom { get; }
    internal IccArtworkReview? Review { get; private set; }
    internal IccArtworkPrepared? Prepared { get; private set; }
    /// <summary>
    /// Tasks stored so callers can await the latest inspect, prepare or render.
    /// </summary>
    internal Task Ready { get; private set; } = Task.CompletedTask;
    internal Task LastRender { get; private set; } = Task.CompletedTask;
    internal string Status => status.Text;
    internal string BeforeSize => beforeSize.Text;
    internal string AfterSize => afterSize.Text;
    internal string Details => details.Text;
    internal string? Failure { get; private set; }
    internal bool HasPreviews => beforeImage.Source is not null && afterImage.Source is not null;
    internal int DisplayedPage { get; private set; }
    internal WpfCheckBox ReviewAcknowledgement => reviewed;
    internal WpfCheckBox ProfileAcknowledgement => profileAcknowledgement;
    internal WpfButton ApplyButton => apply;

    private static WpfTextBlock Text() => new() { TextWrapping = WpfTextWrapping.Wrap, Margin = new WpfThickness(0, 5, 0, 5) };

    /// <summary>
    /// Loads a whole profile file into memory. It throws LayoutException while work is running or
    /// for a bad size, and AddProfileChoice shows that message in the status line.
    /// </summary>
    private void ChooseProfile(bool rgb)
    {
        if (busy || rendering) throw new LayoutException("Wait for the current inspection or preview before choosing another profile.");
        var dialog = new OpenFileDialog
        {
            Filter = "ICC colour profiles (*.icc;*.icm)|*.icc;*.icm",
            Title = rgb ? "Choose the source RGB profile" : "Choose the destination CMYK output profile",
        };
        if (dialog.ShowDialog(this) != true) return;
        using var file = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The 4 MiB cap also ensures file.Length fits in the int array size below.
        if (file.Length < 128 || file.Length > 4 * 1024 * 1024)
            throw new LayoutException("Choose an ICC profile between 128 bytes and 4 MiB. Larger files are outside this colour tool.");
        var bytes = new byte[file.Length];
        file.ReadExactly(bytes);
        var profile = new CapturedIccProfile(Path.GetFileName(dialog.FileName), bytes);
        if (rgb) sourceProfile = profile; else destinationProfile = profile;
        // A new profile must be confirmed again, and ChangedSettings drops any preparation built
        // with the old one.
        profileAcknowledgement.IsChecked = false;
        DescribeProfiles();
        ChangedSettings();
    }

    /// <summary>
    /// Unlike ChooseProfile, this leaves profileAcknowledgement unchanged.
    /// </summary>
    internal void SetProfilesForCheck(CapturedIccProfile rgb, CapturedIccProfile cmyk)
    {
        sourceProfile = new CapturedIccProfile(rgb.Name, rgb.Bytes.ToArray());
        destinationProfile = new CapturedIccProfile(cmyk.Name, cmyk.Bytes.ToArray());
        DescribeProfiles();
        ChangedSettings();
    }

    private void DescribeProfiles()
    {
        // Hashes are cleared to null when a profile is missing, so SettingsIdentity reflects the
        // empty slot.
        sourceProfileHash = sourceProfile is null ? null : Convert.ToHexString(SHA256.HashData(sourceProfile.Bytes));
        destinationProfileHash = destinationProfile is null ? null : Convert.ToHexString(SHA256.HashData(destinationProfile.Bytes));
        sourceProfileText.Text = ProfileSummary(sourceProfile);
        destinationProfileText.Text = ProfileSummary(destinationProfile);
    }

    /// <summary>
    /// Builds one JSON string from every input that defines an inspection. CurrentReview compares
    /// it by plain string equality, so changing the page text from "1-3" to "1-4", even back and
    /// forth, is judged against the snapshot text only.
    /// </summary>
    private string SettingsIdentity() => JsonSerializer.Serialize(new
    {
        pages = PageRangeInput.Text,
        intent = intent.SelectedValue,
        sourceName = sourceProfile?.Name,
        destinationName = destinationProfile?.Name,
        rgb = sourceProfileHash,
        cmyk = destinationProfileHash,
    });

    /// <summary>
    /// Only the after side is cleared; the existing Review stays but stops counting as current
    /// because SettingsIdentity no longer matches inspectedSettings.
    /// </summary>
    private void ChangedSettings()
    {
        reviewed.IsChecked = false;
        Prepared = null;
        rawAfter = null;
        afterImage.Source = null;
        afterSize.Text = "No current prepared conversion.";
        rendered = -1;
        UpdateActions();
    }

    /// <summary>
    /// Same reset as ChangedSettings, plus a redraw of the photo outlines because the set of
    /// selected images has changed.
    /// </summary>
    private void ChangedSelection()
    {
        reviewed.IsChecked = false;
        Prepared = null;
        rawAfter = null;
        afterImage.Source = null;
        afterSize.Text = "Selection changed · prepare a new preview.";
        rendered = -1;
        DrawImageLocations();
        UpdateActions();
    }

    /// <summary>
    /// Ordinal sorting lets a selection be compared with the prepared ids by SequenceEqual
    /// regardless of tick order; ticking "b" then "a" yields ["a", "b"].
    /// </summary>
    private string[] SelectedImageIds() => [.. imageChoices
        .Where(x => x.IsChecked is true)
        .Select(x => (string)x.Tag)
        .Order(StringComparer.Ordinal)];

    private string[] SelectedIds() => [.. choices.Where(x => x.IsChecked is true).Select(x => (string)x.Tag).Order(StringComparer.Ordinal)];

    /// <summary>
    /// Ids not listed are unticked, and every state change fires ChangedSelection.
    /// </summary>
    internal void SelectImagesForCheck(params string[] ids)
    {
        foreach (var image in imageChoices)
            image.IsChecked = ids.Contains((string)image.Tag);
    }

    internal void SelectPaintsForCheck(params string[] ids)
    {
        foreach (var paint in choices)
            paint.IsChecked = ids.Contains((string)paint.Tag);
    }

    /// <summary>
    /// A review is current only if the inputs are unchanged since inspection and the live job still
    /// hashes the same as the captured source, so an edit made elsewhere also invalidates it.
    /// </summary>
    private bool CurrentReview()
        => source is not null
        && Review is not null
        && inspectedSettings == SettingsIdentity()
        && capture().Sha256 == source.Sha256;

    /// <summary>
    /// Single place that derives every control's enabled state; it must run after any change to
    /// flags, selections, Prepared, Failure or the previews.
    /// </summary>
    private void UpdateActions()
    {
        bool idle = !busy && !rendering && !closing;
        inspect.IsEnabled = idle && sourceProfile is not null && destinationProfile is not null && profileAcknowledgement.IsChecked == true;
        bool current = false;
        // If capture or the identity check throws, the review is treated as not current, which
        // disables prepare and apply.
        try { current = CurrentReview(); } catch { }
        prepare.IsEnabled = idle && current
            && (SelectedIds().Length > 0 || SelectedImageIds().Length > 0)
            && profileAcknowledgement.IsChecked == true;
        // Mirrors the checks in ApplyAsync, including that the ticked ids still equal the ids the
        // preparation was built from.
        apply.IsEnabled = idle && current && Prepared is not null && HasPreviews && Failure is null
            && reviewed.IsChecked == true
            && profileAcknowledgement.IsChecked == true
            && SelectedIds().SequenceEqual(Prepared.SelectedPaintIds.Order(StringComparer.Ordinal))
            && SelectedImageIds().SequenceEqual(Prepared.SelectedImageIds.Order(StringComparer.Ordinal));
        reviewed.IsEnabled = idle && current && Prepared is not null && HasPreviews && Failure is null;
        profileAcknowledgement.IsEnabled = idle;
        // Selections and inputs stay locked during rendering so the displayed proofs always match
        // the current selection.
        paints.IsEnabled = PageRangeInput.IsEnabled = intent.IsEnabled = !busy && !rendering && !closing;
        // Stays enabled while rendering so the user can request another page; RenderAsync's loop
        // then catches up.
        Navigator.IsEnabled = !busy && !closing && request is not null && Review is not null;
    }

    /// <summary>
    /// Clears every earlier result before starting, so a failed inspection leaves nothing that
    /// Prepare or Apply could use.
    /// </summary>
    internal async Task InspectAsync()
    {
        if (busy || rendering || closing) return;
        busy = true; Failure = null; Review = null; Prepared = null; inspectedSettings = null;
        reviewed.IsChecked = false; choices.Clear(); imageChoices.Clear(); paints.Children.Clear();
        rawBefore = rawAfter = null; beforeImage.Source = afterImage.Source = null; DisplayedPage = 0;
        details.Text = ""; rendered = -1; UpdateActions();
        try
        {
            if (sourceProfile is null || destinationProfile is null || profileAcknowledgement.IsChecked != true)
                throw new LayoutException("Choose both profiles and confirm the source colour assumption before inspecting.");
            source = capture();
            // One is added to each parsed page so request.Pages holds one-based numbers;
            // RenderAsync subtracts it again.
            int[] pages = [.. PageRange.Parse(PageRangeInput.Text, source.Pages.Count, false).Select(n => n + 1)];
            request = new IccArtworkRequest(pages, sourceProfile, destinationProfile, (IccRenderingIntent)intent.SelectedValue);
            // Snapshot taken before the await; it is stored only after inspection succeeds, so a
            // failed run leaves inspectedSettings null.
            string settings = SettingsIdentity();
            status.Text = "Inspecting supported paints and calculating the chosen ICC transform…";
            Review = await IccArtworkConversion.InspectAsync(source, request, cancellation.Token);
            // Returns early on close; the finally block still clears busy and completes the close.
            if (closing) return;
            inspectedSettings = settings;
            foreach (var paint in Review.Paints)
            {
                var check = new WpfCheckBox
                {
                    Tag = paint.PaintId, Margin = new WpfThickness(0, 5, 0, 5), ToolTip = paint.Explanation,
                    Content = new WpfTextBlock
                    {
                        Text = $"Page {paint.Page} · {(paint.Text ? "text" : "path")} · {paint.Location}\n{ColourChangeSummary(paint.Fill)}\n{ColourChangeSummary(paint.Stroke)}",
                        TextWrapping = WpfTextWrapping.Wrap,
                    },
                };
                // Any tick change discards the preparation and the review tick.
                check.Checked += (_, _) => ChangedSelection();
                check.Unchecked += (_, _) => ChangedSelection();
                choices.Add(check); paints.Children.Add(check);
            }
            foreach (var image in Review.Images)
            {
                var check = new WpfCheckBox
                {
                    Tag = image.ImageId, Margin = new WpfThickness(0, 8, 0, 8), ToolTip = image.Explanation,
                    Content = new WpfTextBlock
                    {
                        Text = $"Photo · page {image.Page} · {image.ResourceName}\n{image.PixelWidth:N0} × {image.PixelHeight:N0} pixels · {image.Encoding}\n{image.WidthMm:0.##} × {image.HeightMm:0.##} mm · {image.DpiX:0.#} / {image.DpiY:0.#} DPI\nPixel dimensions and placement stay unchanged.",
                        TextWrapping = WpfTextWrapping.Wrap,
                    },
                };
                check.Checked += (_, _) => ChangedSelection();
                check.Unchecked += (_, _) => ChangedSelection();
                imageChoices.Add(check); paints.Children.Add(check);
            }
            details.Text =
                $"{Review.SourceProfile.Description}\n→ {Review.DestinationProfile.Description}\n{Review.Engine.Name} · {Review.Engine.NativeLibraryVersion}\n\n"
                + string.Join("\n\n", Review.Findings.Select(f => $"{(f.BlocksPage ? "PAGE HELD" : "INFORMATION")} · page {f.Page}\n{f.Message}"))
                + "\n\n" + Review.Scope;
            // Resetting the navigator under syncing keeps its change callback from starting a
            // render; desired 0 is the first page of the range.
            syncing = true; Navigator.SetRange(request.Pages.Length, 1); desired = 0; syncing = false;
            // rendered was reset to -1 above, so this render always draws index 0.
            LastRender = RenderAsync(); await LastRender;
            // Skipped when rendering failed, leaving RenderAsync's failure message in place.
            if (Failure is null) status.Text = $"{Review.Paints.Length} eligible text/path item(s), {Review.Images.Length} photo(s) · {Review.HeldPages.Length} held page(s). Select the artwork to convert, then preview. No job change has been made. Photo conversion can increase PDF file size; compare the actual prepared size below.";
        }
        catch (OperationCanceledException) when (closing) { }
        catch (Exception ex) { Failure = ex.Message; Review = null; Prepared = null; status.Text = "Colour inspection could not finish: " + ex.Message; }
        finally { busy = false; UpdateActions(); FinishClose(); }
    }

    /// <summary>
    /// Builds the converted job for the ticked ids; the live job is untouched until Apply.
    /// </summary>
    internal async Task PrepareAsync()
    {
        if (busy || rendering || closing) return;
        busy = true; Failure = null; reviewed.IsChecked = false; Prepared = null; UpdateActions();
        try
        {
            // Rechecked here because the job or the inputs may have changed since inspection.
            if (!CurrentReview() || source is null || request is null || Review is null || profileAcknowledgement.IsChecked != true)
                throw new LayoutException("The source, profiles or page selection changed. Confirm the profile assumption and inspect again.");
            var selected = SelectedIds();
            var selectedImages = SelectedImageIds();
            if (selected.Length == 0 && selectedImages.Length == 0)
                throw new LayoutException("Select at least one eligible text/path item or photo. An empty selection never means all artwork.");
            status.Text = "Preparing the exact selected colour changes in a separate PDF…";
            // The review fingerprint ties the preparation to this exact inspection.
            Prepared = await IccArtworkConversion.PrepareAsync(source, request, Review.ReviewFingerprint, selected, selectedImages, cancellation.Token);
            if (closing) return;
            // Forcing rendered to -1 redraws the current page so its after image comes from the
            // new job.
            rendered = -1; LastRender = RenderAsync(); await LastRender;
            if (Failure is null) status.Text = $"{Prepared.ChangedPaints} text/path item(s) and {Prepared.ChangedImages} photo(s) converted in this preview. Review both PDFs and the remaining holds, acknowledge, then Apply.";
        }
        catch (OperationCanceledException) when (closing) { }
        catch (Exception ex) { Failure = ex.Message; Prepared = null; status.Text = "Conversion preview could not finish: " + ex.Message; }
        finally { busy = false; UpdateActions(); FinishClose(); }
    }

    /// <summary>
    /// Single-flight render loop. A second call while one is running returns at once, and the
    /// running loop draws whatever index desired holds when each pass ends.
    /// </summary>
    private async Task RenderAsync()
    {
        if (rendering || source is null || request is null || closing) return;
        rendering = true; UpdateActions();
        try
        {
            while (!closing && rendered != desired)
            {
                int nextIndex = desired;
                // request.Pages is one-based; the job's page list is indexed from zero.
                int page = request.Pages[nextIndex] - 1;
                // Read once per pass so both the bitmap and the size text come from the same
                // prepared job.
                var candidate = Prepared?.Job;
                var before = await host.ToolBitmapAsync(source, page, 750);
                if (closing) return;
                var after = candidate is null ? null : await host.ToolBitmapAsync(candidate, page, 750);
                if (closing) return;
                // If the navigator moved during the awaits, both bitmaps are discarded. For
                // example, a pass starts for index 0, the user picks index 2, and the next pass
                // renders index 2 instead.
                if (desired != nextIndex) continue;
                rawBefore = before; rawAfter = after;
                var originalSize = source.Pages[page].Size(BoxKind.Crop);
                beforeSize.Text = $"Page {page + 1} · {originalSize.WidthMm:0.###} × {originalSize.HeightMm:0.###} mm\nCaptured original · {source.ByteLength / 1024.0:0.#} KiB";
                if (candidate is null) afterSize.Text = "Select paints and prepare their conversion.";
                else
                {
                    var preparedSize = candidate.Pages[page].Size(BoxKind.Crop);
                    // Shows the first 12 hex characters of the prepared job's hash.
                    afterSize.Text = $"Page {page + 1} · {preparedSize.WidthMm:0.###} × {preparedSize.HeightMm:0.###} mm\nPrepared PDF · {candidate.ByteLength / 1024.0:0.#} KiB · {candidate.Sha256[..12]}…";
                }
                rendered = nextIndex;
                DisplayedPage = page + 1;
                // Rebuilds the displayed images from the new raw bitmaps and refreshes the outline
                // count.
                DrawImageLocations();
            }
        }
        catch (Exception ex) { Failure = ex.Message; status.Text = "PDF preview failed: " + ex.Message + " Apply is held; inspect again to retry."; }
        finally { rendering = false; UpdateActions(); FinishClose(); }
    }

    /// <summary>
    /// Recomputes the displayed images from rawBefore and rawAfter, adding dashed outlines for the
    /// selected photos on the shown page when the checkbox is ticked.
    /// </summary>
    private void DrawImageLocations()
    {
        HighlightCount = 0;

        var selected = SelectedImageIds();

        // DisplayedPage is one-based and stays 0 until a page has rendered, which disables
        // outlines.
        var locations = showImageLocations.IsChecked == true && source is not null
            && Review is not null && DisplayedPage > 0
                ? [.. Review.Images.Where(x => x.Page == DisplayedPage && selected.Contains(x.ImageId))]
                : Array.Empty<IccImageConversion>();
        HighlightCount = locations.Length;
        beforeImage.Source = Highlight(rawBefore);
        afterImage.Source = Highlight(rawAfter);
        // Returns the bitmap unchanged when there is nothing to draw.
        System.Windows.Media.Imaging.BitmapSource? Highlight(System.Windows.Media.Imaging.BitmapSource? bitmap)
        {
            if (bitmap is null || source is null || locations.Length == 0) return bitmap;
            var size = source.Pages[DisplayedPage - 1].Size(BoxKind.Crop);
            // Maps millimetres to pixels using the crop-box size. A 2100-pixel render of a 210 mm
            // crop gives 10 pixels per mm, so x = 50 mm draws at 500 pixels.
            double mmToX = bitmap.PixelWidth / size.WidthMm;
            double mmToY = bitmap.PixelHeight / size.HeightMm;
            var visual = new System.Windows.Media.DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawImage(bitmap, new System.Windows.Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
                var pen = new WpfPen(System.Windows.Media.Brushes.DarkOrange, 3) { DashStyle = System.Windows.Media.DashStyles.Dash };
                foreach (var location in locations)
                {
                    var quad = location.UprightQuadMm;
                    // Quads without exactly four finite corner pairs are skipped rather than
                    // drawn.
                    if (quad.Length != 8 || quad.Any(v => !double.IsFinite(v))) continue;
                    var geometry = new WpfStreamGeometry();
                    using (var figure = geometry.Open())
                    {
                        // The figure is unfilled and closed, so the fourth corner joins back to
                        // the first.
                        figure.BeginFigure(new System.Windows.Point(quad[0] * mmToX, quad[1] * mmToY), false, true);
                        figure.PolyLineTo([
                            new System.Windows.Point(quad[2] * mmToX, quad[3] * mmToY),
                            new System.Windows.Point(quad[4] * mmToX, quad[5] * mmToY),
                            new System.Windows.Point(quad[6] * mmToX, quad[7] * mmToY),
                        ], true, false);
                    }
                    context.DrawGeometry(null, pen, geometry);
                }
            }
            // At 96 DPI one device-independent unit equals one pixel, so the pixel-based
            // coordinates above line up with the bitmap.
            var result = new System.Windows.Media.Imaging.RenderTargetBitmap(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            result.Render(visual);
            // Frozen so the result can be used as an image source without further changes.
            result.Freeze();
            return result;
        }
    }

    /// <summary>
    /// Unlike inspect and prepare, this throws on invalid state. ApplyButton_Click shows the
    /// message, and a failed commit also propagates after busy is cleared.
    /// </summary>
    internal async Task ApplyAsync()
    {
        if (busy || rendering || closing || !CurrentReview() || Prepared is null || Failure is not null || !HasPreviews)
            throw new LayoutException("Prepare both previews for the current source, profiles, pages and selected artwork before applying.");
        if (reviewed.IsChecked != true || profileAcknowledgement.IsChecked != true)
            throw new LayoutException("Confirm the source profile assumption and acknowledge the actual conversion preview first.");
        if (!SelectedIds().SequenceEqual(Prepared.SelectedPaintIds.Order(StringComparer.Ordinal))
            || !SelectedImageIds().SequenceEqual(Prepared.SelectedImageIds.Order(StringComparer.Ordinal)))
            throw new LayoutException("The artwork selection changed. Prepare and review the new selection first.");
        busy = true; UpdateActions();
        try
        {
            // CurrentReview has just confirmed that this capture hashes the same as the inspected
            // source.
            var before = capture();
            var after = IccArtworkConversion.Apply(before, Prepared, Prepared.PreparedFingerprint);
            await commit(before, after, Prepared);
            // Cleared only after the commit succeeds; if it throws, the preparation stays for
            // another attempt.
            Prepared = null; reviewed.IsChecked = false;
            status.Text = "Reviewed ICC conversion applied as one Undo step. Run Check before print and review a production proof. Unselected and held artwork remains unchanged.";
        }
        finally { busy = false; UpdateActions(); FinishClose(); }
    }

    /// <summary>
    /// The first close request cancels running work. If inspect, prepare or render is still active,
    /// the close is refused and FinishClose reissues it once they end.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (allowClose) return;
        closing = true; cancellation.Cancel();
        if (busy || rendering) { e.Cancel = true; status.Text = "Cancelling the colour helper and draining the active PDF preview…"; return; }
        allowClose = true;
    }

    private void FinishClose()
    {
        // The close is queued on the dispatcher rather than called from inside the finishing
        // task's finally block; allowClose lets it through OnClosing.
        if (closing && !busy && !rendering && !allowClose) { allowClose = true; Dispatcher.BeginInvoke(Close); }
    }

    /// <summary>
    /// Adds a profile button and its summary label to one grid column; any LayoutException from
    /// ChooseProfile becomes the status text.
    /// </summary>
    private void AddProfileChoice(WpfGrid profileGrid, string title, WpfTextBlock label, bool rgb, int column)
    {
        var panel = new WpfStackPanel { Margin = new WpfThickness(0, 0, 12, 0) };
        WpfGrid.SetColumn(panel, column);
        profileGrid.Children.Add(panel);

        var button = new WpfButton
        {
            Content = title,
            ToolTip = rgb
                ? "Capture an ICC/ICM file that describes these DeviceRGB values. RenraVik cannot infer their intended colour profile."
                : "Capture the printer\'s CMYK output ICC/ICM profile. The resulting selected paints embed this exact destination profile.",
        };
        button.Click += (_, _) =>
        {
            try
            {
                ChooseProfile(rgb);
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        };
        panel.Children.Add(button);
        panel.Children.Add(label);
    }

    private void ShowImageLocations_Click(object sender, WpfRoutedEventArgs e)
    {
        DrawImageLocations();
    }

    private void ShowImageLocations_Unchecked(object sender, WpfRoutedEventArgs e)
    {
        DrawImageLocations();
    }

    private void CloseButton_Click(object sender, WpfRoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Ticks or unticks every paint and photo at once; each change fires ChangedSelection. Clicks
    /// are ignored while work is running.
    /// </summary>
    private void AddSelectionButton(System.Windows.Controls.WrapPanel select, string caption, bool selected)
    {
        var button = new WpfButton
        {
            Content = caption,
            ToolTip = selected ? "Deliberately select all eligible paints in this inspection. Held pages are not selected." : "Remove every draft paint selection.",
        };
        button.Click += (_, _) =>
        {
            if (!busy && !rendering)
            {
                foreach (var check in choices.Concat(imageChoices))
                {
                    check.IsChecked = selected;
                }
            }
        };
        select.Children.Add(button);
    }

    /// <summary>
    /// Title docks at the top and size text at the bottom; the zoom, added last, fills the
    /// remaining space.
    /// </summary>
    private static PreviewZoom AddPreview(WpfGrid body, string heading, WpfImage image, WpfTextBlock size, int column)
    {
        var panel = new WpfDockPanel { Margin = new WpfThickness(5) };
        WpfGrid.SetColumn(panel, column);
        body.Children.Add(panel);
        var title = new WpfTextBlock { Text = heading, FontWeight = System.Windows.FontWeights.SemiBold };
        WpfDockPanel.SetDock(title, System.Windows.Controls.Dock.Top);
        panel.Children.Add(title);
        WpfDockPanel.SetDock(size, System.Windows.Controls.Dock.Bottom);
        panel.Children.Add(size);
        var zoom = new PreviewZoom(image);
        panel.Children.Add(zoom);
        return zoom;
    }

    private void InspectButton_Click(object sender, WpfRoutedEventArgs e)
    {
        // InspectAsync handles its own errors, so the stored task only needs awaiting for
        // completion.
        Ready = InspectAsync();
    }

    private void PrepareButton_Click(object sender, WpfRoutedEventArgs e)
    {
        Ready = PrepareAsync();
    }

    /// <summary>
    /// Exceptions from ApplyAsync are caught here, since an async void handler cannot pass them to
    /// its caller.
    /// </summary>
    private async void ApplyButton_Click(object sender, WpfRoutedEventArgs e)
    {
        try
        {
            await ApplyAsync();
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
            UpdateActions();
        }
    }

    private void PageRangeInput_TextChanged(object sender, WpfTextChangedEventArgs e)
    {
        ChangedSettings();
    }

    private void Intent_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ChangedSettings();
    }

    private void ProfileAcknowledgement_Checked(object sender, WpfRoutedEventArgs e)
    {
        UpdateActions();
    }

    private void ProfileAcknowledgement_Unchecked(object sender, System.Windows.RoutedEventArgs e)
    {
        // Withdrawing the profile confirmation also withdraws the proof review.
        reviewed.IsChecked = false;
        UpdateActions();
    }

    private void ReviewAcknowledgement_Checked(object sender, WpfRoutedEventArgs e)
    {
        UpdateActions();
    }

    private void ReviewAcknowledgement_Unchecked(object sender, WpfRoutedEventArgs e)
    {
        UpdateActions();
    }

    /// <summary>
    /// Turns the one-based navigator value into the zero-based desired index. If a render is
    /// already running, only desired changes and the running loop picks it up.
    /// </summary>
    private void ChangedSettingsWithToolbar(int Page)
    {
        if (!syncing && !busy && !closing && request is not null)
        {
            desired = Navigator.Value - 1;
            if (!rendering) LastRender = RenderAsync();
        }
    }

    /// <summary>
    /// Shows the first 16 hex characters of the profile's SHA-256.
    /// </summary>
    internal static string ProfileSummary(CapturedIccProfile? p)
        => p is null ? "No profile selected." : $"{p.Name} · {p.Bytes.Length:N0} bytes · SHA-256 {Convert.ToHexString(SHA256.HashData(p.Bytes))[..16]}…";

    /// <summary>
    /// A missing fill or stroke change gives an empty line. CMYK values are scaled by 100, so 0.25
    /// shows as "25%"; RGB values print with up to three decimals.
    /// </summary>
    internal static string ColourChangeSummary(IccColourChange? value) => value is null
        ? ""
        : "RGB " + string.Join(", ", value.Rgb.Select(x => x.ToString("0.###"))) + " → CMYK " + string.Join(", ", value.Cmyk.Select(x => (x * 100).ToString("0.#") + "%"));
}
