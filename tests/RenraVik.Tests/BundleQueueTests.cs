/*
 * The grouped hot-folder queue (010): creating a queue over its folders, the licence gate on
 * starting and processing, and the refusals of retry and retention for records it does not hold.
 */
using RenraVik.BundleQueue;
using Queue = RenraVik.BundleQueue.BundleQueue;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Workflow;
using Xunit;

namespace RenraVik.Tests;

/// <summary>
/// Every test gets its own root from Root(), and no test grants a lease, so the licence-gated
/// operations here are expected to refuse.
/// </summary>
public class BundleQueueTests
{
    /// <summary>
    /// The output name is a parameter so a test can keep the same input folder while pointing at a
    /// different output folder.
    /// </summary>
    static BundleQueueProfile Profile(string root, string output = "output") => new("Grouped leaflets", Path.Combine(root, "input"), Path.Combine(root, output), Path.Combine(root, "attention"),
        new WorkflowProfile("Leaflets", new Recipe("Leaflets", [], new LayoutSettings()), new PrintCheckOptions(),
            new ProductionDetails("J-1", Stock: new StockProfile("Silk 150"), Equipment: new EquipmentProfile("Press A"), Costs: new RunCosts()), new WorkflowPolicy()));

    /// <summary>
    /// Each call makes a fresh folder named with a GUID in "N" form, so queues from different tests
    /// never share folders.
    /// </summary>
    static string Root() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bundle-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void CreatingAQueueLeasesItsInputAndBindsItsFolders()
    {
        var root = Root();
        // The first queue is disposed at the end of this block; while it is open, a second queue
        // over the same root is refused with "already owned".
        using (var queue = new Queue(Profile(root)))
        {
            Assert.Empty(queue.Snapshot());
            Assert.Contains("already owned", Assert.Throws<LayoutException>(() => new Queue(Profile(root))).Message);
        }
        // Even after the first queue is released, the same input with a different output folder is
        // refused, because the folders stay bound to their first output.
        Assert.Throws<LayoutException>(() => new Queue(Profile(root, "elsewhere")));
        // The identical profile opens again, which shows the lease ended with the first queue.
        using var reopened = new Queue(Profile(root));
        // The `with` copy changes only Output, placing it inside the input folder, which
        // validation refuses.
        Assert.Throws<LayoutException>(() => Queue.ValidateProfile(Profile(root) with { Output = Path.Combine(root, "input", "out") }));
    }

    [Fact]
    public async Task WithoutALeaseTheQueueNeitherStartsNorProcesses()
    {
        // The bundle has a PDF, a manifest and a READY marker, so it would be picked up if the
        // licence gate let processing through.
        var root = Root(); var bundle = Directory.CreateDirectory(Path.Combine(root, "input", "job-1")).FullName;
        File.WriteAllBytes(Path.Combine(bundle, "a.pdf"), HelperTests.PhotoPdf());
        File.WriteAllText(Path.Combine(bundle, "manifest.json"), "{}"); File.WriteAllText(Path.Combine(bundle, "READY"), "");
        await using var queue = new Queue(Profile(root));
        Assert.Throws<LayoutException>(queue.Start);
        Assert.False(queue.IsRunning);
        // The scan is refused and the snapshot stays empty, which shows the ready bundle was never
        // taken in.
        await Assert.ThrowsAsync<LayoutException>(queue.ScanOnceAsync);
        Assert.Empty(queue.Snapshot());
    }

    [Fact]
    public async Task RetryAndRetentionRefuseRecordsTheQueueDoesNotHold()
    {
        await using var queue = new Queue(Profile(Root()));
        // A 64-character identifier the queue never issued is refused, as is a malformed one on
        // the next line.
        await Assert.ThrowsAsync<LayoutException>(() => queue.RetryAsync(new string('0', 64)));
        await Assert.ThrowsAsync<LayoutException>(() => queue.RetentionStatusAsync("not-a-record"));
        Assert.Contains("No such", (await Assert.ThrowsAsync<LayoutException>(() => queue.CreateDeliveryBackupAsync(new string('a', 64)))).Message);
    }
}
