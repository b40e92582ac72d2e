/*
 * Opens copies of PDF bytes to read or rewrite their outline tree, page-label number tree and link
 * annotations. Inspect opens the bytes for import and never saves them. It maps every page
 * dictionary to its one-based number, then walks bookmarks, labels and links, collecting the
 * entries it can represent plus capped findings. Links and Apply reopen the bytes in modify mode
 * and return a new PdfJob, so the caller's job is left untouched. ReadBookmarks is Inspect without
 * the link pass. CopySupportedMap works on two already-open documents and places copied bookmarks
 * on the output page with the same index.
 */
using System.Globalization;
using RenraVik.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
namespace RenraVik.Pdf;
/// <summary>Reads and edits bounded PDF bookmarks, page labels and visible web-link actions.</summary>
public static class DocumentNavigation
{
    /// <summary>Reports supported bookmarks, page labels and web links plus explicit limitations.</summary>
    public static NavigationInspection Inspect(PdfJob source, System.Threading.CancellationToken cancellation = default, bool includeLinks = true)
    {
        using var stream = new MemoryStream(source.SourceBytes());
        using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
        var bookmarks = new List<BookmarkEntry>(); var links = new List<NavigationLink>(); var issues = new List<NavigationIssue>(); var linkCounts = new List<NavigationPageLinkCount>();
        int bookmarkCount=0, linkCount=0, unsupportedBookmarks=0, unsupportedPageLabels=0, unsupportedLinks=0;
        // Keys compare by reference. A destination counts as a page only when its resolved first
        // element is the very same dictionary object as one of the document's pages; equal
        // contents are not enough.
        var pageNumbers = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < document.PageCount; i++) pageNumbers[document.Pages[i]] = i + 1;
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        // Findings are capped: the 5,001st finding throws and aborts the whole inspection rather
        // than returning a truncated list.
        void AddIssue(string group, string code, string detail, int? page = null)
        { if (issues.Count >= 5000) throw new LayoutException("Navigation inspection exceeds 5,000 findings. Use the authoring editor to simplify the navigation."); issues.Add(new(group, code, detail, page)); }
        static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item;
        static PdfDictionary? Dictionary(PdfItem? item) => Resolve(item) as PdfDictionary;
        // Non-string titles become empty here, so they later fail the whitespace check and the
        // bookmark is reported as unsupported.
        static string TextValue(PdfItem? item) => Resolve(item) is PdfString text ? text.Value : "";
        // Only array destinations with at least two elements whose first element resolves to a
        // known page give a number. For example, [thirdPage /XYZ null null null] returns 3. Named
        // destinations and unknown pages return null.
        int? Destination(PdfItem? value)
        {
            if (Resolve(value) is not PdfArray destination || destination.Elements.Count < 2 || Dictionary(destination.Elements[0]) is not { } page || !pageNumbers.TryGetValue(page, out int number)) return null;
            return number;
        }
        // Walks one sibling chain through /Next and recurses into /First. depth counts raw nesting
        // for the 20-level limit. supportedDepth counts only supported ancestors, so children of a
        // skipped bookmark move up a level: under supported A (level 0) and unsupported B, B's
        // supported child C gets level 1.
        void Read(PdfItem? first, int depth, int supportedDepth)
        {
            if (depth > 20) throw new LayoutException("Bookmark nesting exceeds 20 levels. Simplify the tree in its authoring editor.");
            // The visited set is shared by the whole tree, so a link back into any branch ends
            // that sibling chain. The null-forgiving advance runs only after the body has
            // confirmed the item is a dictionary.
            for (PdfItem? item = first; item is not null; item = Dictionary(item)!.Elements["/Next"]) { cancellation.ThrowIfCancellationRequested(); if (Dictionary(item) is not { } outline) { unsupportedBookmarks++; AddIssue("Bookmarks", "bookmark-object", "A malformed bookmark object cannot be represented; replacing bookmarks discards it."); return; } if (!visited.Add(outline)) { unsupportedBookmarks++; AddIssue("Bookmarks", "bookmark-cycle", "A repeated/cyclic bookmark reference was stopped; replacing bookmarks discards that structure."); return; }
                // Every outline visited counts toward the limit, supported or not.
                if (++bookmarkCount > 5000) throw new LayoutException("Bookmark tree exceeds 5,000 entries.");
                string title = TextValue(outline.Elements["/Title"]);
                var action = Dictionary(outline.Elements["/A"]);
                // /Dest is used only when there is no /A. With an action, only a GoTo's /D is
                // read; any other action type yields null and the bookmark becomes unsupported.
                PdfItem? destinationValue = action is null ? outline.Elements["/Dest"] : action.Elements.GetName("/S") == "/GoTo" ? action.Elements["/D"] : null;
                int? destination = Destination(destinationValue);
                bool supported = destination is not null && !string.IsNullOrWhiteSpace(title) && title.Length <= 250 && !title.Any(char.IsControl);
                // Marks details that replacement would lose: extra action keys, an /A that is not
                // a dictionary, any outline key outside the structural list, non-zero /F flags, or
                // a negative /Count.
                bool unsupportedBookmarkDetail = (action is not null && action.Elements.Keys.Any(k => k is not ("/S" or "/D"))) || (outline.Elements.ContainsKey("/A") && action is null) || outline.Elements.Keys.Any(k => k is not ("/Title" or "/First" or "/Count" or "/Parent" or "/Prev" or "/Next" or "/Last" or "/Dest" or "/A" or "/F")) || outline.Elements.GetInteger("/F") != 0 || outline.Elements.GetInteger("/Count") < 0;
                // The only explicit destination without details is exactly [page /XYZ null null
                // null]. A two-element [page /Fit] or a set coordinate or zoom is flagged.
                if (Resolve(destinationValue) is PdfArray explicitDestination && (explicitDestination.Elements.Count != 5 || Resolve(explicitDestination.Elements[1]) is not PdfName { Value: "/XYZ" } || explicitDestination.Elements.Skip(2).Any(v => Resolve(v) is not PdfNull))) unsupportedBookmarkDetail = true;
                if (!supported) { unsupportedBookmarks++; AddIssue("Bookmarks", "bookmark-unsupported", "A bookmark has an unsupported named/action destination, invalid title or invalid page. Its target/payload is not executed or returned; replacing bookmarks discards it."); }
                else { bookmarks.Add(new(destination!.Value, title, supportedDepth)); if (unsupportedBookmarkDetail) { unsupportedBookmarks++; AddIssue("Bookmarks", "bookmark-view-style", "A page bookmark has view, action, style or closed-state details outside the editable model. Replacing bookmarks keeps only page/title/hierarchy and resets those details.", destination); } }
                // Children are visited even under an unsupported parent, so they can still be
                // returned.
                if (outline.Elements["/First"] is { } child) Read(child, depth + 1, supported ? supportedDepth + 1 : supportedDepth);
            }
        }
        var outlines = Dictionary(document.Internals.Catalog.Elements["/Outlines"]);
        if (outlines is not null)
        {
            // The root may hold only /Type, /First, /Last and /Count. A /Last without a /First is
            // also reported as incomplete.
            if (outlines.Elements.Keys.Any(k => k is not ("/Type" or "/First" or "/Last" or "/Count")) || (outlines.Elements["/First"] is null && outlines.Elements["/Last"] is not null)) { unsupportedBookmarks++; AddIssue("Bookmarks", "bookmark-tree-details", "The bookmark root has unsupported or incomplete details which replacement discards."); }
            Read(outlines.Elements["/First"], 0, 0);
        }
        else if (document.Internals.Catalog.Elements["/Outlines"] is not null) { unsupportedBookmarks++; AddIssue("Bookmarks", "bookmark-tree", "The bookmark tree is malformed; replacing bookmarks discards it."); }
        // presentLabels records the key even when the tree is unreadable, so callers can tell "no
        // labels" from "labels that could not be read"; pageLabels is null in both cases.
        string[]? pageLabels = null; bool presentLabels = document.Internals.Catalog.Elements.ContainsKey("/PageLabels"); if (presentLabels)
        {
            var labelTree = Dictionary(document.Internals.Catalog.Elements["/PageLabels"]);
            var nums = labelTree is null ? null : Resolve(labelTree.Elements["/Nums"]) as PdfArray;
            // Only a flat /Nums list with exactly one pair per page qualifies. A three-page
            // document needs six elements: 0, <</P(a)>>, 1, <</P(b)>>, 2, <</P(c)>>. Trees with
            // /Kids or sparse ranges fail here.
            bool supportedLabels = labelTree is not null && labelTree.Elements.Keys.All(k => k == "/Nums") && nums is not null && nums.Elements.Count == document.PageCount * 2;
            var labels = new string[document.PageCount];
            if (supportedLabels)
            {
                // Each key must equal its page index, and each entry must hold only a /P string. A
                // /S numbering style or a control character stops the loop, and the partly filled
                // array is discarded.
                for (int i = 0; i < document.PageCount; i++) { cancellation.ThrowIfCancellationRequested(); var entry = Dictionary(nums!.Elements[i * 2 + 1]); if (Resolve(nums.Elements[i * 2]) is not PdfInteger key || key.Value != i || entry is null || entry.Elements.Keys.Any(k => k != "/P") || Resolve(entry.Elements["/P"]) is not PdfString label || label.Value.Length > 100 || label.Value.Any(char.IsControl)) { supportedLabels = false; break; } labels[i] = label.Value; }
            }
            if (supportedLabels) pageLabels = labels;
            else { unsupportedPageLabels=1; AddIssue("PageLabels", "page-label-tree", "Existing page labels are not a complete direct string-label list. Numbering styles, sparse/nested trees and malformed entries are not guessed; replacing labels discards the entire prior number tree."); }
        }
        // With includeLinks false this loop never runs, so LinkCounts comes back empty.
        for (int pageIndex = 0; includeLinks && pageIndex < document.PageCount; pageIndex++)
        {
            cancellation.ThrowIfCancellationRequested(); var page = document.Pages[pageIndex]; int pageLinks = 0, pageSupported = 0, pageProblems = 0;
            // Pages without /Annots, like those with a malformed array, get no LinkCounts entry
            // because they continue before the add.
            if (page.Elements["/Annots"] is not { } annotationsValue) continue;
            if (Resolve(annotationsValue) is not PdfArray annotations) { unsupportedLinks++; AddIssue("Links", "annotation-array", "The page annotation array is malformed and cannot be inspected.", pageIndex + 1); continue; }
            if (annotations.Elements.Count > 10000) throw new LayoutException("A page exceeds 10,000 annotations; simplify it before navigation inspection.");
            foreach (var annotationItem in annotations.Elements)
            {
                cancellation.ThrowIfCancellationRequested(); if (Dictionary(annotationItem) is not { } annotation) { unsupportedLinks++; AddIssue("Links", "annotation-object", "An invalid annotation object cannot be classified.", pageIndex + 1); continue; }
                // Non-link annotations are neither counted nor reported.
                if (annotation.Elements.GetName("/Subtype") != "/Link") continue;
                if (++linkCount > 5000) throw new LayoutException("Navigation inspection exceeds 5,000 links.");
                pageLinks++;
                // Issues recorded after this point decide whether this link counts as a page
                // problem.
                int issuesBefore = issues.Count;
                var rect = Resolve(annotation.Elements["/Rect"]) as PdfArray;
                // Integers and reals are accepted; anything else becomes NaN so the finite check
                // below rejects it.
                double[] values = rect?.Elements.Count == 4 ? rect.Elements.Select(v => Resolve(v) is PdfInteger i ? i.Value : Resolve(v) is PdfReal r ? r.Value : double.NaN).ToArray() : [];
                // This path counts the page problem itself and skips the later comparison, so the
                // link is counted once.
                if (values.Length != 4 || values.Any(v => !double.IsFinite(v))) { unsupportedLinks++; pageProblems++; AddIssue("Links", "link-rectangle", "A link has an invalid PDF rectangle and is not returned as a supported link.", pageIndex + 1); continue; }
                var action = Dictionary(annotation.Elements["/A"]);
                // A page destination takes priority; a URI is considered only when there is none.
                int? destinationPage = action is not null ? (action.Elements.GetName("/S") == "/GoTo" ? Destination(action.Elements["/D"]) : null) : Destination(annotation.Elements["/Dest"]);
                string url = action?.Elements.GetName("/S") == "/URI" ? TextValue(action.Elements["/URI"]) : "";
                bool web = url.Length is > 0 and <= 4096 && !url.Any(char.IsControl) && Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme is "http" or "https");
                if (destinationPage is not null) { links.Add(new(pageIndex + 1, values, "Page", destinationPage)); pageSupported++; }
                else if (web) { links.Add(new(pageIndex + 1, values, "Web", null, url)); pageSupported++; }
                else { unsupportedLinks++; AddIssue("Links", "link-action", "A named, file, script, non-web or malformed link target is unsupported. Its payload is not returned or executed.", pageIndex + 1); }
                // Chained or additional actions are flagged even on a link that was returned as
                // supported.
                if (annotation.Elements.ContainsKey("/AA") || action?.Elements.ContainsKey("/Next") == true) { unsupportedLinks++; AddIssue("Links", "link-additional-action", "This link contains additional/chained actions. They are not returned or executed. Bookmark/label editing does not remove or sanitize them; removing this link discards its actions.", pageIndex + 1); }
                if (issues.Count > issuesBefore) pageProblems++;
            }
            // pageLinks counts every /Link annotation, pageSupported those returned, and
            // pageProblems those with at least one finding.
            linkCounts.Add(new(pageIndex + 1, pageLinks, pageSupported, pageProblems));
        }
        return new([.. bookmarks], pageLabels, presentLabels, [.. links], bookmarkCount, linkCount, [.. issues], unsupportedBookmarks, unsupportedPageLabels, unsupportedLinks) { LinkCounts = [.. linkCounts] };
    }

    /// <summary>Adds a web link or removes all existing links on selected pages.</summary>
    public static PdfJob Links(PdfJob source, ToolRequest request, System.Threading.CancellationToken cancellation = default)
    {
        if (request.Option is not (0 or 1)) throw new LayoutException("Link operation is 0 to add a web link or 1 to remove all links on the selected pages.");
        // Adding requires an absolute http or https address with a host, no whitespace or control
        // characters, and no user information such as user:pass@.
        if (request.Option == 0 && (string.IsNullOrWhiteSpace(request.Text) || request.Text.Length > 4096 || request.Text.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) || !Uri.TryCreate(request.Text, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http") || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))) throw new LayoutException("Enter a complete http:// or https:// website address of at most 4,096 characters, with a host and no whitespace, controls or embedded username/password. The address is stored, never opened.");
        using var inputStream = new MemoryStream(source.SourceBytes()); using var document = PdfReader.Open(inputStream, PdfDocumentOpenMode.Modify);
        // The indices are used zero-based (page numbers are pageIndex + 1) and are bounded by the
        // source job's page count.
        foreach (int pageIndex in PageRange.Parse(request.Range, source.Pages.Count))
        {
            cancellation.ThrowIfCancellationRequested(); var page = document.Pages[pageIndex]; var annotationsValue = page.Elements.GetArray("/Annots");
            // An /Annots key that yields no array rejects the whole operation, so nothing is
            // saved.
            if (page.Elements.ContainsKey("/Annots") && annotationsValue is null) throw new LayoutException($"Page {pageIndex + 1}: the annotation array is malformed. Repair it in the authoring editor before changing links.");
            // Edits go to a new array assigned only to this page. The original array object stays
            // as it was for anything else that references it.
            if (annotationsValue is not null) { var replacement = new PdfArray(document); foreach (var item in annotationsValue.Elements) replacement.Elements.Add(item); annotationsValue = replacement; }
            if (request.Option == 1)
            {
                // Only link annotations are dropped from the page's annotation array; all other annotations stay.
                if (annotationsValue is not null) { for (int i = annotationsValue.Elements.Count - 1; i >= 0; i--) { var existing = annotationsValue.Elements.GetDictionary(i); if (existing is null) throw new LayoutException($"Page {pageIndex + 1}: an annotation cannot be classified. No link changes were saved."); if (existing.Elements.GetName("/Subtype") == "/Link") annotationsValue.Elements.RemoveAt(i); } page.Elements["/Annots"] = annotationsValue; }
                // Removal never adds a link, even when rectangle values are supplied.
                continue;
            }
            var sourcePage = source.Pages[pageIndex]; var size = sourcePage.Size(BoxKind.Crop);
            // A and B are offsets and C and D the size, in millimetres, within the crop box. On a
            // 210 × 297 crop box, A 10 with C 50 gives a right edge of 60 and passes.
            double[] rectangle = [request.A, request.B, request.C, request.D]; if (rectangle.Any(v => !double.IsFinite(v)) || request.A < 0 || request.B < 0 || request.C <= 0 || request.D <= 0 || request.A + request.C > size.Width || request.B + request.D > size.Height) throw new LayoutException($"Page {pageIndex + 1}: the clickable rectangle must fit within {size.Width:0.###} × {size.Height:0.###} mm.");
            // Link rectangles use the final displayed, CropBox-relative coordinates after rotation.
            var settings = new LayoutSettings { SheetWidth = size.Width, SheetHeight = size.Height, Box = BoxKind.Crop };
            // The page is placed at full crop size, scale 1, with its own rotation. Direct inverts
            // the resulting matrix m to go from displayed position back to page space.
            var placement = new Placement(0, pageIndex, 0, 0, size.Width, size.Height, 1, sourcePage.Rotation, 0, 0, size.Width, size.Height); var m = Imposer.Transform(sourcePage, placement, settings);
            // A zero determinant yields non-finite corners, which the check below rejects.
            double determinant = m.A * m.D - m.B * m.C;
            (double X, double Y) Direct(double x, double y) { double displayX = Units.Pt(x) - m.E, displayY = Units.Pt(size.Height - y) - m.F; return ((m.D * displayX - m.C * displayY) / determinant, (-m.B * displayX + m.A * displayY) / determinant); }
            var direct = (new[] { Direct(rectangle[0], rectangle[1]), Direct(rectangle[0] + rectangle[2], rectangle[1]), Direct(rectangle[0], rectangle[1] + rectangle[3]), Direct(rectangle[0] + rectangle[2], rectangle[1] + rectangle[3]) });
            // All four corners are mapped and their bounding box is kept, because rotation can
            // swap which corner is lowest or leftmost.
            double[] transformed = [direct.Min(p => p.X), direct.Min(p => p.Y), direct.Max(p => p.X), direct.Max(p => p.Y)];
            // A box that collapses to zero width or height after inversion is refused rather than
            // written.
            if (transformed.Any(v => !double.IsFinite(v)) || transformed[2] <= transformed[0] || transformed[3] <= transformed[1]) throw new LayoutException($"Page {pageIndex + 1}: the clickable rectangle cannot be represented at this PDF coordinate scale. Normalize the page in the authoring editor first.");
            // /Rect is written as a literal with up to 16 decimals in invariant culture, so no
            // locale comma or exponent appears. A /Border of 0 0 0 draws no visible frame.
            var annotation = new PdfDictionary(document); annotation.Elements.SetName("/Type", "/Annot"); annotation.Elements.SetName("/Subtype", "/Link"); annotation.Elements["/P"] = page.Reference!; annotation.Elements["/Rect"] = new PdfLiteral("[" + string.Join(' ', transformed.Select(v => v.ToString("0.################", CultureInfo.InvariantCulture))) + "]"); annotation.Elements["/Border"] = new PdfArray(document, new PdfInteger(0), new PdfInteger(0), new PdfInteger(0));
            // The address is stored exactly as entered. AddObject makes the annotation indirect so
            // its reference can be added to the array below.
            var action = new PdfDictionary(document); action.Elements.SetName("/S", "/URI"); action.Elements.SetString("/URI", request.Text); annotation.Elements["/A"] = action; document.Internals.AddObject(annotation);
            // A page with no annotations gets a new array holding only this link.
            annotationsValue ??= new PdfArray(document); annotationsValue.Elements.Add(annotation.Reference!); page.Elements["/Annots"] = annotationsValue;
        }
        // The source path is carried over to the new job.
        cancellation.ThrowIfCancellationRequested(); return PdfJob.FromBytes(PdfSaveCompatibility.Save(document), source.SourcePath);
    }

    /// <summary>Returns bounded one-based outline entries; unsupported or malformed entries are skipped.</summary>
    public static (BookmarkEntry[] Bookmarks, int UnsupportedEntries) ReadBookmarks(PdfJob source)
    {
        // The link pass is skipped; only bookmark findings are needed.
        var inspection = Inspect(source, includeLinks: false);
        return (inspection.Bookmarks, inspection.UnsupportedBookmarks);
    }

    /// <summary>Replaces the outline tree and/or direct page-label number tree.</summary>
    public static PdfJob Apply(PdfJob source, NavigationChanges changes)
    {
        if (changes is null) throw new LayoutException("Choose bookmark and/or page-label changes.");
        using var input = new MemoryStream(source.SourceBytes());
        using var document = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
        // A null Bookmarks leaves the outline untouched, while an empty array removes every
        // bookmark.
        if (changes.Bookmarks is { } supplied)
        {
            if (supplied.Length > 5000) throw new LayoutException("Use at most 5,000 bookmarks.");
            // The catalog entry and the outline collection are both cleared before rebuilding.
            document.Internals.Catalog.Elements.Remove("/Outlines"); document.Outlines.Clear();
            // parents[L] receives level-L bookmarks. For levels 0, 1, 1, 0, the two level-1
            // entries go under the first bookmark and the last returns to the root.
            var parents = new List<PdfOutlineCollection>{ document.Outlines }; int previous = -1;
            foreach (var entry in supplied)
            {
                // Because previous starts at -1, the first bookmark must be level 0, and each
                // later level can rise by at most one.
                if (entry is null || entry.Page is < 1 || entry.Page > document.PageCount || string.IsNullOrWhiteSpace(entry.Title) || entry.Title.Length > 250 || entry.Title.Any(char.IsControl) || entry.Level is < 0 or > 20 || entry.Level > previous + 1) throw new LayoutException("Bookmarks need a valid page, a printable title of 1–250 characters and a level that increases by at most one. The first bookmark is level 0.");
                // Return to the correct parent before adding a sibling or an uncle bookmark.
                while (parents.Count > entry.Level + 1) parents.RemoveAt(parents.Count - 1);
                var outline = parents[entry.Level].Add(entry.Title, document.Pages[entry.Page - 1], true); parents.Add(outline.Outlines); previous = entry.Level;
            }
        }
        // A null PageLabels leaves any existing label tree unchanged.
        if (changes.PageLabels is { } labels)
        {
            if (labels.Length != document.PageCount || labels.Any(l => l is null || l.Length > 100 || l.Any(char.IsControl))) throw new LayoutException("Provide exactly one printable label per PDF page, each at most 100 characters; empty labels are permitted.");
            // The PDF label scheme defines consecutive logical pages; one label per original page is stored explicitly.
            var tree = new PdfDictionary(document);
            var nums = new PdfArray(document);
            // Every page gets key i and only a /P prefix with no /S style. This is exactly the
            // shape Inspect accepts, so the labels read back as supported.
            for (int i = 0; i < labels.Length; i++) { nums.Elements.Add(new PdfInteger(i)); var entry = new PdfDictionary(document); entry.Elements.SetString("/P", labels[i]); nums.Elements.Add(entry); }
            tree.Elements["/Nums"] = nums; document.Internals.Catalog.Elements["/PageLabels"] = tree;
        }
        // The whole number tree is replaced, and the result becomes a new job with the source
        // path.
        using var output = new MemoryStream(); document.Save(output, false); return PdfJob.FromBytes(output.ToArray(), source.SourcePath);
    }

    /// <summary>Copies bounded supported outline/page-label structure from an input document to a newly imposed output.</summary>
    public static void CopySupportedMap(PdfDocument input, PdfDocument output)
    {
        // The count is shared across all recursion levels, so the 5,000 limit applies to the whole
        // tree.
        int visited = 0;
        void Copy(PdfOutlineCollection source, PdfOutlineCollection target, int depth = 0)
        {
            if (depth > 20) throw new LayoutException("Bookmark nesting exceeds 20 levels.");
            foreach (var item in source)
            {
                if (++visited > 5000) throw new LayoutException("Bookmark tree exceeds 5,000 entries.");
                int page = -1;
                // Pages are matched by object ID. Any exception during the lookup is swallowed,
                // leaving page at -1.
                try { for (int i = 0; i < input.PageCount; i++) if (input.Pages[i].Reference?.ObjectID == item.DestinationPage?.Reference?.ObjectID) { page = i; break; } } catch { }
                // An unmatched bookmark is skipped together with all its children. A matched one
                // lands on the output page with the same index, so the output needs at least as
                // many pages.
                if (page >= 0) { var copy = target.Add(item.Title, output.Pages[page], item.Opened); Copy(item.Outlines, copy.Outlines, depth + 1); }
            }
        }
        Copy(input.Outlines, output.Outlines);
        // Only a /Nums array directly on the label dictionary is considered.
        if (input.Internals.Catalog.Elements.GetDictionary("/PageLabels")?.Elements.GetArray("/Nums") is { } nums)
        {
            // Preserve only this supported direct number-list tree.
            var labels = new PdfDictionary(output); var replacement = new PdfArray(output); bool supported = true;
            // A non-integer key, a non-dictionary entry or any /S style stops the copy. Keys and
            // /P strings are copied as they are, and a trailing unpaired element is ignored.
            for (int i = 0; i + 1 < nums.Elements.Count; i += 2) { if (nums.Elements[i] is not PdfInteger key || nums.Elements.GetDictionary(i + 1) is not { } entry || entry.Elements.ContainsKey("/S")) { supported = false; break; } replacement.Elements.Add(new PdfInteger(key.Value)); var copyEntry = new PdfDictionary(output); copyEntry.Elements.SetString("/P", entry.Elements.GetString("/P")); replacement.Elements.Add(copyEntry); }
            // When the list is unsupported, the output gets no page labels at all.
            if (supported) { labels.Elements["/Nums"] = replacement; output.Internals.Catalog.Elements["/PageLabels"] = labels; }
        }
    }
}
