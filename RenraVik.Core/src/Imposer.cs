/*
 * Turns a list of source PDF pages and a LayoutSettings record into a LayoutPlan of sheet sides,
 * each holding placements in millimetres measured from the sheet's top-left corner. Create is the
 * entry point. Folded products go to FoldPlan. Offset work styles and booklets go to PressPlan,
 * which lays out one cell with BaseCreate and then repeats, reflects or rotates it into press
 * forms. Everything else goes to BaseCreate, or to ManualPlan for explicit placements. AutoFit and
 * its folded and booklet variants try portrait and landscape sheets with two rotations, keep every
 * candidate the planners accept, and return the one holding the most items. PressMargins widens
 * margins for gripper clearance before any geometry is measured, and Transform turns a finished
 * placement into the PDF matrix that draws the source page box on the sheet.
 */
using System.Globalization;

namespace RenraVik.Core;

public static class Imposer
{
    /// <summary>
    /// Named paper sizes in millimetres, each stored portrait with width before height.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, PaperSize> Papers =
        new Dictionary<string, PaperSize>
    {
        ["A0"] = (841, 1189), ["A1"] = (594, 841), ["A2"] = (420, 594), ["A3"] = (297, 420),
        ["A4"] = (210, 297), ["A5"] = (148, 210), ["A6"] = (105, 148), ["A7"] = (74, 105),
        ["SRA0"] = (900, 1280), ["SRA1"] = (640, 900), ["SRA2"] = (450, 640), ["SRA3"] = (320, 450),
        ["SRA4"] = (225, 320), ["SRA5"] = (160, 225), ["SRA6"] = (112, 160), ["SRA7"] = (80, 112),
        ["Letter"] = (215.9, 279.4),
    };


    /// <summary>
    /// Finds the largest whole-unit grid of one folded product at actual size. It measures the grid
    /// the same way FoldPlan does, then runs FoldPlan on each candidate so that only layouts the
    /// planner accepts are returned.
    /// </summary>
    private static LayoutSettings AutoFitFolds(IReadOnlyList<SourcePage> pages, LayoutSettings requested)
    {
        // A missing fold scheme fails here, before any candidate is measured, because the unit
        // size comes from the template.
        var template = Folding.Template(requested.Fold ?? throw new LayoutException("Choose a folding scheme and complete unfolded face size first."));
        var candidates = new List<LayoutSettings>();
        // Four candidates: portrait or swapped (landscape) sheet, each with the unit upright or
        // turned 90°.
        foreach (var landscape in new[] { false, true })
        foreach (var rotation in new[] { 0, 90 })
        {
            // Gripper clearance is added before measuring, so the usable area matches what
            // FoldPlan will compute. Scaling is forced to actual size because folded units are
            // never resized.
            var b = PressMargins(requested with
            {
                SheetWidth = landscape ? requested.SheetHeight : requested.SheetWidth,
                SheetHeight = landscape ? requested.SheetWidth : requested.SheetHeight,
                Rotation = rotation,
                Scaling = Scaling.ActualSize,
            });
            var combined = Combined(b.WorkStyle);
            var flipX = FoldFlipAcrossWidth(b);
            if (combined) // both halves use the same equal gaps; trimmed panels still meet at folds
            {
                // Equalises the margins on the flip axis exactly as FoldPlan does, so this
                // measurement and the later validation agree.
                b = flipX ? b with { Left = Math.Max(b.Left, b.Right), Right = Math.Max(b.Left, b.Right) } : b with { Top = Math.Max(b.Top, b.Bottom), Bottom = Math.Max(b.Top, b.Bottom) };
            }
            var usableW = b.SheetWidth - b.Left - b.Right;
            var usableH = b.SheetHeight - b.Top - b.Bottom;
            if (combined)
            {
                // Each combined half gets what is left after the central turn gap, split in two.
                if (flipX) usableW = (usableW - b.TurnGap) / 2;
                else usableH = (usableH - b.TurnGap) / 2;
            }
            // A folded band is the trim-size sheet itself; retained bleed only applies outside the bands.
            var unitW = rotation == 0 ? template.Width : template.Height;
            var unitH = rotation == 0 ? template.Height : template.Width;
            // The last gutter is added back because n units have only n − 1 gutters, and outer
            // bleed is taken off both sides. Example: usable 300, bleed 3, gutter 0, unit 95 gives
            // floor(294 / 95) = 3 columns. The tiny epsilon keeps an exact fit from being lost to
            // rounding.
            var columns = (int)Math.Clamp(Math.Floor((usableW - 2 * b.Bleed + b.GutterX + 0.000001) / (unitW + b.GutterX)), 0, 50);
            var rows = (int)Math.Clamp(Math.Floor((usableH - 2 * b.Bleed + b.GutterY + 0.000001) / (unitH + b.GutterY)), 0, 50);
            if (rows == 0 || columns == 0) continue;
            // Keeps within FoldPlan's 100-unit limit by trimming rows. Example: 12 columns × 10
            // rows becomes 12 × floor(100 / 12) = 12 × 8.
            if (rows * columns > 100) { rows = Math.Max(1, 100 / columns); }
            b = b with { Rows = rows, Columns = columns };
            // FoldPlan is the final check: panel sizes, marks and gaps it rejects drop the
            // candidate instead of stopping the search.
            try { FoldPlan(pages, b); candidates.Add(b); }
            catch (LayoutException) { /* artwork page boxes may not fill this template */ }
        }
        // OrderByDescending is stable, so on a tie the earliest candidate wins: portrait with no
        // rotation, then rotated, then landscape.
        return candidates.OrderByDescending(c => c.Rows * c.Columns).FirstOrDefault()
            ?? throw new LayoutException("No complete folded unit fits at actual size with this artwork, press method, bleed and margins. Confirm the source panel dimensions and flat size, then choose a larger renravik. Auto-fit does not resize a folded product.");
    }

    /// <summary>
    /// Chooses the axis across which the inside face mirrors the outside face. True means a
    /// left-to-right mirror. For the Standard style with no duplex it is also true, matching the
    /// manual left-to-right turn described in FoldPlan's warning. With duplex, a long-edge flip on
    /// a portrait sheet or a short-edge flip on a landscape or square sheet mirrors across the
    /// width.
    /// </summary>
    private static bool FoldFlipAcrossWidth(LayoutSettings s) => s.WorkStyle switch
    {
        PressWorkStyle.WorkAndTurn or PressWorkStyle.WorkAndTumble => FlipAcrossWidth(s),
        PressWorkStyle.Sheetwise => s.Gripper is GripperEdge.Bottom or GripperEdge.Top,
        PressWorkStyle.Perfecting => s.Gripper is GripperEdge.Left or GripperEdge.Right,
        _ => s.Duplex == DuplexMode.None || (s.Duplex == DuplexMode.LongEdge ? s.SheetWidth < s.SheetHeight : s.SheetWidth >= s.SheetHeight),
    };

