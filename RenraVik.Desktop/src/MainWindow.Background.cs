/*
 * Groups the open job, its original, layout, tool requests, details and optional proof into one
 * record; check selection and timeline default to null.
 */
using System.Windows;
using System.Windows.Threading;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
    private record Snapshot(PdfJob Document, Core.LayoutSettings Layout, ToolRequest[] Commands,
        ProductionDetails Details, PdfJob Original, byte[]? Proof, string? ProofWorking, string? ProofLayout,
        PrintCheckOptions? CheckSelection = null, JobTimeline? Timeline = null);
}
