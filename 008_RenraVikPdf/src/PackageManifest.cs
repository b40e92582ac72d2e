using System.Text.Json.Serialization;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// A single asset entry inside a <c>.psjob</c> package.
/// <para>
/// <paramref name="Role"/> identifies what the asset is for on reopen: the registered
/// textureId of an image or (shared) texture, the PDF pool name of a shared data/widget
/// PDF, or one of the fixed roles <c>proof</c> / <c>bleedAuditorState</c>.
/// <paramref name="Kind"/> says how the host should re-import its bytes.
/// </para>
/// </summary>
public record PackageAsset(string Path, string Role, string? Kind = null);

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
