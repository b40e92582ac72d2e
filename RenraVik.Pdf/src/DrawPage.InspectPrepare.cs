/*
 * Turns a reviewed "finished rectangle plus bleed" request into new page boxes on a PDF copy.
 * Inspect measures each selected page in upright millimetres, works out where the rectangle lands,
 * and reports holds and document-level blockers together with a SHA-256 fingerprint of the whole
 * review. Prepare re-runs Inspect and refuses anything held. It then prepends a transform-and-clip
 * stream to each selected page, rewrites the boxes, saves, reparses and checks the result.
 * ApplyReviewed hands back that prepared copy only while the source hash and fingerprint still
 * match. ToToolRequest and Replay store and re-run just the validated options.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>A single reviewed transaction that defines a new trimmed page on source MediaBoxes.</summary>
public static class DrawPage
{
    /// <summary>User-visible scope and limitations asserted by the feature contract.</summary>
    public const string Scope =
        "The finished rectangle and separate bleed boundary use physical millimetres on the upright MediaBox, including PDF rotation and UserUnit. Artwork stays at 100%; pages are never stretched or automatically turned to fit. Source extents describe available paper, not painted artwork: they cannot prove ink reaches the bleed. Missing extent is held unless blank extension is explicitly chosen; no artwork is invented. Existing CropBox, TrimBox and BleedBox are replaced and ArtBox is removed on selected pages. Content outside the original MediaBox stays clipped. Cropping is not secure redaction; hidden original content remains in the PDF.";

    /// <summary>
    /// Caps the UTF-8 size of saved settings text in Replay; ReadXmp also uses it as its
    /// decompression buffer size.
    /// </summary>
    private const int MaximumSettingsBytes = 32 * 1024;
    /// <summary>
    /// Upper bound on preserved XMP, checked before each decompressed chunk is appended so the
    /// output never grows past it.
    /// </summary>
    private const int MaximumXmpBytes = 1024 * 1024;
    /// <summary>
    /// Tolerance for treating millimetre values as equal or as zero, so floating-point noise is
    /// neither reported as missing extent nor fails the post-save checks.
    /// </summary>
    private const double Epsilon = 1e-6;
    /// <summary>
    /// Shared by Hash, ToToolRequest and Replay. Unknown JSON members are rejected, nesting is
    /// capped at 16, and enums are written as names so saved settings stay readable.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Materialises the sequence once, so later changes to the source list cannot show through the
    /// returned view.
    /// </summary>
    private static IReadOnlyList<T> ReadOnly<T>(IEnumerable<T> items) => Array.AsReadOnly(items.ToArray());

    /// <summary>
    /// Fingerprint helper: serialises with the shared options and returns lowercase hex SHA-256, so
    /// equal reviews always give equal strings.
    /// </summary>
    private static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Json))).ToLowerInvariant();
    /// <summary>
    /// Invariant culture keeps a '.' decimal separator in content-stream operands whatever the
    /// locale. Trailing zeros are dropped, e.g. 2.0 gives "2" and 1.25 gives "1.25".
    /// </summary>
    private static string Number(double value) => value.ToString("0.################", CultureInfo.InvariantCulture);
    private static bool Close(double a, double b) => Math.Abs(a - b) <= Epsilon;
    /// <summary>
    /// Follows one level of indirect reference; any other item, including null, passes through
    /// unchanged.
    /// </summary>
    private static PdfItem Resolve(PdfItem item) => item is PdfReference reference ? reference.Value : item;
    /// <summary>
    /// Accepts both string representations and returns null for anything else, which callers treat
    /// as an unsupported date.
    /// </summary>
    private static string? PdfStringValue(PdfItem item) =>
        Resolve(item) is PdfString ordinary ? ordinary.Value : Resolve(item) is PdfStringObject encoded ? encoded.Value : null;

    /// <summary>
    /// Every entry point passes through here first. It returns a copy with the page range trimmed,
    /// so Range and Pages compare equal on replay.
    /// </summary>
    private static DrawPageOptions Validate(DrawPageOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Version != 1 || !Enum.IsDefined(options.Placement) || !Enum.IsDefined(options.MissingPolicy))
            throw new LayoutException("Choose supported Draw new page settings (version 1).");
        if (string.IsNullOrWhiteSpace(options.Pages) || options.Pages.Length > 8192 || options.Pages.Any(char.IsControl))
            throw new LayoutException("Choose a nonempty page range of at most 8,192 printable characters.");
        if (!double.IsFinite(options.XMm) || !double.IsFinite(options.YMm) ||
            Math.Abs(options.XMm) > 1_000_000 || Math.Abs(options.YMm) > 1_000_000)
            throw new LayoutException("Rectangle positions must be finite and within ±1,000,000 mm.");
        if (!double.IsFinite(options.WidthMm) || !double.IsFinite(options.HeightMm) ||
            options.WidthMm is < 1 or > 2000 || options.HeightMm is < 1 or > 2000)
            throw new LayoutException("Finished width and height must each be 1–2,000 mm.");
        if (new[] { options.BleedLeftMm, options.BleedTopMm, options.BleedRightMm, options.BleedBottomMm }
            .Any(v => !double.IsFinite(v) || v < 0 || v > 100))
            throw new LayoutException("Each bleed edge must be 0–100 mm.");
        // The finished size and bleed are limited together, e.g. width 1998 with 3 mm left and
        // right bleed totals 2004 and is rejected.
        if (options.WidthMm + options.BleedLeftMm + options.BleedRightMm > 2000 ||
            options.HeightMm + options.BleedTopMm + options.BleedBottomMm > 2000)
            throw new LayoutException("The complete page including bleed must be at most 2,000 mm in each direction.");
        return options with { Pages = options.Pages.Trim() };
    }

    /// <summary>
    /// Physical size is MediaBox multiplied by UserUnit, then converted with Units.Mm. Width and
    /// height swap when rotation is not a multiple of 180, so a 90° A4 portrait page reads as 297 ×
    /// 210.
    /// </summary>
    private static (double Width, double Height) Upright(SourcePage p)
    {
        double width = Units.Mm(p.MediaBox.Width * p.UserUnit), height = Units.Mm(p.MediaBox.Height * p.UserUnit);
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            throw new LayoutException($"Page {p.Index + 1}: physical MediaBox dimensions cannot be represented safely.");
        return p.Rotation % 180 == 0 ? (width, height) : (height, width);
    }

    /// <summary>
    /// Negative or near-zero shortfalls become 0, so only real overshoot past the source edge
    /// counts.
    /// </summary>
    private static double Missing(double value) => value > Epsilon ? value : 0;

    /// <summary>Reviews the requested rectangle and bleed on every selected page without changing the document.</summary>
    public static DrawPageReview Inspect(PdfJob source, DrawPageOptions options, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        options = Validate(options);
        cancellation.ThrowIfCancellationRequested();
        // The range parser yields zero-based indices here. Distinct and Order make a repeated or
        // reversed range touch each page once, in document order.
        int[] pages = PageRange.Parse(options.Pages, source.Pages.Count).Distinct().Order().ToArray();
        if (pages.Length == 0) throw new LayoutException("The chosen range contains no pages in this document.");

        var notes = new List<string>
        {
            Scope,
            options.Placement == DrawPagePlacement.TopLeft
                ? "Placement: the same finished width/height and top-left X/Y are used on every selected upright MediaBox; mixed page dimensions do not change them."
                : "Placement: the finished rectangle is centred separately on every selected upright MediaBox, then X/Y offsets move it right/down. Zero offsets centre it; mixed page dimensions do not resize or turn the rectangle.",
        };
        var result = new List<DrawPagePage>();
        foreach (int index in pages)
        {
            cancellation.ThrowIfCancellationRequested();
            SourcePage p = source.Pages[index];
            var upright = Upright(p);
            // Centred mode centres on each page before adding offsets. For example, a 100 × 150 mm
            // rectangle on 210 × 297 with X=Y=0 gives left 55 and top 73.5; TopLeft uses X and Y
            // directly.
            double left = options.XMm + (options.Placement == DrawPagePlacement.Centred ? (upright.Width - options.WidthMm) / 2 : 0);
            double top = options.YMm + (options.Placement == DrawPagePlacement.Centred ? (upright.Height - options.HeightMm) / 2 : 0);
            double outputWidth = options.WidthMm + options.BleedLeftMm + options.BleedRightMm;
            double outputHeight = options.HeightMm + options.BleedTopMm + options.BleedBottomMm;
            // Outer edges are measured from the upright top-left, with Y growing downward.
            double outerLeft = left - options.BleedLeftMm, outerTop = top - options.BleedTopMm,
                   outerRight = left + options.WidthMm + options.BleedRightMm,
                   outerBottom = top + options.HeightMm + options.BleedBottomMm;
            // Each value is how far the outer edge passes the source MediaBox. For example,
            // TopLeft X = −2 with 3 mm left bleed gives outerLeft −5 and missLeft 5.
            double missLeft = Missing(-outerLeft), missTop = Missing(-outerTop),
                   missRight = Missing(outerRight - upright.Width), missBottom = Missing(outerBottom - upright.Height);
            bool missingExtent = missLeft > 0 || missTop > 0 || missRight > 0 || missBottom > 0;
            // Strict comparisons mean a rectangle that only touches a page edge does not overlap
            // it.
            bool overlaps = outerRight > 0 && outerBottom > 0 && outerLeft < upright.Width && outerTop < upright.Height;
            // && binds tighter than ||: no overlap is always held, and missing extent is held only
            // under the Hold policy.
            bool held = !overlaps || missingExtent && options.MissingPolicy == DrawPageMissingPolicy.Hold;
            var pageNotes = new List<string>
            {
                "The output MediaBox, CropBox and BleedBox are the outer boundary; TrimBox is the finished rectangle. Rotation becomes 0° and UserUnit 1. Existing vector/text/image resources are retained without resampling.",
            };
            if (p.CropBox != null) pageNotes.Add("The original CropBox is replaced. Artwork inside MediaBox that it previously hid may become visible; review the full MediaBox preview.");
            if (p.ArtBox != null) pageNotes.Add("The old ArtBox is removed because the newly drawn finished rectangle defines the new page.");
            if (missingExtent)
                pageNotes.Add($"Outside source MediaBox: left {Number(missLeft)}, top {Number(missTop)}, right {Number(missRight)}, bottom {Number(missBottom)} mm. These amounts describe missing source extent, not detected unpainted artwork.");
            if (missingExtent && options.MissingPolicy == DrawPageMissingPolicy.AllowBlankExtension)
                pageNotes.Add("Blank extension was explicitly selected. Outside-source space remains unpainted paper; this does not repair or create bleed artwork.");
            string reason = !overlaps ? "Held: the outer rectangle does not overlap this source page. Reposition it before applying."
                : held ? "Held: the bleed boundary extends outside the source MediaBox. Reposition/reduce it, or explicitly accept blank extension."
                : missingExtent ? "Ready with explicitly accepted blank extension; inspect the actual result."
                : "Ready: the outer boundary fits within source MediaBox. Check visually that the artwork itself reaches every required edge.";
            // Page numbers are stored one-based; Prepare subtracts 1 to get back to indices.
            result.Add(new(index + 1, upright.Width, upright.Height, left, top,
                options.WidthMm, options.HeightMm, outputWidth, outputHeight,
                missLeft, missTop, missRight, missBottom, held, reason, ReadOnly(pageNotes)));
        }

        var blockers = new List<string>();
        // A separate import-mode copy is opened only to read the catalog, metadata and page
        // dictionaries. All blockers are collected rather than stopping at the first.
        using (MemoryStream sourceStream = new(source.SourceBytes()))
        using (PdfDocument sourceDocument = PdfReader.Open(sourceStream, PdfDocumentOpenMode.Import))
        {
            try
            {
                // The XMP bytes are discarded here; the call only surfaces malformed, oversized or
                // unsupported metadata as a blocker before any writing.
                _ = ReadXmp(sourceDocument, cancellation);
                var info = sourceDocument.Info.Elements;
                if (info.ContainsKey("/ModDate") && PdfStringValue(info["/ModDate"]) == null)
                    blockers.Add("The existing modification date is not a supported PDF string; unrelated metadata cannot safely be preserved.");
            }
            catch (LayoutException error) { blockers.Add(error.Message); }
            foreach ((string key, string label) in new[]
            {
                ("/StructTreeRoot", "existing accessibility tags"), ("/Outlines", "bookmark destinations"), ("/Dests", "named destinations"),
                ("/Names", "named document resources/destinations"), ("/OpenAction", "an opening action"), ("/AA", "document actions"), ("/Threads", "article navigation"),
            })
                if (sourceDocument.Internals.Catalog.Elements.ContainsKey(key))
                    blockers.Add($"Draw new page is held because the PDF contains {label} whose transformed geometry is outside this tool's qualified scope. Use the authoring editor; these structures are not silently discarded.");
            // Any annotation count above zero holds the whole document, not just the selected
            // pages.
            if (source.AnnotationCount > 0)
                blockers.Add("Draw new page is held for PDFs containing links: link rectangles or destinations could become misplaced. Use the authoring editor; links are not silently removed.");
            foreach (int index in pages)
                foreach (string key in new[] { "/VP", "/Measure", "/PieceInfo", "/PresSteps", "/AA", "/Thumb", "/B" })
                    if (sourceDocument.Pages[index].Elements.ContainsKey(key))
                        blockers.Add($"Page {index + 1}: {key} contains additional page geometry/presentation data outside this tool's qualified scope. No pages will be changed.");
        }

        notes.AddRange(blockers);
        // Applying needs both no document blockers and no held page.
        bool canApply = blockers.Count == 0 && result.All(p => !p.Held);
        // The fingerprint covers the source hash, options, every page result, the verdict and all
        // notes, so any change in the computed review yields a different value for ApplyReviewed
        // to reject.
        var signature = new { Version = 1, SourceSha256 = source.Sha256, Options = options, Pages = result, CanApply = canApply, Notes = notes };
        return new(source.Sha256, options, ReadOnly(result), canApply, Hash(signature), ReadOnly(notes));
    }

    /// <summary>Writes a fully reviewed copy. Blank extension is explicit; no artwork is invented.</summary>
    public static DrawPagePrepared Prepare(PdfJob source, DrawPageOptions options, CancellationToken cancellation = default)
    {
        // The review is always recomputed rather than taken from the caller, so a held or changed
        // source can never be written.
        var review = Inspect(source, options, cancellation);
        if (!review.CanApply)
            throw new LayoutException("Draw new page is held. " + string.Join(" ", review.Notes.Skip(2).Concat(
                review.Pages.Where(p => p.Held).Select(p => $"Page {p.Page}: {p.Reason}"))));
        // The same bytes are opened twice: an import copy to read the XMP and modification date,
        // and a modify copy that receives the edits.
        byte[] sourceBytes = source.SourceBytes();
        using MemoryStream metadataStream = new(sourceBytes);
        using PdfDocument metadataSource = PdfReader.Open(metadataStream, PdfDocumentOpenMode.Import);
        byte[]? metadata = ReadXmp(metadataSource, cancellation);
        bool hadModDate = metadataSource.Info.Elements.ContainsKey("/ModDate");
        string? oldModDate = PdfStringValue(hadModDate ? metadataSource.Info.Elements["/ModDate"]! : null!);

        using MemoryStream stream = new(sourceBytes);
        using PdfDocument pdf = PdfReader.Open(stream, PdfDocumentOpenMode.Modify);
        // The output keeps the source's /ModDate value, or none if the source had none.
        if (hadModDate) pdf.Info.Elements.SetString("/ModDate", oldModDate!);
        else pdf.Info.Elements.Remove("/ModDate");
        foreach (DrawPagePage review_page in review.Pages)
        {
            cancellation.ThrowIfCancellationRequested();
            PdfPage page = pdf.Pages[review_page.Page - 1];
            SourcePage sourcePage = source.Pages[review_page.Page - 1];
            Matrix m = PageGeometry.Upright(sourcePage);
            double pdfLeft = review_page.XMm - options.BleedLeftMm;
            // Converts the outer rectangle's bottom from top-down to PDF's bottom-up measure. For
            // example, source height 297, top 73.5, height 150 and 3 mm bottom bleed give 297 −
            // 226.5 = 70.5.
            double pdfBottom = review_page.SourceHeightMm - (review_page.YMm + review_page.HeightMm + options.BleedBottomMm);
            // The page's upright matrix from PageGeometry.Upright is shifted by the outer
            // lower-left corner in points, so that corner becomes the origin the new boxes start
            // from.
            double a = m.A, b = m.B, c = m.C, d = m.D, e = m.E - Units.Pt(pdfLeft), f = m.F - Units.Pt(pdfBottom);
            if (new[] { a, b, c, d, e, f }.Any(v => !double.IsFinite(v)))
                throw new LayoutException($"Page {review_page.Page}: the transformation cannot be represented; no changes were accepted.");
            PdfBox mediaBox = sourcePage.MediaBox;
            // The clip uses the original MediaBox in source user space after the cm, so content
            // outside it stays hidden.
            WrapContents(pdf, page,
                $"q {Number(a)} {Number(b)} {Number(c)} {Number(d)} {Number(e)} {Number(f)} cm\n" +
                $"{Number(mediaBox.X)} {Number(mediaBox.Y)} {Number(mediaBox.Width)} {Number(mediaBox.Height)} re W n\n");
            // The new boxes are already in upright points, so the page's own rotation and UserUnit
            // are reset to neutral values.
            page.Rotate = 0;
            page.Elements.SetReal("/UserUnit", 1d);
            // MediaBox, CropBox and BleedBox all equal the full outer size starting at the origin.
            foreach (string box in new[] { "/MediaBox", "/CropBox", "/BleedBox" })
                page.Elements[box] = Rectangle(0, 0, Units.Pt(review_page.OutputWidthMm), Units.Pt(review_page.OutputHeightMm));
            // The finished rectangle is inset by the left and bottom bleed; the right and top
            // bleed follow from the outer size.
            page.Elements["/TrimBox"] = Rectangle(Units.Pt(options.BleedLeftMm), Units.Pt(options.BleedBottomMm),
                Units.Pt(options.WidthMm), Units.Pt(options.HeightMm));
            page.Elements.Remove("/ArtBox"); // intentional, declared supersession of the old finished-page boundary
        }
        cancellation.ThrowIfCancellationRequested();
        // The saved bytes are reparsed, and every check below runs against what was actually
        // written rather than the in-memory objects.
        PdfJob document = PdfJob.FromBytes(PdfSaveCompatibility.Save(pdf, metadata), source.SourcePath);
        cancellation.ThrowIfCancellationRequested();
        if (document.Pages.Count != source.Pages.Count)
            throw new LayoutException("Page count changed unexpectedly; no result was accepted.");
        var selected = review.Pages.Select(p => p.Page - 1).ToHashSet();
        foreach (var item in review.Pages)
        {
            SourcePage p = document.Pages[item.Page - 1]; var trim = p.TrimBox;
            // Each selected page must read back with exactly the reviewed sizes, within Epsilon,
            // with crop and bleed equal to media, no ArtBox, rotation 0 and UserUnit 1.
            if (!Close(Units.Mm(p.MediaBox.Width), item.OutputWidthMm) || !Close(Units.Mm(p.MediaBox.Height), item.OutputHeightMm) ||
                p.Rotation != 0 || p.UserUnit != 1 || p.ArtBox != null || p.CropBox != p.MediaBox || p.BleedBox != p.MediaBox ||
                trim == null || !Close(Units.Mm(trim.X), options.BleedLeftMm) || !Close(Units.Mm(trim.Y), options.BleedBottomMm) ||
                !Close(Units.Mm(trim.Width), options.WidthMm) || !Close(Units.Mm(trim.Height), options.HeightMm))
                throw new LayoutException($"Page {item.Page}: saved boundaries do not match the reviewed result; no output was accepted.");
        }
        // Pages outside the selection must compare equal to their source pages.
        for (int i = 0; i < source.Pages.Count; i++)
            if (!selected.Contains(i) && source.Pages[i] != document.Pages[i])
                throw new LayoutException($"Unselected page {i + 1} changed unexpectedly; no output was accepted.");
        return new(review, document);
    }

    private static PdfRectangle Rectangle(double x, double y, double w, double h) => new(new XPoint(x, y), new XPoint(x + w, y + h));

    /// <summary>
    /// Builds a new /Contents array of [prefix stream, original streams…, closing Q], so the q in
    /// the prefix is always balanced and the original streams are kept by reference. A page with no
    /// contents gets only the prefix and the Q; any other shape throws before the page is modified.
    /// </summary>
    private static void WrapContents(PdfDocument pdf, PdfPage page, string prefix)
    {
        PdfReference Stream(string text)
        {
            PdfDictionary stream = new(pdf);
            stream.CreateStream(System.Text.Encoding.ASCII.GetBytes(text));
            pdf.Internals.AddObject(stream);
            return stream.Reference;
        }
        PdfArray contents = new(pdf);
        contents.Elements.Add(Stream(prefix));
        PdfItem? item = page.Elements["/Contents"];
        // An array contributes its elements; a single stream keeps its original, possibly
        // indirect, item.
        if (Resolve(item!) is PdfArray array) foreach (PdfItem element in array.Elements) contents.Elements.Add(element);
        else if (Resolve(item!) is PdfDictionary stream && stream.Stream != null) contents.Elements.Add(item);
        else if (item != null) throw new LayoutException("The source content streams are malformed; no page changes were accepted.");
        contents.Elements.Add(Stream("\nQ\n"));
        page.Elements["/Contents"] = contents;
    }

    /// <summary>Returns the prepared result only when it was acknowledged and still matches the current source and reviewed fingerprint.</summary>
    public static PdfJob ApplyReviewed(PdfJob current, DrawPagePrepared prepared, string expectedFingerprint, bool acknowledged, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(prepared);
        cancellation.ThrowIfCancellationRequested();
        if (!acknowledged) throw new LayoutException("Review the actual before/after pages and acknowledge Draw new page before applying it.");
        // The prepared document is returned as-is, so the source hash, the caller's fingerprint
        // and the review verdict must all still agree.
        if (current.Sha256 != prepared.Review.SourceSha256 || expectedFingerprint != prepared.Review.Fingerprint || !prepared.Review.CanApply)
            throw new LayoutException("The source or Draw new page review changed. Refresh the preview before applying; nothing was changed.");
        return prepared.Document;
    }

    /// <summary>Saves the review parameters, not the generated document, as the immutable-source replay step.</summary>
    public static ToolRequest ToToolRequest(DrawPageOptions options)
    {
        options = Validate(options);
        // Only the range and JSON settings are stored; every other field stays zero or empty,
        // which Replay requires.
        return new("draw-page", options.Pages, 0, 0, 0, 0, JsonSerializer.Serialize(options, Json), "", 0);
    }

    /// <summary>Recomputes the request from this immutable source; completed output is never reused blindly.</summary>
    public static PdfJob Replay(PdfJob source, ToolRequest request, CancellationToken cancellation = default)
    {
        // The request must have exactly the shape ToToolRequest writes, with settings text within
        // the byte cap.
        if (request.Kind != "draw-page" || request.File != "" || request.A != 0 || request.B != 0 || request.C != 0 || request.D != 0 ||
            request.Option != 0 || request.Text == null || Encoding.UTF8.GetByteCount(request.Text) > MaximumSettingsBytes)
            throw new LayoutException("Use complete bounded Draw new page settings saved by this tool; extra fields/assets are not supported.");
        DrawPageOptions options;
        try
        {
            using var json = JsonDocument.Parse(request.Text);
            string[] expected = { "Pages", "XMm", "YMm", "WidthMm", "HeightMm", "BleedLeftMm", "BleedTopMm", "BleedRightMm", "BleedBottomMm", "Placement", "MissingPolicy", "Version" };
            // Requires exactly the twelve expected property names. A missing one fails
            // TryGetProperty, and a repeated one raises the count above twelve.
            if (json.RootElement.ValueKind != JsonValueKind.Object || json.RootElement.EnumerateObject().Count() != expected.Length ||
                expected.Any(name => !json.RootElement.TryGetProperty(name, out _))) throw new JsonException();
            options = JsonSerializer.Deserialize<DrawPageOptions>(request.Text, Json)
                ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new LayoutException("The saved Draw new page settings are incomplete or unsupported. Review and save this step again.");
        }
        // Both values come from the same trimmed Pages, so a mismatch means the two fields were
        // saved apart.
        if (options.Pages != request.Range) throw new LayoutException("The saved Draw new page range conflicts with its settings.");
        // Prepare repeats validation and review against this source, so replay holds the same
        // cases a live run would.
        return Prepare(source, options, cancellation).Document;
    }

    /// <summary>
    /// Returns null when there is no /Metadata. Unfiltered bytes are cloned, and a single Flate
    /// filter (full or "/Fl" name) without /DecodeParms is decompressed; anything else throws
    /// rather than dropping metadata.
    /// </summary>
    private static byte[]? ReadXmp(PdfDocument pdf, CancellationToken cancellation)
    {
        if (!pdf.Internals.Catalog.Elements.ContainsKey("/Metadata")) return null;
        if (Resolve(pdf.Internals.Catalog.Elements["/Metadata"]!) is not PdfDictionary meta || meta.Stream == null)
            throw new LayoutException("Existing XMP metadata is malformed; unrelated metadata cannot safely be preserved.");
        byte[] stored = meta.Stream.Value;
        PdfItem? filter = Resolve(meta.Elements["/Filter"]!);
        if (filter == null)
        {
            if (stored.Length > MaximumXmpBytes)
                throw new LayoutException("Existing XMP exceeds the 1 MiB preservation limit. No page changes were accepted.");
            return (byte[])stored.Clone();
        }
        if (filter is not PdfName name || name.Value is not ("/FlateDecode" or "/Fl") || meta.Elements.ContainsKey("/DecodeParms"))
            throw new LayoutException("Existing XMP uses an unsupported filter. Only plain or single-Flate metadata without decode parameters is qualified; no metadata was discarded.");
        try
        {
            using MemoryStream encoded = new(stored, writable: false);
            using ZLibStream decoded = new(encoded, CompressionMode.Decompress);
            using MemoryStream output = new(); byte[] buffer = new byte[MaximumSettingsBytes]; int n;
            // Reads in 32 KiB chunks and checks the running total before each write, so oversized
            // metadata stops without buffering all of it.
            while ((n = decoded.Read(buffer)) > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                if (output.Length + n > MaximumXmpBytes)
                    throw new LayoutException("Existing XMP exceeds the 1 MiB preservation limit. No page changes were accepted.");
                output.Write(buffer, 0, n);
            }
            return output.ToArray();
        }
        catch (InvalidDataException)
        {
            // Corrupt zlib data is reported as a layout error, so Inspect can list it as a
            // blocker.
            throw new LayoutException("Existing compressed XMP is malformed; no page changes were accepted.");
        }
    }
}
