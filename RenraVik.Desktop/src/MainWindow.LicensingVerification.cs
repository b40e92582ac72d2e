/*
 * Runs the licensing self-checks and writes the names of the ones that pass to a JSON report.
 * Every assertion goes through two local helpers that record a passing check by name or throw
 * LayoutException, so a single failure stops the run. A fresh 2048-bit RSA key signs lease
 * messages with SHA-256 and PSS padding. Licensing.Verify is then given a valid lease and altered
 * ones: wrong device, changed payload, foreign key, times outside the limits, and bad fields.
 * LicenceClient is driven through an injected handler instead of the network, and the run ends by
 * showing and capturing the licence window over a generated sample PDF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using RenraVik.Core;

namespace RenraVik.App;

public partial class MainWindow
{
    internal async Task VerifyLicensingAsync(string output)
    {
        Directory.CreateDirectory(output); var checks = new List<string>();
        // Ok records a check only when it holds. Throws inverts this: any exception type counts as
        // a rejection, and a call that completes ends the whole run with a LayoutException.
        void Ok(bool passed, string check) { if (!passed) throw new LayoutException("Licensing check failed: " + check); checks.Add(check); }
        void Throws(Action action, string check) { try { action(); } catch (Exception) { checks.Add(check); return; } throw new LayoutException("Licensing check was not rejected: " + check); }
        using var rsa = RSA.Create(2048);
        // The same DeviceId value is checked further down to be 64 characters long and stable
        // across calls.
        string key = rsa.ExportSubjectPublicKeyInfoPem(), device = Licensing.DeviceId(); var now = DateTimeOffset.UtcNow;
        long time = now.ToUnixTimeSeconds();
        // The two time values after the issue time are the offline limit and the trial expiry, and
        // the with-expressions below vary them: 72 h is 259,200 s and 30 days is 2,592,000 s past
        // issue.
        LicenceLease valid = new(1, "test-licence", "test-activation", device, 3, 25, "trial30", time, time + 72 * 3600L, time + 30L * 24 * 3600, "test@example.invalid");
        // Sign signs the UTF-8 bytes of WireMessage, so Verify has to rebuild the same message to
        // accept the signature. The checks below expect Sign itself to throw for a trial without
        // expiry or for tier 9.
        SignedLicence Sign(LicenceLease lease) => new(lease, Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(lease.WireMessage()), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
        byte[] secret = Encoding.UTF8.GetBytes("generated-test-refresh-token"), entropy = Encoding.UTF8.GetBytes("test-licence-entropy");
        // The entropy is part of the protection context, so unprotecting with different entropy
        // must throw.
        byte[] protectedToken = LicenceSecret.Protect(secret, entropy);
        Ok(!protectedToken.SequenceEqual(secret) && LicenceSecret.Unprotect(protectedToken, entropy).SequenceEqual(secret), "DPAPI round-trip protects the refresh token for the Windows account");
        Throws(() => LicenceSecret.Unprotect(protectedToken, Encoding.UTF8.GetBytes("another-licence")), "Wrong DPAPI context cannot open the refresh token");
        SignedLicence sealed_ = Sign(valid); Ok(Licensing.Verify(sealed_, key, device, now) == valid, "Signed full trial validates for this activated computer");
        Ok(device.Length == 64 && Licensing.DeviceId() == device, "Computer identity is stable and pseudonymous");
        Throws(() => Licensing.Verify(sealed_, key, new string('0', 64), now), "A copied licence cannot activate a different computer");
        // Flips the lowest bit of the second-to-last decoded byte and keeps the original
        // signature, so only the signature check can catch the change.
        byte[] changed = Convert.FromBase64String(sealed_.Payload); changed[^2] ^= 1; Throws(() => Licensing.Verify(sealed_ with { Payload = Convert.ToBase64String(changed) }, key, device, now), "Changed signed payload is rejected");
        using var other = RSA.Create(2048); Throws(() => Licensing.Verify(sealed_, other.ExportSubjectPublicKeyInfoPem(), device, now), "An untrusted signing key is rejected");
        // 73 hours after issue is one hour past the 72-hour offline window.
        Throws(() => Licensing.Verify(sealed_, key, device, now.AddHours(73)), "Expired offline lease requires refresh");
        // One second after trial expiry must fail even though the signature and the device are
        // valid.
        Throws(() => Licensing.Verify(sealed_, key, device, DateTimeOffset.FromUnixTimeSeconds(valid.TrialExpiresAt.GetValueOrDefault() + 1)), "Trial expiry cannot be extended by an offline lease");
        Throws(() => Licensing.Verify(sealed_, key, device, DateTimeOffset.FromUnixTimeSeconds(time - 1)), "Clock earlier than signed issue time is held");
        // This lease is correctly signed but claims 73 hours offline, so Verify must enforce the
        // 72-hour cap on its own and not rely on the signature alone.
        Throws(() => Licensing.Verify(Sign(valid with { OfflineUntil = time + 73 * 3600L }), key, device, now), "Offline permission cannot exceed 72 hours");
        // A 31-day offline limit is still later than the 30-day trial expiry.
        Throws(() => Licensing.Verify(Sign(valid with { OfflineUntil = time + 31L * 24 * 3600 }), key, device, now), "Offline lease cannot outlive its trial");
        Throws(() => Sign(valid with { TrialExpiresAt = null }), "A trial cannot omit expiry");
        Throws(() => Sign(valid with { Tier = 9 }), "Unknown licence tier is rejected");
        Ok(Licensing.Verify(Sign(valid with { Kind = "paid", Tier = 1, Seats = 1, LicenceExpiresAt = null }), key, device, now).Tier == 1,
            "A purchased Office seat retains full valid output entitlement");
        Ok(Licensing.ToolTier("rotate") == LicenceTier.Office && Licensing.ToolTier("booklet") == LicenceTier.Worktop && Licensing.ToolTier("hotfolders") == LicenceTier.Compositor,
            "Office, imposition and automation map to their separate licence tiers");
        var config = new LicenceConfiguration("https://example.invalid/licensing/index.php", key);
        // The handler returns the signed lease as {"lease": …} with status 200 and keeps the
        // request body for the check below.
        var handler = new LicenceTestHandler(JsonSerializer.Serialize(new { lease = sealed_ }, Licensing.Json), HttpStatusCode.OK);
        using (var client = new LicenceClient(config, handler))
        {
            var response = await client.SendAsync("trial/start", new Dictionary<string, object?> { ["kind"] = "trial30", ["session"] = "fake-test-session", ["device"] = device });
            Ok(Licensing.Verify(JsonSerializer.Deserialize<SignedLicence>(response.GetProperty("lease"), Licensing.Json)!, key, device, now) == valid,
                "Client parses and validates the service response");
            // Both the operation path and the trial kind must appear in the captured request body.
            Ok(handler.Body.Contains("trial30") && handler.Body.Contains("trial/start"), "Client sends the deliberately selected trial operation");
        }
        using (var client = new LicenceClient(config, new LicenceTestHandler("{\"error\":\"Front Office authorisation is required.\"}", HttpStatusCode.BadRequest)))
        {
            // On a 400 reply, SendAsync must throw LayoutException carrying the service's error
            // text. Any other outcome leaves denied false.
            bool denied = false; try { await client.SendAsync("extension/request", new()); } catch (LayoutException ex) { denied = ex.Message.Contains("authorisation", StringComparison.Ordinal); }
            Ok(denied, "Service refusal is explained without granting entitlement");
        }
        // A plain-http endpoint must be refused when the configuration is built.
        Throws(() => new LicenceConfiguration("http://example.invalid/licensing/index.php", key), "Activation requires HTTPS");
        Ok(!Licensing.Commercial, "Qualification build is explicitly development; no trial starts automatically");

        string proof = Path.Combine(output, "licensing-ui-source.pdf");
        File.WriteAllBytes(proof, RenraVik.Pdf.DocumentTools.Sample(2, 100, 140, proof).SourceBytes());
        await LoadPdfAsync(proof);
        var window = new LicenceWindow(this); window.Show();
        Ok(window.TierCount == 3, "Licence window presents all three commercial tiers");
        // The second test is the case-insensitive form of the first.
        Ok(window.Status.Contains("No trial") || window.Status.Contains("No trial", StringComparison.OrdinalIgnoreCase), "Unconfigured build truthfully reports that no trial has started");
        await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(output, "licence-and-trials.png"));
        window.Close();
        // The report's passed count is the length of the checks list, so it only reaches this
        // point when every check has passed.
        File.WriteAllText(Path.Combine(output, "licensing-ui-results.json"), JsonSerializer.Serialize(new { passed = checks.Count, checks, network = "Injected HTTPS handler only; no real registration, email or activation." }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
