using RenraVik.Pdf;
using System.Text.Json.Serialization;

namespace RenraVik.Pdf;

/// <summary>
/// Durable queue record written beside queue inputs and outputs.
/// </summary>
/// <param name="Id">Stable job identifier.</param>
/// <param name="SourceName">Path-free source file name.</param>
/// <param name="SourceSha256">SHA-256 of the submitted PDF.</param>
/// <param name="State">Current lifecycle state.</param>
/// <param name="Message">User-facing status or diagnostic message.</param>
/// <param name="UpdatedUtc">UTC timestamp of the latest state change.</param>
/// <param name="Attempt">1-based processing attempt number.</param>
/// <param name="Decision">Correction decision, when analysis completed.</param>
/// <param name="OutputPath">Corrected PDF path, when one was produced.</param>
/// <param name="OutputSha256">SHA-256 of the corrected PDF.</param>
public sealed record RoutingRecord(
    string Id,
    string SourceName,
    string SourceSha256,
    string State,
    string Message,
    DateTime UpdatedUtc,
    int Attempt = 1,
    RoutingDecision? Decision = null,
    string? OutputPath = null,
    string? OutputSha256 = null)
{
    /// <summary>
    /// Optional workflow output kind, including annotated soft-proof PDFs.
    /// </summary>
    public string? OutputKind { get; init; }
}

/// <summary>
/// Durable re-evaluation from the retained analysis artifact.
/// </summary>
/// <param name="RecordId">Target routing record identifier.</param>
/// <param name="PreviousDecisionFingerprint">The record's prior routing decision hash.</param>
/// <param name="Decision">The newly derived decision.</param>
/// <param name="Fingerprint">Hash of the model, policy, and decision identity.</param>
public sealed record RoutingReevaluation(
  string RecordId,
  string PreviousDecisionFingerprint,
  RoutingDecision Decision,
  string Fingerprint);
