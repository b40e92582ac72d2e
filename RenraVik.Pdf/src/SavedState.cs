/*
 * Records a saved job: layout, commands, source name and hash; HasTimeline is written only when
 * true, and Timeline is never serialized.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

public record SavedState(
    LayoutSettings Layout, ToolRequest[] Commands,
    string SourceName, string Sha256, int Version = 2)
{
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool HasTimeline { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public JobTimeline? Timeline { get; init; }
}
