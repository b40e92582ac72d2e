/*
 * Packs a list of workspace documents into one zip archive and unpacks it again. Save writes each
 * document through ProductionPackage into a temporary folder, copies the resulting bytes into the
 * archive uncompressed, and records each document's name, entry file, SHA-256 hex digest and
 * length in a final workspace.json manifest. Open checks the archive and manifest against the same
 * limits and naming scheme. It then checks each entry's length and digest, writes the bytes to a
 * temporary folder, and hands that file to ProductionPackage.Open. Both directions delete their
 * temporary folder when they finish, whether or not they succeed.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenraVik.Core;

namespace RenraVik.Pdf;

public record WorkspaceStoredDocument(string Name, OpenPackage Package);
public record WorkspaceContents(WorkspaceStoredDocument[] Documents, int ActiveIndex);

public static class WorkspacePackage
{
    public const int MaximumDocuments = 8;
    /// <summary>
    /// 1024 × 1024 × 1024 = 1,073,741,824 bytes. It caps the combined packed document bytes on
    /// save, and each document's size and the archive's summed entry lengths on open.
    /// </summary>
    private const long MaximumBytes = 1024L * 1024 * 1024;

    public static void Save(string path, IReadOnlyList<WorkspaceDocument> documents, int activeIndex, bool validateLayout = true)
    {
        // With three documents, only active indexes 0, 1 and 2 pass.
        if (documents.Count is < 1 or > MaximumDocuments ||
            activeIndex < 0 || activeIndex >= documents.Count)
            throw new LayoutException("A workspace supports one to eight documents and a valid active document.");
        var full = Path.GetFullPath(path);
        // The final move would replace a source PDF that has the workspace's path. The comparison
        // ignores case so that paths differing only in letter case are also refused.
        if (documents.Any(d => string.Equals(Path.GetFullPath(d.Working.SourcePath), full,
            StringComparison.OrdinalIgnoreCase)))
            throw new LayoutException("Choose a workspace filename separate from every source PDF.");
        var staging = Path.Combine(Path.GetTempPath(), "RenraVik-workspace-" + Guid.NewGuid().ToString("N"));
        // The temporary archive sits beside the target, so an existing workspace is replaced only
        // once a complete archive exists.
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Directory.CreateDirectory(staging);
        try
        {
            var entries = new List<Entry>();
            long total = 0;
            using (var stream = File.Create(temp))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                for (var i = 0; i < documents.Count; i++)
                {
                    var document = documents[i];
                    ValidateName(document.Name);
                    // Entry names follow list position: index 0 becomes document-1.renravikpack.
                    // Open requires exactly this name at each manifest position.
                    var file = $"document-{i + 1}.renravikpack";
                    var child = Path.Combine(staging, file);
                    // Reuses the existing versioned package validation and checksums.
                    ProductionPackage.Save(child, document.Working, document.Original,
                        document.Layout, document.Commands, document.Details,
                        document.Proof, null, document.Timeline, validateLayout);
                    var bytes = File.ReadAllBytes(child);
                    total += bytes.Length;
                    // The limit applies to the running total. For example, documents of 600 MB and
                    // 500 MB pass the first check and fail on the second. The finally block then
                    // removes the partial archive.
                    if (total > MaximumBytes) throw new LayoutException(
                        "The workspace exceeds 1 GiB of packed document data. Save documents separately.");
                    entries.Add(new Entry(document.Name, file,
                        Convert.ToHexString(SHA256.HashData(bytes)), bytes.LongLength));
                    // The entry is stored without compression, and its length equals the Bytes
                    // value recorded in the manifest.
                    using var entry = archive.CreateEntry(file, CompressionLevel.NoCompression).Open();
                    entry.Write(bytes);
                }
                // The manifest is written after every document, so it lists only entries that were
                // written successfully.
                using var manifest = archive.CreateEntry("workspace.json").Open();
                manifest.Write(JsonSerializer.SerializeToUtf8Bytes(
                    new Manifest(1, activeIndex, entries.ToArray())));
            }
            // This runs after the archive's using block has closed, so the zip is fully written
            // before it replaces the target.
            File.Move(temp, full, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this deletes only an
            // archive left by a failure.
            if (File.Exists(temp)) File.Delete(temp);
            Directory.Delete(staging, recursive: true);
        }
    }

    public static WorkspaceContents Open(string path, bool validateLayout = true)
    {
        using var archive = ZipFile.OpenRead(path);
        var entry = archive.GetEntry("workspace.json")
            ?? throw new LayoutException("Workspace manifest is missing.");
        // The central directory is attacker-controlled, so check its size
        // and entry count against the package limits before reading.
        if (entry.Length > 64L * 1024 ||
            // manifest plus up to eight documents
            archive.Entries.Count > MaximumDocuments + 1 ||
            archive.Entries.Sum(e => e.Length) > MaximumBytes + 64L * 1024 ||
            // Duplicate names would make "their" document ambiguous; one of
            // an identically named pair could then be silently dropped.
            archive.Entries.GroupBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
                .Any(g => g.Count() > 1))
            throw new LayoutException("Workspace archive exceeds its limits or repeats an entry.");
        using var json = entry.Open();
        var manifest = JsonSerializer.Deserialize<Manifest>(json)
            ?? throw new LayoutException("Workspace manifest is invalid.");
        // Requiring exactly one entry per document plus the manifest, together with the
        // duplicate-name check, leaves no room for extra entries.
        if (manifest.Version != 1 || manifest.Documents is null
            || manifest.Documents.Length is < 1 or > MaximumDocuments
            || manifest.ActiveIndex < 0 || manifest.ActiveIndex >= manifest.Documents.Length ||
            archive.Entries.Count != manifest.Documents.Length + 1)
            throw new LayoutException("Unsupported or incomplete workspace manifest.");
        var staging = Path.Combine(Path.GetTempPath(), "RenraVik-workspace-open-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var documents = new List<WorkspaceStoredDocument>();
            for (var i = 0; i < manifest.Documents.Length; i++)
            {
                var item = manifest.Documents[i];
                ValidateName(item.Name);
                var expected = $"document-{i + 1}.renravikpack";
                if (item.File != expected || item.Bytes < 1L || item.Bytes > MaximumBytes)
                    throw new LayoutException("Invalid workspace document entry.");
                var part = archive.GetEntry(expected)
                    ?? throw new LayoutException("A workspace document is missing.");
                // The declared entry length is compared with the manifest before any bytes are
                // read.
                if (part.Length != item.Bytes)
                    throw new LayoutException("A workspace document has the wrong length.");
                using var stream = part.Open();
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                var bytes = buffer.ToArray();
                // Both digests come from Convert.ToHexString, which gives uppercase hex, and the
                // comparison is exact. A manifest digest in lowercase therefore fails.
                if (Convert.ToHexString(SHA256.HashData(bytes)) != item.Sha256)
                    throw new LayoutException("A workspace document failed its checksum.");
                var output = Path.Combine(staging, expected);
                // ProductionPackage.Open takes a path, so the checked bytes are first written to
                // the staging folder.
                File.WriteAllBytes(output, bytes);
                documents.Add(new WorkspaceStoredDocument(item.Name,
                    ProductionPackage.Open(output, validateLayout)));
            }
            return new WorkspaceContents(documents.ToArray(), manifest.ActiveIndex);
        }
        finally
        {
            Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>
    /// Used on both save and open. A name passes when it has 1 to 200 characters, is not all
    /// whitespace and has no control characters, so "Proof\n" is rejected.
    /// </summary>
    static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200 ||
            name.Any(char.IsControl))
            throw new LayoutException("An open document name needs 1–200 printable characters.");
    }

    sealed record Entry(string Name, string File, string Sha256, long Bytes);
    /// <summary>
    /// The JSON property names follow these record members, and Version must be 1 for Open to
    /// accept the manifest.
    /// </summary>
    sealed record Manifest(int Version, int ActiveIndex, Entry[] Documents);
}

public sealed record WrittenReportResult(
    string Title,
    string Text,
    byte[] Pdf,
    string InspectedSha256,
    DateTime CreatedUtc);
