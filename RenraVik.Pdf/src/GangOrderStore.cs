/*
 * Keeps the order queue as one JSON file under Root, guarded by an exclusive lock file, plus PDF
 * copies of captured artwork named by their hash. Every method that changes the queue takes the
 * lock, then re-reads and fully revalidates the queue through ReadLocked. It builds a new pool
 * record and hands it to Save, which writes a temp file, bumps Revision and swaps the file in
 * while keeping a .bak. Release freezes a reviewed proposal as a run only if the queue Revision
 * and a recomputed layout still match it. RecordOutcome and Stage then append dispositions and
 * stage events to that run, taking the per-run output lock before the queue lock.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Core;
namespace RenraVik.Pdf;
/// <summary>Durable local queue. Captured artwork is retained by verified hash.</summary>
public sealed class GangOrderStore
{
    public string Root { get; }
    /// <summary>
    /// Root is made absolute once, so later relative-path or working-directory changes do not move
    /// the queue, and the assets folder exists before any capture.
    /// </summary>
    public GangOrderStore(string root) { Root = Path.GetFullPath(root); Directory.CreateDirectory(Root); Directory.CreateDirectory(Path.Combine(Root, "assets")); }
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    string QueueFile => Path.Combine(Root, "orders.json");
    /// <summary>
    /// The returned stream is the lock: FileShare.None makes any second open of queue.lock fail
    /// with IOException until it is disposed, even within this process. Callers that already hold
    /// it must use ReadLocked rather than Read.
    /// </summary>
    FileStream Lock()
    {
        try { return new(Path.Combine(Root, "queue.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new LayoutException("Another RenraVik window is saving this queue. Refresh and try again."); }
    }
    public GangPool Read()
    {
        using var _ = Lock();
        return ReadLocked();
    }
    /// <summary>
    /// Separate per-run lock, held around outcome and stage changes so they cannot run alongside
    /// other output work for the same job bag. RecordOutcome and Stage take it before the queue
    /// lock, so both locks are always acquired in that order. The 32-hex check also keeps the id
    /// from shaping an arbitrary file name.
    /// </summary>
    public IDisposable GuardOutput(string id)
    {
        if (id.Length != 32 || !id.All(Uri.IsHexDigit)) throw new LayoutException("Invalid job-bag identity.");
        try { return new FileStream(Path.Combine(Root, "run-" + id + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new LayoutException("Output or a disposition for this job bag is still being prepared. Wait for it to finish before changing its physical outcome or exporting again."); }
    }
    GangPool ReadLocked()
    {
        if (!File.Exists(QueueFile)) return GangPool.Empty;
        // The size is checked before reading, so an oversized file is never loaded into memory.
        if (new FileInfo(QueueFile).Length > 64L * 1024 * 1024) throw new LayoutException("Order history exceeds this local queue's 64 MB limit. Archive a verified backup before continuing.");
        try
        {
            var p = JsonSerializer.Deserialize<GangPool>(File.ReadAllText(QueueFile), Json) ?? throw new Exception();
            // Bare exceptions here, and LayoutExceptions from the validators, land in the catch
            // below and are rethrown with the reason appended. An IOException passes through
            // unwrapped.
            if (p.Version != 1 || p.Revision < 0 || p.Orders is null || p.Runs is null || p.Orders.Select(o => o.Id).Distinct().Count() != p.Orders.Length) throw new Exception();
            foreach (var o in p.Orders) GangPlanning.Validate(o);
            ValidateLedger(p);
            return p;
        }
        catch (Exception ex) when (ex is not IOException) { throw new LayoutException("The order queue could not be validated. The original and previous .bak are retained; do not reset a queue with reserved numbering. " + ex.Message); }
    }
    /// <summary>
    /// Rebuilds every run's reservations from scratch on each read, so a queue whose runs reserve
    /// the same identity twice, or whose ranges are malformed, is refused as a whole.
    /// </summary>
    static void ValidateLedger(GangPool pool)
    {
        // Maps each order id to the identity spans that earlier runs still hold, meaning every
        // unit not explicitly voided.
        Dictionary<string, List<GangSpan>> active = [];
        HashSet<string> ids = [];
        foreach (var run in pool.Runs)
        {
            var p = run.Plan;
            if (!ids.Add(p.Id) || p.Id.Length != 32 || !p.Id.All(Uri.IsHexDigit) || p.Cycles is < 1 or > 100000 || run.Events.Length == 0 || run.Events.Any(e => !Enum.IsDefined(e.Stage)) || p.Allocations.Length == 0 || p.Allocations.Select(a => a.OrderId).Distinct().Count() != p.Allocations.Length || p.Orders.Length != p.Allocations.Length) throw new LayoutException("Invalid frozen job-bag structure.");
            GangPlanning.Validate(p.Settings);
            foreach (var a in p.Allocations)
            {
                // Single throws if the allocation's order is no longer in the pool. The throw is
                // wrapped by ReadLocked, so released orders must never be removed.
                var order = pool.Orders.Single(o => o.Id == a.OrderId);
                GangPlanning.Validate(p.Orders.Single(o => o.Id == a.OrderId));
                if (a.Positions < 1 || a.Positions != p.Placements.Count(x => x.OrderId == a.OrderId) || a.Quantity is < 1 || a.Quantity > (long)a.Positions * p.Cycles) throw new LayoutException("Invalid frozen allocation capacity.");
                int last = 0;
                foreach (var s in a.Spans)
                {
                    // Spans must be ascending and non-overlapping and stay within Quantity plus
                    // AllowedOverrun; last carries the previous span's End into the next test.
                    if (s.Start < last || s.Count < 1 || s.End > order.Quantity + order.AllowedOverrun) throw new LayoutException("Invalid or overlapping logical identities.");
                    last = s.End;
                }
                // Dispositions use 0-based unit indices within the allocation, 0 to Quantity-1.
                // After sorting by First, each one must start at or after the previous one's end.
                var outcomes = run.Outcomes.Where(o => o.OrderId == a.OrderId).OrderBy(o => o.First).ToArray();
                last = 0;
                foreach (var o in outcomes)
                    if (o.First < last || o.Count < 1 || (long)o.First + o.Count > a.Quantity || string.IsNullOrWhiteSpace(o.Operator) || string.IsNullOrWhiteSpace(o.Reason)) throw new LayoutException("Invalid or overlapping production dispositions.");
                    else last = o.First + o.Count;
                // Only voided units are released. Good units and units with no disposition stay
                // reserved, so unknown output is never renumbered.
                var unknown = GangPlanning.Subtract(a.Spans, outcomes.Where(o => !o.Good).SelectMany(o => GangPlanning.Slice(a.Spans, o.First, o.Count)));
                if (!active.TryGetValue(a.OrderId, out var prior)) active[a.OrderId] = prior = [];
                // If subtracting the earlier runs' spans shrinks this run's count, some identity
                // is active in two runs. For example, 40 units here with 5 already held elsewhere
                // leaves 35, not 40, and the queue is rejected.
                if (GangPlanning.Subtract(unknown, prior).Sum(s => s.Count) != unknown.Sum(s => s.Count)) throw new LayoutException("Duplicate active production identities in queue history.");
                prior.AddRange(unknown);
            }
            if (run.Outcomes.Any(o => !p.Allocations.Any(a => a.OrderId == o.OrderId))) throw new LayoutException("Disposition refers to an unknown allocation.");
        }
    }
    /// <summary>
    /// Writes to a unique temp file and flushes it to disk, so orders.json is only ever replaced by
    /// a complete file. The finally block removes the temp file if the size check or the swap
    /// fails.
    /// </summary>
    void Save(GangPool pool)
    {
        var tmp = Path.Combine(Root, "queue-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The stored Revision is one higher than the pool read; Release compares proposals
                // against it. checked throws rather than wrapping at the maximum.
                JsonSerializer.Serialize(s, pool with { Revision = checked(pool.Revision + 1) }, Json);
                s.Flush(true);
            }
            if (new FileInfo(tmp).Length > 64L * 1024 * 1024) throw new LayoutException("Queue is full. Retain a verified archive before starting another queue.");
            // File.Replace keeps the previous queue as orders.json.bak, which the read error
            // message tells users is retained.
            if (File.Exists(QueueFile)) File.Replace(tmp, QueueFile, QueueFile + ".bak");
            else File.Move(tmp, QueueFile);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    string AssetPath(string hash)
    {
        // Only 64 hex characters are accepted, which fixes the file name. Upper-casing makes a
        // hash differing only in case resolve to the same file.
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit)) throw new LayoutException("Invalid captured artwork identity.");
        return Path.Combine(Root, "assets", hash.ToUpperInvariant() + ".pdf");
    }
    /// <summary>
    /// Hashes the whole source document, not the chosen page, so one file is stored once however
    /// many pages or orders use it. The page index and its trim size travel in the returned
    /// GangAsset.
    /// </summary>
    public GangAsset Capture(PdfJob pdf, int page)
    {
        if (page < 0 || page >= pdf.Pages.Count) throw new LayoutException("Choose an existing artwork page.");
        var size = pdf.Pages[page].Size(BoxKind.TrimBox);
        var bytes = pdf.SourceBytes();
        string hash = Convert.ToHexString(SHA256.HashData(bytes));
        string path = AssetPath(hash);
        // Hashing happens before the lock. The lock then serialises the exists-check and write, so
        // two captures of the same file cannot both create it.
        using var _ = Lock();
        if (!File.Exists(path))
        {
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Writing to a temp name first means a file under the final hash name is never partly
            // written.
            try { File.WriteAllBytes(tmp, bytes); File.Move(tmp, path); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        else if (!SHA256.HashData(File.ReadAllBytes(path)).SequenceEqual(SHA256.HashData(bytes))) throw new LayoutException("Captured artwork has changed. Restore it from a verified backup.");
        // Sizes are rounded to 3 decimals here. Artwork later allows a 0.001 difference, which
        // absorbs that rounding.
        return new(hash, page, Math.Round(size.Width, 3), Math.Round(size.Height, 3));
    }
    /// <summary>
    /// Re-verifies a stored asset before every use: its bytes must hash to the recorded value, the
    /// page must exist and its trim size must still match.
    /// </summary>
    public PdfJob Artwork(GangAsset asset)
    {
        var bytes = File.ReadAllBytes(AssetPath(asset.Sha256));
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase)) throw new LayoutException("Captured artwork checksum failed; production is held.");
        var pdf = PdfJob.FromBytes(bytes, asset.Sha256 + ".pdf");
        if (asset.Page < 0 || asset.Page >= pdf.Pages.Count) throw new LayoutException("Captured page is missing.");
        var size = pdf.Pages[asset.Page].Size(BoxKind.TrimBox);
        if (Math.Abs(size.Width - asset.Width) > .001 || Math.Abs(size.Height - asset.Height) > .001) throw new LayoutException("Captured artwork dimensions changed.");
        return pdf;
    }
    /// <summary>
    /// Gathers front, back, NCR part artwork, cover and backing; OfType drops the null entries, so
    /// an order with only a front yields one asset.
    /// </summary>
    public static IEnumerable<GangAsset> Assets(GangOrder o) => new[] { o.Front, o.Back }.Concat(o.Ncr.PartArtwork).Concat([o.Ncr.Cover, o.Ncr.Backing]).OfType<GangAsset>();
    public void Add(GangOrder order) => SaveOrder(order, false);
    public void Update(GangOrder order) => SaveOrder(order, true);
    void SaveOrder(GangOrder order, bool replace)
    {
        // The order is validated and all its artwork must already be captured and verify before
        // the lock is taken. A missing or altered asset refuses the save.
        GangPlanning.Validate(order);
        // Existing capture is independent of the queue lock.
        foreach (var a in Assets(order)) Artwork(a);
        using var _ = Lock();
        var pool = ReadLocked();
        var existing = pool.Orders.SingleOrDefault(o => o.Id == order.Id);
        if (replace)
        {
            // Once any run holds an allocation for the order it is frozen; before that, edits
            // replace it in place.
            if (existing is null || pool.Runs.Any(r => r.Plan.Allocations.Any(a => a.OrderId == order.Id))) throw new LayoutException("Only orders with no released allocations can be edited. For a released job, record the actual outcome and create an explicit new order if the specification changes.");
            // The original Received value is kept, so an edit never changes when the order
            // arrived.
            order = order with { Received = existing.Received };
        }
        else if (existing is not null) throw new LayoutException("Order identity already exists.");
        if (order.Numbers.Enabled)
            foreach (var o in pool.Orders.Where(o => o.Id != order.Id && o.Numbers.Enabled && o.Numbers.Sequence.Trim().Equals(order.Numbers.Sequence.Trim(), StringComparison.OrdinalIgnoreCase)))
                if (order.Numbers.Start <= o.Numbers.Value(o.Quantity - 1) && o.Numbers.Start <= order.Numbers.Value(order.Quantity - 1))
                    throw new LayoutException("This sequence overlaps order " + o.Reference + ". Give an independent customer sequence a different name; run-ons need a non-overlapping start.");
        // An edit keeps the order's position in the array; a new order is appended.
        var next = pool with { Orders = replace ? pool.Orders.Select(o => o.Id == order.Id ? order : o).ToArray() : [.. pool.Orders, order] };
        Save(next);
    }
    public void SetReady(string id, bool ready, string reason)
    {
        // A hold always needs a reason; the reason is cleared when the order is made ready again.
        if (!ready && string.IsNullOrWhiteSpace(reason)) throw new LayoutException("Record why the remaining order is held.");
        using var _ = Lock();
        var p = ReadLocked();
        if (!p.Orders.Any(o => o.Id == id)) throw new LayoutException("Order not found.");
        Save(p with { Orders = p.Orders.Select(o => o.Id != id ? o : o with { Ready = ready, HoldReason = ready ? "" : reason }).ToArray() });
    }
    /// <summary>
    /// The Id is blanked so a proposal and its recomputed twin compare equal whatever job-bag id
    /// the caller chose.
    /// </summary>
    static string Canonical(GangProposal p) => JsonSerializer.Serialize(p with { Id = "" }, Json);
    public GangRun Release(GangProposal proposed, string who, string note, bool proofReviewed, bool lateAccepted)
    {
        if (proposed.Id.Length != 32 || !proposed.Id.All(Uri.IsHexDigit)) throw new LayoutException("Invalid job-bag identity.");
        if (string.IsNullOrWhiteSpace(who) || !proofReviewed) throw new LayoutException("Record the operator and confirm the imposed proof, backs, stock/feed and number samples were reviewed.");
        using var _ = Lock();
        var p = ReadLocked();
        var existing = p.Runs.SingleOrDefault(r => r.Plan.Id == proposed.Id);
        // Releasing an id that is already stored returns the stored run before the revision check,
        // so a repeated release after success is harmless.
        if (existing is not null) return existing;
        // Any save since the proposal was built bumps Revision, so a stale proposal fails here
        // without reserving anything.
        if (p.Revision != proposed.PoolRevision) throw new LayoutException("The queue changed after this proposal. Compare again before releasing; nothing was reserved.");
        // The layout is recomputed from the current pool with the proposal's settings and cycles,
        // and Settings is restored before comparing. The serialized JSON must match exactly.
        var fresh = GangPlanning.Compare(p, proposed.Settings with { Cycles = proposed.Cycles }).Single() with { Settings = proposed.Settings };
        if (Canonical(fresh) != Canonical(proposed)) throw new LayoutException("The proposed layout no longer matches the queue. Rebuild and review it.");
        // A run finishing after any included order's Due date needs both lateAccepted and a
        // non-empty note.
        if (proposed.Orders.Any(o => proposed.Completion > o.Due) && (!lateAccepted || string.IsNullOrWhiteSpace(note))) throw new LayoutException("This run is late against an agreed date. Record an explicit release exception and reason.");
        foreach (var a in proposed.Orders.SelectMany(Assets).Distinct()) Artwork(a);
        var now = DateTimeOffset.UtcNow;
        // A new run starts with no dispositions and a single Proofed event; Stage refuses Proofed,
        // so this is its only source.
        var run = new GangRun(proposed, now, who, note, [], [new(GangStage.Proofed, who, "Proof/feed/stock/number samples reviewed. " + note, now)]);
        var next = p with { Runs = [.. p.Runs, run] };
        Save(next);
        return run;
    }
    public GangRun RecordOutcome(string runId, string orderId, int first, int count, bool good, string who, string reason, bool voidConfirmed = false)
    {
        if (string.IsNullOrWhiteSpace(who) || string.IsNullOrWhiteSpace(reason) || count <= 0 || first < 0) throw new LayoutException("Enter operator, reason and a positive unit range.");
        // Voiding frees identities for reuse, so it is allowed only with explicit confirmation.
        if (!good && !voidConfirmed) throw new LayoutException("Before reusing these identities, confirm the old units were never printed or have been destroyed/voided. Unknown output must remain reserved.");
        using var output = GuardOutput(runId);
        using var _ = Lock();
        var pool = ReadLocked();
        var run = pool.Runs.Single(x => x.Plan.Id == runId);
        if (run.Stage is GangStage.Packed or GangStage.PortInAccepted) throw new LayoutException("This job bag is closed.");
        var allocation = run.Plan.Allocations.Single(x => x.OrderId == orderId);
        // Ranges are compared in long to avoid int overflow. An existing First 10, Count 5 covers
        // units 10 to 14, so a new range with first 14 and count 2 overlaps it and is refused.
        if ((long)first + count > allocation.Quantity || run.Outcomes.Any(x => x.OrderId == orderId && first < (long)x.First + x.Count && x.First < (long)first + count)) throw new LayoutException("Range is outside this allocation or was already recorded. Existing dispositions cannot be overwritten.");
        var next = run with { Outcomes = [.. run.Outcomes, new(orderId, first, count, good, reason, DateTimeOffset.UtcNow, who)] };
        Save(pool with { Runs = pool.Runs.Select(x => x.Plan.Id == runId ? next : x).ToArray() });
        return next;
    }
    public GangRun Stage(string runId, GangStage stage, string who, string note)
    {
        using var output = GuardOutput(runId);
        // Proofed is excluded because only Release records it.
        if (string.IsNullOrWhiteSpace(who) || string.IsNullOrWhiteSpace(note) || !Enum.IsDefined(stage) || stage == GangStage.Proofed) throw new LayoutException("Record an operator and physical-stage note.");
        using var _ = Lock();
        var pool = ReadLocked();
        var run = pool.Runs.Single(x => x.Plan.Id == runId);
        // Stages are compared by enum order; repeating the current stage is allowed, going back is
        // not.
        if (run.Stage is GangStage.Packed or GangStage.PortInAccepted || stage < run.Stage) throw new LayoutException("Closed job bags and completed stages cannot be rewound.");
        // From Cut onward, apart from PortInAccepted, an NCR order without ClampSetup needs a
        // "CLAMP:" note in an earlier event or in this one.
        if (stage >= GangStage.Cut && stage != GangStage.PortInAccepted && run.Plan.Orders.Any(o => o.Product == GangProduct.Ncr && string.IsNullOrWhiteSpace(o.Ncr.ClampSetup)) && !run.Events.Any(e => e.Note.Contains("CLAMP:", StringComparison.OrdinalIgnoreCase)) && !note.Contains("CLAMP:", StringComparison.OrdinalIgnoreCase)) throw new LayoutException("Pressure-sensitive NCR: record CLAMP: machine, pressure/mode/units and lift in this stage note before cutting.");
        // Dispositions never overlap, so this is the count of allocated units still without any
        // outcome.
        int unknown = run.Plan.Allocations.Sum(a => a.Quantity) - run.Outcomes.Sum(o => o.Count);
        if (stage is GangStage.Assembled or GangStage.Packed or GangStage.PortInAccepted && unknown > 0) throw new LayoutException("Account for every allocated unit as accepted or explicitly voided first. Uncertain units stay reserved.");
        if (stage is GangStage.Assembled or GangStage.Packed)
            foreach (var o in run.Plan.Orders.Where(o => o.Product == GangProduct.Ncr && o.Ncr.Format != "Sets"))
            {
                var allocation = run.Plan.Allocations.Single(a => a.OrderId == o.Id);
                // Good units for this order across all runs, this one included, so a book may be
                // completed from several runs.
                var available = pool.Runs.SelectMany(run => run.Outcomes.Where(x => x.Good && x.OrderId == o.Id).SelectMany(x => GangPlanning.Slice(run.Plan.Allocations.Single(a => a.OrderId == o.Id).Spans, x.First, x.Count))).ToArray();
                foreach (var span in run.Outcomes.Where(x => x.Good && x.OrderId == o.Id).SelectMany(x => GangPlanning.Slice(allocation.Spans, x.First, x.Count)))
                {
                    // Rounds each good span out to whole books. With SetsPerBook 50, a span from
                    // 73 to 120 widens to 50 to 150, and all of it must be good somewhere before
                    // assembling or packing.
                    int start = span.Start / o.Ncr.SetsPerBook * o.Ncr.SetsPerBook, end = (int)Math.Ceiling(span.End / (double)o.Ncr.SetsPerBook) * o.Ncr.SetsPerBook;
                    if (GangPlanning.Subtract([new GangSpan(start, end - start)], available).Length != 0) throw new LayoutException(o.Reference + ": a partial pad/book is awaiting accepted sets from another run. Reunite complete groups before packing.");
                }
            }
        var next = run with { Events = [.. run.Events, new(stage, who, note, DateTimeOffset.UtcNow)] };
        Save(pool with { Runs = pool.Runs.Select(x => x.Plan.Id == runId ? next : x).ToArray() });
        return next;
    }
}
