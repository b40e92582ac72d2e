/*
 * Runs a scripted self-check of the page-standardisation dialog against a four-page sample PDF of
 * mixed sizes, and records each passed check with its description. It builds the sample first. It
 * then drives one long-lived dialog through a fixed sequence of option changes, inspections,
 * preparations and Apply attempts, and compares document hashes and the Undo count against values
 * captured when the sample was opened. Later steps depend on state left by earlier ones, such as
 * the experience level, the current job and the history position, so the order of steps matters.
 * The results go to a JSON summary and the screenshots to the evidence folder.
 */
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.Workflow;
using RenraVik.WorkspaceClient;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using swcd = System.Windows.Controls.DataGrid;
using systemWindows = System.Windows;
namespace RenraVik.App;
public partial class MainWindow : Window
{
    /// <summary>
    /// Writes everything into the evidence folder. On success the summary holds every check
    /// description with failed set to 0. On any exception it holds the checks reached so far plus
    /// the error, and the exception is rethrown.
    /// </summary>
    private async Task RunPagesHarness(string evidence)
    {
        // Creating the folder first lets the sample PDF, screenshots and JSON summary be written
        // without further existence checks.
        Directory.CreateDirectory(evidence);
        // Collects the descriptions of passed checks, and the summary reports its count as the
        // number passed.
        var checks = new List<string>();
        void Check(bool ok, string name) => checks.Check(ok, name);
        Task Expect(Func<Task> action, string name) => checks.CheckForExceptionAsync(action, name);
        // Every dialog created is tracked here so the finally block can close any that are still
        // visible after a failure.
        var opened = new List<StandardisePagesWindow>();
        var resultPath = Path.Combine(evidence, "standardise-ui-results.json");
        var mixedPath = Path.Combine(evidence, "standardise-ui-source.pdf");
        // The sample is saved and disposed before the dialog work starts, so the file on disk
        // stays fixed and can later be compared byte-for-byte with the loaded job.
        using (var mixed = new PdfDocument())
        {
            mixed.Options.ColorMode = PdfColorMode.Undefined;
            // Each tuple is width mm, height mm and label number. Page 1 is 100×150 (portrait),
            // page 2 is 200×100 (landscape), page 3 is 150×210 (portrait) and page 4 is 120×120
            // (square), so every orientation case is covered.
            foreach (var item in new[] { (100d, 150d, 1), (200d, 100d, 2), (150d, 210d, 3), (120d, 120d, 4) })
            {
                var page = mixed.AddPage();
                page.Width = XUnit.FromMillimeter(item.Item1);
                page.Height = XUnit.FromMillimeter(item.Item2);
                // Builds a minimal resource dictionary exposing a standard Type1 Helvetica font
                // under the name /F, because the content stream selects it with "/F 16 Tf" and "/F
                // 11 Tf".
                var font = new PdfDictionary(mixed);
                font.Elements.SetName("/Type", "/Font");
                font.Elements.SetName("/Subtype", "/Type1");
                font.Elements.SetName("/BaseFont", "/Helvetica");
                var fonts = new PdfDictionary(mixed);
                fonts.Elements["/F"] = font;
                var resources = new PdfDictionary(mixed);
                resources.Elements["/Font"] = fonts;
                page.Elements["/Resources"] = resources;
                // The content stream fills a rectangle and a triangle, writes the page label and
                // its size in millimetres, and strokes a box. Invariant formatting keeps decimal
                // points as '.' whatever the current culture, as PDF syntax requires.
                var content = FormattableString.Invariant($"0.08 0.28 0.38 rg 20 20 35 170 re f 0.8 0.3 0.1 rg 20 200 m 37 230 l 55 200 l f 0 g BT /F 16 Tf 65 205 Td (PAGE {item.Item3} - TOP) Tj 0 -26 Td /F 11 Tf ({item.Item1} x {item.Item2} mm) Tj ET 1 w 65 75 110 80 re S");
                page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(content));
            }
            mixed.Save(mixedPath);
        }
        try
        {
            // Index 2 is the Standard experience level. Later steps switch to index 0 (Beginner)
            // to exercise its tighter size limits.
            ExperienceInput.SelectedIndex = 2;
            ApplySettings(new LayoutSettings());
            await LoadPdfAsync(mixedPath);
            // The hash of the freshly loaded job is the reference that every later no-change check
            // compares against.
            var originalJob = RequireJob();
            // Undo count at open is the baseline for proving that inspection and preview never add
            // history entries.
            var undoAtOpen = history.UndoCount;
            var window = CreateStandardisePagesWindow();
            opened.Add(window);
            window.Show();
            Check(window.Background == Brushes.White && ((DockPanel)window.Content).Background == Brushes.White, "Standardisation opens with opaque painted window and root");
            Check(!window.ApplyButton.IsEnabled && window.Review == null && RequireJob().Sha256 == originalJob.Sha256 && history.UndoCount == undoAtOpen, "Opening standardisation changes neither document nor Undo history");
            var options = window.OptionsForCheck();
            // Expected defaults: all pages, portrait, clockwise, keep paper size, proportional
            // artwork, no custom dimensions.
            Check(options == new StandardisationOptions("all", StandardOrientation.Portrait, StandardRotationDirection.Clockwise, StandardPageSize.Keep, StandardArtworkFit.Proportional, null, null, 0.1, 1), "Default choices retain page sizes and proportion while turning mismatches portrait clockwise");
            Check(window.DirectionVisible && !window.CustomVisible && !window.ArtworkVisible && window.Summary.Contains("↻ clockwise") && window.Summary.Contains("Keep paper"), "Default screen shows rotation direction while hiding irrelevant custom and artwork choices");
            await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(evidence, "96-standardise-default.png"));

