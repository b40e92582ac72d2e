/*
 * CSV and XLSX interchange for Table, with no spreadsheet library. Every write goes through
 * AtomicWrite: the bytes go to a temporary file beside the target, are flushed to disk and only
 * then moved over the target, so a failed or cancelled write leaves the old file as it was.
 * CSV is UTF-8 with a byte-order mark, every field quoted, CRLF line ends. With dataIsValues (the default) a
 * text that a spreadsheet would run as a formula (leading =, +, -, @, tab or CR, and not a plain
 * number) gets a leading apostrophe, which ReadCsv takes off again. XLSX holds one worksheet,
 * "Data", of literal inline strings; reading accepts shared or inline strings and plain values
 * and refuses formulas and merged cells.
 */
namespace DesktopInterchange;

using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using RenraVik.Core;

public sealed record Sheet(string Name);

public static class Tabular
{
    static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace Types = "http://schemas.openxmlformats.org/package/2006/content-types";
    static readonly XNamespace Package = "http://schemas.openxmlformats.org/package/2006/relationships";
    const string DefaultSheet = "Data";

    /// <summary>
    /// The temporary file sits in the target's own folder, so File.Move only renames it. A random
    /// suffix and FileMode.CreateNew stop two writers from sharing one temporary file. If write
    /// throws or the token is cancelled, the move never happens and the finally block deletes the
    /// temporary file, so the target stays untouched.
    /// </summary>
    public static void AtomicWrite(string path, Action<Stream> write, CancellationToken token = default)
    {
        path = Path.GetFullPath(path);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            token.ThrowIfCancellationRequested();
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                // Flush(true) pushes the bytes to disk before the move, so the target is only
                // replaced by a complete file.
                stream.Flush(true);
            }
            // A second check after the flush lets a cancellation that arrived during the write
            // still stop the move.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Headers need at least one non-blank, unique name; every row has exactly one cell a header
    /// and no cell is null.
    /// </summary>
    public static void Validate(Table table)
    {
        // A null table, null lists and an empty header row all stop here, before any later check
        // touches them.
        if (table?.Headers is null || table.Rows is null || table.Headers.Length == 0)
            throw new LayoutException("The table needs a header row.");
        if (table.Headers.Any(string.IsNullOrWhiteSpace))
            throw new LayoutException("Every column needs a header name.");
        // Uniqueness ignores case, so "Name" and "NAME" count as the same header.
        if (table.Headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != table.Headers.Length)
            throw new LayoutException("Column headers must be unique.");
        for (int i = 0; i < table.Rows.Count; i++)
        {
            var row = table.Rows[i];
            // Row numbers in the message are 1-based over data rows, so Rows[0] is reported as row
            // 1.
            if (row is null || row.Length != table.Headers.Length || row.Any(cell => cell is null))
                throw new LayoutException($"Row {i + 1} must have exactly {table.Headers.Length} cells.");
        }
    }

    /// <summary>
    /// Validation runs before AtomicWrite, so a bad table never creates even a temporary file. The
    /// final 100 is reported even when there are no rows and Csv reported nothing.
    /// </summary>
    public static void WriteCsv(string path, Table table, bool dataIsValues = true, CancellationToken cancellation = default, IProgress<int>? progress = null)
    {
        Validate(table);
        AtomicWrite(path, stream => Csv(stream, table, dataIsValues, cancellation, progress), cancellation);
        progress?.Report(100);
    }

    internal static void Csv(Stream stream, Table table, bool protectFormulas, CancellationToken cancellation = default, IProgress<int>? progress = null)
    {
        // leaveOpen is true, so disposing the writer when Csv returns flushes its buffer into the
        // stream but keeps the stream open for AtomicWrite's Flush(true). UTF8Encoding(true)
        // writes the byte-order mark.
        using var writer = new StreamWriter(stream, new UTF8Encoding(true), 65536, true) { NewLine = "\r\n" };
        writer.WriteLine(string.Join(",", table.Headers.Select(h => Quote(h, protectFormulas))));
        for (int i = 0; i < table.Rows.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            writer.WriteLine(string.Join(",", table.Rows[i].Select(c => Quote(c, protectFormulas))));
            // Percent of rows written, rounded down: with 3 rows it reports 33, 66 and 100. With
            // no rows the loop never runs, so there is no division by zero.
            progress?.Report((i + 1) * 100 / table.Rows.Count);
        }
    }