    /// <summary>
    /// Builds folded-product sheets: every group of source pages becomes one complete unfolded
    /// unit, repeated over the rows × columns grid, with an outside and an inside face. Panels must
    /// match the template at the chosen scaling. Units are placed with panel outlines, fold lines
    /// and edge flags in FoldGeometry for the mark and preview code.
    /// </summary>
    private static LayoutPlan FoldPlan(IReadOnlyList<SourcePage> pages, LayoutSettings requested)
    {
        if (!Enum.IsDefined(requested.WorkStyle) || !Enum.IsDefined(requested.Gripper)) throw new LayoutException("Choose a valid folding press method and gripper edge.");
        var template = Folding.Template(requested.Fold ?? throw new LayoutException("Choose a folding scheme and complete unfolded face dimensions."));
        if (pages == null || pages.Count == 0) throw new LayoutException("Open the panel or two-face artwork PDF first.");
        // Flat-face input supplies exactly two pages per product, outside then inside. Panel input
        // supplies one page per panel in the template's order.
        var pagesPerProduct = template.Settings.Input == FoldInput.FlatFaces ? 2 : template.Definition.InputPageCount;
        // Example: three products of a six-panel fold need 18 pages, so 17 is rejected rather than
        // padded.
        if (pages.Count % pagesPerProduct != 0) throw new LayoutException($"{template.Definition.Name} requires complete groups of {pagesPerProduct} source pages in {template.Settings.Input} format. This PDF has {pages.Count}; supply explicit blank artwork for any intentionally blank panel. Nothing was padded or dropped.");
        if (requested.Rows * requested.Columns > 100) throw new LayoutException("Use at most 100 complete folded units per side or per half-form. Rows and columns repeat whole products, not individual panels.");
        if (requested.Creep != 0 || requested.RightBinding || requested.SignaturePages != 0) throw new LayoutException("Booklet creep, right binding and signature size do not apply to this fixed fold convention. Clear those booklet options before folding.");
        if (new[] { requested.GripperMargin, requested.TurnGap }.Any(x => !double.IsFinite(x) || x < 0 || x > 200)) throw new LayoutException("Gripper clearance and turn/tumble gap must be between 0 and 200 mm.");
        var s = PressMargins(requested);
        var combined = Combined(s.WorkStyle);
        var flipX = FoldFlipAcrossWidth(s);
        // The inside face is later mirrored across the whole sheet, not within its half. With
        // equal margins on that axis, the left half [Left, Left + half] mirrors exactly onto the
        // second half beyond the turn gap, because the sheet width is Left + Right + 2 × half +
        // TurnGap.
        if (combined) // both folded halves occupy the full usable sheet with equal gaps; the central gap is added once
            s = flipX ? s with { Left = Math.Max(s.Left, s.Right), Right = Math.Max(s.Left, s.Right) } : s with { Top = Math.Max(s.Top, s.Bottom), Bottom = Math.Max(s.Top, s.Bottom) };
        ValidateSettings(s);
        // Fold-line ticks are anchored around printed margins. Make the requirement explicit rather than silently
        // clipping marks off the sheet.
        if (template.Settings.Marks && new[] { s.Left, s.Right, s.Top, s.Bottom }.Min() < 4)
            throw new LayoutException("Fold ticks need at least 4 mm on all sheet margins. Increase margins or turn fold marks off.");
        // Both halves carry outer bleed into the central gap, so it needs room for two bleeds.
        if (combined && s.TurnGap < 2 * s.Bleed) throw new LayoutException("The turn/tumble gap must hold bleed from both complete folded units. Increase it to at least twice the retained bleed.");
        // A 90° or 270° rotation swaps the unit's width and height on the sheet.
        var landscape = s.Rotation % 180 != 0;
        var unitW = landscape ? template.Height : template.Width;
        var unitH = landscape ? template.Width : template.Height;
        var usableW = s.SheetWidth - s.Left - s.Right;
        var usableH = s.SheetHeight - s.Top - s.Bottom;
        if (combined) { if (flipX) usableW = (usableW - s.TurnGap) / 2; else usableH = (usableH - s.TurnGap) / 2; }
        var gridW = s.Columns * unitW + (s.Columns - 1) * s.GutterX;
        var gridH = s.Rows * unitH + (s.Rows - 1) * s.GutterY;
        // Outer bleed is counted on both sides of the grid only, never between units. The 0.001 mm
        // tolerance absorbs floating-point error on exact fits.
        if (gridW + 2 * s.Bleed > usableW + 0.001 || gridH + 2 * s.Bleed > usableH + 0.001)
            throw new LayoutException($"The {s.Columns} × {s.Rows} complete folded units need {gridW + 2 * s.Bleed:0.##} × {gridH + 2 * s.Bleed:0.##} mm including outer bleed, but this press region has {usableW:0.##} × {usableH:0.##} mm. Reduce repeats, rotate the whole unit or choose a larger sheet; fold sizes are not silently reduced.");
        // AlignX and AlignY range from 0 to 2, so half of each gives 0, ½ or 1 of the slack.
        // Example: 20 mm of slack with AlignX 1 starts the grid 10 mm in.
        var startX = s.Left + s.Bleed + (usableW - 2 * s.Bleed - gridW) * s.AlignX / 2;
        var startY = s.Top + s.Bleed + (usableH - 2 * s.Bleed - gridH) * s.AlignY / 2;
        // FoldSide fills these lists through closure; scales is read for the warning only after
        // every product has been placed.
        var sheets = new List<SheetSide>(); var units = new List<FoldUnit>(); var scales = new List<double>();

        // Combined work styles place both faces of a product on one form; otherwise outside and inside are separate forms.
        for (var product = 0; product < pages.Count / pagesPerProduct; product++)
        {
            // Both faces share one form: outside units in the first half, mirrored inside units in
            // the second half, all on one SheetSide.
            if (combined)
            {
                var placements = new List<Placement>();
                var form = sheets.Count;
                FoldSide(product, false, form, placements); FoldSide(product, true, form, placements);
                sheets.Add(new SheetSide(form,
                    $"{template.Definition.Name} · product {product + 1} · {WorkStyleName(s.WorkStyle)} · SAME form both passes", placements.AsReadOnly()));
            }
            else for (var inside = false; ; inside = !inside)
            {
                var placements = new List<Placement>();
                var form = sheets.Count;
                FoldSide(product, inside, form, placements);
                sheets.Add(new SheetSide(form, $"{template.Definition.Name} · product {product + 1} · {(inside ? "inside" : "outside")} · {WorkStyleName(s.WorkStyle)}", placements.AsReadOnly()));
                // The loop runs exactly twice per product, outside first and then inside, so
                // sheets alternate outside and inside forms.
                if (inside) break;
            }
        }
        var warnings = new List<string> {
            template.Definition.Convention,
            "Rows and columns repeat complete folded units. Trim rectangles meet at folds with no internal gutters; retained bleed is allowed only outside each complete unit.",
            "Fold-line positions and tuck are configured artwork geometry, not a qualified folding-machine program. Check a numbered physical dummy on the intended stock before production.",
        };
        warnings.AddRange(template.Instructions);
        if (s.Fold!.Input == FoldInput.FlatFaces) warnings.Add("Flat faces: each product is source page 1 outside, page 2 inside in reader-facing orientation. Existing artwork is not repaginated or changed for tuck; check its printed fold boundaries against the guides.");
        if (s.Fold.Tuck > 0) warnings.Add("Operator-set tuck: " + s.Fold.Tuck.ToString("0.###", CultureInfo.InvariantCulture) + " mm. This is the width difference between wide/narrow roll or double-parallel panels; gate wings are each this much shorter than half the centre, leaving twice this clearance at their meeting edges.");
        if (combined)
        {
            warnings.Add(WorkStyleName(s.WorkStyle) + ": use this same form for both passes. " +
                (s.WorkStyle == PressWorkStyle.WorkAndTurn ? "Keep the same gripper edge and change side lay." : "The opposite edge becomes the gripper; keep both feed edges clear.") +
                $" Separate complete units before folding; each physical sheet yields {2 * s.Rows * s.Columns} complete products.");
        }
        else warnings.Add(s.WorkStyle != PressWorkStyle.Standard ? $"{s.WorkStyle}: use separate outside/inside forms and confirm the selected gripper/feed direction with a numbered proof."
            : "Outside/inside forms are paired. " + (s.Duplex == DuplexMode.None ? "Manual two-pass convention: turn the sheet left-to-right; no reverse side was omitted." : "Use the selected duplex edge without a second driver rotation or imposition."));
        // The scaling warning shows only when some panel was fitted at other than 100%.
        if (scales.Any(k => Math.Abs(k - 1) > 0.00001)) warnings.Add($"Source artwork is proportionally fitted {scales.Min():P1}–{scales.Max():P1} into fixed panel sizes. The complete unfolded product remains {template.Width:0.###} × {template.Height:0.###} mm; print at Actual size.");

        (double X, double Y) UnitPoint(double x, double y, int rotation) => rotation switch
        {
            0 => (x, y),
            90 => (template.Height - y, x),
            180 => (template.Width - x, template.Height - y),
            _ => (y, template.Width - x),
        };

        // UnitPoint maps a point from the upright template frame into the unit frame after a
        // quarter-turn rotation. Any value other than 0, 90 or 180 is treated as 270. Example at
        // 90°: (x, y) becomes (template height − y, x). UnitRect turns all four corners and
        // returns their bounding box, because after a turn the original top-left corner is no
        // longer the minimum.
        FoldRectangle UnitRect(FoldRectangle rect, int rotation)
        {
            var corners = new[] { UnitPoint(rect.X, rect.Y, rotation), UnitPoint(rect.X + rect.Width, rect.Y, rotation), UnitPoint(rect.X, rect.Y + rect.Height, rotation), UnitPoint(rect.X + rect.Width, rect.Y + rect.Height, rotation) };
            var minX = corners.Min(p => p.X);
            var minY = corners.Min(p => p.Y);
            return new FoldRectangle(minX, minY, corners.Max(p => p.X) - minX, corners.Max(p => p.Y) - minY);
        }

        // Places one face of one product at every grid position. It adds one Placement per panel
        // to the caller's list and one FoldUnit to units.
        void FoldSide(int product, bool inside, int form, List<Placement> placements)
        {
            var templatePanels = inside ? template.Inside : template.Outside;
            var templateLines = inside ? template.InsideLines : template.OutsideLines;
            // The inside face turns the opposite way, and gains a half turn when the flip is
            // across the height. Example: rotation 90 with flipX gives (0 − 90 + 360) % 360 = 270;
            // without flipX it gives (180 − 90 + 360) % 360 = 90.
            var sideRotation = inside ? (((flipX ? 0 : 180) - s.Rotation) + 360) % 360 : s.Rotation;
            for (var row = 0; row < s.Rows; row++) for (var column = 0; column < s.Columns; column++)
            {
                var ox = startX + column * (unitW + s.GutterX); var oy = startY + row * (unitH + s.GutterY);
                // Inside units mirror across the full sheet width or height. This is why the
                // combined margins were equalised before this point.
                if (inside) { if (flipX) ox = s.SheetWidth - ox - unitW; else oy = s.SheetHeight - oy - unitH; }
                var outline = new FoldRectangle(ox, oy, unitW, unitH);
                var regions = new List<FoldPanelRegion>();
                // A flat-face product supplies one artwork page per printed face; its internal fold lines are
                // already in the artwork. Panel-sequenced products supply every folded panel in order.
                foreach (var panel in template.Settings.Input == FoldInput.FlatFaces
                    ? new[] { new FoldPanel(inside ? 2 : 1, inside ? "Inside face" : "Outside face", 0, 0, template.Width, template.Height, 0) }
                    : templatePanels.ToArray())
                {
                    // Panel page numbers are 1-based within the product. Example: the second
                    // product (index 1) of a six-panel fold with panel 3 gives 6 + 3 = 9, which is
                    // pages[8].
                    var sourceNumber = product * pagesPerProduct + panel.PageNumber;
                    var sourcePage = pages[sourceNumber - 1];
                    var size = sourcePage.Size(s.Box, panel.Rotation);
                    if (!double.IsFinite(size.W) || !double.IsFinite(size.H) || size.W <= 0 || size.H <= 0)
                        throw new LayoutException($"Source page {sourceNumber} has an invalid selected page box.");
                    // Proportional fitting scales by the tighter ratio, and shrink-to-fit also
                    // caps the scale at 1. The check that follows then demands both sides match
                    // the panel within 0.01 mm, so only artwork with the panel's aspect ratio
                    // passes a non-actual-size mode.
                    var fit = s.Scaling == Scaling.ActualSize ? 1 : Math.Min(panel.Width / size.W, panel.Height / size.H);
                    if (s.Scaling == Scaling.ShrinkToFit) fit = Math.Min(1, fit);
                    if (Math.Abs(size.W * fit - panel.Width) > 0.01 || Math.Abs(size.H * fit - panel.Height) > 0.01)
                        throw new LayoutException($"Source page {sourceNumber} is {size.W:0.###} × {size.H:0.###} mm, but {panel.Label} needs {panel.Width:0.###} × {panel.Height:0.###} mm at this fold size. {(s.Scaling == Scaling.ActualSize ? "Use matching panel artwork or deliberate proportional fit." : "Use matching aspect-ratio artwork; proportional fitting cannot fill this panel without gaps or distortion.")} Tuck panels may need different artwork widths; no fold gutter, stretching or hidden cropping was added.");
                    scales.Add(fit);
                    // The panel rectangle is rotated into the unit frame, then offset to the
                    // unit's position on the sheet.
                    var r = UnitRect(new FoldRectangle(panel.X, panel.Y, panel.Width, panel.Height), sideRotation) with { X = UnitRect(new FoldRectangle(panel.X, panel.Y, panel.Width, panel.Height), sideRotation).X + ox, Y = UnitRect(new FoldRectangle(panel.X, panel.Y, panel.Width, panel.Height), sideRotation).Y + oy };
                    var slot = placements.Count;
                    // The placement's rotation sums the page's own rotation, the panel's rotation
                    // and the face rotation, wrapped to 0–359. Its cell equals its content
                    // rectangle because panels are never letterboxed.
                    placements.Add(new Placement(slot, sourceNumber - 1, r.X, r.Y, r.Width, r.Height, fit, (sourcePage.Rotation + panel.Rotation + sideRotation) % 360, r.X, r.Y, r.Width, r.Height));
                    // The four flags record whether the panel lies on the unit outline's left,
                    // top, right and bottom edge, in that order, to within 0.001 mm.
                    regions.Add(new FoldPanelRegion(slot, r,
                        Math.Abs(r.X - outline.X) < 0.001, Math.Abs(r.Y - outline.Y) < 0.001,
                        Math.Abs(r.X + r.Width - outline.X - outline.Width) < 0.001, Math.Abs(r.Y + r.Height - outline.Y - outline.Height) < 0.001));
                }
                // Fold lines are rotated and offset exactly like the panels, so guides stay
                // aligned with the artwork.
                var lines = templateLines.Select(line =>
                {
                    var p1 = UnitPoint(line.X1, line.Y1, sideRotation);
                    var p2 = UnitPoint(line.X2, line.Y2, sideRotation);
                    return line with { X1 = p1.X + ox, Y1 = p1.Y + oy, X2 = p2.X + ox, Y2 = p2.Y + oy };
                }).ToArray();
                // Form numbers are 1-based. Inside units on a combined form are numbered after all
                // outside units. Example: on a 2 × 3 grid, the inside unit at row 1, column 0 is 6
                // + 3 + 1 = 10, while the outside unit in the same position is 4.
                units.Add(new FoldUnit(form + 1, combined && inside ? s.Rows * s.Columns + row * s.Columns + column + 1 : row * s.Columns + column + 1,
                    product + 1, inside ? "Inside" : "Outside", outline, Array.AsReadOnly(lines), regions.AsReadOnly()));
            }
        }

        // Folded plans never contain blank slots, so the clipped count is 0.
        return new LayoutPlan(s, sheets.AsReadOnly(), 0, warnings.AsReadOnly()) { Folding = new FoldGeometry(units.AsReadOnly()) };
    }


