/*
 * Carries optional queue delivery choices and turns delivery failures into a fixed code plus fixed
 * remediation text. QueueDeliveryOptions.Validate checks the choices before they are used.
 * QueueDeliveryException derives both its Code and its base message from the same
 * QueueDeliveryFailure, so the code and text for a job always agree and carry no job-specific
 * detail.
 */
using RenraVik.Core;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenraVik.Pdf;

/// <summary>Optional untrusted decisions carried through internal and watched-folder queues.</summary>
public sealed record QueueDeliveryOptions(
    ProofOptions? ScreenProof = null,
    string? CredentialId = null)
{
    /// <summary>
    /// Throws LayoutException on the first problem found; when both members are null, nothing is
    /// checked and validation passes.
    /// </summary>
    public void Validate()
    {
        ScreenProof?.Validate();
        // A credential reference, when present, must be exactly 32 hex digits in either case; a
        // 31-character value, or one containing 'g', is rejected.
        if (CredentialId is not null && (CredentialId.Length != 32 || CredentialId.Any(static c =>
                !Uri.IsHexDigit(c))))
            throw new LayoutException("Choose an existing account-protected automation credential, or disable output security.");
    }
}

public enum QueueDeliveryFailure
    { CredentialUnavailable, SourceTooLarge, ProofPageLimit, ProofPixelLimit, ProofDataLimit, Generic }

/// <summary>Carries only a stable code and sanitized remediation text through retries and reports.</summary>
public sealed class QueueDeliveryException(QueueDeliveryFailure kind)
    : LayoutException(MessageFor(kind))
{
    /// <summary>
    /// Any kind without its own arm, including Generic or an undefined numeric value, reports
    /// "delivery-failed".
    /// </summary>
    public string Code => kind switch
    {
        QueueDeliveryFailure.CredentialUnavailable => "credential-unavailable",
        QueueDeliveryFailure.SourceTooLarge => "proof-source-limit",
        QueueDeliveryFailure.ProofPageLimit => "proof-page-limit",
        QueueDeliveryFailure.ProofPixelLimit => "proof-pixel-limit",
        QueueDeliveryFailure.ProofDataLimit => "proof-data-limit",
        _ => "delivery-failed",
    };

    /// <summary>
    /// Static because it runs inside the base-constructor call, before the instance exists; kinds
    /// without their own arm get the generic text.
    /// </summary>
    private static string MessageFor(QueueDeliveryFailure value) => value switch
    {
        QueueDeliveryFailure.CredentialUnavailable =>
            "The selected automation credential is missing, damaged or cannot be decrypted by this Windows account. Recreate it while signed in as the worker account, select its new reference and save the profile. No unencrypted fallback was delivered.",
        QueueDeliveryFailure.SourceTooLarge =>
            "Screen proof source exceeds 64 MiB; split the job first. No proof was delivered.",
        QueueDeliveryFailure.ProofPageLimit =>
            "Screen proofs support 1–500 pages or press sides per job; split larger jobs. No proof was delivered.",
        QueueDeliveryFailure.ProofPixelLimit =>
            "Screen proof exceeds the 128-megapixel job limit; reduce DPI or split the job. No proof was delivered.",
        QueueDeliveryFailure.ProofDataLimit =>
            "Screen proof raster data exceeds 192 MiB; reduce DPI or split the job. No proof was delivered.",
        _ => "The delivery component could not prepare this output. Review the delivery settings before retrying. No substitute output was delivered.",
    };
}
