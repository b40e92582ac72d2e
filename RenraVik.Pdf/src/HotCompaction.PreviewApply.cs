/*
 * Decides whether the backup copies kept beside completed individual queue jobs may be deleted,
 * and deletes them under a durable journal. Context pins the Input, Output, Attention and archive
 * folders and derives a queue identity. Preview re-reads each job's record, workflow and asset
 * inventory along with the real Input and Output PDFs, turns any mismatch into a per-job hold, and
 * hashes all the evidence into a fingerprint. Apply reruns Preview with deletion handles and
 * requires the fingerprint to match the reviewed one. It commits the journal before the first
 * deletion and saves it again after each file, and Read audits every journal against the same
 * hashes.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using RenraVik.Core;

namespace RenraVik.Pdf;

// Reviewed retirement of successful recovery copies for individually completed queue jobs.
// A missing Input/Output PDF makes the whole cleanup unavailable; exact durable job records,
// safe PDF evidence and complete asset inventories are verified before any payload is removed.

internal static class HotCompaction
{
    /// <summary>
    /// The notice text is hashed into every review fingerprint, so editing it changes all
    /// fingerprints and makes every saved journal fail the Read audit.
    /// </summary>
    internal const string Notice = "Permanently remove only verified completed-job recovery copies. Original Input PDFs, delivered PDFs, job identities, workflows, checks and asset hashes stay. Captured-source/asset recovery will no longer be available. Undo cannot restore removed files. No printing or grouped-delivery cleanup.";
    /// <summary>
    /// Limits are at most 20 jobs per request, 256 payload files across one review, and 4 MiB per
    /// journal file; they are enforced in Keys, Preview/Read and Save/Read respectively.
    /// </summary>
    private const int MaximumJobs = 20, MaximumFiles = 256, MaximumJournalBytes = 4 * 1024 * 1024;
    /// <summary>
    /// These options shape every hashed byte, so changing indentation or member handling changes
    /// all identities and fingerprints. Disallow makes any JSON property that the target type does
    /// not declare fail deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, MaxDepth = 64, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Removed lists the archive labels already deleted, in deletion order. Complete is set only
    /// after every Remove entry of the review appears there.
    /// </summary>
    internal sealed record Journal(int Version, HotCompactionRequest Request, string RequestHash, HotCompactionReview Review, DateTimeOffset CreatedUtc, string[] Removed, bool Complete, string Message);
    /// <summary>
    /// Sha256 is the Hash of Value as written by Save, and Read recomputes it.
    /// </summary>
    private sealed record Envelope(Journal Value, string Sha256);
    /// <summary>
    /// Holds the pins taken on the queue roots and the journal folder; disposing the context
    /// releases every pin held in Files.
    /// </summary>
    internal sealed class Context : IDisposable
    {
        internal readonly HotFolderProfile Profile;
        internal readonly string StateDirectory, ProfileSha, Identity, JournalDirectory;
        internal readonly CompactionFiles Files = new();
        /// <summary>
        /// Rejects a profile whose fingerprint differs from profileSha, and any directory other
        /// than Output\.renravik-queue\ followed by the first 16 characters of that fingerprint.
        /// Identity hashes the folder paths together with the volume, index and creation values of
        /// each pinned root and of the Input lease, so a folder replaced at the same path yields a
        /// different identity and old journals stop matching.
        /// </summary>
        internal Context(HotFolderProfile profile, string directory, string profileSha, Microsoft.Win32.SafeHandles.SafeFileHandle lease)
        {
            Profile = profile; ProfileSha = profileSha;
            var input = CompactionFiles.LocalFolder(profile.Input); var output = CompactionFiles.LocalFolder(profile.Output); var attention = CompactionFiles.LocalFolder(profile.Attention);
            HotFolderQueue.Validate(profile);
            if (HotFolderQueue.ProfileFingerprint(profile) != profileSha) throw new LayoutException("The running queue profile changed in memory. Restore the reviewed profile before cleanup.");
            StateDirectory = CompactionFiles.Child(output, ".renravik-queue\\" + profileSha[..16]);
            if (!Equal(directory, StateDirectory)) throw new LayoutException("Cleanup archive does not match this queue's full profile identity.");
            // If any pin or hash fails, the pins already taken are released before rethrowing,
            // because the half-built context is never returned.
            try
            {
                // Pins the folder through Files and keeps only the volume, index and creation
                // values of its identity, which is what the identity hash needs.
                object PinIdentity(string p) { var id = CompactionFiles.LeaseIdentity(Files.Pin(p)); return new { id.Volume, id.Index, id.Created }; }
                object[] roots = [PinIdentity(input), PinIdentity(output), PinIdentity(attention), PinIdentity(StateDirectory)];
                Identity = Hash(new { Schema = "RenraVik.IndividualCompaction/1", Input = input, Output = output, Attention = attention, Archive = StateDirectory, Profile = profileSha, RootIdentities = roots, InputLease = CompactionFiles.LeaseIdentity(lease) });
                // The journal folder is pinned only if it already exists; Save creates and pins it
                // on first use.
                JournalDirectory = CompactionFiles.Child(StateDirectory, ".compaction"); if (Directory.Exists(JournalDirectory)) Files.Pin(JournalDirectory);
            }
            catch { Files.Dispose(); throw; }
        }
        public void Dispose() => Files.Dispose();
    }
    /// <summary>
    /// Hashes the JSON of value under the shared options, so an equal object shape always gives the
    /// same hash; Read relies on this when it recomputes checksums.
    /// </summary>
    private static string Hash<T>(T value) => ProductionPackage.Hash(JsonSerializer.SerializeToUtf8Bytes(value, Json));
    /// <summary>
    /// Paths compare equal after full-path resolution and ignoring case, so relative or differently
    /// cased spellings of one folder match.
    /// </summary>
    private static bool Equal(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts 1 to 20 entries, each 32 uppercase hex characters, with no duplicates. The result is
    /// sorted ordinally, so keys given as B…, A… become A…, B…. Preview builds jobs in this order
    /// and Read compares against it.
    /// </summary>
    private static string[] Keys(string[]? keys)
    {
        if (keys is null || keys.Length is < 1 or > MaximumJobs || keys.Any(k => k is null || !Regex.IsMatch(k, @"\A[0-9A-F]{32}\z")) || keys.Distinct().Count() != keys.Length) throw new LayoutException("Select 1–20 distinct individual queue job IDs.");
        return keys.Order(StringComparer.Ordinal).ToArray();
    }
    private static string JournalPath(Context context, string id)
    {
        // Request IDs are lowercase hex, unlike the uppercase job keys, and the journal file is
        // named after the ID, so one request maps to exactly one journal file.
        if (id is null || !Regex.IsMatch(id, @"\A[a-f0-9]{32}\z")) throw new LayoutException("A cleanup request needs its generated 32-character request ID.");
        return CompactionFiles.Child(context.JournalDirectory, id + ".json");
    }
    /// <summary>
    /// Reads at most 4 MiB, and any failure throws instead of returning a partial journal.
    /// </summary>
    private static Journal Read(Context c, string path)
    {
        var envelope = JsonSerializer.Deserialize<Envelope>(c.Files.Read(path, MaximumJournalBytes), Json) ?? throw new LayoutException("Cleanup journal is missing.");
        var j = envelope.Value;
        // Requires a version-1 journal whose checksum and location match. Its queue identity,
        // profile and request hash must match, and the request must be acknowledged. The
        // fingerprint is recomputed from the stored jobs, and job order must equal the sorted
        // request keys. Every job must be eligible and Complete with no holds, with at most 256
        // payloads. Removed must be distinct and drawn from the Remove lists, and a Complete
        // journal must list every payload.
        if (j is null || j.Request is null || j.Review is null || j.Removed is null || j.Review.Jobs is null || j.Review.Jobs.Any(x => x is null || x.Remove is null || x.Keep is null || x.Holds is null || x.Remove.Concat(x.Keep).Any(f => f is null || f.Identity is null)) || j.Version != 1 || envelope.Sha256 != Hash(j) || !Equal(path, JournalPath(c, j.Request.RequestId)) || j.Review.QueueIdentity != c.Identity || j.Review.ProfileSha256 != c.ProfileSha || j.RequestHash != Hash(j.Request) || !j.Request.Acknowledged || j.Request.ReviewFingerprint != j.Review.Fingerprint || !Keys(j.Request.JobKeys).SequenceEqual(j.Review.Jobs.Select(x => x.Key)) || j.Review.Fingerprint != ReviewHash(c, j.Review.Jobs) || !j.Review.CanApply || j.Review.Jobs.Any(x => !x.Eligible || x.Status != "Complete" || x.Holds.Length != 0) || j.Review.Jobs.Sum(x => x.Remove.Length) is var captured && (captured > MaximumFiles || j.Removed.Distinct().Count() != j.Removed.Length || j.Removed.Any(p => j.Review.Jobs.SelectMany(x => x.Remove).All(f => f.Path != p))) || j.Complete && j.Removed.Length != j.Review.Jobs.Sum(x => x.Remove.Length)) throw new LayoutException("Cleanup journal failed its identity/checksum audit. Preserve the archive and restore intact history; no recovery copies were removed.");
        return j;
    }
    /// <summary>
    /// Any entry that fails Read aborts the whole listing, so one damaged journal blocks List,
    /// Preview and Apply until it is restored.
    /// </summary>
    private static Journal[] Journals(Context context)
    {
        if (!Directory.Exists(context.JournalDirectory)) return [];
        string[] entries = [.. Directory.EnumerateFileSystemEntries(context.JournalDirectory)];
        // The entry count is capped before any entry is read.
        if (entries.Length > 10_000) throw new LayoutException("Cleanup history exceeds the supported bound. Preserve it and use a new dedicated queue.");
        var output = new List<Journal>();
        // Entries whose names start with the .compaction-writing- prefix are skipped; every other
        // entry, including stray files, goes through Read.
        foreach (var p in entries) if (!Path.GetFileName(p).StartsWith(".compaction-writing-", StringComparison.Ordinal)) output.Add(Read(context, p));
        return [.. output];
    }
    internal static IReadOnlyList<HotCompactionResult> List(Context c) => Journals(c).Select(Result).OrderByDescending(x => x.CreatedUtc).ToArray();
    private static HotCompactionResult Result(Journal j)
    {
        // Counts only the bytes of payloads already in Removed, so a pending journal reports
        // partial reclaimed space, while the total payload count comes from all Remove lists.
        var removedBytes = j.Review.Jobs.SelectMany(x => x.Remove).Where(f => j.Removed.Contains(f.Path)).Sum(f => f.Bytes);
        return new HotCompactionResult(j.Request, j.Complete ? "Complete" : "Pending", removedBytes, j.Removed.Length, j.Review.Jobs.Sum(x => x.Remove.Length), j.Message, j.CreatedUtc) { Review = j.Review };
    }
    private static void Save(Context c, Journal j)
    {
        // The envelope checksum uses the same Hash that Read recomputes, so journals must be
        // written only through this method.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new Envelope(j, Hash(j)), Json);
        // The size limit is checked before the folder is created or anything is written, so an
        // oversized journal leaves the previous version in place.
        if (bytes.Length > MaximumJournalBytes) throw new LayoutException("Cleanup journal exceeds 4 MiB; no incomplete journal was committed.");
        if (!Directory.Exists(c.JournalDirectory)) { Directory.CreateDirectory(c.JournalDirectory); c.Files.Pin(c.JournalDirectory); }
        // Written through Files.Atomic at the path named by the request ID, replacing this
        // request's previous state.
        c.Files.Atomic(JournalPath(c, j.Request.RequestId), bytes);
    }
    /// <summary>
    /// Builds one HotCompactionJob per selected key, in sorted order. With deleting false it only
    /// reads. Apply passes deleting true and a handles map that collects a deletion-capable capture
    /// for each payload, keyed by its archive label, along with the journal being resumed.
    /// </summary>
    internal static HotCompactionReview Preview(Context c, IReadOnlyList<HotJobRecord> records, string[] selection, CancellationToken token, bool deleting = false, Dictionary<string, CompactionFiles.Captured>? handles = null, Journal? resumed = null)
    {
        // Journals are read once up front; a damaged journal throws here rather than becoming a
        // hold.
        var keys = Keys(selection); var journals = Journals(c); var jobs = new List<HotCompactionJob>();
        foreach (var key in keys)
        {
            token.ThrowIfCancellationRequested(); var record = records.SingleOrDefault(r => r.Key == key); var archived = new List<CompactionFileEvidence>(); var captured = new List<CompactionFileEvidence>(); var holds = new List<string>(); var status = "Retained";
            // Only payload captures are opened for deletion and stored in handles; records, PDFs
            // and metadata are captured without deletion as Keep evidence.
            CompactionFiles.Captured Capture(string path, string label, bool payload) { var value = c.Files.Capture(path, label, deleting && payload, token); if (payload) handles?.Add(label, value); return value; }
            // Any IO, access, layout, JSON, argument or null-reference error inside this block
            // becomes a hold on this job, so the other jobs are still reviewed; other exception
            // types propagate.
            try
            {
                if (record is null || record.Status != "Complete") throw new LayoutException("Only a completed individual-PDF job is eligible. Pending, active and Attention work must keep recovery copies.");
                // A job already named in another journal is held, with status Compacted if that
                // journal finished and Cleanup pending otherwise. The journal being resumed is
                // exempt so its own jobs can be re-verified.
                var existing = journals.FirstOrDefault(j => j.Review.Jobs.Any(x => x.Key == key)); if (existing is not null && existing.Request.RequestId != resumed?.Request.RequestId) { status = existing.Complete ? "Compacted" : "Cleanup pending"; throw new LayoutException(existing.Complete ? "Recovery copies were already compacted; the Complete identity remains." : "A committed cleanup is pending. Resume that exact request; do not start another cleanup for this job."); }
                string archive = CompactionFiles.Child(c.StateDirectory, key); c.Files.Pin(archive);
                var recordCapture = Capture(CompactionFiles.Child(archive, "record.json"), key + "\\record.json", false); captured.Add(recordCapture.Evidence);
                // The stored record.json must deserialize to a value equal to the in-memory
                // record, so a change to either one since loading holds the job.
                var capturedRecord = JsonSerializer.Deserialize<HotJobRecord>(recordCapture.Bytes(1048576), Json); if (capturedRecord != record) throw new LayoutException("The durable job record changed. Reload/review the queue before cleanup.");
                if (!Equal(Path.GetDirectoryName(record.SourcePath)!, c.Profile.Input) || Path.GetFileName(record.SourcePath) != record.SourceName) throw new LayoutException("The recorded original is outside this Input or has an inconsistent name.");
                // Recomputes the key from the uppercased full source path, the source checksum and
                // the profile fingerprint joined with |. It keeps the first 32 characters of the
                // hash and requires them to equal the selected key.
                if (ProductionPackage.Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(record.SourcePath).ToUpperInvariant() + "|" + record.SourceSha + "|" + c.ProfileSha))[..32] != key) throw new LayoutException("The job key does not match its source/profile identity.");
                // The delivered file must sit directly in Output and carry the first 12 characters
                // of the key in its name.
                if (!Equal(Path.GetDirectoryName(record.OutputPath)!, c.Profile.Output) || !Path.GetFileName(record.OutputPath).Contains(key[..12], StringComparison.Ordinal)) throw new LayoutException("The final output is outside this queue or has an inconsistent identity.");
                var inputCapture = Capture(record.SourcePath, "Input/" + record.SourceName, false); captured.Add(inputCapture.Evidence); if (inputCapture.Evidence.Sha256 != record.SourceSha) throw new LayoutException("The original Input PDF changed. Keep the old recovery copy; restore its exact original before compacting this job.");
                var outputCapture = Capture(record.OutputPath, "Output/" + Path.GetFileName(record.OutputPath), false); captured.Add(outputCapture.Evidence); if (outputCapture.Evidence.Sha256 != record.OutputSha) throw new LayoutException("The delivered PDF is missing or changed. Restore the exact output before removing recovery copies.");
                var workflowCapture = Capture(CompactionFiles.Child(archive, "workflow.json"), key + "\\workflow.json", false); captured.Add(workflowCapture.Evidence); var capturedRecipe = JsonSerializer.Deserialize<Recipe>(workflowCapture.Bytes(8 * 1024 * 1024), Json) ?? throw new LayoutException("Captured workflow is missing.");
                var assetsCapture = Capture(CompactionFiles.Child(archive, "assets.json"), key + "\\assets.json", false); captured.Add(assetsCapture.Evidence); var capturedAssets = JsonSerializer.Deserialize<Dictionary<string, string>>(assetsCapture.Bytes(1024 * 1024), Json) ?? throw new LayoutException("Captured asset inventory is missing.");
                // Compares the captured workflow with the profile recipe after blanking each
                // step's File, since captured steps point into the archive; step counts must match
                // and are capped at 100.
                if (capturedRecipe.Steps is null || capturedRecipe.Steps.Length != c.Profile.Recipe.Steps.Length || capturedRecipe.Steps.Length > 100 || Hash(capturedRecipe with { Steps = capturedRecipe.Steps.Select(x => x with { File = "" }).ToArray() }) != Hash(c.Profile.Recipe with { Steps = c.Profile.Recipe.Steps.Select(x => x with { File = "" }).ToArray() })) throw new LayoutException("The captured workflow no longer matches the queue profile.");
                // source.pdf is seeded with the source checksum, so the archived source copy
                // becomes a payload checked against the original Input PDF hash.
                var referenced = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "source.pdf", record.SourceSha } };
                foreach (var step in capturedRecipe.Steps.Where(s => !string.IsNullOrWhiteSpace(s.File)))
                {
                    var name = Path.GetFileName(step.File);
                    // Each asset must lie directly in this job's archive and be named asset- with
                    // two or three digits and an optional extension. It must also appear in
                    // assets.json, keyed by its full path, with a 64-character uppercase hex hash.
                    if (!Equal(Path.GetDirectoryName(step.File)!, archive) || !Regex.IsMatch(name, @"\Aasset-[0-9]{2,3}(\.[^\\/:]+)?\z") || !capturedAssets.TryGetValue(step.File, out var hash) || hash is null || !Regex.IsMatch(hash, @"\A[0-9A-F]{64}\z")) throw new LayoutException("A recipe asset does not belong to this captured job inventory.");
                    // Keying by file name rejects two steps that name the same asset.
                    if (!referenced.TryAdd(name, hash)) throw new LayoutException("Captured asset inventory has duplicate references.");
                }
                // The inventory lacks source.pdf, so it must hold exactly one entry fewer than
                // referenced; for example, two asset steps give three referenced names and require
                // two inventory entries.
                if (capturedAssets.Count != referenced.Count - 1) throw new LayoutException("Captured asset inventory has unreferenced entries; preserve them for review.");
                // The archive may contain only the five metadata files plus the referenced payload
                // names.
                var expected = new HashSet<string>(new[] { "record.json", "workflow.json", "assets.json", "checks.json", "final-checks.json" }.Concat(referenced.Keys), StringComparer.OrdinalIgnoreCase);
                // Any other file, or any subdirectory, holds the job, so nothing unreviewed sits
                // beside the payloads being deleted.
                foreach (var name in Directory.EnumerateFileSystemEntries(archive)) if (!expected.Contains(Path.GetFileName(name)) || Directory.Exists(name)) throw new LayoutException("Unrecognised file or directory in the job archive: " + Path.GetFileName(name) + ". It will not be removed.");
                // checks.json is always captured and fails the job if absent; final-checks.json is
                // captured only when present.
                foreach (var optional in new[] { "checks.json", "final-checks.json" }) if (optional == "checks.json" || File.Exists(CompactionFiles.Child(archive, optional))) captured.Add(Capture(CompactionFiles.Child(archive, optional), key + "\\" + optional, false).Evidence);
                foreach (var asset in referenced)
                {
                    var label = key + "\\" + asset.Key; var path = CompactionFiles.Child(archive, asset.Key); var previous = resumed?.Review.Jobs.Single(x => x.Key == key).Remove.SingleOrDefault(x => x.Path == label);
                    // A payload that is missing on resume reuses its journaled evidence, which
                    // keeps the recomputed fingerprint equal to the committed one; a present
                    // payload must be writable and still match its inventory hash. This covers any
                    // file in the old Remove list, including one deleted just before an
                    // interruption but not yet listed in Removed.
                    if (previous is not null && !File.Exists(path)) archived.Add(previous); else { var value = Capture(path, label, true); if (value.ReadOnly) throw new LayoutException("Captured recovery copy is read-only: " + asset.Key + ". Review its protection before cleanup; it will not be changed automatically."); if (value.Evidence.Sha256 != asset.Value) throw new LayoutException("Captured recovery checksum changed: " + asset.Key); archived.Add(value.Evidence); }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or LayoutException or JsonException or ArgumentException or NullReferenceException) { holds.Add(error.Message); }
            // A held job reports zero reclaimable bytes. Remove and Keep are sorted ordinally so
            // the fingerprint does not depend on capture order.
            jobs.Add(new HotCompactionJob(key, record?.SourceName ?? key, record?.Status ?? "Unknown", holds.Count == 0, status, holds.Count == 0 ? archived.Sum(x => x.Bytes) : 0, archived.OrderBy(x => x.Path, StringComparer.Ordinal).ToArray(), captured.OrderBy(x => x.Path, StringComparer.Ordinal).ToArray(), [.. holds]));
        }
        // Exceeding the 256-file limit throws for the whole review instead of holding a single
        // job.
        if (jobs.Sum(j => j.Remove.Length) > MaximumFiles) throw new LayoutException("Select fewer jobs: a cleanup supports at most 256 captured recovery files.");
        var arrayed = jobs.ToArray(); var fingerprint = ReviewHash(c, arrayed);
        // CanApply requires every job to be eligible and at least one payload to remove.
        return new(c.Profile.Name, c.Identity, c.ProfileSha, fingerprint, arrayed, arrayed.Sum(j => j.ReclaimableBytes), arrayed.All(j => j.Eligible) && arrayed.Sum(j => j.Remove.Length) > 0, Notice);
    }
    /// <summary>
    /// Covers the queue identity, profile, notice and every job's evidence, so any changed
    /// checksum, hold or status changes the fingerprint.
    /// </summary>
    private static string ReviewHash(Context c, HotCompactionJob[] jobs) => Hash(new { Schema = "RenraVik.IndividualCompactionReview/1", c.Identity, c.ProfileSha, Jobs = jobs, Notice });
    /// <summary>
    /// Re-lists each job archive during Apply and throws if a name appears that was not among the
    /// reviewed archive files.
    /// </summary>
    private static void GuardInventory(Context c, Journal journal)
    {
        foreach (var job in journal.Review.Jobs)
        {
            string archive = CompactionFiles.Child(c.StateDirectory, job.Key);
            // Only evidence labelled with the key prefix counts here; the Input/ and Output/
            // labels describe files outside the archive.
            var expected = new HashSet<string>(job.Remove.Concat(job.Keep).Where(f => f.Path.StartsWith(job.Key + "\\", StringComparison.Ordinal)).Select(f => Path.GetFileName(f.Path)), StringComparer.OrdinalIgnoreCase);
            foreach (var entry in Directory.EnumerateFileSystemEntries(archive)) if (!expected.Contains(Path.GetFileName(entry)) || Directory.Exists(entry)) throw new LayoutException("The archive gained an unrecognised file or directory after review: " + Path.GetFileName(entry) + ". It is retained; remove it from this archive only after separate investigation, then explicitly resume.");
        }
    }
    /// <summary>
    /// Applies or resumes a reviewed cleanup. Errors after the intent is saved return a Pending
    /// result instead of throwing, and calling again with the identical request resumes from the
    /// journal.
    /// </summary>
    internal static HotCompactionResult Apply(Context c, IReadOnlyList<HotJobRecord> records, HotCompactionRequest supplied, CancellationToken token, Action<string> progress)
    {
        // Round-tripping through JSON yields a separate instance, so the request that is hashed
        // cannot be changed through the caller's reference during the run.
        var request = JsonSerializer.Deserialize<HotCompactionRequest>(JsonSerializer.Serialize(supplied, Json), Json) ?? throw new LayoutException("Cleanup request is missing.");
        Keys(request.JobKeys); string path = JournalPath(c, request.RequestId);
        // The operator reference must be non-blank, at most 1000 characters and free of control
        // characters.
        if (!request.Acknowledged || string.IsNullOrWhiteSpace(request.OperatorReference) || request.OperatorReference.Length > 1000 || request.OperatorReference.Any(char.IsControl)) throw new LayoutException("Review the exact removal list, acknowledge permanent removal and enter an operator/reference before applying cleanup.");
        // A request ID already journaled with a different request hash is refused, so one ID never
        // names two different cleanups.
        string requestHash = Hash(request); var existing = File.Exists(path) ? Read(c, path) : null; if (existing is not null && existing.RequestHash != requestHash) throw new LayoutException("This cleanup request ID already belongs to different reviewed inputs. Resume its exact retained request.");
        // A finished journal is returned as it is, without touching any file.
        if (existing?.Complete == true) return Result(existing);
        var handles = new Dictionary<string, CompactionFiles.Captured>(StringComparer.Ordinal);
        // Re-verifies everything with deletion handles open, passing the existing journal so
        // payloads already deleted are accepted.
        var review = Preview(c, records, request.JobKeys, token, true, handles, existing);
        // A new run must match the fingerprint the operator reviewed, and a resume must match the
        // fingerprint committed in its journal.
        if (!review.CanApply || review.Fingerprint != (existing?.Review.Fingerprint ?? request.ReviewFingerprint)) throw new LayoutException("Cleanup review is stale or held. No further files were removed. " + string.Join(" ", review.Jobs.SelectMany(j => j.Holds)) + " Refresh the preview, or restore the exact surviving files for a pending cleanup.");
        token.ThrowIfCancellationRequested();
        var journal = existing ?? new(1, request, requestHash, review, DateTimeOffset.UtcNow, [], false, "Cleanup intent committed. Recovery copies may now be removed; interrupted work requires explicit resume.");
        // The intent is written before any deletion, so an interruption always leaves a journal
        // that holds these jobs out of other cleanups.
        if (existing is null) { Save(c, journal); progress("IntentCommitted"); }
        try
        {
            foreach (var file in journal.Review.Jobs.SelectMany(j => j.Remove))
            {
                // The archive inventory is re-checked before every deletion, not only once.
                token.ThrowIfCancellationRequested(); GuardInventory(c, journal);
                if (!journal.Removed.Contains(file.Path))
                {
                    // Deletion happens before Removed is updated. If a run stops between the two,
                    // the file is gone but unlisted, and the resume path in Preview accepts it. A
                    // payload with no handle is only recorded.
                    if (handles.TryGetValue(file.Path, out var captured)) { captured.Remove(); progress("PayloadRemoved"); }
                    journal = journal with { Removed = [.. journal.Removed, file.Path], Message = "Reviewed recovery-copy removal in progress. Originals, output and Complete identity remain." }; Save(c, journal); progress("ProgressSaved");
                }
            }
            // A final check runs before the journal is marked Complete; after that, Read requires
            // Removed to list every payload.
            GuardInventory(c, journal);
            journal = journal with { Complete = true, Message = "Recovery copies compacted. Original Input PDFs, delivered PDFs and Complete records remain. Duplicate suppression is unchanged; captured recovery copies cannot be restored with Undo." }; Save(c, journal); progress("Complete"); return Result(journal);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException or LayoutException) { return Result(journal) with { Message = "Cleanup has a committed intent and is pending explicit resume. " + error.Message + " Some listed copies may already be absent; resume verifies surviving files and protected originals/output before continuing." }; }
    }
}
