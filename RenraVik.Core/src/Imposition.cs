/*
 * Plans trim and page-boundary mark strokes around pages placed on a renravik, and builds
 * exact-scale layout choices for a guided setup. BoxMarks.Validate checks the mark settings.
 * Create then projects each chosen boundary onto the sheet and draws short strokes either in the
 * sheet margins or beside each area. It rejects strokes that leave the sheet or touch artwork plus
 * bleed, and merges strokes that coincide. EasyImposition.Prepare derives a settings copy from a
 * paper preset and mode, runs the imposer, and wraps the result or the LayoutException message in
 * an EasyChoice whose null Settings means it does not fit.
 */
using System.Security.Cryptography;

namespace RenraVik.Core;

/// <summary>Print-mark areas reserved on the outside of a folded signature.</summary>
public static class BoxMarks
{
    /// <summary>Whether crop marks/PDF metadata should reveal a different fold boundary.</summary>
    public static bool DifferentCutBoundary(LayoutSettings s) =>
        s.CropMarks && s.BoxMarks is { } marks && marks.Sets.Any(x => x.Box == marks.Primary && x.Print) &&
        marks.Primary != MarkBoundary.Trim &&
        marks.Primary != (s.Box == BoxKind.CropBox ? MarkBoundary.CropBox : s.Box == BoxKind.MediaBox
            ? MarkBoundary.MediaBox : MarkBoundary.TrimBox);

    /// <summary>
    /// Null settings give 4. Otherwise the result is the larger of 10 (only when labels are on) and
    /// the longest offset + length + 0.5 among sets shown in preview or print; DefaultIfEmpty makes
    /// it 0 when none are shown. Example: offset 3 and length 5 give 8.5, or 10 with labels.
    /// </summary>
    public static double RequiredMargin(BoxMarkSettings? settings) => settings is null
        ? 4 : Math.Max(settings.Labels ? 10 : 0,
            (settings.Sets.Where(x => x.Preview || x.Print).Select(x => x.Offset + x.Length + .5)
                .DefaultIfEmpty().Max()));

    /// <summary>
    /// Null settings are valid and mean no box marks.
    /// </summary>
    public static void Validate(BoxMarkSettings? settings)
    {
        if (settings is null) return;
        // Rejects undefined enum values, a null or over-six-entry set list, null entries, and any
        // boundary chosen twice; all of these share one message.
        if (!Enum.IsDefined(settings.Primary) || !Enum.IsDefined(settings.Position) ||
            settings.Sets is null || settings.Sets.Length > 6 || settings.Sets.Any(x => x is null ||
            !Enum.IsDefined(x.Box)) || settings.Sets.Select(x => x.Box).Distinct().Count() != settings.Sets.Length)
            throw new LayoutException("Choose each PDF mark boundary at most once.");
        // Each set must have finite length, offset and weight inside the stated ranges, or the
        // whole validation fails.
        foreach (var x in settings.Sets)
            if (new[] { x.Length, x.Offset, x.Weight }.All(double.IsFinite) && x.Length is >= .2 and <= 20 &&
                x.Offset is >= .2 and <= 20 && x.Weight is >= .1 and <= 3) continue;
            else throw new LayoutException("Box marks need length/offset 0.2–20 mm and line weight 0.1–3 pt.");
    }

