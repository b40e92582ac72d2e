/*
 * Checks that an untagged PDF is small enough and has no existing structure, annotations or PDF/UA
 * metadata. It then splits each page's decoded content into text objects (BT…ET) and image
 * placements (Do), and turns these into blocks with extracted text. Inspect returns those blocks
 * with a fingerprint, and a caller assigns roles to them in a draft. Prepare inspects again,
 * matches the fingerprint, validates the draft, and wraps each block in marked content. It also
 * builds a structure tree plus a parent tree that maps every MCID back to its element. The saved
 * result goes through title/XMP synchronization and an accessibility re-inspection before a JSON
 * receipt is issued.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Linq;
using System.IO.Compression;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Adds a complete, reciprocal PDF structure tree from reviewed direct blocks only. It never
/// replaces an existing tag tree and makes no blanket PDF/UA or WCAG certification claim.</summary>
public static class SemanticTagging
{
    /// <summary>
    /// Scope is part of both the review fingerprint and the receipt, so editing this text makes
    /// every earlier fingerprint stop matching.
    /// </summary>
    public const string Scope = "Create new headings, paragraphs, described images and simple rectangular tables from explicitly assigned direct text/image blocks. Choose reading order yourself. Every block needs a role; remaining paths/backgrounds require explicit decorative-artwork confirmation. Existing tags, Form XObjects, links, inline images and uncertain font mappings hold. This is structural authoring, not PDF/UA or WCAG certification; validate the delivered reading PDF with assistive technology.";
    /// <summary>
    /// Start and End are byte offsets into the joined decoded page content, with End exclusive as
    /// Wrap copies End - Start bytes.
    /// </summary>
    private sealed record Span(SemanticBlock Block, int Start, int End);
    /// <summary>
    /// Bytes is the joined decoded content that every Span indexes into; Resources is the page's
    /// own or inherited resource dictionary.
    /// </summary>
    private sealed record PageContent(byte[] Bytes, Span[] Spans, PdfDictionary? Resources);

    /// <summary>
    /// Follows one indirect reference; direct items and null pass through unchanged.
    /// </summary>
    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference regular ? regular.Value : item;
    private static PdfDictionary? Dict(PdfItem? item) => Resolve(item) as PdfDictionary;
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Walks the /Parent chain until a /Resources dictionary is found, and returns null when the
    /// top is reached without one.
    /// </summary>
    private static PdfDictionary? Resources(PdfDictionary page)
    {
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        for (var depth = 0; depth < 40 && seen.Add(page); depth++)
        {
            if (page.Elements.GetDictionary("/Resources") is { } resources) return resources;
            if (page.Elements.GetDictionary("/Parent") is not { } parent) return null;
            page = parent;
        }
        // Reached when a dictionary repeats (the seen set refuses it) or after 40 levels of
        // parents.
        throw new LayoutException("Cyclic or deep resource inheritance.");
    }

    /// <summary>
    /// Accepts only unfiltered streams or a single FlateDecode filter without /DecodeParms; a
    /// one-element filter array is treated like a plain name.
    /// </summary>
    private static byte[] Decode(PdfDictionary stream)
    {
        if (stream.Stream is null) throw new LayoutException("Content stream is missing.");
        var filter = Resolve(stream.Elements["/Filter"]);
        if (filter is PdfArray filters && filters.Elements.Count == 1) filter = Resolve(filters.Elements[0]);
        // 8 << 20 is 8,388,608 bytes, and the same cap applies to the decompressed output below.
        if (stream.Stream.Value.Length > 8 << 20) throw new LayoutException("A source stream exceeds 8 MiB.");
        if (filter is null) return stream.Stream.Value;
        if (filter is not PdfName flate || flate.Value != "/FlateDecode" || stream.Elements.ContainsKey("/DecodeParms")) throw new LayoutException("Only plain or single Flate content without decode parameters is supported.");
        using var compressed = new MemoryStream(stream.Stream.Value);
        using var zlib = new ZLibStream(compressed, CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = zlib.Read(buffer)) > 0)
        {
            // The check runs before each write, so decompression stops as soon as the output would
            // pass 8 MiB instead of inflating the whole stream first.
            if (output.Length + count > 8L << 20) throw new LayoutException("Decoded source stream exceeds 8 MiB.");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Runs in both Inspect and Prepare, so the modifiable document opened by Prepare is refused on
    /// the same grounds as the reviewed one.
    /// </summary>
    private static void Admission(PdfJob source, PdfDocument pdf)
    {
        if (source.ByteLength > 64L << 20 || source.Pages.Count > 100) throw new LayoutException("New tagging supports up to 100 pages and 64 MiB.");
        // A /MarkInfo with /Marked true counts as existing structure even when no /StructTreeRoot
        // is present.
        if (pdf.Internals.Catalog.Elements.ContainsKey("/StructTreeRoot") || pdf.Internals.Catalog.Elements.GetDictionary("/MarkInfo")?.Elements.GetBoolean("/Marked") == true)
            throw new LayoutException("This PDF already has semantic structure. Use existing tagged reading-order review; new tagging never replaces a tag tree.");
        if (source.AnnotationCount > 0) throw new LayoutException("This PDF contains links/annotations needing semantic object references. Author its structure in a qualified accessibility editor.");
        var metadata = pdf.Internals.Catalog.Elements.GetDictionary("/Metadata");
        // Catalog metadata is decoded under the same filter and size rules, so an unsupported
        // metadata filter also holds the document.
        if (metadata is not null && Encoding.UTF8.GetString(Decode(metadata)).Contains("pdfuaid", StringComparison.OrdinalIgnoreCase)) throw new LayoutException("Existing PDF/UA conformance metadata requires specialist review; this tool does not create or preserve a certification claim.");
    }

    /// <summary>
    /// Content streams are joined with a newline byte between them so that tokens at a stream
    /// boundary stay separate. All operation offsets then refer to this single joined buffer.
    /// </summary>
    private static PageContent Read(PdfPage page, int number, CancellationToken cancellation)
    {
        if (page.Elements.ContainsKey("/StructParents")) throw new LayoutException("A page already declares structural parents.");
        using var joined = new MemoryStream();
        foreach (var item in page.Contents.Elements)
        {
            var decoded = Decode(Dict(item) ?? throw new LayoutException("Malformed page content."));
            if (joined.Length + decoded.Length > 16L << 20) throw new LayoutException("Decoded page exceeds 16 MiB.");
            joined.Write(decoded); joined.WriteByte(10);
        }
        var raw = joined.ToArray();
        var operations = RepairTokens.Parse(raw);
        var resources = Resources(page);
        var spans = new List<Span>();
        // begin holds the Start offset of the open BT, or -1 when no text object is open; q counts
        // the current q/Q nesting depth.
        var begin = -1; var q = 0;
        foreach (var operation in operations)
        {
            cancellation.ThrowIfCancellationRequested();
            // Any existing marked-content operator holds the page, so new wrappers are only ever
            // added around unmarked content.
            if (operation.Name is "BMC" or "EMC" or "MP") throw new LayoutException("Existing marked content requires explicit structural repair, not new tags.");
            if (operation.Name == "q") q++;
            else if (operation.Name == "Q" && --q < 0) throw new LayoutException("Unbalanced graphics state.");
            if (q > 64) throw new LayoutException("Graphics nesting exceeds 64.");
            // A gs operator whose ExtGState entry carries /Font would change the font without a
            // Tf, so that font mapping is never checked and the page is held.
            if (operation.Name == "gs" && resources?.Elements.GetDictionary("/ExtGState")?.Elements.GetDictionary(operation.Args[0].Name()) is { } state && state.Elements.ContainsKey("/Font")) throw new LayoutException("Font selection through extended graphics state is not qualified for semantic extraction.");
            if (operation.Name == "Tf")
            {
                var font = resources?.Elements.GetDictionary("/Font")?.Elements.GetDictionary(operation.Args[0].Name()) ?? throw new LayoutException("A text font cannot be resolved.");
                // Type0 fonts are accepted only with the Identity-H encoding.
                if (font.Elements.GetName("/Subtype") == "/Type0" && font.Elements.GetName("/Encoding") != "/Identity-H") throw new LayoutException("Custom or vertical CID mappings need a qualified language-aware tagger.");
                // Without a ToUnicode map, only WinAnsi fonts pass, and Symbol, ZapfDingbats and
                // fonts with descriptor flag value 4 (Symbolic in the PDF standard) are still
                // refused.
                if (font.Elements.GetDictionary("/ToUnicode") is null && (font.Elements.GetName("/Encoding") != "/WinAnsiEncoding" || font.Elements.GetName("/BaseFont") is "/Symbol" or "/ZapfDingbats" || ((font.Elements.GetDictionary("/FontDescriptor")?.Elements.GetInteger("/Flags") ?? 0) & 4) == 4))
                    throw new LayoutException("Semantic text needs an explicit qualified Unicode font mapping.");
            }
            // A text block runs from its BT start to its ET end, and its id uses the page number
            // and BT offset, e.g. "p2-text-130".
            if (operation.Name == "BT") { if (begin >= 0) throw new LayoutException("Nested text objects."); begin = operation.Start; }
            else if (operation.Name == "ET") { if (begin < 0) throw new LayoutException("Unbalanced text object."); spans.Add(new Span(new($"p{number}-text-{begin}", number, "Text", ""), begin, operation.End)); begin = -1; }
            else if (operation.Name == "Do")
            {
                // A Do between BT and ET would fall inside a text span, so it holds the page.
                if (begin >= 0) throw new LayoutException("Placed artwork inside a text object needs specialist tagging.");
                // Only image XObjects are allowed; Form XObjects and names missing from /XObject
                // hold the page.
                if (resources?.Elements.GetDictionary("/XObject")?.Elements.GetDictionary(operation.Args[0].Name()) is not { } xobject || xobject.Elements.GetName("/Subtype") != "/Image") throw new LayoutException("Form XObjects or unresolved placed content need a cross-stream semantic mapper; this page is held.");
                // For images the block's Text field temporarily holds the XObject resource name;
                // it is rewritten once text extraction is done.
                spans.Add(new Span(new($"p{number}-image-{operation.Start}", number, "Image", operation.Args[0].Name()), operation.Start, operation.End));
            }
        }
        // An unclosed BT or an unmatched q at the end of the content holds the page.
        if (begin >= 0 || q != 0) throw new LayoutException("Unbalanced text or graphics state.");
        if (spans.Count > 500) throw new LayoutException("A page has more than 500 semantic blocks.");
        // This temporary wrap marks each span as a /Span whose MCID equals its index in spans, so
        // the extracted text can be matched back to spans by index. No artifact wrappers are added
        // here.
        var wrapped = Wrap(raw, spans, span => $"/Span << /MCID {spans.IndexOf(span)} >> BDC\n", false);
        var text = AccessibilityContent.Read(wrapped, resources, cancellation);
        // A text span takes the text found under its MCID index, or "" if none was found; an
        // image's name becomes for example "Image /Im1".
        return new(raw, [.. spans.Select((s, i) => s with { Block = s.Block with { Text = s.Block.Kind == "Text" ? text.GetValueOrDefault(i, "") : "Image " + s.Block.Text } })], resources);
    }

    /// <summary>
    /// Copies raw and puts the opening string and an EMC around each span; spans must be in
    /// ascending, non-overlapping order, which the operation order in Read gives. With
    /// artifactRemainder, the gaps become /Artifact BMC sections. For example, 100 bytes with one
    /// span at 20–60 becomes Artifact [0,20), the span [20,60) and Artifact [60,100).
    /// </summary>
    private static byte[] Wrap(byte[] raw, IReadOnlyList<Span> spans, Func<Span, string> opening, bool artifactRemainder)
    {
        using var output = new MemoryStream();
        void A(string value) => output.Write(Encoding.ASCII.GetBytes(value));
        var cursor = 0;
        foreach (var span in spans)
        {
            // An empty gap (span starting exactly at the cursor) gets no artifact wrapper.
            if (artifactRemainder && span.Start > cursor) A("/Artifact BMC\n");
            output.Write(raw, cursor, span.Start - cursor);
            if (artifactRemainder && span.Start > cursor) A("\nEMC\n");
            A(opening(span)); output.Write(raw, span.Start, span.End - span.Start); A("\nEMC\n");
            cursor = span.End;
        }
        if (artifactRemainder && cursor < raw.Length) A("/Artifact BMC\n");
        output.Write(raw, cursor, raw.Length - cursor);
        if (artifactRemainder && cursor < raw.Length) A("\nEMC\n");
        return output.ToArray();
    }

    /// <summary>
    /// The first LayoutException stops the page loop and becomes a hold, and the blocks collected
    /// before it are kept. The fingerprint covers whatever was gathered, so a held review still has
    /// a stable fingerprint.
    /// </summary>
    public static SemanticInspection Inspect(PdfJob source, CancellationToken cancellation = default)
    {
        using var input = new MemoryStream(source.SourceBytes());
        using var pdf = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        var blocks = new List<SemanticBlock>(); var holds = new List<string>();
        try
        {
            Admission(source, pdf);
            var total = 0L;
            for (var p = 0; p < pdf.PageCount; p++)
            {
                var content = Read(pdf.Pages[p], p + 1, cancellation);
                total += content.Bytes.Length;
                // Limits are cumulative over pages: 32 MiB of decoded content and 2,000 blocks for
                // the whole document.
                if (total > 32L << 20 || blocks.Count + content.Spans.Length > 2000) throw new LayoutException("Document exceeds 32 MiB decoded content or 2,000 semantic blocks.");
                blocks.AddRange(content.Spans.Select(s => s.Block));
            }
        }
        catch (LayoutException exception) { holds.Add(exception.Message); }
        // Any change in the source hash, block ids or texts, holds or Scope changes this hash,
        // which Validate compares with the draft.
        var fingerprint = Hash(JsonSerializer.SerializeToUtf8Bytes(new { source.Sha256, blocks, holds, Scope }));
        return new(source.Sha256, fingerprint, blocks.ToArray(), holds.ToArray(), source.Pages.Count);
    }

    /// <summary>
    /// Validate refuses any draft that does not exactly match the reviewed blocks and role rules;
    /// it throws on the first problem found.
    /// </summary>
    private static void Validate(SemanticInspection review, SemanticDraft draft)
    {
        if (review.Holds.Length != 0) throw new LayoutException(string.Join(" ", review.Holds));
        if (review.Fingerprint != draft.ExpectedFingerprint) throw new LayoutException("The source/block review changed. Inspect this exact PDF again.");
        // The language regex wants a primary subtag of 2–8 letters followed by hyphenated subtags
        // of 1–8 letters or digits, so "en-GB" passes while "e" or "en_GB" fail.
        if (string.IsNullOrWhiteSpace(draft.Title) || draft.Title.Length > 500 || draft.Title.Any(char.IsControl) || string.IsNullOrWhiteSpace(draft.Language) || !Regex.IsMatch(draft.Language, @"\A[A-Za-z]{2,8}(?:-[A-Za-z0-9]{1,8})*\z") || draft.Language.Length > 64) throw new LayoutException("Provide a meaningful title (1–500 characters) and document language tag such as en-GB.");
        if (!draft.DecorativeRemainder) throw new LayoutException("Explicitly confirm remaining paths/backgrounds are decorative. Meaningful diagrams need a qualified authoring workflow.");
        // Equal counts, no null entries, distinct ids equal to the block count and set equality
        // together mean each discovered block id appears exactly once.
        if (draft.Assignments is null || draft.Assignments.Length != review.Blocks.Length || draft.Assignments.Any(a => a is null) || draft.Assignments.Select(a => a.BlockId).Distinct().Count() != review.Blocks.Length || !draft.Assignments.Select(a => a.BlockId).ToHashSet().SetEquals(review.Blocks.Select(b => b.Id))) throw new LayoutException("Assign every discovered block exactly once; no invented, omitted or repeated block IDs.");
        if (!draft.Assignments.Any(a => a.Role is not SemanticRole.None and not SemanticRole.Artifact)) throw new LayoutException("At least one meaningful semantic block is required.");
        var byId = review.Blocks.ToDictionary(b => b.Id);
        foreach (var assignment in draft.Assignments)
        {
            // Enum.IsDefined rejects numeric values cast into SemanticRole that name no member.
            if (!Enum.IsDefined(assignment.Role) || assignment.Role == SemanticRole.None) throw new LayoutException("Choose a semantic role or explicit Artifact for every block.");
            // Image blocks have non-blank text ("Image …"), so they pass here; the next check
            // limits them to Figure or Artifact.
            if (assignment.Role is not SemanticRole.Artifact and not SemanticRole.Figure && string.IsNullOrWhiteSpace(byId[assignment.BlockId].Text)) throw new LayoutException("A meaningful text role needs readable text. Mark empty text blocks as Artifact.");
            if (byId[assignment.BlockId].Kind == "Image" && assignment.Role is not SemanticRole.Artifact and not SemanticRole.Figure) throw new LayoutException("An image must be a described Figure or explicit decorative Artifact.");
            if (assignment.Role == SemanticRole.Figure && (string.IsNullOrWhiteSpace(assignment.Alt) || assignment.Alt.Length > 4000 || assignment.Alt.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')))) throw new LayoutException("Each Figure needs a meaningful description of at most 4,000 characters.");
            if (assignment.Role is SemanticRole.TH or SemanticRole.TD)
            {
                if (assignment.Table is < 1 or > 100 || assignment.Row is < 1 or > 50 || assignment.Column is < 1 or > 20 || byId[assignment.BlockId].Kind != "Text") throw new LayoutException("Table cells need text and explicit table 1–100, row 1–50 and column 1–20.");
            }
            else if (assignment.Table != 0 || assignment.Row != 0 || assignment.Column != 0) throw new LayoutException("Table coordinates apply only to TH or TD cells.");
        }
        // Cells with number r and c at least 1, unique coordinates and a count of maxRow ×
        // maxColumn fill the grid completely. For example, 2 rows by 3 columns need exactly 6
        // cells, with row 1 TH and row 2 TD.
        foreach (var table in draft.Assignments.Where(a => a.Table > 0).GroupBy(a => a.Table))
        {
            var rows = table.Max(a => a.Row); var columns = table.Max(a => a.Column);
            if (table.Count() != rows * columns || table.Select(a => (a.Row, a.Column)).Distinct().Count() != table.Count() || table.Any(a => a.Row == 1 ? a.Role != SemanticRole.TH : a.Role != SemanticRole.TD)) throw new LayoutException("Simple tables need a complete rectangular grid, first-row column headers (TH), remaining data cells (TD), and one text block per cell. Merged cells require a specialist editor.");
            // A table's positions in the draft must be consecutive, e.g. 4,5,6,7 passes and
            // 4,5,7,8 is refused.
            var indexes = table.Select(a => Array.IndexOf(draft.Assignments, a)).OrderBy(i => i).ToArray();
            if (indexes[^1] - indexes[0] + 1 != indexes.Length) throw new LayoutException("Each table's cells must be contiguous in reading order. Move the cells together before preparing.");
        }
    }

    /// <summary>
    /// Prepare re-runs Inspect and Validate on the same bytes, so the blocks it wraps below are the
    /// ones whose fingerprint the draft carries.
    /// </summary>
    public static SemanticPreparation Prepare(PdfJob source, SemanticDraft draft, CancellationToken cancellation = default)
    {
        var review = Inspect(source, cancellation);
        Validate(review, draft);
        using var input = new MemoryStream(source.SourceBytes());
        using var pdf = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
        Admission(source, pdf);
        // Pages are read again from the Modify-mode document so that spans and resources belong to
        // the document being saved.
        var pages = Enumerable.Range(0, pdf.PageCount).Select(p => Read(pdf.Pages[p], p + 1, cancellation)).ToArray();
        var assigned = draft.Assignments.ToDictionary(a => a.BlockId);
        var root = new PdfDictionary(pdf); root.Elements.SetName("/Type", "/StructTreeRoot"); pdf.Internals.AddObject(root); pdf.Internals.Catalog.Elements["/StructTreeRoot"] = root.Reference;
        var document = StructureElement(root, "Document"); root.Elements["/K"] = document.Reference;
        var topKids = new PdfArray(pdf); document.Elements["/K"] = topKids;
        // map sends a block id to its zero-based page index and MCID. MCIDs are numbered per page,
        // in content order, over non-Artifact spans only. Page spans text, artifact, image
        // therefore get MCIDs 0 and 1.
        var map = new Dictionary<string, (int Page, int Item)>(); var owners = new Dictionary<string, PdfDictionary>();
        var parentArrays = new PdfArray[pdf.PageCount];
        for (var p = 0; p < pdf.PageCount; p++)
        {
            var item = 0; parentArrays[p] = new PdfArray(pdf);
            // Each MCID slot starts as PdfNull; Leaf later puts the owning structure element into
            // it.
            foreach (var span in pages[p].Spans) if (assigned[span.Block.Id].Role != SemanticRole.Artifact) { map[span.Block.Id] = (p, item++); parentArrays[p].Elements.Add(PdfNull.Value); }
        }
        // A table is built in full when its first cell comes up in draft order, and emitted makes
        // its later cells skip; Validate made the cells contiguous.
        var emitted = new HashSet<int>();
        foreach (var assignment in draft.Assignments)
        {
            cancellation.ThrowIfCancellationRequested();
            if (assignment.Role == SemanticRole.Artifact) continue;
            // Top-level children are added in draft order, so the draft's assignment order becomes
            // the reading order.
            if (assignment.Table == 0) topKids.Elements.Add(Leaf(document, assignment).Reference);
            else if (emitted.Add(assignment.Table))
            {
                var table = StructureElement(document, "Table"); topKids.Elements.Add(table.Reference);
                var tableKids = new PdfArray(pdf); table.Elements["/K"] = tableKids;
                // Rows are emitted by row number and cells by column number, regardless of their
                // order inside the table's stretch of the draft.
                foreach (var row in draft.Assignments.Where(a => a.Table == assignment.Table).GroupBy(a => a.Row).OrderBy(g => g.Key))
                {
                    var tr = StructureElement(table, "TR"); tableKids.Elements.Add(tr.Reference);
                    var rowKids = new PdfArray(pdf); tr.Elements["/K"] = rowKids;
                    foreach (var cell in row.OrderBy(a => a.Column)) rowKids.Elements.Add(Leaf(tr, cell).Reference);
                }
            }
        }
        // Parent tree key p holds page p's array of elements indexed by MCID. Keys 0 to pageCount
        // − 1 are used, so the next free key equals the page count.
        var nums = new PdfArray(pdf); var parentTree = new PdfDictionary(pdf); parentTree.Elements["/Nums"] = nums; root.Elements["/ParentTree"] = parentTree; root.Elements.SetInteger("/ParentTreeNextKey", pdf.PageCount);
        for (var p = 0; p < pdf.PageCount; p++)
        {
            // StructParents must equal the page's parent-tree key; /Tabs /S asks viewers to follow
            // structure order for tabbing.
            var page = pdf.Pages[p]; page.Elements.SetInteger("/StructParents", p); page.Elements.SetName("/Tabs", "/S");
            nums.Elements.Add(new PdfInteger(p)); nums.Elements.Add(parentArrays[p]);
            // Inherited resources are written straight onto the page, by reference when they are
            // an indirect object.
            if (pages[p].Resources is { } resources) page.Elements["/Resources"] = resources.Reference ?? (PdfItem)resources;
            // For example, a Figure block with MCID 1 is opened with "/Figure << /MCID 1 >> BDC",
            // while Artifact blocks and all uncovered content become /Artifact sections.
            var bytes = Wrap(pages[p].Bytes, pages[p].Spans, s => assigned[s.Block.Id].Role == SemanticRole.Artifact ? "/Artifact BMC\n" : $"/{assigned[s.Block.Id].Role} << /MCID {map[s.Block.Id].Item} >> BDC\n", true);
            // The single new stream replaces all of the page's original content streams.
            var stream = new PdfDictionary(pdf); stream.CreateStream(bytes); pdf.Internals.AddObject(stream); page.Elements["/Contents"] = stream.Reference;
        }
        var mark = new PdfDictionary(pdf); mark.Elements.SetBoolean("/Marked", true); pdf.Internals.Catalog.Elements["/MarkInfo"] = mark;
        pdf.Internals.Catalog.Elements.SetString("/Lang", draft.Language); pdf.Info.Title = draft.Title;
        var viewer = pdf.Internals.Catalog.Elements.GetDictionary("/ViewerPreferences") ?? new PdfDictionary(pdf); viewer.Elements.SetBoolean("/DisplayDocTitle", true); pdf.Internals.Catalog.Elements["/ViewerPreferences"] = viewer;
        // Any existing catalog metadata is decoded and handed to the save step.
        var metadataStream = pdf.Internals.Catalog.Elements.GetDictionary("/Metadata"); var suppliedMetadata = metadataStream is null ? null : Decode(metadataStream);
        var tagged = PdfJob.FromBytes(PdfSaveCompatibility.Save(pdf, suppliedMetadata), source.SourcePath);
        // The saved bytes go through the metadata step with only the title supplied; blocking
        // findings are joined into the exception message.
        var metadata = DocumentMetadata.Prepare(tagged, new(draft.Title, null, null, null, null, null), MetadataXmpMode.SynchronizeSupported, false, cancellation);
        if (!metadata.CanApply) throw new LayoutException("Document title/XMP synchronization is held: " + string.Join(" ", metadata.Findings.Where(f => f.Blocking).Select(f => f.Detail)));
        tagged = metadata.Document;
        // The finished bytes are inspected once more, and any blocking finding refuses the result.
        var semantic = DocumentAccessibility.Inspect(tagged, cancellation);
        if (!semantic.CanEdit) throw new LayoutException("New tag reciprocal mapping checks failed: " + string.Join(" ", semantic.Findings.Where(f => f.Blocking).Select(f => f.Detail)));
        // The receipt ties the source and result hashes to the full draft and the Scope text.
        var receipt = JsonSerializer.Serialize(new { Schema = "RenraVik.NewSemanticTags/1", SourceSha256 = source.Sha256, ResultSha256 = tagged.Sha256, Draft = draft, Scope });
        return new(tagged, review, semantic, receipt);

        // Leaf builds one leaf element that points to its page and MCID and fills that slot in the
        // page's parent array. Artifact roles are skipped before any Leaf call, so every id looked
        // up here is in map.
        PdfDictionary Leaf(PdfDictionary parent, SemanticAssignment assignment)
        {
            var doc = parent.Owner!; var leaf = StructureElement(parent, assignment.Role.ToString());
            var mapping = map[assignment.BlockId]; leaf.Elements["/Pg"] = doc.Pages[mapping.Page].Reference; leaf.Elements.SetInteger("/K", mapping.Item);
            if (assignment.Role == SemanticRole.Figure) leaf.Elements.SetString("/Alt", assignment.Alt);
            // Header cells get a Table attribute with column scope, matching the first-row-header
            // rule in Validate.
            if (assignment.Role == SemanticRole.TH) { var attributes = new PdfDictionary(doc); attributes.Elements.SetName("/O", "/Table"); attributes.Elements.SetName("/Scope", "/Column"); leaf.Elements["/A"] = attributes; }
            parentArrays[mapping.Page].Elements[mapping.Item] = leaf.Reference;
            owners.Add(assignment.BlockId, leaf);
            return leaf;
        }
    }

    /// <summary>
    /// StructureElement makes a /StructElem with /S set to the role and /P set to the parent, and
    /// registers it as an indirect object so its Reference can be used. Adding it to the parent's
    /// /K is left to the caller.
    /// </summary>
    private static PdfDictionary StructureElement(PdfDictionary parent, string role)
    {
        var element = new PdfDictionary(parent.Owner); element.Elements.SetName("/Type", "/StructElem"); element.Elements.SetName("/S", "/" + role);
        element.Elements["/P"] = parent.Reference; parent.Owner!.Internals.AddObject(element); return element;
    }
}
