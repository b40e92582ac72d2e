/*
 * The records LicensingClient reads and writes: its embedded configuration, the signed envelope
 * the service returns, the lease inside it and the cache saved for the current user. Brand names
 * the product a lease must belong to, Persistence places the cache under that product, and Trial
 * lets the desktop recheck the stored lease without contacting the service.
 */
using System.Reflection;

namespace SharedRegistration;

/// <summary>
/// Read from the embedded resource "SharedDesktop.Licensing". Endpoint is the one URL every
/// request is posted to; PublicKeyPem is the key leases and update answers must be signed with.
/// </summary>
public sealed record ClientConfiguration(string Endpoint, string PublicKeyPem);

/// <summary>
/// Payload is the Base64 of the signed bytes and Signature the Base64 RSA signature over them.
/// </summary>
public sealed record SignedMessage(string Payload, string Signature);

/// <summary>
/// Times are Unix seconds. Kind is "paid", "trial7" or "trial30"; a paid lease may have no
/// licence end. Edition and EntitlementPurpose are absent from most leases.
/// </summary>
public sealed record LicenceLease(
    int Version, string Product, string LicenceId, string ActivationId, string Device, string Kind,
    long IssuedAt, long LeaseExpiresAt, long? LicenceExpiresAt, string Customer, int Tier,
    string? Edition = null, string? EntitlementPurpose = null);

/// <summary>
/// The saved state: the last verified lease, the latest clock reading seen and the refresh token.
/// An empty token means the copy was never activated.
/// </summary>
public sealed class LicenceCache
{
    public SignedMessage? Lease { get; set; }
    public long LastSeen { get; set; }
    public string RefreshToken { get; set; } = "";
}

/// <summary>
/// Authoritative is true only when the service itself refused the request (400, 401, 403), which
/// is when a stored lease is withdrawn.
/// </summary>
public sealed class LicenceApiException(string message, bool authoritative) : Exception(message)
{
    public bool Authoritative { get; } = authoritative;
}

/// <summary>
/// The product identity sent with every request and required in every lease. Configure replaces
/// it, and with it the folder the cache is kept in.
/// </summary>
public static class Brand
{
    public static string Product { get; private set; } = "renravik";
    public static string Name { get; private set; } = "RenraVik";
    public static string Version { get; private set; } =
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
    public static string Website => "https://bradelin.example/";
    public static string WindowTitle => Name;

    public static void Configure(string product, string name, string version)
    {
        Product = product;
        Name = name;
        Version = version;
    }
}

/// <summary>
/// Each product keeps its own state under the user's local application data.
/// </summary>
public static class Persistence
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Brand.Product);
}

/// <summary>
/// Rechecks the stored lease, so the saved latest clock reading keeps moving forward while the
/// program runs. Neither call contacts the service, and a failed check is left for the next
/// licence gate to report.
/// </summary>
public static class Trial
{
    public static void CheckSoon() => LicensingClient.HasActive();

    public static void Reload() => LicensingClient.HasActive();
}
