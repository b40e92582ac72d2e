/*
 * Manages a product licence that is bound to one Windows computer. A computer identity is hashed
 * from the Windows machine GUID, and signed leases from the service are checked against an
 * embedded RSA public key, that identity and the clock. Checked leases are stored encrypted for
 * the current user. Current reads the stored lease back and rechecks it on every call, while
 * Refresh and Store trade the saved refresh token for a new lease over HTTP. RequireProduction,
 * CapacityLimit and HasActive build on Current and Refresh to gate features, and Verification
 * exercises VerifyLease with a throwaway key.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace SharedRegistration;

public static class LicensingClient
{
    /// <summary>
    /// Shared serializer settings that write camelCase names and match names case-insensitively
    /// when reading. Verification signs with these same options, so the payloads it builds match
    /// what VerifyLease parses.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public static ClientConfiguration Configuration { get; }

    /// <summary>
    /// Runs once before the class is first used. A missing embedded resource makes the type
    /// initializer fail, so every later use of the class throws.
    /// </summary>
    static LicensingClient()
    {
        using var stream = typeof(LicensingClient).Assembly.GetManifestResourceStream("SharedDesktop.Licensing")
            ?? throw new InvalidOperationException("Activation service configuration is missing.");
        Configuration = JsonSerializer.Deserialize<ClientConfiguration>(stream, Json)!;
    }

    /// <summary>
    /// Returns a stable per-computer identifier. The machine GUID is trimmed and upper-cased so
    /// formatting differences don't change it, prefixed with a fixed label and hashed with SHA-256,
    /// giving 64 upper-case hex characters. VerifyLease compares leases against this value exactly.
    /// </summary>
    public static string Device
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Registration device identity requires Windows.");
            }

            // The 64-bit view is opened explicitly so a 32-bit process reads the same key rather
            // than the redirected one.
            using var key = RegistryKey
                .OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = key?.GetValue("MachineGuid") as string
                ?? throw new ArgumentException("Windows computer identity is unavailable.");
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                "QualaNix.Device.v1:" + guid.Trim().ToUpperInvariant())));
        }
    }

    private static string CachePath => Path.Combine(Persistence.Root, "Licensing", "activation.dat");

    /// <summary>
    /// Returns an empty cache when no file exists. Any other failure, such as an oversized file,
    /// data protected under a different user or bad JSON, is rewrapped as an ArgumentException.
    /// </summary>
    public static LicenceCache ReadCache()
    {
        if (!File.Exists(CachePath))
        {
            return new LicenceCache();
        }

        try
        {
            // Files over 100,000 bytes are refused before decryption, and the throw lands in the
            // catch below.
            if (new FileInfo(CachePath).Length > 100_000)
            {
                throw new ArgumentException();
            }

            var protectedData = ProtectedData.Unprotect(
                File.ReadAllBytes(CachePath), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LicenceCache>(protectedData, Json)!;
        }
        catch (Exception exception)
        {
            throw new ArgumentException(
                "The saved activation cannot be read. Verify email and activate again; existing projects remain available.",
                exception);
        }
    }

    /// <summary>
    /// Encrypts with the current user's data protection key and writes a side file first, then
    /// moves it over the cache, so an interrupted write leaves the old cache whole.
    /// </summary>
    private static void SaveCache(LicenceCache cache)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        var protectedData = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(cache, Json), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        var temp = CachePath + ".tmp";
        File.WriteAllBytes(temp, protectedData);
        File.Move(temp, CachePath, true);
    }

    /// <summary>
    /// The size limits apply to the Base64 text before decoding. The key must be at least 2048
    /// bits, and the signature is RSA PKCS#1 v1.5 over the SHA-256 of the decoded payload. Those
    /// exact verified bytes are returned, so callers parse only signed data.
    /// </summary>
    public static byte[] VerifySignature(SignedMessage envelope, string key)
    {
        if (envelope.Payload.Length > 32_768 || envelope.Signature.Length > 2_048)
        {
            throw new ArgumentException("Signed response exceeds its limit.");
        }
        var payload = Convert.FromBase64String(envelope.Payload);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(key);
        if (rsa.KeySize < 2048 || !rsa.VerifyData(
            payload, Convert.FromBase64String(envelope.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new ArgumentException("The service signature is invalid.");
        }
        return payload;
    }

    /// <summary>
    /// Times are Unix seconds, and the identity fields are checked before the time fields. With now
    /// at 1,800,000,000, IssuedAt may be as late as 1,800,000,300 to allow clock skew. The lease
    /// must end after now and after IssuedAt, at most 259,200 seconds (72 hours) after IssuedAt,
    /// and no later than the licence end. Trials need a licence end. A paid lease with a null end
    /// passes the licence comparisons, because comparisons with null are false.
    /// </summary>
    public static LicenceLease VerifyLease(
        SignedMessage envelope, string key, string device, long now)
    {
        var lease = JsonSerializer.Deserialize<LicenceLease>(VerifySignature(envelope, key), Json)
            ?? throw new ArgumentException("Empty registration.");
        if (lease.Version != 1 || lease.Product != Brand.Product || lease.Device != device ||
            string.IsNullOrWhiteSpace(lease.LicenceId) || string.IsNullOrWhiteSpace(lease.Customer) ||
            !(lease.Kind is "paid" or "trial7" or "trial30"))
        {
            throw new ArgumentException("This registration does not belong to this product and computer.");
        }
        if (lease.IssuedAt > now + 300 || lease.LeaseExpiresAt <= now ||
            lease.LicenceExpiresAt <= now ||
            lease.LeaseExpiresAt <= lease.IssuedAt || lease.LeaseExpiresAt - lease.IssuedAt > 72 * 60 * 60 ||
            lease.LeaseExpiresAt > lease.LicenceExpiresAt ||
            (lease.Kind != "paid" && lease.LicenceExpiresAt is null))
        {
            throw new ArgumentException(
                "Registration needs an online check, or its trial has expired. Check the computer clock and open Registration & trials.");
        }
        return lease;
    }

    /// <summary>
    /// Null means there is no stored lease; a stored lease that fails its checks throws instead.
    /// LastSeen only moves forward, so a clock set back more than 300 seconds below the latest time
    /// seen is refused before the lease is checked. Each successful call rewrites the cache.
    /// </summary>
    public static LicenceLease? Current()
    {
        var cache = ReadCache();
        if (cache.Lease is null)
        {
            return null;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (now + 300 < cache.LastSeen)
        {
            throw new ArgumentException(
                "The computer clock moved backwards. Correct it and check registration online.");
        }
        var lease = VerifyLease(cache.Lease, Configuration.PublicKeyPem, Device, now);
        cache.LastSeen = Math.Max(cache.LastSeen, now);
        SaveCache(cache);
        return lease;
    }

    /// <summary>
    /// Adds action and product to the fields, overwriting same-named entries in the caller's
    /// dictionary. Redirects are not followed. The body is capped at 64 KiB by its declared length
    /// and again while streaming, since that header may be absent. A body that is not JSON always
    /// gives a non-authoritative LicenceApiException. An error status uses the body's error text
    /// and is authoritative only for 400, 401 and 403.
    /// </summary>
    public static async Task<JsonElement> Call(string action, Dictionary<string, object>? fields = null)
    {
        fields ??= new();
        fields["action"] = action;
        fields["product"] = Brand.Product;
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
        using var content = new StringContent(
            JsonSerializer.Serialize(fields, Json), Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(Configuration.Endpoint, content);
        if (response.Content.Headers.ContentLength > 64 * 1024)
        {
            throw new ArgumentException("Service response exceeds its limit.");
        }
        await using var stream = await response.Content.ReadAsStreamAsync();
        using var data = new MemoryStream();
        var chunk = new byte[4096];
        // Example: after 61,440 bytes, a 4,096-byte read reaches exactly 65,536 and is allowed;
        // any further byte throws.
        for (int read; (read = await stream.ReadAsync(chunk)) > 0;)
        {
            if (data.Length + read > 64 * 1024) throw new ArgumentException("Service response exceeds its limit.");
            data.Write(chunk, 0, read);
        }
        JsonElement result;
        try
        {
            result = JsonSerializer.Deserialize<JsonElement>(data.ToArray(), Json);
        }
        catch
        {
            throw new LicenceApiException(
                "The registration service did not return a valid response. Please try later.", false);
        }
        if (!response.IsSuccessStatusCode)
        {
            var message = result.TryGetProperty("error", out var error)
                ? error.GetString() ?? "Service rejected the request." : "Service unavailable.";
            var status = (int)response.StatusCode;
            throw new LicenceApiException(
                message, status is 400 or 401 or 403);
        }
        return result;
    }

    /// <summary>
    /// The lease is verified before anything is written, so a bad response leaves the cache as it
    /// was. An unreadable existing cache is replaced so it can't block a fresh activation. The old
    /// refresh token is kept unless the response carries a new one.
    /// </summary>
    public static LicenceLease Store(JsonElement result)
    {
        var signed = JsonSerializer.Deserialize<SignedMessage>(result.GetProperty("lease"), Json)!;
        var lease = VerifyLease(signed, Configuration.PublicKeyPem, Device,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        LicenceCache cache;
        try
        {
            cache = ReadCache();
        }
        catch
        {
            cache = new LicenceCache();
        }
        cache.Lease = signed;
        cache.LastSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (result.TryGetProperty("refreshToken", out var token))
        {
            cache.RefreshToken = token.GetString();
        }
        SaveCache(cache);
        return lease;
    }

    /// <summary>
    /// Needs a refresh token saved by an earlier Store. Only authoritative rejections (400, 401,
    /// 403) clear the stored lease, after which Current returns null. Network failures and server
    /// errors leave the last lease in use until it expires.
    /// </summary>
    public static async Task<LicenceLease> Refresh()
    {
        var cache = ReadCache();
        if (cache.RefreshToken.Length == 0)
        {
            throw new ArgumentException(
                "This copy has not been activated. Start a trial or enter a registration key.");
        }
        try
        {
            return Store(await Call("refresh", new Dictionary<string, object>
            {
                ["device"] = Device,
                ["refreshToken"] = cache.RefreshToken,
            }));
        }
        catch (LicenceApiException exception) when (exception.Authoritative)
        {
            cache.Lease = null;
            SaveCache(cache);
            throw;
        }
    }

    /// <summary>
    /// Returns at once when a valid local lease exists. Otherwise it tries one online refresh and
    /// wraps any failure in a message that keeps the underlying reason.
    /// </summary>
    public static async Task RequireProduction()
    {
        try
        {
            if (Current() is not null)
            {
                return;
            }
        }
        catch (ArgumentException)
        {
            // An expired or rejected licence may still be renewed online.
        }
        try
        {
            _ = await Refresh();
        }
        catch (Exception exception)
        {
            throw new ArgumentException(
                "Start a trial or check Registration & trials before production export. " +
                "Editable projects remain available.\n\n" + exception.Message);
        }
    }

    /// <summary>
    /// Null means no limit. The reduced value is returned only when neither a valid local lease nor
    /// a successful refresh is available. The refresh is waited on synchronously, so this call can
    /// block for up to the 25-second HTTP timeout.
    /// </summary>
    public static long? CapacityLimit(long reduced)
    {
        try
        {
            if (Current() is not null)
            {
                return null;
            }
        }
        catch
        {
            // An expired or otherwise rejected licence does not remove the
            // commercial project limit designed for unregistered/recovery use.
        }
        try
        {
            if (ReadCache().RefreshToken.Length > 0)
            {
                Refresh().GetAwaiter().GetResult();
                return null;
            }
        }
        catch
        {
            // Local mode remains reduced without credentials or connectivity.
        }
        return reduced;
    }

    /// <summary>
    /// Never contacts the service, and it turns every failure into false.
    /// </summary>
    public static bool HasActive()
    {
        try { return Current() is not null; }
        catch { return false; }
    }

    /// <summary>
    /// The whole response must be a signed envelope. Its payload must name this product, carry a
    /// parsable version and have a checkedAt within 600 seconds of the local clock either way, so a
    /// stale signed answer is refused.
    /// </summary>
    public static async Task<string> CheckUpdates()
    {
        var response = await Call("updates");
        var envelope = JsonSerializer.Deserialize<SignedMessage>(response, Json)!;
        var info = JsonSerializer.Deserialize<JsonElement>(
            VerifySignature(envelope, Configuration.PublicKeyPem), Json);
        if (info.GetProperty("product").GetString() != Brand.Product ||
            Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() -
                     info.GetProperty("checkedAt").GetInt64()) > 600)
        {
            throw new ArgumentException("Update information is invalid or out of date.");
        }
        if (!Version.TryParse(info.GetProperty("version").GetString(), out var version))
        {
            throw new ArgumentException("Invalid update version.");
        }
        // Uses System.Version ordering, so 1.10 counts as newer than 1.9.
        return version > Version.Parse(Brand.Version)
            ? $"Version {version} is available. Visit {Brand.Website} for the release."
            : $"You have the current release ({Brand.Version}). Checked with BRADELIN.";
    }

    /// <summary>
    /// Paid leases show the end of the online check, because their licence end may be null. For
    /// trials the remaining time is rounded up to whole days and floored at zero: 1.2 days left
    /// shows 2, and a time already past shows 0.
    /// </summary>
    public static string Describe(LicenceLease lease)
    {
        if (lease.Kind == "paid")
        {
            return $"Registered copy · {lease.Customer}\n" +
                   $"Registration {lease.LicenceId}\n" +
                   $"Online check valid until {DateTimeOffset.FromUnixTimeSeconds(lease.LeaseExpiresAt).ToLocalTime():f}";
        }
        var days = (lease.LicenceExpiresAt!.Value - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 86400.0;
        var label = lease.Kind == "trial7" ? "7-day email" : "30-day full";
        return
            $"{label} trial · {lease.Customer}\n" +
            $"Expires {DateTimeOffset.FromUnixTimeSeconds(lease.LicenceExpiresAt.Value).ToLocalTime():f}\n" +
            $"{Math.Max(0, Math.Ceiling(days))} days remaining";
    }
}

public static class Verification
{
    /// <summary>
    /// Signs leases with a fresh in-memory 2048-bit key and a fixed clock, so it needs no network,
    /// registry or cache. Accepted cases must not throw and rejected cases must throw. Any mismatch
    /// throws and ends the run; otherwise one PASS line per case is returned.
    /// </summary>
    public static string[] Run()
    {
        var checks = new List<string>();
        using var rsa = RSA.Create(2048);
        var key = rsa.ExportSubjectPublicKeyInfoPem();
        var device = new string('A', 64);
        var now = 1_800_000_000L;
        // The base lease is valid at the fixed now. Each case below changes one or two fields with
        // a with-expression and signs the result again, except the tampered case.
        var lease = new LicenceLease(1, Brand.Product, "test-licence", "test-activation", device,
            "trial7", now, now + 3 * 24 * 3600, now + 7 * 24 * 3600, "synthetic@example.invalid", 1);
        SignedMessage Sign(LicenceLease value)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(value, LicensingClient.Json);
            return new SignedMessage(Convert.ToBase64String(payload),
                Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        }
        void Accept(LicenceLease value, string label)
        {
            LicensingClient.VerifyLease(Sign(value), key, device, now);
            checks.Add("PASS " + label);
        }
        void Reject(SignedMessage signed, string label)
        {
            var rejected = false;
            try { LicensingClient.VerifyLease(signed, key, device, now); }
            catch { rejected = true; }
            if (!rejected) throw new Exception(label);
            checks.Add("PASS " + label);
        }
        Accept(lease, "signed seven-day product-bound lease accepted");
        Accept(lease with { Kind = "trial30", LicenceExpiresAt = now + 30L * 24 * 3600 }, "fresh thirty-day lease accepted independently of initial trial");
        Accept(lease with { Kind = "paid", LicenceExpiresAt = null }, "purchased entitlement remains distinct");
        Reject(Sign(lease with { Product = "another-product" }), "cross-product lease rejected");
        Reject(Sign(lease with { Device = new string('B', 64) }), "cross-device lease rejected");
        // Counts as expired because VerifyLease rejects licence ends less than or equal to now.
        Reject(Sign(lease with { LicenceExpiresAt = now }), "expired trial rejected at exact expiry");
        Reject(Sign(lease with { LeaseExpiresAt = now }), "expired offline lease requires refresh");
        Reject(Sign(lease with { LeaseExpiresAt = now + 73 * 3600 }), "offline lease longer than 72 hours rejected");
        // One second past the 300-second skew allowance.
        Reject(Sign(lease with { IssuedAt = now + 301 }), "future-issued lease rejected");
        Reject(Sign(lease with { Kind = "preview" }), "unsigned preview entitlement type rejected");
        // Keeps the original signature but swaps the payload, so the signature check fails before
        // any field is read.
        var tampered = Sign(lease) with { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{}")) };
        Reject(tampered, "tampered signature payload rejected");
        return checks.ToArray();
    }
}

internal enum DataProtectionScope
{
    CurrentUser = 0,
}