    /// <summary>
    /// Validates sheet names and calibration, builds the plan with the planner that fits the mode
    /// and work style, then validates the result. Box-mark warnings are gathered for every side and
    /// merged with the plan's own warnings.
    /// </summary>
    public static LayoutPlan Create(IReadOnlyList<SourcePage> pages, LayoutSettings s)
    {
        s.SheetNames?.Validate();
        s.Calibration.Validate(s);
        // Standard booklets also go through PressPlan, which repeats one BaseCreate spread over
        // the BookletAcross × BookletDown copy grid.
        var plan = s.Mode == LayoutMode.Folded ? FoldPlan(pages, s)
            : s.WorkStyle != PressWorkStyle.Standard || s.Mode == LayoutMode.Booklet ? PressPlan(pages, s) : BaseCreate(pages, s);
        SheetEditing.Validate(plan);
        BoxMarks.Validate(s.BoxMarks);
        if (s.CropMarks && s.BoxMarks != null)
        {
            var warnings = plan.Warnings.ToList();
            foreach (var side in plan.Sheets)
            {
                // BoxMarks.Create runs twice per side, once with each flag value, and only its
                // warnings are kept here.
                warnings.AddRange(BoxMarks.Create(pages, plan, side, false).Warnings);
                warnings.AddRange(BoxMarks.Create(pages, plan, side, true).Warnings);
            }
            // Distinct removes the repeated warnings that identical sides produce.
            plan = plan with { Warnings = warnings.Distinct().ToArray() };
        }
        return plan;
    }


