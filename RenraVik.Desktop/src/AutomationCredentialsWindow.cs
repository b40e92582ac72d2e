/*
 * Lists this Windows account's automation credential records, writes selected ones into a
 * passphrase-encrypted backup file, and reads a backup back for preview and an all-or-nothing
 * restore, all through one AutomationCredentialTransfer. Every credential call goes through Work,
 * which allows one operation at a time, runs it off the UI thread with a cancellation token and
 * disables the inputs meanwhile. Run wraps each button handler and turns failures into status
 * text. Restore follows a fixed order: choose a file into capturedBackup, preview it with the
 * passphrase to set Review, tick the acknowledgement, then restore. Changing the file or the
 * passphrase drops Review and disables restore again.
 */
using RenraVik.Core;
using RenraVik.WindowsDelivery;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenraVik.App;

/// <summary>Destination-bound movement/restoration for automation credentials.</summary>
internal sealed class AutomationCredentialsWindow : Window
{
    /// <summary>
    /// Every list, backup, preview and restore call goes through this one object, always inside
    /// Work.
    /// </summary>
    private readonly AutomationCredentialTransfer transfer;
    /// <summary>
    /// Extended selection lets several records go into one backup. Items the user cannot select
    /// (non-Available) never reach CreateBackupAsync through the mouse.
    /// </summary>
    private readonly ListBox list = new() { SelectionMode = SelectionMode.Extended, Height = 190 };
    private readonly TextBox reviewText = new()
    {
        IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 150
    };
    private readonly PasswordBox secret = new() { MaxLength = 1024 };
    private readonly PasswordBox confirm = new() { MaxLength = 1024 };
    private readonly CheckBox acknowledge = new()
    {
        Content = "I reviewed these exact IDs and intend to restore them for the Windows account shown above."
    };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button save = new() { Content = "Save selected encrypted backup…" };
    private readonly Button choose = new() { Content = "Choose encrypted backup…" };
    private readonly Button preview = new() { Content = "Review restore" };
    private readonly Button apply = new() { Content = "Restore reviewed IDs", IsEnabled = false };
    private readonly Button cancel = new() { Content = "Cancel wait", IsEnabled = false };
    /// <summary>
    /// Raw bytes of the chosen backup, kept unchanged from file pick through preview and restore,
    /// and dropped when the window closes.
    /// </summary>
    private byte[]? capturedBackup;
    /// <summary>
    /// Non-null exactly while Work runs. Busy reports it, and both the Cancel button and Closing
    /// cancel it.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// closeAfterWait records a close deferred until the running operation ends, and closed is set
    /// once the window has closed. Both are checked after every await so no UI is updated after
    /// shutdown.
    /// </summary>
    private bool closeAfterWait, closed;

    /// <summary>
    /// Set only by a finished preview and cleared when the file, the passphrase or a completed
    /// restore makes it stale. Restore is enabled only while it reports CanRestore.
    /// </summary>
    internal AutomationRestoreReview? Review { get; private set; }
    internal AutomationRestoreResult? Result { get; private set; }
    internal bool Busy => operation != null;
    internal bool IsClosed => closed;
    /// <summary>
    /// Counts operations admitted by Work, reloads included, so a check can confirm that a refused
    /// call started nothing.
    /// </summary>
    internal int OperationsStarted { get; private set; }
    internal string ReviewText => reviewText.Text;
    /// <summary>
    /// IDs in list order, taken from each item's Tag, including disabled records.
    /// </summary>
    internal string[] ListedIds => list.Items.Cast<ListBoxItem>()
        .Select(x => ((AutomationCredentialSummary)x.Tag!).Id).ToArray();

