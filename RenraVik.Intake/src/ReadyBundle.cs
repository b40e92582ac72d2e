/*
 * Publishes and reads ready bundles: a folder holding each captured input PDF, a manifest.json
 * listing their ids, names, page ranges, hashes and lengths in order, and a READY marker that names
 * the manifest's SHA-256. READY is written last, so a watcher never sees a partial bundle; Capture
 * accepts a bundle only when READY, the manifest and every file still agree, then merges it.
 */
using System.Text;
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.Intake;

public static class ReadyBundle
{
    private const int MaxReadyBytes = 128, MaxManifestBytes = 1_048_576;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Merges the inputs first, so an invalid entry publishes nothing, then writes a new bundle
    /// folder; an existing folder is never reused.
    /// </summary>
    public static PreparedBundle Prepare(string directory, IReadOnlyList<CapturedPdf> inputs, string title)
    {
        var intake = OrderedIntake.Merge(inputs, title);
        if (Directory.Exists(directory) || File.Exists(directory)) throw new LayoutException("The ready bundle folder already exists. Publish each job to a new folder.");
        Directory.CreateDirectory(directory);
        var entries = inputs.Select((input, index) =>
        {
            var name = $"{index + 1:0000}.pdf";
            File.WriteAllBytes(Path.Combine(directory, name), input.Bytes);
            return new IntakeManifestEntry(input.Id, name, input.Name, input.Pages, OrderedIntake.Hash(input.Bytes), input.Bytes.Length);
        }).ToArray();
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new IntakeManifest(1, title, entries), Json);
        File.WriteAllBytes(Path.Combine(directory, "manifest.json"), manifest);
        var manifestSha = OrderedIntake.Hash(manifest);
        var temp = Path.Combine(directory, ".READY-writing");
        File.WriteAllText(temp, manifestSha);
        File.Move(temp, Path.Combine(directory, "READY"));
        return new PreparedBundle(directory, manifestSha, intake);
    }

    /// <summary>
    /// Reads READY, the manifest and every listed input into memory, checks them against each
    /// other and merges them. Any mismatch throws LayoutException.
    /// </summary>
    public static CapturedReadyBundle Capture(string directory)
    {
        var ready = ReadBounded(Path.Combine(directory, "READY"), MaxReadyBytes);
        var manifestBytes = ReadBounded(Path.Combine(directory, "manifest.json"), MaxManifestBytes);
        var manifestSha = OrderedIntake.Hash(manifestBytes);
        if (!string.Equals(Encoding.ASCII.GetString(ready).Trim(), manifestSha, StringComparison.OrdinalIgnoreCase))
            throw new LayoutException("READY does not name this bundle's manifest SHA-256. Publish the complete bundle again and write READY last.");
        IntakeManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<IntakeManifest>(manifestBytes, Json); }
        catch (JsonException exception) { throw new LayoutException("The bundle manifest cannot be read: " + exception.Message); }
        if (manifest is null || manifest.Version != 1 || manifest.Inputs is null) throw new LayoutException("The bundle manifest must be version 1 and list its inputs.");
        OrderedIntake.ValidateCount(manifest.Inputs.Length);
        var root = Path.GetFullPath(directory);
        var inputs = manifest.Inputs.Select(entry =>
        {
            // Inputs must be plain files inside the bundle folder.
            if (entry is null || string.IsNullOrWhiteSpace(entry.Path) || Path.IsPathRooted(entry.Path) ||
                !Path.GetFullPath(Path.Combine(root, entry.Path)).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new LayoutException("Each manifest input must name a file inside the bundle folder.");
            var bytes = ReadBounded(Path.Combine(root, entry.Path), OrderedIntake.MaxBytes);
            if (bytes.LongLength != entry.ByteLength) throw new LayoutException("Input '" + entry.Id + "' does not have its declared length. Publish the complete bundle again.");
            return new CapturedPdf(entry.Id, entry.Name, bytes, entry.Pages, entry.Sha256);
        }).ToArray();
        var intake = manifest.Title is null ? OrderedIntake.Merge(inputs) : OrderedIntake.Merge(inputs, manifest.Title);
        return new CapturedReadyBundle(manifest.Title, manifestSha, OrderedIntake.Hash(ready), inputs, intake);
    }

    public static IntakeResult Read(string directory) => Capture(directory).Intake;

    private static byte[] ReadBounded(string path, long max)
    {
        using var file = GuardedFile.Open(path);
        return file.Read(max);
    }
}
