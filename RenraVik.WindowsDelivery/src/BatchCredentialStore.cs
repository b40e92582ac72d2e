/*
 * Declares immutable records that describe stored credentials, restore previews, restore receipts
 * and the internal index that ties records to batch locations.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
namespace RenraVik.WindowsDelivery;
public sealed record AutomationCredentialSummary(string Id, string Recipient, string Purpose,
    DateTimeOffset CreatedUtc, bool HasOpeningPassword, string Encryption, string Status, string Message);
public sealed record AutomationRestoreItem(string Id, string Recipient, string Purpose, DateTimeOffset CreatedUtc,
    string Action, string Message);
/// <summary>
/// Record equality compares the Items array by reference, so two reviews with identical items are
/// equal only when they share the same array instance.
/// </summary>
public sealed record AutomationRestoreReview(string BackupSha256, string DestinationId, string Fingerprint,
    AutomationRestoreItem[] Items, bool CanRestore);
public sealed record AutomationRestoreResult(string BackupSha256, string ReviewFingerprint, int Added,
    int AlreadyPresent, string[] CredentialIds, DateTimeOffset RestoredUtc) {
    /// <summary>
    /// DestinationId is outside the positional constructor, so only an object initializer or a
    /// with-expression sets it; otherwise it keeps this default.
    /// </summary>
    public string DestinationId { get; init; } = "";
}
internal sealed record CredentialLocation(string Batch, string Sha256);
/// <summary>
/// Receipts holds restore results in the same object as the location map, so both are kept together
/// in one index.
/// </summary>
internal sealed record CredentialIndex(int Version,
    Dictionary<string, CredentialLocation> Records, AutomationRestoreResult[] Receipts);
