/*
 * Turns a fold scheme and flat sheet size into a template of positioned panels for the two printed
 * faces, plus numbered fold lines. Template validates the settings, looks up the scheme's entry in
 * Catalogue, then fills p and r row by row through the local Row helper. Row places panels edge to
 * edge from x = 0 and labels them through PanelLabel. Panel widths always add up to the flat
 * width. For the three schemes that allow tuck, it is taken from the narrow panels and added to
 * the wider ones. Vertical fold lines are then added at each boundary between widths, each tagged
 * with the step in which it is folded.
 */
namespace RenraVik.Core;

public static class Folding
{
    /// <summary>
    /// Wraps the params array in a read-only view, so the catalogue lists cannot be changed through
    /// the returned interface.
    /// </summary>
    static IReadOnlyList<T> ReadOnly<T>(params T[] values) => Array.AsReadOnly(values);

    public static FoldTemplate Template(FoldSettings settings)
    {
        // Enum.IsDefined rejects integers cast to the enum that name no member, so every later
        // switch sees a known scheme and format.
        if (settings is null || !Enum.IsDefined(settings.Scheme) || !Enum.IsDefined(settings.Input))
            throw new LayoutException("Choose a supported folding scheme and source format.");
        // IsFinite is needed because NaN fails both comparisons in the range patterns and would
        // otherwise get through.
        if (!double.IsFinite(settings.FlatWidth) || !double.IsFinite(settings.FlatHeight)
            || settings.FlatWidth is < 40 or > 2000 || settings.FlatHeight is < 20 or > 2000)
            throw new LayoutException("Enter a complete unfolded face width of 40–2,000 mm and height of 20–2,000 mm.");
        if (!double.IsFinite(settings.Tuck) || settings.Tuck is < 0 or > 10)
            throw new LayoutException("Tuck compensation must be a finite value from 0 to 10 mm. Confirm it with the paper and folding equipment.");
        // Single throws unless the catalogue holds exactly one entry for the scheme, so each
        // scheme must be listed once.
        var definition = Catalogue.Single(d => d.Scheme == settings.Scheme);
        if (!definition.SupportsTuck && settings.Tuck != 0)
            throw new LayoutException("This fold uses equal panels. Set tuck compensation to zero or choose a roll, gate or double-parallel fold.");

        double width = settings.FlatWidth, height = settings.FlatHeight, tuck = settings.Tuck;
        var p = new List<FoldPanel>(); var r = new List<FoldPanel>(); var lines = new List<FoldLine>();
        double[] panels;

        // Schemes without their own arm get "Front cover" for page 1, "Back cover" for the page
        // equal to the definition's InputPageCount, and a numbered reading label otherwise.
        string PanelLabel(int page) => settings.Scheme switch
        {
            FoldScheme.HalfFold => page == 1 ? "Front cover" : page == 2 ? "Inside left" : page == 3 ? "Inside right" : "Back cover",
            FoldScheme.RollThree => page == 1 ? "Front cover" : page == 2 ? "Inside left" : page == 3 ? "Inside centre" : page == 4 ? "Inside tuck flap" : page == 5 ? "Outside tuck flap" : "Back cover",
            FoldScheme.GateFold => page == 1 ? "Left closed gate" : page == 2 ? "Right closed gate" : page == 3 ? "Inside left wing" : page == 4 ? "Wide inside centre" : page == 5 ? "Inside right wing" : "Wide back cover",
            _ => page == 1 ? "Front cover" : page == definition.InputPageCount ? "Back cover" : $"Reading panel {page}"
        };

        // Places panels left to right, each starting where the previous width ended; y defaults to
        // the top edge and rowHeight to the full flat height. Example: widths 100, 100, 97 give x
        // positions 0, 100 and 200.
        void Row(List<FoldPanel> target, int[] pageNumbers, double[] widths, double y = 0, double? rowHeight = null, int rotation = 0)
        {
            double x = 0;
            for (int i = 0; i < pageNumbers.Length; i++)
            {
                target.Add(new(pageNumbers[i], PanelLabel(pageNumbers[i]), x, y,
                    widths[i], rowHeight ?? height, rotation));
                x += widths[i];
            }
        }

        switch (settings.Scheme)
        {
            case FoldScheme.HalfFold:
            {
                panels = new[] { width / 2, width / 2 };
                Row(p, [4, 1], panels); Row(r, [2, 3], panels); break;
            }
            case FoldScheme.RollThree:
            {
                // The widths outer, outer and outer − tuck add up to exactly width. Example: width
                // 297 with tuck 3 gives outer 100 and panels of 100, 100 and 97.
                double outer = (width + tuck) / 3;
                panels = new[] { outer, outer, outer - tuck }; // tuck sits inside page 5
                // The outside row uses the same widths reversed, so its narrow panel is at the
                // left under page 5, while the inside narrow panel holds page 4.
                Row(p, [5, 6, 1], panels.Reverse().ToArray()); Row(r, [2, 3, 4], panels); break;
            }
            case FoldScheme.ZThree:
            {
                panels = new[] { width / 3, width / 3, width / 3 };
                Row(p, [5, 4, 1], panels); Row(r, [2, 3, 6], panels); break;
            }
            case FoldScheme.AccordionFour:
            {
                panels = new[] { width / 4, width / 4, width / 4, width / 4 };
                Row(p, [8, 5, 4, 1], panels); Row(r, [2, 3, 6, 7], panels); break;
            }
            case FoldScheme.GateFold:
            {
                // The centre equals width/2 + tuck, which is 2 × tuck wider than the two wings
                // together. Example: width 400 with tuck 2 gives wings of 99 and a centre of 202.
                double end = (width - 2 * tuck) / 4;
                panels = new[] { end, width - 2 * end, end }; // tuck sits inside narrow outer panels
                Row(p, [2, 6, 1], panels); Row(r, [3, 4, 5], panels); break;
            }
            case FoldScheme.DoubleParallelFour:
            {
                // Example: width 420 with tuck 2 gives outer 106 and panels of 106, 106, 104 and
                // 104, which still total 420.
                double outer = (width + 2 * tuck) / 4;
                panels = new[] { outer, outer, outer - tuck, outer - tuck }; // right half has cover + cover tuck
                // The outside widths are reversed (104, 104, 106, 106), mirroring the inside so
                // the narrow pair sits on the left.
                Row(p, [4, 5, 8, 1], panels.Reverse().ToArray()); Row(r, [2, 7, 6, 3], panels); break;
            }
            // Reached by CrossEight, the only catalogued scheme without its own case. Each face
            // gets two half-height rows: the top row is rotated 180 degrees and the bottom row is
            // upright at y = height/2.
            default:
            {
                panels = new[] { width / 2, width / 2 };
                Row(p, [5, 4], panels, 0, height / 2, 180); Row(p, [8, 1], panels, height / 2, height / 2);
                Row(r, [3, 6], panels, 0, height / 2, 180); Row(r, [2, 7], panels, height / 2, height / 2);
                // The horizontal fold is step 1 and reuses the scheme's first instruction string,
                // so the loop below numbers the vertical fold as step 2.
                lines.Add(new(0, height / 2, width, height / 2, 1, definition.Instructions[0]));
                break;
            }
        }
        // Only the inside panels are checked; the outside rows use the same widths and heights, so
        // both faces pass or fail together. Example: a roll fold at width 40 with tuck 10 leaves a
        // 6.67 mm tuck flap and is rejected. A cross fold at the 20 mm minimum height gives 10 mm
        // rows, which pass.
        if (r.Any(panel => panel.Width < 10 || panel.Height < 10))
            throw new LayoutException("Tuck and flat dimensions leave a panel below 10 mm. Increase the flat size or reduce tuck.");

        // Boundaries are running sums of panels in inside-face order, so they line up with the x
        // positions in r. The last width is skipped because its right edge is the sheet edge.
        double boundary = 0;
        for (int i = 0; i < panels.Length - 1; i++)
        {
            boundary += panels[i];
            // Step gives the order in which folds are made. For the roll fold, boundary 0 is step
            // 2 and boundary 1, before the tuck flap, is step 1. The accordion counts down 3, 2, 1
            // from the left, and double parallel folds the centre (i == 1) first. Other schemes
            // are numbered from left to right.
            int step = settings.Scheme switch { FoldScheme.CrossEight => 2, FoldScheme.RollThree => 2 - i, FoldScheme.AccordionFour => 3 - i, FoldScheme.DoubleParallelFour => i == 1 ? 1 : 2, _ => i + 1 };
            lines.Add(new(boundary, 0, boundary, height, step, "Fold boundary; follow the scheme's numbered instructions."));
        }
        return new(settings, definition, p.AsReadOnly(), r.AsReadOnly(), lines.AsReadOnly());
    }

