/*
 * Defines the records of a replayable job timeline. A manifest fixes the source's base hash,
 * starting layout and prefix commands, then lists the JobSteps. Each step keeps its commands, page
 * counts and the SHA-256 of its input, output and commands.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace RenraVik.Pdf;

/// <summary>One immutable audited job transition; the PDF snapshot and every input/output are content-addressed.</summary>
public sealed record JobStep(
    string Id,
    string Name,
    ToolRequest[] Commands,
    LayoutSettings? Layout,
    string InputSha256,
    string OutputSha256,
    string CommandSha256,
    DateTime AppliedUtc,
    int InputPages,
    int OutputPages,
    bool CapturedOnly,
    string[]? Assets)
{
    /// <summary>The release-only before/after pair needed to replay a layout change that created this snapshot.</summary>
    public LayoutSettings? BeforeLayout { get; init; }

    /// <summary>
    /// Sheet identifiers on each side of the layout change, kept as optional init-only properties
    /// beside BeforeLayout.
    /// </summary>
    public string[]? BeforeSheetIds { get; init; }

    public string[]? AfterSheetIds { get; init; }
}

/// <summary>Replayable lineage for an exact source; release bundles may also include PDFs and embedded ICC assets.</summary>
public sealed record TimelineManifest(
    int Version,
    string SourceName,
    string BaseSha256,
    LayoutSettings InitialLayout,
    ToolRequest[] PrefixCommands,
    JobStep[] Steps,
    string[]? PdfHashes,
    string[]? AssetHashes);