            // A separate document view is opened and moved to page 3. This shows that "Current
            // page" in a dialog owned by that view follows the view's own navigator, not the main
            // PageList selection.
            var panel = OpenDocumentView();
            await panel.RefreshForCheckAsync();
            panel.Navigator.Set(3, true);
            await panel.RefreshForCheckAsync();
            var panelWindow = CreateStandardisePagesWindow(panel);
            opened.Add(panelWindow);
            panelWindow.SelectSourcePages("Current page");
            Check(panelWindow.PageRangeInput.Text == "3" && PageList.SelectedIndex != 2, "Current source selection follows the owning document view independently of the main page selection");
            // In renravik mode the view shows imposed sheets, so its page number is not a
            // source page. The dialog is expected to use the main selection (index + 1) instead.
            panel.SetRenraViksForCheck(true);
            await panel.RefreshForCheckAsync();
            panelWindow.SelectSourcePages("Current page");
            Check(panelWindow.PageRangeInput.Text == (PageList.SelectedIndex + 1).ToString(CultureInfo.InvariantCulture), "An owning renravik view falls back to the main source selection instead of using a sheet number");
            panelWindow.Close();
            panel.Close();

            // Waits for the closed view's last render so no background rendering overlaps the next
            // steps.
            await panel.LastRender;
            window.SelectSourcePages("All portrait pages");
            // Pages 1 and 3 are the portrait pages. The square page 4 is counted as neither
            // portrait nor landscape.
            Check(window.PageRangeInput.Text == "1,3" && window.SelectionOrigin.Contains("Captured 2 portrait") && window.SelectionOrigin.Contains("reuse these page numbers"), "Portrait shortcut captures actual source page numbers and explains literal sequence reuse");
            window.SelectSourcePages("All landscape pages");
            Check(window.PageRangeInput.Text == "2" && window.SelectionOrigin.Contains("landscape"), "Landscape shortcut excludes portrait and square source pages");
            window.SelectSourcePages("All pages");
            Check(window.PageRangeInput.Text == "all", "All-pages shortcut restores inclusive page selection");
            // Inspection is started without awaiting so the navigator can be observed while it is
            // still running.
            var mixedInspection = window.InspectAsync();
            Check(!window.Navigator.IsEnabled, "Page navigator is held while the captured geometry is inspected");
            await mixedInspection;
            // Only page 2 (200×100) is landscape, so portrait-clockwise turns exactly one page
            // and, with paper kept, resizes none.
            Check(window.Failure == null && window.Review?.ChangedPages == 1 && window.Review.ResizedPages == 0 && window.Review.CanApply, "Mixed portrait/landscape/square fixture needs exactly one orientation-only turn");
            // Pages[1] is the landscape page 2 and Pages[3] is the square page 4.
            Check(window.Review.Pages[1].QuarterTurnDegrees == 90 && window.Review.Pages[3].QuarterTurnDegrees == 0 && window.Reference.Contains("Keep sizes"), "Clockwise is fixed and square pages receive no guessed turn");
            await window.PrepareAsync();
            Check(window.Failure == null && window.HasPreviews && window.Prepared?.Document.Pages.Count == 4, "Orientation-only review produces two real PDFs with all pages retained");
            Check(window.BeforeSize.Contains("100 × 150") && window.AfterSize.Contains("100 × 150") && window.AfterSize.Contains("100%"), "Both actual previews show physical MediaBox sizes and artwork percentages");
            // Apply is attempted before the acknowledgement box is ticked. The check description
            // says this must be refused.
            await Expect(() => window.ApplyAsync(), "Prepared standardisation requires explicit actual-preview acknowledgement");
            window.Navigator.Set(2, true);
            await window.LastRender;
            // Turning 200×100 clockwise by a quarter makes the after preview 100×200 while the
            // before preview stays 200×100.
            Check(window.DisplayedPage == 2 && window.BeforeSize.Contains("200 × 100") && window.AfterSize.Contains("100 × 200"), "Landscape page's actual before/after sizes reflect its clockwise quarter-turn");
            window.SelectSourcePages("Current page");
            // Picking a new page selection invalidates the prepared candidate, so Prepared is
            // expected to be null again.
            Check(window.PageRangeInput.Text == "2" && window.Prepared == null && window.SelectionOrigin.Contains("Captured 1 current"), "Current-page shortcut captures the displayed document page and discards the old review");

