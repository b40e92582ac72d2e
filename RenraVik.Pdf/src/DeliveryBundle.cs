/*
 * Packs finished delivery files into one new zip beside a manifest that names each file with its
 * size and SHA-256, the source revision they came from and what the bundle is for.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static class DeliveryBundle
{
    /// <summary>
    /// Writes a new zip (an existing file is never replaced) holding each file under its own name
    /// and delivery-manifest.json. Two files with one name are refused.
    /// </summary>
    public static void Save(string path, IEnumerable<string> files, string sourceSha256, string purpose)
    {
        var list = files.ToArray();
        var names = list.Select(Path.GetFileName).ToArray();
        if (list.Length == 0 || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != list.Length || names.Contains("delivery-manifest.json", StringComparer.OrdinalIgnoreCase))
            throw new LayoutException("A delivery bundle needs one or more files with distinct names.");
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var zip = new ZipArchive(output, ZipArchiveMode.Create);
        var entries = new List<object>();
        foreach (var file in list)
        {
            var bytes = File.ReadAllBytes(file);
            using (var entry = zip.CreateEntry(Path.GetFileName(file), CompressionLevel.Optimal).Open()) entry.Write(bytes);
            entries.Add(new { name = Path.GetFileName(file), bytes = bytes.LongLength, sha256 = Convert.ToHexString(SHA256.HashData(bytes)) });
        }
        using var manifest = zip.CreateEntry("delivery-manifest.json").Open();
        JsonSerializer.Serialize(manifest, new { version = 1, purpose, sourceSha256, createdUtc = DateTime.UtcNow, files = entries }, new JsonSerializerOptions { WriteIndented = true });
    }
}
