/*
 * Captures, validates, packs and hashes routing definitions. Capture validates a definition and
 * copies every file a target recipe step names into the capture as an asset keyed by its SHA-256
 * and extension; the step then names that key, so the captured router no longer depends on the
 * original paths (a step already naming an asset of the previous capture reuses its bytes). Pack
 * writes the definition, the assets and the fingerprint as one JSON document; Unpack refuses a
 * package whose version, asset hashes, references or fingerprint do not agree.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using DesktopInterchange;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// Validates routing definitions, captures each one with the files its recipe steps name, and moves
/// captures to and from a single JSON package. Capture validates the definition, deep-copies it
/// through a JSON round trip, and rewrites each non-blank step File to a key. The key is the file's
/// uppercase SHA-256 plus its lowercased extension, and the bytes are collected under that key.
/// Pack writes the definition, the assets sorted by key and the capture's Fingerprint. Unpack
/// checks the version, runs Validate again, checks each asset name against its bytes and against
/// the step references, then compares the fingerprint of a rebuilt capture. Save and Read add file
/// I/O around Pack and Unpack.
/// </summary>
public static class RoutingProfiles
{
    /// <summary>
    /// PackageLimit bounds a whole serialized package in Unpack and Read; AssetLimit bounds each
    /// asset file and the running total in Capture.
    /// </summary>
    const long PackageLimit = 265L * 1024 * 1024, AssetLimit = 256L * 1024 * 1024;
    /// <summary>
    /// Shared options for Bytes, Clone and Unpack, so packing and unpacking read and write the same
    /// shape.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { MaxDepth = 64 };
    sealed record Asset(string Name, byte[] Bytes);
    sealed record Package(int Version, RoutingDefinition Definition, Asset[] Assets, string Fingerprint);

    /// <summary>
    /// Serializes by the runtime type rather than object, so the members of the actual type are
    /// written.
    /// </summary>
    public static byte[] Bytes(object value) => JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), Json);
    /// <summary>
    /// Gives 64 uppercase hex digits, the form Sha accepts and the prefix Unpack requires of every
    /// asset name.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>An upper-case SHA-256 as Hash writes it.</summary>
    public static bool Sha(string? value) => value is not null && Regex.IsMatch(value, @"\A[0-9A-F]{64}\z");
    /// <summary>A 32-digit hexadecimal identity: a GUID in "N" form or a truncated Hash.</summary>
    public static bool Id(string? value) => value is not null && Regex.IsMatch(value, @"\A[0-9A-Fa-f]{32}\z");
    /// <summary>
    /// A deep copy by JSON round trip; only members the serializer reads and writes survive it.
    /// </summary>
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Json), Json)!;

    public static void Validate(RoutingDefinition definition)
    {
        // Version must be exactly 1, and the counts cap rules at 100 and profiles at 50.
        if (definition is null || definition.Version != 1 || !Id(definition.RouterId) || definition.Revision is < 1 or > 1_000_000
            || string.IsNullOrWhiteSpace(definition.Name) || definition.Name.Length > 200 || definition.PolicyReason is null || definition.PolicyReason.Length > 2000
            || definition.Rules is null || definition.Profiles is null || definition.Rules.Length > 100 || definition.Profiles.Length > 50)
            throw new LayoutException("A router needs a 32-digit identity, revision 1 or higher, a name, at most 100 rules and at most 50 profiles.");
        if (definition.StableSeconds is < 2 or > 120) throw new LayoutException("File readiness must be 2–120 seconds.");
        // The three folders are canonicalised first. A separator is appended before the prefix
        // test, so "C:\In" and "C:\Input" count as separate, while "C:\In\Sub" is refused as
        // nested inside "C:\In".
        string[] folders = [RoutingFiles.Folder(definition.Input), RoutingFiles.Folder(definition.Output), RoutingFiles.Folder(definition.Attention)];
        for (int i = 0; i < folders.Length; i++) for (int j = i + 1; j < folders.Length; j++)
            if (folders[i].Equals(folders[j], StringComparison.OrdinalIgnoreCase) || folders[i].StartsWith(folders[j] + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || folders[j].StartsWith(folders[i] + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new LayoutException("Routing Input, Output and Attention must be three separate folders; none may contain another.");
        // Profile identities are compared ignoring case when duplicates are counted.
        if (definition.Profiles.Any(p => p is null || !Id(p.Id) || p.Profile is null) || definition.Profiles.Select(p => p.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != definition.Profiles.Length)
            throw new LayoutException("Every routing profile needs its own 32-digit identity.");
        foreach (var target in definition.Profiles) HotFolderQueue.Validate(target.Profile);
        foreach (var rule in definition.Rules)
        {
            if (rule is null || !Id(rule.Id) || string.IsNullOrWhiteSpace(rule.Name) || rule.Name.Length > 200 || !definition.Profiles.Any(p => p.Id == rule.ProfileId))
                throw new LayoutException("Every rule needs an identity, a name of at most 200 characters and one of this router's profiles.");
            if (rule.FilenamePattern is { } pattern && (pattern.Length is < 1 or > 255 || pattern.IndexOfAny(['/', '\\', ':']) >= 0 || pattern.Any(char.IsControl)))
                throw new LayoutException($"Rule '{rule.Name}': a filename pattern is a bare name of at most 255 characters using * and ?.");
            // The limits are nullable, and a null never matches these patterns or the lifted
            // comparison, so either bound may be left out.
            if (rule.MinimumPages is < 1 or > 2000 || rule.MaximumPages is < 1 or > 2000 || rule.MinimumPages > rule.MaximumPages)
                throw new LayoutException($"Rule '{rule.Name}': page limits must be within 1–2,000 with the minimum not above the maximum.");
            // A size is optional. When given, width and height must be above 0, and a tolerance of
            // exactly 0 is allowed.
            if (rule.Size is { } size && (!Enum.IsDefined(size.Box) || !Enum.IsDefined(size.Orientation) || !double.IsFinite(size.WidthMm) || !double.IsFinite(size.HeightMm) || !double.IsFinite(size.ToleranceMm)
                || size.WidthMm is <= 0 or > 10000 || size.HeightMm is <= 0 or > 10000 || size.ToleranceMm is < 0 or > 50))
                throw new LayoutException($"Rule '{rule.Name}': sizes must be 0–10,000 mm with a tolerance of 0–50 mm.");
        }
        // This runs after the loop, so every rule is already known to be non-null with a valid Id.
        if (definition.Rules.Select(r => r.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != definition.Rules.Length)
            throw new LayoutException("Rule identities must be unique.");
    }

    public static CapturedRoutingProfile Capture(RoutingDefinition definition, CapturedRoutingProfile? previous = null)
    {
        Validate(definition);
        // Works on a copy, so the caller's definition keeps its original file paths.
        var copy = Clone(definition);
        var assets = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        long total = 0;
        string Asset(string file)
        {
            byte[] bytes;
            // A step that already names a key from the previous capture reuses those bytes without
            // touching the disk.
            if (previous is not null && previous.Assets.TryGetValue(file, out var retained)) bytes = retained;
            else
            {
                // Other names must be absolute paths to existing files.
                if (!Path.IsPathFullyQualified(file) || !File.Exists(file)) throw new LayoutException("A profile step names a file that does not exist: " + file);
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The per-file limit is checked from the stream length before any bytes are
                // allocated.
                if (stream.Length > AssetLimit) throw new LayoutException("A routing asset exceeds 256 MiB.");
                bytes = new byte[stream.Length]; stream.ReadExactly(bytes);
            }
            // The total grows on every reference. Two steps naming the same 200 MiB file add 400
            // MiB and are refused, even though only one asset would be stored.
            if ((total += bytes.Length) > AssetLimit) throw new LayoutException("Routing assets exceed 256 MiB together.");
            // Identical bytes with the same extension share one entry. For example, "profile.ICC"
            // becomes the hash followed by ".icc".
            string key = Hash(bytes) + Path.GetExtension(file).ToLowerInvariant();
            assets[key] = bytes;
            return key;
        }
        // Rebuilds each profile through nested with-expressions and keeps steps with a blank File
        // unchanged. Only files named by this definition reach the assets, so unreferenced assets
        // from the previous capture are dropped.
        var profiles = copy.Profiles.Select(t => t with { Profile = t.Profile with { Recipe = t.Profile.Recipe with { Steps = t.Profile.Recipe.Steps.Select(s => string.IsNullOrWhiteSpace(s.File) ? s : s with { File = Asset(s.File) }).ToArray() } } }).ToArray();
        return new CapturedRoutingProfile(copy with { Profiles = profiles }, assets);
    }

    /// <summary>
    /// Sorting by key in ordinal order makes the same capture always pack to the same bytes,
    /// whatever order the dictionary holds.
    /// </summary>
    public static byte[] Pack(CapturedRoutingProfile captured) =>
        Bytes(new Package(1, captured.Definition, captured.Assets.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => new Asset(x.Key, x.Value)).ToArray(), captured.Fingerprint));

    public static CapturedRoutingProfile Unpack(byte[] bytes)
    {
        // The size is checked before parsing.
        if (bytes is null || bytes.Length > PackageLimit) throw new LayoutException("A captured router package must be at most 265 MiB.");
        Package? package;
        // Only JsonException becomes a LayoutException; other failures propagate unchanged.
        try { package = JsonSerializer.Deserialize<Package>(bytes, Json); }
        catch (JsonException) { throw new LayoutException("The captured router package is unreadable."); }
        if (package is null || package.Version != 1 || package.Definition is null || package.Assets is null || package.Assets.Any(a => a?.Name is null || a.Bytes is null))
            throw new LayoutException("The captured router package has an unsupported version or is incomplete.");
        Validate(package.Definition);
        var assets = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Each name must begin with the hash of its own bytes, must be a bare file name, and must
        // be unique; TryAdd fails on a repeated name.
        foreach (var asset in package.Assets)
            if (!asset.Name.StartsWith(Hash(asset.Bytes), StringComparison.Ordinal) || Path.GetFileName(asset.Name) != asset.Name || !assets.TryAdd(asset.Name, asset.Bytes))
                throw new LayoutException("A captured router asset does not match its checksum.");
        var referenced = package.Definition.Profiles.SelectMany(p => p.Profile.Recipe.Steps).Where(s => !string.IsNullOrWhiteSpace(s.File)).Select(s => s.File).ToHashSet(StringComparer.Ordinal);
        // The sets must be equal: an asset no step names is refused as firmly as a step naming an
        // absent asset.
        if (!referenced.SetEquals(assets.Keys)) throw new LayoutException("The captured router's assets do not match its profile steps.");
        var captured = new CapturedRoutingProfile(package.Definition, assets);
        // The fingerprint is recomputed from what was unpacked and compared to the stored one.
        if (captured.Fingerprint != package.Fingerprint) throw new LayoutException("The captured router package failed its fingerprint check.");
        return captured;
    }

    public static void Save(string path, CapturedRoutingProfile captured)
    {
        var bytes = Pack(captured);
        // The write goes through Tabular.AtomicWrite with the already packed bytes.
        Tabular.AtomicWrite(path, stream => stream.Write(bytes));
    }

    public static CapturedRoutingProfile Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The limit is checked before allocating the buffer; Unpack then checks it again.
        if (stream.Length > PackageLimit) throw new LayoutException("A captured router package must be at most 265 MiB.");
        var bytes = new byte[stream.Length]; stream.ReadExactly(bytes);
        return Unpack(bytes);
    }
}
