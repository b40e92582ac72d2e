/*
 * Drives the semantic tagging and OCR font windows end to end against a fixture PDF and writes a
 * JSON pass/fail report plus a screenshot and the tagged PDF into the output folder. Each step
 * changes window inputs directly, awaits the window's Ready or LastOperation task, then records a
 * Check about apply gating, candidate invalidation or the working job's SHA-256. Undo and Redo go
 * through history and RestoreAsync, so each scenario begins from the untagged original. Every
 * opened window is collected so the outer finally can close any still visible.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
    async Task RunSemanticTaggingUiTestAsync(string output, string fixture)
    {
        // The output folder must exist before the screenshot, the tagged PDF and either report can
        // be written.
        Directory.CreateDirectory(output);
        var checks = new List<string>();
        // Tracks every opened window so the finally block can close any left open when a step
        // throws.
        var windows = new List<Window>();
        try
        {
            try
            {
                ExperienceInput.SelectedIndex = 2;
                await LoadPdfAsync(fixture);
                var original = RequireJob();
                // Baseline for the later checks that inspection adds no history entry and Apply
                // adds exactly one.
                var undoCount = history.UndoCount;

                var tagging = new SemanticTaggingWindow(this);
                windows.Add(tagging);
                tagging.Show();
                // Rows are only read after Ready completes, so the eight-block count is taken from
                // a loaded window.
                await tagging.Ready;
                Check(checks, tagging.Rows.Count == 8 && tagging.Rows.All(r => r.Role == SemanticRole.Unassigned),
                    "Every source block begins unassigned; no semantic role is guessed");
                Check(checks, tagging.Background == Brushes.White && ((DockPanel)tagging.Content).Background == Brushes.White,
                    "Native tagging window and root are opaque white");
                Check(checks, history.UndoCount == undoCount && !tagging.ApplyButton.IsEnabled,
                    "Inspection changes neither working PDF nor Undo history");

                tagging.TitleInput.Text = "Native reviewed office guide";
                tagging.LanguageInput.Text = "en-GB";
                tagging.Decorative.IsChecked = true;
                // Everything starts as Paragraph and is then overridden: row 0 becomes the
                // heading, rows 2 to 5 the table, and row 7 the figure, leaving rows 1 and 6 as
                // paragraphs.
                foreach (var row in tagging.Rows)
                    row.Role = SemanticRole.Paragraph;
                tagging.Rows[0].Role = SemanticRole.Heading1;
                for (var index = 2; index <= 5; index++)
                {
                    var row = tagging.Rows[index];
                    // Builds a 2x2 table: index 2 gets row 1, column 1 and index 3 gets row 1,
                    // column 2, both headers; indexes 4 and 5 fill row 2 as cells in columns 1 and
                    // 2 (index % 2 + 1).
                    row.Role = index < 4 ? SemanticRole.TableHeader : SemanticRole.TableCell;
                    row.Table = 1;
                    row.RowNumber = index < 4 ? 1 : 2;
                    row.Column = index % 2 + 1;
                }
                tagging.Rows[7].Role = SemanticRole.Figure;
                tagging.Rows[7].Alt = "A teal colour sample.";
                tagging.ChangedForCheck();
                await ClickSemanticTaggingAsync(tagging, tagging.PrepareButton);
                Check(checks, (tagging.Prepared?.After.CanEdit ?? false) && tagging.HasPreview,
                    "Explicit roles prepare a real tagged PDF and both actual page previews");

                tagging.Reviewed.IsChecked = true;
                // Acknowledgement alone must not enable Apply while only one output page has been
                // viewed.
                Check(checks, tagging.ViewedPages == 1 && !tagging.ApplyButton.IsEnabled,
                    "Unviewed output pages hold Apply despite acknowledgement");
                tagging.Pages.Set(2, true);
                // Marking a page viewed starts asynchronous work, so the check waits for
                // LastOperation before reading the count.
                await tagging.LastOperation;
                Check(checks, tagging.ViewedPages == 2 && tagging.ApplyButton.IsEnabled,
                    "Actual review of every page enables exact candidate application");

                // Editing a property after preparation must drop the candidate and reset the page
                // count to zero.
                tagging.TitleInput.Text += " amended";
                Check(checks, tagging.Prepared == null && !tagging.ApplyButton.IsEnabled && tagging.ViewedPages == 0,
                    "Changing document properties invalidates candidate, acknowledgement and page review");
                await ClickSemanticTaggingAsync(tagging, tagging.PrepareButton);
                // The second round marks a page before acknowledging, the reverse of the first
                // round, and Apply must still end up enabled.
                tagging.Pages.Set(1, true);
                await tagging.LastOperation;
                tagging.Reviewed.IsChecked = true;
                Check(checks, tagging.ApplyButton.IsEnabled,
                    "Reprepared current draft requires fresh complete page review");

                tagging.UpdateLayout();
                await CaptureWorkshopAsync((FrameworkElement)tagging.Content, Path.Combine(output, "new-semantic-tags.png"));
                // The candidate hash is taken before Apply so the check can prove the applied job
                // is byte-identical to what was reviewed.
                var tagged = tagging.Prepared!.Document.Sha256;
                // Seeds a non-null proof and matching working and layout hashes so the check after
                // Apply can observe them all cleared.
                productionProof = new byte[] { 1, 2, 3 };
                proofWorkingSha = original.Sha256;
                proofLayoutSha = ProductionPackage.LayoutHash(ReadSettings());
                await ClickSemanticTaggingAsync(tagging, tagging.ApplyButton);
                Check(checks, RequireJob().Sha256 == tagged && history.UndoCount == undoCount + 1,
                    "Applying new tags adopts exact retained candidate as one Undo step");
                Check(checks, productionProof == null && proofWorkingSha == "" && productionDetails.Approval == null,
                    "New semantic revision invalidates prior proof and approval");
                File.WriteAllBytes(Path.Combine(output, "native-tagged.pdf"), RequireJob().SourceBytes());

                // Undo, Redo, then Undo again returns the job to the untagged original for the
                // stale-candidate scenario.
                await RestoreAsync(history.Undo(committed));
                Check(checks, RequireJob().Sha256 == original.Sha256, "One Undo restores exact untagged original");
                await RestoreAsync(history.Redo(committed));
                Check(checks, RequireJob().Sha256 == tagged, "One Redo restores exact tagged candidate");
                await RestoreAsync(history.Undo(committed));

                var stale = new SemanticTaggingWindow(this);
                windows.Add(stale);
                stale.Show();
                await stale.Ready;
                stale.TitleInput.Text = "Stale review";
                stale.Decorative.IsChecked = true;
                foreach (var row in stale.Rows)
                    row.Role = row.Kind == "Image" ? SemanticRole.Artifact : SemanticRole.Paragraph;
                stale.ChangedForCheck();
                await ClickSemanticTaggingAsync(stale, stale.PrepareButton);
                stale.Pages.Set(2, true);
                await stale.LastOperation;
                stale.Reviewed.IsChecked = true;

                // The live job is committed as a 180-degree rotation after the stale window
                // prepared its candidate against the original, so its Apply must be refused.
                var rotated = DocumentTools.Apply(original, new ToolRequest("rotate", "1", 180d, 0d, 0d, 0d, "", "", 0));
                await AcceptReviewedDocumentAsync(original, rotated, "Native stale semantic test",
                    new[] { new ToolRequest("rotate", "1", 180d, 0d, 0d, 0d, "", "", 0) }, false, null);
                await ClickSemanticTaggingAsync(stale, stale.ApplyButton);
                // Passes only if the job still holds the rotated revision and the status mentions
                // the change.
                Check(checks, RequireJob().Sha256 == rotated.Sha256 && stale.Status.Contains("changed"),
                    "A changed live source rejects the retained older semantic candidate");
                await CheckClosedAsync(checks, stale);
                // Steps back from the rotated revision before the OCR font scenario.
                await RestoreAsync(history.Undo(committed));

                // The recognized word is "Cafe" followed by a combining acute accent (U+0301), the
                // decomposed form that NFC normalisation turns into "Café".
                var record = new OcrRecord(original.Sha256, "reviewed-test",
                    new[]
                    {
                        new RecognizedPage(0, "Cafe\u0301",
                            new[] { new RecognizedWord("Cafe\u0301", 10d, 10d, 25d, 8d) }, 0d)
                    },
                    null);
                var fonts = new OcrFontWindow(this, RequireJob(), record);
                windows.Add(fonts);
                fonts.Show();
                await fonts.Ready;
                Check(checks, fonts.Report?.CanApply == false && !fonts.ApplyButton.IsEnabled,
                    "Decomposed OCR accent starts with an explained existing shaping hold");

                fonts.CanonicalInput.IsChecked = true;
                // Limits the font search to the single bundled font file; the check's Single()
                // fails if the search returns any other number of candidates.
                fonts.FontPaths = () => [Path.Combine(AppContext.BaseDirectory, "Fonts", "NotoSans-Regular.ttf")];
                // Raising the Click routed event runs the button's handler without simulated mouse
                // input.
                fonts.FindFontsButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await fonts.LastOperation;
                Check(checks, fonts.SearchResult?.Candidates.Single().CanReview ?? false,
                    "Local font suggestions inspect the exact opted-in NFC text");

                fonts.ReviewButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await fonts.LastOperation;
                Check(checks, fonts.Prepared != null && (fonts.Report?.CanApply ?? false)
                        && fonts.CanonicalChanges.Text.Contains("Café"),
                    "NFC option shows exact word change and passes actual captured-font coverage");
                var prepared = fonts.Prepared!.Document;
                Check(checks, PdfReading.PageText(prepared, 0).Contains("Café") && fonts.HasPreview,
                    "Actual prepared OCR PDF extracts normalized text with before/after previews");

                // Switching normalisation back off must clear suggestions and the prepared
                // candidate built for the NFC text.
                fonts.CanonicalInput.IsChecked = false;
                Check(checks, fonts.SearchResult == null && fonts.Suggestions.ItemsSource == null,
                    "Changing normalization clears font suggestions for the previous text");
                Check(checks, fonts.Prepared == null && !fonts.ApplyButton.IsEnabled,
                    "Changing normalization choice invalidates its retained OCR candidate");
                fonts.Close();
                // Closing can still finish pending work, so the test waits before writing the
                // report.
                await fonts.LastOperation;

                File.WriteAllText(Path.Combine(output, "semantic-tagging-ui-results.json"),
                    JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks },
                        new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception error)
            {
                // Writes to the same report path as the success branch, keeping the checks
                // gathered before the exception and the error text, then rethrows so the caller
                // still sees the failure.
                File.WriteAllText(Path.Combine(output, "semantic-tagging-ui-results.json"),
                    JsonSerializer.Serialize(new { passed = checks.Count, failed = 1, checks, error = error.ToString() },
                        new JsonSerializerOptions { WriteIndented = true }));
                throw;
            }
        }
        finally
        {
            // Windows already closed by the test are skipped; only those left visible after an
            // exception or early exit are closed here.
            foreach (var window in windows.Where(w => w.IsVisible))
                window.Close();
        }
    }
}
