/*
 * Builds fictional training PDFs at exact trimmed sizes and writes them out as a sample library.
 * All holds the catalogue of shapes in millimetres. Create draws one sample page by page with
 * PdfSharp, choosing a layout by product and sometimes by Id, then saves to memory and wraps the
 * bytes as a PdfJob. WriteLibrary calls Create for every catalogue entry and adds a plain-text
 * readme built from each sample's ToString and Notes.
 */
using System;
using System.Linq;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RenraVik.Pdf;

/// <summary>A clear fictional sample shape and example target size for training only.</summary>
public record ProductionSample(
    string Id,
    string Name,
    RenraVik.Core.GangProduct Product,
    double Width,
    double Height,
    bool Back = false,
    string Notes = "")
{
    /// <summary>
    /// Width and Height are millimetres; the 0.## format drops trailing zeros, so 85 by 55 prints
    /// as "85 × 55 mm" and 74.5 would print as "74.5".
    /// </summary>
    public override string ToString() => $"{Name} · {Width:0.##} × {Height:0.##} mm";
}

/// <summary>Generate fictional common shapes and mutiple fresh real PDFs; no customer data or bleed is claimed.</summary>
public static class ProductionSamples
{
    /// <summary>
    /// Ids become file names and are also matched literally in Create ("ncr-a7" and "ticket"), so
    /// renaming one changes the drawn artwork. The tent card is 198 mm tall, so folding at 99 mm
    /// gives two 210 × 99 mm faces.
    /// </summary>
    public static readonly ProductionSample[] All =
    [
        // Common A7–A4 restaurant / invoice stationery.
        new("ncr-a7", "A7 restaurant order pad", RenraVik.Core.GangProduct.Ncr, 74, 105),
        new("ncr-a6", "A6 receipt / delivery pad", RenraVik.Core.GangProduct.Ncr, 105, 148),
        new("ncr-a5", "A5 invoice / order pad", RenraVik.Core.GangProduct.Ncr, 148, 210),
        new("ncr-a4", "A4 invoice / order pad", RenraVik.Core.GangProduct.Ncr, 210, 297),
        new("card-85-55", "Business card", RenraVik.Core.GangProduct.Card, 85, 55, true),
        new("card-90-50", "Business card · alternative size", RenraVik.Core.GangProduct.Card, 90, 50, true),
        new("card-89-51", "Business card · alternative size", RenraVik.Core.GangProduct.Card, 89, 51, true),
        new("tent-dl", "DL tent card · flat", RenraVik.Core.GangProduct.TentCard, 210, 198,
            Notes: "Fold at 99 mm to form two 210 × 99 mm faces; fold line is printed in this teaching sample. Grain and folding must be checked."),
        new("postcard-a6", "A6 postcard", RenraVik.Core.GangProduct.Postcard, 148, 105, true),
        new("postcard-a5", "A5 postcard", RenraVik.Core.GangProduct.Postcard, 210, 148, true),
        new("bookmark", "Bookmark", RenraVik.Core.GangProduct.Bookmark, 50, 180, true),
        new("ticket", "Raffle / admission ticket", RenraVik.Core.GangProduct.Ticket, 148, 50,
            Notes: "Perforation guide at 35 mm is printed in the sample; actual perforating remains a finishing operation."),
        new("leaflet-a6", "A6 leaflet", RenraVik.Core.GangProduct.Leaflet, 105, 148, true),
        new("leaflet-a5", "A5 leaflet", RenraVik.Core.GangProduct.Leaflet, 148, 210, true),
        new("compliments-dl", "DL compliments slip", RenraVik.Core.GangProduct.Leaflet, 210, 99),
        new("voucher", "Gift voucher", RenraVik.Core.GangProduct.Ticket, 180, 80),
        new("label", "Rectangular label / tag", RenraVik.Core.GangProduct.Label, 60, 40,
            Notes: "Sheet nesting only; die-cut stock pitch and cutters are not controlled.")
    ];

