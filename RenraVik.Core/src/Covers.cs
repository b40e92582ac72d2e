/*
 * Turns a cover specification into a flat one-sheet guide plan. BookCovers.Plan validates the
 * settings, fixes the spine width by estimate or as supplied, and works out the flat width and
 * height. It then walks left to right, placing face, hinge, spine and flap panels and recording a
 * fold line after each one. The returned BookCoverPlan holds the original settings, the spine
 * used, the overall size, the cut rectangle, the panels, the fold positions and explanatory notes.
 */
using System.IO.Compression;

namespace RenraVik.Core;

/// <summary>One physical cover face to produce. Decorative front and back faces only; interior cover,
/// spine text/art and barcode placement remain deliberately outside this first cover slice.</summary>
public enum BookCoverKind { CaseWrap, DustJacket, Paperback }

/// <summary>People can measure a sample book's spine or enter an approved printer dimension.</summary>
public enum CoverSpineMode { CaliperEstimate, Supplied, Fixed = Supplied }

/// <summary>Creates a dry, inspectable cover dimension plan. It never claims a supplied spine is valid;
/// it labels measured/supplied geometry and does not design or place cover art or barcodes.</summary>
public static class BookCovers
{
    public static BookCoverPlan Plan(BookCoverSettings s)
    {
        // Rejects a null settings object and enum values cast from undefined integers before any
        // measurement is read.
        if (s == null || !Enum.IsDefined(s.Kind) || !Enum.IsDefined(s.SpineMode))
            throw new LayoutException("Choose a supported cover type and spine method.");
        // This must run before the range checks, because NaN fails every comparison and would pass
        // all of them.
        if (!new[]{s.FaceWidth,s.FaceHeight,s.Spine,s.SheetCaliper,s.BindingAllowance,s.Bleed,s.Hinge,s.Wrap,s.BackFlap,s.FrontFlap,s.SafeInset}.All(double.IsFinite))
            throw new LayoutException("Cover measurements must be finite millimetres.");
        // The safety rule rejects an inset that meets in the middle: a 40 mm face with a 20 mm
        // inset gives 40 >= 40 and is refused.
        if (s.FaceWidth < 20 || s.FaceWidth > 1000 || s.FaceHeight < 20 || s.FaceHeight > 1000
         || s.Spine < 0 || s.Spine > 150 || s.Bleed < 0 || s.Bleed > 25 || s.Hinge < 0 || s.Hinge > 40
         || s.Wrap < 0 || s.Wrap > 80 || s.BackFlap < 0 || s.BackFlap > 500 || s.FrontFlap < 0 || s.FrontFlap > 500
         || s.SafeInset < 0 || s.SafeInset > 50 || s.SafeInset * 2 >= Math.Min(s.FaceWidth, s.FaceHeight))
            throw new LayoutException("Check cover dimensions: faces 20–1,000 mm, spine 0–150, bleed 0–25, hinge 0–40, wrap 0–80, flaps 0–500 and safety 0–50 mm.");
        if (s.Kind == BookCoverKind.CaseWrap && (s.Wrap <= 0 || s.Hinge <= 0))
            throw new LayoutException("Case wrap requires positive supplied wrap and hinge dimensions.");
        if (s.Kind == BookCoverKind.DustJacket && (s.BackFlap <= 0 || s.FrontFlap <= 0 || s.BackFlap > s.FaceWidth || s.FrontFlap > s.FaceWidth))
            throw new LayoutException("Each dust-jacket flap must be positive and no wider than its cover face.");

        double spine = s.Spine; var notes = new List<string>();
        if (s.SpineMode == CoverSpineMode.CaliperEstimate)
        {
            // BodyPages is not in the finite check because it is an int, so its limits are
            // enforced only here.
            if (s.BodyPages < 2 || s.BodyPages > 20000 || s.BodyPages % 2 != 0
             || s.SheetCaliper <= 0 || s.SheetCaliper > 2 || s.BindingAllowance < 0 || s.BindingAllowance > 30)
                throw new LayoutException("Spine estimate needs an even finished body page count (2–20,000), measured sheet caliper above 0–2 mm and 0–30 mm binding allowance.");
            // Two pages make one leaf: 200 pages at 0.1 mm caliper with 1 mm allowance gives 200/2
            // × 0.1 + 1 = 11 mm.
            spine = s.BodyPages / 2d * s.SheetCaliper + s.BindingAllowance;
            if (spine > 150) throw new LayoutException("Estimated spine exceeds 150 mm.");
            notes.Add($"ESTIMATE: {s.BodyPages}/2 × {s.SheetCaliper:0.###} + {s.BindingAllowance:0.###} = {spine:0.###} mm. Confirm against a bound dummy or printer template; compression, boards and glue are not inferred.");
        }
        else notes.Add($"Supplied spine: {spine:0.###} mm. Use the printer's approved measurement for this binding.");

        // Wrap and hinge count only for case wraps, and flaps only for dust jackets, so supplied
        // values for the other kind have no effect.
        double wrap = s.Kind == BookCoverKind.CaseWrap ? s.Wrap : 0, hinge = s.Kind == BookCoverKind.CaseWrap ? s.Hinge : 0;
        // With right binding the front face is on the left, so its flap becomes the left flap.
        double leftFlap = s.Kind == BookCoverKind.DustJacket ? (s.RightBinding ? s.FrontFlap : s.BackFlap) : 0;
        double rightFlap = s.Kind == BookCoverKind.DustJacket ? (s.RightBinding ? s.BackFlap : s.FrontFlap) : 0;
        // For a case wrap with 150 mm faces, 3 mm bleed, 15 mm wrap, 8 mm hinges and an 11 mm
        // spine: 6 + 30 + 300 + 16 + 11 = 363 mm.
        var total = 2 * s.Bleed + 2 * wrap + leftFlap + rightFlap + 2 * s.FaceWidth + 2 * hinge + spine;
        var height = 2 * s.Bleed + 2 * wrap + s.FaceHeight;
        if (total > 2000 || height > 2000) throw new LayoutException("The flat cover exceeds 2,000 mm.");

        var panels = new List<CoverRectangle>(); var fold = new List<double>();
        // Panels start inside the bleed and wrap, and every panel shares this top edge and the
        // face height.
        double x = s.Bleed + wrap, y = s.Bleed + wrap;
        // A zero-width part adds no panel but still reports x. A zero supplied spine therefore
        // yields two folds at the same x, which Distinct later merges.
        void add(string role, double w)
        {
            if (w > 0) panels.Add(new(role, x, y, w, s.FaceHeight));
            x += w;
        }
        if (leftFlap > 0) { add(s.RightBinding ? "Front flap" : "Back flap", leftFlap); fold.Add(x); }
        add(s.RightBinding ? "Front" : "Back", s.FaceWidth); fold.Add(x);
        if (hinge > 0) { add("Left hinge", hinge); fold.Add(x); }
        add("Spine", spine); fold.Add(x);
        if (hinge > 0) { add("Right hinge", hinge); fold.Add(x); }
        add(s.RightBinding ? "Back" : "Front", s.FaceWidth);
        // Here the fold is recorded before the right flap, because it marks the face/flap boundary
        // and not the far edge.
        if (rightFlap > 0) { fold.Add(x); add(s.RightBinding ? "Back flap" : "Front flap", rightFlap); }
        notes.Add(s.Kind == BookCoverKind.CaseWrap
            ? "Face size means the supplied board-face size; hinge and turn-in wrap are separate. Book-block size, board thickness and overhang are not inferred."
            : "Face size is the supplied finished cover-face size.");
        notes.Add("One outside cover face. Interior cover printing, automatic barcode placement, binding machinery and vendor acceptance are separate.");
        notes.Add("Guides and safety rectangles appear only in the guide preview/PDF. They are absent from production cover artwork.");
        // The cut rectangle trims off only the bleed, so the case-wrap turn-in stays inside it.
        return new(s, spine, total, height, new("Cut", s.Bleed, s.Bleed, total - 2 * s.Bleed, height - 2 * s.Bleed),
            panels.ToArray(), fold.Distinct().ToArray(), notes.ToArray());
    }
}