    internal AutomationCredentialsWindow(Window? owner,
        AutomationCredentialStore? store = null)
    {
        // With no store given, the default store is built by passing null to its string-taking
        // constructor.
        transfer = new AutomationCredentialTransfer(store ?? new AutomationCredentialStore((string?)null));
        Owner = owner;
        Title = "Automation credentials · portable backup and restore";
        Width = 1000; Height = 920; MinWidth = 850; MinHeight = 740;
        Background = Brushes.White;
        var root = new DockPanel { Margin = new Thickness(22), Background = Brushes.White };
        Content = root;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new TextBlock
        {
            Text = "Move protected workflow credentials",
            FontSize = 25,
            FontWeight = FontWeights.SemiBold
        });
        // Only the account name is used, to show which account a restore would bind to. The
        // identity is disposed when the constructor ends.
        using var identity = WindowsIdentity.GetCurrent();
        top.Children.Add(new TextBlock
        {
            Text = "Current destination: " + identity.Name + " on " + Environment.MachineName,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 8)
        });
        top.Children.Add(new TextBlock
        {
            Text = "Run this window on the destination computer while signed in as the account that will run the worker. Restore keeps credential IDs, so the saved individual or grouped delivery profile can keep its references. Restored batch entries require the current RenraVik app/worker (0.13 or later); older workers cannot read them.",
            TextWrapping = TextWrapping.Wrap
        });
        top.Children.Add(new TextBlock
        {
            Text = "This is the automation store, separate from the manual delivery password vault. Nothing is sent, no account is created and no service is configured.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8)
        });
        top.Children.Add(new TextBlock
        {
            Text = "This account's credentials · Ctrl/Shift selects records to back up",
            FontWeight = FontWeights.SemiBold
        });
        top.Children.Add(list);
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        bottom.Children.Add(new TextBlock
        {
            Text = "Separate recovery passphrase · 20–1,024 characters",
            Margin = new Thickness(0, 12, 0, 0)
        });
        bottom.Children.Add(secret);
        bottom.Children.Add(new TextBlock { Text = "Confirm passphrase when creating a backup" });
        bottom.Children.Add(confirm);
        bottom.Children.Add(new TextBlock
        {
            Text = "Use several unrelated words. Anyone with both the encrypted backup and passphrase can recover its passwords. Keep them separately; RenraVik does not remember this passphrase.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 8)
        });
        bottom.Children.Add(acknowledge);
        var actions = new WrapPanel();
        foreach (var b in new Button[] { save, choose, preview, apply, cancel })
        {
            b.Margin = new Thickness(0, 8, 8, 8);
            actions.Children.Add(b);
        }
        bottom.Children.Add(actions);
        bottom.Children.Add(status);
        root.Children.Add(reviewText);
        list.ToolTip = "Select only the available credential records you want to transfer. IDs, recipient and purpose are shown; passwords are never revealed here.";
        secret.ToolTip = "This separate passphrase encrypts the portable backup. It is unrelated to the PDF opening and owner passwords.";
        confirm.ToolTip = "Type the same recovery passphrase again before creating a portable backup.";
        reviewText.ToolTip = "Review every exact ID: Add preserves its reference, Already present keeps an identical record, and Conflict/Unavailable holds the entire import.";
        save.ToolTip = "Capture selected records into an authenticated encrypted backup. Choose a new file name; existing backup files are retained.";
        choose.ToolTip = "Read one selected encrypted automation backup, up to 8 MiB plus its encryption header. It is retained in memory unchanged for review.";
        preview.ToolTip = "Decrypt using the entered recovery passphrase and compare every ID with this Windows account. No credentials are imported by preview.";
        apply.ToolTip = "After acknowledgement, recheck the review, protect all new records for this account, then publish the entire batch atomically. Conflicts do not overwrite existing IDs.";
        acknowledge.ToolTip = "Confirm the destination account and exact ID list. This is your local instruction, not authenticated third-party approval.";
        cancel.ToolTip = "Cancel waiting or staging before publication. If publication already succeeded, the exact committed receipt is returned.";
        list.SelectionChanged += (_, _) => { };
        // The backup is built before any dialog opens, so a passphrase mismatch or a failed backup
        // never asks for a path.
        save.Click += async (_, _) => await Run(async () =>
        {
            var backup = await CreateBackupAsync(secret.Password, confirm.Password);
            // The window may have begun closing while the backup was built. Returning here
            // discards the bytes without writing them.
            if (closed || closeAfterWait) return;
            var dialog = new SaveFileDialog
            {
                Filter = "Encrypted automation backup (*.renravikcredentials)|*.renravikcredentials",
                FileName = "automation-credentials-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") +
                    ".renravikcredentials",
                OverwritePrompt = false
            };
            if (dialog.ShowDialog(this) == true)
            {
                // The user can type any name, so the extension is checked after the dialog. A
                // wrong extension throws before any file is created.
                if (!Path.GetExtension(dialog.FileName).Equals(
                    ".renravikcredentials", StringComparison.OrdinalIgnoreCase))
                    throw new LayoutException("Use the .renravikcredentials extension for this encrypted backup.");
                // CreateNew throws an IOException when the name already exists, and Run reports
                // it, so an existing file is never overwritten. This is why the dialog's overwrite
                // prompt is off.
                using var file = new FileStream(dialog.FileName, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                file.Write(backup);
                // Forces the bytes to disk before success is reported.
                file.Flush(flushToDisk: true);
                status.Text = "Encrypted backup saved. Keep the passphrase separately, restore under the intended worker account, then test its saved profile before relying on it.";
                // Passphrases are cleared only after a successful write. If the dialog is
                // cancelled they stay for another attempt, and the built backup is discarded.
                secret.Clear(); confirm.Clear();
            }
        });
        // Choose reads the file on the UI thread's async path rather than through Work. It
        // therefore does not count as an operation and does not disable the controls.
        choose.Click += async (_, _) => await Run(async () =>
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Encrypted automation backup (*.renravikcredentials)|*.renravikcredentials"
            };
            if (dialog.ShowDialog(this) != true) return;
            using var file = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read,
                FileShare.Read);
            // The cap is 8 MiB plus 128 bytes, 8,388,736 in all, which also keeps the int cast on
            // the next line in range.
            if (file.Length > 8L * 1024 * 1024 + 128)
                throw new LayoutException("This automation backup exceeds its supported size.");
            capturedBackup = new byte[(int)file.Length];
            // ReadExactlyAsync throws an IOException subtype if the file ends early, and Run
            // reports it with its file message.
            await file.ReadExactlyAsync(capturedBackup);
            // A new file invalidates any earlier review and acknowledgement, so these bytes need a
            // fresh preview before they can be restored.
            Review = null;
            apply.IsEnabled = false;
            acknowledge.IsChecked = false;
            reviewText.Text = "Encrypted backup captured: " + Path.GetFileName(dialog.FileName) +
                "\nEnter its recovery passphrase, then Review restore. Nothing has been imported.";
        });
        preview.Click += async (_, _) => await Run(PreviewAsync);
        apply.Click += async (_, _) => await Run(RestoreAsync);
        // Only signals the token. The running action decides when to stop, and Run reports the
        // resulting OperationCanceledException.
        cancel.Click += (_, _) => operation?.Cancel();
        secret.PasswordChanged += (_, _) =>
        {
            // The review was produced with the old passphrase, so any edit while idle discards it.
            // While busy, the box is disabled by Work.
            if (!Busy)
            {
                Review = null; apply.IsEnabled = false; acknowledge.IsChecked = false;
            }
        };
        // Fills the list once the window is shown, itself as a Work operation.
        Loaded += async (_, _) => await Run(ReloadAsync);
        Closing += (_, e) =>
        {
            // A close during an operation is refused once and turned into a cancel. Work's finally
            // then calls Close, and by that time Busy is false, so this handler lets it through.
            if (Busy)
            {
                e.Cancel = true;
                closeAfterWait = true;
                operation!.Cancel();
                status.Text = "Waiting for the current operation to reach a safe boundary.";
            }
        };
        // Drops both passphrases and the backup bytes once the window is gone.
        Closed += (_, _) => { closed = true; secret.Clear(); confirm.Clear(); capturedBackup = null; };
        reviewText.Text =
            "Choose available records above to create an encrypted backup, or choose a " +
            "backup and review its exact IDs before restoring. Existing records are never " +
            "silently replaced. Copying the ordinary account-protected .bin files to another " +
            "account does not make them usable there.";
    }

    /// <summary>
    /// Every button handler is an async void lambda that ends here, so no exception escapes to the
    /// dispatcher. Messages go to status unless the window has closed.
    /// </summary>
    private async Task Run(Func<Task> work)
    {
        try { await work(); }
        catch (OperationCanceledException)
        {
            if (!closed) status.Text = "Cancelled before imported IDs were published. Existing credentials are unchanged.";
        }
        catch (Exception error)
        {
            // For example, saving under an existing name throws IOException from CreateNew and
            // shows the generic file message, while a LayoutException shows its own text.
            if (!closed)
                status.Text = error is IOException
                    ? "The selected file could not be written or read. Choose an accessible new backup name; existing files are not overwritten."
                    : error.Message;
        }
    }

    /// <summary>
    /// Refuses when closing or busy, disables every input, runs action on a thread-pool thread with
    /// a fresh token, and restores the controls in finally whether the action succeeded, failed or
    /// was cancelled.
    /// </summary>
    private async Task<T> Work<T>(Func<CancellationToken, T> action)
    {
        if (closed || closeAfterWait)
            throw new LayoutException("This credential window is closing; no new operation was started.");
        if (Busy)
            throw new LayoutException("Wait for the current credential operation first.");
        OperationsStarted++;
        // Disposal happens when Work returns, after finally has cleared operation, so the
        // UI-thread cancel paths find null rather than a disposed source.
        using var cancellation = new CancellationTokenSource();
        operation = cancellation;
        list.IsEnabled = secret.IsEnabled = confirm.IsEnabled = acknowledge.IsEnabled =
            save.IsEnabled = choose.IsEnabled = preview.IsEnabled = apply.IsEnabled = false;
        cancel.IsEnabled = true;
        // The action runs off the UI thread and must not touch controls. Callers therefore read
        // passphrases and selections before calling Work.
        try { return await Task.Run(() => action(cancellation.Token)); }
        finally
        {
            operation = null;
            list.IsEnabled = secret.IsEnabled = confirm.IsEnabled = acknowledge.IsEnabled =
                save.IsEnabled = choose.IsEnabled = preview.IsEnabled = true;
            // Restore is re-enabled only if the current Review allows it. PreviewAsync nulls
            // Review before calling Work, so its button state is set again once the result
            // arrives.
            apply.IsEnabled = Review?.CanRestore == true;
            cancel.IsEnabled = false;
            // Completes a close that the Closing handler deferred.
            if (closeAfterWait) Close();
        }
    }

    internal async Task ReloadAsync()
    {
        // The list call ignores the token, so Cancel cannot interrupt it.
        var summaries = await Work(_ => transfer.List());
        if (closed || closeAfterWait) return;
        // Rebuilding the items drops any previous selection.
        list.Items.Clear();
        foreach (var summary in summaries)
        {
            list.Items.Add(new ListBoxItem
            {
                Tag = summary,
                IsEnabled = summary.Status == "Available",
                Content = new TextBlock
                {
                    Text = summary.Status + " · " + summary.Recipient + " · " +
                        summary.Purpose + "\n" + summary.Id + " · " + summary.Encryption,
                    TextWrapping = TextWrapping.Wrap
                },
                Padding = new Thickness(6)
            });
        }
    }

    internal async Task<byte[]> CreateBackupAsync(string passphrase, string confirmation)
    {
        // Ordinal comparison, checked before Work so that a mismatch starts no operation.
        if (passphrase != confirmation)
            throw new LayoutException("The two recovery passphrases do not match. No backup was created.");
        // Read on the UI thread before Work. An empty selection reaches CreateBackup as an empty
        // array.
        var ids = list.SelectedItems.Cast<ListBoxItem>()
            .Select(x => ((AutomationCredentialSummary)x.Tag!).Id).ToArray();
        return await Work(token => transfer.CreateBackup(ids, passphrase, token));
    }

    internal async Task PreviewAsync()
    {
        if (capturedBackup is null)
            throw new LayoutException("Choose an encrypted automation backup first.");
        // PasswordBox can only be read on the UI thread, so the passphrase is captured before the
        // background call.
        var passphrase = secret.Password;
        // Clearing first means a failed or cancelled preview leaves no stale review that could
        // enable restore.
        Review = null; acknowledge.IsChecked = false;
        Review = await Work(_ => transfer.PreviewRestore(capturedBackup, passphrase));
        if (closed || closeAfterWait) return;
        reviewText.Text = "REVIEW · current Windows account only\n" +
            "Encrypted backup SHA-256: " + Review.BackupSha256 + "\n" +
            "Destination binding: " + Review.DestinationId + "\n\n" +
            string.Join("\n\n", Review.Items.Select(x =>
                x.Action + " · " + x.Recipient + " · " + x.Purpose + "\n" +
                x.Id + "\n" + x.Message)) +
            "\n\nExact review fingerprint: " + Review.Fingerprint;
        apply.IsEnabled = Review.CanRestore;
        status.Text = Review.CanRestore
            ? "Review ready. Acknowledge these exact IDs and the destination account before restoring. Use the current worker, then test the profile."
            : "Restore is held. No credential from this backup will be imported until the listed conflict or unavailable record is resolved.";
    }

    internal async Task RestoreAsync()
    {
        // These guards repeat the button's enable rules because RestoreAsync can also be called
        // directly.
        if (Review?.CanRestore != true || capturedBackup is null)
            throw new LayoutException("Review an eligible automation backup first.");
        if (acknowledge.IsChecked != true)
            throw new LayoutException("Acknowledge the destination and reviewed IDs before restoring.");
        var passphrase = secret.Password;
        // The fingerprint of the review the user acknowledged is captured before Work and passed
        // to Restore with the same bytes and passphrase.
        var fingerprint = Review.Fingerprint;
        Result = await Work(token => transfer.Restore(capturedBackup, passphrase,
            fingerprint, true, token));
        if (closed || closeAfterWait) return;
        // After a commit the review is spent. Clearing it and the passphrase forces a new preview
        // before any further restore, and the reload's Work then disables apply because Review is
        // null.
        Review = null;
        secret.Clear(); confirm.Clear(); acknowledge.IsChecked = false;
        await ReloadAsync();
        if (closed || closeAfterWait) return;
        // The text is appended, so the committed counts sit below the IDs that were reviewed.
        reviewText.Text += "\n\nCOMMITTED · " + Result.Added + " added · " +
            Result.AlreadyPresent + " already present\nIDs retained: " +
            string.Join(", ", Result.CredentialIds);
        status.Text = "Restore committed for this account. Saved profiles keep these exact references. Test with the current worker before unattended use.";
    }

    internal void SelectForCheck(params string[] ids)
    {
        // Selects exactly the given IDs without mouse input. Called with no IDs, it just clears
        // the selection.
        list.SelectedItems.Clear();
        foreach (ListBoxItem item in list.Items)
            if (ids.Contains(((AutomationCredentialSummary)item.Tag!).Id))
                list.SelectedItems.Add(item);
    }

    internal void SetBackupForCheck(byte[] backup, string passphrase)
    {
        // Copies the array so later changes to the caller's bytes cannot alter the captured
        // backup. Setting the password fires PasswordChanged, which drops any existing review when
        // idle.
        capturedBackup = backup.ToArray();
        secret.Password = passphrase;
    }

    /// <summary>
    /// Has the same effect as ticking the box, and RestoreAsync still requires an eligible Review.
    /// </summary>
    internal void AcknowledgeForCheck() => acknowledge.IsChecked = true;

    /// <summary>
    /// Subscribes the observer to the transfer's restore progress messages.
    /// </summary>
    internal void ObserveRestoreForCheck(Action<string> observer) =>
        transfer.RestoreProgress += observer;
}
