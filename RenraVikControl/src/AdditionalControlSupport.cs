/*
 * Describes a standardisation review as data: the payload pairs the before and candidate parts
 * with revisions, options and summaries, and the manifest adds a version number and a review
 * fingerprint.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Pdf;
using RenraVik.Core;

namespace RenraVik.Control;

internal sealed record StandardisePart(
	string Id,
	string Role,
	string MediaType,
	string Sha256,
	long Bytes);

/// <summary>
/// BeforeSummary and CandidateSummary keep their summaries as untyped JSON elements.
/// </summary>
internal sealed record StandardisePayload(
	string WorkspaceId,
	string JobId,
	int BaseRevision,
	int PrepareRevision,
	StandardisePart Before,
	StandardisePart Candidate,
	StandardisationOptions Options,
	StandardisationReview Review,
	string InspectionFingerprint,
	JsonElement BeforeSummary,
	JsonElement CandidateSummary,
	string Scope)
{
}

internal sealed record StandardiseManifest(
	int Version,
	StandardisePayload Payload,
	string ReviewFingerprint)
{
}
