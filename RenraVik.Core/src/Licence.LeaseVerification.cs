/*
 * The other half of Licensing: checks a saved signed lease. The payload is the lease as JSON
 * (Licensing.Json), Base64-encoded; the signature is RSA-PSS/SHA-256 over the lease's wire message,
 * made with the service's private key (2048 bits or more). A lease binds one computer, may be used
 * offline for at most 72 hours from issue, never past its licence or trial expiry, and not before
 * its signed issue time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RenraVik.Desktop")]

namespace RenraVik.Core;

public static partial class Licensing
{
    public const long OfflineLimitSeconds = 72 * 3600L;

    /// <summary>
    /// The exact text that is signed. Refuses a lease naming an unknown tier or kind, or a trial
    /// without an expiry, so such a lease can be neither signed nor accepted.
    /// </summary>
    public static string WireMessage(this LicenceLease lease)
    {
        if (lease is null || lease.Tier is < 1 or > 3 || lease.Kind is not ("paid" or "trial7" or "trial30") || (lease.Kind != "paid" && lease.LicenceExpiresAt is null))
            throw new LayoutException("The licence names an unknown tier or kind, or a trial without its expiry.");
        return JsonSerializer.Serialize(new object?[] { "RenraVik.Licence", lease.Version, lease.LicenceId, lease.ActivationId, lease.Device, lease.Tier, lease.Seats, lease.Kind,
            lease.IssuedAt, lease.LeaseExpiresAt, lease.LicenceExpiresAt, lease.Customer });
    }

    public static LicenceLease Verify(SignedLicence signed, string publicKeyPem, string deviceId, DateTimeOffset now)
    {
        if (signed?.Payload is null || signed.Signature is null || signed.Payload.Length > 32_768 || signed.Signature.Length > 2_048 || string.IsNullOrWhiteSpace(publicKeyPem))
            throw new LayoutException("The saved licence is incomplete.");
        LicenceLease lease; byte[] signature;
        using var rsa = RSA.Create();
        try
        {
            lease = JsonSerializer.Deserialize<LicenceLease>(Convert.FromBase64String(signed.Payload), Json) ?? throw new LayoutException("The saved licence is empty.");
            signature = Convert.FromBase64String(signed.Signature);
            rsa.ImportFromPem(publicKeyPem);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            throw new LayoutException("The saved licence cannot be read.");
        }
        if (rsa.KeySize < 2048 || !rsa.VerifyData(Encoding.UTF8.GetBytes(lease.WireMessage()), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new LayoutException("The licence signature is invalid.");
        if (lease.Version != 1 || string.IsNullOrEmpty(deviceId) || lease.Device != deviceId || string.IsNullOrWhiteSpace(lease.LicenceId) || string.IsNullOrWhiteSpace(lease.Customer))
            throw new LayoutException("This licence does not belong to this computer.");
        var t = now.ToUnixTimeSeconds();
        if (t < lease.IssuedAt || t >= lease.LeaseExpiresAt || lease.LeaseExpiresAt <= lease.IssuedAt || lease.LeaseExpiresAt - lease.IssuedAt > OfflineLimitSeconds
            || lease.LicenceExpiresAt <= t || lease.LeaseExpiresAt > lease.LicenceExpiresAt)
            throw new LayoutException("The licence needs an online refresh, or its trial has expired. Check the computer clock and open Registration & trials.");
        return lease;
    }
}

/// <summary>The desktop program's names for the offline limit and the licence (trial) expiry.</summary>
public sealed partial record LicenceLease
{
    [JsonIgnore] public long OfflineUntil { get => LeaseExpiresAt; init => LeaseExpiresAt = value; }
    [JsonIgnore] public long? TrialExpiresAt { get => LicenceExpiresAt; init => LicenceExpiresAt = value; }
}

public sealed partial record SignedLicence
{
    /// <summary>Packs a lease as the payload Verify reads. Internal, so JSON keeps using the (Payload, Signature) constructor.</summary>
    internal SignedLicence(LicenceLease lease, string signature) : this(Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(lease, Licensing.Json)), signature) { }
}
