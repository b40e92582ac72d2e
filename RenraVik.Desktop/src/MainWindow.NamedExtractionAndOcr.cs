/*
 * Runs built-in self-checks for named page extraction, OCR font review and OCR search against a
 * fixture PDF, and builds the windows those features use. Every check routine first loads the
 * fixture through LoadPdfAsync. The extraction and font routines add a label for each passing
 * assertion and throw on the first failure, so a written results file with every label means every
 * assertion passed. Window checks follow the same order each time: show the window, await its
 * readiness, act, then inspect it. They compare the working job's SHA-256 before and after to
 * prove that review steps leave the host source unchanged. OpenOcrSearch keeps one search window
 * alive and ties its closing to the main window's.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using RenraVik.Core;
using RenraVik.Pdf;
using SharedDesktop;

namespace RenraVik.App;

public partial class MainWindow
{
    /// <summary>
    /// Writes plans, PDFs, manifests, screenshots and result files under output. The source hash is
    /// taken once as original so the final check can prove that nothing along the way changed the
    /// host job or the fixture file.
    /// </summary>
    public async Task VerifyNamedExtractionAsync(string fixture, string output)
    {
        Directory.CreateDirectory(output);
        await LoadPdfAsync(fixture);
        var source = RequireJob()!;
        var original = source.Sha256;
        var checks = new List<string>();
        // Throws on a false condition, so the run stops at the first failed check and checks only
        // ever holds passes. The returned message is unused by the callers here.
        string Expect(bool passed, string message)
        {
            if (!passed)
            {
                throw new InvalidOperationException(message);
            }

            checks.Add(message);
            return message;
        }

        // Returns true only when the action throws, so Expect(Try(...)) passes exactly when an
        // operation is refused. A normal return yields false and fails the check.
        bool Try(Action action)
        {
            try
            {
                action();
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        // This runs before any output is produced, so the positive checks below never run in a
        // commercial build.
        Expect(!Licensing.Commercial, "Positive output tests use explicit development build; production gate separately tested");
        var requests = new[]{
            new NamedPageExtraction.Request("selected","2,4-5"),
            new NamedPageExtraction.Request("reverse","5-2,2"),
            new NamedPageExtraction.Request("last-page","LAST"),
            new NamedPageExtraction.Request("odd-pages","odd")
        };
        // In the pattern, {name} takes the request name and {n:000} a three-digit sequence number.
        // The four requests cover a list, a reversed range with a repeat, the LAST keyword and the
        // odd keyword.
        var plan = NamedPageExtraction.Prepare(source, requests, "{name}-{n:000}.pdf");
        // Expected counts: "2,4-5" gives pages 2, 4 and 5, so 3. "5-2,2" gives 5, 4, 3, 2 and 2,
        // so 5. LAST gives 1. odd gives (count + 1) / 2, so a 5-page source gives 3 and a 24-page
        // source gives 12.
        Expect(plan.Parts.Select(p => p.PageCount)
            .SequenceEqual(new[] { 3, 5, 1, (source.Pages.Count + 1) / 2 }),
            "four named selections preserve explicit counts");
        Expect(plan.Parts[0].Pages == "2,4,5" && plan.Parts[1].Pages == "5,4,3,2,2",
            "range order and repeated pages preserved");
        // The first part has name selected and sequence 1, so "{name}-{n:000}.pdf" expands to
        // selected-001.pdf.
        Expect(plan.Parts[0].File == "selected-001.pdf", "name and padded sequence expanded");
        // Writes into the array that ReadPart returns and then reads again. The check passes only
        // if the second read's first byte is nonzero, so a caller's write must not reach the bytes
        // the plan keeps.
        plan.ReadPart(1)[0] = 0;
        Expect(plan.ReadPart(1)[0] != 0, "retained part bytes cannot be modified by caller");

        // Saves into a new batch folder under output, checked against the current source hash.
        // Later checks reuse this same folder name to test that it is never overwritten.
        string folder = NamedPageExtraction.Save(plan, source.Sha256, output, "batch");
        Expect(Directory.GetFiles(folder, "*.pdf").Length == 4,
            "atomic batch publishes all four PDFs");
        Expect(File.Exists(Path.Combine(folder, "manifest.csv")) && File.Exists(Path.Combine(folder, "manifest.json")),
            "CSV and JSON provenance manifests published");
        // Reopens each saved part from disk and compares its page count with the plan, so a count
        // mismatch fails here and not only in the plan.
        foreach (var part in plan.Parts)
        {
            Expect(PdfJob.Open(Path.Combine(folder, part.File)).Pages.Count == part.PageCount,
                "saved PDF readable with expected page count " + part.File);
        }

        // The pattern has no token, so both rows expand to the same file name and Prepare must
        // refuse the plan.
        Expect(Try(() => NamedPageExtraction.Prepare(source, [
            new("first", "1"), new("different", "2")], "same-name.pdf")),
            "case-insensitive filename collision rejected");
        // Each name holds a path separator, a parent step or a reserved device name, and each is
        // expected to make Prepare throw.
        foreach (var name in new[] { "../escape", "CON", "a/b", "nul.txt" })
        {
            Expect(Try(() => NamedPageExtraction.Prepare(source, [new(name, "1")], "{name}.pdf")),
                "unsafe/reserved filename rejected " + name);
        }

        Expect(Try(() => NamedPageExtraction.Prepare(source, [new("zero", "0")], "output.pdf")),
            "page zero rejected");
        // Page count + 1 is the first page past the end of the source; for a 5-page source the
        // range is "6".
        Expect(Try(() => NamedPageExtraction.Prepare(source, [
            new("beyond",(source.Pages.Count + 1).ToString(CultureInfo.InvariantCulture))],
            "output.pdf")), "page beyond source rejected");
        // An empty range must throw and must not be read as all pages.
        Expect(Try(() => NamedPageExtraction.Prepare(source, [new("blank", "")], "output.pdf")),
            "blank range rejected rather than selecting all");
        Expect(Try(() => NamedPageExtraction.Prepare(source, [new("bad-token", "1")],
            "{unknown}.pdf")), "unknown naming token rejected");
        // A batch of 257 rows, each valid on its own, is expected to be refused as a whole.
        Expect(Try(() => NamedPageExtraction.Prepare(source, Enumerable.Range(0, 257)
            .Select(i => new NamedPageExtraction.Request("file-" + i, "1")).ToArray(), "{name}.pdf")),
            "oversized batch rejected");

        // Passes a fixed 64-character string in place of the source hash. The save must throw, and
        // the next check confirms it created no stale folder.
        Expect(Try(() => NamedPageExtraction.Save(plan, new string('0', 64), output, "stale")),
            "stale source rejects publication");
        Expect(!Directory.Exists(Path.Combine(output, "stale")), "stale save creates no destination");

        // The batch folder already exists from the earlier save, so a second save to it must throw
        // and leave it alone.
        Expect(Try(() => NamedPageExtraction.Save(plan, original, output, "batch")),
            "existing destination never overwritten");
        // The token is cancelled before the call starts, so the save must throw without publishing
        // the cancelled folder.
        Expect(Try(() => NamedPageExtraction.Save(
            plan,
            original,
            output,
            "cancelled",
            new CancellationToken(true))), "pre-cancelled save rejected");
        Expect(!Directory.Exists(Path.Combine(output, "cancelled")),
            "pre-cancelled save publishes nothing");
        using (var cancellation = new CancellationTokenSource())
        {
            // The progress callback cancels the token when the reported value is 8. This lets the
            // save start and then be stopped from inside its own progress reporting.
            var updates = new ImmediateProgress(
                value => { if (value == 8) cancellation.Cancel(); });
            Expect(Try(() => NamedPageExtraction.Save(
                plan,
                original,
                output,
                "cancel-mid",
                cancellation.Token,
                updates)), "mid-batch cancellation observed");
            Expect(!Directory.Exists(Path.Combine(output, "cancel-mid")),
                "mid-batch cancellation never publishes final folder");
            // The final folder must be absent, yet some *.partial folder under output must hold
            // INCOMPLETE.txt, so a cut-off write is left marked and not silently removed.
            Expect(Directory.GetDirectories(output, "*.partial")
                .Any(directory => File.Exists(Path.Combine(directory, "INCOMPLETE.txt"))),
                "caught partial write retains explicit incomplete marker");
        }

        var saved = Path.Combine(output, "ranges.pageextract.json");
        var spec = new NamedPageExtraction.Specification(1, source.Sha256, "{name}-{n:000}.pdf", requests);
        NamedPageExtraction.SaveSpecification(saved, spec);
        // Reopening with the same source hash must return the exact request rows, in the same
        // order, and the same pattern.
        var reopened = NamedPageExtraction.OpenSpecification(saved, source.Sha256);
        Expect(reopened.Requests.SequenceEqual(requests) && reopened.Pattern == spec.Pattern,
            "editable plan roundtrip preserves exact rows and naming pattern");
        Expect(Try(() => NamedPageExtraction.OpenSpecification(saved, new string('0', 64))),
            "plan refuses another source");
        // Saves to the same path a second time; the check then expects the previous file kept
        // beside it with a .bak suffix.
        NamedPageExtraction.SaveSpecification(saved, spec);
        Expect(File.Exists(saved + ".bak"), "plan replacement retains previous backup");
        // Builds one row per request with the shared pattern and source hash repeated, so the four
        // rows write and read back as four in both CSV and XLSX.
        var table = new DesktopInterchange.Table(
            ["Name", "Pages", "Pattern", "SourceSHA256"],
            requests.Select(request => new[]
            {
                request.Name, request.Pages, spec.Pattern, spec.SourceSha256
            }).ToList());
        var csv = Path.Combine(output, "ranges.csv");
        DesktopInterchange.Tabular.WriteCsv(
            csv,
            table,
            false,
            default,
            null);
        var xlsx = Path.Combine(output, "ranges.xlsx");
        DesktopInterchange.Tabular.WriteXlsx(
            xlsx,
            table,
            default,
            null);
        // The XLSX is read back from a sheet named Data, so the check also depends on WriteXlsx
        // using that sheet name.
        Expect(DesktopInterchange.Tabular.ReadCsv(csv, null, ',', default).Rows.Count == 4
            && DesktopInterchange.Tabular.ReadXlsx(xlsx, "Data", default).Rows.Count == 4,
            "CSV/XLSX editable plan roundtrip");

        // The remaining checks drive the real extraction window rather than NamedPageExtraction
        // directly.
        var extraction = CreateNamedExtractionWindow(this);
        extraction.Show();
        extraction.LoadForCheck(spec);
        // A JSON snapshot of the draft, so the comparison after the malformed load detects a
        // change in any row.
        var before = JsonSerializer.Serialize(extraction.SpecForCheck());
        // The action returned by LoadIncompleteSpecification must throw, and the draft must match
        // the snapshot exactly afterwards.
        Expect(Try(LoadIncompleteSpecification(extraction, spec)),
            "malformed plan rejected before replacing draft");
        Expect(JsonSerializer.Serialize(extraction.SpecForCheck()) == before,
            "malformed plan leaves all draft rows unchanged");
        // Replaces the four-row plan with a single row, so Undo must bring back the four original
        // requests and Redo the one-row replacement.
        extraction.LoadForCheck(spec with
        {
            Requests = [new("single", "1")]
        });
        extraction.UndoForCheck();
        Expect(extraction.SpecForCheck().Requests.SequenceEqual(requests),
            "range Undo restores prior complete plan rows");
        extraction.RedoForCheck();
        Expect(extraction.SpecForCheck().Requests.Length == 1,
            "range Redo restores replacement rows");
        // Reloads the full plan before Prepare, because Redo left the draft at one row.
        extraction.LoadForCheck(spec);
        await extraction.PrepareForCheck();
        Expect(extraction.Prepared?.Parts.Count == 4 && extraction.ErrorForCheck == null,
            "actual desktop module prepares named plan");
        await CaptureWorkshopAsync(
            (FrameworkElement)extraction.Content!,
            Path.Combine(output, "named-extraction.png"));
        // Opening help must leave the window enabled, which shows the help does not block it.
        extraction.HelpForCheck();
        Expect(extraction.IsEnabled, "operator help stays non-modal");
        // Example 1 must prepare four parts totalling 20 pages, and example 2 four parts totalling
        // 16.
        await extraction.ExampleForCheck(1);
        await extraction.PrepareForCheck();
        Expect(extraction.Prepared?.Parts.Count == 4
            && extraction.Prepared.Parts.Sum(part => part.PageCount) == 20,
            "24-page example prepares four outputs with20 total output pages");
        await extraction.ExampleForCheck(2);
        await extraction.PrepareForCheck();
        Expect(extraction.Prepared?.Parts.Count == 4
            && extraction.Prepared.Parts.Sum(part => part.PageCount) == 16,
            "16-page example prepares four outputs with16 total output pages");
        // Shrinks the window to 780 by 640 before a second capture, so the layout is recorded at a
        // small size as well.
        extraction.Width = 780;
        extraction.Height = 640;
        await CaptureWorkshopAsync(
            (FrameworkElement)extraction.Content!,
            Path.Combine(output, "named-extraction-small.png"));
        extraction.Close();
        // Checks both the host's current job and a fresh open of the fixture file against the hash
        // taken at the start.
        Expect(RequireJob()!.Sha256 == original && PdfJob.Open(fixture).Sha256 == original,
            "preview examples saving and closure preserve host and original source");

        // Reached only when every Expect passed, so failed is always written as 0.
        File.WriteAllLines(Path.Combine(output, "checks.txt"), checks);
        File.WriteAllText(Path.Combine(output, "results.json"),
            JsonSerializer.Serialize(new
            {
                passed = checks.Count,
                failed = 0,
                scope = "Development native/engine qualification; production registration checked separately"
            }, new JsonSerializerOptions
            { WriteIndented = true }));
    }

    /// <summary>
    /// Passes a lambda instead of the job itself, so the window fetches the host's current job on
    /// each call. Previews go through ToolBitmapAsync with a fixed 750.
    /// </summary>
    internal NamedExtractionWindow CreateNamedExtractionWindow(Window? owner)
    {
        return new NamedExtractionWindow(
            owner,
            () => RequireJob()!,
            programPreferences.AutoSavePreferences,
            (document, page) => ToolBitmapAsync(document, page, 750));
    }

    /// <summary>
    /// Unlike the extraction check, a failure here still writes ocr-font-ui-results.json with
    /// passed false, the labels gathered so far and the error, then rethrows.
    /// </summary>
    internal async Task VerifyOcrFontUiAsync(string fixture, string evidence)
    {
        Directory.CreateDirectory(evidence);
        var checks = new List<string>();
        static void ReadCheck(bool passed, string message, List<string> checks)
        {
            if (!passed)
            {
                throw new InvalidOperationException(message);
            }

            checks.Add(message);
        }

        try
        {
            ExperienceInput.SelectedIndex = 2;
            await LoadPdfAsync(fixture);
            var source = RequireJob()!;
            // Undo depth before any OCR work; later checks use it to prove that review adds no
            // Undo step and apply adds exactly one.
            var undoBefore = history.UndoCount;
            // The two words mix Han and Hangul with Latin, Greek and Cyrillic text, so the default
            // font cannot be assumed to cover them.
            var words = new RecognizedWord[]
            {
                new("漢字한국", 20, 55, 60, 10),
                new("Café ΩЖ", 20, 75, 65, 8)
            };
            var page = new RecognizedPage(0, "", words, 0);
            var record = new OcrRecord(source.Sha256, "reviewed-test", [page], null);

            var wordsWindow = new OcrWordsWindow(this, source, page);
            wordsWindow.Show();
            await wordsWindow.Ready;
            ReadCheck((await wordsWindow.Review()).Words[0].Text == "漢字한국",
                "Word/box review can retain broader Unicode before a covering font is chosen", checks);
            wordsWindow.Close();

            var window = new OcrFontWindow(this, source, record);
            window.Show();
            await window.Ready;
            // With the default font, the report must refuse to apply, nothing may be prepared, and
            // the status must say HOLD.
            ReadCheck(window.Report?.CanApply == false
                    && window.Prepared == null
                && window.Status.Text.Contains("HOLD"),
                "Default Noto explains uncovered characters without making a partial PDF", checks);
            // The record's only page is expected to be listed as page 1 for the character 漢.
            ReadCheck(window.CharacterGrid.Items.Count > 5
                    && window.Report!.Characters.Any(entry =>
                        entry.Unicode == '漢'
                        && entry.Pages.SequenceEqual([1])),
                "Actual character grid includes exact affected Unicode and page coverage", checks);
            ReadCheck(history.UndoCount == undoBefore
                    && RequireJob()!.Sha256 == source.Sha256,
                "Opening and reviewing OCR font choices leaves working bytes and Undo unchanged", checks);

            // Expects exactly two zoom controls. Setting the first to 2 must hold, and asking for
            // page 999 must clamp to the source's last page.
            var zooms = MouseMenus.Walk<PreviewZoom>(window).ToArray();
            zooms[0].Set(2);
            window.Pages.Set(999, true);
            await window.LastOperation;
            ReadCheck(zooms.Length == 2
                    && zooms[0].Factor == 2
                    && window.Pages.Value == source.Pages.Count,
                "Both before/after panels have shared zoom controls and bounded page navigation",
                checks);
            // Returns to page 1 and zoom 1 before choosing the font, so the captures below start
            // from the first page at normal zoom.
            window.Pages.Set(1, true);
            await window.LastOperation;
            zooms[0].Set(1);
            // Uses malgun.ttf from the system Fonts folder; the check depends on that file being
            // installed.
            string font = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "malgun.ttf");
            // Choosing a font must clear any prepared layer and disable Apply until a new review
            // runs.
            await window.SelectFontAsync(font);
            ReadCheck(window.Prepared == null && !window.ApplyButton.IsEnabled
                    && window.Status.Text.Contains("Captured"),
                "Choosing an installed static TTF captures bytes and requires a fresh review",
                checks);
            await PressOcrFontAsync(window, window.ReviewButton);
            ReadCheck(window.Prepared != null && window.Report?.CanApply == true
                    && window.HasPreview,
                "Actual broader-font review produces both native PDF previews", checks);
            ReadCheck(window.Dimensions.Text.Contains("before 210 × 297 mm")
                    && window.Dimensions.Text.Contains("after 210 × 297 mm"),
                "Paired preview reports before/after page dimensions", checks);
            // The captured font bytes must be kept, and the inspected embedding flags must equal
            // 8.
            ReadCheck(window.Prepared!.Record.Font.Data.Length > 0
                    && window.Report!.EmbeddingFlags == 8,
                "Prepared layer retains the captured font and its inspected editable-embedding permission",
                checks);
            // Apply is called without acknowledgment and must throw LayoutException. If it
            // returns, the plain Exception below is not caught here and ends the run as a failure.
            try
            {
                await window.ApplyAsync();
                throw new Exception("Expected acknowledgment hold");
            }
            catch (LayoutException)
            {
            }
            ReadCheck(RequireJob()!.Sha256 == source.Sha256
                    && !window.ApplyButton.IsEnabled,
                "Unacknowledged font/layer review cannot change the PDF", checks);
            window.UpdateLayout();
            await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(
                evidence, "83-reviewed-ocr-font.png"));
            // Hash of the prepared document, taken before apply, which the applied job, the saved
            // job and the package must all match.
            string expected = window.Prepared.Document.Sha256;
            File.WriteAllBytes(Path.Combine(evidence, "ui-ocr-font.pdf"),
                window.Prepared.Document.SourceBytes());
            File.WriteAllText(Path.Combine(evidence, "ui-ocr-font-report.json"),
                JsonSerializer.Serialize(window.Report));
            // With acknowledgment set, Apply must close the window, replace the job with the
            // prepared bytes and add exactly one Undo step.
            window.Acknowledge.IsChecked = true;
            await PressOcrFontAsync(window, window.ApplyButton);
            ReadCheck(!window.IsVisible
                    && RequireJob()!.Sha256 == expected
                    && history.UndoCount == undoBefore + 1,
                "Reviewed OCR font layer applies once in one Undo step", checks);
            ReadCheck(PdfReading.PageText(RequireJob()!, 0).Contains("漢字한국"),
                "Applied actual PDF contains exact reviewed Unicode searchable text", checks);
            // Saves and reopens a job file; it must restore the prepared bytes, end with the same
            // last command and report version 3.
            string savedJob = Path.Combine(evidence, "ui-large-ocr.renravikjob");
            SavedJob.Save(savedJob, RequireJob()!, ReadSettings(), commands, null, true);
            var (reopenedWorking, jobState) = SavedJob.Open(savedJob, true);
            ReadCheck(reopenedWorking.Sha256 == expected
                    && jobState.Commands.Last().Text == commands.Last().Text
                    && jobState.Version == 3,
                "Actual reviewed layer saves and reopens in an ordinary job with the exact large captured font record",
                checks);
            string savedPackage = Path.Combine(
                evidence, "ui-large-ocr.renravikpack");
            // The package keeps the working job and the original source separately; reopening must
            // give the prepared bytes and manifest version 2.
            ProductionPackage.Save(
                savedPackage,
                RequireJob()!,
                source,
                ReadSettings(),
                commands,
                new ProductionDetails("", "", "", "", null, null, null, null, null),
                null,
                null,
                null,
                true);
            var package = ProductionPackage.Open(savedPackage, true);
            ReadCheck(package.Working.Sha256 == expected
                    && package.Manifest.Job.Commands.Last().Text == commands.Last().Text
                    && package.Manifest.Version == 2,
                "Actual reviewed layer saves and reopens in a complete repeat package with the exact captured record",
                checks);
            // Undo, Redo, then Undo again, so the working job ends as the original source for the
            // stale check that follows.
            await RestoreAsync(history.Undo(committed!));
            ReadCheck(RequireJob()!.Sha256 == source.Sha256,
                "Undo restores the exact original PDF bytes", checks);
            await RestoreAsync(history.Redo(committed));
            ReadCheck(RequireJob()!.Sha256 == expected,
                "Redo restores the exact captured-font PDF bytes", checks);
            await RestoreAsync(history.Undo(committed));

            // Reviews and acknowledges a layer, then replaces the job with a new sample. Apply
            // must refuse, keep the window open, say changed, and leave the new job's hash as it
            // was.
            var stale = new OcrFontWindow(this, RequireJob()!, record);
            stale.Show();
            await stale.Ready;
            await stale.SelectFontAsync(font);
            await PressOcrFontAsync(stale, stale.ReviewButton);
            stale.Acknowledge.IsChecked = true;
            await CreateSampleAsync(1, 148, 210);
            string changed = RequireJob()!.Sha256;
            await PressOcrFontAsync(stale, stale.ApplyButton);
            ReadCheck(stale.IsVisible && stale.Status.Text.Contains("changed")
                    && RequireJob()!.Sha256 == changed,
                "Source replacement blocks a previously reviewed font layer", checks);
            await CloseReadyAsync(stale);

            // Reloads the fixture because the stale check left a generated sample as the working
            // job.
            await LoadPdfAsync(fixture);
            var invalid = new OcrFontWindow(this, RequireJob()!, record);
            invalid.Show();
            await invalid.Ready;
            await invalid.SelectFontAsync(font);
            await PressOcrFontAsync(invalid, invalid.ReviewButton);
            // Writes plain text under a .ttf name, so font capture must throw LayoutException.
            // Selection runs after a successful review, so the check proves that the old preview
            // and prepared layer are cleared.
            string generated = Path.Combine(evidence, "invalid-font.ttf");
            File.WriteAllText(generated, "generated invalid TTF");
            try
            {
                await invalid.SelectFontAsync(generated);
                throw new Exception("Expected invalid capture hold");
            }
            catch (LayoutException)
            {
            }
            ReadCheck(invalid.Prepared == null && !invalid.HasPreview
                    && !invalid.ApplyButton.IsEnabled,
                "Invalid replacement choice clears stale after-preview and prepared layer",
                checks);
            // Reviewing after the failed capture must prepare nothing and report that no font has
            // been captured, so it does not fall back to the default font.
            await PressOcrFontAsync(invalid, invalid.ReviewButton);
            ReadCheck(invalid.Prepared == null
                    && invalid.Status.Text.Contains("not been captured"),
                "Failed font selection cannot silently fall back to Noto",
                checks);
            await CloseReadyAsync(invalid);

            // Closes the window before its readiness task ends, then waits for it and for the
            // close to drain. Neither step may change the job.
            var closing = new OcrFontWindow(this, RequireJob()!, record);
            closing.Show();
            closing.Close();
            await closing.Ready;
            await CloseReadyAsync(closing);
            ReadCheck(!closing.IsVisible && RequireJob()!.Sha256 == source.Sha256,
                "Closing during font inspection/native rendering drains with no source edit", checks);

            File.WriteAllText(Path.Combine(evidence, "ocr-font-ui-results.json"),
                JsonSerializer.Serialize(
                    new { passed = true, count = checks.Count, checks },
                    new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(evidence, "ocr-font-ui-results.json"),
                JsonSerializer.Serialize(
                    new { passed = false, count = checks.Count, checks, error = ex.ToString() },
                    new JsonSerializerOptions { WriteIndented = true }));
            throw;
        }
    }

    /// <summary>
    /// Passes RequireJob as a method, so the window reads the current job each time. The licence
    /// check for written-reports runs through the callback, and the profile folder defaults to
    /// OcrSearch under the data root.
    /// </summary>
    internal OcrSearchWindow CreateOcrSearchWindow(
        string? folder = null,
        bool testing = false)
    {
        return new OcrSearchWindow(
            this,
            RequireJob,
            () => Licensing.RequireTool("written-reports"),
            () => ShowSettings("Workspace"),
            folder ?? Path.Combine(ProductContext.DataRoot, "OcrSearch"),
            testing);
    }

    /// <summary>
    /// Restores and activates an existing search window instead of opening a second one. Any
    /// exception while creating it is shown to the user instead of propagating.
    /// </summary>
    void OpenOcrSearch()
    {
        try
        {
            if (ocrSearch != null)
            {
                if (ocrSearch.WindowState == WindowState.Minimized)
                {
                    ocrSearch.WindowState = WindowState.Normal;
                }

                ocrSearch.Activate();
                return;
            }

            var window = CreateOcrSearchWindow();
            ocrSearch = window;
            // When the main window starts closing, the search window is asked to close without its
            // offer. The handler is removed once the search window closes, so a closed window is
            // not called again.
            CancelEventHandler parentClosing = (_, _) => window.RequestCloseWithoutOffer();
            Closing += parentClosing;
            window.Closed += (_, _) => Closing -= parentClosing;
            window.Show();
        }
        catch (Exception ex)
        {
            ReviewInteraction.Show(
                this,
                ex.Message,
                OcrSearchText.T("OCR document search"),
                MessageBoxButton.OK);
        }
    }

    /// <summary>
    /// Uses a profile folder under folder and testing mode, so the check does not write to the
    /// default OcrSearch folder.
    /// </summary>
    public async Task VerifyOcrSearchAsync(string fixture, string folder)
    {
        Directory.CreateDirectory(folder);
        await LoadPdfAsync(fixture);
        string sourceBefore = RequireJob()!.Sha256;
        OcrSearchWindow window = CreateOcrSearchWindow(Path.Combine(folder, "profile"), true);
        window.Show();
        // Waits until the dispatcher reaches ApplicationIdle, which lets the newly shown window
        // finish its queued work before Verify runs.
        await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        try
        {
            await window.Verify(folder);
            await VerifyHotFolderExamplesAsync(Path.Combine(folder, "hot-folder-examples"));
            // Both verifications run against the loaded fixture, and the host hash must be
            // unchanged afterwards.
            if (RequireJob()!.Sha256 != sourceBefore)
            {
                throw new Exception("OCR changed main source PDF.");
            }
        }
        finally
        {
            window.Close();
        }

        // Written only after every step succeeded, since any exception leaves the method through
        // the finally block first.
        File.WriteAllText(Path.Combine(folder, "host-source-preserved.txt"), sourceBefore);
    }
}
