using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

/// <summary>
/// One engine run captured for finishing-estimate review.
/// </summary>
internal sealed record FinishingEstimateCapture(
    PdfJob Source,
    LayoutPlan Plan,
    StockProfile Stock,
    EquipmentProfile Equipment,
    RunCosts Costs);