    /// <summary>Create a tiny fictional PDF of the exact trimmed page size.</summary>
    public static PdfJob Create(ProductionSample sample)
    {
        // The font must be prepared before any XFont is built in the drawing helper below.
        DocumentTools.EnsureFont();
        using var doc = new PdfDocument();
        doc.Info.Title = sample.Name + " · RenraVik training sample";
        // Back samples get two pages, with copy 0 as the front and copy 1 as the back; all others
        // get a single page.
        for (int copy = 0; copy < (sample.Back ? 2 : 1); copy++)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromMillimeter(sample.Width);
            page.Height = XUnit.FromMillimeter(sample.Height);
            using var g = XGraphics.FromPdfPage(page);
            double w = page.Width.Point, h = page.Height.Point;
            var black = new XSolidBrush(XColor.FromCmyk(0, 0, 0, 1));
            var accent = new XSolidBrush(XColor.FromCmyk(0.8, 0.5, 0.2, 0.35));
            var line = new XPen(XColor.FromCmyk(0, 0, 0, 0.3), 0.4);
            // The helpers take millimetres and convert them with Units.Pt; TopLeft alignment makes
            // y the top of the text box, measured down from the top edge.
            void Text(string text, double x, double y, double size = 9, XBrush? brush = null)
                => g.DrawString(text, new XFont("RenraVik Sans", size), brush ?? black,
                    new XPoint(RenraVik.Core.Units.Pt(x), RenraVik.Core.Units.Pt(y)), XStringFormats.TopLeft);
            void Line(double x, double y, double x2, double y2)
                => g.DrawLine(line, RenraVik.Core.Units.Pt(x), RenraVik.Core.Units.Pt(y),
                    RenraVik.Core.Units.Pt(x2), RenraVik.Core.Units.Pt(y2));
            // Each product branch ends with continue, so only one layout is drawn per page;
            // products without a branch, and postcard fronts, fall through to the generic layout
            // at the end.
            if (sample.Product == RenraVik.Core.GangProduct.Ncr)
            {
                // Title size is capped at 15 pt: A7 gives 74 / 6 ≈ 12.3 pt, while A5 and larger
                // hit the cap.
                Text(sample.Id == "ncr-a7" ? "TABLE / ORDER" : "ORDER / INVOICE", 8, 5, Math.Min(15, sample.Width / 6), accent);
                Text("Date: __________", 8, 34, 8);
                Text("Name / table: __________________", 8, 40, 7);
                // Rules start at 56 mm and repeat every 9 mm while above the bottom; on A7, 105 −
                // 17 = 88 mm gives rules at 56, 65, 74 and 83 mm, with the total line at 90 mm.
                double tableBottom = sample.Height - 17;
                Line(8, 48, sample.Width - 8, 48);
                Text("QTY", 9, 49, 7);
                Text("DESCRIPTION", 23, 49, 7);
                for (double y = 56; y < tableBottom; y += 9) Line(8, y, sample.Width - 8, y);
                Line(21, 48, 21, tableBottom);
                Text("TOTAL: __________________", 8, tableBottom + 2, 8);
                Text("RenraVik sample • no live order", 8, sample.Height - 7, 5.5);
                continue;
            }
            if (sample.Product == RenraVik.Core.GangProduct.TentCard)
            {
                // Moving the origin to the right edge at mid-height (in points) and turning 180°
                // maps each point (x, y) to (w − x, h/2 − y). The top face is therefore drawn
                // upside down in the upper half and reads upright once folded; Restore ends the
                // rotation before the lower face is drawn.
                g.Save(); g.TranslateTransform(w, h / 2); g.RotateTransform(180);
                Text("RESERVED", 18, 28, 32, accent);
                Text("Northline Dining · table display", 18, 49, 12);
                g.Restore();
                Text("RESERVED", 18, sample.Height / 2 + 28, 32, accent);
                Text("Northline Dining · table display", 18, sample.Height / 2 + 49, 12);
                Line(8, sample.Height / 2, sample.Width - 8, sample.Height / 2);
                Text("Printed fold guide · training sample", 8, sample.Height - 8, 6);
                continue;
            }
            if (sample.Product == RenraVik.Core.GangProduct.Bookmark)
            {
                Text(copy == 0 ? "ONE MORE" : "YOUR NEXT", 5, 12, 11, accent);
                Text(copy == 0 ? "CHAPTER" : "ADVENTURE", 5, 20, 11, accent);
                // Six bars each step 2 mm right, 13 mm down and 4 mm narrower, with rising cyan;
                // the last sits 15 mm across and 113 mm down and is 20 mm wide.
                for (int i = 0; i < 6; i++)
                    g.DrawRectangle(new XSolidBrush(XColor.FromCmyk(0.15 + i * 0.08, .1, .05, .05)), RenraVik.Core.Units.Pt(5 + i * 2), RenraVik.Core.Units.Pt(48 + i * 13), RenraVik.Core.Units.Pt(40 - i * 4), RenraVik.Core.Units.Pt(5));
                Text("Northline Books", 5, 148, 8); Text("Sample bookmark", 5, 156, 7); Text("www.example.com", 5, 164, 6);
                continue;
            }
            if (sample.Product == RenraVik.Core.GangProduct.Ticket)
            {
                // The admission ticket's text starts at 41 mm, just right of the stub line at 35
                // mm; the voucher has no stub and starts at 8 mm.
                double x = sample.Id == "ticket" ? 41 : 8;
                if (sample.Id == "ticket")
                {
                    Line(35, 4, 35, sample.Height - 4);
                    Text("STUB", 5, 5, 9); Text("Keep this", 5, 34, 7);
                }
                Text(sample.Id == "ticket" ? "ADMIT ONE" : "GIFT VOUCHER", x, 5, 14, accent);
                Text("NORTHLINE · SAMPLE EVENT", x, 28, 8); Text("Sample only · no monetary value", x, 37, 6);
                continue;
            }
            if (sample.Product == RenraVik.Core.GangProduct.Card)
            {
                Text(copy == 0 ? "NORTHLINE" : "LET'S TALK", 7, 7, 13, accent);
                Text(copy == 0 ? "Alex Morgan" : "Design • Print • Ideas", 7, 21, 10);
                Text(copy == 0 ? "Studio manager" : "www.example.com", 7, 29, 8);
                Text(copy == 0 ? "alex@example.com" : "Fictional training artwork", 7, sample.Height - 12, 7);
                continue;
            }
            // Only the postcard back has its own layout; the front falls through to the generic
            // one.
            if (sample.Product == RenraVik.Core.GangProduct.Postcard && copy == 1)
            {
                // On an A6 postcard the divider sits at 0.53 × 148 ≈ 78.4 mm, and the four address
                // rules run from 88.8 mm to 138 mm at 45, 54, 63 and 72 mm down.
                Line(sample.Width * .53, 10, sample.Width * .53, sample.Height - 10);
                for (int i = 0; i < 4; i++) Line(sample.Width * .6, 45 + i * 9, sample.Width - 10, 45 + i * 9);
                Text("A note from Northline", 8, 12, 10, accent);
                g.DrawRectangle(line, RenraVik.Core.Units.Pt(sample.Width - 27), RenraVik.Core.Units.Pt(8), RenraVik.Core.Units.Pt(17), RenraVik.Core.Units.Pt(22));
                Text("STAMP", sample.Width - 25, 16, 6);
                continue;
            }
            // Title size is width / 4 capped at 20 pt: the 60 mm label gets 15 pt, and the 105 mm
            // A6 leaflet gets the full 20 pt.
            Text("NORTHLINE", 6, 5, Math.Min(20, sample.Width / 4), accent);
            Text(sample.Product == RenraVik.Core.GangProduct.Label ? "Made with care" : (copy == 0 ? "Ideas worth sharing" : "Discover something new"), 6,
                sample.Product == RenraVik.Core.GangProduct.Label ? 17 : 25, Math.Min(12, sample.Width / 6));
            Text("www.example.com", 6, sample.Height - 14, 7);
            Text("Fictional RenraVik sample", 6, sample.Height - 7, 5.5);
            // Bars are added only on pages taller than 110 mm, so the A6 and A5 leaflets get them
            // while the label and the 99 mm compliments slip do not; each of the five bars is 4 mm
            // narrower than the last.
            if (sample.Height > 110)
                for (int i = 0; i < 5; i++)
                    g.DrawRectangle(new XSolidBrush(XColor.FromCmyk(.2 + i * .1, .12, .05, .02)), RenraVik.Core.Units.Pt(6), RenraVik.Core.Units.Pt(55 + i * 10), RenraVik.Core.Units.Pt(sample.Width - 12 - i * 4), RenraVik.Core.Units.Pt(5));
        }
        using var ms = new MemoryStream();
        // Passing false keeps the stream open, so ToArray can still read the saved bytes.
        doc.Save(ms, false);
        return PdfJob.FromBytes(ms.ToArray(), sample.Id + ".pdf");
    }

    /// <summary>Write every sample as a normal PDF suitable for the Easy Impose picker and multi-add list.</summary>
    public static void WriteLibrary(string folder)
    {
        // Existing folders are reused and same-named files are overwritten, so rerunning refreshes
        // the library.
        Directory.CreateDirectory(folder);
        foreach (var s in All)
            File.WriteAllBytes(Path.Combine(folder, s.Id + ".pdf"), Create(s).SourceBytes());
        // Each readme line is the sample's ToString text, a full stop and its Notes, so samples
        // without notes end in ". ".
        File.WriteAllText(Path.Combine(folder, "READ-ME.txt"),
            "RenraVik production samples. Fictional teaching artwork, actual-size pages, no bleed. Sizes are common examples and are editable by preparing your own artwork.\n\n" +
            string.Join('\n', All.Select(x => x + ". " + x.Notes)) +
            "\n\nUse Easy Imposition → NCR / cards / gang on a sheet. Add samples or your own PDFs, choose quantities and positions, then compare sheets at 100%. Different stocks or NCR cycles need separate runs. Printed fold/perforation guides in teaching samples are artwork, not machine commands.");
    }
}
