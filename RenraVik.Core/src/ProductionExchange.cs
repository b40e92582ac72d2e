/*
 * Positional records hold the hand-off data: sheets hold passes, each carrying a FormId and
 * FormNumber that forms also carry, and forms list their source pages and placements.
 */
namespace RenraVik.Core;
public sealed record ProductionExchangeOutput(string ArtifactId, string Sha256, long Bytes, int Pages, string ChecksArtifactId, string ChecksSha256, bool WarningsAccepted, bool NotCheckedAccepted, string AcceptanceReason);
public sealed record ProductionExchangePass(int PassNumber, string Face, string FormId, int FormNumber);
/// <summary>
/// Record equality compares Passes by array reference, not by element contents.
/// </summary>
public sealed record ProductionExchangeSheet(string SheetTypeId, int PhysicalSheetNumber, ProductionExchangePass[] Passes);
public sealed record ProductionExchangeForm(string FormId, int FormNumber, string Label, int[] SourcePageNumbers, int ImpressionsPerRun, Placement[] Placements);
