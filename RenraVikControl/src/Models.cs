/*
 * Immutable records that carry job IDs, expected revisions and options for the quality and toolbox
 * operations, with no logic or validation of their own.
 */
namespace RenraVik.Control;

internal record QualityInspectArgs(string JobId, int ExpectedRevision, string ReviewArtifactId);
/// <summary>
/// Unless given, Offset is 0 and MaxBytes is 262144.
/// </summary>
internal record QualityReadArgs(
    string JobId,
    string ReviewArtifactId,
    string ArtifactId,
    int Offset = 0,
    int MaxBytes = 262144);
internal record QualityRetained(
    int Version,
    string JobId,
    int PrepareRevision,
    string SourceId,
    string SourceSha256,
    string Mode,
    string[] ArtifactIds,
    string Notice);
internal record ToolboxSourceArgs(string JobId, int ExpectedRevision, string Id);
/// <summary>
/// Unless given, Name is "Document sequence", Rotation is 90 and Extract is "all".
/// </summary>
internal record ToolboxPrepareArgs(
    string JobId,
    int ExpectedRevision,
    string IdempotencyKey,
    ToolboxSourceArgs[] Inputs,
    ToolboxSourceArgs Append,
    string Name = "Document sequence",
    int Rotation = 90,
    string Extract = "all");
internal record ToolboxInspectArgs(string JobId, int ExpectedRevision, string ReviewArtifactId);
