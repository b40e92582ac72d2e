using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Pdf;
using RenraVik.Core;

namespace RenraVik.Control;

/// <summary>Arguments for <see cref="RenraVikControlOperations.ThinLinePreviewAsync"/>.</summary>
/// <param name="JobId">Workspace job identifier.</param>
/// <param name="Pages">Zero-based PDF page indexes. An empty array means every page.</param>
/// <param name="MinimumWidthPt">Strokes thinner than this width are reported.</param>
/// <param name="IncludeHairlines">Hairlines are candidates even above <paramref name="MinimumWidthPt"/>.</param>
/// <param name="ExpectedRevision">Base revision used by later confirmed verification; creating a preview does not change the revision.</param>
internal sealed record ThinLinePreviewArgs(
	string JobId,
	int[] Pages,
	double MinimumWidthPt = .25,
	bool IncludeHairlines = true,
	int? ExpectedRevision = null);
