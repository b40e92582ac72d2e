/*
 * Turns a captured layout plan, a stock profile and an artwork SHA-256 into a numbered operator
 * guide, and lets that guide be checked again later. Create validates the inputs and works on a
 * JSON round-tripped copy. From that copy it maps output forms to physical sheets and appends
 * steps in a fixed order. The middle steps branch on how the forms are printed (combined, paired
 * or single-sided) and on the layout mode (booklet, folded, cut-stack, manual or other). The guide
 * ends with a SHA-256 fingerprint of the method tag, title and captured inputs. Verify recreates
 * the guide and compares the two byte for byte, and Matches compares basis fingerprints against
 * new inputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenraVik.Core;

/// <summary>Creates operator-checkable, non-destructive instructions from one captured, coherent layout.
/// The method and resulting plan are retained together so changed stock, artwork or layout geometry invalidates the guide;
/// generic finishing claims are kept separate from layout-grounded form and page evidence.</summary>
public static class FinishingRehearsal {
    /// <summary>
    /// Each read builds a new options object. Enums are written as their names, so the snapshot,
    /// the fingerprint and the Verify comparison all use the same text form.
    /// </summary>
    private static JsonSerializerOptions Json => new() {
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// Lowercase hex of the SHA-256 digest, always 64 characters.
    /// </summary>
    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Invariant-culture millimetre text with at most three decimals and no trailing zeros: 297.0
    /// gives "297", 210.5 gives "210.5", 0.12345 gives "0.123".
    /// </summary>
    private static string Mm(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts hex digits in either case. Create lowercases the accepted hash afterwards, so both
    /// spellings produce the same guide.
    /// </summary>
    private static bool IsSha(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');

    /// <summary>
    /// Steps are added in a fixed order (review, stock, printing, inspect, separate, then a
    /// mode-specific block, then finish-check). Step numbers and ids therefore depend on which
    /// branches run.
    /// </summary>
    public static FinishingGuide Create(LayoutPlan plan, StockProfile stock, string artworkSha256, string title = "Finishing rehearsal") {
        // Validation runs first, so the serialized snapshot below is built only from bounded,
        // well-formed data.
        Validate(plan, stock, artworkSha256, title);
        // Rejects the job before any step is produced, because the placement rectangles would not
        // describe where cuts actually fall.
        if (BoxMarks.DifferentCutBoundary(plan.Settings)) {
            throw new FinishingException("finishing-box-marks", "This generic rehearsal uses placement rectangles, but the primary cutting marks follow a different PDF box. Use the actual box marks and a reviewed cutting plan, or the Gang Run Planner's cutting guide. No placement-based cutting instructions were generated.");
        }
        // Copy a bounded deep snapshot of immutable records, then read placement data only from that copy.
        byte[] snapshot = JsonSerializer.SerializeToUtf8Bytes(new { Plan = plan, Stock = stock }, Json);
        // The limit is 32 × 1024 × 1024 = 33,554,432 bytes of serialized plan and stock together.
        if (snapshot.Length > 32 * 1024 * 1024) {
            throw new FinishingException("finishing-size", "The finishing plan exceeds 32 MiB. Divide this production job before preparing a guide.");
        }
        using JsonDocument document = JsonDocument.Parse(snapshot);
        // The parameters are reassigned to the round-tripped copies. Every later read, including
        // the fingerprint, therefore sees only what survives JSON serialization with these
        // options.
        plan = JsonSerializer.Deserialize<LayoutPlan>(document.RootElement.GetProperty("Plan"), Json)!;
        stock = JsonSerializer.Deserialize<StockProfile>(document.RootElement.GetProperty("Stock"), Json)!;
        // After this line the hash is always lowercase. Otherwise "AB…" and "ab…" would give
        // different fingerprints for the same artwork.
        artworkSha256 = artworkSha256.ToLowerInvariant();

        LayoutSettings settings = plan.Settings;
        // A combined work style uses one form for both passes. Paired work uses separate
        // consecutive front and back forms. Neither means one form per single-sided sheet.
        bool combined = Imposer.Combined(settings.WorkStyle);
        bool paired = ProductionMath.Paired(settings);
        FormColourPlan formColours = ProductionMath.DescribeForms(plan, artworkSha256);
        // Form numbers are the 1-based PDF page order. For paired jobs the physical sheet is index
        // / 2 + 1, so indices 0 and 1 both map to sheet 1 and indices 2 and 3 to sheet 2. Combined
        // forms record two passes. Placements are renumbered from 1, and source indices become
        // 1-based page numbers, with blanks kept as null.
        FinishingForm[] forms = plan.Sheets.Select((form, index) => new FinishingForm(index + 1, paired ? index / 2 + 1 : index + 1, form.Label,
            combined ? "Same form, both passes" : paired ? index % 2 == 0 ? "Front" : "Back" : "Single side",
            combined ? 2 : 1, form.Placements.Select((p, n) => new FinishingPlacement(n + 1, p.SourceIndex is { } source ? source + 1 : null, p.X, p.Y, p.Width, p.Height, p.Rotation, p.Scale)).ToArray())).ToArray();
        // Used both in the review text and as the default sheet list for every step.
        int sheetCount = ProductionMath.PhysicalSheets(plan);
        // allForms and allSheets are the defaults attached to any step that does not name its own
        // forms or sheets.
        int[] allForms = forms.Select(f => f.FormNumber).ToArray();
        int[] allSheets = System.Linq.Enumerable.Range(1, sheetCount).ToArray();
        var steps = new List<FinishingStep>();
        // Problems start from the plan's own warnings. Duplicates added later are removed only at
        // the end, with Distinct keeping the first occurrence's order.
        var problems = new List<string>(plan.Warnings);
        var limitations = new List<string> {
            "This is a rehearsal and instruction guide, not an executed machine program, printer release, customer approval or proof of completed work.",
            "Printer delivery order, face-up/face-down output, side-lay setting, drying time, clamp clearance, safe cutting sequence and finishing-machine limits need operator confirmation.",
            "Sheet numbers identify one complete layout run. No production quantity, spoilage allowance, press-run scheduling or number of copies to print is inferred.",
            "Placed page boxes and layout geometry do not prove that artwork has the required bleed or the intended finished trim. Check the source boxes, imposed PDF and a physical sample.",
        };

        // Numbers each step from the current list length, so the order of Step calls is the step
        // order. Omitted form or sheet references default to every form and every sheet.
        void Step(string id, string heading, string instruction, string why, string[] checkpoints, string evidence = "Generic guidance", int[]? refs = null, int[]? sheets = null) =>
            steps.Add(new FinishingStep(steps.Count + 1, id, heading, instruction, why, checkpoints, refs ?? allForms, sheets ?? allSheets, evidence));
        Step("review", "Confirm the captured job and sheet plan",
            $"Use the exact artwork identified by this guide. The output has {forms.Length} PDF forms and {sheetCount} physical sheets per layout run on {Mm(settings.SheetWidth)} × {Mm(settings.SheetHeight)} mm sheets. Selected placement box: {settings.Box}. There are {plan.BlankCount} blank placement positions, including repeated blanks. Read the actual form map before printing.",
            "A form is one output PDF page; a physical sheet may use two separate forms or one form twice. Confusing these counts causes incomplete sets.",
            ["Confirm artwork SHA-256 and current layout before using this guide.", "Compare the first, last and any blank source-page positions with the output preview.", "Resolve the listed plan warnings before production."],
            "Plan geometry");

        // Stock is an exact known size; it is not assigned to any finishing machine's limits, grain or cut order.
        bool stockDiffers = Math.Abs(stock.Width - settings.SheetWidth) > 0.1 || Math.Abs(stock.Height - settings.SheetHeight) > 0.1;
        // stockDiffers compares width with width and height with height, allowing 0.1 mm. So 297 ×
        // 210 stock against a 210 × 297 sheet counts as a mismatch. The guide is still produced;
        // only a problem entry and a STOP checkpoint are added.
        if (stockDiffers) problems.Add("Configured stock dimensions do not match the layout orientation. Resolve the mismatch before feeding paper; this guide did not rotate or substitute stock.");
        // Unknown grain only adds a problem; it never stops the guide.
        if (stock.Grain == GrainDirection.Unknown) problems.Add("Stock grain is unknown. Confirm it before folding or binding.");
        // Calibration moves placements in the exported PDF/marks; stock dimensions remain those of the physical sheet.
        if (settings.Calibration.Enabled) problems.Add("Printer calibration is enabled. Placement coordinates below are before calibration and are not final machine cutting coordinates; inspect the exported PDF and a physical first sheet.");
        // Stock values come from the snapshot copy and are printed exactly as entered through Mm,
        // with no rounding beyond three decimals.
        Step("stock", "Check the paper and finishing setup",
            $"Configured stock: {stock.Name}; {Mm(stock.Width)} × {Mm(stock.Height)} mm; {Mm(stock.Gsm)} gsm; entered caliper {Mm(stock.Caliper)} mm; grain {stock.Grain}. These are supplied assumptions, not measurements made by RenraVik. Confirm stock, grain, feed direction, drying and finishing suitability with the operator.",
            "Stock thickness and grain affect feeding, folding and binding; the layout alone cannot verify the finishing machine.",
            [stockDiffers ? "STOP: resolve the stock/layout dimension mismatch." : "Compare the physical paper with the configured dimensions and orientation.", "Check grain, caliper, machine capacity and a folded/cut sample where appropriate."],
            "Operator planning required");

        // Only this branch emits two print steps, because the same form has to be fed twice.
        if (combined) {
            // Work-and-turn keeps the gripper edge. Any other combined style is described as a
            // tumble, where the opposite edge becomes the gripper.
            string turn = settings.WorkStyle == PressWorkStyle.WorkAndTurn
                ? "Turn the stock over side-to-side relative to the feed direction. Keep the same physical gripper edge and change side lay."
                : "Tumble the stock over end-to-end relative to the feed direction. The opposite physical edge becomes the gripper; both feed edges need the configured clearance.";
            // Gripper edge and clearance are read from the layout settings, not from the stock or
            // any equipment profile.
            Step("first-pass", "Print the first pass with each combined form",
                $"Each numbered form contains the front and back portions and is used for BOTH passes with the same plate set. Start with a small marked sample, using the configured {settings.Gripper} gripper edge and {Mm(settings.GripperMargin)} mm gripper clearance. Print the exported PDF at Actual size / 100% without adding a page rotation or second imposed layout.",
                "The second pass reuses the same PDF form; treating a neighbouring form as its reverse would mix different physical sheets.",
                ["Identify each sample's physical gripper edge and top before feeding.", "Keep stacks from different form numbers separate until their second pass is confirmed."],
                "Generic guidance");
            // The turn or tumble sentence is placed before the shared re-feed text, so the step
            // reads in handling order.
            Step("second-pass", "Re-use the SAME form for the second pass", turn + " Re-feed the marked test sheet using the SAME numbered PDF form. Confirm both sides before running the remaining stock. The exact press handling and side-lay setting require the operator's approval.",
                "The placement geometry already compensates for the selected turn/tumble. Extra image rotation, an incorrect edge or a different reverse form can produce upside-down or mismatched work.",
                ["Read the intended fronts and backs on both halves of the marked sample.", "Confirm registration, gripper clearance, side lay and dry-enough stock before a further pass."],
                "Operator planning required");
        } else if (paired) {
            // Duplex text depends on the mode: booklet and folded exports get reader-facing
            // wording, and other modes cite the selected duplex setting. Perfecting and any other
            // paired style each get their own feed-edge wording.
            string duplex = settings.WorkStyle == PressWorkStyle.Duplex
                ? settings.Mode is LayoutMode.Booklet or LayoutMode.Folded
                    ? "The folded-product export already contains reader-facing front/back geometry. Verify the configured driver flip with a numbered folded sample; do not infer a driver setting solely from page orientation."
                    : $"The selected {settings.Duplex} duplex setting is already reflected in back-side placement positions. Match the printer's flip setting with a marked sample."
                : settings.WorkStyle == PressWorkStyle.Perfecting
                    ? $"Perfecting uses separate front/back forms and changes the feed edge through the press path. Confirm the {settings.Gripper} configured first feed edge and both clearances with the press operator; this does not prescribe a manual second pass."
                    : $"Sheetwise uses separate front/back forms. Confirm the {settings.Gripper} feed edge, turn direction and side lay with the press operator.";
            // The sheet-to-form wording (1 with 2, 3 with 4) matches the index / 2 mapping used
            // for the forms above.
            Step("paired-print", "Print the mapped front/back form pairs",
                $"Physical sheet 1 uses forms 1 and 2, sheet 2 uses forms 3 and 4, and so on, as listed in the form map. {duplex} Use Actual size / 100% for the exported PDF.",
                "A pair is the two sides of the same physical sheet. Driver output order and stacking direction are separate from that pairing.",
                ["Mark and inspect one physical sheet before committing to the run.", "Read both sides upright and verify front/back registration and source-page partners."],
                "Plan geometry");
        } else Step("single-print", "Print and identify the single-sided forms",
            "Each output PDF form uses a separate physical sheet in one layout run. Print at Actual size / 100%, retain the form-number order and check the actual face-up/face-down delivery before stacking.",
            "The job's sheet order is known; the printer's delivered pile orientation is not.",
            ["Keep form identities with their piles.", "Inspect the first and last form and any padded blank positions."],
            "Generic guidance");
        // Inspection is emitted for every job, between printing and any separation or folding
        // step.
        Step("inspect", "Inspect the first complete printed sample", "Compare the printed sample with each mapped output form. Check content orientation, margins, selected page boundaries, marks, bleed and registration. Rotation and proportional page scaling listed for placements are already in the PDF; do not apply them again in the print dialog.",
            "A physically inspected first sample catches feed, scaling and registration errors that a layout cannot confirm.",
            ["Measure a known dimension at 100% output.", "Read first/last source pages and confirm deliberate blanks.", "Resolve mismatched backs or orientation before cutting."],
            "Generic guidance");

        // For combined forms, FlipAcrossWidth decides whether the two portions are described as
        // left/right or top/bottom. The gap value comes from TurnGap.
        Step("separate", combined ? "Separate the two portions and planned products" : "Plan separation cuts around the products",
            (combined ? $"The combined form divides {(Imposer.FlipAcrossWidth(settings) ? "left/right" : "top/bottom")} with a configured {Mm(settings.TurnGap)} mm separating gap. Both portions become matching two-sided products after the two passes. " : "Use the actual placed-page rectangles and marks to plan separation. ") +
            "Agree a clamp-safe cutting sequence, allowances and stock orientation with the cutter operator. A booklet spread or folded leaflet must remain joined at every intended fold: do not cut every page rectangle apart. Remove a separating gutter only as part of the approved finishing plan.",
            "Drawing coordinates are not cutter back-gauge positions. Stock can move or require a different sequence when rotated, clamped or trimmed.",
            ["Check the finished edge against the intended TrimBox/artwork, not just any visible page border.", "Keep all panels of a leaflet and booklet page pairs together at their folds.", "Do not program a cutter directly from these layout coordinates."],
            "Operator planning required");

        // Both arrays stay empty unless the booklet or cut-stack branch fills them, so the guide
        // always carries non-null arrays.
        FinishingBookletLeaf[] leaves = [];
        FinishingCutStackPile[] piles = [];
        if (settings.Mode == LayoutMode.Booklet) {
            // Booklet returns an empty array whenever the forms differ from the expected nested
            // order, and that empty result selects the manual-planning step.
            leaves = Booklet(plan, combined, paired);
            // The fallback step keeps the default references to all forms and sheets, because no
            // leaf map could be derived.
            if (leaves.Length == 0) Step("booklet-plan", "Plan this custom booklet with the operator", "This plan does not match the supported nested-booklet source-page pattern. Use the actual form map and make a numbered folded dummy. No automatic signature or nesting order has been invented.", "Custom geometry or page order needs a verified folding and gathering plan.", ["Confirm each spread's fold, reading order and binding method."], "Operator planning required");
            else {
                // Signature numbers start at 1 and increase by one, so the largest is the
                // signature count.
                int signatures = leaves.Max(l => l.SignatureNumber);
                // Every leaf gets the same CopiesPerSheet (slots, doubled for combined forms), so
                // the first leaf stands for all of them.
                Step("fold", "Separate complete spreads, then fold each leaf",
                    $"The recognised booklet has {signatures} signature(s), {leaves.Length} distinct folded leaves per complete copy, and {leaves[0].CopiesPerSheet} repeated copies per physical sheet. Keep each two-page spread joined and fold towards its spine. Binding reads {(settings.RightBinding ? "right-to-left" : "left-to-right")}. Use the leaf map and output preview; the exact fold coordinate and folding-machine setup require a numbered dummy.",
                    "Cutting through the spine or folding a spread backwards destroys the booklet's reading order even if the printed page numbers were correct.",
                    ["Confirm the outside pages and inside spread on one folded leaf.", "Check grain direction and the folded edge before folding the run."],
                    "Generic guidance");
                // A single signature is treated as generic guidance. More than one signature needs
                // an operator-chosen gathering method, and the evidence label says so.
                Step("gather", "Nest leaves within each signature and keep signatures in order", $"Within each signature, leaf 1 is outermost; leaf 2 nests inside it, then leaf 3, and so on. Keep the repeated copies separate. Arrange signatures in increasing signature number and inspect a complete numbered dummy from first page to last, including padding blanks. {(signatures > 1 ? "Multiple signatures require an operator-selected gathering and binding method; this is not an instruction to saddle-stitch all signatures together." : "Choose and confirm the stitching/binding method and capacity with the operator.")}",
                    "Nesting and gathering are different operations. The signature map records page order but does not certify a binder or stapling capacity.",
                    ["Verify every leaf's mapped source-page group and deliberate blank pages.", "Read through an entire finished sample before finishing the remaining copies."], signatures > 1 ? "Operator planning required" : "Generic guidance");
            }
        } else if (settings.Mode == LayoutMode.Folded) {
            // When the settings carry no fold, a half-fold template with fixed default values is
            // used, so a folded job always gets a named step.
            FoldTemplate template = Folding.Template(settings.Fold ?? new FoldSettings(FoldScheme.HalfFold, FoldInput.Panels, 297, 210, 0, true));
            // The step heading is the template's name, and the instruction text comes entirely
            // from FoldingProduction for the snapshot plan and stock.
            Step("panel-fold", template.Definition.Name, FoldingProduction.Instructions(plan, stock),
                "Panel widths, face order and head direction belong to the selected fold. Cutting panel boundaries or adding a second back rotation breaks that arrangement.",
                ["Keep each complete leaflet joined; only outer trim marks are cut references.", "Follow the numbered pattern map and fold a physical sample in the stated sequence.", "Confirm narrower tuck panels and grain with the actual stock."],
                "Plan geometry and operator qualification");
            // Fold checks run against a fixed, unnamed equipment profile. Each finding is reduced
            // to its problem and remedy joined by a space.
            problems.AddRange(FoldingProduction.Check(plan, stock, new EquipmentProfile("Unspecified", 20, 20, 2000, 2000, 0, 0, 0, 0, 40, 400, true, 5, 80, 1000, 1000)).Select(f => f.Problem + " " + f.Remedy));
        } else if (settings.Mode == LayoutMode.CutStack) {
            // Combined layouts never get an automatic pile order. CutStack itself returns empty
            // when the pattern does not fit.
            piles = combined ? [] : CutStack(plan, paired);
            // The pile step is emitted only when a full consecutive page sequence was proven.
            // Otherwise the operator-planning step below is used.
            if (piles.Length > 0) Step("cut-stack", "Keep the numbered cut piles in their logical order", $"The plan contains {piles.Length} logical cut pile(s). After the approved cuts, arrange each pile by increasing physical-sheet number using the map, then gather pile 1, pile 2 and so on. Preserve paired fronts and backs. Remove only the padding identified by blank source positions after confirming complete sets. Do not assume the printer delivered sheets in this stacking direction.",
                "Cut-stack ordering runs down each logical pile before moving to the next. Back-side geometry can move positions on the sheet without changing logical pile identity.",
                ["Check each pile's first and last source page against its map.", "Turn over a paired item and verify its recorded reverse.", "Verify the complete numerical sequence after gathering."],
                "Plan geometry");
            else Step("cut-stack-plan", "Plan this cut-stack finishing order with the operator", "This combined or custom cut-stack layout needs an operator-confirmed pile plan. Use the source-page map and a numbered physical dummy; no automatic pile order is being asserted for this geometry.", "Combined halves, altered slot sequences or custom placement can change how cut stacks must be merged.", ["Label cut piles and prove the final source-page order before running the quantity."], "Operator planning required");
        } else if (settings.Mode == LayoutMode.Manual)
            Step("manual-plan", "Agree the custom finishing sequence", "Manual placement does not identify product boundaries, folds, nesting or collation intent. Plan the finishing sequence from the actual rectangles and source-page map with the operator, and retain an approved physical dummy.", "A free placement layout may contain overlapping items or unrelated products; no automatic finishing order can be safely inferred.", ["Record cuts, orientation, collation and binding instructions explicitly."], "Operator planning required");
        else {
            // Repeat mode and every remaining mode not handled above share this step, with
            // mode-specific heading and instruction.
            Step("collate", settings.Mode == LayoutMode.Repeat ? "Separate repeated products and collate if needed" : "Separate positions and confirm product order",
                settings.Mode == LayoutMode.Repeat
                    ? "Separate repeated positions using the approved cut plan. The source-page map identifies which original appears in each form. If the input represents several pages of one product, collate those originals in the customer's intended order; the layout alone does not establish whether they are separate products or one multi-page set."
                    : "Separate the positions using the approved cut plan. Use source-page numbers and front/back pairings to confirm the intended product or set. Keep sequential page order where the originals form one document; confirm that intention with the job instructions.",
                "Page placement is known, while the intended grouping of flat products may require an operator decision.",
                ["Check source-page partners, product quantity and set completeness on the first finished sample."],
                "Generic guidance");
        }

        // The closing check is always the last step, whichever branches ran.
        Step("finish-check", "Confirm a complete finished sample and packing",
            "Measure the finished product, read it in its intended order and compare it with the approved job requirements. Confirm quantity, finish, packing and delivery separately. Record the actual operator outcome in the job; this guide is not a completed-work record.",
            "A usable finished item and complete set matter more than an apparently correct stack of press sheets.",
            ["Verify final size, reading order, orientation and all deliberate blanks.", "Approve physical finishing quality, complete sets and packing before continuing."],
            "Generic guidance");
        // Canonical bounded identity of the method and captured inputs; it is not a job or completion record.
        string fingerprint = Sha(JsonSerializer.SerializeToUtf8Bytes(new { Version = "RenraVik.Finishing.v1", Title = title, Plan = plan, Stock = stock, ArtworkSha256 = artworkSha256 }, Json));
        // The fingerprint covers the version tag, title, snapshot plan, stock and lowercased hash,
        // so even a retitled guide gets a new fingerprint. The plan fingerprint from DescribeForms
        // and the form, sheet and blank counts are stored alongside it.
        return new FinishingGuide(title, plan, stock, artworkSha256, formColours.PlanFingerprint, fingerprint, forms.Length, sheetCount, plan.BlankCount, forms, steps.ToArray(), problems.Distinct().ToArray(), limitations.ToArray()) {
            BookletLeaves = leaves, CutStackPiles = piles,
        };
    }

    /// <summary>Recreates the method, identity and primary input hashes. File location and optional evidence are intentionally not part of guide identity.</summary>
    public static FinishingGuide Verify(FinishingGuide guide) {
        // A null guide is reported as a finishing error rather than failing later inside Recreate.
        if (guide is null) throw new FinishingException("finishing-guide", "Create a finishing guide from the current captured plan first.");
        // Recreate receives null for every replacement input. Both guides are then serialized with
        // the same options and compared byte for byte, so any change to steps, problems, counts or
        // fingerprints fails the check.
        FinishingGuide current = FinishingWorkflow.Recreate(guide, null, null, null, null);
        if (!JsonSerializer.SerializeToUtf8Bytes(current, Json).AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(guide, Json)))
            throw new FinishingException("finishing-guide", "This guide does not match its retained plan, stock, identity or instructions. Recreate it from the current job before using it.");
        // The recreated copy is returned, not the guide the caller passed in.
        return current;
    }

    /// <summary>
    /// Returns true only when the guide verifies and its basis fingerprint equals one recreated
    /// from the supplied inputs. The title defaults to the guide's own, so a different title alone
    /// changes the result.
    /// </summary>
    public static bool Matches(FinishingGuide guide, LayoutPlan plan, StockProfile stock, string artworkSha256, string? title = null) {
        // Only layout, argument and JSON exceptions become false; any other exception, including a
        // failed Verify of another type, propagates.
        try { Verify(guide); return guide.BasisFingerprint == FinishingWorkflow.Recreate(guide, plan, stock, artworkSha256, title ?? guide.Title).BasisFingerprint; }
        catch (Exception exception) when (exception is LayoutException or ArgumentException or JsonException) { return false; }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure throws with its own code. Plan checks come
    /// before stock checks, so a bad plan is reported even when the stock is also invalid.
    /// </summary>
    private static void Validate(LayoutPlan plan, StockProfile stock, string artwork, string title) {
        if (!IsSha(artwork)) throw new FinishingException("finishing-artwork", "Supply the actual captured artwork's SHA-256 as exactly 64 hexadecimal characters. A path or missing hash cannot identify the reviewed PDF.");
        // Text accepts empty strings, so the whitespace test is what enforces a non-empty title.
        if (!Text(title, 200) || string.IsNullOrWhiteSpace(title)) throw new FinishingException("finishing-title", "Use a non-empty guide title of up to 200 characters without control characters.");
        // Null plan, settings, sheets or warnings all fail here. Forms must number 1 to 2,000, and
        // up to 1,000 warnings of at most 4,000 characters each are allowed.
        if (plan?.Settings is null || plan.Sheets is null || plan.Sheets.Count is < 1 or > 2000 || plan.Warnings is null || plan.Warnings.Count > 1000 || plan.Warnings.Any(w => !Text(w, 4000))) throw new FinishingException("finishing-plan", "A complete layout of 1–2,000 output forms and bounded warning text is required. Rebuild or divide the production layout.");
        LayoutSettings settings = plan.Settings;
        // Whole-sheet edits stop the guide before any geometry checks.
        if (SheetEditing.ChangesWholeSheetGeometry(settings)) throw new FinishingException("finishing-sheet-edits", "Automatic finishing, cutting and feed directions are held: whole-sheet edits changed the relationship between artwork, marks and the original placement geometry. Review the final renravik PDF and qualify the transformed trim, fold and feed positions with the operator; the original layout coordinates are not final machine settings.");
        // Sheet sides must be 20–2,500 mm. The booklet grid is capped at 100 cells, so 10 × 10
        // passes and 11 × 10 fails. SignaturePages must be 0 or a multiple of 4; 0 passes because
        // 0 % 4 is 0.
        if (!Enum.IsDefined(settings.Mode) || !Enum.IsDefined(settings.WorkStyle) || !Enum.IsDefined(settings.Duplex) || !Enum.IsDefined(settings.Gripper) || !Enum.IsDefined(settings.Box) ||
            settings.Calibration is null || !double.IsFinite(settings.SheetWidth) || !double.IsFinite(settings.SheetHeight) ||
            settings.SheetWidth is < 20 or > 2500 || settings.SheetHeight is < 20 or > 2500 || settings.BookletAcross is < 1 or > 100 || settings.BookletDown is < 1 or > 100 ||
            settings.BookletAcross * settings.BookletDown > 100 || settings.SignaturePages < 0 || settings.SignaturePages % 4 != 0)
            throw new FinishingException("finishing-settings", "The layout contains invalid modes, dimensions or booklet settings. Rebuild it before preparing finishing instructions.");
        // Counters are long so totals across 2,000 forms of up to 10,000 placements each cannot
        // overflow before the 100,000 check.
        long placements = 0, blanks = 0;
        for (int i = 0; i < plan.Sheets.Count; i++) {
            SheetSide form = plan.Sheets[i];
            // Index must equal the list position, so forms 0, 1, 2 pass, while 0, 2 or a repeated
            // index fails.
            if (form is null || form.Index != i || !Text(form.Label, 500) || form.Placements is null || form.Placements.Count > 10000)
                throw new FinishingException("finishing-form", "Output form indices must be consecutive in PDF order with complete, bounded placement data. Rebuild the plan.");
            placements += form.Placements.Count;
            foreach (Placement p in form.Placements) {
                // A null SourceIndex matches neither range, so blanks pass. Rotation must be 0,
                // 90, 180 or 270, and every size and scale must be positive and finite.
                if (p is null || p.SourceIndex is < 0 or >= 20000 || p.Slot < 0 || new[] { p.X, p.Y, p.Width, p.Height, p.Scale, p.CellX, p.CellY, p.CellWidth, p.CellHeight, p.ContentShiftX, p.ContentShiftY }.Any(v => !double.IsFinite(v)) || p.Width <= 0 || p.Height <= 0 || p.Scale <= 0 || p.CellWidth <= 0 || p.CellHeight <= 0 || p.Rotation is < 0 or >= 360 || p.Rotation % 90 != 0)
                    throw new FinishingException("finishing-placement", "A placement has missing, non-finite or invalid geometry/page identity. Rebuild the actual layout; no diagram or finishing order was invented.");
                // Blank placements are counted so the total can be checked against the plan's
                // declared BlankCount.
                if (p.SourceIndex is null) blanks++;
            }
        }
        // A plan whose stored blank count disagrees with its placements is rejected, because the
        // review text reports BlankCount directly.
        if (placements > 100000 || blanks != plan.BlankCount) throw new FinishingException("finishing-plan", "Use at most 100,000 placements and an accurate blank count. Rebuild or divide the layout.");
        // Paired jobs need an even number of forms, since form i and i + 1 are read as one sheet's
        // front and back.
        if (ProductionMath.Paired(settings) && plan.Sheets.Count % 2 != 0) throw new FinishingException("finishing-pair", "A paired job is missing a reverse output form. Rebuild it with an explicit blank back if needed; this guide will not invent one.");
        // Stock needs a non-blank name, a defined grain and finite bounded numbers. Machines may
        // be null, or up to 128 entries of at most 200 characters each.
        if (stock is null || !Text(stock.Name, 200) || string.IsNullOrWhiteSpace(stock.Name) || !Enum.IsDefined(stock.Grain) ||
            new[] { stock.Width, stock.Height, stock.Gsm, stock.Caliper }.Any(v => !double.IsFinite(v)) ||
            stock.Width is < 20 or > 2500 || stock.Height is < 20 or > 2500 || stock.Gsm is < 10 or > 1000 || stock.Caliper is <= 0 or > 10 || stock.PricePerSheet is < 0 or > 1000000 ||
            stock.Machines is not null and { Length: > 128 } || stock.Machines?.Any(m => !Text(m, 200)) == true)
            throw new FinishingException("finishing-stock", "Supply a named configured stock: dimensions 20–2,500 mm, weight 10–1,000 gsm and measured/entered caliper greater than 0 up to 10 mm. Stock assumptions must be finite and bounded.");
    }

    /// <summary>Returns logical leaves only when SourceIndex matches the declared nested-booklet order; otherwise the empty result means manual planning is needed.</summary>
    private static FinishingBookletLeaf[] Booklet(LayoutPlan plan, bool combined, bool paired) {
        // Single-sided booklet plans have no front and back partner and always fall back to manual
        // planning.
        if (!combined && !paired) return [];
        LayoutSettings s = plan.Settings;
        // The page count is the highest source index plus one, with blanks treated as −1. Indices
        // 0–9 give 10 pages.
        int count = plan.Sheets.SelectMany(f => f.Placements).Select(p => p.SourceIndex ?? -1).DefaultIfEmpty(-1).Max() + 1;
        // A plan made only of blanks gives a count of 0 and no leaves.
        if (count == 0) return [];
        int slots = s.BookletAcross * s.BookletDown;
        // SignaturePages of 0 treats the whole document as one signature rounded up to four pages:
        // 10 pages become 12.
        int pageSignature = s.SignaturePages == 0 ? (count + 3) / 4 * 4 : s.SignaturePages;
        var leaves = new List<FinishingBookletLeaf>();
        // sheet is the next form index expected, start is the first source page of the current
        // signature, and signature is its 1-based number.
        int sheet = 0, start = 0, signature = 1;
        // Positions beyond the real page count become null, the blanks the imposed layout is
        // expected to hold.
        int? At(int x) => x < count ? x : null;
        // Gets the page pair for one side of a leaf, offsets it by the signature start and
        // reverses it for right binding.
        int?[] Order(int side, int padded) {
            int[] p = Imposer.BookletPair(padded, side).Select(x => x + start).ToArray();
            if (s.RightBinding) Array.Reverse(p);
            return p.Select(At).ToArray();
        }
        // Mirror the Imposer: the final, smaller signature is padded to a four-page multiple before pair ordering.
        while (start < count) {
            // With 10 pages and 8-page signatures, the first signature uses 8 pages. The second
            // starts at 8, has 2 remaining pages, and is padded to 4.
            int padded = (Math.Min(pageSignature, count - start) + 3) / 4 * 4;
            // Each leaf carries four pages, so a padded signature of n pages holds n / 4 leaves.
            for (int sheetIndex = 0; sheetIndex < padded / 4; sheetIndex++) {
                int?[] front = Order(sheetIndex * 2, padded), back = Order(sheetIndex * 2 + 1, padded);
                // Every slot on a form repeats the same pair. With two slots the expected front is
                // the pair written twice, in slot order.
                int?[] expectedFront = Enumerable.Range(0, slots).SelectMany(_ => front).ToArray();
                int?[] expectedBack = Enumerable.Range(0, slots).SelectMany(_ => back).ToArray();
                // A combined form must hold the repeated front followed by the repeated back.
                // Paired jobs need the front on form sheet and the back on sheet + 1. Any mismatch
                // abandons the whole leaf map.
                if (combined ? !LogicalRun(sheet, expectedFront.Concat(expectedBack).ToArray()) : !LogicalRun(sheet, expectedFront) || !LogicalRun(sheet + 1, expectedBack)) return [];
                // Form numbers and source pages are stored 1-based, padded positions stay null,
                // and copies per sheet doubles for combined forms.
                leaves.Add(new FinishingBookletLeaf(signature, sheetIndex + 1, padded / 4, combined ? [sheet + 1] : [sheet + 1, sheet + 2],
                    front.Concat(back).Select(p => p is { } x ? (int?)(x + 1) : null).ToArray(), slots * (combined ? 2 : 1)));
                sheet += combined ? 1 : 2;
            }
            // start advances by the full signature size, not the padded size. Only the last
            // signature is short, and the loop ends after it.
            start += pageSignature;
            signature++;
        }
        // Every form must be consumed by recognised leaves. Extra trailing forms make the result
        // empty.
        return sheet == plan.Sheets.Count ? leaves.ToArray() : [];
        // Checks the index bounds first, then requires the form's source indices, blanks included,
        // to equal the expected sequence exactly.
        bool LogicalRun(int index, int?[] expected) => index < plan.Sheets.Count && plan.Sheets[index].Placements.Select(p => p.SourceIndex).SequenceEqual(expected);
    }

    /// <summary>Extracts ordered logical piles only for nonblank, identical-slot prediction/perfecting layouts; padded blanks are retained, not inferred away.</summary>
    private static FinishingCutStackPile[] CutStack(LayoutPlan plan, bool paired) {
        // Validate guarantees at least one form, so reading the first form is always in range.
        int capacity = plan.Sheets[0].Placements.Count;
        // Piles are defined per slot, so every form must have the same number of placements and at
        // least one.
        if (capacity == 0 || plan.Sheets.Any(s => s.Placements.Count != capacity)) return [];
        // nextIndex is the 1-based page expected next across all piles, and padding records that a
        // blank has already been seen.
        int physical = ProductionMath.PhysicalSheets(plan), nextIndex = 1;
        bool padding = false;
        var piles = new List<FinishingCutStackPile>();
        for (int slot = 0; slot < capacity; slot++) {
            var items = new List<FinishingPileItem>();
            // Walks down one slot through every physical sheet before moving to the next slot.
            // With paired forms, two slots and three sheets, pile 1 must read pages 1–6 and pile 2
            // pages 7–12.
            for (int unit = 0; unit < physical; unit++) {
                // In paired plans physical sheet u uses forms 2u and 2u + 1, matching the pairing
                // check in Validate.
                int form = paired ? unit * 2 : unit;
                int? front = plan.Sheets[form].Placements[slot].SourceIndex is { } f ? f + 1 : null;
                int? back = paired ? plan.Sheets[form + 1].Placements[slot].SourceIndex is { } b ? b + 1 : null : null;
                // Paired items consume the front page before the back page, so pages must
                // alternate front and back down the pile.
                foreach (int? sourcePage in paired ? new[] { front, back } : [front]) {
                    if (sourcePage is not { } page) padding = true;
                    else if (padding || page != nextIndex++) return [];
                }
                // Each pile item records its 1-based sheet number, its form numbers and both
                // pages, with blanks kept as null.
                items.Add(new FinishingPileItem(unit + 1, paired ? [form + 1, form + 2] : [form + 1], front, back));
            }
            piles.Add(new FinishingCutStackPile(slot + 1, items.ToArray()));
        }
        return piles.ToArray();
    }

    /// <summary>
    /// Null fails, length is capped, and any control character, including tab or newline, rejects
    /// the text. Empty text passes, so callers that need content add their own whitespace test.
    /// </summary>
    internal static bool Text(string? text, int maximum) => text is not null && text.Length <= maximum && !text.Any(char.IsControl);

}
