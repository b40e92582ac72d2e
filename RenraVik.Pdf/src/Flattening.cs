/*
 * Captures a flattening result for review: source bytes, options and engine records are copied at
 * construction, and a JSON journal of hashes, options, engines and scope is itself hashed into a
 * review fingerprint. VerifyEngines rechecks each engine's files on disk against the recorded
 * hashes.
 */
using System.Text.Json;

namespace RenraVik.Pdf;

public sealed record FlatteningEngine(string Name, string Path, string Version, string Sha256, string? DllPath = null, string? DllSha256 = null)
{
    public void Verify()
    {
        // Throws when the program is missing or its hash differs, when only one of DllPath and
        // DllSha256 is set, or when a given library is missing or changed.
        if (!File.Exists(Path) || PdfFlattening.Hash(File.ReadAllBytes(Path)) != Sha256 || (DllPath is null) != (DllSha256 is null) || (DllPath is not null && (!File.Exists(DllPath) || PdfFlattening.Hash(File.ReadAllBytes(DllPath)) != DllSha256)))
            throw new RenraVik.Core.LayoutException("The PDF engine or its rendering library changed since this candidate was prepared. Prepare and review again.");
    }
}

public sealed class FlatteningCandidate
{
    private readonly byte[] original;
    private readonly string optionsJson;
    private readonly FlatteningEngine[] engines;
    public byte[] OriginalBytes => (byte[])original.Clone();
    public string SourcePath { get; }
    public string OriginalSha256 { get; }
    public PdfJob Document { get; }
    /// <summary>
    /// Kept as JSON so each read deserializes a fresh object; editing it cannot alter the reviewed
    /// settings.
    /// </summary>
    public FlatteningOptions Options => JsonSerializer.Deserialize<FlatteningOptions>(optionsJson)!;
    public FlatteningEngine[] Engines => (FlatteningEngine[])engines.Clone();
    public string Journal { get; }
    public string ReviewFingerprint { get; }
    internal FlatteningCandidate(byte[] source, string path, PdfJob document, FlatteningOptions options, FlatteningEngine[] engines)
    {
        original = (byte[])source.Clone(); SourcePath = Path.GetFullPath(path); OriginalSha256 = PdfFlattening.Hash(source); Document = document;
        optionsJson = JsonSerializer.Serialize(options); this.engines = (FlatteningEngine[])engines.Clone();
        Journal = JsonSerializer.Serialize(new { Version = 1, Operation = "flatten-reviewed-v1", OriginalSha256, ResultSha256 = document.Sha256, Options = options, Engines = engines.Select(e => new { e.Name, e.Version, e.Sha256, e.DllPath, e.DllSha256 }), Scope = PdfFlattening.Scope(options.Mode) });
        // Covers the journal's exact UTF-8 text, so changing any field or its order changes the
        // fingerprint.
        ReviewFingerprint = PdfFlattening.Hash(System.Text.Encoding.UTF8.GetBytes(Journal));
    }
    public void VerifyEngines() { foreach (var engine in engines) engine.Verify(); }
}
