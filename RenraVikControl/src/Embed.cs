/*
 * Plain positional records with value equality and no behaviour; the alias gives the
 * profile-creation arguments the draft type from RenraVik.PrintIntelligence.
 */
using PrintIntelligence = RenraVik.PrintIntelligence;

namespace RenraVik.Control;

internal record ScreenshotRetained(
    int Version,
    string JobId,
    int PreparedRevision,
    string GuideSha256,
    string ProjectId,
    string PdfId,
    string DocxId,
    string HtmlId,
    string CsvId,
    string ExcelId,
    string PdfSha256,
    int Steps);

/// <summary>
/// Omitting the profile id leaves it null, as in the stock-count arguments.
/// </summary>
internal sealed record SimulationEquipmentArgs(string? EquipmentProfileId = null);
internal sealed record SimulationProfileGetArgs(string ProfileId);
internal sealed record SimulationProfileCreateArgs(
    string IdempotencyKey,
    PrintIntelligence.SimulationProfileDraft Profile);
internal sealed record SimulationStockCountArgs(
    string IdempotencyKey,
    string TrayId,
    string StockId,
    int CountedSheets,
    int ExpectedRevision,
    string Note,
    string? EquipmentProfileId = null);
/// <summary>
/// Record equality compares this array by reference, not by its sheet numbers.
/// </summary>
internal sealed record SimulationSheetProgressArgs(
    string DispatchId,
    int[] PhysicalSheets,
    string Note);
