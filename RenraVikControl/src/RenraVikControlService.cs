/*
 * Immutable records for a retained colour-profile conversion review. The payload holds the base
 * and prepare revisions, four file parts, pages, intent, selected paints, summaries and two
 * acknowledgement flags. The review wraps that payload with a version and a fingerprint.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenraVik.Core;
using RenraVik.Designer;
using RenraVik.Intake;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;
using RenraVik.Pdf;
using static RenraVik.Pdf.ImageWorkshop;

namespace RenraVik.Control;

/// <summary>
/// Pages and SelectedPaintIds are arrays, so the record's generated equality compares them by
/// reference, not by their contents.
/// </summary>
internal sealed record IccRetainedPayload(
    string WorkspaceId,
    string JobId,
    int BaseRevision,
    int PrepareRevision,
    IccRetainedPart Before,
    IccRetainedPart Candidate,
    IccRetainedPart SourceProfile,
    IccRetainedPart DestinationProfile,
    int[] Pages,
    IccRenderingIntent Intent,
    string[] SelectedPaintIds,
    IccVectorReview Review,
    string BackendPreparedFingerprint,
    JsonElement BeforeSummary,
    JsonElement CandidateSummary,
    bool SourceAssumptionAcknowledged,
    bool ProfileUseAcknowledged,
    string Scope);

/// <summary>
/// Version and ReviewFingerprint sit beside the payload rather than inside it.
/// </summary>
internal sealed record IccRetainedReview(
    int Version,
    IccRetainedPayload Payload,
    string ReviewFingerprint);
