/*
 * Argument records for comparing documents across two jobs. Preparing pins both jobs to expected
 * revisions and carries an idempotency key, settings and optional pairs. Inspecting and reading
 * name a review artifact; a read starts at offset 0 and defaults to 262,144 bytes.
 */
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenraVik.Control;

internal record ComparisonPrepareArgs(
    string JobId,
    int ExpectedRevision,
    string IdempotencyKey,
    string RightJobId,
    int RightExpectedRevision,
    DocumentComparison.Options Settings,
    DocumentComparison.Pair[]? Pairs = null);
internal record ComparisonInspectArgs(string JobId, int ExpectedRevision, string ReviewArtifactId);
internal record ComparisonReadArgs(
    string JobId,
    string ReviewArtifactId,
    string ArtifactId,
    int Offset = 0,
    int MaxBytes = 256 * 1024);
internal record ComparisonSource(string JobId, string SourceId, string Sha256);
