/*
 * The view of HotCompactionWindow, built in code: the queue's completed jobs (the given keys
 * preselected) and the cleanup history on the left, the exact review evidence on the right,
 * reference, acknowledgement and the guarded actions below.
 */
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class HotCompactionWindow
{
    internal HotCompactionWindow(Window owner, HotFolderQueue queue, string[] selectedKeys)
    {
        this.queue = queue;
        Owner = owner; Title = "Hot-folder storage · remove reviewed recovery copies"; Width = 1080; Height = 800;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        jobs.SelectionMode = SelectionMode.Multiple; jobs.Height = 240; history.Height = 160;
        foreach (var record in queue.Records.Where(r => r.Status == "Complete"))
        {
            var item = new ListBoxItem { Tag = record.Key, Content = record.SourceName + " · " + record.UpdatedUtc.ToLocalTime().ToString("g") };
            jobs.Items.Add(item);
            if (selectedKeys.Contains(record.Key)) item.IsSelected = true;
        }
        evidence = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new System.Windows.Media.FontFamily("Consolas") };
        reference = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
        acknowledge.Content = "I reviewed the exact copies listed and accept their permanent removal";
        status.TextWrapping = TextWrapping.Wrap;
        Button Action(string caption, Func<Task> action, bool enabled = true)
        {
            var button = new Button { Content = caption, Margin = new Thickness(0, 4, 6, 4), Padding = new Thickness(8, 5, 8, 5), IsEnabled = enabled };
            button.Click += async (_, _) => await Run(action);
            return button;
        }
        preview = Action("Review selected jobs", ReviewAsync);
        apply = Action("Remove reviewed copies", ApplyReviewedAsync, false);
        resume = Action("Resume pending request", ResumeSelectedAsync, false);
        cancel = new Button { Content = "Cancel", Margin = new Thickness(0, 4, 6, 4), Padding = new Thickness(8, 5, 8, 5), IsEnabled = false };
        var left = new StackPanel { Width = 360, Margin = new Thickness(0, 0, 14, 0) };
        foreach (UIElement element in new UIElement[] { new TextBlock { Text = "Completed jobs" }, jobs, new TextBlock { Text = "Cleanup history" }, history }) left.Children.Add(element);
        var actions = new WrapPanel();
        foreach (var button in new[] { preview, apply, resume, cancel }) actions.Children.Add(button);
        var footer = new StackPanel();
        foreach (UIElement element in new UIElement[] { new TextBlock { Text = "Operator reference" }, reference, acknowledge, actions, status }) footer.Children.Add(element);
        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(footer, Dock.Bottom); DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(footer); root.Children.Add(left); root.Children.Add(evidence);
        Content = root;

        cancel.Click += (_, _) => operation?.Cancel();
        history.SelectionChanged += (_, _) => resume.IsEnabled = !Busy && (history.SelectedItem as ListBoxItem)?.Tag is HotCompactionResult { State: "Pending" };
        Closing += (_, e) => { if (!Busy) return; e.Cancel = true; closingWhenIdle = true; operation?.Cancel(); };
        Loaded += async (_, _) => await Run(LoadHistoryAsync);
    }
}
