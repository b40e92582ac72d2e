/*
 * Holds the state of the main workshop window. That state covers the open PDF job and its layout
 * and imposed bytes, the preview document and stream, zoom and pan, masking-tape drafts and their
 * undo history, rulers and measurement, open document tabs, print-check inputs and findings,
 * production and offset-press controls, and the lists of bundle, hot-folder and routing sessions.
 * Each tool window is held in a nullable field, so null means no instance is currently held. The
 * long string constants are the user guides for hot folders, production, studio features,
 * preparation, refinements and the general field guide. The internal control fields start null and
 * must be assigned before use. A user32 import lets the window ask Windows whether a native window
 * accepts input.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.WorkspaceClient;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Xps.Packaging;
using Windows.Data.Pdf;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Data.Common;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RenraVik.App;
using Control = System.Windows.Controls.Control;

public partial class MainWindow : Window
{
    /// <summary>
    /// Readonly list created empty by the collection expression, so the reference never changes
    /// while its contents may grow and shrink; it is never null, and an empty list means no bundle
    /// sessions are held.
    /// </summary>
    readonly List<BundleSession> bundleSessions = [];
    /// <summary>
    /// Nullable reference to a secondary window; null means no instance is held, so code that opens
    /// or focuses the window must handle both cases.
    /// </summary>
    BundleWorkflowsWindow? bundleWindow;
    CoverageAuditWindow? coverageAudit;
    string? activeDesktopWorkspace;
    DocumentComparisonWindow? comparisonWindow;
    FoldEditor? foldEditor;
    FormCaptureWindow? formsWindow;
    /// <summary>
    /// Created empty and readonly like the bundle list, so the reference never changes; code may
    /// still add or remove sessions at any time.
    /// </summary>
    readonly List<HotSession> hotSessions = [];
    HotFoldersWindow? hotWindow;
    /// <summary>
    /// Internal so other classes in the assembly can show the same guide. As a const, its text is
    /// copied into each caller when compiled. The raw literal removes indentation equal to the
    /// closing delimiter's, so lines start at column zero. The blank line before the delimiter
    /// leaves one trailing line break. The polling interval, size and page limits in the text are
    /// prose only: nothing in this declaration ties them to values the code uses, so they must be
    /// edited by hand if behaviour changes.
    /// </summary>
    internal const string HotFolderHelp = """
    HOT FOLDERS — SETUP AND OPERATION

    1. PROVE THE WORKFLOW
    Open a representative PDF, set the paper and layout, inspect every side and export a test. If repairs are needed, preview/apply them, then save the commands and final layout as a sequence in Tools & sequences → Sequences.

    2. CHOOSE FOLDERS
    Open Hot folders. Give the queue a name. Create folder set makes Input, Output and Attention below the parent you choose. You can instead browse for three existing, separate local folders. None may contain another. Network shares and junctions are not supported in this build.

    3. CHOOSE WHAT RUNS
    Use current layout captures only the sheet arrangement, with no editing commands. Load sequence captures the ordered steps and layout from a saved .renravikseq file. Review the summary. Each queued job captures its linked PDF/CSV assets before processing. Changes made in the main editor do not change a running queue.

    4. SET CHECK REQUIREMENTS
    Select groups and thresholds in the main Checks tab, then capture that selection in Hot folders. Set required bleed (0 for jobs that need none). Save the profile to retain this policy. Problems block delivery. Hold warnings also routes warnings, such as unembedded font resources or insufficient bleed space, to Attention. Not checked items remain explicit; this is not full preflight or colour certification. A saved correction sequence runs before the final delivery decision.

    5. SAVE, THEN START
    Save profile writes a .renravikhot file that can be loaded later. Start includes PDFs already waiting in Input. The watcher polls every 2 seconds; a file must remain unchanged for the configured readiness interval and open exclusively before it is read. For dependable hand-off, copy as filename.part and rename to filename.pdf only after copying finishes. PDF files directly in Input are watched; subfolders are ignored.

    6. CHECK THE RESULT
    Complete jobs appear in Output with a unique job suffix. Attention contains a source copy and a JSON report linking to the detailed checks and queue record. Original input files stay in Input. The queue archive under Output/.renravik-queue retains snapshots, captured assets, workflows and reports for recovery and audit. Allow disk space for these copies.

    7. CORRECT AND RETRY
    Select the queue and a job needing attention, then Retry selected. A retry uses the captured source PDF and recaptures current linked assets. To change the artwork, replace the input with a corrected PDF; changed content becomes a new job. To change a recipe, stop the queue and load/re-save the revised profile. A changed profile is a new workflow and can process PDFs still waiting in Input again.

    STOP, RESTART AND RECOVERY
    Stop finishes the active job and stops picking up more files. Closing the setup window leaves queues running; closing RenraVik drains them and stops watching. The desktop watcher needs the app open. Startup & recovery can remember tested queues and optionally start RenraVik at sign-in. A separate RenraVikWorker runs without the workshop; see PRODUCTION-CENTRE.md. No Windows service is installed automatically. Load the same saved profile and Start to resume manually. Durable records suppress duplicate delivery; interrupted completed outputs are checked by hash. One queue may own an Input folder at a time.

    READINESS AND LIMITS
    A stable file is not proof that an external producer has finished writing; use the .part-to-.pdf hand-off above. Unsupported/damaged PDFs go to Attention. Inputs and linked assets are limited to 256 MB; sources to 2,000 pages. Originals and existing outputs are never overwritten. A job-name conflict is held for attention. Production output should print at Actual size / 100%. Automated proof, properties & security selects screen proofs or protected PDFs. Screen proofs are not production files. Credentials belong to the worker Windows account and are never saved in the profile; test under that account. See UNATTENDED-DELIVERY.md.

    """;
    /// <summary>
    /// Nullable and without an initialiser, so it is null until a reviewed import is recorded.
    /// </summary>
    ReviewedImport? lastReviewedImport;
    /// <summary>
    /// Both flags start false by the bool default; neither is initialised here, so any true value
    /// comes from code that runs later.
    /// </summary>
    bool closeFlowActive;
    bool exitApproved;
    /// <summary>
    /// Readonly with no initialiser, so the constructor must create it. A DispatcherTimer raises
    /// Tick on the dispatcher thread, so its handler can touch controls without marshalling.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer licenceRefreshTimer;
    /// <summary>
    /// Three plain bools, all false at construction; as instance fields on a window they are read
    /// and written on the UI thread unless code passes them elsewhere.
    /// </summary>
    bool refreshingLicence;
    bool updating;
    bool busy;
    /// <summary>
    /// The job, its layout plan and the imposed bytes are all nullable and start null. Code reading
    /// any of them must allow for the case where no document is loaded.
    /// </summary>
    PdfJob? job;
    RenraVik.Core.LayoutPlan? plan;
    byte[]? imposed;
    /// <summary>
    /// The preview document and its backing MemoryStream are separate nullable fields. The stream
    /// reference stays reachable for as long as the document that was read from it is held.
    /// </summary>
    PdfDocument? previewDocument;
    MemoryStream? previewStream;
    /// <summary>
    /// Four int counters that all start at zero by default; ints wrap on overflow only in unchecked
    /// contexts, which is the C# default.
    /// </summary>
    int revision;
    int sourceRevision;
    int sideIndex;
    int renderRevision;
    string? lastOutput;
    /// <summary>
    /// Zoom starts at 1 (unscaled) while panX and panY take the double default 0, so a fresh window
    /// shows the surface at full size with no offset.
    /// </summary>
    double zoom = 1, panX, panY;
    /// <summary>
    /// Null until a pan gesture records its starting point; a nullable Point lets code tell no drag
    /// apart from a drag that started at 0,0.
    /// </summary>
    Point? panStart;
    /// <summary>
    /// Readonly, so the constructor must create it; a DispatcherTimer restarted on each change lets
    /// a burst of edits collapse into one Tick after the interval.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer debounce;
    /// <summary>
    /// Initial count 1 and maximum 1, so at most one caller holds the gate at a time and others
    /// wait. A Release without a matching Wait throws SemaphoreFullException because the count
    /// cannot exceed 1.
    /// </summary>
    readonly SemaphoreSlim previewGate = new(1, 1);
    ManualWindow? manuals;
    MaskingWindow? tapeWindow;
    /// <summary>
    /// Starts as an empty array rather than null, so it can be enumerated immediately; the last
    /// applied arrangement is nullable and null until one exists.
    /// </summary>
    TapeDraft[] tapeDrafts = [];
    TapeDraft[]? lastTape;
    /// <summary>
    /// Created eagerly and readonly, unlike the Snapshot history further down, which is nullable;
    /// its states are whole TapeDraft arrays.
    /// </summary>
    readonly UndoHistory<TapeDraft[]> tapeHistory = new();
    string? tapeDocumentSha;
    /// <summary>
    /// Null when no tape stroke is in progress; a nullable Point separates that from a stroke that
    /// began at the surface origin.
    /// </summary>
    Point? tapeStart;
    PageRectangle tapeStroke;
    int tapePage;
    bool applyingTape;
    /// <summary>
    /// The ruler and measurement controls are readonly and have no initialiser, so the constructor
    /// must build them all; they cannot be swapped afterwards.
    /// </summary>
    readonly CheckBox rulerToggle, measureToggle;
    readonly Canvas measureOverlay;
    readonly MetricRuler horizontalRuler, verticalRuler;
    Grid? rulerFrame;
    /// <summary>
    /// Both measurement points start null, so code must check both before computing a distance
    /// between them.
    /// </summary>
    Point? measureStart, measureEnd;
    bool measuring;
    string? measurementPage;
    OcrSearchWindow? ocrSearch;
    /// <summary>
    /// The open document slots live in a readonly list, and the active one is a nullable Guid,
    /// where null means no document is selected. A Guid can be compared across slots without
    /// relying on list positions, which change when tabs are removed.
    /// </summary>
    readonly List<OpenDocumentSlot> documents = [];
    readonly System.Windows.Controls.TabControl documentTabs;
    Guid? activeDocument;
    bool updatingDocuments;
    int sourceViewRevision;
    /// <summary>
    /// Two nullable string keys next to a nullable bitmap; all start null, so nothing is cached at
    /// construction.
    /// </summary>
    string? sourceBitmapKey, sourceOnScreenKey;
    BitmapSource? sourceBitmap;
    LayoutProblem? lastLayoutProblem;
    Control? highlightedProblem;
    /// <summary>
    /// Keyed by box kind, so each PageBoxKind maps to at most one checkbox; Add with an existing
    /// key throws, while the indexer replaces the entry.
    /// </summary>
    readonly Dictionary<PageBoxKind, CheckBox> boxChecks = [];
    /// <summary>
    /// Two review windows share one declaration and type; each is independently nullable.
    /// </summary>
    PdfQualityWindow? compressionReview, integrityReview;
    readonly System.Windows.Controls.TabItem favouritesTab;
    readonly System.Windows.Controls.StackPanel favouriteTools;
    readonly System.Windows.Controls.TextBox favouriteSearch;
    string? namedSourceHash;
    string[] namedPages = [];
    PortraitDocumentWindow? portraitWindow;
    /// <summary>
    /// Four readonly text boxes for check thresholds, all assigned in the constructor; their
    /// contents are strings until code parses them.
    /// </summary>
    readonly TextBox requiredBleed, expectedPages, minimumDpi, minimumLine;
    readonly CheckBox requireFonts;
    /// <summary>
    /// Uses the default string comparer, which is ordinal and case-sensitive, so "Fonts" and
    /// "fonts" would be separate keys.
    /// </summary>
    readonly Dictionary<string, CheckBox> checkGroups = [];
    readonly Button repairCheckButton;
    readonly CheckBox matchFirstTrim, showCheckPasses;
    readonly ListBox checkFindings;
    readonly TextBlock checkSummary, checkDetail;
    /// <summary>
    /// The report and the selected check start null; a selected check may be held only while a
    /// report exists, but nothing in these declarations enforces that pairing.
    /// </summary>
    PrintCheckReport? printReport;
    PrintCheck? selectedCheck;
    System.Windows.Controls.TabItem? checkTab;
    int checkRevision;
    /// <summary>
    /// Internal and created by its field initialiser, which runs before the constructor body, so
    /// the constructor can already use the store.
    /// </summary>
    internal readonly ProductionStore productionStore = new();
    /// <summary>
    /// Internal nullable production state, readable and writable by other classes in the assembly;
    /// all three start null.
    /// </summary>
    internal ProductionDetails? productionDetails;
    internal PdfJob? originalProductionSource;
    internal byte[]? productionProof;
    /// <summary>
    /// SHA strings held as nullable text; null means no hash has been recorded yet for that role.
    /// </summary>
    string? proofWorkingSha;
    string? proofLayoutSha;
    string? draftSavedHash;
    string? draftId;
    /// <summary>
    /// Readonly and constructor-assigned, and it ticks on the dispatcher thread; the draftSaving
    /// flag next to it starts false.
    /// </summary>
    readonly DispatcherTimer draftTimer;
    bool draftSaving;
    /// <summary>
    /// A regular literal with explicit \r\n escapes, so the guide always uses Windows line breaks
    /// whatever the source file's encoding. The trailing \r\n\r\n leaves a blank line after the
    /// last paragraph. It is private, unlike the hot-folder guide.
    /// </summary>
    const string ProductionHelp = "NEW IN 0.6 · OFFSET AND DELIVERY\r\n\r\nDIRECT MULTI-UP BOOKLETS\r\nChoose Saddle-stitch booklet, then Booklet spreads across/down. Each copy contains the whole folding spread. Auto-fit at 100% compares sheet orientations and complete-spread quarter turns, including the gripper and offset split. No intermediate export/re-import is needed. In work-and-turn/tumble the copy counts apply per half-form; backs occupy the other half automatically.\r\n\r\nOFFSET WORK STYLES\r\nWork and turn: use the same plate set for both passes, retaining the gripper edge and changing the side lay. Work and tumble: use the same plate set, feeding the former tail for pass two. Both feed edges need clearance. Sheetwise/perfecting instead produce separate front/back forms. Select the actual gripper edge and clearance. Review page-head arrows, the amber gripper band and magenta centre cut; these guides do not print. Show press handling diagram explains the passes. Verify a numbered physical proof on your equipment. A plate set includes all required colours.\r\n\r\nSELECT YOUR CHECKS\r\nCheck before print offers groups and thresholds for page boxes, bleed, fonts, effective image DPI, stroked lines, overprint and layout. Select a finding, read its explanation and show its page. Only available repairs open a preview. Missing original fonts or image detail cannot be reconstructed; correct thin lines/white overprint in the source application or a capable PDF editor. Skipped and unsupported inspections are marked NotChecked. Glyph coverage, complex colour, ICC conversion, separations and PDF/X are not certified.\r\n\r\nPRINTER DELIVERY\r\nExport / Customer proof → Printer PDF preserves vectors, embedded fonts, image samples and overprint operators. RenraVik-added text has embedded fonts. Build preview / run checks inspects source and final output. Required missing fonts and confirmed errors block export. Review warnings/incomplete checks before explicitly allowing them and rebuilding. A checks report accompanies delivery. The optional operator instruction PDF is separate from press forms so it cannot change duplex pagination.\r\n\r\nCUSTOMER PROOF\r\nThe export window opens in Customer screen proof mode. Default: normal reading order, explanatory cover, 72 DPI and 30% diagonal PROOF density. Choose 48–96 DPI and 15–65% density, then rebuild. Artwork becomes low-resolution images with burned-in watermarks; original artwork vectors, text objects and high-resolution images are excluded. The cover explains booklet page pairing and production order. Untick reading order for a proof of press forms. Low resolution and watermarks discourage reuse, but cannot guarantee copy prevention. Keep the printer master for production.\r\n\r\nPROGRAM CONTROLS\r\nSample PDF asks for page count, size, orientation and custom dimensions. Settings & preferences saves workspace, hover help, mm spinner step, proof defaults, selected checks and an optional startup layout. Mouse arrows repeat while held; Up/Down also changes values. Close offers Close current job or Exit RenraVik, with save-first and Keep working choices. Closing a job leaves queues running; exit confirms and finishes active queue work. Preferences and exported files are outside Undo/Redo.\r\n\r\nHOT FOLDERS\r\nCapture the current offset layout or load a tested sequence. Choose groups/thresholds in the main Checks tab, capture them in Hot folders, then save the profile. Existing queues retain their frozen settings. See Setup instructions for Input/Output/Attention, readiness, retry and restart. Interactive customer proofs are exported separately.\r\n\r\nRead OFFSET-AND-EXPORT.md beside the application for worked examples, limits and references.\r\n\r\n";
    /// <summary>
    /// Two flags declared together, both false until code sets them.
    /// </summary>
    bool productionReady, productionLoading;
    /// <summary>
    /// The work style and gripper edge selectors and the numeric text boxes below are readonly, so
    /// the constructor must create each before any handler reads them.
    /// </summary>
    readonly System.Windows.Controls.ComboBox workStyle, gripperEdge;
    readonly System.Windows.Controls.TextBox gripMargin, turnGap, bookletAcross, bookletDown, bookletGap;
    readonly System.Windows.Controls.TextBlock pressHint, copiesHint;
    ReceiptCatalogueWindow? receiptWindow;
    /// <summary>
    /// Created empty and readonly, mirroring the bundle and hot-folder session lists.
    /// </summary>
    readonly List<RoutingSession> routingSessions = [];
    RoutingWindow? routingWindow;
    ScanBatchWindow? scanBatchWindow;
    ScreenshotGuideWindow? screenshotGuide;
    /// <summary>
    /// Uses the same explicit \r\n formatting as the production guide; as a private const its text
    /// is fixed when compiled and cannot be changed at run time.
    /// </summary>
    const string StudioHelp = "RENRAVIK · PRODUCTION, STUDIO & DELIVERY\r\n\r\nProduction centre adds saved calibration, stock/equipment limits, cost comparison, exact-proof approval, repeat packages, job recovery and operator tickets. True redaction rebuilds sanitized image pages. Review OCR words/boxes corrects the searchable layer. Navigation tools add bookmarks, labels and web links. The delivery vault supports encrypted portable backup. Read PRODUCTION-CENTRE.md for steps and BACKLOG-STATUS.md for remaining work.\r\n\r\nRight-click the workspace, a source thumbnail, a child window or an input for grouped actions. Numeric inputs offer Increase/Decrease, restoration and measurement-step choices. Preview windows have −/+/Fit, Ctrl+wheel zoom and drag-to-pan. Their percentage is relative to fit; it never changes the PDF. Output page controls are bounded and comparisons show physical sizes.\r\n\r\nPage sizes: use a named size, millimetre increments or a percentage such as 100.1%. Choose whether artwork scales or only the paper changes. Preview then Apply; Undo restores the job.\r\n\r\nEasy imposition compares A4 booklet spreads, A3 and SRA sheets at 100%. It fits complete spreads/items with the selected press work style. A4 spread has no external marks; an A5 booklet on SRA4 needs marks off. A failed choice explains the constraint.\r\n\r\nExport → Document properties / security has Description, Security, Initial view, Custom and Advanced tabs. These apply to the current export dialog, not Hot Folders. The optional password vault records the exact delivered file, recipient/purpose and passwords under Windows account encryption. Keep profile backups and your own owner-password record. PDF operation permissions depend on the receiving reader. Open protected PDFs using the owner password; working jobs are unencrypted.\r\n\r\nRecover missing fonts suggests installed static TTF replacements or accepts a manual choice. Supported character mappings can retain vector text with embedded fonts. Preview every affected page and send a fresh proof. Ambiguous encodings, missing glyphs and restricted/unsupported fonts are explained and blocked. Vector reading-order export makes a reusable vector reproof; screen proof export withholds high-quality artwork.\r\n\r\nRead aloud / OCR uses installed Windows languages and voices. Extract PDF text or recognise a page/range, review names and amounts, then listen or save a transcript. Add reviewed searchable layer retains visible artwork. Transcript edits affect speech/text export only; Review OCR words / boxes changes the searchable layer. Skewed pages or unsupported text-layer characters need correction first. Full instructions and the remaining-feature list are in STUDIO-AND-DELIVERY.md and KITCHEN-SINK.md beside the executable.\r\n\r\n";
    /// <summary>
    /// Readonly and assigned in the constructor; viewRotation beside it starts at 0 by the int
    /// default.
    /// </summary>
    readonly PageNavigator mainNavigator;
    bool pageEditBusy;
    int viewRotation;
    JobTimeline? jobTimeline;
    /// <summary>
    /// Preferences and layout extras are nullable and start null, so code that reads them before
    /// they are loaded must handle null.
    /// </summary>
    Preferences? programPreferences;
    LayoutSettings? extras;
    /// <summary>
    /// Nullable and created later, unlike tapeHistory; until assigned there is no history object to
    /// push or pop, so callers must guard against null.
    /// </summary>
    UndoHistory<Snapshot>? history;
    /// <summary>
    /// Two snapshot slots declared together, both null at construction.
    /// </summary>
    Snapshot? committed, previous;
    /// <summary>
    /// A nullable array, so null and an empty array are distinct states for code that reads the
    /// command list.
    /// </summary>
    ToolRequest[]? commands;
    /// <summary>
    /// HashSet with the default ordinal, case-sensitive string comparer; Add of an existing entry
    /// returns false and leaves the set unchanged, so duplicates are never stored.
    /// </summary>
    readonly HashSet<string> protectedSources = [];
    /// <summary>
    /// Readonly list created empty; the same string can be added more than once because a List does
    /// not check for duplicates.
    /// </summary>
    readonly List<string> favourites = [];
    string? changeName;
    /// <summary>
    /// Both flags start false; they are declared on one line but are independent.
    /// </summary>
    bool restoring, workshopReady;
    /// <summary>
    /// Initialised to -1 rather than the int default 0, so the starting value can never be taken
    /// for index 0 of a list or array.
    /// </summary>
    int selectedManual = -1;
    Point? manualStart;
    /// <summary>
    /// No initialiser and not nullable; if ManualItem is a value type it starts at its default,
    /// otherwise it starts null despite the annotation.
    /// </summary>
    ManualItem manualOriginal;
    Rectangle? dragOutline;
    /// <summary>
    /// Readonly and non-nullable with no initialiser, so the constructor must assign it exactly
    /// once.
    /// </summary>
    readonly string preferencesPath;
    /// <summary>
    /// Raw literal with the same indentation stripping as the hot-folder guide; the two blank lines
    /// before the delimiter leave two trailing line breaks.
    /// </summary>
    const string PreparationHelp = """
    NEW IN 0.4 · PREPARE AND AUTOMATE

    PAPER: A0–A7 and SRA0–SRA7 are available. Beginner limits sheets to 50–450 mm; Standard and Advanced unlock larger and custom stock. SRA5–7 are nominal cut sizes: match the displayed dimensions to your actual stock.

    CHECK BEFORE PRINT: Run checks, select a finding, then Show selected finding on page. Read the explanation and use Preview suggested repair when offered. Recheck after repairs. Passed applies only to the named inspection; this is not complete preflight.

    PAGE BOUNDARIES: Edit PDF boxes sets Media, Crop, Trim, Bleed or Art boundaries using insets from the full page. It does not scale artwork. The coloured before/after preview shows the result before Apply.

    BLEED REPAIR: Mirror edge artwork creates a reflected bleed band outside an explicit TrimBox and keeps finished dimensions unchanged. Inspect the result carefully, especially photographs, text and straight lines near an edge. Undo is available. This does not recover missing original artwork.

    HOT FOLDERS: Open Hot folders and choose Setup instructions for the complete guide. Prove a layout or sequence first. Create separate Input, Output and Attention folders, load the workflow, set checks, save the profile and press Start. PDFs already waiting are included. Complete jobs arrive in Output; held jobs have an explanation in Attention. Original input files remain untouched. Closing the Hot Folder window leaves queues running; RenraVik itself must remain open and the computer awake. Reopen your profile and press Start after restarting the app.

    See HOT-FOLDERS.md and PREPARATION.md beside the executable for examples, restart behaviour and the exact inspection scope.


    """;
    /// <summary>
    /// Raw literal formatted like the preparation guide and ending with the same two trailing line
    /// breaks.
    /// </summary>
    const string RefinementHelp = """
    NEW IN 0.3

    LAYOUT PROBLEMS AND FIXES
    An amber card explains the failed setting, its physical effect and possible fixes. Each offered layout fix has already been validated with your pages. Click a fix to preview it; Undo restores the previous layout. Show the setting takes you to its input.

    PAPER SIZES
    Standard and Advanced include A0–A7, SRA3, SRA4, Letter and custom dimensions from 20 to 2,000 mm. Beginner includes A3–A7 and common press sizes, with custom dimensions limited to 50–450 mm. Switching to Standard unlocks larger sheets without discarding your dimensions.

    COLOURED PAGE BOXES
    Use Source page above the preview to see the complete MediaBox. Toggle Media (purple), Crop (blue), Trim (green), Bleed (red) and Art (amber) independently below the preview. ArtBox describes meaningful artwork. Dashed outlines and * labels mean a default boundary is used because that box is absent. These guides never print or edit the PDF. Renravik view projects original source boxes onto each placement; those may extend outside the exported clipping boundary.

    DRAW MASKING TAPE
    Click Masking tape, then drag a rectangle directly across the source page. Draw more pieces if needed; the floating tool stays open. Undo drawing / Redo drawing affect pending pieces. Select Current, All, Odd, Even or a custom page range, then Apply tape to job. Drawing on different source pages keeps each piece on its own page and disables range reuse. The whole application is one main Undo/Redo change. Last tape recalls your last applied arrangement. Alt+drag pans; Escape cancels a stroke. Up to 64 pieces may be applied together. White tape covers artwork; underlying PDF content remains. Peel removes directly attached RenraVik tape.

    TOOL WINDOWS
    Before/after PDF pages load automatically and update as values change. A file-based tool explains which file it still needs. Windows use software composition and request a fresh redraw after activation and resizing.


    """;
    /// <summary>
    /// The general field guide as a raw literal. The bracketed booklet order and the page-range
    /// tokens are plain text inside the literal, with no interpolation or escaping. Braces such as
    /// {page} are literal characters because this is not an interpolated string.
    /// </summary>
    const string HelpText = """
    RENRAVIK FIELD GUIDE

    START WITH A NUMBERED PROOF
    1. Open PDF, or choose Sample PDF and enter page count, size and orientation.
    2. Set paper and orientation. Choose Sequential, Repeat, Booklet, Cut & stack or Manual.
    3. Set margins, gutters and rows/columns. Inspect every front and back.
    4. Export PDF. Print at Actual size / 100%, then fold or cut a proof.

    WORKSPACE LEVELS
    Beginner: guided checklist + essential layout controls.
    Standard: compact essentials with the same full toolbox.
    Advanced: duplex, signature pages, creep, retained bleed and alignment.
    Hover over fields for explanations. The Monitor tab shows exact measurements.

    PAGE BOXES
    Media [ Bleed [ Trim ] ]
    MediaBox is the whole page. CropBox is the visible boundary. TrimBox is the finished size. BleedBox identifies extra artwork outside trim. Missing TrimBox falls back to CropBox, then MediaBox.
    Set trim & bleed boxes describes artwork already present; it does not create missing bleed. Retain existing bleed in Advanced Layout. Gutters need space for bleed on both neighbouring pages.

    BOOKLETS
    An eight-page booklet starts [8 | 1], then [2 | 7], [6 | 3], [4 | 5]. Each two PDF sides are front/back of one leaf. Blank positions pad to a multiple of four.
    Signature 0 uses the whole document. Set 16 for separate sections of up to 16 pages. Creep shifts inner artwork towards the spine; the outer leaf stays at zero. Print and fold a proof to set compensation for your stock.

    DUPLEX
    For N-up and cut & stack, originals must alternate front/back for each item: A-front, A-back, B-front, B-back. Back positions mirror across the selected physical paper edge. Booklet already supplies front/back pairs. Printer feed direction varies: use the numbered sample and check both sides.

    MANUAL CANVAS
    Choose Manual, select a source thumbnail, then Add to sheet. Drag a placed page; its blue outline shows the new position. Release to validate and render. Alt+drag pans. Edit placement gives exact x/y, scale, rotation, source page and target sheet. New sheet adds the selected source page to a new sheet. Escape cancels a drag.

    PAGE RANGES
    all • odd • even • 1..4 • 4,2,1 • LAST..1 • LAST-1
    Shuffle replaces the whole page order; include blank for an empty page. Other tools affect only their Pages to change range.

    TEXT AND CSV
    Text tokens: {page}, {pages}, {file}, {number}, {0000}, {date}. Positions are top-left millimetres; type size is points. CSV needs a header (for example name,reference). Use {name} in the text. CSV text is single-line; long records must fit.
    Masking tape is a white cover, not secure redaction. Peel removes RenraVik-tagged overlays while directly attached to the page; use undo to reverse geometry changes first.

    UNDO AND SAVED JOBS
    Ctrl+Z undo; Ctrl+Y or Ctrl+Shift+Z redo. Up to 30 valid states are retained in this session, with a 512 MB history budget. Invalid settings can also be reset to the last valid state with Undo. Exported disk files are not removed by undo. Ctrl+S saves an embedded working PDF, layout and command list as .renravikjob. Reopening a job does not require the original PDF; sequence replay may require its linked files.

    SEQUENCES
    Open Tools & sequences → Sequences & playback. Create a named recipe from recorded editing commands and layout. Edit its steps, their order and minimum/maximum input page counts. Save/import .renravikseq files, or load commands and layout from a RenraVik 0.2 imposed example PDF. Play applies the complete recipe as one undoable change. Batch creates new outputs for explicitly selected PDFs. Start recording clears only the command list; use it before making the operations to capture. Layout settings are always included.

    LIMITS
    This is a local proof of concept, not a certified preflight or print production engine. Encrypted, signed, layered or interactive PDFs may be rejected. Page-boundary correction and optional reflected-edge bleed repair are available. No colour conversion, PDF/X certification or secure redaction. See KNOWN-LIMITATIONS.md and FEATURE-MATRIX.md for tested scope.

    """;

    /// <summary>
    /// Internal control fields start as null. The default! form only silences nullable warnings, so
    /// reading one before it is assigned throws NullReferenceException. Being internal, they are
    /// reachable from other classes in the assembly.
    /// </summary>
    internal System.Windows.Controls.Button OpenButton = default!, ExportButton = default!, CloseButton = default!;
    internal System.Windows.Controls.TextBlock BrandHeader = default!, VersionHeader = default!;
    internal System.Windows.Controls.Button BundleWorkflowsButton = default!, AssemblePdfsButton = default!;
    internal System.Windows.Controls.ComboBox ExperienceInput = default!;
    internal System.Windows.Controls.Button UndoButton = default!, RedoButton = default!;
    internal System.Windows.Controls.Menu DocumentationMenu = default!;
    internal System.Windows.Controls.CheckBox HintsInput = default!;
    internal System.Windows.Controls.Button AutoFixButton = default!;
    internal System.Windows.Controls.Border BeginnerBanner = default!;
    internal System.Windows.Controls.TextBlock CoachText = default!;
    internal System.Windows.Controls.ColumnDefinition SourceColumn = default!, InspectorColumn = default!;
    internal System.Windows.Controls.Border SourceSidebar = default!;
    internal System.Windows.Controls.TextBlock DocumentName = default!, DocumentSummary = default!;
    internal System.Windows.Controls.ListBox PageList = default!;
    internal System.Windows.Controls.TextBlock ZoomText = default!;
    internal System.Windows.Controls.Button RotateViewButton = default!;
    internal System.Windows.Controls.ComboBox PreviewViewInput = default!;
    internal System.Windows.Controls.TextBlock PreviewTitle = default!, SheetDetails = default!;
    internal System.Windows.Controls.ScrollViewer PreviewScroll = default!;
    internal System.Windows.Controls.Grid SheetSurface = default!;
    /// <summary>
    /// WPF transforms: ScaleTransform multiplies by ScaleX and ScaleY, and RotateTransform turns by
    /// Angle in degrees, clockwise on screen because the y axis points down.
    /// </summary>
    internal System.Windows.Media.ScaleTransform ZoomTransform = default!;
    internal System.Windows.Media.RotateTransform ViewRotationTransform = default!;
    internal System.Windows.Controls.Image PreviewImage = default!;
    internal System.Windows.Controls.Canvas Guides = default!;
    internal System.Windows.Controls.TextBlock EmptyMessage = default!;
    internal System.Windows.Controls.Border LayoutErrorPanel = default!;
    internal System.Windows.Controls.TextBlock LayoutErrorTitle = default!, LayoutErrorCause = default!, LayoutErrorAdvice = default!;
    internal System.Windows.Controls.WrapPanel LayoutFixButtons = default!;
    internal System.Windows.Controls.Button PreviousButton = default!, NextButton = default!;
    internal System.Windows.Controls.TextBlock NavigationText = default!;
    internal System.Windows.Controls.CheckBox GuidesInput = default!;
    internal System.Windows.Controls.WrapPanel BoxToggles = default!;
    internal System.Windows.Controls.TextBlock BoxLegendText = default!, PointerInfo = default!;
    internal System.Windows.Controls.TabControl InspectorTabs = default!;
    internal System.Windows.Controls.ComboBox PaperInput = default!;
    internal System.Windows.Controls.TextBlock PaperPolicyText = default!;
    internal System.Windows.Controls.ComboBox OrientationInput = default!;
    /// <summary>
    /// Six text boxes for size and margins share one declaration; each starts null like the other
    /// control fields.
    /// </summary>
    internal System.Windows.Controls.TextBox WidthInput = default!, HeightInput = default!, LeftInput = default!, RightInput = default!, TopInput = default!, BottomInput = default!;
    internal System.Windows.Controls.StackPanel PressProductionPanel = default!;
    internal System.Windows.Controls.ComboBox ModeInput = default!;
    internal System.Windows.Controls.StackPanel FoldingPanel = default!, BookletCopiesPanel = default!, ManualPanel = default!;
    internal System.Windows.Controls.TextBlock ManualSelectionText = default!;
    internal System.Windows.Controls.TextBox RowsInput = default!, ColumnsInput = default!;
    internal System.Windows.Controls.Button AutoFitButton = default!;
    internal System.Windows.Controls.TextBox GutterXInput = default!, GutterYInput = default!;
    internal System.Windows.Controls.ComboBox RotationInput = default!, BoxInput = default!, ScaleInput = default!;
    internal System.Windows.Controls.StackPanel AdvancedPanel = default!;
    internal System.Windows.Controls.ComboBox DuplexInput = default!;
    internal System.Windows.Controls.TextBox SignatureInput = default!, CreepInput = default!, BleedInput = default!;
    internal System.Windows.Controls.CheckBox IncludeInfoInput = default!, RightBindingInput = default!, RepeatAllInput = default!;
    internal System.Windows.Controls.ComboBox AlignInput = default!;
    internal System.Windows.Controls.CheckBox CropInput = default!, RegistrationInput = default!, LabelInput = default!;
    internal System.Windows.Controls.Button OpenOutputButton = default!, LocateButton = default!;
    internal System.Windows.Controls.TextBlock OutputPathText = default!;
    internal System.Windows.Controls.TextBox ToolSearch = default!;
    internal System.Windows.Controls.StackPanel QuickTools = default!;
    internal System.Windows.Controls.TextBlock MonitorText = default!, StatusText = default!;

    /// <summary>
    /// Imports the Win32 IsWindowEnabled function, which reports whether a window accepts mouse and
    /// keyboard input. The default bool marshalling reads the 4-byte Win32 BOOL result. nint
    /// matches the handle width on both 32- and 64-bit processes. EntryPoint repeats the native
    /// name, so renaming the C# method would not break the lookup.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "IsWindowEnabled")]
    static extern bool IsWindowEnabled(nint handle);
}
