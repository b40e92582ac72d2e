/*
 * Immutable positional records with value equality; nodes link to each other through Id strings,
 * and a preparation pairs two inspections with a job.
 */
namespace RenraVik.Pdf;

/// <summary>
/// Both edit lists default to null, so a patch may carry only the expected hash.
/// </summary>
public sealed record AccessibilityPatch(
    string ExpectedSha256,
    AccessibilitySiblingOrder[]? SiblingOrders = null,
    AccessibilityFigureAlt[]? FigureAltEdits = null);

public sealed record AccessibilityFinding(
    string Code,
    string Detail,
    bool Blocking = false,
    string? NodeId = null,
    int? Page = null);

/// <summary>
/// ParentId and ChildIds hold node Ids rather than object references.
/// </summary>
public sealed record AccessibilityNode(
    string Id, string ParentId, string Role, int Depth, int[] Pages,
    string Text, string Alt, string[] ChildIds,
    bool CanReorderChildren, bool CanEditAlt);

public sealed record AccessibilityInspection(
    string SourceSha256, bool Tagged, bool CanEdit,
    AccessibilityNode[] Nodes, AccessibilityFinding[] Findings);

/// <summary>
/// Changed is a stored flag, not derived from comparing Before and After.
/// </summary>
public sealed record AccessibilityPreparation(
    PdfJob Document,
    AccessibilityInspection Before,
    AccessibilityInspection After,
    bool Changed);
