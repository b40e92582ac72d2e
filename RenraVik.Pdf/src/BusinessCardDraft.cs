/*
 * Editable business-card draft tied to a source hash; ImportedPaths defaults to empty.
 */
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.Pdf;

public sealed record BusinessCardDraft(
    int Version,
    string SourceSha256,
    Dictionary<string, string> Fields,
    BusinessCardRequest[] Requests,
    int SelectedRow)
{
    public string[] ImportedPaths { get; init; } = [];
}
