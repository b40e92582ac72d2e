using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// A job reopened from a <c>.psjob</c> package: the editable <see cref="Working"/> job, the
/// design-as-authored <see cref="Original"/> (change diffs run against this — already rebased
/// to bleed-black), the raw <see cref="Manifest"/>, the original approval-proof PDF bytes (if
/// there was one), and every asset's raw bytes keyed by manifest path (host re-imports them
/// through its normal pipelines).
/// </summary>
public record OpenPackage(
	PdfJob Working,
	PdfJob Original,
	PackageManifest Manifest,
	byte[]? ApprovedProof,
	IReadOnlyDictionary<string, byte[]> Assets
);
