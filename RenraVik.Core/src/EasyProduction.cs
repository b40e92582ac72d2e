/*
 * Validates captured variable text and builds ganged renravik plans for compatible unattended
 * jobs. Create normalises every job (ready, unsplit, no overrun, standard service, staggered
 * receive times) and fixes the cycle count before taking the first proposal from
 * GangPlanning.Compare. It rejects that proposal unless every job is placed at full quantity.
 * AutoSize and AutoGang call Create on trial setups and drop any that throw LayoutException.
 * StackDescription turns an accepted proposal into operator instructions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenraVik.Core;

/// <summary>Captured variable copy: CSV headers, one row per finished item/set, and the text fields placed on the artwork.</summary>
public record GangTextData(string[] Headers, string[][] Rows, GangTextField[] Fields)
{
    /// <summary>
    /// Throws LayoutException on the first broken rule. Data must hold exactly one CSV row per
    /// ordered item, so row count is tied to o.Quantity.
    /// </summary>
    public static void Validate(GangOrder o)
    {
        var d = o.Data;
        // Any overrun would print items with no matching record, so only digital output with zero
        // allowed overrun is accepted.
        if (o.Process != "Digital" || o.AllowedOverrun != 0)
            throw new LayoutException("Captured variable text needs digital output without unrequested overruns.");
        // Headers must be unique ignoring case. Every row needs one non-null cell per header, each
        // at most 8192 characters.
        if (d.Headers == null || d.Rows == null || d.Fields == null || d.Headers.Length is < 1 or > 128 ||
            d.Rows.Length != o.Quantity || d.Rows.Length > 2000 || d.Fields.Length is < 1 or > 30 ||
            d.Headers.Any(string.IsNullOrWhiteSpace) || d.Headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != d.Headers.Length ||
            d.Rows.Any(row => row == null || row.Length != d.Headers.Length || row.Any(x => x == null || x.Length > 8192)))
            throw new LayoutException("Capture 1–2,000 CSV records, exactly one per finished item/set, and 1–30 text fields.");
        // The IsFinite check matters because NaN fails every comparison below and would otherwise
        // pass. A 0.001 mm tolerance absorbs rounding at the artwork's right and bottom edges.
        foreach (var f in d.Fields)
            if (f == null || f.Text == null || f.Text.Length > 8192 || !new[] { f.X, f.Y, f.Width, f.Height, f.Points }.All(double.IsFinite) ||
                f.X < 0 || f.Y < 0 || f.Width <= 0 || f.Height <= 0 || f.X + f.Width > o.Front.Width + .001 || f.Y + f.Height > o.Front.Height + .001
                || f.Points is < 4 or > 72)
                throw new LayoutException("Variable text fields must fit inside the finished artwork; use 4–72 point type.");
    }
}

/// <summary>A compatible unattended job and the number of sheet positions it occupies.</summary>
public record EasyProductionItem(GangOrder Order, int Positions = 1);

/// <summary>Complete setup: the shared sheet settings and the independent compatible jobs placed on it.</summary>
public record EasyProductionSetup(EasyProductionItem[] Items, GangRunSettings Sheet, int Version = 1);

/// <summary>Complete alternative sheet with its setup and planned layout.</summary>
public record EasySheetChoice(string Name, EasyProductionSetup Setup, GangProposal Plan)
{
    public override string ToString() => $"{Name} · {Plan.Placements.Length}-up · {Plan.Cycles:N0} cycles · {Plan.PhysicalSheets:N0} sheets";
}

public static class EasyProduction
{
    public static GangProposal Create(EasyProductionSetup setup)
    {
        // Up to 32 jobs, each with 1–128 positions, and no more than 128 positions in total across
        // the sheet.
        if (setup == null || setup.Version != 1 || setup.Items == null || setup.Items.Length is < 1 or > 32 ||
            setup.Items.Any(x => x == null || x.Order == null || x.Positions is < 1 or > 128) || setup.Items.Sum(x => x.Positions) > 128 ||
            setup.Sheet == null)
            throw new LayoutException("Add 1–32 jobs and up to 128 total positions.");
        // Allocations are later matched to jobs by OrderId with Single, so a repeated Id would
        // break that lookup.
        if (setup.Items.Select(x => x.Order.Id).Distinct().Count() != setup.Items.Length)
            throw new LayoutException("Each independent job/series needs its own identity. Use Duplicate as independent series.");
        // The sheet runs as many cycles as its slowest job needs. For example, 500 items on 2
        // positions need 250 cycles and 300 items on 1 position need 300, so cycles is 300.
        int cycles = setup.Items.Max(x => (int)Math.Ceiling(x.Order.Quantity / (double)x.Positions));
        var at = setup.Sheet.StartAt;
        // Each job's receive time is offset by one tick per index so they stay in setup order. Due
        // is pushed a year out so no deadline drives the choice.
        var orders = setup.Items.Select((x, i) => x.Order with { Ready = true, HoldReason = "", AllowSplit = false, AllowedOverrun = 0,
            Service = GangService.Standard, Received = at.AddTicks(i), Due = at.AddYears(1), FinishingMinutes = 0 }).ToArray();
        // The cycle count is fixed and all costs and setup time are cleared, so the proposal is
        // chosen on fit alone.
        var settings = setup.Sheet with { Cycles = cycles, PreferGridFit = true, Exclude = Array.Empty<string>(), SetupMinutes = 0,
            PlateCost = null, SetupCost = null, SheetCost = null, SideCost = null, FinishingCostPerOrder = null };
        // Only the first proposal Compare returns is used.
        var plan = GangPlanning.Compare(new GangPool(1, 0, orders, Array.Empty<GangRun>()), settings)[0];
        // Succeeds only if every order was placed with its whole quantity. Otherwise the planner's
        // hold reasons are appended to the message.
        if (plan.Orders.Length != orders.Length || plan.Allocations.Any(a => a.Quantity != orders.Single(o => o.Id == a.OrderId).Quantity))
            throw new LayoutException("All jobs must fit and share stock, process, inks, finishing and NCR parts/feed. " +
                string.Join(" ", plan.Held) + " Try Auto Size, fewer positions, or separate incompatible jobs.");
        return plan;
    }

    public static EasySheetChoice[] AutoSize(EasyProductionSetup setup)
    {
        var choices = new List<EasySheetChoice>();
        // Common stock sizes; Create still proves the selected press can take it.
        foreach (var stock in new[] { ("A4", 210.0, 297.0), ("SRA4", 225.0, 320.0), ("A3", 297.0, 420.0),
            ("SRA3", 320.0, 450.0), ("SRA2", 450.0, 640.0), ("SRA1", 640.0, 900.0) })
            foreach (bool landscape in new[] { true, false })
            {
                // Landscape puts the longer stock side across the width.
                var trial = setup with { Sheet = setup.Sheet with { Width = landscape ? stock.Item3 : stock.Item2, Height = landscape ? stock.Item2 : stock.Item3 } };
                try { choices.Add(new EasySheetChoice(stock.Item1 + (landscape ? " landscape" : " portrait"), trial, Create(trial))); }
                catch (LayoutException) { }    // this stock does not solve the job set
            }
        // Smallest sheet area first. OrderBy is stable, so equal areas keep
        // landscape-before-portrait order.
        return choices.OrderBy(x => x.Plan.Settings.Width * x.Plan.Settings.Height).ToArray();
    }

    public static EasySheetChoice[] AutoGang(EasyProductionSetup setup)
    {
        // Unlike Create, this leaves cycles at 0, so Compare picks positions per job, and costs
        // and setup time stay in play.
        if (setup.Items.Length is < 1 or > 32) throw new LayoutException("Add 1–32 compatible jobs first.");
        var at = setup.Sheet.StartAt;
        var orders = setup.Items.Select((x, i) => x.Order with { Ready = true, AllowSplit = false, AllowedOverrun = 0, Service = GangService.Standard,
            Received = at.AddTicks(i), Due = at.AddYears(1), FinishingMinutes = 0 }).ToArray();
        var settings = setup.Sheet with { Cycles = 0, PreferGridFit = true, Exclude = Array.Empty<string>() };
        var proposals = GangPlanning.Compare(new GangPool(1, 0, orders, Array.Empty<GangRun>()), settings);
        var choices = new List<EasySheetChoice>();
        // Only proposals that place every job are kept, tried with the fewest physical sheets
        // first.
        foreach (var plan in proposals.Where(p => p.Orders.Length == orders.Length).OrderBy(p => p.PhysicalSheets))
        {
            // Re-submit each proposal with the positions it allocated to every job; the complete plan must still fit.
            var actualItems = setup.Items.Select(x => x with { Positions = plan.Allocations.Single(a => a.OrderId == x.Order.Id).Positions }).ToArray();
            var trial = setup with { Items = actualItems };
            try
            {
                // Create recomputes cycles from the allocated positions, so the shown plan can
                // differ from the raw proposal.
                var actual = Create(trial);
                // Show each cycle count once.
                if (choices.All(x => x.Plan.Cycles != actual.Cycles))
                    choices.Add(new EasySheetChoice("Current sheet", trial, actual));
            }
            catch (LayoutException) { }
        }
        // Throws only when no proposal survives Create. At most eight distinct-cycle choices are
        // returned.
        if (choices.Count == 0) throw new LayoutException("These complete jobs cannot share this sheet. Check stock, parts/feed and finishing, or choose Auto Size.");
        return choices.Take(8).ToArray();
    }

    public static string StackDescription(GangProposal p)
    {
        // The first line summarises sheet size, cycle count and physical sheet count.
        var b = new List<string> { $"{p.Settings.Width:0.###} × {p.Settings.Height:0.###} mm · {p.Cycles:N0} cycles · {p.PhysicalSheets:N0} physical sheets" };
        b.Add("Artwork stays at 100%. Each position is a separate cut pile; assemble a job's piles in position order.");
        foreach (var o in p.Orders)
        {
            var alloc = p.Allocations.Single(a => a.OrderId == o.Id);
            b.Add($"\n{o.Reference}: {o.Quantity:N0} {(o.Product == GangProduct.Ncr ? "complete sets" : "items")} · {o.Front.Width:0.###} × {o.Front.Height:0.###} mm");
            foreach (var slot in p.Placements.Where(x => x.OrderId == o.Id).OrderBy(x => x.Position))
            {
                // Each slot covers Cycles consecutive items starting at Position × Cycles. With
                // 250 cycles, quantity 600 and position 2, start is 500 and end is min(750, 600) −
                // 1 = 599, giving 100 items; the other 150 cycles stay blank.
                int start = slot.Position * p.Cycles, end = Math.Min(start + p.Cycles, alloc.Quantity) - 1;
                // A slot whose start is past the last item gets no line.
                if (start <= end)
                    b.Add($"Position {slot.Position + 1} at {slot.X:0.###}, {slot.Y:0.###} mm: " +
                        (o.Numbers.Enabled ? o.Numbers.Text(start) + "–" + o.Numbers.Text(end) : $"items {start + 1}–{end + 1}") +
                        (o.Data == null ? "" : $" · CSV records {start + 1}–{end + 1}") + (end - start + 1 < p.Cycles ? " · remaining cycles blank" : ""));
            }
            if (o.Product == GangProduct.Ncr)
            {
                b.Add($"{o.Ncr.Parts} parts: " + string.Join(" → ", Enumerable.Range(0, o.Ncr.Parts).Select(i => o.Ncr.PartName(i) + " (" + o.Ncr.Colours[i] + ")")));
                // Lists the first few sets only, up to three, ending with an ellipsis.
                b.Add("Finished pile, top to bottom: " + string.Join("; ", Enumerable.Range(0, Math.Min(3, o.Quantity)).Select(i => (o.Numbers.Enabled ? o.Numbers.Text(i) : "set " + (i + 1)) + " on all " + o.Ncr.Parts + " parts")) + " …");
                // When the last printed sheet lands on top, the files hold cycles in reverse so
                // the pile still starts with set one.
                b.Add("Print feed: " + string.Join(" → ", o.Ncr.FeedOrder.Select(o.Ncr.PartName)) + ". Last printed sheet lands on " +
                    (o.Ncr.LastPrintedOnTop ? "TOP; files reverse cycles so the finished pile starts with the first set." : "BOTTOM."));
                b.Add($"{o.Ncr.Format} · {o.Ncr.SetsPerBook} sets per pad/book. Clamp setup: {o.Ncr.ClampSetup}");
            }
        }
        // The closing instructions apply to every job on the sheet.
        b.Add("\nPrint each output PDF once, in filename and page order, at actual size. Preserve stack continuity between files. Check a physical stock/feed proof before the full run. A3 full-sheet layouts require artwork clear of the printer's unprintable edges; this is not a borderless capability claim.");
        return string.Join("\n", b);
    }
}
