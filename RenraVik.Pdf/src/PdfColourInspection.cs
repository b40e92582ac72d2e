/*
 * Reads a PDF held in memory, decodes each page's content streams within byte bounds and tallies
 * its paint as mono, colour, neutral or unknown in a per-page Findings object, which becomes a
 * verdict with bounded evidence. Inspect walks the pages in order and shares running byte and
 * operator counters across the whole job, so later pages see what earlier pages used up, while
 * each page gets its own Findings and active set. PrepareForms imposes the artwork, exports it,
 * inspects the exported PDF and pairs each output form with the page at the same index. It then
 * lists the forms whose analysis suggests a colour charge. A parsing or bound failure on one page
 * becomes a review finding for that page instead of ending the report.
 */
using System.IO.Compression;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// A deliberately narrow, non-repairing inspector of actual painting operations.
/// Mono/colour status follows Content → Form XObject. It does not interpret ICC profiles or separations,
/// resolve clipping/occlusion, certify printer charges, repair a PDF, save costs or become acceptance.
/// Clipping and covering output are deliberately counted; unsupported resources/colorants remain review findings.
/// </summary>
public static partial class PdfColourInspection
{
    /// <summary>
    /// Returned unchanged in every report and prepared-form result, so the stated limits travel
    /// with the verdicts they qualify.
    /// </summary>
    public const string Scope = "Inspects actual painting commands and invoked resources, including nested Forms. MonoCandidate means only supported DeviceGray/CMYK K-only paint was found, not certified visible monochrome or printer billing. Clipping, occlusion, transparency/overprint blending and physical output are not simulated; hidden or covered colour can be counted. RGB-neutral paint needs review because conversion/billing can use colour. ICC, spot/pattern/shading, Type3, inline images and unqualified resources remain explicit review findings. Colour images are not decoded for pixel neutrality. No ICC conversion, separations, ink coverage, PDF/X, repair or approval is performed.";

    public const string CostPolicy = "Conservative suggestion only: every ColourDetected or NeedsReview form is assigned the colour rate; only MonoCandidate forms are suggested mono. Inspect the exact output including marks and confirm your printer's billing before using the map. The service never saves a cost assignment or changes a PDF. Combined work-and-turn/tumble forms retain two charged impressions per run. Artwork SHA and plan fingerprint must remain current.";

    /// <summary>
    /// The byte limits apply to decoded output: StreamLimit to one stream, PageLimit to all of one
    /// page's streams, and TotalLimit to every page of one Inspect call. SourceLimit gates the raw
    /// input before any parsing.
    /// </summary>
    private const int SourceLimit = 64 * 1024 * 1024;
    private const int StreamLimit = 8 * 1024 * 1024;
    private const int PageLimit = 16 * 1024 * 1024;
    private const int TotalLimit = 64 * 1024 * 1024;
    private const int OperatorLimit = 200_000;
    private const int TotalOperators = 1_000_000;
    /// <summary>
    /// Caps distinct evidence entries per page; once it is reached, new distinct findings are
    /// dropped and the page is forced to NeedsReview.
    /// </summary>
    private const int EvidenceLimit = 160;

    /// <summary>
    /// Space holds a resolved device name, "/RegistrationAll" or an "/Unsupported" marker, and
    /// Values holds the operand components exactly as given.
    /// </summary>
    private sealed record Colour(string Space, double[] Values);

    /// <summary>
    /// Paint reads the per-side overprint flags, and a non-null Effect text turns every paint into
    /// an incomplete review finding.
    /// </summary>
    private sealed record State(
        Colour Fill, Colour Stroke, string? Font = null, int TextMode = 0,
        bool FillOver = false, bool StrokeOver = false, string? Effect = null);

    private sealed class Findings
    {
        /// <summary>
        /// Keys join code, location and detail with NUL separators, so identical findings collapse
        /// into one entry with a count.
        /// </summary>
        private readonly Dictionary<string, (string Code, string Location, string Detail, int Count)> entries =
            new(StringComparer.Ordinal);

        public int Mono;
        public int Colour;
        public int Neutral;
        public int Unknown;
        public int Images;
        public int Operators;
        public bool Incomplete;