    /// <summary>
    /// Each entry's trailing flag is true exactly for the roll, gate and double-parallel schemes,
    /// whose Template cases are the ones that use tuck. The page orders in the description strings
    /// match the page arrays passed to Row for the same scheme.
    /// </summary>
    public static IReadOnlyList<FoldDefinition> Catalogue { get; } = ReadOnly(
        new FoldDefinition(FoldScheme.HalfFold, "Half fold · 4 panels", 2,
            "One centre fold; a four-page card/leaflet.",
            "Separate pages: 1 front, 2–3 inside, 4 back. Outside left-to-right: 4,1; inside: 2,3. Faces are viewed upright from their own printed side.",
            ReadOnly(
                "With the inside face up, fold the left half over the right half. Page 1 is the closed front; page 4 is the back."), false),
        new FoldDefinition(FoldScheme.RollThree, "C / roll fold · 6 panels", 3,
            "Three panels; the narrow flap tucks inside the cover.",
            "Separate pages: 1 front; 2,3,4 read across the fully opened inside; 5 outer tuck flap; 6 back. Outside: 5,6,1; inside: 2,3,4. This is leaflet reading flow, not eight-page signature numbering.",
            ReadOnly(
                "Inside face up: fold the right, narrow tuck panel inward over the centre.",
                "Fold the left cover panel over the tucked flap. Page 1 is the front and page 6 the back."), true),
        new FoldDefinition(FoldScheme.ZThree, "Z fold · 6 panels", 3,
            "Three equal panels folded in alternating directions.",
            "Separate pages follow the closed accordion stack: front 1, then paired faces 2–5, back 6. Outside: 5,4,1; inside: 2,3,6. The fully opened inside is not a consecutive three-page spread.",
            ReadOnly(
                "Inside face up: fold the right panel underneath the centre.",
                "Fold the left panel over the centre. Open the alternating folds to follow pages 1–6."), false),
        new FoldDefinition(FoldScheme.AccordionFour, "Accordion · 8 panels", 4,
            "Four equal panels with three alternating folds.",
            "Separate pages follow the closed accordion stack: front 1 through back 8. Outside: 8,5,4,1; inside: 2,3,6,7. Do not supply a consecutive inside spread unless using Flat faces.",
            ReadOnly(
                "Inside face up: fold the far-right panel left over its neighbour.",
                "Fold that right-hand pair underneath the next panel to the left.",
                "Fold the far-left panel over the stack. The folds alternate; page 1 is the front."), false),
        new FoldDefinition(FoldScheme.GateFold, "Open gate fold · 6 panels", 3,
            "Two narrow wings close across a double-width centre; no extra centre fold.",
            "Separate pages: 1 left closed gate, 2 right closed gate; 3 left inside wing, 4 wide inside centre, 5 right inside wing; 6 wide back. Outside: 2,6,1; inside: 3,4,5. This is an open gate, not a closed eight-page gatefold.",
            ReadOnly(
                "Inside face up: fold the left and right wings inward to meet across the centre.",
                "Keep the operator-set meeting clearance; do not add a centre fold to this six-panel arrangement."), true),
        new FoldDefinition(FoldScheme.DoubleParallelFour, "Double parallel · 8 panels", 4,
            "Fold a four-panel sheet in half, then fold the packet in half in the same parallel direction.",
            "Separate pages follow the folded stack: front 1 to back 8. Outside: 4,5,8,1; inside: 2,7,6,3. The inside right-hand pair is narrower when tuck is specified.",
            ReadOnly(
                "Inside face up: fold the right-hand pair left over the left-hand pair.",
                "Fold the left half of that packet right over its other half. Page 1 is the front. Confirm the shortened inner pair with a stock dummy."), true),
        new FoldDefinition(FoldScheme.CrossEight, "Cross fold · 8 pages", 4,
            "Two perpendicular half folds; upper-row artwork is upside down in the open sheet.",
            "Separate pages are reading order 1–8. Outside rows: 5↓,4↓ / 8↑,1↑. Inside rows: 3↓,6↓ / 2↑,7↑. First fold is horizontal, second vertical. A closed head must be slit/trimmed if individual pages are to turn like a booklet.",
            ReadOnly(
                "Inside face up: fold the top half downward over the bottom half.",
                "Fold the left half of the packet right over the other half. Page 1 is the front.",
                "For separate readable leaves, slit or trim the closed head as appropriate after confirming the numbered dummy. A folded leaflet can instead be unfolded."), false));
}
