/*
 * Runs a read-only ink proof of a captured PDF page and lets the user inspect its results.
 * Settings controls are read by Options, and RenderAsync passes them to GhostscriptInkProof and
 * keeps the returned result. From that result it builds one checkbox per plate, a detail summary
 * and a first pointer reading. RefreshImage redraws from the kept result, Probe reads per-pixel
 * coverage, and SaveReport writes JSON to a new file, while Invalidate throws the result away. The
 * flags working, closing and initializing set the order of rendering, closing and programmatic
 * control updates, and a close requested mid-render waits for the render to stop.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

/// <summary>
/// Bounded native inspection of exact rendered intent and composited plates. It never changes the source PDF.
/// </summary>
internal sealed partial class InkInspectionWindow : Window
{
    /// <summary>
    /// Used only to vet export paths through CheckNewOutputPath before a report file is created.
    /// </summary>
    private readonly MainWindow host;
    private readonly PdfJob source;
    /// <summary>
    /// One token shared by every render; ClosingWindow is the only place that cancels it.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    private readonly TextBox engine = new();
    private readonly TextBox profile = new();
    private readonly TextBox dpi = new();
    private readonly TextBox threshold = new();
    private readonly ComboBox page = new();
    private readonly ComboBox intent = new();
    private readonly ComboBox display = new();
    private readonly CheckBox overprint = new() { Content = "Simulate overprint" };
    private readonly CheckBox embedded = new() { Content = "Use PDF output intent" };
    private readonly Image image = new() { Stretch = System.Windows.Media.Stretch.Uniform, SnapsToDevicePixels = true };
    private readonly StackPanel plates = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock pointer = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBox detail = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 116, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly Button render = Button("Render actual plates", true);
    private readonly Button save = Button("Save report…");
    private readonly Button saveView = Button("Save visible raster…");
    private readonly StackPanel settings = new() { Width = 292 };
    /// <summary>
    /// working is true while a render is in flight; closing records a close requested during that
    /// render; initializing suppresses Invalidate and RefreshImage while code sets controls in
    /// bulk.
    /// </summary>
    private bool working, closing, closed, initializing;

    internal InkProofResult? Result { get; private set; }
    internal bool HasPreview => image.Source is not null;
    internal string Status => status.Text;
    internal string Pointer => pointer.Text;
    internal Task LastRender { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Runs an action and shows any exception's message in the status line instead of letting it
    /// propagate.
    /// </summary>
    private void Guard(System.Action action)
    {
        try { action(); }
        catch (Exception exception) { status.Text = exception.Message; }
    }

    private void Invalidate()
    {
        // Skipped during bulk updates so SetOptions clears state once at its end rather than once
        // per field.
        if (initializing) return;
        // Clears the result, image, plate list and readouts so a later export cannot describe
        // settings that were never rendered.
        Result = null; image.Source = null; plates.Children.Clear(); pointer.Text = detail.Text = "";
        save.IsEnabled = saveView.IsEnabled = false;
        status.Text = "Settings changed. Render again to inspect an exact retained plate set.";
    }

    internal void SetOptions(InkProofOptions options)
    {
        // Each assignment below could fire change handlers; the flag keeps them from clearing or
        // redrawing partway through.
        initializing = true;
        engine.Text = options.EnginePath;
        profile.Text = options.CmykProfilePath;
        page.SelectedItem = options.Page;
        dpi.Text = options.Dpi.ToString(CultureInfo.InvariantCulture);
        threshold.Text = options.TacThreshold.ToString(CultureInfo.InvariantCulture);
        intent.SelectedIndex = options.RenderingIntent;
        overprint.IsChecked = options.SimulateOverprint;
        embedded.IsChecked = options.UseEmbeddedOutputIntent;
        initializing = false;
        Invalidate();
    }

    private InkProofOptions Options()
    {
        // Parsing uses the invariant culture, so "240.5" is accepted as a TAC but "240,5" is
        // rejected, because NumberStyles.Float allows no group separators.
        if (!int.TryParse(dpi.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int resolution) ||
            !double.TryParse(threshold.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double tac))
            throw new LayoutException("Enter a whole-number DPI and finite TAC percentage.");
        // When no page is selected the options fall back to page 1.
        return new InkProofOptions(
            engine.Text,
            profile.Text,
            (int)(page.SelectedItem ?? 1),
            resolution,
            overprint.IsChecked == true,
            embedded.IsChecked == true,
            intent.SelectedIndex,
            tac);
    }

    internal async Task RenderAsync()
    {
        // A second call during a render, or after a close has started, is ignored rather than
        // queued.
        if (working || closing) return;
        working = true;
        // Settings and actions stay disabled until the finally block, so the options cannot change
        // under an active render.
        settings.IsEnabled = render.IsEnabled = save.IsEnabled = saveView.IsEnabled = false;
        Result = null; image.Source = null; plates.Children.Clear();
        status.Text = "Rendering the captured PDF into composited process and spot plates…";
        try
        {
            InkProofOptions options = Options();
            InkProofResult proof = await GhostscriptInkProof.RenderAsync(source, options, cancellation.Token);
            // A close requested while awaiting discards the proof; the finally block still runs
            // and finishes the close.
            if (closing) return;
            Result = proof;
            foreach (InkPlate plate in proof.Plates)
            {
                // Tag holds the plate name that RefreshImage and SelectOnlyPlate match against.
                CheckBox visible = new()
                {
                    Content = plate.Name + (plate.Process ? " · process" : " · spot"),
                    Tag = plate.Name,
                    IsChecked = true,
                    Margin = new Thickness(2)
                };
                // Toggling a plate only redraws from the kept pixels; it never renders again.
                visible.Checked += (_, _) => RefreshImage();
                visible.Unchecked += (_, _) => RefreshImage();
                plates.Children.Add(visible);
            }
            InkProofReview review = proof.Review;
            detail.Text = $"Source {review.SourceSha256}\nRetained result {review.Fingerprint}\n" +
                          $"Engine {review.Engine.Name} {review.Engine.Version}\n" +
                          $"Page {review.Options.Page} · {review.Width} × {review.Height} pixels · {review.Options.Dpi} DPI · " +
                          $"{review.WidthMm:0.###} × {review.HeightMm:0.###} mm\n" +
                          string.Join("\n", review.Profiles.Select(p => $"{p.Role}: {p.Name} · SHA {p.Sha256}")) +
                          "\nOutput intents: " + (review.OutputIntents.Length == 0 ? "none" : string.Join("; ", review.OutputIntents.Select(i => $"{i.Identifier} · {i.ColourSpace} · {i.ProfileSha256 ?? "no embedded profile"}"))) +
                          (options.UseEmbeddedOutputIntent ? " · embedded condition selected" : " · supplied CMYK condition selected; PDF intents not selected");
            // Fills the pointer panel with the top-left pixel so the readout is never empty after
            // a render.
            RefreshImage(); Probe(0, 0);
            save.IsEnabled = saveView.IsEnabled = true;
            status.Text = $"{review.Colourants.Length} actual plates · maximum process TAC {review.MaximumProcessTac:0.##}% · " +
                          $"{review.PixelsAboveThresholdPercent:0.###}% of pixels above {options.TacThreshold:0.##}% · " +
                          $"Overprint {(options.SimulateOverprint ? "On" : "Off")}. Colour display is approximate; pointer and TAC read the retained plate pixels.";
        }
        catch (OperationCanceledException) when (closing) { return; }
        catch (Exception exception) { status.Text = "Ink proof held: " + exception.Message; }
        finally
        {
            // Cleared before Close so that ClosingWindow lets the second close through.
            working = false;
            if (!closed)
            {
                settings.IsEnabled = render.IsEnabled = true;
                // Completes the close that ClosingWindow cancelled while the render was running.
                if (closing) Close();
            }
        }
    }

    private void RefreshImage()
    {
        // Does nothing during bulk checkbox changes or before a result exists.
        if (initializing || Result is null) return;
        InkProofReview review = Result.Review;
        BitmapSource bitmap;
        // Mode 0 shows approximate RGB at three bytes per pixel, so a 1000-pixel-wide page uses a
        // stride of 3000. Other modes draw one grey byte per pixel.
        if (display.SelectedIndex == 0)
            bitmap = BitmapSource.Create(review.Width, review.Height, review.Options.Dpi, review.Options.Dpi,
                                         PixelFormats.Rgb24, null, Result.ApproximateRgb(),
                                         review.Width * 3);
        else
        {
            // Only checked plates contribute; whether the mode is 2 is passed to SelectedPlateGray
            // as its second argument.
            string[] selected = plates.Children.OfType<CheckBox>().Where(p => p.IsChecked == true)
                                      .Select(p => (string)p.Tag!).ToArray();
            bitmap = BitmapSource.Create(review.Width, review.Height, review.Options.Dpi, review.Options.Dpi,
                                         PixelFormats.Gray8, null,
                                         Result.SelectedPlateGray(selected, display.SelectedIndex == 2),
                                         review.Width);
        }
        // Frozen so the bitmap becomes immutable before it is assigned as the image source.
        bitmap.Freeze();
        image.Source = bitmap;
    }

    internal InkPointerSample Probe(int x, int y)
    {
        // Throws until a render has produced a result; the millimetre position and coverage come
        // from the sample itself.
        InkPointerSample sample = Result?.Sample(x, y) ?? throw new LayoutException("Render the captured page first.");
        pointer.Text = $"Pixel {x}, {y} · {sample.Xmm:0.##}, {sample.Ymm:0.##} mm from top left\n" +
                       string.Join("  ", sample.Colourants.Select(p => $"{p.Key} {p.Value:0.##}%")) +
                       $"\nProcess TAC {sample.ProcessTac:0.##}% · separate spot tint sum {sample.AdditionalSpotTotal:0.##}%";
        return sample;
    }

    internal void SelectDisplay(int mode) { display.SelectedIndex = mode; RefreshImage(); }
    internal void SelectOnlyPlate(string name)
    {
        // Setting each box would otherwise redraw once per plate; the single redraw comes from
        // SelectDisplay afterwards.
        initializing = true;
        try { foreach (CheckBox plate in plates.Children.OfType<CheckBox>()) plate.IsChecked = (string)plate.Tag! == name; }
        finally { initializing = false; }
        SelectDisplay(1);
    }

    internal void SaveReport(string path)
    {
        // Refuses to export while a render is running or when no result is held, so a report
        // always matches the plates on screen.
        if (Result is null || working) throw new LayoutException("Render a complete retained proof before exporting its report.");
        host.ProtectSource(path);
        // The report holds the full review plus each plate's name, process flag and hash.
        // FileMode.CreateNew makes the save fail instead of overwriting an existing file.
        var report = new
        {
            Schema = "RenraVik.InkProof/1",
            Review = Result.Review,
            Plates = Result.Plates.Select(p => new { p.Name, p.Process, p.Sha256 }),
            Notice = "Values are resolution-dependent rendered plate measurements; the composite screen image is approximate."
        };
        using FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // Indented JSON, written straight to the file stream.
        JsonSerializer.Serialize(stream, report, new JsonSerializerOptions { WriteIndented = true });
        status.Text = "Saved the exact renderer/profile/settings and plate identities. Artwork remains unchanged.";
    }

    private void ClosingWindow(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A close with no render running proceeds normally.
        if (!working) return;
        // The close is cancelled and the render is asked to stop; RenderAsync calls Close again
        // once it has unwound.
        closing = true; cancellation.Cancel(); e.Cancel = true;
        status.Text = "Stopping the active renderer before closing…";
    }
}
