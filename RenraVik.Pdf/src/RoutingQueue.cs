/*
 * Routes PDFs that settle in a dedicated Input folder through a captured, rule-matched routing
 * profile. Every state change is written to a checksummed catalog under Input before the next step
 * runs. The constructor takes an exclusive lock file, then either reloads and validates the
 * existing history or registers a new router, which it allows only over empty storage. Each scan
 * runs under a single-entry gate: it re-verifies completed outputs once, resumes interrupted jobs,
 * then captures stable new PDFs into job folders, prepares a staged file and publishes it to a
 * reserved output path. Failures become Held states with an Attention report, and retry or
 * reviewed re-evaluation can move a held job back into the pipeline.
 */
namespace RenraVik.Pdf;

using System.Collections.Concurrent;
using System.Text.Json;
using RenraVik.Core;

/// <summary>Transactional, explicitly confirmed automated Input router.</summary>
public sealed class RoutingQueue : IDisposable, IAsyncDisposable {
    /// <summary>
    /// The catalog size cap (16 MiB) applies both when reading and before writing. The job cap
    /// counts every retained submission identity, including completed ones.
    /// </summary>
    private const int CatalogLimit = 16 * 1024 * 1024, MaximumJobs = 2000;
    /// <summary>
    /// Owns every pin and file operation for this queue's lifetime. It is disposed only when
    /// construction fails or on disposal.
    /// </summary>
    private readonly RoutingFiles files = new();
    /// <summary>
    /// An open handle on the Input lock file. Holding it for the queue's lifetime is what keeps a
    /// second owner from routing the same Input.
    /// </summary>
    private readonly FileStream lease;
    /// <summary>
    /// A private round-tripped copy of the caller's profile. Its Fingerprint keys the configuration
    /// that new captures are stamped with.
    /// </summary>
    private readonly CapturedRoutingProfile current;
    private readonly RoutingDefinition definition;
    /// <summary>
    /// state is the hidden history folder inside Input. outputRoot is the router's own subfolder of
    /// Output, named by RouterId.
    /// </summary>
    private readonly string state, outputRoot;
    private readonly IQueueDelivery? delivery;
    /// <summary>
    /// A single permit, so scans, retries and re-evaluations never interleave catalog writes.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// In-memory mirror of the catalog's records, keyed by job id. It is only changed through Save,
    /// which rolls the entry back if persisting fails.
    /// </summary>
    private readonly ConcurrentDictionary<string, Stored> records = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a configuration fingerprint to its revision and the hash of its retained file. Load
    /// checks that hash.
    /// </summary>
    private readonly Dictionary<string, Configuration> configurations = new(StringComparer.Ordinal);
    /// <summary>
    /// The last observed length and write time of each Input PDF, plus when that observation began.
    /// Scan uses these to tell whether a file has stopped changing.
    /// </summary>
    private readonly Dictionary<string, (long Length, DateTime Observed, DateTime FirstSeen)> arrivals = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards stop, loop and disposal against concurrent Start, Stop and Dispose calls.
    /// </summary>
    private readonly object lifetime = new();
    private CancellationTokenSource? stop;
    private Task? loop;
    private Task? disposal;
    /// <summary>
    /// reconciled makes the verification of completed outputs run only on the first scan of this
    /// instance.
    /// </summary>
    private bool disposed, reconciled;
    private string status = "Ready";

    /// <summary>
    /// Returns a clone, so callers cannot alter the definition the queue validated.
    /// </summary>
    public RoutingDefinition Definition => RoutingProfiles.Clone(definition);
    public string Status => status;
    /// <summary>
    /// Reports running only while the loop task is unfinished and no stop has been requested.
    /// </summary>
    public bool IsRunning { get { lock (lifetime) return loop is { IsCompleted: false } && stop?.IsCancellationRequested != true; } }
    public event Action? Changed;
    public event Action<string>? Progress;

    /// <summary>
    /// Clones every record and orders them newest first by UpdatedUtc, breaking ties by Id.
    /// </summary>
    public IReadOnlyList<RoutingRecord> Snapshot() => Array.AsReadOnly(records.Values.Select(x => RoutingProfiles.Clone(x.Record)).OrderByDescending(x => x.UpdatedUtc).ThenBy(x => x.Id).ToArray());
    public IReadOnlyList<RoutingRecord> History(string id) {
        if (!records.TryGetValue(id, out var value)) throw new LayoutException("Routing record was not found.");
        return Array.AsReadOnly(value.History.Select(x => RoutingProfiles.Clone(x)).ToArray());
    }
    /// <summary>
    /// Reads history without taking the Input lease, for showing status while another owner holds
    /// the folder. It applies the envelope and identity checks, but not the per-record validation
    /// the constructor performs.
    /// </summary>
    public static IReadOnlyList<RoutingRecord> ReadStatus(CapturedRoutingProfile captured) {
        var routing = captured.Definition; RoutingProfiles.Validate(routing);
        using var reader = new RoutingFiles();
        var path = Path.Combine(routing.Input, ".renravik-routing", "catalog.json");
        if (!reader.Exists(path)) throw new LayoutException("No registered routing history exists. Use the app's explicit Start to register an empty Input first.");
        // The whole catalog is read through the size-limited snapshot reader and deserialised as
        // an Envelope, meaning the catalog plus its own SHA-256.
        var signed = JsonSerializer.Deserialize<Envelope>(reader.ReadPublishedSnapshot(path, CatalogLimit), RoutingProfiles.Json) ?? throw new LayoutException("Routing history is unreadable.");
        var c = signed.Value;
        // Rejects the catalog unless the version, router id and recomputed hash match and all
        // three folders resolve to the same paths ignoring case. The records must also be present,
        // within the job cap, and have well-formed ids.
        if (c is null || c.Version != 1 || c.RouterId != routing.RouterId || RoutingProfiles.Hash(RoutingProfiles.Bytes(c)) != signed.Sha256 || !SameFolder(c.Input, routing.Input) || !SameFolder(c.Output, routing.Output) || !SameFolder(c.Attention, routing.Attention) || c.Records is null || c.Records.Length > MaximumJobs || c.Records.Any(x => x?.Record is null || !RoutingProfiles.Id(x.Record.Id))) throw new LayoutException("Routing history is corrupt, unsupported or belongs to different roots.");
        return Array.AsReadOnly(c.Records.Select(x => RoutingProfiles.Clone(x.Record)).OrderByDescending(x => x.UpdatedUtc).ToArray());
    }

