/*
 * Maintains an immutable receipt catalogue: retained source files with their OCR pages, and one
 * editable record per page seeded from OCR-based field proposals. Every mutating method first
 * checks the caller's expected revision, builds a new book, and passes it through Next, which
 * bumps the revision, appends a timestamped history line and revalidates the whole book. Validate
 * is the single gate for identities, checksums, size limits, page links and field lengths, and it
 * applies the strict field rules only to reviewed records. The review table produced by Table can
 * be edited externally and brought back through Import, which accepts changes to editable columns
 * only. Html is available only once every record is reviewed.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenraVik.Pdf;

public static class ReceiptCatalogue
{
    /// <summary>
    /// The 16 MiB per-file cap applies to each original. The combined 32 MiB budgets are enforced
    /// separately in Validate.
    /// </summary>
    public const int MaxOriginal = 16 * 1024 * 1024;
    public const int MaxProject = 96 * 1024 * 1024;
    public const int MaxRecords = 40;
    /// <summary>
    /// Column order is a contract between Table and Import. Import compares headers exactly and
    /// addresses cells by position, with editable fields at indexes 5 to 12.
    /// </summary>
    static readonly string[] Columns =
        [
            "ReceiptId","SourceId","SourceName","SourceSHA256","Page","Supplier","Date",
            "Amount","Currency","DocumentNumber","Category","Notes","Reviewed","RawOCR",
            "ProposedSupplier","ProposedDate","ProposedAmount","ProposedCurrency",
            "ProposedNumber","ProposalWarnings"
        ];

    /// <summary>
    /// Starts at version 1 and revision 0 with a fresh 32-digit hex identity and no sources,
    /// records or history.
    /// </summary>
    public static ReceiptBook Empty() => new(1, Guid.NewGuid().ToString("N"), 0,
        Array.Empty<ReceiptSource>(), Array.Empty<ReceiptRecord>(), Array.Empty<string>());

    /// <summary>
    /// Yields uppercase hex. Validate compares this string exactly with the stored Sha256, so a
    /// stored checksum in lowercase would be rejected.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Accepts only the 32-hex-digit form without hyphens or braces, which is the form
    /// Guid.ToString("N") produces everywhere in this class.
    /// </summary>
    static bool Id(string value) => Guid.TryParseExact(value, "N", out _);

    public static void Validate(ReceiptBook? b)
    {
        // Null collections are rejected before any element is read. The history limit of 2000
        // matches the trimming done in Next.
        if (b is null || b.Version != 1 || !Id(b.Id) || b.Revision < 0 ||
            b.Sources is null || b.Records is null || b.History is null ||
            b.Sources.Length > MaxRecords || b.Records.Length > MaxRecords ||
            b.History.Length > 2000 || b.History.Any(x => x is null || x.Length > 1000))
            throw new LayoutException("Invalid receipt catalogue version, identity or size.");
        // Besides unique IDs, each source checksum must be unique, and each source/page pair may
        // back at most one record.
        if (b.Sources.Any(x => x is null) || b.Records.Any(x => x is null) ||
            b.Sources.Select(x => x.Id).Distinct().Count() != b.Sources.Length ||
            b.Sources.Select(x => x.Sha256).Distinct().Count() != b.Sources.Length ||
            b.Records.Select(x => x.Id).Distinct().Count() != b.Records.Length ||
            b.Records.Select(x => (x.SourceId, x.Page)).Distinct().Count() != b.Records.Length)
            throw new LayoutException("Receipt identities, source checksums and source pages must be unique.");
        long retained = 0, rasterised = 0;
        int pages = 0;
        foreach (var source in b.Sources)
        {
            // Kind must be one of the three literal lowercase strings. The checksum is recomputed
            // from the retained bytes, so altered originals fail here.
            if (!Id(source.Id) || string.IsNullOrWhiteSpace(source.Name) || source.Name.Length > 1000 ||
                source.Kind is not ("pdf" or "png" or "jpeg") || source.Original is null ||
                source.Original.Length is < 1 or > MaxOriginal || Hash(source.Original) != source.Sha256)
                throw new LayoutException("Invalid retained receipt source or checksum.");
            OcrSearch.Validate(source.Ocr);
            // Every OCR page must carry the same checksum and name as its source, which ties the
            // OCR back to the exact retained original.
            if (source.Ocr.Pages.Length == 0 ||
                source.Ocr.Pages.Any(x => x.SourceSha256 != source.Sha256 || x.SourceName != source.Name))
                throw new LayoutException("Receipt OCR does not match its retained source.");
            retained += source.Original.Length;
            rasterised += source.Ocr.Pages.Sum(x => x.Png.LongLength);
            pages += source.Ocr.Pages.Length;
        }
        // Limits are totals across all sources, so removed records do not free space; their
        // originals stay in Sources.
        if (retained > 32L << 20 || rasterised > 32L << 20 || pages > MaxRecords)
            throw new LayoutException("A catalogue retains at most 40 source pages, 32 MiB of originals and 32 MiB of OCR images.");
        foreach (var row in b.Records)
        {
            // A record's page must lie between 1 and its own source's OCR page count. Table, Find
            // and Html rely on this when they index Pages[x.Page - 1].
            if (!Id(row.Id) || !b.Sources.Any(x => x.Id == row.SourceId && row.Page is >= 1 && row.Page <= x.Ocr.Pages.Length) ||
                row.Proposed is null || row.Proposed.Warnings is null || row.Proposed.Warnings.Length > 20 ||
                row.Proposed.Warnings.Any(x => x is null || x.Length > 1000) ||
                new[] { row.Supplier, row.Date, row.Amount, row.Currency, row.Number, row.Category, row.Notes,
                    row.Proposed.Supplier, row.Proposed.Date, row.Proposed.Amount, row.Proposed.Currency,
                    row.Proposed.Number }.Any(x => x is null || x.Length > 2000))
                throw new LayoutException("Invalid receipt fields, page link or retained proposal.");
            // Unreviewed rows may hold any text up to 2000 characters. Only reviewed rows must
            // meet the supplier, date, amount and currency rules.
            if (row.Reviewed)
                RequireFields(row);
        }
    }

    /// <summary>
    /// Implements optimistic concurrency: callers pass the revision they last saw, and any
    /// intervening change makes the operation throw instead of overwriting it.
    /// </summary>
    public static void Expected(ReceiptBook? b, long expected)
    {
        Validate(b);
        if (b!.Revision != expected)
            throw new LayoutException("Receipt catalogue changed. Review the current revision before applying.");
    }

    static ReceiptBook Next(ReceiptBook b, ReceiptSource[] sources, ReceiptRecord[] rows, string action)
    {
        // The checked increment throws OverflowException at long.MaxValue. History keeps only the
        // newest 2000 entries, each an ISO round-trip UTC timestamp plus the action text.
        var result = b with
        {
            Revision = checked(b.Revision + 1), Sources = sources, Records = rows,
            History = b.History.Append($"{DateTimeOffset.UtcNow:O} | {action}").TakeLast(2000).ToArray()
        };
        // Revalidation means an operation that would produce an invalid book throws before any
        // caller receives it. For example, marking a row reviewed with an empty supplier throws
        // here.
        Validate(result);
        return result;
    }

    /// <summary>
    /// Reconstructs text lines from word boxes by sorting on vertical midpoint and joining words
    /// whose midpoints lie close to the running average of the latest matching row.
    /// </summary>
    public static string[] Lines(OcrSearchPage page)
    {
        var rows = new List<List<OcrBox>>();
        foreach (var word in page.Words.OrderBy(x => x.Y + x.Height / 2).ThenBy(x => x.X))
        {
            var mid = word.Y + word.Height / 2;
            // The tolerance is the larger of 3 and 55% of the word's height. With a midpoint of
            // 110 and a next word of height 18 at midpoint 113, the tolerance is max(3, 9.9) = 9.9
            // and the difference is 3, so both words join one line.
            var row = rows.LastOrDefault(x => Math.Abs(x.Average(w => w.Y + w.Height / 2) - mid) <= Math.Max(3, word.Height * .55));
            if (row is null) rows.Add(row = []);
            row.Add(word);
        }
        return rows.Select(x => string.Join(" ", x.OrderBy(w => w.X).Select(w => w.Text))).ToArray();
    }

    /// <summary>
    /// Produces suggestions only and always includes the first warning. Each unresolved field falls
    /// back to an empty string and adds its own warning.
    /// </summary>
    public static ReceiptProposal Propose(OcrSearchPage page)
    {
        var lines = Lines(page);
        // Returns a value only when exactly one distinct capture exists across all lines. Two
        // different "Date:" lines therefore yield an empty result rather than a guess.
        string Label(string pattern)
        {
            var p = lines.Select(x => Regex.Match(x, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
                .Where(x => x.Success).Select(x => x.Groups[1].Value.Trim()).Distinct().ToArray();
            return p.Length == 1 ? p[0] : "";
        }
        var warnings = new List<string> { "OCR proposal only. Review supplier, date, amount and currency against the original before export." };
        var supplier = Label(@"^Supplier\s*[:\-]?\s+(.+)$");
        if (supplier.Length == 0)
        {
            // Falls back to the first line that does not start with one of the listed heading
            // words, or an empty string when there are no such lines.
            supplier = lines.FirstOrDefault(x => !Regex.IsMatch(x, @"^(receipt|invoice|synthetic|example)\b", RegexOptions.IgnoreCase)) ?? "";
            warnings.Add("Supplier is an unverified first-line suggestion.");
        }
        var date = Label(@"^(?:Invoice date|Receipt date|Date)\s*[:\-]?\s+(.+)$");
        if (!ValidDate(date)) { date = ""; warnings.Add("Date is missing or ambiguous. Enter YYYY-MM-DD after checking the original."); }
        var amountMatches = lines.Select(x => Regex.Match(x,
            @"^(?:Grand total|Total paid|Amount paid|Total)\s*[:\-]?\s+(?:([A-Z]{3})\s+)?([-+]?\d[\d.,]*)\s*([A-Z]{3})?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            .Where(x => x.Success).ToArray();
        string amount = "", currency = "";
        // Requires exactly one total line. Both "Total: 10" and "Grand total: 12" present gives no
        // amount and no currency.
        if (amountMatches.Length == 1)
        {
            var m = amountMatches[0];
            var raw = m.Groups[2].Value;
            // Only plain digits with at most four decimals pass, so "1,234.50" or "-5" leave the
            // amount empty. "EUR 12.50" becomes "12.5" through the "0.####" format.
            if (Regex.IsMatch(raw, @"^\d{1,13}(?:\.\d{1,4})?$", RegexOptions.CultureInvariant) &&
                decimal.TryParse(raw, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) &&
                v <= 1_000_000_000_000m) amount = v.ToString("0.####", CultureInfo.InvariantCulture);
            // IgnoreCase lets a lowercase code match, and it is uppercased here. When codes appear
            // both before and after the number and differ, the currency is cleared.
            currency = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Value).ToUpperInvariant();
            if (m.Groups[1].Success && m.Groups[3].Success && m.Groups[1].Value != m.Groups[3].Value) currency = "";
        }
        if (amount.Length == 0) warnings.Add("No single unambiguous total was found. Enter the amount using a decimal point.");
        if (!Regex.IsMatch(currency, @"\A[A-Z]{3}\z", RegexOptions.CultureInvariant)) { currency = ""; warnings.Add("Currency is unresolved. Enter the three-letter currency code from the original."); }
        var number = Label(@"^(?:Invoice number|Receipt number|Document number|Reference)\s*[:\-]?\s+(.+)$");
        return new(supplier, date, amount, currency, number, [.. warnings]);
    }

    /// <summary>
    /// The hash check gives a clearer message for a duplicate source. Next's validation rechecks
    /// name, kind, size and OCR consistency.
    /// </summary>
    public static ReceiptBook Add(ReceiptBook b, byte[] original, string name, string kind, OcrSearchProject ocr, long expected)
    {
        Expected(b, expected);
        var hash = Hash(original);
        if (b.Sources.Any(x => x.Sha256 == hash))
            throw new LayoutException("This exact source is already retained. Review its existing records instead of importing a duplicate.");
        var source = new ReceiptSource(Guid.NewGuid().ToString("N"), name, kind, hash, original, ocr);
        // One record per OCR page, with the proposal copied into the editable fields, empty
        // category and notes, and Reviewed false, so imports never count as reviewed.
        var rows = ocr.Pages.Select(page =>
        {
            var p = Propose(page);
            return new ReceiptRecord(Guid.NewGuid().ToString("N"), source.Id, page.Number, p, p.Supplier,
                p.Date, p.Amount, p.Currency, p.Number, "", "", false);
        }).ToArray();
        return Next(b, [.. b.Sources, source], [.. b.Records, .. rows], "imported source; OCR proposals need review");
    }

    public static ReceiptBook Review(ReceiptBook b, string id, ReceiptEdit edit, long expected)
    {
        Expected(b, expected);
        if (!b.Records.Any(x => x.Id == id)) throw new LayoutException("Choose a receipt in the current catalogue.");
        // Every editable field is replaced, not merged, so callers must send the complete edit.
        // Setting Reviewed requires the edit to pass RequireFields through Next.
        return Next(b, b.Sources, b.Records.Select(x => x.Id != id ? x : x with
        {
            Supplier = edit.Supplier, Date = edit.Date, Amount = edit.Amount, Currency = edit.Currency,
            Number = edit.Number, Category = edit.Category, Notes = edit.Notes, Reviewed = edit.Reviewed
        }).ToArray(), "reviewed receipt " + id);
    }

    public static ReceiptBook Remove(ReceiptBook b, string id, long expected)
    {
        Expected(b, expected);
        if (!b.Records.Any(x => x.Id == id)) throw new LayoutException("Choose a receipt in the current catalogue.");
        // Only the record is dropped. The source, its original and its OCR stay in the book and
        // keep counting toward the size limits.
        return Next(b, b.Sources, b.Records.Where(x => x.Id != id).ToArray(), "removed catalogue row; original retained " + id);
    }

    public static ReceiptBook Restore(ReceiptBook current, ReceiptBook snapshot, long expected)
    {
        Expected(current, expected);
        Validate(snapshot);
        if (current.Id != snapshot.Id) throw new LayoutException("Undo snapshot belongs to another receipt catalogue.");
        // Takes sources and records from the snapshot but keeps the current history and advances
        // the current revision. An undo is therefore recorded as a new revision, never a rollback
        // of the counter.
        return Next(current, snapshot.Sources, snapshot.Records, "restored prior editable receipt state");
    }

    public static bool ValidDate(string value) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    public static void RequireFields(ReceiptRecord r)
    {
        // The amount must be a non-negative decimal with up to 13 integer and 4 fractional digits
        // and at most 10^12. This is what lets Html parse amounts without checks.
        if (string.IsNullOrWhiteSpace(r.Supplier) || r.Supplier.Length > 200 || !ValidDate(r.Date) ||
            !Regex.IsMatch(r.Amount, @"\A\d{1,13}(?:\.\d{1,4})?\z", RegexOptions.CultureInvariant) ||
            !decimal.TryParse(r.Amount, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) ||
            amount > 1_000_000_000_000m ||
            !Regex.IsMatch(r.Currency, @"\A[A-Z]{3}\z", RegexOptions.CultureInvariant))
            throw new LayoutException("Reviewed receipts need a supplier, valid YYYY-MM-DD date, nonnegative decimal amount up to one trillion and three uppercase currency letters.");
    }

    public static ReceiptRecord[] Find(ReceiptBook b, string query)
    {
        Validate(b);
        if (query is null || query.Length > 256) throw new LayoutException("Search text must be at most 256 characters.");
        // Case-insensitive substring match over editable fields and the page's raw OCR text. An
        // empty query matches every record.
        return b.Records.Where(x => new[] { x.Supplier, x.Date, x.Amount, x.Currency, x.Number, x.Category,
                x.Notes, b.Sources.Single(s => s.Id == x.SourceId).Ocr.Pages[x.Page - 1].RawText }
            .Any(s => s.Contains(query, StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    public static byte[] Serialize(ReceiptBook b)
    {
        Validate(b);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(b);
        if (bytes.Length > MaxProject) throw new LayoutException("Receipt catalogue exceeds 96 MiB. Split the source collection.");
        return bytes;
    }

    public static ReceiptBook Read(byte[] bytes)
    {
        if (bytes.Length > MaxProject) throw new LayoutException("Receipt catalogue exceeds 96 MiB.");
        var book = JsonSerializer.Deserialize<ReceiptBook>(bytes) ?? throw new LayoutException("Empty receipt catalogue.");
        Validate(book);
        // The book is returned only if each source's OCR project also survives an
        // OcrSearch.Serialize and OcrSearch.Read round trip without throwing. The round-tripped
        // copy is discarded.
        foreach (var s in book.Sources) OcrSearch.Read(OcrSearch.Serialize(s.Ocr));
        return book;
    }

    public static DesktopInterchange.Table Table(ReceiptBook b)
    {
        Validate(b);
        return new(Columns, b.Records.Select(x =>
        {
            var s = b.Sources.Single(y => y.Id == x.SourceId);
            // Reviewed is written via bool.ToString as "True" or "False", which bool.TryParse in
            // Import reads back.
            return new[] { x.Id, x.SourceId, s.Name, s.Sha256, x.Page.ToString(CultureInfo.InvariantCulture), x.Supplier,
                x.Date, x.Amount, x.Currency, x.Number, x.Category, x.Notes, x.Reviewed.ToString(), s.Ocr.Pages[x.Page - 1].RawText,
                x.Proposed.Supplier, x.Proposed.Date, x.Proposed.Amount, x.Proposed.Currency, x.Proposed.Number,
                string.Join("\n", x.Proposed.Warnings) };
        }).ToList());
    }

    public static ReceiptBook Import(ReceiptBook b, DesktopInterchange.Table t, long expected)
    {
        Expected(b, expected);
        // The table must cover exactly the current records. Row count, unique IDs and the prior-ID
        // lookup below together reject missing, extra or foreign rows.
        if (!t.Headers.SequenceEqual(Columns) || t.Rows.Count != b.Records.Length ||
            t.Rows.Any(x => x.Length != Columns.Length) || t.Rows.Select(x => x[0]).Distinct().Count() != t.Rows.Count)
            throw new LayoutException("Import the complete receipt review table with unchanged headers and unique receipt IDs.");
        var prior = Table(b).Rows.ToDictionary(x => x[0]);
        var edits = new Dictionary<string, ReceiptEdit>();
        foreach (var row in t.Rows)
        {
            // Provenance, raw OCR and proposal columns must match the current table byte for byte.
            // Only columns 5 to 12 may differ.
            if (!prior.TryGetValue(row[0], out var p) || new[]{0,1,2,3,4,13,14,15,16,17,18,19}.Any(i => row[i] != p[i]) ||
                !bool.TryParse(row[12], out var reviewed)) throw new LayoutException("Receipt provenance and raw OCR must remain unchanged. Only reviewed fields and review status may be edited.");
            edits[row[0]] = new ReceiptEdit(row[5], row[6], row[7], row[8], row[9], row[10], row[11], reviewed);
        }
        var result = b;
        // Each edit goes through Review so per-row rules apply. Passing result.Revision keeps
        // every intermediate step current.
        foreach (var (id, edit) in edits) result = Review(result, id, edit, result.Revision);
        // Only the accumulated records are kept. Building from b means the whole import adds one
        // revision and one history entry, not one per row.
        return Next(b, b.Sources, result.Records, "imported complete reviewed fields");
    }

    public static void Ready(ReceiptBook b)
    {
        Validate(b);
        // An empty catalogue is not ready either, so a report always covers at least one reviewed
        // receipt.
        if (b.Records.Length == 0 || b.Records.Any(x => !x.Reviewed))
            throw new LayoutException("Review every retained receipt against its original before exporting a production report. Editable project saving remains available.");
    }

    public static string Html(ReceiptBook b, Func<string, string>? translate = null)
    {
        // Translated text is HTML-encoded as well, so a translation cannot inject markup.
        string T(string v) => WebUtility.HtmlEncode(translate?.Invoke(v) ?? v);
        Ready(b);
        var html = new StringBuilder("<!doctype html><meta charset='utf-8'><title>" + T("Reviewed receipt catalogue") +
            "</title><style>body{font:17px system-ui;margin:2em}table{border-collapse:collapse}td,th{padding:.4em;border:1px solid #bbb;vertical-align:top}p{max-width:80em}</style>" +
            "<h1>" + T("Reviewed receipt catalogue") + "</h1><p>" + T("Operator-reviewed local OCR fields. Not accounting, tax, payment or authenticity certification. Separate currency totals; no exchange-rate conversion. Original files and raw proposals remain in the editable catalogue.") + "</p><table><tr>" +
            string.Join("", new[] { "Supplier", "Date", "Amount", "Currency", "Reference", "Category", "Notes", "Source/page" }.Select(x => "<th>" + T(x) + "</th>")) + "</tr>");
        foreach (var row in b.Records)
        {
            var source = b.Sources.Single(s => s.Id == row.SourceId);
            html.Append("<tr>" + string.Join("", new[] { row.Supplier, row.Date, row.Amount, row.Currency, row.Number,
                row.Category, row.Notes, source.Name + " / " + row.Page }.Select(x => "<td>" + WebUtility.HtmlEncode(x) + "</td>")) + "</tr>");
        }
        html.Append("</table><h2>" + T("Totals by currency") + "</h2>");
        // Amounts are summed per currency code with no conversion. For example, EUR rows of 12.5
        // and 7.25 print "EUR 19.75".
        foreach (var g in b.Records.GroupBy(x => x.Currency).OrderBy(x => x.Key))
            html.Append("<p>" + WebUtility.HtmlEncode(g.Key) + " " + g.Sum(x => decimal.Parse(x.Amount, CultureInfo.InvariantCulture))
                .ToString("0.####", CultureInfo.InvariantCulture) + "</p>");
        return html.ToString();
    }
}
