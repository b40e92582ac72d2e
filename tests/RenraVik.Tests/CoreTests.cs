// Tests of 013 RenraVik.Core: one short test per job, then the rules and error paths they rest on.
using System.Security.Cryptography;
using System.Text;
using RenraVik.Core;
using SharedPrinting;
using Xunit;

namespace RenraVik.Tests;

/// <summary>
/// Covers the core's layout and production computations directly, without the control service.
/// Imposer.Create turns source pages and LayoutSettings into a LayoutPlan of sheets and placements,
/// and most other calls, such as estimates, sheet edits and physical sheet counts, take that plan
/// as input. The helpers build identical pages and a 2 × 2 grid on a 297 × 420 sheet with crop
/// marks and sheet labels off, which tests vary with `with` expressions. Invalid input is expected
/// to surface as LayoutException throughout, including in licensing.
/// </summary>
public class CoreTests
{
    /// <summary>
    /// 64 characters, the length of a hex SHA-256 digest, used wherever an asset or quotation
    /// binding needs a hash; GangPlanningPutsUrgentOrdersFirstAndRefusesBadRuns shows a hash of the
    /// wrong form is refused.
    /// </summary>
    static readonly string Sha = new('A', 64);

    /// <summary>
    /// Page i gets source index i and a media box at the origin of the given size passed through
    /// Units.Pt; the other boxes are null and rotation is 0.
    /// </summary>
    static SourcePage[] Pages(int count, double widthMm = 105, double heightMm = 148) =>
        Enumerable.Range(0, count).Select(i => new SourcePage(i, new PdfBox(0, 0, Units.Pt(widthMm), Units.Pt(heightMm)), null, null, null, 0)).ToArray();

    /// <summary>
    /// Lists, for each sheet, the source index of each placement, with null where a cell is empty.
    /// </summary>
    static int?[][] Order(LayoutPlan plan) => plan.Sheets.Select(s => s.Placements.Select(p => p.SourceIndex).ToArray()).ToArray();

    /// <summary>
    /// Four cells per sheet; with marks and label off, only the grid settings shape the result.
    /// </summary>
    static LayoutSettings Grid(LayoutMode mode) => new() { Mode = mode, SheetWidth = 297, SheetHeight = 420, Rows = 2, Columns = 2, CropMarks = false, SheetLabel = false };

    // ---- jobs ----

    [Fact]
    public void NUpFillsSheetsInPageOrder()
    {
        var plan = Imposer.Create(Pages(5), Grid(LayoutMode.NUp));
        Assert.Equal(new[] { new int?[] { 0, 1, 2, 3 }, new int?[] { 4, null, null, null } }, Order(plan));
        // Five pages in four-up cells need two sheets; the second holds page 4 and three empty
        // cells, so BlankCount is 3.
        Assert.Equal(3, plan.BlankCount);
        // Scale 1 means the small pages keep their size and are not enlarged to fill their cells.
        Assert.All(plan.Sheets[0].Placements, p => Assert.Equal(1, p.Scale, 6));
    }

    [Fact]
    public void CutStackKeepsEachPileInOrder()
    {
        var plan = Imposer.Create(Pages(8), Grid(LayoutMode.CutStack));
        // Sheet 1 holds the even pages and sheet 2 the odd ones in the same cells, so cutting both
        // sheets and stacking the first on the second makes each pile run 0, 1 then 2, 3 and so
        // on.
        Assert.Equal(new[] { new int?[] { 0, 2, 4, 6 }, new int?[] { 1, 3, 5, 7 } }, Order(plan));
    }

    [Fact]
    public void RepeatFillsOneSheetWithTheSelectedPage()
    {
        var plan = Imposer.Create(Pages(3), Grid(LayoutMode.Repeat) with { SelectedPage = 1 });
        // Repeat ignores the page count and fills one sheet with SelectedPage, a zero-based index.
        Assert.Equal(new[] { new int?[] { 1, 1, 1, 1 } }, Order(plan));
    }

    [Fact]
    public void BookletNestsSpreadsForSaddleStitching()
    {
        var plan = Imposer.Create(Pages(8, 148, 210), new LayoutSettings { Mode = LayoutMode.Booklet, SheetWidth = 420, SheetHeight = 297, CropMarks = false, SheetLabel = false });
        // Each pair of the eight pages sums to 7, the outer spread 7 and 0 coming first; the four
        // sides are two fronts and two backs.
        Assert.Equal(new[] { new int?[] { 7, 0 }, new int?[] { 1, 6 }, new int?[] { 5, 2 }, new int?[] { 3, 4 } }, Order(plan));
        // Four plan sheets are two physical sheets because each sheet is printed on both sides.
        Assert.Equal(2, ProductionMath.PhysicalSheets(plan));
    }

