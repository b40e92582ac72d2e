using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Pdf;
using Microsoft.Win32;

namespace RenraVik.App;

internal sealed partial class BundleWorkflowsWindow
{
    internal const string Help = """
GROUPED WORKFLOWS — SETUP

1. Open a representative PDF. Set the required sheet, page arrangement, margins, bleed and marks. Preview every side. Select the relevant Check before print groups and thresholds.

2. In Production centre enter named stock, actual paper/click/labour rates, quantity, finished units produced by one complete form run, and the named equipment's limits. Save those settings. One output PDF is one form run, not all order copies. Check the calculated number of runs.

3. Open Grouped workflows. Create or choose separate Input, Output and Attention folders on this computer. Capture the current layout/checks/costs. A loaded grouped profile can also contain supported preparation steps. Linked external-file steps are not accepted by this first grouped runner.

4. Errors always hold a job. Warnings and NotChecked results also hold it by default. Use Review checks on current PDF to see affected pages, exact problems and suggested actions. Select only the named warning or unperformed-check exceptions you deliberately accept, and explain why. Errors cannot be accepted. The advanced broad acknowledgements apply to every finding in that category; use them only deliberately. NotChecked remains unperformed; no colour or physical press certification is implied. Save the .renravikbundle profile and Start.

5. Choose Prepare PDFs and send a job. Add documents, move them into exact order, select each page range and preview. Send ready job to workflow publishes a NEW folder inside the chosen Input only after all originals, hashes and order are complete. It does not replace the open main job. Sending again makes another job.

6. A different system can publish the same manifest/READY format described in INTAKE.md. Publish the complete folder by same-volume rename, or write READY last. Loose PDFs and folders without READY are not processed. Do not edit a submitted job; publish a new folder for a new order.

7. Output contains printer.pdf, working/source PDFs, source/output checks, equipment findings, cost-estimate.json, operator-ticket.pdf, repeat.renravikpack, a hash inventory and READY. Keep the complete folder together. Attention contains an explained report for a held or damaged job. Select its row and Review selected job's findings to read the exact problem and proposed actions. Accepted decisions change setup only: save it, stop the old queue, start the reviewed profile, then explicitly retry the held revision. Fix the input/profile before retrying deliberately. Changed READY/profile revisions are held to avoid surprise repeat printing. Original submitted files are not moved or deleted.

STOP AND RESUME
Close setup keeps queues running. Close current job also keeps them running. Stop finishes the active job then releases Input. Exiting RenraVik drains all queues. After restart, load the same saved profile and Start; verified completed outputs are reused, not duplicated. Desktop queues require RenraVik to remain open. The separately runnable RenraVikBundleWorker.exe can watch the same saved profile while the desktop is closed: read BUNDLE-WORKER.md for validate, once, watch, status and retry commands. Service mode is also available for installation by your administrator; read QUEUE-HOSTING.md. RenraVik never chooses the Windows account or installs the service itself. Separate file workers cannot own the same Input simultaneously.

LIMITS
The worker uses ordinary local folders on its chosen PC or server. Staff can submit through an Input share hosted by that machine; use the server-local path in the profile. Remote UNC/mapped worker roots, links and junctions remain unsupported. Server/account/share operation needs site qualification. Capture and production limits remain 256 MB/2,000 pages. No real printer/finisher, connected AI generator, authenticated customer approval, or full colour/PDF-X qualification is included. Prices and equipment limits are your supplied assumptions. Read BUNDLE-WORKFLOWS.md for recovery and the exact supported profile rules.
""";
    internal const string QueueHostingHelp = """
HOT FOLDERS: AUTOMATION AND QUEUING

Choose the host, Input/Output/Attention folders and Windows account for your own operation. A server is useful for shared unattended work; a local PC works too.

The worker runs ON that machine and uses its local disk paths. Your IT administrator may share Input for colleagues to submit complete READY jobs. The worker profile must not use the client share path or mapped drive. Share permissions and the worker account are configured by your administrator, not RenraVik.

First validate a saved grouped profile, run a sample once and inspect its output and Attention reports. Test stop/restart and retry without duplicate output. Then use --watch for a console queue, or have IT install --service through Windows Service Control Manager. Service mode does not need the desktop app or a signed-in operator. It is a new deployment mode: SCM installation, account permissions and network submission still need validation on the chosen host.

Stop drains active work; one worker owns each Input. Completed jobs stay recorded. Held jobs need the stated fix and explicit retry; restarting does not approve them. Never forcibly close a worker to switch owners.

Read QUEUE-HOSTING.md beside the executable for commands, account/folder setup, service installation example, recovery steps and the site acceptance rehearsal. No printer or finisher is dispatched by these queues.
""";

