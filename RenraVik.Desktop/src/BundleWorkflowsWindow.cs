/*
 * Builds, saves, loads and starts grouped hot-folder queue profiles from the host main window's
 * current job, then monitors the started sessions and their job records. Capture stores a workflow
 * snapshot in `captured`. Policy() lays the two acknowledgement checkboxes and the reason over it,
 * and ReadProfile() joins it with the folder fields into a validated BundleQueueProfile for Save
 * or Start. Selecting a session lists its records, and a selected record shows its detail or has
 * its recorded findings reviewed. Accepted decisions only rewrite setup. Every button action goes
 * through Run, which allows one action at a time and disables the content grid while it runs.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Workflow;

namespace RenraVik.App;

/// <summary>Grouped application queues for capture, print and service.</summary>
internal sealed partial class BundleWorkflowsWindow : Window
{
    /// <summary>
    /// The main window supplies the open job, workflow capture, session start and stop, and the
    /// list of running bundle sessions.
    /// </summary>
    private readonly MainWindow host;
    private readonly TextBox name = new() { Text = "Daily print queue", MinWidth = 230 };
    private readonly TextBox input = new() { ToolTip = "Complete READY job folders submitted by staff or another system." };
    private readonly TextBox output = new() { ToolTip = "Printable bundle, working files, cost estimate, repeat pack and READY." };
    private readonly TextBox attention = new() { ToolTip = "Invalid or blocked jobs. Put each job back in Input only after fixing it." };
    /// <summary>
    /// Together with acceptUnchecked and reason, this overrides the broad flags and reason of the
    /// captured policy every time Policy() is built.
    /// </summary>
    private readonly CheckBox acceptWarnings = new() { Content = "Acknowledge current warnings for every job in this queue" };
    private readonly CheckBox acceptUnchecked = new() { Content = "Acknowledge every unchecked group for this queue" };
    private readonly TextBox reason = new() { Text = "Approved by the owner/operator", MinWidth = 260 };
    private readonly TextBlock profileSummary = Text("No grouped profile captured in this setup session.");
    private readonly TextBlock status = Text("Capture the current workflow, save a profile, then Start. The owner must already be set in Adapt job data if it will be sent to the workspace.");
    private readonly TextBlock policySummary = Text("Errors always hold a job. A current Warning or NotChecked result also holds it unless you explicitly acknowledge that warning or category below.");
    private readonly ComboBox sessions = new();
    private readonly ListBox records = new() { MinHeight = 180 };
    private readonly TextBox detail = new()
    {
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        AcceptsReturn = true,
        Text = "Select a job to see its exact result or the problem and suggested next step."
    };
    /// <summary>
    /// Ticks every two seconds to refresh sessions and records, and is stopped when the window
    /// closes.
    /// </summary>
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly Grid content;
    /// <summary>
    /// Stays null until Capture, LoadProfile or SetProfile runs; Save, Start, delivery and policy
    /// changes throw a LayoutException while it is null.
    /// </summary>
    private WorkflowProfile? captured;
    /// <summary>
    /// Keeps its default of 10 unless a loaded profile replaces it, and is passed through unchanged
    /// into every profile read from setup.
    /// </summary>
    private int pollSeconds = 10;
    /// <summary>
    /// Set only by Run; while true, further actions are dropped and closing the window is refused.
    /// </summary>
    private bool working;
    /// <summary>
    /// A snapshot of the session labels joined with "|", compared on each tick to decide whether
    /// the session list must be rebuilt or only the records refreshed.
    /// </summary>
    private string sessionLabels = "";
    /// <summary>
    /// The session whose records are listed; it is replaced when the combo selection changes or a
    /// profile is started.
    /// </summary>
    private BundleSession? selected;

    internal BundleSession? SelectedSession => selected;
    internal int VisibleJobCount => records.Items.Count;
    internal string JobDetail => detail.Text;

    private static TextBlock Text(string value, double size = 12) =>
        new() { Text = value, TextWrapping = TextWrapping.Wrap, FontSize = size, Margin = new Thickness(0, 6, 0, 6) };

    /// <summary>
    /// Each click stores the Task from Run in LastAction, so code can await whatever the most
    /// recent button started.
    /// </summary>
    private void AddButton(Panel parent, string caption, Func<Task> action, bool accent = false)
    {
        var button = new Button { Content = caption, Margin = new Thickness(0, 3, 6, 3), Padding = new Thickness(10, 7, 10, 7), ToolTip = caption };
        if (accent) button.Background = new SolidColorBrush(Color.FromRgb(188, 229, 215));
        button.Click += (_, _) => LastAction = Run(action);
        parent.Children.Add(button);
    }
    internal Task? LastAction { get; private set; }
    internal bool IsBusy => working;
    internal string Status => status.Text;

    /// <summary>
    /// An exception from the action never escapes: its message goes into status in dark red, and
    /// finally always re-enables the grid and clears the busy flag.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        // A call made while another action runs returns at once; the new action is dropped, not
        // queued.
        if (working) return;
        working = true;
        content.IsEnabled = false;
        // Resets the colour so an earlier error's red does not carry over to the new action's
        // messages.
        status.Foreground = Brushes.DarkSlateGray;
        try { await action(); }
        catch (Exception exception)
        {
            status.Text = exception.Message;
            status.Foreground = Brushes.DarkRed;
        }
        finally
        {
            content.IsEnabled = true;
            working = false;
        }
    }

    /// <summary>
    /// Adds a label and a row holding the field and a right-docked Browse button; the dialog opens
    /// at the field's folder when that folder exists.
    /// </summary>
    private void FolderField(Panel parent, string label, TextBox field)
    {
        parent.Children.Add(Text(label));
        field.ToolTip = "Choose a separate local folder. Input, Output and Attention must not contain one another.";
        var row = new DockPanel();
        var browse = new Button { Content = "Browse…" };
        DockPanel.SetDock(browse, Dock.Right);
        row.Children.Add(browse);
        // The field is added last, so the DockPanel's last-child fill gives it the remaining
        // width.
        row.Children.Add(field);
        parent.Children.Add(row);
        browse.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = label };
            if (Directory.Exists(field.Text)) dialog.InitialDirectory = field.Text;
            if (dialog.ShowDialog(this) == true) field.Text = dialog.FolderName;
        };
    }

    /// <summary>
    /// Derives a root folder from the queue name and fills and creates Input, Output and Attention
    /// under it. For example, "Daily print queue" keeps only ASCII letters, digits and hyphens,
    /// giving "Dailyprintqueue", so the root becomes parent\RenraVik-Dailyprintqueue.
    /// </summary>
    internal void CreateFolderSet(string parent)
    {
        var safeName = new string(name.Text.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
        // Guards against a name with none of the allowed characters, such as "!!!", which would
        // otherwise give a bare "RenraVik-" folder.
        if (safeName.Length == 0) safeName = "Workflow";
        // The filtered name is capped at 40 characters before it becomes part of the path.
        var root = HotFolderQueue.CanonicalFolder(Path.Combine(parent, "RenraVik-" + safeName[..Math.Min(40, safeName.Length)]));
        input.Text = Path.Combine(root, "Input");
        output.Text = Path.Combine(root, "Output");
        attention.Text = Path.Combine(root, "Attention");
        foreach (var folder in new[] { input.Text, output.Text, attention.Text })
        {
            HotFolderQueue.CanonicalFolder(folder);
            Directory.CreateDirectory(folder);
        }
        status.Text = "Folders ready. Capture or load the production workflow, review its policy, save it, then Start.";
    }

    /// <summary>
    /// Named warning and NotChecked exception codes come only from the captured policy, or stay
    /// null when nothing is captured; the broad flags and the trimmed reason always come from the
    /// controls.
    /// </summary>
    private WorkflowPolicy Policy() => (captured?.Policy ?? new(null, null, false, false, "")) with
    {
        AllowAllWarnings = acceptWarnings.IsChecked == true,
        AllowAllNotChecked = acceptUnchecked.IsChecked == true,
        AcceptanceReason = reason.Text.Trim()
    };

    /// <summary>
    /// Shows either the broad acknowledgement or the count of named exceptions per category, and
    /// turns firebrick when any broad acknowledgement is on.
    /// </summary>
    private void ShowPolicy()
    {
        var policy = Policy();
        policySummary.Text = "Policy: " +
            (policy.AllowAllWarnings
                ? "ALL warnings accepted"
                : $"{policy.AllowedWarningCodes?.Length ?? 0} named warning exceptions") +
            " · " +
            (policy.AllowAllNotChecked
                ? "ALL unperformed checks accepted"
                : $"{policy.AllowedNotCheckedCodes?.Length ?? 0} named unperformed-check exceptions") +
            ". Errors always hold.";
        policySummary.Foreground = policy.AllowAllWarnings || policy.AllowAllNotChecked
            ? Brushes.Firebrick
            : Brushes.DarkSlateGray;
    }

    /// <summary>
    /// Throws via RequireJob when no job is open. The `with` carries the delivery choice over from
    /// the previous capture, so recapturing keeps it; on a first capture it is null.
    /// </summary>
    internal void Capture()
    {
        host.RequireJob();
        captured = host.CaptureBundleWorkflow(name.Text.Trim(), Policy()) with { Delivery = captured?.Delivery };
        ShowProfile();
        status.Text = "Captured layout, selected checks and saved production settings. Later main-window edits do not change a running workflow.";
    }
    /// <summary>
    /// Refreshes the policy line even with nothing captured. A null Selected check list is shown as
    /// every PrintInspection group.
    /// </summary>
    private void ShowProfile()
    {
        ShowPolicy();
        if (captured is null) return;
        var production = captured.Production;
        var layout = captured.Recipe.Layout;
        profileSummary.Text =
            $"{layout.Mode} · {layout.SheetWidth:0.##} × {layout.SheetHeight:0.##} mm · {layout.Rows} × {layout.Columns}\n" +
            $"Stock: {production.Stock?.Name ?? "NOT SET"} · Equipment: {production.Equipment?.Name ?? "NOT SET"}\n" +
            $"Quantity: {production.Costs?.Quantity.ToString() ?? "NOT SET"} · Finished units per run: {production.Costs?.UnitsPerRun.ToString() ?? "NOT SET"}\n" +
            $"Paper / sheet: {production.Stock?.PricePerSheet.ToString("0.0000") ?? "NOT SET"} {production.Costs?.Currency}\n" +
            $"Checks: {string.Join(", ", captured.Checks.Selected ?? PrintInspection.Groups)}\n" +
            $"Recipe: {captured.Recipe.Steps.Length} preparation steps. One printer PDF contains the forms for one run; the ticket states how many runs to print.";
        profileSummary.Text += $"\nDelivery: printer.pdf{(captured.Delivery?.PrinterCredentialId is null ? "" : " (password protection selected)")}{(captured.Delivery?.CustomerProof is null ? "" : " + customer-proof.pdf (new review copy, not approval)")}. Source-retaining bundle stays internal.";
        // The named exception lists are appended only when at least one category has codes.
        if ((captured.Policy.AllowedWarningCodes?.Length ?? 0) > 0 || (captured.Policy.AllowedNotCheckedCodes?.Length ?? 0) > 0)
            profileSummary.Text += "\nLoaded individual warning exceptions: "
                + string.Join(", ", captured.Policy.AllowedWarningCodes ?? Array.Empty<string>())
                + "\nLoaded individual NotChecked exceptions: "
                + string.Join(", ", captured.Policy.AllowedNotCheckedCodes ?? Array.Empty<string>());
    }
    /// <summary>
    /// A non-null delivery is validated before it is stored; null clears any delivery choice.
    /// </summary>
    internal void SetDelivery(WorkflowDeliveryOptions? value)
    {
        if (captured is null) throw new LayoutException("Capture or load the grouped workflow first.");
        value?.Validate();
        captured = captured with { Delivery = value };
        ShowProfile();
    }
    /// <summary>
    /// Builds the profile from the trimmed text fields and the captured workflow renamed to the
    /// current name with the current Policy(), and validates it, so Save and Start always receive a
    /// checked profile.
    /// </summary>
    internal BundleQueueProfile ReadProfile()
    {
        if (captured is null) throw new LayoutException("Capture the current layout, checks and production costs, or load a grouped workflow profile first.");
        var profile = new BundleQueueProfile(name.Text.Trim(), input.Text.Trim(), output.Text.Trim(), attention.Text.Trim(), captured with
        {
            Name = name.Text.Trim(),
            Policy = Policy()
        }, pollSeconds);
        RenraVik.BundleQueue.BundleQueue.ValidateProfile(profile);
        return profile;
    }
    /// <summary>
    /// Shared by save and load: names match ignoring case, unknown properties are refused, and
    /// enums are written and read as names.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
    /// <summary>
    /// Validates again because this static method can be called with any profile, not only one from
    /// ReadProfile.
    /// </summary>
    internal static void SaveProfile(string path, BundleQueueProfile profile)
    {
        RenraVik.BundleQueue.BundleQueue.ValidateProfile(profile);
        ProductionStore.Write(path, JsonSerializer.Serialize(profile, Json));
    }
    /// <summary>
    /// The order matters: the size cap comes before reading, the duplicate scan runs on raw JSON
    /// before strict deserialisation, and validation comes before SetProfile, so a rejected file
    /// leaves setup unchanged.
    /// </summary>
    internal void LoadProfile(string path)
    {
        if (new FileInfo(path).Length > 4 * 1024 * 1024) throw new LayoutException("The grouped profile exceeds 4 MB. Use a supported saved profile.");
        var text = File.ReadAllText(path);
        // Parse also rejects malformed JSON here, and the document is disposed right after the
        // scan.
        using (var unknown = JsonDocument.Parse(text)) RejectDuplicate(unknown.RootElement);
        var profile = JsonSerializer.Deserialize<BundleQueueProfile>(text, Json)
            ?? throw new LayoutException("The grouped profile is empty.");
        RenraVik.BundleQueue.BundleQueue.ValidateProfile(profile);
        SetProfile(profile);
        status.Text = "Profile loaded. Start resumes its durable records; changed settings are held for explicit review.";
    }
    /// <summary>
    /// Walks objects and arrays recursively. Names compare ignoring case to match the
    /// case-insensitive deserialiser, so {"Name":1,"name":2} is refused, while the same name in two
    /// sibling objects is allowed because each object gets its own set.
    /// </summary>
    internal static void RejectDuplicate(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new LayoutException($"The grouped profile repeats a setting named {property.Name}. Remove duplicate settings before loading it.");
                RejectDuplicate(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) RejectDuplicate(item);
    }
    /// <summary>
    /// Replaces all setup state without validating it. The checkboxes and reason are set from the
    /// loaded policy, so the next Policy() reproduces it exactly.
    /// </summary>
    internal void SetProfile(BundleQueueProfile p)
    {
        name.Text = p.Name;
        input.Text = p.Input;
        output.Text = p.Output;
        attention.Text = p.Attention;
        captured = p.Workflow;
        pollSeconds = p.PollSeconds;
        acceptWarnings.IsChecked = p.Workflow.Policy.AllowAllWarnings;
        acceptUnchecked.IsChecked = p.Workflow.Policy.AllowAllNotChecked;
        reason.Text = p.Workflow.Policy.AcceptanceReason;
        ShowProfile();
    }
    /// <summary>
    /// The new session is assigned to `selected` before UpdateSessions, so the refresh keeps it
    /// selected.
    /// </summary>
    internal BundleSession StartSelectedProfile()
    {
        selected = host.StartBundleWorkflow(ReadProfile());
        UpdateSessions();
        status.Text = "Watching complete ready-job folders. Missing READY folders are left alone; held jobs get an Attention explanation.";
        return selected;
    }
    private void UpdateSessions()
    {
        // Updated here so the next tick does not see a label change and rebuild again.
        sessionLabels = string.Join("|", host.BundleSessions.Select(s => s.ToString()));
        var old = selected;
        // Clearing first makes the combo reread the same collection instance, which reassigning it
        // directly would not do.
        sessions.ItemsSource = null;
        sessions.ItemsSource = host.BundleSessions;
        // Keeps the previous session when it is still listed; otherwise the last one is chosen, or
        // null when there are none.
        sessions.SelectedItem = old is not null && host.BundleSessions.Contains(old) ? old : host.BundleSessions.LastOrDefault();
        UpdateRecords();
    }
    /// <summary>
    /// Returns early when the rebuilt rows equal the shown ones under JobRow's record equality, so
    /// a tick with no changes leaves the selection and detail alone. Otherwise it restores the
    /// selection by record Id and falls back to the last row.
    /// </summary>
    private void UpdateRecords()
    {
        var oldIndex = (records.SelectedItem as JobRow)?.Record.Id;
        var rows = selected?.Records.Select(r => new JobRow(r)).ToArray() ?? Array.Empty<JobRow>();
        if (records.Items.OfType<JobRow>().SequenceEqual(rows)) return;
        records.ItemsSource = rows;
        records.SelectedItem = rows.FirstOrDefault(r => r.Record.Id == oldIndex) ?? rows.LastOrDefault();
        ShowDetail();
    }
    /// <summary>
    /// The list text shows state, bundle name and the first 180 characters of the message; the
    /// detail box shows the full message.
    /// </summary>
    private sealed record JobRow(BundleQueueRecord Record)
    {
        public override string ToString() =>
            $"{Record.State} · {Record.BundleName}\n{Record.Message[..Math.Min(180, Record.Message.Length)]}";
    }

    private void ShowDetail()
    {
        detail.Text = records.SelectedItem is not JobRow row ? "Select a job to see its exact result or the problem and suggested next step." :
            $"{row.Record.BundleName}\n{row.Record.State} · {row.Record.UpdatedUtc.ToLocalTime():g}\n\n" +
            $"{row.Record.Message}\n\nOutput: {row.Record.OutputDirectory ?? "No output delivered"}\n" +
            $"Job reference: {row.Record.Id}";
    }
    /// <summary>
    /// Both paths are canonicalised, and the root gets a trailing separator, so a root of
    /// C:\Q\Output does not admit C:\Q\Output2\x. The folder must exist before the shell opens it.
    /// </summary>
    private static void OpenOutput(string path, string root)
    {
        var canonical = HotFolderQueue.CanonicalFolder(path);
        var expectedRoot = HotFolderQueue.CanonicalFolder(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!canonical.StartsWith(expectedRoot, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(canonical))
            throw new LayoutException("The job output folder is unavailable or does not belong to this queue.");
        Process.Start(new ProcessStartInfo(canonical) { UseShellExecute = true });
    }
    /// <summary>
    /// Reviews the open job against the captured workflow and the current checkbox policy. The
    /// source bytes and path are read on the UI thread and the review runs on the thread pool.
    /// Applying the dialog only changes setup; its text shows the first 12 characters of the source
    /// hash.
    /// </summary>
    private async Task ReviewCurrentPolicyAsync()
    {
        if (captured is null) throw new LayoutException("Capture a workflow first so these checks use its saved layout, stock, equipment and costs.");
        var profile = captured with { Policy = Policy() };
        var job = host.RequireJob();
        var bytes = job.SourceBytes();
        var path = job.SourcePath;
        status.Text = "Checking the sample with this saved workflow. No production bundle is being created…";
        var review = await Task.Run(() => ProductionWorkflow.Review(profile, PdfJob.FromBytes(bytes, path)));
        var dialog = new WorkflowPolicyWindow(this, profile.Policy, review.Findings,
            $"Sample: {Path.GetFileName(path)} · source {review.SourceSha256[..12]}\n" +
            $"Estimate: {review.Cost.Total:0.00} {review.Cost.Currency}. " +
            "This review uses the captured workflow, not later main-window changes. Intake-specific findings may appear only when a complete submitted bundle is checked.");
        if (dialog.ShowDialog() == true) ApplyPolicy(dialog.Result);
        else status.Text = "Review closed. The saved workflow policy is unchanged.";
    }
    /// <summary>
    /// The session and record are copied to locals before the await, so a selection change during
    /// the read cannot switch the job being reviewed.
    /// </summary>
    private async Task ReviewSelectedPolicyAsync()
    {
        if (selected is null || (records.SelectedItem as JobRow) is not JobRow job)
            throw new LayoutException("Select a completed or held job to read its recorded findings.");
        var session = selected;
        var record = job.Record;
        var loaded = await Task.Run(() => ReadRecordedFindings(session.Profile, record));
        var dialog = new WorkflowPolicyWindow(this, session.Profile.Workflow.Policy, loaded.Findings,
            $"Recorded job: {record.BundleName}\n{loaded.Evidence}\n" +
            "Apply loads this job's workflow into setup with your named exceptions. A running queue keeps its original policy until you stop it and deliberately start the updated profile.");
        if (dialog.ShowDialog() == true)
        {
            // Loads that session's profile first, so the accepted exceptions attach to the job's
            // own workflow rather than the one previously in setup.
            SetProfile(session.Profile);
            ApplyPolicy(dialog.Result);
        }
    }
    /// <summary>
    /// Replaces the whole policy, including named codes, and syncs the checkboxes and reason so
    /// that Policy() returns the same values afterwards.
    /// </summary>
    internal void ApplyPolicy(WorkflowPolicy policy)
    {
        if (captured is null) throw new LayoutException("Load or capture the workflow first.");
        captured = captured with { Policy = policy };
        acceptWarnings.IsChecked = policy.AllowAllWarnings;
        acceptUnchecked.IsChecked = policy.AllowAllNotChecked;
        reason.Text = policy.AcceptanceReason;
        ShowProfile();
        status.Text = "Named check decisions applied to setup. Save the profile. Running queues are unchanged: stop, load/start the revised profile, then review and Retry its held revision explicitly.";
    }
    /// <summary>
    /// Completed records are read back by inspecting the delivered "bundle-" + Id output. Held
    /// records are read from the Attention report named after the Id. Any other state throws.
    /// </summary>
    internal static (WorkflowFinding[] Findings, string Evidence) ReadRecordedFindings(BundleQueueProfile profile, BundleQueueRecord record)
    {
        if (record.State == BundleQueueState.Completed)
        {
            if (!Directory.Exists(profile.Output)) throw new LayoutException("The output folder is missing. Restore the recorded delivery before reviewing it.");
            var delivered = new ProductionWorkflow(profile.Output).Inspect("bundle-" + record.Id)
                ?? throw new LayoutException("Completed output is missing. Restore the original delivery before reviewing its findings.");
            return (delivered.Findings, "Completed output and all recorded file hashes were verified.");
        }
        if (record.State != BundleQueueState.Held) throw new LayoutException("This job is still processing. Wait for its recorded result.");
        // Only a 64-character hex Id is accepted, so it can contain no separator or ".." when used
        // to build the report path.
        if (record.Id.Length != 64 || !record.Id.All(char.IsAsciiHexDigit)) throw new LayoutException("Invalid queue record identity.");
        var reportPath = HotFolderQueue.CanonicalFolder(Path.Combine(profile.Attention, record.Id + ".json"));
        // Refuses a report that is a link; GetAttributes also throws when the report is missing.
        if ((File.GetAttributes(reportPath) & FileAttributes.ReparsePoint) != 0)
            throw new LayoutException("The Attention report must be a regular local file, not a link.");
        // Opens read-only and lets other processes read or delete the file meanwhile.
        using (var stream = new FileStream(reportPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
        {
            // The stream is capped at 16 MB before it is parsed.
            if (stream.Length > 16 * 1024 * 1024) throw new LayoutException("The Attention report exceeds the supported size.");
            using var report = JsonDocument.Parse(stream);
            var root = report.RootElement;
            // The report's own record Id must match the selected record, so a swapped or renamed
            // report is refused.
            if (root.GetProperty("Record").GetProperty("Id").GetString() != record.Id)
                throw new LayoutException("The Attention report does not match the selected job. Restore its original report.");
            var findings = JsonSerializer.Deserialize<WorkflowFinding[]>(root.GetProperty("Findings"), ProductionWorkflow.JsonOptions) ?? Array.Empty<WorkflowFinding>();
            // At most 1,000 findings are accepted, each with a non-blank code and a defined
            // outcome.
            if (findings.Length > 1000 || findings.Any(f => f is null || string.IsNullOrWhiteSpace(f.Code) || !Enum.IsDefined(f.Outcome)))
                throw new LayoutException("The Attention report contains unsupported findings. Recheck the original submitted job.");
            var message = root.GetProperty("Record").GetProperty("Message").GetString() ?? record.Message;
            // A missing marker counts as not truncated; a marker that is present but not a boolean
            // makes GetBoolean throw.
            var truncated = root.TryGetProperty("FindingsTruncated", out var marker) && marker.GetBoolean();
            return (findings, message + (truncated ? "\nThis report includes the first 1,000 findings. Other check codes remain held unless explicitly accepted elsewhere." : ""));
        }
    }
    internal TextBox DetailBox => detail;
    /// <summary>
    /// Lets other code force the same record refresh the timer performs.
    /// </summary>
    internal void RefreshMonitor() => UpdateRecords();
}
