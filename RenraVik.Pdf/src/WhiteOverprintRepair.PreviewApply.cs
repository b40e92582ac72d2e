/*
 * Reviews the content of selected PDF pages paint by paint and, in the requested mode, records
 * findings and optional byte patches that wrap each eligible paint operator. There are three
 * modes: white-overprint disabling, exact-neutral RGB to DeviceGray, and thin-stroke widening.
 * Apply first recomputes the review and requires the caller's fingerprint to match it. It then
 * runs a write pass that keeps the review's held pages held, reloads the output, and accepts it
 * only when a fresh review finds zero eligible paints. Shared state travels through structs passed
 * by ref: AuditWork for the whole run, PageWalk per page, and ContentWalk holding the graphics
 * state, pending patches and any copied resources. Decoded content is bounded per stream, per page
 * and per run, and findings are capped at 2,000.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Numerics;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Separately authorised, rechecked, reviewed repair of supported white opaque paints.</summary>
public static partial class WhiteOverprintRepair
{
    /// <summary>
    /// User-facing statement of coverage; the checks in Classify and Paint are what actually
    /// enforce these limits, so keep this text aligned with them when either changes.
    /// </summary>
    public const string Scope = "Repairs only exact DeviceGray/RGB/CMYK white path or supported-font text paints with overprint enabled on selected pages. Other colours retain overprint. Images, patterns, shadings, Type3 glyphs, substituted device spaces and transparency/colour-processing effects are not repaired. Malformed, inline-image or unknown-operator content holds its whole selected page unchanged. This is not separation preview, PDF/X certification or complete preflight; review remaining findings and a press proof.";
    /// <summary>
    /// SourceLimit is checked against the job's byte length in Validate. The other three bound
    /// decompressed content bytes in Decode's helper: 8 MiB for one stream, 16 MiB per page and 64
    /// MiB for the whole run.
    /// </summary>
    private const int SourceLimit = 64 * 1024 * 1024, StreamLimit = 8 * 1024 * 1024, PageLimit = 16 * 1024 * 1024, TotalLimit = 64 * 1024 * 1024;
    private static string Hash(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
    /// <summary>
    /// Follows a single reference level; any non-reference item is returned as it is.
    /// </summary>
    private static PdfItem? Resolve(PdfItem? x) => x is PdfReference r ? r.Value : x;
    private static PdfDictionary? Dict(PdfItem? x) => Resolve(x) as PdfDictionary;
    /// <summary>
    /// Yields NaN for anything that is not an integer or real, so range and IsFinite checks on the
    /// result fail instead of accepting a default.
    /// </summary>
    private static double PdfNumber(PdfItem? x) => Resolve(x) is PdfInteger i ? i.Value : Resolve(x) is PdfReal r ? r.Value : double.NaN;
    /// <summary>
    /// Returns a new request with pages sorted ascending, so [5, 2] and [2, 5] produce the same
    /// request for every later pass.
    /// </summary>
    private static WhiteOverprintRepairRequest Validate(PdfJob job, WhiteOverprintRepairRequest request)
    {
        ArgumentNullException.ThrowIfNull(job); ArgumentNullException.ThrowIfNull(request);
        if (job.ByteLength > SourceLimit) throw new LayoutException("White-overprint repair accepts a PDF up to 64 MiB. Split the job deliberately before repair.");
        // Rejects null, empty, more than 100, out-of-range and duplicate pages; for [3, 3]
        // Distinct gives 1, which differs from length 2, so it throws.
        if (request.Pages is null || request.Pages.Length < 1 || request.Pages.Length > 100 || request.Pages.Any(p => p < 1 || p > job.Pages.Count) || request.Pages.Distinct().Count() != request.Pages.Length)
            throw new LayoutException("Choose 1–100 distinct existing page numbers, starting at 1. No page was changed.");
        return new WhiteOverprintRepairRequest(request.Pages.OrderBy(x => x).ToArray());
    }
    public static WhiteOverprintRepairReview Preview(PdfJob job, WhiteOverprintRepairRequest request, CancellationToken cancellation = default) =>
        PreviewMode(job, request, false, cancellation);
    /// <summary>
    /// Review-only pass: validation first, then Run with write off, no held set and no thin-line
    /// options; neutral selects the neutral-RGB mode instead of white overprint.
    /// </summary>
    internal static WhiteOverprintRepairReview PreviewMode(PdfJob job, WhiteOverprintRepairRequest request, bool neutral, CancellationToken cancellation) => Run(job, Validate(job, request), false, null!, neutral, cancellation, null).Review;
    public static WhiteOverprintRepairResult Apply(PdfJob job, WhiteOverprintRepairRequest request, string expectedReviewFingerprint, CancellationToken cancellation = default) =>
        ApplyMode(job, request, expectedReviewFingerprint, false, cancellation);
    /// <summary>
    /// Order matters: fresh review, fingerprint match, nonzero eligible count, write pass, equal
    /// count, reload, zero-candidate verification. Any failed step throws, and the input job is
    /// never modified.
    /// </summary>
    internal static WhiteOverprintRepairResult ApplyMode(PdfJob job, WhiteOverprintRepairRequest request, string expectedReviewFingerprint, bool neutral, CancellationToken cancellation)
    {
        string operation = neutral ? "neutral-RGB cleanup" : "white-overprint repair";
        // The review is recomputed from the job itself rather than trusting a review object from
        // the caller.
        var review = PreviewMode(job, request, neutral, cancellation);
        // An empty fingerprint is rejected before comparing; the comparison is ordinal, so case
        // differences also fail.
        if (string.IsNullOrEmpty(expectedReviewFingerprint) || !string.Equals(review.ReviewFingerprint, expectedReviewFingerprint, StringComparison.Ordinal))
            throw new LayoutException("The " + operation + " review is out of date or does not match these pages. Refresh and review this exact PDF before applying; nothing was changed.");
        if (review.EligiblePaints == 0) throw new LayoutException("There are no supported " + operation + " changes in this review. Read the unchanged/held findings; use the source artwork or a specialist prepress editor for those objects.");
        // Uses the sorted request and passes the review's held pages, so a page held during review
        // stays unchanged in the output.
        var first = Run(job, review.Request, true, new HashSet<int>(review.HeldPages), neutral, cancellation, null);
        // A different count in the write pass means the content no longer matches what was
        // reviewed.
        if (first.Review.EligiblePaints != review.EligiblePaints) throw new LayoutException("Repair eligibility changed during preparation. No replacement PDF was accepted; review again.");
        // The patched bytes are parsed as a new job under the same source path; a null result
        // aborts here.
        var repaired = PdfJob.FromBytes(first.Pdf ?? throw new LayoutException("Repair produced no PDF."), job.SourcePath);
        var verification = PreviewMode(repaired, review.Request, neutral, cancellation);
        // Any remaining candidate means a patch did not take effect, so the output is discarded.
        if (verification.EligiblePaints != 0) throw new LayoutException("Repair verification found supported " + operation + " candidates still present. No replacement PDF was accepted.");
        return new(repaired, review, verification, review.EligiblePaints,
            "Reviewed " + operation + ": " + review.EligiblePaints + " paint operations on selected pages " + string.Join(", ", review.Request.Pages) + ". Source " + job.Sha256 + "; result " + repaired.Sha256 + ". " +
            (neutral ? "Only supported exact-equal RGB path/text paints were deliberately changed to DeviceGray; tone can change. Original RGB state restored after each paint. No ICC conversion or printer billing promise. " : "Only white fill/stroke overprint was disabled locally; the previous state was restored after each paint. ") +
            review.HeldPages.Length + " selected pages held unchanged. Unsupported findings remain unfixed; this is not a whole-document pass.");
    }
    /// <summary>
    /// Walks the /Parent chain for the nearest /Resources, up to 64 levels, using reference
    /// identity to detect cycles. Null means no ancestor has resources; a present non-dictionary
    /// entry throws rather than looking further up.
    /// </summary>
    private static PdfDictionary? Resources(PdfDictionary page)
    {
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        for (int guard = 0; guard < 64; guard++)
        {
            if (!seen.Add(page)) throw new LayoutException("Page resource inheritance is cyclic.");
            if (page.Elements.ContainsKey("/Resources")) return Dict(page.Elements["/Resources"]) ?? throw new LayoutException("Page resources are not a dictionary.");
            var parent = Dict(page.Elements["/Parent"]);
            if (parent is null) return null;
            page = parent;
        }
        throw new LayoutException("Page resource inheritance exceeds 64 levels.");
    }
    /// <summary>
    /// Builds a new dictionary belonging to pdf with the source's entries; a null source gives an
    /// empty dictionary.
    /// </summary>
    private static PdfDictionary Copy(PdfDocument pdf, PdfDictionary? source)
    {
        var copy = new PdfDictionary(pdf);
        if (source is not null) foreach (var entry in source.Elements) copy.Elements[entry.Key] = entry.Value;
        return copy;
    }

    /// <summary>
    /// Thin-line mode over the shared Run: neutral is off, the options object collects every
    /// examined stroke, and selected limits which stroke fingerprints the write pass patches.
    /// </summary>
    internal static (WhiteOverprintRepairReview Review, byte[] Pdf, ThinLineStroke[] Strokes) RunThin(PdfJob job, ThinLineRepairRequest request, bool write, HashSet<int> held, HashSet<string> selected, CancellationToken cancellation)
    {
        var options = new ThinLineRunOptions(request, selected, new List<ThinLineStroke>());
        var run = Run(job, Validate(job, new(request.Pages)), write, held, false, cancellation, options);
        return (run.Review, run.Pdf, options.Strokes.ToArray());
    }

    /// <summary>
    /// The cap counts committed findings plus those still local to the page, so one large page
    /// cannot exceed 2,000 either.
    /// </summary>
    private static void Find(string where, string code, string detail, ref AuditWork a, ref PageWork pw, ref PageWalk w, bool fixable = false)
    { if (a.findings.Count + w.local.Count >= 2000) throw new LayoutException("Repair detail exceeds 2,000 findings. Select fewer pages and review them separately."); w.local.Add(new WhiteOverprintRepairFinding(pw.pageNumber, where, code, detail, fixable, false)); }
    /// <summary>
    /// Accepts unfiltered content or exactly one FlateDecode (a one-element array is unwrapped)
    /// without /DecodeParms. Anything else throws, which holds the page instead of risking a
    /// rewrite.
    /// </summary>
    private static byte[] Decode(PdfDictionary stream, ref AuditWork a, ref PageWalk w)
    {
        if (stream.Stream is null) throw new LayoutException("A content stream is missing.");
        PdfItem? filter = Resolve(stream.Elements["/Filter"]);
        if (filter is PdfArray array && array.Elements.Count == 1) filter = Resolve(array.Elements[0]);
        using var result = new MemoryStream();
        if (filter is null) Decoded(stream.Stream.Value, ref a, ref w, result);
        else
        {
            if (filter is not PdfName n || n.Value is not ("/FlateDecode" or "/Fl") || stream.Elements.ContainsKey("/DecodeParms"))
                throw new LayoutException("Content uses an unsupported filter or decode parameters; only plain or single FlateDecode content without parameters can be safely rewritten.");
            // FlateDecode data is zlib-wrapped, which is the format ZLibStream reads.
            using var compressed = new MemoryStream(stream.Stream.Value); using var inflate = new ZLibStream(compressed, CompressionMode.Decompress);
            byte[] buffer = new byte[16 * 1024]; int r;
            // Inflates in 16 KiB chunks, checking cancellation and the size limits before each
            // chunk is kept.
            while ((r = inflate.Read(buffer)) != 0) { a.cancellation.ThrowIfCancellationRequested(); Decoded(buffer.AsSpan(0, r), ref a, ref w, result); }
        }
        return result.ToArray();

        // Checks all three limits before writing, so nothing is kept past a limit. For example, a
        // stream already holding 8,388,600 bytes plus a 16,384-byte chunk reaches 8,404,984, which
        // exceeds 8,388,608 and throws.
        void Decoded(ReadOnlySpan<byte> bytes, ref AuditWork a, ref PageWalk pw, MemoryStream result)
        {
            if (result.Length + bytes.Length > StreamLimit || pw.pageDecoded + bytes.Length > PageLimit || a.totalDecoded + bytes.Length > TotalLimit)
                throw new LayoutException("Decoded content exceeds the 8 MiB stream, 16 MiB page or 64 MiB review limit. Split the selected pages.");
            result.Write(bytes); pw.pageDecoded += bytes.Length; a.totalDecoded += bytes.Length;
        }
    }
    /// <summary>
    /// Returns White true for exact white, false for other in-range device colours, and null when
    /// whiteness is unproven. The null case covers Default* substitution, out-of-range or
    /// non-finite values, non-device spaces and wrong component counts.
    /// </summary>
    private static Colour Classify(string space, double[] values, PdfDictionary? resources, string[]? raw = null)
    {
        PdfDictionary? colourSpaces = resources?.Elements.ContainsKey("/ColorSpace") == true ? Dict(resources.Elements["/ColorSpace"]) ?? throw new LayoutException("ColorSpace resources are malformed.") : null;
        // Only a resource entry that is itself a device name is followed; an array-based space
        // keeps its resource name and later falls to the null case.
        if (space is not ("/DeviceGray" or "/DeviceRGB" or "/DeviceCMYK") && Resolve(colourSpaces?.Elements[space]) is PdfName named) space = named.Value;
        string? defaultSpace = space switch { "/DeviceGray" => "/DefaultGray", "/DeviceRGB" => "/DefaultRGB", "/DeviceCMYK" => "/DefaultCMYK", _ => null };
        // A /DefaultGray, /DefaultRGB or /DefaultCMYK resource replaces the device space, so the
        // colour is reported as substituted and never treated as white.
        if (defaultSpace is not null && colourSpaces?.Elements.ContainsKey(defaultSpace) == true) return new("Substituted " + defaultSpace, null);
        // For example, an RGB component of 1.2 makes the colour unproven rather than nonwhite.
        if (values.Any(n => !double.IsFinite(n) || n < 0 || n > 1)) return new(space, null);
        bool? white = space switch
        {
            "/DeviceGray" when values.Length == 1 => exact(0, 1),
            "/DeviceRGB" when values.Length == 3 => Enumerable.Range(0, 3).All(n => exact(n, 1)),
            "/DeviceCMYK" when values.Length == 4 => Enumerable.Range(0, 4).All(n => exact(n, 0)),
            _ => null
        };
        // Components keep the operand text exactly as written when raw is given, so later restores
        // write the original tokens.
        return new(space, white, raw ?? values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)).ToArray());
        // With raw text the test is textual, so rounding in parsing cannot make a near value
        // count. "1.000", "+1.0" and "01" count as 1; "0.99999" does not. For 0, "00" and "-0.0"
        // count.
        bool exact(int index, int target)
        {
            if (raw is null) return values[index] == target;
            string text = raw[index]; bool negative = text.StartsWith('-'); string[] parts = text.TrimStart('+', '-').Split('.'); string whole = parts[0].TrimStart('0'), frac = parts.Length > 1 ? parts[1].TrimEnd('0') : "";
            return frac.Length == 0 && (target == 0 ? whole.Length == 0 : !negative && whole == "1");
        }
    }
    /// <summary>
    /// Creates at most one copied resources dictionary per walk and reuses it for every added
    /// state.
    /// </summary>
    private static PdfDictionary CopyResources(ref AuditWork a, ref ContentWalk w) => w.replacementResources ??= Copy(a.pdf, w.resources);
    /// <summary>
    /// Copies /ExtGState once and installs the copy in the replacement resources. It picks the
    /// first unused /PSWhiteRepairN name, adds a new indirect ExtGState with /OP for stroke and /op
    /// for fill, and returns the name for a gs operator.
    /// </summary>
    private static string AddState(bool stroke, bool fill, ref AuditWork a, ref ContentWalk w)
    {
        var resources = CopyResources(ref a, ref w);
        w.extStates ??= Copy(a.pdf, Dict(resources.Elements["/ExtGState"]));
        resources.Elements["/ExtGState"] = w.extStates;
        string id; do id = "/PSWhiteRepair" + (++w.resourceCounter); while (w.extStates.Elements.ContainsKey(id));
        var state = new PdfDictionary(a.pdf); state.Elements.SetName("/Type", "/ExtGState"); state.Elements.SetBoolean("/OP", stroke); state.Elements.SetBoolean("/op", fill); a.pdf.Internals.AddObject(state);
        w.extStates.Elements[id] = state.Reference;
        return id;
    }
    private static double N(int i, ref WhiteOverprintRepair.WalkOperator x) => x.operands[i].Number();
    private static string Nm(int i, ref WhiteOverprintRepair.WalkOperator x) => x.operands[i].Name();
    /// <summary>
    /// Handles one paint operator in whichever mode is active. Patches are zero-length insertions
    /// at the operation's Start and End offsets: the first sets the temporary state and the second
    /// restores the prior one, so later paints are unaffected.
    /// </summary>
    private static void Paint(bool fill, bool stroke, bool text, ref AuditWork a, ref PageWork pw, ref PageWalk page, ref ContentWalk w, ref OperationWork operation, ref WhiteOverprintRepair.WalkOperator op)
    {
        if (a.thin is not null)
        {
            // Text strokes only produce a finding; text fills and fill-only paths are ignored in
            // thin mode.
            if (text) { if (stroke) Find(op.where, "text-stroke-unchanged", "Text outlines/strokes are unchanged; widening them may alter glyph design. Use the original font/artwork or a glyph-aware editor.", ref a, ref pw, ref page); return; }
            if (!stroke) return;
            // The ordinal counts every path stroke in this walk, so the third on page 4 is
            // "p4-s3". The write pass matches Selected against these, so the stroke order must be
            // identical between passes.
            string fingerprint = $"p{pw.pageNumber}-s{++w.strokeOrdinal}";
            double? scale = w.state.Matrix.UniformScale(); double source = double.Parse(w.state.Width, CultureInfo.InvariantCulture);
            // A zero width is a hairline. Physical width is width × uniform scale × UserUnit, so
            // 0.1 at scale 2 and UserUnit 1 gives 0.2 pt.
            bool hairline = source == 0; double? physical = scale is null ? null : source * scale.Value * page.userUnit;
            // The first failing condition in this chain becomes the reason; a null reason means
            // the stroke is measurable.
            string? reason = w.inText ? "Path painting inside a text object is unsupported" : w.pathTransformChanged ? "The transform changed while constructing this path"
                : scale is null ? "Unequal, sheared, singular or extreme transform: no single physical width is proven" : !physical.HasValue || !double.IsFinite(physical.Value) ? "Physical stroke width is outside the supported range"
                : w.state.Stroke.Space is "/DeviceGray" or "/DeviceRGB" or "/DeviceCMYK" && w.state.Stroke.White.HasValue ? null : "Stroke colour is substituted, patterned or otherwise unproven";
            // A measured stroke must fall below the minimum by more than 1E-10; a hairline
            // qualifies only when hairline inclusion is on.
            bool eligibleWidth = reason is null && (!hairline ? physical!.Value < a.thin.Request.MinimumWidthPt - 1E-10 : a.thin.Request.IncludeHairlines);
            // The local width that reaches the minimum, rounded up at the twelfth decimal so it
            // never falls short: a 0.25 pt minimum at scale 2 gives 0.125.
            double required = scale is null ? 0 : Math.Ceiling(a.thin.Request.MinimumWidthPt / (scale.Value * page.userUnit) * 1_000_000_000_000.0) / 1_000_000_000_000.0;
            // Results outside 1E-9 to 1,000,000 turn an eligible stroke into a held one.
            if (eligibleWidth && (!double.IsFinite(required) || required < 1E-9 || required > 1_000_000)) { reason = "Required local line width exceeds safe numeric bounds"; eligibleWidth = false; }
            string decision = reason is not null ? "Unchanged: " + reason + ". Review the source artwork or a specialist object editor." : eligibleWidth ? "Supported path stroke: " + (!hairline ? physical!.Value.ToString("0.########", CultureInfo.InvariantCulture) + " physical pt" : "device-dependent hairline") + " → " + a.thin.Request.MinimumWidthPt.ToString("0.###", CultureInfo.InvariantCulture) + " pt minimum before imposition scaling. Select this stroke deliberately; wider joins, corners, dashes or clipping can change appearance." : hairline ? "Unchanged: hairline inclusion is off. A hairline is device-dependent, not a measured zero-width printed mark." : "Unchanged: this path already meets the chosen physical source-page minimum.";
            // The recorded target is the rounded width scaled back to physical points; bounds are
            // projected into upright page space when a path was tracked.
            a.thin.Strokes.Add(new(fingerprint, pw.pageNumber, op.where, operation.op.Name, physical, eligibleWidth ? required * scale!.Value * page.userUnit : null, hairline, eligibleWidth, decision, w.pathBounds is null ? null : PageGeometry.Project(w.pathBounds, PageGeometry.Upright(a.job.Pages[pw.pageNumber - 1]), a.job.Pages[pw.pageNumber - 1].Size().Item2)));
            Find(op.where, eligibleWidth ? "thin-line" : reason is not null ? "stroke-held" : "stroke-preserved", fingerprint + " · " + decision, ref a, ref pw, ref page, eligibleWidth);
            // The review pass counts every eligible stroke; the write pass counts and patches only
            // selected fingerprints.
            if (eligibleWidth && (!a.write || a.thin.Selected.Contains(fingerprint)))
            {
                w.changes++;
                if (a.write)
                {
                    string replacement = required.ToString("0.############", CultureInfo.InvariantCulture);
                    // Inserts the new width before the paint and the original width text after it,
                    // so following paints keep the source width.
                    w.patches.Add(new(operation.op.Start, operation.op.Start, Encoding.ASCII.GetBytes("\n" + replacement + " w\n")));
                    w.patches.Add(new(operation.op.End, operation.op.End, Encoding.ASCII.GetBytes("\n" + w.state.Width + " w\n")));
                }
            }
            return;
        }
        // A side is targeted only when it is painted and its overprint flag is on.
        bool fillTarget = fill && w.state.FillOver, strokeTarget = stroke && w.state.StrokeOver;
        // White mode skips paints with no overprint silently; neutral mode continues, since it
        // does not depend on overprint.
        if (!a.neutral && !fillTarget && !strokeTarget) return;
        if (w.state.Effect is not null)
        {
            Find(op.where, "graphics-effect", "Unchanged: " + w.state.Effect + ". White appearance is not proven under this effect; repair in the source or a specialist prepress editor.", ref a, ref pw, ref page);
            return;
        }
        // Only the listed font subtypes are trusted to paint with the current colour; a Type3 or
        // missing font holds the paint.
        if (text && w.state.Font is not ("/Type1" or "/MMType1" or "/TrueType" or "/Type0"))
        {
            Find(op.where, "unsupported-font", "Unchanged: missing/unsupported or Type3 font. Glyph painting may set its own colours; repair the original artwork or use a specialist glyph-aware editor.", ref a, ref pw, ref page);
            return;
        }
        if (a.neutral)
        {
            // Each painted side is tested separately, so a paint can change its fill, its stroke
            // or both.
            bool fillNeutral = fill && NeutralExact(w.state.Fill), strokeNeutral = stroke && NeutralExact(w.state.Stroke);
            if (!fillNeutral && !strokeNeutral)
            {
                // && binds before ||, so a finding is recorded only when a painted side is not
                // already DeviceGray; pure gray paints pass silently.
                if (fill && w.state.Fill.Space != "/DeviceGray" || stroke && w.state.Stroke.Space != "/DeviceGray") Find(op.where, "colour-preserved", "Unchanged: non-neutral or unsupported device/ICC/spot/pattern colour. Only exactly equal RGB components are eligible; there is no near-neutral tolerance or colour conversion.", ref a, ref pw, ref page);
                return;
            }
            w.changes++;
            Find(op.where, "neutral-rgb", "Supported direct-page " + (text ? "text" : "path") + ": exact-equal RGB " + (fillNeutral && strokeNeutral ? "fill and stroke" : fillNeutral ? "fill" : "stroke") + " will deliberately use DeviceGray for this paint. Original RGB state is restored afterwards. Tone may change; this is not ICC conversion or a monochrome printer-charge guarantee.", ref a, ref pw, ref page, true);
            if (a.write)
            {
                // The gray level reuses the first component's text. For example, "0.5 0.5 0.5 rg"
                // gets "0.5 g" before the paint and the original three tokens with rg after it.
                string black = (fillNeutral ? w.state.Fill.Components![0] + " g\n" : "") + (strokeNeutral ? w.state.Stroke.Components![0] + " G\n" : "");
                string restore = (fillNeutral ? string.Join(" ", w.state.Fill.Components!) + " rg\n" : "") + (strokeNeutral ? string.Join(" ", w.state.Stroke.Components!) + " RG\n" : "");
                w.patches.Add(new(operation.op.Start, operation.op.Start, Encoding.ASCII.GetBytes("\n" + black)));
                w.patches.Add(new(operation.op.End, operation.op.End, Encoding.ASCII.GetBytes("\n" + restore)));
            }
            return;
        }
        bool fillWhite = fill && w.state.FillOver && w.state.Fill.White == true, strokeWhite = stroke && w.state.StrokeOver && w.state.Stroke.White == true;
        // An unproven targeted side produces a finding, but a proven white on the other side can
        // still be repaired.
        if ((fill && w.state.FillOver && w.state.Fill.White is null) || (stroke && w.state.StrokeOver && w.state.Stroke.White is null))
            Find(op.where, "unproven-colour", "Unchanged unproven component: fill " + w.state.Fill.Space + "; stroke " + w.state.Stroke.Space + ". Substituted, ICC, spot, pattern and other non-Device colours are not classified as white.", ref a, ref pw, ref page);
        if (!fillWhite && !strokeWhite)
        {
            // The preserved finding is recorded only when every targeted side is known to be
            // nonwhite.
            if ((!fillTarget || w.state.Fill.White == false) && (!strokeTarget || w.state.Stroke.White == false)) Find(op.where, "intentional-overprint-preserved", "Nonwhite overprint is preserved; it can be intentional. This tool does not disable it globally.", ref a, ref pw, ref page);
            return;
        }
        w.changes++;
        Find(op.where, "white-overprint", "Supported " + (text ? "text" : "path") + ": exact Device white " + (fillWhite && strokeWhite ? "fill and stroke" : fillWhite ? "fill" : "stroke") + " overprint will be disabled for this paint only. Other components and the following graphics state are preserved.", ref a, ref pw, ref page, true);
        if (a.write)
        {
            // Disables overprint only on the white sides and keeps the other flags. For example, a
            // white fill with both flags on gets /OP true /op false, then a restore state /OP true
            // /op true. Each repaired paint adds two ExtGStates.
            string disabled = AddState(!strokeWhite && w.state.StrokeOver, !fillWhite && w.state.FillOver, ref a, ref w), restore = AddState(w.state.StrokeOver, w.state.FillOver, ref a, ref w);
            w.patches.Add(new(operation.op.Start, operation.op.Start, Encoding.ASCII.GetBytes("\n" + disabled + " gs\n")));
            w.patches.Add(new(operation.op.End, operation.op.End, Encoding.ASCII.GetBytes("\n" + restore + " gs\n")));
        }
    }

    /// <summary>
    /// Normalises decimal text by removing the sign on zero, leading zeros and trailing fraction
    /// zeros: "-0.0" gives "0", "00.500" gives "0.5" and "-1.20" gives "-1.2".
    /// </summary>
    internal static string CanonicalNumber(string value)
    {
        bool negative = value.StartsWith('-');
        string[] parts = value.TrimStart('+', '-').Split('.');
        string whole = parts[0].TrimStart('0');
        string fraction = parts.Length > 1 ? parts[1].TrimEnd('0') : "";
        return (negative && whole.Length + fraction.Length > 0 ? "-" : "") + (whole.Length == 0 ? "0" : whole) + (fraction.Length > 0 ? "." + fraction : "");
    }

    /// <summary>
    /// Eligible only for DeviceRGB with three components that are identical after canonicalising
    /// and lie in 0 to 1. "0.50 .5 0.5" all become "0.5" and qualify; "2 2 2" fails because the
    /// canonical value is neither 0, 1 nor "0.…".
    /// </summary>
    private static bool NeutralExact(Colour colour) => colour.Space == "/DeviceRGB" && colour.Components is { Length: 3 } values && values.Select(CanonicalNumber).Distinct(StringComparer.Ordinal).Count() == 1 && (CanonicalNumber(values[0]) is "0" or "1" || CanonicalNumber(values[0]).StartsWith("0.", StringComparison.Ordinal));

    /// <summary>
    /// White null means unproven; Components holds the operand text used when writing restore
    /// operators.
    /// </summary>
    private sealed record Colour(string Space, bool? White, string[]? Components = null);
    /// <summary>
    /// Defaults are overprint off, text mode 0 and width "1"; Width stays as text so the restore
    /// writes the original token.
    /// </summary>
    private sealed record State(Colour Fill, Colour Stroke, bool FillOver = false, bool StrokeOver = false, string? Font = null, int TextMode = 0, string? Effect = null, ThinLineMatrix Matrix = default, string Width = "1");
    /// <summary>
    /// Transforms the point by the current matrix, rejects non-finite or beyond-1E12 results by
    /// holding the page, and widens the running path bounds to include the point.
    /// </summary>
    private static void AddPathPoint(double x, double y, ref ContentWalk w)
    {
        var p = w.state.Matrix.Point(x, y);
        if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || Math.Abs(p.X) > 1E12 || Math.Abs(p.Y) > 1E12) throw new LayoutException("Path coordinates are unrepresentable or excessive; page held.");
        w.pathBounds = w.pathBounds is null ? new(p.X, p.Y, 0, 0) : new(Math.Min(w.pathBounds.X, p.X), Math.Min(w.pathBounds.Y, p.Y), Math.Max(w.pathBounds.Right, p.X) - Math.Min(w.pathBounds.X, p.X), Math.Max(w.pathBounds.Top, p.Y) - Math.Min(w.pathBounds.Y, p.Y));
    }
    /// <summary>
    /// Recurses through child tokens. An 's' token is flagged when it is longer than two characters
    /// and either does not start with '&lt;' or has non-whitespace inside: "&lt;&gt;" and "&lt;
    /// &gt;" pass, while "&lt;41&gt;" and "(a)" are flagged.
    /// </summary>
    internal static bool HasMissingStreamToken(RepairTokens.Token token) => token.Kind != 's' ? token.Children?.Any(HasMissingStreamToken) == true : token.Value.Length > 2 && (token.Value[0] != '<' || token.Value[1..^1].Any(c => !char.IsWhiteSpace(c)));
    /// <summary>
    /// Equal Start and End make a pure insertion; no existing bytes are replaced.
    /// </summary>
    private sealed record Patch(int Start, int End, byte[] Bytes);
    private sealed record WalkResult(byte[] Bytes, PdfDictionary? Resources, int Changes);
    private sealed record RunResult(WhiteOverprintRepairReview Review, byte[] Pdf);
    /// <summary>
    /// A present but non-Boolean value throws, which holds the page rather than guessing the flag.
    /// </summary>
    private static bool Boolean(string key, ref GraphicsStateWork w) => Resolve(w.gs.Elements[key]) is PdfBoolean value ? value.Value : throw new LayoutException("Graphics-state " + key + " is not a Boolean.");

    /// <summary>
    /// Run-wide state passed by ref, so counters such as totalDecoded and totalOperators accumulate
    /// across pages; findings holds the committed findings.
    /// </summary>
    private struct AuditWork
    {
        public List<WhiteOverprintRepairFinding> findings;
        public int totalDecoded;
        public CancellationToken cancellation;
        public PdfDocument pdf;
        public int totalOperators;
        public ThinLineRunOptions? thin;
        public PdfJob job;
        public bool write;
        public bool neutral;
        public int clones;
    }
    private struct PageWork
    {
        public int pageNumber;
    }
    /// <summary>
    /// Per-page state: local findings count toward the 2,000 cap before they are committed,
    /// pageDecoded is checked against PageLimit, and userUnit scales stroke widths into physical
    /// points.
    /// </summary>
    private struct PageWalk
    {
        public List<WhiteOverprintRepairFinding> local;
        public int pageDecoded;
        public int pageOperators;
        public double userUnit;
        public HashSet<PdfDictionary> active;
    }
    /// <summary>
    /// Per-walk state: patches and changes accumulate here, and resource copies are created only
    /// when a state is added.
    /// </summary>
    private struct ContentWalk
    {
        public PdfDictionary? replacementResources;
        public PdfDictionary? resources;
        public PdfDictionary? extStates;
        public int resourceCounter;
        public int strokeOrdinal;
        public State state;
        public bool inText;
        public bool pathTransformChanged;
        public PdfBox? pathBounds;
        public int changes;
        public List<Patch> patches;
    }
    private struct OperationWork
    {
        public RepairTokens.Operation op;
    }
    /// <summary>
    /// where is the location text carried into every finding raised for this operator.
    /// </summary>
    private struct WalkOperator
    {
        public RepairTokens.Token[] operands;
        public string where;
    }
    private struct GraphicsStateWork
    {
        public PdfDictionary gs;
    }
}
