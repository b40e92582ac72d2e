/*
 * Groups a name with layout, print-check, correction and production settings.
 */
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal record NamedProductionProfile(string Name, LayoutSettings Layout, PrintCheckOptions Checks,
    ToolRequest[] Corrections, ProductionDetails Production);
