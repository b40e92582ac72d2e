/*
 * Drives a flattening review window through a scripted sequence of checks and records each one
 * that passes. A check's name is added only after its condition holds, and the first failure ends
 * the run. The window is tried empty, then with a raw file that holds forms, then with a generated
 * two-page sample, and a screenshot of the final review is captured. A results JSON is written on
 * both success and failure, and any window still visible is closed at the end.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
    internal async Task VerifyFlatteningUiAsync(string sourcePath, string output)
    {
        Directory.CreateDirectory(output);
        var checks = new List<string>();
        var windows = new List<FlatteningWindow>();

        // Throwing with the check's name makes it the recorded error, so the results show which
        // condition failed and every name listed before it passed.
        void Gate(bool passed, string check)
        {
            if (!passed) throw new InvalidOperationException(check);
            checks.Add(check);
        }

        // Inverse of Gate: the check passes only when the action throws, and any exception type
        // counts.
        async Task Expect(Func<Task> action, string check)
        {
            try { await action(); }
            catch (Exception) { checks.Add(check); return; }
            // Reached only when the action completed without throwing, which fails the check.
            throw new InvalidOperationException(check);
        }

        // Yielding after Close lets the dispatcher process the close before the script continues.
        static async Task Close(Window window)
        {
            window.Close();
            await Task.Yield();
        }

        try
        {
            // Constructed with a null source so it starts with nothing loaded; it is tracked so
            // the finally block can close it if a check fails.
            var window = new FlatteningWindow(this, null); windows.Add(window); window.Show();
            await window.Ready;
            Gate(ReferenceEquals(window.Background, Brushes.White)
                && ReferenceEquals(((DockPanel)window.Content!).Background, Brushes.White),
                "Flattening window and native root are opaque white");
            Gate(!window.ApplyButton.IsEnabled && window.Prepared is null,
                "An empty flattening window cannot apply a candidate");
            await window.LoadFileAsync(sourcePath);
            Gate(window.Failure is null && window.UsesExternalOriginal,
                "Raw original with forms is inspected outside normal PdfJob import");
            Gate(window.Prepared is null && !window.HasPreviews && !window.ApplyButton.IsEnabled,
                "Capturing raw source does not automatically convert or admit it");
            await window.PrepareAsync();
            Gate(window.Failure is null && window.Prepared is not null && window.HasPreviews,
                "Supported raw forms prepare and display actual before/after PDFs");
            Gate(window.Prepared!.Document.ImageResources == 0 && window.Prepared.Document.FontResources > 0,
                "Native vector appearance candidate retains vector text");
            Gate(window.ReviewedPages == 1 && !window.ApplyButton.IsEnabled,
                "Actually displayed page is counted but acknowledgement remains required");
            window.ReviewAcknowledgement.IsChecked = true;
            Gate(window.ApplyButton.IsEnabled, "Current complete appearance review enables Apply");
            window.SetModeForCheck(FlatteningMode.RemoveAppearanceAnnotations);
            Gate(!window.ApplyButton.IsEnabled && !window.HasPreviews
                && window.ReviewAcknowledgement.IsChecked == false,
                "Changing operation invalidates exact previews and acknowledgement");
            // The candidate prepared before the mode change is still held, so ApplyAsync must
            // refuse it.
            await Expect(window.ApplyAsync, "An older prepared candidate cannot be applied after settings change");

            string twoPage = Path.Combine(output, "two-page-source.pdf");
            PdfJob sample = DocumentTools.Sample(2, 70, 100, twoPage);
            await window.LoadCapturedAsync(sample.SourceBytes(), twoPage, true);
            await window.PrepareAsync();
            // The two-page sample yields two image resources, one per page, which separates the
            // raster path from the vector result checked earlier.
            Gate(window.Failure is null && window.Prepared is not null
                 && window.Prepared.Document.ImageResources == 2,
                "Explicit raster alternative creates one image per source page");
            window.ReviewAcknowledgement.IsChecked = true;
            Gate(window.ReviewedPages == 1 && !window.ApplyButton.IsEnabled,
                "Unviewed second page holds Apply even after acknowledgement");
            await Expect(window.ApplyAsync, "All affected pages must be displayed before application");
            // Awaiting LastRender makes sure page 2 has actually rendered before the reviewed-page
            // count is read.
            window.Navigator.Set(2, true);
            await window.LastRender;
            Gate(window.ReviewedPages == 2 && window.HasPreviews && window.ApplyButton.IsEnabled,
                "Navigating every page completes the bounded appearance review");
            window.SetPresetForCheck(0);
            Gate(window.ReviewedPages == 0 && !window.ApplyButton.IsEnabled,
                "Changing raster DPI clears every page review");
            await window.PrepareAsync();
            // Re-preparing and showing page 2 again brings the review back to a complete state
            // before the screenshot is taken.
            window.Navigator.Set(2, true); await window.LastRender;
            window.UpdateLayout();
            await CaptureWorkshopAsync((FrameworkElement)window.Content!,
                Path.Combine(output, "flattening-review.png"));
            // Preset index 0 is expected to give 150 DPI here.
            Gate(window.Prepared!.Options.Dpi == 150 && window.Prepared.Journal.Contains("RGB"),
                "Raster preset and RGB conversion scope are retained in the exact journal");
            await Close(window);
            // Written with failed = 0 only after every gate above has passed and the window has
            // closed.
            File.WriteAllText(Path.Combine(output, "flattening-ui-results.json"),
                JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks },
                    new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception exception)
        {
            // On failure the checks that passed and the exception text are saved, then the
            // exception is rethrown so the caller still sees the failure.
            File.WriteAllText(Path.Combine(output, "flattening-ui-results.json"),
                JsonSerializer.Serialize(new { passed = checks.Count, failed = 1, checks,
                    error = exception.ToString() }, new JsonSerializerOptions { WriteIndented = true }));
            throw;
        }
        finally
        {
            // The window is normally closed already; this only closes it when a failure skipped
            // the Close above.
            foreach (FlatteningWindow alive in windows.Where(window => window.IsVisible)) await Close(alive);
        }
    }
}