    /// <summary>
    /// Gang order with an 85 × 55 front asset; all orders share the same received time and a due
    /// time seven days later unless a test changes them.
    /// </summary>
    static GangOrder Order(string reference, int quantity, GangService service = GangService.Standard) => new()
    {
        Reference = reference, Customer = "Test customer", Stock = "350gsm silk", Quantity = quantity, Ready = true, HoldReason = "",
        Service = service, Front = new GangAsset(Sha, 0, 85, 55), Received = DateTimeOffset.UnixEpoch, Due = DateTimeOffset.UnixEpoch.AddDays(7),
    };

    [Fact]
    public void GangPlanPlacesOrdersAndCutterGuideAccountsForEveryPosition()
    {
        var settings = new GangRunSettings { StartAt = DateTimeOffset.UnixEpoch };
        var lead = Order("A", 1000);
        // Compare returns proposals, and the test takes the first; B is received an hour after A
        // so A stays the lead order.
        var proposal = GangPlanning.Compare(new GangPool(1, 0, [lead, Order("B", 500) with { Received = DateTimeOffset.UnixEpoch.AddHours(1) }], []), settings)[0];
        Assert.Equal(2, proposal.Orders.Length);
        // Allocation may exceed the ordered quantity, so only a lower bound is checked.
        Assert.True(proposal.Allocations.Single(a => a.OrderId == lead.Id).Quantity >= 1000);
        Assert.Equal(proposal.Placements.Length, proposal.Allocations.Sum(a => a.Positions));
        var guide = GangCutting.Create(proposal);
        // The cutting guide makes one pile for each placement, and the pile quantities add up to
        // the allocated quantities.
        Assert.Equal(proposal.Placements.Length, guide.Piles.Length);
        Assert.Equal(proposal.Allocations.Sum(a => a.Quantity), guide.Piles.Sum(p => p.Quantity));
    }

    [Fact]
    public void FoldTemplateSplitsTheFlatFaceIntoPanelsAndFolds()
    {
        var t = Folding.Template(new FoldSettings(FoldScheme.RollThree, FoldInput.Panels, 297, 210, 2));
        // RollThree from panels gives three panels on each of two faces, so six input pages.
        Assert.Equal(6, t.Definition.InputPageCount);
        Assert.Equal(297, t.Outside.Sum(p => p.Width), 6);
        Assert.Equal(297, t.Inside.Sum(p => p.Width), 6);
        Assert.Equal(2, t.Lines.Count);
        // The tuck flap is the narrow panel, 2 mm narrower than the two outer panels.
        Assert.Equal((297 + 2) / 3.0 - 2, t.Inside.Min(p => p.Width), 6);
    }

    [Fact]
    public void CostEstimateChargesWholeRunsWasteAndLabour()
    {
        var plan = Imposer.Create(Pages(1), Grid(LayoutMode.Repeat));
        var e = ProductionMath.Estimate(plan, new StockProfile(PricePerSheet: 0.10m), new RunCosts(Quantity: 250, UnitsPerRun: 4, MakeReadySheets: 10, WastePercent: 5, SetupMinutes: 30));
        // 250 / 4 → 63 runs of one sheet; waste ceil(3.15) + 10 = 14; 77 sheets and 77 mono clicks.
        Assert.Equal((63, 63, 14, 77, 0, 77), (e.Runs, e.GoodSheets, e.WasteSheets, e.TotalSheets, e.ColourImpressions, e.MonoImpressions));
        // 7.70 is 77 sheets at 0.10 each and 0.77 comes from the 77 mono impressions; 10 matches
        // 30 setup minutes at the rate that makes 300 minutes cost 100 in the quotation test.
        Assert.Equal(7.70m + 0.77m + 10m, e.Total);
        Assert.Equal(e.Total / 250, e.PerItem);
    }

