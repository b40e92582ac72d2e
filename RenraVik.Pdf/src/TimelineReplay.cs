using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// A replay of one job's timeline, together with the document, layout settings
/// and tool commands it was recorded against.
/// </summary>
public sealed record TimelineReplay(JobTimeline Timeline, PdfJob Document, LayoutSettings Layout, ToolRequest[] Commands);
