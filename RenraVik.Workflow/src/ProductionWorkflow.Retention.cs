/*
 * Grouped delivery retention: a verified backup ZIP of one completed output, a reviewed retirement
 * that removes the output's files (manifest.json stays as the identity), and a reviewed restore
 * from that exact backup. Each operation is bound to the queue's GroupedRetentionBinding and is
 * committed to a hash-sealed journal under Output/.renravik-retention before any file changes, so
 * an interrupted retirement or restore resumes with its retained request.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.Workflow;

public sealed partial class ProductionWorkflow
{
    /// <summary>
    /// The cap handed to the captured backup when it is read into memory: 1 &lt;&lt; 30 is
    /// 1,073,741,824 bytes (1 GiB), and the whole archive is held in memory at once.
    /// </summary>
    private const int MaxBackupBytes = 1 << 30;
    /// <summary>
    /// This text is stored in each review and is also hashed into its fingerprint, so any change to
    /// the wording gives a new fingerprint and makes every review taken before the change stale.
    /// </summary>
    private const string RetirementConsequence = "Permanently remove this delivery's printer PDF, ticket, costs, checks, repeat package, retained inputs and READY marker. manifest.json stays as its identity. Only the verified backup named here can restore it.";
    /// <summary>
    /// State moves through "Retiring", "Retired", "Restoring" and "Restored". Removed lists the
    /// reviewed paths already handled, so a resume can skip them. Restore stays null until a
    /// restore is committed. CommittedUtc is set once, when the retirement is committed, and
    /// UpdatedUtc changes on every save.
    /// </summary>
    private sealed record RetentionJournal(int Version, string Key, string State, GroupedRetirementRequest Retirement, GroupedRetentionReview Review, string[] Removed, GroupedRestoreRequest? Restore, DateTimeOffset CommittedUtc, DateTimeOffset UpdatedUtc, string Message);
    /// <summary>
    /// Sha256 is the Hash of the journal serialized on its own with JsonOptions; Journal recomputes
    /// it the same way when it reads the file.
    /// </summary>
    private sealed record JournalEnvelope(RetentionJournal Value, string Sha256);
    /// <summary>
    /// Stored as retention.json inside each backup. ReadBackup checks Version, Key, RecordId,
    /// ContextFingerprint and RequestFingerprint against the caller's key and binding.
    /// </summary>
    private sealed record BackupIdentity(int Version, string Key, string RecordId, string ContextFingerprint, string RequestFingerprint, string ManifestSha256);

    /// <summary>
    /// Returns null only when no journal file exists; a damaged journal throws from Journal
    /// instead.
    /// </summary>
    internal GroupedRetentionStatus? DeliveryRetention(string key) => Journal(key) is { } journal ? Status(journal) : null;
    internal GroupedRetentionReview? RetainedDeliveryReview(string key) => Journal(key)?.Review;

    /// <summary>
    /// Hands back the retained request, but only while the retirement is still Retiring for the
    /// same queue record, so a resume can pass the exact equality check in RetireDelivery.
    /// </summary>
    internal GroupedRetirementRequest RetainedRetirementRequest(string key, string recordId) =>
        Journal(key) is { State: "Retiring" } journal && journal.Review.QueueRecordId == recordId ? journal.Retirement : throw new LayoutException("No interrupted retirement is retained for this delivery.");

    /// <summary>
    /// The restore counterpart: the request is returned only while the state is Restoring and a
    /// restore request is recorded for this queue record.
    /// </summary>
    internal GroupedRestoreRequest RetainedRestoreRequest(string key, string recordId) =>
        Journal(key) is { State: "Restoring", Restore: { } restore } journal && journal.Review.QueueRecordId == recordId ? restore : throw new LayoutException("No interrupted restore is retained for this delivery.");

    /// <summary>A ZIP of every verified delivery file, manifest.json and READY, with the binding it was made under.</summary>
    internal byte[] CaptureDeliveryBackup(string key, GroupedRetentionBinding binding, CancellationToken token)
    {
        // Verified refuses while any retention state other than Restored is recorded, so a backup
        // cannot be taken from a half-retired or half-restored folder.
        var result = Verified(key, binding);
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            // Cancellation is checked before each entry, so a cancelled backup stops between files
            // and returns no bytes.
            void Entry(string name, byte[] bytes) { token.ThrowIfCancellationRequested(); using var entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open(); entry.Write(bytes); }
            // The manifest is read once, and these same bytes are stored and hashed for the
            // identity, so ManifestSha256 always describes the stored entry.
            var manifest = File.ReadAllBytes(Path.Combine(result.OutputDirectory, "manifest.json"));
            foreach (var file in result.Files)
            {
                var bytes = File.ReadAllBytes(Inside(result.OutputDirectory, file.Path));
                // Each file is hashed again against the Sha256 taken at verification, so a change
                // between Inspect and this read aborts the backup.
                if (Hash(bytes) != file.Sha256) throw new LayoutException("A delivery file changed during backup. Restore the verified output first.");
                Entry("delivery/" + file.Path, bytes);
            }
            Entry("delivery/manifest.json", manifest);
            Entry("delivery/READY", File.ReadAllBytes(Path.Combine(result.OutputDirectory, "READY")));
            // The identity goes in last, after READY and the manifest. Neither of those two files
            // is hash-checked here; they are stored as found.
            Entry("retention.json", JsonSerializer.SerializeToUtf8Bytes(new BackupIdentity(1, key, binding.RecordId, binding.ContextFingerprint, result.RequestFingerprint, Hash(manifest)), JsonOptions));
        }
        // ToArray runs only after the archive is disposed, because ZipArchive writes its central
        // directory on dispose. leaveOpen keeps the stream usable for this call.
        return stream.ToArray();
    }

    internal GroupedRetentionReview PreviewDeliveryRetirement(string key, GroupedRetentionBinding binding, string backupPath, CancellationToken token)
    {
        var result = Verified(key, binding);
        using var files = new CompactionFiles();
        var directory = result.OutputDirectory;
        // The manifest is captured as evidence but is never in the removal list; its hash binds
        // the review and the backup check.
        var manifest = files.Capture(Path.Combine(directory, "manifest.json"), "manifest.json", false, token).Evidence;
        // READY comes first, then each verified file. READY has no recorded hash in result.Files,
        // so its current evidence is taken as found; every other file must still match its
        // verified hash.
        var remove = new[] { "READY" }.Concat(result.Files.Select(f => f.Path)).Select(path =>
        {
            var evidence = files.Capture(Inside(directory, path), path, false, token).Evidence;
            if (path != "READY" && evidence.Sha256 != result.Files.Single(f => f.Path == path).Sha256) throw new LayoutException("A delivery file changed during review: " + path);
            return evidence;
        }).ToArray();
        // Nothing unreviewed may sit beside the files being removed.
        var known = remove.Select(f => f.Path).Append("manifest.json").ToHashSet(StringComparer.Ordinal);
        // Relative paths are turned to forward slashes to match the ordinal set, so "sub\a.pdf" on
        // Windows matches "sub/a.pdf". Any other file, even in a subfolder, aborts the review.
        foreach (var path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            if (!known.Contains(Path.GetRelativePath(directory, path).Replace('\\', '/'))) throw new LayoutException("Unrecognised file in the delivery folder: " + Path.GetRelativePath(directory, path) + ". It will not be removed.");
        var (backup, entries) = ReadBackup(files, key, binding, backupPath, token);
        // The backup must hold the manifest and every file to be removed, READY included, with
        // equal hashes. A missing entry fails in the same way as a changed one.
        if (entries.GetValueOrDefault("delivery/manifest.json") is not { } saved || Hash(saved) != manifest.Sha256 || remove.Any(f => entries.GetValueOrDefault("delivery/" + f.Path) is not { } bytes || Hash(bytes) != f.Sha256))
            throw new LayoutException("The backup does not hold this exact delivery. Save a new backup and review again.");
        var identity = CompactionFiles.LeaseIdentity(files.Pin(directory));
        // The payload is the total of the evidence sizes of every file to be removed, READY
        // included.
        var payload = remove.Sum(f => f.Bytes);
        // The fingerprint covers the binding, directory, pinned identity, backup evidence, the
        // removal evidence, the payload and the consequence text. The review time at 151 is not
        // hashed, so only a change in these values makes an earlier review stale.
        var fingerprint = Hash(JsonSerializer.SerializeToUtf8Bytes(new { Schema = "RenraVik.GroupedRetirement/1", key, binding.RecordId, binding.ContextFingerprint, binding.RecordSha256, directory, ManifestSha256 = manifest.Sha256, identity, backup, remove, manifest, payload, RetirementConsequence }, JsonOptions));
        return new GroupedRetentionReview(key, binding.RecordId, binding.ContextFingerprint, binding.RecordSha256, directory, manifest.Sha256, identity, backup, remove, [manifest], payload, DateTimeOffset.UtcNow, RetirementConsequence, fingerprint);
    }

    internal GroupedRetentionStatus RetireDelivery(string key, GroupedRetentionBinding binding, GroupedRetirementRequest request, CancellationToken token, Action<string> progress)
    {
        // ValidReference requires a request id and operator reference of 1 to 1000 characters with
        // no control characters, and the record id must be the binding's.
        if (request is null || request.RecordId != binding.RecordId || string.IsNullOrWhiteSpace(request.BackupPath) || string.IsNullOrWhiteSpace(request.ReviewFingerprint) || !ValidReference(request.RequestId) || !ValidReference(request.OperatorReference) || !request.Acknowledged)
            throw new LayoutException("Review the exact removal list, acknowledge permanent removal and enter a request id and operator reference before retiring.");
        var journal = Journal(key);
        // Repeating a finished retirement with the same request id just reports it.
        if (journal is { State: "Retired" } && journal.Retirement.RequestId == request.RequestId) return Status(journal);
        // A null or Restored journal starts a fresh review, so a restored delivery can be retired
        // again, and its journal is overwritten. Any other state must be the same Retiring request
        // for the same record and context.
        if (journal is { State: not "Restored" })
        {
            // Only the retained request may resume an interrupted retirement.
            if (journal.State != "Retiring" || !Same(journal.Retirement, request) || journal.Review.ContextFingerprint != binding.ContextFingerprint || journal.Review.QueueRecordId != binding.RecordId)
                throw new LayoutException("A different retention operation is recorded for this delivery. Resume or finish it first.");
        }
        else
        {
            var review = PreviewDeliveryRetirement(key, binding, request.BackupPath!, token);
            // The fresh review is compared with the one the operator approved; any change to the
            // files, backup or binding since then changes the fingerprint.
            if (review.Fingerprint != request.ReviewFingerprint) throw new LayoutException("The retirement review is stale. Review again; nothing was removed.");
            var now = DateTimeOffset.UtcNow;
            journal = new RetentionJournal(1, key, "Retiring", request, review, [], null, now, now, "Retirement committed; removal in progress.");
            // The intent is saved before any file is touched, so an interruption after this point
            // leaves a Retiring journal that only this exact request can resume.
            Save(journal);
            Notify(progress, "IntentCommitted");
        }
        using (var files = new CompactionFiles())
            foreach (var file in journal.Review.Remove.Where(f => !journal.Removed.Contains(f.Path)).ToArray())
            {
                token.ThrowIfCancellationRequested();
                var path = Inside(journal.Review.OutputDirectory, file.Path);
                // A file already gone was removed before an interruption; a present one must still
                // be the reviewed file.
                if (File.Exists(path))
                {
                    var captured = files.Capture(path, file.Path, true, token);
                    if (captured.Evidence.Sha256 != file.Sha256) throw new LayoutException("A reviewed file changed before removal: " + file.Path + ". It was kept.");
                    captured.Remove();
                    Notify(progress, "PayloadRemoved");
                }
                // The journal is saved after each file. If a crash falls between a removal and
                // this save, the file is missing on resume, so it is only recorded.
                journal = journal with { Removed = [.. journal.Removed, file.Path], UpdatedUtc = DateTimeOffset.UtcNow };
                Save(journal);
            }
        // Removed now lists every reviewed path; Status reports their total as removed bytes.
        journal = journal with { State = "Retired", UpdatedUtc = DateTimeOffset.UtcNow, Message = "Delivery retired. manifest.json and the verified backup identify the removed files; restore that backup to recover them." };
        Save(journal);
        Notify(progress, "Complete");
        return Status(journal);
    }

    internal GroupedRestoreReview PreviewDeliveryRestore(string key, GroupedRetentionBinding binding, string backupPath, CancellationToken token)
    {
        var journal = Journal(key);
        // Retiring and Restored journals are refused here, so RestoreDelivery cannot commit a
        // restore over an unfinished retirement.
        if (journal is not { State: "Retired" or "Restoring" }) throw new LayoutException("Only a retired delivery can be restored.");
        if (journal.Review.QueueRecordId != binding.RecordId || journal.Review.ContextFingerprint != binding.ContextFingerprint) throw new LayoutException("The queue record or its retained input changed since retirement. Restore them first.");
        using var files = new CompactionFiles();
        var (backup, _) = ReadBackup(files, key, binding, backupPath, token);
        // Only the backup whose evidence hash was recorded in the retirement review is accepted,
        // even if another backup passes the identity check.
        if (backup.Sha256 != journal.Review.Backup.Sha256) throw new LayoutException("This is not the verified backup recorded when the delivery was retired.");
        // The bytes to restore cover every reviewed file, whatever is present on disk now.
        var restoreBytes = journal.Review.Remove.Sum(f => f.Bytes);
        var full = Path.GetFullPath(backupPath);
        // The full backup path and the current state are hashed, so the same backup at another
        // path, or a review taken before the state moved to Restoring, yields a different
        // fingerprint.
        var fingerprint = Hash(JsonSerializer.SerializeToUtf8Bytes(new { Schema = "RenraVik.GroupedRestore/1", key, binding.RecordId, binding.ContextFingerprint, full, backup.Sha256, journal.Retirement.RequestId, journal.Review.Fingerprint, journal.State, restoreBytes }, JsonOptions));
        return new GroupedRestoreReview(key, binding.RecordId, binding.ContextFingerprint, full, backup.Sha256, backup, journal.Retirement.RequestId!, journal.Review.Fingerprint, journal.State, restoreBytes, fingerprint);
    }

    internal GroupedRetentionStatus RestoreDelivery(string key, GroupedRetentionBinding binding, GroupedRestoreRequest request, CancellationToken token, Action<string> progress)
    {
        if (request is null || request.RecordId != binding.RecordId || string.IsNullOrWhiteSpace(request.BackupPath) || !ValidReference(request.RequestId) || !ValidReference(request.OperatorReference) || !request.Acknowledged)
            throw new LayoutException("Review the restore, acknowledge exact restoration and enter a request id and operator reference.");
        var journal = Journal(key) ?? throw new LayoutException("Only a retired delivery can be restored.");
        // A repeat of a finished restore with the same request id just reports it.
        if (journal is { State: "Restored" } && journal.Restore?.RequestId == request.RequestId) return Status(journal);
        if (journal.State == "Restoring")
        {
            // A resume must match the recorded request in every serialized field; its review
            // fingerprint is not checked again.
            if (!Same(journal.Restore, request)) throw new LayoutException("A different restore is recorded for this delivery. Resume it first.");
        }
        else
        {
            var review = PreviewDeliveryRestore(key, binding, request.BackupPath, token);
            if (review.Fingerprint != request.ReviewFingerprint) throw new LayoutException("The restore review is stale. Review again; nothing was restored.");
            // Retirement, Review and Removed are kept, so Status and later checks still refer to
            // the retirement.
            journal = journal with { State = "Restoring", Restore = request, UpdatedUtc = DateTimeOffset.UtcNow, Message = "Restore committed; files are being restored from the verified backup." };
            Save(journal);
            Notify(progress, "IntentCommitted");
        }
        using (var files = new CompactionFiles())
        {
            // The backup is read and checked again after commit and on every resume, because the
            // file at that path could have been replaced.
            var (backup, entries) = ReadBackup(files, key, binding, request.BackupPath, token);
            if (backup.Sha256 != journal.Review.Backup.Sha256) throw new LayoutException("This is not the verified backup recorded when the delivery was retired.");
            // READY is written last, so the delivery is sealed only once every file is back.
            foreach (var file in journal.Review.Remove.OrderBy(f => f.Path == "READY"))
            {
                token.ThrowIfCancellationRequested();
                var path = Inside(journal.Review.OutputDirectory, file.Path);
                // A file already holding the reviewed bytes is skipped, so a resume repeats no
                // work.
                if (File.Exists(path) && Hash(File.ReadAllBytes(path)) == file.Sha256) continue;
                if (File.Exists(path)) throw new LayoutException("A different file now occupies " + file.Path + ". It was kept; move it away and resume.");
                var bytes = entries.GetValueOrDefault("delivery/" + file.Path);
                if (bytes is null || Hash(bytes) != file.Sha256) throw new LayoutException("The backup does not hold " + file.Path + " exactly.");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing to a side file and then moving it means a crash leaves the target either
                // absent or complete. A leftover .restoring file is overwritten. Move does not
                // overwrite, and the target was checked to be absent at 240.
                File.WriteAllBytes(path + ".restoring", bytes);
                File.Move(path + ".restoring", path);
                Notify(progress, "PayloadRestored");
            }
        }
        // If verification fails the journal stays Restoring, so the same request can resume after
        // the cause is cleared.
        if (Inspect(key) is not { } restored || restored.RequestFingerprint != binding.RequestFingerprint) throw new LayoutException("The restored delivery failed verification.");
        // Removed is kept as a record; Status reports zero removed bytes once the state is
        // Restored.
        journal = journal with { State = "Restored", UpdatedUtc = DateTimeOffset.UtcNow, Message = "Delivery restored from its verified backup; every file matches the manifest." };
        Save(journal);
        Notify(progress, "Complete");
        return Status(journal);
    }

    /// <summary>The verified output of a completed delivery that no pending retention holds.</summary>
    private WorkflowResult Verified(string key, GroupedRetentionBinding binding)
    {
        // A Restored journal counts as no pending work, so a restored delivery can be backed up
        // and reviewed again.
        if (Journal(key) is { State: not "Restored" }) throw new LayoutException("This delivery has retention work recorded. Resume or restore it first.");
        var result = Inspect(key) ?? throw new LayoutException("The completed delivery is missing. Restore it before storage maintenance.");
        if (result.RequestFingerprint != binding.RequestFingerprint) throw new LayoutException("The delivery does not match its queue record's request.");
        return result;
    }

    /// <summary>Reads a backup kept outside the queue folders and checks it was made for this delivery and binding.</summary>
    private (CompactionFileEvidence Evidence, Dictionary<string, byte[]> Entries) ReadBackup(CompactionFiles files, string key, GroupedRetentionBinding binding, string backupPath, CancellationToken token)
    {
        // The path is normalised before comparison; each folder is compared with a trailing
        // separator, so a backup in "Input2" is not mistaken for one in "Input".
        var full = Path.GetFullPath(backupPath);
        foreach (var folder in new[] { root, binding.Input, binding.Attention })
        {
            var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            if (full.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new LayoutException("Keep the delivery backup outside the queue's Input, Output and Attention folders.");
        }
        var captured = files.Capture(full, "backup.zip", false, token);
        var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        try
        {
            // The archive is read whole, within MaxBackupBytes; every entry is then copied fully
            // into memory.
            using var zip = new ZipArchive(new MemoryStream(captured.Bytes(MaxBackupBytes)), ZipArchiveMode.Read);
            foreach (var entry in zip.Entries)
            {
                token.ThrowIfCancellationRequested();
                using var stream = entry.Open(); using var copy = new MemoryStream(); stream.CopyTo(copy);
                // Entry names are compared ordinally, so two entries with the same name make the
                // backup unreadable rather than letting one silently replace the other.
                if (!entries.TryAdd(entry.FullName, copy.ToArray())) throw new InvalidDataException("Repeated backup entry.");
            }
        }
        catch (InvalidDataException exception) { throw new LayoutException("The backup is not a readable delivery backup: " + exception.Message); }
        var identity = entries.GetValueOrDefault("retention.json") is { } json ? JsonSerializer.Deserialize<BackupIdentity>(json, JsonOptions) : null;
        // A missing or unreadable retention.json fails in the same way as a backup made for
        // another key, record, context or request.
        if (identity is null || identity.Version != 1 || identity.Key != key || identity.RecordId != binding.RecordId || identity.ContextFingerprint != binding.ContextFingerprint || identity.RequestFingerprint != binding.RequestFingerprint)
            throw new LayoutException("This backup belongs to another delivery or queue context.");
        return (captured.Evidence, entries);
    }

    /// <summary>
    /// The journal is named after the last segment of the delivery's destination and is kept under
    /// root in .renravik-retention.
    /// </summary>
    private string JournalPath(string key) => Path.Combine(root, ".renravik-retention", Path.GetFileName(Destination(key)) + ".json");

    private RetentionJournal? Journal(string key)
    {
        var path = JournalPath(key);
        if (!File.Exists(path)) return null;
        // The read is capped at MaxManifestBytes before deserialising.
        var envelope = JsonSerializer.Deserialize<JournalEnvelope>(ReadLimited(path, MaxManifestBytes), JsonOptions);
        // The hash is recomputed from the deserialised journal with the same options Save uses.
        // The key check stops a journal for another delivery from being used for this one.
        if (envelope?.Value is not { } journal || journal.Version != 1 || journal.Key != key || envelope.Sha256 != Hash(JsonSerializer.SerializeToUtf8Bytes(journal, JsonOptions)))
            throw new WorkflowException("retention-integrity", "The retention journal is damaged. Preserve it and the backup; nothing was changed.");
        return journal;
    }

    private void Save(RetentionJournal journal)
    {
        var path = JournalPath(journal.Key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The envelope is written beside the journal and then moved over it, so a crash leaves the
        // previous journal whole.
        File.WriteAllBytes(path + ".writing", JsonSerializer.SerializeToUtf8Bytes(new JournalEnvelope(journal, Hash(JsonSerializer.SerializeToUtf8Bytes(journal, JsonOptions))), JsonOptions));
        File.Move(path + ".writing", path, true);
    }

    /// <summary>
    /// Restore fields win once a restore is recorded. Removed bytes total only the reviewed files
    /// listed in Removed; for example, READY at 10 bytes removed and a.pdf at 1,000 bytes still
    /// present gives 10.
    /// </summary>
    private static GroupedRetentionStatus Status(RetentionJournal j) => new(j.Key, j.State, j.Restore?.RequestId ?? j.Retirement.RequestId!,
        j.Restore?.ReviewFingerprint ?? j.Retirement.ReviewFingerprint!, j.Restore?.BackupPath ?? j.Retirement.BackupPath!, j.Review.PayloadBytes,
        j.State == "Restored" ? 0 : j.Review.Remove.Where(f => j.Removed.Contains(f.Path)).Sum(f => f.Bytes), j.CommittedUtc, j.UpdatedUtc,
        j.Restore?.OperatorReference ?? j.Retirement.OperatorReference!, j.Message);

    /// <summary>
    /// Equality means every serialized field matches, including the operator reference and the
    /// acknowledgement.
    /// </summary>
    private static bool Same<T>(T a, T b) => JsonSerializer.Serialize(a, JsonOptions) == JsonSerializer.Serialize(b, JsonOptions);
    /// <summary>
    /// For example "RQ-17" passes, while a value with a tab or a line break fails char.IsControl.
    /// </summary>
    private static bool ValidReference(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 1000 && !value.Any(char.IsControl);
    /// <summary>Progress listeners never affect retention.</summary>
    private static void Notify(Action<string>? progress, string phase) { try { progress?.Invoke(phase); } catch (Exception) { } }
}
