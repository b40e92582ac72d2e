/*
 * Runs a scripted end-to-end check of the variable-data merge on a sample template by driving a
 * VariableDataWindow through preparing, acknowledging, saving, tampering, reopening and applying.
 * After that it checks the main window's job, proof, undo history, saved-job round trip and recipe
 * replay. Each step records a description in uiChecks through Check, and the JSON results are
 * written only after every step has run. The steps depend on their order, because later ones reuse
 * the prepared candidate, the saved merge bytes and the applied job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using RenraVik.Pdf;
using Microsoft.Win32;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    async Task VerifyVariableDataAsync(string output)
    {
        Directory.CreateDirectory(output);
        var uiChecks = new List<string>();
        ExperienceInput.SelectedIndex = 2;
        var template = Path.Combine(output, "variable-template.pdf");
        var baseJob = DocumentTools.Sample(2, 148, 210, template);
        File.WriteAllBytes(template, baseJob.SourceBytes());
        await LoadPdfAsync(template);
        // The loaded template's hash is the baseline that later checks compare against, both
        // before the merge and after Undo.
        var originalJob = RequireJob();
        var recordsPath = Path.Combine(output, "records.csv");
        // Two records are written, the first with section 1..2 and the second with section 2.
        // UTF8Encoding(false) writes no byte-order mark, so the first header reads as name.
        File.WriteAllText(recordsPath,
            "name,id,image,section\r\nAlice,TICKET-001,logo.png,1..2\r\nBob,TICKET-002,logo.png,2\r\n",
            new UTF8Encoding(false));
        using (var stream = File.Create(Path.Combine(output, "logo.png")))
        {
            // A 2×2 Rgb24 picture uses a stride of 6, which is 2 pixels times 3 bytes, so the
            // array holds 12 bytes. It is saved as logo.png, the file name the CSV's image column
            // refers to.
            var bitmap = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Rgb24, null, new byte[] {
                255, 0, 0, 0, 160, 80,
                255, 0, 0, 0, 160, 80}, 6);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
        }
        // The {name}, {image} and {id} placeholders match the CSV headers written above, and
        // section names the CSV column that chooses source pages.
        var plan = new MergePlan("Customer tickets", [
            new("Name", MergeElementKind.Text, "{name} / {record}", 10, 22, 110, 12, 12, "all"),
            new("Logo", MergeElementKind.Picture, "{image}", 115, 10, 20, 20, 12, "all"),
            new("QR", MergeElementKind.QrCode, "{id}", 10, 65, 32, 32, 12, "all"),
            new("Barcode", MergeElementKind.Barcode, "{id}", 10, 110, 110, 18, 12, "all")], "1", "all", "section",
            "", "", "id", true);

        var window = new VariableDataWindow(this);
        window.Show();
        try
        {
            uiChecks.Check(RequireJob().Sha256 == originalJob.Sha256 && window.Prepared == null, "Opening merge editor does not change source");
            var headerPath = Path.Combine(output, "valid-header.csv");
            // This file has a user column literally headed CSV record and one data row, so a
            // single preview page is expected.
            File.WriteAllText(headerPath, "CSV record,name\nID-1,Alice\n");
            window.ConfigureForCheck(headerPath, output, new MergePlan("Valid headers", [
                new("Name", MergeElementKind.Text, "{name}", 10, 10, 80, 12)]));
            await window.PrepareAsync();
            uiChecks.Check(window.Prepared?.Document.Pages.Count == 1, "User CSV record header coexists with generated preview index");
            window.ConfigureForCheck(recordsPath, output, plan);
            await window.PrepareAsync();
            uiChecks.Check(window.Prepared?.Document.Pages.Count == 4 && window.HasPreview,
                "All records and real picture/text/barcode PDF render for native review");
            var prepared = window.Prepared!;
            // Record 1 with section 1..2 yields source pages 1 and 2. Record 2 with section 2
            // yields page 2 and then a blank back, shown as 0, which gives four pages in total.
            uiChecks.Check(prepared.Pages.Select(p=>p.SourcePage).SequenceEqual([1,2,2,0]),
                "Section page selection and explicit blank backs follow CSV records");
            // Apply must throw while the candidate is neither acknowledged nor saved, and it must
            // still throw after acknowledgement alone.
            await uiChecks.CheckForExceptionAsync(window.ApplyAsync, "Unreviewed/unsaved candidate cannot Apply");
            window.Acknowledge();
            await uiChecks.CheckForExceptionAsync(window.ApplyAsync, "Acknowledgement alone cannot omit captured-data save");
            // Changing the record scope drops the prepared candidate, so the code prepares it
            // again and re-reads prepared before saving.
            window.ChangeRecordSelection("1");
            uiChecks.Check(window.Prepared == null && !window.HasPreview,
                "Changing record scope invalidates old candidate and acknowledgement");
            window.ChangeRecordSelection("all");
            await window.PrepareAsync();
            prepared = window.Prepared!;
            // The recipient-ready artifact and its captured inputs are bound
            // together. Tampering invalidates the same acknowledged candidate.
            var mergePath = Path.Combine(output, "reviewed.renravikmerge");
            window.SaveBundleTo(mergePath);
            var mergeBytes = File.ReadAllBytes(mergePath);
            // The saved bundle's bytes must hash to the BundleSha256 captured on the prepared
            // candidate.
            uiChecks.Check(VariableData.Hash(mergeBytes) == prepared.BundleSha256,
                "Saved merge has exact reviewed captured CSV/picture/settings hash");
            window.Acknowledge();
            // The saved merge is overwritten after acknowledgement, and Apply must then refuse.
            // The original bytes are written back afterwards so the later Apply and the history
            // comparison against mergeBytes can succeed.
            File.WriteAllText(mergePath, "changed test merge");
            await uiChecks.CheckForExceptionAsync(window.ApplyAsync, "Changed saved merge is held before artwork mutation");
            File.WriteAllBytes(mergePath, mergeBytes);
            var reopened = new VariableDataWindow(this);
            try
            {
                reopened.LoadCaptured(mergePath);
                // Selection 2 keeps only record 2, so two pages are expected: source page 2 and
                // its blank back.
                reopened.ChangeRecordSelection("2");
                await reopened.PrepareAsync();
                uiChecks.Check(reopened.Prepared?.Pages.Length == 2 && reopened.Prepared.Pages.All(p => p.Record == 2),
                    "Captured merge reopens and selects a partial job using retained CSV and pictures");
            }
            finally { reopened.Close(); }

            // Page 0 belongs to record 1, so both codes on it must decode to TICKET-001.
            var toolPreview = await ToolBitmapAsync(prepared.Document, 0, 750);
            // Converting to Bgr24 matches the BGR24 layout given to the luminance source, and the
            // stride of width×3 matches 3 bytes per pixel.
            var converted = new FormatConvertedBitmap(toolPreview, PixelFormats.Bgr24, null, 0);
            var pixels = new byte[converted.PixelWidth * converted.PixelHeight * 3];
            converted.CopyPixels(pixels, converted.PixelWidth * 3, 0);
            // Each format is decoded on its own with PossibleFormats limited to it, so a QR result
            // cannot satisfy the Code 128 check.
            foreach (var format in new[] { ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.CODE_128 })
            {
                var result = new ZXing.BarcodeReaderGeneric
                {
                    Options = new ZXing.Common.DecodingOptions { PossibleFormats = [format], TryHarder = true }
                }.Decode(pixels, converted.PixelWidth, converted.PixelHeight,
                    ZXing.RGBLuminanceSource.BitmapFormat.BGR24);
                uiChecks.Check(result?.Text == "TICKET-001", $"Actual native PDF render decodes {format} to the exact record ID");
            }

            // Captured data changes real native artwork and physical sequence;
            // the prior proof/approval then fails closed.
            var proof = DeliveryPdf.Information("TEST ONLY", "No customer communication");
            // A proof and an approval are recorded on the original job first. This lets the checks
            // show that Apply clears them and that Undo brings them back.
            CaptureProductionProof(originalJob, ReadSettings(), proof, "TEST ONLY");
            RecordProductionApproval("TEST", "TEST ONLY");
            var stackBefore = history.UndoCount;
            await window.ApplyAsync();
            uiChecks.Check(RequireJob().Sha256 == prepared.Document.Sha256, "Apply adopts the exact reviewed merged PDF");
            // The whole merge must add exactly one entry to the undo stack.
            uiChecks.Check(history.UndoCount == stackBefore + 1, "Complete variable-data merge creates one Undo step");
            uiChecks.Check(!ApprovalCurrent && productionProof == null, "Variable changes clear old proof and approval");
            // Index commands.Length-1 is the command that Apply just appended, and its captured
            // asset must equal the saved merge bytes byte for byte.
            uiChecks.Check(jobTimeline!.TryCapturedCommandAsset(commands!.Length-1, out var savedMergeBytes) &&
                savedMergeBytes!.SequenceEqual(mergeBytes), "Job history retains exact merge asset bytes");
            var jobPath = Path.Combine(output, "variable-data.renravikjob");
            SavedJob.Save(jobPath, RequireJob(), ReadSettings(), commands!, jobTimeline, validateLayout: true);
            var reopenedState = SavedJob.Open(jobPath, validateLayout: true);
            uiChecks.Check(reopenedState.Job.Sha256 == prepared.Document.Sha256 && reopenedState.State.Timeline != null,
                "Saved job round-trip retains exact merged result and history");
            var mergedRecipe = jobTimeline!.ToRecipe("Repeat captured merge");
            // Replaying the recipe on the original template must reproduce the four-page sequence
            // of the prepared document.
            uiChecks.Check(SavedJob.Play(originalJob, mergedRecipe, validateLayout: true).Pages.Count == 4,
                "Retained merge exports a usable sequence for captured-data repeat output");
            // Undo must return the template hash with its approval, and Redo must return the
            // merged hash without the approval.
            await RestoreAsync(history.Undo(committed));
            uiChecks.Check(RequireJob().Sha256 == originalJob.Sha256 && ApprovalCurrent,
                "Undo restores original template and its previous proof state");
            await RestoreAsync(history.Redo(committed));
            uiChecks.Check(RequireJob().Sha256 == prepared.Document.Sha256 && !ApprovalCurrent,
                "Redo restores merged revision with fresh approval requirement");
            File.WriteAllBytes(Path.Combine(output, "merged.pdf"), prepared.Document.SourceBytes());
            await CaptureWorkshopAsync((FrameworkElement)window.Content,
                Path.Combine(output, "variable-data-review.png"));
            window.Close();
            uiChecks.Check(!window.IsVisible, "Variable merge window closes cleanly");
            // The passed count is the number of recorded check descriptions.
            File.WriteAllText(Path.Combine(output, "variable-data-ui-results.json"),
                JsonSerializer.Serialize(new { passed = uiChecks.Count, failed = 0, checks = uiChecks },
                                        new JsonSerializerOptions { WriteIndented = true }));
        }
        finally { window.Close(); }
    }
}