    /// <summary>
    /// Lays out grid modes (N-up, cut and stack, repeat, booklet) on a standard sheet by dividing
    /// the usable area into equal cells. Each page is placed in a cell and scaled according to
    /// Scaling. It also serves PressPlan as the single-cell basis.
    /// </summary>
    private static LayoutPlan BaseCreate(IReadOnlyList<SourcePage> pages, LayoutSettings s)
    {
        ValidateSettings(s);
        if (pages.Count == 0) throw new LayoutException("Open a PDF first.");
        if (s.SelectedPage < 0 || s.SelectedPage >= pages.Count) throw new LayoutException("Choose a source page from the document list.");
        // Manual mode returns early, so the grid cell checks below do not apply to it.
        if (s.Mode == LayoutMode.Manual) return ManualPlan(pages, s);

        // A booklet is always one row of two cells, a spread of left and right pages, whatever
        // Rows and Columns say.
        var itemRows = s.Mode == LayoutMode.Booklet ? 1 : s.Rows;
        var itemColumns = s.Mode == LayoutMode.Booklet ? 2 : s.Columns;
        var slots = itemRows * itemColumns;
        // Example: a 320 mm sheet with 10 mm side margins, 3 columns and 5 mm gutters gives (320 −
        // 20 − 10) / 3 ≈ 96.67 mm cells.
        var cellW = (s.SheetWidth - s.Left - s.Right - (itemColumns - 1) * s.GutterX) / itemColumns;
        var cellH = (s.SheetHeight - s.Top - s.Bottom - (itemRows - 1) * s.GutterY) / itemRows;
        if (cellW < 1 || cellH < 1) throw new LayoutException("Margins and gutters leave no usable cells. Reduce them, reduce the grid, or choose a larger sheet.");

        var warnings = new List<string>();
        // The page sizes are compared with the first page to 0.05 mm.
        if (pages.Select(p => p.Size(s.Box)).Any(z => Math.Abs(z.W - pages[0].Size(s.Box).W) > 0.05 || Math.Abs(z.H - pages[0].Size(s.Box).H) > 0.05))
            warnings.Add("Mixed page sizes: each page is fitted proportionally within a common grid.");
        if (s.Box == BoxKind.TrimBox && pages.Any(p => p.TrimBox is null))
            warnings.Add("Some pages have no TrimBox; CropBox, then MediaBox, is used.");
        if (s.Mode == LayoutMode.Booklet) warnings.Add("Booklet: front/back pairs, " + (s.RightBinding ? "right-to-left" : "left-to-right") + " binding. Print duplex, flip on short edge for landscape sheets (long edge for portrait); fold a proof first.");

        // The page count is rounded up to a multiple of four, used only when SignaturePages is 0
        // (one signature for the whole document). Example: 10 pages become 12.
        var totalPages = (pages.Count + 3) / 4 * 4;
        var booklet = new List<(int[] item, int side, int sides, int signature)>();
        var signaturePagesActual = s.SignaturePages == 0 ? totalPages : s.SignaturePages;
        var first = 0;
        for (var signature = 0; first < pages.Count; signature++)
        {
            // Each part is rounded up to four pages, and the loop advances by the full signature
            // size. Example: 10 pages in 8-page signatures give a first part of 8 pages (4 sides),
            // then a part padded from 2 to 4 pages whose indices 10 and 11 lie beyond the document
            // and print blank.
            var paddedPart = (Math.Min(signaturePagesActual, pages.Count - first) + 3) / 4 * 4;
            for (var side = 0; side < paddedPart / 2; side++) // spread: this part's first/last facing pages
            {
                var item = BookletPair(paddedPart, side).Select(i => i + first).ToArray();
                if (s.RightBinding) Array.Reverse(item);
                // Stores the pair with the sheet number within its part (two sides per sheet) and
                // the part's sheet count (four pages per sheet); the creep calculation uses both.
                booklet.Add((item, side / 2, paddedPart / 4, signature));
            }
            first += signaturePagesActual;
        }
        // Duplex outputs sides in front/back pairs, so the count below is rounded to whole pairs.
        var duplexSides = s.Duplex == DuplexMode.None ? 1 : 2;
        // Example: 10 pages on 2 × 2 cells with duplex gives ceil(10 / 8) × 2 = 4 sides; without
        // duplex it gives ceil(10 / 4) = 3.
        var sheetCount = s.Mode switch
        {
            LayoutMode.Repeat => s.RepeatAll ? pages.Count : 1,
            LayoutMode.Booklet => booklet.Count,
            _ => ((pages.Count + slots * duplexSides - 1) / (slots * duplexSides)) * duplexSides,
        };
        var sheets = new List<SheetSide>();
        int clipped = 0;
        var minScale = 1.0;
        var maxScale = 1.0;
        for (var sheet = 0; sheet < sheetCount; sheet++)
        {
            var placements = new List<Placement>();
            for (var slot = 0; slot < slots; slot++)
            {
                // Cut and stack fills each cell position with consecutive pages, so stacks stay in
                // order after cutting. Example: 3 sheets, 4 slots, no duplex: sheet 0 takes pages
                // 0, 3, 6 and 9. N-up fills sheets in order, and duplex interleaves: sheet 0 takes
                // 0, 2, 4, 6 and its back takes 1, 3, 5, 7.
                var i = s.Mode switch
                {
                    LayoutMode.Repeat => s.RepeatAll ? sheet : s.SelectedPage,
                    LayoutMode.Booklet => booklet[sheet].item[slot],
                    LayoutMode.CutStack => (slot * (sheetCount / duplexSides) + sheet / duplexSides) * duplexSides + sheet % duplexSides,
                    _ => (sheet / duplexSides * slots + slot) * duplexSides + sheet % duplexSides,
                };
                var column = slot % itemColumns;
                var row = slot / itemColumns;
                var cx = s.Left + column * (cellW + s.GutterX);
                var cy = s.Top + row * (cellH + s.GutterY);
                // Back sides of N-up and cut-and-stack mirror their cells, so each back lands
                // behind its front after the chosen flip. A long-edge flip on a portrait sheet, or
                // a short-edge flip on a landscape or square sheet, mirrors left-to-right; the
                // other cases mirror top-to-bottom.
                if (s.Mode != LayoutMode.Booklet && s.Mode != LayoutMode.Repeat && duplexSides == 2 && sheet % 2 == 1)
                {
                    // Mirror the back side for its selected flip edge; choosing the wrong edge is a registration error.
                    if (s.Duplex == DuplexMode.LongEdge ? s.SheetWidth < s.SheetHeight : s.SheetWidth >= s.SheetHeight) cx = s.SheetWidth - cx - cellW;
                    else cy = s.SheetHeight - cy - cellH;
                }
                // An index past the document yields an empty cell-sized placement with no source,
                // and the clipped count reports it.
                if (i >= pages.Count) { clipped++; placements.Add(new Placement(slot, null, cx, cy, cellW, cellH, 1, s.Rotation, cx, cy, cellW, cellH)); continue; }

                var src = pages[i];
                var z = src.Size(s.Box, s.Rotation);
                if (!double.IsFinite(z.W) || !double.IsFinite(z.H) || z.W <= 0 || z.H <= 0)
                    throw new LayoutException($"Page {i + 1} has an empty or invalid selected page box.");
                var computedFit = Math.Min(cellW / z.W, cellH / z.H);
                // Any other scaling value is shrink-to-fit: the proportional scale capped at 100%.
                var factor = s.Scaling switch { Scaling.ActualSize => 1, Scaling.FitProportionally => computedFit, _ => Math.Min(1, computedFit) };
                // Only actual size can overflow here, since both fitted modes stay within the
                // cell.
                if (z.W * factor > cellW + 0.001 || z.H * factor > cellH + 0.001)
                    throw new LayoutException($"Page {i + 1} ({z.W:0.##} × {z.H:0.##} mm) does not fit its {cellW:0.##} × {cellH:0.##} mm cell at actual size. Choose Shrink to fit, Auto-fit, or a larger sheet.");
                // Both extremes start at 1, so the reported range always includes 100%.
                minScale = Math.Min(minScale, factor); maxScale = Math.Max(maxScale, factor);
                var x = cx + (cellW - z.W * factor) * s.AlignX / 2;
                // Booklet pages ignore AlignX: the left page sits against the right edge of its
                // cell and the right page against the left edge, so both meet at the spine.
                if (s.Mode == LayoutMode.Booklet) x = column == 0 ? cx + cellW - z.W * factor : cx;
                // Creep grows linearly from 0 on a part's first (outer) sheet to the full amount
                // on its last. Example: 1 mm over 4 sheets gives 0, 0.33, 0.67 and 1 mm. The left
                // page shifts right and the right page shifts left, both toward the centre between
                // the two cells.
                var creepShift = s.Mode == LayoutMode.Booklet && booklet[sheet].sides > 1 ? s.Creep * booklet[sheet].side / (booklet[sheet].sides - 1) : 0;
                placements.Add(new Placement(slot, i, x, cy + (cellH - z.H * factor) * s.AlignY / 2,
                    z.W * factor, z.H * factor, factor, (src.Rotation + s.Rotation) % 360, cx, cy, cellW, cellH) { ContentShiftX = column == 0 ? creepShift : -creepShift });
            }
            sheets.Add(new SheetSide(sheet, s.Mode == LayoutMode.Booklet
                ? $"Signature {booklet[sheet].signature + 1} · sheet {booklet[sheet].side + 1} · {(sheet % 2 == 0 ? "front" : "back")}"
                : duplexSides == 2 && s.Mode != LayoutMode.Repeat ? $"Sheet {sheet / 2 + 1} · {(sheet % 2 == 0 ? "front" : "back")}" : $"Sheet {sheet + 1}", placements.AsReadOnly()));
        }
        if (minScale < 0.99999 || maxScale > 1.00001) warnings.Add($"Proportional scaling: {minScale:P1} to {maxScale:P1}. Print the exported PDF at Actual size.");
        if (s.Bleed > 0) warnings.Add($"Retain up to {s.Bleed:0.##} mm of existing bleed; missing artwork is not invented.");
        if (s.Creep > 0 && s.Mode == LayoutMode.Booklet) warnings.Add($"Creep shifts content toward the spine up to {s.Creep:0.##} mm; trim stays fixed.");
        if (duplexSides == 2 && s.Mode is LayoutMode.NUp or LayoutMode.CutStack)
            warnings.Add("Duplex input must alternate each item's front and back. Back positions are mirrored for the selected flip edge.");
        if (duplexSides == 2 && s.Mode == LayoutMode.Repeat)
            warnings.Add("Step & repeat makes individual sheets; the duplex setting applies to N-up and cut & stack.");
        // The returned settings carry the grid actually used, so a booklet reports one row of two
        // columns.
        return new LayoutPlan(s with { Rows = itemRows, Columns = itemColumns }, sheets.AsReadOnly(), clipped, warnings.AsReadOnly());
    }

