/*
 * The view of FinishingRehearsalWindow: the numbered finishing steps beside the output forms they
 * refer to, the retained-plan status and the keep / remove / save actions. The retained plan, or
 * a fresh guide, opens at once.
 */
using System.Windows.Controls;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class FinishingRehearsalWindow
{
    /// <summary>
    /// capture builds the job state for a new guide, retained returns the plan kept in the job, and
    /// keep receives the guide to keep or null.
    /// </summary>
    internal FinishingRehearsalWindow(MainWindow host, Window owner, Func<FinishingCapture> capture, Func<FinishingRecord> retained, Action<FinishingGuide?> keep)
    {
        this.host = host; this.capture = capture; this.retained = retained; this.keep = keep;
        Owner = owner; Title = "Finishing guide · numbered rehearsal"; Width = 1250; Height = 860; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        retention = Text(); instruction = Text(); why = Text(); checks = Text(); references = Text(); sizes = Text(); status = Text();
        heading = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        image = new Image { Stretch = System.Windows.Media.Stretch.Uniform };
        steps = new ComboBox { MinWidth = 280 };
        // The step and form navigators work independently. The zoom wraps the form image.
        StepNavigator = new PageNavigator(); FormNavigator = new PageNavigator(); Zoom = new PreviewZoom(image);
        var root = new DockPanel { Margin = new Thickness(16) }; Content = root;
        var top = new WrapPanel(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = "Step", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }); top.Children.Add(StepNavigator); top.Children.Add(steps);
        // Refresh is not passed through Guard. Its task is stored in Ready.
        Button(top, "Refresh from current job", () => Ready = RefreshAsync(), "Builds a new guide from the current artwork and layout.");
        Button(top, "Cover, inserts, folds & cuts…", () => Guard(EditWorkflow), "Finishing assumptions for this guide.");
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        bottom.Children.Add(retention); bottom.Children.Add(status);
        var actions = new WrapPanel(); bottom.Children.Add(actions);
        Button(actions, "Keep finishing plan in this job", () => Guard(KeepCurrentPlan), "Retains this reviewed plan in the job with Undo.");
        Button(actions, "Remove retained plan", () => Guard(RemoveRetainedPlan), "Removes the retained plan from the job with Undo.");
        // A cancelled save dialog writes nothing. The JSON action below works the same way.
        Button(actions, "Save guide PDF…", () => Guard(() => { var d = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = "finishing-guide.pdf" }; if (d.ShowDialog(this) == true) SavePdf(d.FileName); }), "Printable numbered guide.");
        Button(actions, "Save plan JSON…", () => Guard(() => { var d = new SaveFileDialog { Filter = "JSON|*.json", FileName = "finishing-plan.json" }; if (d.ShowDialog(this) == true) SaveJson(d.FileName); }), "Machine-readable plan for records.");
        Button(actions, "Close", Close, "Close the guide.");
        var text = new StackPanel { Width = 440, Margin = new Thickness(0, 0, 14, 0) };
        // The step text is stacked in this order: heading, instruction, why, checks and
        // references.
        foreach (var block in new[] { heading, instruction, why, checks, references }) text.Children.Add(block);
        var scroll = new ScrollViewer { Content = text, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; DockPanel.SetDock(scroll, Dock.Left); root.Children.Add(scroll);
        var view = new DockPanel(); root.Children.Add(view);
        var nav = new StackPanel { Orientation = Orientation.Horizontal }; nav.Children.Add(new TextBlock { Text = "Form", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }); nav.Children.Add(FormNavigator);
        // The form navigator is docked at the top and the size text at the bottom. The zoom view
        // is added last and fills the space between them.
        DockPanel.SetDock(nav, Dock.Top); view.Children.Add(nav); DockPanel.SetDock(sizes, Dock.Bottom); view.Children.Add(sizes);
        view.Children.Add(Zoom);
        // The syncing flag stops these handlers from reacting while the window sets the controls
        // itself.
        StepNavigator.Changed += n => { if (!syncing) SelectStep(n); };
        // The combo index is zero-based and steps are numbered from 1, so index 2 selects step 3.
        // A cleared selection (-1) is ignored.
        steps.SelectionChanged += (_, _) => { if (!syncing && steps.SelectedIndex >= 0) SelectStep(steps.SelectedIndex + 1); };
        // No new render starts while rendering is set. Otherwise the task of the latest render is
        // kept in LastRender.
        FormNavigator.Changed += _ => { if (!syncing && !rendering) LastRender = RenderAsync(); };
        Closing += OnClosing;
        // Opening starts in the constructor, and its task is kept in Ready.
        Ready = OpenAsync();
    }
}
