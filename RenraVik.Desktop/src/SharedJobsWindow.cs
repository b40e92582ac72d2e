/*
 * Runs a desktop window that browses shared print jobs held by a workspace client, which is either
 * a local folder or a running host reached over HTTP. It verifies downloaded files against their
 * recorded hashes and sends every mutation through one retained local request. Each mutation (new
 * job, revision, restore or package) is first written to the request store as a SharedPending
 * record. It is then replayed under a store claim, and the record is cleared only after the host's
 * response has been processed. All buttons go through Run, which serializes actions, reports
 * failures in the status line and re-enables controls afterwards. The fields latest and viewed
 * separate the newest revision of the selected job from the revision being browsed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RenraVik.Control;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class SharedJobsWindow : Window
{
    /// <summary>
    /// Appended by the constructor or elsewhere to the help text. Its claims about claims, timeouts
    /// and replay correspond to Claim in ReplayAsync and the 60-second token sources in CallAsync
    /// and ReadArtifactAsync.
    /// </summary>
    private const string ConcurrentHelp =
        "\n\nTWO WINDOWS\nCompatible 0.9.4 windows sharing this cache claim a retained request for the entire send/completion interval. A second window cannot discard or replace it during that send. A busy claim gives a wait-and-Refresh explanation after three seconds; other workspaces remain independent. Refresh reloads the retry record as well as history. Completed/discarded records cannot be replayed from a stale window, and newer replacements are preserved. A terminated process releases its claim and leaves the exact record available for recovery. Avoid managing this same cache simultaneously from an older desktop version. Host calls/downloads have a 60-second timeout; an uncertain save must be retried with its original key.";
    internal const string Help =
        "SHARED JOBS\n\n" +
        "Open local workspace uses the same Control data folder as the AI host and owns it until this window closes. If a host already owns the folder, use Connect to running host with its local port/private token file. This starts no listener or printer. Disconnecting from a running host leaves that host and its queues running.\n\n" +
        "JOBS AND REVISIONS\nChoose a job, then a saved revision. Refresh gets another client's newest changes; browsing never restores or overwrites a revision. Current artwork is reading-order source. Earlier printer/proof/package outputs stay labelled with the revision that created them. Preview PDFs, then save a verified artifact with a new filename. Open this revision's ARTWORK brings a detached working copy into RenraVik; Undo restores the previous main job.\n\n" +
        "SAVE DELIBERATELY\nSave current as NEW job captures the exact working PDF and layout; it does not import original editable Designer files from your disk. Save current as new revision requires the reviewed latest revision. Another client's intervening change is a conflict, never silently overwritten. Changed PDF bytes clear the active editable-design link; previous design files stay retained. Unchanged PDF bytes can keep a verified design link. Save job packages remain the place for manual production details, proofs, approvals and linked recipe assets.\n\n" +
        "RETRY AFTER AN ERROR\nBefore sending a mutation, the exact request/key/PDF is saved locally under the application's production/shared-requests folder. It contains artwork, but no connection token. Reconnect to the same workspace and Retry retained request: it uses the identical captured bytes even if the main job has since changed. A stable workspace ID prevents replay into a different folder/host. New saves wait until this request completes or is deliberately discarded. Discard removes only the local retry record, never an accepted server revision; refresh and inspect history first.\n\n" +
        "LIMITS\nThis window captures PDFs up to 64MiB. Shared layouts must be valid. Queues, equipment, production details and approvals are not live-synchronised with manual windows. No real printing or external AI generation occurs. Read SHARED-JOBS.md, SHARED-JOBS-API.md and WORKSPACE-CONNECTIONS.md for the supported scope.";
    private const string CompletePackageHelp =
        "\n\nCOMPLETE REPEAT PACKAGES\nSave current COMPLETE package reviews and retains the exact normal repeat archive, including production details, proof/recorded approval, check selections and linked recipe assets when present. It sets the shared PDF/layout as one deliberate revision; earlier artifacts remain. Select a package and Review / open COMPLETE package to audit and restore it detached as one Undo step. Historical package approval belongs only to its own matching artwork/layout/proof. No recipes run, no live synchronisation or authenticated customer identity. Exact package requests use the same workspace-bound retained retry mechanism. Transfer limit 48MiB compressed; download preserves every original archive byte. Read SHARED-PACKAGES.md for extra attachment and currentness limits.";
    /// <summary>
    /// The main window supplies the working PDF and package captures, receives opened snapshots,
    /// and remembers the last connection choice.
    /// </summary>
    private readonly MainWindow host;
    /// <summary>
    /// Per-workspace retry store: Read, Save, Claim and Remove are all keyed by the retained
    /// record's workspace ID.
    /// </summary>
    private readonly SharedRequestStore requests;
    private readonly TextBox filter;
    private readonly TextBox note;
    private readonly TextBox detail;
    private readonly TextBlock connection;
    private readonly TextBlock status;
    private readonly TextBlock pendingInfo;
    private readonly ListBox jobs;
    private readonly ComboBox revisions;
    private readonly ListBox artifacts;
    /// <summary>
    /// Every button created by Add, so Enable can switch them all off while an action runs.
    /// </summary>
    private readonly List<Button> actionButtons = new();
    private readonly Button retry;
    private readonly Button discard;
    /// <summary>
    /// Null while disconnected. Code reaches it through the Client property, which throws a
    /// user-facing LayoutException instead of returning null.
    /// </summary>
    private RenraVik.WorkspaceClient.WorkspaceClient? client;
    private SuiteJob[] allJobs = Array.Empty<SuiteJob>();
    /// <summary>
    /// Newest revision of the selected job as last fetched. Check-ins, restores and package saves
    /// send its Revision as the expected revision.
    /// </summary>
    private SuiteJob? latest;
    /// <summary>
    /// Revision currently browsed. It equals latest right after SelectJobAsync and differs after
    /// ViewRevisionAsync picks an older one.
    /// </summary>
    private SuiteJob? viewed;
    /// <summary>
    /// The retained request for the connected workspace, reloaded from the store on connect and
    /// refresh. While it is non-null, NoPending blocks every new save.
    /// </summary>
    private SharedPending? pending;
    /// <summary>
    /// changing is raised while list sources and selections are replaced in code. closeApproved
    /// lets the second Close call through ClosingAsync. closing marks a disconnect in progress.
    /// closeAfterAction asks RunAsync to close the window once the current action finishes.
    /// </summary>
    private bool changing, closeApproved, closing, closeAfterAction;
    internal bool IsBusy { get; private set; }
    internal string Status => status.Text;
    internal SuiteJob? Viewed => viewed;
    internal SharedPending? Pending => pending;
    internal string? WorkspaceId => client?.WorkspaceId;
    internal ListBox JobsList => jobs;
    internal ListBox ArtifactsList => artifacts;
    internal TextBox DetailBox => detail;
    internal ComboBox RevisionList => revisions;
    /// <summary>
    /// The most recent action task, exposed so callers can await a click-started operation.
    /// </summary>
    internal Task? LastAction { get; private set; }
    internal RenraVik.WorkspaceClient.WorkspaceClient? ClientForVerification => Client;
    /// <summary>
    /// Creates a button that runs its action through Run, and registers it so Enable turns it off
    /// during work. The tooltip is the label without its trailing ellipsis.
    /// </summary>
    private Button Add(Panel panel, string label, Func<Task> action)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 3, 6, 3), Padding = new Thickness(9, 5, 9, 5), ToolTip = label.TrimEnd('…') };
        button.Click += (_, _) => Run(action);
        panel.Children.Add(button);
        actionButtons.Add(button);
        return button;
    }
    private void Menus()
    {
        var artifactMenu = new ContextMenu();
        var artifactGroup = MouseMenus.Group(artifactMenu, "Inspect and retrieve");
        MouseMenus.Action(artifactGroup, "Preview selected PDF", () => Run(PreviewSelectedAsync), true);
        MouseMenus.Action(artifactGroup, "Save selected file", () => Run(DownloadSelectedAsync), true);
        artifacts.ContextMenu = artifactMenu;
        var jobMenu = new ContextMenu();
        var jobGroup = MouseMenus.Group(jobMenu, "Job history");
        MouseMenus.Action(jobGroup, "Refresh saved jobs", () => Run(() => RefreshAsync(latest?.Id)), true);
        // closeAfterAction is set only after OpenViewedAsync returns, so a failed open keeps the
        // window open with the error shown.
        MouseMenus.Action(jobGroup, "Open revision artwork", () => Run(async () => { await OpenViewedAsync(); closeAfterAction = true; }), true);
        jobs.ContextMenu = jobMenu;
    }
    /// <summary>
    /// Ignores clicks while another action runs or the window is closing, so at most one action is
    /// ever in flight.
    /// </summary>
    private void Run(Func<Task> action)
    {
        if (IsBusy || closing) return;
        LastAction = RunAsync(action);
    }
    /// <summary>
    /// The check is repeated here because the method is reachable directly through LastAction
    /// callers. Any exception becomes the red status text. When a retry record exists, the text
    /// adds guidance to refresh, retry or review before discarding.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (IsBusy || closing) return;
        IsBusy = true; Enable(false); status.Foreground = Brushes.DarkSlateGray; status.Text = "Working…";
        try { await action(); }
        catch (Exception exception)
        {
            status.Foreground = Brushes.Firebrick;
            status.Text = exception.Message + (pending is null ? "" : "\nChoose Refresh to check the retained request and saved history. Retry an unchanged retained request, or review history before deciding to discard it.");
        }
        finally { IsBusy = false; Enable(true); ShowPending(); if (closeAfterAction) { closeAfterAction = false; Close(); } }
    }
    private void Enable(bool enabled)
    {
        foreach (var button in actionButtons) button.IsEnabled = enabled;
        // Disables the input controls as well, so selection changes cannot start loads while an
        // action is running.
        filter.IsEnabled = note.IsEnabled = artifacts.IsEnabled = revisions.IsEnabled = jobs.IsEnabled = enabled;
        // Re-applies the pending-dependent state after the loop above, which enables every action
        // button unconditionally.
        if (enabled) ShowPending();
    }
    private void ShowPending()
    {
        pendingInfo.Text = pending is null ? ""
            : $"Last loaded {pending.Kind} request · {pending.Key}\nNew saves are blocked until this request completes or is deliberately discarded. Choose Refresh after another window saves or changes its retry record.";
        // Retry and Discard need a pending record, a connection and an idle window. Disconnecting
        // therefore disables them even though the record stays on disk.
        retry.IsEnabled = discard.IsEnabled = !IsBusy && pending is not null && client is not null;
    }
    private RenraVik.WorkspaceClient.WorkspaceClient Client => client ?? throw new LayoutException("Open a local workspace or connect to a running host first.");
    /// <summary>
    /// Wraps every host call in a 60-second timeout. A timeout may still have been accepted by the
    /// host, so the message tells the user to replay the same key instead of saving again.
    /// </summary>
    private async Task<JsonElement> CallAsync(string operation, object args)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try { return await Client.CallAsync(operation, args, timeout.Token); }
        catch (OperationCanceledException) { throw new LayoutException("The shared workspace did not finish within 60 seconds. A save may already have been accepted. Reconnect and retry the retained request unchanged; do not create a replacement save before checking history."); }
    }
    /// <summary>
    /// Deserializes the host's JSON result as a job record. A JSON null becomes an explicit error
    /// instead of a null job.
    /// </summary>
    private async Task<SuiteJob> JobCall(string operation, object args) =>
        JsonSerializer.Deserialize<SuiteJob>(await CallAsync(operation, args), ControlJson.Options) ?? throw new LayoutException("The host returned no job record.");
    /// <summary>
    /// Always drops any existing connection first. A choice with a Folder opens the local workspace
    /// on a thread-pool thread; otherwise it connects to the given port using the token file path.
    /// </summary>
    internal async Task ConnectAsync(SharedConnection choice)
    {
        await DisconnectAsync();
        var opened = choice.Folder is not null
            ? await Task.Run(() => RenraVik.WorkspaceClient.WorkspaceClient.OpenLocal(choice.Folder))
            : await RenraVik.WorkspaceClient.WorkspaceClient.ConnectHttpAsync(choice.Port, choice.TokenFile ?? "");
        try
        {
            // Loads this workspace's retained request before the connection is published, so the
            // window never shows a connection without its retry state.
            pending = await Task.Run(() => requests.Read(opened.WorkspaceId));
            client = opened;
            // Ownership passes to the field here. From this point the finally block no longer
            // disposes the connection, while a failure before this line, such as an unreadable
            // store, closes it again.
            opened = null;
            host.LastSharedConnection = choice;
            connection.Text = Client.Description + "\nWorkspace: " + Client.WorkspaceId;
            // Selects the job of a retained request if one exists, so the user lands on the job
            // being retried.
            await RefreshAsync(pending?.JobId);
            ShowPending();
        }
        finally { if (opened is not null) await opened.DisposeAsync(); }
    }
    internal async Task DisconnectAsync()
    {
        // The field is cleared before the awaited dispose, so any code running meanwhile already
        // sees the window as disconnected.
        var old = client; client = null;
        if (old is not null) await old.DisposeAsync();
        pending = null;
        // The retained request is only forgotten in memory. The record stays in the store for a
        // later connection to the same workspace.
        latest = viewed = null; allJobs = Array.Empty<SuiteJob>(); changing = true;
        jobs.ItemsSource = null; revisions.ItemsSource = null; artifacts.ItemsSource = null; changing = false;
        detail.Text = ""; connection.Text = "Disconnected. A remote host and its queues keep running. Local workspace ownership has been released.";
        ShowPending();
    }
    /// <summary>
    /// Asks for a local port and a token file path. Only the path is kept, through
    /// SharedConnection, and never the token contents.
    /// </summary>
    private async Task ConnectDialogAsync()
    {
        var dialog = new Window { Owner = this, Title = "Connect to your running local Control host", Width = 610, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White };
        var panel = new StackPanel { Margin = new Thickness(22) }; dialog.Content = panel;
        panel.Children.Add(new TextBlock { Text = "Start RenraVikControl with --serve using CONTROL-API.md. Enter its port and choose its private token file. This connects only to this computer; no service or AI account is started.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Local port" });
        // Defaults to the last used port, or 8766 when none was used.
        var port = new TextBox { Text = (host.LastSharedConnection?.Port ?? 8766).ToString() };
        panel.Children.Add(NumericInput.Wrap(port, 1, 65535, 1));
        panel.Children.Add(new TextBlock { Text = "Private token file (contents are never displayed or saved in preferences)" });
        var token = new TextBox { Text = host.LastSharedConnection?.TokenFile ?? "" };
        panel.Children.Add(token);
        var choose = new Button { Content = "Choose token file…" };
        choose.Click += (_, _) => { var d = new OpenFileDialog { Filter = "Token files|*.txt;*.token|All files|*.*" }; if (d.ShowDialog(dialog) == true) token.Text = d.FileName; };
        panel.Children.Add(choose);
        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick }; panel.Children.Add(hint);
        var connect = new Button { Content = "Connect", IsDefault = true }; panel.Children.Add(connect);
        connect.Click += (_, _) =>
        {
            // Accepts ports 1–65,535 and a non-blank token path. Whether the file exists is left
            // to ConnectHttpAsync.
            if (!int.TryParse(port.Text, out var number) || number is < 1 or > 65535 || string.IsNullOrWhiteSpace(token.Text)) { hint.Text = "Enter a port from 1–65,535 and choose the existing private token file."; return; }
            dialog.DialogResult = true;
        };
        // int.Parse cannot fail here because the Connect handler already validated the text.
        if (dialog.ShowDialog() == true) await ConnectAsync(new SharedConnection(null, int.Parse(port.Text), token.Text));
    }
    /// <summary>
    /// Re-reads the retry record first, so a record saved, completed or discarded by another window
    /// is picked up. Reloads the full job list, reapplies the filter, then keeps the requested job
    /// if it is still visible, otherwise the first visible job.
    /// </summary>
    internal async Task RefreshAsync(string? selected = null)
    {
        pending = await Task.Run(() => requests.Read(Client.WorkspaceId));
        ShowPending();
        var all = await CallAsync("jobs.list", new { });
        allJobs = JsonSerializer.Deserialize<SuiteJob[]>(all.GetProperty("jobs"), ControlJson.Options) ?? Array.Empty<SuiteJob>();
        Filter();
        var items = jobs.Items.OfType<JobRow>().ToArray();
        // Example: selected "J7" hidden by the filter and rows J2, J5 visible gives keep = "J2".
        // No visible rows gives null, and the viewed state is cleared.
        var keep = selected is not null && items.Any(j => j.Job.Id == selected) ? selected : items.FirstOrDefault()?.Job.Id;
        if (keep is not null) await SelectJobAsync(keep);
        else { latest = viewed = null; detail.Text = "No shared jobs yet. Open a PDF in RenraVik, then choose Save current as NEW job, or create a job through the AI interface."; }
        status.Text = $"{allJobs.Length} saved jobs. Refresh to see another client's committed changes. No edits are saved automatically.";
    }
    /// <summary>
    /// Filters case-insensitively on title or ID; an empty filter text matches every job. It keeps
    /// latest selected when it is still visible. Otherwise it clears latest, viewed, revisions and
    /// artifacts, so no save can target a hidden job.
    /// </summary>
    private void Filter()
    {
        var keep = latest?.Id;
        var text = filter.Text.Trim();
        changing = true;
        try
        {
            jobs.ItemsSource = allJobs.Where(j => j.Title.Contains(text, StringComparison.OrdinalIgnoreCase) || j.Id.Contains(text, StringComparison.OrdinalIgnoreCase)).Select(j => new JobRow(j)).ToArray();
            jobs.SelectedItem = jobs.Items.OfType<JobRow>().FirstOrDefault(r => r.Job.Id == keep);
            if (jobs.SelectedItem is null)
            {
                latest = viewed = null;
                revisions.ItemsSource = null; artifacts.ItemsSource = null;
                detail.Text = "Select a visible job to inspect its saved revisions.";
            }
        }
        finally { changing = false; }
    }
    /// <summary>
    /// Fetches the job's newest state and makes it both latest and viewed. History is reversed so
    /// index 0, which is selected, is the newest revision.
    /// </summary>
    internal async Task SelectJobAsync(string id)
    {
        latest = await JobCall("jobs.get", new { jobId = id });
        viewed = latest;
        changing = true;
        try
        {
            jobs.SelectedItem = jobs.Items.OfType<JobRow>().FirstOrDefault(r => r.Job.Id == id);
            revisions.ItemsSource = latest.History.Reverse().Select(e => new RevisionRow(e.Revision, e.Operation)).ToArray();
            revisions.SelectedIndex = 0;
        }
        finally { changing = false; }
        ShowArtifacts();
        status.Text = $"Viewing '{latest.Title}', revision {latest.Revision}. Refresh to see newer committed changes.";
    }
    /// <summary>
    /// Loads only the browsed copy of a past revision. latest is untouched, so a check-in from here
    /// is refused until the newest revision is reselected.
    /// </summary>
    internal async Task ViewRevisionAsync(int revision)
    {
        if (latest is null) throw new LayoutException("Select a job first.");
        viewed = await JobCall("jobs.revision", new { jobId = latest.Id, revision });
        ShowArtifacts();
        status.Text = $"Viewing revision {revision}. Latest saved revision is {latest.Revision}; browsing has not changed it.";
    }
    private void ShowArtifacts()
    {
        if (viewed is null) return;
        // Lists the source artwork first, then the other artifacts, newest revision first.
        // Example: artifacts from revisions 1 and 3 plus a source from revision 2 are ordered
        // source, 3, 1.
        artifacts.ItemsSource = viewed.Artifacts.OrderByDescending(a => a.Id == viewed.SourceArtifactId).ThenByDescending(a => a.CreatedInRevision).Select(a => new ArtifactRow(a, a.Id == viewed.SourceArtifactId)).ToArray();
        artifacts.SelectedIndex = 0;
    }
    private void DescribeArtifact()
    {
        if (viewed is null || artifacts.SelectedItem is not ArtifactRow row) { detail.Text = "Select a saved file."; return; }
        // Shows the hash and revision of the artifact alongside the browsed and latest revision
        // numbers, so an older file is not mistaken for current artwork.
        detail.Text = $"{viewed.Title} · viewing revision {viewed.Revision} · latest reviewed {latest?.Revision}\n{row.Artifact.Name}\nRole: {row.Artifact.Role}; saved in revision {row.Artifact.CreatedInRevision}\nSHA-256: {row.Artifact.Sha256}\n" +
            (row.Current ? "Current reading-order artwork for this revision." : "Retained artifact. Its earlier revision is part of its identity; it is not automatically current artwork.") +
            $"\nActive editable design: {(viewed.DesignArtifactId is null ? "none linked to this artwork" : "retained")}.\nLayout: {(viewed.Layout is null ? "not configured" : $"{viewed.Layout.SheetWidth:0.##} × {viewed.Layout.SheetHeight:0.##} mm · {viewed.Layout.Mode}")}\n" + viewed.History.LastOrDefault()?.Detail;
    }
    /// <summary>
    /// Downloads an artifact of the viewed revision only, within 60 seconds. It accepts the bytes
    /// only if the length, the host-reported hash and a locally computed SHA-256 all match the
    /// recorded values.
    /// </summary>
    internal async Task<ControlDownload> ReadArtifactAsync(SuiteArtifact artifact)
    {
        if (viewed is null || !viewed.Artifacts.Any(a => a.Id == artifact.Id)) throw new LayoutException("Select a file from the viewed revision.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        ControlDownload downloaded;
        try { downloaded = await Client.DownloadAsync(viewed.Id, artifact.Id, timeout.Token); }
        catch (OperationCanceledException) { throw new LayoutException("The PDF/file download did not finish within 60 seconds. No file was saved. Reconnect to the shared workspace and try again."); }
        // Convert.ToHexString yields uppercase hex, so the recorded hash is uppercased for the
        // comparison.
        if (downloaded.Bytes.Length != artifact.Bytes || !downloaded.Sha256.Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase) || Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(downloaded.Bytes)) != artifact.Sha256.ToUpperInvariant())
            throw new LayoutException("The downloaded file does not match the selected revision's recorded hash. It was not opened or saved.");
        return downloaded;
    }
    private async Task PreviewSelectedAsync()
    {
        if (artifacts.SelectedItem is not ArtifactRow { Artifact: var artifact }) throw new LayoutException("Select a PDF first.");
        // Only PDFs are previewed. Any other media type must be downloaded instead.
        if (artifact.MediaType != "application/pdf") throw new LayoutException("This file is not a PDF. Save it to inspect with its appropriate application.");
        var downloaded = await ReadArtifactAsync(artifact);
        var preview = new SharedPdfPreview(host, this, PdfJob.FromBytes(downloaded.Bytes, artifact.Name), $"{viewed!.Title} · revision {viewed.Revision} · {artifact.Role}");
        preview.ShowDialog();
        // A preview that failed inside the dialog is rethrown, so RunAsync shows it in the status
        // line.
        if (preview.Failure is not null) throw new LayoutException(preview.Failure);
    }
    private async Task DownloadSelectedAsync()
    {
        if (artifacts.SelectedItem is not ArtifactRow { Artifact: var artifact }) throw new LayoutException("Select a saved file first.");
        // The overwrite prompt is off because SaveArtifactAsync refuses an existing target anyway.
        var dialog = new SaveFileDialog { FileName = artifact.Name, Filter = "Saved artifact|*.*", OverwritePrompt = false };
        if (dialog.ShowDialog(this) != true) return;
        await SaveArtifactAsync(artifact, dialog.FileName);
        status.Text = "Verified file saved: " + dialog.FileName;
    }
    /// <summary>
    /// Writes the verified bytes to a uniquely named temporary file in the target's folder, flushes
    /// them to disk, then moves the file into place. The final file therefore appears only
    /// complete.
    /// </summary>
    internal async Task SaveArtifactAsync(SuiteArtifact artifact, string path)
    {
        var downloaded = await ReadArtifactAsync(artifact); await Task.Run(() =>
        {
            var target = Path.GetFullPath(path); var temporary = Path.Combine(Path.GetDirectoryName(target)!, ".shared-writing-" + Guid.NewGuid().ToString("N"));
            // Existing files are never replaced. File.Move without overwrite also fails if the
            // name appears between this check and the move.
            if (File.Exists(target)) throw new LayoutException("Choose a new filename. Shared artifact downloads never overwrite existing files.");
            try { using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(downloaded.Bytes); output.Flush(true); } File.Move(temporary, target); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        });
    }
    /// <summary>
    /// Hands the verified source artwork of the viewed revision to the main window as a detached
    /// snapshot. Example name for job "a1" at revision 3: "Shared-a1-r3.pdf".
    /// </summary>
    internal async Task OpenViewedAsync()
    {
        var selected = viewed ?? throw new LayoutException("Select a shared job and revision first.");
        // Single throws unless exactly one artifact carries the revision's source ID.
        var source = selected.Artifacts.Single(a => a.Id == selected.SourceArtifactId);
        var downloaded = await ReadArtifactAsync(source);
        await host.OpenVerifiedSharedSnapshotAsync(selected, PdfJob.FromBytes(downloaded.Bytes, "Shared-" + selected.Id + "-r" + selected.Revision + ".pdf"), Client.WorkspaceId);
        status.Text = "Opened a detached snapshot. Undo restores the previous working job. Save a shared revision explicitly after editing.";
    }
    /// <summary>
    /// Precondition for every save: the discard of the result forces the Client check, so a
    /// disconnected window fails with the connect message before the pending check.
    /// </summary>
    private void NoPending()
    {
        _ = Client;
        if (pending is not null) throw new LayoutException("Retry or deliberately discard the retained request before starting another save.");
    }
    /// <summary>
    /// Captures the working PDF and layout and records them as a "new" request with a fresh
    /// 32-hex-digit key. There is no job ID and the expected revision is 0. Example title: capture
    /// "flyer.pdf" gives "flyer".
    /// </summary>
    internal async Task SaveNewAsync()
    {
        NoPending();
        var capture = host.CaptureSharedSnapshot();
        pending = new SharedPending("new", Guid.NewGuid().ToString("N"), Client.WorkspaceId, null, 0, Path.GetFileNameWithoutExtension(capture.Name), capture.Name, Convert.ToBase64String(capture.Pdf), capture.Layout, note.Text.Trim());
        await RetainAndReplayAsync();
    }
    private async Task CheckInClickAsync()
    {
        NoPending();
        var selected = latest ?? throw new LayoutException("Select the existing shared job that should receive the current PDF.");
        // Saving is allowed only while the newest revision is being viewed, so a check-in never
        // silently builds on an older revision.
        if (viewed?.Revision != selected.Revision) throw new LayoutException("Select the latest revision before saving current work. Restore earlier artwork explicitly if that is your intention.");
        var capture = host.CaptureSharedSnapshot();
        // The dialog defaults to No, so pressing Enter does not save.
        if (MessageBox.Show(this, $"Save '{capture.Name}' as a new revision of '{selected.Title}'?\n\nExpected saved revision: {selected.Revision}. Earlier artwork and outputs remain retained. Changed PDF bytes may no longer match the earlier editable Designer source.\n\nPDF and layout are shared; production details/proofs remain in your manual job package.", "Save a shared revision", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await CheckInAsync(capture, note.Text.Trim());
    }
    /// <summary>
    /// The expected revision is the one this window last fetched. A change saved by another client
    /// in between is therefore sent with a stale expected revision.
    /// </summary>
    internal async Task CheckInAsync(SharedSnapshot capture, string? changeNote)
    {
        NoPending();
        var selected = latest ?? throw new LayoutException("Select a shared job first.");
        pending = new SharedPending("checkin", Guid.NewGuid().ToString("N"), Client.WorkspaceId, selected.Id, selected.Revision, selected.Title, capture.Name, Convert.ToBase64String(capture.Pdf), capture.Layout, changeNote);
        await RetainAndReplayAsync();
    }
    /// <summary>
    /// Restoring needs an older revision in view. Restoring the latest revision onto itself is
    /// refused before the confirmation.
    /// </summary>
    private async Task RestoreClickAsync()
    {
        NoPending();
        if (latest is null || viewed is null) throw new LayoutException("Select an earlier revision.");
        if (latest.Revision == viewed.Revision) throw new LayoutException("This is already the latest revision. Select an earlier one to restore.");
        if (MessageBox.Show(this, $"Create a new revision of '{latest.Title}' using artwork/layout from revision {viewed.Revision}?\n\nRevision {latest.Revision} and all retained outputs remain in history. This changes the shared job; it does not replace the current main-window PDF.", "Restore shared artwork and layout", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await RestoreViewedAsync();
    }
    internal async Task RestoreViewedAsync()
    {
        NoPending();
        if (latest is null || viewed is null) throw new LayoutException("Select a revision first.");
        // A restore carries no PDF, name or layout, only the job, the expected latest revision and
        // TargetRevision set to the viewed revision.
        pending = new SharedPending("restore", Guid.NewGuid().ToString("N"), Client.WorkspaceId, latest.Id, latest.Revision, latest.Title, "", "", null, "", viewed.Revision);
        await RetainAndReplayAsync();
    }
    /// <summary>
    /// Persists the request before anything is sent. If that write fails, nothing is sent, the
    /// in-memory record is replaced by whatever the store holds (another window's record or
    /// nothing), and the error is rethrown.
    /// </summary>
    private async Task RetainAndReplayAsync()
    {
        var retained = pending!;
        try { await Task.Run(() => requests.Save(retained)); }
        catch
        {
            pending = null;
            // A failing re-read is ignored and leaves pending null, so the original save error is
            // the one reported.
            try { pending = await Task.Run(() => requests.Read(retained.WorkspaceId)); } catch { }
            ShowPending(); throw;
        }
        ShowPending(); await ReplayAsync();
    }
    /// <summary>
    /// Sends the retained request exactly as captured, so a retry reuses its idempotency keys and
    /// bytes even after the main job has changed. It is refused when the record belongs to another
    /// workspace ID.
    /// </summary>
    internal async Task ReplayAsync()
    {
        var request = pending ?? throw new LayoutException("There is no retained request.");
        if (request.WorkspaceId != Client.WorkspaceId) throw new LayoutException("This request belongs to a different workspace. Reconnect to its original workspace.");
        SuiteJob result;
        // The claim is held through the whole send. If any call throws, the claim is released
        // without Complete, and pending keeps the record for an identical retry.
        using (var ownership = await Task.Run(() => requests.Claim(request)))
        {
            if (request.Kind == "new")
            {
                // A new job takes two calls with keys derived from one key, "-import" then
                // "-snapshot". A replay therefore repeats both steps with the same keys, and the
                // check-in expects revision 1 of the job just imported.
                var imported = await JobCall("jobs.import", new { idempotencyKey = request.Key + "-import", title = request.Title, inputs = new[] { new { name = request.Name, dataBase64 = request.PdfBase64 } } });
                result = await JobCall("jobs.checkin", new { jobId = imported.Id, expectedRevision = 1, idempotencyKey = request.Key + "-snapshot", name = request.Name, pdfBase64 = request.PdfBase64, layout = request.Layout, note = request.Note });
            }
            else if (request.Kind == "checkin")
                result = await JobCall("jobs.checkin", new { jobId = request.JobId!, expectedRevision = request.ExpectedRevision, idempotencyKey = request.Key, name = request.Name, pdfBase64 = request.PdfBase64, layout = request.Layout, note = request.Note });
            else if (request.Kind == "package")
                result = await JobCall("packages.checkin", new { jobId = request.JobId!, expectedRevision = request.ExpectedRevision, idempotencyKey = request.Key, name = request.Name, packageBase64 = request.PdfBase64, reviewFingerprint = request.PackageReviewFingerprint, reviewAcknowledged = true });
            else result = await JobCall("jobs.restore", new { jobId = request.JobId!, expectedRevision = request.ExpectedRevision, idempotencyKey = request.Key, targetRevision = request.TargetRevision });
            // Completion is deliberate only after the exact server response has been accepted and processed.
            await Task.Run(ownership.Complete);
        }
        // The in-memory record is cleared only after Complete succeeded. The refresh then selects
        // the job the host returned.
        pending = null; ShowPending(); await RefreshAsync(result.Id); status.Text = $"Saved shared revision {result.Revision} of '{result.Title}'. The main-window PDF was not changed. Prior revisions remain available.";
    }
    /// <summary>
    /// Confirms with No as default, because discarding removes the only retained copy of the
    /// captured bytes.
    /// </summary>
    private async Task DiscardClickAsync()
    {
        if (pending is null) return;
        if (MessageBox.Show(this, "Discard only this local retry record?\n\nIt does not undo any save already accepted by the host. Refresh and inspect shared history before creating a replacement request. The retained PDF snapshot in this retry record will be removed.", "Discard retained retry", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await DiscardAsync();
    }
    internal async Task DiscardAsync()
    {
        // Removes the stored record and clears it in memory. An accepted host revision is not
        // touched.
        var record = pending; if (record is not null) await Task.Run(() => requests.Remove(record)); pending = null; ShowPending();
        status.Text = "Retry record removed. Refresh shared history before another save; committed revisions were not deleted.";
    }
    /// <summary>
    /// Cancels the first close because disconnecting is asynchronous. After the disconnect, Close
    /// is called again through the dispatcher with closeApproved set, which lets it through.
    /// </summary>
    private async void ClosingAsync(object? sender, CancelEventArgs e)
    {
        if (closeApproved) return;
        e.Cancel = true;
        // Closing is refused while an action runs, so an in-flight save always finishes and
        // completes or keeps its record.
        if (IsBusy || closing) { status.Text = "Wait for the current operation to finish. Any uncertain save stays retained for an identical retry."; return; }
        closing = true; Enable(false);
        try
        {
            await DisconnectAsync();
            await Dispatcher.InvokeAsync(() => { closeApproved = true; Close(); });
        }
        catch (Exception exception)
        {
            status.Foreground = Brushes.Firebrick;
            status.Text = "Could not finish disconnecting: " + exception.Message;
            // After a failed disconnect the window stays open and usable, so the user can try
            // closing again.
            closing = false; Enable(true);
        }
    }
    /// <summary>
    /// Captures the package bytes once. It has the host preview exactly those bytes for the latest
    /// revision, shows the summary for review, and saves the same bytes with the host's review
    /// fingerprint only after acceptance.
    /// </summary>
    private async Task SaveCurrentPackageClickAsync()
    {
        NoPending();
        var selected = latest ?? throw new LayoutException("Select an existing shared job first. Save current as NEW job can create one before transferring its complete package.");
        if (viewed?.Revision != selected.Revision) throw new LayoutException("Choose the latest revision before saving a complete package.");
        var bytes = await host.CaptureSharedPackageAsync();
        // Every captured package is sent under this fixed name.
        var name = "complete-job.renravikpack";
        var inspection = await CallAsync("packages.preview", new { jobId = selected.Id, expectedRevision = selected.Revision, name, packageBase64 = Convert.ToBase64String(bytes) });
        var summary = JsonSerializer.Deserialize<RepeatPackageSummary>(inspection.GetProperty("package"), ControlJson.Options) ?? throw new LayoutException("The host returned no verified package summary.");
        var review = new SharedPackageReviewWindow(this, summary, "Save complete package revision", $"Destination: {selected.Title}\nShared revision reviewed: {selected.Revision}\nThis sets the shared working PDF/layout and retains the exact complete package. Earlier sources, originals and packages remain history. Changed artwork clears its active editable Designer association. No main-window job change.");
        review.ShowDialog();
        if (!review.IsAccepted) return;
        await SaveCapturedPackageAsync(bytes, name, inspection.GetProperty("reviewFingerprint").GetString());
    }
    internal async Task SaveCapturedPackageAsync(byte[] bytes, string name, string? fingerprint)
    {
        NoPending();
        var selected = latest ?? throw new LayoutException("Select a shared job first.");
        // Layout is null and the note is empty: the package itself carries them, and only the
        // fingerprint ties the save to the reviewed preview.
        pending = new SharedPending("package", Guid.NewGuid().ToString("N"), Client.WorkspaceId, selected.Id, selected.Revision, selected.Title, name, Convert.ToBase64String(bytes), null, "")
        { PackageReviewFingerprint = fingerprint };
        await RetainAndReplayAsync();
    }
    /// <summary>
    /// Checks a package artifact twice. The host's inspection report must match a local inspection
    /// of the downloaded, hash-verified bytes by both the package hash and the manifest hash before
    /// anything is offered to open.
    /// </summary>
    private async Task ReviewOpenPackageAsync()
    {
        var selected = viewed ?? throw new LayoutException("Select a shared job revision first.");
        if (artifacts.SelectedItem is not ArtifactRow { Artifact: var artifact }) throw new LayoutException("Select a complete repeat package artifact.");
        var inspection = await CallAsync("packages.inspect", new { jobId = selected.Id, artifactId = artifact.Id, revision = selected.Revision });
        var summary = JsonSerializer.Deserialize<RepeatPackageSummary>(inspection.GetProperty("package"), ControlJson.Options) ?? throw new LayoutException("The host returned no package summary.");
        var downloaded = await ReadArtifactAsync(artifact);
        var verified = await Task.Run(() => RepeatPackageTransfer.Inspect(downloaded.Bytes));
        if (verified.Summary.PackageSha256 != summary.PackageSha256 || verified.Summary.ManifestSha256 != summary.ManifestSha256)
            throw new LayoutException("Downloaded package differs from its reviewed report. Nothing was opened.");
        // Reported by the host. It decides whether the review warns that this is a historical
        // package.
        var current = inspection.GetProperty("matchesLatestArtworkAndLayout").GetBoolean();
        var review = new SharedPackageReviewWindow(this, summary, "Open detached complete package", $"Selected shared job: {selected.Title}; viewed revision {selected.Revision}\n" + (current ? "Package artwork/layout matches the latest shared job." : "HISTORICAL PACKAGE: artwork/layout differs from the latest shared job. Its proof/approval belongs only to this earlier package.") + "\nThis deliberately replaces the main working job, including production settings and proof, as one Undo step. It does not restore or overwrite the shared job. Recipes are retained but not executed.");
        review.ShowDialog();
        if (!review.IsAccepted) return;
        await host.AcceptSharedPackageAsync(verified, selected.Title);
        // Set only after the main window accepted the package, so RunAsync closes the window only
        // after a successful open.
        closeAfterAction = true;
        status.Text = "Opened a verified detached complete package. Undo restores previous work; the shared job was not changed.";
    }
    /// <summary>
    /// List row for a job. ToString supplies the displayed text, with the time of the last history
    /// entry converted to local time.
    /// </summary>
    private sealed record JobRow(SuiteJob Job)
    {
        public override string ToString() => $"{Job.Title}\nRevision {Job.Revision} · {Job.History.LastOrDefault()?.AtUtc.ToLocalTime():g}\n{Job.Id}";
    }
    /// <summary>
    /// Revision choice shown in the drop-down. Number is what gets passed on when a revision is
    /// picked for viewing.
    /// </summary>
    private sealed record RevisionRow(int Number, string Description)
    {
        public override string ToString() => $"Revision {Number} · {Description}";
    }
    private sealed record ArtifactRow(SuiteArtifact Artifact, bool Current)
    {
        /// <summary>
        /// Size shown in KB with at most one decimal, for example 1,536 bytes gives "1.5 KB".
        /// </summary>
        public override string ToString() => $"{(Current ? "CURRENT ARTWORK · " : "")}{Artifact.Name}\n{Artifact.Role} · saved in revision {Artifact.CreatedInRevision} · {Artifact.Bytes / 1024.0:0.#} KB";
    }
}
