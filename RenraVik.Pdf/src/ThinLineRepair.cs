using RenraVik.Core;
using System.Security.Cryptography;

namespace RenraVik.Pdf;

/// <summary>Bounded stroke-width authoring request.</summary>
public sealed record ThinLineRepairRequest(
    int[] Pages,
    double MinimumWidthPt = .25,
    bool IncludeHairlines = true);

/// <summary>A stroke fact plus its hairline interpretation.</summary>
public sealed record ThinLineStroke(
    string StrokeId,
    int Page,
    string Location,
    string Operator,
    double? WidthPt,
    double? ProposedWidthPt,
    bool Hairline,
    bool Eligible,
    string Explanation,
    PageRectangle PathBounds);

/// <summary>A fingerprinted review of one source and one request.</summary>
public sealed record ThinLineRepairReview(
    string SourceSha256,
    ThinLineRepairRequest Request,
    string ReviewFingerprint,
    int EligibleStrokes,
    int[] HeldPages,
    ThinLineStroke[] Strokes,
    WhiteOverprintRepairFinding[] Findings,
    string Scope);

/// <summary>Result of selected-stroke authoring.</summary>
public sealed record ThinLineRepairResult(
    PdfJob Job,
    ThinLineRepairReview Before,
    ThinLineRepairReview After,
    string[] SelectedStrokeIds,
    int ChangedStrokes,
    string Journal);
