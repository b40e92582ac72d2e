/*
 * The view of GroupedRetentionWindow, built in code: delivery choice, backup, review and
 * acknowledgement, the guarded actions (each through Button, so Run locks them together) and
 * the review text.
 */
namespace RenraVik.App;

internal sealed partial class GroupedRetentionWindow
{
    /// <summary>
    /// Builds the window content in code. A top panel holds the delivery choice, the backup path
    /// with its choose and save buttons, the review buttons, the operator name, the acknowledgement
    /// and the action buttons, and the read-only review text fills the rest. Every review and
    /// action button is made by Button from a Func&lt;Task&gt; handler, while Cancel and Close are
    /// plain buttons wired directly. Events are attached only after the layout is complete, and the
    /// constructor ends by loading the delivery records and then calling Invalidate.
    /// </summary>
    internal GroupedRetentionWindow(Window owner, RenraVik.BundleQueue.BundleQueue queue)
    {
        this.queue = queue;
        Owner = owner; Title = "Grouped storage · retire and restore deliveries"; Width = 980; Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        deliveries = new ComboBox { Margin = new(0, 0, 0, 6) };
        backup = new TextBox { Margin = new(0, 0, 6, 0) };
        reviewText = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The operator field starts with the current Windows account name.
        operatorName = new TextBox { Text = Environment.UserName, Margin = new(0, 0, 0, 6) };
        acknowledged = new CheckBox { Content = "I reviewed this exact inventory and the backup is complete and verified", Margin = new(0, 6, 0, 6) };
        status = Text("Choose a delivery and a complete backup.");
        // Cancel starts disabled; it is not built through Button.
        cancel = new Button { Content = "Cancel action", Margin = new(3), Padding = new(8, 5, 8, 5), IsEnabled = false };
        var top = new StackPanel();
        top.Children.Add(Text("Delivery")); top.Children.Add(deliveries);
        top.Children.Add(Text("Complete delivery backup (ZIP)"));
        var backupRow = new DockPanel();
        var backupButtons = new StackPanel { Orientation = Orientation.Horizontal };
        backupButtons.Children.Add(Button("Choose…", ChooseBackupAsync)); backupButtons.Children.Add(Button("Save backup…", SaveBackupDialogAsync));
        // The button strip is docked right before the path box is added, so the box, as the last
        // child, fills the remaining width.
        DockPanel.SetDock(backupButtons, Dock.Right); backupRow.Children.Add(backupButtons); backupRow.Children.Add(backup);
        top.Children.Add(backupRow);
        var review = new WrapPanel();
        foreach (var (title, action) in new (string, Func<Task>)[] {
                     ("Review retirement", PreviewRetirementAsync), ("Review restore", PreviewRestoreAsync), ("Read retained state", ReadStateAsync),
                     ("Save review…", SaveReviewAsync) })
            review.Children.Add(Button(title, action));
        top.Children.Add(review);
        top.Children.Add(Text("Operator")); top.Children.Add(operatorName); top.Children.Add(acknowledged);
        var act = new WrapPanel();
        foreach (var (title, action) in new (string, Func<Task>)[] {
                     ("Retire delivery", RetireAsync), ("Restore delivery", RestoreAsync), ("Resume retirement", ResumeRetirementAsync), ("Resume restore", ResumeRestoreAsync) })
            act.Children.Add(Button(title, action));
        var close = new Button { Content = "Close", Margin = new(3), Padding = new(8, 5, 8, 5) };
        act.Children.Add(cancel); act.Children.Add(close);
        top.Children.Add(act); top.Children.Add(status);
        content = new Grid { Margin = new(16) };
        // Row 0 sizes to the controls, and row 1 gives all remaining height to the review text.
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); content.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(reviewText, 1); content.Children.Add(top); content.Children.Add(reviewText);
        Content = content;

        // Handlers are attached after every control exists, so no event fires against a half-built
        // window.
        cancel.Click += CancelClicked; close.Click += CloseClicked;
        deliveries.SelectionChanged += DeliverySelectionChanged; backup.TextChanged += BackupTextChanged;
        // Closing is routed through ClosingWhileBusy, so closing the window goes through that
        // check.
        Closing += ClosingWhileBusy;
        RefreshRecords(); Invalidate();
    }
}