    [Fact]
    public void StockComparisonRanksPricedStocksAndKeepsFailures()
    {
        var current = new LayoutSettings { Mode = LayoutMode.Repeat, Rows = 1, Columns = 1, CropMarks = false, SheetLabel = false };
        var stocks = new[] { new StockProfile("SRA3", 320, 450, PricePerSheet: 0.30m), new StockProfile("A3", 297, 420, PricePerSheet: 0.10m), new StockProfile("Unpriced", 297, 420) };
        var rows = ProductionMath.CompareStocks(Pages(1, 85, 55), current, stocks, new EquipmentProfile(), new RunCosts(Quantity: 1000));
        // Priced stocks come first by estimated total, so the cheaper A3 leads SRA3, and the
        // unpriced stock comes last.
        Assert.Equal(new[] { "A3", "SRA3", "Unpriced" }, rows.Select(r => r.Stock));
        Assert.True(rows[0].SetsPerRun > 1 && rows[0].Estimate!.Total < rows[1].Estimate!.Total);
        // A stock without a price keeps its row with no estimate and an explanation mentioning the
        // price.
        Assert.Null(rows[2].Estimate);
        Assert.Contains("price", rows[2].Explanation);
    }

    [Fact]
    public void FinishingEstimateTimesCuttingFromLiftsAndStrokes()
    {
        var plan = Imposer.Create(Pages(1, 85, 55), Grid(LayoutMode.Repeat));
        var profile = new FinishingRateProfile { Cutting = new(true, 600, 15, 10, "Guillotine"), SheetsPerLift = 100, CutsPerLift = 6 };
        var e = FinishingEstimate.Create(plan, new StockProfile(Width: 297, Height: 420), new EquipmentProfile(), new RunCosts(Quantity: 1000, UnitsPerRun: 4), profile, Sha);
        Assert.True(e.CanApply);
        // 1000 items at 4 per run is 250 runs; 250 sheets at 100 sheets per lift is 2.5, rounded
        // up to 3 lifts.
        Assert.Equal((250, 3L), (e.Counts.FinishingRuns, e.Counts.CutterLifts));
        var cut = e.Operations.Single(o => o.Id == "cut");
        // 3 lifts × 6 strokes = 18 strokes at 600/h = 1.8 min, + 10% + 15 min setup.
        Assert.Equal(18, cut.Units);
        Assert.Equal(15 + 1.8 * 1.1, cut.TotalMinutes, 6);
        // The proposed cutting minutes taken into run costs are the cut operation's total.
        Assert.Equal(cut.TotalMinutes, e.ProposedCosts.CutMinutes, 6);
    }

    /// <summary>
    /// The last detail, 30, is the number of days added to the issue date to give ValidUntil.
    /// </summary>
    static QuotationRequest Quote(CostEstimate estimate, RunCosts costs, QuotationTerms terms) =>
        new(estimate, costs, new QuotationDetails("Q-1", "Customer", "Leaflets", "2026-01-15", 30), terms, new QuotationBinding(Sha, Sha));

    [Fact]
    public void QuotationAppliesMarkupDiscountDeliveryAndTax()
    {
        var costs = new RunCosts(Quantity: 100, UnitsPerRun: 1, WastePercent: 0, SetupMinutes: 300);
        var estimate = ProductionMath.Estimate(Imposer.Create(Pages(1), Grid(LayoutMode.NUp) with { Rows = 1, Columns = 1 }), new StockProfile(PricePerSheet: 0m), costs with { MonoClick = 0m });
        // With free paper and clicks, only the 300 setup minutes are charged, giving 100.
        Assert.Equal(100m, estimate.Total);
        var q = QuotationMath.Calculate(Quote(estimate, costs with { MonoClick = 0m }, new QuotationTerms(25m, 10m, 7.50m, 20m)));
        // Worked: markup 25% gives 125, discount 10% takes 12.50 to leave 112.50, delivery 7.50
        // makes 120, tax 20% is 24, total 144.
        Assert.Equal((125m, 12.50m, 112.50m, 120m, 24m, 144m), (q.GoodsBeforeDiscount, q.Discount, q.GoodsAfterDiscount, q.Subtotal, q.Tax, q.Total));
        Assert.Equal("2026-02-14", q.ValidUntil);
        // Verify is expected not to throw on a quotation that Calculate just produced.
        QuotationMath.Verify(q);
    }

