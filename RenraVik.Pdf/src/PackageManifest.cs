using System.Text.Json.Serialization;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// A single asset entry inside a <c>.psjob</c> package: the zip entry, the file name it came
/// from, the SHA-256 and length of its bytes, and what it is for on reopen.
/// </summary>
public record PackageAsset(string Entry, string Name, string Sha256, long Bytes, string Purpose);

/// <summary>
/// <c>manifest.json</c> inside a <c>.psjob</c> package: the full serialised
/// <see cref="SavedState"/> (job fields, layers, swatches, notes, pool references…) plus
/// production details, the asset listing, and save time.
/// </summary>
public record PackageManifest(
	int Version,
	SavedState Job,
	ProductionDetails Details,
	PackageAsset[] Assets,
	DateTime CreatedUtc
)
{
	/// <summary>
	/// Handoff-only: present solely when the package was exported for finishing. Its
	/// presence is what tells a finishing host this package expects a Return job, and
	/// what a Return job links back to.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public FinishingPackageReference? Finishing { get; init; }
}
