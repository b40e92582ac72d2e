/*
 * Factories and launchers of the document-tool windows that no menu reached yet.
 */
using RenraVik.Core;

namespace RenraVik.App;

public partial class MainWindow
{
    /// <summary>
    /// The licence check for "written-reports" is handed to the window as a callback, not run here;
    /// without a profile the window uses the ScreenshotGuide folder under the data root.
    /// </summary>
    internal ScreenshotGuideWindow CreateScreenshotGuideWindow(string? profile = null, bool testing = false) =>
        new(this, () => Licensing.RequireTool("written-reports"), profile ?? Path.Combine(ProductContext.DataRoot, "ScreenshotGuide"));

    void OpenScreenshotGuide()
    {
        // One guide window at a time: a repeat request brings the open one forward, and Closed
        // clears the field so the next call builds a new window.
        if (screenshotGuide != null) { screenshotGuide.Activate(); return; }
        screenshotGuide = CreateScreenshotGuideWindow();
        screenshotGuide.Closed += (_, _) => screenshotGuide = null;
        screenshotGuide.Show();
    }

    void OpenPdfToolbox() => CreatePdfToolboxWindow().Show();

    void OpenIndexedBundle() => CreateIndexedBundleWindow().Show();

    void OpenStampBatch() => new StampBatchWindow(this).Show();
}