    [Fact]
    public void BookCoverPlanLaysOutBackSpineFrontAndFolds()
    {
        var plan = BookCovers.Plan(new BookCoverSettings(BookCoverKind.Paperback, 148, 210, SpineMode: CoverSpineMode.CaliperEstimate, BodyPages: 200, SheetCaliper: 0.1, BindingAllowance: 1));
        // 200 body pages are 100 leaves at 0.1 mm each, 10 mm, plus the 1 mm binding allowance,
        // making an 11 mm spine.
        Assert.Equal(11, plan.Spine, 6);
        Assert.Equal(new[] { "Back", "Spine", "Front" }, plan.Panels.Select(p => p.Role));
        Assert.Equal(3 + 148 + 11 + 148 + 3, plan.Width, 6);
        // The folds sit at 3 + 148 = 151 and 151 + 11 = 162, the two edges of the spine.
        Assert.Equal(new[] { 151.0, 162.0 }, plan.FoldX);
    }

    [Fact]
    public void PageRangesParseOrdersRangesAndKeywords()
    {
        // Ranges are one-based in text and zero-based in the result, and the written order is kept
        // rather than sorted.
        Assert.Equal(new[] { 3, 0, 1, 2 }, PageRange.Parse("4,1-3", 8));
        Assert.Equal(new[] { 7, 6, 5, 4 }, PageRange.Parse("8..5", 8));
        Assert.Equal(new[] { 0, 2, 4 }, PageRange.Parse("odd", 5));
        // With blanks allowed, the blank keyword yields -1 in its place.
        Assert.Equal(new[] { 0, -1, 1 }, PageRange.Parse("1,blank,2", 2, blanks: true));
        // Page 9 of an eight-page document is out of range and throws.
        Assert.Throws<LayoutException>(() => PageRange.Parse("9", 8));
    }

    [Fact]
    public void UndoHistoryUndoesRedoesAndDropsTheOldest()
    {
        var history = new UndoHistory<string>(capacity: 2);
        history.Push("one", "a"); history.Push("two", "b"); history.Push("three", "c");
        // With capacity 2, the third push drops the oldest entry, "a".
        Assert.Equal(2, history.UndoCount);
        // Undo takes the current state and returns the saved one: "d" goes in, "c" comes out.
        Assert.Equal("c", history.Undo("d"));
        Assert.Equal("b", history.Undo("c"));
        // Nothing is left to undo, so the given state comes back unchanged.
        Assert.Equal("b", history.Undo("b"));
        Assert.Equal("c", history.Redo("b"));
        history.Push("four", "c");
        // A new push after undoing clears the redo list.
        Assert.Equal(0, history.RedoCount);
    }

    [Fact]
    public void LicenceGateRefusesWithoutALease()
    {
        // Both the tier check and the tool check throw when no lease is active.
        Assert.Throws<LayoutException>(() => Licensing.Require(LicenceTier.Office, "saving"));
        Assert.Throws<LayoutException>(() => Licensing.RequireTool("hotfolders"));
    }

    // ---- rules and error paths ----

    [Fact]
    public void LicenceTiersGradeToolsAndNoCallerNameWeakensAutomation()
    {
        Assert.Equal(LicenceTier.Office, Licensing.ToolTier("rotate"));
        Assert.Equal(LicenceTier.Business, Licensing.ToolTier("booklet"));
        Assert.Equal(LicenceTier.Automation, Licensing.ToolTier("hotfolders"));
        // Pro and Connect have the same value as Automation, so code comparing tiers treats them
        // alike.
        Assert.Equal(LicenceTier.Automation, LicenceTier.Pro);
        Assert.Equal(LicenceTier.Automation, LicenceTier.Connect);
    }

