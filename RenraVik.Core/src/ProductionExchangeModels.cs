/*
 * Immutable positional records hold one production hand-off, with the top record nesting the run
 * counts; every value is set through the constructor.
 */
namespace RenraVik.Core;

/// <summary>
/// Generated equality compares the Forms, PhysicalSheetTypes and Findings arrays by reference, so
/// separate arrays with equal elements make two records unequal.
/// </summary>
public sealed record ProductionExchangeRecord(
    string Schema, string State, string Scope, ProductionExchangeBinding Binding,
    ProductionExchangeInputs Assumptions, LayoutSettings Layout,
    ProductionExchangeOutput PrinterOutput,
    ProductionExchangeForm[] Forms, ProductionExchangeSheet[] PhysicalSheetTypes,
    ProductionExchangeRuns Runs, CostEstimate Estimate, FinishingTimeEstimate FinishingProposal,
    ProductionFinding[] Findings, bool CanExport, string ReviewFingerprint);

/// <summary>
/// PlannedCompleteSets is a long while the other counts are int.
/// </summary>
public sealed record ProductionExchangeRuns(
    int FirstGoodRun, int LastGoodRun, int CompleteSetsPerRun, long PlannedCompleteSets,
    int PhysicalSheetsPerRun, int GoodSheets, int UnallocatedWasteSheets,
    int PurchasedSheets, string InstanceIdentity, string WasteMeaning);
