/*
 * Holds one crop-and-bleed review: the job and prepare revision, source and candidate identities
 * with their SHA-256 hashes, and the specification with geometry.
 */
using RenraVik.Pdf;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenraVik.Control;

internal record CropBleedReview(
    int Version,
    string JobId,
    int PrepareRevision,
    string SourceId,
    string SourceSha256,
    string CandidateId,
    string CandidateSha256,
    CropBleedSpecification Specification,
    CropBleedGeometry[] Geometry);
