/*
 * Builds two WPF dialogs in code. The gang dialog stacks labelled inputs in a scrolling panel
 * through GangUi helpers. In stage mode it hides the order and unit range. It closes with a true
 * result so the owner can read its fields. The retention window runs every button action through
 * one guarded runner that allows a single action at a time, locks the inputs, offers cancellation
 * and turns failures into status text. Previews are held in fields and their fingerprints go with
 * the later retire or restore request, while retained state read from the queue is what the resume
 * actions need.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenraVik.App;
using Control = System.Windows.Controls.Control;

/// <summary>
/// Fields are internal so the owner reads the entered text and choices after ShowDialog returns
/// true; nothing here parses or validates them.
/// </summary>
internal sealed class GangEntryDialog : Window
{
    internal readonly ComboBox Order, Kind;
    internal readonly TextBox First, Count, Operator, Reason;
    internal readonly CheckBox Confirmed;

    internal GangEntryDialog(Window owner, string title, string[] orders, bool stage)
    {
        Owner = owner; Title = title; Width = 650; Height = 660;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(20) };
        Content = GangUi.Scroll(panel);
        Order = GangUi.Choice(panel, "Order", orders);
        // In stage mode the choices are the GangStage names without the first declared member;
        // otherwise they are two fixed disposition strings, so the caller must match on that exact
        // text.
        Kind = GangUi.Choice(panel, stage ? "Physical stage (operator record)" : "Disposition",
            stage ? Enum.GetNames<RenraVik.Core.GangStage>().Skip(1)
                  : new[] { "Accepted good units", "Voided / destroyed / never printed" });
        // Both First and Count default to "1" and keep that value when stage mode hides them.
        First = GangUi.Text(panel, "First ALLOCATION unit · 1-based (not printed serial)", "1");
        Count = GangUi.Text(panel, "Number of finished units / NCR complete sets", "1");
        Operator = GangUi.Text(panel, "Operator", Environment.UserName);
        Reason = GangUi.Text(panel, "Reason / physical stage notes (NCR cut: CLAMP: machine, pressure/mode/units, lift)", "");
        Confirmed = GangUi.Check(panel, "For voids: the old numbered output was never printed or has been destroyed/voided", false);
        // Stage records have no order or unit range, so those inputs are collapsed together with
        // the element placed just before each one in the panel.
        if (stage)
        {
            foreach (var element in new FrameworkElement[] { Order, First, Count })
            {
                var index = panel.Children.IndexOf(element);
                panel.Children[index - 1].Visibility = Visibility.Collapsed; // its label
                element.Visibility = Visibility.Collapsed;
            }
            Confirmed.Visibility = Visibility.Collapsed;
        }
        // Setting DialogResult on a modal WPF window closes it, so ShowDialog returns true only
        // through this button.
        GangUi.Button(panel, "Record in job bag", () => { DialogResult = true; });
    }
}

/// <summary>
/// Delivery retirement/restore review. Retiring or restoring requires a
/// verified ZIP backup, a fresh review and an operator acknowledgement.
/// </summary>
internal sealed partial class GroupedRetentionWindow : Window
{
    private sealed record DeliveryRow(RenraVik.BundleQueue.BundleQueueRecord Record)
    {
        /// <summary>
        /// The range [..12] needs an Id of at least 12 characters; a shorter Id throws when the row
        /// is rendered.
        /// </summary>
        public override string ToString() => $"{Record.State} · {Record.BundleName} · {Record.Id[..12]}";
    }

    private readonly RenraVik.BundleQueue.BundleQueue queue;
    private readonly Grid content;
    private readonly ComboBox deliveries;
    private readonly TextBox backup, reviewText, operatorName;
    private readonly CheckBox acknowledged;
    private readonly TextBlock status;
    /// <summary>
    /// Every button made by Button is registered here so Run can disable and re-enable them all
    /// together.
    /// </summary>
    private readonly List<Control> actionControls = new();
    private readonly Button cancel;
    /// <summary>
    /// Non-null exactly while an action runs: it serves as the busy flag and supplies the token for
    /// each queue call.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Latest previews; RetireAsync and RestoreAsync send their Fingerprint and refuse to run while
    /// the matching one is null.
    /// </summary>
    private RenraVik.Workflow.GroupedRetentionReview? retirement;
    private RenraVik.Workflow.GroupedRestoreReview? restoration;
    private RenraVik.Workflow.GroupedRetentionStatus? retained;
    /// <summary>
    /// updating stops RefreshRecords' own list rebuild from discarding reviews; closingAfterWork
    /// defers a close until Run finishes.
    /// </summary>
    private bool closingAfterWork, updating;
    /// <summary>
    /// Holds the task of the last clicked action so code holding the window can await it; Run
    /// catches exceptions, so outcomes appear in the status text.
    /// </summary>
    internal Task LastAction { get; private set; } = Task.CompletedTask;
    internal string Status => status.Text;
    internal string ReviewText => reviewText.Text;
    internal RenraVik.Workflow.GroupedRetentionReview? RetirementReview => retirement;
    internal RenraVik.Workflow.GroupedRestoreReview? RestoreReview => restoration;
    internal bool Busy => cancellation is not null;

    private static TextBlock Text(string value, double size = 13) => new()
    { Text = value, TextWrapping = TextWrapping.Wrap, FontSize = size, Margin = new(0, 4, 0, 4) };

    private Button Button(string title, Func<Task> action)
    {
        var button = new Button { Content = title, Margin = new(3), Padding = new(8, 5, 8, 5) };
        button.Click += (_, _) => LastAction = Run(action);
        actionControls.Add(button);
        return button;
    }

    private async Task Run(Func<Task> action)
    {
        // A click while an action is running returns at once, so actions never overlap.
        if (cancellation is not null) return;
        cancellation = new();
        foreach (var control in actionControls) control.IsEnabled = false;
        deliveries.IsEnabled = backup.IsEnabled = operatorName.IsEnabled = acknowledged.IsEnabled = false;
        cancel.IsEnabled = true;
        try { await action(); }
        catch (OperationCanceledException)
        {
            // clear: false keeps the retained state so the operator can read it and resume, but
            // reviews and the acknowledgement are still discarded.
            status.Text = "Paused. If an intent was committed, read retained state and explicitly resume it.";
            Invalidate(clear: false);
        }
        catch (Exception ex)
        {
            // Any other failure, including a LayoutException for a missing selection or review, is
            // shown here instead of being rethrown.
            status.Text = "Held: " + ex.Message;
            Invalidate(clear: false);
        }
        finally
        {
            cancellation.Dispose();
            cancellation = null;
            foreach (var control in actionControls) control.IsEnabled = true;
            deliveries.IsEnabled = backup.IsEnabled = operatorName.IsEnabled = acknowledged.IsEnabled = true;
            cancel.IsEnabled = false;
            // Records are reloaded after every action, successful or not, so the list shows the
            // queue's current state.
            RefreshRecords();
            // A close deferred by ClosingWhileBusy happens here; cancellation is already null, so
            // that handler lets it proceed.
            if (closingAfterWork) Close();
        }
    }

    /// <summary>
    /// Drops both reviews and the acknowledgement, so any retire or restore needs a new preview.
    /// clear also drops retained state, which the resume actions then require to be read again.
    /// </summary>
    private void Invalidate(bool clear = true)
    {
        retirement = null;
        restoration = null;
        acknowledged.IsChecked = false;
        if (clear)
        {
            retained = null;
            reviewText.Text = "Choose or save a complete backup, then review the selected action. Changed selections require a new review.";
        }
    }

    private void RefreshRecords()
    {
        // The selection is kept by Id across the rebuild; if that Id has gone, the first row is
        // chosen, or none when the queue is empty.
        var selected = (deliveries.SelectedItem as DeliveryRow)?.Record.Id;
        updating = true;
        deliveries.ItemsSource = queue.Snapshot()
            .Select(x => new DeliveryRow(x)).ToArray();
        deliveries.SelectedItem = deliveries.Items.Cast<DeliveryRow>()
            .FirstOrDefault(x => x.Record.Id == selected) ?? deliveries.Items.Cast<DeliveryRow>().FirstOrDefault();
        updating = false;
    }

    private Task ChooseBackupAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        { Filter = "Complete delivery backup (*.zip)|*.zip", Title = "Choose the complete verified delivery backup" };
        // Setting the path raises BackupTextChanged, which discards any review made with the
        // previous file.
        if (dialog.ShowDialog(this) == true) backup.Text = dialog.FileName;
        return Task.CompletedTask;
    }

    private async Task SaveBackupDialogAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        { Filter = "Complete delivery backup (*.zip)|*.zip", FileName = "delivery-" + SelectedId[..12] + ".zip", OverwritePrompt = true };
        if (dialog.ShowDialog(this) == true) await SaveBackupAsync(dialog.FileName);
    }

    internal async Task SaveBackupAsync(string path)
    {
        // Outside Run, cancellation is null and the token falls back to None, so a direct call
        // cannot be cancelled.
        var archive = await queue.CreateDeliveryBackupAsync(
            SelectedId, cancellation?.Token ?? CancellationToken.None);
        RenraVik.Workflow.ProductionWorkflow.SaveDeliveryBackup(path, archive);
        // Assigning the path invalidates any review, so the saved archive must be reviewed before
        // retiring.
        backup.Text = path;
        status.Text = $"Complete verified backup saved ({archive.LongLength:N0} ZIP bytes). Choose Review retirement to verify the saved archive and every removable file.";
    }

    internal async Task PreviewRetirementAsync()
    {
        // Invalidating first means a preview that throws leaves no earlier review for RetireAsync
        // to use.
        Invalidate();
        retirement = await queue.PreviewRetirementAsync(
            SelectedId, backup.Text, cancellation?.Token ?? CancellationToken.None);
        var text = new System.Text.StringBuilder()
            .AppendLine($"RETIREMENT REVIEW — {retirement.PreparedUtc:u} preparation time")
            .AppendLine(retirement.Consequence)
            .AppendLine()
            .AppendLine("Verified backup: " + retirement.Backup.Path)
            .AppendLine("Backup SHA-256: " + retirement.Backup.Sha256)
            .AppendLine($"Remove {retirement.PayloadBytes:N0} logical bytes in {retirement.Remove.Length} files.");
        // Each removable file is listed with its size and hash, followed by the kept files, so the
        // saved review text names exactly what the fingerprint covers.
        foreach (var file in retirement.Remove)
            text.AppendLine($"REMOVE  {file.Path}  ·  {file.Bytes:N0} bytes  ·  {file.Sha256}");
        foreach (var file in retirement.Keep)
            text.AppendLine($"KEEP    {file.Path}  ·  {file.Sha256}");
        text.AppendLine("KEEP    Input originals / queue and profile history / independent backup / reserved output directory")
            .AppendLine()
            .AppendLine("Review: " + retirement.Fingerprint);
        reviewText.Text = text.ToString();
        status.Text = "Review ready. Enter a reference and acknowledge before retiring these exact prepared files.";
    }

    internal async Task PreviewRestoreAsync()
    {
        Invalidate();
        restoration = await queue.PreviewRestoreAsync(
            SelectedId, backup.Text, cancellation?.Token ?? CancellationToken.None);
        // The restore review is shown as indented JSON of the whole preview object, not as a
        // formatted list.
        reviewText.Text = "EXACT RESTORE REVIEW\n"
            + "Restore the original prepared payloads at the same reserved identity. This does not prepare new output or print anything.\n\n"
            + System.Text.Json.JsonSerializer.Serialize(restoration, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        status.Text = "Exact backup and reserved identity verified. Review, enter a reference and acknowledge before restoring.";
    }

    internal async Task RetireAsync()
    {
        // The request carries the reviewed fingerprint together with the current selection and
        // backup path.
        var review = retirement ?? throw new RenraVik.Core.LayoutException("Review retirement first.");
        retained = await queue.RetireAsync(new RenraVik.Workflow.GroupedRetirementRequest(
            SelectedId, backup.Text, review.Fingerprint,
            Guid.NewGuid().ToString("N"), operatorName.Text, acknowledged.IsChecked == true),
            cancellation?.Token ?? CancellationToken.None);
        ShowRetained();
    }

    internal async Task RestoreAsync()
    {
        var review = restoration ?? throw new RenraVik.Core.LayoutException("Review exact restore first.");
        retained = await queue.RestoreAsync(new RenraVik.Workflow.GroupedRestoreRequest(
            SelectedId, backup.Text, review.Fingerprint,
            Guid.NewGuid().ToString("N"), operatorName.Text, acknowledged.IsChecked == true),
            cancellation?.Token ?? CancellationToken.None);
        ShowRetained();
    }

    internal async Task ReadStateAsync()
    {
        // Reads the committed state first, then the stored original review, which is appended
        // below the state when the queue returns one.
        retained = await queue.RetentionStatusAsync(SelectedId,
            cancellation?.Token ?? CancellationToken.None);
        var review = await queue.RetainedReviewAsync(SelectedId,
            cancellation?.Token ?? CancellationToken.None);
        ShowRetained();
        if (review is not null)
            reviewText.Text += "\n\nORIGINAL REVIEW AND EXACT REMOVE/KEEP INVENTORY\n" +
                System.Text.Json.JsonSerializer.Serialize(review,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    internal async Task ResumeRetirementAsync()
    {
        // Resuming needs retained state from ReadStateAsync or an earlier action in this window;
        // the acknowledgement must be given again after that, because ShowRetained clears it.
        if (retained is null)
            throw new RenraVik.Core.LayoutException("Read the retained state before acknowledging and resuming.");
        retained = await queue.ResumeRetirementAsync(SelectedId,
            acknowledged.IsChecked == true, cancellation?.Token ?? CancellationToken.None);
        ShowRetained();
    }

    internal async Task ResumeRestoreAsync()
    {
        if (retained is null)
            throw new RenraVik.Core.LayoutException("Read the retained state before acknowledging and resuming.");
        retained = await queue.ResumeRestoreAsync(SelectedId,
            acknowledged.IsChecked == true, cancellation?.Token ?? CancellationToken.None);
        ShowRetained();
    }

    private void ShowRetained()
    {
        // Every completed action or state read clears the previews and the acknowledgement, so no
        // review or consent carries over to a later action.
        retirement = null;
        restoration = null;
        acknowledged.IsChecked = false;
        reviewText.Text = retained is null
            ? "No retention has been committed for this delivery."
            : System.Text.Json.JsonSerializer.Serialize(retained,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        status.Text = retained?.Message ?? "No retirement or restore has been performed.";
        RefreshRecords();
    }

    /// <summary>
    /// Writes the review pane exactly as displayed, including any appended JSON.
    /// </summary>
    private Task SaveReviewAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        { Filter = "Review text (*.txt)|*.txt", FileName = "grouped-storage-review.txt" };
        if (dialog.ShowDialog(this) == true)
            System.IO.File.WriteAllText(dialog.FileName, reviewText.Text);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Single throws when no row, or more than one row, has this Id.
    /// </summary>
    internal void Select(string id) => deliveries.SelectedItem = deliveries.Items.Cast<DeliveryRow>().Single(x => x.Record.Id == id);
    private string SelectedId => deliveries.SelectedItem is DeliveryRow selected
        ? selected.Record.Id
        : throw new RenraVik.Core.LayoutException("Select a completed or retired delivery.");
    internal void SetBackup(string path) => backup.Text = path;

    internal void Acknowledge(string name)
    {
        operatorName.Text = name;
        acknowledged.IsChecked = true;
    }

    /// <summary>
    /// Only signals the running action; Run's catch block sets the paused message.
    /// </summary>
    private void CancelClicked(object sender, RoutedEventArgs e) => cancellation?.Cancel();

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    private void DeliverySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A user's change of delivery invalidates the review, but not a change made by
        // RefreshRecords.
        if (!updating) Invalidate();
    }

    private void BackupTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!updating) Invalidate();
    }

    /// <summary>
    /// While an action runs, the close is refused and the action cancelled; Run's finally block
    /// then closes the window.
    /// </summary>
    private void ClosingWhileBusy(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (cancellation is null) return;
        e.Cancel = true;
        closingAfterWork = true;
        cancellation.Cancel();
        status.Text = "Pausing at a safe boundary before closing. A committed request remains available to resume.";
    }
}
