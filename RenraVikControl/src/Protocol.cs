/*
 * Immutable records carry the arguments for ICC inspection of chosen job pages and for applying or
 * resuming automation retention on queue submissions.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Designer;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;

namespace RenraVik.Control;

internal sealed record IccProfileInput(string Name, string DataBase64);

/// <summary>
/// When Intent is omitted, it takes default, the enum's zero value.
/// </summary>
internal sealed record IccInspectArgs(
    string JobId,
    int ExpectedRevision,
    int[] Pages,
    IccProfileInput SourceRgb,
    IccProfileInput DestinationCmyk,
    IccRenderingIntent Intent = default);

/// <summary>
/// Records compare by value, so apply requests with identical fields are equal.
/// </summary>
internal sealed record AutomationRetentionApplyArgs(
    string QueueId,
    string SubmissionId,
    string JobId,
    int ExpectedRevision,
    string BackupArtifactId,
    AutomationRetentionKind Kind,
    string ReviewFingerprint,
    string IdempotencyKey,
    string OperatorReference,
    bool Acknowledged);

/// <summary>
/// Resume has no revision, fingerprint or idempotency fields, unlike apply.
/// </summary>
internal sealed record AutomationRetentionResumeArgs(
    string QueueId,
    string SubmissionId,
    AutomationRetentionKind Kind,
    bool Acknowledged);
