/*
 * Immutable record for one output page, equal to another only when all six values match.
 */
namespace RenraVik.Pdf;
public sealed record MergeOutputPage(int Page, int Record, int SourcePage, int SectionPage, int SectionPages, bool Blank);
