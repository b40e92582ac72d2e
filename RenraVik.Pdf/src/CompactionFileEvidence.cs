/*
 * What a capture saw of one file: its label, length, SHA-256 and identity.
 */
namespace RenraVik.Pdf;

public sealed record CompactionFileEvidence(string Path, long Bytes, string Sha256, CompactionFileIdentity Identity);
