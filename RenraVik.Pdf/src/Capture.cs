namespace RenraVik.Pdf;

/// <summary>One captured field: the raw reading, the current value, the issue
/// text and whether it has been edited.</summary>
public sealed record CaptureValue(string Field, string Raw, string Value, string Issue,
    bool Edited = false);

/// <summary>One certificate found inside a scan, with its source file, page
/// range and captured values.</summary>
public sealed record CaptureRecord(
    string Id,
    string SourceSha256,
    string WorkingSha256,
    string SourceFile,
    int SourceOrder,
    int PageStart,
    int PageEnd,
    string? Company,
    string Pattern,
    CaptureValue[] Values,
    bool Reviewed = false);

/// <summary>A captured batch of certificates keyed to one template version.</summary>
public sealed record CaptureDataset(
    int Version,
    string TemplateSha256,
    CaptureTemplate Template,
    DateTimeOffset CapturedUtc,
    CaptureRecord[] Records);