    /// <summary>
    /// Returns the zero-based source indices for one side of a saddle-stitched part of paddedCount
    /// pages, as (left, right). Example: for 8 pages, sides 0 to 3 give [7,0], [1,6], [5,2] and
    /// [3,4], so each pair of sides forms one nested sheet.
    /// </summary>
    public static int[] BookletPair(int paddedCount, int side)
    {
        if (paddedCount < 4 || paddedCount % 4 != 0 || side < 0 || side >= paddedCount / 2) throw new ArgumentOutOfRangeException();
        var spread = side / 2;
        // Pages listed as (left, right source pages): first spread is [n, 1], then [2, n - 1], etc.
        return side % 2 == 0 ? new[] { paddedCount - 1 - 2 * spread, 2 * spread } : new[] { 2 * spread + 1, paddedCount - 2 - 2 * spread };
    }

    /// <summary>
    /// Finds the grid that holds the most whole pages at 100%. It tries both sheet orientations
    /// with the current rotation and with one quarter turn more, and keeps only settings that
    /// Create accepts.
    /// </summary>
    public static LayoutSettings AutoFit(IReadOnlyList<SourcePage> pages, LayoutSettings s)
    {
        ValidateSettings(s);
        if (s.Mode == LayoutMode.Folded) return AutoFitFolds(pages, s);
        if (s.Mode == LayoutMode.Booklet) return AutoFitBooklets(pages, s);
        if (s.Mode == LayoutMode.Manual) throw new LayoutException("Manual placements use their own scale. Edit a placement, or choose a grid mode for Auto-fit.");
        if (pages.Count == 0) throw new LayoutException("Open a PDF first.");
        var candidates = new List<LayoutSettings>();
        foreach (var landscape in new[] { false, true })
        foreach (var rotation in new[] { s.Rotation, (s.Rotation + 90) % 360 })
        {
            // Scaling is forced to actual size, so a candidate counts only if every page fits
            // unscaled.
            var b = s with { SheetWidth = landscape ? s.SheetHeight : s.SheetWidth, SheetHeight = landscape ? s.SheetWidth : s.SheetHeight, Rotation = rotation, Scaling = Scaling.ActualSize };
            // Repeat mode measures only the selected page; other modes measure the largest page in
            // the document.
            var z = (s.Mode == LayoutMode.Repeat ? pages.Where(p => p.Index == s.SelectedPage) : pages)
                .Select(p => p.Size(s.Box, rotation)).ToArray();
            if (z.Length == 0) throw new LayoutException("Choose a valid source page.");
            var maxW = z.Max(z => z.W); var maxH = z.Max(z => z.H);
            // A candidate with an empty page box is skipped.
            if (maxW <= 0 || maxH <= 0) continue;
            // Example: 300 mm usable width with a 5 mm gutter and 90 mm pages gives floor(305 /
            // 95) = 3 columns, which needs 3 × 90 + 2 × 5 = 280 mm. A zero result is left for
            // Create to reject.
            var columns = (int)Math.Min(50, Math.Floor((b.SheetWidth - b.Left - b.Right + b.GutterX + 0.0000001) / (maxW + b.GutterX)));
            var rows = (int)Math.Min(50, Math.Floor((b.SheetHeight - b.Top - b.Bottom + b.GutterY + 0.0000001) / (maxH + b.GutterY)));
            if (s.Mode == LayoutMode.Booklet)
            {
                // Wide uses pair-of-pages as one cell — clamp, don't let extra columns erase a pair.
                if (columns >= 2 && rows >= 1) { columns = 2; rows = 1; }
                else continue;
            }
            b = b with { Rows = rows, Columns = columns };
            // Create applies every rule, including marks, bleed and press margins; any rejection
            // simply drops the candidate.
            try { Create(pages, b); candidates.Add(b); } catch (LayoutException) { /* keep looking */ }
        }
        // Ties keep the earliest candidate: portrait sheet at the current rotation first.
        return candidates.OrderByDescending(c => c.Rows * c.Columns).FirstOrDefault()
            ?? throw new LayoutException("No complete item fits at 100% with these margins and marks. Choose a larger sheet or manually use Shrink to fit.");
    }

    /// <summary>
    /// Shared range checks for all planners. It throws on the first failure and never adjusts
    /// values.
    /// </summary>
    public static void ValidateSettings(LayoutSettings s)
    {
        if (!Enum.IsDefined(s.Mode) || !Enum.IsDefined(s.Duplex) || !Enum.IsDefined(s.Box) || !Enum.IsDefined(s.Scaling)) throw new LayoutException("Unknown layout option.");
        if (s.SignaturePages < 0 || s.SignaturePages > 128 || s.SignaturePages % 4 != 0) throw new LayoutException("Signature size must be 0 (whole document) or a multiple of four up to 128.");
        if (!double.IsFinite(s.Creep) || s.Creep < 0 || s.Creep > 10 || !double.IsFinite(s.Bleed) || s.Bleed < 0 || s.Bleed > 10)
            throw new LayoutException("Creep and retained bleed must be between 0 and 10 mm.");
        if (s.AlignX < 0 || s.AlignX > 2 || s.AlignY < 0 || s.AlignY > 2) throw new LayoutException("Choose a valid page alignment.");
        // A booklet always counts as 2 columns and 1 row here. Wherever a layout has more than one
        // column or row, the gutter between them must hold bleed from both neighbours. Example: 3
        // mm bleed needs gutters of at least 6 mm.
        if (s.Bleed > 0 && s.Mode != LayoutMode.Manual && (((s.Mode == LayoutMode.Booklet ? 2 : s.Columns) > 1 && s.GutterX < s.Bleed * 2) || ((s.Mode == LayoutMode.Booklet ? 1 : s.Rows) > 1 && s.GutterY < s.Bleed * 2)))
            throw new LayoutException("Retained bleed needs gutters of at least twice the bleed amount. Increase gutters or reduce bleed.");
        if (s.ManualItems == null) throw new LayoutException("Manual placement list is missing.");
        if (new[] { s.SheetWidth, s.SheetHeight, s.Left, s.Right, s.Top, s.Bottom, s.GutterX, s.GutterY }.Any(v => !double.IsFinite(v) || v < 0))
            throw new LayoutException("Enter finite, non-negative millimetre values.");
        if (s.SheetWidth < 20 || s.SheetHeight < 20 || s.SheetWidth > 2000 || s.SheetHeight > 2000)
            throw new LayoutException("Sheet dimensions must be between 20 and 2,000 mm.");
        // Because rows and columns are each capped at 50, the 1,000-position limit is what
        // actually limits grids such as 50 × 30.
        if (s.Rows < 1 || s.Columns < 1 || s.Rows > 50 || s.Columns > 50 || s.Rows * s.Columns > 1000)
            throw new LayoutException("Use 1–50 rows and columns, with at most 1,000 positions per side.");
        if (s.Rotation is not (0 or 90 or 180 or 270)) throw new LayoutException("Page rotation must be 0°, 90°, 180° or 270°.");
        // The mark checks depend only on sheet margins, so they apply to every mode including
        // manual.
        if (s.CropMarks && new[] { s.Left, s.Right, s.Top, s.Bottom }.Min() < 4) throw new LayoutException("Crop marks need at least 4 mm on all four sheet margins.");
        if (s.RegistrationMarks && new[] { s.Left, s.Right, s.Top, s.Bottom }.Min() < 8) throw new LayoutException("Registration marks need at least 8 mm on all four margins.");
        if (s.SheetLabel && s.Bottom < 7) throw new LayoutException("The sheet label needs a bottom margin of at least 7 mm.");
        if ((s.ColourControlBar || s.StarTargets) && (s.Bottom < 18)) throw new LayoutException("Control marks need an 18 mm bottom margin. Increase the bottom margin or disable the control strip/star targets.");
        if (s.ColourControlBar && s.SheetWidth - s.Left - s.Right < 50) throw new LayoutException("Colour control marks need 50 mm of clear horizontal space.");
    }

