/*
 * Runs an end-to-end check of credential backup and restore through the credentials window, using
 * isolated stores in a fresh folder under the evidence directory. A source store saves one
 * generated credential, and a window backs it up under a recovery passphrase. A second window over
 * an empty target store then previews, acknowledges and restores that backup. A repeat preview
 * must then report the credential as already present. The restored credential ID prepares queue
 * output, and each close phase is replayed on a fresh store to observe closing mid-restore. Check
 * labels are gathered in one list and written, with the backup bytes, as evidence.
 */
using System.IO;
using System.Windows;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.WindowsDelivery;
using System.Windows.Threading;

namespace RenraVik.App;

public partial class MainWindow
{
   async Task RunAutomationCredentialRestoreCheckAsync(string evidence, string fixture)
   {
      Directory.CreateDirectory(evidence);
      await LoadPdfAsync(fixture);
      // Hash of the job's source bytes taken before any credential work, compared again after
      // output is prepared to show the main job is unchanged.
      var source = ProductionPackage.Hash(RequireJob().SourceBytes());
      var checks = new List<string>();
      var evidencePath = Path.GetFullPath(evidence);
      // A GUID in N format (32 hex digits, no hyphens) gives each run its own store root, so
      // credentials from earlier runs cannot appear in the listed IDs.
      var storePath = Path.Combine(evidencePath, "generated-credentials-" + Guid.NewGuid().ToString("N"));
      var sourceStore = new AutomationCredentialStore(Path.Combine(storePath, "source"));
      var security = new OutputSecurity(true, "Generated-ui-reader", "Generated-ui-owner-password",
         true, true, false, false, true, true, false, true);
      var credentialId = sourceStore.Save(security, "Generated test recipient", "Native exact-ID transfer");
      var sourceCredential = sourceStore.Read(credentialId);
      var first = new AutomationCredentialsWindow(this, sourceStore);
      first.Show();
      // Yielding at background priority lets the window start loading before Busy is polled every
      // 10 ms; every window is awaited this way before its list is read.
      await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
      while (first.Busy) await Task.Delay(10);
      Check(first.ListedIds.SequenceEqual([credentialId]), "Native account list shows only generated credential ID", ref checks);
      first.SelectForCheck([credentialId]);
      bool rejected = false;
      // Mismatched passphrases must throw a LayoutException mentioning match; any other exception
      // type escapes and ends the run.
      try { _ = await first.CreateBackupAsync("Generated native recovery passphrase only", "different"); }
      catch (LayoutException error) { rejected = error.Message.Contains("match"); }
      Check(rejected, "Native backup requires matching recovery passphrases", ref checks);
      var backup = await first.CreateBackupAsync("Generated native recovery passphrase only",
         "Generated native recovery passphrase only");
      // Decodes the backup as UTF-8 and searches it for the owner password text; the 100-byte
      // floor rules out an empty or trivial result.
      Check(backup.Length > 100 && !System.Text.Encoding.UTF8.GetString(backup).Contains(security.OwnerPassword),
         "Native selected backup returns encrypted bytes without plaintext owner password", ref checks);
      first.Close();

      // A separate target folder makes the restore start from an empty destination.
      var targetStore = new AutomationCredentialStore(Path.Combine(storePath, "target"));
      var second = new AutomationCredentialsWindow(this, targetStore);
      second.Show();
      await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
      while (second.Busy) await Task.Delay(10);
      Check(second.ListedIds.Length == 0, "Native destination begins with no credentials", ref checks);
      second.SetBackupForCheck(backup, "Generated native recovery passphrase only");
      await second.PreviewAsync();
      Check(second.Review?.CanRestore == true && second.Review.Items.Single().Id == credentialId &&
         second.Review.Items.Single().Action == "Add", "Native review names exact incoming ID and add action", ref checks);
      Check(!second.ReviewText.Contains(security.OwnerPassword) &&
         !second.ReviewText.Contains(security.UserPassword) &&
         second.ReviewText.Contains("Destination binding") && second.ReviewText.Contains("SHA-256"),
         "Native review exposes destination and backup binding without PDF passwords", ref checks);
      // A new transfer over the same target store reads what is persisted, independent of the
      // window's own state.
      Check(new AutomationCredentialTransfer(targetStore).List().Length == 0, "Review has not published credentials", ref checks);
      rejected = false;
      // Restoring before acknowledgement must fail with a message containing Acknowledge; the
      // screenshot then records this unacknowledged review.
      try { await second.RestoreAsync(); } catch (LayoutException error) { rejected = error.Message.Contains("Acknowledge"); }
      Check(rejected, "Native restore needs explicit destination acknowledgement", ref checks);
      await CaptureWorkshopAsync((FrameworkElement)second.Content, Path.Combine(evidence, "92-automation-credential-restore.png"));
      second.AcknowledgeForCheck();
      await second.RestoreAsync();
      // Compares the restored credential with the one read from the source store using ==.
      Check(second.Result?.Added == 1 && second.Result.CredentialIds.Single() == credentialId &&
         targetStore.Read(credentialId) == sourceCredential,
         "Native restore preserves exact ID, creation and security values", ref checks);
      Check(second.ListedIds.SequenceEqual([credentialId]),
         "Native committed list refresh shows restored credential", ref checks);
      // Previewing the same backup after commit exercises the path where the destination already
      // holds the identical credential.
      second.SetBackupForCheck(backup, "Generated native recovery passphrase only");
      await second.PreviewAsync();
      Check(second.Review?.Items.Single().Action == "Already present",
         "Second native review recognises identical existing credential", ref checks);
      second.Close();

      var plan = Imposer.Create(RequireJob().Pages, new LayoutSettings
      {
         SheetWidth = 420,
         SheetHeight = 297
      });
      var delivery = new WindowsQueueDelivery(targetStore);
      // Output is prepared from the credential ID alone, so it depends on the restored entry in
      // the target store.
      var preview = delivery.Prepare(RequireJob(), plan, RequireJob().Export(plan), null,
         new QueueDeliveryOptions(null, credentialId));
      Check(preview.Length > 0 && ProductionPackage.Hash(RequireJob().SourceBytes()) == source,
         "Restored profile reference prepares protected output without changing the main job", ref checks);
      string[] closePhases = ["BeforePublish", "Published"];
      foreach (var phase in closePhases)
      {
         // Each phase gets its own store folder, so a credential published in one phase cannot
         // affect the other phase's count.
         var phaseStore = new AutomationCredentialStore(Path.Combine(storePath, "close-" + phase));
         var window = new AutomationCredentialsWindow(this, phaseStore);
         window.Show();
         await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
         while (window.Busy) await Task.Delay(10);
         window.SetBackupForCheck(backup, "Generated native recovery passphrase only");
         await window.PreviewAsync();
         window.AcknowledgeForCheck();
         // Baseline for OperationsStarted; exactly one more must have started afterwards, showing
         // the close caused no reload or second task.
         var startedBefore = window.OperationsStarted;
         window.ObserveRestoreForCheck(stage =>
         {
            // BeginInvoke queues Close instead of closing inside the stage callback, so the window
            // closes after the callback returns.
            if (stage == phase)
               window.Dispatcher.BeginInvoke(window.Close);
         });
         bool canceled = false;
         try { await window.RestoreAsync(); }
         catch (OperationCanceledException) { canceled = true; }
         Check(window.IsClosed && !window.Busy && window.OperationsStarted == startedBefore + 1,
            $"Close at {phase} drains without a post-close reload or second task", ref checks);
         // Expected stored count is 1 when closed at Published and 0 when closed at BeforePublish.
         Check(new AutomationCredentialTransfer(phaseStore).List().Length == (phase == "Published" ? 1 : 0),
            $"Close at {phase} preserves atomic visible credential state", ref checks);
         // Published must yield a result without cancellation; BeforePublish must raise
         // OperationCanceledException and leave Result null.
         Check(phase == "Published"
            ? window.Result?.Added == 1 && !canceled : window.Result == null && canceled,
            $"Close at {phase} distinguishes completed publication from precommit cancellation", ref checks);
      }
      File.WriteAllBytes(Path.Combine(evidence, "generated-backup.renravikcredentials"), backup);
      File.WriteAllText(Path.Combine(evidence, "automation-credentials-ui-results.json"),
         System.Text.Json.JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks },
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
   }
}
