/*
 * MainWindow members that its partials and windows call and no file held: the factories of the
 * reviewed prepare-for-print windows (each commits its reviewed result as one history step), the
 * small steps the self-checks drive the real windows with, the job-steps window's helpers, and the
 * easy-layout, intake, shared-job and shared-package hand-overs.
 */
using System.Text.Json;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
    /// <summary>Native page renders in progress (ToolBitmapAsync); the shared-jobs checks wait until none runs.</summary>
    int renderBusy;

    internal StandardisePagesWindow CreateStandardisePagesWindow(Window? owner = null) =>
        new(this, RequireJob, (source, result, prepared) => AcceptReviewedDocumentAsync(source, result, "Standardise mixed pages",
            [PageStandardisation.RecipeRequest(prepared.Review.Options)])) { Owner = owner ?? this };

    internal SheetEditingWindow CreateSheetEditingWindow(Window? owner = null, int? sourcePage = null) =>
        new(this, CaptureSheetEditingState, ApplySheetEditsAsync, sourcePage) { Owner = owner ?? this };

    internal ThinLineRepairWindow CreateThinLineRepairWindow(Window? owner = null, int? page = null)
    {
        var window = new ThinLineRepairWindow(this, RequireJob, result => AcceptRepairAsync(result.Before.SourceSha256, result.Job,
            "Repair selected thin lines", new("thinlines", string.Join(",", result.Before.Request.Pages), 0, 0, 0, 0, result.Journal))) { Owner = owner ?? this };
        if (page is int p) window.PageRangeInput.Text = p.ToString();
        return window;
    }

    internal WhiteOverprintRepairWindow CreateWhiteOverprintRepairWindow(Window? owner = null, int? page = null)
    {
        var window = new WhiteOverprintRepairWindow(this, owner ?? this, RequireJob, result => AcceptRepairAsync(result.Before.SourceSha256, result.Job,
            "Repair white overprint", new("whiteoverprint", string.Join(",", result.Before.Request.Pages), 0, 0, 0, 0, result.Journal)), false);
        if (page is int p) window.PageRangeInput.Text = p.ToString();
        return window;
    }

    internal NeutralRgbCleanupWindow CreateNeutralRgbCleanupWindow() =>
        new(this, this, RequireJob, result => AcceptRepairAsync(result.Before.SourceSha256, result.Job,
            "Neutral RGB cleanup", new("neutralrgb", string.Join(",", result.Before.Request.Pages), 0, 0, 0, 0, result.Journal)));

    internal IccArtworkWindow CreateIccArtworkWindow() =>
        new(this, RequireJob, (source, result, prepared) => AcceptReviewedDocumentAsync(source, result, "ICC colours · photos, text & paths",
            [new("iccartwork", string.Join(",", prepared.Request.Pages), 0, 0, 0, 0,
                JsonSerializer.Serialize(new { Paints = prepared.SelectedPaintIds, Images = prepared.SelectedImageIds }))])) { Owner = this };

    internal IccConversionWindow CreateIccConversionWindow() =>
        new(this, RequireJob, (source, result, prepared) => AcceptReviewedDocumentAsync(source, result, "ICC colour conversion",
            [new("iccconvert", string.Join(",", prepared.Request.Pages), 0, 0, 0, 0, JsonSerializer.Serialize(prepared.SelectedPaintIds))])) { Owner = this };

    void ShowSemanticTaggingWindow() => new SemanticTaggingWindow(this) { Owner = this }.ShowDialog();

    /// <summary>A repair result replaces the open job only while it is still the job the review read.</summary>
    Task AcceptRepairAsync(string reviewedSha256, PdfJob result, string name, ToolRequest step)
    {
        var source = RequireJob();
        if (source.Sha256 != reviewedSha256) throw new LayoutException("The PDF changed after this review. Review it again.");
        return AcceptReviewedDocumentAsync(source, result, name, [step]);
    }

    // Self-check steps that drive the real windows.
    Task RunAsync() => Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle).Task;
    static async Task CheckClosedAsync(List<string> checks, Window window)
    {
        await CloseToolAsync(window);
        checks.Check(!window.IsVisible, "The window closes once its work has drained: " + window.Title);
    }
    /// <summary>Saves the policy editor as it is shown, before its decision button is pressed.</summary>
    static void CapturePolicyEditor(Window editor, string evidence)
    {
        var content = (FrameworkElement)editor.Content;
        content.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        using var stream = File.Create(Path.Combine(evidence, "workflow-policy-editor.png"));
        new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) } }.Save(stream);
    }
    /// <summary>The control a GangUi helper added for a label (tagged with it, or the next one after the label).</summary>
    static T FindField<T>(DependencyObject root, string label) where T : FrameworkElement =>
        root.Walk<T>().FirstOrDefault(field => Equals(field.Tag, label))
        ?? root.Walk<TextBlock>().Where(t => t.Text == label && t.Parent is Panel)
            .Select(t => ((Panel)t.Parent).Children.Cast<UIElement>().SkipWhile(c => c != t).Skip(1).FirstOrDefault() as T)
            .FirstOrDefault(field => field is not null)
        ?? throw new Exception("No field labelled " + label);
    /// <summary>Fills the item editor with the A7 NCR sample in five reversed-feed parts and accepts it.</summary>
    static Exception? FillEasyItemEditor(EasyProductionItemWindow editor)
    {
        try
        {
            FindField<ComboBox>(editor, "Sample artwork · choosing replaces this job's front/back").SelectedIndex = Array.FindIndex(ProductionSamples.All, s => s.Id == "ncr-a7") + 1;
            FindField<ComboBox>(editor, "Parts per complete set").SelectedItem = "5";
            FindField<ComboBox>(editor, "Pre-collated stock and output stack").SelectedIndex = 1;
            ClickButton(editor, "Use this job");
            if (editor.Result is null) throw new Exception("The easy production item was not accepted.");
            return null;
        }
        catch (Exception exception) { editor.Close(); return exception; }
    }
    static void ExportEasyKit(EasyProductionWindow window, EasyProductionSetup setup, string output) =>
        EasyProductionFiles.Export(window.Store, setup, Path.Combine(output, "kit"));

    // The job-steps window's helpers.
    /// <summary>The imposed sheets of a job and layout, each rendered as a frozen preview image.</summary>
    static async Task<IReadOnlyList<ImageSource>> RenderJobSheets(PdfJob document, LayoutSettings layout)
    {
        using var stream = new MemoryStream(document.Export(Imposer.Create(document.Pages, layout)));
        var pdf = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
        var sheets = new List<ImageSource>();
        for (int i = 0; i < pdf.PageCount; i++) sheets.Add(await RenderAsync(pdf, i, 1200, 12_000_000));
        return sheets;
    }
    /// <summary>What a later step starts from: the output of the steps before it.</summary>
    static string DescribeCollectionSetup(IReadOnlyList<JobStep> steps, int index) =>
        $"This step starts from the result of step {index}: " + string.Join(" → ", steps.Take(index).Select(s => s.Name)) + ".";
    /// <summary>Saves the retained original input of the job steps as a new PDF.</summary>
    Task CaptureOriginal(Window owner, JobTimeline timeline)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "PDF|*.pdf", FileName = "captured-original.pdf" };
        if (dialog.ShowDialog(owner) != true) return Task.CompletedTask;
        ProtectSource(dialog.FileName);
        timeline.Original.SaveNew(dialog.FileName, timeline.Original.SourceBytes());
        return Task.CompletedTask;
    }
    /// <summary>
    /// The original serialised, with each edited property taken from its control: an enum name, a
    /// check box state, text, blank for null, or a finite invariant-culture number.
    /// </summary>
    static System.Text.Json.Nodes.JsonNode EditNode(object original, Type type, Dictionary<string, FrameworkElement> fields)
    {
        var node = JsonSerializer.SerializeToNode(original, type)!.AsObject();
        foreach (var (name, editor) in fields)
        {
            var property = type.GetProperty(name)!;
            var kind = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            string text = (editor as TextBox)?.Text ?? "";
            node[name] = editor switch
            {
                ComboBox choice => JsonSerializer.SerializeToNode(Enum.Parse(kind, (string)choice.SelectedItem), kind),
                CheckBox check => check.IsChecked == true,
                _ when kind == typeof(string) => text,
                _ when text.Trim().Length == 0 && kind != property.PropertyType => null,
                _ => double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)
                    ? number : throw new LayoutException("Enter a finite number for " + name + ".")
            };
        }
        return node;
    }

    /// <summary>Imposes the open job with an easy-imposition layout, as one change, while the job is the one it was chosen for.</summary>
    internal async Task UseEasyLayoutAsync(string sourceSha256, LayoutSettings layout)
    {
        if (RequireJob().Sha256 != sourceSha256) throw new LayoutException("The PDF changed after this layout was prepared. Choose it again.");
        Imposer.Create(RequireJob().Pages, layout);
        changeName = "Easy imposition";
        ApplySettings(layout);
        await RefreshPreviewAsync();
    }
    /// <summary>The open job as complete repeat package bytes; the job and its history are left as they are.</summary>
    internal async Task<byte[]> CaptureSharedPackageAsync()
    {
        var document = RequireJob(); var layout = CurrentLayout(); var details = productionDetails with { Checks = ReadCheckOptions() };
        var proof = proofWorkingSha == document.Sha256 && proofLayoutSha == ProductionPackage.LayoutHash(layout) ? productionProof : null;
        var (original, steps, timeline) = (originalProductionSource, commands, jobTimeline);
        var path = Path.Combine(Path.GetTempPath(), "renravik-" + Guid.NewGuid().ToString("N") + ".renravikpack");
        try
        {
            await Task.Run(() => ProductionPackage.Save(path, document, original, layout, steps, details, proof, null, timeline, !ProductContext.IsOffice));
            return await File.ReadAllBytesAsync(path);
        }
        finally { File.Delete(path); }
    }
    /// <summary>
    /// Four 80 × 100 mm pages painted only in neutral RGB grey, which colour detection charges as
    /// colour; the replacement is the same size with other artwork.
    /// </summary>
    static byte[] GenerateColourSourcePdf(bool replacement)
    {
        using var document = new PdfSharp.Pdf.PdfDocument();
        for (int i = 0; i < 4; i++)
        {
            var page = document.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromMillimeter(80); page.Height = PdfSharp.Drawing.XUnit.FromMillimeter(100);
            using var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            int tone = replacement ? 96 : 128;
            graphics.DrawRectangle(new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(tone, tone, tone)), 20 + i * 10, replacement ? 120 : 40, 100, 60);
        }
        using var stream = new MemoryStream();
        document.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>
    /// Opens path through the real opening path, answering the import review it shows once that is
    /// ready: the main open with the review accepted, or an additional document whose review is
    /// closed (the refusal that cancelling gives is the expected outcome).
    /// </summary>
    async Task ReopenArtAsync(string path, bool accept)
    {
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            var review = OwnedWindows.OfType<ImportWindow>().Single();
            await (review.Ready ?? Task.CompletedTask);
            if (accept) Click(review.AcceptButton); else review.Close();
        }), DispatcherPriority.ApplicationIdle);
        if (accept) await LoadPdfAsync(path);
        else try { await OpenAdditionalDocumentAsync(path); } catch (LayoutException) { }
    }

    /// <summary>The connection the shared-jobs window last used, offered again when it reconnects.</summary>
    internal SharedConnection? LastSharedConnection { get; set; }
    /// <summary>The open job's working PDF and layout, as a shared revision carries them.</summary>
    internal SharedSnapshot CaptureSharedSnapshot()
    {
        var document = RequireJob();
        return new(Path.GetFileName(document.SourcePath), document.SourceBytes(), CurrentLayout());
    }
    internal int PageCount(PdfJob document) => document.Pages.Count;
    /// <summary>
    /// Replaces the open job with an intake assembly saved in archiveFolder, as one change that also
    /// notes where the originals are retained; the job must still be the one the workshop opened on.
    /// The selected originals and the retained copies become protected sources.
    /// </summary>
    internal async Task AcceptIntakeAsync(PdfJob combined, string archiveFolder, string? expectedSha256, string[] originals)
    {
        if (busy) throw new LayoutException("Wait for the current document operation to finish.");
        if (job?.Sha256 != expectedSha256) throw new LayoutException("The main job has changed. Close and reopen this assembly before replacing it.");
        foreach (var path in originals.Concat(Directory.GetFiles(archiveFolder, "*", SearchOption.AllDirectories))) protectedSources.Add(Path.GetFullPath(path));
        var settings = ReadSettings();
        busy = true; debounce.Stop();
        try
        {
            productionDetails = productionDetails with { OperatorInstructions = (productionDetails.OperatorInstructions + "\nOriginals retained in " + archiveFolder + "; repeat from its Combined.pdf, not the separate source files.").Trim() };
            commands = []; changeName = "Assemble captured PDFs"; job = combined;
            ApplySettings(settings with { SelectedPage = 0 }); await DisplayJobAsync(); CommitHistory();
        }
        finally { busy = false; }
    }
}

/// <summary>What an edit of the job-steps draft changed: the 1-based positions of the edited steps.</summary>
internal static class TimelineReview
{
    internal static int[] Classify(IReadOnlyList<JobStep> before, IReadOnlyList<JobStep> after) =>
        [.. Enumerable.Range(0, Math.Max(before.Count, after.Count)).Where(i => i >= before.Count || i >= after.Count || !Equals(before[i], after[i])).Select(i => i + 1)];
    internal static string Describe(int[] changed) => changed.Length == 0
        ? "No step settings changed."
        : $"Step {changed[0]} changed: it and every later step are recalculated from the original input.";
}