    /// <summary>
    /// Fails fast without processing anything. It locks Input, then either loads and cross-checks
    /// existing history or insists that Input, this router's output folder and its Attention
    /// reports are all empty before registering.
    /// </summary>
    public RoutingQueue(CapturedRoutingProfile captured, IQueueDelivery? delivery = null) {
        ArgumentNullException.ThrowIfNull(captured);
        // Packing and unpacking gives the queue its own copy of the profile, independent of the
        // caller's object.
        current = RoutingProfiles.Unpack(RoutingProfiles.Pack(captured));
        definition = current.Definition; RoutingProfiles.Validate(definition); this.delivery = delivery;
        var input = RoutingFiles.Folder(definition.Input);
        state = Path.Combine(input, ".renravik-routing");
        outputRoot = Path.Combine(RoutingFiles.Folder(definition.Output), definition.RouterId);
        // Input is pinned before the lock file inside it is created or opened.
        files.Pin(input, false);
        try { lease = files.Lease(Path.Combine(input, ".renravik-watch.lock")); }
        catch { files.Dispose(); throw new LayoutException("This Input is already owned by a RenraVik queue/worker, or cannot be locked. Stop that owner before starting routing."); }
        // Any failure from here on releases the lease and the file helper before rethrowing, so a
        // refused construction leaves Input unowned.
        try {
            if (files.Exists(state)) {
                // An existing state folder without a catalog is refused rather than treated as
                // new, so history that was lost is never silently restarted.
                files.Pin(state, false); if (!files.Exists(Path.Combine(state, "catalog.json"))) throw new LayoutException("Routing history is missing. Existing router storage must not be treated as a fresh queue.");
                var signed = JsonSerializer.Deserialize<Envelope>(files.Read(Path.Combine(state, "catalog.json"), CatalogLimit), RoutingProfiles.Json) ?? throw new LayoutException("Routing catalog is unreadable.");
                var c = signed.Value; if (c is null || c.Version != 1 || RoutingProfiles.Hash(RoutingProfiles.Bytes(c)) != signed.Sha256 || c.RouterId != definition.RouterId || !SameFolder(c.Input, definition.Input) || !SameFolder(c.Output, definition.Output) || !SameFolder(c.Attention, definition.Attention)) throw new LayoutException("Routing history has an unsupported version, damaged checksum or different router/folder identity. No files were processed.");
                // Bounds: between 1 and 100 configurations, and at most MaximumJobs records.
                if (c.Configurations is null || c.Configurations.Count is < 1 or > 100 || c.Records is null || c.Records.Length > MaximumJobs) throw new LayoutException("Routing catalog exceeds its supported bounds.");
                foreach (var x in c.Configurations) { if (!RoutingProfiles.Sha(x.Key) || x.Value is null || !RoutingProfiles.Sha(x.Value.Sha256) || x.Value.Revision < 1) throw new LayoutException("Invalid captured configuration record."); configurations.Add(x.Key, x.Value); }
                // ValidateRecord needs the configurations already loaded, because each record must
                // name a known configuration.
                foreach (var x in c.Records) { ValidateRecord(x); if (!records.TryAdd(x.Record.Id, x)) throw new LayoutException("Duplicate routing record identity."); }
                // Checks that the folders on disk match the loaded catalog before any comparison
                // of revisions.
                GuardInventory();
                // A revision number may map to only one fingerprint. Reusing a registered revision
                // with changed rules or assets is refused.
                if (configurations.Values.Any(x => x.Revision == definition.Revision) && !configurations.ContainsKey(current.Fingerprint)) throw new LayoutException("That router revision already has different captured rules/assets. Increase the revision and review the new settings.");
                // Example: with revisions 2 and 3 registered, a definition at revision 2 is
                // refused here, while revision 4 is registered as a new configuration.
                if (definition.Revision < configurations.Values.Max(x => x.Revision)) throw new LayoutException("This router definition is older than the most recently registered revision. Load that version or deliberately create a higher revision.");
            } else {
                // A new router needs an Input that holds nothing except the lock file this
                // constructor just took.
                if (Directory.EnumerateFileSystemEntries(input).Any(x => Path.GetFileName(x) != ".renravik-watch.lock")) throw new LayoutException("Register a new router in an empty dedicated Input folder first. Existing ordinary/grouped queue history cannot be adopted automatically.");
                // If this router's output subfolder already holds anything, registration is
                // refused, because those deliveries would have no history.
                if (files.Exists(outputRoot)) { files.Pin(outputRoot, false); if (Directory.EnumerateFileSystemEntries(outputRoot).Any()) throw new LayoutException("This router already has output storage but its Input history is missing. Restore its exact history; do not register a fresh queue over old deliveries."); }
                if (files.Exists(definition.Attention)) { files.Pin(definition.Attention, false); if (Directory.EnumerateFileSystemEntries(definition.Attention).Any(p => Path.GetFileName(p).StartsWith(definition.RouterId + "-", StringComparison.Ordinal))) throw new LayoutException("Attention reports exist for this router but its history is missing. Restore/review that history before registering a queue."); }
                // Creates the state, configurations and jobs folders for a new router.
                files.Pin(state, true); files.Pin(Path.Combine(state, "configurations"), true); files.Pin(Path.Combine(state, "jobs"), true);
            }
            files.Pin(RoutingFiles.Folder(definition.Output), true); files.Pin(outputRoot, true); files.Pin(RoutingFiles.Folder(definition.Attention), true);
            // Register either verifies the already-retained configuration or writes a new one.
            // SaveCatalog then persists it, which also creates the catalog for a new router.
            Register(current); SaveCatalog();
        } catch { lease.Dispose(); files.Dispose(); throw; }
    }
    /// <summary>
    /// Compares folders after normalising them with Folder, ignoring case.
    /// </summary>
    private static bool SameFolder(string a, string b) => RoutingFiles.Folder(a).Equals(RoutingFiles.Folder(b), StringComparison.OrdinalIgnoreCase);
    private void ValidateRecord(Stored? value) {
        // The attempt limit of 101 matches the history limit of 100 plus the current attempt.
        if (value is null || value.Record is null || !RoutingProfiles.Id(value.Record.Id) || !configurations.ContainsKey(value.Configuration) || value.History is null || value.History.Length > 100 || value.Record.Attempt is < 1 or > 101) throw new LayoutException("Invalid routing record or attempt history.");
        RoutingFiles.Name(value.Record.SourceName);
        // A HeldCapture record has no source hash. Its id must instead be the first 32 characters
        // of the stored capture identity.
        if (value.Record.State == "HeldCapture") { if (value.Record.SourceSha256 != "" || !RoutingProfiles.Sha(value.CaptureIdentity) || value.Record.Id != value.CaptureIdentity![..32]) throw new LayoutException("Invalid uncaptured-input hold."); }
        else if (!RoutingProfiles.Sha(value.Record.SourceSha256) || value.Record.Id != SubmissionId(value.Record.SourceName, value.Record.SourceSha256)) throw new LayoutException("Routing source identity was changed.");
        if (value.Record.State is not ("HeldCapture" or "HeldUnknown" or "Capturing" or "Preparing" or "Ready" or "Delivering" or "Complete" or "HeldUnmatched" or "HeldAmbiguous" or "HeldIntegrity" or "HeldPreparation")) throw new LayoutException("Unknown routing record state.");
        // OutputPath, if set, must equal the path recomputed from the record itself. This keeps an
        // edited catalog from pointing delivery elsewhere.
        if (value.Record.OutputPath is not null && value.Record.OutputPath != Output(value.Record)) throw new LayoutException("Routing output location escaped its recorded job.");
        if (value.Record.OutputSha256 is not null && !RoutingProfiles.Sha(value.Record.OutputSha256)) throw new LayoutException("Invalid routing output checksum.");
    }
    private string Job(string id) => Path.Combine(state, "jobs", id);
    private string Source(string id) => Path.Combine(Job(id), "source.pdf");
    private string ConfigurationPath(string hash) => Path.Combine(state, "configurations", hash + ".renravikroutes");
    /// <summary>
    /// The id hashes RouterId, the upper-cased name and the source hash, then keeps 32 characters.
    /// Renaming a file only by case keeps its id, while changing any byte produces a new one.
    /// </summary>
    private string SubmissionId(string name, string hash) => RoutingProfiles.Hash(RoutingProfiles.Bytes(new { definition.RouterId, Name = name.ToUpperInvariant(), Source = hash }))[..32];
    /// <summary>
    /// A null ProfileId means no kind. Otherwise the selected profile's delivery decides:
    /// ScreenProof when it has screen-proof settings, PrinterPdf otherwise.
    /// </summary>
    private static string? Kind(CapturedRoutingProfile c, RoutingDecision d) => d.ProfileId is null ? null : c.Definition.Profiles.Single(x => x.Id == d.ProfileId).Profile.Delivery?.ScreenProof is null ? "PrinterPdf" : "ScreenProof";
    /// <summary>
    /// Example: attempt 2 of a PrinterPdf job becomes "&lt;id&gt;-002-&lt;first 8 chars of profile
    /// id&gt;-imposed.pdf" under outputRoot. A screen proof ends in "-screen-proof.pdf".
    /// </summary>
    private string Output(RoutingRecord r) => Path.Combine(outputRoot, r.Id + "-" + r.Attempt.ToString("000") + (r.Decision?.ProfileId is null ? "" : "-" + r.Decision.ProfileId[..8]) + (r.OutputKind == "ScreenProof" ? "-screen-proof.pdf" : "-imposed.pdf"));
    /// <summary>
    /// The staging name starts with a dot and is per attempt, so an unfinished preparation never
    /// has the final output's name.
    /// </summary>
    private string Stage(RoutingRecord r) => Path.Combine(outputRoot, "." + r.Id + "-" + r.Attempt.ToString("000") + ".preparing");

