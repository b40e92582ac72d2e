/*
 * Builds a guillotine cutting plan from a placed sheet and renders it as text. Create first widens
 * every placement by the bleed into an envelope and rejects envelopes that leave the sheet or
 * overlap. It then splits the whole sheet recursively through clear gaps between envelopes, and
 * trims each single-job piece down to its artwork. Every cut is appended to a shared step list
 * whose count also names the resulting pieces, and each finished job adds one pile. Describe turns
 * a finished guide back into operator lines.
 */
using System.Globalization;

namespace RenraVik.Core;

public static class GangCutting
{
    /// <summary>
    /// Tolerance in sheet units for every geometric comparison, so edges closer than 0.001 count as
    /// equal.
    /// </summary>
    private const double E = .001;

    public static GangCutGuide Create(GangProposal plan)
    {
        GangPlanning.Validate(plan.Settings);
        var count = plan.Placements.Length;
        if (count is < 1 or > 128) throw new LayoutException("A cutting guide needs 1–128 placed items.");
        var bleed = plan.Settings.Bleed;
        var steps = new List<GangCutStep>();
        var piles = new List<GangCutPile>();
        var all = plan.Placements;
        // Envelope example: X=10, Width=90 with bleed 3 gives X=7, Width=96.
        var envelopes = all.Select(p => new PageRectangle(p.X - bleed, p.Y - bleed, p.Width + 2 * bleed, p.Height + 2 * bleed)).ToArray();
        for (var i = 0; i < all.Length; i++)
        {
            var e = envelopes[i];
            // Rejects non-finite or empty envelopes and any edge beyond the sheet by more than E.
            if (!new[] { e.X, e.Y, e.Width, e.Height }.All(double.IsFinite) || e.Width <= 0 || e.Height <= 0 || e.X < -E || e.Y < -E || e.X + e.Width > plan.Settings.Width + E || e.Y + e.Height > plan.Settings.Height + E)
                throw new LayoutException("A job's trim/bleed lies outside the cutting sheet.");
            // Each pair is tested once; overlap needs more than E in both axes, so envelopes that
            // only share an edge are accepted.
            for (var j = 0; j < i; j++)
            {
                var o = envelopes[j];
                if (Math.Min(e.X + e.Width, o.X + o.Width) - Math.Max(e.X, o.X) > E && Math.Min(e.Y + e.Height, o.Y + o.Height) - Math.Max(e.Y, o.Y) > E)
                    throw new LayoutException("Jobs or their retained bleed overlap. Increase spacing before creating the cutting guide.");
            }
        }
        // Place every job using only local guillotine cuts. A cut may stop at its neighbours;
        // it never extends across an unrelated job or leftover bleed.
        void Range(string id, PageRectangle region, int[] indexes)
        {
            if (indexes.Length == 1) { Finish(id, region, indexes[0]); return; }
            // Gives an envelope's leading edge on the cut axis: X for vertical cuts, Y for
            // horizontal ones.
            double IsAxis(bool v, int i) => v ? envelopes[i].X : envelopes[i].Y;
            var options = new List<(bool V, double At, int[] A, int[] B)>();
            foreach (var vertical in new[] { false, true })
            {
                // Candidate cut lines are the trailing edges of the envelopes in this region.
                foreach (var end in indexes.Select(i => IsAxis(vertical, i) + (vertical ? envelopes[i].Width : envelopes[i].Height)).Distinct())
                {
                    var a = indexes.Where(i => IsAxis(vertical, i) + (vertical ? envelopes[i].Width : envelopes[i].Height) <= end + E).ToArray();
                    var b = indexes.Except(a).ToArray();
                    if (a.Length == 0 || b.Length == 0) continue;
                    var start = b.Min(i => IsAxis(vertical, i));
                    // Skips a candidate when some job on the far side starts before the edge,
                    // since the cut would pass through it; otherwise the cut sits mid-gap, e.g.
                    // end 100 and start 106 gives 103.
                    if (start < end - E) continue;
                    options.Add((vertical, (end + start) / 2, a, b));
                }
            }
            if (options.Count == 0) throw new LayoutException("This arrangement cannot be separated by clear guillotine cuts. Repack into rows/strips or prepare a different finishing method.");
            // Prefers the most even split, then horizontal before vertical because false sorts
            // first, then the lowest coordinate, so the result is deterministic.
            var best = options.OrderBy(x => Math.Abs(x.A.Length - x.B.Length)).ThenBy(x => x.V).ThenBy(x => x.At).First();
            var (left, right, ra, rb) = Cut(id, region, best.V, best.At, false, "Separate jobs; keep both pieces");
            // The A side is fully processed before the B side, so step numbers follow a
            // depth-first order.
            Range(left, ra, best.A); Range(right, rb, best.B);
        }
        (string Left, string Right, PageRectangle RegionA, PageRectangle RegionB) Cut(string id, PageRectangle r, bool vertical, double at, bool trim, string destination)
        {
            // Matches the number given to the step added below, so a step numbered n yields pieces
            // PnA and PnB.
            var count = steps.Count + 1;
            var a = "P" + count + "A";
            var b = "P" + count + "B";
            double start = vertical ? r.X : r.Y, end = vertical ? r.X + r.Width : r.Y + r.Height;
            // A cut on or next to a piece edge would leave a piece with no width.
            if (at <= start + E || at >= end - E) throw new LayoutException("Cut is not inside its current piece.");
            // A is always the left or top part and B the right or bottom part.
            var ra = vertical ? new PageRectangle(r.X, r.Y, at - r.X, r.Height) : new PageRectangle(r.X, r.Y, r.Width, at - r.Y);
            var rb = vertical ? new PageRectangle(at, r.Y, r.X + r.Width - at, r.Height) : new PageRectangle(r.X, at, r.Width, r.Y + r.Height - at);
            steps.Add(new(steps.Count + 1, id, vertical, at, r, a, b, trim, destination));
            return (a, b, ra, rb);
        }
        void Finish(string id, PageRectangle r, int index)
        {
            var p = all[index]; var order = plan.Orders.Single(o => o.Id == p.OrderId);
            var artwork = new PageRectangle(p.X, p.Y, p.Width, p.Height);
            // Trim the isolated piece down to its artwork with short cuts; no step extends across another job.
            foreach (var (vertical, at, piece) in new[] { (true, artwork.X, true), (true, artwork.X + artwork.Width, false), (false, artwork.Y, true), (false, artwork.Y + artwork.Height, false) })
            {
                var preserve = vertical ? piece ? r.X : r.X + r.Width : piece ? r.Y : r.Y + r.Height;
                // No trim is needed where the artwork edge already coincides with the piece edge,
                // such as with zero bleed.
                if (Math.Abs(at - preserve) < E) continue;
                var cut = Cut(id, r, vertical, at, true, order.Reference + " · final trim; " + (piece ? "A" : "B") + " is waste");
                // Later trims act on the kept piece, and the pile takes the final piece id.
                id = piece ? cut.Right : cut.Left; r = piece ? cut.RegionB : cut.RegionA;
            }
            var allocation = plan.Allocations.Single(a => a.OrderId == p.OrderId);
            // Earlier positions consume Cycles units each; Quantity 250 with Cycles 100 gives
            // position 2 → 50 and position 3 → 0.
            var q = Math.Clamp(allocation.Quantity - p.Position * plan.Cycles, 0, plan.Cycles);
            var marks = order.FinishingMarks.Length == 0 ? "" : " Finishing marks (unrotated job coordinates): " + GangFinishingMarks.Text(order.FinishingMarks);
            piles.Add(new(id, order.Id, p.Position + 1, artwork, q, order.Finish, order.Instructions + marks + (order.Product == GangProduct.Ncr ? " Clamp: " + order.Ncr.ClampSetup : ""))
            { LogicalSpans = q == 0 ? Array.Empty<GangSpan>() : GangPlanning.Slice(allocation.Spans, p.Position * plan.Cycles, q) });
        }
        // The recursion starts from the whole sheet as piece S and holds every placement index.
        Range("S", new PageRectangle(0, 0, plan.Settings.Width, plan.Settings.Height), Enumerable.Range(0, all.Length).ToArray());
        return new GangCutGuide(plan.Id, plan.Settings.Width, plan.Settings.Height, [.. steps], [.. piles]);
    }

