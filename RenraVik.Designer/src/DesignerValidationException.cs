/*
 * An exception carrying all findings, whose message joins each finding with severity exactly
 * "error", as message then fix, separated by semicolons.
 */
namespace RenraVik.Designer;

public sealed class DesignerValidationException(IReadOnlyList<DesignerIssue> issues) : Exception(string.Join("; ", issues.Where(i => i.Severity == "error").Select(i => i.Message + " " + i.SuggestedFix)))
{
    public IReadOnlyList<DesignerIssue> Issues { get; } = issues;
}
