using System;

namespace RenraVik.Pdf;

/// <summary>Rendering controls for CMYK ink-proof generation.</summary>
public sealed record InkProofOptions(
    string EnginePath,
    string CmykProfilePath,
    int Page = 1,
    int Dpi = 144,
    bool SimulateOverprint = true,
    bool UseEmbeddedOutputIntent = false,
    int RenderingIntent = 1,
    double TacThreshold = 300.0);

/// <summary>Hash/provenance identity of a supplied ICC profile.</summary>
public sealed record InkProofProfile(
    string Name,
    string Sha256,
    int Bytes,
    string? Role);

/// <summary>Rasteriser identity/version captured in the proof manifest.</summary>
public sealed record InkProofEngine(
    string? Name,
    string? Version,
    string? ExecutableSha256,
    string? LibrarySha256);

/// <summary>Output intent identity: identifier, description, profile hash and colour space.</summary>
public sealed record InkOutputIntent(
    string? Identifier,
    string? Description,
    string? ProfileSha256,
    string? ColourSpace);