    /// <summary>
    /// Builds the PDF matrix that draws the selected page box into a placement. It converts
    /// millimetres to points, combines the placement scale with the page's UserUnit, and flips the
    /// y axis because placements measure from the sheet's top while PDF measures from the bottom.
    /// </summary>
    public static Matrix Transform(SourcePage page, Placement p, LayoutSettings s)
    {
        var b = page.Box(s.Box);
        var u = p.Scale * page.UserUnit;
        var cellX = Units.Pt(p.X + p.ContentShiftX);
        // A positive ContentShiftY moves content down the sheet, because y is measured from the
        // top.
        var cellBottom = Units.Pt(s.SheetHeight - p.Y - p.Height - p.ContentShiftY);
        // Each rotation sends a different box corner to the placement's lower-left: 0° uses (X,
        // Y), 90° uses (Right, Y), 180° uses (Right, Top) and 270° uses (X, Top). For example at
        // 90°, x′ = u × b.Y + cellX − u × b.Y = cellX.
        return p.Rotation switch
        {
            0 => new Matrix(u, 0, 0, u, cellX - u * b.X, cellBottom - u * b.Y),
            90 => new Matrix(0, -u, u, 0, cellX - u * b.Y, cellBottom + u * b.Right),
            180 => new Matrix(-u, 0, 0, -u, cellX + u * b.Right, cellBottom + u * b.Top),
            270 => new Matrix(0, u, -u, 0, cellX + u * b.Top, cellBottom - u * b.X),
            _ => throw new LayoutException("Unsupported page rotation.")
        };
    }

    /// <summary>
    /// Places manual items exactly where the user put them, checking each against the usable area
    /// inside the margins. Overlaps only produce a warning.
    /// </summary>
    private static LayoutPlan ManualPlan(IReadOnlyList<SourcePage> pages, LayoutSettings s)
    {
        if (s.ManualItems.Length == 0) throw new LayoutException("Manual canvas is empty. Select a source page, then Add to sheet.");
        if (s.ManualItems.Length > 1000) throw new LayoutException("Manual layout supports up to 1,000 placements.");
        var sheets = new List<SheetSide>();
        // Sheet numbers are 0-based internally and shown 1-based in labels and messages.
        if (s.ManualItems.Any(i => i.Sheet is < 0 or > 199)) throw new LayoutException("Manual sheet number must be 1–200.");
        // One side is produced for every number up to the highest used, so skipped numbers become
        // empty sides.
        for (var sheet = 0; sheet <= s.ManualItems.Max(i => i.Sheet); sheet++)
        {
            var placements = new List<Placement>();
            for (var slot = 0; slot < s.ManualItems.Length; slot++)
            {
                var item = s.ManualItems[slot];
                if (item.Sheet != sheet) continue;
                if (item.Page < 0 || item.Page >= pages.Count || item.Rotation is not (0 or 90 or 180 or 270) || !double.IsFinite(item.Scale) || item.Scale <= 0 || item.Scale > 10 || !double.IsFinite(item.X) || !double.IsFinite(item.Y))
                    throw new LayoutException("Manual placement has an invalid page, scale or position.");
                var z = pages[item.Page].Size(s.Box, item.Rotation);
                var w = z.W * item.Scale;
                var h = z.H * item.Scale;
                // The 0.001 mm tolerance lets items sit exactly on a margin line.
                if (item.X < s.Left - 0.001 || item.Y < s.Top - 0.001 || item.X + w > s.SheetWidth - s.Right + 0.001 || item.Y + h > s.SheetHeight - s.Bottom + 0.001)
                    throw new LayoutException($"Manual item {slot + 1} extends outside the usable sheet. Move, shrink or rotate it.");
                // The slot is the item's index in ManualItems, so slots on one side can skip
                // numbers.
                placements.Add(new Placement(slot, item.Page, item.X, item.Y, w, h, item.Scale, (pages[item.Page].Rotation + item.Rotation) % 360, item.X, item.Y, w, h));
            }
            sheets.Add(new SheetSide(sheet, $"Manual sheet {sheet + 1}", placements.AsReadOnly()));
        }
        // Strict comparisons mean items that only touch edges do not count as overlapping. The
        // a.Slot < b.Slot test checks each pair once and never compares an item with itself.
        var overlap = sheets.Any(side => side.Placements.Any(a => side.Placements.Any(b => a.Slot < b.Slot && a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height)));
        return new LayoutPlan(s, sheets.AsReadOnly(), 0, overlap ? new[] { "Manual pages overlap. Later items print on top; check the preview." } : Array.Empty<string>());
    }
    public static string WorkStyleName(PressWorkStyle style) => style switch
    {
        PressWorkStyle.WorkAndTurn => "Work and turn",
        PressWorkStyle.WorkAndTumble => "Work and tumble",
        _ => style.ToString(),
    };

    /// <summary>
    /// Finds how many whole booklet spreads fit per side, or per half-form for combined styles,
    /// with BookletGap between copies. The usable area is measured like PressPlan and each
    /// candidate is confirmed through Create.
    /// </summary>
    private static LayoutSettings AutoFitBooklets(IReadOnlyList<SourcePage> pages, LayoutSettings s)
    {
        if (pages.Count == 0) throw new LayoutException("Open a PDF first.");
        var sizes = pages.Select(p => p.Size(s.Box)).ToArray();
        // A spread is two of the widest pages plus the spine gutter, with bleed on its outer edges
        // only. Example: 148 mm pages, no gutter and 3 mm bleed give 302 × 216 mm with 210 mm
        // pages.
        var pairWidth = 2 * sizes.Max(z => z.W) + s.GutterX + 2 * s.Bleed;
        var pageHeight = sizes.Max(z => z.H) + 2 * s.Bleed;
        var candidates = new List<LayoutSettings>();
        foreach (var landscape in new[] { false, true })
        foreach (var rotation in new[] { 0, 90 })
        {
            var b = PressMargins(s with
            {
                SheetWidth = landscape ? s.SheetHeight : s.SheetWidth,
                SheetHeight = landscape ? s.SheetWidth : s.SheetHeight,
                Rotation = rotation,
                Scaling = Scaling.ActualSize,
            });
            var usableW = b.SheetWidth - b.Left - b.Right;
            var usableH = b.SheetHeight - b.Top - b.Bottom;
            if (Combined(b.WorkStyle))
            {
                // This matches PressPlan, which sets both margins on the flip axis to the larger
                // one before halving the area around the turn gap.
                if (FlipAcrossWidth(b)) usableW = (b.SheetWidth - 2 * Math.Max(b.Left, b.Right) - b.TurnGap) / 2;
                else usableH = (b.SheetHeight - 2 * Math.Max(b.Top, b.Bottom) - b.TurnGap) / 2;
            }
            var itemWidth = rotation == 0 ? pairWidth : pageHeight;
            var itemHeight = rotation == 0 ? pageHeight : pairWidth;
            // Example: 620 mm usable width, 302 mm spreads and a 10 mm gap give floor(630 / 312) =
            // 2 copies across.
            var columns = (int)Math.Floor((usableW + b.BookletGap) / (itemWidth + b.BookletGap));
            var rows = (int)Math.Floor((usableH + b.BookletGap) / (itemHeight + b.BookletGap));
            if (columns < 1 || rows < 1) continue;
            columns = Math.Min(100, columns);
            // Keeps the copy grid within PressPlan's limit of 100. Example: 12 across and 10 down
            // becomes 12 × floor(100 / 12) = 12 × 8.
            rows = Math.Min(100 / columns, rows);
            b = b with { BookletAcross = columns, BookletDown = rows };
            try { Create(pages, b); candidates.Add(b); } catch (LayoutException) { }
        }
        // Ties keep the earliest candidate, the portrait sheet with no rotation.
        return candidates.OrderByDescending(c => c.BookletAcross * c.BookletDown).FirstOrDefault()
            ?? throw new LayoutException("No complete booklet spread fits this work style at 100%. Choose a larger sheet, reduce gripper/gaps if the press permits, or select proportional shrink.");
    }