        public void Add(string code, string location, string detail, bool incomplete = false)
        {
            // Incomplete is sticky: once any finding sets it, the page can only end as
            // NeedsReview.
            Incomplete |= incomplete;
            // Truncation happens before the key is built, so two long details sharing their first
            // 1600 characters merge into one entry.
            if (detail.Length > 1600) { detail = detail[..1600] + "… (bounded detail; review required)"; Incomplete = true; }
            var key = code + "\0" + location + "\0" + detail;
            // The duplicate lookup runs before the limit check, so existing entries keep counting
            // even after the limit blocks new ones.
            if (entries.TryGetValue(key, out var item)) { entries[key] = item with { Count = item.Count + 1 }; return; }
            if (entries.Count >= EvidenceLimit) { Incomplete = true; return; }
            entries[key] = (code, location, detail, 1);
        }

        public PdfPageColour Result(int page)
        {
            var evidence = entries.Values.Select(x => new PdfColourEvidence(x.Code, x.Location, x.Detail, x.Count)).ToList();
            if (entries.Count >= EvidenceLimit) evidence.Add(new("evidence-limit", "Page", "Evidence detail reached its bound; this page requires review.", 1));
            // Precedence: incomplete, unknown or neutral paint gives NeedsReview; otherwise any
            // colour gives ColourDetected; otherwise MonoCandidate. Example: Mono=5, Colour=2,
            // nothing else, complete gives ColourDetected; adding Neutral=1 gives NeedsReview.
            var verdict = Incomplete || Unknown > 0 || Neutral > 0
                ? PdfColourVerdict.NeedsReview
                : Colour > 0 ? PdfColourVerdict.ColourDetected : PdfColourVerdict.MonoCandidate;
            // All counters at zero on a complete page still yields MonoCandidate, so a page with
            // no recognised paint is reported as a blank candidate.
            if (Mono + Colour + Unknown + Neutral == 0 && !Incomplete)
                evidence.Add(new("no-paint", "Page", "No supported visible painting operation was found. This is a blank-page mono candidate, not a visual blank-page certificate.", 1));
            // The second boolean, the colour-charge suggestion, is true for every verdict except
            // MonoCandidate, so review pages are charged at the colour rate.
            return new(page, verdict, Colour > 0, verdict != PdfColourVerdict.MonoCandidate, Mono, Colour, Neutral, Unknown, Images, Operators, evidence.ToArray());
        }
    }

    /// <summary>
    /// Follows a single indirect reference and passes any other item, including null, through
    /// unchanged.
    /// </summary>
    private static PdfItem Resolve(PdfItem i) => i is PdfReference r ? r.Value : i;
    private static PdfDictionary? Dict(PdfItem i) => Resolve(i) as PdfDictionary;

    /// <summary>
    /// The first node in the Parent chain that has a Resources key wins, and a non-dictionary value
    /// there is an error, not a fall-through to the next ancestor. Returns null when the chain ends
    /// without one.
    /// </summary>
    private static PdfDictionary? PageResources(PdfDictionary page)
    {
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        PdfDictionary? node = page;
        for (var depth = 0; node is not null && depth < 64; depth++, node = Dict(node.Elements["/Parent"]!))
        {
            // Identity comparison catches a chain that loops back to a node already visited.
            if (!seen.Add(node)) throw new LayoutException("Cyclic page resource inheritance.");
            if (node.Elements.ContainsKey("/Resources"))
                return Dict(node.Elements["/Resources"]!) ?? throw new LayoutException("The inherited page Resources entry is not a dictionary.");
        }
        // A null node means the chain ended normally; a non-null node means 64 levels were walked
        // without finding Resources.
        return node is null ? null : throw new LayoutException("Page resource inheritance exceeds 64 levels.");
    }

    private static double Number(CObject o) => o is CInteger i ? i.Value : o is CReal r ? r.Value : throw new LayoutException("A numeric operand is malformed.");
    /// <summary>
    /// Returns NaN rather than throwing on a non-number, unlike Number, which rejects malformed
    /// operands.
    /// </summary>
    private static double PdfNumber(PdfItem o) => Resolve(o) switch { PdfInteger i => i.Value, PdfReal r => r.Value, _ => double.NaN };

    /// <summary>
    /// Each device space starts at black (gray 0, RGB 0,0,0, CMYK K=1). Any other space gets no
    /// components, which Paint rejects as a component-count mismatch.
    /// </summary>
    private static Colour Initial(string space) => new(
        space, space switch { "/DeviceGray" => [0d], "/DeviceRGB" => [0d, 0, 0], "/DeviceCMYK" => [0d, 0, 0, 1], _ => [] });

