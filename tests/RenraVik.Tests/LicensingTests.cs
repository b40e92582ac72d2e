/*
 * Checks the licensing client against a local server that refuses every request, and checks lease
 * signature verification. Trial start and activation must each fail with an authoritative
 * LicenceApiException that names the action, and leave no current or active lease. Refresh is
 * refused before anything is sent when nothing was activated. A lease signed with a throwaway RSA
 * key verifies against that key but not against the shipped public key, and the built-in
 * Verification run must report eleven passing checks.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LicenceServer;
using SharedRegistration;
using Xunit;

namespace RenraVik.Tests;

public class LicensingTests
{
    [Fact]
    public async Task TrialAndActivationAreRefusedAndLeaveNoLease()
    {
        using var server = new RefusingLicenceServer(LicensingClient.Configuration.Endpoint);
        // The registration window also sends LicensingClient.Device, which has no identity off Windows.
        if (!OperatingSystem.IsWindows()) Assert.Throws<PlatformNotSupportedException>(() => LicensingClient.Device);
        // Each request carries the same session and consent fields plus one field for its action.
        foreach (var (action, field, value) in new[] { ("trial/start", "kind", "trial7"), ("activate", "activationKey", "ABCD-EFGH") })
        {
            var refusal = await Assert.ThrowsAsync<LicenceApiException>(() => LicensingClient.Call(action, new Dictionary<string, object>
            {
                ["session"] = "session", ["explicitStart"] = true, ["privacyAccepted"] = true, [field] = value,
            }));
            Assert.True(refusal.Authoritative);
            Assert.Contains(action, refusal.Message);
        }
        Assert.Null(LicensingClient.Current());
        Assert.False(LicensingClient.HasActive());
    }

    [Fact]
    public async Task RefreshWithoutActivationSendsNothing()
    {
        var error = await Assert.ThrowsAsync<ArgumentException>(LicensingClient.Refresh);
        Assert.Contains("not been activated", error.Message);
    }

    [Fact]
    public void ShippedConfigurationVerifiesNoLease()
    {
        using var rsa = RSA.Create(2048);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The lease runs for an hour from now, and the 64-character value passed to VerifyLease
        // equals the one inside it.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new LicenceLease(1, Brand.Product, "licence", "activation", new string('A', 64),
            "paid", now, now + 3600, null, "customer", 1), LicensingClient.Json);
        var signed = new SignedMessage(Convert.ToBase64String(payload),
            Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        LicensingClient.VerifyLease(signed, rsa.ExportSubjectPublicKeyInfoPem(), new string('A', 64), now);
        Assert.ThrowsAny<ArgumentException>(() => LicensingClient.VerifyLease(signed, LicensingClient.Configuration.PublicKeyPem, new string('A', 64), now));
    }

    [Fact]
    public void VerificationPassesWithItsThrowawayKey()
    {
        var checks = Verification.Run();
        Assert.Equal(11, checks.Length);
        Assert.All(checks, check => Assert.StartsWith("PASS ", check));
    }
}
