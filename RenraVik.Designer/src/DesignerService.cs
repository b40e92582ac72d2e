/*
 * Edits, checks and exports print artwork held in a DesignerDocument of pages and elements, with
 * all geometry in millimetres until Pt converts it to points. Editing helpers change the document
 * in place: image supply, duplication, layer order, quarter-turn rotation, named text styles and
 * templates. ValidateInternal collects every problem as a DesignerIssue instead of stopping at the
 * first. ExportPdf and PreviewTextFit reuse that validation and the same LayoutTextInternal and
 * LayoutImageInternal routines, so checks, previews and the PDF measure text and images the same
 * way. Every PdfSharp call runs under the single static PdfGate lock.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenraVik.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RenraVik.Designer;

public static class DesignerService
{
    /// <summary>
    /// About 2.8346 points per millimetre, so Pt(10) gives about 28.35 pt; dividing a point value
    /// by it returns millimetres.
    /// </summary>
    private const double PointsPerMm = 72d / 25.4d;
    public const int MaximumTextStyles = 64;
    private static double Pt(double mm) => mm * PointsPerMm;
    /// <summary>
    /// True only for a finite value inside the inclusive range, so NaN and infinities fail every
    /// range check built on it.
    /// </summary>
    private static bool Finite(double value, double min, double max) => double.IsFinite(value) && value >= min && value <= max;
    /// <summary>
    /// Each padding and the space between paragraphs must be 0–50 mm; whether enough usable area
    /// remains is checked separately by the callers.
    /// </summary>
    private static bool ValidTextInsets(DesignerElement e) =>
        Finite(e.PaddingLeftMm, 0, 50) && Finite(e.PaddingRightMm, 0, 50) &&
        Finite(e.PaddingTopMm, 0, 50) && Finite(e.PaddingBottomMm, 0, 50) &&
        Finite(e.ParagraphSpaceAfterMm, 0, 50);

    /// <summary>
    /// Accepts data when its first eight bytes equal one fixed signature or its first three bytes
    /// equal another fixed prefix; data shorter than eight bytes is refused before any indexing, so
    /// the three-byte test cannot read past the end.
    /// </summary>
    private static bool SupportedImage(byte[] bytes) => bytes.Length >= 8 &&
        (bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ||
         (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF));

    /// <summary>
    /// Uses the shared options, so enums are written as names and the output is indented; FromJson
    /// reads this format back.
    /// </summary>
    public static string ToJson(DesignerDocument document) => System.Text.Json.JsonSerializer.Serialize(document, Json);

    /// <summary>
    /// Checks only the structure that the rest of this class indexes without null checks: schema,
    /// page and element lists and the style list. Value ranges are left to Validate.
    /// </summary>
    public static DesignerDocument FromJson(string json)
    {
        // Refuse unusually large input before deserializing it.
        if (json.Length > 96 * 1024 * 1024) throw new ArgumentException("Designer documents are limited to 96 MB of JSON.");
        // A JSON literal null deserializes to null and is reported as an empty document;
        // properties the types do not declare make the deserializer throw because of the Disallow
        // setting in Json.
        var document = System.Text.Json.JsonSerializer.Deserialize<DesignerDocument>(json, Json) ?? throw new ArgumentException("The document is empty.");
        // Loading refuses any other schema outright, whereas ValidateInternal only reports it as
        // an issue.
        if (document.SchemaVersion != 1) throw new ArgumentException("This Designer supports document schema 1. Use a compatible application for this file.");
        // A null page, element list or element would make later loops throw, so such a file is
        // refused as a whole.
        if (document.Pages is null || document.Pages.Any(p => p is null || p.Elements is null || p.Elements.Any(e => e is null)))
            throw new ArgumentException("The document has a missing page or element list.");
        // Style contents are not checked here; ValidStyleLibrary reports bad names, IDs or rules
        // later, through Validate or before any style edit.
        if (document.TextStyles is null || document.TextStyles.Count > MaximumTextStyles || document.TextStyles.Any(s => s is null))
            throw new ArgumentException("The document needs a text-style list with no missing entries and no more than 64 styles.");
        return document;
    }

    /// <summary>
    /// Checks size, format and pixel dimensions before touching the element, so a refused image
    /// leaves it unchanged; on success the element becomes an Image whatever its previous kind.
    /// </summary>
    public static void SetImage(DesignerElement element, byte[] pngOrJpeg, string name)
    {
        // The same 20 MB per-image limit as ValidateInternal and LayoutImage.
        if (pngOrJpeg.Length > 20 * 1024 * 1024)
            throw new ArgumentException("Use a PNG or JPEG no larger than 20 MB.");
        if (!SupportedImage(pngOrJpeg))
            throw new ArgumentException("The supplied file is not a PNG or JPEG image.");
        // Dispose the temporary image straight away; Validate and ExportPdf
        // create their own images when they need them again.
        lock (PdfGate)
        {
            // Decoding with PdfSharp confirms that the data decodes and supplies the pixel size
            // for the limits below.
            using var stream = new MemoryStream(pngOrJpeg);
            using var image = XImage.FromStream(stream);
            const int maximumPixels = 20000;
            const long maximumAreaPixels = 100_000_000; // 100 megapixels
            // Both limits apply: 20,000 × 5,000 reaches exactly 100,000,000 pixels and is still
            // allowed, while 12,000 × 9,000 fails on area alone. The long cast keeps the product
            // from overflowing int.
            if (image.PixelWidth > maximumPixels || image.PixelHeight > maximumPixels ||
                (long)image.PixelWidth * image.PixelHeight > maximumAreaPixels)
                throw new ArgumentException("Use an image no larger than 100 megapixels or 20,000 pixels on either side.");
        }
        // A copy is stored, so later changes to the caller's array cannot alter the artwork.
        element.ImageBytes = (byte[])pngOrJpeg.Clone();
        // Only the file-name part is kept; any directory in the supplied name is dropped.
        element.ImageName = Path.GetFileName(name);
        // Changing the kind also clears the placeholder warning, which fires only while an element
        // named Image placeholder is not an image.
        element.Kind = DesignerElementKind.Image;
    }

    /// <summary>
    /// Takes PdfGate because validation measures text and decodes images with PdfSharp.
    /// </summary>
    public static IReadOnlyList<DesignerIssue> Validate(DesignerDocument document)
    { lock (PdfGate) return ValidateInternal(document); }

    /// <summary>
    /// Collects issues in document order and returns early only when the page list itself is
    /// unusable. Each issue is an error or a warning; ExportPdf refuses any error but proceeds with
    /// warnings.
    /// </summary>
    private static List<DesignerIssue> ValidateInternal(DesignerDocument document)
    {
        var issues = new List<DesignerIssue>();
        // Every check states severity, code, page number (0 for document-wide issues) and the
        // element, of which only the Id is stored.
        void issue(string severity, string code, int page, DesignerElement? element, string message, string fix)
            => issues.Add(new DesignerIssue(severity, code, page, element?.Id, message, fix));
        if (document.SchemaVersion != 1) issue("error", "schema", 0, null, "The Designer document version is not supported.", "Open a schema 1 document.");
        if (document.Title is null || document.Author is null || document.Title.Length > 1000 || document.Author.Length > 1000)
            issue("error", "metadata", 0, null, "Title and author must be text of up to 1,000 characters.", "Shorten or supply these document properties.");
        // Style problems become a single issue carrying the first exception's message, so one
        // validation reports only the first bad style.
        try { ValidStyleLibrary(document); }
        catch (ArgumentException ex) { issue("error", "text-style", 0, null, ex.Message, "Review the named text styles. Rename or delete invalid entries, then save supported formatting again; applied objects keep their own copied rules."); }
        // Without a usable page list nothing else can be checked, so validation stops here.
        if (document.Pages is null || document.Pages.Count is < 1 or > 100)
        {
            issue("error", "page-count", 0, null, "Artwork needs 1–100 pages.", "Add a page or split this artwork into smaller documents."); return issues;
        }
        // Prepares the bundled font before the glyph reader and the XFont measurements below use
        // it.
        DocumentTools.EnsureFont();
        // A fresh, private reader is used for glyph checks.
        var fontData = new TrueTypeFont(Path.Combine(AppContext.BaseDirectory, "Fonts", "NotoSans-Regular.ttf"));
        // A throwaway PDF page supplies an XGraphics used only to measure strings; it is disposed
        // without being saved.
        using var scratch = new PdfDocument(); using var g = XGraphics.FromPdfPage(scratch.AddPage());
        // IDs are collected across all pages, so an element ID must be unique in the whole
        // document; image bytes are also summed document-wide for the 60 MB check.
        var ids = new HashSet<string>(StringComparer.Ordinal); long imageBytes = 0;
        for (int pageIndex = 0; pageIndex < document.Pages.Count; pageIndex++)
        {
            // Issues use 1-based page numbers and keep 0 for document-level issues.
            var page = document.Pages[pageIndex]; int number = pageIndex + 1;
            if (page is null) { issue("error", "missing-page", number, null, $"Page {number} is missing.", "Remove or replace this page."); continue; }
            // A bad size or bleed is reported, but the page's elements are still checked against
            // the values it has.
            if (!Finite(page.WidthMm, 20, 2000) || !Finite(page.HeightMm, 20, 2000) || !Finite(page.BleedMm, 0, 25))
                issue("error", "page-size", number, null, $"Page {number} has an invalid size or bleed.", "Use 20–2,000 mm dimensions and 0–25 mm bleed.");
            // A missing or oversized element list skips the rest of this page but not the later
            // pages.
            if (page.Elements is null || page.Elements.Count > 500)
            {
                issue("error", "element-count", number, null, $"Page {number} has a missing element list or more than 500 elements.", "Use 500 or fewer elements per page."); continue;
            }
            foreach (var e in page.Elements)
            {
                if (e is null) { issue("error", "missing-element", number, null, $"Page {number} contains a missing element.", "Remove the missing entry."); continue; }
                // A blank or repeated ID is an error; only the later elements sharing an ID are
                // flagged, never the first one.
                if (string.IsNullOrWhiteSpace(e.Id) || !ids.Add(e.Id)) issue("error", "element-id", number, e, $"Page {number}: each element needs its own unique ID.", "Assign a new ID to this element.");
                if (e.Name == "Image placeholder" && e.Kind != DesignerElementKind.Image)
                    issue("warning", "template-placeholder", number, e, $"Page {number}: the template photograph is still a placeholder.", "Supply your own photograph, or remove the placeholder and its guidance text if no image is wanted.");
                // Kind, then position and size, then rotation form one chain, and only a fully
                // valid frame reaches the detailed checks, because ContentSize throws on an
                // unsupported rotation.
                if (!Enum.IsDefined(e.Kind)) issue("error", "element-kind", number, e, $"Page {number}: unknown element type.", "Choose Text, Image or Rectangle.");
                else if (!Finite(e.XMm, -25, 2025) || !Finite(e.YMm, -25, 2025) || !Finite(e.WidthMm, 0.1, 2050) || !Finite(e.HeightMm, 0.1, 2050))
                    issue("error", "element-size", number, e, $"Page {number}, {e.Name}: invalid position or size.", "Use finite millimetre values and positive dimensions.");
                else if (!ValidRotation(e.RotationDegrees))
                    issue("error", "object-rotation", number, e, $"Page {number}, {e.Name}: rotation must be 0, 90, 180 or 270 degrees clockwise.", "Use a supported quarter-turn. Arbitrary object angles are not implemented.");
                else
                {
                    (double contentWidth, double contentHeight) = ContentSize(e);
                    // A frame may reach into the bleed but no further, with 0.001 mm tolerance: on
                    // a 210 mm wide page with 3 mm bleed, XMm may start at -3 and XMm + WidthMm
                    // may reach 213.
                    if (e.XMm < -page.BleedMm - 1e-3 || e.YMm < -page.BleedMm - 1e-3 ||
                        e.XMm + e.WidthMm > page.WidthMm + page.BleedMm + 1e-3 || e.YMm + e.HeightMm > page.HeightMm + page.BleedMm + 1e-3)
                        issue("error", "outside-page", number, e, $"Page {number}, {e.Name}: the object extends beyond the available bleed area.", "Move or resize it inside the sheet, or increase the page bleed.");
                    // Images need no colour; text and rectangles must use #RRGGBB, and a null
                    // colour is tested as the empty string and fails.
                    if (e.Kind != DesignerElementKind.Image && !ColorPattern.IsMatch(e.Color ?? ""))
                        issue("error", "color", number, e, $"Page {number}, {e.Name}: the colour is invalid.", "Enter six hexadecimal digits, for example #173546.");
                    if (e.Kind == DesignerElementKind.Text)
                    {
                        // Only the bundled family name is accepted, matching the single font used
                        // for measurement and export.
                        if (e.FontFamily != "Noto Sans")
                            issue("error", "font", number, e, $"Page {number}, {e.Name}: '{e.FontFamily}' is not a supported embedded font.", "Use Noto Sans. Additional licensed font families are not implemented yet.");
                        // Settings, then usable area, then the text itself are checked in turn, so
                        // LayoutTextInternal is reached only with valid numbers, non-null text and
                        // at least 0.1 mm of usable width and height.
                        if (!Finite(e.FontSizePt, 4, 200) || !Finite(e.LineSpacing, 1.2, 3) || !Enum.IsDefined(e.Alignment) || !Enum.IsDefined(e.VerticalAlignment) || !ValidTextInsets(e))
                            issue("error", "text-settings", number, e, $"Page {number}, {e.Name}: invalid text settings.", "Use 4–200 pt type, 1.2–3 line spacing, 0–50 mm padding/paragraph spacing, Left/Center/Right and Top/Middle/Bottom alignment.");
                        else if (contentWidth - e.PaddingLeftMm - e.PaddingRightMm < 0.1 || contentHeight - e.PaddingTopMm - e.PaddingBottomMm < 0.1)
                            issue("error", "text-padding", number, e, $"Page {number}, {e.Name}: padding leaves less than 0.1 mm of usable text width or height.", "Reduce left/right or top/bottom padding, or enlarge the frame. Padding is inside the existing frame; it does not add paper.");
                        else if (e.Text is null || e.Text.Length > 20000)
                            issue("error", "text-length", number, e, $"Page {number}, {e.Name}: text is missing or exceeds 20,000 characters.", "Shorten the text or split it into separate frames.");
                        else
                        {
                            // Collects up to five distinct code points, written as U+XXXX, that
                            // are control characters other than newline, carriage return and tab,
                            // or that the font maps to glyph index 0. Line breaks and tabs are
                            // exempt because the layout turns them into line breaks and spaces.
                            string[] missingGlyphs = [.. e.Text.EnumerateRunes().Where(r => r.Value is not '\n' and not '\r' and not '\t' && (Rune.GetUnicodeCategory(r) is UnicodeCategory.Control || fontData.Glyph(r.Value) == 0)).Select(r => $"U+{r.Value:X4}").Distinct().Take(5)];
                            if (missingGlyphs.Length > 0)
                                issue("error", "missing-glyph", number, e, $"Page {number}, {e.Name}: Noto Sans has no supported glyph for {string.Join(", ", missingGlyphs)}.", "Replace those characters or use a separately prepared PDF. Silent font substitution is disabled.");
                            // Code points in these two ranges are refused as needing shaping or
                            // bidirectional support; the line-by-line layout below draws
                            // characters in order.
                            if (e.Text.EnumerateRunes().Any(r => (r.Value is >= 0x0590 and <= 0x08FF) || r.Value is >= 0x0900 and <= 0x0DFF))
                                issue("error", "complex-script", number, e, $"Page {number}, {e.Name}: this script needs shaping or bidirectional text support.", "Prepare it in a capable typesetting application; this foundation does not yet shape these scripts reliably.");
                            // Use the real frame and type settings. No automatic
                            // shrinking, clipping, or reflow is ever performed.
                            DesignerTextLayout textLayout = LayoutTextInternal(e, g);
                            // Heights in the message are local text coordinates, which for a 90°
                            // or 270° frame run along the visible width. An oversize word gets a
                            // different suggestion because extra height cannot fix it.
                            if (!textLayout.Fits) issue("error", "text-overflow", number, e, $"Page {number}, {e.Name}: text needs {textLayout.RequiredHeightMm:0.##} mm local frame height including padding and paragraph spacing; the content frame has {contentHeight:0.##} mm{(IsSideways(e) ? " (the visible frame width after rotation)" : "")}. Usable area: {textLayout.ContentWidthMm:0.##} × {textLayout.ContentHeightMm:0.##} mm; {textLayout.FittingLineCount} of {textLayout.Lines.Count} lines fit vertically in local text coordinates.{(textLayout.HasOversizeWord ? " At least one word is wider than the usable text area." : "")}", textLayout.HasOversizeWord ? "Increase " + (IsSideways(e) ? "visible frame height" : "frame width") + ", reduce left/right padding, shorten the long word or reduce type size. More local height alone cannot fix a word that is too wide; text is never silently clipped." : "Fit " + (IsSideways(e) ? "visible frame width" : "frame height") + " to text if there is room on the page, reduce padding/paragraph spacing, shorten copy or reduce type size. Text is never silently clipped.");
                            // The box runs from the top of the first drawn line to the bottom of
                            // the last at the usable width. Lines is never empty because splitting
                            // always yields at least one paragraph, so indexes 0 and ^1 exist;
                            // ContentBounds turns the local box into frame coordinates.
                            var box = ContentBounds(e, e.PaddingLeftMm, textLayout.LineTopMm[0], textLayout.ContentWidthMm, textLayout.LineTopMm[^1] + textLayout.LineHeightMm - textLayout.LineTopMm[0]);
                            // Adding the frame position gives page coordinates from the trim
                            // corner; any side closer than 3 mm to trim is a warning, not an
                            // error.
                            if (e.XMm + box.XMm < 3 || e.YMm + box.YMm < 3 || e.XMm + box.XMm + box.WidthMm > page.WidthMm - 3 || e.YMm + box.YMm + box.HeightMm > page.HeightMm - 3)
                                issue("warning", "text-near-trim", number, e, $"Page {number}, {e.Name}: the text area reaches within 3 mm of the cutting edge.", "Keep important text at least 3 mm inside trim, using padding or a smaller/moved frame where appropriate.");
                        }
                    }
                    else if (e.Kind == DesignerElementKind.Image)
                    {
                        if (!Enum.IsDefined(e.ImageFit))
                            issue("error", "image-fit", number, e, $"Page {number}, {e.Name}: unknown image fit.", "Choose Contain or Cover.");
                        // Positions are checked even for Contain, where LayoutImageInternal
                        // ignores them, because they are kept for a later switch to Cover.
                        if (!ValidImagePosition(e))
                            issue("error", "image-position", number, e, $"Page {number}, {e.Name}: image position must be between 0 and 100 percent on each axis.", "Use 0 for left/top, 50 for centre or 100 for right/bottom. Contain keeps these values for a later return to Cover; they must still be valid.");
                        // 20,971,520 bytes is the same 20 MB per-image limit that SetImage
                        // applies.
                        if (e.ImageBytes is null || e.ImageBytes.Length == 0 || e.ImageBytes.Length > 20971520)
                            issue("error", "missing-image", number, e, $"Page {number}, {e.Name}: supply a PNG/JPEG image of up to 20 MB.", "Choose an image using Add/replace image.");
                        else
                        {
                            // Counted before decoding, so even an undecodable image adds to the
                            // document total.
                            imageBytes += e.ImageBytes.Length;
                            try
                            {
                                // Format and decoding failures surface as exceptions and are
                                // reported as invalid-image by the catch below.
                                if (!SupportedImage(e.ImageBytes)) throw new ArgumentException("Only PNG and JPEG data are supported.");
                                using var imageStream = new MemoryStream(e.ImageBytes);
                                using var image = XImage.FromStream(imageStream);
                                const int maximumPixels = 20000;
                                const long maximumAreaPixels = 100_000_000; // 100 megapixels
                                // Same pixel limits as SetImage; an oversized image is reported
                                // and the continue skips its resolution check and moves to the
                                // next element.
                                if (image.PixelWidth > maximumPixels || image.PixelHeight > maximumPixels ||
                                    (long)image.PixelWidth * image.PixelHeight > maximumAreaPixels)
                                {
                                    issue("error", "image-pixels", number, e, $"Page {number}, {e.Name}: image exceeds the 100 megapixel limit.", "Resize it before importing.");
                                    continue;
                                }
                                // Effective DPI comes from the fit and the frame size, not from
                                // anything stored in the file; see LayoutImageInternal.
                                double dpi = LayoutImageInternal(e, image.PixelWidth, image.PixelHeight).EffectiveDpi;
                                // Under 150 DPI is only a warning, so export still proceeds.
                                if (dpi < 150)
                                    issue("warning", "low-image-resolution", number, e, $"Page {number}, {e.Name}: effective resolution is {dpi:0} DPI at the placed size.", "Use a higher-resolution original or reduce its printed size. Upsampling cannot restore missing detail.");
                            }
                            catch (Exception ex) when (ex is not OutOfMemoryException)
                            {
                                // The decoder's message is appended to the suggested fix;
                                // out-of-memory errors are not caught and reach the caller.
                                issue("error", "invalid-image", number, e, $"Page {number}, {e.Name}: the supplied image cannot be decoded.", "Replace it with a valid PNG or JPEG. " + ex.Message);
                            }
                        }                    }
                }
            }
        }
        // Checked once after all pages against the total of every embedded image in the document.
        if (imageBytes > 60L * 1024 * 1024)
            issue("error", "image-total", 0, null, "Embedded images exceed 60 MB in total.", "Reduce image file sizes or split the artwork.");
        return issues;
    }

    /// <summary>
    /// Checks the same settings as ValidateInternal but throws instead of reporting, then measures
    /// under PdfGate on a scratch page.
    /// </summary>
    public static DesignerTextLayout LayoutText(DesignerElement textElement)
    {
        (double contentWidth, double contentHeight) = ContentSize(textElement);
        // ContentSize has already run above, so an unsupported rotation throws from there with its
        // own message.
        if (textElement.Text is null || textElement.Text.Length > 20000 || !Finite(textElement.FontSizePt, 4, 200) ||
            !Finite(textElement.WidthMm, .1, 2050) || !Finite(textElement.HeightMm, .1, 2050) ||
            !Finite(textElement.LineSpacing, 1.2, 3) || !Enum.IsDefined(textElement.Alignment) ||
            !Enum.IsDefined(textElement.VerticalAlignment) || !ValidTextInsets(textElement))
            throw new ArgumentException("Text, dimensions, line/paragraph spacing, padding or alignment is invalid.");
        // Padding is compared with the rotated local size, so on a sideways frame left and right
        // padding use up visible height.
        if (contentWidth - textElement.PaddingLeftMm - textElement.PaddingRightMm < .1 || contentHeight - textElement.PaddingTopMm - textElement.PaddingBottomMm < .1)
            throw new ArgumentException("Padding must leave at least 0.1 mm of usable text width and height. Reduce padding or enlarge the frame.");
        lock (PdfGate) { DocumentTools.EnsureFont(); using var d = new PdfDocument(); using var g = XGraphics.FromPdfPage(d.AddPage()); return LayoutTextInternal(textElement, g); }
    }

    /// <summary>
    /// Wraps each paragraph greedily at the usable local width using PdfSharp measurements and
    /// records where each line sits. It changes nothing and checks no settings, so callers validate
    /// first. Offsets are local to the text area; the drawn tops add top padding and vertical
    /// alignment.
    /// </summary>
    private static DesignerTextLayout LayoutTextInternal(DesignerElement e, XGraphics g)
    {
        var font = new XFont("RenraVik Sans", e.FontSizePt); var lines = new List<string>(); var offsets = new List<double>(); bool oversize = false;
        (double contentWidth, double contentHeight) = ContentSize(e);
        // Line pitch is the larger of the font's own line height and size × spacing, converted to
        // millimetres: 12 pt at 1.2 spacing gives 14.4 pt, or 5.08 mm, unless the font height is
        // larger.
        double width = contentWidth - e.PaddingLeftMm - e.PaddingRightMm, maxHeight = contentHeight - e.PaddingTopMm - e.PaddingBottomMm, lineMm = Math.Max(font.GetHeight(), e.FontSizePt * e.LineSpacing) / PointsPerMm, textHeight = 0;
        // Every line-break convention becomes a newline and each tab becomes four spaces, so only
        // newlines separate paragraphs.
        var paragraphs = e.Text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ").Split('\n');
        // Each added line records its offset from the top of the text, then the running height
        // advances by one line pitch.
        void add(string value) { lines.Add(value); offsets.Add(textHeight); textHeight += lineMm; }
        for (int p = 0; p < paragraphs.Length; p++)
        {
            // Spacing is added before every paragraph after the first, so it separates paragraphs
            // and is never added after the last.
            if (p > 0) textHeight += e.ParagraphSpaceAfterMm;
            // An empty paragraph still takes one blank line, so blank lines in the text keep their
            // height.
            string value = paragraphs[p]; if (value.Length == 0) { add(""); continue; }
            string line = "";
            // Leading and trailing spaces are dropped and runs of spaces collapse to one, because
            // words are rejoined with single spaces; tabs, already turned into spaces, collapse in
            // the same way.
            foreach (var word in System.Text.RegularExpressions.Regex.Split(value.Trim(), " +"))
            {
                // A word wider than the usable width marks the layout oversize; it still goes on a
                // line of its own, since words are never broken.
                if (g.MeasureString(word, font).Width > Pt(width) + .01) oversize = true;
                string candidate = line.Length == 0 ? word : line + " " + word;
                // A word starts a new line only when the line already has content and the joined
                // text would be more than 0.01 pt too wide; the first word on a line is always
                // accepted.
                if (line.Length > 0 && g.MeasureString(candidate, font).Width > Pt(width) + .01) { add(line); line = word; }
                else line = candidate;
            }
            // Flushes the last line of each paragraph, including one made only of an empty word.
            add(line);
        }
        // Slack is zero once the text overflows, so Middle and Bottom then start at the top
        // padding just like Top.
        double slack = Math.Max(0, maxHeight - textHeight);
        double vertical = e.VerticalAlignment == DesignerTextVerticalAlignment.Middle ? slack / 2 :
            e.VerticalAlignment == DesignerTextVerticalAlignment.Bottom ? slack : 0;
        // Required height counts both paddings and all line and paragraph spacing; Fits compares
        // it with the full local frame height.
        double required = e.PaddingTopMm + textHeight + e.PaddingBottomMm;
        var drawnTops = offsets.Select(y => e.PaddingTopMm + vertical + y).ToArray();
        // FittingLineCount counts lines whose bottom lies within the usable height, with 0.0001 mm
        // tolerance. Fits also fails whenever a word is oversize, however much height there is.
        return new DesignerTextLayout(lines, required, offsets.Count(y => y + lineMm <= maxHeight + .0001), oversize)
        { ContentWidthMm = width, ContentHeightMm = maxHeight, ContentRequiredHeightMm = textHeight, LineHeightMm = lineMm, LineTopMm = drawnTops, Fits = required <= contentHeight + .01 && !oversize };
    }

    /// <summary>
    /// Validates first and refuses any error, then draws each page on a sheet enlarged by the bleed
    /// on all sides and returns the PDF bytes; the whole export holds PdfGate.
    /// </summary>
    public static byte[] ExportPdf(DesignerDocument document)
    {
        lock (PdfGate)
        {
            var issues = ValidateInternal(document);
            // The exception carries the full issue list, warnings included.
            if (issues.Any(i => i.Severity == "error")) throw new DesignerValidationException(issues);
            using var pdf = new PdfDocument();
            pdf.Info.Title = document.Title; pdf.Info.Author = document.Author; pdf.Info.Subject = "RenraVik Designer editable artwork export";
            foreach (var src in document.Pages)
            {
                var page = pdf.AddPage(); double bleed = src.BleedMm;
                // The sheet is trim plus bleed on both sides: a 148 × 210 mm page with 3 mm bleed
                // gives a 154 × 216 mm sheet.
                page.Width = XUnit.FromMillimeter(src.WidthMm + bleed * 2); page.Height = XUnit.FromMillimeter(src.HeightMm + bleed * 2);
                // The trim box is inset by the bleed on every side; since the bleed is equal all
                // round, it lands in the same place whichever corner the PDF counts from. Bleed
                // and crop boxes cover the whole sheet.
                page.Elements.SetRectangle("/TrimBox", new PdfRectangle(new XRect(Pt(bleed), Pt(bleed), Pt(src.WidthMm), Pt(src.HeightMm))));
                page.Elements.SetRectangle("/BleedBox", new PdfRectangle(new XRect(0, 0, page.Width.Point, page.Height.Point)));
                page.Elements.SetRectangle("/CropBox", new PdfRectangle(new XRect(0, 0, page.Width.Point, page.Height.Point)));
                using var g = XGraphics.FromPdfPage(page);
                // The white fill covers the whole sheet, so any area no element covers prints as
                // white.
                g.DrawRectangle(XBrushes.White, 0, 0, page.Width.Point, page.Height.Point);
                // Elements are drawn in list order, so later ones appear on top; ArrangeSelection
                // relies on this.
                foreach (var e in src.Elements)
                {
                    (double contentWidth, double contentHeight) = ContentSize(e);
                    // Element coordinates start at the trim corner, so the bleed is added to reach
                    // sheet coordinates.
                    double x = Pt(e.XMm + bleed), y = Pt(e.YMm + bleed);
                    // For a sideways frame these are the frame's height and width swapped,
                    // matching the local axes set up below.
                    double widthPt = Pt(contentWidth), heightPt = Pt(contentHeight);
                    XGraphicsState? rotation = null;
                    if (e.RotationDegrees != 0)
                    {
                        // The saved state is restored after this element, so the transform affects
                        // it alone.
                        rotation = g.Save();
                        // Moves the origin to the corner that becomes the local top-left:
                        // top-right for 90°, bottom-right for 180°, bottom-left for 270°. After
                        // RotateTransform, a local contentWidth × contentHeight box drawn at 0,0
                        // fills exactly the unrotated frame rectangle.
                        g.TranslateTransform(x + (e.RotationDegrees is 90 or 180 ? Pt(e.WidthMm) : 0), y + (e.RotationDegrees is 180 or 270 ? Pt(e.HeightMm) : 0));
                        g.RotateTransform(e.RotationDegrees);
                        // From here drawing uses local coordinates starting at the moved origin.
                        x = y = 0;
                    }
                    // ParseColor can assume #RRGGBB here because validation has already matched
                    // it.
                    if (e.Kind == DesignerElementKind.Rectangle)
                        g.DrawRectangle(new XSolidBrush(ParseColor(e.Color)), x, y, widthPt, heightPt);
                    else if (e.Kind == DesignerElementKind.Text)
                    {
                        var font = new XFont("RenraVik Sans", e.FontSizePt); var brush = new XSolidBrush(ParseColor(e.Color));
                        // The same layout routine as validation runs with the export graphics, so
                        // the drawn line breaks are those that were checked.
                        var layout = LayoutTextInternal(e, g); double lineHeight = Pt(layout.LineHeightMm); double textWidth = Pt(layout.ContentWidthMm);
                        for (int index = 0; index < layout.Lines.Count; index++)
                        {
                            string line = layout.Lines[index]; double lineWidth = g.MeasureString(line, font).Width;
                            // Each line is placed within the usable width by its measured width;
                            // centred text is shifted by half the leftover space.
                            double alignment = e.Alignment == DesignerTextAlignment.Center ? (textWidth - lineWidth) / 2 : e.Alignment == DesignerTextAlignment.Right ? textWidth - lineWidth : 0;
                            // LineTopMm already includes top padding and vertical alignment, so
                            // only left padding and the alignment shift are added across.
                            g.DrawString(line, font, brush, new XRect(x + Pt(e.PaddingLeftMm) + alignment, y + Pt(layout.LineTopMm[index]), textWidth, lineHeight), XStringFormats.TopLeft);
                        }
                    }
                    else
                    {
                        // ImageBytes is present because validation passed; each element decodes
                        // its image again.
                        using var stream = new MemoryStream(e.ImageBytes!); using var image = XImage.FromStream(stream);
                        var fit = LayoutImageInternal(e, image.PixelWidth, image.PixelHeight);
                        // Clipping to the frame hides the parts of a Cover image that extend
                        // beyond it, and the restore removes the clip before the next element.
                        XGraphicsState clip = g.Save();
                        g.IntersectClip(new XRect(x, y, widthPt, heightPt));
                        g.DrawImage(image, x + Pt(fit.LeftMm), y + Pt(fit.TopMm), Pt(fit.WidthMm), Pt(fit.HeightMm));
                        g.Restore(clip);
                    }
                    if (rotation is not null) g.Restore(rotation);
                }
            }
            // Writes the document into memory and returns its bytes; the using declarations then
            // dispose the stream and the document.
            using var output = new MemoryStream(); pdf.Save(output, false); return output.ToArray();
        }
    }
    /// <summary>
    /// Reads red, green and blue from the two-digit hex pairs after the #; it expects a validated
    /// #RRGGBB string and throws on shorter or non-hex input.
    /// </summary>
    private static XColor ParseColor(string hex) => XColor.FromArgb(
        int.Parse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
        int.Parse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
        int.Parse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));

    /// <summary>
    /// Both are percentages: 0 lines up the image's left or top edge with the frame, 100 its right
    /// or bottom edge.
    /// </summary>
    private static bool ValidImagePosition(DesignerElement e) =>
        Finite(e.ImagePositionXPercent, 0, 100) && Finite(e.ImagePositionYPercent, 0, 100);

    /// <summary>
    /// Checks the element and image data, throwing instead of reporting, and decodes the image
    /// under PdfGate only to read its pixel size.
    /// </summary>
    public static DesignerImageLayout LayoutImage(DesignerElement element)
    {
        if (element.Kind != DesignerElementKind.Image || !Enum.IsDefined(element.ImageFit) || !ValidImagePosition(element) || !Finite(element.WidthMm, .1, 2050) || !Finite(element.HeightMm, .1, 2050))
            throw new ArgumentException("Choose a valid image frame, Cover/Contain fit and horizontal/vertical positions from 0 to 100 percent.");
        var data = element.ImageBytes;
        if (data is null || data.Length is 0 or > 20 * 1024 * 1024 || !SupportedImage(data))
            throw new ArgumentException("Supply a valid PNG/JPEG image of up to 20 MB.");
        // Same pixel limits as SetImage and ValidateInternal.
        lock (PdfGate) { using var stream = new MemoryStream(data); using var image = XImage.FromStream(stream); if (image.PixelWidth > 20000 || image.PixelHeight > 20000 || (long)image.PixelWidth * image.PixelHeight > 100_000_000) throw new ArgumentException("Use an image no larger than 100 megapixels or 20,000 pixels on either side."); return LayoutImageInternal(element, image.PixelWidth, image.PixelHeight); }
    }
    /// <summary>
    /// Places the image in the local frame in millimetres, with scale in millimetres per pixel. A
    /// 100 × 50 mm frame and a 2000 × 2000 px image under Cover give scale 0.05, a 100 × 100 mm
    /// image, top -25 at 50 percent and 508 DPI; under Contain, scale 0.025, a centred 50 × 50 mm
    /// image at left 25 and 1016 DPI.
    /// </summary>
    private static DesignerImageLayout LayoutImageInternal(DesignerElement e, int pixelWidth, int pixelHeight)
    {
        (double frameWidth, double frameHeight) = ContentSize(e);
        bool cover = e.ImageFit == DesignerImageFit.Cover;
        // Cover takes the larger ratio, so the image fills the frame and may overflow one axis;
        // Contain takes the smaller, so the whole image fits and may leave space on one axis.
        double scale = cover ? Math.Max(frameWidth / pixelWidth, frameHeight / pixelHeight) : Math.Min(frameWidth / pixelWidth, frameHeight / pixelHeight);
        double w = pixelWidth * scale, h = pixelHeight * scale;
        // Contain always centres; Cover places the overflow by the position percentage, so 0
        // aligns the left edge and 100 the right edge.
        double left = (frameWidth - w) * (cover ? e.ImagePositionXPercent / 100 : .5);
        double top = (frameHeight - h) * (cover ? e.ImagePositionYPercent / 100 : .5);
        // After the placed rectangle come the percentages hidden past the left and top edges and
        // the visible shares of width and height, each capped at 100, then the effective DPI, 25.4
        // divided by millimetres per pixel. In the Cover example above these are 0, 25, 100 and
        // 50.
        return new DesignerImageLayout(left, top, w, h,
            left < 0 ? Math.Min((-left) / w * 100, 100) : 0, top < 0 ? Math.Min((-top) / h * 100, 100) : 0,
            Math.Min(100, frameWidth / w * 100), Math.Min(100, frameHeight / h * 100), 25.4 / scale);
    }
    /// <summary>
    /// Dragging is offered only for Cover images, since Contain ignores the position; LayoutImage
    /// also checks the element and its data and throws on problems.
    /// </summary>
    public static DesignerImagePositioning BeginImagePositioning(DesignerElement element)
    {
        if (element.Kind != DesignerElementKind.Image || element.ImageFit != DesignerImageFit.Cover)
            throw new ArgumentException("Picture dragging needs one supplied Cover image. Contain keeps the whole picture centred; choose Cover to crop inside the frame.");
        return new DesignerImagePositioning(element, LayoutImage(element));
    }

    /// <summary>
    /// Returns the selected elements in page order; repeated IDs in the request collapse into one.
    /// It throws when the selection is empty, names an ID not on the page, or the page itself has
    /// repeated IDs.
    /// </summary>
    private static List<DesignerElement> SelectedObjects(DesignerPage page, IReadOnlyCollection<string> ids)
    {
        var wanted = ids.ToHashSet();
        var selected = page.Elements.Where(e => wanted.Contains(e.Id)).ToList();
        // Comparing counts catches an unknown requested ID as well as one page ID matched by
        // several elements.
        if (wanted.Count == 0 || selected.Count != wanted.Count || page.Elements.Select(e => e.Id).Distinct().Count() != page.Elements.Count)
            throw new ArgumentException("Select existing objects with unique identities on this page.");
        return selected;
    }

    /// <summary>
    /// Copies the whole selection as one group with a single offset. Count, image size, geometry
    /// and room are all checked before anything is added, so a refusal leaves the page unchanged.
    /// </summary>
    public static DesignerDuplicateResult DuplicateSelection(DesignerPage page, IReadOnlyCollection<string> ids)
    {
        var selected = SelectedObjects(page, ids);
        // The same 500-element limit as ValidateInternal.
        if (page.Elements.Count + selected.Count > 500)
            throw new ArgumentException("The whole selection would exceed 500 objects on this page. Select fewer objects or remove unused ones. Nothing was copied.");
        // Existing and copied image bytes are summed for this page only, whereas ValidateInternal
        // checks 60 MB across the whole document.
        long existingImageBytes = page.Elements.Sum(e => (long)(e.ImageBytes?.Length ?? 0));
        long duplicatedImageBytes = selected.Sum(e => (long)(e.ImageBytes?.Length ?? 0));
        if (existingImageBytes + duplicatedImageBytes > 60L * 1024 * 1024)
            throw new ArgumentException("The copied images would exceed 60 MB on this page. Use smaller source images or fewer objects. Nothing was copied.");
        // Geometry must be finite before the min/max arithmetic, or NaN would slip through the
        // room comparisons below.
        if (!Finite(page.WidthMm, 20, 2000) || !Finite(page.HeightMm, 20, 2000) || !Finite(page.BleedMm, 0, 25) ||
            selected.Any(e => !double.IsFinite(e.XMm) || !double.IsFinite(e.YMm) || !Finite(e.WidthMm, .1, 2050) || !Finite(e.HeightMm, .1, 2050)))
            throw new ArgumentException("Repair the page and selected object dimensions before duplicating. Nothing was copied.");
        double minimumX = selected.Min(e => e.XMm), minimumY = selected.Min(e => e.YMm);
        double maximumX = selected.Max(e => e.XMm + e.WidthMm), maximumY = selected.Max(e => e.YMm + e.HeightMm);
        // Room from the selection's bounding box to each edge of the bleed area: a selection
        // spanning 10–50 mm on a 210 mm page with 3 mm bleed has 13 mm of room on the left and 163
        // mm on the right.
        double left = minimumX + page.BleedMm, top = minimumY + page.BleedMm, right = page.WidthMm + page.BleedMm - maximumX, bottom = page.HeightMm + page.BleedMm - maximumY;
        if (new[] { left, top, right, bottom }.Any(v => v < -.000001))
            throw new ArgumentException("Move every selected frame inside the page and bleed before copying. Nothing was copied.");

        // The original selection is offset as a whole, preserving its internal
        // arrangement. The positive direction is tried first on each axis, then
        // the negative one; a selection with no room on either axis is refused
        // intact.
        double dx = SelectionOffset(right, left), dy = SelectionOffset(bottom, top);
        // Zero on both axes means no direction had at least 0.1 mm of room.
        if (dx == 0 && dy == 0)
            throw new ArgumentException("There is no room to offset the whole copied selection by at least 0.1 mm inside the page and bleed. Move or reduce the selected frames, increase the canvas/bleed, or select a smaller group. Nothing was copied.");
        // A ToJson/FromJson round trip builds detached copies, image byte arrays included, so
        // editing a copy does not touch its original.
        var document = new DesignerDocument { Pages = [new DesignerPage { Elements = selected }] };
        var copies = FromJson(ToJson(document)).Pages[0].Elements;
        // Each copy gets a fresh GUID ID, a (copy) suffix and the group offset; appended at the
        // end, the copies draw above everything already on the page.
        foreach (var copy in copies) { copy.Id = Guid.NewGuid().ToString("N"); copy.Name += " (copy)"; copy.XMm += dx; copy.YMm += dy; }
        page.Elements.AddRange(copies);
        return new DesignerDuplicateResult(copies.Select(e => e.Id).ToArray(), dx, dy);
    }

    /// <summary>
    /// Prefers the positive direction, needs at least 0.1 mm of room and moves at most 3 mm: room
    /// 1.5 gives 1.5; room 0.05 with 10 mm on the other side gives -3; both under 0.1 give 0.
    /// </summary>
    internal static double SelectionOffset(double positive, double negative) =>
        positive >= .1 ? Math.Min(3, positive) : negative >= .1 ? -Math.Min(3, negative) : 0;

    /// <summary>
    /// Builds the reordered list without changing the page; later positions draw on top. Front and
    /// Back keep the relative order inside both the selected and the unselected groups.
    /// </summary>
    private static List<DesignerElement> OrderedSelection(DesignerPage page, IReadOnlyCollection<string> ids, DesignerLayerMove move)
    {
        // Called for its checks alone; it throws for an empty, unknown or ambiguous selection.
        SelectedObjects(page, ids);
        if (!Enum.IsDefined(move)) throw new ArgumentException("Choose Forward, Backward, Front or Back.");
        var wanted = ids.ToHashSet();
        var elements = page.Elements.ToList();
        if (move == DesignerLayerMove.Front) return elements.Where(e => !wanted.Contains(e.Id)).Concat(elements.Where(e => wanted.Contains(e.Id))).ToList();
        if (move == DesignerLayerMove.Back) return elements.Where(e => wanted.Contains(e.Id)).Concat(elements.Where(e => !wanted.Contains(e.Id))).ToList();
        // Swaps each selected element with an unselected one just above it, scanning from the top
        // down so a selected block moves as a unit: [A, S1, S2, B] becomes [A, B, S1, S2].
        // Scanning upwards would leave S1 behind.
        if (move == DesignerLayerMove.Forward)
            for (int i = elements.Count - 2; i >= 0; i--)
                if (wanted.Contains(elements[i].Id) && !wanted.Contains(elements[i + 1].Id)) (elements[i], elements[i + 1]) = (elements[i + 1], elements[i]);
        // Mirrors Forward: scans from the bottom up and swaps with an unselected element just
        // below.
        if (move == DesignerLayerMove.Backward)
            for (int i = 1; i < elements.Count; i++)
                if (wanted.Contains(elements[i].Id) && !wanted.Contains(elements[i - 1].Id)) (elements[i], elements[i - 1]) = (elements[i - 1], elements[i]);
        return elements;
    }
    /// <summary>
    /// Reports whether the move would change the order, turning an invalid selection into false
    /// rather than an exception.
    /// </summary>
    public static bool CanArrangeSelection(DesignerPage page, IReadOnlyCollection<string> ids, DesignerLayerMove move)
    {
        try { return ids.Count > 0 && !OrderedSelection(page, ids, move).SequenceEqual(page.Elements); }
        catch (ArgumentException) { return false; }
    }
    /// <summary>
    /// Replaces the page's list only when the order actually changes and reports whether it did; an
    /// invalid selection throws.
    /// </summary>
    public static bool ArrangeSelection(DesignerPage page, IReadOnlyCollection<string> ids, DesignerLayerMove move)
    {
        var ordered = OrderedSelection(page, ids, move);
        if (ordered.SequenceEqual(page.Elements)) return false;
        page.Elements = ordered;
        return true;
    }

    /// <summary>
    /// Quarter turns are the only rotations accepted anywhere in this class.
    /// </summary>
    private static bool ValidRotation(int rotation) => rotation is 0 or 90 or 180 or 270;
    public static bool IsSideways(DesignerElement e) => e.RotationDegrees is 90 or 270;
    /// <summary>
    /// Returns the frame size along the element's local text and image axes: a sideways 40 × 100 mm
    /// frame lays out as 100 × 40. Layout, validation and drawing all use this size.
    /// </summary>
    public static (double Width, double Height) ContentSize(DesignerElement e)
    {
        if (!ValidRotation(e.RotationDegrees)) throw new ArgumentException("Object rotation must be 0, 90, 180 or 270 degrees clockwise.");
        return IsSideways(e) ? (e.HeightMm, e.WidthMm) : (e.WidthMm, e.HeightMm);
    }
    /// <summary>
    /// Maps a local rectangle back into the unrotated frame: a 50 × 100 mm frame at 90° with a
    /// local box at 5, 2 sized 90 × 10 maps to 38, 5 sized 10 × 90.
    /// </summary>
    public static DesignerFrameRect ContentBounds(DesignerElement e, double x, double y, double width, double height) => e.RotationDegrees switch
    {
        0 => new(x, y, width, height),
        90 => new(e.WidthMm - y - height, x, height, width),
        180 => new(e.WidthMm - x - width, e.HeightMm - y - height, width, height),
        270 => new(y, e.HeightMm - x - width, height, width),
        _ => throw new ArgumentException("Object rotation must be 0, 90, 180 or 270 degrees clockwise.")
    };
    /// <summary>
    /// Turns one object to a new quarter-turn about its centre after checking that the turned frame
    /// stays inside page and bleed. Nothing changes on refusal, and false means it already had that
    /// angle.
    /// </summary>
    public static bool RotateObject(DesignerPage page, string objectId, int rotationDegrees)
    {
        // SingleOrDefault throws its own exception if the ID occurs more than once.
        var element = page.Elements.SingleOrDefault(e => e.Id == objectId) ?? throw new ArgumentException("Select one existing object to rotate.");
        if (!ValidRotation(rotationDegrees) || !ValidRotation(element.RotationDegrees))
            throw new ArgumentException("Use 0, 90, 180 or 270 degrees clockwise. Unsupported imported angles must be corrected in the editable source.");
        if (rotationDegrees == element.RotationDegrees) return false;
        if (!Finite(page.WidthMm, 20, 2000) || !Finite(page.HeightMm, 20, 2000) || !Finite(page.BleedMm, 0, 25) ||
            !Finite(element.XMm, -25, 2025) || !Finite(element.YMm, -25, 2025) || !Finite(element.WidthMm, .1, 2050) || !Finite(element.HeightMm, .1, 2050))
            throw new ArgumentException("Repair the page and object dimensions before rotating. Nothing was rotated.");

        // Width and height trade places only when the turn moves between upright (0, 180) and
        // sideways (90, 270); 0 to 180 keeps the frame size.
        bool swap = rotationDegrees % 180 != element.RotationDegrees % 180;
        double newWidth = swap ? element.HeightMm : element.WidthMm;
        double newHeight = swap ? element.WidthMm : element.HeightMm;
        // Keeps the centre in place: a 40 × 20 mm frame at 10, 10 turned from 0 to 90 becomes 20 ×
        // 40 at 20, 0, both centred on 30, 20.
        double newX = element.XMm + (element.WidthMm - newWidth) / 2;
        double newY = element.YMm + (element.HeightMm - newHeight) / 2;
        const double tolerance = 0.000001;
        // The same bleed-area bounds as validation, with a tolerance of 0.000001 mm.
        if (newX < -page.BleedMm - tolerance || newY < -page.BleedMm - tolerance ||
            newX + newWidth > page.WidthMm + page.BleedMm + tolerance || newY + newHeight > page.HeightMm + page.BleedMm + tolerance)
            throw new ArgumentException($"The rotated {newWidth:0.###} × {newHeight:0.###} mm frame would cross the page/bleed boundary at its current centre. Move it inward, reduce its frame or increase the page/bleed, then rotate again. Nothing was rotated.");

        // Rotate the frame itself, preserving its visual centre.
        element.XMm = newX;
        element.YMm = newY;
        element.WidthMm = newWidth;
        element.HeightMm = newHeight;
        element.RotationDegrees = rotationDegrees;
        return true;
    }

    /// <summary>
    /// Shared by all JSON reading and writing here, including the detached copies in
    /// DuplicateSelection and PreviewTextFit: property names match in any case, enums are names,
    /// and properties the types do not declare are refused.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// PdfGate serialises all PdfSharp work in this class; ColorPattern requires # followed by
    /// exactly six hex digits.
    /// </summary>
    private static readonly object PdfGate = new(); private static readonly System.Text.RegularExpressions.Regex ColorPattern = new("^#[0-9A-Fa-f]{6}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Each entry's ID matches one branch of CreateTemplate.
    /// </summary>
    public static IReadOnlyList<DesignerTemplate> Templates { get; } =
    [
        new("a5-leaflet", "A5 marketing leaflet", "One finished A5 portrait page with a supplied-image space and clear call to action."),
        new("a4-brochure", "A4 four-page brochure", "Four A4 portrait pages in reading order, ready for booklet imposition in RenraVik."),
        new("dl-folded-leaflet", "A4 three-panel Z-fold leaflet", "Two A4 landscape sides with three equal 99 mm panels. Z-fold; print and fold a numbered proof first.")
    ];

    /// <summary>
    /// Builds a new document from a template ID and throws for any other ID; every position is in
    /// millimetres from the trim corner.
    /// </summary>
    public static DesignerDocument CreateTemplate(string templateId)
    {
        var document = new DesignerDocument();
        if (templateId == "a5-leaflet")
        {
            document.Title = "A5 marketing leaflet";
            document.Pages.Add(MarketingPage("Leaflet", 148, 210, "A better way to start", "Introduce your business", "Explain the problem you solve and the people you help. Keep the promise specific, useful and easy to understand.", "Get in touch · example.com"));
        }
        else if (templateId == "a4-brochure")
        {
            document.Title = "Four-page brochure";
            string[] headings = ["Make your next move", "What we can do for you", "Good work, clearly explained", "Let's make it happen"];
            for (int i = 0; i < 4; i++) document.Pages.Add(MarketingPage($"Reading page {i + 1}", 210, 297, headings[i], i == 0 ? "Your organisation" : "Your story continues", "Replace this sample copy with your message. Describe a useful benefit, add a concrete example, then tell the reader what to do next. Check the facts, contact details and image permissions before approval.", $"example.com · Reading page {i + 1} of 4"));
        }
        else if (templateId == "dl-folded-leaflet")
        {
            document.Title = "Three-panel Z-fold leaflet";
            for (int side = 0; side < 2; side++)
            {
                // Each side is A4 landscape divided into three 99 mm panels.
                var page = new DesignerPage { Name = side == 0 ? "Outside · Z-fold" : "Inside · Z-fold", WidthMm = 297, HeightMm = 210 };
                // The negative offsets and the extra 6 mm make the background reach 3 mm past
                // every trim edge, filling a 3 mm bleed.
                page.Elements.Add(Rect("Background", -3, -3, 303, 216, "#F0F5F5"));
                for (int panel = 0; panel < 3; panel++)
                {
                    // Each 81 mm column starts 9 mm into its 99 mm panel, leaving 9 mm on both
                    // sides of every panel.
                    double x = panel * 99 + 9;
                    page.Elements.Add(Rect($"Panel {panel + 1} accent", x, 14, 81, 3, "#287A7B"));
                    // Headings are numbered 1 to 6 across both sides, except the third outside
                    // panel, which holds the cover.
                    page.Elements.Add(Text($"Panel {panel + 1} heading", x, 25, 81, 32, side == 0 && panel == 2 ? "Your front cover" : $"Your message · {side * 3 + panel + 1}", 23));
                    page.Elements.Add(Text($"Panel {panel + 1} copy", x, 69, 81, 98, "Explain one useful idea here.\n\nAdd a benefit, an example and a clear next step. Replace the sample text before sending your proof.", 11));
                    page.Elements.Add(Text($"Panel {panel + 1} footer", x, 182, 81, 15, "example.com", 10));
                }
                document.Pages.Add(page);
            }
        }
        else throw new ArgumentException("Unknown template. Choose a5-leaflet, a4-brochure or dl-folded-leaflet.", nameof(templateId));
        return document;
    }
    /// <summary>
    /// Lays out one marketing page in proportions of the page height, with larger type once the
    /// page is 160 mm wide or more. The Image placeholder rectangle keeps its validation warning
    /// until SetImage turns it into an image.
    /// </summary>
    private static DesignerPage MarketingPage(string name, double w, double h, string heading, string kicker, string copy, string call) => new()
    {
        Name = name,
        WidthMm = w,
        HeightMm = h,
        Elements =
        {
            Rect("Background", -3, -3, w + 6, h + 6, "#F2F6F5"),
            Rect("Top accent", -3, -3, w + 6, 11, "#287A7B"), Text("Organisation", 12, 17, w - 24, 10, kicker, 10),
            Text("Main headline", 12, 32, w - 24, h * .17, heading, w < 160 ? 28 : 38),
            Rect("Image placeholder", 12, h * .36, w - 24, h * .26, "#D2E3E1"),
            Text("Image guidance", 18, h * .43, w - 36, 17, "Select this space to add your photograph", 10),
            Text("Main copy", 12, h * .67, w - 24, h * .19, copy, w < 160 ? 10.5 : 13),
            Text("Call to action", 12, h - 20, w - 24, 12, call, 11)
        }
    };
    /// <summary>
    /// Settings not given here keep DesignerElement's own defaults.
    /// </summary>
    private static DesignerElement Text(string name, double x, double y, double w, double h, string text, double size) =>
        new() { Name = name, Kind = DesignerElementKind.Text, XMm = x, YMm = y, WidthMm = w, HeightMm = h, Text = text, FontSizePt = size };
    /// <summary>
    /// Text is set to an empty string, so rectangles also carry non-null text.
    /// </summary>
    private static DesignerElement Rect(string name, double x, double y, double w, double h, string color) =>
        new() { Name = name, Kind = DesignerElementKind.Rectangle, XMm = x, YMm = y, WidthMm = w, HeightMm = h, Color = color, Text = "" };
    /// <summary>
    /// Proposes, without changing the element, the largest size on a 0.1 pt grid between the
    /// minimum and the current size at which all text fits. Structural problems, a frame that
    /// already fits and a minimum that still overflows each return a result with its own code
    /// instead of throwing.
    /// </summary>
    public static DesignerTextFitResult PreviewTextFit(DesignerElement textElement, double minimumFontSizePt)
    {
        ArgumentNullException.ThrowIfNull(textElement);
        if (textElement.Kind != DesignerElementKind.Text) throw new ArgumentException("Select one text frame. Images and shapes cannot be fitted as text.");
        if (!Finite(minimumFontSizePt, 4, 200)) throw new ArgumentException("Minimum type size must be a finite number from 4 to 200 pt.");
        if (!Finite(textElement.FontSizePt, 4, 200)) throw new ArgumentException("Current type size must be a finite number from 4 to 200 pt.");
        if (minimumFontSizePt > textElement.FontSizePt) throw new ArgumentException($"Minimum {minimumFontSizePt:0.###} pt exceeds the current {textElement.FontSizePt:0.###} pt. Lower the minimum; fitting only shrinks text.");

        // A detached JSON copy isolates every measurement below from the
        // selected object.
        var item = System.Text.Json.JsonSerializer.Deserialize<DesignerElement>(System.Text.Json.JsonSerializer.Serialize(textElement, Json), Json)!;
        // Kept because Dimension overwrites FontSizePt on the copy during the search.
        var originalFontSizePt = item.FontSizePt;
        // Every refusal reports that nothing changed.
        DesignerTextFitResult Refuse(string code, string why, DesignerTextLayout? before = null) => new(false, false, originalFontSizePt, minimumFontSizePt, null, code, why + " Nothing was changed.", before, null);
        lock (PdfGate)
        {
            // On a 2,000 mm scratch page with 25 mm bleed, a copy at -25 mm passes the bleed
            // check: the largest allowed 2,050 mm frame ends exactly at 2,025 mm.
            item.XMm = item.YMm = -25; // a private 25 mm bleed is enough; page size is not otherwise used
            // A clear structural problem is reported before the binary search,
            // where its wording is more precise.
            var scratchDocument = new DesignerDocument { Pages = [new DesignerPage { WidthMm = 2000, HeightMm = 2000, BleedMm = 25, Elements = [item] }] };
            // Overflow is the one error left out, since it is what fitting solves; warnings such
            // as text near trim are ignored, and any other error refuses the fit with every
            // error's message and fix joined.
            DesignerIssue[] structuralIssues = [.. ValidateInternal(scratchDocument).Where(i => i.Severity == "error" && i.Code != "text-overflow")];
            if (structuralIssues.Length > 0)
                return Refuse(structuralIssues[0].Code, string.Join(" ", structuralIssues.Select(i => i.Message + " " + i.SuggestedFix)));

            DocumentTools.EnsureFont();
            using var scratch = new PdfDocument();
            using var graphics = XGraphics.FromPdfPage(scratch.AddPage());
            // A size fits when the layout fits, the required height is within the local frame
            // height and every line's measured width is within the usable width, each with a 1e-8
            // tolerance.
            bool FitDimension(DesignerTextLayout layout) =>
                layout.Fits && layout.RequiredHeightMm <= ContentSize(item).Height + 1e-8 && layout.Lines.All(line =>
                    graphics.MeasureString(line, new XFont("RenraVik Sans", item.FontSizePt)).Width <= Pt(layout.ContentWidthMm) + 1e-8);
            // Every call sets the trial size on the copy and lays it out again.
            DesignerTextLayout Dimension(double size)
            {
                item.FontSizePt = size;
                return LayoutTextInternal(item, graphics);
            }
            // The current size is tried first; if it already fits, nothing smaller is proposed.
            var before = Dimension(originalFontSizePt);
            if (FitDimension(before)) return new(true, false, originalFontSizePt, minimumFontSizePt, originalFontSizePt, "already-fits", $"All text already fits safely at {originalFontSizePt:0.###} pt. No enlargement or change is proposed.", before, before);

            // If even the minimum fails, the reasons are read from the layout at that minimum.
            var smallest = Dimension(minimumFontSizePt);
            if (!FitDimension(smallest))
            {
                // Width fails if the layout flagged an oversize word or any wrapped line is still
                // too wide; height fails if the required height exceeds the local frame height.
                // Both can hold at once.
                bool word = smallest.HasOversizeWord || smallest.Lines.Any(line => graphics.MeasureString(line, new XFont("RenraVik Sans", minimumFontSizePt)).Width > Pt(smallest.ContentWidthMm) + 1e-8);
                bool height = smallest.RequiredHeightMm > ContentSize(item).Height + 1e-8;
                string axis = IsSideways(item) ? "local line width is visible frame height; local text height is visible frame width" : "local width and height follow the visible frame";
                string explanation = $"Cannot fit at the chosen minimum {minimumFontSizePt:0.###} pt. Usable area {smallest.ContentWidthMm:0.###} × {smallest.ContentHeightMm:0.###} mm; {smallest.Lines.Count} lines need {smallest.ContentRequiredHeightMm:0.###} mm local text height. ";
                if (word) explanation += "At least one word is too wide. Enlarge the local line width, reduce left/right padding or edit that word. ";
                if (height) explanation += "Complete lines exceed the usable height. Enlarge the local height, reduce top/bottom padding or paragraph/line spacing, or shorten the copy. ";
                explanation += $"Alternatively choose a lower readable minimum, no lower than 4 pt. At {item.RotationDegrees}°, {axis}. Copy is never removed and the frame is not resized.";
                return Refuse(word && height ? "word-and-height" : word ? "word-too-wide" : "insufficient-height", explanation, before);
            }

            // Search the 0.1 pt grid; integer steps avoid accumulating floating-point
            // error. The original size is known to overflow and the chosen minimum
            // is known to fit.
            int low = (int)Math.Ceiling(minimumFontSizePt * 10), high = (int)Math.Floor(originalFontSizePt * 10);
            // Tenths of a point between the rounded-up minimum and the rounded-down current size:
            // for 9 to 14 pt, low starts at 90 and high at 140. best starts at the exact minimum,
            // already known to fit, so it stays if no grid size above it fits.
            double best = minimumFontSizePt;
            while (low <= high)
            {
                // The midpoint is formed without overflow; a fitting size raises the lower bound
                // and an overflow lowers the upper bound.
                int middle = low + (high - low) / 2; double size = middle / 10d;
                if (FitDimension(Dimension(size))) { best = Math.Max(best, size); low = middle + 1; }
                else high = middle - 1;
            }
            // The chosen size is laid out again, which also leaves the detached copy at that size.
            var proposed = Dimension(best);
            return new(true, true, originalFontSizePt, minimumFontSizePt, best, "shrink-proposed",
                $"Proposed {originalFontSizePt:0.###} → {best:0.###} pt. This is the largest safe size on the 0.1 pt grid, also considering the exact minimum/current endpoints. {proposed.Lines.Count} complete lines use {proposed.ContentRequiredHeightMm:0.###} of {proposed.ContentHeightMm:0.###} mm local text height. Copy, frame, padding, paragraph rules and rotation stay unchanged. Review readability before applying.",
                before, proposed);
        }
    }

    /// <summary>
    /// Trims the name and requires 1–80 characters with no control characters; a null name counts
    /// as empty.
    /// </summary>
    private static string StyleName(string name)
    {
        string value = name?.Trim() ?? "";
        if (value.Length is < 1 or > 80 || value.Any(char.IsControl)) throw new ArgumentException("Give the text style a name of 1–80 characters, without control characters.");
        return value;
    }
    /// <summary>
    /// Checks one stored style; unlike StyleName, it needs the stored name to be trimmed already,
    /// so edge spaces are an error rather than removed.
    /// </summary>
    private static void ValidStyle(DesignerTextStyle? style)
    {
        if (style is null || string.IsNullOrWhiteSpace(style.Id) || style.Id.Length > 80 || style.Id.Any(char.IsControl))
            throw new ArgumentException("Each text style needs its own nonblank ID of up to 80 characters.");
        if (StyleName(style.Name) != style.Name) throw new ArgumentException("Text style names must not begin or end with spaces.");
        if (style.FontFamily != "Noto Sans") throw new ArgumentException("Text styles support the bundled Noto Sans Regular only. Other font families or synthetic styles are not substituted.");
        if (!Finite(style.FontSizePt, 4, 200) || !Finite(style.LineSpacing, 1.2, 3) || !Enum.IsDefined(style.Alignment) || !Enum.IsDefined(style.VerticalAlignment) ||
            !Finite(style.PaddingLeftMm, 0, 50) || !Finite(style.PaddingRightMm, 0, 50) || !Finite(style.PaddingTopMm, 0, 50) ||
            !Finite(style.PaddingBottomMm, 0, 50) || !Finite(style.ParagraphSpaceAfterMm, 0, 50) || !ColorPattern.IsMatch(style.Color ?? ""))
            throw new ArgumentException("Text style rules need 4–200 pt type, 1.2–3 line spacing, 0–50 mm padding/paragraph spacing, supported alignments and a #RRGGBB colour.");
    }
    /// <summary>
    /// Checks list size and every style, then needs IDs unique exactly and names unique ignoring
    /// case; the first problem throws.
    /// </summary>
    private static void ValidStyleLibrary(DesignerDocument document)
    {
        if (document.TextStyles is null || document.TextStyles.Count > MaximumTextStyles) throw new ArgumentException("Artwork supports a text-style list of up to 64 styles.");
        var ids = new HashSet<string>(StringComparer.Ordinal); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var style in document.TextStyles) { ValidStyle(style); if (!ids.Add(style.Id) || !names.Add(style.Name)) throw new ArgumentException("Text styles need unique IDs and unique names (ignoring letter case). Rename or remove the conflicting style."); }
    }
    /// <summary>
    /// Copies an element's formatting into a style with empty ID and name, so value equality
    /// between two such styles compares formatting alone.
    /// </summary>
    private static DesignerTextStyle Formatting(DesignerElement e) => new()
    {
        Id = "", Name = "", FontFamily = e.FontFamily, FontSizePt = e.FontSizePt, Color = e.Color, LineSpacing = e.LineSpacing,
        Alignment = e.Alignment, VerticalAlignment = e.VerticalAlignment, PaddingLeftMm = e.PaddingLeftMm,
        PaddingRightMm = e.PaddingRightMm, PaddingTopMm = e.PaddingTopMm, PaddingBottomMm = e.PaddingBottomMm,
        ParagraphSpaceAfterMm = e.ParagraphSpaceAfterMm
    };
    /// <summary>
    /// A missing ID throws; SingleOrDefault also throws if the ID appears more than once.
    /// </summary>
    private static DesignerTextStyle FindStyle(DesignerDocument document, string styleId) =>
        document.TextStyles?.SingleOrDefault(x => x?.Id == styleId) ?? throw new ArgumentException("Choose an existing named text style.");
    /// <summary>
    /// Saves a new style from one text object's formatting under a fresh GUID ID. The library is
    /// checked first and the new style before it is added, so a refusal leaves the library
    /// unchanged.
    /// </summary>
    public static DesignerTextStyle CaptureTextStyle(DesignerDocument document, DesignerElement source, string name)
    {
        ValidStyleLibrary(document);
        if (source is null || source.Kind != DesignerElementKind.Text) throw new ArgumentException("Select one text object to save its formatting as a style. No style was saved.");
        string styleName = StyleName(name);
        // ValidStyleLibrary has already limited the list to 64, so this refuses a 65th style.
        if (document.TextStyles.Count >= MaximumTextStyles) throw new ArgumentException("This artwork already has 64 text styles. Delete an unused style before saving another.");
        if (document.TextStyles.Any(x => x.Name.Equals(styleName, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("That style name already exists. Choose another name; saving does not overwrite a style.");
        // ValidStyle throws before Add when the source formatting falls outside the style rules.
        var style = Formatting(source) with { Id = Guid.NewGuid().ToString("N"), Name = styleName }; ValidStyle(style); document.TextStyles.Add(style); return style;
    }
    /// <summary>
    /// Renames in place; the new name is trimmed and must differ, ignoring case, from every other
    /// style's name.
    /// </summary>
    public static bool RenameTextStyle(DesignerDocument document, string styleId, string name)
    {
        var style = FindStyle(document, styleId); string value = StyleName(name);
        if (document.TextStyles.Any(x => x != style && x.Name.Equals(value, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("That style name already exists. Choose a distinct name.");
        // Only an exact match returns false, so changing letter case alone still counts as a
        // rename.
        if (style.Name == value) return false; style.Name = value; return true;
    }
    /// <summary>
    /// Removes only the style record; text objects keep the formatting values already copied onto
    /// them.
    /// </summary>
    public static bool DeleteTextStyle(DesignerDocument document, string styleId)
    { var style = FindStyle(document, styleId); return document.TextStyles!.Remove(style); }
    /// <summary>
    /// Copies the style's formatting onto every selected text object and returns how many changed.
    /// The whole selection is checked before any object is edited, so a bad selection leaves all
    /// objects unchanged.
    /// </summary>
    public static int ApplyTextStyle(DesignerDocument document, DesignerPage page, IReadOnlyCollection<string> objectIds, string styleId)
    {
        ValidStyleLibrary(document);
        var style = FindStyle(document, styleId);
        // A null, empty or repeated ID list is refused.
        if (objectIds is null || objectIds.Count == 0 || objectIds.Count != objectIds.Distinct(StringComparer.Ordinal).Count())
            throw new ArgumentException("Select one or more text objects before applying a style. Nothing was styled.");
        // An ID not on the page yields null, which the next check refuses.
        var selected = objectIds.Select(id => page.Elements.SingleOrDefault(e => e.Id == id)).ToArray();
        if (selected.Any(e => e is null || e.Kind != DesignerElementKind.Text))
            throw new ArgumentException("The complete selection must contain text objects only. Remove images/shapes or missing objects from the selection; nothing was styled.");
        // Clearing ID and name lets the style compare equal to an element's formatting when every
        // rule matches.
        int changed = 0; var formatting = style with { Id = "", Name = "" };
        foreach (var e in selected)
        {
            // Objects already formatted exactly like the style are skipped and not counted.
            if (Formatting(e!) == formatting) continue;
            e!.FontFamily = style.FontFamily; e.FontSizePt = style.FontSizePt; e.Color = style.Color; e.LineSpacing = style.LineSpacing;
            e.Alignment = style.Alignment; e.VerticalAlignment = style.VerticalAlignment; e.PaddingLeftMm = style.PaddingLeftMm;
            e.PaddingRightMm = style.PaddingRightMm; e.PaddingTopMm = style.PaddingTopMm; e.PaddingBottomMm = style.PaddingBottomMm;
            e.ParagraphSpaceAfterMm = style.ParagraphSpaceAfterMm; changed++;
        }
        return changed;
    }
}