    public static PdfColourReport Inspect(PdfJob source, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Checked before the bytes are copied or parsed, so oversized jobs fail without any
        // partial result.
        if (source.ByteLength > SourceLimit) throw new LayoutException("Colour inspection accepts working PDFs up to 64 MiB. Split the job deliberately; no result was guessed.");
        cancellation.ThrowIfCancellationRequested();
        using var input = new MemoryStream(source.SourceBytes());
        using var document = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        // These counters persist across pages, so the 64 MiB decoded-byte bound covers the whole
        // document, not each page.
        var totalBytes = 0; var totalOperators = 0;
        var pages = new List<PdfPageColour>();
        foreach (var item in document.Pages)
        {
            cancellation.ThrowIfCancellationRequested();
            var f = new Findings(); var pageBytes = 0;
            // Compared by reference identity and created fresh for each page before being handed
            // to Run.
            var active = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            try
            {
                // The group's colour space is quoted in the detail, but its presence alone marks
                // the page incomplete.
                if (item.Elements.ContainsKey("/Group"))
                    f.Add("page-group", "Page", "A page transparency group is present (" + (Dict(item.Elements["/Group"]!)?.Elements["/CS"]?.ToString() ?? "unspecified colour space") + "). Its blending/conversion and printer charging are not qualified. Review the printer's treatment before selecting mono.", true);
                if (item.Elements.GetArray("/Annots") is { Elements.Count: > 0 })
                    f.Add("annotations", "Page", "Annotations may contribute printed appearances. Inspect the actual prepared printer PDF; source annotation colour is not qualified.", true);
                using var content = new MemoryStream();
                // Contents may be an array of streams or a single stream. If it is absent, Resolve
                // yields null, no stream is read and the page falls through to the blank-candidate
                // case.
                foreach (var reference in Resolve(item.Elements["/Contents"]!) is PdfArray streams ? streams.Elements.Cast<PdfItem>() : Resolve(item.Elements["/Contents"]!) is { } one ? [one] : Array.Empty<PdfItem>())
                {
                    var bytes = Stream(Dict(reference) ?? throw new LayoutException("Page Contents contains a non-stream."), ref totalBytes, ref pageBytes, cancellation);
                    // A newline between streams keeps the last token of one stream from joining
                    // the first token of the next.
                    content.Write(bytes); content.WriteByte(10);
                }
                // The starting colour goes through ColourOf, so a /DefaultGray resource makes even
                // unset paint unsupported.
                var rs = PageResources(item); var d = ColourOf("/DeviceGray", [0d], rs);
                Run(ContentReader.ReadContent(content.ToArray()), rs, new(d, d), 0, "Page", ref totalBytes, ref totalOperators, ref pageBytes, f, active, cancellation);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                f.Add("inspection-incomplete", "Page", "Inspection stopped: " + (ex is LayoutException ? ex.Message : "PDF content or resource parsing is malformed/unsupported. Use a prepress editor."), true);
            }
            // Page numbers are 1-based and follow document order.
            pages.Add(f.Result(pages.Count + 1));
        }
        cancellation.ThrowIfCancellationRequested();
        return new(source.Sha256, source.ByteLength, pages.ToArray(), Scope, CostPolicy);
    }

    public static PreparedFormColour PrepareForms(PdfJob artwork, LayoutSettings settings, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(artwork); ArgumentNullException.ThrowIfNull(settings);
        cancellation.ThrowIfCancellationRequested();
        if (artwork.ByteLength > SourceLimit) throw new LayoutException("Colour review accepts working artwork up to 64 MiB. Split the job deliberately before generating a cost suggestion.");
        // The imposition used for inspection is built with layout info switched off.
        var plan = Imposer.Create(artwork.Pages, settings with { IncludeLayoutInfo = false });
        if (plan.Sheets.Count > 2000) throw new LayoutException("Colour review accepts at most 2,000 output forms. Split this run deliberately.");
        var result = artwork.Export(plan);
        cancellation.ThrowIfCancellationRequested();
        var job = PdfJob.FromBytes(result, "colour-review-output.pdf");
        var analysis = Inspect(job, cancellation);
        var report = ProductionMath.DescribeForms(plan, artwork.Sha256);
        // Relies on the exported PDF having one page per form in form order, because each form
        // takes the analysis page at its own index.
        var forms = report.Forms.Select((form, i) => new PdfFormColour(form.FormNumber, form.Label, form.SourcePageNumbers, form.ImpressionsPerRun, analysis.Pages[i])).ToArray();
        // Only forms flagged for a colour charge are listed, and the map carries the plan
        // fingerprint and artwork hash those forms came from.
        var map = new FormColourMap(report.PlanFingerprint, forms.Where(f => f.Analysis.SuggestColourCharge).Select(f => f.FormNumber).ToArray()) { ArtworkSha256 = artwork.Sha256 };
        return new(result, new(artwork.Sha256, job.Sha256, report.PlanFingerprint, forms, map, Scope, CostPolicy, true));
    }

