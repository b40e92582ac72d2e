/*
 * One validation finding for a page and element, with its suggested fix.
 */
namespace RenraVik.Designer;

public sealed record DesignerIssue(
    string Severity,
    string Code,
    int PageNumber,
    string ElementId,
    string Message,
    string SuggestedFix);
