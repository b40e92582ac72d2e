/*
 * Screenshot guides: checks a captured PNG's size and a whole guide, and writes a guide as a PDF
 * with one landscape A4 page per step (title, the screenshot with its labelled red marks, then the
 * caption), as a Word document, as a self-contained HTML page and as a table of its steps.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DesktopInterchange;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// Checks screenshot guides and renders them as a table, an HTML page, a Word package and a PDF.
/// ImageSize reads the PNG signature and IHDR tag itself, takes the pixel size from ImageWorkshop
/// and enforces the size limits. Validate runs ImageSize for every step and then checks each mark's
/// pixel rectangle against that size. Each renderer calls ImageSize again per step and uses the
/// pixel size to scale the image or the marks, so a step with a bad image throws there too. Pdf
/// itself checks only that there is at least one step.
/// </summary>
public static class ScreenshotGuides
{
    /// <summary>The PNG's pixel size; anything that is not a PNG of at most 8,000 × 8,000 and 16 million pixels is refused.</summary>
    public static (int Width, int Height) ImageSize(byte[] png)
    {
        // 33 bytes hold the 8-byte signature plus the IHDR chunk: 4 bytes of length, 4 of type, 13
        // of data and 4 of CRC. The type tag sits at offset 12.
        if (png is null || png.Length < 33 || png[0] != 0x89 || png[1] != (byte)'P' || png[2] != (byte)'N' || png[3] != (byte)'G'
            || System.Text.Encoding.ASCII.GetString(png, 12, 4) != "IHDR")
            throw new LayoutException("The screenshot is not a PNG image.");
        var (width, height) = ImageWorkshop.EncodedDimensions(png, true);
        // The long product avoids int overflow. 8,000 × 8,000 passes the side checks but fails the
        // 16 million pixel limit, while 4,000 × 4,000 is accepted at exactly that limit.
        if (width < 1 || height < 1 || width > 8000 || height > 8000 || (long)width * height > 16_000_000)
            throw new LayoutException("Screenshots must be at most 8,000 × 8,000 and 16 million pixels.");
        return (width, height);
    }

    /// <summary>
    /// Version 1, a title, at most 40 steps (at least one when requireSteps), unique step ids, a
    /// title and caption per step, PNG images and labelled marks that lie inside their image.
    /// </summary>
    public static void Validate(ScreenshotGuide guide, bool requireSteps)
    {
        // Because && binds tighter than ||, a guide with no steps is accepted when requireSteps is
        // false.
        if (guide is null || guide.Version != 1 || string.IsNullOrWhiteSpace(guide.Title) || guide.Steps is null || guide.Steps.Length > 40 || requireSteps && guide.Steps.Length == 0)
            throw new LayoutException("A screenshot guide needs version 1, a title and 1–40 steps.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var step in guide.Steps)
        {
            // Ids are compared ordinally, so "Step" and "step" are different ids.
            if (step is null || string.IsNullOrWhiteSpace(step.Id) || !ids.Add(step.Id) || step.Title is null || step.Caption is null || step.Marks is null)
                throw new LayoutException("Each screenshot step needs a unique id, a title, a caption and its marks.");
            var (width, height) = ImageSize(step.Png);
            // Marks are in image pixels, and a mark ending exactly on the right or bottom edge is
            // accepted.
            if (step.Marks.Any(m => m?.Label is null || !(m.X >= 0 && m.Y >= 0 && m.Width > 0 && m.Height > 0 && m.X + m.Width <= width && m.Y + m.Height <= height)))
                throw new LayoutException("Each mark needs a label and a rectangle inside its screenshot.");
        }
    }

    /// <summary>Uppercase SHA-256 of the guide's JSON, the same bytes that are stored as its project file.</summary>
    public static string Hash(ScreenshotGuide guide) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(guide)));

    /// <summary>One row per step: its number, title, caption, image size and mark labels.</summary>
    public static Table StepsTable(ScreenshotGuide guide) => new(["Step", "Title", "Caption", "Width", "Height", "Marks"],
        [.. guide.Steps.Select((step, i) =>
        {
            // Image sizes are recomputed here, and null marks are treated as none.
            var (width, height) = ImageSize(step.Png);
            return new[] { (i + 1).ToString(CultureInfo.InvariantCulture), step.Title, step.Caption, width.ToString(CultureInfo.InvariantCulture),
                height.ToString(CultureInfo.InvariantCulture), string.Join("; ", (step.Marks ?? []).Select(m => m.Label)) };
        })]);

    /// <summary>A UTF-8 page with every screenshot inline as a data URI and its marks as positioned boxes; it loads nothing else.</summary>
    public static byte[] Html(ScreenshotGuide guide)
    {
        // HtmlEncode covers both element text and attribute values, such as the alt text.
        static string E(string text) => System.Net.WebUtility.HtmlEncode(text);
        // Doubled braces in the interpolated string produce the literal CSS braces.
        var html = new StringBuilder($"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{E(guide.Title)}</title><style>body{{font-family:sans-serif;max-width:960px;margin:2em auto}}figure{{position:relative;display:inline-block;margin:0}}img{{display:block;max-width:100%}}.mark{{position:absolute;border:2px solid red}}.mark span{{position:absolute;bottom:100%;left:0;color:red;font-size:12px;white-space:nowrap}}</style></head><body><h1>{E(guide.Title)}</h1>\n");
        for (int i = 0; i < guide.Steps.Length; i++)
        {
            var step = guide.Steps[i]; var (width, height) = ImageSize(step.Png);
            html.Append($"<section><h2>{i + 1}. {E(step.Title)}</h2><figure><img alt=\"{E(step.Title)}\" src=\"data:image/png;base64,{Convert.ToBase64String(step.Png)}\">");
            // Marks are placed in percentages of the image, so they follow it when max-width
            // scales it. A mark at X 40 on a 640-pixel image gets left:6.25%. The invariant
            // culture keeps the decimal point as ".".
            foreach (var m in step.Marks ?? [])
                html.Append(CultureInfo.InvariantCulture, $"<div class=\"mark\" style=\"left:{100 * m.X / width:0.###}%;top:{100 * m.Y / height:0.###}%;width:{100 * m.Width / width:0.###}%;height:{100 * m.Height / height:0.###}%\"><span>{E(m.Label)}</span></div>");
            html.Append($"</figure><p>{E(step.Caption)}</p></section>\n");
        }
        return Encoding.UTF8.GetBytes(html.Append("</body></html>\n").ToString());
    }

    /// <summary>
    /// A minimal WordprocessingML package: the guide title, then per step its title, the screenshot
    /// embedded at 6 inches wide, the caption and the mark labels as text.
    /// </summary>
    public static byte[] Docx(ScreenshotGuide guide)
    {
        // Escape makes the text safe inside XML, and xml:space="preserve" keeps leading and
        // trailing spaces.
        static string Run(string text, string properties = "") => $"<w:p><w:r>{properties}<w:t xml:space=\"preserve\">{SecurityElement.Escape(text)}</w:t></w:r></w:p>";
        var body = new StringBuilder(Run(guide.Title, "<w:rPr><w:b/><w:sz w:val=\"36\"/></w:rPr>"));
        var relations = new StringBuilder();
        for (int n = 1; n <= guide.Steps.Length; n++)
        {
            var step = guide.Steps[n - 1]; var (width, height) = ImageSize(step.Png);
            // 5,486,400 EMU is 6 inches at 914,400 EMU per inch, and the height keeps the aspect
            // ratio. A 640 × 400 image gets cy 3,429,000. Using long avoids overflow for heights
            // up to 8,000.
            long cx = 5486400, cy = cx * height / width;
            // The id img{n} must match both the r:embed below and the media/image{n}.png entry
            // written at the end.
            relations.Append($"<Relationship Id=\"img{n}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/image{n}.png\"/>");
            body.Append(Run($"{n}. {step.Title}", "<w:rPr><w:b/><w:sz w:val=\"28\"/></w:rPr>"))
                .Append($"<w:p><w:r><w:drawing><wp:inline><wp:extent cx=\"{cx}\" cy=\"{cy}\"/><wp:docPr id=\"{n}\" name=\"Screenshot {n}\"/><a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic><pic:nvPicPr><pic:cNvPr id=\"{n}\" name=\"image{n}.png\"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=\"img{n}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill><pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>")
                .Append(Run(step.Caption));
            // In Word the marks appear only as a text line; they are not drawn on the image.
            if (step.Marks is { Length: > 0 }) body.Append(Run("Marked: " + string.Join("; ", step.Marks.Select(m => m.Label))));
        }
        using var output = new MemoryStream();
        // The archive must be disposed before output.ToArray, or the zip would be incomplete.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
        {
            void Add(string name, byte[] bytes) { using var entry = zip.CreateEntry(name).Open(); entry.Write(bytes); }
            void Text(string name, string xml) => Add(name, Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml));
            // The png default content type is what lets the embedded media parts open.
            Text("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
            Text("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            Text("word/_rels/document.xml.rels", $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">{relations}</Relationships>");
            Text("word/document.xml", $"<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><w:body>{body}</w:body></w:document>");
            for (int n = 1; n <= guide.Steps.Length; n++) Add($"word/media/image{n}.png", guide.Steps[n - 1].Png);
        }
        return output.ToArray();
    }

    public static byte[] Pdf(ScreenshotGuide guide, CancellationToken cancellationToken = default)
    {
        // Validate is not called here, so only the presence of steps is checked up front.
        if (guide?.Steps is not { Length: > 0 }) throw new LayoutException("Add at least one screenshot step.");
        DocumentTools.EnsureFont();
        using var document = new PdfDocument();
        document.Info.Title = guide.Title;
        var heading = new XFont("RenraVik Sans", 16); var text = new XFont("RenraVik Sans", 10);
        foreach (var step in guide.Steps)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (width, height) = ImageSize(step.Png);
            // Landscape A4 is about 841.9 × 595.3 points.
            var page = document.AddPage(); page.Width = XUnit.FromMillimeter(297); page.Height = XUnit.FromMillimeter(210);
            using var gfx = XGraphics.FromPdfPage(page);
            const double margin = 36;
            gfx.DrawString(step.Title, heading, XBrushes.Black, new XRect(margin, margin, page.Width.Point - 2 * margin, 24), XStringFormats.TopLeft);
            // The image box starts 32 points below the top margin and leaves 80 points unused
            // below it for the caption.
            var box = new XRect(margin, margin + 32, page.Width.Point - 2 * margin, page.Height.Point - 2 * margin - 80);
            // The image is scaled to fit the box whole and may be enlarged. A 640 × 400 image gets
            // min(769.9/640, 443.3/400) ≈ 1.108.
            var scale = Math.Min(box.Width / width, box.Height / height);
            var area = new XRect(box.X, box.Y, width * scale, height * scale);
            using (var stream = new MemoryStream(step.Png))
            using (var image = XImage.FromStream(stream))
                gfx.DrawImage(image, area);
            var pen = new XPen(XColors.Red, 2);
            foreach (var mark in step.Marks ?? [])
            {
                // Marks use the same scale as the image and are offset by the image's origin.
                var rectangle = new XRect(area.X + mark.X * scale, area.Y + mark.Y * scale, mark.Width * scale, mark.Height * scale);
                gfx.DrawRectangle(pen, rectangle);
                // The label is drawn at a point 3 points above the rectangle's top edge.
                if (mark.Label.Length > 0) gfx.DrawString(mark.Label, text, XBrushes.Red, new XPoint(rectangle.X, rectangle.Y - 3));
            }
            // The caption wraps in the space from 10 points below the image down to the bottom
            // margin.
            new PdfSharp.Drawing.Layout.XTextFormatter(gfx).DrawString(step.Caption, text, XBrushes.Black,
                new XRect(margin, area.Bottom + 10, page.Width.Point - 2 * margin, page.Height.Point - area.Bottom - margin - 10));
        }
        using var output = new MemoryStream();
        // Passing false leaves the memory stream open, so ToArray can still read it.
        document.Save(output, false);
        return output.ToArray();
    }
}
