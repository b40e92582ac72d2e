/*
 * Reads a PDF's existing tag tree into a model, checks it against the parent number tree and
 * against the MCIDs found in page content, and records every mismatch as a finding. Any blocking
 * finding makes the whole document read-only. Inspect opens the bytes for reading only and reports
 * the model. Prepare reopens them for modification and requires the same Read to come back clean.
 * It then writes sibling permutations and Figure /Alt strings into the dictionaries the model
 * holds, saves, and runs Inspect again on the saved bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

// Bounded, exact PDF structure-tree reader and reorder/alt-text editor.  It does
// not invent mappings, delete content, move tags between parents, or infer
// reading order.  Everything is either proven to reciprocate or held.
public static class DocumentAccessibility
{
    /// <summary>
    /// The node and depth caps bound the tag-tree walk. MaxNodes also caps how many parent
    /// number-tree nodes ReadParentTree visits. MaxContent bounds the decoded bytes of all pages'
    /// content streams together, not per page.
    /// </summary>
    const int MaxNodes = 5000;
    const int MaxDepth = 40;
    const int MaxContent = 32 * 1024 * 1024;
    /// <summary>
    /// These are the standard structure types a role must resolve to. Type follows any other /S
    /// through /RoleMap until it reaches one of these or the lookup fails.
    /// </summary>
    static readonly HashSet<string> Roles = new(("Document Part Art Sect Div BlockQuote Caption TOC TOCI Index NonStruct Private P H H1 H2 H3 H4 H5 H6 L LI Lbl LBody Table TR TH TD THead TBody TFoot Span Quote Note Reference BibEntry Code Link Annot Ruby RB RT RP Warichu WT WP Figure Formula Form").Split(' '));
    /// <summary>
    /// Each helper first resolves an indirect reference to its object. It returns null instead of
    /// throwing when the object is not of the wanted kind, so callers treat a wrong type the same
    /// as a missing entry.
    /// </summary>
    static PdfItem Value(PdfItem item) => item is PdfReference r ? r.Value : item;
    static PdfDictionary Dictionary(PdfItem item) => Value(item) as PdfDictionary;
    /// <summary>
    /// Both direct and indirect-object strings are accepted. The null result for anything else is
    /// what the text-property check relies on.
    /// </summary>
    static string Text(PdfItem item) => Value(item) switch { PdfString s => s.Value, PdfStringObject s => s.Value, _ => null };
    static int? Integer(PdfItem item) => Value(item) is PdfInteger i ? i.Value : null;

    /// <summary>
    /// The report carries the source's SHA-256, so a later patch can be matched to this exact
    /// revision.
    /// </summary>
    public static AccessibilityInspection Inspect(PdfJob source, CancellationToken cancellation = default)
    {
        // Import mode is enough because Inspect only reads.
        using var stream = new MemoryStream(source.SourceBytes());
        using var pdf = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
        var read = Read(source, pdf, cancellation);
        return read.Report(source.Sha256);
    }

    /// <summary>
    /// Represents one structure element, or the tree root, as seen during the walk. Id is a dotted
    /// path of StructElem ordinals from the root, such as root.0.2, and Parent holds the parent's
    /// Id.
    /// </summary>
    sealed class Node
    {
        public string Id, Parent; public PdfDictionary Dictionary;
        public string Role; public int Depth;
        /// <summary>
        /// Content holds zero-based page index and MCID pairs owned directly by this node. Pages
        /// holds one-based page numbers, and the final pass in Read widens it with the descendants'
        /// pages.
        /// </summary>
        public List<Node> Children = new(); public List<(int Page, int Mcid)> Content = new();
        /// <summary>
        /// OnlyChildren stays true only while every kid is a nested StructElem. Reorder is derived
        /// from it once all of the node's kids have been walked.
        /// </summary>
        public bool OnlyChildren = true, Reorder; public string Alt, Actual;
        /// <summary>
        /// Extracted is filled only by the bottom-up pass at the end of Read.
        /// </summary>
        public SortedSet<int> Pages = new(); public string Extracted = "";
        public Node(string id, string parent, PdfDictionary dictionary, string role, int depth)
        { (Id, Parent, Dictionary, Role, Depth) = (id, parent, dictionary, role, depth); }
    }
    /// <summary>
    /// Accumulates what Read learns: the nodes in pre-order, the findings, and two maps keyed by
    /// zero-based page and MCID. One map comes from the tags and one from page content, and Read
    /// compares them in both directions.
    /// </summary>
    sealed class Model
    {
        public bool Tagged;
        public List<Node> Nodes = new();
        public List<AccessibilityFinding> Findings = new();
        /// <summary>
        /// Each page/MCID maps to the single tag claiming it. A second claim is reported rather
        /// than replacing the first.
        /// </summary>
        public Dictionary<(int Page, int Mcid), Node> Owners = new();
        public Dictionary<(int Page, int Mcid), string> Content = new();
        public void Issue(string code, string detail, bool blocking = true, string id = null, int? page = null)
        {
            // The cap throws instead of returning a partial model, so a document with more than
            // 1,000 findings produces no inspection at all.
            if (Findings.Count >= 1000) throw new LayoutException("Accessibility inspection exceeds 1,000 findings. Simplify or repair the source first.");
            Findings.Add(new(code, detail, blocking, id, page));
        }
        public AccessibilityInspection Report(string sha)
        {
            // Non-blocking findings, such as title, language, figure-description and the
            // always-added human-review note, never make a tagged document read-only, but one
            // blocking finding does. The per-node reorder and Figure-edit flags are forced false
            // whenever the document as a whole is not editable.
            var editable = Tagged && !Findings.Any(f => f.Blocking);
            return new(sha, Tagged, editable, Nodes.Select(n => new AccessibilityNode(n.Id, n.Parent, n.Role, n.Depth, n.Pages.ToArray(), n.Extracted, n.Alt, n.Children.Select(c => c.Id).ToArray(), editable && n.Reorder, editable && n.Role == "Figure")).ToArray(), Findings.ToArray());
        }
    }

    /// <summary>
    /// Builds the model in stages: document checks, a recursive tag walk, the parent number tree,
    /// per-page content mapping with reciprocal checks, whole-document cross-checks, then a
    /// bottom-up pass. Each stage records findings and continues. Only the size limit and a missing
    /// root return early.
    /// </summary>
    static Model Read(PdfJob source, PdfDocument pdf, CancellationToken cancellation)
    {
        var model = new Model();
        var catalog = pdf.Internals.Catalog;
        // The limits apply to the job's byte length and page list before any structure is read.
        // Exceeding them returns a model with Tagged false, so Report marks it not editable.
        if (source.ByteLength > 64 * 1024 * 1024 || source.Pages.Count > 200)
        { model.Issue("inspection-limit", "This reading-order editor supports up to 200 pages and 64 MB. Use the authoring/accessibility editor for this document.", true); return model; }
        var root = Dictionary(catalog.Elements["/StructTreeRoot"]);
        if (root == null)
        { model.Issue("untagged", "No usable existing tag tree was found. OCR can make scans searchable, but it does not create semantic reading-order tags. Create tags in the authoring/accessibility editor first.", true); return model; }
        // Tagged is set before the remaining checks, so a tagged but inconsistent document reports
        // Tagged true with CanEdit false.
        model.Tagged = true;
        if (root.Elements.GetName("/Type") != "/StructTreeRoot") model.Issue("root-type", "The existing structure root has an invalid type.");
        if (catalog.Elements.GetDictionary("/MarkInfo")?.Elements.GetBoolean("/Marked") != true) model.Issue("mark-info", "The existing PDF does not consistently declare marked structure. Repair its tagging before editing order.");
        if (root.Elements.ContainsKey("/Namespaces")) model.Issue("namespace", "PDF 2.0 structure namespaces are outside this first editor. The existing tree is read-only.");
        if (string.IsNullOrWhiteSpace(catalog.Elements.GetString("/Lang"))) model.Issue("language", "A document language is not set. Review the existing export document properties; this is not a conformance check.", false);
        if (string.IsNullOrWhiteSpace(pdf.Info.Title)) model.Issue("title", "A descriptive document title is not set. Review the existing document properties.", false);

        // Pages are matched by object identity, so a /Pg entry counts only if it resolves to the
        // exact page object of this document.
        var pageIds = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < pdf.PageCount; i++) pageIds[pdf.Pages[i]] = i;
        var roleMap = root.Elements.GetDictionary("/RoleMap");
        // Every structure dictionary already walked is kept here by identity, so one reached twice
        // or through a cycle is caught.
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);

        // Resolves /S through /RoleMap until a standard role is reached. For example, /Heading1
        // mapped to /H1 returns H1. A chain A to B to A stops when A repeats, which leaves A
        // unknown and raises a blocking role finding. The returned name becomes the node's role
        // even when it is unknown.
        string Type(PdfDictionary dictionary)
        {
            var s = dictionary.Elements.GetName("/S").TrimStart('/');
            var visited = new HashSet<string>();
            while (!Roles.Contains(s) && roleMap != null)
            {
                var mapped = roleMap.Elements["/" + s] as PdfName;
                if (mapped == null || !visited.Add(s)) break;
                s = mapped.Value.TrimStart('/');
            }
            if (!Roles.Contains(s)) model.Issue("role", "An unknown or cyclic role mapping cannot be safely interpreted: " + s[..Math.Min(s.Length, 80)] + ".");
            return s;
        }
        // A node or marked-content reference without /Pg inherits its parent's page. One whose /Pg
        // is not a page of this document yields null, which later makes its MCIDs invalid.
        int? Page(PdfDictionary d, int? inherited, string id)
        {
            if (!d.Elements.ContainsKey("/Pg")) return inherited;
            var pageRef = Dictionary(d.Elements["/Pg"]);
            if (pageRef != null && pageIds.TryGetValue(pageRef, out var page)) return page;
            model.Issue("page-reference", "A tag points to a page outside this document.", id: id);
            return null;
        }
        // Visits one element in pre-order, adding it to model.Nodes before its kids so the list
        // keeps tree order. It then sorts each kid into a nested element or a content item. A null
        // return drops the subtree from its parent's Children, while the blocking finding keeps
        // the document read-only.
        Node Walk(PdfDictionary dictionary, Node parent, string id, int depth, int? inheritedPage)
        {
            cancellation.ThrowIfCancellationRequested();
            // The root is walked at depth 0, so depth 41 is the first level rejected.
            if (depth > MaxDepth || model.Nodes.Count >= MaxNodes) { model.Issue("tree-limit", "The tag tree exceeds 5,000 nodes or 40 nesting levels."); return null; }
            if (!seen.Add(dictionary)) { model.Issue("tree-cycle", "A tag is repeated or cyclic. Each child must have exactly one parent.", id: id); return null; }
            bool isRoot = parent == null;
            // The tree root is not a structure element, so it gets the fixed role Root and skips
            // role mapping and the element checks below.
            var role = isRoot ? "Root" : Type(dictionary);
            var node = new Node(id, parent?.Id, dictionary, role, depth); model.Nodes.Add(node);
            if (!isRoot)
            {
                // Indirect objects are required because a reorder writes kid references into /K,
                // and a direct dictionary has no reference to write.
                if (dictionary.Reference == null || dictionary.Elements.GetName("/Type") != "/StructElem") model.Issue("structure-object", "Structure elements must be indirect /StructElem objects.", id: id);
                // The resolved /P must be the very dictionary the walk came from. A node listed
                // under one parent but pointing to another is held.
                if (Dictionary(dictionary.Elements["/P"]) != parent.Dictionary) model.Issue("parent-link", "A structure element's parent pointer disagrees with its place in the tree.", id: id);
                node.Alt = Text(dictionary.Elements["/Alt"]); node.Actual = Text(dictionary.Elements["/ActualText"]);
                // Any /ActualText blocks editing, even a valid string, and its value is still kept
                // for the preview.
                if (dictionary.Elements.ContainsKey("/ActualText")) model.Issue("replacement-text", "An existing structure-level ActualText replacement may override descendants or Figure descriptions. This first editor holds that document rather than implying a reading change it cannot reliably present.", id: id);
                foreach (var key in new[] { "/Alt", "/ActualText" })
                    if (dictionary.Elements.ContainsKey(key) && Text(dictionary.Elements[key]) == null)
                        model.Issue("text-property", "An existing " + key + " value is not a supported string.", id: id);
                if ((node.Alt?.Length ?? 0) > 4000 || (node.Actual?.Length ?? 0) > 20000) model.Issue("text-limit", "A tag's alternative/replacement text exceeds this editor's bounded preview.", id: id);
                // A Figure missing both texts is reported as non-blocking, so it stays editable
                // and can receive its description through Prepare.
                if (role == "Figure" && string.IsNullOrWhiteSpace(node.Alt) && string.IsNullOrWhiteSpace(node.Actual)) model.Issue("figure-description", "This Figure has no alternative or replacement text. Supply a meaningful description; suitability needs human review.", false, id);
            }
            var page = Page(dictionary, inheritedPage, id);
            var kid = Value(dictionary.Elements["/K"]);
            // /K may be an array, a single kid or absent, and all three become one list.
            var children = kid is PdfArray a ? a.Elements.ToArray() : kid == null ? Array.Empty<PdfItem>() : new[] { kid };
            int ordinal = 0;
            foreach (var item in children)
            {
                var child = Dictionary(item);
                // Only kids typed /StructElem count as nested tags, and ordinal counts only those.
                // With /K [3, elemA, elemB] under root.1, the ids are root.1.0 and root.1.1, and 3
                // is a content item.
                if (child != null && child.Elements.GetName("/Type") == "/StructElem")
                { var c = Walk(child, node, id + "." + ordinal++, depth + 1, page); if (c != null) node.Children.Add(c); continue; }
                // Every other kid is a content item. It clears OnlyChildren even when it is
                // rejected below, so this node cannot be reordered.
                node.OnlyChildren = false;
                // A bare integer kid is an MCID on the page the node inherits or names.
                int? mcid = Integer(item); int? owningPage = page;
                // A dictionary kid must be a plain marked-content reference. Its own /Pg overrides
                // the node's page for that MCID only.
                if (Dictionary(item) is { } mcr)
                {
                    if (mcr.Elements.GetName("/Type") != "/MCR" || mcr.Elements.ContainsKey("/Stm") || mcr.Elements.ContainsKey("/StmOwn")) { model.Issue("content-reference", "Object-reference or Form-XObject structure content is read-only in this editor; no mapping is guessed.", id: id); continue; }
                    mcid = Integer(mcr.Elements["/MCID"]); owningPage = Page(mcr, page, id);
                }
                // MCIDs must lie in 0 to 100,000, which matches the 100,001-slot cap on a page's
                // parent array below.
                if (mcid is null or < 0 or > 100000 || owningPage is null) { model.Issue("mcid-reference", "A content item needs a valid page and a non-negative bounded MCID.", id: id); continue; }
                var key = (owningPage.Value, mcid.Value); node.Content.Add(key); node.Pages.Add(owningPage.Value + 1);
                // TryAdd keeps the first owner, so the later tag or repeat is the one reported.
                if (!model.Owners.TryAdd(key, node)) model.Issue("mcid-duplicate-owner", "The same page/MCID belongs to more than one tag or appears twice.", id: id, page: owningPage + 1);
            }
            // Only grouping roles can be reordered, and only when all their kids are nested
            // elements and there are at least two of them. Mixed or leaf nodes never can.
            node.Reorder = node.OnlyChildren && node.Children.Count >= 2 && role is "Root" or "Document" or "Part" or "Sect" or "Div";
            if (node.Children.Count > 0 && node.Content.Count > 0) model.Issue("mixed-kids", "A tag mixes direct marked content and nested structure elements. This first editor holds the mixed reading sequence.", id: id);
            return node;
        }
        Walk(root, null, "root", 0, null);
        // parentEntries maps each parent-tree key to its value. parentSeen tracks visited
        // number-tree nodes by identity.
        var parentEntries = new Dictionary<int, PdfItem>(); var parentSeen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var parentTree = Dictionary(root.Elements["/ParentTree"]);
        if (parentTree != null) ReadParentTree(parentTree, 0); else model.Issue("parent-tree-missing", "The tag tree has no usable structural parent map.");
        // Records which keys pages have claimed, so two pages sharing a key and entries no page
        // uses are both caught.
        var seenParent = new HashSet<int>();
        int contentLength = 0;
        for (int p = 0; p < pdf.PageCount; p++)
        {
            cancellation.ThrowIfCancellationRequested(); var page = pdf.Pages[p];
            // Once one page pushes the total past 32 MB, that page is reported and every later
            // page is skipped entirely, including its parent-map checks.
            if (contentLength > MaxContent) break;
            // Any failure while reading this page's content, other than cancellation or running
            // out of memory, becomes a blocking page-content finding. The page's parent-map checks
            // still run afterwards.
            try
            {
                var contents = page.Contents; using var data = new MemoryStream();
                foreach (var item in contents.Elements)
                {
                    // The page's content streams are decoded and joined in order, with a newline
                    // between streams so the last token of one cannot run into the first token of
                    // the next.
                    var stream = Dictionary(item)?.Stream; var decoded = stream?.UnfilteredValue ?? throw new LayoutException("Page content stream is invalid."); contentLength += decoded.Length; if (contentLength > MaxContent) throw new LayoutException("Decoded page content exceeds 32 MB.");
                    data.Write(decoded); data.WriteByte(10);
                }
                // Each key returned by the reader is stored as an MCID of this zero-based page,
                // together with its text.
                foreach (var item in AccessibilityContent.Read(data.ToArray(), page.Elements.GetDictionary("/Resources"), cancellation)) model.Content.Add((p, item.Key), item.Value);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { model.Issue("page-content", "Page content mapping is held: " + ex.Message, true, page: p + 1); }
            var parentKey = Integer(page.Elements["/StructParents"]);
            var tagged = model.Owners.Where(k => k.Key.Page == p).ToArray();
            // A page without /StructParents is acceptable only when no tag claims one of its MCIDs
            // and its content has no marked MCIDs either.
            if (parentKey is null) { if (tagged.Length != 0 || model.Content.Keys.Any(k => k.Page == p)) model.Issue("page-parent-key", "A tagged page lacks its structural parent key.", true, page: p + 1); continue; }
            // Each key may serve only one page and must map to an array. Any failure here skips
            // this page's reciprocal checks.
            if (!seenParent.Add(parentKey.Value) || !parentEntries.TryGetValue(parentKey.Value, out var entry) || Value(entry) is not PdfArray refs) { model.Issue("page-parent-array", "A page's structural parent key is duplicate, missing or does not map to an array.", true, page: p + 1); continue; }
            if (refs.Elements.Count > 100001) { model.Issue("page-parent-limit", "A page's structural parent array exceeds the supported MCID range.", true, page: p + 1); continue; }
            // This is the forward check: every slot m must name the tag owning MCID m on this
            // page. A non-dictionary slot is skipped only when it is an explicit PdfNull, and any
            // other value is reported.
            for (int m = 0; m < refs.Elements.Count; m++)
            {
                var parent = Dictionary(refs.Elements[m]);
                if (parent == null && Value(refs.Elements[m]) is PdfNull) continue;
                if (!model.Owners.TryGetValue((p, m), out var owner) || parent != owner.Dictionary) model.Issue("parent-tree-owner", "The parent map disagrees with the tag owning a page's MCID.", true, page: p + 1);
            }
            // This is the reverse check: every MCID a tag claims here needs a slot pointing back
            // to that tag. For example, a tag owning MCID 4 fails when the array has only 4
            // entries.
            foreach (var owned in tagged)
                if (owned.Key.Mcid >= refs.Elements.Count || Dictionary(refs.Elements[owned.Key.Mcid]) != owned.Value.Dictionary)
                    model.Issue("parent-tree-missing-owner", "A tagged MCID is missing its exact reciprocal parent mapping.", true, owned.Value.Id, p + 1);
        }
        // Owners and Content must hold the same page/MCID keys, and each side's extras are
        // reported. Pages skipped by the content limit contribute no content, so their tagged
        // MCIDs show up as missing.
        foreach (var owned in model.Owners) if (!model.Content.ContainsKey(owned.Key)) model.Issue("missing-content", "A tag refers to an MCID absent from its page content.", true, owned.Value.Id, owned.Key.Page + 1);
        foreach (var item in model.Content) if (!model.Owners.ContainsKey(item.Key)) model.Issue("orphan-content", "A marked-content MCID has no unique matching structure element.", true, page: item.Key.Page + 1);
        foreach (var parent in parentEntries.Keys) if (!seenParent.Contains(parent)) model.Issue("unsupported-parent-entry", "The parent map includes non-page/object mappings not supported by this editor.");
        // Nodes were added in pre-order, so walking them in reverse finishes every child before
        // its parent. Each parent absorbs its children's pages and builds its preview from its own
        // MCID text followed by its children's previews, unless ActualText replaces it. Previews
        // over 20,000 characters are cut.
        foreach (var n in model.Nodes.AsEnumerable().Reverse()) { foreach (var c in n.Children) n.Pages.UnionWith(c.Pages); var actual = n.Actual ?? string.Join(" ", n.Content.Select(c => model.Content.GetValueOrDefault(c, "")).Concat(n.Children.Select(c => c.Extracted))).Trim(); n.Extracted = actual.Length <= 20000 ? actual : actual[..20000] + " [preview truncated]"; }
        model.Issue("human-review", "Supported structural links were inspected, not PDF/UA compliance. Review meaningful order and figure descriptions with assistive technology before delivery.", false);
        // Reads the parent number tree into parentEntries. Leaf /Nums arrays hold key-value pairs.
        // /Kids are followed down to depth 20, and each node is visited only once, by identity.
        void ReadParentTree(PdfDictionary tree, int depth)
        {
            cancellation.ThrowIfCancellationRequested();
            if (parentSeen.Count >= MaxNodes || parentEntries.Count > 100000) { model.Issue("parent-tree-limit", "The parent number tree exceeds this editor's 5,000-node or 100,000-entry limit.", true); return; }
            if (depth > 20 || !parentSeen.Add(tree)) { model.Issue("parent-tree-cycle", "The parent number tree is cyclic or too deeply nested.", true); return; }
            if (tree.Elements.ContainsKey("/Nums") && tree.Elements.ContainsKey("/Kids")) model.Issue("parent-tree-shape", "A parent number-tree node has both entries and child nodes.", true);
            if (tree.Elements["/Nums"] is { } nums)
            {
                // An odd count means a key without a value. A leaf with more than 40,000 elements
                // is refused outright.
                if (Value(nums) is not PdfArray values || values.Elements.Count % 2 != 0 || values.Elements.Count > 40_000) { model.Issue("parent-tree-numbers", "The parent number tree has malformed or excessive entries.", true); return; }
                // Keys must be integers from 0 to 100,000 and unique across the whole tree. The
                // first value for a key is kept, and later duplicates are reported.
                for (int i = 0; i < values.Elements.Count; i += 2)
                    if (Integer(values.Elements[i]) is int k && k is >= 0 and <= 100_000 && parentEntries.TryAdd(Integer(values.Elements[i]).Value, values.Elements[i + 1])) continue;
                    else model.Issue("parent-tree-key", "The parent number tree contains an invalid or duplicate key.");
            }
            if (tree.Elements["/Kids"] is { } kids)
            {
                if (Value(kids) is not PdfArray children || children.Elements.Count > 1000) { model.Issue("parent-tree-kids", "The parent number tree has invalid children."); return; }
                foreach (var child in children.Elements)
                    if (Dictionary(child) is { } d) ReadParentTree(d, depth + 1); else model.Issue("parent-tree-child", "A parent number-tree child is not a dictionary.");
            }
        }
        return model;
    }
    /// <summary>
    /// Reopens the source in Modify mode and runs the same Read, so the model's dictionaries are
    /// the live objects that get saved. Any invalid item throws before saving, so a partly applied
    /// patch is never returned.
    /// </summary>
    public static AccessibilityPreparation Prepare(PdfJob source, AccessibilityPatch patch, CancellationToken cancellation = default)
    {
        // The patch carries the hash of the inspection it was built from. A different hash means
        // node ids may point to different tags.
        if (patch.ExpectedSha256 != source.Sha256) throw new LayoutException("The reading-order review belongs to a different PDF revision. Inspect the current document again.");
        using var data = new MemoryStream(source.SourceBytes());
        using var pdf = PdfReader.Open(data, PdfDocumentOpenMode.Modify);
        var model = Read(source, pdf, cancellation);
        var before = model.Report(source.Sha256);
        if (!before.CanEdit) throw new LayoutException("Existing tagging cannot be edited safely: " + string.Join(" ", before.Findings.Where(f => f.Blocking).Take(3).Select(f => f.Detail)));
        var orders = patch.SiblingOrders ?? Array.Empty<AccessibilitySiblingOrder>();
        var alts = patch.FigureAltEdits ?? Array.Empty<AccessibilityFigureAlt>();
        // Each parent and each Figure may be targeted only once, so duplicates are refused instead
        // of letting a later edit win.
        if (orders.Length > 500 || alts.Length > 500 || orders.Select(o => o.ParentId).Distinct().Count() != orders.Length || alts.Select(a => a.NodeId).Distinct().Count() != alts.Length) throw new LayoutException("Use at most 500 distinct sibling edits and 500 distinct figure descriptions, with no duplicate targets.");
        var nodes = model.Nodes.ToDictionary(n => n.Id);
        bool changed = false;
        foreach (var item in orders)
        {
            cancellation.ThrowIfCancellationRequested();
            // The new order must list exactly the node's current child ids, each once. For
            // example, children root.0 and root.1 accept [root.1, root.0] but not [root.1] or
            // [root.1, root.1].
            if (!nodes.TryGetValue(item.ParentId, out var parent) || !parent.Reorder || item.ChildIds == null || item.ChildIds.Length != parent.Children.Count || item.ChildIds.Distinct().Count() != parent.Children.Count || !item.ChildIds.ToHashSet().SetEquals(parent.Children.Select(c => c.Id))) throw new LayoutException("Reading-order changes must be an exact permutation of all supported siblings under the same existing parent. No deletion or reparenting is allowed.");
            // An order equal to the current one is skipped and is not counted as a change.
            if (item.ChildIds.SequenceEqual(parent.Children.Select(c => c.Id))) continue;
            // /K is rebuilt from the kids' indirect references. Nothing is dropped, because
            // Reorder implies every kid was a walked StructElem and the clean Read guarantees each
            // one has a reference.
            var array = new PdfArray(pdf); foreach (var id in item.ChildIds) array.Elements.Add(nodes[id].Dictionary.Reference);
            parent.Dictionary.Elements["/K"] = array; changed = true;
        }
        foreach (var alt in alts)
        {
            if (!nodes.TryGetValue(alt.NodeId, out var node) || node.Role != "Figure")
                throw new LayoutException("Alternative-description editing is available only for existing Figure tags.");
            // Tab, newline and carriage return are the only control characters allowed.
            if (string.IsNullOrWhiteSpace(alt.Alt) || alt.Alt.Length > 4000 || alt.Alt.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r'))
                throw new LayoutException("Enter a meaningful Figure description of 1–4,000 characters, without unsupported control characters. Decorative-artifact retagging is outside this editor.");
            // Writing text identical to the current /Alt is skipped and is not counted as a
            // change.
            if (node.Alt != alt.Alt) { node.Dictionary.Elements.SetString("/Alt", alt.Alt); changed = true; }
        }
        // With nothing changed, the original job is returned and its inspection serves as both
        // before and after.
        if (!changed) return new(source, before, before, false);
        cancellation.ThrowIfCancellationRequested();
        // The catalog's metadata stream, if present, is decoded and handed to the save call
        // together with the document.
        var metadata = pdf.Internals.Catalog.Elements.GetDictionary("/Metadata")?.Stream?.UnfilteredValue;
        var output = PdfJob.FromBytes(PdfSaveCompatibility.Save(pdf, metadata), source.SourcePath);
        // The saved bytes are inspected as a fresh document, so every check runs on the output
        // rather than on the in-memory edits.
        var after = Inspect(output, cancellation);
        if (!after.CanEdit) throw new LayoutException("The edited structure did not pass its reciprocal mapping checks. No result was accepted.");
        return new(output, before, after, true);
    }
}
