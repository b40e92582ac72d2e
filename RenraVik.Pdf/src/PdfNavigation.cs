/*
 * Positional records that NavigationInspection gathers into one result, together with per-page
 * link counts.
 */
namespace RenraVik.Pdf;

public record BookmarkEntry(int Page, string Title, int Level = 0);

/// <summary>
/// Both arrays default to null, so a caller can leave out either one.
/// </summary>
public record NavigationChanges(BookmarkEntry[]? Bookmarks = null, string[]? PageLabels = null);

public record NavigationIssue(string Group, string Code, string Detail, int? Page = null);

public record NavigationLink(int Page, double[] RectanglePdfPoints, string Kind, int? TargetPage = null, string? Uri = null);

public record NavigationPageLinkCount(int Page, int LinkCount, int SupportedTargetCount, int UnsupportedLinkCount);

public record NavigationInspection(
    BookmarkEntry[] Bookmarks,
    string[] PageLabels,
    bool PageLabelsPresent,
    NavigationLink[] Links,
    int BookmarkCount,
    int LinkCount,
    NavigationIssue[] Issues,
    int UnsupportedBookmarks,
    int UnsupportedPageLabels,
    int UnsupportedLinks)
{
    /// <summary>
    /// Set only through an object initializer, since it is not a constructor parameter; otherwise
    /// it is an empty array, never null.
    /// </summary>
    public NavigationPageLinkCount[] LinkCounts { get; init; } = [];
}
