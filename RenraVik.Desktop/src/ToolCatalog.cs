/*
 * Holds the fixed list of workspace commands and derives, on each read, the subset that the
 * current edition shows. Each entry gives a command id, its group, title, description, a short
 * text diagram and the input fields it asks for. Each field gives a key, a label, default text and
 * a help line. Available filters All by a fixed set of hidden ids and by ProductContext.Allows. In
 * the office edition it also moves print-preparation commands into a different group. The shown
 * code only reads All and never writes to it, so every read of Available starts from the same
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenraVik.App;

/// <summary>Complete workspace command set.</summary>
public static class ToolCatalog
{
    /// <summary>
    /// Builds a new array on every read, keeping the order of All. Five ids are always dropped,
    /// whatever the edition: "easy-production", "gang-planner", "production",
    /// "registration-capture" and "scancleanup". Any other entry stays only when
    /// ProductContext.Allows returns true for its id. When ProductContext.IsOffice is true, an
    /// entry in "Prepare for print" is copied with `with`, so its group reads "Document checks" and
    /// the entry in All is left as it is. For example, an allowed "inkproof" in the office edition
    /// appears under "Document checks". The hidden-id test runs first, so the &amp;&amp;
    /// short-circuit means Allows is never called for those five ids.
    /// </summary>
    public static ToolSpec[] Available => All.Where(t => t.Id is not "easy-production" and not "gang-planner" and not "production" and not "registration-capture" and not "scancleanup" && ProductContext.Allows(t.Id)).Select(t => ProductContext.IsOffice && t.Group == "Prepare for print"
        ? t with { Group = "Document checks" } : t).ToArray();
    /// <summary>
    /// Entries are positional ToolSpec records: id, group, title, description, diagram text, then
    /// the input fields. The diagram may span several lines with "\n", as in "nup" and "tile".
    /// Field keys are shared across commands, but their meaning differs per entry. "Option" is the
    /// direction in "join", the type size in "text" and the template mode in "variable". The ids
    /// are the strings that Available checks, so renaming one changes whether that command is
    /// hidden or allowed. Entries that Available never shows, such as "production", are still
    /// present here for any code that reads All directly.
    /// </summary>
    public static readonly ToolSpec[] All =
    [
        new("reviewed-import", "Documents", "Open / import with review",
            "Capture PDF, images or Office documents; prepare a working PDF, read the report, review and record approval for converted input.",
            "capture → prepare → report / proof → accept", []),
        new("easy-production", "Production", "Easy production · NCR, cards & gang sheets",
            "Prepare 2–5-part NCR, cards, tent cards, postcards, bookmarks and other small jobs; capture CSV text and preview the finished stack.",
            "artwork → quantities / positions → sheet → proof → export", []),
        new("gang-planner", "Production", "Order pool & Gang Run Planner",
            "Queue business cards, bookmarks, tickets, leaflets and 2–5-part NCR; compare compatible gangs, freeze job bags and retain numbering through partial runs.",
            "incoming orders → compare → proof → release → finish → actuals", []),
        new("document-assembly", "Office", "Assemble open documents",
            "Append, insert or interleave ranges from open documents using a reviewed page map. Choose any open destination or a new document.",
            "sources → ordered map → preview → document", []),
        new("written-reports", "Prepare for print", "Source and output reports",
            "Write PDF/text reports on exact source revisions or actual written output files, including checks, geometry, colour evidence and unperformed checks.",
            "inspect exact PDF → report → save", []),
        new("book-cover", "Finishing", "Book Cover Imposer",
            "Assemble paperback covers, case wraps or dust jackets using supplied measurements and reviewed source artwork. Preview the flat cover, guide and actual-size renravik.",
            "back · spine · front → complete cover", []),
        new("job-steps", "Job steps", "Edit applied job steps",
            "Retain inputs, settings and results. Edit earlier operations, recalculate later steps and review the new revision before applying.",
            "input → steps → review → result", []),
        new("sheet-edit", "Job steps", "Edit renravik artwork",
            "Choose source pages, all sheet artwork, selected placements or the whole sheet including marks, then review the actual result.",
            "source → layout → sheet edits", []),
        new("flattening", "Prepare for print", "Flatten & revise proof",
            "Review forms/comments, selected layer appearance or explicit page raster conversion using installed engines. Retain the exact revised PDF and renew its proof.",
            "choose appearance → compare → revise proof", []),
        new("inkproof", "Prepare for print", "Ink plates & overprint",
            "Render actual CMYK and spot plates with an installed Ghostscript engine. Inspect composited ink coverage, pointer values and explicit colour settings.",
            "render plates → inspect ink → record settings", []),
        new("objectedit", "Advanced processing", "Edit text & placed objects",
            "Move/scale supported text objects and individual image/Form placements. Replace supported existing text glyphs; review the exact result.",
            "select object → edit → compare → reproof", []),
        new("vectorredaction", "Office privacy", "Vector redaction · supported documents",
            "Remove supported whole text blocks using a fresh audited PDF. Unsupported document structures are held; review the recipient PDF.",
            "inspect support → mark → rebuild → review", []),
        new("draw-page", "Page geometry", "Draw new page + bleed",
            "Draw finished trim and a separate bleed boundary over source artwork. Review pages, dimensions and missing source area before one Undoable change. PDF vectors stay vectors; cropping is not redaction.",
            "draw trim → set bleed → review → apply", []),
        new("standardise", "Page geometry", "Standardise mixed pages",
            "Make portrait/landscape pages consistent. Keep sizes, match the largest or smallest page, or set custom dimensions, with proportional fit or stretch and actual before/after review.",
            "orient → choose size → review → apply", []),
        new("production", "Production", "Production centre",
            "Calibration, repeat packages, approvals, costing, equipment limits, finishing and exact sheet recovery.",
            "approve → print → finish → repeat", []),
        new("redaction", "Office privacy", "True redaction",
            "Drag rectangles and rebuild sanitized page images. Removes underlying content; changes vector/spot artwork to RGB pixels.",
            "mark → sanitize → review", []),
        new("navigation", "Reading & accessibility", "Bookmarks & page labels",
            "Edit page bookmarks and page-label strings in the working or reading-order PDF. Does not tag accessibility.",
            "page → chapter → label", []),
        new("links", "Reading & accessibility", "Web links",
            "Add a clickable website rectangle, or remove links on selected pages. Links are invisible artwork annotations; they are not included in imposed press forms.",
            "page → clickable area → website", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("A","From left · mm","10","Position measured from the upright page's left edge."),
            new("B","From top · mm","10","Position measured down from the upright page's top edge."),
            new("C","Link width · mm","40","Width of the clickable area; no artwork is painted."),
            new("D","Link height · mm","10","Height of the clickable area, inside the full page."),
            new("Text","Website address","https://example.com","Full http:// or https:// address. RenraVik does not open it."),
            new("Option","Operation · 0 add, 1 remove selected-page links","0","1 removes all link annotations on the selected pages. Undo restores them.")]),
        new("easy", "Arrange", "Easy imposition",
            "Compare A4 booklet spreads and Auto A3/SRA sheets at 100%, with explanations and direct layout application.",
            "PDF → choose job → choose sheet", []),
        new("folded", "Arrange", "Panel folding / crossfolding",
            "Keep leaflet panels joined with matching outside/inside maps, numbered samples and fold ticks. Use Easy imposition to compare sheets.",
            "panels → two faces → fold", []),
        new("accessibility", "Reading & accessibility", "Tagged reading order",
            "Inspect existing PDF tags, reorder supported sibling groups and edit figure descriptions. Untagged or unsafe structures explain their limits; this does not certify accessibility.",
            "inspect → reorder → reading PDF", []),
        new("new-tags", "Reading & accessibility", "Create headings, tables & reading order",
            "Assign reviewed roles and reading order to supported untagged text and images. Build actual PDF tags while preserving drawing content; unsupported structures are held.",
            "inspect → assign roles → review → tag", []),
        new("thinlines", "Prepare for print", "Repair selected thin lines",
            "Inspect physical source widths and select individual path strokes to widen; uncertain transforms and unsupported contexts remain held.",
            "inspect → choose strokes → preview → recheck", []),
        new("neutralrgb", "Prepare for print", "Neutral RGB cleanup",
            "Review supported exact-neutral vector/text paints before changing DeviceRGB to DeviceGray. Device tone can change; images, Forms and unsupported contexts remain explicit.",
            "inspect → paired preview → recheck", []),
        new("iccartwork", "Prepare for print", "ICC colours · photos, text & paths",
            "Choose source RGB and printer CMYK profiles, select supported photo occurrences and direct text/path paints, then review the actual PDF with preserved placement and pixel dimensions.",
            "inspect → select artwork → preview → apply", []),
        new("iccconvert", "Prepare for print", "ICC colour conversion · selected RGB paints",
            "Choose explicit source RGB and printer CMYK profiles, select eligible direct-page text/path paints and review real before/after PDFs. Images and complex contexts have explained holds; this does not certify the whole document.",
            "choose profiles → select paints → preview → apply", []),
        new("whiteoverprint", "Prepare for print", "Repair white overprint",
            "Review exact supported white path/text paints. Preserve other overprint and explain unsupported objects before one Undoable change.",
            "inspect → preview → repair → recheck", []),
        new("colourinspect", "Prepare for print", "Inspect PDF colour",
            "Inspect actual paint evidence for each source page. Mono, colour and unresolved cases are distinct; no colour conversion is performed.",
            "paint evidence → review → costing", []),
        new("registration-capture", "Reading & accessibility", "Registration, de-warping & capture",
            "Align each scanned page with point pairs or a local mesh, capture named fields with local OCR, review records and export SQLite, CSV, XLSX or PDF.",
            "register → capture → review → export", []),
        new("scancleanup", "Reading & accessibility", "Straighten & clean scans",
            "Suggest or enter a small angle, adjust brightness/contrast or threshold and review selected-page rasterization. Other pages retain PDF artwork.",
            "scan → before / after → OCR", []),
        new("fontrepair", "Prepare for print", "Recover missing fonts",
            "Find exact/similar embeddable fonts or choose one manually. Preview vector replacements; unsupported encodings explain what is missing.",
            "missing font → replace → reproof", []),
        new("ocr", "Reading & accessibility", "Read aloud & OCR",
            "Extract text, recognise scanned pages locally, listen with installed voices and add a reviewed searchable layer.",
            "page → text → review → listen", []),
        new("vault", "Delivery", "Delivery password vault",
            "Find encrypted local password records by file, recipient and purpose.",
            "file revision → recipient → password", []),
        new("booklet", "Arrange", "Booklet & signatures", "Folded, saddle-stitched pages with automatic blanks, signatures, binding direction and creep.", "8   1  →  fold  →  1…8", []),
        new("nup", "Arrange", "N-up pages", "Place consecutive pages in rows and columns. Set paper, margins, gutters and duplex in Layout.", "1  2\n3  4", []),
        new("repeat", "Arrange", "Step & repeat", "Fill a sheet with one selected page, or repeat every source page on its own sheet.", "1  1\n1  1", []),
        new("cutstack", "Arrange", "Cut & stack", "Distribute pages so cut piles can be stacked in reading order. Supports paired duplex originals.", "1  3\n2  4", []),
        new("manual", "Arrange", "Manual placement", "Choose source pages, add them to a target sheet, then drag or enter exact coordinates, scale and rotation.", "↖  page  ↻  ↘", []),
        new("join", "Page management", "Join 2 pages", "Join pairs into horizontal or vertical spreads. An odd final page gets a blank partner.", "1 + 2  →  [1 | 2]", [
            new("A","Gap · mm","0","Space between joined pages."),
            new("Option","Direction","0","0 = horizontal, 1 = vertical. All source pages are paired.")]),
        new("shuffle", "Page management", "Shuffle pages", "Enter the complete new page order. Repeat page numbers to duplicate; use blank for an empty page.", "1 2 3 4  →  4 1 2 3", [
            new("Text","New page order","LAST..1","Examples: 4,1,2,3; 1..4,blank; LAST..1. This replaces the entire page order.")]),
        new("reverse", "Page management", "Reverse pages", "Reverse the entire document while preserving its PDF content and page boxes.", "1 2 3  →  3 2 1", []),
        new("evenodd", "Page management", "Shuffle odd / even", "Separate odd and even pages, or interleave two halves such as separately scanned fronts and backs.", "1 2 3 4  →  1 3 | 2 4", [
            new("Option","Shuffle method","0","0 = odds then evens. 1 = interleave first half with second half.")]),
        new("insert", "Page management", "Insert blank or PDF pages", "Insert blank pages or a whole additional PDF after a chosen page.", "1 2  →  1 □ 2", [
            new("A","Insert after page (0 = start)","0","Use the existing page number after which insertion begins."),
            new("B","Copies to insert","1","Repeat the inserted blank or PDF, 1–100 times."),
            new("File","Optional PDF","","Leave empty for a blank page matching the neighbouring page.")]),
        new("merge", "Page management", "Merge PDF", "Append another PDF, preserving page order and mixed sizes.", "A + B  →  A B", [
            new("File","PDF to append","","Choose an additional PDF. It remains unchanged.")]),
        new("extract", "Page management", "Extract pages / partial", "Keep a selection as the working document, then export or impose it. Undo restores the full document.", "1 2 3 4  →  2 3", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1.")]),
        new("split", "Page management", "Split into files", "Save consecutive chunks as separate PDFs. Optionally impose every chunk with the current layout.", "1 2 | 3 4 | 5 6", [
            new("A","Pages per file","2","Each file receives this many pages; the final file may be shorter."),
            new("Option","Output","0","0 = source pages. 1 = impose each chunk with the current layout.")]),
        new("delete", "Page management", "Delete pages", "Remove selected pages from the working copy. At least one page must remain.", "1 2 3  →  1 3", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1.")]),
        new("duplicate", "Page management", "Duplicate pages", "Repeat selected pages in place. Copies includes the original: 2 produces two of each selected page.", "1 2  →  1 1 2", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("A","Total copies of each page","2","A whole number from 1 to 100.")]),
        new("move", "Page management", "Move pages", "Move selected pages as a group to a new position in the remaining page order.", "1 2 3  →  2 1 3", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("A","New starting position","1","1 means the start; a position beyond the remaining pages appends the selection.")]),
        new("rotate", "Page geometry", "Rotate pages", "Rotate selected PDF pages clockwise without rasterising their artwork.", "↑  →  ↻  →", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("A","Clockwise rotation · degrees","90","Use 0, 90, 180 or 270.")]),
        new("trim", "Page geometry", "Trim / add paper", "Remove paper from any edge. Negative amounts add paper. The result gets a new full-page boundary.", "[  page  ] → [page]", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("A","Left edge · mm","0","Positive trims; negative adds paper."),
            new("B","Top edge · mm","0","Positive trims; negative adds paper."),
            new("C","Right edge · mm","0","Positive trims; negative adds paper."),
            new("D","Bottom edge · mm","0","Positive trims; negative adds paper.")]),
        new("shift", "Page geometry", "Shift page content", "Move artwork on an unchanged page. Positive X moves right; positive Y moves down.", "[page]  →  [  page→]", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("A","Move right · mm","0","Negative moves left."),
            new("B","Move down · mm","0","Negative moves up.")]),
        new("resize", "Page geometry", "Page sizes", "Set a common page size, with proportional scaling or a centred canvas change.", "▯  →  □", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("A","New width · mm","210","20–2,000 mm."),
            new("B","New height · mm","297","20–2,000 mm."),
            new("Option","Sizing method","0","0 = fit artwork proportionally. 1 = change paper at 100%, centred.")]),
        new("bleeds", "Page geometry", "Set trim & bleed boxes", "Define an inset trim boundary and the existing artwork available outside it. This does not invent missing artwork.", "media [ bleed [ trim ] ]", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("A","Trim inset from media · mm","3","Equal inset on every edge."),
            new("B","Bleed outside trim · mm","3","Must be between zero and the trim inset. Retain it using Advanced → bleed.")]),
        new("pageboxes", "Prepare for print", "Edit PDF boxes", "Set an exact boundary using independent insets from the upright MediaBox. Coloured before/after guides show what changes; artwork is not scaled.", "Media [ Crop [ Trim ] ]", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("Text","Boundary","TrimBox","MediaBox, CropBox, TrimBox, BleedBox or ArtBox."),
            new("A","Left inset · mm","3","Distance inward from the full page's left edge."),
            new("B","Top inset · mm","3","Distance inward from the full page's top edge."),
            new("C","Right inset · mm","3","Distance inward from the full page's right edge."),
            new("D","Bottom inset · mm","3","Distance inward from the full page's bottom edge."),
            new("Option","Operation","0","0 = set these insets. 1 = remove the optional box and use its PDF default; MediaBox cannot be removed.")]),
        new("repairbleed", "Prepare for print", "Generate mirrored bleed", "Reflect suitable edge artwork outside the explicit TrimBox. Replaces the selected pages' bleed band, preserves the finished area and adds paper where needed. Inspect text, motifs and corners before applying.", "edge | reflected edge", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("A","Bleed outside trim · mm","3","0.1–10 mm. Requires an explicit TrimBox. Apply also selects TrimBox for imposition, retains this bleed and widens gutters if needed.")]),
        new("sheet-names", "Arrange", "Name press sheets / spreads", "Save names for generated sides, show them in the viewer and PDF page labels, and review stored names when source or page arrangement changes.", "side → name → saved job", []),
        new("direct-print", "Delivery", "Print through Windows driver", "Select a printer, its paper/copies/duplex settings, page range and physical scaling. Preview rendered output before submitting it.", "driver → preview → print", []),
        new("autofix", "Prepare for print", "Auto Fix", "Inspect current findings, repair supported white overprint, preview repair choices and explain missing source requirements. Recheck after every applied change.", "inspect → choose → fix → recheck", []),
        new("preflight", "Prepare for print", "Check before print", "Inspect page count, size, page boxes, bleed space, font resources and image dimensions. Page-linked findings distinguish problems, warnings and checks not performed.", "check → review → repair → check", []),
        new("hotfolders", "Automation", "Hot folders", "Watch local input folders and run a saved layout or sequence. Completed PDFs and jobs needing attention have separate destinations and a durable log.", "IN → workflow → OUT / ATTENTION", []),
        new("tile", "Page geometry", "Tile / divide pages", "Divide selected pages into a grid with optional overlap, in left-to-right, top-to-bottom order.", "[   poster   ]  →  □ □\n                              □ □", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("A","Columns","2","1–20 columns."),
            new("B","Rows","2","1–20 rows."),
            new("C","Overlap · mm","0","Shared artwork along neighbouring tile edges.")]),
        new("creep", "Finishing", "Creep & duplex", "Set inward booklet compensation, signature size, paired duplex backs and binding direction in Advanced Layout.", "outer  | |   inner  →| |←", []),
        new("text", "Stick on", "Text & numbers", "Stamp text, page numbers, counters or filenames using embedded type. Tokens update for each source page.", "Page {page} of {pages}", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("A","From left · mm","10","Position measured from the upright page's left edge."),
            new("B","From top · mm","10","Position measured down from the upright page's top edge."),
            new("Text","Text / tokens","Page {page} of {pages}","Available: {page}, {pages}, {file}, {number}, {0000}, {date}. Single-line text."),
            new("Option","Type size · pt","10","4–144 points."),
            new("C","Counter starts at","1","Used by {number} and {0000}."),
            new("D","Counter increment","1","Counter advances for each source page index.")]),
        new("pdfstamp", "Stick on", "PDF page overlay", "Place a page from another PDF on selected pages as vector PDF content.", "page + logo.pdf → [page+logo]", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("A","From left · mm","10","Position measured from the upright page's left edge."),
            new("B","From top · mm","10","Position measured down from the upright page's top edge."),
            new("File","Overlay PDF","","Choose a PDF containing the artwork."),
            new("Option","Page in overlay PDF","1","One-based page number."),
            new("C","Scale · %","25","100 means actual size; overlay must fit on the target page.")]),
        new("mask", "Stick on", "Masking tape", "Open the floating tool and drag white rectangles across the source page. Apply to chosen pages as one undoable change. Underlying content remains.", "drag  ▭  →  apply tape", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("A","From left · mm","10","Position measured from the upright page's left edge."),
            new("B","From top · mm","10","Position measured down from the upright page's top edge."),
            new("C","Mask width · mm","30","Positive width within the page; exact fields are available in sequences."),
            new("D","Mask height · mm","15","Positive height within the page. Not secure redaction.")]),
        new("peel", "Stick on", "Peel off overlays", "Remove RenraVik-tagged text, masks or PDF overlays on selected pages. Use undo after later geometry changes.", "[page + tape]  →  [page]", [
            new("Range","Pages to change","all","Use all, odd, even, 1..4, LAST, or 4,2,1. Page numbers start at 1."),
            new("Text","Overlay type","all","Use all, text, mask or pdfstamp. Customer artwork is never guessed at or removed.")]),
        new("variable-merge", "Advanced processing", "Variable data - text, pictures & barcodes", "Capture validated CSV, images and reusable branding layouts. Select record sections and review the exact merged PDF before Apply.", "CSV + captured assets -> review -> merged PDF", [
            new("File","Captured merge","","Choose a reviewed .renravikmerge containing CSV and pictures. Open the variable-data tool to change its layout or selected records.")]),
        new("variable", "Advanced processing", "Variable data · CSV", "Merge CSV fields into single-line text. Use one record per page or repeat the first source page for all records.", "CSV + template  →  Alice · Bob · …", [
            new("File","CSV data file","","UTF-8 CSV with named header columns and quoted fields."),
            new("A","From left · mm","10","Position measured from the upright page's left edge."),
            new("B","From top · mm","10","Position measured down from the upright page's top edge."),
            new("Text","Text with CSV fields","{name}","Example: {name} · Ticket {0000}. Column names are case-sensitive."),
            new("C","Type size · pt","12","4–144 points."),
            new("Option","Template mode","1","0 = one record per existing page. 1 = repeat the first page.")]),
        new("sequence", "Automation", "Sequences & playback", "Create a named sequence from recent commands and layout. Edit, import, export and play it on other documents.", "edit → arrange → output", []),
        new("remember", "Automation", "Repeat last command", "Run the last document-editing command again with the same values. Undo reverses the whole command.", "↻  last command", []),
        new("sample", "Learning", "Sample document", "Create numbered, upright vector pages to understand ordering, folding, page rotation and duplex.", "01 02 03 04 …", [
            new("A","Page count","8","1–2,000 pages."),
            new("B","Width · mm","100","20–2,000 mm."),
            new("C","Height · mm","140","20–2,000 mm.")]),
        new("monitor", "Inspect", "Monitor & layout information", "Inspect page boxes, source placement, scale, sheet count and recorded commands. Export a layout report.", "source → placement → sheet", []),
        new("unimpose", "Inspect", "Extract imposed originals", "Recover unique source page forms from a RenraVik 0.2 imposed PDF in original order. Recovery is limited to the boxes retained in that PDF.", "[1 | 2]  →  1  2", []),
        new("stripinfo", "Inspect", "Remove layout metadata", "Remove embedded RenraVik layout information and turn it off for subsequent exports of this job. Visible page artwork remains unchanged.", "page + info  →  page", []),
        new("compare", "Inspect", "Compare before / after", "Compare the previous valid workspace state with the current PDF sheet.", "BEFORE  │  AFTER", []),
        new("preferences", "Learning", "Settings & favourites", "Search workspace, common page names, ordered favourites, output defaults and recovery settings.", "Beginner → Standard → Advanced", []),
        new("help", "Learning", "Help & examples", "Learn page boxes, bleed, duplex, signatures, ordering and keyboard shortcuts with visual examples.", "?  →  understand  →  print", []),
    ];
}
