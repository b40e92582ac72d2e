/*
 * Watches a local input folder for PDF files and captures each one once its length and write time
 * have stayed unchanged for the configured seconds. It then runs the file through the profile's
 * workflow into the output folder. One single-permit semaphore serialises polling, retries,
 * compaction maintenance and disposal, so the in-memory maps and the job folders have one writer
 * at a time. Each job has a folder under the state directory named by a 32-hex-digit key, holding
 * record.json, the captured source, copied assets with their checksums and the frozen workflow.
 * record.json is rewritten at every status change, so the constructor can rebuild the queue after
 * a restart. Status moves Queued → Processing → Delivering → Complete, and any failure ends in
 * Attention with a report in the attention folder.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// Holds an exclusive lock file in the Input folder from construction until disposal, so only one
/// instance can watch a given Input folder at a time.
/// </summary>
public sealed class HotFolderQueue : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Starts at 0 and is swapped to 1 by the first DisposeAsync call, so only one caller performs
    /// the shutdown.
    /// </summary>
    private int disposalStarted;
    /// <summary>
    /// Lock file opened with FileShare.None; its handle is also handed to every compaction context.
    /// </summary>
    private readonly FileStream lease;
    /// <summary>
    /// Uppercase SHA-256 hex of the canonical profile; its first 16 characters name the state
    /// directory and the whole value is mixed into every job key, so a changed profile gets
    /// separate queue state.
    /// </summary>
    private readonly string profileHash;
    private readonly IQueueDelivery? delivery;
    /// <summary>
    /// Set before disposal waits for the gate, so any later holder of the gate fails with
    /// ObjectDisposedException.
    /// </summary>
    private bool disposed;
    private readonly CancellationTokenSource maintenanceStop = new();
    /// <summary>
    /// Completes when the first disposal finishes; later disposers await it, and
    /// RunContinuationsAsynchronously keeps their continuations off the disposing thread while it
    /// still holds the gate.
    /// </summary>
    private readonly TaskCompletionSource maintenanceDisposed = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Raised with a phase name during ApplyCompactionAsync, on the thread-pool thread running the
    /// compaction.
    /// </summary>
    public event Action<string>? CompactionProgress;

    public Task<HotCompactionReview> PreviewCompactionAsync(
        string[]? jobKeys,
        CancellationToken cancellation = default)
    {
        // Copies the keys now, so changes the caller makes to its array after the call cannot
        // affect the preview; null becomes an empty array.
        string[] captured = jobKeys?.ToArray() ?? [];
        return Maintenance(
            (context, token) => HotCompaction.Preview(context, Records, captured, token),
            cancellation);
    }

    public Task<HotCompactionResult> ApplyCompactionAsync(
        HotCompactionRequest request,
        CancellationToken cancellation = default)
    {
        return Maintenance(
            (context, token) => HotCompaction.Apply(
                context,
                Records,
                request,
                token,
                phase =>
                {
                    // Calls each subscriber separately and discards its exception, so one failing
                    // handler neither aborts the compaction nor skips the handlers after it.
                    foreach (Action<string> handler in CompactionProgress?.GetInvocationList()
                        ?? [])
                    {
                        try { handler(phase); }
                        catch (Exception) { }
                    }
                }),
            cancellation);
    }

    /// <summary>
    /// Lists stored compaction results under the same gate as every other maintenance call.
    /// </summary>
    public Task<IReadOnlyList<HotCompactionResult>> ReadCompactionsAsync(
        CancellationToken cancellation = default)
    {
        return Maintenance(
            (context, _) => HotCompaction.List(context),
            cancellation);
    }

    /// <summary>
    /// Runs a compaction action on a thread-pool thread while holding the gate, so it never
    /// overlaps a poll, retry or disposal; each call gets a fresh context that is disposed when the
    /// action returns.
    /// </summary>
    private async Task<T> Maintenance<T>(
        Func<HotCompaction.Context, CancellationToken, T> action,
        CancellationToken cancellation)
    {
        using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation,
            maintenanceStop.Token);
        // The wait ends early if the caller cancels or disposal cancels maintenanceStop.
        await gate.WaitAsync(stop.Token).ConfigureAwait(false);
        try
        {
            // Checked again after acquiring the gate because disposal may have finished while this
            // call was waiting.
            ObjectDisposedException.ThrowIf(disposed, this);
            stop.Token.ThrowIfCancellationRequested();
            return await Task.Run(delegate
            {
                using HotCompaction.Context context = new(
                    Profile,
                    StateDirectory,
                    profileHash,
                    lease.SafeFileHandle);
                return action(context, stop.Token);
            }).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The first caller cancels maintenance, waits for the gate so no poll or maintenance is
    /// mid-flight, writes a final Stopped health file and releases the lock file; concurrent and
    /// later callers await the same outcome, including its exception.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposalStarted, 1) != 0)
        {
            await maintenanceDisposed.Task.ConfigureAwait(false);
            return;
        }
        // Set before waiting so every caller that acquires the gate after disposal fails fast.
        disposed = true;
        maintenanceStop.Cancel();
        // Not cancellable: a poll already holding the gate finishes before shutdown continues.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Status = "Stopped";
            // The lock file is released even if the health write throws.
            try { WriteHealth(); }
            finally { lease.Dispose(); }
            maintenanceDisposed.TrySetResult();
        }
        catch (Exception exception)
        {
            // Stored so concurrent disposers rethrow the same failure.
            maintenanceDisposed.TrySetException(exception);
            throw;
        }
        finally
        {
            gate.Release();
        }
    }

    public HotFolderProfile Profile { get; }
    public string StateDirectory { get; }
    public string Status { get; private set; } = "Ready";
    /// <summary>
    /// Returns a copied array ordered newest update first, read without the gate, so later queue
    /// changes do not alter it.
    /// </summary>
    public IReadOnlyList<HotJobRecord> Records => records.Values
        .OrderByDescending(r => r.UpdatedUtc).ToArray();
    /// <summary>
    /// Raised after every saved record and status change, on whatever thread made it, often a
    /// thread-pool thread.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// Job records by key; a concurrent map because Records and WriteHealth read it outside the
    /// gate.
    /// </summary>
    private readonly ConcurrentDictionary<string, HotJobRecord> records = new(StringComparer.Ordinal);
    /// <summary>
    /// Per input path: the length and write time last seen and the poll time they were first seen;
    /// a file is ready once these stay unchanged for StableSeconds.
    /// </summary>
    private readonly Dictionary<string, (long Length, DateTime Write, DateTime Observed)> arrivals =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Length and write time of files already captured or matched to a record, so unchanged files
    /// are skipped without rereading; held only in memory.
    /// </summary>
    private readonly Dictionary<string, (long Length, DateTime Write)> captured =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// Requires a fully qualified path, normalises it and drops a trailing separator, then rejects
    /// UNC paths, network drives and any existing folder on the path, itself or an ancestor, that
    /// is a reparse point. Example: "D:\Jobs\In\" returns "D:\Jobs\In".
    /// </summary>
    public static string CanonicalFolder(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new LayoutException("Choose a full local folder path.");
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (full.StartsWith(@"\\", StringComparison.Ordinal) ||
            new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network)
            throw new LayoutException("This release watches local disks. Network shares are not supported.");
        for (DirectoryInfo? current = new(full); current is not null; current = current.Parent)
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new LayoutException("Use direct local folders, not symbolic links or junctions.");
        return full;
    }

    /// <summary>
    /// Throws LayoutException with a user-facing message at the first failed rule: delivery
    /// settings, required parts, folder layout, readiness time, page bounds, the recipe, then print
    /// checks.
    /// </summary>
    public static void Validate(HotFolderProfile profile)
    {
        profile.Delivery?.Validate();
        if (profile.Version != 1 || string.IsNullOrWhiteSpace(profile.Name) ||
            profile.Recipe?.Layout is null ||
            profile.Recipe.Steps is null ||
            profile.Checks is null || profile.Recipe.Steps.Length > 100)
            throw new LayoutException("The hot-folder profile is incomplete or unsupported.");
        // Each folder is canonicalised, which may itself throw.
        string[] folders = new[] { profile.Input, profile.Output, profile.Attention }.Select(CanonicalFolder).ToArray();
        // Rejects nesting in either direction. Example: Input "D:\Jobs" and Output "D:\Jobs\Out"
        // fail because "D:\Jobs\Out" starts with "D:\Jobs\". The appended separator keeps
        // "D:\Jobs2" from matching "D:\Jobs".
        for (int i = 0; i < folders.Length; i++) for (int j = i + 1; j < folders.Length; j++)
            if (folders[i].Equals(folders[j], StringComparison.OrdinalIgnoreCase) ||
                (folders[i].StartsWith(folders[j] + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                 folders[j].StartsWith(folders[i] + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                throw new LayoutException("Input, Output and Attention must be separate folders; none may contain another. This prevents output loops.");
        // Both ends inclusive: 2 and 120 pass, 1 and 121 fail.
        if (profile.StableSeconds is < 2 or > 120) throw new LayoutException("File readiness must be 2–120 seconds.");
        if (profile.Recipe.MinimumPages < 1 || profile.Recipe.MaximumPages < profile.Recipe.MinimumPages ||
            profile.Recipe.MaximumPages > 2000)
            throw new LayoutException("Sequence page-count bounds must be within 1–2,000.");
        RecipeFiles.Validate(profile.Recipe);
        // Bleed must be finite and within 0–10; ExpectedPages may be 0.
        if (!double.IsFinite(profile.Checks.Bleed) || profile.Checks.Bleed is < 0 or > 10 ||
            profile.Checks.ExpectedPages is < 0 or > 2000)
            throw new LayoutException("Invalid print-check requirements.");
    }

    /// <summary>
    /// Validates the profile, freezes a copy, creates Output and Attention, takes the Input lock
    /// and reloads every saved job record.
    /// </summary>
    public HotFolderQueue(HotFolderProfile profile, IQueueDelivery? delivery = null)
    {
        Validate(profile);
        this.delivery = delivery;
        // A profile needing a screen proof or credential is refused before any folder is created
        // if no delivery component was supplied.
        if (profile.Delivery is not null &&
            (profile.Delivery.ScreenProof is not null || profile.Delivery.CredentialId is not null) &&
            delivery is null)
            throw new LayoutException("This queue requires the Windows proof/security delivery component. Use the current RenraVik app or bundled RenraVikWorker; no output has been processed.");
        // A JSON round trip gives a deep copy carrying the guarded recipe, so later changes to the
        // caller's profile or arrays do not reach the queue.
        Profile = JsonSerializer.Deserialize<HotFolderProfile>(
            JsonSerializer.Serialize(profile with
            {
                Recipe = RecipeFiles.WithCompatibilityGuard(profile.Recipe)
            }))!;
        if (!Directory.Exists(Profile.Input)) throw new LayoutException("Create or choose the Input folder first.");
        Directory.CreateDirectory(Profile.Output); Directory.CreateDirectory(Profile.Attention);
        profileHash = ProfileFingerprint(Profile);
        // State lives under Output in a folder named by the first 16 fingerprint characters, so
        // each distinct profile keeps its own records.
        StateDirectory = Path.Combine(Profile.Output, ".renravik-queue", profileHash[..16]);
        Directory.CreateDirectory(StateDirectory);
        try
        {
            // A second open of this file with FileShare.None fails with IOException, which is
            // reported as the folder already being watched; OpenOrCreate leaves the file in place
            // between runs.
            lease = new FileStream(
                Path.Combine(Profile.Input, ".renravik-watch.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException)
        {
            throw new LayoutException("This Input folder is already watched by another RenraVik queue, or is not writable.");
        }
        try
        {
            foreach (string path in Directory.EnumerateFiles(StateDirectory, "record.json", SearchOption.AllDirectories))
            {
                HotJobRecord item = JsonSerializer.Deserialize<HotJobRecord>(File.ReadAllText(path)) ?? throw new LayoutException("Unreadable queue record: " + path);
                // A key must be 32 hex digits and its record must sit directly in the folder named
                // by that key; any bad record aborts construction.
                if (item.Key.Length != 32 || item.Key.Any(c => !Uri.IsHexDigit(c)) || !Path.GetDirectoryName(path)!.Equals(Path.Combine(StateDirectory, item.Key), StringComparison.OrdinalIgnoreCase)) throw new LayoutException("Invalid queue record location: " + path);
                records[item.Key] = item;
            }
        }
        catch
        {
            // Releases the lock if reloading fails, so a later attempt can open it.
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Indented output for files written to disk; fingerprints and keys hash the default compact
    /// form.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Returns 64 uppercase hex characters; job keys keep the first 32.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Applies the same compatibility guard as the constructor, then removes layout entries that
    /// are switched off. Profiles differing only in the settings of a disabled calibration
    /// therefore get the same fingerprint and share queue state.
    /// </summary>
    public static string ProfileFingerprint(HotFolderProfile profile)
    {
        profile = profile with { Recipe = RecipeFiles.WithCompatibilityGuard(profile.Recipe) };
        var canonical = System.Text.Json.Nodes.JsonNode.Parse(
            JsonSerializer.Serialize(profile))!;
        var layout = canonical["Recipe"]!["Layout"]!;
        if (!profile.Recipe.Layout.Calibration.Enabled)
            layout.AsObject().Remove("Calibration");
        if (!profile.Recipe.Layout.ColourControlBar)
            layout.AsObject().Remove("ColourControlBar");
        if (!profile.Recipe.Layout.StarTargets)
            layout.AsObject().Remove("StarTargets");
        return Hash(Encoding.UTF8.GetBytes(canonical.ToJsonString()));
    }
    /// <summary>
    /// Refuses reparse points and opens the file exclusively, so a file still held by a writer
    /// fails with IOException. When expected values are given, length and write time are checked
    /// again after reading.
    /// </summary>
    private static byte[] ReadComplete(
        string path,
        long? expectedLength = null,
        DateTime? expectedWrite = null)
    {
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Linked input files are not supported.");
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
        // 268,435,456 bytes is 256 × 1024 × 1024. Throwing LayoutException rather than IOException
        // makes the poll record an Attention job instead of retrying.
        if (fs.Length > 268_435_456) throw new LayoutException("Input or linked asset exceeds 256 MB.");
        using var ms = new MemoryStream(); fs.CopyTo(ms);
        if (expectedLength.HasValue && (fs.Length != expectedLength.Value ||
            File.GetLastWriteTimeUtc(path) != expectedWrite))
            throw new IOException("File changed after the readiness observation.");
        return ms.ToArray();
    }
    /// <summary>
    /// Writes beside the target and then moves over it, so readers see either the old file or the
    /// complete new one.
    /// </summary>
    private static void AtomicText(string path, string text)
    {
        string temp = path + ".tmp"; File.WriteAllText(temp, text); File.Move(temp, path, true);
    }
    private string JobDirectory(string key) => Path.Combine(StateDirectory, key);
    /// <summary>
    /// Writes to disk before updating memory, so a failed write leaves the in-memory record
    /// unchanged.
    /// </summary>
    private void Save(HotJobRecord record)
    {
        AtomicText(Path.Combine(JobDirectory(record.Key), "record.json"), JsonSerializer.Serialize(record, Json));
        records[record.Key] = record; Changed?.Invoke();
    }
    /// <summary>
    /// Copies the record with a new status, message and the current UTC time.
    /// </summary>
    private HotJobRecord State(HotJobRecord record, string status, string message) => record with { Status = status, Message = message, UpdatedUtc = DateTime.UtcNow };

    /// <summary>
    /// Checks the licence, then under the gate resumes unfinished records before scanning top-level
    /// PDFs in Input; now drives only the stability timing, so tests can pass any clock.
    /// </summary>
    public async Task PollOnceAsync(DateTime now, CancellationToken cancellation = default)
    {
        Licensing.Require(LicenceTier.Pro, "Hot-folder processing");
        await gate.WaitAsync(cancellation);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Resumed jobs run one at a time before any new file; ToArray is needed because
            // processing saves back into records.
            foreach (var record in records.Values.Where(r => r.Status is "Queued" or "Processing" or "Delivering").ToArray()) { cancellation.ThrowIfCancellationRequested(); await ProcessAsync(record); }
            foreach (string path in Directory.EnumerateFiles(Profile.Input, "*", SearchOption.TopDirectoryOnly).Where(p => Path.GetExtension(p).Equals(".pdf", StringComparison.OrdinalIgnoreCase)))
            {
                cancellation.ThrowIfCancellationRequested();
                // Linked files are skipped without any message.
                var fi = new FileInfo(path); if (fi.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                if (captured.TryGetValue(path, out var c) && c.Length == fi.Length && c.Write == fi.LastWriteTimeUtc) continue;
                // A new or changed file restarts its clock. Example: with StableSeconds 5, a file
                // first seen at 10:00:00 with length 1000 is captured at a poll at 10:00:06 if
                // unchanged; had it grown at 10:00:04, the clock would restart at 10:00:04.
                if (!arrivals.TryGetValue(path, out var seen) || seen.Length != fi.Length || seen.Write != fi.LastWriteTimeUtc)
                    arrivals[path] = (fi.Length, fi.LastWriteTimeUtc, now);
                else if ((now - seen.Observed).TotalSeconds >= Profile.StableSeconds)
                {
                    byte[] bytes;
                    // A locked, linked or changed file stays waiting, and the next poll tries
                    // again.
                    try { bytes = ReadComplete(path, fi.Length, fi.LastWriteTimeUtc); }
                    catch (IOException) { Status = "Waiting for a complete, unlocked PDF: " + fi.Name; continue; }
                    catch (LayoutException exception)
                    {
                        // An oversize file gets one Attention record keyed by path, length, write
                        // ticks and profile, so it is reported once per version. No source is
                        // captured, so RetryAsync refuses it.
                        string ignoreId = Hash(Encoding.UTF8.GetBytes(
                            path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + profileHash))[..32];
                        if (!records.ContainsKey(ignoreId))
                        {
                            Directory.CreateDirectory(JobDirectory(ignoreId));
                            var ignored = new HotJobRecord(ignoreId, fi.Name, path, "not-captured", "Attention",
                                exception.Message + " Original retained in Input; reduce the file size and resubmit.",
                                DateTime.UtcNow, "", "", 0);
                            Save(ignored);
                            AtomicText(Path.Combine(Profile.Attention, ignoreId[..12] + "-report.json"), JsonSerializer.Serialize(ignored, Json));
                        }
                        continue;
                    }
                    // Key from upper-cased full path, content hash and profile hash: the same
                    // bytes at the same path under the same profile map to the same key even if
                    // the write time changes.
                    string sha = Hash(bytes), key = Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant() + "|" + sha + "|" + profileHash))[..32];
                    if (records.ContainsKey(key)) { captured[path] = (fi.Length, fi.LastWriteTimeUtc); continue; }
                    string job = JobDirectory(key); Directory.CreateDirectory(job);
                    // The source is written before the record, so a reloaded Queued record finds
                    // its captured source.
                    File.WriteAllBytes(Path.Combine(job, "source.pdf"), bytes);
                    var record = new HotJobRecord(key, fi.Name, Path.GetFullPath(path), sha, "Queued", "Stable input captured; original retained.", DateTime.UtcNow, "", "", 0);
                    Save(record); captured[path] = (fi.Length, fi.LastWriteTimeUtc);
                    // Processed at once, still inside the gate.
                    await ProcessAsync(record);
                }
            }
            // Replaces any waiting message set during the scan once the whole pass ends.
            Status = "Watching · waiting for stable PDFs"; Changed?.Invoke(); WriteHealth();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Drives a job from its current status to Complete; failures other than OutOfMemoryException
    /// become Attention state plus a report rather than propagating to the poll.
    /// </summary>
    private async Task ProcessAsync(HotJobRecord record)
    {
        string folder = JobDirectory(record.Key);
        try
        {
            // A job interrupted after its output move is accepted only if the file is in Output
            // and its checksum matches the recorded OutputSha.
            if (record.Status == "Delivering" && File.Exists(record.OutputPath))
            {
                if (!Path.GetDirectoryName(record.OutputPath)!.Equals(
                        Path.GetFullPath(Profile.Output),
                        StringComparison.OrdinalIgnoreCase)
                    || Hash(File.ReadAllBytes(record.OutputPath)) != record.OutputSha)
                    throw new LayoutException(
                        "The recorded output was changed or replaced. It will not be overwritten.");
                Save(State(record, "Complete",
                    "Recovered a fully written output after interruption."));
                return;
            }
            // Attempts counts every start of processing, resumes included.
            record = State(record, "Processing", "Checking input and running the saved workflow.") with { Attempts = record.Attempts + 1 }; Save(record);
            await Task.Run(() =>
            {
                byte[] sourceBytes = File.ReadAllBytes(Path.Combine(folder, "source.pdf"));
                if (Hash(sourceBytes) != record.SourceSha)
                    throw new LayoutException("The captured input no longer matches its queue checksum.");
                PdfJob source = PdfJob.FromBytes(sourceBytes, record.SourcePath);
                string workflow = Path.Combine(folder, "workflow.json");
                Recipe recipe;
                // An existing workflow.json is reused so a resumed job keeps the assets captured
                // the first time; RetryAsync deletes it to force fresh copies.
                if (File.Exists(workflow))
                    recipe = JsonSerializer.Deserialize<Recipe>(File.ReadAllText(workflow)) ??
                        throw new LayoutException("Stored workflow is unreadable.");
                else
                {
                    var steps = new List<ToolRequest>();
                    var assets = new Dictionary<string, string>();
                    int index = 0;
                    foreach (var step in Profile.Recipe.Steps)
                    {
                        if (string.IsNullOrWhiteSpace(step.File)) { steps.Add(step); continue; }
                        // Only steps with a file advance the counter. Example: steps [a.pdf, no
                        // file, b.png] give asset-01.pdf and asset-02.png.
                        string copy = Path.Combine(folder, $"asset-{++index:00}{Path.GetExtension(step.File)}");
                        byte[] bytes = ReadComplete(step.File);
                        File.WriteAllBytes(copy, bytes); assets[copy] = Hash(bytes);
                        steps.Add(step with { File = copy });
                    }
                    recipe = Profile.Recipe with { Steps = steps.ToArray() };
                    // assets.json is written before workflow.json, so whenever workflow.json
                    // exists its checksum file does too; an interruption between them just
                    // recaptures.
                    AtomicText(Path.Combine(folder, "assets.json"), JsonSerializer.Serialize(assets, Json));
                    AtomicText(workflow, JsonSerializer.Serialize(recipe, Json));
                }
                var capturedAssets = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(Path.Combine(folder, "assets.json"))) ??
                    throw new LayoutException("Captured asset checksums are missing.");
                // Every file step is checked against the checksum stored under its copied path.
                foreach (var step in recipe.Steps.Where(s => !string.IsNullOrWhiteSpace(s.File)))
                    if (!capturedAssets.TryGetValue(step.File!, out string? expectedHash) ||
                        Hash(File.ReadAllBytes(step.File!)) != expectedHash)
                        throw new LayoutException(
                            "A captured workflow asset no longer matches its checksum. Inspect it before retrying.");
                // The callback lets preparation store named JSON results in the job folder using
                // atomic writes.
                byte[] output = CapturedHotExecutor.Prepare(source, recipe, Profile,
                    delivery,
                    (name, value) => AtomicText(Path.Combine(folder, name), JsonSerializer.Serialize(value, Json)));
                // Example: source "Brochure.pdf" with key starting "0123456789AB" yields
                // "Brochure-0123456789AB-imposed.pdf".
                string original = Path.GetFileNameWithoutExtension(record.SourceName);
                if (original.Length > 45) original = original[..45];
                string target = Path.Combine(Profile.Output,
                    $"{original}-{record.Key[..12]}{(Profile.Delivery?.ScreenProof is not null
                        ? "-screen-proof.pdf": "-imposed.pdf")}");
                if (File.Exists(target)) throw new LayoutException("An output with this job name already exists. It will not be overwritten.");
                // Target and checksum are saved before the file appears, so an interruption after
                // the move is recovered by the Delivering branch above.
                record = State(record, "Delivering",
                    "Output parsed and dimensions checked; completing atomic delivery.") with
                { OutputPath = target, OutputSha = Hash(output) };
                Save(record);
                // The state directory lies under Output, so the temporary file and target share a
                // volume and the move is a rename.
                string temp = Path.Combine(folder, "output.tmp");
                File.WriteAllBytes(temp, output);
                File.Move(temp, target);
                Save(State(record, "Complete", (Profile.Delivery?.ScreenProof is not null
                    ? "Screen proof delivered; not production artwork. "
                    : "PDF delivered. ") + "Original input and queue snapshot retained."));
            });
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The source copy in Attention is made once and never overwritten; the report points
            // at checks.json and the job folder.
            var failed = State(record, "Attention", exception.Message); Save(failed);
            string report = Path.Combine(Profile.Attention, record.Key[..12]);
            if (!File.Exists(report + "-source.pdf")) File.Copy(Path.Combine(folder, "source.pdf"), report + "-source.pdf", false);
            AtomicText(report + "-report.json", JsonSerializer.Serialize(new { Job = failed, Checks = Path.Combine(folder, "checks.json"), QueueFolder = folder }, Json));
        }
    }
    /// <summary>
    /// Accepts only Attention jobs with a captured source and deletes workflow.json so assets are
    /// recopied from their current linked paths; the job runs on the next poll.
    /// </summary>
    public async Task RetryAsync(string key)
    {
        await gate.WaitAsync();
        try
        {
            if (!records.TryGetValue(key, out var record) || record.Status != "Attention")
                throw new LayoutException("Select a job needing attention.");
            if (!File.Exists(Path.Combine(JobDirectory(key), "source.pdf")))
                throw new LayoutException("This input could not be captured. Correct the original in Input and let the watcher detect the changed file.");
            string workflow = Path.Combine(JobDirectory(key), "workflow.json");
            if (File.Exists(workflow)) File.Delete(workflow);
            Save(State(record, "Queued", "Operator requested retry using the captured source and current linked assets."));
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Polls every 2 seconds until cancelled; other errors set a paused status and the loop keeps
    /// going.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try { await PollOnceAsync(DateTime.UtcNow, cancellation); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            { Status = "Queue paused by an I/O problem: " + exception.Message; Changed?.Invoke(); }
            WriteHealth();
            try { await Task.Delay(2000, cancellation); } catch (OperationCanceledException) { break; }
        }
        Status = "Stopped"; Changed?.Invoke(); WriteHealth();
    }

    /// <summary>
    /// Writes status and counts to health.json; I/O and access errors are swallowed so health
    /// reporting never stops polling or disposal.
    /// </summary>
    private void WriteHealth()
    {
        try
        {
            AtomicText(Path.Combine(StateDirectory, "health.json"), JsonSerializer.Serialize(new
            {
                Utc = DateTime.UtcNow,
                Profile = Profile.Name,
                Status,
                Complete = records.Values.Count(r => r.Status == "Complete"),
                Attention = records.Values.Count(r => r.Status == "Attention"),
                Pending = records.Values.Count(r => r.Status is "Queued" or "Processing" or "Delivering")
            }, Json));
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Blocks on DisposeAsync, including its wait for a running poll.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