    private void Register(CapturedRoutingProfile captured) {
        // A known fingerprint is not rewritten. Loading it checks the retained bytes against the
        // recorded hash.
        if (configurations.ContainsKey(captured.Fingerprint)) { Load(captured.Fingerprint); return; }
        if (configurations.Count >= 100) throw new LayoutException("This router has retained 100 configuration versions. Further versions require a separately reviewed migration; history was not deleted.");
        // The configuration file is written before it is added to the in-memory map. The caller's
        // SaveCatalog is what makes it part of history.
        var bytes = RoutingProfiles.Pack(captured); files.Write(ConfigurationPath(captured.Fingerprint), bytes, false, false); configurations.Add(captured.Fingerprint, new Configuration(captured.Definition.Revision, RoutingProfiles.Hash(bytes)));
    }
    /// <summary>
    /// Checks the retained bytes against the catalog's hash, then checks that the unpacked
    /// fingerprint and router id still match the key it was loaded by.
    /// </summary>
    private CapturedRoutingProfile Load(string hash) { var bytes = files.Read(ConfigurationPath(hash), 265 * 1024 * 1024); if (RoutingProfiles.Hash(bytes) != configurations[hash].Sha256) throw new LayoutException("The retained routing configuration changed or is corrupt."); var c = RoutingProfiles.Unpack(bytes); if (c.Fingerprint != hash || c.Definition.RouterId != definition.RouterId) throw new LayoutException("Retained routing configuration has a different identity."); return c; }
    private void SaveCatalog() {
        // Records are ordered by Id so that the same state always serialises to the same bytes.
        var catalog = new Catalog(1, definition.RouterId, definition.Input, definition.Output, definition.Attention, new(configurations, StringComparer.Ordinal), records.Values.OrderBy(x => x.Record.Id, StringComparer.Ordinal).ToArray());
        // The envelope carries the SHA-256 of the catalog's own serialised bytes. Both readers
        // recompute it.
        var bytes = RoutingProfiles.Bytes(new Envelope(catalog, RoutingProfiles.Hash(RoutingProfiles.Bytes(catalog))));
        // The size check runs before any write, so the catalog on disk is never replaced by one
        // that readers would refuse.
        if (bytes.Length > CatalogLimit) throw new LayoutException("Routing history reached its 16 MiB bound. Intake is held; no completion identities were removed.");
        files.Write(Path.Combine(state, "catalog.json"), bytes, true, true); Notify();
    }
    /// <summary>
    /// Updates memory first, then persists. If persisting throws, the earlier entry is put back, or
    /// the new one removed, so memory never runs ahead of disk.
    /// </summary>
    private void Save(Stored value) { var old = records.GetValueOrDefault(value.Record.Id); records[value.Record.Id] = value; try { SaveCatalog(); } catch { if (old is null) records.TryRemove(value.Record.Id, out _); else records[value.Record.Id] = old; throw; } }
    /// <summary>
    /// Each handler is called separately and its exceptions are swallowed, so a faulty listener
    /// cannot interrupt routing.
    /// </summary>
    private void Notify() { foreach (Action action in Changed?.GetInvocationList() ?? []) { try { action(); } catch { } } }
    private void Phase(string phase) { foreach (Action<string> action in Progress?.GetInvocationList() ?? []) { try { action(phase); } catch { } } }
    /// <summary>
    /// Refuses to continue if anything in router storage is not accounted for by the catalog. It
    /// runs at construction and at the start of every scan.
    /// </summary>
    private void GuardInventory() {
        var allowed = new HashSet<string>(new[] { "catalog.json", "configurations", "jobs" }, StringComparer.Ordinal);
        foreach (var entry in Directory.EnumerateFileSystemEntries(state)) if (!allowed.Contains(Path.GetFileName(entry))) throw new LayoutException("Unknown routing storage entry: " + Path.GetFileName(entry) + ". Review storage before continuing.");
        files.Pin(Path.Combine(state, "configurations"), false); files.Pin(Path.Combine(state, "jobs"), false);
        foreach (var entry in Directory.EnumerateFileSystemEntries(Path.Combine(state, "configurations"))) if (!configurations.Keys.Any(k => Path.GetFileName(entry) == k + ".renravikroutes")) throw new LayoutException("An uncommitted or unknown captured profile remains in routing storage; review it before continuing.");
        foreach (var entry in Directory.EnumerateFileSystemEntries(Path.Combine(state, "jobs"))) if (!records.ContainsKey(Path.GetFileName(entry))) throw new LayoutException("An unknown routing job folder is present; history must be reviewed before continuing.");
        foreach (var value in records.Values) {
            // Only Capturing and HeldCapture records may lack a job folder, because the folder is
            // created after the Capturing record is committed.
            if (!files.Exists(Job(value.Record.Id))) { if (value.Record.State is not ("Capturing" or "HeldCapture")) throw new LayoutException("A retained routing job folder is missing."); continue; }
            files.Pin(Job(value.Record.Id), false);
            // A job folder may contain only the source, the assets folder and attempt reports
            // whose names pass ValidReport.
            foreach (var entry in Directory.EnumerateFileSystemEntries(Job(value.Record.Id))) { var n = Path.GetFileName(entry); if (n != "source.pdf" && n != "assets" && !ValidReport(n)) throw new LayoutException("Unknown file in routing job: " + n); }
        }
    }
    /// <summary>
    /// Example: "attempt-001-checks.json" passes. Names of 60 characters or more, or with spaces or
    /// underscores, do not.
    /// </summary>
    private static bool ValidReport(string name) => name.StartsWith("attempt-", StringComparison.Ordinal) && name.Length < 60 && name.EndsWith(".json", StringComparison.Ordinal) && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.');
    /// <summary>
    /// Every later use of the captured source goes through this hash check against the recorded
    /// SourceSha256.
    /// </summary>
    private byte[] SourceBytes(Stored value) { var p = files.Read(Source(value.Record.Id), 256 * 1024 * 1024); if (RoutingProfiles.Hash(p) != value.Record.SourceSha256) throw new LayoutException("The captured source PDF no longer matches its routing checksum."); return p; }

