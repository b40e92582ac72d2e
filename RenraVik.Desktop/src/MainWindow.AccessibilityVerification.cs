/*
 * Runs the reading-order and image-description editor and the export window end to end against a
 * tagged PDF fixture, asserting each step and writing a JSON results record into the evidence
 * folder. It loads the fixture, applies a one-up layout, and then makes draft edits in the editor,
 * confirming that the working job and Undo history stay untouched until the review is acknowledged
 * and applied. It then steps through Undo and Redo, checks that blind replay of the manual command
 * is refused, and saves the structure-preserving copy. Last, it covers a replaced source, an
 * untagged sample and closing the editor while it is still loading. Every assertion goes through
 * the local Check, which records passed descriptions in order and throws on the first failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;
public partial class MainWindow
{
    private async Task AccessibilityFixtureAsync(string fixture, string evidence)
    {
        Directory.CreateDirectory(evidence);
        // Shared with the local Check, so on failure the catch block can still report every check
        // that passed before it.
        var checks = new List<string>();
        try
        {
            ExperienceInput.SelectedIndex = 2;
            await LoadPdfAsync(fixture);
            // Baseline job whose hash later steps compare against to prove that drafts, refused
            // applies, Undo and early closing leave the source bytes unchanged.
            var original = RequireJob();
            // A single 210 by 297 cell with no margins, which is why the preview check below looks
            // for "210 × 297" in the dimensions text.
            var layout = new LayoutSettings
            {
                SheetWidth = 210,
                SheetHeight = 297,
                Left = 0,
                Right = 0,
                Top = 0,
                Bottom = 0,
                Rows = 1,
                Columns = 1,
                CropMarks = false,
                SheetLabel = false
            };
            await ApplyProductionLayout(layout, "Generated accessibility review layout");
            // Taken after the layout step, so the layout's own history entry is already counted,
            // and the applied review must add exactly one more.
            var undoCount = history.UndoCount;

            var review = new AccessibilityWindow(this);
            review.Show();
            await review.Ready;
            Check((review.Inspection?.CanEdit ?? false) && review.HasPreview && review.Dimensions.Text.Contains("210 × 297"),
                "Existing tagged fixture opens with a real full-size PDF preview and editable verified structure");
            Check(history.UndoCount == undoCount && !review.ApplyButton.IsEnabled && RequireJob().Sha256 == original.Sha256,
                "Opening the reading-order editor changes neither artwork nor Undo history");

            // Single throws if the editor holds no PreviewZoom or more than one, which fails the
            // run through the outer catch.
            var zoom = MouseMenus.Walk<PreviewZoom>(review).Single();
            zoom.Set(2);
            // Asks for page 999, and the check expects navigation to stop at page 2 instead of
            // going past the last page.
            review.Pages.Set(999, true);
            await review.LastOperation;
            Check(zoom.Factor == 2 && review.Pages.Value == 2,
                "Existing shared zoom/Fit controls and bounded page navigation operate on the PDF preview");
            // Resets the zoom so the later steps and the screenshot run at factor 1.
            zoom.Set(1);

            // Prepares a review with no edits, so the result must report no change and keep Apply
            // disabled.
            await ClickAccessibilityAsync(review, review.PrepareButton);
            Check(review.Prepared?.Changed == false && !review.ApplyButton.IsEnabled && review.Changes.Text.Contains("No changes"),
                "An unchanged review is a no-op with no Apply action");

            // Each Single requires the fixture to hold exactly one Document, one paragraph
            // containing FIRST and one Figure, or the run fails here.
            var document = review.Inspection.Nodes.Single(n => n.Role == "Document");
            var first = review.Inspection.Nodes.Single(n => n.Role == "P" && n.Text.Contains("FIRST"));
            var figure = review.Inspection.Nodes.Single(n => n.Role == "Figure");

            // The Document's first child has no earlier sibling, so moving it up must be refused
            // with a message.
            review.SelectNode(document.ChildIds[0]);
            await review.LastOperation;
            review.Move(-1);
            Check(!review.UpButton.IsEnabled && review.Status.Text.Contains("already"),
                "First sibling has an explained bounded move without modifying the draft");

            review.SelectNode(first.Id);
            await review.LastOperation;
            // Moves FIRST up one place, which is the sibling-order change that Prepare reports
            // below as "Order under".
            review.Move(-1);
            Check(review.SelectedId == first.Id && RequireJob().Sha256 == original.Sha256 && history.UndoCount == undoCount,
                "Moving a sibling keeps the selected tag identity and is only a draft change");

            review.SelectNode(figure.Id);
            await review.LastOperation;
            review.AltInput.Text = "A reviewed upward teal trend, rising from left to right.";
            await ClickAccessibilityAsync(review, review.PrepareButton);
            Check((review.Prepared?.Changed ?? false) && review.Prepared.After.CanEdit && review.Changes.Text.Contains("Figure description") && review.Changes.Text.Contains("Order under"),
                "Review presents exact sibling-order and Figure-description changes together");
            Check(!review.ApplyButton.IsEnabled && review.Status.Text.Contains("keep existing tags"),
                "Prepared changes require human acknowledgement and explain the structure-preserving export mode");

            // Apply without acknowledgement must raise LayoutException, and only that exception is
            // swallowed. If Apply returns normally, the plain Exception thrown next reaches the
            // outer catch and marks the run as failed.
            try
            {
                await review.ApplyAsync();
                throw new Exception("Expected review acknowledgement hold");
            }
            catch (LayoutException)
            {
            }
            Check(RequireJob().Sha256 == original.Sha256, "Unacknowledged prepared changes cannot alter the working PDF");

            // Forces a layout pass so the screenshot shows the prepared change list and status
            // text.
            review.UpdateLayout();
            await CaptureWorkshopAsync((FrameworkElement)review.Content, Path.Combine(evidence, "80-tagged-reading-order.png"));

            // The hash of the prepared document is recorded before Apply, and the working job must
            // end up with exactly these bytes.
            var reviewed = review.Prepared.Document.Sha256;
            review.Acknowledge.IsChecked = true;
            await ClickAccessibilityAsync(review, review.ApplyButton);
            Check(!review.IsVisible && RequireJob().Sha256 == reviewed && history.UndoCount == undoCount + 1,
                "Reviewed order and alternative text apply together in one Undo step");
            Check(DocumentAccessibility.Inspect(RequireJob(), CancellationToken.None).Nodes.Single(n => n.Role == "Figure").Alt.Contains("reviewed upward"),
                "The applied PDF contains the user's exact Figure description");

            // Undo must bring back the original bytes, and Redo the reviewed bytes, which proves
            // that one history step holds the order and alt-text edits together.
            await RestoreAsync(history.Undo(committed));
            Check(RequireJob().Sha256 == original.Sha256, "Undo restores the exact original tagged PDF");
            await RestoreAsync(history.Redo(committed));
            Check(RequireJob().Sha256 == reviewed, "Redo restores the exact reviewed tagged PDF");

            try
            {
                // Replays the last recorded command against the original job, which must be
                // refused with a message that mentions tags.
                DocumentTools.Apply(original, commands.Last());
                throw new Exception("Expected manual accessibility replay hold");
            }
            catch (LayoutException ex)
            {
                Check(ex.Message.Contains("tag", StringComparison.OrdinalIgnoreCase),
                    "Manually reviewed accessibility marker refuses blind replay");
            }

            var export = new ExportWindow(this, RequireJob(), plan,
                new PrintCheckOptions(3, false, 0) { Selected = Array.Empty<string>() },
                new ProofOptions(72, 30, true, true));
            export.ModeInput.SelectedIndex = 3;
            export.Show();
            await export.InitialBuild;
            var printer = export.PreparedPrinter;
            // A null PreparedPrinter makes this false, so the check fails without a null
            // dereference.
            var exact = printer != null && printer.Pdf.SequenceEqual(RequireJob().SourceBytes());
            Check(exact && export.Preview.Source != null,
                "Actual export window mode three prepares and previews exact tagged working bytes");

            var readerPath = Path.Combine(evidence, "ui-tagged-reader.pdf");
            // The first save must return false because the incomplete check has not yet been
            // allowed.
            Check(!await export.SaveToAsync(readerPath),
                "Retained-structure delivery's mandatory incomplete check needs review before save");
            // Finds the warnings checkbox by its label prefix, and Single fails the run unless
            // exactly one matches.
            MouseMenus.Walk<CheckBox>(export)
                .Single(c => c.Content?.ToString()?.StartsWith("Allow warnings") ?? false)
                .IsChecked = true;
            // Rebuilds so the allowed warnings take effect before the second save, which must
            // write bytes identical to the working PDF.
            await export.BuildAsync();
            Check(await export.SaveToAsync(readerPath) && File.ReadAllBytes(readerPath).SequenceEqual(RequireJob().SourceBytes()),
                "Actual structure-preserving Save writes byte-identical reviewed PDF artwork and tags: " + export.ExportStatus);
            Check(!Directory.GetFiles(evidence, "*-operator.pdf").Any(),
                "Reading copy does not create an imposed operator ticket");
            export.Close();

            // This review is prepared and acknowledged against the current job, and the job is
            // then replaced by a generated sample before Apply is clicked.
            var stale = new AccessibilityWindow(this);
            stale.Show();
            await stale.Ready;
            var staleFigure = stale.Inspection.Nodes.Single(n => n.Role == "Figure");
            stale.SelectNode(staleFigure.Id);
            await stale.LastOperation;
            stale.AltInput.Text = "Another reviewed description.";
            await ClickAccessibilityAsync(stale, stale.PrepareButton);
            stale.Acknowledge.IsChecked = true;
            await CreateSampleAsync(2, 210, 297);
            var replacement = RequireJob().Sha256;
            await ClickAccessibilityAsync(stale, stale.ApplyButton);
            // Apply must leave the window open with a "changed" status and keep the replacement
            // bytes, instead of writing the earlier review onto them.
            Check(stale.IsVisible && stale.Status.Text.Contains("changed") && RequireJob().Sha256 == replacement,
                "A replacement PDF invalidates the older tag review before Apply");
            await CloseAndDrainAsync(stale);

            // The working job is now the generated sample, which this check expects to inspect as
            // untagged.
            var untagged = new AccessibilityWindow(this);
            untagged.Show();
            await untagged.Ready;
            Check(untagged.Inspection?.Tagged == false && !untagged.PrepareButton.IsEnabled && untagged.Status.Text.Contains("OCR"),
                "Untagged artwork has useful guidance and no misleading tagging action");
            await CloseAndDrainAsync(untagged);

            // Reloads the fixture so the early-close case inspects tagged bytes, and the hash
            // check below expects them to match the original.
            await LoadPdfAsync(fixture);
            var closing = new AccessibilityWindow(this);
            closing.Show();
            // Closes the editor right after showing it, and awaiting Ready afterwards must still
            // complete, not hang.
            closing.Close();
            await closing.Ready;
            await CloseAndDrainAsync(closing);
            Check(!closing.IsVisible && RequireJob().Sha256 == original.Sha256,
                "Closing during native inspection/preview drains safely without editing source");

            // Written only after every check passes, with the full ordered list of check
            // descriptions.
            File.WriteAllText(Path.Combine(evidence, "accessibility-ui-results.json"),
                JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            // The failure record keeps the checks that passed and the exception text, and the
            // exception is then rethrown so the caller still sees the failure.
            File.WriteAllText(Path.Combine(evidence, "accessibility-ui-results.json"),
                JsonSerializer.Serialize(new { passed = false, count = checks.Count, checks, error = ex.ToString() }, new JsonSerializerOptions { WriteIndented = true }));
            throw;
        }

        // Records the description only when the condition holds; otherwise it throws with that
        // description, which ends the run at the first failing check.
        void Check(bool passed, string description)
        {
            if (!passed)
            {
                throw new InvalidOperationException(description);
            }
            checks.Add(description);
        }
    }
}
