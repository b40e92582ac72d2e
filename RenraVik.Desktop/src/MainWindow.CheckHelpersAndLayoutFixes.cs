/*
 * Self-check helpers and layout-fix wiring for the main window. Each Require helper either appends
 * a message to a shared checks list or throws, so the list holds only the conditions that passed,
 * in order. Small factory methods bind arguments into lambdas that the check routines run later or
 * hand to the rejection helpers. The screenshot methods render visual content to PNG files. The
 * remaining methods update window fields such as productionDetails, committed and ocrSearch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Pdf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// This is async void, so its own catch is the only place its exceptions are handled: they go
    /// to failed, and then the window is closed. On success the window stays open, and the raised
    /// Click on "Use these marks" is the step that acts on it.
    /// </summary>
    async void ConfirmNativeMarks(BoxMarksWindow window, string output, Action<bool, string> require, Action<Exception> failed)
    {
        try
        {
            await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(output, "01-box-marks.png"));
            // The screenshot is taken before this check, so the image exists even if the check
            // fails.
            require(window.Read().Sets.Length == 3, "Native form retains independent mark sets");
            ((UIElement)LabelledButton(window, "Use these marks")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
        catch (Exception exception)
        {
            failed(exception);
            window.Close();
        }
    }

    /// <summary>
    /// A null Content gives null from ?.ToString(), so it never matches a non-null label.
    /// </summary>
    static Func<CheckBox, bool> HasLabel(string label) => c => c.Content?.ToString() == label;

    /// <summary>
    /// The message is added only after the condition holds. A failure throws before anything is
    /// recorded.
    /// </summary>
    static void RequireCheck(List<string> checks, bool condition, string message)
    {
        if (!condition) throw new Exception(message);
        checks.Add(message);
    }

    static void RequireState(List<string> checks, bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
        checks.Add(message);
    }

    /// <summary>
    /// Unlike the two helpers above, this one records the label with a "PASS " prefix.
    /// </summary>
    static void RequirePass(List<string> checks, bool condition, string label)
    {
        if (!condition) throw new Exception(label);
        checks.Add("PASS " + label);
    }

    /// <summary>
    /// Only these four exception types count as a rejection, and any other exception escapes
    /// unrecorded. If action returns normally, rejected stays false and RequirePass throws with
    /// label.
    /// </summary>
    static void RequireRejected(List<string> checks, Action action, string label)
    {
        var rejected = false;
        try
        {
            action();
        }
        catch (Exception exception) when (exception is LayoutException or IOException or ArgumentException or OperationCanceledException)
        {
            rejected = true;
        }
        RequirePass(checks, rejected, label);
    }

    /// <summary>
    /// Only LayoutException counts as rejection, and other exceptions propagate. If action
    /// completes, the method throws a plain Exception named after the check.
    /// </summary>
    static void RequireLayoutRejected(List<string> checks, Action action, string name)
    {
        try
        {
            action();
        }
        catch (LayoutException)
        {
            checks.Add(name);
            return;
        }
        throw new Exception(name);
    }

    static async Task RequireLayoutRejectedAsync(List<string> checks, Func<Task> action, string label)
    {
        try
        {
            // Awaiting the task means an exception stored in it is thrown here, so a failure that
            // surfaces asynchronously is still caught.
            await action();
        }
        catch (LayoutException)
        {
            checks.Add(label);
            return;
        }
        // It differs from RequireLayoutFailureAsync only in throwing InvalidOperationException on
        // success.
        throw new InvalidOperationException(label);
    }

    static async Task RequireLayoutFailureAsync(List<string> checks, Func<Task> action, string name)
    {
        try
        {
            await action();
        }
        catch (LayoutException)
        {
            checks.Add(name);
            return;
        }
        throw new Exception(name);
    }

    static Func<OpenDocumentChoice, bool> IsEitherDocument(Guid first, Guid second) => c => c.Id == first || c.Id == second;

    /// <summary>
    /// Rows match when both SourceId and Page are equal, whatever their other fields hold.
    /// </summary>
    static Func<DocumentAssemblyWindow.MapRow, bool> SamePageAs(DocumentAssemblyWindow.MapRow duplicate) => r => r.SourceId == duplicate.SourceId && r.Page == duplicate.Page;

    /// <summary>
    /// A stored document matches when its working package hash equals the result document's Sha256.
    /// </summary>
    static Func<WorkspaceStoredDocument, bool> HoldsResult(DocumentAssemblyResult result) => d => d.Package.Working.Sha256 == result.Document.Sha256;

    /// <summary>
    /// Export runs only when the returned delegate is invoked, using the values captured here. The
    /// second argument is always null.
    /// </summary>
    static Func<byte[]> ExportPlan(PdfJob currentJob, LayoutPlan nextPlan, ToolRequest[] capturedCommands, bool variant) =>
        () => currentJob.Export(nextPlan, null, capturedCommands, variant);

    static Func<bool> ShowsTwoJobs(BundleWorkflowsWindow setup) => () => setup.VisibleJobCount == 2;

    static Func<bool> HasPendingWork(BundleSession session) => () => session.Queue.Snapshot().Any(r => r.State == BundleQueueState.Pending);

    static Func<string, bool> WasDelivered(string delivered) => name => File.Exists(Path.Combine(delivered, name));

    static Func<Task> ScanOnce(BundleSession session) => () => session.Queue.ScanOnceAsync();

    /// <summary>
    /// Opening and disposing a second BundleQueue on the same profile must succeed before the pass
    /// file is written. A still-running session, or any exception, writes its text to ui-error.txt
    /// and ends the process with exit code 1.
    /// </summary>
    static EventHandler ConfirmBundleShutdown(BundleSession resumed, BundleQueueProfile profile, string evidence) => (_, _) =>
    {
        try
        {
            if (resumed.Running) throw new InvalidOperationException("Main exit did not drain the grouped queue.");
            using (new RenraVik.BundleQueue.BundleQueue(profile))
            {
                File.WriteAllText(Path.Combine(evidence, "bundle-shutdown-ui-results.txt"), "PASS: normal main-window exit drained grouped work and released its input lease. No real printer was contacted.");
            }
        }
        catch (Exception exception)
        {
            File.WriteAllText(Path.Combine(evidence, "ui-error.txt"), exception.ToString());
            Environment.Exit(1);
        }
    };

    async Task CaptureMainAsync(string output, string name)
    {
        // Waiting at ContextIdle lets queued layout and render work of higher priority run before
        // sizes are read.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
        UpdateLayout();
        var content = (FrameworkElement)Content;
        // Sizes round up, so an ActualWidth of 800.4 gives 801 pixels. At 96 DPI one pixel equals
        // one device-independent unit.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites an earlier capture with the same name.
        using var stream = File.Create(Path.Combine(output, name + ".png"));
        encoder.Save(stream);
    }

    async Task CaptureWindowAsync(Window window, string output, string name)
    {
        // Unlike CaptureMainAsync, this only forces layout and does not wait for the dispatcher to
        // go idle.
        window.UpdateLayout();
        await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(output, name + ".png"));
    }

    static Func<TapeDraft, ToolRequest> MaskRequest(bool multiplePages, string range) =>
        t => new ToolRequest("mask", multiplePages || range == "current" ? (t.Page + 1).ToString() : range, t.Rectangle.X, t.Rectangle.Y, t.Rectangle.Width, t.Rectangle.Height, "", "", 0);

    static Func<PdfJob> ApplyRequests(PdfJob input, ToolRequest[] requests) => () =>
    {
        var job = input;
        // Each request applies to the previous result, so order matters. An empty array returns
        // input unchanged.
        foreach (var request in requests) job = DocumentTools.Apply(job, request);
        return job;
    };

    async Task SettleRulersAsync()
    {
        UpdateLayout();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
        // Rulers update only after layout and a Render-priority pass, so they read settled sizes.
        UpdateRulers();
    }

    static Action PrepareDuplicateNames(PdfJob source) =>
        () => NamedPageExtraction.Prepare(source, [new NamedPageExtraction.Request("same", "1"), new NamedPageExtraction.Request("SAME", "2")], "{name}.pdf", default, null);

    static Action PrepareSingle(PdfJob source, string name, string pages, string pattern) =>
        () => NamedPageExtraction.Prepare(source, [new NamedPageExtraction.Request(name, pages)], pattern, default, null);

    static Action PrepareTooManyRows(PdfJob source) =>
        () => NamedPageExtraction.Prepare(source, Enumerable.Range(0, 101).Select(i => new NamedPageExtraction.Request("row" + i, "1")).ToArray(), "{name}-{n:000}.pdf", default, null);

    static Action SaveExtraction(NamedPageExtraction.Plan plan, string sha256, string output, string name, CancellationToken cancellation, IProgress<int>? progress = null) =>
        () => NamedPageExtraction.Save(plan, sha256, output, name, cancellation, progress);

    static Action OpenWithWrongHash(string saved) => () => NamedPageExtraction.OpenSpecification(saved, "wrong");

    static Func<NamedPageExtraction.Request, string[]> SpecificationRow(NamedPageExtraction.Specification spec) =>
        row => [row.Name, row.Pages, spec.Pattern, spec.SourceSha256];

    static Action LoadIncompleteSpecification(NamedExtractionWindow window, NamedPageExtraction.Specification spec) =>
        () => window.LoadForCheck(spec with { Requests = [new NamedPageExtraction.Request("good", "1"), null!] });

    /// <summary>
    /// The first progress report cancels, whatever its value.
    /// </summary>
    static Action<int> CancelOnProgress(CancellationTokenSource cancel) => _ => cancel.Cancel();

    static Func<AutoFixRoute, bool> ImposesSheets(PdfJob original) =>
        r => r.Layout != null && Imposer.Create(original.Pages, r.Layout).Sheets.Count > 0;

    void TrackOcrSearch(OcrSearchWindow window)
    {
        CancelEventHandler closing = (_, e) =>
        {
            // A close already cancelled elsewhere is left alone. Otherwise the search window may
            // veto the owner's close.
            if (!e.Cancel && !window.ApproveOwnerClose()) e.Cancel = true;
        };
        Closing += closing;
        window.Closed += (_, _) =>
        {
            // Unhooking on Closed stops a closed search window from blocking the main window's
            // later closes.
            Closing -= closing;
            ocrSearch = null;
        };
    }

    static async Task CloseFontWindowAsync(List<string> checks, OcrFontWindow window)
    {
        window.Close();
        await window.LastOperation;
        // It polls at most 200 times at 20 ms, about 4 seconds, for the window to hide.
        for (var i = 0; i < 200 && window.IsVisible; i++) await Task.Delay(20);
        RequireState(checks, !window.IsVisible, "Font suggestion window drains and closes");
    }

    static Func<IEnumerable<string>> Fonts(params string[] paths) => () => paths;

    /// <summary>
    /// As an iterator, none of this runs until enumeration begins. started is set on the first
    /// MoveNext, and then it blocks up to 15 seconds for resume.
    /// </summary>
    static IEnumerable<string> GatedFonts(string noto, string malgun, ManualResetEventSlim started, ManualResetEventSlim resume)
    {
        started.Set();
        if (!resume.Wait(TimeSpan.FromSeconds(15))) throw new IOException("Generated font-test gate timed out.");
        yield return noto;
        yield return malgun;
    }

    /// <summary>
    /// It returns false if started is not set within 10 seconds.
    /// </summary>
    static Func<bool> WaitStarted(ManualResetEventSlim started) => () => started.Wait(TimeSpan.FromSeconds(10));

    static Action PrepareCover(PdfJob cover, PdfJob body) =>
        () => CoverBodyAssembly.Prepare(cover, body, CoverInputKind.Separate, false, false);

    static Action OpenCorruptPackage(string corrupt) => () => WorkspacePackage.Open(corrupt, true);

    internal void ApplyFormColours(FormColourMap map)
    {
        // The nested with expressions replace only FormColours and keep every other cost and
        // detail value.
        productionDetails = productionDetails with { Costs = productionDetails.Costs with { FormColours = map } };
        CommitProductionDetails("Apply reviewed detected form charges");
    }

    void AddLayoutFixButton(string title, string hint, Action action)
    {
        var button = new Button { Content = title, ToolTip = hint };
        button.Click += (_, _) =>
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                // Failures are shown through Error with only the exception message and are not
                // rethrown from the click handler.
                Error(exception.Message);
            }
        };
        LayoutFixButtons.Children.Add(button);
    }

    /// <summary>
    /// At experience index 0, only sheet sizes accepted by BeginnerSize qualify. Any other index
    /// accepts every fix.
    /// </summary>
    bool SuitsExperience(LayoutFix fix) => ExperienceInput.SelectedIndex != 0 || PaperPolicy.BeginnerSize(fix.Settings.SheetWidth, fix.Settings.SheetHeight);

    void ShowAllSizes() => ShowAutoSize(null);

    void UseAdvancedExperience() => ExperienceInput.SelectedIndex = 1;

    void AddManualToSide() => AddManual(sideIndex);

    void RetainCommittedLayout()
    {
        // The committed layout is reapplied to the inputs before Schedule runs.
        ApplySettings(committed.Layout);
        Schedule();
    }

    void ShowDocumentSetup(FrameworkElement input)
    {
        // It switches to the first inspector tab before scrolling the input into view and focusing
        // it.
        InspectorTabs.SelectedIndex = 0;
        input.BringIntoView();
        input.Focus();
    }
}
