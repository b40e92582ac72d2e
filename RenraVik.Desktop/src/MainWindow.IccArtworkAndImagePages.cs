/*
 * Drives the main window through scripted end-to-end checks, and also provides two user paths:
 * opening a source page and exporting one page as a PNG. Each verifier records named checks
 * through a local Check helper that throws on the first failure, so a results JSON with failed = 0
 * is only written when every check has passed. The colour verifier steps a review window through
 * inspect, select, prepare and apply on a copied fixture. It compares document hashes and undo
 * counts to show that nothing changes before an acknowledged Apply. The image verifier encodes a
 * PNG, turns it into a one-page PDF, and exercises PNG export and its refusals.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
    /// <summary>
    /// Every check runs in order on one shared preview window. Later steps rely on the selection,
    /// candidate and acknowledgement state left by earlier steps, so reordering them changes what
    /// each check observes.
    /// </summary>
    internal async Task VerifyIccArtworkUiAsync(string fixture, string evidence)
    {
        List<string> checks = [];
        void Check(string name, bool passed)
        {
            if (!passed) throw new InvalidOperationException("UI check failed: " + name);
            checks.Add(name);
        }
        // The action must return without applying anything. Passing means the working document's
        // SHA-256 and the undo count are the same before and after. An exception from the action
        // fails the whole run instead of counting as held.
        async Task Held(Func<Task> action, string name)
        {
            string sha = RequireJob().Sha256;
            int undo = history.UndoCount;
            await action();
            Check(name, RequireJob().Sha256 == sha && history.UndoCount == undo);
        }
        Directory.CreateDirectory(evidence);
        string source = Path.Combine(evidence, "photo-colour-ui-source.pdf");
        // The overwrite flag is false, so the copy throws if the evidence folder already holds
        // this file. Each run therefore needs a fresh folder. The copied file is compared byte for
        // byte with the loaded job after Apply.
        File.Copy(fixture, source, false);
        string sampleRoot = Path.Combine(AppContext.BaseDirectory, "Samples", "ICC");
        CapturedIccProfile profileRgb = new("Generated test sRGB", File.ReadAllBytes(Path.Combine(sampleRoot, "generated-srgb.icc")));
        CapturedIccProfile profileCmyk = new("Synthetic CMYK · NOT FOR PRODUCTION", File.ReadAllBytes(Path.Combine(sampleRoot, "synthetic-cmyk.icc")));
        ExperienceInput.SelectedIndex = 2;
        ApplySettings(new());
        await LoadPdfAsync(source);
        PdfJob original = RequireJob();
        // The baseline undo count is captured after loading, so the later preparation check
        // measures only revisions made by the review window.
        int historyBefore = history.UndoCount;
        IccArtworkWindow preview = CreateIccArtworkWindow();
        preview.Show();
        preview.SetProfilesForCheck(profileRgb, profileCmyk);
        try
        {
            Check("Photo colour review has an opaque painted window and root",
                preview.Background == Brushes.White && ((DockPanel)preview.Content).Background == Brushes.White);
            Check("Opening combined review leaves artwork and history unchanged",
                !preview.ApplyButton.IsEnabled && RequireJob().Sha256 == original.Sha256);
            // The first inspection runs before the source-profile acknowledgement is ticked and
            // must fail with no review.
            await preview.InspectAsync();
            Check("Combined inspection requires explicit source-profile confirmation",
                preview.Review is null && preview.Failure is not null);
            preview.ProfileAcknowledgement.IsChecked = true;
            // The inspection is started without awaiting it, so the navigator can be observed
            // while the inspection is still running.
            Task navigation = preview.InspectAsync();
            Check("Navigation is disabled while the actual image decoder and CMM inspect the captured request",
                !preview.Navigator.IsEnabled);
            await navigation;
            Check("Native combined review identifies four separate reused-photo occurrences and direct paints",
                preview.Failure is null && preview.Review?.Images.Length == 4 && preview.Review.Paints.Length >= 2);
            // All four occurrences must carry different ImageId values even where the same photo
            // is reused, so a selection can target one placement rather than every copy.
            Check("Reused images have distinct occurrence selections across pages", preview.Review.Images.Select(x => x.ImageId).Distinct().Count() == 4);
            Check("Review exposes physical placement, pixel count, effective DPI and transformed image corners",
                preview.Review.Images.All(x => x.PixelWidth > 0 && x.PixelHeight > 0 && x.DpiX > 0 && x.DpiY > 0 && x.UprightQuadMm.Length == 8));
            Check("Engine details are visible and no artwork is automatically selected",
                preview.Details.Contains("Microsoft") && preview.HighlightCount == 0 && !preview.HasPreviews);
            await preview.PrepareAsync();
            Check("Empty combined selection cannot convert every photo",
                preview.Prepared is null && preview.Status.Contains("at least one"));
            // One paint and one image occurrence are selected by their IDs from the review.
            // Preparation with nothing selected has just been refused.
            string paintId = preview.Review!.Paints[0].PaintId;
            string photoId = preview.Review.Images[0].ImageId;
            preview.SelectPaintsForCheck([paintId]);
            preview.SelectImagesForCheck([photoId]);
            Check("Selecting one image occurrence outlines its actual source placement",
                preview.HighlightCount == 1);
            // Preparation is started but not awaited here, so the held state of the navigator and
            // the acknowledgement box can be checked mid-render.
            Task preparing = preview.PrepareAsync();
            Check("Candidate preparation holds navigation and approval until both actual PDFs render",
                !preview.Navigator.IsEnabled && !preview.ReviewAcknowledgement.IsEnabled);
            await preparing;
            Check("One selected image and one selected paint produce paired actual PDFs",
                preview.Failure is null && preview.HasPreviews
                && preview.Prepared?.ChangedImages == 1 && preview.Prepared.ChangedPaints == 1);
            (double width, double height) = original.Pages[0].Size();
            // The expected label is the first page's size to at most three decimals, for example
            // "210 × 297". Both the before and after labels must contain it.
            string size = $"{width:0.###} × {height:0.###}";
            Check("Before/after show physical sizes and actual PDF file sizes",
                preview.BeforeSize.Contains(size) && preview.AfterSize.Contains(size)
                && preview.BeforeSize.Contains("KiB") && preview.AfterSize.Contains("KiB"));
            Check("Photo conversion preparation creates no working-document revision",
                RequireJob().Sha256 == original.Sha256 && history.UndoCount == historyBefore);
            await Held(preview.ApplyAsync, "Combined prepared output cannot apply without actual preview acknowledgement");
            // Page 999 is far past the end of the document. The check expects the spinner and the
            // displayed page to settle on 2. The selected occurrence sits on page 1, so page 2
            // must show no highlight.
            preview.Navigator.Set(999, true);
            await preview.LastRender;
            Check("Limited page spinner clamps and keeps unselected reused occurrences unhighlighted",
                preview.DisplayedPage == 2 && preview.Navigator.Value == 2 && preview.HighlightCount == 0 && preview.HasPreviews);
            preview.Navigator.Set(-5, true);
            await preview.LastRender;
            // Out-of-range zoom requests are made. The check expects 32 to clamp to 8 and .01 to
            // clamp to .25. The zooms are reset to 1 before continuing.
            preview.BeforeZoom.Set(32); preview.AfterZoom.Set(.01);
            Check("Page and zoom controls clamp safely while showing selected placement",
                preview.DisplayedPage == 1 && preview.HighlightCount == 1 && preview.BeforeZoom.Factor == 8 && preview.AfterZoom.Factor == .25);
            preview.BeforeZoom.Set(1); preview.AfterZoom.Set(1);
            preview.ReviewAcknowledgement.IsChecked = true;
            // Clearing the image selection after acknowledging must discard the prepared candidate
            // and untick the acknowledgement.
            preview.SelectImagesForCheck([]);
            Check("Changed photo selection invalidates the old candidate, acknowledgement and placement guide",
                preview.Prepared is null && !preview.ApplyButton.IsEnabled && preview.ReviewAcknowledgement.IsChecked == false && preview.HighlightCount == 0);
            preview.SelectImagesForCheck([photoId]);
            await preview.PrepareAsync();
            preview.ReviewAcknowledgement.IsChecked = true;
            // The candidate was prepared for all pages. Narrowing the range to "2" after preparing
            // must make Apply a no-op.
            preview.PageRangeInput.Text = "2";
            await Held(preview.ApplyAsync, "Changed page range cannot apply an old combined candidate");
            // The range is restored and the review is inspected, selected and prepared again.
            // Earlier steps invalidated the candidate, and Apply needs a fresh one.
            preview.PageRangeInput.Text = "all";
            await preview.InspectAsync();
            preview.SelectImagesForCheck([preview.Review.Images[0].ImageId]);
            preview.SelectPaintsForCheck([preview.Review.Paints[0].PaintId]);
            await preview.PrepareAsync();
            preview.UpdateLayout();
            await CaptureWorkshopAsync((FrameworkElement)preview.Content, Path.Combine(evidence, "94-icc-photo-review.png"));
            // The candidate hash is taken before Apply, so the committed document can be compared
            // with exactly what was previewed.
            string candidate = preview.Prepared.Job.Sha256;
            int before = history.UndoCount;
            preview.ReviewAcknowledgement.IsChecked = true;
            await preview.ApplyAsync();
            Check("Apply commits the exact combined candidate as one Undo step",
                RequireJob().Sha256 == candidate && history.UndoCount == before + 1);
            Check("Original file remains exact and duplicate Apply is unavailable",
                File.ReadAllBytes(source).SequenceEqual(original.SourceBytes()) && !preview.ApplyButton.IsEnabled);
            File.WriteAllBytes(Path.Combine(evidence, "photo-colour-ui-applied.pdf"), RequireJob().SourceBytes());
            // Undo and Redo must reproduce the exact pre-apply and candidate hashes, not just an
            // equivalent document.
            await RestoreAsync(history.Undo(committed));
            Check("Undo restores exact original image and vector bytes", RequireJob().Sha256 == original.Sha256);
            await RestoreAsync(history.Redo(committed));
            Check("Redo restores the exact reviewed photo conversion", RequireJob().Sha256 == candidate);
            // Replaying the recipe without a review must raise LayoutException. If it does not,
            // the InvalidOperationException thrown here is not caught by the LayoutException
            // handler, so the run fails.
            try { DocumentTools.Apply(RequireJob(), new ToolRequest("iccartwork", "all", 0, 0, 0, 0, "", "", 0)); throw new InvalidOperationException("Blind combined recipe unexpectedly replayed"); }
            catch (LayoutException ex) { Check("Blind combined recipe explains the need for a fresh artwork review", ex.Message.Contains("review", StringComparison.OrdinalIgnoreCase)); }
        }
        finally
        {
            preview.Close();
            // Closing may not hide the window at once. Visibility is polled every 20 ms for up to
            // 15 seconds, and the check after the finally block decides the result.
            DateTime stop = DateTime.UtcNow.AddSeconds(15);
            while (preview.IsVisible && DateTime.UtcNow < stop) await Task.Delay(20);
        }
        Check("Combined ICC window closes after native helper and preview work drains", !preview.IsVisible);
        File.WriteAllText(Path.Combine(evidence, "icc-artwork-ui-results.json"), System.Text.Json.JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Under any "--verify-" flag other than "--verify-import", a .pdf path skips the import review
    /// and opens directly. Every other case goes through ReviewImport, and the reviewed candidate's
    /// document is returned.
    /// </summary>
    async Task<PdfJob> OpenSourcePageAsync(string path)
    {
        // The field is cleared first, so a bypassed or failed review never leaves an earlier
        // review recorded.
        lastReviewedImport = null;
        if (Environment.GetCommandLineArgs().Any(a => a.StartsWith("--verify-", StringComparison.Ordinal))
            && !Environment.GetCommandLineArgs().Contains("--verify-import")
            && Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return await OpenWithPasswordAsync(path);
        ReviewedImport reviewed = ReviewImport(this, path);
        lastReviewedImport = reviewed;
        return reviewed.Candidate.Document;
    }

    /// <summary>
    /// A modal dialog with a fixed resolution choice of 150, 300 or 600 dpi, defaulting to 300. Its
    /// owner is the first open DrawPageWindow if there is one, otherwise this window. ShowDialog
    /// blocks until the dialog closes, so the returned task is already complete.
    /// </summary>
    internal async Task ExportDrawPageImageAsync(PdfJob source, int pageIndex)
    {
        Window dialog = new() { Owner = (Window?)OwnedWindows.OfType<DrawPageWindow>().FirstOrDefault() ?? this, Title = "Export reviewed page as PNG", Width = 485, Height = 310, Background = Brushes.White, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        StackPanel stack = new() { Margin = new Thickness(20) }; dialog.Content = stack;
        stack.Children.Add(new TextBlock { Text = "Export this reviewed page including its bleed as RGB pixels on white. Text and vectors become pixels in this image only. The PDF working copy retains its vectors.", TextWrapping = TextWrapping.Wrap });
        ComboBox dpi = new() { ItemsSource = new[] { 150, 300, 600 }, SelectedIndex = 1, Margin = new Thickness(0, 10, 0, 10) };
        stack.Children.Add(new TextBlock { Text = "Image resolution · dpi" }); stack.Children.Add(dpi);
        Button save = new() { Content = "Choose new PNG file…" }; stack.Children.Add(save);
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap }; stack.Children.Add(status);
        // The button is disabled while a save runs and re-enabled in the finally block, including
        // when the picker is cancelled. Any error is shown in the status text, and the dialog
        // stays open for another try.
        save.Click += async (_, _) => { save.IsEnabled = false;
            // The suggested name uses the one-based page number, for example "brochure-page-1.png"
            // for page index 0 of brochure.pdf.
            try { SaveFileDialog picker = new() { Filter = "PNG image|*.png", FileName = Path.GetFileNameWithoutExtension(source.SourcePath) + $"-page-{pageIndex + 1}.png" };
                if (picker.ShowDialog(dialog) != true) return;
                ProtectSource(picker.FileName);
                // An existing file is refused rather than overwritten. Only a successful export
                // sets DialogResult, which closes the dialog.
                if (File.Exists(picker.FileName)) throw new LayoutException("Choose a new filename; existing files are preserved.");
                await ImagePageFiles.ExportPngAsync(source, pageIndex, (int)dpi.SelectedItem!, picker.FileName); dialog.DialogResult = true;
            } catch (Exception ex) { status.Text = ex.Message; } finally { save.IsEnabled = true; } };
        dialog.ShowDialog();
        await Task.CompletedTask;
    }

    internal async Task VerifyImagePagesUiAsync(string evidence)
    {
        Directory.CreateDirectory(evidence);
        List<string> checks = [];
        void Check(string name, bool passed)
        {
            if (!passed) throw new InvalidOperationException("UI check failed: " + name);
            checks.Add(name);
        }
        // HeldNow and Held pass only when the action throws. Any exception type counts. Held in
        // the colour verifier instead expects the action to return without changing anything.
        void HeldNow(Action action, string name)
        {
            bool held = false;
            try { action(); } catch (Exception) { held = true; }
            Check(name, held);
        }
        async Task Held(Func<Task> action, string name)
        {
            bool held = false;
            try { await action(); } catch (Exception) { held = true; }
            Check(name, held);
        }
        byte[] pixels = new byte[480 * 600 * 4];
        // The test image is 480 × 600 BGRA pixels, with a stride of 480 × 4 = 1920 bytes. The left
        // half is half-transparent (alpha 128) and the right half is opaque. Blue and green follow
        // x and y, and red is fixed at 180.
        for (int y = 0; y < 600; y++) for (int x = 0; x < 480; x++) { int o = (y * 480 + x) * 4; pixels[o] = (byte)(x % 256); pixels[o + 1] = (byte)(y % 256); pixels[o + 2] = 180; pixels[o + 3] = x < 240 ? (byte)128 : (byte)255; }
        BitmapSource image = BitmapSource.Create(480, 600, 120, 120, PixelFormats.Bgra32, null, pixels, 1920); image.Freeze();
        string path = Path.Combine(evidence, "generated-image.png");
        PngBitmapEncoder encoder = new(); encoder.Frames.Add(BitmapFrame.Create(image));
        using (FileStream output = File.Create(path)) encoder.Save(output);
        byte[] original = File.ReadAllBytes(path);
        CapturedImagePage page = ImagePageFiles.Capture(path);
        Check("Import retains the encoded pixel dimensions", page.Pixels.PixelWidth == 480 && page.Pixels.PixelHeight == 600);
        // 480 px at 120 dpi is 4 inches, which is 101.6 mm. 600 px is 5 inches, which is 127 mm.
        Check("Image resolution supplies physical page dimensions", Math.Abs(page.WidthMm - 101.6) < .05 && Math.Abs(page.HeightMm - 127) < .05);
        byte[] sourcePixels = new byte[pixels.Length]; page.Pixels.CopyPixels(sourcePixels, 480 * 4, 0);
        // Pixel 0 has BGR 0, 0, 180 and alpha 128. Over white, each channel becomes c·128/255 +
        // 255·127/255. Blue gives 127 and red gives about 217.35, so small rounding ranges are
        // allowed. Alpha must be 255.
        Check("Image alpha is explicitly composited over white without dark halos", sourcePixels[3] == 255 && sourcePixels[2] is >= 217 and <= 218 && sourcePixels[0] is >= 126 and <= 127);
        // The sizes 100 × 125 mm deliberately differ from the 101.6 × 127 mm implied by the
        // metadata, so the check shows that the page uses the arguments.
        PdfJob working = ImagePageFiles.Create(page, 100, 125);
        (double width, double height) = working.Pages[0].Size();
        Check("Reviewed physical dimensions determine the PDF page independently of image metadata", working.Pages.Count == 1 && Math.Abs(width - 100) < .001 && Math.Abs(height - 125) < .001);
        Check("Working image page contains one retained raster image", working.ImageResources == 1);
        Check("Import does not change original image bytes", File.ReadAllBytes(path).SequenceEqual(original));
        HeldNow(() => ImagePageFiles.Create(page, double.NaN, 125), "Non-finite dimensions are held before PDF creation");
        HeldNow(() => ImagePageFiles.Create(page, 151, 125), "Unsupported physical page size is held");
        string tiff = Path.Combine(evidence, "multiple-frames.tif");
        // The same frame is written twice, making a two-frame TIFF that Capture must refuse.
        TiffBitmapEncoder multi = new(); multi.Frames.Add(BitmapFrame.Create(image)); multi.Frames.Add(BitmapFrame.Create(image));
        using (FileStream output = File.Create(tiff)) multi.Save(output);
        HeldNow(() => ImagePageFiles.Capture(tiff), "Multi-frame images are held rather than silently losing pages");
        string imagePdf = Path.Combine(evidence, "image-page.pdf");
        working.SaveNew(imagePdf, working.SourceBytes(), false);
        ExperienceInput.SelectedIndex = 2; ApplySettings(new());
        await LoadPdfAsync(imagePdf);
        Check("Imported image PDF opens and produces native imposition preview", RequireJob().Pages.Count == 1 && imposed is not null);
        string exported = Path.Combine(evidence, "reviewed-page-150.png");
        await ImagePageFiles.ExportPngAsync(working, 0, 150, exported);
        using (FileStream stream = File.OpenRead(exported))
        {
            BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            // At 150 dpi, 100 mm is 590.55 px, rounded up to 591, and 125 mm is about 738.19 px,
            // rounded up to 739.
            Check("Export uses the requested pixel resolution and complete physical page", frame.PixelWidth == (int)Math.Ceiling(width / 25.4 * 150) && frame.PixelHeight == (int)Math.Ceiling(height / 25.4 * 150));
            Check("PNG retains its selected resolution metadata", Math.Abs(frame.DpiX - 150) < .05 && Math.Abs(frame.DpiY - 150) < .05);
        }
        byte[] exportedBytes = File.ReadAllBytes(exported);
        // The target here is the generated source PNG itself, which must not be replaced.
        await Held(() => ImagePageFiles.ExportPngAsync(working, 0, 150, path), "Image export cannot replace its original source");
        await Held(() => ImagePageFiles.ExportPngAsync(working, 0, 150, exported), "Image export preserves an existing output file");
        Check("Rejected replacement keeps the prior exported image intact", File.ReadAllBytes(exported).SequenceEqual(exportedBytes));
        // The working PDF has one page, so page index 1 is out of range.
        await Held(() => ImagePageFiles.ExportPngAsync(working, 1, 150, Path.Combine(evidence, "page-2.png")), "Out-of-range export page is held");
        // At 600 dpi, a 2000 mm side would need about 47,244 px. Export must throw rather than
        // lower the resolution.
        PdfJob huge = ImagePageFiles.Create(page, 2000, 2000);
        await Held(() => ImagePageFiles.ExportPngAsync(huge, 0, 600, Path.Combine(evidence, "oversized-image-export.png")), "Oversized image export is held rather than silently reducing resolution");
        await CaptureWorkshopAsync((FrameworkElement)Content, Path.Combine(evidence, "99-image-page-preview.png"));
        File.WriteAllText(Path.Combine(evidence, "image-pages-ui-results.json"), System.Text.Json.JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
}
