/*
 * The state the main window's lowered helpers read: the check lists of the self-check closures
 * (kq … no, PageSelectionChecks and the *Result ones), the sheet-edit candidate checked by
 * EnsurePreparedStateUnchanged, the other half of GuidedTaskDetail, and the small steps the
 * self-checks share (Bool, Near, Fail, Throws, Descendants, the close and wait steps).
 */
using System.Windows.Controls;
using RenraVik.Core;

namespace RenraVik.App;

public partial class MainWindow
{
    struct kq { public List<string> checks; }
    struct ku { public List<string> checks; }
    struct lk { public List<string> checks; }
    struct lw { public List<string> checks; }
    struct nc { public List<string> checks; }
    struct nf { public List<string> checks; }
    struct no { public List<string> checks; }
    struct PageSelectionChecks { public List<string> checks; }
    struct SheetEditCandidate { public SheetEditingPrepared prepared; }
    struct AllEditingToolsResult { public List<string> checks; }
    struct AccessibilityResult { public List<string> checks; }
    struct ButtonInventoryResult { public List<string> checks; }
    struct BundleQueueSmoke { public List<string> checks; }
    struct CloudGroupWorkflowResult { public List<string> checks; }
    struct PageCompareResult { public List<string> checks; }
    struct PreviewReleaseCheck { public List<string> checks; }
    struct ImpositionExercise { public List<string> checks; }
    struct PreviewClosesDuringDestructiveTransitionResult { public List<string> checks; }
    struct ProductionCentreResult { public List<string> checks; }
    struct MultiPageNumberingResult { public List<string> checks; }
    struct MultiDocumentResult { public List<string> checks; }
    struct OfflineOcrResult { public WrapPanel actions; }

    /// <summary>Self-check steps: a false condition throws with its name; the list form records a pass.</summary>
    static string Check(bool ok, string name) => Require(ok, name);
    static void Check(bool ok, string name, List<string> checks) => checks.Check(ok, name);
    static void Check(List<string> checks, bool ok, string name) => Check(ok, name, checks);
    static void Check(bool ok, string name, ref List<string> checks) => Check(ok, name, checks);

    static string Bool(bool ok, string name) => Require(ok, name);
    static bool Near(double value, double expected) => NearlyEqual(value, expected);
    static void Fail(bool passed, string check) => Verify(passed, check);
    static void Expect(Action action, string name) => Throws(action, name);
    static async Task Expect(Func<Task> action, string name)
    {
        try { await action(); } catch (Exception) { return; }
        throw new Exception(name);
    }
    /// <summary>The step must be refused with a LayoutException, the product's own refusal.</summary>
    static async Task ExpectReject(Func<Task> action, string name)
    {
        try { await action(); } catch (LayoutException) { return; }
        throw new Exception(name);
    }
    static void Throws(Action action, string name)
    {
        try { action(); } catch (Exception) { return; }
        throw new Exception(name);
    }
    static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject => root.Walk<T>();
    static IEnumerable<DependencyObject> Descendants(DependencyObject root) => root.Walk<DependencyObject>();
    /// <summary>Closes a tool window and waits until it has drained its work and really closed.</summary>
    static async Task CloseToolAsync(Window window)
    {
        window.Close();
        for (int i = 0; i < 400 && window.IsVisible; i++) await Task.Delay(50);
        if (window.IsVisible) throw new Exception("Tool window did not close: " + window.Title);
    }

    // The self-checks' other close steps wait the same way.
    static Task CloseWindowAsync(Window window) => CloseToolAsync(window);
    static Task CloseAndDrainAsync(Window window) => CloseToolAsync(window);
    static Task CloseWhenAvailableAsync(Window window) => CloseToolAsync(window);
    static Task CloseReadyAsync(Window window) => CloseToolAsync(window);
    static Task CloseCleanupAsync(Window window) => CloseToolAsync(window);
    static void SettleWindow(Window window) => window.UpdateLayout();
    static Task WaitForAsync(Func<bool> ready) => WaitUntilAsync(ready, "The expected state was not reached.");

    SheetEditingState CaptureSheetEditingState() => new(RequireJob(), ReadSettings(), commands.ToArray());
    /// <summary>A sheet-edit candidate applies only to the source, layout and steps it was prepared from.</summary>
    void EnsurePreparedJob(SheetEditingPrepared prepared) { var candidate = new SheetEditCandidate { prepared = prepared }; EnsurePreparedStateUnchanged(ref candidate); }

    private sealed partial class GuidedTaskDetail
    {
        internal MainWindow owner = null!;
        internal ListBox list = null!;
        internal Panel detail = null!;
        internal Window window = null!;
        /// <summary>Office shows the save command under its own caption.</summary>
        static string OfficeTaskText(string text) => text.Replace("Export / Customer proof…", "Save document PDF…");
    }
}

/// <summary>Self-check lists that record a passed step, or a step that was refused as it must be.</summary>
internal static class CheckList
{
    internal static void Check(this List<string> checks, bool ok, string name) { if (!ok) throw new Exception(name); checks.Add(name); }
    internal static async Task CheckForExceptionAsync(this List<string> checks, Func<Task> action, string name)
    {
        try { await action(); } catch (Exception) { checks.Add(name); return; }
        throw new Exception(name);
    }
}
