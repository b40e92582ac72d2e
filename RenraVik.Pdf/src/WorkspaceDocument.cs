/*
 * Records a saved job workspace: working and original jobs, layout, commands, production details,
 * proof bytes and timeline.
 */
using System.Text.Json;
using PdfSharp.Pdf; using PdfSharp.Pdf.Advanced; using RenraVik.Core;

namespace RenraVik.Pdf;

public record WorkspaceDocument(string Name,PdfJob Working,PdfJob Original,LayoutSettings Layout,ToolRequest[] Commands,ProductionDetails Details,byte[] Proof,JobTimeline Timeline);
#pragma warning restore CA1860, IDE0008, IDE0028, IDE0038
