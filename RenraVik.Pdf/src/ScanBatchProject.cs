/*
 * Immutable positional records that carry a scan batch from the saved project, through per-page
 * measurements, to the finished document.
 */
namespace RenraVik.Pdf;

public sealed record ScanBatchProject(int Version, string Id, long Revision, byte[] Source, string Name, string SourceSha256, ScanBatchOptions Options, string[] History);
/// <summary>
/// AlignmentEvidence is nullable, so a page can have no value for it; sizes are in millimetres and
/// pixel sizes are whole counts.
/// </summary>
public sealed record ScanBatchPageResult(
    int Page,
    double ClockwiseDegrees,
    double? AlignmentEvidence,
    double InputWidthMm,
    double InputHeightMm,
    double OutputWidthMm,
    double OutputHeightMm,
    int PixelWidth,
    int PixelHeight);
public sealed record ScanBatchPrepared(
    string ProjectId,
    long Revision,
    string SourceSha256,
    string SettingsSha256,
    byte[] Pdf,
    string OutputSha256,
    ScanBatchPageResult[] Pages);
