/*
 * Validates orders and run settings, then builds ranked gang-run proposals from a pool of orders
 * and earlier runs. Item identities are integer unit ranges: Available subtracts units already
 * allocated in earlier runs, except units whose recorded outcome was not good, and Slice and
 * Subtract do the range arithmetic. Compare validates everything, ranks ready orders, and derives
 * candidate run lengths from the lead order. It calls Plan once per length. Plan packs positions
 * for each compatible order into guillotine-split free rectangles, allocates units and prices the
 * run. A LayoutException from Plan discards only that candidate length.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenraVik.Core;

/// <summary>
/// Collation-aware named-order gang run. It plans unallocated, release-ready
/// demands; it never silently marks ordered/stock/pressroom work ready.
/// </summary>
public static class GangPlanning
{
    /// <summary>
    /// Upper bound on positions on one sheet; it caps both the per-sheet estimate in Compare and
    /// the placement loop in Plan.
    /// </summary>
    public const int MaximumPositions = 128;
    /// <summary>
    /// Throws LayoutException on the first failed rule, so later checks can dereference fields the
    /// earlier null check guarded.
    /// </summary>
    public static void Validate(GangOrder o)
    {
        if (o is null || o.Id is null || o.Front is null || o.Numbers is null || o.Ncr is null ||
            o.Ncr.PartArtwork is null || o.Ncr.Colours is null || o.Ncr.Labels is null || o.Ncr.FeedOrder is null ||
            o.Numbers.Prefix is null || o.Numbers.Suffix is null)
            throw new LayoutException("Order data is incomplete.");
        // The Id must be exactly 32 hex digits; the text limits are character counts.
        if (o.Id.Length != 32 || !o.Id.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(o.Reference) || string.IsNullOrWhiteSpace(o.Customer) ||
            o.Reference.Length > 120 || o.Customer.Length > 200 || string.IsNullOrWhiteSpace(o.Stock) || string.IsNullOrWhiteSpace(o.Finish) ||
            string.IsNullOrWhiteSpace(o.InkSet))
            throw new LayoutException("Enter order reference, customer, exact stock, inks and finishing route.");
        if (!Enum.IsDefined(o.Product) || !Enum.IsDefined(o.Service) || o.Process is not ("Digital" or "Offset") ||
            o.Quantity is < 1 or > 10000000 || o.AllowedOverrun is < 0 or > 1000000 || o.FinishingMinutes is < 0 or > 100000 || o.Inks is < 1 or > 32)
            throw new LayoutException("Check product, process, quantities, inks and finishing duration.");
        if (o.Due < o.Received)
            throw new LayoutException("The promised date cannot precede receipt. Enter the agreed due date; Express names do not invent a calendar policy.");
        // Checks every artwork that is present: front, optional back, each NCR part, and the cover
        // and backing. Dimensions are in the same millimetre range as the sheet checks, 20 to
        // 2000.
        foreach (var a in new[] { o.Front, o.Back }.Concat(o.Ncr.PartArtwork).Concat(new[] { o.Ncr.Cover, o.Ncr.Backing }).Where(a => a is not null))
            if (a!.Sha256.Length != 64 || !a.Sha256.All(Uri.IsHexDigit) || a.Page is < 0 or > 1999 || !double.IsFinite(a.Width) || !double.IsFinite(a.Height) || a.Width < 20 || a.Height < 20 || a.Width > 2000 || a.Height > 2000)
                throw new LayoutException("Artwork needs a captured PDF page and valid physical dimensions.");
        // A back side is allowed only within 0.05 of the front's finished size in each direction.
        if (o.Back is not null && (Math.Abs(o.Back.Width - o.Front.Width) > .05 || Math.Abs(o.Back.Height - o.Front.Height) > .05))
            throw new LayoutException("Front and back finished dimensions must match.");
        if (o.Numbers.Enabled)
        {
            var n = o.Numbers;
            if (string.IsNullOrWhiteSpace(n.Sequence) || n.Start < 0 || n.Increment is < 1 or > 1000000 || n.Digits is < 1 or > 15 || n.FontSize is < 4 or > 72 || n.Prefix.Length + n.Suffix.Length > 80 || (n.Prefix + n.Suffix).Any(char.IsControl))
                throw new LayoutException("Enter an explicit numbering sequence, start, positive increment and format.");
            // Evaluates the number at the last logical index, Quantity plus overrun minus one. An
            // overflow in that sum, or an OverflowException thrown by Value, becomes a
            // LayoutException.
            try { n.Value(checked(o.Quantity + o.AllowedOverrun - 1)); } catch (OverflowException) { throw new LayoutException("Number range is too large."); }
            // The stub field is checked only when StubX >= 0, so a negative or NaN StubX means no
            // stub is tested.
            foreach (var (x, y) in new[] { (n.X, n.Y) }.Concat(!(n.StubX >= 0) ? Array.Empty<(double, double)>() : new[] { (n.StubX, n.StubY) }))
                if (!double.IsFinite(x) || !double.IsFinite(y) || x < 0 || y < 0 || x >= o.Front.Width || y >= o.Front.Height) throw new LayoutException("Number fields must start inside finished artwork.");
            if (o.Process == "Offset" && !n.Offline) throw new LayoutException("Variable numbers cannot be fixed on an offset plate. Choose offline numbering or a digital process.");
            // Since this rejects any overrun on numbered orders, the overrun path in Plan never
            // applies to them.
            if (o.AllowedOverrun > 0) throw new LayoutException("Numbered orders require exact logical identities. Use blank unused positions; do not allocate unrequested live numbers.");
        }
        if (o.Data is not null)
            GangTextData.Validate(o);
        GangFinishingMarks.Validate(o);
        if (o.Product == GangProduct.Ncr)
        {
            var s = o.Ncr;
            var setLeaf = s.Format is "Sets" or "Pads" or "Books";
            // FeedOrder, once sorted, must equal 0..Parts-1, which makes it a permutation of the
            // part indices. Labels and artwork need exactly one entry per part.
            if (!setLeaf || s.SetsPerBook < 1 || s.SetsPerBook > 1000 ||
                s.Parts is < 2 or > 5 || s.Labels.Length != s.Parts || s.PartArtwork.Length != s.Parts ||
                !s.FeedOrder.Order().SequenceEqual(Enumerable.Range(0, s.Parts)) ||
                s.Colours.Any(string.IsNullOrWhiteSpace) || o.Back is not null)
                throw new LayoutException("NCR needs 2–5 parts, matching stock colours/artwork/labels and an explicit simplex stock cycle.");
            // For example, 500 sets in books of 50 pass, but 510 fail; plain Sets skip this rule.
            if (s.Format != "Sets" && o.Quantity % s.SetsPerBook != 0) throw new LayoutException("Pads/books need a whole number of sets-per-book groups.");
            foreach (var a in s.PartArtwork.Where(a => a is not null))
                if (Math.Abs(a!.Width - o.Front.Width) > .05 || Math.Abs(a.Height - o.Front.Height) > .05)
                    throw new LayoutException("Every NCR part must match the base artwork's finished dimensions.");
            if (s.Cover is not null || s.Backing is not null)
            {
                if (s.Format == "Sets" || string.IsNullOrWhiteSpace(s.CardStock))
                    throw new LayoutException("Separate cards require Pads/Books and their own declared card stock.");
            }
            if (s.LabelX < 0 || s.LabelY < 0 || s.LabelX >= o.Front.Width || s.LabelY >= o.Front.Height || !double.IsFinite(s.LabelX + s.LabelY))
                throw new LayoutException("Copy labels must start inside the finished form.");
        }
    }

    /// <summary>
    /// Removes each excluded span from every current span, splitting where needed, with End treated
    /// as exclusive. For example, [0,100) minus [20,30) gives [0,20) and [30,100). Spans that do
    /// not overlap pass unchanged, and the result is sorted by Start.
    /// </summary>
    public static GangSpan[] Subtract(IEnumerable<GangSpan> source, IEnumerable<GangSpan> excluded)
    {
        var current = source.ToList();
        foreach (var x in excluded)
        {
            var next = new List<GangSpan>();
            foreach (var s in current)
            {
                if (x.End <= s.Start || x.Start >= s.End) { next.Add(s); continue; }
                if (x.Start > s.Start) next.Add(new GangSpan(s.Start, x.Start - s.Start));
                if (x.End < s.End) next.Add(new GangSpan(x.End, s.End - x.End));
            }
            current = next;
        }
        return current.OrderBy(s => s.Start).ToArray();
    }

    /// <summary>
    /// Skips `first` units across the spans in order, then takes `count` units, possibly across
    /// several spans. For example, slicing [0,20),[30,100) at first 25 for 10 skips all of the
    /// first span and 5 of the second, giving [35,45).
    /// </summary>
    public static GangSpan[] Slice(GangSpan[] spans, int first, int count)
    {
        if (first < 0 || count < 0 || first + count > spans.Sum(s => s.Count)) throw new LayoutException("Unit range is outside its allocation.");
        var output = new List<GangSpan>();
        foreach (var s in spans)
        {
            // `skipped` consumes as much of the remaining offset as this span holds, and `first`
            // reaches zero once the offset is used up.
            var skipped = Math.Min(first, s.Count);
            first -= skipped;
            var taken = Math.Min(count, s.Count - skipped);
            if (taken > 0)
            {
                output.Add(new GangSpan(s.Start + skipped, taken));
                count -= taken;
            }
            if (count == 0) break;
        }
        return output.ToArray();
    }

    /// <summary>
    /// Unit indices run from 0 to Quantity, plus AllowedOverrun when `overrun` is set.
    /// </summary>
    public static GangSpan[] Available(GangPool pool, GangOrder order, bool overrun = false)
    {
        var excluded = new List<GangSpan>();
        foreach (var run in pool.Runs)
            foreach (var a in run.Plan.Allocations.Where(a => a.OrderId == order.Id))
            {
                // Outcome First and Count are offsets into the allocation's own spans, so Slice
                // turns them back into unit indices. Units whose outcome is not good are removed
                // from the exclusion and become available again. Allocated units with no recorded
                // outcome stay excluded as reserved work.
                var bad = run.Outcomes.Where(v => v.OrderId == order.Id && !v.Good).SelectMany(v => Slice(a.Spans, v.First, v.Count));
                excluded.AddRange(Subtract(a.Spans, bad));
            }
        return Subtract(new[] { new GangSpan(0, order.Quantity + (overrun ? order.AllowedOverrun : 0)) }, excluded);
    }

    /// <summary>
    /// Accepted counts good outcomes only, while Outstanding is units allocated minus all recorded
    /// outcomes, good or not, for the order.
    /// </summary>
    public static int Accepted(GangPool pool, string id) => pool.Runs.Sum(r => r.Outcomes.Where(o => o.OrderId == id && o.Good).Sum(o => o.Count));
    public static int Outstanding(GangPool pool, string id) => pool.Runs.Sum(r => r.Plan.Allocations.Where(a => a.OrderId == id).Sum(a => a.Quantity) - r.Outcomes.Where(o => o.OrderId == id).Sum(o => o.Count));

    /// <summary>
    /// Two orders can share a sheet only when these keys are equal. Stock, ink set and finish are
    /// trimmed and upper-cased, and finish is left empty when mixed finishing is allowed. NCR adds
    /// its colours, feed order and stacking flag; other products add FLAT.
    /// </summary>
    static string Compatibility(GangOrder o, bool mixed = false) =>
        string.Join('|', o.Stock.Trim().ToUpperInvariant(), o.Process, o.InkSet.Trim().ToUpperInvariant(), o.Inks,
            mixed ? "" : o.Finish.Trim().ToUpperInvariant(),
            o.Product == GangProduct.Ncr
                ? "NCR/" + string.Join(',', o.Ncr.Colours) + "/" + string.Join(',', o.Ncr.FeedOrder) + "/" + o.Ncr.LastPrintedOnTop
                : "FLAT");
    /// <summary>
    /// The lead is the highest-priority ready order. Run lengths are tried in ascending order, and
    /// each failure message overwrites the previous one, so only the last is reported.
    /// </summary>
    public static GangProposal[] Compare(GangPool pool, GangRunSettings settings)
    {
        Validate(settings);
        foreach (var add in pool.Orders) Validate(add);
        static IEnumerable<GangOrder> Priority(IEnumerable<GangOrder> orders) =>
            orders.OrderBy(o => o.Service).ThenBy(o => o.Service == GangService.Standard ? o.Received : o.Due).ThenBy(o => o.Received).ThenBy(o => o.Id, StringComparer.Ordinal);
        var ready = Priority(pool.Orders.Where(o => o.Ready && !settings.Exclude.Contains(o.Id) && Available(pool, o).Length != 0)).ToArray();
        if (ready.Length == 0) throw new LayoutException("No ready unallocated orders. Review artwork, release a hold, or record the outcome of reserved work.");
        var lead = ready[0];
        int demand = Available(pool, lead).Sum(s => s.Count);
        var candidates = new HashSet<int> { demand };
        int matching = 0;
        // Computes a running greatest common divisor of the available units of every order
        // compatible with the lead, the lead included. Starting from 0, gcd(0, b) is b, so 600 and
        // 400 units give 200.
        foreach (var o in ready.Where(o => Compatibility(o, settings.AllowMixedFinishing) == Compatibility(lead, settings.AllowMixedFinishing)))
        {
            int available = Available(pool, o).Sum(s => s.Count);
            int a = matching, b = available;
            while (b != 0)
            {
                int r = a % b;
                a = b;
                b = r;
            }
            matching = a;
        }
        if (matching > 0) candidates.Add(matching);
        // Estimates positions per sheet by area alone, ignoring margins and gaps, clamped to
        // 1..128. A 450×320 sheet with 90×50 items gives 144000/4500 = 32.
        int perSheet = Math.Min(MaximumPositions, Math.Max(1, (int)(settings.Width * settings.Height / (lead.Front.Width * lead.Front.Height))));
        // Adds the run length that would cover the lead's demand with 1 to perSheet positions. For
        // 1000 units on 3 positions the length is ceil(1000/3) = 334.
        for (int cuts = 1; cuts <= perSheet; cuts++) candidates.Add((int)Math.Ceiling(demand / (double)cuts));
        // A fixed Cycles setting replaces every derived candidate.
        if (settings.Cycles > 0) candidates = new() { settings.Cycles };
        string failure = "No supported run length.";
        var proposals = new List<GangProposal>();
        foreach (var c in candidates.Where(n => n > 0 && n <= 100000).Order())
            try { proposals.Add(Plan(pool, settings, ready, c)); } catch (LayoutException ex) { failure = ex.Message; }
        if (proposals.Count == 0) throw new LayoutException(failure + " Check sheet size, run length, stock/feed and the lead order's split policy.");
        // Ranking puts first proposals whose lead allocation covers its whole demand, then those
        // with more orders. Next come more allocated-and-available units per physical sheet, then
        // lower cost with unknown cost last, then fewer sheets. At most 24 proposals are kept.
        // First() is the lead's allocation, because the lead is processed first and Plan throws if
        // it does not fit.
        return proposals
            .OrderByDescending(p => p.Allocations.First().Quantity >= demand).ThenByDescending(p => p.Allocations.Length)
            .ThenByDescending(p => p.Allocations.Sum(a => Math.Min(a.Quantity, Available(pool, p.Orders.Single(o => o.Id == a.OrderId)).Sum(s => s.Count))) / (double)p.PhysicalSheets)
            .ThenBy(p => p.TotalCost ?? decimal.MaxValue).ThenBy(p => p.PhysicalSheets).Take(24).ToArray();
    }

    static GangProposal Plan(GangPool pool, GangRunSettings s, GangOrder[] ready, int cycles)
    {
        var lead = ready[0];
        // The single starting free rectangle is the printable area plus one Gap. Every footprint
        // includes a trailing gap, so an item touching the far edge still fits.
        var open = new List<Rect> { new(s.Margin + s.SpeedHoleLane, s.Margin, s.Width - 2 * s.Margin - s.SpeedHoleLane + s.Gap, s.Height - s.Margin - Math.Max(s.Margin, s.Gripper) + s.Gap) };
        var placements = new List<GangPlacement>(); var allocations = new List<GangAllocation>(); var included = new List<GangOrder>();
        var notes = new List<string>();
        var warnings = new List<string> { "Good-sheet estimates exclude make-ready and spoilage. Bleed retains existing artwork only; inspect every source edge. " +
                                          "Numbering/copy labels print process black; include Black in the declared ink set." };
        var partitions = new List<string>();
        // Press minutes are setup plus cycles divided by the hourly rate; 30 minutes setup and
        // 5000 cycles at 2500 per hour give 150.
        double schedule = s.SetupMinutes + 60.0 * cycles / s.CyclesPerHour;
        int finishingMinutes = 0;
        foreach (var o in ready)
        {
            if (Compatibility(o, s.AllowMixedFinishing) != Compatibility(lead, s.AllowMixedFinishing))
            {
                notes.Add($"{o.Reference}: different stock, process, inks, stock cycle or finishing route.");
                continue;
            }
            if (o.Product == GangProduct.Ncr && o.Process == "Digital" && !o.Ncr.DigitalStockConfirmed)
            {
                if (o == lead) throw new LayoutException("Confirm suitable digital NCR stock.");
                notes.Add($"{o.Reference}: digital NCR stock not confirmed.");
                continue;
            }
            // When the last-printed part ends on top, the reversed feed order must read
            // 0..Parts-1; otherwise the feed order itself must.
            if (o.Product == GangProduct.Ncr && !(o.Ncr.LastPrintedOnTop ? o.Ncr.FeedOrder.Reverse() : o.Ncr.FeedOrder).SequenceEqual(Enumerable.Range(0, o.Ncr.Parts)))
            {
                if (o == lead) throw new LayoutException("Stock feed and output stack do not produce all parts from Top to Bottom.");
                notes.Add($"{o.Reference}: stock feed / output order needs correction.");
                continue;
            }
            // An order is skipped only when its own finishing time pushes completion past the
            // lead's due time while the lead would otherwise meet it. If the lead is late anyway,
            // the order is still added.
            if (o != lead && s.StartAt.AddMinutes(schedule + finishingMinutes + o.FinishingMinutes) > lead.Due)
            {
                if (s.StartAt.AddMinutes(schedule + finishingMinutes) <= lead.Due)
                {
                    notes.Add($"{o.Reference}: finishing would delay the lead beyond its promised time.");
                    continue;
                }
            }
            var spans = Available(pool, o);
            int available = spans.Sum(x => x.Count);
            // `need` is the number of positions that covers the order's available units; 1000
            // units at 334 cycles need 3.
            int need = (int)Math.Ceiling(available / (double)cycles);
            int before = placements.Count;
            // Snapshots of the free rectangles and the partition count let a rejected order be
            // fully rolled back.
            var previousOpen = open.ToList();
            int previousNotes = partitions.Count;
            for (int add = 0; add < need && placements.Count < MaximumPositions; add++)
            {
                // Tries each free rectangle in each allowed rotation, with the footprint equal to
                // the finished size plus bleed on both sides plus one gap. Grid fit count wins
                // first when enabled, then least leftover area, then top, left and unrotated. The
                // 1e-7 tolerance absorbs floating-point error.
                var all = open.SelectMany((r, i) => (o.AllowRotation ? new[] { 0, 90 } : new[] { 0 }).Select(rot => new { R = r, I = i, Rot = rot,
                    W = (rot == 0 ? o.Front.Width : o.Front.Height) + 2 * s.Bleed + s.Gap, H = (rot == 0 ? o.Front.Height : o.Front.Width) + 2 * s.Bleed + s.Gap }))
                    .Where(c => c.W <= c.R.W + 1e-7 && c.H <= c.R.H + 1e-7)
                    .OrderByDescending(c => s.PreferGridFit ? Math.Floor((c.R.W + 1e-7) / c.W) * Math.Floor((c.R.H + 1e-7) / c.H) : 0)
                    .ThenBy(c => c.R.W * c.R.H - c.W * c.H).ThenBy(c => c.R.Y).ThenBy(c => c.R.X).ThenBy(c => c.Rot).ToArray();
                if (all.Length == 0) break;
                var choice = all[0];
                open.RemoveAt(choice.I);
                // Guillotine split: the strip below the item keeps the full rectangle width, and
                // the piece to the right is only as tall as the item, so the free rectangles never
                // overlap.
                if (choice.R.H - choice.H > 1e-7) open.Add(new Rect(choice.R.X, choice.R.Y + choice.H, choice.R.W, choice.R.H - choice.H));
                if (choice.R.W - choice.W > 1e-7) open.Add(new Rect(choice.R.X + choice.W, choice.R.Y, choice.R.W - choice.W, choice.H));
                partitions.Add($"Partition {placements.Count + 1}: strip y={choice.R.Y + choice.H - s.Gap:0.###} mm from x={choice.R.X:0.###} to {choice.R.X + choice.R.W - s.Gap:0.###}; separate x={choice.R.X + choice.W - s.Gap:0.###}. Trim bleed/gaps after separating. Coordinates from sheet top-left.");
                // The placement origin is shifted by the bleed, and its size is the finished size
                // with bleed and gap removed, in the chosen rotation.
                placements.Add(new GangPlacement(o.Id, add, choice.R.X + s.Bleed, choice.R.Y + s.Bleed, choice.W - 2 * s.Bleed - s.Gap, choice.H - 2 * s.Bleed - s.Gap, choice.Rot));
            }
            int placedHere = placements.Count - before;
            // Capacity is what this order's positions can produce over the run, limited to its
            // available units.
            int capacity = Math.Min(available, placedHere * cycles);
            // An order is rejected when nothing fit, when it may not split but cannot be fully
            // covered, or when offset positions would be left spare. Spare offset positions are
            // rejected for numbered orders and for overage beyond the allowed overrun. A rejected
            // lead fails this whole run length.
            if (placedHere == 0 || (!o.AllowSplit && capacity < available) ||
                (o.Process == "Offset" && capacity < placedHere * cycles && (o.Numbers.Enabled || placedHere * cycles - available > o.AllowedOverrun)))
            {
                placements.RemoveRange(before, placedHere); open = previousOpen; partitions.RemoveRange(previousNotes, partitions.Count - previousNotes);
                notes.Add($"{o.Reference}: insufficient compatible space for its split policy.");
                if (o == lead) throw new LayoutException("Lead does not fit.");
                continue;
            }
            if (o.AllowSplit && placedHere < need && capacity >= cycles) capacity = placedHere * cycles;
            // When the positions overproduce by no more than the allowed overrun, units are taken
            // from the range extended by the overrun. For example, 3×334 = 1002 against 1000
            // available with an overrun of 5 allocates 1002.
            if (!o.Numbers.Enabled && o.AllowedOverrun > 0 && placedHere * cycles > available && placedHere * cycles - available <= o.AllowedOverrun)
            {
                var withOverrun = Available(pool, o, true);
                capacity = Math.Min(placedHere * cycles, withOverrun.Sum(x => x.Count));
                spans = withOverrun;
                warnings.Add(o.Reference + $": {Math.Max(0, capacity - available)} permitted extra items; not automatically billable or dispatched.");
            }
            // Allocates the first `capacity` units of the order's free ranges, in index order,
            // together with its position count.
            allocations.Add(new GangAllocation(o.Id, Slice(spans, 0, capacity), placedHere));
            included.Add(o); finishingMinutes += o.FinishingMinutes;
            if (capacity < available) warnings.Add(o.Reference + $": {available - capacity} units remain for another run; original age and deadline retained. Additional setup/time is not included in this run's cost.");
            if (capacity < placedHere * cycles) warnings.Add(o.Reference + ": unused digital positions are blank; offset output requires a separate exact run or approved overrun.");
            // Thrown after the order is added, so any offset order still leaving spare positions
            // discards this whole candidate length in Compare.
            if (o.Process == "Offset" && capacity < placedHere * cycles) throw new LayoutException("Offset plates cannot change occupied positions during the run.");
            if (o.Product == GangProduct.Ncr && o.Ncr.Format != "Sets" && string.IsNullOrWhiteSpace(o.Ncr.ClampSetup))
                warnings.Add(o.Reference + ": pressure-sensitive NCR: guillotine setup is missing. Record machine, pressure/mode/units and lift before cutting.");
        }
        // Held orders that still have unallocated units are listed with their hold reason.
        foreach (var o in pool.Orders.Where(o => !o.Ready && Available(pool, o).Length != 0)) notes.Add(o.Reference + ": " + o.HoldReason);
        // NCR uses one blank per part per cycle, and any included back doubles impressions. Offset
        // plates are parts (NCR) or sides times the lead's ink count.
        int blanks = cycles * (lead.Product == GangProduct.Ncr ? lead.Ncr.Parts : 1);
        int impressions = blanks * (included.Any(o => o.Back is not null) ? 2 : 1);
        int plates = lead.Process == "Offset" ? (lead.Product == GangProduct.Ncr ? lead.Ncr.Parts : included.Any(o => o.Back is not null) ? 2 : 1) * lead.Inks : 0;
        var finish = schedule + finishingMinutes; var completed = s.StartAt.AddMinutes(finish);
        foreach (var o in included) if (completed > o.Due) warnings.Add(o.Reference + ": modelled completion is after its promised date; an explicit release exception is required.");
        var charges = new[] { ("plates", s.PlateCost, plates), ("setup", s.SetupCost, 1), ("stock", s.SheetCost, blanks), ("impressions", s.SideCost, impressions),
            ("finishing", s.FinishingCostPerOrder, included.Count) };
        // Any charge with a positive quantity but an unknown rate, and any NCR card stock, is
        // listed as missing. That makes the proposal's total cost null, while the separate total
        // counts unknown rates as zero.
        var missing = charges.Where(t => t.Item3 > 0 && t.Item2 is null).Select(t => t.Item1)
            .Concat(included.Any(o => o.Ncr.Cover is not null || o.Ncr.Backing is not null) ? new[] { "separate card stock / card printing" } : Array.Empty<string>()).ToArray();
        decimal total = charges.Sum(t => t.Item2.GetValueOrDefault() * t.Item3);
        var proposal = new GangProposal(Guid.NewGuid().ToString("N"), pool.Revision, s, cycles, included.ToArray(), placements.ToArray(), allocations.ToArray(), notes.ToArray(), warnings.ToArray(), partitions.ToArray(), completed, blanks, impressions, plates, total, missing.Length == 0 ? total : null, missing);
        var guide = GangCutting.Create(proposal);
        // Cutting instructions come from the generated guide's description, with the description's
        // second line removed.
        return proposal with { Cuts = GangCutting.Describe(proposal, guide).Split('\n').Where((_, i) => i != 1).ToArray() };
    }

    public static void Validate(GangRunSettings s)
    {
        // Duplex must be a defined value other than the enum default.
        if (new[] { s.Width, s.Height, s.Margin, s.Gripper, s.Bleed, s.Gap, s.SpeedHoleLane }.Any(x => !double.IsFinite(x) || x < 0) ||
            s.Width is < 50 or > 2000 || s.Height is < 50 or > 2000 || s.Margin < 0 || s.Bleed > 10 || s.Cycles is < 0 or > 100000 || s.CyclesPerHour is < 1 or > 1000000 || s.SetupMinutes is < 0 or > 100000 ||
            !Enum.IsDefined(s.Duplex) || s.Duplex == default(DuplexMode))
            throw new LayoutException("Use a 50–2,000 mm sheet, non-negative margins, valid rates, and a declared duplex flip for mixed backs.");
        // The printable width and height must stay positive after margins, the gripper and the
        // speed-hole lane. Registration marks need margins of 8 mm or more.
        if (s.Width - 2 * s.Margin - s.SpeedHoleLane <= 0 || s.Height - s.Margin - Math.Max(s.Margin, s.Gripper) <= 0 || (s.Marks && s.Margin < 8))
            throw new LayoutException("Margins/feed lane leave no printable region, or registration marks need at least 8 mm margins.");
        if (s.SeparationMarks && s.Margin < 4) throw new LayoutException("Separation marks need at least 4 mm sheet margins.");
        if ((s.JobMarks ?? false) && s.Margin < 4) throw new LayoutException("Job trim marks need at least 4 mm sheet margins.");
        if (s.SpeedHoleLane > 0 && string.IsNullOrWhiteSpace(s.SpeedHoleInstructions)) throw new LayoutException("Enter the actual speed-hole/feed instructions for the reserved left-hand lane.");
        // Null costs pass, because a null value does not match the range pattern, and count as
        // unknown.
        if (new[] { s.PlateCost, s.SetupCost, s.SheetCost, s.SideCost, s.FinishingCostPerOrder }.Any(x => x is < 0 or > 1000000))
            throw new LayoutException("Costs must be blank (unknown) or non-negative, up to 1,000,000.");
    }
    /// <summary>
    /// A free rectangle in sheet millimetres from the top-left corner, in which each width and
    /// height includes one trailing gap.
    /// </summary>
    record Rect(double X, double Y, double W, double H);
}