    /// <summary>
    /// Work and turn and work and tumble print both sides from one form, with each half of the
    /// sheet carrying one side.
    /// </summary>
    public static bool Combined(PressWorkStyle style) => style is PressWorkStyle.WorkAndTurn or PressWorkStyle.WorkAndTumble;

    /// <summary>
    /// Returns true when the combined halves sit side by side and the reverse pass mirrors
    /// left-to-right.
    /// </summary>
    public static bool FlipAcrossWidth(LayoutSettings s) =>
        s.WorkStyle == PressWorkStyle.WorkAndTurn
            ? s.Gripper is GripperEdge.Bottom or GripperEdge.Top   // same feed edge, changed side lay
            : s.Gripper is GripperEdge.Left or GripperEdge.Right;  // opposite feed edge after the sheet flips

    /// <summary>
    /// Widens margins to at least the gripper clearance on the gripper edge. Work and tumble and
    /// perfecting also widen the opposite edge, because it feeds too. Example: a top gripper with
    /// 12 mm clearance and a 5 mm top margin gives a 12 mm top; for tumble, the bottom also becomes
    /// at least 12 mm.
    /// </summary>
    public static LayoutSettings PressMargins(LayoutSettings s)
    {
        if (s.WorkStyle == PressWorkStyle.Standard) return s;
        // Standard style returns the settings unchanged, and existing margins are never reduced.
        var bothEdges = s.WorkStyle is PressWorkStyle.WorkAndTumble or PressWorkStyle.Perfecting;
        return s with
        {
            Left = Math.Max(s.Left, s.Gripper == GripperEdge.Left || bothEdges && s.Gripper == GripperEdge.Right ? s.GripperMargin : 0),
            Right = Math.Max(s.Right, s.Gripper == GripperEdge.Right || bothEdges && s.Gripper == GripperEdge.Left ? s.GripperMargin : 0),
            Top = Math.Max(s.Top, s.Gripper == GripperEdge.Top || bothEdges && s.Gripper == GripperEdge.Bottom ? s.GripperMargin : 0),
            Bottom = Math.Max(s.Bottom, s.Gripper == GripperEdge.Bottom || bothEdges && s.Gripper == GripperEdge.Top ? s.GripperMargin : 0),
        };
    }

