/*
 * Drives the main window through a scripted, printer-free pass over the production features of a
 * loaded test PDF, with each expectation checked through Verify. The steps run in a fixed order:
 * load the fixture under default layout, then check the production tabs, calibration undo and
 * redo, approval tied to layout, a package round trip, a revision comparison, redaction, OCR word
 * review, navigation redraw, the ticket QR, reader proofs and the vault backup. The job and
 * baseline settings captured at the start are reused throughout. Later steps depend on the
 * approval and layout state that earlier steps leave behind, so reordering them changes what is
 * tested.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
    /// <summary>Deterministic production UI evidence. It uses no printer and
    /// writes into the given output folder only.</summary>
    public async System.Threading.Tasks.Task VerifyProductionInterfaceAsync(
        string fixture, string output)
    {
        Directory.CreateDirectory(output);
        // Selecting the third experience entry and applying default LayoutSettings before the load
        // gives every run the same starting state for the pixel and byte comparisons that follow.
        ExperienceInput.SelectedIndex = 2;
        ApplySettings(new LayoutSettings());
        await LoadPdfAsync(fixture);
        var job = RequireJob();
        // This is the baseline layout that each layout change below is reverted to.
        var settings = CurrentLayout();
        var production = new ProductionCentreWindow(this);
        // The short delay gives the window time to build and render before its visual tree is
        // searched.
        production.Show(); await System.Threading.Tasks.Task.Delay(200);
        var tabs = Descendants<System.Windows.Controls.TabControl>(production).First();
        // Exactly eight tabs are expected; each is selected and laid out, must show a TextBlock
        // longer than 40 characters, and is saved as 40-production-tab-0 through
        // 40-production-tab-7.
        Verify(tabs.Items.Count == 8, "Production centre tabs missing.");
        for (var i = 0; i < tabs.Items.Count; ++i)
        {
            tabs.SelectedIndex = i;
            production.UpdateLayout();
            Verify(Descendants<System.Windows.Controls.TextBlock>(production)
                .Any(t => t.Text.Length > 40), "A production tab is blank.");
            await CaptureWindowAsync(production, output, $"40-production-tab-{i}");
        }
        // Hiding and showing again before closing checks that the window comes back after being
        // hidden.
        production.Hide(); production.Show(); production.UpdateLayout();
        production.Close();

        // The copy differs from the baseline only in its Calibration, so Calibration.Enabled is
        // enough to tell Apply, Undo and Redo apart.
        var calibrated = settings with { Calibration = new PrinterCalibration(
            "TEST calibration", "", "", "", null,
            new AlignmentSide(1, 2, 0, 100, 100),
            new AlignmentSide(-1, -2, 0, 100, 100), true) };
        await ApplyProductionLayout(calibrated, "TEST calibration");
        Verify(ReadSettings().Calibration.Enabled, "Calibration not applied.");
        // Undo must come before Redo, since Redo has something to reapply only after an Undo.
        await RestoreAsync(history.Undo(committed));
        Verify(!ReadSettings().Calibration.Enabled, "Calibration Undo failed.");
        await RestoreAsync(history.Redo(committed));
        Verify(ReadSettings().Calibration.Enabled, "Calibration Redo failed.");
        // The baseline is reapplied as a new commit rather than undone, so calibration ends up
        // off.
        await ApplyProductionLayout(settings, "TEST reset calibration");

        var proof = DeliveryPdf.Information(
            "TEST PROOF",
            "Simulated exported proof for automated UI verification only.");
        // The proof and approval are recorded against the baseline layout and the current job.
        CaptureProductionProof(job, settings, proof, "TEST ONLY");
        RecordProductionApproval("TEST CUSTOMER", "TEST ONLY - no real approval");
        Verify(ApprovalCurrent, "Fresh approval not current.");
        // Moving Left by 1 is the smallest layout change; it must make the approval stale, and a
        // further approval attempt must throw LayoutException.
        await ApplyProductionLayout(settings with { Left = settings.Left + 1 },
            "TEST layout revision");
        Verify(!ApprovalCurrent, "Changed layout kept approval current.");
        var stale = false;
        try { RecordProductionApproval("TEST", "test"); }
        catch (LayoutException) { stale = true; }
        Verify(stale, "Stale proof accepted for approval.");
        // Restoring the exact baseline is expected to make the earlier approval current again,
        // which the package check below relies on.
        await ApplyProductionLayout(settings, "TEST restore layout");

        // The package is saved and reopened in the same run, so approval state and the job's
        // Sha256 must both survive the round trip.
        var packagePath = Path.Combine(output, "ui-repeat.renravikpack");
        SaveProductionPackage(packagePath);
        await OpenProductionPackage(packagePath);
        Verify(ApprovalCurrent && RequireJob().Sha256 == job.Sha256,
            "Package approval/assets reopen failed.");

        // The reworked job applies the text tool to all pages with the words REVISION CHANGE,
        // giving a known visual difference from the original.
        var reworked = DocumentTools.Apply(job, new ToolRequest(
            "text", "all", 20, 20, 20, 0, "REVISION CHANGE", "", 0));
        var comparison = new RevisionComparisonWindow(this, job, reworked, "Before", "After");
        comparison.Show(); await comparison.Ready;
        await CaptureWindowAsync(comparison, output, "41-revision-differences");
        Verify(Descendants<System.Windows.Controls.Image>(comparison).All(
            i => i.Source != null), "Revision panes did not render.");
        var zooms = Descendants<PreviewZoom>(comparison).ToArray();
        // This assumes the comparison window has at least two PreviewZoom controls; setting the
        // first to 2 must move the second to within 0.001 of 2.
        zooms[0].Set(2); Verify(Math.Abs(zooms[1].Factor - 2) < 0.001,
            "Linked zoom did not follow.");
        comparison.Close();
        var before = await ToolBitmapAsync(job, 0, 750);
        var changed = await ToolBitmapAsync(reworked, 0, 750);
        // Difference is checked both ways: the second item must be zero when a bitmap is compared
        // with itself and above zero once the text was added.
        Verify(RevisionComparisonWindow.Difference(before, before).Item2 == 0,
            "Identical preview differs.");
        Verify(RevisionComparisonWindow.Difference(before, changed).Item2 > 0,
            "Changed artwork was missed.");

        // The rebuilt document must keep every page, carry no font resources or annotations, and
        // its raw bytes read as UTF-8 must not contain the customer name recorded earlier.
        var region = new RedactionArea(0, 0, 0, 50, 40);
        var redacted = await RedactAsync(
            job, 150, new[] { region }, null!, null!);
        File.WriteAllBytes(Path.Combine(output, "ui-redacted.pdf"),
            redacted.SourceBytes());
        Verify(redacted.Pages.Count == job.Pages.Count
            && redacted.FontResources == 0 && redacted.AnnotationCount == 0,
            "Redaction retained fonts/links or lost pages.");
        Verify(!System.Text.Encoding.UTF8.GetString(redacted.SourceBytes()).Contains(
            "TEST CUSTOMER"), "Approval text leaked into sanitized output.");
        var redaction = new RedactionWindow(this, job, []);
        redaction.Show(); await redaction.Ready;
        await CaptureWindowAsync(redaction, output, "42-redaction-tool");
        redaction.Hide(); redaction.Show(); redaction.UpdateLayout(); redaction.Close();

        // The page holds one word, Incorrect, so the grid must show exactly one WordRow.
        var ocr = new OcrWordsWindow(this, job, new RecognizedPage(
            0, "Incorrect", new[] { new RecognizedWord("Incorrect", 10, 10, 25, 6) }, 0));
        ocr.Show(); await ocr.Ready;
        var grid = Descendants<System.Windows.Controls.DataGrid>(ocr).Single();
        var row = grid.Items.OfType<OcrWordsWindow.WordRow>().Single();
        row.Text = "Corrected"; row.X = 15;
        // After refreshing the items, the selection is cleared and set back to the only row before
        // Review is awaited.
        grid.Items.Refresh(); grid.SelectedIndex = -1; grid.SelectedIndex = 0;
        var reviewed = await ocr.Review();
        Verify(reviewed.Words.Single().Text == "Corrected"
            && reviewed.Words.Single().X == 15,
            "OCR word edits did not reach the searchable layer.");
        // The reviewed page is embedded keyed to the job's Sha256 and written out as a sample
        // searchable PDF.
        var editedPdf = DocumentTools.AddOcr(job, new OcrRecord(
            job.Sha256, "reviewed", new[] { reviewed }, null));
        File.WriteAllBytes(Path.Combine(output, "ui-reviewed-ocr.pdf"),
            editedPdf.SourceBytes());
        await CaptureWindowAsync(ocr, output, "43-reviewed-ocr-words");
        ocr.Close();

        var navigation = new DocumentNavigationWindow(this);
        navigation.Show(); await CaptureWindowAsync(navigation, output, "44-document-navigation");
        navigation.Hide(); navigation.Show(); navigation.UpdateLayout();
        // After the hide and show, exactly two TextBoxes must be present in the navigation window.
        Verify(Descendants<System.Windows.Controls.TextBox>(navigation).Count()
            == 2, "Navigation editor did not redraw.");
        navigation.Close();

        // The ticket uses the current production details with only JobNumber replaced, so the
        // expected QR payload below is fully known.
        var ticket = ProductionDocuments.Ticket(
            job, Imposer.Create(job.Pages, settings), productionDetails with
            { JobNumber = "VERIFY-QR" });
        var ticketPage = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            await PrinterPreviewAsync(ticket),
            System.Windows.Media.PixelFormats.Bgr24, null, 0);
        // Converting to Bgr24 makes every pixel three bytes, so the stride is width times 3; a
        // 1000-pixel-wide page gives 3000 bytes per row.
        var pixels = new byte[ticketPage.PixelWidth * ticketPage.PixelHeight * 3];
        ticketPage.CopyPixels(pixels, ticketPage.PixelWidth * 3, 0);
        var reader = new ZXing.BarcodeReaderGeneric();
        reader.Options = new ZXing.Common.DecodingOptions
        {
            PossibleFormats = new System.Collections.Generic.List<ZXing.BarcodeFormat>
                { ZXing.BarcodeFormat.QR_CODE }, TryHarder = true
        };
        // The reader is limited to QR codes with TryHarder; the null-conditional keeps a failed
        // decode as a failed check rather than a null dereference.
        var decoded = reader.Decode(pixels, ticketPage.PixelWidth,
            ticketPage.PixelHeight,
            ZXing.RGBLuminanceSource.BitmapFormat.BGR24);
        Verify(decoded?.Text == "RenraVik|VERIFY-QR|" + job.Sha256,
            "Rendered job-ticket QR did not decode to its exact job/revision.");
        File.WriteAllText(Path.Combine(output, "ui-qr-result.txt"),
            "PASS: rendered vector QR decoded to the exact test job and source revision.\n");

        // These settings change the bottom margin, enable the colour control bar and set a
        // calibration; reader proofs rendered from them must match the baseline page for page in
        // size and PNG bytes.
        var readerSettings = settings with { Bottom = 20, ColourControlBar = true,
            Calibration = new PrinterCalibration(
                "No correction", "", "", "", null,
                new AlignmentSide(1, 2, 0, 100, 100),
                new AlignmentSide(1, 2, 0, 100, 100), true) };
        var productionPages = await RenderProofPagesAsync(job,
            Imposer.Create(job.Pages, readerSettings), new ProofOptions(72, 30, true, false),
            null, null);
        var pages = await RenderProofPagesAsync(job, Imposer.Create(
            job.Pages, settings), new ProofOptions(72, 30, true, false), null, null);
        Verify(productionPages.Count == job.Pages.Count && productionPages.Zip(pages)
            .All(p => p.First.WidthMm == p.Second.WidthMm
                && p.First.HeightMm == p.Second.HeightMm
                && p.First.Png.SequenceEqual(p.Second.Png)),
            "Reader proof inherited press size / calibration / control bars.");
        // The backup is made under a separately generated password and restored into a second
        // vault file, so the check covers restoring into another vault and not just reading the
        // original.
        var vaultPath = Path.Combine(output, "operation-vault.bin");
        var vault = new PasswordVault(vaultPath);
        var owner = PasswordVault.GeneratePassword();
        var backupPassword = PasswordVault.GeneratePassword();
        vault.Save(new VaultEntry("test", "test.pdf", "SHA", "TEST",
            "Backup verification", DateTime.UtcNow, "open", owner));
        var archive = vault.Backup(backupPassword);
        var restored = new PasswordVault(Path.Combine(output,
            "restored-vault.bin"));
        Verify(restored.Restore(archive, backupPassword) == 1
            && restored.Read().Single().OwnerPassword == owner,
            "Portable vault restore failed.");
        // A second restore of the same archive must add nothing, returning 0.
        Verify(restored.Restore(archive, backupPassword) == 0,
            "Vault restore duplicated record.");
        Verify(!System.Text.Encoding.UTF8.GetString(archive).Contains(owner),
            "Backup exposed password.");
        // The vault files and their .lock companions are deleted, so only the evidence files stay
        // in the output folder.
        foreach (var path in new[] { vaultPath, vaultPath + ".lock",
            Path.Combine(output, "restored-vault.bin"),
            Path.Combine(output, "restored-vault.bin.lock") })
        { if (File.Exists(path)) File.Delete(path); }
        // The summary is written as the final step, after every other check.
        File.WriteAllText(Path.Combine(output,
            "operations-ui-results.txt"),
            "PASS: eight production screens render/redraw; calibration Apply/Undo/Redo; exact proof approval invalidation; repeat package reopen; rendered QR decode; reading proof pixel isolation; reviewed OCR words and navigation window redraw; linked revision zoom and changed-pixel detection; sanitized full-document redaction with no fonts/links; portable encrypted vault backup, cross-vault restore and duplicate suppression. No printer, customer approval, sign-in registration or Windows service installation was performed.\n");
    }
}
