/*
 * Adds the draw-page dialog to the main window: it can be created, opened from a document viewer,
 * and run through a scripted end-to-end check. CreateDrawPageWindow connects the dialog to the
 * current job, to a commit callback and to image export. The commit callback enforces beginner
 * page-size limits and records one reusable tool request. OpenDrawPageForDocumentView refuses
 * while the viewer is busy or showing placed pages, then shows the dialog modally.
 * VerifyDrawPageUiAsync builds a four-page PDF with mixed page sizes, loads it and drives drawing,
 * inspection, preparation, apply, undo and redo through the dialog's check hooks. It saves
 * screenshots and writes a JSON report; each step depends on the job and history state left by the
 * one before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RenraVik.Core;
using RenraVik.Pdf;
using WinWindow = global::System.Windows.Window;

namespace RenraVik.App;

public partial class MainWindow
{
    /// <summary>
    /// Chooses the starting page as the explicit page if given, otherwise the page-list selection
    /// converted to one-based, with a floor of 1. For example, SelectedIndex 2 opens page 3, and no
    /// selection (-1) gives Max(1, 0), so page 1.
    /// </summary>
    internal DrawPageWindow CreateDrawPageWindow(WinWindow? owner = null, int? initialPage = null)
    {
        // Commit callback handed to the dialog. It receives the job the candidate was built from,
        // the candidate itself and its review, and turns them into one recorded history step
        // labelled as a draw-page operation.
        async Task ApplyAsync(
            PdfJob original,
            PdfJob result,
            DrawPagePrepared prepared)
        {
            // Runs before anything is committed, so a beginner-size rejection leaves the job and
            // history untouched. The limit is judged on each reviewed page's output size, which
            // includes bleed, not on the drawn trim alone.
            if (Beginner
                && prepared.Review.Pages.Any(page => !RenraVik.Core.PaperPolicy
                    .BeginnerSize(page.OutputWidthMm, page.OutputHeightMm)))
                throw new LayoutException(
                    "Beginner page sizes are 50–450 mm. Switch to Standard for larger/custom pages.");
            // Records a single ToolRequest rebuilt from the reviewed options, so the reusable
            // sequence repeats exactly what was reviewed.
            await AcceptReviewedDocumentAsync(
                original,
                result,
                "Draw new source page + bleed",
                [DrawPage.ToToolRequest(prepared.Review.Options)],
                true);
        }

        // RequireJob is passed as a delegate rather than a job value, so the dialog reads
        // whichever job is current each time it asks. The stale-candidate check further down
        // depends on this.
        var window = new DrawPageWindow(
            this,
            RequireJob,
            ApplyAsync,
            initialPage ?? Math.Max(1, PageList.SelectedIndex + 1),
            ExportDrawPageImageAsync) { Owner = owner ?? this };
        // The window is returned unshown; callers choose between ShowDialog and Show.
        return window;
    }

    internal void OpenDrawPageForDocumentView(
        WinWindow owner,
        int page,
        bool sourceView)
    {
        try
        {
            // Refuses to open while another job operation is running, so the dialog never captures
            // a source that is about to change.
            if (DocumentViewBusy)
                throw new RenraVik.Core.LayoutException(
                    "Wait for the current job operation.");
            // The dialog edits source pages, so it opens only from the source view and never from
            // the placed-copy view.
            if (!sourceView)
                throw new RenraVik.Core.LayoutException(
                    "Draw new page changes source pages and updates their placed copies. Switch this "
                    + "viewer to Source pages first.");
            // ShowDialog blocks until the dialog closes, so this method returns only after any
            // apply has finished.
            CreateDrawPageWindow(owner, page).ShowDialog();
        }
        catch (Exception exception)
        {
            // Every failure, including the guard exceptions above, is shown as a message and not
            // rethrown to the viewer.
            Error(exception.Message);
        }
    }

    // Real-window, disposable-copy regression for the whole modal. A windowing,
    // captured-source, exact-review, apply or history failure fails the gate.
    internal async Task VerifyDrawPageUiAsync(
        string fixture,
        string evidence)
    {
        // The evidence folder receives the generated source PDF, the screenshots, the saved
        // preset, the applied PDF and the JSON report.
        Directory.CreateDirectory(evidence);
        var checks = new List<string>();
        void Check(bool ok, string name) => checks.Check(ok, name);
        async Task ExpectReject(Func<Task> action, string name) { await MainWindow.ExpectReject(action, name); checks.Add(name); }
        var windows = new List<DrawPageWindow>();
        var report = Path.Combine(evidence, "draw-page-ui-results.json");
        // The fixture is generated fresh on every run, so later checks can compare the file on
        // disk byte for byte with the loaded job.
        var path = Path.Combine(evidence, "draw-page-ui-source.pdf");
        using (var source = new PdfSharp.Pdf.PdfDocument())
        {
            // Width, height and page number in millimetres. The pages are portrait, landscape, 210
            // × 297 and a small 120 × 150 page; that last one cannot contain the 148 × 210 trim
            // drawn later at 20, 20, which the all-pages checks rely on.
            var sizes = new[]
            { (200d, 280d, 1), (280d, 200d, 2), (210d, 297d, 3), (120d, 150d, 4) };
            foreach (var (width, height, number) in sizes)
            {
                var page = source.AddPage();
                page.Width = PdfSharp.Drawing.XUnit.FromMillimeter(width);
                page.Height = PdfSharp.Drawing.XUnit.FromMillimeter(height);
                // Builds a Helvetica Type1 font resource named /F so the text operators in the
                // content stream resolve. The later check that the candidate keeps font resources
                // depends on this.
                var font = new PdfSharp.Pdf.PdfDictionary(source);
                font.Elements.SetName("/Type", "/Font");
                font.Elements.SetName("/Subtype", "/Type1");
                font.Elements.SetName("/BaseFont", "/Helvetica");
                var fonts = new PdfSharp.Pdf.PdfDictionary(source);
                fonts.Elements["/F"] = font;
                var resources = new PdfSharp.Pdf.PdfDictionary(source);
                resources.Elements["/Font"] = fonts;
                page.Elements["/Resources"] = resources;
                // Converts millimetres to PDF points with 72/25.4, so 200 mm becomes about 566.93
                // pt. Invariant formatting keeps a dot as the decimal separator in every culture,
                // which the content-stream syntax needs. The stream fills the page background,
                // paints two coloured blocks, writes the page label and size, and strokes an
                // outline.
                var command = FormattableString.Invariant(
                    $"0.94 0.93 0.84 rg 0 0 {width * 72d / 25.4} {height * 72d / 25.4} re f 0.07 0.29 0.38 rg 20 20 90 380 re f 0.86 0.31 0.12 rg 140 180 115 180 re f 0 g BT /F 24 Tf 140 410 Td (PAGE {number}) Tj 0 -36 Td /F 14 Tf ({width} x {height} mm) Tj ET 0.1 0.2 0.4 RG 2 w 30 35 260 380 re S");
                page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(command));
            }
            // Saved before loading, and this path later serves as the protected source that preset
            // saving must refuse to overwrite.
            source.Save(path);
        }
        DrawPageWindow window;
        try
        {
            // Resets the experience selection and the layout settings to defaults, so results do
            // not depend on a previous session. Index 2 is restored after the beginner-limit
            // check.
            ExperienceInput.SelectedIndex = 2; ApplySettings(new LayoutSettings());
            await LoadPdfAsync(path);
            var original = RequireJob();
            // Baseline undo depth; opening the dialog must not change it.
            var undo = history.UndoCount;
            window = CreateDrawPageWindow();
            // Ready is awaited before inspecting the canvas, so the checks see the rendered first
            // source page.
            windows.Add(window); window.Show(); await window.Ready;
            Check(ReferenceEquals(window.Background, System.Windows.Media.Brushes.White)
                && ReferenceEquals(((System.Windows.Controls.DockPanel)window.Content).Background,
                System.Windows.Media.Brushes.White),
                "Draw page has an opaque native window and root");
            Check(window.DisplayedPage == 1 && window.BeforeSize.Contains("200 × 280")
                && window.DrawingCanvas.Children.Count >= 19,
                "Opening renders the captured full source and two independently coloured boundaries");
            Check(window.OptionsForCheck().Pages == "1"
                && !window.ApplyButton.IsEnabled
                && history.UndoCount == undo && RequireJob().Sha256 == original.Sha256,
                "Opening targets the current source page without changing the job or history");
            Check(window.BeginPointer(new(20, 20)),
                "Drawing begins on the actual source preview");
            window.EndPointer(new(168, 230)); // drag 148 × 210 trim with defaults
            // Preview coordinates are in millimetres, so the drag from 20, 20 to 168, 230 gives a
            // trim of 168 − 20 = 148 by 230 − 20 = 210.
            var drawn = window.OptionsForCheck();
            Check(Near(drawn.XMm, 20) && Near(drawn.YMm, 20)
                && Near(drawn.WidthMm, 148) && Near(drawn.HeightMm, 210),
                "Drawing from physical coordinates creates the requested A5 finished trim");
            // With 3 mm of bleed on each side, the outer page is 148 + 6 = 154 by 210 + 6 = 216.
            Check(window.Dimensions.Contains("154 × 216") && Near(drawn.BleedLeftMm, 3),
                "The separate default 3 mm bleed gives a 154 by 216 mm outer page");
            window.SetGestureForCheck(2);
            Check(window.BeginPointer(new(17, 17)),
                "The orange outer corner can be selected independently");
            window.EndPointer(new(15, 14)); // 2 mm left and 3 mm top
            var grown = window.OptionsForCheck();
            // Moving the bleed corner from 17, 17 to 15, 14 adds 2 mm to the left bleed (3 → 5)
            // and 3 mm to the top bleed (3 → 6); the trim origin and width stay as they were.
            Check(Near(grown.BleedLeftMm, 5) && Near(grown.BleedTopMm, 6)
                && Near(grown.WidthMm, 148) && Near(grown.XMm, 20),
                "Dragging the bleed corner changes only its edge allowances, preserving the trim");
            window.SetGestureForCheck(1);
            Check(window.BeginPointer(new(85, 90)),
                "The trim body supports an explicit move gesture");
            window.EndPointer(new(90, 97)); // 5 mm right and 7 mm down
            // The move adds 5 and 7 to the trim origin, so 20 → 25 and 20 → 27; the left bleed
            // stays at 5.
            Check(Near(window.OptionsForCheck().XMm, 25) && Near(window.OptionsForCheck().YMm, 27)
                && Near(window.OptionsForCheck().BleedLeftMm, 5),
                "Moving trim retains its size and bleed allowances");
            // Resets to a known A5 trim with 3 mm bleed on page 1 before the settings screenshot
            // and the first inspection.
            window.SetOptionsForCheck(new DrawPageOptions(
                "1", 20, 20, 148, 210, 3, 3, 3, 3,
                DrawPagePlacement.TopLeft, DrawPageMissingPolicy.TransparentFillOpaqueBleed));
            window.UpdateLayout();
            await CaptureWorkshopAsync(
                (System.Windows.FrameworkElement)window.Content,
                Path.Combine(evidence, "99-draw-page-settings.png"));
            // Not awaited yet, so the next check can see the controls disabled while inspection is
            // still running.
            var scope = window.InspectAsync();
            Check(!window.Navigator.IsEnabled && !window.DrawingCanvas.IsEnabled,
                "Controls and drawing are held during captured-source inspection");
            await scope;
            Check(window.Failure is null && window.Review?.CanApply == true
                && window.ReviewRowCount == 1, "A5 plus bleed inside the first source has one supported review row");
            await window.PrepareAsync();
            Check(window.Failure is null && window.HasPreviews && window.Prepared is not null
                && !window.ApplyButton.IsEnabled,
                "Preparation renders both actual PDFs and still requires review acknowledgement");
            Check(window.AfterSize.Contains("154 × 216") && window.AfterSize.Contains("100%")
                && window.Prepared.Document.FontResources > 0 && window.Prepared.Document.ImageResources == 0,
                "Candidate caption reports trim plus bleed and the candidate retains vector text rather than rasterising the fixture");
            window.ReviewAcknowledgement.IsChecked = true;
            // The check expects the left bleed to move from 3 to 3.5. Any edit must clear the
            // review, the candidate and the acknowledgement, so an edited plan can never be
            // applied.
            Plus(window.LeftInput);
            Check(Near(window.OptionsForCheck().BleedLeftMm, 3.5) && window.Prepared is null
                && window.Review is null && !window.ApplyButton.IsEnabled
                && window.ReviewAcknowledgement.IsChecked == false,
                "Numeric bleed spin invalidates the plan, exact candidate and prior acknowledgement");

            // A mistyped draft cannot leave a stale review or candidate in play.
            window.WidthInput.Text = "NaN";
            await window.InspectAsync();
            Check(window.Failure is not null && window.Status.Contains("finite")
                && RequireJob().Sha256 == original.Sha256,
                "Invalid nonfinite numeric drafts produce a useful error and leave the job intact");
            // 1e300 is finite, so it passes the finiteness check and has to be stopped by geometry
            // validation instead.
            window.WidthInput.Text = "1e300"; window.XInput.Text = "1e300";
            await window.InspectAsync();
            Check(window.Failure is not null && !window.ApplyButton.IsEnabled
                && RequireJob().Sha256 == original.Sha256,
                "Extreme finite numeric drafts never overflow native canvas layout and are held by geometry validation");

            // Scope "all" uses the same trim on all four pages; page 4 at 120 × 150 cannot supply
            // it, so the whole operation is held.
            window.SetOptionsForCheck(new DrawPageOptions("all", 20, 20, 148, 210, 3, 3, 3, 3,
                DrawPagePlacement.TopLeft, DrawPageMissingPolicy.TransparentFillOpaqueBleed));
            await window.InspectAsync();
            Check(window.Review?.CanApply == false && window.ReviewRowCount == 4
                && window.Review.Pages[3].HasMissingSourceExtent
                && window.Details.Contains("No partial"),
                "Mixed-size inspection exposes out-of-bounds pages and holds the whole operation");
            await window.PrepareAsync();
            Check(window.Prepared is null && window.Status.Contains("held"),
                "Missing source cannot silently create a partial candidate");
            // The blank-extension policy accepts the missing area, so preparation goes ahead while
            // the review still flags page 4.
            window.SetOptionsForCheck(new DrawPageOptions("all", 20, 20, 148, 210, 3, 3, 3, 3,
                DrawPagePlacement.TopLeft, DrawPageMissingPolicy.BlankExtension));
            await window.InspectAsync();
            await window.PrepareAsync();
            Check(window.Prepared is not null && window.Review.Pages[3].HasMissingSourceExtent
                && window.HasPreviews,
                "An explicit blank-extension choice can prepare its actual blank result with retained missing-source evidence");
            window.Navigator.Set(4, true);
            await window.LastRender; window.UpdateLayout();
            await CaptureWorkshopAsync((System.Windows.FrameworkElement)window.Content, Path.Combine(evidence, "101-draw-page-missing-source.png"));
            Check(window.DisplayedPage == 4 && window.BeforeSize.Contains("120 × 150")
                && window.AfterSize.Contains("154 × 216"),
                "Preview navigation identifies the smaller source and the actual enlarged outer page");
            // Centred placement gives each page its own offsets. Page 1 gets (200 − 80) / 2 = 60;
            // page 4 gets (120 − 80) / 2 = 20 and (150 − 100) / 2 = 25. The 3 mm bleed then fits
            // inside every page.
            var compact = new DrawPageOptions("all", 0, 0, 80, 100, 3, 3, 3, 3,
                DrawPagePlacement.Centred, DrawPageMissingPolicy.TransparentFillOpaqueBleed);
            window.SetOptionsForCheck(compact);
            await window.InspectAsync();
            Check(window.Review.Pages.All(p => !p.HasMissingSourceExtent)
                && Near(window.Review.Pages[0].XMm, 60)
                && Near(window.Review.Pages[3].XMm, 20)
                && Near(window.Review.Pages[3].YMm, 25),
                "Centred placement keeps physical trim size and computes separate mixed-page offsets");
            // The navigator is still on page 4, so top-left keeps that page's centred rectangle at
            // 20, 25.
            window.SetPlacementForCheck((int)DrawPagePlacement.TopLeft);
            Check(Near(window.OptionsForCheck().XMm, 20)
                && Near(window.OptionsForCheck().YMm, 25)
                && window.PlacementNote.Contains("top-left"),
                "Changing to top-left preserves the current drawn rectangle and explains its new reuse rule");
            window.SetOptionsForCheck(compact with { Pages = "odd" });
            await window.InspectAsync();
            Check(window.Review.Pages.Select(p => p.Page).SequenceEqual([1, 3]),
                "Odd scope selects source pages one and three");
            window.SetOptionsForCheck(compact with { Pages = "even" });
            await window.InspectAsync();
            Check(window.Review.Pages.Select(p => p.Page).SequenceEqual([2, 4]),
                "Even scope selects source pages two and four");
            window.SetOptionsForCheck(compact with { Pages = "1-2,4" });
            await window.InspectAsync();
            Check(window.Review.Pages.Select(p => p.Page).SequenceEqual([1, 2, 4]),
                "Multiple-range selection is retained in document order");
            // Current-page scope follows the navigator, so moving to page 3 and inspecting again
            // narrows the review to that page.
            window.SetScopeForCheck(DrawPageScope.CurrentPage);
            window.Navigator.Set(3, true); await window.LastRender;
            await window.InspectAsync();
            Check(window.Review.Pages.Count == 1 && window.Review.Pages[0].Page == 3,
                "This-page scope follows the actual source navigator and requires a new inspection");

            var presetPath = Path.Combine(evidence, "a5.drawpage.json");
            // The preset is saved first. Trying to save over the fixture PDF must throw, and
            // Task.Run lets the assertion await that synchronous failure.
            window.SetOptionsForCheck(compact); window.SaveSettings(presetPath);
            await ExpectReject(
                () => Task.Run(() => window.SaveSettings(path)),
                "Saving reusable settings cannot overwrite a protected source file");
            window.SetOptionsForCheck(compact with { WidthMm = 95, Pages = "2" });
            window.LoadSettings(presetPath);
            // Record equality with compact shows that loading the preset restored every option,
            // undoing the width and page changes made just before.
            Check(window.OptionsForCheck() == compact && window.Prepared is null
                && !window.ApplyButton.IsEnabled,
                "Reusable settings round-trip every option while discarding source-specific candidate and approval");

            // Index 0 selects beginner mode. A 30 × 40 trim with 3 mm bleed gives a 36 × 46 outer
            // page, which is below 50 mm, so apply stays unavailable.
            ExperienceInput.SelectedIndex = 0; await RunAsync();
            window.SetOptionsForCheck(compact with { WidthMm = 30, HeightMm = 40 });
            await window.InspectAsync();
            Check(window.Review is not null && window.Status.Contains("50–450")
                && !window.ApplyButton.IsEnabled,
                "Beginner limits are explained against the outer page dimensions");
            ExperienceInput.SelectedIndex = 2; await RunAsync();

            // Prepares a candidate first; the rotation then changes the working job underneath it,
            // so applying the older candidate must be rejected.
            window.SetOptionsForCheck(compact); await window.InspectAsync();
            await window.PrepareAsync();
            var changed = DocumentTools.Apply(
                RequireJob(),
                new("rotate", "1", 90, 0, 0, 0, "", "", 0));
            await AcceptReviewedDocumentAsync(
                RequireJob(), changed, "Generated draw-page stale fixture",
                [new ToolRequest("rotate", "1", 90, 0, 0, 0, "", "", 0)]);
            window.ReviewAcknowledgement.IsChecked = true;
            await ExpectReject(window.ApplyAsync, "A changed working source rejects the older exact candidate");

            // Rebind to the previous source, complete the coherent modal and commit.
            await RestoreAsync(history.Undo(committed));
            // After restoring, inspection and preparation run again, because the candidate must be
            // built from the job that is current when it is applied.
            await window.InspectAsync(); await window.PrepareAsync();
            window.UpdateLayout();
            await CaptureWorkshopAsync(
                (System.Windows.FrameworkElement)window.Content,
                Path.Combine(evidence, "100-draw-page-review.png"));
            // The candidate hash is captured so it can be compared after apply and again after
            // redo.
            var candidate = window.Prepared!.Document.Sha256;
            var before = history.UndoCount;
            window.ReviewAcknowledgement.IsChecked = true;
            await window.ApplyAsync();
            Check(RequireJob().Sha256 == candidate && history.UndoCount == before + 1,
                "Apply commits the exact reviewed candidate as a single shared Undo step");
            // The loaded source file on disk must match the original job bytes exactly after
            // apply.
            Check(File.ReadAllBytes(path).SequenceEqual(original.SourceBytes())
                && !window.ApplyButton.IsEnabled,
                "Original source bytes remain intact and duplicate Apply is unavailable");
            Check(!window.DrawingCanvas.IsEnabled
                && !window.BeginPointer(new(20, 20)) && window.HasPreviews,
                "After Apply the reviewed comparison remains visible and drawing on the previous source is held until a fresh inspection");
            Check(commands![^1].Kind == DrawPage.ToToolRequest(compact).Kind,
                "The complete supported draw-page operation is recorded in the reusable sequence");
            // Keeps the applied PDF as evidence before undo and redo change the job.
            File.WriteAllBytes(
                Path.Combine(evidence, "draw-page-ui-applied.pdf"),
                RequireJob().SourceBytes());

            // Undo, redo, undo leaves the job at the original bytes for the cancellation check
            // that follows.
            await RestoreAsync(history.Undo(committed));
            Check(RequireJob().Sha256 == original.Sha256,
                "One Undo restores the exact pre-draw source bytes");
            await RestoreAsync(history.Redo(committed));
            Check(RequireJob().Sha256 == candidate,
                "One Redo restores the exact candidate bytes");
            await RestoreAsync(history.Undo(committed));
            await CloseWhenAvailableAsync(window);

            // Start native work, then close before completion.
            var cancelling = CreateDrawPageWindow();
            // Close is called immediately after Show, before Ready completes, so the window closes
            // while its first render is still running.
            windows.Add(cancelling); cancelling.Show(); cancelling.Close(); await cancelling.Ready;
            await CloseWhenAvailableAsync(cancelling);
            Check(!cancelling.IsVisible && RequireJob().Sha256 == original.Sha256,
                "Closing while initial native PDF rendering runs drains safely without a job change");
            Check(windows.All(w => !w.IsVisible),
                "All draw-page windows close after native work drains");
            // Reached only when no step threw, so the report records zero failures.
            File.WriteAllText(report, JsonSerializer.Serialize(
                new { passed = checks.Count, failed = 0, checks },
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception exception)
        {
            // Writes the checks completed so far together with the exception text, then rethrows
            // so the caller still sees the failure.
            File.WriteAllText(report, JsonSerializer.Serialize(new
            {
                passed = checks.Count,
                failed = 1,
                checks,
                error = exception.ToString()
            }, new JsonSerializerOptions { WriteIndented = true }));
            throw;
        }
        finally
        {
            // Closes any window still open after a failure, so no dialog outlives the run.
            foreach (var openedWindow in windows.Where(w => w.IsVisible))
                await CloseWhenAvailableAsync(openedWindow);
        }
    }
}
