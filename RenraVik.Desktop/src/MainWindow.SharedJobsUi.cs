/*
 * Drives the shared-jobs window through a fixed script against a local workspace folder under the
 * evidence directory. Each step is asserted with Check, which throws on the first failure and
 * otherwise records the step's name. The order matters: the revision numbers expected at each step
 * (2, 3, 4, 5, 6) follow from the saves, check-ins, restore and external calls made before it. A
 * SharedRequestStore over the window's own retained-requests folder lets the test inspect retry
 * records and plant them directly. Any failure writes the error and window status to a text file
 * before rethrowing, and the window is always disconnected and closed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Control;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
    // Live local workspace UI test.
    async Task VerifyLocalSharedJobsUiAsync(
        string? controlHost, string evidence, string fixture)
    {
        Directory.CreateDirectory(evidence);
        var checks = new List<string>();

        // A false condition throws at once, so later steps never run against a broken state;
        // passed names collect in checks, which becomes the results file.
        void Check(bool passed, string name)
        {
            if (!passed) throw new Exception("Check failed: " + name);
            checks.Add(name);
        }

        ExperienceInput.SelectedIndex = 2;
        ApplySettings(new LayoutSettings());
        await LoadPdfAsync(fixture);
        // The fixture's hash is the reference later compared against artifacts, the saved copy and
        // the main job after open and undo.
        var originalSource = RequireJob().Sha256;
        var retainedDir = Path.Combine(evidence, "retained-requests");
        // The store and the window share retainedDir, so records the window writes are visible
        // here and records saved here are what the window recovers.
        var store = new SharedRequestStore(retainedDir);
        var localData = Path.Combine(evidence, "shared-data");
        var window = new SharedJobsWindow(this, retainedDir);
        window.Show();
        try
        {
        try
        {
        await window.ConnectAsync(new SharedConnection(localData, 8766));
        Check(window.JobsList.Items.Count == 0,
            "Local shared workspace opens without creating a job");
        // The button is found by its caption and clicked through a routed event so the real
        // handler runs; the handler's task is reached through LastAction.
        var saveNew = MouseMenus.Walk<Button>(window).Single(b =>
            b.Content?.ToString() == "Save current as NEW job");
        saveNew.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await window.LastAction;
        var first = window.Viewed ?? throw new Exception(window.Status);
        var firstId = first.Id;
        var workspaceId = window.WorkspaceId;
        // The check expects the first snapshot at revision 2 with no retry record left behind.
        Check(first.Revision == 2 && window.Pending is null &&
                         window.JobsList.Items.Count == 1,
            "Actual new-job button commits PDF and layout and clears its retry record");
        Check(first.Artifacts.Single(a => a.Role == "artwork").Sha256 == originalSource &&
                         first.Layout != null,
            "New shared snapshot retains exact working PDF bytes and current layout");
        Check(RequireJob().Sha256 == originalSource,
            "Saving a shared snapshot does not replace the main job");
        // While the window is connected a second ControlService on the same folder must throw
        // IOException; if it opens, the explicit throw below is not an IOException and fails the
        // run.
        try
        {
            using var owner = new ControlService(localData);
            throw new Exception("Expected exclusive owner");
        }
        catch (IOException)
        {
            Check(true,
                "Open local workspace owns its data folder exclusively");
        }
        var source = first.Artifacts.Single(a => a.Role == "artwork");
        var destination = Path.Combine(evidence, "shared-source.pdf");
        await window.SaveArtifactAsync(source, destination);
        Check(Convert.ToHexString(SHA256.HashData(
                         File.ReadAllBytes(destination))) == originalSource,
            "Artifact save writes the exact verified revision");
        // A second save to the same path must raise LayoutException, and the file's hash is
        // rechecked to show the first copy is untouched.
        try
        {
            await window.SaveArtifactAsync(source, destination);
            throw new Exception("Overwrite accepted");
        }
        catch (LayoutException)
        {
            Check(PdfJob.Open(destination).Sha256 == originalSource,
                "Artifact download cannot overwrite an existing file");
        }
        var sharedPreview = new SharedPdfPreview(
            this, window, PdfJob.Open(destination), "Generated shared source preview");
        sharedPreview.Show();
        // Ready is awaited before Dimensions and Navigator are read.
        await sharedPreview.Ready;
        Check(sharedPreview.Failure == null &&
                         sharedPreview.Dimensions.Contains("mm") &&
                         sharedPreview.Navigator.Maximum == RequireJob().Pages.Count,
            "Shared PDF preview shows actual page count and dimensions");
        // 999 is far past the fixture's page count, so after the short delay the value must have
        // been clamped to the last page.
        sharedPreview.Navigator.Set(999, true);
        await Task.Delay(150);
        Check(sharedPreview.Navigator.Value == RequireJob().Pages.Count,
            "Shared PDF page spin control is bounded");
        await CaptureWorkshopAsync((FrameworkElement)sharedPreview.Content,
            Path.Combine(evidence, "66-shared-pdf-preview.png"));
        sharedPreview.Close();
        // Closing the preview must leave no native render running; the wait ends only when
        // renderBusy reaches zero.
        await WaitForAsync(() => renderBusy == 0);
        Check(true,
            "Closing the shared PDF preview drains any active native render");

        // Reversing all pages gives bytes whose hash differs from originalSource, so revisions 2
        // and 3 can be told apart by their working PDF.
        var manualFixture = DocumentTools.Apply(RequireJob(), new("reverse", "all",
            0, 0, 0, 0, "", "", 0));
        var snapshot = new SharedSnapshot("manual-edited.pdf",
            manualFixture.SourceBytes(), CurrentLayout());
        await window.CheckInAsync(snapshot, "Generated manual revision");
        Check(window.Viewed?.Revision == 3 &&
                         window.Viewed.Artifacts.Single(a => a.Role == "artwork").Sha256 == manualFixture.Sha256,
            "Manual check-in creates a new exact artwork revision");
        await window.ViewRevisionAsync(2);
        Check(window.Viewed!.Revision == 2 &&
                         window.Viewed.Artifacts.Single(a => a.Role == "artwork").Sha256 == originalSource,
            "Historical browse retains the earlier artwork without restoring it");
        // Opening revision 2 must load its PDF into the main window and leave an Undo entry.
        await window.OpenViewedAsync();
        Check(job?.Sha256 == originalSource && history.UndoCount > 0,
            "Opening historical artwork creates a detached main snapshot with Undo");
        await window.ViewRevisionAsync(3);
        await window.OpenViewedAsync();
        Check(job?.Sha256 == manualFixture.Sha256,
            "Opening another revision uses its own source and layout");
        // Two opens happened, revision 2 then 3; one Undo must bring back revision 2's source, not
        // the fixture state before both.
        UndoClick(this, new());
        await WaitForAsync(() => job?.Sha256 == originalSource);
        Check(job?.Sha256 == originalSource,
            "Undo restores the prior main-window PDF after shared open");
        await window.ViewRevisionAsync(2);
        // Restoring the browsed revision 2 is expected to append revision 4 instead of rewinding
        // history.
        await window.RestoreViewedAsync();
        Check(window.Viewed?.Revision == 4 &&
                         window.Viewed.Artifacts.Single(a => a.Role == "artwork").Sha256 == originalSource,
            "Shared restore creates a new revision while retaining later history");

        // An outside configure call moves the job from 4 to 5, so the window's next check-in,
        // still based on 4, is stale.
        await window.ClientForVerification.CallAsync("jobs.configure",
            new { jobId = firstId, expectedRevision = 4,
                idempotencyKey = "external-change", layout = CurrentLayout() });
        try
        {
            await window.CheckInAsync(snapshot, "A stale save must be retained");
            throw new Exception("Stale check-in accepted");
        }
        catch (ControlException error)
        {
            Check(error.Code == "REVISION_CONFLICT" &&
                             window.Pending is not null && store.Read(workspaceId) is not null,
                "A stale save is blocked and its exact request is durably retained");
        }
        // The key is kept to prove that the record recovered after reconnecting is the same
        // request.
        var retainedKey = window.Pending!.Key;
        await window.DisconnectAsync();
        await window.ConnectAsync(new SharedConnection(localData, 8766));
        Check(window.WorkspaceId == workspaceId &&
                         window.Pending?.Key == retainedKey,
            "Reconnect recovers the same workspace and exact pending request");
        try
        {
            // With a pending record still unresolved, SaveNewAsync must refuse with
            // LayoutException and keep the old key.
            await window.SaveNewAsync();
            throw new Exception("Second pending save accepted");
        }
        catch (LayoutException)
        {
            Check(window.Pending?.Key == retainedKey,
                "New saves cannot replace an unresolved retained request");
        }
        await window.DiscardAsync();
        // Revision 5 is the external configure, so discarding the blocked check-in loses only the
        // retry record.
        Check(store.Read(workspaceId) == null &&
                         window.Viewed?.Revision == 5,
            "Discard removes only the retry record; committed shared history remains");

        // This planted check-in record expects revision 5; the same call is then made directly
        // with its key, as if the server had committed it but the reply was lost.
        var lostResponse = new SharedPending("checkin", Guid.NewGuid().ToString("N"),
            workspaceId, firstId, 5, first.Title, "replayed.pdf",
            Convert.ToBase64String(manualFixture.SourceBytes()), CurrentLayout(),
            "Lost-response fixture", 0);
        store.Save(lostResponse);
        await window.DisconnectAsync();
        await window.ConnectAsync(new SharedConnection(localData, 8766));
        await window.ClientForVerification.CallAsync("jobs.checkin",
            new { jobId = firstId, expectedRevision = 5,
                idempotencyKey = lostResponse.Key, name = lostResponse.Name,
                pdfBase64 = lostResponse.PdfBase64, layout = lostResponse.Layout,
                note = lostResponse.Note });
        // Replay must recognise the already-used key and settle on revision 6, not a seventh, and
        // it must clear the store.
        await window.ReplayAsync();
        Check(window.Viewed?.Revision == 6 && store.Read(workspaceId) is null,
            "Lost-response recovery reuses the original key and does not duplicate a committed save");

        // New-job equivalent of the above: commit import but lose its response.
        var interruptedNew = lostResponse with
        {
            Kind = "new", Key = Guid.NewGuid().ToString("N"), JobId = null,
            ExpectedRevision = 0, Title = "Recovered new snapshot"
        };
        // Here the import is committed under the record's key plus "-import"; the replay is
        // expected to pick that import up, giving a second job whose snapshot is at revision 2.
        store.Save(interruptedNew);
        await window.DisconnectAsync();
        await window.ConnectAsync(new SharedConnection(localData, 8766));
        await window.ClientForVerification.CallAsync("jobs.import",
            new { idempotencyKey = interruptedNew.Key + "-import",
                title = interruptedNew.Title,
                inputs = new[] { new { name = interruptedNew.Name,
                    dataBase64 = interruptedNew.PdfBase64 } } });
        await window.ReplayAsync();
        Check(window.Viewed?.Revision == 2 && window.JobsList.Items.Count == 2,
            "Interrupted new-job creation resumes the retained import and completes one exact snapshot");
        // The first job is selected again so the screenshot shows its full history.
        await window.SelectJobAsync(firstId);
        await CaptureWorkshopAsync((FrameworkElement)window.Content,
            Path.Combine(evidence, "65-shared-job-history.png"));
        // Hiding, showing and widening the window force a redraw before the detail text and width
        // are checked.
        window.Hide();
        window.Show();
        window.Width += 20; // force a relayout/redraw
        await Task.Delay(80);
        Check(window.DetailBox.Text.Contains("SHA-256") &&
                         (window.Content as FrameworkElement)!.ActualWidth > 800,
            "Shared job/artifact view redraws with readable revision and hash details");

        await window.DisconnectAsync();
        // Only after disconnecting can a ControlService open the folder.
        using (var owner = new ControlService(localData))
            Check(owner != null, "Disconnect releases local ownership for the AI host");
        // A record saved under the old workspace id must not surface when a different data folder
        // is connected.
        store.Save(lostResponse with { Key = Guid.NewGuid().ToString("N") });
        await window.ConnectAsync(new SharedConnection(Path.Combine(evidence, "other-data"), 8766));
        Check(window.Pending is null && window.WorkspaceId != workspaceId,
            "Retained requests are scoped to stable workspace identity");
        // The planted record is read back under the old id and removed so it does not linger in
        // the retained store.
        var remove = store.Read(workspaceId);
        store.Remove(remove);
        await window.DisconnectAsync();
        // The HTTP checks run only when a host is given and add to the same checks list.
        if (controlHost != null)
            await TestSharedHostConnectionAsync(window, evidence, controlHost, checks);
        }
        catch (Exception error)
        {
            // The error and the window's last status are kept as evidence before the failure
            // propagates.
            File.WriteAllText(Path.Combine(evidence, "shared-operation-error.txt"),
                error + "\nWindow status: " + window.Status);
            throw;
        }
        }
        finally
        {
            // This runs on success and failure alike; the final wait keeps the method from
            // returning while a render is still active.
            await window.DisconnectAsync();
            window.Close();
            await WaitForAsync(() => renderBusy == 0);
        }
        // failed is always 0 because any failed check throws before reaching this line.
        File.WriteAllText(Path.Combine(evidence, "shared-jobs-ui-results.json"),
            JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks },
                new JsonSerializerOptions { WriteIndented = true }));
    }
}
