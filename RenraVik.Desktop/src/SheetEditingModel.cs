/*
 * Records for sheet editing: source job, layout and commands, then a prepared plan with
 * before-and-after jobs.
 */
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed record SheetEditingState(PdfJob Source, LayoutSettings Layout, ToolRequest[] Commands);

internal sealed record SheetEditingPrepared(
    SheetEditingState Original,
    LayoutSettings Layout,
    LayoutPlan Plan,
    PdfJob Before,
    PdfJob After);
