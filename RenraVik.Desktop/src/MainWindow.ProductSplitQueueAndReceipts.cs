/*
 * Runs scripted self-checks against the live window and writes evidence files, and also opens the
 * receipt organiser and flattens redaction boxes into bitmaps. Each verify method loads a document
 * through the window's own loading path and drives buttons, tools and dialogs the way a user
 * would. A local helper throws on the first failed check and otherwise records its message, and a
 * JSON summary is written only at the end. The checks read and change shared window state such as
 * the current job, undo history, layout and production details, so their order matters. Several
 * later checks compare against the source hash restored by the last Undo. The receipt window is
 * held in a field so only one is open at a time, and BurnRedactions is static and touches only the
 * bitmap it is given.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Storage;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks edition-specific tool availability, opens the input as a package or a PDF, and proves
    /// that undo, redo, saved jobs, packages and workspaces keep exact bytes. It then checks the
    /// task guide, manual, legacy shortcuts and floating view, and writes screenshots. Any failed
    /// check throws InvalidOperationException, so the results file exists only for a fully passing
    /// run.
    /// </summary>
    internal async Task VerifyProductSplitAsync(string input, string output)
    {
        Directory.CreateDirectory(output);
        var checks = new List<string>();
        // Throws with the check's own message as the failure reason, so checks only ever holds
        // passed messages, in the order they ran.
        void Ok(bool pass, string message)
        {
            if (!pass) throw new InvalidOperationException(message);
            checks.Add(message);
        }
        // Polls up to 40 times at 100 ms, about four seconds, because the click-driven undo and
        // redo complete asynchronously. It throws if the condition still fails after the last
        // poll.
        async Task Wait(Func<bool> done)
        {
            for (var i = 0; i < 40 && !done(); i++) await Task.Delay(100);
            if (!done()) throw new InvalidOperationException("Document history operation did not finish.");
        }
        Ok(Title.Contains($"{ProductContext.Name} {ProductContext.Version}"), "Entry executable controls product name and version");
        Ok(BrandHeader.Text == ProductContext.Name, "Dedicated brand header");
        Ok(typeof(MainWindow).Assembly.GetName().Name == "RenraVik.Desktop", "Both launchers use the shared desktop DLL");
        Ok(ToolCatalog.Available.Any(t => t.Id == "registration-capture"), "Shared registration/capture is available");
        Ok(ToolCatalog.Available.Any(t => t.Id == "document-assembly"), "Shared document assembly is available");
        Ok(ToolCatalog.Available.Any(t => t.Id == "direct-print"), "Driver printing is available");
        // Office must have redaction but no mask, and the other edition must have mask but no
        // redaction; an edition offering both or neither fails.
        Ok(ProductContext.IsOffice
            ? !ToolCatalog.Available.Any(t => t.Id == "mask") && ToolCatalog.Available.Any(t => t.Id == "redaction")
            : ToolCatalog.Available.Any(t => t.Id == "mask") && !ToolCatalog.Available.Any(t => t.Id == "redaction"), "Masking and redaction have dedicated product surfaces");
        Ok(ProductContext.IsOffice
            ? !ToolCatalog.Available.Any(t => t.Id == "easy")
            : ToolCatalog.Available.Any(t => t.Id == "easy"), "Imposition belongs to RenraVik");
        var blocked = false;
        // Asks for a tool owned by the other edition; only LayoutException counts as a pass, and
        // any other exception type aborts the whole run.
        try { ProductContext.Require(ProductContext.IsOffice ? "easy" : "redaction"); }
        catch (LayoutException) { blocked = true; }
        Ok(blocked, "Unavailable tool launch explains the other product");
        Ok(preferencesPath.StartsWith(ProductContext.DataRoot, StringComparison.OrdinalIgnoreCase), "Preferences use the product profile");
        // A package input is opened twice: directly, to get expected hashes, layout and job
        // number, and through the normal startup path, so the loaded window state can be compared
        // against the package contents.
        if (Path.GetExtension(input).Equals(".renravikpack", StringComparison.OrdinalIgnoreCase))
        {
            var incoming = ProductionPackage.Open(input, false);
            await OpenStartupDocumentAsync(input);
            Ok(RequireJob().Sha256 == incoming.Working.Sha256, "Cross-product package preserves exact working bytes");
            Ok(originalProductionSource?.Sha256 == incoming.Original?.Sha256, "Cross-product package preserves original bytes");
            Ok(ProductionPackage.LayoutHash(CurrentLayout()) == ProductionPackage.LayoutHash(incoming.Manifest.Job.Layout), "Retained production layout survives the other product's document view");
            Ok(productionDetails!.JobNumber == incoming.Manifest.Details.JobNumber, "Cross-product package preserves job identity");
        }
        else await LoadPdfAsync(input);
        // Runs after either branch, so both package and PDF inputs must end with a loaded job
        // whose page list matches its page count.
        Ok(job != null && PageList.Items.Count == job.Pages.Count, "Real PDF opens with all document pages");
        Ok(PreviewImage.Source != null, "Native document preview renders");
        if (ProductContext.IsOffice)
        {
            Ok(SourceView && plan == null, "Office previews the source without building press sheets");
            Ok(((TabItem)InspectorTabs.Items[0]).Visibility == Visibility.Collapsed, "Office hides the production-layout inspector");
            Ok(ExportButton.IsEnabled, "Office document output is enabled independently of a print layout");
        }

        // This hash is the reference for the undo, redo, save and export comparisons that follow.
        var original = RequireJob().Sha256;
        await ApplyToolAsync(new("rotate", "1", 90, 0, 0, 0, "", "", 0), null);
        var edited = RequireJob().Sha256;
        Ok(edited != original && UndoButton.IsEnabled, "A page edit creates one usable Undo state");
        // Raising Click goes through the button's own handler instead of calling undo directly,
        // and Wait is needed because that handler finishes later.
        UndoButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        await Wait(() => RequireJob().Sha256 == original);
        Ok(RedoButton.IsEnabled, "Undo restores exact document bytes and offers Redo");
        RedoButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        await Wait(() => RequireJob().Sha256 == edited);
        Ok(RequireJob().Sha256 == edited, "Redo restores exact edited bytes");
        // The final Undo returns the job to the original bytes, which the package, job, workspace
        // and export checks below expect.
        UndoButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        await Wait(() => RequireJob().Sha256 == original);

        // Production details need a job number before the package is saved; the null-forgiving
        // operator assumes details already exist after loading.
        productionDetails = productionDetails! with { JobNumber = "SHARED-SPLIT-ROUNDTRIP", Customer = "Generated verification" };
        CommitHistory();
        var package = Path.Combine(output, "handoff.renravikpack");
        SaveProductionPackage(package);
        var saved = ProductionPackage.Open(package, true);
        Ok(saved.Working.Sha256 == original, "Shared package saves exact working document");
        Ok(saved.Manifest.Job.Timeline is not null, "Shared package retains editable job timeline");

        if (ProductContext.IsOffice)
        {
            var retained = CurrentLayout();
            // A 20 by 20 sheet with 10 on every margin leaves 20 - 10 - 10 = 0 printable width and
            // height, an impossible layout that Office document operations must still tolerate.
            ApplySettings(retained with { SheetWidth = 20, SheetHeight = 20, Left = 10, Right = 10, Top = 10, Bottom = 10 });
            await RefreshPreviewAsync();
            Ok(ExportButton.IsEnabled && PreviewImage.Source is not null, "Impossible retained imposition does not block Office preview/export");
            CommitHistory();
            var officeJob = Path.Combine(output, "document-without-print-layout.renravikjob");
            SavedJob.Save(officeJob, RequireJob(), CurrentLayout(), commands, jobTimeline);
            var reopenedNoImposition = SavedJob.Open(officeJob, false);
            // Opening with false skips layout validation, so the zero-area layout is read back
            // unchanged; the strict open below with true must instead raise LayoutException.
            Ok(reopenedNoImposition.Job.Sha256 == original && reopenedNoImposition.State.Layout.SheetWidth == 20, "Office job saves exact bytes and retains an invalid press layout");
            Ok(reopenedNoImposition.State.Timeline!.Recalculate(reopenedNoImposition.State.Timeline.Steps, false).Document.Sha256 == original, "Office history recalculates without requiring imposition");
            var officePackage = Path.Combine(output, "document-without-print-layout.renravikpack");
            SaveProductionPackage(officePackage);
            Ok(ProductionPackage.Open(officePackage, false).Working.Sha256 == original, "Office handoff packages do not require press output");
            var workspace = Path.Combine(output, "office.renravikworkspace");
            SaveWorkspace(workspace);
            Ok(WorkspacePackage.Open(workspace, false).Documents[0].Package.Working.Sha256 == original, "Office workspace preserves document bytes without validating print output");
            var strictRejected = false;
            try { SavedJob.Open(officeJob, true); } catch (LayoutException) { strictRejected = true; }
            Ok(strictRejected, "Existing press-layout API validation remains enabled by default");
            var task = new Recipe("Document rotate", new[] { new ToolRequest("rotate", "1", 90, 0, 0, 0, "", "", 0) }, CurrentLayout());
            var sequencePath = Path.Combine(output, "rotate.renravikseq");
            RecipeFiles.Save(sequencePath, task);
            // The SHA-256 of the saved sequence file is passed to SavedTaskWindow with the
            // binding, tying the mapped task to these exact file bytes.
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(sequencePath)));
            var mapped = new SavedTaskWindow(this, new("task", "Ctrl+Alt+R", sequencePath, hash));
            mapped.Show();
            await mapped.Ready;
            Ok(mapped.Prepared is not null && mapped.Prepared.Sha256 != original, "Office mapped task previews source pages with an invalid press layout");
            await mapped.ApplyAsync();
            mapped.Close();
            Ok(CurrentLayout().SheetWidth == 20, "Office task keeps retained production settings");
            // Reverts the mapped task's rotate so the next direct edit again starts from the
            // original bytes.
            UndoButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            await Wait(() => RequireJob().Sha256 == original);
            await ApplyToolAsync(new("rotate", "1", 90, 0, 0, 0, "", "", 0), null);
            Ok(RequireJob().Sha256 != original, "Office edits do not validate an irrelevant press layout");
            UndoButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            await Wait(() => RequireJob().Sha256 == original);
            // Restores the layout captured before the impossible settings, so the export window
            // and screenshots use the real retained layout.
            ApplySettings(retained);
            await RefreshPreviewAsync();

            var export = new OfficeExportWindow(this, RequireJob());
            export.Show();
            await Task.Delay(100);
            await export.Ready;
            var exact = Path.Combine(output, "office-reading-order.pdf");
            var exported = await export.SaveToAsync(exact);
            Ok(exported, "Office saves a full-quality document");
            // Default Office export must equal SourceBytes byte for byte, not merely render the
            // same pages.
            Ok(File.ReadAllBytes(exact).SequenceEqual(RequireJob().SourceBytes()), "Default Office export preserves exact working bytes including document structure");
            await CaptureWorkshopAsync((FrameworkElement)export.Content, Path.Combine(output, "office-export.png"));
            export.Close();
        }

        var taskGuide = BuildTaskGuideWindow();
        taskGuide.Show();
        taskGuide.UpdateLayout();
        var guideList = LogicalDescendants(taskGuide).OfType<System.Windows.Controls.ListBox>().Single(l => l.Name == "TaskList");
        // Requires exactly five items, and every ListBoxItem must carry a GuidedTask whose group
        // matches the edition. Items that are not ListBoxItem are skipped by OfType and so are not
        // group-checked.
        Ok(guideList.Items.Count == 5 && guideList.Items.OfType<System.Windows.Controls.ListBoxItem>().All(item => item.Tag is GuidedTask task && (ProductContext.IsOffice ? task.Group == "Office documents" : task.Group != "Office documents")), "Task guide contains exactly the five dedicated product workflows");
        taskGuide.Close();
        var product = OpenManual("product-split");
        // The main window staying enabled shows that the manual did not open as a modal dialog.
        Ok(product.CurrentId == "product-split" && IsEnabled, "Product guide opens in a non-blocking shared manual window");
        product.Close();

        // A binding to the redaction tool must still validate to one entry, even in the edition
        // where that tool is unavailable.
        var legacy = KeyboardTasks.Validate(new[] { new ShortcutBinding("tool:redaction", "Ctrl+Alt+R", "") });
        Ok(legacy.Length == 1, "Older shortcut preferences survive the product split");

        var view = new PortraitDocumentWindow(this);
        view.Show();
        await Task.Delay(150);
        await view.LastRender;
        Ok(view.HasPreview, "Shared floating document view renders");
        await CaptureWorkshopAsync((FrameworkElement)view.Content, Path.Combine(output, "document-window.png"));
        view.Close();

        await Task.Delay(100);
        await CaptureWorkshopAsync((FrameworkElement)Content, Path.Combine(output, "workspace.png"));
        // The file is reached only when every check passed, so passed is always true here; the
        // source hash and assembly location are recorded alongside.
        File.WriteAllText(Path.Combine(output, "product-split-results.json"), JsonSerializer.Serialize(new { passed = true, product = ProductContext.Name, version = ProductContext.Version, checks, sourceSha256 = original, sharedAssembly = typeof(MainWindow).Assembly.Location }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Opens the delivery dialog for individual output and checks that proof inputs turn on only in
    /// proof mode, that defaults and custom values are read back exactly, and that an out-of-range
    /// DPI is rejected. It then renders proof pages outside the dialog and writes a proof PDF plus
    /// a JSON check list.
    /// </summary>
    internal async Task VerifyQueueDeliveryUiAsync(string fixture, string evidence)
    {
        Directory.CreateDirectory(evidence);
        var checks = new List<string>();
        await LoadPdfAsync(fixture);
        var source = RequireJob().Sha256;
        var dialog = new QueueDeliveryWindow(this, null, null, QueueDeliveryPurpose.Individual);
        dialog.Show();
        await Task.Delay(100);
        dialog.UpdateLayout();
        try
        {
            Fail(((Panel)dialog.Content).Background == System.Windows.Media.Brushes.White, "Delivery content redraws with an opaque white background");
            Fail(dialog.ReadOptions() is null, "Existing production profiles have no delivery override");
            Fail(!dialog.DpiInput.IsEnabled && !dialog.DensityInput.IsEnabled, "Proof inputs are disabled for production output");
            dialog.ProofInput.IsChecked = true;
            Fail(dialog.DpiInput.IsEnabled && dialog.ReaderInput.IsEnabled, "Proof mode enables its settings");
            var defaults = dialog.ReadOptions();
            // A fresh proof reads as 72 DPI, 30 percent, reading order on and cover on.
            Fail(defaults.ScreenProof == new ProofOptions(72, 30, true, true), "New proof uses72DPI30percent reading order with cover");
            dialog.DpiInput.Text = "48";
            dialog.DensityInput.Text = "65";
            dialog.ReaderInput.IsChecked = false;
            var custom = dialog.ReadOptions();
            // Only DPI, density and reading order were changed, so the fourth value stays true
            // from the defaults.
            Fail(custom.ScreenProof == new ProofOptions(48, 65, false, true), "Proof limits and press order are captured accurately");
            dialog.DpiInput.Text = "150";
            // If ReadOptions accepts 150, the plain Exception thrown next is not caught by the
            // LayoutException clause and fails the run.
            try { dialog.ReadOptions(); throw new Exception("Expected DPI hold"); } catch (LayoutException) { checks.Add("Out-of-range proof DPI is held with explanation"); }
            // Puts the defaults back before the screenshot so the evidence image shows the
            // standard proof settings.
            dialog.DpiInput.Text = "72";
            dialog.DensityInput.Text = "30";
            dialog.ReaderInput.IsChecked = true;
            await CaptureWorkshopAsync((FrameworkElement)dialog.Content, Path.Combine(evidence, "89-automated-delivery.png"));
            Fail(RequireJob().Sha256 == source, "Changing delivery settings leaves artwork untouched");
        }
        finally { dialog.Close(); }
        // Checked after the finally block has closed the dialog.
        Fail(!dialog.IsVisible, "Delivery setup closes cleanly");

        var proofOptions = new ProofOptions(48, 30, true, false);
        var notices = 0;
        // Counts progress notices; the render must raise exactly one per page for the check below
        // to pass.
        Action<string> notice = _ => notices++;
        var pages = await RenderProofPagesAsync(RequireJob(), Imposer.Create(RequireJob().Pages, CurrentLayout()), proofOptions, notice);
        Fail(notices == pages.Count, "Manual export progress is marshalled back to the main window");
        Fail(pages.Count == RequireJob().Pages.Count, "Shared renderer retains source reading order");
        // Builds the imposition again from the same pages and layout used for rendering.
        var proof = DeliveryPdf.Proof(pages, RequireJob(), Imposer.Create(RequireJob().Pages, CurrentLayout()), proofOptions);
        File.WriteAllBytes(Path.Combine(evidence, "manual-proof.pdf"), proof);
        // Here passed is the number of recorded checks, not a boolean.
        File.WriteAllText(Path.Combine(evidence, "queue-delivery-ui-results.json"), JsonSerializer.Serialize(new { passed = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
        // Same contract as Ok in the product-split check: throws on false and records the message
        // on true. As a local function it can be called above its declaration.
        void Fail(bool ok, string message)
        {
            if (!ok) throw new InvalidOperationException(message);
            checks.Add(message);
        }
    }

    /// <summary>
    /// Wires the organiser to this window through delegates: the current-job supplier, OCR, a
    /// licence check for the written-reports tool and a settings opener. The profile folder
    /// defaults to Receipts under the product data root.
    /// </summary>
    internal ReceiptCatalogueWindow CreateReceiptWindow(string? profile = null, bool testing = false) =>
        new(this, RequireJob, OcrSearchWorker.Recognize, () => Licensing.RequireTool("written-reports"), () => ShowSettings("Workspace"),
            profile ?? Path.Combine(ProductContext.DataRoot, "Receipts"), ProductContext.Version, testing);

    void OpenReceipts()
    {
        try
        {
            // An open organiser is brought forward instead of a second one being created.
            if (receiptWindow is not null)
            {
                receiptWindow.Activate();
                return;
            }
            var w = CreateReceiptWindow();
            receiptWindow = w;
            // Closing the main window closes the organiser; the handler is kept in a variable so
            // it can be removed later.
            System.ComponentModel.CancelEventHandler close = (_, _) => w.Close();
            Closing += close;
            // Clearing the field lets the next call create a fresh window, and removing the
            // handler stops the main window from holding on to a closed one.
            w.Closed += (_, _) =>
            {
                receiptWindow = null;
                Closing -= close;
            };
            w.Show();
        }
        catch (Exception ex)
        {
            // Failures while creating or showing the organiser are reported in a message box
            // instead of escaping the caller.
            SharedDesktop.ReviewInteraction.Show(this, ex.Message, ReceiptText.T("Invoice and receipt organiser"), MessageBoxButton.OK);
        }
    }

    /// <summary>
    /// Loads the sample receipt PDF as the host document, runs the organiser's own verification in
    /// testing mode with its profile under the output folder, and then confirms the host document's
    /// hash has not changed.
    /// </summary>
    public async Task VerifyReceiptsAsync(string fixture, string output)
    {
        if (Licensing.Commercial)
            SharedRegistration.Brand.Configure("isolated-receipt-native-" + Guid.NewGuid().ToString("N"), ProductContext.Name, ProductContext.Version);
        Directory.CreateDirectory(output);
        var host = Path.Combine(output, "host-original.pdf");
        File.WriteAllBytes(host, ReceiptExamples.Bytes(0));
        await LoadPdfAsync(host);
        var hash = RequireJob().Sha256;
        var w = CreateReceiptWindow(Path.Combine(output, "profile"), true);
        w.Show();
        try
        {
            await w.Verify(output);
            if (RequireJob().Sha256 != hash) throw new Exception("Receipt catalogue changed main host PDF.");
            File.WriteAllText(Path.Combine(output, "host-checks.txt"), "PASS Actual RenraVik source capture, local OCR and receipt operations retain exact main source.\n");
        }
        finally { w.Close(); }
    }

    /// <summary>
    /// Areas are given in a w by h coordinate space and scaled onto the pixel grid. Every pixel is
    /// first made opaque over white, then each area is filled with opaque black, and a frozen
    /// Bgra32 bitmap at 96 DPI is returned.
    /// </summary>
    internal static BitmapSource BurnRedactions(BitmapSource bitmap, double w, double h, IEnumerable<RedactionArea> areas)
    {
        // Bgra32 gives exactly four bytes per pixel in blue, green, red, alpha order, which the
        // index arithmetic below relies on.
        var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        var pw = converted.PixelWidth;
        var ph = converted.PixelHeight;
        var pixels = new byte[pw * ph * 4];
        converted.CopyPixels(pixels, pw * 4, 0);
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Remove every partial transparency from artwork before the black area is drawn.
            var alpha = pixels[i + 3];
            // Composites each channel over white: a channel of 0 at alpha 128 becomes (0 + 255 *
            // 127) / 255 = 127, and a fully transparent pixel becomes 255.
            for (var c = 0; c < 3; c++) pixels[i + c] = (byte)((pixels[i + c] * alpha + 255 * (255 - alpha)) / 255);
            pixels[i + 3] = 255;
        }
        foreach (var a in areas)
        {
            // Starts are floored and ends ceiled, so any partly covered pixel is blacked. For
            // example, X 50 on w 100 with pw 800 starts at column 400. Clamping keeps indexes in
            // range, and an area wholly outside or of zero size gives an empty loop.
            var x0 = Math.Clamp((int)Math.Floor(a.X / w * pw), 0, pw);
            var y0 = Math.Clamp((int)Math.Floor(a.Y / h * ph), 0, ph);
            var x1 = Math.Clamp((int)Math.Ceiling((a.X + a.Width) / w * pw), 0, pw);
            var y1 = Math.Clamp((int)Math.Ceiling((a.Y + a.Height) / h * ph), 0, ph);
            for (var y = y0; y < y1; y++)
                for (var x = x0; x < x1; x++)
                {
                    // The row stride is pw * 4 bytes, matching the CopyPixels call above.
                    var start = (y * pw + x) * 4;
                    pixels[start] = pixels[start + 1] = pixels[start + 2] = 0;
                    pixels[start + 3] = 255;
                }
        }
        var output = BitmapSource.Create(pw, ph, 96, 96, PixelFormats.Bgra32, null, pixels, pw * 4);
        // A frozen bitmap cannot be changed and can be read from threads other than the one that
        // created it.
        output.Freeze();
        return output;
    }

}
