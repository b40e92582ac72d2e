/*
 * Three immutable positional records carry workflow data with no logic, so two instances are equal
 * when every field matches.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RenraVik.Workflow;

public sealed record GroupedRestoreRequest(
    string RecordId,
    string BackupPath,
    string ReviewFingerprint,
    string RequestId,
    string OperatorReference,
    bool Acknowledged);

/// <summary>
/// Byte counts are long, so sizes beyond the Int32 limit still fit.
/// </summary>
public sealed record GroupedRetentionStatus(
    string Key,
    string State,
    string RequestId,
    string ReviewFingerprint,
    string BackupPath,
    long PayloadBytes,
    long RemovedBytes,
    DateTimeOffset CommittedUtc,
    DateTimeOffset UpdatedUtc,
    string OperatorReference,
    string Message);

/// <summary>
/// Internal, so only this assembly can create or read it.
/// </summary>
internal sealed record GroupedRetentionBinding(
    string RecordId,
    string ContextFingerprint,
    string RecordSha256,
    string RequestFingerprint,
    string Input,
    string Attention);
