/*
 * Holds one viable stock option, with its layout, cost estimate and sets per run, and builds a
 * one-line summary of it for display.
 */
namespace RenraVik.Core;

/// <summary>A single viable option inside an optimization recommendation.</summary>
public record StockComparison(
    string Stock,
    LayoutSettings Layout,
    CostEstimate Estimate,
    int SetsPerRun,
    string Explanation,
    StockProfile? OrientedStock = null,
    RunCosts? Assumptions = null)
{
    /// <summary>
    /// If Estimate is null, only the stock and explanation are shown. Otherwise the sheet size uses
    /// at most one decimal, so a width of 320.0 prints as 320.
    /// </summary>
    public string Summary => Estimate is null
        ? $"{Stock}: {Explanation}"
        : $"{Stock} · {Estimate.Total:N2} {Estimate.Currency} · {Estimate.TotalSheets} sheets · {SetsPerRun} complete sets/run · {Layout.SheetWidth:0.#} × {Layout.SheetHeight:0.#} mm";
}
