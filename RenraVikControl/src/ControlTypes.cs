/*
 * Declares the control service contract plus the internal enums and argument records that name
 * page edits, overlay peeling, page boxes, review parts and white-ink repair requests.
 */
using System.Collections.Immutable;

namespace RenraVik.Control;

public interface IControlService
{
    IReadOnlyList<ControlTool> Tools { get; }
    /// <summary>
    /// The operation name picks the action and the JSON element carries its inputs; results come
    /// back as a plain object.
    /// </summary>
    Task<object> InvokeAsync(string operation, System.Text.Json.JsonElement arguments, CancellationToken cancellation = default);
    ControlDownload Download(string jobId, string artifactId);
}
internal enum PageOperationKind { Reorder, Extract, Reverse, Duplicate, Delete, Rotate, InsertBlank, ResizePercent, Trim, Shift, SetBox, MirroredBleed, Text, Mask, Peel }
internal enum OverlayPeelKind { Text, Mask, AllRenraVikOverlays }
internal enum EditablePageBox { CropBox, TrimBox, BleedBox, ArtBox }
internal enum StandardiseReviewPart { Before, Candidate, Manifest }
internal enum IccReviewPart { Before, Candidate, SourceProfile, DestinationProfile, Manifest }
enum OfficeLinkOperation { AddWeb, Remove }
enum AutomationRetentionKind { Retire, Restore }
internal sealed record WhiteRepairPreviewArgs(string JobId, int[] Pages, int? ExpectedRevision = null);
/// <summary>
/// Unlike the preview, applying requires an expected revision and an idempotency key.
/// </summary>
internal sealed record WhiteRepairApplyArgs(string JobId, int ExpectedRevision, string IdempotencyKey, int[] Pages, string? ReviewFingerprint, bool ReviewAcknowledged);
