/*
 * Plans and performs page-size and orientation standardisation of a loaded PDF in two stages.
 * Inspect validates the options and measures each selected page's upright physical size in
 * millimetres. It then picks quarter turns and a target size, collects page-level and
 * document-level holds, and fingerprints the whole plan with SHA-256. Prepare reruns Inspect and
 * refuses held plans. It rewrites only the changed pages, saves the result, reloads it and
 * compares every page against its reviewed row. ApplyReviewed accepts that prepared document only
 * while the source hash and fingerprint still match, and Replay rebuilds the same result from
 * saved JSON settings.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Builds and applies an exact, explicit page-size/orientation workflow rather than a hidden beautify pass.</summary>
public static class PageStandardisation
{
    /// <summary>
    /// Every review's first note is this text, which is why Prepare skips the first note when it
    /// explains a hold.
    /// </summary>
    public const string Scope = "Dimensions refer to the upright MediaBox, including PDF rotation and UserUnit. Orientation correction " +
        "turns only mismatching nonsquare pages. Largest/smallest selects one complete reference page by area after orientation, with " +
        "document-order ties. Proportional fit centres all original media; stretch can distort artwork. KeepActualSize centres artwork " +
        "at 100% and holds targets smaller than the oriented original media. Existing explicit page boxes are transformed, not " +
        "discarded, so a CropBox can hide blank bands. This does not detect sideways text, create bleed, sanitize content or approve " +
        "output for printing.";
    /// <summary>
    /// Unknown JSON properties are rejected, so saved settings with extra fields fail instead of
    /// being silently ignored. Hash, RecipeRequest and Replay share these options, so the
    /// fingerprint and the stored recipe use the same enum-as-string serialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// The settings limit caps the UTF-8 size of replayed JSON and also sizes the inflate buffer in
    /// ReadXmp; the XMP limit is 1 MiB.
    /// </summary>
    private const int MaximumSettingsBytes = 32 * 1024, MaximumXmpBytes = 1 << 20;
    /// <summary>
    /// Serves both as the millimetre tolerance for size comparisons and as the smallest accepted
    /// artwork scale.
    /// </summary>
    private const double DimensionEpsilon = 0.000001;

    /// <summary>
    /// Copies into an array, so later changes to a source List cannot show through the returned
    /// list.
    /// </summary>
    private static IReadOnlyList<T> ReadOnly<T>(IEnumerable<T> items) => Array.AsReadOnly(items.ToArray());
    /// <summary>
    /// Lowercase hex SHA-256 of the JSON form, so any change in a serialized field changes the
    /// fingerprint.
    /// </summary>
    private static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Json))).ToLowerInvariant();
    /// <summary>
    /// Writes a double in plain positional notation because PDF number syntax has no exponent form;
    /// values go into content streams, page boxes and user notes.
    /// </summary>
    private static string Number(double value)
    {
        // The "R" format round-trips, so the digits reparse to the same double; only exponent
        // forms need rewriting below.
        var text = value.ToString("R", CultureInfo.InvariantCulture);
        var exponentIndex = text.IndexOfAny(['e', 'E']);
        if (exponentIndex < 0) return text;
        var mantissa = text[..exponentIndex];
        var exponent = int.Parse(text[(exponentIndex + 1)..], CultureInfo.InvariantCulture);
        var decimalIndex = mantissa.IndexOf('.');
        if (decimalIndex < 0) decimalIndex = mantissa.Length;
        // The sign is removed before counting digits, so the decimal position refers only to
        // digits.
        var negative = mantissa.StartsWith('-');
        if (negative)
        {
            mantissa = mantissa[1..];
            decimalIndex--;
        }
        var digits = mantissa.Replace(".", "");
        // Example: "1.5E-07" gives mantissa "1.5", exponent -7, decimal index 1, digits "15" and
        // point -6, which expands to "0.00000015".
        var point = decimalIndex + exponent;
        // A point at or past the end pads with zeros, e.g. "1.2E+20" gives "12" followed by
        // nineteen zeros; otherwise a point is inserted inside the digits.
        var expanded = point <= 0 ? "0." + new string('0', -point) + digits
            : point >= digits.Length ? digits + new string('0', point - digits.Length) : digits.Insert(point, ".");
        return negative ? "-" + expanded : expanded;
    }
    /// <summary>
    /// Indirect objects are dereferenced so callers can type-test the underlying value.
    /// </summary>
    private static PdfItem Resolve(PdfItem item) => item is PdfReference reference ? reference.Value : item;
    /// <summary>
    /// Accepts direct or indirect PDF strings and returns null for any other object type. Inspect
    /// treats a null here as an unsupported modification date.
    /// </summary>
    private static string? PdfStringValue(PdfItem item) => Resolve(item) switch
    {
        PdfString text => text.Value,
        PdfStringObject text => text.Value,
        _ => null
    };

    /// <summary>
    /// Checks every field before use and returns a copy with a trimmed page range. Because trimming
    /// comes after the whitespace check, a blank range is still refused.
    /// </summary>
    private static StandardisationOptions Validate(StandardisationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Enum.IsDefined rejects numeric values outside the enums, which JSON or casts could
        // otherwise produce.
        if (options.Version != 1 || !Enum.IsDefined(options.Orientation) || !Enum.IsDefined(options.Direction)
            || !Enum.IsDefined(options.Size) || !Enum.IsDefined(options.Artwork)) throw new LayoutException("Choose supported standardisation settings (version 1).");
        if (string.IsNullOrWhiteSpace(options.Pages) || options.Pages.Length > 8192
            || options.Pages.Any(char.IsControl)) throw new LayoutException("Choose a nonempty page range of at most 8,192 printable characters.");
        if (!double.IsFinite(options.SquareToleranceMm) || options.SquareToleranceMm is < 0 or > 2)
            throw new LayoutException("Square tolerance must be 0–2 mm.");
        // Custom sizes need both dimensions between 20 and 2,000 mm; the other size modes must
        // leave width and height null.
        if (options.Size == StandardPageSize.Custom)
        {
            if (options.WidthMm is not { } w || options.HeightMm is not { } h || !double.IsFinite(w) || !double.IsFinite(h)
                || w is < 20 or > 2000 || h is < 20 or > 2000)
                throw new LayoutException("Custom paper needs both width and height between 20 and 2,000 mm.");
        }
        else if (options.WidthMm is not null || options.HeightMm is not null)
            throw new LayoutException("Width and height belong only to Custom size. Remove them when using Keep, Largest or Smallest.");
        return options with { Pages = options.Pages.Trim() };
    }

    /// <summary>
    /// Gives the displayed width and height in millimetres: the MediaBox size times UserUnit,
    /// swapped for quarter turns. For example, a page stored 210 wide and 297 tall with rotation 90
    /// or 270 reports (297, 210).
    /// </summary>
    private static (double W, double H) Upright(SourcePage page, int rotation)
    {
        var w = Units.Mm(page.MediaBox.Width * page.UserUnit);
        var h = Units.Mm(page.MediaBox.Height * page.UserUnit);
        if (!double.IsFinite(w) || !double.IsFinite(h) || w <= 0 || h <= 0)
            throw new LayoutException($"Page {page.Index + 1}: physical MediaBox dimensions cannot be represented safely.");
        // A rotation of -90 also gives a nonzero remainder, so it swaps just like 90 and 270.
        return rotation % 180 == 0 ? (w, h) : (h, w);
    }

    /// <summary>
    /// True only when the sides differ by more than the square tolerance and the long side opposes
    /// the target, so Keep never triggers a turn. Example: 210 × 297 with Landscape is wrong; 200 ×
    /// 201 with a 2 mm tolerance is not.
    /// </summary>
    private static bool Wrong(double w, double h, StandardOrientation target, double tolerance) =>
        Math.Abs(w - h) > tolerance && ((target == StandardOrientation.Portrait && w > h) ||
                                        (target == StandardOrientation.Landscape && h > w));
    private static bool Close(double a, double b) => Math.Abs(a - b) <= DimensionEpsilon;
    /// <summary>
    /// The four optional page boxes in a fixed order; a null box means the page does not define it,
    /// and MediaBox is handled separately.
    /// </summary>
    private static IEnumerable<(string Name, PdfBox Box)> Boxes(SourcePage p)
    {
        yield return ("CropBox", p.CropBox);
        yield return ("TrimBox", p.TrimBox);
        yield return ("BleedBox", p.BleedBox);
        yield return ("ArtBox", p.ArtBox);
    }

    /// <summary>Returns an exact before/after plan and every fail-closed hold before any file is written.</summary>
    public static StandardisationReview Inspect(PdfJob source, StandardisationOptions options, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        options = Validate(options);
        cancellation.ThrowIfCancellationRequested();
        // Parsed indexes are zero-based, deduplicated and sorted, so each page is planned once in
        // document order. The tie rule for the reference page relies on this order.
        var scannedIndexes = PageRange.Parse(options.Pages, source.Pages.Count).Distinct().Order().ToArray();
        if (scannedIndexes.Length == 0) throw new LayoutException("The chosen range contains no pages in this document.");
        var scans = scannedIndexes.Select(index =>
        {
            cancellation.ThrowIfCancellationRequested();
            var page = source.Pages[index];
            var before = Upright(page, page.Rotation);
            // A clockwise correction adds 90° and an anticlockwise one subtracts 90°. Example:
            // rotation 0 turned anticlockwise becomes (0 − 90 + 360) % 360 = 270, and 270 turned
            // clockwise becomes 0.
            var turn = Wrong(before.W, before.H, options.Orientation, options.SquareToleranceMm)
                ? options.Direction == StandardRotationDirection.Clockwise ? 90 : -90 : 0;
            var rotationAfter = (page.Rotation + turn + 360) % 360;
            var oriented = Upright(page, rotationAfter);
            return (page, before, oriented, turn, rotationAfter);
        }).ToArray();
        int? reference = null;
        double? width = null, height = null;
        if (options.Size is StandardPageSize.Largest or StandardPageSize.Smallest)
        {
            // Largest and Smallest replace the current best only when the difference in area
            // exceeds eps, so equal areas keep the earliest page. Example: areas 62370 and
            // 62370.00001 give an eps of about 6.2e-5, so they tie and the first page wins.
            var best = scans[0];
            var bestArea = best.oriented.W * best.oriented.H;
            foreach (var scan in scans.Skip(1))
            {
                var area = scan.oriented.W * scan.oriented.H;
                var eps = Math.Max(DimensionEpsilon, Math.Max(bestArea, area) * 1e-9);
                if (options.Size == StandardPageSize.Largest ? area - bestArea > eps : bestArea - area > eps) { best = scan; bestArea = area; }
            }
            reference = best.page.Index + 1; width = best.oriented.W; height = best.oriented.H;
        }
        else if (options.Size == StandardPageSize.Custom) { width = options.WidthMm; height = options.HeightMm; }

        var notes = new List<string> { Scope };
        var holds = new List<string>();
        // With Keep sizes, width and height stay null and every page keeps its own oriented size.
        // Otherwise a reference page over 2,000 mm, or custom dimensions that contradict the
        // orientation, become document-level holds.
        if (width is { } tw && height is { } th)
        {
            if (tw is < 20 or > 2000 || th is < 20 or > 2000) holds.Add("The selected target paper is outside 20–2,000 mm. Choose a supported Custom size or Keep sizes.");
            if (Wrong(tw, th, options.Orientation, options.SquareToleranceMm)) holds.Add("Custom width and height contradict the requested orientation. Swap width and height, or choose Keep orientation; the tool does not silently swap your custom dimensions.");
        }
        if (reference is { } referenceIndex) notes.Add($"Reference: document page {referenceIndex}, {Number(width!.Value)} × {Number(height!.Value)} mm after orientation. Selected by physical area among selected pages; ties within numeric precision (one part per billion, at least 0.000001 mm²) use the first document page.");

        var rows = new List<StandardisationPage>();
        foreach (var scan in scans)
        {
            cancellation.ThrowIfCancellationRequested();
            var page = scan.page;
            // When no target is set, the page keeps its oriented size, and resized stays false
            // unless a dimension moves by more than the epsilon.
            var after = (width ?? scan.oriented.W, height ?? scan.oriented.H);
            var resized = !Close(after.Item1, scan.oriented.W) || !Close(after.Item2, scan.oriented.H);
            var scaleX = 1d; var scaleY = 1d; var blankLeft = 0d; var blankBottom = 0d;
            var pageNotes = new List<string>();
            var blocked = false;
            if (resized)
            {
                if (options.Artwork != StandardArtworkFit.KeepActualSize)
                {
                    // Stretch scales each axis on its own; Proportional uses the smaller factor so
                    // the whole media fits. Example: 210 × 297 to 297 × 420 gives 1.414286 and
                    // 1.414141, so both become 1.414141, leaving about 0.015 mm blank on each
                    // side.
                    scaleX = after.Item1 / scan.oriented.W; scaleY = after.Item2 / scan.oriented.H;
                    if (options.Artwork == StandardArtworkFit.Proportional) scaleX = scaleY = Math.Min(scaleX, scaleY);
                }
                else if (after.Item1 < scan.oriented.W - DimensionEpsilon || after.Item2 < scan.oriented.H - DimensionEpsilon)
                {
                    // KeepActualSize keeps the scale at 1, so its blank margins are half the extra
                    // paper; any target smaller in either dimension is held instead.
                    blocked = true; pageNotes.Add("Keeping artwork at 100% needs paper at least as wide and tall as the oriented original MediaBox. Choose a larger target or proportional fit. To crop deliberately, use Draw new page and review the trim and bleed boundaries.");
                }
                // The margins are centred and clamped at zero, so rounding cannot produce a
                // negative offset.
                blankLeft = Math.Max(0, (after.Item1 - scan.oriented.W * scaleX) / 2);
                blankBottom = Math.Max(0, (after.Item2 - scan.oriented.H * scaleY) / 2);
                // This also catches NaN and infinite scales, because those fail the IsFinite test.
                if (!double.IsFinite(scaleX) || !double.IsFinite(scaleY) || scaleX is < DimensionEpsilon or > 1_000_000 ||
                    scaleY is < DimensionEpsilon or > 1_000_000)
                {
                    blocked = true; pageNotes.Add("The required artwork scale exceeds the supported range. Choose a nearer target size.");
                }
                // Boxes are compared with the MediaBox in unrotated PDF user space, because the
                // transform below is built around the MediaBox.
                foreach (var (name, box) in Boxes(page))
                    if (box is { } definedBox && (definedBox.X < page.MediaBox.X - DimensionEpsilon || definedBox.Y < page.MediaBox.Y - DimensionEpsilon
                        || definedBox.Right > page.MediaBox.Right + DimensionEpsilon || definedBox.Top > page.MediaBox.Top + DimensionEpsilon))
                    { blocked = true; pageNotes.Add(name + " extends outside MediaBox. Review the page boundaries before resizing; no clipping or boundary deletion was guessed."); }
                pageNotes.Add(options.Artwork == StandardArtworkFit.KeepActualSize
                    ? "Artwork stays at 100% width and height, centred on the new paper. No artwork scaling or automatic crop is applied."
                    : options.Artwork == StandardArtworkFit.Stretch && !Close(scaleX, scaleY)
                        ? "Independent width/height scaling distorts shapes, photographs and type."
                        : "Artwork proportions stay unchanged; the complete original MediaBox fits within the target.");
                if (page.CropBox is not null) pageNotes.Add("Existing CropBox is transformed with the artwork. It can hide blank bands; viewer crop size can differ from the target MediaBox.");
                pageNotes.Add("This page is normalized to rotation 0° and UserUnit 1; explicit optional boxes are transformed, not reset.");
            }
            // A page counts as changed if it is turned, resized or both. Resized rows record
            // rotation 0 because their turn is baked into the content transform.
            var changed = resized || scan.turn != 0;
            var note = changed
            ? (scan.turn != 0 ? $"Turn {Math.Abs(scan.turn)}° {(scan.turn > 0 ? "clockwise" : "anticlockwise")} to {options.Orientation.ToString().ToLowerInvariant()}. " : "Orientation retained. ")
              + (resized ? $"Resize to {Number(after.Item1)} × {Number(after.Item2)} mm using {(options.Artwork == StandardArtworkFit.Proportional ? "proportional fit" : options.Artwork == StandardArtworkFit.KeepActualSize ? "artwork at 100%" : "stretch to fill")}." : "Paper and artwork sizes retained.")
            : options.Orientation == StandardOrientation.Keep ? "Orientation and size already match the chosen settings; unchanged."
            : Math.Abs(scan.before.W - scan.before.H) <= options.SquareToleranceMm ? "Square within tolerance; no orientation guessed. Size unchanged." : "Already matches the requested orientation and size; unchanged.";
            // The left and bottom margins are each passed twice because centring makes the
            // opposite margins equal.
            rows.Add(new(page.Index + 1, scan.before.W, scan.before.H, scan.oriented.W, scan.oriented.H, after.Item1, after.Item2, page.Rotation, resized ? 0 : scan.rotationAfter, scan.turn, scaleX, scaleY, blankLeft, blankLeft, blankBottom, blankBottom, resized, changed, blocked, note, ReadOnly(pageNotes)));
        }
        // The source is opened only when some page changes; an unchanged plan writes nothing, so
        // these writer checks do not apply.
        if (rows.Any(row => row.Changed))
        {
            using var inspectStream = new MemoryStream(source.SourceBytes());
            using var inspectPdf = PdfReader.Open(inspectStream, PdfDocumentOpenMode.Import);
            try
            {
                // ReadXmp runs here only for its checks; a LayoutException becomes a hold instead
                // of failing the inspection.
                ReadXmp(inspectPdf, cancellation);
                // Prepare writes the date back with SetString, so a date that is not a string
                // could not be kept as it was.
                if (inspectPdf.Info.Elements.ContainsKey("/ModDate") && PdfStringValue(inspectPdf.Info.Elements["/ModDate"]) is null)
                    holds.Add("The existing modification date is not a supported PDF string; the writer would change unrelated metadata. Use the authoring editor.");
            }
            catch (LayoutException error) { holds.Add(error.Message); }
            // The catalog entries, link annotations and page keys checked below only block
            // resizing; rotation-only plans skip them.
            if (rows.Any(row => row.Resized))
            {
                var catalog = inspectPdf.Internals.Catalog;
                foreach (var blocker in new[]
                {
                    ("/StructTreeRoot", "existing accessibility tags"),
                    ("/Outlines", "bookmark destinations"),
                    ("/Dests", "named destinations"),
                    ("/Names", "named document resources/destinations"),
                    ("/OpenAction", "an opening action"),
                    ("/AA", "document actions")
                })
                    if (catalog.Elements.ContainsKey(blocker.Item1)) holds.Add($"Resizing this PDF is held because it contains {blocker.Item2} whose geometry is outside this tool's qualified transformation. Keep sizes to use orientation-only rotation, or resize in its authoring editor.");
                if (source.AnnotationCount > 0) holds.Add("Resizing a PDF containing links is held: link rectangles or destinations could become misplaced. Keep sizes for rotation only, or resize in the authoring editor. Links are not silently removed.");
                foreach (var row in rows.Where(row => row.Resized))
                    foreach (var key in new[] { "/VP", "/Measure", "/PieceInfo", "/PresSteps", "/AA", "/Thumb" })
                        if (inspectPdf.Pages[row.Page - 1].Elements.ContainsKey(key))
                            holds.Add($"Page {row.Page}: {key} contains additional page geometry/presentation data. Its resize is not qualified; no pages will be changed.");
            }
        }
        notes.AddRange(holds);
        // A plan can apply only when there are no document-level holds and no page row is held.
        var ready = holds.Count == 0 && rows.All(row => !row.Held);
        // CanApply and the notes are part of the hashed identity, so a change in holds or wording
        // also changes the fingerprint that ApplyReviewed compares.
        var identity = new { Version = 1, SourceSha256 = source.Sha256, Options = options, ReferencePage = reference, TargetWidthMm = width, TargetHeightMm = height, Pages = rows, CanApply = ready, Notes = notes };
        return new(source.Sha256, options, reference, width, height, ReadOnly(rows), rows.Count(row => row.Changed), rows.Count(row => row.Resized), ready, Hash(identity), ReadOnly(notes));
    }

    /// <summary>Reviews the plan and writes the standardised document; held plans are refused.</summary>
    public static StandardisationPrepared Prepare(PdfJob source, StandardisationOptions options, CancellationToken cancellation = default)
    {
        // Prepare always inspects again rather than taking a review from the caller, so the output
        // follows the current source and options.
        var review = Inspect(source, options, cancellation);
        // The message skips the scope note and joins the document holds with the notes of held
        // pages.
        if (!review.CanApply) throw new LayoutException("Standardisation is held. " + string.Join(" ", review.Notes.Skip(1).Concat(review.Pages.Where(p => p.Held).SelectMany(p => p.Notes))));
        // When nothing changes, the original job is returned as it is.
        if (review.ChangedPages == 0) return new(review, source);

        // The same bytes are opened twice: the import copy supplies the existing XMP and
        // modification date, and the modify copy is the one edited and saved.
        var bytes = source.SourceBytes();
        using var stream = new MemoryStream(bytes);
        using var pdf = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
        var existingXmp = ReadXmp(pdf, cancellation);
        var preservedModDate = pdf.Info.Elements.ContainsKey("/ModDate");
        var originalModDate = PdfStringValue(pdf.Info.Elements["/ModDate"]);
        using var editStream = new MemoryStream(bytes);
        using var work = PdfReader.Open(editStream, PdfDocumentOpenMode.Modify);
        // Puts the modification date back to its source value, or removes it when the source had
        // none. Inspect held non-string dates, so the value is a string whenever the key exists.
        if (preservedModDate) work.Info.Elements.SetString("/ModDate", originalModDate!);
        else work.Info.Elements.Remove("/ModDate");
        foreach (var change in review.Pages.Where(p => p.Changed))
        {
            cancellation.ThrowIfCancellationRequested();
            var target = work.Pages[change.Page - 1];
            var original = source.Pages[change.Page - 1];
            if (!change.Resized)
            {
                // Rotation-only pages change only /Rotate; their MediaBox, UserUnit and content
                // streams stay as they were.
                target.Rotate = change.RotationAfter;
            }
            else
            {
                // The rotation after the turn picks the upright matrix; each axis is then scaled
                // and shifted by the blank margin in points. The result is x' = ScaleX·(A·x + C·y
                // + E) + left and y' = ScaleY·(B·x + D·y + F) + bottom.
                var beforeRotation = (change.RotationBefore + change.QuarterTurnDegrees + 360) % 360;
                var up = PageGeometry.Upright(original with { Rotation = beforeRotation });
                var a = change.ScaleX * up.A; var b = change.ScaleY * up.B; var c = change.ScaleX * up.C;
                var d = change.ScaleY * up.D; var e = change.ScaleX * up.E + Units.Pt(change.BlankLeftMm);
                var f = change.ScaleY * up.F + Units.Pt(change.BlankBottomMm);
                // Nonfinite components are rejected before any of them is written into a content
                // stream.
                if (new[] { a, b, c, d, e, f }.Any(value => !double.IsFinite(value)))
                    throw new LayoutException($"Page {change.Page}: the transformation cannot be represented; no changes were accepted.");
                var media = original.MediaBox;
                // The prefix saves the graphics state, concatenates the matrix and clips to the
                // original MediaBox in source coordinates, so artwork outside the old media stays
                // hidden. The closing Q added by WrapContents restores the state.
                WrapContents(work, target, $"q {Number(a)} {Number(b)} {Number(c)} {Number(d)} {Number(e)} {Number(f)} cm\n{Number(media.X)} {Number(media.Y)} {Number(media.Width)} {Number(media.Height)} re W n\n");
                // Rotation 0 matches the row's recorded rotation, which the check after saving
                // compares.
                target.Rotate = 0;
                target.Elements.SetReal("/UserUnit", 1);
                // The new MediaBox starts at the origin in points, matching the range the matrix
                // maps the original media into.
                target.Elements["/MediaBox"] = Rectangle(0, 0, Units.Pt(change.AfterWidthMm), Units.Pt(change.AfterHeightMm));
                foreach (var (name, box) in Boxes(original))
                {
                    if (box is not { } definedBox) continue;
                    // Each defined box's corners go through the same matrix as the content. Taking
                    // the minimum and maximum afterwards keeps a valid rectangle even when a
                    // quarter turn swaps or reverses the axes.
                    var corners = new[] { (definedBox.X, definedBox.Y), (definedBox.Right, definedBox.Y), (definedBox.X, definedBox.Top), (definedBox.Right, definedBox.Top) }
                        .Select(p => (a * p.Item1 + c * p.Item2 + e, b * p.Item1 + d * p.Item2 + f)).ToArray();
                    var x = corners.Min(p => p.Item1); var y = corners.Min(p => p.Item2);
                    target.Elements["/" + name] = Rectangle(x, y, corners.Max(p => p.Item1) - x, corners.Max(p => p.Item2) - y);
                }
            }
        }
        cancellation.ThrowIfCancellationRequested();
        // The saved bytes are parsed into a new job so that the checks below measure what was
        // actually written.
        var result = PdfJob.FromBytes(PdfSaveCompatibility.Save(work, existingXmp), source.SourcePath);
        cancellation.ThrowIfCancellationRequested();
        // The page count, plus each reviewed page's size and rotation, must match the reviewed
        // plan exactly; any difference throws rather than returning the document.
        if (result.Pages.Count != source.Pages.Count) throw new LayoutException("Page count changed unexpectedly; no result was accepted.");
        foreach (var row in review.Pages)
        {
            var saved = result.Pages[row.Page - 1];
            var oriented = Upright(saved, saved.Rotation);
            if (!Close(oriented.W, row.AfterWidthMm) || !Close(oriented.H, row.AfterHeightMm) || saved.Rotation != row.RotationAfter)
                throw new LayoutException($"Page {row.Page}: saved dimensions/rotation do not match the reviewed result; no output was accepted.");
        }
        return new(review, result);
    }
    /// <summary>
    /// Converts an origin and size into the two corner points of a box array, written with Number
    /// so the saved box reads back as the reviewed size (PdfRectangle keeps only 3 decimals).
    /// </summary>
    private static PdfLiteral Rectangle(double x, double y, double w, double h) => new($"[{Number(x)} {Number(y)} {Number(x + w)} {Number(y + h)}]");
    /// <summary>
    /// Replaces /Contents with an array: a new prefix stream, the original streams in order, then a
    /// closing Q. This brackets the old drawing inside the prefix's saved state. A page without
    /// /Contents gets only the prefix and suffix, and any shape other than an array or a stream is
    /// refused.
    /// </summary>
    private static void WrapContents(PdfDocument pdf, PdfPage page, string prefix)
    {
        PdfReference Stream(string text)
        {
            // Each new stream is registered as an indirect object, and its reference goes into the
            // array.
            var dictionary = new PdfDictionary(pdf);
            dictionary.CreateStream(Encoding.ASCII.GetBytes(text));
            pdf.Internals.AddObject(dictionary);
            return dictionary.Reference!;
        }
        var contents = new PdfArray(pdf);
        contents.Elements.Add(Stream(prefix));
        var old = page.Elements["/Contents"];
        if (Resolve(old) is PdfArray oldArray) foreach (var item in oldArray.Elements) contents.Elements.Add(item);
        else if (Resolve(old) is PdfDictionary { Stream: not null }) contents.Elements.Add(old!);
        else if (old is not null) throw new LayoutException("The source content streams are malformed; no page changes were accepted.");
        contents.Elements.Add(Stream("\nQ\n"));
        page.Elements["/Contents"] = contents;
    }

    /// <summary>Applies a byte-for-byte saved, hash-checked reviewed plan to the current loaded document.</summary>
    public static PdfJob ApplyReviewed(PdfJob current, StandardisationPrepared prepared, string expectedFingerprint, bool acknowledged, CancellationToken cancellation = default)
    {
        // Does no PDF work: it checks the acknowledgement, then that the loaded document and the
        // reviewed fingerprint still match the prepared plan, and returns the document Prepare
        // already built and verified.
        ArgumentNullException.ThrowIfNull(current); ArgumentNullException.ThrowIfNull(prepared);
        cancellation.ThrowIfCancellationRequested();
        if (!acknowledged) throw new LayoutException("Review the actual before/after pages and acknowledge the standardisation before applying it.");
        if (current.Sha256 != prepared.Review.SourceSha256 || expectedFingerprint != prepared.Review.Fingerprint || !prepared.Review.CanApply)
            throw new LayoutException("The source or standardisation review changed. Refresh the preview before applying; nothing was changed.");
        return prepared.Document;
    }
    /// <summary>
    /// Stores the validated options as JSON with the trimmed page range as the range and every
    /// other field zero or empty; Replay accepts only this shape.
    /// </summary>
    public static ToolRequest RecipeRequest(StandardisationOptions options)
    {
        options = Validate(options);
        return new("standardise", options.Pages, 0, 0, 0, 0, JsonSerializer.Serialize(options, Json), "", 0);
    }
    public static PdfJob Replay(PdfJob source, ToolRequest request, CancellationToken cancellation = default)
    {
        // Any nonzero number, a file reference, missing text or more than 32 KiB of settings
        // rejects the request before deserialising.
        if (request.Kind != "standardise" || request.File != "" || request.A != 0 || request.B != 0 || request.C != 0 || request.D != 0
            || request.Option != 0 || request.Text is null || Encoding.UTF8.GetByteCount(request.Text) > MaximumSettingsBytes)
            throw new LayoutException("Use the complete bounded standardisation settings saved by this tool; extra fields/assets are not supported.");
        StandardisationOptions options;
        // A JSON literal null deserialises to null and is turned into the same error as malformed
        // JSON.
        try { options = JsonSerializer.Deserialize<StandardisationOptions>(request.Text, Json) ?? throw new JsonException(); }
        catch (JsonException) { throw new LayoutException("The saved standardisation settings are incomplete or unsupported. Review and save this step again."); }
        // Both values come from the same trimmed range in RecipeRequest, so a difference means one
        // of them was edited.
        if (options.Pages != request.Range) throw new LayoutException("The saved standardisation page range conflicts with its settings.");
        // Replay goes through Prepare, so it revalidates the options and repeats every hold and
        // saved-output check.
        return Prepare(source, options, cancellation).Document;
    }

    /// <summary>
    /// Returns null when the catalog has no /Metadata. Otherwise it returns the decoded XMP bytes
    /// that Prepare passes to the save, or throws when they cannot be kept unchanged.
    /// </summary>
    private static byte[]? ReadXmp(PdfDocument pdf, CancellationToken cancellation)
    {
        if (!pdf.Internals.Catalog.Elements.ContainsKey("/Metadata")) return null;
        if (Resolve(pdf.Internals.Catalog.Elements["/Metadata"]) is not PdfDictionary { Stream: not null } metadata)
            throw new LayoutException("Existing XMP metadata is malformed; unrelated metadata cannot safely be preserved.");
        var raw = metadata.Stream!.Value;
        var filter = Resolve(metadata.Elements["/Filter"]);
        if (filter is null)
        {
            if (raw.Length > MaximumXmpBytes) throw new LayoutException("Existing XMP exceeds the 1 MiB preservation limit. No page changes were accepted.");
            // Unfiltered metadata is returned as a copy, so the result does not share the stream's
            // array.
            return (byte[])raw.Clone();
        }
        // Qualified now: only an uncontradicted uncompressed stream or one explicit, parameterless
        // FlateDecode stream. Ambiguous, chained or predictor-encoded metadata fails closed rather
        // than being serialized uncompressed or discarded.
        if (filter is not PdfName { Value: "/FlateDecode" or "/Fl" } || metadata.Elements.ContainsKey("/DecodeParms"))
            throw new LayoutException("Existing XMP uses an unsupported filter. Only plain or single-Flate metadata without decode parameters is qualified; no metadata was discarded.");
        try
        {
            using var compressed = new MemoryStream(raw, writable: false);
            // PDF Flate data uses the zlib format, which ZLibStream reads.
            using var inflater = new ZLibStream(compressed, CompressionMode.Decompress);
            using var output = new MemoryStream();
            var chunk = new byte[MaximumSettingsBytes]; int read;
            while ((read = inflater.Read(chunk)) > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                // The size is checked before each write, so the output never exceeds 1 MiB (the
                // same value as the XMP limit), however small the compressed input is.
                if (output.Length + read > 1 << 20) throw new LayoutException("Existing XMP exceeds the 1 MiB preservation limit. No page changes were accepted.");
                output.Write(chunk, 0, read);
            }
            return output.ToArray();
        }
        catch (InvalidDataException) { throw new LayoutException("Existing compressed XMP is malformed; no page changes were accepted."); }
    }
}
