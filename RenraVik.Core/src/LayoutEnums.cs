/*
 * The layout, press, fold, gang and licence choices the records in this part hold. Member order is
 * the order of the main window's choice lists (indexes are cast straight to these enums). A second
 * name on the same value is the name another part's callers use for the same choice.
 */
namespace RenraVik.Core;

/// <summary>Page arrangement; ModeInput lists these in order (index 0 N-up … index 5 folded).</summary>
public enum LayoutMode
{
    NUp, Repeat, Booklet, CutStack, Manual, Folded,
    // At most 16 names in all, so ToString and JSON keep the first name of each value.
    Grid = NUp, Nup = NUp, Sequential = NUp,
    StepRepeat = Repeat, Single = Repeat,
    Fold = Folded, Folding = Folded, Leaflet = Folded, NupByFold = Folded, PageArrangement = Folded,
}

/// <summary>Which page box is imposed. SourcePage.Box resolves CropBox and TrimBox; any other kind is MediaBox.</summary>
public enum BoxKind
{
    MediaBox, CropBox, TrimBox, BleedBox, ArtBox,
    Media = MediaBox, PageBox = MediaBox, Body = MediaBox, Sheet = MediaBox, Crop = CropBox, Trim = TrimBox, FinalCut = TrimBox, Bleed = BleedBox, Art = ArtBox,
}

/// <summary>Any value other than ActualSize and FitProportionally is shrink-to-fit (Imposer).</summary>
public enum Scaling
{
    ShrinkToFit, FitProportionally, ActualSize,
    Shrink = ShrinkToFit,
    Fit = FitProportionally, FitToPage = FitProportionally, FitSheet = FitProportionally, Fill = FitProportionally, FillCutter = FitProportionally,
    None = ActualSize, NoScaling = ActualSize, Actual = ActualSize, FitCrop = ActualSize,
}

/// <summary>None is single-sided; gang runs require a declared flip (not the default).</summary>
public enum DuplexMode
{
    None, LongEdge, ShortEdge,
    Single = None, Simplex = None, Off = None,
    FlipLongEdge = LongEdge, Flip = LongEdge,
    FlipShortEdge = ShortEdge, ShortEdgeBack = ShortEdge,
}

/// <summary>Index 0 is ordinary printing (no press work style).</summary>
public enum PressWorkStyle
{
    Standard, Sheetwise, WorkAndTurn, WorkAndTumble, Perfecting,
    Duplex = Standard, RollPaper = Standard, FullSheet = Standard,
    SheetWorkAndTurn = WorkAndTurn, SheetWorkAndTumble = WorkAndTumble,
    Perfect = Sheetwise, WorkAndPerfect = Perfecting,
}

public enum GripperEdge { Top, Bottom, Left, Right }

/// <summary>Trim is the placement (or fold unit) edge; the rest follow PageBoxKind, shifted by one.</summary>
public enum MarkBoundary { Trim, MediaBox, CropBox, TrimBox, Bleed, Art }

/// <summary>Outside marks sit next to each area; Margins marks sit just outside the sheet margins.</summary>
public enum MarkPosition { Outside, Margins }

/// <summary>The Folding.Catalogue schemes, in catalogue order.</summary>
public enum FoldScheme
{
    HalfFold, RollThree, ZThree, AccordionFour, GateFold, DoubleParallelFour, CrossEight,
    Half = HalfFold, CFold = RollThree, Roll = RollThree, Accordion = AccordionFour,
    Gatefold = GateFold, LeafletGateFold = GateFold, Cross = CrossEight, Crossfold = CrossEight, LeafletCrossfold = CrossEight,
}

/// <summary>One page per panel, or two complete flat faces (outside, inside) per product.</summary>
public enum FoldInput
{
    Panels, FlatFaces,
    CompleteLeafletPairs = Panels, Pages = Panels, SeparatePages = Panels, LabelledPanels = Panels, LeftToRight = Panels,
    SeparateInsideOutsideFaces = FlatFaces, ComposedFace = FlatFaces, BannerDimensions = FlatFaces,
}

public enum GrainDirection { Unknown, AlongWidth, AlongHeight, Unspecified = Unknown, None = Unknown }

/// <summary>Default is a flat card (GangOrder's 85 × 55 mm front); Ncr is a multi-part set.</summary>
public enum GangProduct { Card, Postcard, Leaflet, Ticket, Label, Bookmark, TentCard, Ncr }

/// <summary>Declaration order is planning priority order.</summary>
public enum GangService { SameDay, Standard, Economy }

/// <summary>Physical stages of a run, in order; Proofed is recorded only at release.</summary>
public enum GangStage { Proofed, Cut, Assembled, Packed, PortInAccepted, Closed, Void, Context }

public enum FinishingGrainRule { GeometryOnly, RequireParallelFinalFold }
public enum FinishingCreasePlan { Unspecified, ValleyFirst }
public enum FinishingCutAxis { Vertical, Horizontal }

/// <summary>Graded by Licensing.Require against a lease's tier: Office 1, Business 2, Automation 3.</summary>
public enum LicenceTier
{
    Office = 1, Business = 2, Automation = 3,
    Basic = Office, Personal = Office,
    Commercial = Business, Trial = Business, Starter = Business, Plus = Business, Studio = Business, Professional = Business, Full = Business, Worktop = Business,
    Pro = Automation, Workshop = Automation, Connect = Automation, Compositor = Automation,
}

public enum ProductionExchangeTarget { ClickSafe, SetFlow }
public enum ProductionHostKind { Local, Network }

/// <summary>Sheet editor targets (its list order): artwork in every frame, chosen slots, the whole imposed sheet.</summary>
public enum SheetEditTarget { Viewport, Slots, WholeSheet, Placed = Slots, Composition = WholeSheet, Sheet = WholeSheet }

/// <summary>Range selects one-based side numbers from Range.</summary>
public enum SheetEditSides { All, Front, Back, Range, Pair = Range }

/// <summary>One post-imposition edit step. A–D are the operation's numbers (mm, degrees or percent).</summary>
public record SheetEdit(SheetEditTarget Target, SheetEditSides Sides, string Range, string Slots, string Operation,
    double A, double B, double C, double D, string Text, int Option);
