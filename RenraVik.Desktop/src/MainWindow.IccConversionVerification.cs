/*
 * Runs a hosted self-test of the ICC colour-conversion review window against a two-page sample PDF
 * it builds itself. The method drives one conversion window through inspect, paint selection,
 * prepare, paired preview, apply, undo and redo. Between steps it reads the window's state and the
 * main window's job hash and undo count. Each passing check adds its name to a list, and the first
 * failing check throws. The window is always closed and drained before any failure is rethrown.
 * Only a fully passing run writes the results JSON, next to the sample, a screenshot and the
 * applied PDF.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Printing;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using PDocument = PdfSharp.Pdf.PdfDocument;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.IO;
using RenraVik.App;
using RenraVik.Control;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.WindowsDelivery;
namespace RenraVik.App;
public partial class MainWindow
{
    public async Task ReviewIccConversionInHostedShellAsync(string evidence)
    {
        Directory.CreateDirectory(evidence);
        var checks = new List<string>();
        // Records a check only when it holds; otherwise it throws, so the list only ever contains
        // passed names.
        void Check(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException($"Check failed: {name}");
            checks.Add(name);
        }
        // Passes only when the action throws. Any exception type counts as a refusal, and an
        // action that completes normally fails the check.
        async Task CheckRefusedAsync(Func<Task> action, string name)
        {
            try
            {
                await action();
            }
            catch (Exception)
            {
                checks.Add(name);
                return;
            }
            throw new InvalidOperationException($"Check failed: {name}");
        }
        string profiles = Path.Combine(AppContext.BaseDirectory, "Samples", "ICC");
        // Both profiles are read from the application's Samples/ICC folder. The first is the
        // source profile and the second the destination passed to SetProfilesForCheck.
        var genuine = new CapturedIccProfile("Generated test sRGB", File.ReadAllBytes(Path.Combine(profiles, "generated-srgb.icc")));
        var synthetic = new CapturedIccProfile("Synthetic CMYK · NOT FOR PRODUCTION", File.ReadAllBytes(Path.Combine(profiles, "synthetic-cmyk.icc")));
        string colorSource = Path.Combine(evidence, "icc-ui-source.pdf");
        // Builds a two-page PDF by hand so the exact colour operators in each content stream are
        // known in advance.
        using (var document = new PDocument())
        {
            // Leaves the document-level colour mode undefined, so no document-wide RGB or CMYK
            // mode is set for the sample.
            document.Options.ColorMode = PdfColorMode.Undefined;
            for (int pageIndex = 0; pageIndex < 2; pageIndex++)
            {
                PdfPage page = document.AddPage();
                // 100 × 140 mm is about 283.5 × 396.9 points. The BeforeSize and AfterSize checks
                // later look for these millimetre dimensions.
                page.Width = XUnit.FromMillimeter(100);
                page.Height = XUnit.FromMillimeter(140);
                // Each page gets its own Helvetica Type1 font dictionary under the resource name
                // /F, which the content streams select with "/F n Tf".
                var font = new PdfDictionary(document);
                font.Elements.SetName("/Type", "/Font");
                font.Elements.SetName("/Subtype", "/Type1");
                font.Elements.SetName("/BaseFont", "/Helvetica");
                var fonts = new PdfDictionary(document) { Elements = { ["/F"] = font } };
                var resources = new PdfDictionary(document) { Elements = { ["/Font"] = fonts } };
                page.Elements["/Resources"] = resources;
                // Page 1 uses three direct RGB paints: an rg rectangle fill, an rg text fill and
                // an RG stroked line. That is why inspection must find exactly three. Page 2 only
                // sets grey with "0 g", so it has nothing eligible.
                byte[] content = Encoding.ASCII.GetBytes(pageIndex == 0
                    ? ".2 .4 .7 rg 25 250 210 85 re f 1 .3 .1 rg BT /F 16 Tf 1 0 0 1 25 210 Tm (SELECTED ICC REVIEW) Tj ET .2 .4 .7 RG 2 w 25 160 m 235 160 l S"
                    : "0 g BT /F 15 Tf 1 0 0 1 25 300 Tm (UNCHANGED GREY PAGE) Tj ET");
                page.Contents.AppendContent().CreateStream(content);
            }
            document.Save(colorSource);
        }
        ExperienceInput.SelectedIndex = 2;
        ApplySettings(new LayoutSettings());
        await LoadPdfAsync(colorSource);
        PdfJob sourceJob = RequireJob();
        // Baseline undo count, used to prove that inspecting and preparing add no history step.
        int sourceUndo = history.UndoCount;
        var conversionWindow = CreateIccConversionWindow();
        conversionWindow.Show();
        conversionWindow.SetProfilesForCheck(genuine, synthetic);
        Exception? failure = null;
        try
        {
            Check(!conversionWindow.ApplyButton.IsEnabled && conversionWindow.Review is null && RequireJob().Sha256 == sourceJob.Sha256,
                "Opening profile conversion leaves original artwork unchanged");
            await conversionWindow.InspectAsync();
            Check(conversionWindow.Review is null && conversionWindow.Status.Contains("confirm", StringComparison.OrdinalIgnoreCase),
                "Source-profile assumption requires explicit confirmation");
            conversionWindow.ProfileAcknowledgement.IsChecked = true;
            // Not awaited yet, so the navigator can be observed disabled while the inspection is
            // still running.
            Task inspection = conversionWindow.InspectAsync();
            Check(!conversionWindow.Navigator.IsEnabled, "Page navigation is disabled while ICC inspection owns its captured request");
            await inspection;
            Check(conversionWindow.Failure is null && conversionWindow.Review?.Paints.Length == 3,
                "Actual Windows ICC inspection finds three supported direct RGB paints");
            Check(conversionWindow.Details.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
                && conversionWindow.Details.Contains("CMYK", StringComparison.OrdinalIgnoreCase),
                "Profile and actual native engine information are available in the review");
            Check(!conversionWindow.HasPreviews && !conversionWindow.ApplyButton.IsEnabled && history.UndoCount == sourceUndo,
                "Inspection does not auto-select paints or create a job revision");
            await conversionWindow.PrepareAsync();
            // With no paints selected, preparation must refuse rather than default to converting
            // everything.
            Check(conversionWindow.Prepared is null && conversionWindow.Status.Contains("at least one", StringComparison.OrdinalIgnoreCase),
                "An empty selection never silently converts every paint");
            // The first paint's id is reused below to rebuild the same one-paint selection after
            // it is cleared.
            string selectedPaint = conversionWindow.Review!.Paints[0].PaintId;
            conversionWindow.SelectPaintsForCheck(new[] { selectedPaint });
            Task firstPreparation = conversionWindow.PrepareAsync();
            Check(!conversionWindow.Navigator.IsEnabled && !conversionWindow.ReviewAcknowledgement.IsEnabled,
                "Page navigation and approval are unavailable until exact candidate preparation finishes");
            await firstPreparation;
            Check(conversionWindow.Failure is null && conversionWindow.HasPreviews && conversionWindow.Prepared?.ChangedPaints == 1,
                "Explicit selection produces actual paired PDFs for exactly one converted paint");
            Check(conversionWindow.BeforeSize.Contains("100 × 140") && conversionWindow.AfterSize.Contains("100 × 140"),
                "Both before and after physical dimensions remain visible and unchanged");
            Check(RequireJob().Sha256 == sourceJob.Sha256 && history.UndoCount == sourceUndo,
                "Preparing a colour candidate creates no Undo step");
            await CheckRefusedAsync(conversionWindow.ApplyAsync, "Prepared colours cannot apply before preview acknowledgement");
            // 999 is past the last page, so the spinner must clamp to 2. The later -3 must clamp
            // to 1.
            conversionWindow.Navigator.Set(999, true);
            // Page changes render asynchronously; awaiting LastRender makes DisplayedPage reflect
            // the new value before it is checked.
            await conversionWindow.LastRender;
            Check(conversionWindow.DisplayedPage == 2 && conversionWindow.Navigator.Value == 2 && conversionWindow.HasPreviews,
                "Bounded page spinner displays both actual candidate pages");
            conversionWindow.Navigator.Set(-3, true);
            await conversionWindow.LastRender;
            conversionWindow.BeforeZoom.Set(1.5);
            conversionWindow.AfterZoom.Set(1.5);
            Check(conversionWindow.DisplayedPage == 1 && conversionWindow.BeforeZoom.Factor == 1.5 && conversionWindow.AfterZoom.Factor == 1.5,
                "Independent mouse zoom controls remain available for paired previews");
            conversionWindow.BeforeZoom.Set(1);
            conversionWindow.AfterZoom.Set(1);
            conversionWindow.ReviewAcknowledgement.IsChecked = true;
            // Changing the selection, here to empty, must discard the prepared candidate and
            // untick the approval, even though approval was ticked just before.
            conversionWindow.SelectPaintsForCheck(Array.Empty<string>());
            Check(conversionWindow.Prepared is null && conversionWindow.ReviewAcknowledgement.IsChecked == false && !conversionWindow.ApplyButton.IsEnabled,
                "Changing selected paints clears the candidate and acknowledgement");
            conversionWindow.SelectPaintsForCheck(new[] { selectedPaint });
            await conversionWindow.PrepareAsync();
            conversionWindow.ReviewAcknowledgement.IsChecked = true;
            // The candidate was prepared for all pages. Narrowing the range to page 2 after
            // approval makes it stale, so Apply must be refused.
            conversionWindow.PageRangeInput.Text = "2";
            await CheckRefusedAsync(conversionWindow.ApplyAsync, "A changed page range cannot commit an old colour candidate");
            // Inspecting with range "2" covers only the grey page, so no paints are found and
            // Apply stays off.
            await conversionWindow.InspectAsync();
            Check(conversionWindow.Review?.Paints.Length == 0 && !conversionWindow.ApplyButton.IsEnabled,
                "Already-grey page explains the absence of eligible RGB conversion");
            conversionWindow.PageRangeInput.Text = "all";
            await conversionWindow.InspectAsync();
            conversionWindow.SelectPaintsForCheck(new[] { conversionWindow.Review!.Paints[0].PaintId });
            await conversionWindow.PrepareAsync();
            // Commits a 90° rotation of page 1 while a colour candidate is still prepared. This
            // changes the working PDF underneath that candidate.
            await AcceptReviewedDocumentAsync(sourceJob,
                DocumentTools.Apply(sourceJob, new("rotate", "1", 90, 0, 0, 0, "", "", 0)), "Generated ICC stale-source check", new[] { new ToolRequest("rotate", "1", 90, 0, 0, 0, "", "", 0) });
            conversionWindow.ReviewAcknowledgement.IsChecked = true;
            await CheckRefusedAsync(conversionWindow.ApplyAsync, "Changing the working PDF rejects stale colour preparation");
            // Undoes the rotation so the job returns to the source bytes before a fresh inspect
            // and prepare.
            await RestoreAsync(history.Undo(committed!));
            await conversionWindow.InspectAsync();
            conversionWindow.SelectPaintsForCheck(new[] { conversionWindow.Review!.Paints[0].PaintId });
            await conversionWindow.PrepareAsync();
            conversionWindow.UpdateLayout();
            // The screenshot is taken after UpdateLayout so the captured review shows the freshly
            // prepared candidate.
            await CaptureWorkshopAsync((FrameworkElement)conversionWindow.Content, Path.Combine(evidence, "93-icc-colour-review.png"));
            // Baseline and expected hash are captured before Apply. A correct commit then means
            // exactly one extra undo step and the candidate's exact bytes.
            int preparedUndoBaseline = history.UndoCount;
            string expectedConvertedSha = conversionWindow.Prepared!.Job.Sha256;
            conversionWindow.ReviewAcknowledgement.IsChecked = true;
            await conversionWindow.ApplyAsync();
            Check(RequireJob().Sha256 == expectedConvertedSha && history.UndoCount == preparedUndoBaseline + 1,
                "Exact reviewed ICC candidate commits as one Undo step");
            // Compares the file on disk with the source job's bytes to show the commit never wrote
            // back to the input file.
            Check(File.ReadAllBytes(colorSource).SequenceEqual(sourceJob.SourceBytes()) && !conversionWindow.ApplyButton.IsEnabled,
                "Original file remains intact and duplicate Apply is held");
            File.WriteAllBytes(Path.Combine(evidence, "icc-ui-applied.pdf"), RequireJob().SourceBytes());
            // The undo and redo round trip is checked by SHA-256, so bytes must match exactly, not
            // just look alike.
            await RestoreAsync(history.Undo(committed!));
            Check(RequireJob().Sha256 == sourceJob.Sha256, "One Undo restores exact pre-conversion bytes");
            await RestoreAsync(history.Redo(committed!));
            Check(RequireJob().Sha256 == expectedConvertedSha, "One Redo restores exact reviewed ICC bytes");
            // Replaying an iccconvert recipe without a review must raise a LayoutException that
            // mentions review. The InvalidOperationException thrown on success is not caught here,
            // so it reaches the outer catch as a failure.
            try
            {
                DocumentTools.Apply(RequireJob(), new("iccconvert", "all", 0, 0, 0, 0, "", "", 0));
                throw new InvalidOperationException("Blind recipe unexpectedly replayed");
            }
            catch (LayoutException refusal)
            {
                Check(refusal.Message.Contains("review", StringComparison.OrdinalIgnoreCase),
                    "ICC conversion recipes explain the need for a new source review");
            }
            // Swaps in a 128-byte buffer as the source profile. The acknowledgement is ticked
            // again so any hold comes from the profile itself, not from missing confirmation.
            conversionWindow.SetProfilesForCheck(new("Invalid generated profile", new byte[128]), synthetic);
            conversionWindow.ProfileAcknowledgement.IsChecked = true;
            await conversionWindow.InspectAsync();
            Check(conversionWindow.Review is null && conversionWindow.Prepared is null
                && conversionWindow.Failure is not null && !conversionWindow.ApplyButton.IsEnabled,
                "Malformed profile produces a visible hold without a candidate or job change");
        }
        catch (Exception exception)
        {
            // The failure is kept rather than thrown so the window below still gets closed.
            failure = exception;
        }
        conversionWindow.Close();
        // Waits up to 15 seconds, polling every 20 ms, for the window to stop being visible after
        // Close.
        DateTime closeDeadline = DateTime.UtcNow.AddSeconds(15);
        while (conversionWindow.IsVisible && DateTime.UtcNow < closeDeadline) await Task.Delay(20);
        // Rethrows with the original stack trace preserved, after cleanup has run.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        Check(!conversionWindow.IsVisible, "ICC review window closes after helper and preview work drains");
        // Reached only when every check passed, so failed is always written as 0 and passed equals
        // the number of recorded names.
        File.WriteAllText(Path.Combine(evidence, "icc-ui-results.json"), JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
