using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.Intake;

/// <summary>Description of an ordered combine, listing its input files.</summary>
public sealed record IntakeManifest(int Version, string? Title, IntakeManifestEntry[] Inputs);

/// <summary>
/// One input as it is declared in an <see cref="IntakeManifest"/>: its id, file path, name,
/// page range, optional checksum and byte length.
/// </summary>
public sealed record IntakeManifestEntry(
    string Id, string Path, string Name, string Pages, string? Sha256, long ByteLength);

/// <summary>A prepared intake bundle on disk.</summary>
public sealed record PreparedBundle(string Directory, string ManifestSha256, IntakeResult Intake);

/// <summary>
/// Inputs captured fully into memory, preserving their manifest metadata,
/// together with the intake result built from them.
/// </summary>
public sealed record CapturedReadyBundle(
    string? Title,
    string? ManifestSha256,
    string ReadySha256,
    IReadOnlyList<CapturedPdf> Inputs,
    IntakeResult Intake);