            // A direction change resets the review, the prepared PDF, the Apply button and the
            // acknowledgement together, so a candidate built for other options cannot be applied.
            window.SetOptionsForCheck(new StandardisationOptions("all", StandardOrientation.Portrait, StandardRotationDirection.Anticlockwise, StandardPageSize.Keep, StandardArtworkFit.Proportional, null, null, 0.1, 1));
            Check(window.Prepared == null && window.Review == null && !window.ApplyButton.IsEnabled && window.ReviewAcknowledgement.IsChecked == false, "Changing direction discards the old plan, PDF candidate and acknowledgement");
            await window.InspectAsync();
            await window.PrepareAsync();
            // A review turn of −90 degrees appears in the prepared PDF as a /Rotate of 270 on page
            // 2.
            Check(window.Review.Pages[1].QuarterTurnDegrees == -90 && window.Prepared.Document.Pages[1].Rotation == 270, "Anticlockwise choice creates the opposite real PDF quarter-turn");
            window.SetOptionsForCheck(new StandardisationOptions("all", StandardOrientation.Portrait, StandardRotationDirection.Clockwise, StandardPageSize.Largest, StandardArtworkFit.Proportional, null, null, 0.1, 1));
            await window.InspectAsync();
            // Once oriented portrait, page 3 at 150×210 (31500 mm²) is the largest, ahead of
            // turned page 2 at 100×200 (20000 mm²).
            Check(window.Review?.ReferencePage == 3 && NearlyEqual(window.Review.TargetWidthMm.Value, 150) && NearlyEqual(window.Review.TargetHeightMm.Value, 210) && window.Reference.Contains("page 3"), "Largest names one actual reference page and its full oriented dimensions");
            window.SetOptionsForCheck(new StandardisationOptions("all", StandardOrientation.Portrait, StandardRotationDirection.Clockwise, StandardPageSize.Smallest, StandardArtworkFit.Proportional, null, null, 0.1, 1));
            await window.InspectAsync();
            // Page 4 at 120×120 (14400 mm²) is smaller in area than page 1 at 100×150 (15000 mm²).
            // Taking the smallest width and height separately would give 100×120, which matches no
            // real page.
            Check(window.Review?.ReferencePage == 4 && NearlyEqual(window.Review.TargetWidthMm.Value, 120) && NearlyEqual(window.Review.TargetHeightMm.Value, 120), "Smallest selects the actual square page by physical area rather than independent edges");
            Check(window.Summary.Contains("4 selected") && window.Summary.Contains("paper sizes to change") && window.ArtworkVisible && !window.CustomVisible, "Review summary separates selected, turned, resized and unchanged pages with relevant artwork controls");
            // Matching page 2 copies its oriented size, 100×200, into fixed Custom dimensions. The
            // review therefore no longer names a reference page.
            window.MatchSelectedPage(2);
            Check(window.OptionsForCheck().Size == StandardPageSize.Custom && NearlyEqual(window.OptionsForCheck().WidthMm.Value, 100) && NearlyEqual(window.OptionsForCheck().HeightMm.Value, 200) && window.SizeOrigin.Contains("page 2") && window.SizeOrigin.Contains("fixed Custom"), "Match selected page captures actual oriented dimensions and explains fixed-size sequence reuse");
            await window.InspectAsync();
            await window.PrepareAsync();
            Check(window.Review?.CanApply == true && window.Review.ReferencePage == null && window.Reference.Contains("100 × 200") && window.HasPreviews, "Captured source size uses the existing exact Custom review and real PDF previews");
            window.UseNamedSize("A5");
            // A5 is filled as 148×210 in portrait, and the existing candidate is dropped.
            Check(window.CustomVisible && window.ArtworkVisible && window.Prepared == null && window.OptionsForCheck().WidthMm == 148 && window.OptionsForCheck().HeightMm == 210 && window.SizeOrigin.Contains("A5"), "Named A5 fills explicit Custom dimensions and invalidates the prior candidate");
            window.SetOptionsForCheck(new StandardisationOptions("all", StandardOrientation.Landscape, StandardRotationDirection.Clockwise, StandardPageSize.Keep, StandardArtworkFit.Proportional, null, null, 0.1, 1));
            window.UseNamedSize("SRA3");
            // With landscape orientation the named SRA3 size is entered with the longer edge as
            // width, 450×320.
            Check(window.OptionsForCheck().WidthMm == 450 && window.OptionsForCheck().HeightMm == 320, "Named paper selection respects the explicit landscape choice");
            window.SetOptionsForCheck(new StandardisationOptions("all", StandardOrientation.Portrait, StandardRotationDirection.Clockwise, StandardPageSize.Custom, StandardArtworkFit.Keep, 210, 297, 0.1, 1));
            await window.InspectAsync();
            await window.PrepareAsync();
            // With artwork kept at 100%, page 1 (100 mm wide) on 210 mm paper is centred with (210
            // − 100) / 2 = 55 mm blank on the left.
            Check(window.HasPreviews && window.Review.Pages.All(p => p.ScaleX == 1 && p.ScaleY == 1) && window.AfterSize.Contains("100%") && NearlyEqual(window.Review.Pages[0].BlankLeftMm, 55), "Keep artwork at 100 percent prepares the actual centred PDF without scaling");
            await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(evidence, "96-standardise-100-percent.png"));
            // Shrinks the dialog to the compact size and then restores it, checking that both
            // previews and the actions stay usable in the smaller layout.
            window.Width = 1100;
            window.Height = 760;
            window.UpdateLayout();
            await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(evidence, "96-standardise-compact.png"));
            Check(window.BeforeZoom.ActualHeight > 100 && window.AfterZoom.ActualHeight > 100 && window.ApplyButton.IsVisible, "Minimum window size retains both PDF preview areas and the review actions");
            window.Width = 1410;
            window.Height = 920;
            window.UpdateLayout();
            window.SetOptionsForCheck(new StandardisationOptions("all", StandardOrientation.Portrait, StandardRotationDirection.Clockwise, StandardPageSize.Custom, StandardArtworkFit.Keep, 110, 160, 0.1, 1));
            await window.InspectAsync();
            // At 100% a 110×160 sheet cannot hold page 3 (150×210). The review is held, offers a
            // "Draw new page" note, and Apply stays disabled.
            Check(window.Review?.CanApply == false && window.Review.Pages.Any(p => p.Notes.Any(n => n.Contains("Draw new page"))) && !window.ApplyButton.IsEnabled, "Smaller paper at 100 percent holds the whole request with a deliberate crop remedy");
            window.SetOptionsForCheck(new StandardisationOptions("2,4", StandardOrientation.Portrait, StandardRotationDirection.Clockwise, StandardPageSize.Custom, StandardArtworkFit.Proportional, 210, 297, 0.1, 1));
            await window.InspectAsync();
            await window.PrepareAsync();
            // Selection "2,4" makes Pages[0] page 2, turned to 100×200. The proportional scale is
            // min(210/100, 297/200) = 1.485, giving 148.5 mm of width and (210 − 148.5) / 2 =
            // 30.75 mm on each side.
            Check(window.Review.Pages[0].Page == 2 && NearlyEqual(window.Review.Pages[0].ScaleX, 1.485) && NearlyEqual(window.Review.Pages[0].BlankLeftMm, 30.75) && NearlyEqual(window.Review.Pages[0].BlankRightMm, 30.75), "Proportional fit exposes actual scale and centred 30.75 mm side bands for the rotated page");
            // Out-of-range navigator values are expected to clamp to the two selected pages: 999
            // lands on position 2 (source page 4), and −1 lands back on source page 2.
            window.Navigator.Set(999, true);
            await window.LastRender;
            Check(window.Navigator.Value == 2 && window.Navigator.Maximum == 2 && window.DisplayedPage == 4 && window.HasPreviews, "Selected-page spinner clamps by selection and identifies actual source page four");
            window.Navigator.Set(-1, true);
            await window.LastRender;
            window.BeforeZoom.Set(30);
            window.AfterZoom.Set(0.001);
            // The check expects zoom requests of 30 and 0.001 to be limited to 8 and 0.25
            // respectively, each preview on its own.
            Check(window.DisplayedPage == 2 && window.BeforeZoom.Factor == 8 && window.AfterZoom.Factor == 0.25, "Both previews support independently bounded zoom and backward page navigation");
            window.BeforeZoom.Set(1);
            window.AfterZoom.Set(1);
            window.ReviewAcknowledgement.IsChecked = true;
            // Starting from a custom width of 210, the check expects 211 after one ClickNumericUp on
            // the width field, with the candidate and acknowledgement cleared.
            ClickNumericUp(window.WidthInput);
            Check(NearlyEqual(window.OptionsForCheck().WidthMm.Value, 211) && window.Prepared == null && !window.ApplyButton.IsEnabled && window.ReviewAcknowledgement.IsChecked == false, "Mouse spin control increases custom width and invalidates the previous candidate");
            // A non-finite width must fail inspection with a message mentioning "finite" and leave
            // the job hash unchanged.
            window.WidthInput.Text = "NaN";
            await window.InspectAsync();
            Check(window.Failure != null && window.Status.Contains("finite") && RequireJob().Sha256 == originalJob.Sha256, "Nonfinite custom input has an actionable error and leaves the job unchanged");
            window.SetOptionsForCheck(new StandardisationOptions("all", StandardOrientation.Portrait, StandardRotationDirection.Clockwise, StandardPageSize.Custom, StandardArtworkFit.Proportional, 297, 210, 0.1, 1));
            await window.InspectAsync();
            // Portrait orientation with a 297-wide by 210-high custom size contradicts itself, so
            // the review is held and offers a swap of width and height.
            Check(window.Review?.CanApply == false && window.Details.Contains("Swap width and height", StringComparison.OrdinalIgnoreCase) && !window.ApplyButton.IsEnabled, "Contradictory portrait/custom dimensions are held with an explicit swap remedy");
            await window.PrepareAsync();
            Check(window.Prepared == null && window.Status.Contains("held"), "Held geometry never builds or applies a partial candidate");
            window.SetOptionsForCheck(new StandardisationOptions("all", StandardOrientation.Portrait, StandardRotationDirection.Clockwise, StandardPageSize.Custom, StandardArtworkFit.Stretch, 210, 297, 0.1, 1));
            await window.InspectAsync();
            await window.PrepareAsync();
            // Stretch scales page 1 (100×150) to fill 210×297 separately on each axis: 210/100 =
            // 2.1 and 297/150 = 1.98.
            Check(window.HasPreviews && NearlyEqual(window.Review.Pages[0].ScaleX, 2.1) && NearlyEqual(window.Review.Pages[0].ScaleY, 1.98) && window.Review.Pages[0].Notes.Any(n => n.Contains("distorts")), "Stretch shows unequal real width/height scales and an explicit distortion warning");
            Check(window.BeforeSize.Contains("100 × 150") && window.AfterSize.Contains("210 × 297") && window.AfterSize.Contains("210%") && window.AfterSize.Contains("198%"), "Actual resized preview captions expose target paper and both different scale percentages");
            window.SetOptionsForCheck(new StandardisationOptions("all", StandardOrientation.Keep, StandardRotationDirection.Clockwise, StandardPageSize.Keep, StandardArtworkFit.Proportional, null, null, 0.1, 1));
            await window.InspectAsync();
            await window.PrepareAsync();
            Check(!window.DirectionVisible && !window.CustomVisible && !window.ArtworkVisible, "Keep orientation and paper hide all irrelevant rotation, dimensions and artwork controls");
            // With orientation and paper both kept, nothing changes. The prepared document hash
            // equals the original, and Apply stays disabled.
            Check(window.Review?.ChangedPages == 0 && window.Prepared?.Document.Sha256 == originalJob.Sha256 && !window.ApplyButton.IsEnabled, "Unchanged Keep/Keep result is an exact-source no-op with Apply held");
            window.ReviewAcknowledgement.IsChecked = true;
            // Even with the acknowledgement ticked, applying a no-op is expected to be refused so
            // that no empty Undo step is added.
            await Expect(() => window.ApplyAsync(), "No-op Apply cannot add an Undo revision");
            Check(history.UndoCount == undoAtOpen && RequireJob().Sha256 == originalJob.Sha256, "All inspections and previews leave the working history untouched");

            // Index 0 is Beginner. RunAsync is awaited after each level change before the dialog
            // is used again.
            ExperienceInput.SelectedIndex = 0;
            await RunAsync();
            // A 600×800 target is outside the 50–450 mm range the Beginner level is expected to
            // allow.
            window.SetOptionsForCheck(new StandardisationOptions("all", StandardOrientation.Portrait, StandardRotationDirection.Clockwise, StandardPageSize.Custom, StandardArtworkFit.Proportional, 600, 800, 0.1, 1));
            await window.InspectAsync();
            Check(window.Review != null && window.Status.Contains("50–450") && window.Details.Contains("Standard") && !window.ApplyButton.IsEnabled, "Beginner inspection keeps the target visible and explains the 50–450 mm hold and Standard remedy");
            await window.PrepareAsync();
            Check(window.Prepared == null && window.Status.Contains("50–450") && RequireJob().Sha256 == originalJob.Sha256, "Beginner cannot prepare an oversized target through the direct action");
            ExperienceInput.SelectedIndex = 2;
            await RunAsync();
            await window.InspectAsync();
            await window.PrepareAsync();
            Check(window.Prepared != null && window.HasPreviews, "Standard workspace can prepare the same explicitly reviewed larger target");
            // The candidate was prepared under Standard. Returning to Beginner before Apply must
            // cause the size limit to be checked again at Apply time.
            ExperienceInput.SelectedIndex = 0;
            await RunAsync();
            window.ReviewAcknowledgement.IsChecked = true;
            await Expect(() => window.ApplyAsync(), "Switching back to Beginner before Apply rechecks the size policy");
            ExperienceInput.SelectedIndex = 2;
            await RunAsync();
            window.SetOptionsForCheck(new StandardisationOptions("all", StandardOrientation.Portrait, StandardRotationDirection.Clockwise, StandardPageSize.Custom, StandardArtworkFit.Proportional, 210, 297, 0.1, 1));
            await window.InspectAsync();
            await window.PrepareAsync();

            // Commits a one-page rotation as a separate reviewed change, so the current source no
            // longer matches the source the prepared candidate was built from.
            var stale = DocumentTools.Apply(RequireJob(), new ToolRequest("rotate", "1", 90, 0, 0, 0, "", "", 0));
            await AcceptReviewedDocumentAsync(RequireJob(), stale, "Generated stale-review fixture", [new ToolRequest("rotate", "1", 90, 0, 0, 0, "", "", 0)], false, null);
            window.ReviewAcknowledgement.IsChecked = true;
            await Expect(() => window.ApplyAsync(), "Changing the current source rejects an older standardisation candidate");
            // Undoing that fixture restores the original job before a fresh inspection and
            // preparation.
            await RestoreAsync(history.Undo(committed));
            await window.InspectAsync();
            await window.PrepareAsync();
            window.UpdateLayout();
            await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(evidence, "96-standardise-pages.png"));
            // The candidate hash is recorded before Apply so the committed job can be matched
            // against the exact bytes that were previewed.
            var candidateHash = window.Prepared!.Document.Sha256;
            var undoBase = history.UndoCount;
            window.ReviewAcknowledgement.IsChecked = true;
            await window.ApplyAsync();
            Check(RequireJob().Sha256 == candidateHash && history.UndoCount == undoBase + 1, "Reviewed standardisation commits the exact candidate as one Undo step");
            // Apply must not modify the sample file on disk. A second Apply must also be
            // unavailable once the candidate is committed.
            Check(File.ReadAllBytes(mixedPath).SequenceEqual(originalJob.SourceBytes()) && !window.ApplyButton.IsEnabled, "Original file bytes remain exact and duplicate Apply is unavailable");
            File.WriteAllBytes(Path.Combine(evidence, "standardise-ui-applied.pdf"), RequireJob().SourceBytes());
            Check(commands.Last().Kind == "standardise", "One complete standardisation recipe is recorded with the document change");
            // Undo, Redo and a final Undo must switch between the exact original and candidate
            // bytes, leaving the original current.
            await RestoreAsync(history.Undo(committed));
            Check(RequireJob().Sha256 == originalJob.Sha256, "One Undo restores exact original mixed page bytes");
            await RestoreAsync(history.Redo(committed));
            Check(RequireJob().Sha256 == candidateHash, "One Redo restores the exact standardised candidate bytes");
            await RestoreAsync(history.Undo(committed));
            // A 1×1 imposition with Shrink is set up so the following oversized 600×800 pages
            // leave the imposition result imposed as null.
            ApplySettings(ReadSettings() with { Rows = 1, Columns = 1, Scaling = Scaling.Shrink });
            await RefreshPreviewAsync();
            window.SetOptionsForCheck(new StandardisationOptions("all", StandardOrientation.Portrait, StandardRotationDirection.Clockwise, StandardPageSize.Custom, StandardArtworkFit.Proportional, 600, 800, 0.1, 1));
            await window.InspectAsync();
            await window.PrepareAsync();
            var oversizedHash = window.Prepared!.Document.Sha256;
            var oversizedUndo = history.UndoCount;
            window.ReviewAcknowledgement.IsChecked = true;
            await window.ApplyAsync();
            Check(RequireJob().Sha256 == oversizedHash && imposed == null && history.UndoCount == oversizedUndo + 1, "A reviewed larger page is accepted once even when the previous imposition no longer fits");
            // Main-window Undo and Redo are driven through their click handlers, toggling between
            // the original with a valid imposition and the oversized document without one.
            UndoClick(this, new RoutedEventArgs());
            await RunAsync();
            Check(RequireJob().Sha256 == originalJob.Sha256 && imposed != null, "Main Undo restores the previous document from a committed invalid layout");
            RedoClick(this, new RoutedEventArgs());
            await RunAsync();
            Check(RequireJob().Sha256 == oversizedHash && imposed == null, "Main Redo restores the same oversized document with its truthful layout hold");
            UndoClick(this, new RoutedEventArgs());
            await RunAsync();

            // Entering an invalid margin value creates an unsaved draft. Undo is expected to
            // restore the field text without consuming a document revision, so the Undo count
            // stays the same.
            var invalidOriginal = LeftInput.Text;
            var invalidUndo = history.UndoCount;
            LeftInput.Text = "not a number";
            await RefreshPreviewAsync();
            UndoClick(this, new RoutedEventArgs());
            await RunAsync();
            Check(LeftInput.Text == invalidOriginal && RequireJob().Sha256 == originalJob.Sha256 && history.UndoCount == invalidUndo, "Undo still resets an invalid numeric draft without discarding an additional document revision");

            await CloseAndDrainAsync(window);
            // A fresh dialog is closed while its inspection is still running. Awaiting that
            // inspection afterwards proves it finishes without changing the job.
            var closing = CreateStandardisePagesWindow();
            opened.Add(closing);
            closing.Show();
            var inspection = closing.InspectAsync();
            closing.Close();
            await inspection;
            await CloseAndDrainAsync(closing);
            Check(!closing.IsVisible && RequireJob().Sha256 == originalJob.Sha256, "Closing during inspection cancels and drains without applying any document change");
            Check(opened.All(w => !w.IsVisible), "Every standardisation window closes after actual PDF rendering drains");
            // Reached only if every step passed, so failed is written as 0.
            File.WriteAllText(resultPath, JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            // Records the checks reached and the exception text before rethrowing, so a failed run
            // still leaves a summary.
            File.WriteAllText(resultPath, JsonSerializer.Serialize(new { passed = checks.Count, failed = 1, checks, error = ex.ToString() }, new JsonSerializerOptions { WriteIndented = true }));
            throw;
        }
        finally
        {
            // Closes and drains any dialog still visible on either outcome, so no window or render
            // outlives the run.
            foreach (var window in opened.Where(w => w.IsVisible)) await CloseAndDrainAsync(window);
        }
    }
}
