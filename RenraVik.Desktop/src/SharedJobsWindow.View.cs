/*
 * The view of SharedJobsWindow, built in code: connection and job list on the left, revisions,
 * saved files and detail on the right, the save/check-in actions and the retained request below.
 */
namespace RenraVik.App;

internal sealed partial class SharedJobsWindow
{
    internal SharedJobsWindow(MainWindow host, string requestsRoot)
    {
        this.host = host; requests = new SharedRequestStore(requestsRoot);
        Owner = host; Title = "Shared jobs · saved revisions"; Width = 1180; Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        filter = new TextBox { ToolTip = "Filter by title or id" };
        note = new TextBox { ToolTip = "Change note saved with the next check-in" };
        detail = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        connection = new TextBlock { Text = "Not connected.", TextWrapping = TextWrapping.Wrap };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        pendingInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkGoldenrod };
        jobs = new ListBox(); revisions = new ComboBox(); artifacts = new ListBox { MinHeight = 160 };

        var connect = new WrapPanel();
        Add(connect, "Open local workspace…", async () => { var d = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the Control data folder" }; if (d.ShowDialog(this) == true) await ConnectAsync(new SharedConnection(d.FolderName)); });
        Add(connect, "Connect…", ConnectDialogAsync); Add(connect, "Disconnect", DisconnectAsync); Add(connect, "Refresh", () => RefreshAsync(latest?.Id));
        var left = new DockPanel { Margin = new Thickness(0, 0, 14, 0) };
        var leftTop = new StackPanel();
        foreach (UIElement element in new UIElement[] { connection, connect, new TextBlock { Text = "Saved jobs" }, filter }) leftTop.Children.Add(element);
        DockPanel.SetDock(leftTop, Dock.Top); left.Children.Add(leftTop); left.Children.Add(jobs);
        var files = new WrapPanel();
        Add(files, "Preview selected PDF", PreviewSelectedAsync); Add(files, "Save selected file…", DownloadSelectedAsync);
        Add(files, "Open revision artwork", async () => { await OpenViewedAsync(); closeAfterAction = true; });
        Add(files, "Restore this revision", RestoreClickAsync);
        var right = new DockPanel();
        var rightTop = new StackPanel();
        foreach (UIElement element in new UIElement[] { new TextBlock { Text = "Revision" }, revisions, artifacts, files }) rightTop.Children.Add(element);
        DockPanel.SetDock(rightTop, Dock.Top); right.Children.Add(rightTop); right.Children.Add(detail);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        Grid.SetColumn(right, 1); grid.Children.Add(left); grid.Children.Add(right);
        var save = new WrapPanel();
        Add(save, "Save current as NEW job", SaveNewAsync); Add(save, "Check in changes", CheckInClickAsync);
        Add(save, "Save current package…", SaveCurrentPackageClickAsync); Add(save, "Review opened package…", ReviewOpenPackageAsync);
        retry = Add(save, "Retry retained request", RetainAndReplayAsync); discard = Add(save, "Discard retained request", DiscardClickAsync);
        var footer = new StackPanel();
        foreach (UIElement element in new UIElement[] { new TextBlock { Text = "Change note" }, note, save, pendingInfo, status }) footer.Children.Add(element);
        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer); root.Children.Add(grid);
        Content = root;

        Menus();
        filter.TextChanged += (_, _) => Filter();
        jobs.SelectionChanged += (_, _) => { if (!changing && jobs.SelectedItem is JobRow row) Run(() => SelectJobAsync(row.Job.Id)); };
        revisions.SelectionChanged += (_, _) => { if (!changing && revisions.SelectedItem is RevisionRow row) Run(() => ViewRevisionAsync(row.Number)); };
        artifacts.SelectionChanged += (_, _) => DescribeArtifact();
        Closing += ClosingAsync;
        ShowPending();
    }
}