    /// <summary>Build marks from the actual placed art box; labels need supplied top clearance.</summary>
    public static BoxMarkPlan Create(IReadOnlyList<SourcePage> pages, LayoutPlan plan, SheetSide side, bool preview = false)
    {
        // Create validates again itself, so invalid settings never reach stroke generation.
        var s = plan.Settings; var settings = s.BoxMarks; Validate(settings);
        if (!s.CropMarks || settings is null)
            return new BoxMarkPlan(Array.Empty<MarkStroke>(), Array.Empty<string>(), "");
        // Only sets enabled for the requested output are kept. Sorting on "is primary" puts the
        // primary set first, so its strokes are created before any reference stroke that lands on
        // the same line.
        var active = settings.Sets.Where(x => preview ? x.Preview : x.Print)
            .OrderByDescending(x => x.Box == settings.Primary).ToArray();
        var warnings = new HashSet<string>();
        var strokes = new List<MarkStroke>();
        // Artwork plus bleed on every side is protected; slots without a source page are left out.
        var protectedAreas = side.Placements.Where(p => p.SourceIndex is not null).Select(p => new PageRectangle(
            p.X - s.Bleed, p.Y - s.Bleed, p.Width + 2 * s.Bleed, p.Height + 2 * s.Bleed)).ToArray();
        var transforms = SheetEditing.ArtworkTransforms(plan, side);
        foreach (var set in active)
        {
            // For folded work, mark the trim of every unit that belongs to this printed form only.
            var areas = new List<PageRectangle>();
            // For folded work, Trim marks follow the fold units of this form; FormNumber is
            // 1-based while side.Index is 0-based.
            if (set.Box == MarkBoundary.Trim && plan.Folding is { } fold)
                areas.AddRange(fold.Units.Where(u => u.FormNumber == side.Index + 1)
                    .Select(u => new PageRectangle(u.Trim.X, u.Trim.Y, u.Trim.Width, u.Trim.Height)));
            else foreach (var p in side.Placements.Where(p => p.SourceIndex is not null))
            {
                // Without folding, Trim marks follow the placement rectangle itself.
                if (set.Box == MarkBoundary.Trim) areas.Add(new PageRectangle(p.X, p.Y, p.Width, p.Height));
                else
                {
                    var o = pages[p.SourceIndex!.Value];
                    // The cast assumes MarkBoundary lists the PageBoxKind values in the same
                    // order, shifted by one.
                    var pageBox = (PageBoxKind)((int)set.Box - 1);
                    var actual = PageGeometry.Box(o, pageBox);
                    // Warnings go into a set, so a page repeated on the sheet is reported once.
                    if (!actual.Explicit)
                        warnings.Add($"Page {o.Index + 1}: {set.Box} is not explicit; PDF default CropBox/MediaBox boundary is marked.");
                    // A slot with no imported artwork transform uses the identity, so only the
                    // imposer transform applies.
                    var imported = transforms.GetValueOrDefault(p.Slot, SheetEditing.Identity);
                    var m = SheetEditing.Compose(imported, Imposer.Transform(o, p, s));
                    // For a pure rotation by θ this sum equals |sin 2θ|, zero only at multiples of
                    // 90°. Only then does the projected box stay axis-aligned, which the strokes
                    // below need.
                    if (Math.Abs(m.A * m.C) + Math.Abs(m.B * m.D) > 1e-7)
                        throw new LayoutException("Box marks require square page edges. Remove the arbitrary artwork rotation or use placement marks.");
                    areas.Add(PageGeometry.Project(actual.Bounds, m, s.SheetHeight));
                }
            }
            foreach (var area in areas)
            {
                var r = area; var o = set.Offset; var l = set.Length;
                void Add(double x1, double y1, double x2, double y2)
                {
                    // Set.Weight goes through Units.Mm; half of the result pads every bound check
                    // so the full stroke width is tested.
                    var half = Units.Mm(set.Weight) / 2;
                    // Any stroke edge past the sheet bounds stops the whole plan instead of
                    // clipping the mark.
                    if (Math.Min(x1, x2) - half < 0 || Math.Min(y1, y2) - half < 0 ||
                        Math.Max(x1, x2) + half > s.SheetWidth || Math.Max(y1, y2) + half > s.SheetHeight)
                        throw new LayoutException($"{set.Box} marks extend off sheet {side.Index + 1}. Increase margins/sheet size or shorten the marks.");
                    // The 1e-6 tolerance lets a stroke just touch a protected edge without
                    // counting as an overlap.
                    if (protectedAreas.Any(p => Math.Max(x1, x2) + half > p.X + 1e-6 && Math.Min(x1, x2) - half < p.X + p.Width - 1e-6 &&
                        Math.Max(y1, y2) + half > p.Y + 1e-6 && Math.Min(y1, y2) - half < p.Y + p.Height - 1e-6))
                        throw new LayoutException($"{set.Box} marks overlap placed artwork/retained bleed on sheet {side.Index + 1}. Use sheet-margin marks, more gap, or a larger offset.");
                    // Strokes whose endpoints match within 0.001 mm are merged. The boundary is
                    // appended to the existing stroke, which keeps its first weight and primary
                    // flag.
                    var i = strokes.FindIndex(t => Math.Abs(t.X1 - x1) < .001 && Math.Abs(t.Y1 - y1) < .001 &&
                        Math.Abs(t.X2 - x2) < .001 && Math.Abs(t.Y2 - y2) < .001);
                    if (i >= 0)
                    {
                        var old = strokes[i]; strokes[i] = old with { Boxes = old.Boxes.Append(set.Box).Distinct().ToArray() };
                    }
                    else strokes.Add(new MarkStroke(x1, y1, x2, y2, set.Weight, set.Box == settings.Primary, new[] { set.Box }));
                }
                // Margin marks line up with each area edge but sit just outside the margins.
                // Example: Top 8, offset 3, length 4 gives a vertical stroke from y 1 to y 5.
                if (settings.Position == MarkPosition.Margins)
                {
                    foreach (var x in new[] { r.X, r.X + r.Width })
                    {
                        Add(x, s.Top - o - l, x, s.Top - o);
                        Add(x, s.SheetHeight - s.Bottom + o, x, s.SheetHeight - s.Bottom + o + l);
                    }
                    foreach (var y in new[] { r.Y, r.Y + r.Height })
                    {
                        Add(s.Left - o - l, y, s.Left - o, y);
                        Add(s.SheetWidth - s.Right + o, y, s.SheetWidth - s.Right + o + l, y);
                    }
                }
                else
                {
                    // Adjacent marks start offset away from the area's own edges and run outward
                    // for their length.
                    foreach (var x in new[] { r.X, r.X + r.Width })
                    {
                        Add(x, r.Y - o - l, x, r.Y - o);
                        Add(x, r.Y + r.Height + o, x, r.Y + r.Height + o + l);
                    }
                    foreach (var y in new[] { r.Y, r.Y + r.Height })
                    {
                        Add(r.X - o - l, y, r.X - o, y);
                        Add(r.X + r.Width + o, y, r.X + r.Width + o + l, y);
                    }
                }
            }
        }
        // Labels are checked only when some set is active for this output.
        if (settings.Labels && active.Length > 0)
        {
            if (s.Top < 10) throw new LayoutException("Box-mark labels need a top margin of at least 10 mm.");
            // Artwork reaching within 5 mm of the sheet top would collide with the labels.
            if (protectedAreas.Any(p => p.Y < 5))
                throw new LayoutException("Box-mark labels overlap artwork at the top of the sheet. Increase the top clearance.");
        }
        // The primary boundary comes first in the caption because of the earlier sort.
        var caption = string.Join("; ", active.Select(x => x.Box + (x.Box == settings.Primary ? " = CUT (solid)" : " = reference (dashed)")));
        return new BoxMarkPlan(strokes.ToArray(), warnings.ToArray(), caption);
    }
}

