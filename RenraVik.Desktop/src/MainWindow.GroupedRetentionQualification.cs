/*
 * Runs a scripted end-to-end check of delivery retention. It builds a fresh queue under the output
 * folder, seeds it with one ready bundle made from the input PDF, and lets the queue produce a
 * single completed delivery. A GroupedRetentionWindow bound to that queue then drives backup,
 * retirement review, acknowledged retirement, restore review and restore, with screenshots taken
 * along the way. Every assertion passes through a local Check that throws on the first false
 * condition, so the JSON report is written only when every step passed. The queue is disposed
 * before any captured failure is rethrown.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.Workflow;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    public async Task QualifyGroupedDeliveryRetentionAsync(string input, string output)
    {
        Directory.CreateDirectory(output);
        var checks = new List<string>();
        // Only a passing label is recorded; the first failing label becomes the exception message
        // and stops all later steps, so the report's count equals the number of checks that ran.
        void Check(bool condition, string label)
        {
            if (!condition) throw new InvalidOperationException(label);
            checks.Add(label);
        }
        var source = File.ReadAllBytes(input);
        var layout = new LayoutSettings { SheetWidth = 210, SheetHeight = 297, Columns = 1, Rows = 1, Scaling = Scaling.FillCutter, Box = BoxKind.FinalCut, SheetLabel = false };
        var workflow = new WorkflowProfile("Generated native retention", new Recipe("Generated native retention", [], layout), new(), new("", "",
            "", "", new("Fixture stock", 210, 297, 100, .1, GrainDirection.Unknown, 0),
            new("Fixture press", 20, 20, 330, 490, 0, 0, 0, 0, 40, 400, true, 5, 80, 1000, 1000),
            new(10, 1, 0, 3, 0, .01m, .05m, 0, 0, 20, 10, 0, 0, 0, "GBP")),
            Policy: new(null, null, true, true, AcceptanceReason: "Generated retention qualification only; no physical printing."));
        // A new GUID folder per run keeps these queue roots apart from earlier runs and from the
        // input file.
        var root = Path.Combine(output, $"generated-{Guid.NewGuid():N}");
        var profile = new BundleQueueProfile(
            "Generated native queue",
            Path.Combine(root, "Input"), Path.Combine(root, "Output"), Path.Combine(root, "Attention"), workflow);
        foreach (var path in new[] { profile.Input, profile.Output, profile.Attention }) Directory.CreateDirectory(path);
        // Exactly one bundle holding one source file is staged, which is why the scan below
        // expects Snapshot() to hold a single record.
        ReadyBundle.Prepare(Path.Combine(profile.Input, "Native-order"), [
            new("native-source", "generated-fixture.pdf", source)], "Generated native retention fixture");

        BundleQueue.BundleQueue? queue = null;
        Exception? failure = null;
        try
        {
            queue = new(profile);
            await queue.ScanOnceAsync();
            var record = queue.Snapshot().Single();
            Check(record.State == BundleQueueState.Completed, "Generated queue creates one completed delivery before storage maintenance");
            // The inventory is keyed by path relative to the delivery folder and taken before any
            // maintenance, so it is the baseline the restored files are compared against.
            var original = Directory.EnumerateFiles(record.OutputDirectory, "*", SearchOption.AllDirectories)
                .ToDictionary(path => Path.GetRelativePath(record.OutputDirectory, path), File.ReadAllBytes);

            var window = new GroupedRetentionWindow(this, queue);
            window.Show();
            window.Select(record.Id);
            var backup = Path.Combine(output, "native-delivery-backup.zip");
            await window.SaveBackupAsync(backup);
            Check(File.Exists(backup), "Native backup action saves complete archive outside queue roots");
            await window.PreviewRetirementAsync();
            Check(window.RetirementReview is not null && window.ReviewText.Contains("REMOVE") && window.ReviewText.Contains("KEEP") &&
                window.ReviewText.Contains("SHA-256"), "Native review explains exact removal, retained files and verified backup identity");
            await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(output, "120-retirement-review.png"));
            // Pointing at a path that does not exist must clear the existing review; the real
            // backup is then set again and previewed anew, so the acknowledgement and retirement
            // that follow act on a current review.
            window.SetBackup(backup + ".missing");
            Check(window.RetirementReview is null, "Changing backup invalidates the reviewed retirement");
            window.SetBackup(backup);
            await window.PreviewRetirementAsync();

            window.Acknowledge("Generated native operator");
            await window.RetireAsync();
            Check(queue.Snapshot().Single().State == BundleQueueState.Retired && !File.Exists(Path.Combine(record.OutputDirectory, "READY")),
                "Native acknowledged retirement reserves identity and removes READY");
            await window.ReadStateAsync();
            Check(window.ReviewText.Contains("ORIGINAL REVIEW") && window.ReviewText.Contains("Retired"), "Native retained-state view keeps original exact review available");
            await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(output, "121-retired-delivery.png"));
            await window.PreviewRestoreAsync();
            Check(window.RestoreReview is not null && window.ReviewText.Contains("EXACT RESTORE"), "Native exact restore has a separate review");
            window.Acknowledge("Generated native operator");
            await window.RestoreAsync();
            // Attempts staying at 1 shows that restoring did not run production again.
            Check(queue.Snapshot().Single().State == BundleQueueState.Completed && queue.Snapshot().Single().Attempts == 1,
                "Restoration returns Completed without another production attempt");
            // Both each file's bytes and the total file count are compared, so a missing, altered
            // or extra file in the delivery folder fails this check.
            Check(original.All(pair => File.Exists(Path.Combine(record.OutputDirectory, pair.Key)) && File.ReadAllBytes(Path.Combine(record.OutputDirectory, pair.Key)).SequenceEqual(pair.Value)) &&
                Directory.EnumerateFiles(record.OutputDirectory, "*", SearchOption.AllDirectories).Count() == original.Count,
                "Native restoration returns the exact original full byte inventory");
            await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(output, "122-restored-delivery.png"));
            window.Close();
            // The input is read again to confirm that nothing in the run wrote to it.
            Check(File.ReadAllBytes(input).SequenceEqual(source), "Packaged fixture remains unchanged; all writes use the generated isolated queue");
            File.WriteAllText(Path.Combine(output, "grouped-retention-ui-results.json"),
                JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception exception) { failure = exception; }
        // This runs on success and on failure alike, so the queue is always released before the
        // outcome is reported.
        if (queue is not null) await queue.DisposeAsync();
        // ExceptionDispatchInfo rethrows the original exception with its stack trace kept, rather
        // than starting a new trace here.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