    private static byte[] Stream(PdfDictionary stream, ref int totalBytes, ref int pageBytes, CancellationToken cancellation)
    {
        if (stream.Stream is null) throw new LayoutException("A content stream is missing.");
        var filter = Resolve(stream.Elements["/Filter"]!);
        // A one-element filter array is unwrapped, so [/FlateDecode] is treated like /FlateDecode;
        // longer chains are rejected below.
        if (filter is PdfArray a && a.Elements.Count == 1) filter = Resolve(a.Elements[0]);
        var bytes = stream.Stream.Value;
        using var output = new MemoryStream();
        static void Add(ReadOnlySpan<byte> data, MemoryStream output, ref int pageBytes, ref int totalBytes)
        {
            // Checked before writing, against all three bounds. pageBytes and totalBytes are ref
            // parameters, so they accumulate across calls. Example: ten 2 MiB streams on one page
            // bring pageBytes to 16 MiB after eight, and the ninth throws.
            if (output.Length + data.Length > StreamLimit || pageBytes + data.Length > PageLimit || totalBytes + data.Length > TotalLimit)
                throw new LayoutException("Decoded content reached the 8 MiB stream / 16 MiB page / 64 MiB job bound.");
            output.Write(data); pageBytes += data.Length; totalBytes += data.Length;
        }
        if (filter is null) Add(bytes, output, ref pageBytes, ref totalBytes);
        else if (filter is PdfName n && n.Value is "/FlateDecode" or "/Fl" && !stream.Elements.ContainsKey("/DecodeParms"))
        {
            // ZLibStream expects the zlib header that FlateDecode data carries.
            using var compressed = new MemoryStream(bytes); using var flate = new ZLibStream(compressed, CompressionMode.Decompress);
            var buffer = new byte[16 * 1024]; int count;
            // Cancellation is checked after every decompressed 16 KiB chunk, so a large stream can
            // be abandoned part-way.
            while ((count = flate.Read(buffer)) > 0) { cancellation.ThrowIfCancellationRequested(); Add(buffer.AsSpan(0, count), output, ref pageBytes, ref totalBytes); }
        }
        else throw new LayoutException("A content filter or decode parameters are unsupported (plain or single FlateDecode without parameters only).");
        return output.ToArray();
    }

    internal static string ResolveColourSpace(string requested, PdfDictionary? resources)
    {
        // Device names and /Pattern pass through without a resource lookup.
        if (requested is "/DeviceGray" or "/DeviceRGB" or "/DeviceCMYK" or "/Pattern") return requested;
        var resource = Resolve(resources?.Elements.GetDictionary("/ColorSpace")?.Elements[requested] ?? null!);
        // A named resource is followed one level only. A name mapping to a device space resolves
        // to it; any other array form is returned as the requested name and later treated as
        // unsupported.
        if (resource is PdfName name && name.Value is "/DeviceGray" or "/DeviceRGB" or "/DeviceCMYK") return name.Value;
        // Example: /CS0 defined as [/Separation /All /DeviceCMYK …] resolves to
        // "/RegistrationAll", whatever the alternate space and tint transform are.
        if (resource is PdfArray array && array.Elements.Count >= 2 && Resolve(array.Elements[0]) is PdfName kind && kind.Value == "/Separation" && Resolve(array.Elements[1]) is PdfName colorant && colorant.Value == "/All") return "/RegistrationAll";
        return requested;
    }

    private static Colour ColourOf(string requested, double[] values, PdfDictionary? resources)
    {
        if (resources?.Elements.ContainsKey("/ColorSpace") == true && Dict(resources.Elements["/ColorSpace"]!) is null)
            throw new LayoutException("The ColorSpace resource dictionary is malformed; device defaults cannot be established.");
        var resolved = ResolveColourSpace(requested, resources);
        var defaultName = resolved switch { "/DeviceGray" => "/DefaultGray", "/DeviceRGB" => "/DefaultRGB", "/DeviceCMYK" => "/DefaultCMYK", _ => null };
        // When a Default space overrides the resolved device space, the colour gets an
        // "/Unsupported" marker, which Paint later counts as unknown.
        if (defaultName is not null && resources?.Elements.GetDictionary("/ColorSpace")?.Elements.ContainsKey(defaultName) == true)
            return new("/Unsupported" + defaultName, values);
        return new(resolved is "/DeviceGray" or "/DeviceRGB" or "/DeviceCMYK" or "/RegistrationAll" ? resolved : "/Unsupported:" + resolved, values);
    }

