/*
 * The control contract types the service, the workspace client and the host share: tool
 * descriptors, downloads, the shared JSON options, coded errors with an HTTP-style status, job
 * artifacts, and the argument records the catalogue names but no other file declares.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RenraVik.Pdf;

namespace RenraVik.Control;

/// <summary>One catalogue entry: a dotted name, its description, its JSON Schema and whether it only reads.</summary>
public sealed record ControlTool(string Name, string Description, JsonElement InputSchema, bool ReadOnly);

/// <summary>An artifact's bytes with its stored name, media type and SHA-256.</summary>
public sealed record ControlDownload(byte[] Bytes, string Name, string MediaType, string Sha256);

/// <summary>One retained file of a job revision; Sha256 is uppercase hex.</summary>
public record SuiteArtifact(string Id, string Name, string Role, string MediaType, string Sha256, long Bytes, int CreatedInRevision);

/// <summary>A coded error whose Status is the HTTP status the host answers with.</summary>
public sealed class ControlException(string code, string message, int status = 400, object? details = null) : Exception(message)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
    public object? Details { get; } = details;
}

/// <summary>camelCase names, enums by member name, positional records through their constructors.</summary>
public static class ControlJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
    public static JsonElement Element(object? value) => JsonSerializer.SerializeToElement(value, Options);
}

internal sealed record AutomationBackupArgs(string QueueId, string SubmissionId, string JobId, int ExpectedRevision, string IdempotencyKey);
internal sealed record AutomationRetentionReviewArgs(string QueueId, string SubmissionId, string JobId, int ExpectedRevision, string BackupArtifactId, AutomationRetentionKind Kind);
record FormExportArgs(string JobId, string Format, long DatabaseRevision);
record FormReadArgs(string JobId, string Name, int Offset, int MaxBytes);
record FormActiveArgs(string JobId, long DatabaseRevision, string RecordId, bool Active);
record BusinessCardRetained(int Version, string JobId, int PrepareRevision, string SourceId, string SourceSha256, BusinessCardSpecification Specification, string PdfId, string PdfSha256, string ProjectId, string RequestsCsvId, string RequestsExcelId, string PositionsCsvId, string PositionsExcelId, int PdfSides, int PhysicalSheets, int BlankCardPositions, BusinessCardTotal[] Totals);
