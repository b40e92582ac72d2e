/*
 * The view of BundleWorkflowsWindow, built in code: setup (folders, capture, delivery, policy,
 * save/load/start) on the left and the running queues with their jobs on the right.
 */
namespace RenraVik.App;

internal sealed partial class BundleWorkflowsWindow
{
    internal BundleWorkflowsWindow(MainWindow host)
    {
        this.host = host;
        Owner = host; Title = "Grouped workflows · READY job folders"; Width = 1240; Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var setup = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        setup.Children.Add(Text("Grouped workflow setup", 20));
        setup.Children.Add(Text("Queue name")); setup.Children.Add(name);
        // AddButton takes a Task-returning action, so synchronous actions elsewhere are wrapped to
        // return Task.CompletedTask.
        var folders = new WrapPanel(); AddButton(folders, "Create Input/Output/Attention…", Browse); setup.Children.Add(folders);
        // Each folder gets its labelled field in the order Input, Output, Attention.
        FolderField(setup, "Input folder", input); FolderField(setup, "Output folder", output); FolderField(setup, "Attention folder", attention);
        var steps = new WrapPanel();
        AddButton(steps, "Prepare stock, equipment and costs…", Prepare);
        AddButton(steps, "Capture current workflow", CaptureAction, true);
        AddButton(steps, "Delivery…", SetupDelivery);
        AddButton(steps, "Review current policy", ReviewCurrentPolicyAsync);
        // Refresh reuses the Refresh click handler with a fresh RoutedEventArgs and this window as
        // sender, wrapped to return a completed task so it fits AddButton.
        AddButton(steps, "Refresh", () => { RefreshClick(this, new RoutedEventArgs()); return Task.CompletedTask; });
        setup.Children.Add(steps); setup.Children.Add(profileSummary);
        setup.Children.Add(policySummary); setup.Children.Add(acceptWarnings); setup.Children.Add(acceptUnchecked);
        setup.Children.Add(Text("Reason recorded with the acknowledgement")); setup.Children.Add(reason);
        var files = new WrapPanel();
        // The Start button and the Capture button above pass true as AddButton's extra argument;
        // the other buttons omit it.
        AddButton(files, "Save profile…", SaveAction); AddButton(files, "Open profile…", LoadAction); AddButton(files, "Start watching ready jobs", StartAction, true);
        AddButton(files, "Intake…", OpenIntake); AddButton(files, "Help", HelpAction); AddButton(files, "Hosting", HostingAction);
        setup.Children.Add(files);

        var monitor = new DockPanel();
        var top = new StackPanel();
        top.Children.Add(Text("Running queues", 20)); top.Children.Add(sessions);
        var jobActions = new WrapPanel();
        AddButton(jobActions, "Retry held job", RetryAction); AddButton(jobActions, "Open job output", OpenJobOutput);
        AddButton(jobActions, "Review job policy", ReviewSelectedPolicyAsync); AddButton(jobActions, "Storage maintenance…", Maintain);
        AddButton(jobActions, "Stop queue", StopAction);
        AddButton(jobActions, "Copy detail", () => { CopyDetail_Click(); return Task.CompletedTask; });
        top.Children.Add(jobActions); top.Children.Add(records);
        // The heading, session list, job actions and record list are docked top, and the detail
        // view, added last, fills the remaining height.
        DockPanel.SetDock(top, Dock.Top); monitor.Children.Add(top); monitor.Children.Add(detail);

        // content is kept as a field, not a local. Its two columns are default star columns, so
        // setup (column 0) and the monitor (column 1) share the width equally.
        content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition()); content.ColumnDefinitions.Add(new ColumnDefinition());
        content.Children.Add(new ScrollViewer { Content = setup, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(monitor, 1); content.Children.Add(monitor);
        var footer = new DockPanel();
        var close = new Button { Content = "Close", Padding = new Thickness(14, 6, 14, 6) };
        // The Close button is docked right before the status text is added, so the status takes
        // the rest of the footer line.
        DockPanel.SetDock(close, Dock.Right); footer.Children.Add(close); footer.Children.Add(status);
        var root = new DockPanel { Margin = new Thickness(16) };
        // The footer is docked bottom before content is added, so content fills whatever height
        // the footer leaves.
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer); root.Children.Add(content);
        Content = root;

        close.Click += Close_Click;
        // Both acknowledgement boxes handle checking and unchecking, but the warnings box goes to
        // AcceptanceChanged and the unchecked box to PolicyChanged.
        acceptWarnings.Checked += AcceptanceChanged; acceptWarnings.Unchecked += AcceptanceChanged;
        acceptUnchecked.Checked += PolicyChanged; acceptUnchecked.Unchecked += PolicyChanged;
        // The reason is taken when the box loses focus, not on every keystroke.
        reason.LostFocus += ReasonChanged;
        sessions.SelectionChanged += SessionSelected; records.SelectionChanged += RecordSelected;
        refresh.Tick += Refresh_Tick; Closing += Window_Closing; Closed += Window_Closed;
        // Sessions are listed once before the timer starts, so the right-hand list does not wait
        // for the first Refresh_Tick.
        UpdateSessions(); refresh.Start();
    }
}
