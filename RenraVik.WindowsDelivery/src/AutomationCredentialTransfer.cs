/*
 * Keeps the current Windows user's automation credentials, lets the user list them, exports chosen
 * ones as a passphrase-encrypted backup, and imports such a backup without replacing anything.
 * Every operation works under the store's file lock and reads the credential index first. A
 * restore runs in two steps. PreviewRestore opens the backup and computes a review fingerprint.
 * Restore must then get that same fingerprint and an acknowledgement. It re-runs the review under
 * the lock, stages and verifies the new records, and finally publishes a new index with a receipt
 * that makes the same restore repeatable.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using RenraVik.Core;
namespace RenraVik.WindowsDelivery;
public sealed class AutomationCredentialTransfer
{
    AutomationCredentialStore store;
    /// <summary>
    /// Raised with the phase names "RecordStaged", "BeforePublish" and "Published" during Restore;
    /// each handler's exceptions are swallowed by Progress.
    /// </summary>
    public event Action<string>? RestoreProgress;
    public AutomationCredentialTransfer(AutomationCredentialStore store) { this.store = store; }
    /// <summary>
    /// MaximumPlain is 8,388,608 bytes; the backup limit sits 128 bytes higher, at 8,388,736.
    /// </summary>
    const int MaximumPlain = 8 * 1024 * 1024, MaximumBackup = MaximumPlain + 128;
    static JsonSerializerOptions Json => AutomationCredentialStore.TransferJson;
    /// <summary>
    /// Digests cover the JSON produced with the transfer options, so property names and their order
    /// are part of every fingerprint built here.
    /// </summary>
    static string Hash<T>(T value) => AutomationCredentialStore.Hash(JsonSerializer.SerializeToUtf8Bytes(value, Json));
    /// <summary>
    /// Rejects null, fewer than 20 or more than 1,024 UTF-16 characters, and passphrases that are
    /// entirely whitespace.
    /// </summary>
    static void Passphrase(string? secret) { if (secret is null || secret.Length < 20 || secret.Length > 1024 || string.IsNullOrWhiteSpace(secret)) throw new LayoutException("Use a separate recovery passphrase of 20–1,024 characters, preferably several unrelated words. Store it separately from the backup."); }
    /// <summary>
    /// Returns a sorted copy, so ["b","a"] becomes ["a","b"]; duplicates and any invalid ID reject
    /// the whole selection.
    /// </summary>
    static string[] Ids(string[]? ids) { if (ids is null || ids.Length is < 1 or > 1000 || ids.Any(id => !AutomationCredentialStore.ValidId(id)) || ids.Distinct().Count() != ids.Length) throw new LayoutException("Select 1–1,000 distinct automation credential IDs."); return ids.Order(StringComparer.Ordinal).ToArray(); }
    /// <summary>
    /// Calls each handler on its own so a throwing subscriber cannot stop the others or abort a
    /// restore.
    /// </summary>
    void Progress(string phase) { foreach (var item in RestoreProgress?.GetInvocationList() ?? Array.Empty<Delegate>()) try { ((Action<string>)item)(phase); } catch (Exception) { } }
    /// <summary>
    /// Merges top-level record files with index entries; restored records live in batch subfolders
    /// and are found only through the index.
    /// </summary>
    static string[] StoredIds(CredentialFiles files, CredentialIndex index)
    {
        string[] direct = [.. Directory.EnumerateFiles(files.Root, "*.bin", SearchOption.TopDirectoryOnly).Select(Path.GetFileNameWithoutExtension).Where(x => x != "restore-index")];
        // A single bad file name fails the whole inventory instead of being skipped.
        if (direct.Length > 10000 || direct.Any(x => !AutomationCredentialStore.ValidId(x))) throw new LayoutException("The account store has unsupported file names or too many credentials. Preserve it for investigation; do not export an ambiguous inventory.");
        return [.. direct.Select(x => x).Concat(index.Records.Keys).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];
    }
    public AutomationCredentialSummary[] List()
    {
        // A store that does not exist yet lists as empty.
        if (!CredentialFiles.Exists(store.Folder)) return [];
        using CredentialFiles files = new(store.Folder, false); using var _ = files.Lock();
        var index = AutomationCredentialStore.ReadIndex(files); var result = new List<AutomationCredentialSummary>();
        // A record that is unreadable or fails to decode becomes an "Unavailable" row instead of
        // failing the list; other exception types still propagate. Only whether a user password is
        // set is reported, never the password itself.
        foreach (string id in StoredIds(files, index)) try { var record = AutomationCredentialStore.Decode(AutomationCredentialStore.ReadEncrypted(files, index, id, false), id); result.Add(new(id, record.Recipient, record.Purpose, record.CreatedUtc, record.Security.UserPassword.Length > 0, record.Security.Aes256 ? "AES-256" : "AES-128", "Available", "Passwords are excluded from this list.")); } catch (Exception exception) when (exception is LayoutException or IOException or UnauthorizedAccessException) { result.Add(new(id, "", "", default, false, "Unknown", "Unavailable", "This record is damaged or cannot be read by this Windows account. It will not be exported.")); }
        return result.ToArray();
    }
    public byte[] CreateBackup(string[] ids, string passphrase, CancellationToken cancellation = default)
    {
        // Inputs are checked before the store is touched; the sorted IDs make backup records
        // appear in ordinal ID order.
        Passphrase(passphrase); var selected = Ids(ids); CredentialIndex index; AutomationCredential[] records;
        // Any one record that cannot be read or decoded aborts the whole backup; the lock is
        // released before serialisation and encryption.
        using (CredentialFiles files = new(store.Folder, false)) using (files.Lock()) { index = AutomationCredentialStore.ReadIndex(files); records = selected.Select(id => { cancellation.ThrowIfCancellationRequested(); return AutomationCredentialStore.Decode(AutomationCredentialStore.ReadEncrypted(files, index, id, true), id); }).ToArray(); }
        // Each backup gets a fresh ID and time, so two backups of the same records differ in bytes
        // and hash.
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(new Payload("RenraVik.AutomationCredentials", 1, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, records), Json);
        // The plaintext is zeroed in every case, including when the size check or cancellation
        // throws.
        try { if (plain.Length > MaximumPlain) throw new LayoutException("This selected automation backup exceeds 8 MiB. Select fewer credentials."); cancellation.ThrowIfCancellationRequested(); return SecretBackup.Encrypt(plain, passphrase); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    static Payload Open(byte[] backup, string passphrase)
    {
        // The encrypted size is bounded before any decryption work is done.
        Passphrase(passphrase); if (backup is null || backup.Length > MaximumBackup) throw new LayoutException("The automation backup exceeds its 8 MiB content limit.");
        byte[] plain = SecretBackup.Decrypt(backup, passphrase);
        // Reusing Ids enforces 1–1,000 distinct valid record IDs inside the backup, and every
        // record is validated before the payload is returned.
        try { if (plain.Length > MaximumPlain) throw new LayoutException("The automation backup exceeds 8 MiB."); var payload = JsonSerializer.Deserialize<Payload>(plain, Json); if (payload is null || payload.Kind != "RenraVik.AutomationCredentials" || payload.Version != 1 || !AutomationCredentialStore.ValidId(payload.BackupId) || payload.CreatedUtc == default || payload.Records is null) throw new LayoutException("This is not a supported automation credential backup. The manual delivery vault is a separate store and is not imported here."); Ids(payload.Records.Select(x => x?.Id!).ToArray()); foreach (var record in payload.Records) AutomationCredentialStore.ValidateTransferred(record); return payload; }
        catch (JsonException) { throw new LayoutException("This is not a valid typed automation credential backup. Manual vault data and unknown formats are not imported."); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    /// <summary>
    /// The destination ID hashes the full folder path, the machine name and the account SID;
    /// uppercasing makes differences in letter case irrelevant. A review made on another account or
    /// folder therefore cannot match.
    /// </summary>
    string Destination() { using var identity = WindowsIdentity.GetCurrent(); const string Domain = "RenraVik.AutomationDestination/1"; string folder = Path.GetFullPath(store.Folder).ToUpperInvariant(); string machine = Environment.MachineName.ToUpperInvariant(); string account = identity.User?.Value ?? throw new LayoutException("Windows account identity is unavailable."); return Hash(new { Kind = Domain, Folder = folder, Machine = machine, Account = account }); }
    (AutomationRestoreReview Review, AutomationCredential[] New) Review(CredentialFiles files, CredentialIndex index, Payload payload, string backupSha)
    {
        var items = new List<AutomationRestoreItem>(); var add = new List<AutomationCredential>(); var findings = new List<object>();
        foreach (var record in payload.Records.OrderBy(x => x.Id, StringComparer.Ordinal))
        {
            // Records start as "Add"; the digest "missing" marks an ID with no stored data.
            string action = "Add", guidance = "Re-encrypt for this Windows account with the exact same ID.", digest = "missing";
            // An ID counts as existing if the index or a top-level file has it. Decoded equality
            // decides between an identical record and a conflict. An unreadable existing record
            // becomes "Unavailable" instead of being overwritten.
            if (index.Records.ContainsKey(record.Id) || CredentialFiles.Exists(Path.Combine(files.Root, record.Id + ".bin"))) try { var existing = AutomationCredentialStore.ReadEncrypted(files, index, record.Id, true); digest = AutomationCredentialStore.Hash(existing); if (AutomationCredentialStore.Decode(existing, record.Id) == record) { action = "Already present"; guidance = "Exact record already exists; no rewrite."; } else { action = "Conflict"; guidance = "The same ID has different data. Nothing in this backup can be imported until that conflict is resolved without overwriting either record."; } } catch (Exception exception) when (exception is LayoutException or IOException or UnauthorizedAccessException) { action = "Unavailable"; digest = "unavailable"; guidance = "This existing ID cannot be verified. It will not be replaced or silently skipped."; }
            if (action == "Add") add.Add(record);
            items.Add(new(record.Id, record.Recipient, record.Purpose, record.CreatedUtc, action, guidance));
            findings.Add(new { record.Id, State = digest, Action = action });
        }
        // The fingerprint binds the backup hash, the destination, the whole current index and each
        // stored record's digest, so any change to stored bytes after preview changes it.
        string destination = Destination(); string review = Hash(new { Schema = "RenraVik.AutomationRestoreReview/1", Backup = backupSha, Destination = destination, ExistingIndex = Hash(index), Bindings = findings });
        // One conflict or unavailable record blocks the entire backup; only the "Add" records are
        // returned for writing.
        return (new AutomationRestoreReview(backupSha, destination, review, items.ToArray(), items.All(x => x.Action is "Add" or "Already present")), add.ToArray());
    }
    public AutomationRestoreReview PreviewRestore(byte[] backup, string passphrase)
    {
        // The backup is copied so the bytes that are decrypted and hashed cannot change
        // underneath; the SHA-256 identifies this exact backup.
        byte[] data = backup?.ToArray() ?? []; var payload = Open(data, passphrase); string sha = AutomationCredentialStore.Hash(data);
        using var files = new CredentialFiles(store.Folder, true); using var _ = files.Lock(); var index = AutomationCredentialStore.ReadIndex(files); return Review(files, index, payload, sha).Review;
    }
    public AutomationRestoreResult Restore(byte[] backup, string passphrase, string reviewFingerprint, bool acknowledged, CancellationToken cancellation = default)
    {
        // Acknowledgement is checked before any decryption or file access.
        if (!acknowledged) throw new LayoutException("Review the exact IDs and destination, then acknowledge restoring these credentials for this Windows account.");
        byte[] data = backup?.ToArray() ?? []; var payload = Open(data, passphrase); string sha = AutomationCredentialStore.Hash(data);
        cancellation.ThrowIfCancellationRequested();
        using CredentialFiles files = new(store.Folder, true); using FileStream outer = files.Lock(); var index = AutomationCredentialStore.ReadIndex(files);
        // A matching receipt means this exact restore has already completed; SingleOrDefault
        // throws if more than one receipt matches.
        var receipt = index.Receipts.SingleOrDefault(x => x.BackupSha256 == sha && x.ReviewFingerprint == reviewFingerprint && x.DestinationId == Destination());
        // A retry succeeds only if every backed-up record still decodes to the same data, and then
        // returns the earlier receipt unchanged.
        if (receipt is not null) { foreach (var record in payload.Records) { cancellation.ThrowIfCancellationRequested(); if (AutomationCredentialStore.Decode(AutomationCredentialStore.ReadEncrypted(files, index, record.Id, true), record.Id) != record) throw new LayoutException("A previously restored credential now differs from this backup. Preserve both records; the completed receipt does not authorise replacing changed data."); } return receipt; }
        // The review is recomputed under the write lock, so the comparison below reflects the
        // store as it is now.
        var current = Review(files, index, payload, sha);
        if (!current.Review.CanRestore) throw new LayoutException("This backup has conflicting or unavailable IDs. No credentials were imported or replaced; inspect the review findings.");
        if (current.Review.Fingerprint != reviewFingerprint) throw new LayoutException("The backup, target account or existing credential records changed after review. Nothing was imported; preview again.");
        // Limits are 10,000 indexed records and 1,000 receipts; this receipt would be the 1,000th
        // at most.
        if (index.Records.Count + current.New.Length > 10000 || index.Receipts.Length >= 1000) throw new LayoutException("This account's restore history exceeds the supported bound. No imported batch was published; preserve existing history.");
        // With 5 records of which 3 are new, the counts are 3 added and 2 already present; all
        // backup IDs are listed in order.
        var result = new AutomationRestoreResult(sha, reviewFingerprint, current.New.Length, payload.Records.Length - current.New.Length, payload.Records.Select(x => x.Id).Order(StringComparer.Ordinal).ToArray(), DateTimeOffset.UtcNow) { DestinationId = current.Review.DestinationId };
        // The new index starts as a copy of the existing entries, so earlier records keep their
        // locations.
        string batch = Guid.NewGuid().ToString("N"); var records = new Dictionary<string, CredentialLocation>(index.Records, StringComparer.Ordinal); var encoded = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Encode everything before writing any record or the final directory.
        foreach (var record in current.New) { cancellation.ThrowIfCancellationRequested(); byte[] bytes = AutomationCredentialStore.Encode(record); encoded.Add(record.Id, bytes); records.Add(record.Id, new(batch, AutomationCredentialStore.Hash(bytes))); }
        // The receipt is added to the new index, which lets a repeated call take the receipt path
        // above.
        var next = new CredentialIndex(1, records, [.. index.Receipts, result]); byte[] nextIndex = AutomationCredentialStore.EncodeIndex(next);
        cancellation.ThrowIfCancellationRequested();
        // When every record is already present, nothing is staged, but the index is still
        // published to record the receipt.
        if (encoded.Count > 0)
        {
            string staging = Path.Combine(files.Root, "restored", batch); files.CreateDirectory(staging);
            // Each staged file is created new, read back and checked against both its hash and the
            // decoded record before the next is written.
            foreach (var pair in encoded) { cancellation.ThrowIfCancellationRequested(); string path = Path.Combine(staging, pair.Key + ".bin"); files.WriteNew(path, pair.Value); byte[] read = files.Read(path, 65536, true); if (AutomationCredentialStore.Hash(read) != records[pair.Key].Sha256 || AutomationCredentialStore.Decode(read, pair.Key) != current.New.Single(x => x.Id == pair.Key)) throw new LayoutException("A staged credential failed verification. No imported batch was published."); Progress("RecordStaged"); }
        }
        Progress("BeforePublish");
        // The index is the last durable switch.
        cancellation.ThrowIfCancellationRequested();
        // Until this publish, staged files are not listed in the index and StoredIds never
        // enumerates subfolders, so a failure earlier leaves the store as it was.
        files.Publish(Path.Combine(files.Root, "restore-index.bin"), nextIndex);
        Progress("Published");
        return result;
    }
    /// <summary>
    /// The typed backup content; Open accepts only kind "RenraVik.AutomationCredentials" at
    /// version 1.
    /// </summary>
    private sealed record Payload(string Kind, int Version, string BackupId, DateTimeOffset CreatedUtc, AutomationCredential[] Records);
}