    public Task ScanOnceAsync(DateTime? now = null, CancellationToken cancellation = default) => Locked(() => Scan(now ?? DateTime.UtcNow, cancellation), cancellation);
    /// <summary>
    /// The licence is checked before waiting. The disposed check happens inside the gate, so no
    /// work starts after disposal has begun. The body runs with CancellationToken.None, because
    /// once started it stops only at its own cancellation checks.
    /// </summary>
    private async Task Locked(Action action, CancellationToken cancellation) { Licensing.Require(LicenceTier.Connect, "Automated routing"); await gate.WaitAsync(cancellation).ConfigureAwait(false); try { ObjectDisposedException.ThrowIf(disposed, this); await Task.Run(action, CancellationToken.None).ConfigureAwait(false); } finally { gate.Release(); } }
    private void Scan(DateTime now, CancellationToken cancellation) {
        GuardInventory();
        // On this instance's first scan, each Complete record is re-verified against its output
        // file. Records whose file is missing or changed become HeldIntegrity.
        if (!reconciled) {
            foreach (var value in records.Values.Where(x => x.Record.State == "Complete").ToArray()) {
                try { VerifyOutput(value.Record); } catch (Exception ex) when (ex is IOException or LayoutException or UnauthorizedAccessException) { Save(value with { Record = value.Record with { State = "HeldIntegrity", Message = "Recorded complete output needs review: " + ex.Message, UpdatedUtc = DateTime.UtcNow } }); }
            }
            reconciled = true;
        }
        // Resumes in-flight jobs before looking at new files, so an interrupted capture or
        // delivery finishes before intake continues.
        foreach (var value in records.Values.Where(x => x.Record.State is "Capturing" or "Ready" or "Preparing" or "Delivering").ToArray()) { cancellation.ThrowIfCancellationRequested(); Process(value); }
        foreach (var path in Directory.EnumerateFiles(definition.Input, "*", SearchOption.TopDirectoryOnly).Where(x => Path.GetExtension(x).Equals(".pdf", StringComparison.OrdinalIgnoreCase))) {
            cancellation.ThrowIfCancellationRequested(); RoutingFiles.Name(Path.GetFileName(path)); var info = new FileInfo(path);
            // A first sighting, or any change in length or write time, restarts the observation
            // with FirstSeen set to now, and the file is skipped this scan.
            if (!arrivals.TryGetValue(path, out var previous) || previous.Length != info.Length || previous.Observed != info.LastWriteTimeUtc) { arrivals[path] = (info.Length, info.LastWriteTimeUtc, now); continue; }
            // Example: with StableSeconds 10, a file first seen at t=0 and unchanged at t=5 is
            // skipped. It is read at t=12.
            if ((now - previous.FirstSeen).TotalSeconds < definition.StableSeconds) continue;
            // A locked file is retried on a later scan. A LayoutException from the reader means
            // capture was refused, and the file is recorded as a HeldCapture.
            byte[] bytes; try { bytes = files.Read(path, 256 * 1024 * 1024); } catch (IOException) { status = "Waiting for an unlocked, complete PDF: " + info.Name; Notify(); continue; } catch (LayoutException ex) {
                // No byte hash exists, so the hold identity comes from the name, length and write
                // time. Changing the file's content or metadata therefore produces a new identity.
                var preHash = RoutingProfiles.Hash(RoutingProfiles.Bytes(new { definition.RouterId, Name = info.Name.ToUpperInvariant(), info.Length, info.LastWriteTimeUtc, Kind = "uncaptured-observation" }));
                if (!records.ContainsKey(preHash[..32])) { if (records.Count >= MaximumJobs) throw new LayoutException("Routing history is full; uncaptured input remains in place."); var held = new Stored(new RoutingRecord(preHash[..32], info.Name, "", "HeldCapture", ex.Message + " No source hash is available because capture was refused. Correct the original and submit changed bytes/metadata.", DateTime.UtcNow, 1, null, null, null), current.Fingerprint, [], CaptureIdentity: preHash); Save(held); Attention(held); }
                continue;
            }
            // A known id is skipped, so originals left in Input after completion or holding are
            // not routed again.
            var hash = RoutingProfiles.Hash(bytes); var id = SubmissionId(info.Name, hash); if (records.ContainsKey(id)) continue;
            if (records.Count >= MaximumJobs) throw new LayoutException("Routing retains 2,000 submission identities. Intake has paused; no old identities were deleted.");
            cancellation.ThrowIfCancellationRequested();
            // The decision always uses the current configuration, and the record stores both that
            // decision and the configuration's fingerprint.
            var decision = RoutingRules.Inspect(current, bytes, info.Name);
            var record = new RoutingRecord(id, info.Name, hash, "Capturing", "Capturing this exact source before preparation.", DateTime.UtcNow, 1, decision, null, null) { OutputKind = Kind(current, decision) };
            // The Capturing record is committed before the source copy is written. If the process
            // is interrupted between the two, Process can finish the capture from Input.
            var value = new Stored(record, current.Fingerprint, []); Save(value); Phase("CaptureCommitted"); files.Pin(Job(id), true); files.Write(Source(id), bytes, false, false);
            value = value with { Record = record with { State = decision.State, Message = decision.Message } }; Save(value);
            // Only Ready decisions continue immediately. Unmatched, ambiguous and other held
            // outcomes get an Attention report.
            if (decision.State == "Ready") Process(value); else Attention(value);
        }
        status = "Watching · unmatched, ambiguous and unavailable facts are held"; Notify();
    }
    /// <summary>
    /// Advances one job as far as it can: capture, then preparation, then delivery. Any failure is
    /// recorded instead of thrown, except out-of-memory.
    /// </summary>
    private void Process(Stored supplied) {
        var value = supplied;
        try {
            var record = value.Record;
            // Once Delivering has been saved, the output bytes are fixed, and the only step left
            // is to publish or verify them.
            if (record.State == "Delivering") { Recover(value); return; }
            var captured = Load(value.Configuration);
            if (record.State == "Capturing") {
                if (!files.Exists(Source(record.Id))) {
                    files.Pin(Job(record.Id), true);
                    var raw = files.Read(Path.Combine(definition.Input, record.SourceName), 256 * 1024 * 1024);
                    // Recovery re-reads the original from Input and copies it only if its hash
                    // still matches the committed SourceSha256.
                    if (RoutingProfiles.Hash(raw) != record.SourceSha256) throw new LayoutException("Source changed before its committed capture completed. The recorded decision cannot use different bytes.");
                    files.Write(Source(record.Id), raw, false, false);
                }
                var recovered = RoutingRules.Inspect(captured, SourceBytes(value), record.SourceName);
                // The retained source is re-inspected under the stored configuration. A decision
                // fingerprint that differs from the recorded one is treated as a failure.
                if (record.Decision?.Fingerprint != recovered.Fingerprint) throw new LayoutException("The retained source decision changed during recovery.");
                value = value with { Record = record with { State = recovered.State, Message = recovered.Message } }; Save(value); record = value.Record;
                if (recovered.State != "Ready") { Attention(value); return; }
            }
            var bytes = SourceBytes(value);
            var decision = RoutingRules.Inspect(captured, bytes, record.SourceName);
            // This repeats the check for Ready jobs that arrive without passing through the
            // Capturing branch, such as retries and re-evaluations.
            if (decision.State != "Ready" || decision.Fingerprint != record.Decision?.Fingerprint || record.OutputKind != Kind(captured, decision)) throw new LayoutException("The selected routing decision no longer matches the captured PDF/configuration.");
            // An existing output or stage file for this attempt stops the job rather than being
            // overwritten. A Preparing job interrupted after staging is therefore held here.
            if (files.Exists(Output(record)) || files.Exists(Stage(record))) throw new LayoutException("An output or unfinished preparation already occupies this attempt's destination. It must be reviewed; no file was overwritten.");
            RoutingTarget target = captured.Definition.Profiles.Single(x => x.Id == decision.ProfileId); var profile = target.Profile;
            // Assets are materialised under the job, in a folder named by the configuration
            // fingerprint.
            var assets = new Dictionary<string, string>(StringComparer.Ordinal); var root = Path.Combine(Job(record.Id), "assets", value.Configuration);
            files.Pin(root, true); using var assetFiles = new RoutingFiles();
            foreach (var (hash, bytesAsset) in captured.Assets) {
                var path = Path.Combine(root, Path.GetFileName(hash));
                if (!files.Exists(path)) files.Write(path, bytesAsset, false, false);
                // Each asset is re-read from disk and compared with the captured bytes, whether it
                // was just written or already present.
                if (RoutingProfiles.Hash(assetFiles.Read(path, 256 * 1024 * 1024)) != RoutingProfiles.Hash(bytesAsset)) throw new LayoutException("A captured router asset was changed. Retry cannot use replacements.");
                assets[hash] = path;
            }
            // Any extra file in the assets folder is refused, so a recipe cannot pick up something
            // that was not captured.
            foreach (var entry in Directory.EnumerateFileSystemEntries(root)) if (!assets.Values.Contains(entry, StringComparer.OrdinalIgnoreCase)) throw new LayoutException("An unrecognised file is present among retained routing assets.");
            // Holds each verified asset open for the whole preparation, checked against the hash
            // of its captured bytes.
            using var verified = new RoutingAssetLocks(files, assets.Select(x => new KeyValuePair<string, string>(x.Value, RoutingProfiles.Hash(captured.Assets[x.Key]))));
            // Recipe step files are rewritten to the local asset paths. A step naming an asset
            // that was not captured throws, and the job becomes HeldPreparation.
            var recipe = profile.Recipe with { Steps = profile.Recipe.Steps.Select(s => string.IsNullOrWhiteSpace(s.File) ? s : s with { File = assets[s.File] }).ToArray() };
            value = value with { Record = record with { State = "Preparing", Message = "Running the exact captured profile and assets.", UpdatedUtc = DateTime.UtcNow } }; Save(value); record = value.Record;
            Phase("Preparing");
            // Check reports are written as attempt-NNN-<name> in the job folder, each limited to 8
            // MiB.
            var output = CapturedHotExecutor.Prepare(PdfJob.FromBytes(bytes, Path.Combine(definition.Input, record.SourceName)), recipe, profile, delivery, (name, bag) => { var data = RoutingProfiles.Bytes(bag); if (data.Length > 8 * 1024 * 1024) throw new LayoutException("Routing check report exceeds 8 MiB; use a smaller executable recipe."); files.Write(Path.Combine(Job(record.Id), "attempt-" + record.Attempt.ToString("000") + "-" + name), data, true, false); }, captured.Definition.HoldWarnings, captured.Definition.HoldNotChecked);
            if (output.Length > 256 * 1024 * 1024) throw new LayoutException("Final routing output exceeds 256 MiB.");
            // The staged file is written before the delivery intent is saved, so Recover always
            // has exact bytes to publish.
            files.Write(Stage(record), output, false, false);
            // Saving Delivering records the output path and hash first. From then on the job can
            // only be completed, never prepared again.
            value = value with { Record = record with { State = "Delivering", OutputPath = Output(record), OutputSha256 = RoutingProfiles.Hash(output), Message = "Exact final bytes prepared; committing delivery.", UpdatedUtc = DateTime.UtcNow } }; Save(value); Phase("Delivering");
            Recover(value);
        } catch (Exception e) when (e is not OutOfMemoryException) {
            // The latest saved copy is used, because value may be older than the state that last
            // reached the catalog.
            var current = records.GetValueOrDefault(value.Record.Id) ?? value;
            // A job already in Delivering stays there, so the next scan retries publishing.
            // Everything else becomes HeldPreparation.
            var held = current with { Record = current.Record with { State = current.Record.State == "Delivering" ? "Delivering" : "HeldPreparation", Message = e.Message, UpdatedUtc = DateTime.UtcNow } };
            Save(held); Attention(held);
        }
    }
    private void Recover(Stored stored) {
        // Delivery needs both the reserved path and the expected hash from the saved intent.
        var r = stored.Record; if (r.OutputPath is null || r.OutputSha256 is null) throw new LayoutException("Delivery intent is incomplete.");
        // An output file that already exists is accepted only if its hash matches. That covers a
        // publish that finished before an interruption.
        if (files.Exists(r.OutputPath)) VerifyOutput(r); else {
            if (!files.Exists(Stage(r))) throw new LayoutException("The exact prepared delivery is missing. Its reserved output will not be regenerated automatically.");
            // The staged bytes are published under the expected hash, then re-read and verified.
            files.PublishExisting(Stage(r), r.OutputPath, r.OutputSha256); VerifyOutput(r);
        }
        // The wording of the completion message depends on whether the job's stored configuration
        // delivers a screen proof.
        bool screen = Load(stored.Configuration).Definition.Profiles.Single(x => x.Id == r.Decision!.ProfileId).Profile.Delivery?.ScreenProof is not null;
        Save(stored with { Record = r with { State = "Complete", Message = (screen ? "Screen proof delivered; not production artwork. " : "PDF delivered. ") + "Original Input and exact captured decision retained. Physical printing is not recorded.", UpdatedUtc = DateTime.UtcNow } });
        Phase("Complete");
    }
    /// <summary>
    /// Checks that the path is still the recomputed reserved one and that the file's hash matches.
    /// A missing file surfaces as the read's own exception.
    /// </summary>
    private void VerifyOutput(RoutingRecord r) { if (r.OutputPath != Output(r) || r.OutputSha256 is null || RoutingProfiles.Hash(files.Read(r.OutputPath, 256 * 1024 * 1024)) != r.OutputSha256) throw new LayoutException("The recorded final PDF is missing, changed or outside its reserved destination."); }
    /// <summary>
    /// Report name: RouterId-Id-Attempt.json in the Attention folder. It carries the record and its
    /// configuration fingerprint, not the PDF.
    /// </summary>
    private void Attention(Stored r) { var bag = new { Version = 1, Job = r.Record, Configuration = r.Configuration, Original = "Retained in Input; this internal report is not a print receipt." }; var bytes = RoutingProfiles.Bytes(bag); files.Write(Path.Combine(definition.Attention, definition.RouterId + "-" + r.Record.Id + "-" + r.Record.Attempt.ToString("000") + ".json"), bytes, true, false); }

