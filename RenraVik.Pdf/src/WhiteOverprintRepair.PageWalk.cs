/*
 * Run: the shared page walk behind white-overprint repair, neutral-RGB cleanup and thin-line
 * widening. Each selected page's content is decoded, tokenised and followed operator by operator;
 * Paint decides each paint and, in the write pass, queues insertions around it. Any
 * LayoutException holds the whole page unchanged.
 */
using System.Globalization;
using System.Text.Json;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static partial class WhiteOverprintRepair
{
    /// <summary>
    /// Checked against a.totalOperators, which lives in the AuditWork shared by every page of one
    /// run, so the limit covers the whole request rather than one page; once it is passed, any
    /// later page with operators throws on its first one and is held too.
    /// </summary>
    private const int TotalOperators = 1_000_000;

    /// <summary>
    /// One pass over the request's pages. With write on, pages held in review stay untouched and
    /// the patched document is returned; otherwise Pdf is null. The review fingerprint hashes the
    /// source, request, mode, held pages and findings.
    /// </summary>
    private static RunResult Run(PdfJob job, WhiteOverprintRepairRequest request, bool write, HashSet<int> held, bool neutral, CancellationToken cancellation, ThinLineRunOptions? thin)
    {
        using var input = new MemoryStream(job.SourceBytes());
        using var pdf = PdfReader.Open(input, write ? PdfDocumentOpenMode.Modify : PdfDocumentOpenMode.Import);
        // One AuditWork is passed by ref through Decode, Walk and Paint, so findings, cancellation
        // and the running operator total carry over from page to page.
        var a = new AuditWork { findings = new(), cancellation = cancellation, pdf = pdf, thin = thin, job = job, write = write, neutral = neutral };
        var heldPages = new List<int>(); int eligible = 0;
        foreach (int number in request.Pages)
        {
            cancellation.ThrowIfCancellationRequested();
            var pw = new PageWork { pageNumber = number };
            // Request page numbers are 1-based. This lookup sits before the try, so a failure here
            // is not turned into a page hold.
            var pdfPage = pdf.Pages[number - 1];
            // A missing /UserUnit means 1. The active set compares by reference, so two separate
            // PDF objects with equal contents stay distinct.
            var page = new PageWalk { local = new(), userUnit = pdfPage.Elements.ContainsKey("/UserUnit") ? PdfNumber(pdfPage.Elements["/UserUnit"]) : 1, active = new(ReferenceEqualityComparer.Instance) };
            // The thin-line stroke count before this page, which the catch below trims back to: 10
            // strokes before and 3 added by a failing page gives RemoveRange(10, 3).
            int strokes = thin?.Strokes.Count ?? 0;
            // Holding applies only to the write pass; the review pass still walks held pages and
            // reports them.
            if (write && held.Contains(number))
            {
                heldPages.Add(number);
                a.findings.Add(new(number, "Page", "page-held", "Held in review; this page is left unchanged.", false, true));
                continue;
            }
            try
            {
                using var content = new MemoryStream();
                // /Contents may be one stream, an array of streams or absent; an absent entry
                // yields empty content and no operators.
                var contents = Resolve(pdfPage.Elements["/Contents"]);
                foreach (var item in contents is PdfArray array ? array.Elements.ToArray() : contents is null ? [] : [contents])
                {
                    content.Write(Decode(Dict(item) ?? throw new LayoutException("Page Contents holds a non-stream."), ref a, ref page));
                    // A newline after each stream keeps the last token of one stream from joining
                    // the first token of the next once they are parsed as one buffer.
                    content.WriteByte(10);
                }
                // The walk starts from the PDF initial graphics state: fill and stroke DeviceGray
                // 0, which is black, and the identity matrix.
                var walk = new ContentWalk { resources = Resources(pdfPage), patches = new(), state = new State(Classify("/DeviceGray", [0], Resources(pdfPage)), Classify("/DeviceGray", [0], Resources(pdfPage)), Matrix: ThinLineMatrix.Identity) };
                var result = Walk(content.ToArray(), ref a, ref pw, ref page, ref walk);
                // The page is rewritten only in the write pass and only when a paint changed;
                // otherwise its original streams stay as they are.
                if (write && result.Changes > 0)
                {
                    var stream = new PdfDictionary(pdf); stream.CreateStream(result.Bytes); pdf.Internals.AddObject(stream);
                    // All former content streams are replaced by one new stream holding the
                    // patched bytes of their concatenation.
                    pdfPage.Elements["/Contents"] = stream.Reference;
                    if (result.Resources is not null) pdfPage.Elements["/Resources"] = result.Resources;
                }
                a.findings.AddRange(page.local);
                eligible += result.Changes;
            }
            catch (LayoutException ex)
            {
                // The page's partial findings and strokes are dropped; only the hold remains.
                heldPages.Add(number);
                thin?.Strokes.RemoveRange(strokes, thin.Strokes.Count - strokes);
                a.findings.Add(new(number, "Page", "page-held", "Held unchanged: " + ex.Message, false, true));
            }
        }
        // Held pages and findings are part of the hash, so a review whose outcome differs in
        // either gets a different fingerprint even for the same source and request.
        var fingerprint = Hash(JsonSerializer.SerializeToUtf8Bytes(new { Version = 1, SourceSha256 = job.Sha256, Request = request, Neutral = neutral, HeldPages = heldPages, Findings = a.findings, Scope }));
        var review = new WhiteOverprintRepairReview(job.Sha256, request, fingerprint, eligible, [.. heldPages], [.. a.findings], Scope);
        // The review pass returns no document bytes, and the Import-mode document is not saved.
        if (!write) return new(review, null!);
        using var output = new MemoryStream();
        pdf.Save(output, false);
        return new(review, output.ToArray());
    }

    /// <summary>
    /// Follows the graphics state through one page's operations and returns the content with every
    /// queued insertion applied, the replacement resources if states were added, and the number of
    /// eligible paints.
    /// </summary>
    private static WalkResult Walk(byte[] bytes, ref AuditWork a, ref PageWork pw, ref PageWalk page, ref ContentWalk w)
    {
        // Saved states for q and Q. Every state change below builds a new State with `with`, so
        // later operators do not alter a pushed state.
        var saved = new Stack<State>();
        var operations = RepairTokens.Parse(bytes);
        for (int index = 0; index < operations.Length; index++)
        {
            var operation = new OperationWork { op = operations[index] };
            var o = operation.op;
            if (++page.pageOperators % 4096 == 0) a.cancellation.ThrowIfCancellationRequested();
            if (++a.totalOperators > TotalOperators) throw new LayoutException("The review exceeds 1,000,000 content operators. Select fewer pages.");
            // Findings are located by a 1-based operator index, as in "Page 3, operator 12 (gs)".
            var x = new WalkOperator { operands = o.Args, where = $"Page {pw.pageNumber}, operator {index + 1} ({o.Name})" };
            // Only numeric operands are kept: Raw keeps their source text for Classify and Values
            // their parsed doubles; a name operand such as a pattern name is dropped.
            string[] Raw() => o.Args.Where(t => t.Kind == 'n').Select(t => t.Value).ToArray();
            double[] Values() => o.Args.Where(t => t.Kind == 'n').Select(t => t.Number()).ToArray();
            switch (o.Name)
            {
                case "q": saved.Push(w.state); break;
                case "Q": w.state = saved.Count > 0 ? saved.Pop() : throw new LayoutException("Unbalanced graphics-state restore."); break;
                case "cm":
                    w.state = w.state with { Matrix = w.state.Matrix.Then(N(0, ref x), N(1, ref x), N(2, ref x), N(3, ref x), N(4, ref x), N(5, ref x)) };
                    // A cm between path construction and painting is flagged for Paint; EndPath
                    // clears the flag.
                    if (w.pathBounds is not null) w.pathTransformChanged = true;
                    break;
                case "w": w.state = w.state with { Width = CanonicalNumber(o.Args[0].Value) }; break;
                case "gs":
                {
                    var g = new GraphicsStateWork { gs = Dict(Dict(w.resources?.Elements["/ExtGState"])?.Elements[Nm(0, ref x)]) ?? throw new LayoutException("An ExtGState could not be resolved.") };
                    // /OP sets stroke overprint and, when /op is absent, fill overprint as well:
                    // /OP true alone makes both true, while /op alone changes only the fill.
                    if (g.gs.Elements.ContainsKey("/OP")) { bool over = Boolean("/OP", ref g); w.state = w.state with { StrokeOver = over, FillOver = g.gs.Elements.ContainsKey("/op") ? Boolean("/op", ref g) : over }; }
                    else if (g.gs.Elements.ContainsKey("/op")) w.state = w.state with { FillOver = Boolean("/op", ref g) };
                    if (g.gs.Elements.ContainsKey("/LW")) w.state = w.state with { Width = ThinLineNumeric.Plain(PdfNumber(g.gs.Elements["/LW"])) };
                    bool mask = g.gs.Elements.ContainsKey("/SMask") && Resolve(g.gs.Elements["/SMask"]) is not PdfName { Value: "/None" };
                    bool blend = g.gs.Elements.ContainsKey("/BM") && Resolve(g.gs.Elements["/BM"]) is not PdfName { Value: "/Normal" or "/Compatible" };
                    bool alpha = new[] { "/ca", "/CA" }.Any(k => g.gs.Elements.ContainsKey(k) && PdfNumber(g.gs.Elements[k]) != 1);
                    bool processing = new[] { "/TR", "/TR2", "/BG", "/BG2", "/UCR", "/UCR2", "/HT" }.Any(g.gs.Elements.ContainsKey);
                    // Effect is set here and no later gs resets it; only a Q that restores an
                    // earlier state clears it.
                    if (mask || blend || alpha || processing) w.state = w.state with { Effect = "A soft mask, blend mode, alpha or colour-processing function is active" };
                    break;
                }
                case "g": w.state = w.state with { Fill = Classify("/DeviceGray", Values(), w.resources, Raw()) }; break;
                case "G": w.state = w.state with { Stroke = Classify("/DeviceGray", Values(), w.resources, Raw()) }; break;
                case "rg": w.state = w.state with { Fill = Classify("/DeviceRGB", Values(), w.resources, Raw()) }; break;
                case "RG": w.state = w.state with { Stroke = Classify("/DeviceRGB", Values(), w.resources, Raw()) }; break;
                case "k": w.state = w.state with { Fill = Classify("/DeviceCMYK", Values(), w.resources, Raw()) }; break;
                case "K": w.state = w.state with { Stroke = Classify("/DeviceCMYK", Values(), w.resources, Raw()) }; break;
                case "cs": case "CS":
                {
                    // A new space starts at its initial colour: black, or nothing proven for
                    // non-device spaces.
                    var name = Nm(0, ref x);
                    // Device names are used as they are. A resource name whose /ColorSpace entry
                    // is itself a name takes that name. Any other entry, such as an array, keeps
                    // the resource name and so gets an empty initial colour.
                    var device = name is "/DeviceGray" or "/DeviceRGB" or "/DeviceCMYK" ? name : Resolve(Dict(w.resources?.Elements["/ColorSpace"])?.Elements[name]) is PdfName { } n ? n.Value : name;
                    // Initial colours are gray [0], RGB [0, 0, 0] and CMYK [0, 0, 0, 1], each of
                    // them black.
                    var colour = Classify(name, device switch { "/DeviceGray" => [0], "/DeviceRGB" => [0, 0, 0], "/DeviceCMYK" => [0, 0, 0, 1], _ => [] }, w.resources);
                    w.state = o.Name == "cs" ? w.state with { Fill = colour } : w.state with { Stroke = colour };
                    break;
                }
                case "sc": case "scn": case "SC": case "SCN":
                {
                    // An upper-case operator sets the stroke colour. A name operand makes the
                    // colour a pattern without values; otherwise the values are classified in the
                    // current space of that side.
                    bool stroke = char.IsUpper(o.Name[0]); var current = stroke ? w.state.Stroke : w.state.Fill;
                    var colour = o.Args.Any(t => t.Kind == '/') ? new Colour("/Pattern", null) : Classify(current.Space, Values(), w.resources, Raw());
                    w.state = stroke ? w.state with { Stroke = colour } : w.state with { Fill = colour };
                    break;
                }
                case "m": case "l": AddPathPoint(N(0, ref x), N(1, ref x), ref w); break;
                // c gives three coordinate pairs, and v and y give two; every pair, control points
                // included, widens the path bounds.
                case "c": case "v": case "y": for (int i = 0; i + 1 < o.Args.Length; i += 2) AddPathPoint(N(i, ref x), N(i + 1, ref x), ref w); break;
                case "re":
                {
                    double rx = N(0, ref x), ry = N(1, ref x), rw = N(2, ref x), rh = N(3, ref x);
                    AddPathPoint(rx, ry, ref w); AddPathPoint(rx + rw, ry, ref w); AddPathPoint(rx, ry + rh, ref w); AddPathPoint(rx + rw, ry + rh, ref w);
                    break;
                }
                // Each paint is judged before EndPath, while the path's bounds are still set. S
                // and s stroke, the f forms fill and the B and b forms do both; n ends the path
                // without painting.
                case "S": case "s": Paint(false, true, false, ref a, ref pw, ref page, ref w, ref operation, ref x); EndPath(ref w); break;
                case "f": case "F": case "f*": Paint(true, false, false, ref a, ref pw, ref page, ref w, ref operation, ref x); EndPath(ref w); break;
                case "B": case "B*": case "b": case "b*": Paint(true, true, false, ref a, ref pw, ref page, ref w, ref operation, ref x); EndPath(ref w); break;
                case "n": EndPath(ref w); break;
                case "BT": w.inText = true; break;
                case "ET": w.inText = false; break;
                case "Tf":
                {
                    var font = Dict(Dict(w.resources?.Elements["/Font"])?.Elements[Nm(0, ref x)]);
                    w.state = w.state with { Font = font?.Elements.GetName("/Subtype") };
                    break;
                }
                case "Tr": w.state = w.state with { TextMode = (int)N(0, ref x) }; break;
                case "Tj": case "TJ": case "'": case "\"":
                {
                    // Only shows that carry glyph bytes paint; modes 3 and 7 paint nothing.
                    if (!o.Args.Any(HasMissingStreamToken)) break;
                    int mode = w.state.TextMode;
                    // Modes 0, 2, 4 and 6 fill, and modes 1, 2, 5 and 6 stroke; mode 2, for
                    // instance, is judged once as a fill and stroke together.
                    bool fill = mode is 0 or 2 or 4 or 6, stroke = mode is 1 or 2 or 5 or 6;
                    if (fill || stroke) Paint(fill, stroke, true, ref a, ref pw, ref page, ref w, ref operation, ref x);
                    break;
                }
                case "Do":
                {
                    var xobject = Dict(Dict(w.resources?.Elements["/XObject"])?.Elements[Nm(0, ref x)]) ?? throw new LayoutException("An XObject could not be resolved.");
                    // Form XObjects are reported in every mode. Images are reported only outside
                    // thin-line runs, and then only in neutral mode or under fill overprint.
                    // Neither is rewritten.
                    if (xobject.Elements.GetName("/Subtype") == "/Form")
                        Find(x.where, "form-unchanged", "Unchanged: Form XObject content is shared artwork and is not rewritten by this direct-page tool.", ref a, ref pw, ref page);
                    else if (a.thin is null && (a.neutral || w.state.FillOver))
                        Find(x.where, "image-unchanged", "Unchanged: image pixels are not repaired or converted.", ref a, ref pw, ref page);
                    break;
                }
                case "sh":
                    if (a.thin is null) Find(x.where, "shading-unchanged", "Unchanged: shadings are not repaired or converted.", ref a, ref pw, ref page);
                    break;
            }
        }
        // An unclosed q or BT at the end holds the page even after every operator was accepted.
        if (saved.Count != 0 || w.inText) throw new LayoutException("Unbalanced graphics state or text object at the end of the content.");
        // Insertions are applied in offset order; equal offsets keep the order they were queued.
        using var output = new MemoryStream(); int cursor = 0;
        foreach (var patch in w.patches.OrderBy(p => p.Start))
        {
            // Each patch copies the source up to its Start, writes its bytes and resumes at its
            // End. Start 10 and End 14 with 5 bytes keeps bytes 0–9, inserts the 5 bytes and
            // continues at 14; a Start equal to its End is a pure insertion.
            output.Write(bytes, cursor, patch.Start - cursor); output.Write(patch.Bytes); cursor = patch.End;
        }
        output.Write(bytes, cursor, bytes.Length - cursor);
        return new(output.ToArray(), w.replacementResources, w.changes);
    }

    private static void EndPath(ref ContentWalk w) { w.pathBounds = null; w.pathTransformChanged = false; }
}
