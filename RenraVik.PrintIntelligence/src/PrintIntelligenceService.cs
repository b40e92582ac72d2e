/*
 * The print simulator behind the control host. It keeps everything as local JSON under one
 * simulation folder: saved equipment profiles, dispatch records with their exact PDF snapshots and
 * event journals, and explicitly counted tray stock. Dispatch runs RouteValidator and accepts only a
 * route without errors whose warnings are all acknowledged. Records then move through the simulated
 * states by Advance, Reconcile and Cancel, and operator-entered sheet progress is charged to
 * tracked stock once per sheet. Every create operation is idempotent by key: an identical retry
 * returns the saved result, a changed request under the same key is refused. No printer, tray or
 * finisher is ever contacted.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenraVik.PrintIntelligence;

/// <summary>
/// Every public operation except Validate and Get takes gate for its file work; GetProfile returns
/// the built-in sample before taking it.
/// </summary>
public sealed class PrintIntelligenceService
{
    /// <summary>
    /// Reserved for the built-in sample, which is built in memory and never stored; saved profile
    /// ids all start with "profile-" and cannot equal it.
    /// </summary>
    private const string SampleId = "sample";
    /// <summary>
    /// Used both for the files and for request fingerprints, so a fingerprint depends on these
    /// settings as well as on the request.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// States whose reservations still hold tray stock; a dispatch in any other state reserves
    /// nothing.
    /// </summary>
    private static readonly DispatchState[] Active = [DispatchState.Accepted, DispatchState.Uncertain, DispatchState.Spooled];
    /// <summary>Tracked stock of one tray: an absolute count and the sheets printed since it.</summary>
    private sealed record TrayCount(string EquipmentId, string TrayId, string StockId, int Revision, int CountedSheets, int ConsumedSinceCount, DateTimeOffset CountedUtc, string Note, string IdempotencyKey, string RequestFingerprint);
    /// <summary>
    /// A saved profile keeps its creating key and request fingerprint so that a retry can be
    /// matched.
    /// </summary>
    private sealed record SavedProfile(SimulationEquipmentProfile Profile, string IdempotencyKey, string RequestFingerprint);

    private readonly string dispatches, profiles, stock;
    /// <summary>
    /// One lock for this instance. C# locks are re-entrant, so Reserved can call List, which locks
    /// again, from inside a locked section.
    /// </summary>
    private readonly object gate = new();

    public PrintIntelligenceService(string simulationRoot)
    {
        // The three folders are created if missing; an existing folder is reused as it is.
        var root = Path.GetFullPath(simulationRoot);
        dispatches = Directory.CreateDirectory(Path.Combine(root, "dispatches")).FullName;
        profiles = Directory.CreateDirectory(Path.Combine(root, "profiles")).FullName;
        stock = Directory.CreateDirectory(Path.Combine(root, "stock")).FullName;
    }

    public RouteValidation Validate(PreparedPrintJob job, EquipmentProfile equipment, RouteSelection route) => RouteValidator.Validate(job, equipment, route);

    public DispatchRecord Dispatch(DispatchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        Key(request.IdempotencyKey);
        lock (gate)
        {
            // Fingerprint of the whole serialized request: any change to the job, equipment, route
            // or flags under the same key is a conflict.
            var fingerprint = Hash(JsonSerializer.SerializeToUtf8Bytes(request, Json));
            // The id depends only on the key: the first 24 hex digits of SHA-256 over "dispatch"
            // plus a newline plus the key, lower-cased, so a retry always finds the same folder.
            var id = "dispatch-" + Hash(Encoding.UTF8.GetBytes("dispatch\n" + request.IdempotencyKey))[..24].ToLowerInvariant();
            // The retry check comes before validation, so an identical retry returns the saved
            // record even if the route, stock or PDF would now be refused.
            if (TryLoad(id) is { } existing)
                return existing.RequestFingerprint == fingerprint ? existing : throw new PrintIntelligenceException("idempotency-conflict", "This idempotency key already dispatched a different request. Use a new key for a changed job or route.");
            var validation = RouteValidator.Validate(request.Job, request.Equipment, request.Route);
            if (!validation.CanDispatch) throw new PrintIntelligenceException("route-invalid", validation.Summary + " " + string.Join(" ", validation.Issues.Where(i => i.Severity == IssueSeverity.Error).Select(i => i.Code + ": " + i.Problem)));
            // Warnings are accepted only when named in the route's acknowledgements.
            var unacknowledged = validation.Issues.Where(i => i.Severity == IssueSeverity.Warning && !(request.Route.AcknowledgedWarnings ?? []).Contains(i.Code)).Select(i => i.Code).Distinct().ToArray();
            if (unacknowledged.Length > 0) throw new PrintIntelligenceException("warnings-unacknowledged", "Acknowledge each route warning before dispatch: " + string.Join(", ", unacknowledged) + ".");
            // The snapshot must be the exact PDF the job was prepared from.
            var bytes = File.ReadAllBytes(request.Job.PdfPath);
            // Case is ignored because Hash yields upper-case hex.
            if (!string.Equals(Hash(bytes), request.Job.PdfSha256, StringComparison.OrdinalIgnoreCase)) throw new PrintIntelligenceException("snapshot-changed", "The prepared PDF changed after preparation. Prepare the job again.");
            SimulatedStockReservation? reservation = null;
            // Only a tracked tray gets a reservation; on an untracked tray the dispatch goes ahead
            // with no stock check.
            var tray = LoadTray(request.Equipment.Id, request.Route.TrayId);
            if (tray is not null)
            {
                if (tray.StockId != request.Route.StockId) throw new PrintIntelligenceException("stock-mismatch", "The tracked tray holds a different simulated stock. Count the intended stock first.");
                // Available is the count, minus sheets consumed since that count, minus the
                // unprinted sheets of other active reservations: 500 − 120 − 200 = 180, so a
                // 200-sheet job is refused.
                var available = tray.CountedSheets - tray.ConsumedSinceCount - Reserved(tray.EquipmentId, tray.TrayId);
                if (available < request.Job.PhysicalSheets) throw new PrintIntelligenceException("stock-insufficient", $"The job needs {request.Job.PhysicalSheets} sheets; {available} simulated sheets are available in this tray.");
                reservation = new SimulatedStockReservation(tray.EquipmentId, tray.TrayId, tray.StockId, request.Job.PhysicalSheets);
            }
            var directory = Directory.CreateDirectory(Path.Combine(dispatches, id)).FullName;
            var snapshot = Path.Combine(directory, "snapshot.pdf");
            // record.json is saved only after the snapshot has been written.
            File.WriteAllBytes(snapshot, bytes);
            var now = DateTimeOffset.UtcNow;
            // A simulated lost response leaves the outcome unknown until it is reconciled.
            var state = request.SimulateLostResponse ? DispatchState.Uncertain : DispatchState.Accepted;
            // The journal starts with event 1, and no sheets are recorded as printed yet.
            var record = new DispatchRecord(id, request.IdempotencyKey, fingerprint, request, state, now, now, snapshot, [],
                [new DispatchEvent(1, now, "dispatch", state, request.SimulateLostResponse ? "Simulated submission; the equipment response was lost." : "Simulated submission accepted.")]) { StockReservation = reservation };
            Save(record);
            return record;
        }
    }

    public DispatchRecord Advance(string dispatchId, DispatchState target, string note)
    {
        lock (gate)
        {
            var record = Get(dispatchId);
            // Each supported step moves one state forward; an uncertain dispatch must be
            // reconciled first.
            var allowed = (record.State, target) is (DispatchState.Accepted, DispatchState.Spooled) or (DispatchState.Spooled, DispatchState.Printed) or (DispatchState.Printed, DispatchState.Finished);
            if (!allowed) throw new PrintIntelligenceException("invalid-transition", $"A {record.State} dispatch cannot advance to {target}.");
            var printed = record.PrintedPhysicalSheets;
            if (target == DispatchState.Printed)
            {
                // Reaching Printed prints the sheets not yet recorded.
                var remaining = Enumerable.Range(1, record.Request.Job.PhysicalSheets).Except(printed).ToArray();
                Consume(record, remaining.Length);
                printed = [.. printed.Concat(remaining).Order()];
            }
            // Advance accepts a null note as empty and, unlike Reconcile and Cancel, sets no
            // minimum length.
            return Update(record with { PrintedPhysicalSheets = printed }, "advance", target, note ?? "");
        }
    }

    public DispatchRecord Reconcile(string dispatchId, ReconciliationDecision decision, string note)
    {
        // A note of at least one non-blank character is required.
        Note(note, 1);
        lock (gate)
        {
            var record = Get(dispatchId);
            if (record.State != DispatchState.Uncertain) throw new PrintIntelligenceException("not-uncertain", "Only an uncertain dispatch can be reconciled.");
            // StillUnknown keeps the state Uncertain but still appends a journal event;
            // NotSubmitted leaves the active states, so its reservation no longer holds stock.
            var state = decision switch
            {
                ReconciliationDecision.Accepted => DispatchState.Accepted,
                ReconciliationDecision.NotSubmitted => DispatchState.NotSubmitted,
                ReconciliationDecision.StillUnknown => DispatchState.Uncertain,
                _ => throw new PrintIntelligenceException("decision", "Choose Accepted, NotSubmitted or StillUnknown.")
            };
            return Update(record, "reconcile:" + decision, state, note);
        }
    }

    public DispatchRecord Cancel(string dispatchId, string reason)
    {
        Note(reason, 1);
        lock (gate)
        {
            var record = Get(dispatchId);
            // Cancelling removes the dispatch from the active states, which releases its unprinted
            // reserved sheets; sheets already charged stay consumed.
            if (record.State is not (DispatchState.Accepted or DispatchState.Spooled))
                throw new PrintIntelligenceException("invalid-transition", $"A {record.State} dispatch cannot be cancelled." + (record.State == DispatchState.Uncertain ? " Reconcile it first." : ""));
            return Update(record, "cancel", DispatchState.Cancelled, reason);
        }
    }

    /// <summary>Records distinct printed physical sheets of a spooled dispatch; repeated sheets are not charged again.</summary>
    public DispatchRecord RecordPrintedSheets(string dispatchId, int[] physicalSheets, string note)
    {
        // Progress notes need at least eight non-blank characters.
        Note(note, 8);
        lock (gate)
        {
            var record = Get(dispatchId);
            if (record.State != DispatchState.Spooled) throw new PrintIntelligenceException("not-spooled", "Sheet progress is recorded only while a dispatch is Spooled.");
            // The list must be non-empty, free of repeats and within 1 to the job's sheet count;
            // [0, 2] or [2, 2], for example, is refused outright.
            if (physicalSheets is null || physicalSheets.Length == 0 || physicalSheets.Distinct().Count() != physicalSheets.Length || physicalSheets.Any(s => s < 1 || s > record.Request.Job.PhysicalSheets))
                throw new PrintIntelligenceException("sheets", $"List distinct physical sheets between 1 and {record.Request.Job.PhysicalSheets}.");
            // Sheets already recorded are skipped: with [1, 2] recorded, a request of [2, 3]
            // charges one sheet and records [1, 2, 3].
            var added = physicalSheets.Except(record.PrintedPhysicalSheets).ToArray();
            Consume(record, added.Length);
            // The state stays Spooled, and the event detail starts with the count of new sheets.
            return Update(record with { PrintedPhysicalSheets = [.. record.PrintedPhysicalSheets.Concat(added).Order()] }, "progress", record.State, $"{added.Length} new sheet(s). {note}");
        }
    }

    public IReadOnlyList<DispatchRecord> List()
    {
        // Each dispatch folder is loaded through Get, oldest first by creation time.
        lock (gate) return Directory.EnumerateDirectories(dispatches).Select(d => Get(Path.GetFileName(d))).OrderBy(r => r.CreatedUtc).ToArray();
    }

    public DispatchRecord Get(string dispatchId) => TryLoad(dispatchId) ?? throw new PrintIntelligenceException("dispatch-not-found", "No such simulated dispatch.");

    public IReadOnlyList<SimulationEquipmentProfile> ListProfiles()
    {
        // The built-in sample always comes first, followed by saved profiles, oldest first.
        lock (gate) return [Sample(), .. Directory.EnumerateFiles(profiles, "*.json").Select(Read<SavedProfile>).Select(p => p.Profile).OrderBy(p => p.CreatedUtc)];
    }

    public SimulationEquipmentProfile GetProfile(string profileId)
    {
        if (profileId == SampleId) return Sample();
        var path = ProfilePath(profileId);
        // ProfilePath reports ids with characters other than ASCII letters, digits and '-' as not
        // found.
        lock (gate) return File.Exists(path) ? Read<SavedProfile>(path).Profile : throw new PrintIntelligenceException("profile-not-found", "No such saved simulation profile.");
    }

    public SimulationProfileCreateResult CreateProfile(SimulationProfileCreateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        Key(request.IdempotencyKey);
        var d = request.Profile ?? throw new PrintIntelligenceException("profile-invalid", "A profile draft is required.");
        // Besides the ranges, the draft must offer Simplex and "none", allow only staple and fold
        // as other finishing, use unique stock and tray ids, and point each tray at a listed
        // stock; a tray may leave its stock or sheet count undeclared.
        if (string.IsNullOrWhiteSpace(d.Name) || d.Name.Length > 200 || d.Stocks is not { Length: >= 1 and <= 128 } || d.Trays is not { Length: >= 1 and <= 32 } ||
            d.DuplexModes is null || !d.DuplexModes.Contains(DuplexMode.Simplex) || d.DuplexModes.Any(m => !Enum.IsDefined(m)) || d.DuplexModes.Distinct().Count() != d.DuplexModes.Length ||
            d.Finishing is null || !d.Finishing.Contains("none") || d.Finishing.Any(f => f is not ("none" or "staple" or "fold")) || d.Finishing.Distinct().Count() != d.Finishing.Length ||
            d.Stocks.Any(s => s is null || string.IsNullOrWhiteSpace(s.Id) || string.IsNullOrWhiteSpace(s.Name) || s.Kind is null || !Within(s.WidthMm, 20, 2500) || !Within(s.HeightMm, 20, 2500) || !Within(s.WeightGsm, 10, 1000)) ||
            d.Stocks.Select(s => s.Id).Distinct().Count() != d.Stocks.Length ||
            d.Trays.Any(t => t is null || string.IsNullOrWhiteSpace(t.Id) || string.IsNullOrWhiteSpace(t.Name) || t.ConfiguredStockId is not null && d.Stocks.All(s => s.Id != t.ConfiguredStockId) || t.ConfiguredSheets is < 0) ||
            d.Trays.Select(t => t.Id).Distinct().Count() != d.Trays.Length ||
            !Within(d.MaximumWeightGsm, 10, 1000) || !Within(d.UnprintableEdgeMm, 0, 100) || d.MaximumStapledSheets is < 0 or > 1000)
            throw new PrintIntelligenceException("profile-invalid", "A simulation profile needs a name, 1–128 distinct stocks of 20–2,500 mm and 10–1,000 gsm, 1–32 distinct trays loaded with listed stocks, simplex with optional duplex modes, none with optional staple/fold finishing, a 10–1,000 gsm limit, a 0–100 mm edge and 0–1,000 stapled sheets.");
        lock (gate)
        {
            var fingerprint = Hash(JsonSerializer.SerializeToUtf8Bytes(request, Json));
            // The id is derived from the key in the same way as for dispatches, but with "profile"
            // in the hashed text, so the two kinds never share a hash input.
            var id = "profile-" + Hash(Encoding.UTF8.GetBytes("profile\n" + request.IdempotencyKey))[..24].ToLowerInvariant();
            var path = ProfilePath(id);
            if (File.Exists(path))
            {
                var saved = Read<SavedProfile>(path);
                // The true flag marks a replay; the saved profile is returned unchanged, including
                // its original creation time.
                return saved.RequestFingerprint == fingerprint ? new SimulationProfileCreateResult(saved.Profile, true) : throw new PrintIntelligenceException("idempotency-conflict", "This key already created a different profile. Use a new key for changed settings.");
            }
            // Everything is configured evidence; a tray with no declared stock or count stays
            // unknown. The equipment takes the profile's own id, so its stock is tracked apart.
            KnownValue<T> V<T>(T value) => new(value, EvidenceSource.Configured, "Configured simulation profile. No printer has been contacted.");
            var equipment = new EquipmentProfile(id, d.Name, V(d.Online), V(d.DuplexModes), V(d.Finishing), V(d.MaximumWeightGsm), V(d.UnprintableEdgeMm), V(d.MaximumStapledSheets), d.Stocks,
                d.Trays.Select(t => new PrinterTray(t.Id, t.Name,
                    t.ConfiguredStockId is null ? new KnownValue<string>("", EvidenceSource.Unknown, "Stock has not been declared.") : V(t.ConfiguredStockId),
                    t.ConfiguredSheets is null ? new KnownValue<int>(0, EvidenceSource.Unknown) : V(t.ConfiguredSheets.Value))).ToArray());
            var profile = new SimulationEquipmentProfile(id, d.Name, DateTimeOffset.UtcNow, equipment);
            Write(path, new SavedProfile(profile, request.IdempotencyKey, fingerprint));
            return new SimulationProfileCreateResult(profile, false);
        }
    }

    /// <summary>One entry per tray; a tray without a recorded count is untracked and its counts are unknown.</summary>
    public IReadOnlyList<SimulatedTrayStock> GetStock(EquipmentProfile equipment)
    {
        ArgumentNullException.ThrowIfNull(equipment);
        // Each tray of the given profile is reported in the profile's order.
        lock (gate) return equipment.Trays.Select(t => Stock(equipment.Id, t)).ToArray();
    }

    public SimulatedStockCountResult RecordStockCount(SimulatedStockCountRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        Key(request.IdempotencyKey);
        Note(request.Note, 8);
        var equipment = request.Equipment ?? throw new PrintIntelligenceException("profile-invalid", "Equipment is required.");
        var trayProfile = equipment.Trays.SingleOrDefault(t => t.Id == request.TrayId) ?? throw new PrintIntelligenceException("tray", "The tray does not exist in this equipment profile.");
        if (equipment.Stocks.All(s => s.Id != request.StockId)) throw new PrintIntelligenceException("stock", "The stock does not exist in this equipment profile.");
        if (request.CountedSheets is < 0 or > 10_000_000) throw new PrintIntelligenceException("count", "Counted sheets must be 0–10,000,000.");
        lock (gate)
        {
            var fingerprint = Hash(JsonSerializer.SerializeToUtf8Bytes(request, Json));
            var tray = LoadTray(equipment.Id, request.TrayId);
            // Only the tray's latest count remembers its key. An identical retry made after a
            // newer count no longer replays; its old ExpectedRevision then fails the revision
            // check.
            if (tray?.IdempotencyKey == request.IdempotencyKey)
                return tray.RequestFingerprint == fingerprint ? new SimulatedStockCountResult(Stock(equipment.Id, trayProfile), true) : throw new PrintIntelligenceException("idempotency-conflict", "This key already recorded a different count. Use a new key.");
            // Optimistic check: the caller must name the revision it read, 0 for an untracked
            // tray, and each count writes revision + 1.
            if (request.ExpectedRevision != (tray?.Revision ?? 0)) throw new PrintIntelligenceException("revision-conflict", "The tray stock changed since it was read. Read simulation stock again.");
            var reserved = Reserved(equipment.Id, request.TrayId);
            // Active dispatches made before tracking started carry no reservation to account for.
            if (tray is null && reserved == 0 && List().Any(r => Active.Contains(r.State) && r.StockReservation is null && r.Request.Equipment.Id == equipment.Id && r.Request.Route.TrayId == request.TrayId))
                throw new PrintIntelligenceException("active-untracked", "Resolve active dispatches on this untracked tray before counting it.");
            // The tray's stock may change only while nothing is reserved on it.
            if (reserved > 0 && tray is not null && tray.StockId != request.StockId) throw new PrintIntelligenceException("stock-reserved", "Resolve active reservations before changing the tray's stock.");
            // With 150 sheets reserved, for example, a count of 100 is refused.
            if (request.CountedSheets < reserved) throw new PrintIntelligenceException("count-reserved", $"The count must cover the {reserved} sheets reserved by active dispatches.");
            // A new count replaces the previous one and resets consumption to 0; the note was
            // checked above, which covers the null-forgiving use.
            Write(TrayPath(equipment.Id, request.TrayId), new TrayCount(equipment.Id, request.TrayId, request.StockId, (tray?.Revision ?? 0) + 1, request.CountedSheets, 0, DateTimeOffset.UtcNow, request.Note!, request.IdempotencyKey, fingerprint));
            return new SimulatedStockCountResult(Stock(equipment.Id, trayProfile), false);
        }
    }

    private SimulatedTrayStock Stock(string equipmentId, PrinterTray tray)
    {
        var count = LoadTray(equipmentId, tray.Id);
        // An untracked tray reports the profile's loaded stock and no counts.
        if (count is null) return new SimulatedTrayStock(equipmentId, tray.Id, tray.LoadedStockId.Value, false, 0, null, null, null, null, null, null, "Untracked: record a simulated count to track this tray.");
        var reserved = Reserved(equipmentId, tray.Id);
        // Counted 500, consumed 120 and reserved 200 report 380 on hand and 180 available.
        var onHand = count.CountedSheets - count.ConsumedSinceCount;
        return new SimulatedTrayStock(equipmentId, tray.Id, count.StockId, true, count.Revision, count.CountedSheets, count.ConsumedSinceCount, onHand, reserved, onHand - reserved, count.CountedUtc, count.Note);
    }

    /// <summary>Sheets reserved by active dispatches on a tray and not yet printed.</summary>
    private int Reserved(string equipmentId, string trayId) => List()
        .Where(r => Active.Contains(r.State) && r.StockReservation is { } s && s.EquipmentId == equipmentId && s.TrayId == trayId)
        .Sum(r => r.StockReservation!.RequiredSheets - r.PrintedPhysicalSheets.Length);

    private void Consume(DispatchRecord record, int sheets)
    {
        // Nothing is charged without a reservation, for zero sheets, or when the tray has no count
        // file.
        if (record.StockReservation is not { } s || sheets == 0 || LoadTray(s.EquipmentId, s.TrayId) is not { } tray) return;
        // Only consumption changes, not the revision, so printing does not invalidate a revision
        // that a caller read for counting.
        Write(TrayPath(s.EquipmentId, s.TrayId), tray with { ConsumedSinceCount = tray.ConsumedSinceCount + sheets });
    }

    private DispatchRecord Update(DispatchRecord record, string action, DispatchState state, string detail)
    {
        var now = DateTimeOffset.UtcNow;
        // Events are appended, never rewritten, and numbered by position: the next number is the
        // current event count plus one.
        var updated = record with { State = state, UpdatedUtc = now, Events = [.. record.Events, new DispatchEvent(record.Events.Length + 1, now, action, state, detail)] };
        Save(updated);
        return updated;
    }

    /// <summary>
    /// The sample is built fresh on each call, with a null creation time.
    /// </summary>
    private static SimulationEquipmentProfile Sample() => new(SampleId, "Built-in sample", null, SampleEquipment.Create(), true);
    private DispatchRecord? TryLoad(string id)
    {
        // Ids are limited to ASCII letters, digits and '-', so an id names one folder directly
        // under dispatches; an empty id is refused rather than treated as missing.
        if (string.IsNullOrEmpty(id) || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')) throw new PrintIntelligenceException("dispatch-id", "Invalid dispatch id.");
        var path = Path.Combine(dispatches, id, "record.json");
        return File.Exists(path) ? Read<DispatchRecord>(path) : null;
    }
    private void Save(DispatchRecord record) => Write(Path.Combine(dispatches, record.DispatchId, "record.json"), record);
    private string ProfilePath(string id) => id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') ? Path.Combine(profiles, id + ".json") : throw new PrintIntelligenceException("profile-not-found", "No such saved simulation profile.");
    /// <summary>
    /// Tray files are named by the first 32 hex digits of SHA-256 over the equipment id, a newline
    /// and the tray id, so any ids give a fixed-length file name.
    /// </summary>
    private string TrayPath(string equipmentId, string trayId) => Path.Combine(stock, Hash(Encoding.UTF8.GetBytes(equipmentId + "\n" + trayId))[..32] + ".json");
    /// <summary>
    /// A missing file means the tray is untracked.
    /// </summary>
    private TrayCount? LoadTray(string equipmentId, string trayId) => File.Exists(TrayPath(equipmentId, trayId)) ? Read<TrayCount>(TrayPath(equipmentId, trayId)) : null;
    /// <summary>
    /// A file that deserializes to null is reported as damaged, by name.
    /// </summary>
    private static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json) ?? throw new PrintIntelligenceException("state-damaged", "A simulation record is unreadable: " + Path.GetFileName(path));
    /// <summary>Writes beside the target and renames, so readers see the old or the complete new file.</summary>
    private static void Write<T>(string path, T value)
    {
        // The temporary name is fixed for each target, and the move overwrites an existing target.
        var temp = path + ".writing";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(value, Json));
        File.Move(temp, path, true);
    }
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// NaN and infinities fail because they are not finite.
    /// </summary>
    private static bool Within(double value, double min, double max) => double.IsFinite(value) && value >= min && value <= max;
    private static void Key(string key)
    {
        // Keys are 1–200 characters long, not all white space, and contain no control characters.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 200 || key.Any(char.IsControl)) throw new PrintIntelligenceException("idempotency-key", "Use an idempotency key of 1–200 printable characters.");
    }
    private static void Note(string? note, int minimum)
    {
        // The minimum applies to the trimmed note, and the 4,000 maximum to the note as given.
        if (note is null || note.Trim().Length < minimum || note.Length > 4000) throw new PrintIntelligenceException("note", $"Enter a note of {minimum}–4,000 characters.");
    }
}