    /// <summary>
    /// Only a preparation failure with a Ready decision can be retried. Source and configuration
    /// are verified before the job returns to Ready, and the next scan then processes it.
    /// </summary>
    public Task RetryAsync(string id, CancellationToken cancellation = default) => Locked(() => { if (!records.TryGetValue(id, out var value) || value.Record.State != "HeldPreparation" || value.Record.Decision?.State != "Ready") throw new LayoutException("Retry applies only to a failed preparation with a confirmed captured decision. Use reviewed re-evaluation for unmatched/ambiguous/unknown holds."); SourceBytes(value); Load(value.Configuration); Save(value with { Record = value.Record with { State = "Ready", Message = "Explicit retry retains the same source, rule, profile, assets and output attempt.", UpdatedUtc = DateTime.UtcNow } }); }, cancellation);
    /// <summary>
    /// Runs the preview under the gate, so it reflects committed state.
    /// </summary>
    public async Task<RoutingReevaluation> PreviewReevaluationAsync(string id, CancellationToken cancellation = default) { RoutingReevaluation? result = null; await Locked(() => result = Reevaluation(id), cancellation).ConfigureAwait(false); return result!; }
    /// <summary>
    /// Re-inspects the retained source under the current configuration. The review fingerprint
    /// hashes the stored job, the current fingerprint and the proposal, so any later change
    /// invalidates it.
    /// </summary>
    private RoutingReevaluation Reevaluation(string id) { if (!records.TryGetValue(id, out var value) || value.Record.State is not ("HeldUnmatched" or "HeldAmbiguous" or "HeldUnknown" or "HeldPreparation")) throw new LayoutException("Only an unresolved held job can be re-evaluated. Completed/committed deliveries cannot be reinterpreted."); if (value.History.Length >= 100) throw new LayoutException("This job has retained 100 attempts. Further re-evaluation is held; history was not deleted."); var decision = RoutingRules.Inspect(current, SourceBytes(value), value.Record.SourceName); var review = new RoutingReevaluation(id, value.Record.Decision?.Fingerprint ?? "", decision, ""); return review with { Fingerprint = RoutingProfiles.Hash(RoutingProfiles.Bytes(new { Record = value, Current = current.Fingerprint, Review = review })) }; }
    /// <summary>
    /// Requires acknowledgement, and applying the same review twice does nothing. The stored review
    /// is recomputed and must match. The job then moves to the current configuration, increments
    /// its attempt, clears its output fields and appends the old record to history.
    /// </summary>
    public Task ApplyReevaluationAsync(string id, string reviewFingerprint, bool acknowledged, CancellationToken cancellation = default) => Locked(() => { if (!acknowledged) throw new LayoutException("Review and acknowledge the old/new routing decision before re-evaluation."); if (records.TryGetValue(id, out var current) && current.AppliedReview == reviewFingerprint) return; var review = Reevaluation(id); if (review.Fingerprint != reviewFingerprint) throw new LayoutException("The held job or routing version changed. Preview again."); var old = records[id]; var record = old.Record with { State = review.Decision.State, Message = review.Decision.Message, Attempt = old.Record.Attempt + 1, Decision = review.Decision, OutputPath = null, OutputSha256 = null, OutputKind = Kind(this.current, review.Decision), UpdatedUtc = DateTime.UtcNow }; Save(new Stored(record, this.current.Fingerprint, [.. old.History, old.Record], AppliedReview: reviewFingerprint)); if (record.State.StartsWith("Held", StringComparison.Ordinal)) Attention(records[id]); }, cancellation);

