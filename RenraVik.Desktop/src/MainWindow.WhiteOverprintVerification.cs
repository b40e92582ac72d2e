/*
 * Builds a two-page PDF on disk, loads it as the current job and opens the white-overprint repair
 * window to drive it step by step. Each step is asserted through the local helpers: Check records a
 * passed check or throws, and AssertHeldAsync passes only when an apply attempt throws. The order
 * matters because later steps depend on earlier ones: the page range, the acknowledgement and the
 * job's SHA-256 set by one step decide what the next apply or refresh sees. Any exception is held
 * until the window has been closed and drained, then rethrown. The JSON of passed checks is
 * written only if every step succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Workflow;

namespace RenraVik.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs every step in sequence against the current job and history, writing all artifacts
        /// into the evidence folder.
        /// </summary>
        private async Task WhiteOverprintWorkflowSelfTestAsync(string evidence)
        {
            Directory.CreateDirectory(evidence);
            var checks = new List<string>();
            // Throws on the first failed check, using the area text as the message, so the run
            // stops there and checks holds only the areas that passed, in order.
            void Check(bool pass, string area)
            {
                if (!pass) throw new InvalidOperationException(area);
                checks.Add(area);
            }
            // The inverse of Check: the area passes only if the action throws. Any exception type
            // counts as held, and an action that completes normally fails the check.
            async Task AssertHeldAsync(Func<Task> action, string area)
            {
                try
                {
                    await action();
                }
                catch (Exception)
                {
                    checks.Add(area);
                    return;
                }
                throw new InvalidOperationException(area);
            }
            var source = Path.Combine(evidence, "white-overprint-source.pdf");
            using (var doc = new PdfSharp.Pdf.PdfDocument())
            {
                doc.Options.ColorMode = PdfSharp.Pdf.PdfColorMode.Undefined;
                // Page index 0 carries the repair-eligible artwork, and page index 1 has only
                // plain black text, so a range of "2" later finds nothing to repair.
                for (var index = 0; index < 2; index++)
                {
                    var visiblePage = doc.AddPage();
                    // The 100 by 140 mm size is what the previews must still report after repair.
                    visiblePage.Width = PdfSharp.Drawing.XUnit.FromMillimeter(100);
                    visiblePage.Height = PdfSharp.Drawing.XUnit.FromMillimeter(140);
                    // Resources are built by hand so the content stream can name the Helvetica
                    // font as /F and the graphics state as /Over.
                    var resources = new PdfSharp.Pdf.PdfDictionary(doc);
                    var fonts = new PdfSharp.Pdf.PdfDictionary(doc);
                    var font = new PdfSharp.Pdf.PdfDictionary(doc);
                    font.Elements.SetName("/Type", "/Font");
                    font.Elements.SetName("/Subtype", "/Type1");
                    font.Elements.SetName("/BaseFont", "/Helvetica");
                    fonts.Elements["/F"] = font;
                    resources.Elements["/Font"] = fonts;
                    var graphics = new PdfSharp.Pdf.PdfDictionary(doc);
                    var intentionalOverprint = new PdfSharp.Pdf.PdfDictionary(doc);
                    // In the PDF graphics state, /op turns on overprint for non-stroking (fill)
                    // operations, so all text painted after "/Over gs" overprints.
                    intentionalOverprint.Elements.SetBoolean("/op", true);
                    graphics.Elements["/Over"] = intentionalOverprint;
                    resources.Elements["/ExtGState"] = graphics;
                    visiblePage.Elements["/Resources"] = resources;
                    // Paint a blue field, then white and black text under the overprint state.
                    // Only the white text is repair eligible; the black overprint is preserved.
                    var content = index == 0
                        ? "0.1 .4 .7 rg 20 190 240 140 re f /Over gs 1 g BT /F 18 Tf 40 270 Td (WHITE ON BLUE) Tj ET 0 g BT /F 12 Tf 20 150 Td (Black overprint is preserved.) Tj ET"
                        : "0 g BT /F 16 Tf 20 260 Td (SECOND PAGE) Tj ET";
                    // The operators are written as raw ASCII bytes straight into the page's
                    // content stream, with no drawing layer in between.
                    visiblePage.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(content));
                }
                // Saved before loading, and the same file is compared byte for byte after the
                // repair.
                doc.Save(source);
            }

            // Preflight must name the exact removable overprint artifact rather
            // than leaving a blocking hold without a fix.
            ExperienceInput.SelectedIndex = 2;
            ApplySettings(new LayoutSettings());
            await LoadPdfAsync(source);
            var originalJob = RequireJob();
            // Baseline for proving that preparing previews pushes nothing onto the Undo history.
            var priorHistory = history.UndoCount;
            var repairWindow = CreateWhiteOverprintRepairWindow();
            // Selected limits preflight to the Overprint check; Page 0 is the zero-based first
            // page, where the white text sits.
            var before = PrintInspection.Check(originalJob, new PrintCheckOptions(3) { Selected = new[] { "Overprint" } }).Items;
            Check(before.Any(i => i.Tool == "whiteoverprint" && i.Page == 0), "Check before print links the exact white-overprint problem to the repair tool");
            try
            {
                // This call must throw LayoutException. If it returns, the
                // InvalidOperationException is not caught by the LayoutException handler below and
                // aborts the run.
                DocumentTools.Apply(originalJob, new ToolRequest("whiteoverprint", "1"));
                throw new InvalidOperationException("Expected recipe hold");
            }
            catch (LayoutException ex)
            {
                Check(ex.Message.Contains("review", StringComparison.OrdinalIgnoreCase), "Saved recipes explain that white-overprint needs a fresh review on every PDF");
            }

            repairWindow.Show();
            // The window's state is only read after its first preparation has completed.
            await repairWindow.Ready;
            // Holds any failure so the window is still closed and drained before the exception
            // surfaces.
            Exception? renderError = null;
            try
            {
                // Exactly one paint is eligible: the white title. The black overprinted line and
                // page 2 do not count.
                Check(repairWindow.Failure == null && repairWindow.HasPreviews && repairWindow.Review?.EligiblePaints == 1, "Window renders actual before/after pages and finds the one white text repair");
                Check(repairWindow.BeforeSize.Contains("100 × 140") && repairWindow.AfterSize.Contains("100 × 140"), "Both previews show unchanged physical page dimensions");
                Check(history.UndoCount == priorHistory && RequireJob().Sha256 == originalJob.Sha256, "Preparing candidate previews leaves the job and Undo history unchanged");
                Check(!repairWindow.ApplyButton.IsEnabled && repairWindow.Details.Contains("SUPPORTED REPAIR") && repairWindow.Details.Contains("Nonwhite overprint"), "Repair reasons and preserved intentional overprint are explained before consent");
                // Consent is not yet given and the button is disabled, so ApplyAsync must throw.
                await AssertHeldAsync(() => repairWindow.ApplyAsync(), "Apply is held until the review acknowledgement is chosen");

                // Extra pages from generated artwork can be inspected without
                // application. The selection is clamped at the preview boundaries.
                repairWindow.Navigator.Set(999);
                // Navigation renders asynchronously, so the page number is only read after that
                // render finishes. 999 clamps to page 2, the last page.
                await repairWindow.LastRender!;
                Check(repairWindow.Navigator.Value == 2 && repairWindow.DisplayedPage == 2, "Mouse page spinner clamps to the selected review pages");

                // Both displayed previews share independent bounded zoom.
                repairWindow.Navigator.Set(-3);
                // Here -3 clamps to page 1.
                await repairWindow.LastRender!;
                repairWindow.BeforeZoom.Set(1.5);
                repairWindow.AfterZoom.Set(1.5);
                Check(repairWindow.DisplayedPage == 1 && Math.Abs(repairWindow.BeforeZoom.Factor - 1.5) < .001 && Math.Abs(repairWindow.AfterZoom.Factor - 1.5) < .001, "Both real previews support zoom and bounded reverse navigation");
                // Zoom is reset so later steps and the screenshot use the default scale.
                repairWindow.BeforeZoom.Set(1);
                repairWindow.AfterZoom.Set(1);

                // Changing the reviewed pages must not reuse the earlier
                // candidate, even with the acknowledgement checked.
                repairWindow.ReviewAcknowledgement.IsChecked = true;
                repairWindow.PageRangeInput.Text = "2";
                // Consent is set again after the range edit, so the held apply below is due to the
                // stale candidate and not to missing consent.
                repairWindow.ReviewAcknowledgement.IsChecked = true;
                await AssertHeldAsync(() => repairWindow.ApplyAsync(), "Changing selected pages holds the old repair candidate");
                // With range "2", only black text is reviewed: zero eligible paints, no prepared
                // candidate, yet previews still render.
                await repairWindow.RefreshAsync();
                Check(repairWindow.Prepared == null && repairWindow.Review?.EligiblePaints == 0 && repairWindow.HasPreviews && !repairWindow.ApplyButton.IsEnabled, "A page without supported repairs is displayed unchanged and cannot apply");
                repairWindow.PageRangeInput.Text = "999";
                await repairWindow.RefreshAsync();
                // Page 999 does not exist: the failure is shown, no review is kept and the job SHA
                // is unchanged.
                Check(repairWindow.Failure != null && repairWindow.Review == null && !repairWindow.ApplyButton.IsEnabled && RequireJob().Sha256 == originalJob.Sha256, "Invalid page input gives a visible error and preserves artwork");
                repairWindow.PageRangeInput.Text = "1";
                await repairWindow.RefreshAsync();
                Check(repairWindow.Review?.EligiblePaints == 1 && repairWindow.HasPreviews, "Valid refresh recovers from an input error");

                // A generated/source change must hold any earlier prepared
                // preview. Apply may prepare once more and must itself be held.
                var changed = DocumentTools.Apply(RequireJob(), new ToolRequest("rotate", "1", 90));
                await AcceptReviewedDocumentAsync(RequireJob(), changed, "Generated source change", new[] { new ToolRequest("rotate", "1", 90) });
                repairWindow.ReviewAcknowledgement.IsChecked = true;
                await AssertHeldAsync(() => repairWindow.ApplyAsync(), "Changed artwork SHA holds the previous repair preview");
                // Undo returns the job to the original SHA, so the refresh below can prepare a
                // matching candidate again.
                await RestoreAsync(history.Undo(committed));
                await repairWindow.RefreshAsync();
                Check(RequireJob().Sha256 == originalJob.Sha256 && repairWindow.Prepared != null, "Fresh review can resume after source Undo");
                // Layout is brought up to date first so the screenshot shows the current state.
                repairWindow.UpdateLayout();
                await CaptureWorkshopAsync((FrameworkElement)repairWindow.Content, Path.Combine(evidence, "84-white-overprint-repair.png"));

                // Exact reviewed application creates one Undo step. The after
                // preview can remain open during application; no surviving
                // finding is hidden and duplicate application is blocked.
                repairWindow.ReviewAcknowledgement.IsChecked = true;
                var priorCount = history.UndoCount;
                // Taken before applying; the committed job must match this candidate's SHA
                // exactly.
                var expectedSha = repairWindow.Prepared!.Job.Sha256;
                await repairWindow.ApplyAsync();
                Check(RequireJob().Sha256 == expectedSha && history.UndoCount == priorCount + 1, "Applying exact reviewed repairs commits one Undo step");
                Check(!repairWindow.ApplyButton.IsEnabled && repairWindow.Status.Contains("Unsupported findings remain unfixed"), "Applied status keeps unresolved limitations visible and prevents duplicate application");
                // The repair changes only the in-memory job; the saved source file still equals
                // the original job's bytes.
                Check(File.ReadAllBytes(source).SequenceEqual(originalJob.SourceBytes()), "Original source file is untouched by repair");

                // Full job state restores one Undo and reapplies one Redo. The
                // open repair window remains usable after both history motions.
                await RestoreAsync(history.Undo(committed));
                Check(RequireJob().Sha256 == originalJob.Sha256, "One Undo restores exact original PDF bytes");
                await RestoreAsync(history.Redo(committed));
                Check(RequireJob().Sha256 == expectedSha, "One Redo restores exact reviewed repaired PDF bytes");
                // Written after the Redo, so the file holds the repaired bytes.
                File.WriteAllBytes(Path.Combine(evidence, "white-overprint-applied.pdf"), RequireJob().SourceBytes());

                // The applied repair can be inspected again. No eligible white
                // overprint remains.
                await repairWindow.RefreshAsync();
                // The job now holds the repaired PDF, so reinspecting it finds nothing left to
                // prepare.
                Check(repairWindow.Prepared == null && repairWindow.Review?.EligiblePaints == 0, "Reinspection finds no supported white-overprint repair remaining");
                repairWindow.Navigator.Set(1);
                // The render task is taken before Close, so the window closes while a render may
                // still be pending, and the await checks that it still completes.
                var finalRender = repairWindow.LastRender!;
                repairWindow.Close();
                await finalRender;
            }
            catch (Exception ex)
            {
                renderError = ex;
            }
            // Reached on success and on failure, so the window is never left open.
            if (repairWindow.IsVisible) repairWindow.Close();
            // Waits up to 15 seconds in 20 ms steps for the window to report it is hidden.
            var drainUntil = DateTime.UtcNow.AddSeconds(15);
            while (repairWindow.IsVisible && DateTime.UtcNow < drainUntil)
                await Task.Delay(20);
            if (renderError != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(renderError).Throw();
            Check(!repairWindow.IsVisible, "Repair window closes cleanly after native preview drains");

            // Only reached when every check passed, so passed always equals the number of entries
            // in checks.
            File.WriteAllText(Path.Combine(evidence, "white-overprint-ui-results.json"), JsonSerializer.Serialize(new { passed = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