/// <summary>One display choice for EasyImposition.</summary>
public record EasyChoice(string Name, LayoutSettings? Settings, int Forms, int Positions, string? Explanation)
{
    /// <summary>
    /// Prepare sets Settings to null only when layout failed, so this also marks a failed choice.
    /// </summary>
    public bool Fits => Settings != null;
    /// <summary>Readable one-line comparison text for the choice list.</summary>
    public string Summary => Fits
        ? $"{Name} · {Positions} {(Settings?.Mode == LayoutMode.Folded ? "complete leaflets" : "positions")} · {Forms} forms"
        : $"{Name} · does not fit at 100%";
}

/// <summary>Prepares exact-scale arrangements for the guided EasyImposition feature.</summary>
public static class EasyImposition
{
    /// <summary>
    /// Never throws LayoutException: layout failures come back as a non-fitting choice carrying the
    /// message.
    /// </summary>
    public static EasyChoice Prepare(IReadOnlyList<SourcePage> pages, LayoutSettings current, string paper,
        LayoutMode mode, bool marks = true)
    {
        // Only LayoutException is caught; other exceptions still reach the caller.
        try
        {
            // Preset names are compared exactly, including case.
            var spread = paper == "A4 spread"; var flat = paper == "Flat face";
            if (flat && mode != LayoutMode.Folded)
                throw new LayoutException("Flat face is a folded-product preset. Choose Folding first.");
            // A flat face uses the fold template's own width and height as the sheet, so the
            // product fills it exactly.
            var f = flat ? Folding.Template(current.Fold ?? throw new LayoutException("Choose the folding scheme and flat dimensions first.")) : null;
            // Other presets come from Imposer.Papers; an unknown name throws and becomes a
            // non-fitting choice.
            var size = flat ? (f!.Width, f.Height) : spread
                ? (297.0, 210.0) : Imposer.Papers.TryGetValue(paper, out var n) ? n : throw new LayoutException("Unknown paper preset.");
            if (spread && mode != LayoutMode.Booklet)
                throw new LayoutException("A4 spread is the booklet-spread preset. Choose an Auto sheet for other arrangements.");
            // Margins are 0 for a spread, 8 mm with marks and 5 mm without. Gutters are twice the
            // bleed, and booklets get two columns with one repeat across and down.
            var s = current with
            {
                ColourControlBar = false, StarTargets = false, SheetWidth = size.Item1, SheetHeight = size.Item2,
                Mode = mode, Scaling = Scaling.ActualSize,
                Left = spread ? 0 : marks ? 8 : 5, Right = spread ? 0 : marks ? 8 : 5, Top = spread ? 0 : marks ? 8 : 5,
                Bottom = spread ? 0 : marks ? 8 : 5, Rows = 1, Columns = mode == LayoutMode.Booklet ? 2 : 1, Rotation = 0,
                GutterX = Math.Max(0, 2 * current.Bleed), GutterY = Math.Max(0, 2 * current.Bleed),
                BookletAcross = 1, BookletDown = 1, BookletGap = Math.Max(6, 2 * current.Bleed), RepeatAll = true,
                CropMarks = !spread && marks, RegistrationMarks = !spread && marks, SheetLabel = !spread && marks,
                ManualItems = Array.Empty<ManualItem>()
            };
            // Folded products drop creep, signature grouping and right binding; flat and spread
            // presets then zero bleed, and other sheets are auto-fitted.
            if (mode == LayoutMode.Folded) s = s with
            {
                Creep = 0, SignaturePages = 0, RightBinding = false
            };
            // Flat faces fill the sheet at final trim: no bleed, no margins and no external marks.
            if (flat) s = s with { WorkStyle = PressWorkStyle.Standard, Left = 0, Right = 0, Top = 0, Bottom = 0, Bleed = 0, GutterX = 0, GutterY = 0, CropMarks = false, RegistrationMarks = false, SheetLabel = false,
                Fold = s.Fold! with { Marks = false } };
            else if (spread) s = s with { WorkStyle = PressWorkStyle.Standard, Bleed = 0, GutterX = 0, GutterY = 0 };
            else s = Imposer.AutoFit(pages, s);
            // A layout that cannot fit at actual size throws here and is reported by the catch.
            var plan = Imposer.Create(pages, s);
            if (mode == LayoutMode.Folded)
            {
                // Positions is the largest number of fold units on any single form.
                var positions = plan.Folding!.Units.GroupBy(u => u.FormNumber).Max(g => g.Count());
                return new(paper, s, plan.Sheets.Count, positions,
                    flat
                        ? $"Exact {s.Fold!.FlatWidth:0.###} × {s.Fold.FlatHeight:0.###} mm flat faces at 100%; one complete product per outside/inside pair. No spare paper for external marks or bleed: those are off. No shrink was applied; choose a larger renravik for production marks. Print a numbered two-sided practice sheet and check the fold."
                        : $"Actual-size folded products · {plan.Sheets.Count} forms · {positions} complete outside/inside units per form. Flat size and tuck are preserved; cut complete units apart before folding. Review the canonical panel order, paired faces, gripper and a physical dummy.");
            }
            // For flat modes, positions is the most placements on any one sheet.
            return new(paper, s, plan.Sheets.Count, plan.Sheets.Max(p => p.Placements.Count),
                spread ? "A4 booklet spread at 100%. A5 pages fit; there is no spare paper for external crop/registration marks, so they are off. Choose an Auto renravik for marks."
                : $"Actual size · {plan.Sheets.Count} forms · up to {plan.Sheets.Max(p => p.Placements.Count)} positions per form · {(marks ? "crop marks, registration targets and labels" : "marks off")}. Review bleed, grip and finishing.");
        }
        catch (LayoutException e)
        {
            // A failed choice has null settings and zero counts, which Fits and Summary rely on.
            return new(paper, null, 0, 0,
                "Does not fit at 100%: " + e.Message + " Choose a larger Auto sheet, reduce repeat count/gaps where appropriate, or return to Advanced for deliberate scaling. No shrink has been applied.");
        }
    }
}

/// <summary>Editable open-form text placed on generated non-product sheets.</summary>
public record GangTextField(string Text, double X = 8, double Y = 24, double Width = 50, double Height = 6,
    double Points = 9);
