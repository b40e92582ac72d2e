/*
 * Immutable records nest per-form colour analyses in a suggestion, which the prepared result pairs
 * with the output PDF bytes.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// Record equality compares array fields by reference, so equal page lists in different arrays
/// still differ.
/// </summary>
public sealed record PdfFormColour(int FormNumber, string Label, int[] SourcePageNumbers,
    int ImpressionsPerRun, PdfPageColour Analysis);

public sealed record PdfFormColourSuggestion(string ArtworkSha256, string OutputSha256,
    string PlanFingerprint, PdfFormColour[] Forms, FormColourMap ConservativeMap,
    string Scope, string CostPolicy, bool RequiresOperatorReview = true);

public sealed record PreparedFormColour(byte[] Pdf, PdfFormColourSuggestion Suggestion);