    public static string Describe(GangProposal plan, GangCutGuide guide)
    {
        // Formats with up to three decimals and a culture-independent point.
        string N(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);
        var lines = new List<string> { "CUTTING / FINISHING GUIDE", $"Run {plan.Id} | {N(guide.Width)} x {N(guide.Height)} mm | {plan.Cycles} cycles",
            "Front-view sheet coordinates in mm from TOP LEFT. Keep this orientation; A = left/top, B = right/bottom.",
            "Coordinates are not guillotine back-gauge settings. Follow piece IDs in sequence; do not extend a local cut across the whole sheet.",
            "Separation cuts protect all retained bleed. Final trims remove the isolated job's surplus. Confirm machine/lift/clamp and a physical proof.",
            "Duplex: backs follow the chosen driver flip; cut using the FRONT-view map.", "" };
        // The span gives the piece's extent along the cut line, which is the Y range for a
        // vertical cut.
        foreach (var s in guide.Steps) lines.Add($"{s.Number}. {s.Piece}: {(s.Vertical ? "vertical x" : "horizontal y")}={N(s.Coordinate)}; span {N(s.Vertical ? s.Bounds.Y : s.Bounds.X)}–{N(s.Vertical ? s.Bounds.Y + s.Bounds.Height : s.Bounds.X + s.Bounds.Width)} -> {s.FirstPiece} / {s.SecondPiece}. {s.Destination}");
        lines.Add("\nDESTINATIONS / KEEP PILES IN POSITION ORDER");
        foreach (var p in guide.Piles)
        {
            var o = plan.Orders.Single(g => g.Id == p.OrderId);
            // End is exclusive, so the last number is End − 1, while unnumbered units are shown
            // one-based.
            var numbers = p.Quantity == 0 ? "blank" : string.Join(", ", p.LogicalSpans.Select(span => o.Numbers.Enabled ? $"numbers {o.Numbers.Text(span.Start)}–{o.Numbers.Text(span.End - 1)} (step {o.Numbers.Increment})" : $"original units {span.Start + 1}–{span.End}"));
            lines.Add($"{p.Piece}: {o.Reference} | position {p.Position} | {p.Quantity} {(o.Product == GangProduct.Ncr ? "sets" : "items")} | {numbers} | {N(p.Trim.Width)} x {N(p.Trim.Height)} mm | {p.Route}. {p.Instructions}");
        }
        return string.Join("\n", lines);
    }
}