    private static void Paint(Colour colour, PdfDictionary? resources, State state, bool stroke, string where, Findings f)
    {
        // The effect or overprint is recorded as incomplete, but the paint is still classified
        // below, so its colour still counts.
        if (state.Effect is not null || (stroke ? state.StrokeOver : state.FillOver))
            f.Add("graphics-effect", where, state.Effect ?? "Paint uses overprint; the composited appearance and device treatment need review.", true);
        var source = ResolveColourSpace(colour.Space, resources);
        var v = colour.Values;
        var defaultName = source switch { "/DeviceGray" => "/DefaultGray", "/DeviceRGB" => "/DefaultRGB", "/DeviceCMYK" => "/DefaultCMYK", _ => null };
        if (defaultName is not null && resources?.Elements.GetDictionary("/ColorSpace")?.Elements.ContainsKey(defaultName) == true)
        { f.Unknown++; f.Add("default-colour-space", where, defaultName + " replaces device colours; its conversion is not qualified.", true); return; }
        // Registration /All takes one tint component. Any space not listed gets -1, so its paint
        // is always counted as unknown.
        var expected = source switch { "/DeviceGray" => 1, "/DeviceRGB" => 3, "/DeviceCMYK" => 4, "/RegistrationAll" => 1, _ => -1 };
        if (expected < 0 || v.Length != expected || v.Any(x => !double.IsFinite(x) || x is < 0 or > 1))
        { f.Unknown++; f.Add("unsupported-colour", where, "Paint uses " + source + " or unsupported components. ICC, calibrated, spot and pattern conversion require specialist review.", true); return; }
        // && binds tighter than ||, so any DeviceGray value is mono, and CMYK is mono only when C,
        // M and Y are all exactly zero. Example: 0,0,0,0.7 gives mono, while 0.1,0,0,0 falls
        // through to colour.
        if (source == "/DeviceGray" || source == "/DeviceCMYK" && v.Take(3).All(x => x == 0))
        { f.Mono++; f.Add("device-mono", where, source == "/DeviceGray" ? "Paint is DeviceGray." : "Paint uses CMYK K only (C=M=Y=0).", false); return; }
        // Exact equality only. Example: RGB 0.5,0.5,0.5 counts as neutral and forces NeedsReview,
        // while 0.5,0.5,0.51 counts as colour.
        if (source == "/DeviceRGB" && v[0] == v[1] && v[1] == v[2])
        { f.Neutral++; f.Add("neutral-rgb", where, "Equal RGB components look neutral before conversion, but RGB-to-printer conversion/billing may use colour. Review or deliberately choose a mono workflow.", false); return; }
        if (source == "/RegistrationAll" && v[0] == 0) { f.Mono++; f.Add("registration-zero", where, "Registration /All tint is zero; no registration colourants requested.", false); return; }
        f.Colour++; f.Add(source == "/RegistrationAll" ? "registration-all" : "device-colour", where,
            source == "/RegistrationAll" ? "Registration /All paint requests every colourant, including marks outside artwork." :
            source == "/DeviceCMYK" ? "Paint requests nonzero cyan, magenta or yellow, even if the combined colour looks grey." :
            "Paint has unequal RGB components; colour evidence exists before clipping/occlusion.", false);
    }

    /// <summary>
    /// Recurses through nested sequences and is true if any string is non-empty. Example: a TJ
    /// array [() -120 (A)] gives true; [() 50] gives false.
    /// </summary>
    internal static bool ContainsTextBytes(CObject obj) => obj is CString s ? s.Value.Length > 0 : obj is CSequence seq && seq.Any(ContainsTextBytes);

    /// <summary>
    /// Fill is classified before stroke, and each is tallied separately, so one fill-and-stroke
    /// operator adds two counts.
    /// </summary>
    private static void BothPaint(bool fill, bool stroke, State state, PdfDictionary? resources, string location, Findings f)
    {
        if (fill) Paint(state.Fill, resources, state, false, location, f);
        if (stroke) Paint(state.Stroke, resources, state, true, location, f);
    }

    /// <summary>
    /// A missing or non-name operand is treated as malformed content, not skipped.
    /// </summary>
    private static string OperandName(CSequence operands, int index) => (operands[index] as CName)?.Name ?? throw new LayoutException("A resource-name operand is malformed.");

    private static double OperandNumber(CSequence operands, int index) => Number(operands[index]);
}
