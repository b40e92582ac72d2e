/*
 * Rules and exports for captured certificate datasets. A template is identified by the SHA-256
 * of its JSON (Hash) and must describe fields that lie inside its page (Validate). A dataset is
 * exportable only when it names its own template hash, every record is reviewed, every value
 * belongs to the template's fields in order and no value still carries an issue. Exports list the
 * records in original order: source order, then first page.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DesktopInterchange;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// Extract turns a recognized page into a record, Exportable decides whether a whole dataset may
/// leave, and Table builds the one row layout that Csv, Xlsx and Report all read.
/// </summary>
public static class DataCapture
{
    /// <summary>
    /// Hash does not use these indented settings, so template hashes always come from the default
    /// compact serialization.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The result is 64 uppercase hex characters over the template's default JSON form. Any change
    /// to how CaptureTemplate serializes changes every hash, so stored datasets would then fail the
    /// TemplateSha256 check in Exportable.
    /// </summary>
    public static string Hash(CaptureTemplate template) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(template)));

    public static void Validate(CaptureTemplate template)
    {
        // The IsFinite checks must come first: NaN fails every comparison, so the range patterns
        // alone would let a NaN width through.
        if (template is null || template.Version != 1 || string.IsNullOrWhiteSpace(template.Name) || template.Name.Length > 200
            || !double.IsFinite(template.WidthMm) || !double.IsFinite(template.HeightMm) || template.WidthMm is <= 0 or > 5000 || template.HeightMm is <= 0 or > 5000
            || string.IsNullOrWhiteSpace(template.DateFormat) || template.Fields is null || template.Fields.Length is < 1 or > 100)
            throw new LayoutException("A capture template needs version 1, a name, a page size and 1–100 fields.");
        // An empty culture name resolves to the invariant culture and is accepted; an unknown name
        // is reported as a layout error instead of the framework exception.
        try { CultureInfo.GetCultureInfo(template.Culture ?? ""); }
        catch (CultureNotFoundException) { throw new LayoutException("Choose a known culture for the capture template."); }
        // The 1e-6 mm tolerance lets a box end exactly on the page edge despite rounding, for
        // example X 150.2 plus width 59.8 on a 210 mm page. The message uses f?.Name because f
        // itself may be the null field being rejected.
        foreach (var f in template.Fields)
            if (f is null || string.IsNullOrWhiteSpace(f.Name) || f.Name.Length > 100 || !Enum.IsDefined(f.Kind)
                || !new[] { f.X, f.Y, f.Width, f.Height }.All(double.IsFinite) || f.X < 0 || f.Y < 0 || f.Width <= 0 || f.Height <= 0
                || f.X + f.Width > template.WidthMm + 1e-6 || f.Y + f.Height > template.HeightMm + 1e-6)
                throw new LayoutException($"Field '{f?.Name}' needs a name, a known kind and a box inside the {template.WidthMm:0.##} × {template.HeightMm:0.##} mm page.");
        // Null fields were already rejected above, so f.Name is safe here. The comparison ignores
        // case, so "Total" and "total" collide; the names later become export column headers.
        if (template.Fields.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != template.Fields.Length)
            throw new LayoutException("Capture field names must be unique.");
    }

    /// <summary>
    /// Reads one page into a record: a field takes the words whose centre lies in its box (word
    /// boxes already in template millimetres), top to bottom and left to right. Numbers are read
    /// with the template culture and written invariantly, dates with its date format and written
    /// as yyyy-MM-dd; what cannot be read keeps its raw text and an issue to review.
    /// </summary>
    public static CaptureRecord Extract(CaptureTemplate template, RecognizedPage page, string sourceSha, string workingSha, string file, int order)
    {
        // Validation runs again so that an invalid template can never produce a record, and so the
        // culture lookup below has already been checked.
        Validate(template);
        var culture = CultureInfo.GetCultureInfo(template.Culture);
        var values = template.Fields.Select(f =>
        {
            // A word belongs to a field when its centre lies in the box, edges included. For
            // example, a word at X 10 with width 4 has its centre at 12. If two boxes overlap, one
            // word can land in both fields.
            var words = page.Words.Where(w => w.X + w.Width / 2 >= f.X && w.X + w.Width / 2 <= f.X + f.Width && w.Y + w.Height / 2 >= f.Y && w.Y + w.Height / 2 <= f.Y + f.Height).ToArray();
            // One line height for the whole field, so words with and without descenders share a line.
            double line = Math.Max(words.Select(w => w.Height).DefaultIfEmpty(0).Max(), 0.1);
            // Words are grouped into lines by rounding centre / line height. With height 4,
            // centres 10.1 and 11.9 give 2.525 and 2.975, which both round to 3, so they form one
            // line and are then ordered by X. Words that are blank after trimming are dropped.
            string raw = string.Join(" ", words.OrderBy(w => Math.Round((w.Y + w.Height / 2) / line)).ThenBy(w => w.X).Select(w => w.Text.Trim()).Where(t => t.Length > 0));
            // An empty field gets an empty value. It carries an issue only when the field is
            // required, so an empty optional field never blocks export.
            if (raw.Length == 0) return new CaptureValue(f.Name, raw, "", f.Required ? "Required value missing" : "");
            switch (f.Kind)
            {
                case CaptureKind.Decimal or CaptureKind.Number or CaptureKind.Currency:
                    // Only digits, signs and the characters of the culture's decimal and group
                    // separators are kept, which strips currency symbols and letters. For example,
                    // en-US "$1,234.50" becomes "1,234.50" and is written invariantly as
                    // "1234.50", because decimal keeps its scale.
                    var digits = new string(raw.Where(c => char.IsDigit(c) || c is '-' or '+' || culture.NumberFormat.NumberDecimalSeparator.Contains(c) || culture.NumberFormat.NumberGroupSeparator.Contains(c)).ToArray());
                    // On failure the raw text stays as the value and the issue blocks export until
                    // someone corrects it.
                    return decimal.TryParse(digits, NumberStyles.Number, culture, out var number)
                        ? new CaptureValue(f.Name, raw, number.ToString(CultureInfo.InvariantCulture), "")
                        : new CaptureValue(f.Name, raw, raw, "Not a number");
                case CaptureKind.Date:
                    // The date must match the template's format exactly, apart from surrounding
                    // white space. It is rewritten year first, so "dd.MM.yyyy" input comes out as
                    // yyyy-MM-dd.
                    return DateOnly.TryParseExact(raw, template.DateFormat, culture, DateTimeStyles.AllowWhiteSpaces, out var date)
                        ? new CaptureValue(f.Name, raw, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "")
                        : new CaptureValue(f.Name, raw, raw, "Not a date in the form " + template.DateFormat);
                default:
                    // All other kinds pass the joined text through unchanged and raise no issue.
                    return new CaptureValue(f.Name, raw, raw, "");
            }
        }).ToArray();
        // The id is the first 32 hex characters of a SHA-256 over the template hash, both document
        // hashes, the order and the zero-based page. Re-extracting the same page therefore gives
        // the same id, and Exportable rejects the duplicate.
        string id = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Hash(template) + "|" + sourceSha + "|" + workingSha + "|" + order + "|" + page.Page)))[..32];
        // page.Page is zero-based, so one page becomes a 1-based range that starts and ends on
        // that page.
        return new CaptureRecord(id, sourceSha, workingSha, file, order, page.Page + 1, page.Page + 1, null, Hash(template), values);
    }

    /// <summary>Throws unless every record is reviewed, complete and free of open issues.</summary>
    public static void Exportable(CaptureDataset dataset)
    {
        if (dataset is null || dataset.Version != 1 || dataset.Template is null || dataset.Records is null || dataset.Records.Length == 0)
            throw new LayoutException("There is no captured dataset to export.");
        // The template rules are checked again because Table and Report read its name and fields.
        Validate(dataset.Template);
        // This is an ordinal string comparison, so the stored hash must be exactly the uppercase
        // hex that Hash produces.
        if (dataset.TemplateSha256 != Hash(dataset.Template)) throw new LayoutException("The dataset does not match its capture template.");
        // Null records count as a null id here, so two null records fail this check; a single null
        // record is caught by the provenance check below.
        if (dataset.Records.Select(r => r?.Id).Distinct().Count() != dataset.Records.Length) throw new LayoutException("Captured record identities must be unique.");
        foreach (var r in dataset.Records)
        {
            if (r is null || string.IsNullOrWhiteSpace(r.Id) || r.Values is null || r.PageStart < 1 || r.PageEnd < r.PageStart || r.SourceOrder < 0
                || !IsSha(r.SourceSha256) || !IsSha(r.WorkingSha256) || r.SourceFile is null || r.Pattern is null)
                throw new LayoutException("A captured record has incomplete provenance.");
            if (!r.Reviewed) throw new LayoutException($"Record {r.Id} has not been reviewed. Review every record before export.");
            // The names must match the template in count, order and case, because Table appends
            // values by position under the field headers. Passing this check also means no value
            // is null, so v.Issue below is safe.
            if (!r.Values.Select(v => v?.Field).SequenceEqual(dataset.Template.Fields.Select(f => f.Name)))
                throw new LayoutException($"Record {r.Id} does not hold exactly the template's fields.");
            // Only the first open issue is reported; the others surface one at a time as each is
            // corrected.
            if (r.Values.FirstOrDefault(v => !string.IsNullOrEmpty(v.Issue)) is { } held)
                throw new LayoutException($"Record {r.Id}, {held.Field}: {held.Issue}. Correct it before export.");
        }
    }

    /// <summary>
    /// Upper- and lowercase hex are both accepted.
    /// </summary>
    static bool IsSha(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    /// <summary>
    /// The ordinal Id tie-break makes the order repeatable when two records share the same source
    /// order and start page. Callers reach this method after Exportable, so Records is non-null.
    /// </summary>
    public static IEnumerable<CaptureRecord> InOriginalOrder(CaptureDataset dataset) =>
        dataset.Records.OrderBy(r => r.SourceOrder).ThenBy(r => r.PageStart).ThenBy(r => r.Id, StringComparer.Ordinal);

    /// <summary>
    /// Because Exportable runs first, every export refuses exactly the same datasets.
    /// </summary>
    static Table Table(CaptureDataset dataset)
    {
        Exportable(dataset);
        // The ten fixed provenance columns come first and the template fields follow from index 10
        // onward. Report relies on both positions.
        return new(["RecordId", "SourceFile", "SourceOrder", "PageStart", "PageEnd", "SourceSHA256", "WorkingSHA256", "TemplateSHA256", "Company", "Pattern", .. dataset.Template.Fields.Select(f => f.Name)],
            InOriginalOrder(dataset).Select(r => new[] { r.Id, r.SourceFile, r.SourceOrder.ToString(CultureInfo.InvariantCulture), r.PageStart.ToString(CultureInfo.InvariantCulture), r.PageEnd.ToString(CultureInfo.InvariantCulture),
                r.SourceSha256, r.WorkingSha256, dataset.TemplateSha256, r.Company ?? "", r.Pattern }.Concat(r.Values.Select(v => v.Value)).ToArray()).ToList());
    }

    public static byte[] Csv(CaptureDataset dataset) { using var s = new MemoryStream(); Tabular.Csv(s, Table(dataset), true); return s.ToArray(); }

    public static byte[] Xlsx(CaptureDataset dataset) { using var s = new MemoryStream(); Tabular.Xlsx(s, Table(dataset)); return s.ToArray(); }

    /// <summary>A4 portrait listing: one block per record with its provenance and field values.</summary>
    public static byte[] Report(CaptureDataset dataset)
    {
        var table = Table(dataset);
        DocumentTools.EnsureFont();
        using var pdf = new PdfDocument();
        pdf.Info.Title = "Captured data · " + dataset.Template.Name;
        var font = new XFont("RenraVik Sans", 9); var heading = new XFont("RenraVik Sans", 12);
        // page and g start out null, so the first Line call creates the first page.
        PdfPage? page = null; XGraphics? g = null; double y = 0;
        void Line(string text, XFont f)
        {
            // A new A4 page starts once y passes 277 mm, leaving a 20 mm bottom margin. The check
            // runs before drawing, so the last line on a page may reach slightly past that point.
            if (g is null || y > Units.Pt(297 - 20))
            {
                // The previous page's graphics are disposed before the next page is added.
                g?.Dispose(); page = pdf.AddPage(); page.Width = XUnit.FromMillimeter(210); page.Height = XUnit.FromMillimeter(297);
                g = XGraphics.FromPdfPage(page); y = Units.Pt(20);
            }
            // The 170 mm text width is the 210 mm page minus two 20 mm margins.
            g.DrawString(text, f, XBrushes.Black, new XRect(Units.Pt(20), y, Units.Pt(170), f.Size * 1.4), XStringFormats.TopLeft);
            // Each line advances by 1.4 times the font size in points: 12.6 pt for the 9 pt font
            // and 16.8 pt for the 12 pt heading.
            y += f.Size * 1.4;
        }
        // The row count equals the number of records, since every record passed Exportable.
        Line($"{dataset.Template.Name} · template {dataset.TemplateSha256[..16]} · captured {dataset.CapturedUtc:yyyy-MM-dd HH:mm} UTC · {table.Rows.Count} reviewed records", heading);
        foreach (var row in table.Rows)
        {
            // The 6 pt gap is added before the page check, so it can push a record onto a new
            // page.
            y += 6;
            Line($"{row[0]} · {row[1]} (order {row[2]}, pages {row[3]}–{row[4]})", heading);
            Line($"Source {row[5]} · working {row[6]}", font);
            // Field columns start at index 10, after the fixed provenance columns, and each header
            // is the field name.
            for (int i = 10; i < row.Length; i++) Line(table.Headers[i] + ": " + row[i], font);
        }
        // The last page's graphics must be disposed before the document is saved.
        g?.Dispose();
        using var output = new MemoryStream();
        // Passing false leaves the memory stream open so its bytes can still be read.
        pdf.Save(output, false);
        return output.ToArray();
    }
}
