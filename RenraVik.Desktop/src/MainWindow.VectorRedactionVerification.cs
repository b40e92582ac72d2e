/*
 * Runs a scripted end-to-end self-check of the vector redaction dialog against a two-page sample
 * PDF, driving the dialog in code and asserting each step through Check or Expect. It loads the
 * sample, opens a redaction window, selects the same field on both pages, prepares a candidate,
 * and walks the every-page review gate before saving. It then makes the source stale with a
 * rotate, undoes it, prepares again, applies, and exercises Undo and Redo through the shared
 * history. A results JSON is written on both success and failure, and every still-visible window
 * is screenshotted before any failure is rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Printing;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using System.Collections.Generic;
using RenraVik.Workflow;
using RenraVik.Control;
using RenraVik.Intake;
using RenraVik.WindowsDelivery;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The fixture argument only supplies a directory: the two-page sample is looked up beside it,
    /// and the fixture file itself is never read here.
    /// </summary>
    private async Task VectorRedactionWindowChecksAsync(string output, string fixture)
    {
        // The directory is created before anything else so the result JSON and screenshots can
        // still be written if an early step throws.
        Directory.CreateDirectory(output);
        var checks = new List<string>();
        void Check(bool ok, string name) => checks.Check(ok, name);
        Task Expect(Func<Task> action, string name) => checks.CheckForExceptionAsync(action, name);
        // Every opened window is tracked so the final capture loop can screenshot those still
        // visible, even after a failure.
        var windows = new List<VectorRedactionWindow>();
        string result = Path.Combine(output, "vector-redaction-ui-results.json");
        // The outer exception is parked here so screenshots are taken before it is rethrown at the
        // end.
        Exception? failure = null;
        try
        {
            try
            {
                ExperienceInput.SelectedIndex = 2;
                // Layout settings are reset before loading so the run starts from a known layout;
                // the field is a 50 mm square at 170 mm by 400 mm.
                ApplySettings(new LayoutSettings()); const double fieldX = 170, fieldY = 400, fieldSide = 50;
                string twoPageFixture = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fixture))!, "two-page-source.pdf");
                if (!File.Exists(twoPageFixture)) throw new InvalidOperationException("Run RenraVik.VectorRedaction.Checks first to create its paired two-page source fixture.");
                await LoadPdfAsync(twoPageFixture);
                // These baselines let later checks prove that inspection changes nothing and that
                // Apply adds exactly one Undo step.
                var originalJob = RequireJob(); int undoCount = history.UndoCount;
                // The window must report Ready before its inspection result can be read.
                var window = CreateVectorRedactionWindow(); windows.Add(window); window.Show(); await window.Ready;
                Check(ReferenceEquals(window.Background, Brushes.White) && ReferenceEquals(((DockPanel)window.Content).Background, Brushes.White), "Vector redaction and its native root are opaque white");
                Check(window.Inspection?.CanPrepare == true && window.Inspection.Blocks.Length == 3, "Whole-document admission precedes field selection and exposes opaque IDs on both pages");
                Check(RequireJob().Sha256 == originalJob.Sha256 && history.UndoCount == undoCount && window.Prepared == null, "Opening and inspection leave working PDF and Undo history unchanged");
                // Only page 0 is selected, so preparation is expected to fail because the matching
                // field on page 1 is left unselected; the loss acknowledgement is ticked so it
                // cannot be the reason for that failure.
                var selected = new VectorRedactionField(0, 0, Units.Mm(fieldX), Units.Mm(fieldY), Units.Mm(fieldSide)); window.SetFieldForCheck(selected); window.AddField(); window.LossAcknowledgement.IsChecked = true; await window.PrepareAsync();
                Check(window.Prepared is null && (window.Failure?.Contains("duplicate") ?? false), "An unselected duplicate on another page holds the complete result without a partial candidate");
                // The record copy moves the same field to page 1, and the render is awaited before
                // the field is added.
                window.SetFieldForCheck(selected with { Page = 1 }); await window.LastRender; window.AddField(); await window.PrepareAsync();
                Check(window.Prepared is not null && window.HasPreviews && window.Prepared.Document.Pages.Count == 2, "Complete duplicate selections prepare and display the actual audited two-page recipient PDF");
                Check(window.Prepared!.Document.FontResources == 1 && window.Prepared.Document.ImageResources == 0, "Native prepared PDF retains unselected vector text and artwork");
                // At this point only the first page has been displayed, so one reviewed page out
                // of two must keep acknowledgement disabled.
                Check(window.ReviewedPageCount == 1 && !window.ReviewAcknowledgement.IsEnabled, "An unseen rebuilt page prevents review acknowledgement and recipient delivery");
                // The checkbox is set directly, bypassing its disabled state, to prove that Apply
                // still refuses.
                window.ReviewAcknowledgement.IsChecked = true;
                await Expect(window.ApplyAsync, "Programmatic acknowledgement cannot bypass the every-page review gate");
                await Expect(async () => window.SaveRecipient(Path.Combine(output, "unreviewed-recipient.pdf")), "Recipient save also requires every rebuilt page to be displayed");
                // Displaying the page at index 1 is the step that should complete the review.
                window.Navigator.Set(1, true); await window.LastRender;
                Check(window.ReviewedPageCount == 2 && window.ReviewAcknowledgement.IsEnabled, "Navigating the actual other PDF page completes the candidate-specific page review");
                window.ReviewAcknowledgement.IsChecked = true;
                Check(window.ApplyButton.IsEnabled, "Review acknowledgement enables Apply for the fully reviewed retained candidate");
                // The prepared hash is kept so a later preparation can be shown to produce a
                // different document; editing X should then clear the candidate.
                string firstSha = window.Prepared.Document.Sha256; window.XInput.Text = "1";
                Check(window.Prepared is null && window.ReviewedPageCount == 0 && !window.ApplyButton.IsEnabled && window.ReviewAcknowledgement.IsChecked == false, "Editing field settings invalidates exact candidate, page review and acknowledgement");
                // X is put back and the candidate is prepared again, so review and acknowledgement
                // must be redone from zero.
                window.XInput.Text = "0"; await window.PrepareAsync(); window.Navigator.Set(2, true); await window.LastRender; window.ReviewAcknowledgement.IsChecked = true;
                string recipientPath = Path.Combine(output, "reviewed-recipient.pdf");
                // Both refusals are tested before the real save, so no invalid file is left in the
                // output folder.
                await Expect(async () => window.SaveRecipient(twoPageFixture), "Recipient output cannot overwrite the protected source path");
                await Expect(async () => window.SaveRecipient(Path.Combine(output, "reviewed-recipient.zip")), "Recipient save refuses source-containing package extensions");
                window.SaveRecipient(recipientPath); byte[] saved = File.ReadAllBytes(recipientPath);
                // The check needs byte-for-byte equality, so any re-encoding of the prepared
                // document on save fails it.
                Check(saved.SequenceEqual(window.Prepared.Document.SourceBytes()), "Recipient save writes exactly the audited bytes rather than an imported or imposed re-export");
                // Latin1 maps every byte to one character, so the raw PDF bytes can be searched as
                // text without decoding errors.
                Check(!Encoding.Latin1.GetString(saved).Contains("SECRET") && !Encoding.Latin1.GetString(saved).Contains("PRIVATE"), "Delivered fixture PDF has no selected text or private metadata payloads");
                // A reviewed candidate cannot apply after its source job changes, and the
                // delivery helper independently rejects an unapplied retained candidate.
                var changedSource = DocumentTools.Apply(originalJob, new ToolRequest("rotate", "1", 180));
                // Committing a rotated copy changes the working source under the still-open
                // window, which makes its reviewed candidate stale.
                await AcceptReviewedDocumentAsync(originalJob, changedSource, "Vector redaction stale-source fixture", [new ToolRequest("rotate", "1", 180)], false);
                await Expect(window.ApplyAsync, "A source revision change rejects the old reviewed candidate");
                await Expect(async () => window.SaveRecipient(Path.Combine(output, "stale-recipient.pdf")), "A changed source also rejects an unapplied recipient save");
                // Undoing the rotate restores the original source, after which a fresh candidate
                // is prepared and reviewed again.
                await RestoreAsync(history.Undo(committed)!); await window.PrepareAsync(); window.Navigator.Set(1, true); await window.LastRender; window.ReviewAcknowledgement.IsChecked = true;
                Check(window.Prepared is not null && window.Prepared.Document.Sha256 != firstSha, "Fresh preparation creates independent recipient IDs and resets review state");
                window.UpdateLayout(); await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(output, "104-vector-redaction-review.png"));
                // The candidate and the Undo count are captured before Apply, so the checks that
                // follow compare against the exact object that was applied.
                var prepared = window.Prepared!; int beforeApply = history.UndoCount;
                await window.ApplyAsync();
                Check(RequireJob().Sha256 == prepared.Document.Sha256 && history.UndoCount == beforeApply + 1, "Apply commits the exact retained recipient as one shared Undo step");
                Check(commands.Last().Kind == "vectorredaction", "Applied redaction records a source-specific replay hold instead of reusable private selections");
                Check(!window.ApplyButton.IsEnabled, "The same recipient candidate cannot apply twice");
                window.SaveRecipient(Path.Combine(output, "recipient-after-apply.pdf"));
                Check(File.ReadAllBytes(Path.Combine(output, "recipient-after-apply.pdf")).SequenceEqual(prepared.Document.SourceBytes()), "Recipient-only exact save remains available after Apply");
                // Undo then Redo must round-trip between the original and the sanitized hashes.
                await RestoreAsync(history.Undo(committed)!); Check(RequireJob().Sha256 == originalJob.Sha256, "Private Undo restores the exact original working source");
                await RestoreAsync(history.Redo(committed)!); Check(RequireJob().Sha256 == prepared.Document.Sha256, "Redo restores the exact sanitized working PDF");
                Check(File.ReadAllBytes(twoPageFixture).SequenceEqual(originalJob.SourceBytes()), "Original source file remains untouched throughout preparation, save and Apply");
                await CaptureWindowAsync(window, output, "vector-redaction-applied");
                // The single-page sample is written to disk because LoadPdfAsync opens it by path.
                var unsupportedDoc = DocumentTools.Sample(1, 100, 120, Path.Combine(output, "unsupported-source.pdf")); File.WriteAllBytes(unsupportedDoc.SourcePath, unsupportedDoc.SourceBytes());
                ApplySettings(new LayoutSettings()); await LoadPdfAsync(unsupportedDoc.SourcePath); var unsupported = CreateVectorRedactionWindow(); windows.Add(unsupported); unsupported.Show(); await unsupported.Ready;
                Check(unsupported.Inspection?.CanPrepare == false && unsupported.Prepared is null && unsupported.ApplyButton.IsEnabled == false, "Unsupported arbitrary-PDF content is visibly held with no raster fallback or partial recipient");
                await CaptureWindowAsync(unsupported, output, "vector-redaction-unsupported");
                // This window is closed as soon as it is shown, to capture the cancelled case.
                var cancelled = CreateVectorRedactionWindow(); windows.Add(cancelled); cancelled.Show(); cancelled.Close(); await CaptureWindowAsync(cancelled, output, "vector-redaction-cancelled");
                // failed = 0 is only reached when every step above completed without throwing.
                File.WriteAllText(result, JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks }, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception error)
            {
                // Partial results are recorded together with the error, then rethrown to the outer
                // handler so screenshots still run.
                File.WriteAllText(result, JsonSerializer.Serialize(new { passed = checks.Count, failed = 1, checks, error = error.ToString() }, new JsonSerializerOptions { WriteIndented = true })); throw;
            }
        }
        catch (Exception captureFailure) { failure = captureFailure; }

        // Remaining visible windows are captured whether or not the run failed.
        foreach (var shown in windows.Where(w => w.IsVisible)) await CaptureWindowAsync(shown, output, "open-window-" + windows.IndexOf(shown));
        // ExceptionDispatchInfo rethrows the parked exception with its original stack trace.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