    private Task Browse()
    {
        var dialog = new OpenFolderDialog { Title = "Choose a parent folder for this grouped workflow" };
        if (dialog.ShowDialog(this) == true) CreateFolderSet(dialog.FolderName);
        return Task.CompletedTask;
    }
    private Task Prepare()
    {
        host.RequireJob();
        new ProductionCentreWindow(host).ShowDialog();
        status.Text = "After saving stock, equipment and costs, capture the workflow below.";
        return Task.CompletedTask;
    }
    private Task CaptureAction() { Capture(); return Task.CompletedTask; }
    private Task SetupDelivery()
    {
        if (captured is null) throw new LayoutException("Capture or load the grouped workflow first.");
        var dialog = new BundleDeliveryWindow(this, captured.Delivery);
        if (dialog.ShowDialog() == true)
        {
            SetDelivery(dialog.Result);
            status.Text = "Delivery choices prepared. Save this grouped profile and restart its watcher to use them.";
        }
        return Task.CompletedTask;
    }
    private Task SaveAction()
    {
        var profile = ReadProfile();
        var dialog = new SaveFileDialog { Filter = "Grouped workflow (*.renravikbundle)|*.renravikbundle", FileName = "workflow.renravikbundle" };
        if (dialog.ShowDialog(this) == true) { SaveProfile(dialog.FileName, profile); status.Text = "Saved. Use this same profile to resume and suppress duplicate output."; }
        return Task.CompletedTask;
    }
    private Task LoadAction()
    {
        var dialog = new OpenFileDialog { Filter = "Grouped workflow (*.renravikbundle)|*.renravikbundle" };
        if (dialog.ShowDialog(this) == true) LoadProfile(dialog.FileName);
        return Task.CompletedTask;
    }
    private Task StartAction() { StartSelectedProfile(); return Task.CompletedTask; }
    private Task OpenIntake()
    {
        new IntakeWorkshop(host) { SuggestedBundleInput = selected?.Profile.Input ?? input.Text }.ShowDialog();
        return Task.CompletedTask;
    }
    private async Task RetryAction()
    {
        var session = selected;
        if (session is null || session.Running is false || records.SelectedItem is not JobRow row)
            throw new LayoutException("Select a held job in a running workflow first.");
        await Task.Run(() => session.Queue.RetryAsync(row.Record.Id));
        UpdateRecords();
    }
    private Task OpenJobOutput()
    {
        if (selected is null || records.SelectedItem is not JobRow row || row.Record.OutputDirectory is null)
            throw new LayoutException("Select a completed job with an output folder.");
        OpenOutput(row.Record.OutputDirectory, selected.Profile.Output);
        return Task.CompletedTask;
    }
    private Task Maintain()
    {
        var session = selected ?? throw new LayoutException("Select the owned grouped queue first. Its watcher waits behind storage maintenance.");
        if (!session.Running) throw new LayoutException("Select the owned grouped queue first. Its watcher waits behind storage maintenance.");
        new GroupedRetentionWindow(this, session.Queue).ShowDialog();
        UpdateRecords();
        return Task.CompletedTask;
    }
    private async Task StopAction()
    {
        if (selected is { })
        {
            status.Text = "Finishing the active job before releasing this input folder…";
            await host.StopBundleWorkflowAsync(selected);
            UpdateSessions();
            status.Text = "Stopped. Restart the saved profile to resume its records.";
        }
    }
    private Task HelpAction() { MainWindow.TextWindow(this, "Grouped workflow setup", Help, false).Show(); return Task.CompletedTask; }
    private Task HostingAction() { MainWindow.TextWindow(this, "Hot-folder hosting", QueueHostingHelp, false).Show(); return Task.CompletedTask; }
    private void RefreshClick(object a, RoutedEventArgs b) { ShowPolicy(); }
    private void AcceptanceChanged(object a, RoutedEventArgs b) => ShowPolicy();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void PolicyChanged(object sender, RoutedEventArgs e) => ShowPolicy();
    private void ReasonChanged(object sender, RoutedEventArgs e) => ShowPolicy();
    private void SessionSelected(object sender, SelectionChangedEventArgs e)
    {
        selected = sessions.SelectedItem as BundleSession;
        UpdateRecords();
    }
    private void RecordSelected(object sender, SelectionChangedEventArgs e) => ShowDetail();
    private void CopyDetail_Click()
    {
        if (!string.IsNullOrEmpty(detail.Text)) Clipboard.SetText(detail.Text);
    }
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (!working) return;
        e.Cancel = true;
        status.Text = "Wait for the current setup or retry operation to finish.";
    }
    private void Window_Closed(object sender, EventArgs e) => refresh.Stop();
    private void Refresh_Tick(object sender, EventArgs e)
    {
        try
        {
            if (sessionLabels != string.Join("|", host.BundleSessions.Select(s => s.ToString()))) UpdateSessions();
            else UpdateRecords();
            if (selected is { Running: true } session && !string.IsNullOrEmpty(session.Queue.LastError))
                status.Text = "Workflow needs attention: " + session.Queue.LastError + " Stop this queue, correct the problem and restart the saved profile.";
        }
        catch (Exception exception) { status.Text = "Queue monitor needs attention: " + exception.Message; }
    }
}