    public static Table ReadCsv(string path, Encoding? encoding = null, char delimiter = ',', CancellationToken cancellation = default)
    {
        // detectEncodingFromByteOrderMarks is true, so a byte-order mark picks the encoding and is
        // not read as text. Without one, the given encoding or UTF-8 applies.
        using var reader = new StreamReader(path, encoding ?? new UTF8Encoding(false), true);
        return ParseCsv(reader, delimiter, cancellation);
    }

    /// <summary>
    /// The parser reads character by character with three flags. quoted means inside a quoted
    /// field. fieldStarted means the field has had any character or an opening quote. wasQuoted
    /// means the field began with a quote, so only a delimiter or a line end may follow its closing
    /// quote. CRLF, a lone CR and a lone LF each end a row. The first row becomes the headers; row
    /// widths are not checked here.
    /// </summary>
    internal static Table ParseCsv(TextReader reader, char delimiter = ',', CancellationToken cancellation = default)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false, fieldStarted = false, wasQuoted = false;
        // Every cell, quoted or not, passes through Unprotect, which takes off the apostrophe that
        // Quote adds.
        void EndCell() { var text = cell.ToString(); row.Add(Unprotect(text)); cell.Clear(); fieldStarted = wasQuoted = false; }
        // A row that is one empty cell, as a blank line gives, is dropped.
        void EndRow() { EndCell(); if (!(row.Count == 1 && row[0].Length == 0)) rows.Add([.. row]); row.Clear(); }
        int next;
        while ((next = reader.Read()) >= 0)
        {
            char c = (char)next;
            if (quoted)
            {
                if (c != '"') { cell.Append(c); continue; }
                // Peek looks at the character after a quote: a doubled quote is one literal quote,
                // and anything else closes the field.
                if (reader.Peek() == '"') { reader.Read(); cell.Append('"'); }
                else quoted = false;
                continue;
            }
            if (c == '"' && !fieldStarted) { quoted = wasQuoted = fieldStarted = true; continue; }
            if (c == '"') throw new LayoutException($"CSV row {rows.Count + 1} has a quote inside an unquoted field.");
            if (c == delimiter) { EndCell(); continue; }
            // Cancellation is checked only at row ends, so a long row is read to its end first.
            if (c == '\r') { if (reader.Peek() == '\n') reader.Read(); EndRow(); cancellation.ThrowIfCancellationRequested(); continue; }
            if (c == '\n') { EndRow(); cancellation.ThrowIfCancellationRequested(); continue; }
            if (wasQuoted) throw new LayoutException($"CSV row {rows.Count + 1} has text after a closing quote.");
            cell.Append(c); fieldStarted = true;
        }
        if (quoted) throw new LayoutException("The CSV file ends inside a quoted field.");
        // This adds the last row when the input has no final line break. After a final line break
        // both conditions are false, so nothing more is added.
        if (fieldStarted || row.Count > 0) EndRow();
        if (rows.Count == 0) throw new LayoutException("The CSV file has no header row.");
        return new Table(rows[0], rows.Skip(1).ToList());
    }

    /// <summary>
    /// Same order as WriteCsv: validate, write atomically, then report 100.
    /// </summary>
    public static void WriteXlsx(string path, Table table, CancellationToken cancellation = default, IProgress<int>? progress = null)
    {
        Validate(table);
        AtomicWrite(path, stream => Xlsx(stream, table, cancellation, progress), cancellation);
        progress?.Report(100);
    }

    internal static void Xlsx(Stream stream, Table table, CancellationToken cancellation = default, IProgress<int>? progress = null)
    {
        // leaveOpen is true, and the archive is disposed when Xlsx returns. That writes the zip's
        // central directory before AtomicWrite flushes the file.
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, true);
        // Four fixed parts come first: content types, the package relationship to the workbook,
        // the workbook listing one sheet "Data" as rId1, and that relationship to
        // worksheets/sheet1.xml.
        Part(zip, "[Content_Types].xml", new XElement(Types + "Types",
            new XElement(Types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(Types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            new XElement(Types + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
            new XElement(Types + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"))));
        Part(zip, "_rels/.rels", new XElement(Package + "Relationships",
            new XElement(Package + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"), new XAttribute("Target", "xl/workbook.xml"))));
        Part(zip, "xl/workbook.xml", new XElement(Main + "workbook", new XAttribute(XNamespace.Xmlns + "r", Relationships),
            new XElement(Main + "sheets", new XElement(Main + "sheet", new XAttribute("name", DefaultSheet), new XAttribute("sheetId", 1), new XAttribute(Relationships + "id", "rId1")))));
        Part(zip, "xl/_rels/workbook.xml.rels", new XElement(Package + "Relationships",
            new XElement(Package + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"), new XAttribute("Target", "worksheets/sheet1.xml"))));
        // Worksheet rows are 1-based: the headers go in row 1 and Rows[i] goes in row i + 2.
        var data = new XElement(Main + "sheetData", XRow(1, table.Headers));
        for (int i = 0; i < table.Rows.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            data.Add(XRow(i + 2, table.Rows[i]));
            progress?.Report((i + 1) * 100 / table.Rows.Count);
        }
        // The worksheet part is written last, once every row element has been built in memory.
        Part(zip, "xl/worksheets/sheet1.xml", new XElement(Main + "worksheet", data));
    }

    public static IReadOnlyList<Sheet> ListSheets(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        return Sheets(zip).Select(s => new Sheet(s.Name)).ToList();
    }

    public static Table ReadXlsx(string path, string? sheet = null, CancellationToken cancellation = default)
    {
        using var zip = ZipFile.OpenRead(path);
        var sheets = Sheets(zip);
        // With no name, the first sheet the workbook lists is used. A given name must match
        // exactly, case included.
        var chosen = sheet is null ? sheets.FirstOrDefault() : sheets.FirstOrDefault(s => s.Name == sheet);
        // Part is null when no sheet matched (the default tuple) or when the sheet's relationship
        // target is unknown; both cases end here.
        if (chosen.Part is null) throw new LayoutException(sheet is null ? "The workbook has no worksheet." : $"The workbook has no worksheet named \"{sheet}\".");
        // The shared strings part is optional. Without it, any "s" cell fails below as a missing
        // shared string.
        var shared = zip.GetEntry("xl/sharedStrings.xml") is { } sharedEntry
            ? Load(sharedEntry).Root!.Elements(Main + "si").Select(Text).ToArray() : [];
        var worksheet = Load(zip.GetEntry(chosen.Part) ?? throw new LayoutException("The workbook is missing its worksheet part.")).Root!;
        // Any merged cell anywhere in the sheet refuses the whole import.
        if (worksheet.Descendants(Main + "mergeCell").Any()) throw new LayoutException("Merged cells are not supported; unmerge them and import again.");
        var rows = new List<string[]>();
        foreach (var row in worksheet.Descendants(Main + "row"))
        {
            cancellation.ThrowIfCancellationRequested();
            var cells = new List<string>();
            foreach (var c in row.Elements(Main + "c"))
            {
                // A cell carrying a formula element is refused even when it also holds a cached
                // value.
                if (c.Element(Main + "f") is not null) throw new LayoutException($"Cell {(string?)c.Attribute("r")} holds a formula; import literal values only.");
                // A reference such as "C5" places the cell by its letters, and skipped columns
                // before it become empty strings. A cell without a reference goes next in line.
                int column = (string?)c.Attribute("r") is { } reference ? Column(reference) : cells.Count;
                while (cells.Count < column) cells.Add("");
                // The type defaults to "n". Only "s" and "inlineStr" are translated; every other
                // type keeps its raw value text.
                string type = (string?)c.Attribute("t") ?? "n", value = (string?)c.Element(Main + "v") ?? "";
                cells.Add(type switch
                {
                    "s" => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int index) && index < shared.Length ? shared[index] : throw new LayoutException("A cell refers to a missing shared string."),
                    "inlineStr" => c.Element(Main + "is") is { } inline ? Text(inline) : "",
                    _ => value
                });
            }
            // Row numbers place rows the same way: a row with r="4" read after row 1 gets two
            // empty rows inserted before it.
            int number = (int?)row.Attribute("r") ?? rows.Count + 1;
            while (rows.Count < number - 1) rows.Add([]);
            rows.Add([.. cells]);
        }
        while (rows.Count > 0 && rows[^1].All(string.IsNullOrEmpty)) rows.RemoveAt(rows.Count - 1);
        // Trailing empty rows were trimmed first, so a sheet holding only empty rows also ends
        // here.
        if (rows.Count == 0) throw new LayoutException("The worksheet has no header row.");
        int width = rows[0].Length;
        // Rows shorter than the header are padded to its width: a 3-column header and the row
        // ["a"] give ["a", "", ""]. Longer rows are kept as they are.
        return new Table(rows[0], rows.Skip(1).Select(r => r.Length < width ? [.. r, .. Enumerable.Repeat("", width - r.Length)] : r).ToList());
    }

    static string Quote(string value, bool protectFormulas)
    {
        // Protection applies only to text that starts with one of these six characters and is not
        // a number. So "-5" and "+1e3" stay as they are, while "=SUM(A1)" becomes "'=SUM(A1)".
        // Every value is then wrapped in quotes, with inner quotes doubled.
        if (protectFormulas && value.Length > 0 && "=+-@\t\r".Contains(value[0]) && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// This reverses Quote. One apostrophe is removed only when the next character could start a
    /// formula and the rest is not a number, so "'=A1" becomes "=A1" while "'abc" and "'-5" stay.
    /// </summary>
    static string Unprotect(string value) =>
        value.Length > 1 && value[0] == '\'' && "=+-@\t\r".Contains(value[1]) && !double.TryParse(value.AsSpan(1), NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? value[1..] : value;

    /// <summary>
    /// Each cell is an inline string with xml:space="preserve", so leading and trailing spaces
    /// survive. Its reference is the column letters plus the row number: column index 2 in row 5 is
    /// "C5".
    /// </summary>
    static XElement XRow(int number, string[] cells) => new(Main + "row", new XAttribute("r", number),
        cells.Select((value, i) => new XElement(Main + "c", new XAttribute("r", ColumnName(i) + number), new XAttribute("t", "inlineStr"),
            new XElement(Main + "is", new XElement(Main + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value)))));

    /// <summary>
    /// Turns a 0-based column index into letters in bijective base 26: 0 → "A", 25 → "Z", 27 → 28 =
    /// 1×26 + 2 → "AB".
    /// </summary>
    static string ColumnName(int index)
    {
        string name = "";
        for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name;
        return name;
    }

    /// <summary>
    /// The inverse of ColumnName over the reference's leading letters: "AB12" → 1×26 + 2 = 28 → 27.
    /// A reference with no letters gives -1.
    /// </summary>
    static int Column(string reference)
    {
        int column = 0;
        foreach (char c in reference.TakeWhile(char.IsLetter)) column = column * 26 + char.ToUpperInvariant(c) - 'A' + 1;
        return column - 1;
    }

    /// <summary>
    /// Joins every text run of a string item except runs under rPh elements, so phonetic guides do
    /// not enter the value.
    /// </summary>
    static string Text(XElement item) => string.Concat(item.Descendants(Main + "t").Where(t => t.Parent?.Name != Main + "rPh").Select(t => t.Value));

    /// <summary>
    /// Pairs each sheet's name with its zip entry path by following the sheet's r:id through the
    /// workbook relationships. A relative target is placed under "xl/", so "worksheets/sheet1.xml"
    /// becomes "xl/worksheets/sheet1.xml"; an absolute target only loses its leading slash.
    /// </summary>
    static (string Name, string? Part)[] Sheets(ZipArchive zip)
    {
        var workbook = Load(zip.GetEntry("xl/workbook.xml") ?? throw new LayoutException("The file is not an Excel workbook.")).Root!;
        var targets = zip.GetEntry("xl/_rels/workbook.xml.rels") is { } rels
            ? Load(rels).Root!.Elements(Package + "Relationship").ToDictionary(r => (string)r.Attribute("Id")!, r => (string)r.Attribute("Target")!)
            : [];
        return workbook.Descendants(Main + "sheet").Select(s =>
        {
            string? target = targets.GetValueOrDefault((string?)s.Attribute(Relationships + "id") ?? "");
            return ((string)s.Attribute("name")!, target is null ? null : target.StartsWith('/') ? target[1..] : "xl/" + target);
        }).ToArray();
    }

    /// <summary>
    /// DTDs are prohibited and no XmlResolver is set, so parts load without DTD processing or
    /// external resolution.
    /// </summary>
    static XDocument Load(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return XDocument.Load(reader);
    }

    /// <summary>
    /// Each part is saved with an XML declaration and without indentation.
    /// </summary>
    static void Part(ZipArchive zip, string name, XElement root)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(stream, SaveOptions.DisableFormatting);
    }
}
