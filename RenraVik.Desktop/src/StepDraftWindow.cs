/*
 * The state half of MainWindow.StepDraftWindow (its actions are in MainWindow.StepDraftAndSettingsEditor.cs): the captured
 * job and retained timeline, the draft steps, the recalculated candidate and the controls the
 * actions enable, with the three helpers they call.
 */
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
    sealed partial class StepDraftWindow
    {
        internal MainWindow owner = null!;
        internal Window window = null!;
        internal Snapshot captured = null!;
        internal JobTimeline retained = null!;
        internal List<JobStep> draft = [];
        internal TimelineReplay? candidate;
        internal PdfJob? beforeSheets, afterSheets;
        internal bool running;
        internal Panel root = null!;
        internal TextBlock status = null!;
        internal Button apply = null!;
        internal CheckBox review = null!;
        /// <summary>view picks source pages (0) or press sides (1); page picks the page shown.</summary>
        internal ComboBox view = null!, page = null!;
        internal Image beforeImage = null!, afterImage = null!;

        /// <summary>Drops the previous candidate and its review before a recalculation starts.</summary>
        void Disable()
        {
            candidate = null; review.IsChecked = false;
            apply.IsEnabled = review.IsEnabled = view.IsEnabled = page.IsEnabled = false;
        }

        /// <summary>Offers as many pages as the longer of the two compared documents.</summary>
        void Populate()
        {
            var count = Math.Max(Shown(true)?.Pages.Count ?? 0, Shown(false)?.Pages.Count ?? 0);
            page.ItemsSource = Enumerable.Range(1, count).ToArray();
            page.SelectedIndex = count == 0 ? -1 : 0;
        }

        PdfJob? Shown(bool before) => view.SelectedIndex == 0
            ? before ? captured.Document : candidate?.Document
            : before ? beforeSheets : afterSheets;

        /// <summary>Renders the chosen page of both sides; a side without that page stays blank.</summary>
        async Task UpdatePreviews()
        {
            var index = page.SelectedIndex;
            var (before, after) = (Shown(true), Shown(false));
            beforeImage.Source = before is not null && index >= 0 && index < before.Pages.Count ? await owner.ToolBitmapAsync(before, index) : null;
            afterImage.Source = after is not null && index >= 0 && index < after.Pages.Count ? await owner.ToolBitmapAsync(after, index) : null;
        }
    }
}
