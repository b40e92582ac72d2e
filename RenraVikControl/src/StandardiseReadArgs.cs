/*
 * Identifies one part of a job's review artifact to read, within a byte window starting at Offset,
 * 262144 bytes by default.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace RenraVik.Control;

internal sealed record StandardiseReadArgs(
	string JobId,
	string ReviewArtifactId,
	StandardiseReviewPart Part,
	long Offset = 0,
	int MaxBytes = 262144);
