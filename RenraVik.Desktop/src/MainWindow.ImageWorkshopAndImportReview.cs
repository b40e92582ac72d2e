/*
 * Runs an end-to-end self-check of the image workflow against a loaded PDF fixture, and handles
 * the review and recording of imported jobs. VerifyImageWorkshopAsync first exercises
 * ImageWorkshop directly: it prepares pages and contact sheets, saves them, extracts images, saves
 * projects and round-trips caption tables. It then drives ImageWorkshopWindow and two ToolWindows
 * the way a user would. Each passed check is appended to a list, and the first failure throws.
 * ReviewImport produces a reviewed result, and RecordReviewedImport turns it into the job's first
 * timeline step once the matching document has been loaded.
 */
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Control;
using DesktopInterchange;
using SharedDesktop;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    public async Task VerifyImageWorkshopAsync(string fixture, string output)
    {
        Directory.CreateDirectory(output);
        // The fixture is loaded first so its hash can be compared at the end, proving that no
        // image operation touched the host job.
        await LoadPdfAsync(fixture);
        var sourceHash = RequireJob().Sha256;
        // Check throws LayoutException on the first false condition, so the checks list only ever
        // holds labels that passed.
        var checks = new List<string>(); void Check(bool condition, string label) { if (!condition) throw new LayoutException(label); checks.Add(label); }
        // Only a LayoutException counts as the expected rejection; any other exception propagates
        // and aborts the whole run.
        void ShouldFail(Action action, string label) { try { action(); } catch (LayoutException) { checks.Add(label); return; } throw new LayoutException(label + " unexpectedly succeeded"); }
        Check(!Licensing.Commercial, "Positive image tests use explicit development build");
        var examples = ImageWorkshop.Examples(1);
        // Takes the first three examples in reverse order, at 150 DPI, with 3 columns and 4 rows
        // on a 210×297 page with a 10 margin.
        var project = new ImageWorkshop.Project(1, new ImageWorkshop.Options("Pages", 150, 3, 4, 210, 297, 10, 4, true), examples.Take(3).Reverse().ToArray());
        var pages = ImageWorkshop.Prepare(project);
        Check(pages.Document.Pages.Count == 3, "three selected images become three PDF pages");
        for (var i = 0; i < 3; i++)
        {
            var size = pages.Document.Pages[i].Size(BoxKind.Art);
            // Art box size must equal pixels / DPI × 25.4; for example, 300 px at 150 DPI is 2
            // inches, or 50.8 mm.
            Check(Math.Abs(size.Width - pages.Images[i].Width / 150.0 * 25.4) < .001 && Math.Abs(size.Height - pages.Images[i].Height / 150.0 * 25.4) < .001, "requested DPI determines physical dimensions " + i);
        }
        // Saving to the same path a second time must fail rather than overwrite the file just
        // written.
        ImageWorkshop.SavePdf(pages, Path.Combine(output, "three-images.pdf")); ShouldFail(() => ImageWorkshop.SavePdf(pages, Path.Combine(output, "three-images.pdf")), "existing reviewed output preserved");
        var extraction = ImageWorkshop.Extract(pages.Document); Check(extraction.Assets.Length == 3 && extraction.Unsupported.Length == 0, "real embedded images extracted from the three-image PDF");
        for (var i = 0; i < 3; i++)
        {
            // Compares the inspected dimensions of each source image with its extracted
            // counterpart at the same index, so extraction order must match page order.
            var original = ImageWorkshop.Inspect(project.Assets[i], i + 1); var restored = ImageWorkshop.Inspect(extraction.Assets[i], i + 1);
            Check(original.Width == restored.Width && original.Height == restored.Height, "extracted pixel dimensions preserved " + i);
            File.WriteAllBytes(Path.Combine(output, "original-" + i + ".png"), project.Assets[i].Bytes); File.WriteAllBytes(Path.Combine(output, "extracted-" + i + ".png"), extraction.Assets[i].Bytes);
        }
        var batch = ImageWorkshop.SaveExtracted(extraction, pages.Document.Sha256, output, "images"); Check(Directory.GetFiles(batch, "*.png").Length == 3 && File.Exists(Path.Combine(batch, "manifest.json")), "image batch publication includes manifest");
        ShouldFail(() => ImageWorkshop.SaveExtracted(extraction, new string('0', 64), output, "stale"), "stale source cannot publish images");
        Check(!Directory.Exists(Path.Combine(output, "stale")), "stale extraction save creates no output");
        ShouldFail(() => ImageWorkshop.SaveExtracted(extraction, pages.Document.Sha256, output, "images"), "existing image folder preserved");
        ShouldFail(() => ImageWorkshop.SaveExtracted(extraction, pages.Document.Sha256, output, "cancelled", new CancellationToken(true)), "pre-cancelled extraction save publishes nothing");
        using (var cancellation = new CancellationTokenSource())
        {
            // The progress callback cancels once progress reaches 33, so cancellation lands
            // partway through the three-image batch rather than before it starts.
            ShouldFail(() => ImageWorkshop.SaveExtracted(extraction, pages.Document.Sha256, output, "mid-cancel", cancellation.Token, new ImmediateProgress(p => { if (p >= 33) cancellation.Cancel(); })), "mid-extraction cancellation observed");
            // A cancelled batch must not appear under its final name; instead a *.partial
            // directory containing INCOMPLETE.txt is expected.
            Check(!Directory.Exists(Path.Combine(output, "mid-cancel")) && Directory.GetDirectories(output, "*.partial").Any(d => File.Exists(Path.Combine(d, "INCOMPLETE.txt"))), "cancelled image batch is marked partial not published");
        }
        using (var source = new MemoryStream(pages.Document.SourceBytes())) using (var loaded = PdfReader.Open(source, PdfDocumentOpenMode.Modify))
        {
            // Rewrites the colour space of the first image dictionary to DeviceCMYK, so exactly
            // one of the three images becomes unsupported while the other two still extract.
            loaded.Internals.GetAllObjects().OfType<PdfDictionary>().First(d => d.Elements.GetName("/Subtype") == "/Image").Elements.SetName("/ColorSpace", "/DeviceCMYK");
            using var saved = new MemoryStream(); loaded.Save(saved, false);
            var unsupported = ImageWorkshop.Extract(PdfJob.FromBytes(saved.ToArray(), "unsupported.pdf")); Check(unsupported.Unsupported.Length == 1 && unsupported.Assets.Length == 2, "unsupported colour space reported without guessing pixels");
        }
        foreach (var id in new[] { 1, 2, 3 })
        {
            var many = ImageWorkshop.Examples(id); var prepared = ImageWorkshop.Prepare(new ImageWorkshop.Project(1, new ImageWorkshop.Options("Contact", 150, 3, 4, 210, 297, 10, 4, true), many));
            // Page count is a ceiling division by 12 cells (3 columns × 4 rows); for example, 24
            // images give (24 + 11) / 12 = 2 pages.
            Check(prepared.Images.Length == many.Length && prepared.Document.Pages.Count == (many.Length + 11) / 12, "substantial contact example paginates " + id);
            // With a 210×297 page and a 10 margin, every cell must lie within 10..200 horizontally
            // and 10..287 vertically, allowing 0.001 of rounding.
            Check(prepared.Cells.All(c => c.X >= 10 && c.Y >= 10 && c.X + c.Width <= 200.001 && c.Y + c.Height <= 287.001), "all image cells remain within printable page bounds " + id);
            ImageWorkshop.SavePdf(prepared, Path.Combine(output, "contact-" + id + ".pdf"));
        }
        ShouldFail(() => ImageWorkshop.Prepare(project with { Options = project.Options with { Dpi = 0 } }), "zero DPI rejected");
        ShouldFail(() => ImageWorkshop.Prepare(project with { Options = project.Options with { Columns = 20, Rows = 20, Margin = 100 } }), "impossible contact geometry rejected");
        ShouldFail(() => ImageWorkshop.Prepare(project with { Options = project.Options with { Gap = 100 } }), "caption overflow rejected rather than clipped");
        ShouldFail(() => ImageWorkshop.Prepare(project, new CancellationToken(true)), "cancelled preparation rejected");
        // Passes 5001 copies of one image, more than a project may hold.
        ShouldFail(() => ImageWorkshop.Validate(project with { Assets = Enumerable.Repeat(project.Assets[0], 5001).ToArray() }), "oversized image count rejected");
        // Overwrites four bytes at offset 16 with 100000 (big-endian), so the encoded header
        // claims an oversized image that Inspect must reject before decoding.
        var huge = (byte[])project.Assets[0].Bytes.Clone(); System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(huge.AsSpan(16, 4), 100_000);
        ShouldFail(() => ImageWorkshop.Inspect(new ImageWorkshop.Asset("huge.png", "", huge), 1), "oversized encoded header rejected before image decode");
        // Saving twice to the same path must keep the previous file as a .bak copy.
        var path = Path.Combine(output, "test.imagework.json"); ImageWorkshop.SaveProject(path, project); ImageWorkshop.SaveProject(path, project); Check(File.Exists(path + ".bak"), "project replacement retains backup");
        var fresh = Path.Combine(output, "fresh"); Directory.CreateDirectory(fresh); File.Copy(path, Path.Combine(fresh, "portable.imagework.json"));
        // The project is reopened from a different directory and compared by hash in order, so the
        // image bytes must be embedded rather than referenced by relative path.
        var reopened = ImageWorkshop.OpenProject(Path.Combine(fresh, "portable.imagework.json")); Check(reopened.Assets.Select(a => ImageWorkshop.Hash(a.Bytes)).SequenceEqual(project.Assets.Select(a => ImageWorkshop.Hash(a.Bytes))), "embedded image project reopens in fresh directory with exact bytes/order");
        // After reversing, row 0 describes the last asset; column 1 holds the caption edited here.
        var edited = ImageWorkshopWindow.CaptionTable(project); edited.Rows.Reverse(); edited.Rows[0][1] = "Changed caption";
        // ApplyCaptions must follow the table's row order, so the last image moves to the front
        // and takes the edited caption.
        var remapped = ImageWorkshopWindow.ApplyCaptions(project, edited); Check(remapped.Assets[0].Name == project.Assets[^1].Name && remapped.Assets[0].Caption == "Changed caption", "caption table remaps order and edits without changing image bytes"); Tabular.WriteCsv(Path.Combine(output, "captions.csv"), edited, false); Tabular.WriteXlsx(Path.Combine(output, "captions.xlsx"), edited);
        Check(ImageWorkshopWindow.ApplyCaptions(project, Tabular.ReadXlsx(Path.Combine(output, "captions.xlsx"), "Data")).Assets[0].Caption == "Changed caption", "Excel caption import matches named/hash bound images");
        // Rows are cloned so that corrupting column 2 in the copy leaves the edited table intact;
        // a fingerprint that matches no image must reject the whole import.
        var wrong = new DesktopInterchange.Table(edited.Headers, edited.Rows.Select(r => (string[])r.Clone()).ToList()); wrong.Rows[0][2] = "wrong"; ShouldFail(() => ImageWorkshopWindow.ApplyCaptions(project, wrong), "unmatched image fingerprint rejects caption import");
        var work = CreateImageWorkshopWindow(this);
        work.Show();
        work.LoadForCheck(project);
        work.MoveForCheck(0, 1);
        Check(work.ProjectForCheck().Assets[1].Name == project.Assets[0].Name, "native move changes image order");
        // Undo must reverse the single move above, bringing the first image back to index 0.
        work.UndoForCheck();
        Check(work.ProjectForCheck().Assets[0].Name == project.Assets[0].Name, "native Undo restores order");
        await work.PrepareForCheck();
        Check(work.Prepared?.Document.Pages.Count == 3 && work.Error is null, "native reviewed image PDF prepares");
        work.HelpForCheck();
        // The window must stay enabled while Help is open, which shows that Help did not open a
        // modal dialog over it.
        Check(work.IsEnabled, "image workflow Help is nonmodal");
        await CaptureWorkshopAsync((FrameworkElement)work.Content, Path.Combine(output, "image-pages.png"));
        await work.ExampleForCheck(1);
        await work.PrepareForCheck();
        // The example has 24 images, so 12 cells per page give 2 pages.
        Check(work.Prepared?.Document.Pages.Count == 2 && work.Error is null, "native selectable24-image example prepares contact sheet");
        // Shrinks the window before capturing, to record the contact layout at a small size.
        work.Width = 820; work.Height = 650;
        await CaptureWorkshopAsync((FrameworkElement)work.Content, Path.Combine(output, "contact-small.png"));
        var beforeLanguage = work.ProjectForCheck().Assets.Select(a => a.Caption).ToArray();
        foreach (var code in new[] { "en", "de", "fr", "es", "it", "pt" })
        {
            DesktopLanguage.Set(code, save: false);
            work.UpdateLayout();
            Check(work.Title == DesktopLanguage.TranslateIn("Images and contact sheets", code), "native window language " + code);
            // Captions are authored text and must be identical before and after each language
            // switch.
            Check(work.ProjectForCheck().Assets.Select(a => a.Caption).SequenceEqual(beforeLanguage), "language preserves authored captions " + code);
            await CaptureWorkshopAsync((FrameworkElement)work.Content, Path.Combine(output, "contact-" + code + ".png"));
        }
        // Resets to English so the later button lookups by English captions, such as "Apply to
        // job", still match.
        DesktopLanguage.Set("en", save: false);
        work.Close();
        // Checks both the in-memory host job and a fresh open of the fixture file against the hash
        // taken at the start.
        Check(RequireJob().Sha256 == sourceHash && PdfJob.Open(fixture).Sha256 == sourceHash, "all image operations preserve host and original source");
        var sampleTool = new ToolWindow(this, ToolCatalog.All.Single(t => t.Id == "sample")); sampleTool.Show(); await sampleTool.InitialPreview;
        var applyButton = MouseMenus.Walk<Button>(sampleTool).Single(b => b.Content?.ToString() == "Apply to job"); Check(applyButton.IsEnabled, "sample tool has valid preview before applying"); applyButton.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        // Polls for up to 200 × 25 ms, or 5 seconds, for the tool window to close after Apply.
        for (var wait = 0; wait < 200 && sampleTool.IsVisible; wait++) await Task.Delay(25);
        // The commands list must still be empty, meaning the sample tool created a source without
        // recording an editing command.
        Check(!sampleTool.IsVisible && commands.Length == 0, "sample Apply creates one source without a second generic editing command");
        var ordinarySpec = ToolCatalog.All.Single(t => t.Id == "extract");
        // Forces the Range field to "1" so the extraction preview has a concrete page selection.
        var ordinary = new ToolWindow(this, ordinarySpec with { Fields = ordinarySpec.Fields.Select(f => f.Key == "Range" ? f with { Value = "1" } : f).ToArray() });
        ordinary.Show(); await ordinary.InitialPreview;
        var namedButtons = MouseMenus.Walk<Button>(ordinary).Count(b => b.Content?.ToString() == "Named extraction batch…");
        Check(namedButtons == 1, "ordinary extraction has exactly one named-batch entry");
        MouseMenus.Walk<Button>(ordinary).Single(b => b.Content?.ToString() == "Apply to job").RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        for (var wait = 0; wait < 200 && ordinary.IsVisible; wait++) await Task.Delay(25);
        // After the sample Apply left commands empty, this Apply must add exactly one entry, of
        // kind "extract".
        Check(!ordinary.IsVisible && commands.Length == 1 && commands[0].Kind == "extract", "ordinary extraction Apply records exactly one extraction command");
        File.WriteAllLines(Path.Combine(output, "checks.txt"), checks);
        // Failed is always 0, because any failing check throws before this line is reached.
        File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(new { passed = checks.Count, failed = 0 }));
    }
    /// <summary>
    /// Gives the window callbacks rather than the job itself: one resolves the current job on
    /// demand, one renders a page bitmap at 750, plus the autosave preference.
    /// </summary>
    internal ImageWorkshopWindow CreateImageWorkshopWindow(Window owner) => new(owner, () => RequireJob(), (job, page) => ToolBitmapAsync(job, page, 750), programPreferences.AutoSavePreferences);

    /// <summary>
    /// Shows the import review modally and throws LayoutException when the dialog is dismissed or
    /// returns no result, so callers only ever receive a completed review.
    /// </summary>
    internal ReviewedImport ReviewImport(Window owner, string path)
    {
        var review = new ImportWindow(this, owner, path);
        if (review.ShowDialog() is not true || review.Result is null) throw new LayoutException("Import cancelled. The original and existing jobs are unchanged.");
        return review.Result;
    }
    internal PdfJob ReviewArtworkImport(Window owner, string path) => ReviewImport(owner, path).Candidate.Document;
    /// <summary>
    /// Records the pending reviewed import only when its candidate hash matches the job actually
    /// loaded; any other load leaves history untouched.
    /// </summary>
    internal void RecordReviewedImport(PdfJob loaded)
    {
        var reviewed = lastReviewedImport;
        if (reviewed is null || reviewed.Candidate.Document.Sha256 != loaded.Sha256) return;
        var settings = ReadSettings();
        var command = new ToolRequest("reviewed-import", "all", 0, 0, 0, 0,
            JsonSerializer.Serialize(reviewed.Receipt), "", 0);
        // Replaces the command list with the single reviewed-import command, whose payload is the
        // serialized receipt.
        commands = [command];
        // Starts a new timeline from the loaded job rather than appending to an existing one.
        var timeline = JobTimeline.Start(loaded, settings)
            .Record("Reviewed import", loaded, settings, commands);
        // Attaches the original import bytes as an asset of the step just recorded, addressed
        // through its Id.
        jobTimeline = timeline.CaptureStepAsset(timeline.Steps[^1].Id, 0, reviewed.Candidate.Original);
        // Clears the pending review so a later load with the same hash cannot record it twice.
        lastReviewedImport = null;
    }
}
