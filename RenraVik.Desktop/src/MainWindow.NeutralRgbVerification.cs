/*
 * Self-test that builds a two-page RGB sample PDF, loads it as the current job, and drives the
 * neutral-RGB cleanup dialog through preview, consent, stale-review rejection, Apply, Undo and
 * Redo. Each passed check adds its label to a list, and the first failed check throws with that
 * label. The steps must run in this order because Apply only succeeds when the acknowledgement,
 * the page selection and the job all still match the prepared review. The window's shared history,
 * committed state and current job link the dialog's Apply to the Undo and Redo calls.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RenraVik.Core;
using RenraVik.Pdf;
namespace RenraVik.App;
public partial class MainWindow
{
    /// <summary>Runtime proof of neutral-RGB review, bounded native preview, and Apply/Undo/Redo.</summary>
    async Task VerifyNeutralRgbUiAsync(string evidence)
    {
        // The folder must exist before the sample PDF, the screenshot and the results are written
        // into it.
        Directory.CreateDirectory(evidence);
        List<string> checks = [];
        // Because a failed check throws, the list only ever holds labels that passed, and the
        // results file is written only when every check passed.
        void Check(bool passed, string label)
        {
            if (!passed) throw new InvalidOperationException(label);
            checks.Add(label);
        }
        // Passes only if the action throws LayoutException or InvalidOperationException; any other
        // exception propagates, and completing normally counts as a failure.
        async Task ExpectRejectedAsync(Func<Task> action, string label)
        {
            try { await action(); }
            catch (Exception ex) when (ex is LayoutException or InvalidOperationException) { checks.Add(label); return; }
            throw new InvalidOperationException(label);
        }
        string pdf = Path.Combine(evidence, "neutral-rgb-source.pdf");
        using (var doc = new PdfSharp.Pdf.PdfDocument())
        {
            doc.Options.ColorMode = PdfSharp.Pdf.PdfColorMode.Rgb;
            // Page one paints a 0.5/0.5/0.5 rectangle and 0 0 0 text, which are the two neutral
            // paints, plus a red rectangle that must stay colour; page two already uses the gray
            // operator g.
            for (int i = 0; i < 2; i++)
            {
                // Each page is 100 × 140 mm, the size the dialog's before and after labels are
                // checked against.
                var page = doc.AddPage(); page.Width = PdfSharp.Drawing.XUnit.FromMillimeter(100); page.Height = PdfSharp.Drawing.XUnit.FromMillimeter(140);
                // Registers Helvetica under the name /F, which the content streams select with
                // their Tf operator.
                var resources = new PdfSharp.Pdf.PdfDictionary(doc);
                var fonts = new PdfSharp.Pdf.PdfDictionary(doc);
                var font = new PdfSharp.Pdf.PdfDictionary(doc);
                font.Elements.SetName("/Type", "/Font");
                font.Elements.SetName("/Subtype", "/Type1");
                font.Elements.SetName("/BaseFont", "/Helvetica");
                fonts.Elements["/F"] = font;
                resources.Elements["/Font"] = fonts;
                page.Elements["/Resources"] = resources;
                page.Contents.AppendContent().CreateStream(System.Text.Encoding.ASCII.GetBytes(i == 0
                    ? ".5 .5 .5 rg 30 220 200 80 re f 0 0 0 rg BT /F 17 Tf 30 180 Td (NEUTRAL RGB TEXT) Tj ET 1 0 0 rg 30 100 200 30 re f"
                    : "0 g BT /F 15 Tf 25 260 Td (ALREADY DEVICEGRAY) Tj ET"));
            }
            doc.Save(pdf);
        }
        ExperienceInput.SelectedIndex = 2; ApplySettings(new());
        await LoadPdfAsync(pdf);
        // The baseline hash and Undo count let the test prove that opening the dialog creates no
        // revision.
        var originalJob = RequireJob();
        int undoBefore = history.UndoCount;
        var dialog = CreateNeutralRgbCleanupWindow();
        // Waiting for Ready ensures the review and previews exist before they are checked.
        dialog.Show(); await dialog.Ready;
        try
        {
            Check(dialog.Failure is null && dialog.HasPreviews && dialog.Review?.EligiblePaints == 2, "Direct neutral path/text produce real paired PDF previews");
            Check(dialog.BeforeSize.Contains("100 × 140") && dialog.AfterSize.Contains("100 × 140"), "Both before and after dimensions stay visible and identical");
            Check(dialog.Review.Scope.Contains("May change tone") && dialog.Details.Contains("Tone may change") && dialog.ReviewAcknowledgement.Content.ToString()!.Contains("colour charges"), "Tone and printer-charge limitations accompany explicit review consent");
            Check(RequireJob().Sha256 == originalJob.Sha256 && history.UndoCount == undoBefore && !dialog.ApplyButton.IsEnabled, "Opening colour cleanup creates no job revision or Undo step");
            await ExpectRejectedAsync(dialog.ApplyAsync, "DeviceGray changes cannot apply without acknowledgement");
            // 999 must clamp to the last page (2) and -5 to the first page (1); awaiting
            // LastRender lets DisplayedPage reflect each commit.
            dialog.Navigator.Set(999, notify:true); await dialog.LastRender!;
            Check(dialog.DisplayedPage==2 && dialog.Navigator.Value==2, "Page spinner is bounded to the real selected page count");
            dialog.Navigator.Set(-5, notify:true); await dialog.LastRender!;
            dialog.BeforeZoom.Set(1.5);dialog.AfterZoom.Set(1.5);
            Check(dialog.DisplayedPage==1 && dialog.BeforeZoom.Factor==1.5 && dialog.AfterZoom.Factor==1.5, "Both preview zoom controls remain available");
            dialog.BeforeZoom.Set(1);dialog.AfterZoom.Set(1);
            // The range changes without a refresh, so the prepared candidate still describes the
            // old selection and Apply must refuse it even with consent given.
            dialog.PageRangeInput.Text = "2"; dialog.ReviewAcknowledgement.IsChecked = true;
            await ExpectRejectedAsync(dialog.ApplyAsync, "Changed page selection rejects stale colour candidate");
            await dialog.RefreshAsync();
            // Page two holds only DeviceGray paints, so no candidate is prepared, yet previews
            // still show.
            Check(dialog.Prepared is null && dialog.HasPreviews && !dialog.ApplyButton.IsEnabled, "Already-gray page explains no supported change without an all-clear claim");
            dialog.PageRangeInput.Text="1";
            await dialog.RefreshAsync();
            // Committing a rotation as a new job revision makes the dialog's review stale.
            var rotated = DocumentTools.Apply(RequireJob(), new("rotate", "1", 90, 0, 0, 0, "", "", 0));
            await AcceptReviewedDocumentAsync(RequireJob(), rotated, "Generated rotation", [new("rotate","1",90,0,0,0,"","",0)]);
            dialog.ReviewAcknowledgement.IsChecked = true;
            await ExpectRejectedAsync(dialog.ApplyAsync, "Changed artwork rejects stale neutral conversion review");
            // Undoing the rotation and refreshing prepares a fresh review of the original artwork
            // before the real Apply.
            await RestoreAsync(history.Undo(committed!)); await dialog.RefreshAsync();
            dialog.UpdateLayout();
            await CaptureWorkshopAsync((FrameworkElement)dialog.Content, Path.Combine(evidence,"85-neutral-rgb-cleanup.png"));
            // These values are recorded before Apply so the commit can be matched to exactly this
            // review and one new Undo step.
            int undoAfterReview = history.UndoCount; string? reviewedSha = dialog.Prepared!.Job.Sha256;
            dialog.ReviewAcknowledgement.IsChecked = true;
            await dialog.ApplyAsync();
            Check(RequireJob().Sha256 == reviewedSha && history.UndoCount == undoAfterReview + 1, "Reviewed DeviceGray cleanup commits exactly one Undo step");
            Check(dialog.Status.Contains("colour charges") && !dialog.ApplyButton.IsEnabled, "Applied status retains device/billing limitation and prevents duplicate Apply");
            var converted = PdfColourInspection.Inspect(RequireJob()).Pages[0];
            Check(converted.NeutralRgbPaints == 0 && converted.ColourPaints == 1 && converted.MonoPaints == 2, "Fresh colour inspection sees two DeviceGray paints and preserves the red colour paint");
            // Cleanup works only on the in-memory job, so the source file on disk must still equal
            // the original bytes.
            Check(File.ReadAllBytes(pdf).SequenceEqual(originalJob.SourceBytes()), "Original file is unchanged");
            await RestoreAsync(history.Undo(committed!));
            Check(RequireJob().Sha256 == originalJob.Sha256, "One Undo restores exact RGB source bytes");
            await RestoreAsync(history.Redo(committed!));
            Check(RequireJob().Sha256 == reviewedSha, "One Redo restores the reviewed DeviceGray result");
            // Replaying the operation outside the dialog must throw LayoutException; if nothing
            // throws, the InvalidOperationException is not caught here and fails the test.
            try { DocumentTools.Apply(RequireJob(), new("neutralrgb","1",0,0,0,0,"","",0)); throw new InvalidOperationException("Expected replay hold"); }
            catch (LayoutException ex) { Check(ex.Message.Contains("review", StringComparison.OrdinalIgnoreCase), "Saved recipes require new per-source colour review rather than blind replay"); }
            File.WriteAllBytes(Path.Combine(evidence,"neutral-rgb-applied.pdf"), RequireJob().SourceBytes());
            await dialog.RefreshAsync();
            // After Redo the job holds the converted result, so reinspection finds no candidates
            // left.
            Check(dialog.Review?.EligiblePaints==0 && dialog.Prepared is null, "After reinspection there are no supported direct neutral-RGB candidates remaining");
        }
        finally
        {
            // Runs even after a failed check; polls every 20 ms for up to 15 seconds while the
            // viewer finishes closing.
            dialog.Close(); var deadline = DateTime.UtcNow.AddSeconds(15);
            while (dialog.IsVisible && DateTime.UtcNow < deadline) await Task.Delay(20);
        }
        Check(!dialog.IsVisible, "Neutral cleanup viewer closes after native preview drains");
        // Writes the pass count and labels only after every check, including the close check, has
        // passed.
        File.WriteAllText(Path.Combine(evidence,"neutral-rgb-ui-results.json"), JsonSerializer.Serialize(new { passed=checks.Count, checks }, new JsonSerializerOptions{WriteIndented=true}));
    }
}
