/*
 * Builds one of four export products from the open job and layout, previews its pages, and writes
 * it with its side files. The mode list picks the path. Index 0 renders watermarked proof pages
 * through the host and packs them with DeliveryPdf.Proof, while 1 to 3 run PrintDelivery
 * preparation and checks on a worker thread. Every settings change bumps a generation counter, and
 * a build counts as prepared only if it finishes with that counter unchanged; saving refuses
 * anything else. Saving rechecks that the job, layout and production details still match, applies
 * document properties, may pass a release review, then writes vault entries, reports, an operator
 * sheet and a ZIP.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace RenraVik.App;

/// <summary>
/// Reads production details, the recorded proof, the output folder and the production store
/// straight from the host each time they are needed, instead of copying them when the window is
/// built.
/// </summary>
sealed class ExportWindow : Window
{
    private readonly MainWindow host;
    private readonly PdfJob source;
    private readonly LayoutPlan layout;
    private readonly PrintCheckOptions checks;
    /// <summary>
    /// Completed by the Loaded handler once the first build ends, whether it succeeded or not, so
    /// callers can await the window's first preview through InitialBuild.
    /// </summary>
    private readonly TaskCompletionSource initialBuild = new();
    /// <summary>
    /// Starts from the source PDF's own properties and is replaced only when the properties dialog
    /// returns a result; it is applied to the bytes at save time, never during a build.
    /// </summary>
    private DeliverySettings documentSettings;
    private readonly PageNavigator outputNavigator = new();
    private readonly TextBlock outputDimensions = new();
    private readonly CheckBox bundle = new()
    {
        Content = "Also create a ZIP containing only this delivery and its reports",
        ToolTip = "Includes this exported PDF and selected generated instructions/check reports. Never includes working jobs, repeat packages, source assets or vault passwords."
    };
    /// <summary>
    /// The PDF from the last completed build, used for page navigation and for counting pages in
    /// the properties dialog; Invalidate does not clear it, so it can outlive the proof or delivery
    /// it came from.
    /// </summary>
    private byte[] previewBytes;
    /// <summary>
    /// Incremented by every page render, so that when renders overlap only the latest may set the
    /// image.
    /// </summary>
    private int previewGeneration;
    internal readonly Image Preview = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    internal readonly TextBox DpiInput = new();
    internal readonly TextBox DensityInput = new();
    /// <summary>
    /// Index order is relied on throughout: 0 customer proof, 1 printer PDF, 2 vector source order,
    /// 3 unchanged reading copy; tests such as SelectedIndex &gt;= 2 depend on it.
    /// </summary>
    internal readonly System.Windows.Controls.ComboBox ModeInput = new()
    { ItemsSource = new[] { "Customer screen proof", "Printer PDF · preserve vectors", "Vector PDF · source page order", "Reading PDF · keep existing tags" }, SelectedIndex = 0 };
    private readonly CheckBox reader = new() { Content = "Customer reading order", IsChecked = true };
    private readonly CheckBox cover = new() { Content = "Include explanatory cover / job layout", IsChecked = true };
    private readonly CheckBox requireFonts = new() { Content = "Require embedded font resources", IsChecked = true };
    private readonly CheckBox allowWarnings = new() { Content = "Allow warnings / incomplete checks, disclosed in report" };
    private readonly CheckBox ticket = new() { Content = "Save a separate operator instruction sheet", IsChecked = true };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap };
    private readonly System.Windows.Controls.Button preview = new() { Content = "Build preview / run checks" };
    private readonly System.Windows.Controls.Button save = new() { Content = "Save selected export…", IsEnabled = false };
    private readonly System.Windows.Controls.Button cancel = new() { Content = "Cancel / close" };
    /// <summary>
    /// A successful build fills proof for mode 0 or delivery for modes 1 to 3; Invalidate clears
    /// both.
    /// </summary>
    private PrinterDelivery delivery;
    private byte[] proof;
    /// <summary>
    /// True while a build or save runs; it blocks re-entry, the properties dialog and closing the
    /// window.
    /// </summary>
    private bool working;
    /// <summary>
    /// Polled by the proof renderer between pages and checked once after each build; printer
    /// preparation does not read it while it runs.
    /// </summary>
    private bool cancelled;
    private int generation;
    /// <summary>
    /// Generation of the last build that completed; -1 means nothing can be saved before the first
    /// build.
    /// </summary>
    private int preparedGeneration = -1;
    internal Task InitialBuild => initialBuild.Task;
    internal byte[] PreparedProof => proof;
    internal PrinterDelivery PreparedPrinter => delivery;

    /// <summary>
    /// Asks the navigator for int.MaxValue and renders, then throws unless the navigator sits on
    /// its Maximum, an image is shown and the dimension text holds millimetres.
    /// </summary>
    internal async Task VerifyLastPageAsync()
    {
        outputNavigator.Set(int.MaxValue, false);
        await ShowOutputPageAsync();
        if (outputNavigator.Value != outputNavigator.Maximum || Preview.Source is null || !outputDimensions.Text.Contains("mm"))
            throw new Exception("Output page navigation or dimensions failed.");
    }
    internal Action<ProductionReleaseWindow> ReleaseReviewForVerification { get; set; }
    internal string ExportStatus => status.Text;
    /// <summary>
    /// Builds the whole UI in code: title on top, buttons and a scrolling status at the bottom, a
    /// 335-wide settings column on the left and the page preview on the right. Every setting
    /// handler wired here ends in Invalidate, BuildAsync or SaveAsync.
    /// </summary>
    public ExportWindow(MainWindow host, PdfJob source, LayoutPlan layout, PrintCheckOptions checks, ProofOptions defaults)
    {
        this.host = host; this.source = source; this.layout = layout; this.checks = checks;
        Owner = host; Title = "Export for customer or printer"; Width = 1100; Height = 820; MinWidth = 850; MinHeight = 650; Background = Brushes.White;
        // Reads the source PDF's current document information so the properties dialog opens with
        // it; the security value and the remaining arguments are defaults until that dialog
        // replaces them.
        documentSettings = new DeliverySettings(DocumentDelivery.ReadProperties(source.SourceBytes()),
            new OutputSecurity(false, "", "", true, true, false, false, true, true, false, true), "", "", true);
        DpiInput.Text = defaults.Dpi.ToString(); DensityInput.Text = defaults.Density.ToString();
        var root = new DockPanel { Margin = new(24), Background = Brushes.White }; Content = root;
        var title = new TextBlock { Text = "Customer proof or printer PDF", FontSize = 25, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 18) };
        DockPanel.SetDock(title, Dock.Top); root.Children.Add(title);
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        var buttons = new WrapPanel(); buttons.Children.Add(preview); buttons.Children.Add(save); buttons.Children.Add(cancel); footer.Children.Add(buttons);
        footer.Children.Add(new ScrollViewer { Content = status, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        root.Children.Add(footer);
        var body = new Grid();
        body.ColumnDefinitions.Add(new() { Width = new(335) }); body.ColumnDefinitions.Add(new());
        root.Children.Add(body);
        var side = new StackPanel { Margin = new(0, 0, 20, 12) };
        body.Children.Add(new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        side.Children.Add(ModeInput);
        var proofPanel = new StackPanel();
        side.Children.Add(proofPanel);
        proofPanel.Children.Add(reader);
        proofPanel.Children.Add(cover);
        proofPanel.Children.Add(new TextBlock { Text = "Screen proof DPI · 48–96" });
        // Options checks the DPI range again with CheckedInt when a build runs.
        proofPanel.Children.Add(NumericInput.Wrap(DpiInput, 48, 96, 1));
        proofPanel.Children.Add(new TextBlock { Text = "Diagonal PROOF density · 15–65%" });
        proofPanel.Children.Add(NumericInput.Wrap(DensityInput, 15, 65, 1));
        proofPanel.Children.Add(new TextBlock
        {
            Text = "The watermark is baked into low-resolution artwork images. Original vectors, text objects and high-resolution images are excluded. This discourages reuse but cannot guarantee copy prevention. The preview on the right shows a watermarked artwork page; the cover comes before it in the PDF.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 12, 0, 12)
        });
        var printerPanel = new StackPanel { Visibility = Visibility.Collapsed };
        side.Children.Add(printerPanel);
        printerPanel.Children.Add(requireFonts);
        printerPanel.Children.Add(allowWarnings);
        printerPanel.Children.Add(ticket);
        printerPanel.Children.Add(new TextBlock
        {
            Text = $"Selected checks: {string.Join(", ", checks.Selected ?? PrintInspection.Groups)}\n\nMinimum image DPI: {checks.MinimumDpi:0.#}\nMinimum line width: {checks.MinimumLinePt:0.###} pt\n\nExisting embedded fonts, image samples, vector lines and overprint operators are preserved. RenraVik-added fonts are embedded. No artificial image upsampling, global line widening or global overprint switch is applied.\n\nRequired missing fonts and confirmed errors block delivery. Use Recover missing fonts when a dependable replacement is available; otherwise correct them in the source application. Warnings/incomplete checks require the option above; their report accompanies the PDF. Set thresholds and check selection in the main Checks tab.\n\nPDF/X, ICC colour conversion and separation simulation are not certified by this exporter.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 12, 0, 12)
        });
        var properties = new Button { Content = "Document properties / security…" };
        side.Children.Add(properties);
        properties.Click += (_, _) =>
        {
            // Ignored during a build or save, so the settings used by that operation cannot change
            // under it.
            if (working) return;
            // Before any build the count is estimated. An 8-page source laid on 4 sheets gives 9
            // for the proof, 8 for the vector modes and 4 for the printer PDF. After a build the
            // produced PDF is parsed for the exact number.
            int pageCount = previewBytes is not null ? PdfJob.FromBytes(previewBytes, source.SourcePath).Pages.Count :
                ModeInput.SelectedIndex == 0 ? source.Pages.Count + 1 : ModeInput.SelectedIndex >= 2 ? source.Pages.Count : layout.Sheets.Count;
            var settings = new OutputSettingsWindow(this, documentSettings, pageCount, false);
            if (settings.ShowDialog() == true && settings.Result is not null)
            {
                documentSettings = settings.Result;
                // Properties are not tied to the generation, so changing them does not force a
                // rebuild.
                status.Text = "Delivery properties updated. They will be applied when saving; passwords stay in the private vault when enabled.";
            }
        };
        var vault = new Button { Content = "Open delivery password vault…" };
        vault.Click += (_, _) => new PasswordVaultWindow(this).Show();
        side.Children.Add(vault);
        side.Children.Add(bundle);
        side.Children.Add(new TextBlock
        {
            Text = host.productionDetails.ReleasePolicy is null
                ? "Production release gate: off. Enable operator review or proof approval in Production centre → Job & approval."
                : host.productionDetails.ReleasePolicy.RequireRecordedProofApproval
                    ? "Production release gate: a matching recorded proof approval and your explicit release decision are required for printer/vector output. Customer proof export remains available."
                    : "Production release gate: your explicit operator review is required for printer/vector output.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 8)
        });
        side.Children.Add(summary);
        // The discard makes the render fire-and-forget; ShowOutputPageAsync catches its own
        // exceptions into the status text.
        outputNavigator.Changed += page => _ = ShowOutputPageAsync();
        var previewPanel = new DockPanel();
        DockPanel.SetDock(outputNavigator, Dock.Top);
        previewPanel.Children.Add(outputNavigator);
        DockPanel.SetDock(outputDimensions, Dock.Bottom);
        previewPanel.Children.Add(outputDimensions);
        previewPanel.Children.Add(Preview);
        var previewBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(227, 235, 240)), Padding = new(16), Child = previewPanel
        };
        Grid.SetColumn(previewBorder, 1); body.Children.Add(previewBorder);
        ModeInput.SelectionChanged += (_, _) =>
        {
            // Collapsing instead of removing keeps each panel's checkboxes and values across mode
            // switches.
            proofPanel.Visibility = ModeInput.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            printerPanel.Visibility = ModeInput.SelectedIndex != 0 ? Visibility.Visible : Visibility.Collapsed;
            // The operator sheet only applies to modes 0 and 1, and SaveToAsync writes it only
            // when the index is below 2.
            ticket.IsEnabled = ModeInput.SelectedIndex < 2;
            // Mode 3 saves the working PDF unchanged, so neither properties nor the vault can
            // apply to it.
            properties.IsEnabled = vault.IsEnabled = ModeInput.SelectedIndex != 3;
            // Runs before the mode 3 notice so that notice replaces Invalidate's generic status
            // text.
            Invalidate();
            if (ModeInput.SelectedIndex == 3)
                status.Text = "This mode saves the complete working PDF unchanged, including existing tags and document information. Property/security changes and operator-sheet output are unavailable in this exact-copy mode. It does not certify accessibility or remove hidden information.";
        };
        // Bumping generation makes any build still running drop its result at its token check, and
        // leaves preparedGeneration behind, so saving is refused until a fresh build finishes.
        void Invalidate()
        {
            generation++; proof = null; delivery = null; save.IsEnabled = false;
            status.Text = "Settings changed. Build the preview / run checks again.";
        }
        DpiInput.TextChanged += (_, _) => Invalidate();
        DensityInput.TextChanged += (_, _) => Invalidate();
        // The preview and save buttons are not in this list; every option that changes the output
        // is.
        foreach (var option in new[] { reader, cover, requireFonts, allowWarnings, ticket })
        {
            option.Checked += (_, _) => Invalidate();
            option.Unchecked += (_, _) => Invalidate();
        }
        preview.Click += async (_, _) => await BuildAsync();
        save.Click += async (_, _) => await SaveAsync();
        // During a build or save, the flag only asks the running work to stop, and the window
        // stays open.
        cancel.Click += (_, _) => { cancelled = true; if (!working) Close(); else status.Text = "Cancelling after the current page…"; };
        // Closing is refused while work runs; the user must close again once the flag has stopped
        // it.
        Closing += (_, e) => { if (working) { cancelled = true; e.Cancel = true; status.Text = "Cancelling after the current page…"; } };
        // Builds immediately on opening, so the first preview needs no click.
        Loaded += async (_, _) => { try { await BuildAsync(); } finally { initialBuild.TrySetResult(); } };
    }
    /// <summary>
    /// double.Parse throws on text that is not a number, and builds show that message. DPI is
    /// range-checked here; density is passed as typed and left to options.Validate.
    /// </summary>
    private ProofOptions Options() => new(
        DocumentTools.CheckedInt(double.Parse(DpiInput.Text), 48, 96, "proof DPI"),
        double.Parse(DensityInput.Text), reader.IsChecked == true, cover.IsChecked == true);
    private async Task ShowOutputPageAsync()
    {
        if (previewBytes is null) return;
        // Claims this render's turn; a later render makes this one stop before touching the image.
        int token = ++previewGeneration;
        // Copied to a local so a build replacing previewBytes mid-render does not change the bytes
        // being read.
        byte[] bytes = previewBytes;
        // Navigator values start at 1, while GetPage takes a zero-based index.
        int index = outputNavigator.Value - 1;
        try
        {
            using var stream = new MemoryStream(bytes);
            var document = await PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
            PdfPage page = document.GetPage((uint)index);
            try
            {
                using var rendered = new InMemoryRandomAccessStream();
                // DestinationWidth fixes the bitmap at 1100 pixels wide, and its height follows
                // the page's aspect ratio.
                await page.RenderToStreamAsync(rendered, new PdfPageRenderOptions { DestinationWidth = 1100 });
                rendered.Seek(0); using var input = rendered.AsStreamForRead();
                var image = new BitmapImage();
                // OnLoad decodes the whole image before the stream is disposed at the end of this
                // scope, and Freeze makes the bitmap immutable.
                image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = input; image.EndInit();
                image.Freeze();
                // A newer render has started, so this older image is dropped.
                if (token != previewGeneration) return;
                Preview.Source = image;
                // Windows.Data.Pdf reports page size in 1/96-inch units, so multiplying by 25.4/96
                // gives millimetres: a width of 793.7 becomes 210 mm.
                outputDimensions.Text = $"Page {index + 1} · {page.Size.Width * 25.4 / 96:0.###} × {page.Size.Height * 25.4 / 96:0.###} mm";
            }
            finally { page?.Dispose(); }
        }
        catch (Exception e) { status.Text = "Preview: " + e.Message; }
    }
    /// <summary>
    /// Produces the output for the current mode, shows its first relevant page and decides whether
    /// saving is allowed. Results are kept only if generation still equals the token taken at the
    /// start.
    /// </summary>
    internal async Task BuildAsync()
    {
        if (working) return; working = true; cancelled = false;
        // Compared after each slow step; a settings change meanwhile makes the build end without
        // storing anything.
        int token = generation;
        int mode = ModeInput.SelectedIndex;
        preview.IsEnabled = save.IsEnabled = false;
        try
        {
            if (mode == 0)
            {
                var options = Options(); options.Validate();
                // The host reports progress through the status callback and polls cancelled
                // between pages.
                var pages = await host.RenderProofPagesAsync(source, layout, options, t => status.Text = t, () => cancelled);
                // Packing runs on a worker thread so the window stays responsive.
                byte[] generated = await Task.Run(() => DeliveryPdf.Proof(pages, source, layout, options));
                if (token != generation) return; proof = generated;
                // Shows the first artwork page at once; an empty page list throws here, and the
                // catch reports it.
                using var stream = new MemoryStream(pages[0].Png);
                var b = new BitmapImage(); b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad;
                b.StreamSource = stream; b.EndInit(); b.Freeze(); Preview.Source = b;
                summary.Text = $"{pages.Count} watermarked artwork pages{(options.Cover ? " plus explanatory information pages" : "")}. Maximum {options.Dpi} DPI; {options.Density:0}% watermark density.";
            }
            else
            {
                status.Text = "Checking source and final printer PDF…";
                bool required = requireFonts.IsChecked == true;
                // Mode 3 and mode 2 check the source in reading order with the layout, while mode
                // 1 prepares the imposed printer PDF from the layout settings.
                var result = await Task.Run(() => mode == 3 ? PrintDelivery.PrepareSourceReader(source, layout, checks, required)
                    : mode == 2 ? PrintDelivery.PrepareReader(source, layout, checks, required)
                    : PrintDelivery.Prepare(source, layout.Settings, checks, required));
                var preview = await host.PrinterPreviewAsync(result.Pdf);
                if (token != generation) return;
                delivery = result;
                // Materialized once so the count, the first six and the remainder all come from
                // the same findings.
                var unresolved = result.Issues.ToArray();
                summary.Text = result.HasErrors ? "Export blocked: confirmed errors must be corrected."
                    : unresolved.Length == 0 ? "Selected checks passed."
                    : "Warnings or incomplete checks need review.";
                // Shows at most six findings; page numbers are shown from 1, so a finding on page
                // index 0 reads "page 1".
                status.Text = string.Join("\n\n", unresolved.Take(6).Select(i => $"{i.Outcome} · {i.Group} · {(i.Page is null ? "" : "page " + (i.Page + 1) + " · ")}{i.Title}\n{i.Detail}"));
                // With 10 findings, this adds "4 more findings".
                if (unresolved.Length > 6) status.Text += $"\n\n{unresolved.Length - 6} more findings are included in the saved check report.";
                Preview.Source = preview;
            }
            // Cancellation is only noticed here, after the work; the catch turns it into a status
            // message.
            if (cancelled) throw new OperationCanceledException("Export cancelled.");
            previewBytes = mode == 0 ? proof : delivery?.Pdf;
            if (previewBytes is not null)
            {
                var produced = PdfJob.FromBytes(previewBytes, source.SourcePath);
                // Passes 2 rather than 1 when the proof has a cover, matching the on-screen note
                // that the cover comes before the shown artwork page.
                outputNavigator.SetRange(produced.Pages.Count, mode == 0 && cover.IsChecked == true ? 2 : 1);
                await ShowOutputPageAsync();
            }
            // Marks this build as saveable; SaveToAsync compares it with generation.
            preparedGeneration = token;
            // A proof is always saveable. Printer output needs no confirmed errors and either no
            // findings or the allow-warnings option.
            save.IsEnabled = mode == 0 || (delivery is not null && !delivery.HasErrors && (!delivery.Issues.Any() || allowWarnings.IsChecked == true));
            if (mode == 0) status.Text = "Preview ready. The cover explains reading order, production page order and proof restrictions.";
        }
        catch (Exception e)
        {
            // Any failure, including bad numbers or cancellation, leaves the build unprepared and
            // save disabled.
            status.Text = e.Message;
            save.IsEnabled = false;
        }
        finally { working = false; preview.IsEnabled = true; }
    }
    /// <summary>
    /// Picks a file name from the mode and hands the path to SaveToAsync, which does every check
    /// again.
    /// </summary>
    private async Task SaveAsync()
    {
        // Gives an early message before the dialog opens; SaveToAsync checks the same again.
        if (preparedGeneration != generation) { status.Text = "Build a fresh preview before saving."; return; }
        bool isProof = ModeInput.SelectedIndex == 0;
        if ((isProof ? proof : delivery?.Pdf) is null) return;
        // A source named leaflet.pdf suggests leaflet-CUSTOMER-PROOF.pdf as a proof; printer
        // output takes its suffix from the host.
        var dialog = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            InitialDirectory = host.PreferredOutputFolder,
            FileName = Path.GetFileNameWithoutExtension(source.SourcePath) + (isProof ? "-CUSTOMER-PROOF.pdf"
                : ModeInput.SelectedIndex == 3 ? "-KEEP-DOCUMENT-STRUCTURE.pdf"
                : ModeInput.SelectedIndex == 2 ? "-VECTOR-READING-ORDER.pdf"
                : host.PrintFileSuffix + ".pdf")
        };
        if (dialog.ShowDialog(this) != true) return;
        await SaveToAsync(dialog.FileName);
    }
    /// <summary>
    /// Writes the prepared output and its companions to destination. It returns false on refusal,
    /// cancellation or failure, and true only after every requested file is written.
    /// </summary>
    internal async Task<bool> SaveToAsync(string destination)
    {
        if (working || preparedGeneration != generation) { status.Text = "Build a fresh preview before saving."; return false; }
        bool isProof = ModeInput.SelectedIndex == 0;
        byte[] data = isProof ? proof : delivery?.Pdf;
        if (data is null) return false;
        // Repeats the save-button rule so a caller that skips the button gets the same gate.
        if (!isProof && (delivery.HasErrors || (delivery.Issues.Any() && allowWarnings.IsChecked != true)))
        {
            status.Text = "Correct confirmed errors and explicitly review any remaining findings before saving.";
            return false;
        }
        working = true; save.IsEnabled = false;
        try
        {
            // The exact-copy mode needs a commercial licence; the other modes accept the trial
            // tier.
            Licensing.Require(ModeInput.SelectedIndex == 3 ? LicenceTier.Commercial : LicenceTier.Trial, "PDF export");
            // Compares the host's current job hash and layout hash with those this export was
            // built from.
            bool SameSource() => host.RequireJob().Sha256 == source.Sha256 && ProductionPackage.LayoutHash(host.CurrentLayout()) == ProductionPackage.LayoutHash(layout.Settings);
            if (!SameSource()) throw new LayoutException("The working PDF or layout changed after the export was prepared. Reopen export and review the current revision.");
            // Snapshot the exact production evidence that this file is expected to carry.
            // A late change in job notes or the current proof must not creep into an already reviewed export.
            var details = host.productionDetails;
            // Copied so later changes to the host's proof cannot alter what the release review
            // sees.
            byte[] approvedProof = host.productionProof is null ? null : host.productionProof.ToArray();
            string detailsIdentity = JsonSerializer.Serialize(details);
            string proofIdentity = approvedProof is null ? null : ProductionPackage.Hash(approvedProof);
            // Serialized details and the proof hash are compared with the snapshot; any difference
            // means the reviewed state no longer holds.
            bool SameProduction() => SameSource() && preparedGeneration == generation
                && JsonSerializer.Serialize(host.productionDetails) == detailsIdentity
                && (host.productionProof is null ? null : ProductionPackage.Hash(host.productionProof)) == proofIdentity;
            var deliveryFiles = new List<string> { destination };
            // Eight hex digits of a fresh GUID make the ZIP name differ between saves to the same
            // destination.
            string bundleStem = Path.Combine(Path.GetDirectoryName(destination), Path.GetFileNameWithoutExtension(destination)) + "-" + Guid.NewGuid().ToString("N")[..8];
            // Mode 3 is an exact copy, so document properties and security are applied only in the
            // other modes.
            if (ModeInput.SelectedIndex != 3)
                data = await Task.Run(() => DocumentDelivery.Apply(data, documentSettings.Properties, documentSettings.Security));
            // Rechecked after Apply, because the host may change while the worker thread runs.
            if (!SameProduction())
                throw new LayoutException("The job or export settings changed during preparation. Rebuild and review before saving.");
            ProductionReleaseRecord release = null;
            // A release review applies only to printer or vector output, and only when a release
            // policy is set.
            if (!isProof && details.ReleasePolicy is not null)
            {
                var review = new ProductionReleaseWindow(this, source, layout.Settings, details, approvedProof, delivery, data,
                    ModeInput.SelectedIndex >= 2 ? ProductionReleaseMode.Vector : ProductionReleaseMode.Print,
                    new ReleaseDecisions(allowWarnings.IsChecked == true, allowWarnings.IsChecked == true), SameProduction);
                // The verification hook takes the place of the modal dialog, and its Result is
                // read the same way.
                if (ReleaseReviewForVerification is not null) ReleaseReviewForVerification(review);
                else review.ShowDialog();
                release = review.Result;
                // A missing result means nothing was released, and no file has been written yet.
                if (release is null) { status.Text = "Export cancelled or held by production release review. No output was written."; return false; }
                if (!SameProduction()) throw new LayoutException("The job changed after release review. Nothing was released; rebuild and review the current revision.");
            }
            // The vault is checked and read before the PDF is written, so a vault failure stops
            // the export before any output exists.
            if (ModeInput.SelectedIndex != 3 && documentSettings.Security.Enabled && documentSettings.Remember) { PasswordVault.EnsureAvailable(); new PasswordVault(null).Read(); }
            // A released export also hands the host the check report bytes, which are saved with
            // the release record.
            if (release is null) host.SaveDeliveryFile(destination, data, source, isProof);
            else host.SaveReleasedDelivery(destination, data, source, release, ProductionRelease.CheckReportBytes(delivery));
            // The neighbouring sidecars are part of the release artefact, even when the main
            // PDF is later copied in a separately named bundle.
            if (release is not null) { deliveryFiles.Add(destination + ".release.json"); deliveryFiles.Add(destination + ".release-checks.json"); }
            // The entry records the full path and the SHA-256 of the final bytes after Apply, so
            // it identifies the exact protected file.
            if (ModeInput.SelectedIndex != 3 && documentSettings.Security.Enabled && documentSettings.Remember)
                new PasswordVault(null).Save(new VaultEntry(Guid.NewGuid().ToString("N"), Path.GetFullPath(destination),
                    Convert.ToHexString(SHA256.HashData(data)), documentSettings.Recipient, documentSettings.Purpose,
                    DateTime.UtcNow, documentSettings.Security.UserPassword, documentSettings.Security.OwnerPassword));
            // A saved proof becomes the host's recorded production proof; printer output is only
            // logged as an event.
            if (isProof) host.CaptureProductionProof(source, layout.Settings, data, destination);
            else host.productionStore.Event("Printer / vector PDF exported", source, host.productionDetails, destination);
            if (!isProof && delivery is not null)
            {
                // A separate GUID gives the reports names of their own, unlike the bundle stem.
                string stem = Path.Combine(Path.GetDirectoryName(destination), Path.GetFileNameWithoutExtension(destination)) + "-" + Guid.NewGuid().ToString("N")[..8];
                string checkPath = stem + "-checks.json";
                // Source and output checks are written together as indented JSON.
                string checkReport = JsonSerializer.Serialize(new { Source = delivery.SourceChecks, Output = delivery.OutputChecks }, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(checkPath, checkReport);
                deliveryFiles.Add(checkPath);
                // The sheet is built from the delivery plan and kept apart from the press PDF.
                if (ticket.IsChecked == true && ModeInput.SelectedIndex < 2)
                {
                    await File.WriteAllBytesAsync(stem + "-operator.pdf", DeliveryPdf.OperatorTicket(source, delivery.Plan));
                    deliveryFiles.Add(stem + "-operator.pdf");
                }
            }
            // The ZIP holds only the files gathered in deliveryFiles during this save.
            if (bundle.IsChecked == true)
            {
                await Task.Run(() => DeliveryBundle.Save(bundleStem + "-delivery.zip", deliveryFiles, source.Sha256, isProof ? "Customer screen proof" : "Printer / vector delivery"));
            }
            status.Text = "Saved: " + destination +
                      (release is null ? "" : " · exact operator release record saved beside PDF") +
                      (isProof ? " · customer screen proof, not for production"
                      : ModeInput.SelectedIndex == 3 ? " · complete working PDF copied with existing document structure and check report"
                      : ModeInput.SelectedIndex == 2 ? " · vector reading-order PDF and accompanying check report"
                      : " · printer PDF and accompanying check report; operator sheet is separate from the press forms.");
            return true;
        }
        catch (Exception e) { status.Text = "Export could not complete all requested files: " + e.Message; return false; }
        finally { working = false; save.IsEnabled = true; }
    }
}
