/*
 * Converts a stamp batch plan to and from a flat table. Export validates the plan and writes one
 * row per document, repeating the shared settings in columns 5–11. Import checks that shape, reads
 * the settings from the first row and validates again.
 */
using System.Globalization;
using System.Linq;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal static class StampBatchTables
{
    /// <summary>
    /// Fixed order: Import requires exactly this sequence, with cells 0–4 per document and 5–11
    /// shared.
    /// </summary>
    private static readonly string[] Headers =
    [
        "Name", "Pages", "Exhibit", "CaseReference", "SourceSHA256",
        "Template", "Start", "Increment", "Digits", "LeftMm", "TopMm", "PointSize"
    ];

    internal static DesktopInterchange.Table Export(StampBatch.Specification s)
    {
        StampBatch.Validate(s);
        StampBatch.Options o = s.Settings;
        return new DesktopInterchange.Table(Headers, s.Rows.Select(r =>
            new[] { r.Name, r.Pages, r.Exhibit, r.CaseReference, r.SourceSha256,
                o.Template, Invariant(o.Start), Invariant(o.Increment), Invariant(o.Digits),
                Invariant(o.LeftMm), Invariant(o.TopMm), Invariant(o.PointSize) }).ToList());
    }

    internal static StampBatch.Specification Import(DesktopInterchange.Table t)
    {
        DesktopInterchange.Tabular.Validate(t);
        // Rejects the table unless the headers match in order, there are 1–20 rows, each row has
        // twelve cells and columns 5–11 equal the first row's, so row zero alone supplies the
        // settings.
        if (!t.Headers.SequenceEqual(Headers) || t.Rows.Count < 1 || t.Rows.Count > 20 ||
            t.Rows.Any(r => r.Length != Headers.Length || !r.Skip(5).SequenceEqual(t.Rows[0].Skip(5))))
            throw new LayoutException("Use the exported twelve-column stamp plan, one shared settings set and 1–20 source rows.");
        string[] first = t.Rows[0];
        long ReadLong(int i) { if (!long.TryParse(first[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out long n)) throw new LayoutException(Headers[i] + " must be a whole number."); return n; }
        // Parses through long so overflow gives a range error: Digits "3000000000" passes ReadLong
        // but fails here.
        int ReadInt(int i) { long n = ReadLong(i); if (n is < int.MinValue or > int.MaxValue) throw new LayoutException(Headers[i] + " is outside the supported range."); return (int)n; }
        double ReadDouble(int i) { if (!double.TryParse(first[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double n) || !double.IsFinite(n)) throw new LayoutException(Headers[i] + " must be finite, using a dot decimal."); return n; }
        StampBatch.Options o = new(first[5], ReadLong(6), ReadLong(7), ReadInt(8), ReadDouble(9), ReadDouble(10), ReadInt(11));
        StampBatch.Specification s = new(1, o, [.. t.Rows.Select(r => new StampBatch.Row(r[0], r[1], r[2], r[3], r[4]))]);
        // Repeats Export's validation, so an imported plan obeys the same rules.
        StampBatch.Validate(s);
        return s;
    }

    /// <summary>
    /// Default format and invariant culture, so numbers read back through the invariant parsers in
    /// Import.
    /// </summary>
    internal static string Invariant(System.IFormattable n) => n.ToString(null, CultureInfo.InvariantCulture);
}