    /// <summary>
    /// Builds offset press forms. One cell, a spread or an N-up basis, is laid out as its own small
    /// sheet with BaseCreate. Its front and back sides are then repeated over the copy grid and
    /// mirrored or rotated for the reverse pass. Combined styles put both sides on one form; other
    /// styles output separate forms.
    /// </summary>
    private static LayoutPlan PressPlan(IReadOnlyList<SourcePage> pages, LayoutSettings requested)
    {
        if (!Enum.IsDefined(requested.WorkStyle) || !Enum.IsDefined(requested.Gripper)) throw new LayoutException("Choose a valid press work style and gripper edge.");
        if (requested.Mode == LayoutMode.Manual) throw new LayoutException("Offset work styles need a grid or booklet layout. Choose a page arrangement; Manual retains explicit sheet placements.");
        if (requested.BookletAcross < 1 || requested.BookletDown < 1 || requested.BookletAcross * requested.BookletDown > 100) throw new LayoutException("Use 1–100 booklet copies per side or per half-form.");
        if (new[] { requested.GripperMargin, requested.TurnGap, requested.BookletGap }.Any(v => !double.IsFinite(v) || v < 0 || v > 200))
            throw new LayoutException("Gripper clearance and separating gaps must be 0–200 mm.");

        // Gripper margins are applied before validation, so the margin and mark checks see the
        // widened values.
        var s = PressMargins(requested);
        ValidateSettings(s);
        if (pages.Count == 0) throw new LayoutException("Open a PDF first.");
        var combined = Combined(s.WorkStyle);
        var flipX = FlipAcrossWidth(s);
        // Both halves' bleed runs into the central gap, so it must hold two bleeds.
        if (combined && s.TurnGap < 2 * s.Bleed) throw new LayoutException($"The separating cut gap needs at least {2 * s.Bleed:0.##} mm for bleed on both halves. Increase the turn/tumble gap.");
        // Combined cuts use equal four-sided gaps; retained bleed may terminate at the central separation.
        if (combined) s = flipX ? s with { Left = Math.Max(s.Left, s.Right), Right = Math.Max(s.Left, s.Right) } : s with { Top = Math.Max(s.Top, s.Bottom), Bottom = Math.Max(s.Top, s.Bottom) };

        // The usable area uses the equalised margins. Combined styles halve it around the turn
        // gap.
        var usableW = s.SheetWidth - s.Left - s.Right;
        var usableH = s.SheetHeight - s.Top - s.Bottom;
        if (combined) { if (flipX) usableW = (usableW - s.TurnGap) / 2; else usableH = (usableH - s.TurnGap) / 2; }
        // Only booklets repeat copies; grid modes fill one cell covering the whole usable area or
        // half.
        var copyColumns = s.Mode == LayoutMode.Booklet ? s.BookletAcross : 1;
        var copyRows = s.Mode == LayoutMode.Booklet ? s.BookletDown : 1;
        if (copyColumns > 1 || copyRows > 1)
        {
            if (s.BookletGap < 2 * s.Bleed)
                throw new LayoutException($"Booklet spacing needs at least {2 * s.Bleed:0.##} mm to retain bleed on neighbouring copies.");
        }
        // Example: 600 mm usable width, 2 copies and a 10 mm gap give (600 − 10) / 2 = 295 mm
        // cells.
        var cellW = (usableW - (copyColumns - 1) * s.BookletGap) / copyColumns;
        var cellH = (usableH - (copyRows - 1) * s.BookletGap) / copyRows;
        // The 20 mm floor matches ValidateSettings' minimum sheet size, which the cell must pass
        // as the basis sheet.
        if (cellW < 20 || cellH < 20)
            throw new LayoutException("The press margins, separating gaps and copy grid leave less than 20 mm per section. Reduce copies/gaps or choose a larger sheet.");

        // One cell is laid out as its own sheet; the press forms repeat and reflect that basis.
        var paired = requested.WorkStyle != PressWorkStyle.Standard;
        // A booklet turned 90° or 270° is laid out upright in a cell with swapped sides, then
        // rotated into place by RotateBooklet.
        var flippedLandscapeCell = requested.Mode == LayoutMode.Booklet && requested.Rotation % 180 != 0;
        // Margins equal to the bleed keep bleed inside each cell. Marks are off inside the basis;
        // the returned plan keeps the requested mark settings in s.
        var local = s with
        {
            WorkStyle = PressWorkStyle.Standard, BookletAcross = 1, BookletDown = 1,
            SheetWidth = flippedLandscapeCell ? cellH : cellW, SheetHeight = flippedLandscapeCell ? cellW : cellH,
            Rotation = s.Mode == LayoutMode.Booklet ? 0 : s.Rotation,
            Left = s.Bleed, Right = s.Bleed, Top = s.Bleed, Bottom = s.Bleed,
            CropMarks = false, RegistrationMarks = false, SheetLabel = false,
            Duplex = paired ? DuplexMode.Single : s.Duplex,
        };
        LayoutPlan basis;
        // This duplex choice always makes BaseCreate mirror back cells left-to-right: a long-edge
        // flip on a portrait cell, or a short-edge flip on a landscape or square cell. Fill undoes
        // that with ReflectCell before applying the press's own flip.
        if (paired && s.Mode is LayoutMode.NUp or LayoutMode.CutStack)
            basis = BaseCreate(pages, local with { Duplex = cellW < cellH ? DuplexMode.LongEdge : DuplexMode.ShortEdge });
        else if (paired && s.Mode == LayoutMode.Repeat && !s.RepeatAll)
            throw new LayoutException("Offset step-and-repeat requires 'Repeat every source page' with alternating front/back originals. Enable it or choose Sequential N-up.");
        else basis = BaseCreate(pages, local);
        // Every paired workflow consumes basis sides two at a time, front then back.
        if (paired && basis.Sheets.Count % 2 != 0) throw new LayoutException("This offset workflow needs front/back pairs. Add a blank back page to the input.");

        var sheets = new List<SheetSide>();
        // Mirrors a cell's position across the cell width but keeps the content's offset inside
        // it. This reverses the basis back-side mirroring while keeping alignment within the cell.
        Placement ReflectCell(Placement p) => p with { X = cellW - p.CellX - p.CellWidth + (p.X - p.CellX), CellX = cellW - p.CellX - p.CellWidth };

        // Turns a placement 180° inside the cell: the position is mirrored on both axes, the
        // rotation gains 180°, and creep shifts reverse direction.
        Placement RotateHalf(Placement p) => p with { X = cellW - p.X - p.Width, Y = cellH - p.Y - p.Height, CellX = cellW - p.CellX - p.CellWidth, CellY = cellH - p.CellY - p.CellHeight, Rotation = (p.Rotation + 180) % 360, ContentShiftX = -p.ContentShiftX, ContentShiftY = -p.ContentShiftY };
        // Rotates a booklet basis placement by s.Rotation in quarter turns. Each step maps the
        // top-left corner to (height − Y − Height, X) and swaps width and height, so a cell laid
        // out with swapped sides ends at the cell's own size.
        Placement RotateBooklet(Placement p)
        {
            var width = local.SheetWidth;
            var height = local.SheetHeight;
            for (var quarterTurns = 0; quarterTurns < s.Rotation; quarterTurns += 90)
            {
                p = p with { X = height - p.Y - p.Height, Y = p.X, Width = p.Height, Height = p.Width, CellX = height - p.CellY - p.CellHeight, CellY = p.CellX, CellWidth = p.CellHeight, CellHeight = p.CellWidth, Rotation = (p.Rotation + 90) % 360, ContentShiftX = -p.ContentShiftY, ContentShiftY = p.ContentShiftX };
                (height, width) = (width, height);
            }
            return p;
        }

        // Repeats one basis side over the copy grid, reflecting or rotating it for the reverse pass.
        List<Placement> Fill(int side, double ox, double oy, bool rotate, bool reflectBack)
        {
            // Builds one form side from one basis side, offset to origin (ox, oy). A copy is
            // mirrored or rotated for the reverse pass, in which case the copy grid order is
            // reversed too, so each back lands behind its front.
            var output = new List<Placement>();
            for (var copyRow = 0; copyRow < copyRows; copyRow++)
            for (var copyColumn = 0; copyColumn < copyColumns; copyColumn++)
            foreach (var source in basis.Sheets[side].Placements)
            {
                // Booklet placements are rotated into the cell before any reverse-pass mirroring.
                var p = s.Mode == LayoutMode.Booklet ? RotateBooklet(source) : source;
                var reflectedColumn = copyColumn; var reflectedRow = copyRow;
                // Back sides of paired grid layouts mirror on the press flip axis. Booklet backs
                // are only rotated, and only when the caller asks.
                if (paired && side % 2 == 1 && s.Mode != LayoutMode.Booklet)
                {
                    if (s.Mode is LayoutMode.NUp or LayoutMode.CutStack) p = ReflectCell(p);
                    if (flipX) { p = p with { X = cellW - p.X - p.Width, CellX = cellW - p.CellX - p.CellWidth }; reflectedColumn = copyColumns - 1 - copyColumn; }
                    else { p = p with { Y = cellH - p.Y - p.Height, CellY = cellH - p.CellY - p.CellHeight }; reflectedRow = copyRows - 1 - copyRow; }
                    // The rotation is reflected around the layout rotation and gains a half turn
                    // for a flip across the height. Example: rotation 90, placement 90: without
                    // flipX (90 − 180 + 180) = 90, with flipX (90 − 180 + 720) % 360 = 270. Adding
                    // 720 keeps the sum non-negative even for 0 − 2 × 270.
                    p = p with { Rotation = (p.Rotation - 2 * s.Rotation + (flipX ? 0 : 180) + 720) % 360 };
                }
                else if (rotate) { p = RotateHalf(p); reflectedColumn = copyColumns - 1 - copyColumn; reflectedRow = copyRows - 1 - copyRow; }
                // Copies step by the cell size plus BookletGap, in the reversed order when the
                // copy was mirrored.
                var copyX = ox + reflectedColumn * (cellW + s.BookletGap); var copyY = oy + reflectedRow * (cellH + s.BookletGap);
                // Slots are renumbered in output order; the cell rectangle moves with the content.
                output.Add(p with { Slot = output.Count, X = p.X + copyX, Y = p.Y + copyY, CellX = p.CellX + copyX, CellY = p.CellY + copyY });
            }
            return output;
        }

        // Each front/back pair of basis sides becomes one form, which is printed for both passes.
        if (combined)
        {
            for (var pair = 0; pair < basis.Sheets.Count; pair += 2)
            {
                var first = Fill(pair, s.Left, s.Top, false, false);
                // The second half starts past the first half and the turn gap, across the width or
                // down the height. A booklet back is rotated a half turn when the flip axis
                // matches the cell orientation.
                var second = Fill(pair + 1, s.Left + (flipX ? usableW + s.TurnGap : 0), s.Top + (flipX ? 0 : usableH + s.TurnGap), flipX == flippedLandscapeCell, false);
                first.AddRange(second);
                // Slots are renumbered across both halves so they are unique on the form.
                sheets.Add(new SheetSide(sheets.Count, $"{WorkStyleName(s.WorkStyle)} · form {sheets.Count + 1} · same plate set, both passes", first.Select((p, n) => p with { Slot = n }).ToArray()));
            }
        }
        else for (var side = 0; side < basis.Sheets.Count; side++)
        {
            // Back sides of paired grid layouts are mirrored inside Fill.
            var positivePair = paired && side % 2 == 1 && s.Mode != LayoutMode.Booklet;
            // For separate forms, the flip axis is recomputed: sheetwise turns across the width
            // for a top or bottom gripper; the other styles turn across it for a left or right
            // gripper. Fill reads this same variable.
            flipX = s.WorkStyle == PressWorkStyle.Sheetwise ? s.Gripper is GripperEdge.Bottom or GripperEdge.Top : s.Gripper is GripperEdge.Left or GripperEdge.Right;
            var rotateSide = paired && side % 2 == 1 && s.Mode == LayoutMode.Booklet && flipX == flippedLandscapeCell;
            // A mirrored back starts at the opposite margin. Across the width, the front's left
            // margin ends up on the right, so the back begins Right millimetres from the left
            // edge, because usableW = SheetWidth − Left − Right.
            var placements = Fill(side, paired && side % 2 == 1 && flipX ? s.Right : s.Left, paired && side % 2 == 1 && !flipX ? s.Bottom : s.Top, rotateSide, positivePair);
            sheets.Add(new SheetSide(side, $"{basis.Sheets[side].Label} · {s.WorkStyle}", placements));
        }

        var style = !combined ? (s.WorkStyle != PressWorkStyle.Standard ? $"{s.WorkStyle}: separate front/back forms. Confirm press feed and the numbered folded proof." : "Repeated booklet spreads; cut apart before folding and gathering.")
            : WorkStyleName(s.WorkStyle) + ": use each form for BOTH passes with the same plate set. " +
              (s.WorkStyle == PressWorkStyle.WorkAndTurn ? "Keep the same gripper edge; change side lay." : "The opposite edge becomes the gripper; keep both feed edges clear.") +
              " Cut on the centre split, then fold/finish.";
        // The basis's booklet and duplex instructions describe single-cell printing, so they are
        // replaced by the press instructions.
        var warnings = basis.Warnings.Where(w => !w.StartsWith("Booklet:") && !w.StartsWith("Duplex input")).Append(style)
            .Append($"Gripper: {s.Gripper}. Clearance: {s.GripperMargin:0.##} mm. Booklet copies {(combined ? "per half" : "per side")}: {copyColumns} × {copyRows}.").Distinct().ToArray();
        // A booklet plan reports the one-row, two-column spread as its grid. The clipped count is
        // the number of blank placements on all forms, counting every copy.
        return new LayoutPlan(s.Mode == LayoutMode.Booklet ? s with { Rows = 1, Columns = 2 } : s, sheets.AsReadOnly(), sheets.Sum(side => side.Placements.Count(p => p.SourceIndex == null)), warnings);
    }
}
