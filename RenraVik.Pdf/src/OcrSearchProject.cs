/*
 * Immutable records for text search over scanned pages: pages carry image and OCR data, a project
 * bundles pages, and a hit locates a match.
 */
namespace RenraVik.Pdf;

/// <summary>
/// A rasterized OCR page with its image, recognised words, raw text and reviewed transcript.
/// </summary>
public sealed record OcrSearchPage(
	string Id,
	int Number,
	string SourceName,
	string SourceSha256,
	byte[] Png,
	int Width,
	int Height,
	string Language,
	OcrBox[] Words,
	string RawText,
	string Transcript,
	bool Reviewed,
	double TextAngle);

/// <summary>
/// Record equality compares the Pages and History arrays by reference, not by content.
/// </summary>
public sealed record OcrSearchProject(int Version, string Identity, long Revision, OcrSearchPage[] Pages, string[] History);

/// <summary>
/// Boxes is an OcrBox array like a page's Words, and ImageCoordinates is a plain flag beside it.
/// </summary>
public sealed record OcrSearchHit(string PageId, int Page, int Start, int Length, string Snippet, bool ImageCoordinates, OcrBox[] Boxes);
