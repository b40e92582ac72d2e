/*
 * Finds the text objects and XObject placements on one PDF page that can be edited, and rewrites
 * one of them. Read decodes and joins the page's content streams, then walks the operators while
 * tracking the matrix, font and text rendering mode. Each text object or Do that qualifies becomes
 * a Target with byte offsets into that joined content, and anything else becomes a hold message.
 * Inspect fingerprints that list. Apply accepts only that fingerprint, reads the page again,
 * splices new bytes at the recorded offsets into one new content stream, and returns the saved
 * document with a JSON receipt.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static class PdfObjectEditing
{
    /// <summary>
    /// The fingerprint and the receipt both include this text, so any change to its wording makes
    /// every earlier fingerprint stale.
    /// </summary>
    public const string Scope = "Move or scale direct text objects with one absolute text matrix, and individual image/Form placements. Replace one simple-font Tj string using printable ASCII only when the glyph codes are already present in that font. Existing clipping remains fixed. Form internals, complex text positioning, marked-content properties and inline images are held. Editing does not securely remove prior content or metadata; use a redaction tool for confidential material.";

    static PdfItem Resolve(PdfItem value) => value is PdfReference reference ? reference.Value : value;
    static PdfDictionary? Dict(PdfItem? value) => Resolve(value!) as PdfDictionary;

    static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Formats with at most eight decimals and an invariant culture, so content streams never get
    /// commas or exponents. For example, 1/3 becomes "0.33333333" and 2.5 becomes "2.5". Negative
    /// zero compares equal to 0 and is written as "0".
    /// </summary>
    static string N(double value) => value == 0 ? "0" : value.ToString("0.########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the first /Resources found on the page or its /Parent chain. It returns null when
    /// the chain ends without one. A page dictionary seen twice, or a 64th level, throws instead of
    /// looping.
    /// </summary>
    static PdfDictionary? Resources(PdfDictionary page)
    {
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        for (var depth = 0; depth < 64 && seen.Add(page); depth++)
        {
            if (Dict(page.Elements["/Resources"]) is { } resources) return resources;
            if (Dict(page.Elements["/Parent"]) is not { } parent) return null;
            page = parent;
        }
        throw new LayoutException("Page resource inheritance is cyclic or too deep.");
    }

    static byte[] Decode(PdfDictionary stream)
    {
        if (stream.Stream is null) throw new LayoutException("Page content is not a stream.");
        var filter = stream.Elements.GetName("/Filter");
        // Any /DecodeParms is refused, even with no filter, because the inflate below applies no
        // predictor.
        if (stream.Elements.ContainsKey("/DecodeParms")) throw new LayoutException("Content predictor/filter parameters require a separate repair.");
        var raw = stream.Stream.Value;
        if (raw.Length > 8 * 1024 * 1024) throw new LayoutException("Page stream exceeds 8 MiB.");
        if (!stream.Elements.ContainsKey("/Filter")) return raw;
        if (filter != "/FlateDecode") throw new LayoutException("This content filter is not qualified for direct editing.");
        using var input = new MemoryStream(raw);
        using var inflate = new ZLibStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buf = new byte[64 * 1024]; int count;
        while ((count = inflate.Read(buf)) > 0)
        {
            // The 8 MiB cap is checked before each 64 KiB chunk is written, so a stream that
            // inflates far beyond its size stops early.
            if (output.Length + count > 8 * 1024 * 1024) throw new LayoutException("Decoded page stream exceeds 8 MiB.");
            output.Write(buf, 0, count);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Wraps the raw token text back into a "Tj" operation and lets PdfSharp parse it, so escapes
    /// and hex strings decode the same way PdfSharp reads them. Latin1 keeps each token character
    /// as one byte.
    /// </summary>
    static string DecodeString(RepairTokens.Token token) => ((CString)((COperator)ContentReader.ReadContent(Encoding.Latin1.GetBytes(token.Value + " Tj"))[0]).Operands[0]).Value;

    static Scan Read(PdfDocument pdf, int pageNumber)
    {
        var page = pdf.Pages[pageNumber - 1];
        var resources = Resources(page);
        using var stream = new MemoryStream();
        var contents = Resolve(page.Elements["/Contents"]!);
        // A missing /Contents gives empty content. An array contributes each stream in order.
        var streams = contents is PdfArray array ? array.Elements.Cast<PdfItem>() : contents is null ? [] : [contents];
        foreach (var item in streams)
        {
            var data = Decode(Dict(item) ?? throw new LayoutException("Invalid page content."));
            if (stream.Length + data.Length > 16 * 1024 * 1024) throw new LayoutException("Page content exceeds 16 MiB.");
            // A newline between streams stops the last token of one stream from joining the first
            // token of the next. All offsets below refer to this joined buffer, and Apply splices
            // the same buffer.
            stream.Write(data); stream.WriteByte((byte)'\n');
        }
        var content = stream.ToArray();
        var targets = new List<Target>(); var holds = new List<string>();
        // Rotated pages and pages with /UserUnit return no targets, only a hold, so no offsets are
        // computed for them.
        if (page.Rotate != 0 || page.Elements.ContainsKey("/UserUnit"))
        {
            holds.Add("Direct editing currently requires an unrotated page with default UserUnit. Page geometry tools can be reviewed first.");
            return new(content, [], holds.ToArray());
        }
        var tokens = RepairTokens.Parse(content);
        // A gs operator anywhere on the page turns off text replacement for every text object on
        // the page. Moving and scaling are still allowed.
        var holdsMarkedPlacement = tokens.Any(x => x.Name == "gs");
        var matrix = Matrix.Identity;
        // q saves the matrix, font and rendering mode, and Q restores all three. The font and mode
        // stay set after ET, as the PDF text state does.
        var stack = new Stack<(Matrix M, string? Font, int Mode)>();
        string? font = null; var mode = 0;
        int textStart = -1, preMode = 0;
        Matrix? textMatrix = null;
        List<RepairTokens.Operation> text = [];
        foreach (var op in tokens)
        {
            // The matrix in force at BT is saved here. A text target's Tm translation is expressed
            // in that coordinate system.
            if (op.Name == "BT") { if (textStart >= 0) throw new LayoutException("Nested text objects are invalid."); textStart = op.Start; preMode = mode; textMatrix = matrix; text.Clear(); continue; }
            // Every operator inside the text object except ET is collected, q, Q and cm included.
            // Those three are not in the allowed list below, so their presence sends the object to
            // holds.
            if (textStart >= 0 && op.Name != "ET") text.Add(op);
            if (op.Name == "q") { if (stack.Count >= 64) throw new LayoutException("Graphics nesting exceeds 64."); stack.Push((matrix, font, mode)); }
            else if (op.Name == "Q") { if (stack.Count == 0) throw new LayoutException("Unbalanced graphics state."); (matrix, font, mode) = stack.Pop(); }
            else if (op.Name == "cm") matrix = matrix.Then(op.Args.Select(x => x.Number()).ToArray());
            else if (op.Name == "Tf") font = op.Args[0].Name();
            else if (op.Name == "Tr") mode = (int)op.Args[0].Number();
            else if (op.Name == "ET")
            {
                if (textStart < 0) throw new LayoutException("Unbalanced text object.");
                var matrices = text.Where(x => x.Name == "Tm").ToArray();
                var shows = text.Where(x => x.Name is "Tj" or "TJ" or "'" or "\"").ToArray();
                string[] allowed = ["Tf", "Tc", "Tw", "Tz", "TL", "Tr", "Ts", "Tm", "Tj", "TJ", "Td", "TD", "T*", "g", "G", "rg", "RG", "k", "K"];
                // Qualifies only with exactly one Tm placed before the first show and only allowed
                // operators. The rendering mode before BT, and every Tr inside, must be 0, 1 or 2,
                // which excludes invisible and clipping text.
                if (matrices.Length == 1 && shows.Length > 0 && text.All(x => allowed.Contains(x.Name)) && text.IndexOf(matrices[0]) < text.FindIndex(shows.Contains) && preMode is 0 or 1 or 2 && text.Where(x => x.Name == "Tr").All(x => x.Args[0].Number() is 0 or 1 or 2))
                {
                    string? replaceable = null; var all = false; HashSet<char>? available = null; RepairTokens.Token? token = null;
                    // Replacement needs a single Tj with any Tf before it. The current font must
                    // be a non-symbolic Type1 or TrueType font with the name /WinAnsiEncoding, not
                    // Symbol or ZapfDingbats, and without flag bit 4 set. A missing descriptor
                    // counts as flags 0.
                    if (!holdsMarkedPlacement && shows.Length == 1 && shows[0].Name == "Tj" && text.Count(x => x.Name == "Tf") <= 1 && text.Where(x => x.Name == "Tf").All(x => text.IndexOf(x) < text.IndexOf(shows[0])) && font is { } f && Dict(resources?.Elements.GetDictionary("/Font")?.Elements[f]) is { } fo && fo.Elements.GetName("/Subtype") is "/Type1" or "/TrueType" && Resolve(fo.Elements["/Encoding"]!) is PdfName encoding && encoding.Value == "/WinAnsiEncoding" && fo.Elements.GetName("/BaseFont") is not ("/Symbol" or "/ZapfDingbats") && fo.Elements.GetDictionary("/FontDescriptor") is var descriptor && ((descriptor?.Elements.GetInteger("/Flags") ?? 0) & 4) != 4)
                    {
                        token = shows[0].Args[0];
                        replaceable = DecodeString(token);
                        // Non-printable strings still label the target, but they leave all false
                        // and available null.
                        if (replaceable.All(c => c is >= ' ' and <= '~'))
                        {
                            var unicode = FontRecovery.UnicodeMap(fo);
                            // Each character must be absent from the font's Unicode map or map to
                            // itself. This keeps a byte code and the character it shows the same.
                            all = replaceable.All(c => !unicode.TryGetValue(c, out var code) || code == c);
                            available = replaceable.ToHashSet();
                        }
                    }
                    // The id includes the byte offset of BT. Any change to the content before this
                    // object therefore gives it a new id.
                    var target = new EditablePdfObject($"p{pageNumber}-text-{textStart}", pageNumber, "Text", replaceable ?? $"Text object · {shows.Length} paint operations", all, replaceable, all ? "Replacement uses existing printable ASCII glyph codes; font and original advances stay in place." : "Position/scale only; encoding or text sequence is not eligible for replacement.");
                    // The span runs from BT to the end of ET.
                    targets.Add(new(target, textStart, op.End, textMatrix!, matrices[0], token, available));
                }
                else holds.Add($"Text at content offset {textStart}: complex positioning, clipping, multiple matrices or unsupported state; unchanged.");
                textStart = -1;
            }
            else if (op.Name == "Do" && textStart < 0)
            {
                var name = op.Args[0].Name();
                // A name with no XObject entry, or an XObject of another subtype, is skipped
                // without a hold.
                var xobject = Dict(resources?.Elements.GetDictionary("/XObject")?.Elements[name])?.Elements.GetName("/Subtype") ?? "";
                // xobject[1..] drops the leading slash, giving "Image" or "Form". The span covers
                // only this Do, and Matrix is the matrix in force when it runs.
                if (xobject is "/Image" or "/Form")
                    targets.Add(new(new($"p{pageNumber}-placed-{op.Start}", pageNumber, xobject[1..], $"{xobject[1..]} {name} · content offset {op.Start}", false, null, "Move/scale this occurrence only; its shared resource and other placements stay unchanged. Existing clip stays fixed."), op.Start, op.End, matrix, null, null, null));
            }
        }
        // Content left inside BT, or with an unmatched q, is rejected as a whole. Inspect turns
        // this into a hold.
        if (textStart >= 0 || stack.Count > 0) throw new LayoutException("Unbalanced page content.");
        if (targets.Count > 5000) throw new LayoutException("More than 5,000 editable objects on a page.");
        return new(content, [.. targets], [.. holds]);
    }

    static void Validate(PdfJob job, int page)
    {
        if (job.ByteLength > 64 * 1024 * 1024 || page < 1 || page > job.Pages.Count) throw new LayoutException("Choose an existing page from a PDF no larger than 64 MiB.");
    }

    public static PdfObjectReview Inspect(PdfJob job, int page)
    {
        Validate(job, page);
        using var input = new MemoryStream(job.SourceBytes());
        // Import mode is enough here because nothing is saved.
        using var pdf = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        Scan scan;
        try { scan = Read(pdf, page); }
        catch (LayoutException ex) { scan = new(Array.Empty<byte>(), [], [ex.Message]); }
        var objects = scan.Targets.Select(x => x.Item).ToArray();
        // The page number and the Scope text are hashed together with the objects and holds, so
        // the fingerprint is bound to this source, page and wording.
        var fp = Hash(JsonSerializer.SerializeToUtf8Bytes(new { job.Sha256, page, items = objects, scan.Holds, Scope }));
        return new(job.Sha256, page, fp, objects, scan.Holds);
    }

    public static PdfObjectEditResult Apply(PdfJob job, int page, string fingerprint, PdfObjectChange change)
    {
        // Inspecting again rejects a fingerprint taken from other source bytes, another page or
        // other reading rules.
        var review = Inspect(job, page);
        if (review.Fingerprint != fingerprint) throw new LayoutException("Object review is stale. Inspect this exact source again.");
        // Checking for infinity and NaN first keeps the range tests and the matrix arithmetic
        // finite.
        if (new[]{change.RightMm,change.DownMm,change.ScalePercent}.Any(x=>!double.IsFinite(x)) || Math.Abs(change.RightMm)>2000 || Math.Abs(change.DownMm)>2000 || change.ScalePercent is < 1 or >1000) throw new LayoutException("Use finite movements within ±2,000 mm and a scale from 1–1,000%.");
        using var input = new MemoryStream(job.SourceBytes());
        using var pdf = PdfReader.Open(input);
        var scan = Read(pdf, page); var target = scan.Targets.SingleOrDefault(x => x.Item.Id == change.ObjectId) ?? throw new LayoutException("This object is absent or held in the review.");
        // Delta maps the page displacement into the object's local units. Down is negated because
        // PDF y grows upward. For example, with a local scale of 2, moving 10 pt right gives d =
        // (5, 0).
        var d = target.Matrix.Delta(Units.Pt(change.RightMm), -Units.Pt(change.DownMm)); var k = change.ScalePercent / 100;
        var replacements = new List<(int Start, int End, string Text)>();
        // For text, the Tm's first four numbers are scaled by k and d is added to its translation.
        // For example, "12 0 0 12 100 700" with k = 1.5 and d = (5, −10) becomes "18 0 0 18 105
        // 690". A placement is instead wrapped in q, k 0 0 k d.X d.Y cm, the original Do bytes and
        // Q. This scales it about its local origin and moves only this occurrence.
        if (target.TextMatrix is { } tm)
        {
            var args = tm.Args.Select(x => x.Number()).ToArray(); for (var i = 0; i < 4; i++) args[i] *= k; args[4] += d.X; args[5] += d.Y;
            replacements.Add((tm.Start, tm.End, string.Join(" ", args.Select(N)) + " Tm"));
        }
        else replacements.Add((target.Start, target.End, $"q {N(k)} 0 0 {N(k)} {N(d.X)} {N(d.Y)} cm\n" + Encoding.Latin1.GetString(scan.Content, target.Start, target.End - target.Start) + "\nQ"));
        if (change.ReplacementText is { } replacement)
        {
            // available holds only characters already in the original string, so every byte
            // written has a code the font already uses.
            if (!target.Item.CanReplaceText || target.TextToken is null || replacement.Length is < 1 or > 4096 || replacement.Any(c => c is < ' ' or > '~' || target.Available?.Contains(c) != true)) throw new LayoutException("Replacement must use 1–4,096 printable ASCII characters already shown in this object's font string. Use the original artwork for other glyphs or shaping.");
            // The Tj operand is written as an ASCII hex string, which needs no escaping.
            replacements.Add((target.TextToken.Start, target.TextToken.End, "<" + Convert.ToHexString(Encoding.ASCII.GetBytes(replacement)) + ">"));
        }
        using var content = new MemoryStream(); int cursor = 0;
        // A text Tm always comes before its show string, so the spans sorted by start never
        // overlap. Bytes between and after them are copied unchanged.
        foreach (var repl in replacements.OrderBy(x => x.Start))
        {
            content.Write(scan.Content, cursor, repl.Start - cursor); content.Write(Encoding.Latin1.GetBytes(repl.Text)); cursor = repl.End;
        }
        content.Write(scan.Content, cursor, scan.Content.Length - cursor);
        // The page gets one new stream. Its earlier content streams lose their reference from the
        // page's /Contents, but this code does not delete them.
        var stream = new PdfDictionary(pdf); stream.CreateStream(content.ToArray()); pdf.Internals.AddObject(stream);
        pdf.Pages[page - 1].Elements["/Contents"] = stream.Reference;
        using var output = new MemoryStream(); pdf.Save(output, false);
        var changed = PdfJob.FromBytes(output.ToArray(), job.SourcePath);
        // The receipt ties the source and result hashes to the fingerprint and the exact change
        // that was requested.
        var receipt = JsonSerializer.Serialize(new { schema = "RenraVik.ObjectEdit/1", source = job.Sha256, result = changed.Sha256, page, review.Fingerprint, change, notice = Scope });
        return new(changed, review, change, receipt);
    }

    /// <summary>
    /// An affine matrix in PDF order, with rows (A B), (C D) and (E F).
    /// </summary>
    private sealed record Matrix(double A, double B, double C, double D, double E, double F)
    {
        internal static Matrix Identity => new(1,0,0,1,0,0);
        /// <summary>
        /// Returns the operand matrix times this one, the order PDF's cm operator uses. The operand
        /// is applied first, in local space.
        /// </summary>
        internal Matrix Then(double[] x) => new(A*x[0]+C*x[1],B*x[0]+D*x[1],A*x[2]+C*x[3],B*x[2]+D*x[3],A*x[4]+C*x[5]+E,B*x[4]+D*x[5]+F);
        /// <summary>
        /// Inverts only the 2×2 linear part, giving local units whose image under the matrix is (x,
        /// y). A determinant below 1e-10, or one that is not finite, throws.
        /// </summary>
        internal (double X, double Y) Delta(double x, double y) { var det=A*D-B*C; if (!double.IsFinite(det)||Math.Abs(det)<1e-10) throw new LayoutException("This object's transform is singular."); return ((D*x-C*y)/det,(-B*x+A*y)/det); }
    }
    /// <summary>
    /// Start and End are byte offsets into Scan.Content. TextMatrix and TextToken are set only for
    /// text, and Available is set only when the string is printable.
    /// </summary>
    private sealed record Target(EditablePdfObject Item, int Start, int End, Matrix Matrix, RepairTokens.Operation? TextMatrix, RepairTokens.Token? TextToken, HashSet<char>? Available);
    private sealed record Scan(byte[] Content, Target[] Targets, string[] Holds);
}
