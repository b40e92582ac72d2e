/*
 * Builds a customer quotation PDF from a QuotationResult. Create verifies the figures through
 * QuotationMath.Verify and then renders under a shared lock. Render first rejects text that the
 * bundled font or the renderer cannot show. It then lays out the body from top to bottom with
 * local helpers that share the current graphics g and the vertical cursor y, starting a new page
 * when space runs out. A second pass adds footers once the page count is known.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Creates an indicative, customer-facing quotation PDF from a calculated quotation.</summary>
public static class QuotationDocument
{
    /// <summary>
    /// Shared by every Create call, so only one Render runs at a time in the process.
    /// </summary>
    private static readonly object Gate = new();

    public static byte[] Create(QuotationResult result)
    {
        // Rendering uses the value returned by Verify, not the argument as it was passed in.
        result = QuotationMath.Verify(result);
        lock (Gate) return Render(result);
    }

    private static byte[] Render(QuotationResult quote)
    {
        var details = quote.Request.Details;
        var terms = quote.Request.Terms;
        var fontData = new TrueTypeFont(Path.Combine(AppContext.BaseDirectory, "Fonts", "NotoSans-Regular.ttf"));
        // Fields are joined with a newline, which Absent skips, so the separator is never reported
        // as a missing glyph.
        string mark = "\n";
        string[] sample = [details.Reference, details.Customer, details.Title, details.Specification,
            details.Notes, details.Issuer, details.CustomerAddress, details.IssuerAddress,
            details.Contact, quote.Currency];
        // Reports at most five distinct missing code points, each written as U+ followed by at
        // least four hex digits.
        var absent = string.Join(mark, sample).EnumerateRunes().Where(Absent)
            .Select(r => $"U+{r.Value:X4}").Distinct().Take(5).ToArray();
        if (absent.Length > 0) throw new QuotationException("quotation-glyph",
            "The bundled quotation font does not contain " + string.Join(", ", absent) +
            ". Replace those characters or use a separately typeset quotation; text will not be silently substituted.");
        // Any code point from 0x0590 through 0x0DFF stops rendering, even when the font has a
        // glyph for it.
        if (string.Join(mark, sample).EnumerateRunes().Any(r => r.Value is >= 0x0590 and <= 0x0DFF))
            throw new QuotationException("quotation-script",
                "This text requires shaping or bidirectional support unavailable in the quotation renderer. Use a separately typeset customer document; no inaccurate quotation PDF was created.");
        DocumentTools.EnsureFont();
        using var pdf = new PdfDocument();
        pdf.Info.Title = $"Quotation {details.Reference}";
        pdf.Info.Subject = details.Title;
        pdf.Info.Creator = "RenraVik customer quotation";
        var regular = new XFont("RenraVik Sans", 10);
        var small = new XFont("RenraVik Sans", 8);
        var heading = new XFont("RenraVik Sans", 12);
        var large = new XFont("RenraVik Sans", 25);
        var ink = new XSolidBrush(XColor.FromArgb(22, 48, 65));
        var muted = new XSolidBrush(XColor.FromArgb(87, 108, 119));
        var pale = new XSolidBrush(XColor.FromArgb(235, 244, 242));
        // y is the top of the next line in points and g is the graphics for the current page;
        // NewPage replaces both.
        double y = 0; XGraphics? g = null;
        try
        {
            NewPage();
            DrawText("Reference: " + details.Reference, heading, ink);
            DrawText($"Issued: {details.IssueDate}    Valid through: {quote.ValidUntil}", small, muted);
            if (!string.IsNullOrWhiteSpace(details.Issuer)) { Section("FROM"); DrawText(details.Issuer); if (details.IssuerAddress.Length > 0) DrawText(details.IssuerAddress); if (details.Contact.Length > 0) DrawText(details.Contact, small, muted); }
            else if (details.IssuerAddress.Length > 0 || details.Contact.Length > 0) { Section("CONTACT"); if (details.IssuerAddress.Length > 0) DrawText(details.IssuerAddress); if (details.Contact.Length > 0) DrawText(details.Contact, small, muted); }
            Section("PREPARED FOR"); DrawText(details.Customer); if (details.CustomerAddress.Length > 0) DrawText(details.CustomerAddress);
            Section("YOUR JOB"); DrawText(details.Title, heading); DrawText($"Quantity: {quote.Quantity.ToString("N0", CultureInfo.InvariantCulture)} finished items");
            if (details.Specification.Length > 0) DrawText(details.Specification);
            // Reserves 300 points before the price heading, so the price block starts on a page
            // with at least that much room left.
            Need(300); Section("PRICE"); DrawRow("Goods", quote.GoodsBeforeDiscount);
            if (terms.DiscountPercent != 0)
                DrawRow($"Discount ({terms.DiscountPercent.ToString("0.############################", CultureInfo.InvariantCulture)}%)", -quote.Discount);
            DrawRow("Goods after discount", quote.GoodsAfterDiscount); DrawRow("Delivery", quote.DeliveryCharge);
            DrawRow("Subtotal", quote.Subtotal); DrawRow($"Tax ({terms.TaxPercent.ToString("0.############################", CultureInfo.InvariantCulture)}%)", quote.Tax); DrawRow("TOTAL", quote.Total, true);
            DrawText($"Indicative total per item: {Money(quote.PerItem)}. Rounded unit prices may not multiply to the order total; the total above governs.", small, muted);
            if (details.Notes.Length > 0) { Section("NOTES"); DrawText(details.Notes); }
            Need(65); Section("BEFORE PRODUCTION");
            DrawText("Please confirm the specification and quotation reference before work begins. Changes to artwork, quantity, paper or finishing may require a revised quotation. This document is an estimate, not an invoice, receipt or evidence of payment.", small, muted);
            // Body drawing ends here; setting g to null keeps the finally block from disposing it
            // a second time.
            g.Dispose(); g = null;
            // Footers are drawn after layout because the N in "Page i of N" is only known once
            // every page exists.
            for (int i = 0; i < pdf.PageCount; i++) using (var page = XGraphics.FromPdfPage(pdf.Pages[i]))
            {
                page.DrawLine(new XPen(XColor.FromArgb(210, 220, 224), .5), 44, 789, 551, 789);
                page.DrawString("Quotation / estimate", small, muted, new XRect(44, 800, 507, 15), XStringFormats.TopLeft);
                page.DrawString($"Page {i + 1} of {pdf.PageCount}", small, muted, new XRect(44, 800, 507, 15), XStringFormats.TopRight);
            }
            using var m = new MemoryStream(); pdf.Save(m, false); return m.ToArray();
        }
        finally { g?.Dispose(); }

        // Tab, line feed and carriage return need no glyph because DrawText converts or removes
        // them.
        bool Absent(Rune r) => r.Value is not (9 or 10 or 13) && fontData.Glyph(r.Value) == 0;
        // Prints two decimals with invariant grouping, so 1234.5 with currency EUR becomes
        // "1,234.50 EUR".
        string Money(decimal amount) => amount.ToString("N2", CultureInfo.InvariantCulture) + " " + quote.Currency;
        void NewPage()
        {
            g?.Dispose();
            var page = pdf.AddPage(); page.Width = XUnit.FromMillimeter(210); page.Height = XUnit.FromMillimeter(297);
            g = XGraphics.FromPdfPage(page);
            g.DrawString("QUOTATION", large, ink, new XRect(44, 35, 507, 35), XStringFormats.TopLeft);
            g.DrawString("Estimate for the described work", small, muted, new XRect(44, 75, 507, 14), XStringFormats.TopLeft);
            g.DrawLine(new XPen(XColor.FromArgb(179, 202, 198), 1.0), 44, 98, 551, 98);
            y = 116;
        }
        // Starts a new page when the block would pass 765 points; for example, y 750 plus 26 gives
        // 776, so the row moves to the next page.
        void Need(double height) { if (y + height > 765) NewPage(); }
        void DrawLine(string text, XFont font, XBrush brush, double height = 16)
        {
            Need(height);
            g.DrawString(text, font, brush, new XRect(44, y, 507, height), XStringFormats.TopLeft);
            y += height;
        }
        void DrawText(string text, XFont? font = null, XBrush? brush = null)
        {
            font ??= regular; brush ??= ink;
            foreach (var paragraph in text.Replace("\r", "").Replace('\t', ' ').Split('\n'))
            {
                // An empty line between newlines adds a 9-point gap instead of drawing text.
                if (paragraph.Length == 0) { Need(9); y += 9; continue; }
                string line = "";
                foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    // A single word wider than the 507-point text column cannot be wrapped, so it
                    // throws rather than being clipped; this also means the flush below never
                    // draws an empty line.
                    if (g.MeasureString(word, font).Width > 507)
                        throw new QuotationException("quotation-word",
                            "A quotation word or unbroken reference is too wide for the page. Add spaces or line breaks; the customer PDF was not silently clipped.");
                    var candidate = line.Length == 0 ? word : $"{line} {word}";
                    // Greedy wrapping: when adding the word overflows the column, the line so far
                    // is drawn and the word starts the next line.
                    if (g.MeasureString(candidate, font).Width > 507) { DrawLine(line, font, brush); line = word; }
                    else line = candidate;
                }
                if (line.Length > 0) DrawLine(line, font, brush);
            }
            y += 5;
        }
        void Section(string label)
        {
            // Reserves 42 points, more than the 29 the heading itself uses, so a heading is less
            // likely to end a page on its own.
            Need(42); y += 7; DrawLine(label, heading, ink, 22);
        }
        void DrawRow(string label, decimal amount, bool total = false)
        {
            // The total row reserves more height and gets a pale band that starts 5 points above
            // its text.
            Need(total ? 43 : 26); if (total) { y += 5; g.DrawRectangle(pale, 36, y - 5, 523, 34); }
            var value = Money(amount); var font = total ? heading : regular;
            var labelWidth = g.MeasureString(label, font).Width;
            var valueWidth = g.MeasureString(value, font).Width;
            // Label, amount and a 24-point gap must fit within 507 points; for example, 200 plus
            // 290 plus 24 gives 514, which throws.
            if (labelWidth + valueWidth + 24 > 507)
                throw new QuotationException("quotation-price-width",
                    "The formatted amount or currency label is too wide for the quotation totals. Shorten the currency label or use a separately formatted document.");
            // The label box is narrowed by the amount's width plus the gap, so the two never
            // overlap.
            g.DrawString(label, font, ink, new XRect(44, y, 507 - valueWidth - 24, 24), XStringFormats.TopLeft);
            g.DrawString(value, font, ink, new XRect(44, y, 507, 24), XStringFormats.TopRight); y += total ? 42 : 25;
        }
    }
}
