/*
 * Runs a scripted self-check of the artwork import review flow against the live main window,
 * writing generated PDFs, screenshots and a final JSON summary into the output folder. A sample
 * PDF is first captured, prepared and accepted in an ImportWindow. Fixture PDFs, Office files, a
 * TIFF and an optional Corel PDF are then inspected or converted. The first Office candidate
 * drives a second review that needs every page viewed, a saved proof and an approval. The approved
 * result then becomes the main window's job, is packaged and reopened, and tool-window closure is
 * checked in both window states. Steps run strictly in order because later ones reuse the plain
 * file, the candidates list and the approved result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App
{
    public partial class MainWindow
    {
	        /// <summary>
	        /// Creates and shows windows and awaits them, so it must run on the UI thread. output
	        /// is created if missing. fixtures must hold unembedded.pdf, word.docx, excel.xlsx,
	        /// slides.pptx and three-frames.tif, while corel.pdf is optional. On any exception the
	        /// report records one failure with the exception text, and the exception is rethrown so
	        /// callers still see it.
	        /// </summary>
	        async Task CheckImportReviewAsync(string output, string fixtures)
	        {
	            Directory.CreateDirectory(output);
	            var checks = new List<string>();
	            void Expect(bool ok, string name) => checks.Check(ok, name);
	            void Throws(Action action, string name) { MainWindow.Throws(action, name); checks.Add(name); }
	            try
	            {
	                var plain = Path.Combine(output, "generated-plain.pdf");
	                // The sample bytes are kept in memory so later steps can prove the file on
	                // disk was never rewritten, after preparation and again after all review and
	                // packaging steps.
	                var plainBytes = DocumentTools.Sample(2, 105, 141, plain).SourceBytes();
	                File.WriteAllBytes(plain, plainBytes);
	                // Each ImportWindow is shown and its Ready task awaited before it is inspected
	                // or driven.
	                var window = new ImportWindow(this, this, plain); window.Show(); await window.Ready;
                Expect(window.Candidate == null && !window.CanAccept, "Capturing input does not automatically convert or accept");
                await window.PrepareAsync();
	                Expect(window.Candidate != null && window.Candidate.Document.SourceBytes().SequenceEqual(plainBytes), "Supported PDF is preserved byte-for-byte");
                Expect(!window.CanAccept, "Preview alone is not acceptance");
                // Accept is called directly, bypassing any disabled button, so the guard must live
                // in the method itself.
                Throws(() => window.Accept(), "Acceptance is guarded independently of disabled button");
                // Only the operator name is supplied; empty customer and reference values are
                // enough for an unchanged PDF.
                window.ReviewForCheck("Test operator", "", ""); Expect(window.CanAccept, "Unchanged PDF requires explicit operator review");
                var accepted = window.Accept();
                Expect(accepted.Receipt.CandidateSha256 == accepted.Candidate.Document.Sha256, "Receipt binds exact PDF hash");
                await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(output, "01-unchanged-pdf.png"));
	                // Invalidation comes after the screenshot so the saved image still shows the
	                // accepted state.
	                window.InvalidateForCheck(); Expect(!window.CanAccept && window.Candidate == null, "Changing preparation settings invalidates candidate and approval");
	                await CloseToolAsync(window);

	                var ebook = Path.Combine(fixtures, "unembedded.pdf");
	                // The candidate is built from the fixture's own bytes and labelled as an
	                // unchanged PDF, so only font inspection is exercised, with no window
	                // involved.
	                var snowbirdDocument = PdfJob.Open(ebook); var unembedded = ImportReviewFiles.InspectPdfFonts(new ImportCandidate(snowbirdDocument.SourceBytes(), ebook, snowbirdDocument, "Unchanged PDF", [], false));
	                Expect(unembedded.CustomerProofRequired && unembedded.Findings.Any(f=>f.Contains("Fonts not embedded")),
	                    "Unembedded PDF fonts produce a specific warning and customer-proof hold");

	                var candidates = new List<ImportCandidate>();
	                foreach (var name in new[] { "word.docx", "excel.xlsx", "slides.pptx" })
	                {
	                    var source = Path.Combine(fixtures, name); var bytes = File.ReadAllBytes(source);
	                    // Only excel.xlsx selects a worksheet, given both as the text "2" and the
	                    // number 2, and turns on the first boolean option. The other files use
	                    // empty or false options. This is why the expected page count is one for
	                    // the workbook and two for the others.
	                    var office = new OfficeImportOptions("Microsoft Office", name == "excel.xlsx" ? "2" : "", name == "excel.xlsx" ? 2 : 0, name == "excel.xlsx", false, false, false, false);
	                    var conversion = await OfficeImportConverter.ConvertAsync(bytes, source, office, CancellationToken.None);
	                    var document = PdfJob.FromBytes(conversion.Pdf, source);
	                    Expect(document.Pages.Count == (name == "excel.xlsx" ? 1 : 2), $"{name} uses native converter with expected pages and selected worksheet");
                    Expect(document.FontResources > 0, $"{name} preserves PDF text rather than rasterising whole pages");
                    // Reading the source again after conversion shows that the converter never
                    // wrote back to it.
                    Expect(File.ReadAllBytes(source).SequenceEqual(bytes), $"{name} original bytes unchanged");
                    File.WriteAllBytes(Path.Combine(output, name + ".pdf"), conversion.Pdf);
                    candidates.Add(new ImportCandidate(bytes, source, document, "Microsoft Office", conversion.Report, true));
                }

                var tiff = Path.Combine(fixtures, "three-frames.tif");
                // Frames are captured from the raw TIFF bytes and then laid out as pages. The
                // check expects one page and one image resource per frame, and a first-page media
                // width within 0.01 of 101.6.
                var imageDocument = ImagePageFiles.CreateFrames(ImagePageFiles.CaptureFrames(File.ReadAllBytes(tiff), tiff));
                Expect(imageDocument.Pages.Count == 3 && imageDocument.ImageResources == 3, "Multipage TIFF retains all three frames");
                Expect(Math.Abs(imageDocument.Pages[0].Size(BoxKind.Media).Item1 - 101.6) < .01, "TIFF resolution determines page dimensions");
                File.WriteAllBytes(Path.Combine(output, "tiff.pdf"), imageDocument.SourceBytes());

	                var corel = Path.Combine(fixtures, "corel.pdf");
	                // When the Corel fixture is absent the step is skipped without a check, so
	                // candidates then holds only the three Office conversions.
	                if (File.Exists(corel))
	                {
	                    var bytes = File.ReadAllBytes(corel); var inspection = PdfFlattening.Inspect(bytes);
	                    // Only the ids of layers that the inspection reports as visible are
	                    // passed, at 300. The check then expects font resources and no image
	                    // resources in the result.
	                    var prepared = await PdfFlattening.PrepareAsync(bytes, corel, new FlatteningOptions(FlatteningMode.Flatten, FlatteningAppearance.EmulateScreen, 300,
	                        inspection.Layers.Where(l=>l.Visible).Select(l=>l.Id).ToArray()));
	                    Expect(prepared.Document.FontResources > 0 && prepared.Document.ImageResources == 0, "Actual Corel card resolves layers while retaining text/vector artwork");
	                    Expect(prepared.Document.Pages.Count == 1 && Math.Abs(prepared.Document.Pages[0].Size(BoxKind.Trim).Item1 - 94.9) < .01, "Actual Corel card retains trim geometry");
	                    File.WriteAllBytes(Path.Combine(output, "corel-resolved.pdf"), prepared.Document.SourceBytes());
	                    candidates.Add(new ImportCandidate(bytes, corel, prepared.Document, "Resolved Corel layers", new[] { prepared.Journal }, true));
	                }

                // Index zero is the word.docx conversion, which has two pages. That is why the
                // navigator later moves to page 2 and ViewedPages is expected to be 2.
                var candidate = candidates[0];
	                var review = new ImportWindow(this, this, plain); review.Show(); await review.Ready;
	                // An approval reference is supplied up front to show that it cannot unlock
	                // acceptance while pages are unviewed and no proof is saved.
	                review.CandidateForCheck(candidate); await review.RenderAsync(); review.ReviewForCheck("Test operator", "Test customer", "TEST ONLY approval");
	                Expect(!review.CanAccept, "Unviewed pages and missing proof prevent acceptance even with an approval reference");
                // Awaiting LastRender makes sure the second page's render has finished before
                // ViewedPages is read.
                review.Navigator.Set(2, true); await review.LastRender;
                Expect(review.ViewedPages == 2 && !review.CanAccept, "Every page displayed; saved proof is still required");
                var proof = Path.Combine(output, "customer-proof.pdf"); review.SaveProof(proof);
                Expect(review.CanAccept, "Exact saved proof and recorded approval enable flagged import");
                // Appending to the saved proof changes its bytes on disk, so Accept must recheck
                // the file. Saving a fresh proof to a new path then restores acceptance.
                File.AppendAllText(proof, "changed");
                Throws(() => review.Accept(), "Changed proof bytes invalidate acceptance");
                review.SaveProof(Path.Combine(output, "customer-proof-exact.pdf"));
	                var approved = review.Accept();
	                // The pending review is saved from the candidate, not the window. It is
	                // reopened both directly and through a new ImportWindow that is given the
	                // review file in place of a PDF.
	                var pending = Path.Combine(output, "pending-review.renravikimport"); ImportReviewFiles.SaveReview(pending, candidate);
	                var reopened = ImportReviewFiles.OpenReview(pending);
	                Expect(reopened.Document.Sha256 == candidate.Document.Sha256 && reopened.Original.SequenceEqual(candidate.Original), "Saved review retains exact original and candidate without reconversion");
	                var reopenedWindow = new ImportWindow(this, this, pending); reopenedWindow.Show(); await reopenedWindow.Ready;
	                Expect(reopenedWindow.Candidate?.Document.Sha256 == candidate.Document.Sha256 && !reopenedWindow.CanAccept,
	                    "Reopening exact review never automatically accepts an approval");
	                await CloseToolAsync(reopenedWindow);
	                // The approval panel is shown only for the screenshot, and invalidation
	                // follows it.
	                review.ShowApprovalForCheck(); await CaptureWorkshopAsync((FrameworkElement)review.Content, Path.Combine(output, "02-converted-review.png"));
	                review.InvalidateForCheck(); Expect(!review.CanAccept, "Re-preparing clears saved-proof association and customer approval");
	                await CloseToolAsync(review);

	                // Installs the approved document as the main job through the normal open and
	                // settings steps and records the import. The package check below then expects
	                // a timeline and a reviewed-import command.
	                job = approved.Candidate.Document; OnDocumentOpened(); ApplySettings(new LayoutSettings());
	                lastReviewedImport = approved; RecordReviewedImport(job);
	                var packagePath = Path.Combine(output, "approved-import.renravikpack");
	                ProductionPackage.Save(packagePath, job, null, ReadSettings(), commands, new ProductionDetails("","","","", null, null, null, null, null), null, null, jobTimeline);
	                var package = ProductionPackage.Open(packagePath);
	                Expect(package.Manifest.Job.Timeline != null && package.Manifest.Job.Commands.Any(c=>c.Kind=="reviewed-import"), "Shared job package retains import receipt and captured original history");
	                // Rotating a page first makes the artwork differ from the reviewed one, so replaying
	                // the reviewed-import step is expected to throw.
	                Throws(() => DocumentTools.Apply(DocumentTools.Apply(job!, new ToolRequest("rotate", "1", 90)), commands.Single(c => c.Kind == "reviewed-import")), "Reviewed import cannot silently replay on changed artwork");
	                Expect(File.ReadAllBytes(plain).SequenceEqual(plainBytes), "All import/review operations preserve original PDF");

	                // For Normal and then Maximized, owned, nested and modal windows are closed
	                // while the main window's state and visibility are checked. The state is reset
	                // to Normal afterwards for the steps that follow.
	                foreach (var state in new[] { WindowState.Normal, WindowState.Maximized })
	                {
	                    WindowState = state;
	                    var tool = new Window { Owner = this, Title = "Closure check", Width = 450, Height = 250, Content = new System.Windows.Controls.TextBlock { Text = "Tool window" } }; tool.Show();
	                    Expect(!tool.ShowInTaskbar && ShowInTaskbar, "Tools have no taskbar entry before display; main keeps its entry");
	                    var nested = new Window { Owner = tool, Title = "Nested closure check", Width = 300, Height = 180 }; nested.Show(); await CloseToolAsync(nested);
	                    Expect(WindowState == state && tool.IsVisible, "Closing nested tool preserves main state and parent visibility");
	                    await CloseToolAsync(tool); Expect(WindowState == state && IsVisible, $"Closing tool preserves {state} main window");
	                    var modal = new Window { Owner = this, Title = "Modal closure check", Width = 300, Height = 180 };
	                    // ShowDialog blocks until the window closes, so the close is scheduled
	                    // from Loaded. After 25 ms the continuation runs off the UI thread and
	                    // marshals SystemCommands.CloseWindow back through Dispatcher.Invoke, as a
	                    // title-bar close would.
	                    modal.Loaded += (sender, args) => Task.Delay(25).ContinueWith(_ => Dispatcher.Invoke(() => SystemCommands.CloseWindow(modal)));
	                    modal.ShowDialog();
	                    Expect(WindowState == state && IsVisible, $"Closing modal with system X preserves {state} main window");
	                }
	                WindowState = WindowState.Normal;

	                var closingImport = new ImportWindow(this, this, plain); closingImport.Show(); await closingImport.Ready;
	                // Preparation is started but not awaited before the window closes, so the
	                // close lands mid-preparation. The task is awaited afterwards, and a 100 ms
	                // delay lets pending dispatcher work run before visibility is read.
	                var preparation = closingImport.PrepareAsync(); SystemCommands.CloseWindow(closingImport); await preparation; await Task.Delay(100);
	                Expect(!closingImport.IsVisible && IsVisible && WindowState == WindowState.Normal, "Close during preparation drains safely and keeps application visible");

	                // Goes through the real main-window opening path. The check expects the job
	                // hash to match the plain sample bytes, exactly one reviewed-import command
	                // and a one-step timeline.
	                await ReopenArtAsync(plain, true);
	                Expect(job?.Sha256 == ProductionPackage.Hash(plainBytes) && commands.Single().Kind == "reviewed-import" && jobTimeline?.Steps.Length == 1,
	                    "Real main opening adopts the reviewed PDF and retained import history");
	                // The active hash and tab count are captured so the cancelled additional
	                // import (false) can be shown to leave both unchanged.
	                var activeHash = RequireJob().Sha256; var tabCount = documents.Count;
	                await ReopenArtAsync(plain, false);
	                Expect(job?.Sha256 == activeHash && documents.Count == tabCount, "Cancelling real additional-document import restores the active job and tab count");
	                // The help window is closed at once so it does not outlive the check.
	                var help = OpenManual("guide-import-review"); Expect(help.CurrentId == "guide-import-review", "Import guide is available from the floating documentation window"); help.Close();

	                // Reached only when every step completes, so failed is fixed at zero, and any
	                // failing step leaves through the catch instead.
	                File.WriteAllText(Path.Combine(output, "import-ui-results.json"), JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks }, new JsonSerializerOptions { WriteIndented = true }));
	            }
	            catch (Exception ex)
	            {
	                // Writes the same file name as the success path, with the exception text
	                // added. The bare throw rethrows the original exception with its stack trace
	                // intact.
	                File.WriteAllText(Path.Combine(output, "import-ui-results.json"), JsonSerializer.Serialize(new { passed = checks.Count, failed = 1, checks, error = ex.ToString() }, new JsonSerializerOptions { WriteIndented = true }));
	                throw;
	            }
	        }
	    }
}
