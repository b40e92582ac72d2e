/*
 * The small choice sets the page tools, checks and makers share. Where older callers name the same
 * choice differently, the other name stands as an alias with the same value; the first name is the
 * one written out.
 */
namespace RenraVik.Pdf;

/// <summary>Outcome of one print check; Fail and Blocker are errors, Review is a warning.</summary>
public enum CheckOutcome { Pass, Warning, Error, NotChecked, Passed = Pass, Review = Warning, Fail = Error, Blocker = Error }

/// <summary>
/// Structure types written as /S, so each name is a PDF standard structure type; None means not
/// yet assigned.
/// </summary>
public enum SemanticRole { None, Artifact, P, H1, Figure, TH, TD, Unassigned = None, Paragraph = P, Heading1 = H1, TableHeader = TH, TableCell = TD }

/// <summary>One text object or placed image found on a page, in content order; Kind is "Text" or "Image".</summary>
public sealed record SemanticBlock(string Id, int Page, string Kind, string Text);

public enum AssemblyOrder { Append, Interleave, RowMajor = Interleave }
/// <summary>Unequal interleave counts are refused, or the remaining pages follow.</summary>
public enum AssemblyRemainder { RequireEqual, Append, Strict = RequireEqual, Reject = RequireEqual }

/// <summary>UpdateDocInfo is the older name for synchronising Info with its supported XMP mirrors.</summary>
public enum MetadataXmpMode { Preserve, SynchronizeSupported, ReplacePacket, UpdateDocInfo = SynchronizeSupported }

public enum StandardOrientation { Keep, Portrait, Landscape, NoChange = Keep }
public enum StandardRotationDirection { Clockwise, Anticlockwise }
public enum StandardPageSize { Keep, Largest, Smallest, Custom, NoChange = Keep, MatchLargest = Largest, MatchSmallest = Smallest }
public enum StandardArtworkFit { Proportional, KeepActualSize, Stretch, ProportionalFit = Proportional, OneHundredPercent = KeepActualSize, Keep = KeepActualSize }

public enum RegistrationMode { Translation, Similarity, Affine, Perspective, Mesh }

public enum DrawPagePlacement { TopLeft, Centred, AbsoluteTopLeft = TopLeft, SameTopLeft = TopLeft, Centre = Centred }
/// <summary>Missing source extent is held, or explicitly accepted as blank paper.</summary>
public enum DrawPageMissingPolicy { Hold, AllowBlankExtension, TransparentFillOpaqueBleed = Hold, BlankExtension = AllowBlankExtension, AcceptedBlankExtension = AllowBlankExtension }

public enum CoverArtworkFit { ActualSize, Contain, CropToFill, Fit = Contain }
/// <summary>Panels places source pages in each planned panel; FullSpread scales one page across the sheet.</summary>
public enum CoverArtworkMode { Panels, FullSpread, ExistingPages = Panels }
/// <summary>Index order follows the cover assembly window's list.</summary>
public enum CoverInputKind { FourReadingOrderPages, TwoFoldedSpreads, OutsideOnly, Separate = FourReadingOrderPages, SingleSpreads = TwoFoldedSpreads, TwoPageSpread = TwoFoldedSpreads }
