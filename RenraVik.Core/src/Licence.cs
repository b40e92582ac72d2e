/*
 * Gates tools behind a licence. Require first asks the shared registration client for a lease.
 * Failing that, it reads a saved signed lease from the local cache and has Verify check it against
 * the configured public key, this computer's hashed identity and the current UTC time, then
 * compares the lease's tier. ToolTier maps tool ids to the tier Require demands, and RequireTool
 * joins the two. NamedSheetSet ties saved sheet names to a source checksum and a hash of the
 * layout's arrangement, so names apply only to an unchanged layout.
 */
using System.IO; using System.Linq; using System.Net.Http.Json; using System.Net.Http; using System.Security.Cryptography; using System.Text; using System.Text.Json;
namespace RenraVik.Core;
public sealed record LicenceConfiguration(string Endpoint, string PublicKeyPem);
public sealed partial record SignedLicence(string Payload, string Signature);
public sealed partial record LicenceLease(int Version, string LicenceId, string ActivationId, string Device, int Tier, int Seats, string Kind, long IssuedAt, long LeaseExpiresAt, long? LicenceExpiresAt, string Customer);
public static partial class Licensing
{
    public static bool Commercial => true;
    public static bool UsesSharedRegistration => true;
    public static string CacheDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenraVik", "Licensing");
    public static string LeasePath => Path.Combine(CacheDirectory, "lease.json");
    /// <summary>
    /// Reads match property names case-insensitively, so a lease file with differently cased keys
    /// still deserializes; writes use camelCase and indentation.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    /// <summary>
    /// For example, 2 gives "Business / Print"; any value other than 1, 2 or 3, including 0 or a
    /// negative, gives "Unlicensed".
    /// </summary>
    public static string TierName(int tier) => tier == 3 ? "Automation" : tier == 2 ? "Business / Print" : tier == 1 ? "Office" : "Unlicensed";
    public static LicenceConfiguration? Configuration()
    {
        // An embedded resource takes priority over every other source, and one that deserializes
        // to null throws instead of falling through to the later checks.
        using var s = typeof(Licensing).Assembly.GetManifestResourceStream("RenraVik.CommercialLicenceConfiguration");
        if (s is not null) return JsonSerializer.Deserialize<LicenceConfiguration>(s, Json) ?? throw new LayoutException("Commercial licensing configuration is missing.");
        if (UsesSharedRegistration) return null;
        if (Commercial && !UsesSharedRegistration) throw new LayoutException("This commercial build has no trusted activation service. Contact Front Office.");
        var external = Path.Combine(AppContext.BaseDirectory, "licensing.json");
        return File.Exists(external) ? JsonSerializer.Deserialize<LicenceConfiguration>(File.ReadAllBytes(external), Json) : null;
    }
    public static string DeviceId()
    {
        if (!OperatingSystem.IsWindows()) throw new LayoutException("Computer activation requires Windows.");
        using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var guid = key?.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(guid)) throw new LayoutException("Windows computer identity is unavailable. Contact Front Office; a temporary identity will not be used.");
        // The guid is trimmed and upper-cased before hashing with a fixed prefix, so the same
        // MachineGuid in either case or with stray whitespace yields the same 64-character hex id,
        // and only the hash is returned.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("RenraVik.ActivatedComputer.v1:" + guid.Trim().ToUpperInvariant())));
    }
    public static LicenceLease? Current()
    {
        // Missing configuration or a missing file means no lease (null) rather than an error; the
        // size check runs before any read, capping it at 32,768 bytes.
        var c = Configuration(); if (c is null || !File.Exists(LeasePath)) return null; if (new FileInfo(LeasePath).Length > 32 * 1024) throw new LayoutException("Saved licence exceeds its size limit.");
        // DeviceId throws when not on Windows or when MachineGuid is absent, so on such a machine
        // a saved lease surfaces as a LayoutException to the caller.
        return Verify(JsonSerializer.Deserialize<SignedLicence>(File.ReadAllBytes(LeasePath), Json) ?? throw new LayoutException("Saved licence is empty."), c.PublicKeyPem, DeviceId(), DateTimeOffset.UtcNow);
    }
    public static bool SupportsHotFolders => true;
    public static bool AllowsAutomation(SharedRegistration.LicenceLease lease)
    {
        // Either trial kind always permits automation; a paid lease needs a development purpose, a
        // server or legacy edition, or no edition with Tier 1, so paid with edition "office" is
        // refused.
        var trial = lease.Kind == "trial7" || lease.Kind == "trial30";
        return trial || (lease.Kind == "paid" && (lease.EntitlementPurpose == "development" || lease.Edition is "server" or "legacy" || (lease.Edition is null && lease.Tier == 1)));
    }
    public static void Require(LicenceTier tier, string operation)
    {
        if (tier == LicenceTier.Automation && !SupportsHotFolders) throw new LayoutException("Hot-folder automation requires Print Imposer Server. This is the Standalone edition.");
        if (UsesSharedRegistration)
        {
            SharedRegistration.LicenceLease? shared = null;
            // Any failure in the shared client counts as having no shared lease, so the saved
            // legacy lease still gets checked.
            try { shared = SharedRegistration.LicensingClient.Current(); } catch (Exception) { }
            if (shared is not null)
            {
                // A shared lease satisfies every non-automation tier outright; its own tier is not
                // compared.
                if (tier != LicenceTier.Automation || AllowsAutomation(shared)) return;
                throw new LayoutException("Hot-folder automation requires a Server licence. Open Registration & trials to activate or refresh a Server licence.");
            }
            // Only the listed exception types are swallowed here; any other exception from Current
            // propagates out of Require.
            try { var legacy = Current(); if (legacy is not null && legacy.Tier >= (int)tier) return; }
            catch (Exception ex) when (ex is LayoutException or IOException or UnauthorizedAccessException or JsonException or CryptographicException) { }
            throw new LayoutException("Open Registration & trials to start the seven-day or fresh thirty-day trial, or refresh your registered copy before " + operation + ". Existing legacy entitlements remain available through Legacy licence details.");
        }
        if (!Commercial) return;
        // For example, a lease with Tier 1 asked for Automation fails at the next line with a
        // message naming both tiers.
        var lease = Current() ?? throw new LayoutException("Activate RenraVik or deliberately start a trial in Licence & trials before " + operation + ".");
        if (lease.Tier < (int)tier) throw new LayoutException(operation + " requires " + TierName((int)tier) + " or a full trial. Your activation is " + TierName(lease.Tier) + ".");
    }
    /// <summary>
    /// Matching is exact and case-sensitive; any id not listed, such as a misspelt one, falls to
    /// Business.
    /// </summary>
    public static LicenceTier ToolTier(string id) => id switch
    {
        "hotfolders" or "routing" or "bundle-workflows" => LicenceTier.Automation,
        "page-names" or "compare" or "document-assembly" or "written-reports" or "help" or "mask" or "preferences" or "page-labels" or "sample" or "pagenames" or "removeoverlay" or "pdfstamp" => LicenceTier.Office,
        "navigation" or "shuffle" or "reverse" or "evenodd" or "extract" or "capture" or "monitor" or "vectorredaction" or "move" or "tile" or "trim" or "join" or "text" or "standardise" or "scancleanup" or "insert" or "resize" or "delete" or "rotate" or "dewarp" or "duplicate" or "draw-page" or "redaction" or "stripinfo" or "job-steps" or "accessibility" or "new-tags" or "remember" or "merge" or "split" or "shift" or "links" or "vault" or "registration-capture" or "ocr" or "direct-print" => LicenceTier.Office,
        _ => LicenceTier.Business,
    };
    /// <summary>
    /// The tool id doubles as the operation text shown in error messages.
    /// </summary>
    public static void RequireTool(string id) => Require(ToolTier(id), id);
}
public record NamedSheetSet(string SourceSha256, string StructureSha256, string[] Names)
{
    /// <summary>
    /// Both checksums must be exactly 64 hex digits, the length of a SHA-256 hex string; names may
    /// be empty but not null, long or contain control characters.
    /// </summary>
    public void Validate()
    { if (SourceSha256 is null || StructureSha256 is null || SourceSha256.Length != 64 || StructureSha256.Length != 64 || !SourceSha256.All(Uri.IsHexDigit) || !StructureSha256.All(Uri.IsHexDigit) || Names is null || Names.Length > 2000 || Names.Any(n => n is null || n.Length > 100 || n.Any(char.IsControl))) throw new LayoutException("Sheet names require valid source/arrangement checksums and at most 2,000 names of 100 printable characters."); }
    /// <summary>
    /// Only mode, work style, duplex and each sheet's index with its slot-to-source placements are
    /// hashed, so other plan changes leave the hash unchanged; ToHexString yields uppercase hex.
    /// </summary>
    public static string Structure(LayoutPlan plan) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { plan.Settings.Mode, plan.Settings.WorkStyle, plan.Settings.Duplex, Sides = plan.Sheets.Select(s => new { s.Index, Pages = s.Placements.Select(p => new { p.Slot, p.SourceIndex }) }) })));
    /// <summary>
    /// String comparison is ordinal, so a stored structure hash in lowercase never matches; there
    /// must also be exactly one name per sheet.
    /// </summary>
    public bool Matches(string sourceSha, LayoutPlan plan) => SourceSha256 == sourceSha && StructureSha256 == Structure(plan) && Names.Length == plan.Sheets.Count;
}