    [Fact]
    public void LeaseVerificationAcceptsOnlyASignedCurrentLeaseForThisComputer()
    {
        using var rsa = RSA.Create(2048);
        string key = rsa.ExportSubjectPublicKeyInfoPem(), device = new('D', 64);
        var now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
        long t = now.ToUnixTimeSeconds();
        var lease = new LicenceLease(1, "licence", "activation", device, 2, 1, "trial30", t, t + 72 * 3600, t + 30L * 86400, "test@example.invalid");
        // The payload is the lease serialised with Licensing.Json and base64-encoded; the
        // signature is RSA-PSS with SHA-256 over the lease's WireMessage, not over the payload
        // bytes.
        SignedLicence Sign(LicenceLease l) => new(Convert.ToBase64String(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(l, Licensing.Json)), Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(l.WireMessage()), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
        Assert.Equal(lease, Licensing.Verify(Sign(lease), key, device, now));
        // The saved lease file (lease.json) round-trips through Licensing.Json.
        var saved = System.Text.Json.JsonSerializer.Deserialize<SignedLicence>(System.Text.Json.JsonSerializer.Serialize(Sign(lease), Licensing.Json), Licensing.Json)!;
        Assert.Equal(lease, Licensing.Verify(saved, key, device, now));

        var signed = Sign(lease);
        // The payload of a lease with a different tier, paired with the original signature, no
        // longer matches the signed message.
        var forged = signed with { Payload = Sign(lease with { Tier = 3 }).Payload };
        using var other = RSA.Create(2048);
        Assert.Throws<LayoutException>(() => Licensing.Verify(forged, key, device, now));
        Assert.Throws<LayoutException>(() => Licensing.Verify(signed, other.ExportSubjectPublicKeyInfoPem(), device, now));
        Assert.Throws<LayoutException>(() => Licensing.Verify(signed, key, new string('E', 64), now));
        // The lease runs 72 hours from issue, so 73 hours later it has expired, and one second
        // before issue it is not yet valid.
        Assert.Throws<LayoutException>(() => Licensing.Verify(signed, key, device, now.AddHours(73)));
        Assert.Throws<LayoutException>(() => Licensing.Verify(signed, key, device, now.AddSeconds(-1)));
        // Correctly signed, but a lease running 73 hours from issue is refused while 72 hours is
        // accepted above.
        Assert.Throws<LayoutException>(() => Licensing.Verify(Sign(lease with { LeaseExpiresAt = t + 73 * 3600 }), key, device, now));
        Assert.Throws<LayoutException>(() => Licensing.Verify(signed with { Payload = "not base64" }, key, device, now));
        // Building the signed form throws for a lease without a licence expiry and for an unknown
        // tier, before any verification.
        Assert.Throws<LayoutException>(() => Sign(lease with { LicenceExpiresAt = null }));
        Assert.Throws<LayoutException>(() => Sign(lease with { Tier = 9 }));
    }

    [Fact]
    public void ChosenBleedBoxSizesThePlacement()
    {
        // The media is 10 mm larger than the 154 × 216 mm bleed box chosen for imposition.
        var page = new SourcePage(0, new PdfBox(0, 0, Units.Pt(164), Units.Pt(226)), null, null, new PdfBox(Units.Pt(5), Units.Pt(5), Units.Pt(154), Units.Pt(216)), 0);
        // With Box = Bleed, the 154 × 216 bleed box, not the 164 × 226 media box, sets the
        // placement size.
        var placement = Imposer.Create([page], Grid(LayoutMode.NUp) with { Rows = 1, Columns = 1, Box = BoxKind.Bleed }).Sheets[0].Placements[0];
        Assert.Equal((154, 216), (Math.Round(placement.Width, 6), Math.Round(placement.Height, 6)));
    }

    [Fact]
    public void ImposerRefusesInvalidLayouts()
    {
        // Actual size keeps the 210 × 297 page, which cannot fit one cell of the 2 × 2 grid on a
        // 297 × 420 sheet.
        Assert.Throws<LayoutException>(() => Imposer.Create(Pages(1, 210, 297), Grid(LayoutMode.NUp) with { Scaling = Scaling.ActualSize }));
        Assert.Throws<LayoutException>(() => Imposer.Create(Pages(1), Grid(LayoutMode.NUp) with { Bleed = 3, GutterX = 4 }));
        Assert.Throws<LayoutException>(() => Imposer.Create(Pages(1), Grid(LayoutMode.NUp) with { Mode = (LayoutMode)99 }));
        // An empty page list is refused rather than producing an empty plan.
        Assert.Throws<LayoutException>(() => Imposer.Create([], Grid(LayoutMode.NUp)));
    }

    [Fact]
    public void PairedFormsCountTwoPerSheetOnlyForBackedWork()
    {
        Assert.False(ProductionMath.Paired(Grid(LayoutMode.NUp)));
        Assert.True(ProductionMath.Paired(Grid(LayoutMode.NUp) with { Duplex = DuplexMode.LongEdge }));
        // Repeat work stays unpaired even with duplex set.
        Assert.False(ProductionMath.Paired(Grid(LayoutMode.Repeat) with { Duplex = DuplexMode.LongEdge }));
        Assert.True(ProductionMath.Paired(Grid(LayoutMode.NUp) with { WorkStyle = PressWorkStyle.Sheetwise }));
        Assert.False(ProductionMath.Paired(Grid(LayoutMode.NUp) with { WorkStyle = PressWorkStyle.WorkAndTurn }));
        var duplex = Imposer.Create(Pages(8), Grid(LayoutMode.NUp) with { Duplex = DuplexMode.LongEdge });
        // Eight pages duplex make two plan sheets, a front and a back, that count as one physical
        // sheet.
        Assert.Equal(1, ProductionMath.PhysicalSheets(duplex));
        // The back takes the even pages' partners, mirrored left to right for a long-edge flip.
        Assert.Equal(new int?[] { 1, 3, 5, 7 }, Order(duplex)[1]);
        // The back's first placement, page 1, sits at the X of the front's second cell.
        Assert.Equal(duplex.Sheets[0].Placements[1].CellX, duplex.Sheets[1].Placements[0].CellX, 6);
    }

    [Fact]
    public void PressWorkStyleIndexesFollowTheWindowsChoiceLists()
    {
        // The main window and Easy imposition cast the index of their list (Standard, Sheetwise,
        // Work and turn, Work and tumble, Perfecting) to the style.
        var labels = Enumerable.Range(0, 5).Select(i => Imposer.Create(Pages(8), Grid(LayoutMode.NUp) with { WorkStyle = (PressWorkStyle)i }).Sheets[0].Label).ToArray();
        // The standard style adds no style suffix, so its label has no middle dot.
        Assert.DoesNotContain("·", labels[0]);
        Assert.EndsWith("Sheetwise", labels[1]);
        Assert.StartsWith("Work and turn", labels[2]);
        Assert.StartsWith("Work and tumble", labels[3]);
        Assert.EndsWith("Perfecting", labels[4]);
    }

    [Fact]
    public void ArtworkSheetEditsTurnChosenSlotsAboutTheirCentre()
    {
        // Targets side 2, the second plan sheet, and slot 1, the first placement; ranges here are
        // one-based.
        var edits = new[] { new SheetEdit(SheetEditTarget.Slots, SheetEditSides.Range, "2", "1", "rotate", 90, 0, 0, 0, "", 0) };
        var plan = Imposer.Create(Pages(8), Grid(LayoutMode.NUp) with { SheetEdits = edits });
        Assert.Empty(SheetEditing.ArtworkTransforms(plan, plan.Sheets[0]));
        var turned = SheetEditing.ArtworkTransforms(plan, plan.Sheets[1]);
        var p = plan.Sheets[1].Placements[0];
        Assert.Equal(new[] { 0 }, turned.Keys);
        // Placement Y is measured from the sheet top, while PDF y grows upward, so the centre's y
        // is the sheet height minus the distance down to the centre.
        double cx = Units.Pt(p.X + p.Width / 2), cy = Units.Pt(plan.Settings.SheetHeight - p.Y - p.Height / 2);
        var (x, y) = turned[0].Apply(cx, cy);
        // A rotation about the slot centre leaves the centre itself in place.
        Assert.Equal(cx, x, 6); Assert.Equal(cy, y, 6);
        // Clockwise: a point right of the centre moves below it.
        var (rx, ry) = turned[0].Apply(cx + 10, cy);
        Assert.Equal(cx, rx, 6); Assert.Equal(cy - 10, ry, 6);
        // Slot edits leave the whole sheet's geometry alone; a whole-sheet edit changes it.
        Assert.False(SheetEditing.ChangesWholeSheetGeometry(plan.Settings));
        Assert.True(SheetEditing.ChangesWholeSheetGeometry(plan.Settings with { SheetEdits = [edits[0] with { Target = SheetEditTarget.WholeSheet }] }));
    }

    [Fact]
    public void SheetEditsSelectSidesAndRefuseBadSteps()
    {
        var plan = Imposer.Create(Pages(12), Grid(LayoutMode.NUp) with { Duplex = DuplexMode.ShortEdge });
        SheetEdit Edit(SheetEditSides sides, string range = "all") => new(SheetEditTarget.WholeSheet, sides, range, "all", "shift", 1, 1, 0, 0, "", 0);
        // This duplex plan has four sides; fronts are the even indexes and backs the odd ones.
        Assert.Equal(new[] { 0, 2 }, SheetEditing.SelectedSides(plan, Edit(SheetEditSides.Front)));
        Assert.Equal(new[] { 1, 3 }, SheetEditing.SelectedSides(plan, Edit(SheetEditSides.Back)));
        // The range "4,2" selects sides 4 and 2 and returns them zero-based in ascending order.
        Assert.Equal(new[] { 1, 3 }, SheetEditing.SelectedSides(plan, Edit(SheetEditSides.Range, "4,2")));
        var simplex = Imposer.Create(Pages(12), Grid(LayoutMode.NUp));
        // A simplex plan has no backs, and Front selects every sheet.
        Assert.Empty(SheetEditing.SelectedSides(simplex, Edit(SheetEditSides.Back)));
        Assert.Equal(simplex.Sheets.Count, SheetEditing.SelectedSides(simplex, Edit(SheetEditSides.Front)).Length);
        // Imposer.Create validates sheet edits, so a side 9 or slot 999 outside the plan throws.
        Assert.Throws<LayoutException>(() => Imposer.Create(Pages(12), plan.Settings with { SheetEdits = [Edit(SheetEditSides.Range, "9")] }));
        Assert.Throws<LayoutException>(() => Imposer.Create(Pages(12), plan.Settings with { SheetEdits = [Edit(SheetEditSides.All) with { Target = SheetEditTarget.Slots, Slots = "999" }] }));
        Assert.Throws<LayoutException>(() => SheetEditing.ValidateFields(Edit(SheetEditSides.All) with { Target = SheetEditTarget.Viewport, Operation = "mask" }));
        // Scale with factor A = 0 is refused by the field check.
        Assert.Throws<LayoutException>(() => SheetEditing.ValidateFields(Edit(SheetEditSides.All) with { Operation = "scale", A = 0 }));
    }

    [Fact]
    public void ImprintChoosesPagesWrapsAndRequiresTheAddress()
    {
        var imprint = new PrinterImprint { Enabled = true, Name = "Press", Address = "1 Road\nTown", Placement = "Last page" };
        // Placement "Last page" puts the imprint only on index 2 of three pages.
        Assert.Equal(new[] { false, false, true }, Enumerable.Range(0, 3).Select(i => imprint.OnPage(i, 3)));
        // The address lines are joined to the name with ", ".
        Assert.Equal("Printed by Press, 1 Road, Town", imprint.Text(""));
        // Wraps at width 10 measured by the given function, here the string length.
        Assert.Equal(new[] { "Printed by", "Press, 1", "Road, Town" }, PrinterImprint.Wrap(imprint.Text(""), 10, s => s.Length));
        Assert.Throws<LayoutException>(() => (imprint with { Address = " " }).Validate(""));
        // Validation refuses an unknown placement even when the imprint is disabled.
        Assert.Throws<LayoutException>(() => (imprint with { Enabled = false, Placement = "Middle" }).Validate(""));
    }

    [Fact]
    public void CoverPlanRefusesImpossibleCovers()
    {
        Assert.Throws<LayoutException>(() => BookCovers.Plan(new BookCoverSettings(BookCoverKind.CaseWrap, Wrap: 0)));
        Assert.Throws<LayoutException>(() => BookCovers.Plan(new BookCoverSettings(BookCoverKind.DustJacket, FrontFlap: 200)));
        // A NaN face width is refused rather than carried into the panel sums.
        Assert.Throws<LayoutException>(() => BookCovers.Plan(new BookCoverSettings(FaceWidth: double.NaN)));
    }

    [Fact]
    public void GangPlanningPutsUrgentOrdersFirstAndRefusesBadRuns()
    {
        var settings = new GangRunSettings { StartAt = DateTimeOffset.UnixEpoch };
        var urgent = Order("URGENT", 100, GangService.SameDay) with { Received = DateTimeOffset.UnixEpoch.AddDays(1) };
        // The same-day order comes first although it was received a day after the standard one.
        var proposal = GangPlanning.Compare(new GangPool(1, 0, [Order("LATER", 100), urgent], []), settings)[0];
        Assert.Equal("URGENT", proposal.Orders[0].Reference);
        Assert.Throws<LayoutException>(() => GangPlanning.Validate(settings with { Duplex = DuplexMode.None }));
        Assert.Throws<LayoutException>(() => GangPlanning.Validate(Order("X", 1) with { Front = new GangAsset("bad", 0, 85, 55) }));
    }
}
