/*
 * Prepares scanned pages for print. Adjust resamples BGRA pixels with rotation, contrast,
 * brightness and optional thresholding. Estimate proposes a straightening angle from projection
 * profiles of dark pixels. Inspect walks each chosen page's content streams to flag text, vector
 * art, images and annotations. ReplaceSelected uses those inspections as gates, then swaps each
 * chosen page's drawing for a full-page PNG and re-derives its page boxes. Adjust and Estimate
 * share the ValidatePixels limits, and ReplaceSelected always calls Inspect before opening the
 * document for modification; pixel inputs are never written, and PDFs are reopened from
 * SourceBytes and returned as a new PdfJob.
 */
using System.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static class ScanCleanup
{
    /// <summary>
    /// These are the only ranges Adjust relies on. IsFinite rejects NaN and infinities, and NaN
    /// would otherwise pass the Abs comparisons because any comparison with NaN is false.
    /// </summary>
    public static void Validate(ScanCleanupSettings settings)
    {
        if (!double.IsFinite(settings.ClockwiseDegrees) ||
            Math.Abs(settings.ClockwiseDegrees) > 10)
            throw new LayoutException(
                "Straightening is limited to −10° through +10°. Positive turns clockwise; use page rotation for quarter-turns.");
        if (!double.IsFinite(settings.Brightness) ||
            Math.Abs(settings.Brightness) > 100 ||
            !double.IsFinite(settings.Contrast) ||
            Math.Abs(settings.Contrast) > 100)
            throw new LayoutException("Brightness and contrast must be from −100 to +100.");
        // A threshold of 0 would turn every pixel white in Adjust's monochrome step, and 255 would
        // turn every pixel black except pure white, so both ends are excluded.
        if (settings.Threshold is < 1 or > 254)
            throw new LayoutException("Black/white threshold must be from 1 to 254.");
    }

    /// <summary>
    /// Caps each edge at 16,000 and the area at 32 million pixels, so the byte offset
    /// ((y*width)+x)*4 stays under about 128 million and within int range. The length check
    /// guarantees exactly four bytes per pixel.
    /// </summary>
    private static void ValidatePixels(ScanPixels pixels)
    {
        if (pixels.Width is < 1 or > 16_000 ||
            pixels.Height is < 1 or > 16_000 ||
            (long)pixels.Width * pixels.Height > 32_000_000L ||
            pixels.Bgra.Length != (long)pixels.Width * pixels.Height * 4L)
            throw new LayoutException(
                "Scan cleanup needs valid BGRA pixels within 16,000 pixels per edge and 32 million pixels per page. Reduce DPI.");
    }

    public static ScanPixels Adjust(
        ScanPixels input,
        ScanCleanupSettings settings,
        CancellationToken cancellation = default)
    {
        ValidatePixels(input);
        Validate(settings);
        int width = input.Width,
            height = input.Height;
        // Reads one channel composited over white, so transparent pixels and positions outside the
        // image both act as paper white (255). Example: channel value 0 with alpha 128 gives
        // (0*128 + 255*127)/255 = 127.
        double Pixel(int x, int y, int channel)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return 255;
            int i = ((y * width) + x) * 4;
            int alpha = input.Bgra[i + 3];
            return (input.Bgra[i + channel] * alpha + 255 * (255 - alpha)) / 255.0;
        }
        byte[] result = new byte[input.Bgra.Length];
        // The rotation pivots on the centre of the pixel grid, for example (999.5, 749.5) for a
        // 2000×1500 scan.
        double theta = settings.ClockwiseDegrees * Math.PI / 180;
        double c = Math.Cos(theta), s = Math.Sin(theta);
        double cx = (width - 1) / 2.0, cy = (height - 1) / 2.0;
        // Contrast from −100 to 100 becomes an amount from −255 to 255. The multiplier is 1 at 0,
        // 129.5 at +100 and 0 at −100, where every channel collapses to 128 plus brightness. The
        // denominator stays positive because the amount never exceeds 255.
        double amount = settings.Contrast * 2.55;
        double multiplier = 259 * (amount + 255) / (255 * (259 - amount));
        double brightness = settings.Brightness * 2.55;
        for (int y = 0; y < height; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
                // Maps each output pixel back to a source position, so every output pixel gets a
                // value and areas rotated in from outside the scan come out white.
                double sx = c * (x - cx) + s * (y - cy) + cx;
                double sy = -s * (x - cx) + c * (y - cy) + cy;
                int fx = (int)Math.Floor(sx), fy = (int)Math.Floor(sy);
                int o = ((y * width) + x) * 4;
                double tx = sx - fx, ty = sy - fy;
                // Blends the four neighbours bilinearly for each of the B, G and R channels,
                // applies contrast around mid-gray 128, adds the brightness offset, then rounds
                // and clamps the result to a byte.
                for (int i = 0; i < 3; i++)
                {
                    double a = (1 - tx) * Pixel(fx, fy, i) + tx * Pixel(fx + 1, fy, i);
                    double b = (1 - tx) * Pixel(fx, fy + 1, i) + tx * Pixel(fx + 1, fy + 1, i);
                    double v = multiplier * (((1 - ty) * a + ty * b) - 128) + 128 + brightness;
                    result[o + i] = (byte)Math.Clamp(Math.Round(v), 0, 255);
                }
                if (settings.Monochrome)
                {
                    // The luma weights follow BGRA order, so blue gets 0.0722 and red 0.2126. The
                    // gray is taken from the already adjusted bytes, so brightness and contrast
                    // move where the threshold falls.
                    double gray = 0.0722 * result[o] + 0.7152 * result[o + 1] + 0.2126 * result[o + 2];
                    byte v = gray < settings.Threshold ? (byte)0 : (byte)255;
                    result[o] = result[o + 1] = result[o + 2] = v;
                }
                // The output is always opaque because transparency was already flattened onto
                // white during sampling.
                result[o + 3] = 255;
            }
        }
        return new ScanPixels(width, height, result);
    }

    public static DeskewEstimate Estimate(ScanPixels input, CancellationToken cancellation = default)
    {
        ValidatePixels(input);
        // Subsamples so the longest analysed edge is at most 1200. For example, a 5000×3500 scan
        // gives step ceil(5000/1200) = 5 and a 1000×700 grid.
        int step = Math.Max(1, (int)Math.Ceiling(Math.Max(input.Width, input.Height) / 1200.0));
        int analyzedWidth = input.Width / step, analyzedHeight = input.Height / step;
        var points = new List<(double X, double Y)>();
        int total = 0;
        // Skips a 5% border on every side, so dark pixels at the scan edges are not counted.
        for (int y = analyzedHeight / 20; y < analyzedHeight * 19 / 20; y++)
            for (int x = analyzedWidth / 20; x < analyzedWidth * 19 / 20; x++)
            {
                int i = (y * step * input.Width + x * step) * 4;
                double alpha = input.Bgra[i + 3] / 255.0;
                double gray = alpha * (0.0722 * input.Bgra[i] + 0.7152 * input.Bgra[i + 1] + 0.2126 * input.Bgra[i + 2]) +
                              (1 - alpha) * 255;
                total++;
                // Points are stored relative to the centre of the analysed grid, so Score rotates
                // them about the middle of the page.
                if (gray < 150) points.Add((x - analyzedWidth / 2.0, y - analyzedHeight / 2.0));
            }
        double darkRatio = points.Count / (double)Math.Max(1, total);
        // Requires at least 200 dark samples covering between 0.2% and 35% of the sampled area;
        // otherwise no angle is suggested.
        if (points.Count < 200 || darkRatio < 0.002 || darkRatio > 0.35)
            return new DeskewEstimate(null, 0,
                "No reliable text-line estimate: this page is blank, too faint, too small or dominated by dark artwork. Set the angle manually after reviewing the preview.");
        // Keeps every k-th point to bound the cost of Score. The lambda still reads the original
        // list's Count, so 300,000 points give k = 3 and 100,000 are kept.
        if (points.Count > 140000)
            points = points.Where((_, i) => i % (int)Math.Ceiling(points.Count / 140000.0) == 0).ToList();
        (double Degrees, double Score, int Peaks) Score(double degrees)
        {
            cancellation.ThrowIfCancellationRequested();
            double radians = degrees * Math.PI / 180;
            double sine = Math.Sin(radians), cosine = Math.Cos(radians);
            // Projects each point onto the axis perpendicular to lines tilted by the candidate
            // angle, using one-pixel bins. The projection is at most (width+height)/2 in
            // magnitude, and the offset of size/2 = width+height+2 keeps every bin index inside
            // the array.
            int size = 2 * (analyzedWidth + analyzedHeight) + 4;
            int[] histogram = new int[size];
            foreach (var point in points)
            {
                int bin = (int)Math.Floor(sine * point.X + cosine * point.Y + size / 2.0);
                histogram[bin]++;
            }
            // When text lines line up with the bins, the profile alternates sharply between full
            // and empty rows, so the sum of squared differences between neighbouring bins peaks at
            // the right angle. The peak count tallies each rise above a quarter of the tallest
            // bin.
            double sumSquares = 0;
            int peaks = 0, max = histogram.Max();
            bool above = false;
            for (int i = 1; i < histogram.Length; i++)
            {
                double d = histogram[i] - histogram[i - 1];
                sumSquares += d * d;
                bool now = histogram[i] > max * .25;
                if (now && !above) peaks++;
                above = now;
            }
            return (degrees, sumSquares, peaks);
        }
        // The coarse sweep scores 81 angles from −10° to +10° in 0.25° steps.
        var coarse = Enumerable.Range(0, 81).Select(i => -10 + i * .25).Select(Score).ToArray();
        var best = coarse.MaxBy(t => t.Score);
        double median = coarse.Select(t => t.Score).Order().ElementAt(coarse.Length / 2);
        // Confidence compares the best score with the median score. A best score twice the median
        // gives 0.5, and a flat response gives a value near 0.
        double confidence = Math.Clamp(1 - median / Math.Max(1, best.Score), 0, 1);
        // Rejects results with fewer than four peaks, with confidence below 0.45, or with a best
        // angle on the outermost samples (±9.75° or ±10°).
        if (best.Peaks < 4 || confidence < .45 || Math.Abs(best.Degrees) >= 9.75)
            return new DeskewEstimate(null, Math.Round(confidence, 3),
                "No reliable text-line angle within ±10°. Photos, borders, columns or too few lines may be ambiguous; choose a manual correction. No angle has been applied.");
        // Refines within ±0.25° of the coarse best in 0.05° steps and rounds to two decimals. The
        // confidence stays at the coarse value.
        var angle = Math.Round(Enumerable.Range(-5, 11).Select(i => best.Degrees + i * .05).Select(Score).MaxBy(t => t.Score).Degrees, 2);
        return new DeskewEstimate(angle, Math.Round(confidence, 3),
            $"Suggested correction {angle:+0.00;-0.00;0.00}° clockwise from text-line alignment. Evidence score {confidence:P0} is a heuristic, not OCR accuracy. Review the before/after page and margins before applying.");
    }

    public static ScanPageInspection[] Inspect(PdfJob source, IReadOnlyList<int> pages)
    {
        // Rejects empty, oversized, duplicate or out-of-range selections before parsing, so every
        // index used below is valid against source.Pages.
        if (pages.Count is < 1 or > 50 || pages.Distinct().Count() != pages.Count ||
            pages.Any(p => p < 0 || p >= source.Pages.Count))
            throw new LayoutException("Select 1–50 different pages for scan cleanup.");
        using var stream = new MemoryStream(source.SourceBytes());
        using PdfDocument pdfDocument = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
        return pages.Select(index =>
        {
            PdfPage page = pdfDocument.Pages[index];
            bool text = false, vector = false, images = false;
            // Any parse failure lands in the catch and marks the page as vector, so unreadable
            // content is never reported as image-only.
            try
            {
                // Scans one content stream recursively. Text-showing operators set text and image
                // XObjects set images. Form XObjects are walked with their own resources, or with
                // the caller's when they have none. Painting, shading, inline images and Do
                // targets that cannot be resolved set vector.
                static void Walk(
                    CSequence content,
                    PdfDictionary? resources,
                    int depth,
                    ref bool vector,
                    ref bool text,
                    ref bool images)
                {
                    // Nesting deeper than 20 forms stops the walk and counts as vector artwork,
                    // which also ends forms that refer to themselves.
                    if (depth > 20)
                    {
                        vector = true;
                        return;
                    }
                    foreach (COperator op in content.OfType<COperator>())
                    {
                        if (op.Name is "BT" or "Tj" or "TJ" or "'" or "\"") text = true;
                        else if (op.Name == "Do")
                        {
                            PdfDictionary? xObject = op.Operands.Count == 1 &&
                                                     op.Operands[0] is CName name
                                ? resources?.Elements.GetDictionary("/XObject")
                                    ?.Elements.GetDictionary(name.Name)
                                : null;
                            if (xObject?.Elements.GetName("/Subtype") == "/Image") images = true;
                            else if (xObject?.Elements.GetName("/Subtype") == "/Form")
                                Walk(ContentReader.ReadContent(xObject.Stream.UnfilteredValue),
                                    xObject.Elements.GetDictionary("/Resources") ?? resources,
                                    depth + 1,
                                    ref vector,
                                    ref text,
                                    ref images);
                            else vector = true;
                        }
                        else if (op.Name is "f" or "F" or "S" or "s" or "f*" or "B" or "B*" or "b" or "b*" or
                                 "sh" or "BI" or "ID")
                            vector = true;
                    }
                }
                Walk(ContentReader.ReadContent(page), page.Elements.GetDictionary("/Resources"), 0,
                    ref vector, ref text, ref images);
            }
            catch { vector = true; }
            // Any non-empty /Annots array counts, whatever the type of annotation.
            bool annotations =
                page.Elements.GetArray("/Annots")?.Elements.Count > 0;
            // Messages are chosen in priority order: annotations first, then text or vector
            // content, then images, then nothing painted.
            string explanation = annotations
                ? "This page has annotations/form controls. Cleanup is held because their interactive positions cannot be safely updated."
                : text || vector
                    ? "Selected page contains " + (text ? "text (possibly a searchable OCR layer)" : "vector/unknown artwork") +
                      (text && vector ? " and vector/unknown artwork" : "") +
                      ". Flattening removes selectable/searchable text and vector/spot detail on this page; rerun OCR after cleanup if needed."
                    : images
                        ? "Image-only content detected. This selected page will be rebuilt as one RGB scan at the chosen DPI."
                        : "No painted image was detected. Review the page; rasterization still requires explicit consent.";
            return new ScanPageInspection(index, images, text, vector, annotations, explanation);
        }).ToArray();
    }

    public static PdfJob ReplaceSelected(
        PdfJob source,
        IReadOnlyDictionary<int, ProofPage> replacements,
        bool allowFlattenTextAndVectors,
        bool preservePageSize = true)
    {
        // The inspection also checks the selection, so replacements must follow the same rule of 1
        // to 50 distinct, valid pages.
        ScanPageInspection[] inspections = Inspect(source, replacements.Keys.ToArray());
        if (inspections.Any(p => p.HasAnnotations))
            throw new LayoutException(
                "A selected page contains annotations/form controls. Scan cleanup cannot update them reliably; remove or flatten those interactions in a suitable PDF editor first.");
        if (!allowFlattenTextAndVectors && inspections.Any(p => p.NeedsFlattenConsent))
            throw new LayoutException(
                "Selected pages contain text/OCR or vector artwork. Explicitly allow flattening after reviewing the loss explanation, or select image-only scan pages.");
        // Sums the PNG sizes as long values so the total cannot overflow. The limit is 240 MiB of
        // encoded image data.
        if (replacements.Values.Sum(p => p.Png.LongLength) > 240L * 1024 * 1024)
            throw new LayoutException(
                "Cleanup image data exceeds 240 MB. Reduce DPI or choose fewer pages.");
        using var input = new MemoryStream(source.SourceBytes());
        using PdfDocument document = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
        // Tagged documents are refused before any page is touched.
        if (document.Internals.Catalog.Elements.ContainsKey("/StructTreeRoot"))
            throw new LayoutException(
                "This PDF has tagged reading structure. Cleanup cannot update accessibility tags reliably. Use an untagged scan copy, then recreate its accessibility structure after cleanup.");
        // The catalog's metadata bytes are read before any edit and passed to the save step.
        byte[]? catalogMetadata = document.Internals.Catalog.Elements
            .GetDictionary("/Metadata")?.Stream?.UnfilteredValue;
        document.Internals.Catalog.Elements.Remove("/RenraVikLayout");
        document.Internals.Catalog.Elements.Remove("/RenraVikOcr");
        foreach (var (index, replacement) in replacements)
        {
            SourcePage sourcePage = source.Pages[index];
            var bounds = sourcePage.Size(BoxKind.Media, 0);
            // Each edge of the replacement must be finite and between 10 and 2000 mm. With
            // preservePageSize, the size must also match the rotation-0 MediaBox size within
            // 0.001.
            if (!double.IsFinite(replacement.WidthMm) ||
                !double.IsFinite(replacement.HeightMm) ||
                replacement.WidthMm < 10 || replacement.HeightMm < 10 ||
                replacement.WidthMm > 2000 || replacement.HeightMm > 2000 ||
                (preservePageSize && (Math.Abs(replacement.WidthMm - bounds.Width) > .001 ||
                 Math.Abs(replacement.HeightMm - bounds.Height) > .001)))
                throw new LayoutException("Cleanup must preserve the full displayed MediaBox size.");
            if (!preservePageSize)
                bounds = (replacement.WidthMm, replacement.HeightMm);
            // A temporary page is added only so XGraphics can draw the PNG across it. Its content
            // and resources then move onto the existing page dictionary, which keeps its place in
            // the page tree and its other entries.
            PdfPage existing = document.Pages[index];
            PdfPage candidate = document.AddPage();
            candidate.Width = XUnit.FromMillimeter(bounds.Width);
            candidate.Height = XUnit.FromMillimeter(bounds.Height);

            using (var imageStream = new MemoryStream(replacement.Png))
            using (XImage image = XImage.FromStream(imageStream))
            using (XGraphics graphics = XGraphics.FromPdfPage(candidate))
                graphics.DrawImage(image, 0, 0, candidate.Width.Point, candidate.Height.Point);

            existing.Elements["/Contents"] = candidate.Elements["/Contents"];
            existing.Elements["/Resources"] = candidate.Elements["/Resources"];
            // Group and Thumb belong to the old content, so they are dropped along with it.
            existing.Elements.Remove("/Group");
            existing.Elements.Remove("/Thumb");
            // The placement carries the source rotation and the new bounds, and every box below is
            // mapped through the same transform.
            var transform = Imposer.Transform(
                sourcePage,
                new Placement(0, sourcePage.Index, 0, 0, bounds.Width, bounds.Height,
                    1, sourcePage.Rotation, 0, 0, bounds.Width, bounds.Height),
                new LayoutSettings { SheetHeight = bounds.Height, Box = BoxKind.Media });
            foreach (var (name, box) in new (string Name, PdfBox? Limits)[]
                         {
                             ("/MediaBox", sourcePage.MediaBox), ("/CropBox", sourcePage.CropBox),
                             ("/TrimBox", sourcePage.TrimBox), ("/BleedBox", sourcePage.BleedBox),
                             ("/ArtBox", sourcePage.ArtBox)
                         })
            {
                if (box is null) { existing.Elements.Remove(name); continue; }
                // The minimum and maximum over all four corners give an upright rectangle even
                // when the transform swaps or flips the axes.
                var corners = new[]
                {
                    transform.Apply(box.X, box.Y), transform.Apply(box.Right, box.Y),
                    transform.Apply(box.X, box.Top), transform.Apply(box.Right, box.Top)
                };
                existing.Elements[name] = new PdfRectangle(
                    new XPoint(corners.Min(p => p.X), corners.Min(p => p.Y)),
                    new XPoint(corners.Max(p => p.X), corners.Max(p => p.Y)));
            }
            // Without size preservation, all five boxes become the full new page and overwrite the
            // mapped boxes.
            if (!preservePageSize)
                foreach (string name in new[] { "/MediaBox", "/CropBox", "/TrimBox", "/BleedBox", "/ArtBox" })
                    existing.Elements[name] = new PdfRectangle(
                        new XPoint(0, 0),
                        new XPoint(
                            XUnit.FromMillimeter(bounds.Width).Point,
                            XUnit.FromMillimeter(bounds.Height).Point));
            // Rotate resets to 0 after the boxes were mapped with the source rotation. UserUnit is
            // removed so the size drawn in points is read at scale 1.
            existing.Rotate = 0;
            existing.Elements.Remove("/UserUnit");
            // Removing the temporary page leaves the page count as it was.
            document.Pages.Remove(candidate);
        }
        // The saved bytes are loaded as a new job that keeps the original source path.
        return PdfJob.FromBytes(PdfSaveCompatibility.Save(document, catalogMetadata), source.SourcePath);
    }
}
