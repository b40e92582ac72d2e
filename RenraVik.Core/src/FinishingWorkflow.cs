/*
 * Immutable records carry finishing review results: fold checks, cut outcomes with their pieces,
 * signature thicknesses, and a review bundle whose HasHolds scans its findings.
 */
using System.Linq;

namespace RenraVik.Core;

public sealed record FinishingFoldCheck(int FormNumber, int UnitNumber, int Order,
	bool FinalFold, string Axis, GrainDirection Grain, string Relation, string StockName,
	double X1, double Y1, double X2, double Y2);

public sealed record FinishingCutPiece(string Id, FoldRectangle Bounds);

public sealed record FinishingCutResult(int Number, FinishingCut Request, bool Accepted,
	string Explanation, FinishingCutPiece[] Pieces);

public sealed record FinishingSignatureThickness(int SignatureNumber, int FoldedLeaves, double NominalThicknessMm);

/// <summary>
/// A package of the finishing review facts for a layout: findings, fold checks,
/// cut results, signature thicknesses and cover forms.
/// </summary>
public sealed record FinishingWorkflowReview(FinishingWorkflowSettings Settings,
	FinishingWorkflowFinding[] Findings, FinishingFoldCheck[] Folds,
	FinishingCutResult[] Cuts, FinishingSignatureThickness[] Signatures, int[] CoverForms)
{
	/// <summary>
	/// Compares Level by exact, case-sensitive string equality, so a finding whose Level is "Hold"
	/// does not count, and an empty Findings array yields false.
	/// </summary>
	public bool HasHolds => Findings.Any(f => f.Level == "HOLD");
}
