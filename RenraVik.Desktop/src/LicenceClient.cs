/*
 * Client of the configured licensing service (Licensing.Configuration): posts an operation with
 * its fields as JSON over HTTPS, stores a returned signed lease only after Licensing.Verify has
 * accepted it for this computer, and keeps the refresh token protected for the Windows account.
 * The service decides every entitlement; nothing here grants or extends one.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.App;

internal sealed class LicenceClient : IDisposable
{
    readonly LicenceConfiguration configuration;
    readonly HttpClient http;

    internal LicenceClient(LicenceConfiguration configuration, HttpMessageHandler? handler = null)
    {
        if (!Uri.TryCreate(configuration.Endpoint, UriKind.Absolute, out var endpoint) || endpoint.Scheme != Uri.UriSchemeHttps)
            throw new LayoutException("Activation requires an HTTPS licensing service.");
        this.configuration = configuration;
        http = handler is null ? new HttpClient { Timeout = TimeSpan.FromSeconds(25) } : new HttpClient(handler, false);
    }

    static string TokenPath => Path.Combine(Licensing.CacheDirectory, "refresh.dat");
    static byte[] Entropy(LicenceConfiguration configuration) => Encoding.UTF8.GetBytes("RenraVik.Licence:" + configuration.Endpoint);

    /// <summary>Posts the operation; a refusal throws LayoutException with the service's own error text.</summary>
    internal async Task<JsonElement> SendAsync(string action, Dictionary<string, object?> fields)
    {
        var body = new Dictionary<string, object?>(fields) { ["action"] = action };
        using var content = new StringContent(JsonSerializer.Serialize(body, Licensing.Json), Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(configuration.Endpoint, content);
        var text = await response.Content.ReadAsStringAsync();
        if (text.Length > 64 * 1024) throw new LayoutException("The licensing service response exceeds its limit.");
        JsonElement result;
        try { result = JsonSerializer.Deserialize<JsonElement>(text); }
        catch (JsonException) { throw new LayoutException("The licensing service did not return a valid response. Please try later."); }
        if (!response.IsSuccessStatusCode)
            throw new LayoutException(result.ValueKind == JsonValueKind.Object && result.TryGetProperty("error", out var error)
                ? error.GetString() ?? "The licensing service refused the request." : "The licensing service is unavailable.");
        return result;
    }

    /// <summary>Null when this Windows account holds no saved activation; otherwise the refreshed, verified lease.</summary>
    internal async Task<LicenceLease?> RefreshAsync()
    {
        if (!File.Exists(TokenPath)) return null;
        var token = Encoding.UTF8.GetString(LicenceSecret.Unprotect(File.ReadAllBytes(TokenPath), Entropy(configuration)));
        return Store(await SendAsync("refresh", new() { ["device"] = Licensing.DeviceId(), ["refreshToken"] = token }), configuration);
    }

    /// <summary>Verifies the response's lease before writing it; a lease that fails Verify leaves the saved one unchanged.</summary>
    internal static LicenceLease Store(JsonElement value, LicenceConfiguration configuration)
    {
        var signed = value.GetProperty("lease").Deserialize<SignedLicence>(Licensing.Json) ?? throw new LayoutException("The licensing service returned no lease.");
        var lease = Licensing.Verify(signed, configuration.PublicKeyPem, Licensing.DeviceId(), DateTimeOffset.UtcNow);
        Directory.CreateDirectory(Licensing.CacheDirectory);
        File.WriteAllText(Licensing.LeasePath, JsonSerializer.Serialize(signed, Licensing.Json));
        if (value.TryGetProperty("refreshToken", out var token) && token.GetString() is { Length: > 0 } refresh)
            File.WriteAllBytes(TokenPath, LicenceSecret.Protect(Encoding.UTF8.GetBytes(refresh), Entropy(configuration)));
        return lease;
    }

    public void Dispose() => http.Dispose();
}

/// <summary>Windows data protection (DPAPI) for the licence refresh token, bound to the account and an entropy context.</summary>
internal static class LicenceSecret
{
    internal static byte[] Protect(byte[] secret, byte[] entropy) => ProtectedData.Protect(secret, entropy, DataProtectionScope.CurrentUser);
    internal static byte[] Unprotect(byte[] data, byte[] entropy) => ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
}