    /// <summary>
    /// Starts at most one loop. The loop scans until cancelled, and any non-cancellation failure
    /// pauses it with that message as status.
    /// </summary>
    public void Start() { CancellationToken token; lock (lifetime) { ObjectDisposedException.ThrowIf(disposed, this); if (loop is { IsCompleted: false }) return; stop?.Dispose(); stop = new(); token = stop.Token; loop = Task.Run(async () => { while (!token.IsCancellationRequested) { try { await ScanOnceAsync(cancellation: token).ConfigureAwait(false); } catch (OperationCanceledException) when (token.IsCancellationRequested) { break; } catch (Exception e) when (e is not OutOfMemoryException) { status = "Routing paused: " + e.Message; Notify(); break; } try { await Task.Delay(MaximumJobs, token).ConfigureAwait(false); } catch (OperationCanceledException) { break; } } if (!status.StartsWith("Routing paused:", StringComparison.Ordinal)) status = "Stopped; Input remains owned until this queue is closed"; Notify(); }); } }
    /// <summary>
    /// After the loop ends, the gate is taken and released once, so an outside call that is still
    /// running finishes before this returns.
    /// </summary>
    public async Task StopAsync() { Task? running; lock (lifetime) { stop?.Cancel(); running = loop; } if (running is not null) await running.ConfigureAwait(false); await gate.WaitAsync().ConfigureAwait(false); gate.Release(); }
    /// <summary>
    /// Every Dispose or DisposeAsync call shares the single disposal task.
    /// </summary>
    public ValueTask DisposeAsync() { lock (lifetime) disposal ??= DisposeCore(); return new(disposal); }
    /// <summary>
    /// disposed is set first so that gated calls refuse new work. The lease is released only after
    /// the loop and gate have drained.
    /// </summary>
    private async Task DisposeCore() { disposed = true; await StopAsync().ConfigureAwait(false); lease.Dispose(); files.Dispose(); stop?.Dispose(); }
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
    /// <summary>
    /// CaptureIdentity is set only for HeldCapture records. AppliedReview makes re-evaluation
    /// idempotent.
    /// </summary>
    private sealed record Stored(RoutingRecord Record, string Configuration, RoutingRecord[] History, string? AppliedReview = null, string? CaptureIdentity = null);
    private sealed record Configuration(int Revision, string Sha256);
    /// <summary>
    /// This is the exact shape of the signed catalog document written under the state folder.
    /// </summary>
    private sealed record Catalog(int Version, string RouterId, string Input, string Output, string Attention, Dictionary<string, Configuration> Configurations, Stored[] Records);
    private sealed record Envelope(Catalog Value, string Sha256);
    /// <summary>
    /// Keeps verified asset handles open and closes them all together.
    /// </summary>
    private sealed class RoutingAssetLocks : IDisposable {
        private readonly List<FileStream> streams = [];
        /// <summary>
        /// If any asset fails verification, the handles already opened are closed before the
        /// exception is rethrown.
        /// </summary>
        internal RoutingAssetLocks(RoutingFiles files, IEnumerable<KeyValuePair<string, string>> paths) { try { foreach (var item in paths) streams.Add(files.HoldVerified(item.Key, item.Value)); } catch { Dispose(); throw; } }
        public void Dispose() { foreach (var stream in streams) stream.Dispose(); }
    }
}
