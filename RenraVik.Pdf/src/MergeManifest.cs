/*
 * Describes a job package: a version, the merge plan, the data file's size and SHA-256, the font's
 * SHA-256, and each image asset's name, zip entry, size and hash.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenraVik.Pdf
{
    public sealed record MergeAsset(
        string Name, // uploaded base filename
        string Entry, // where its bytes sit in the zip
        int Bytes,
        string Sha256);
    public sealed record MergeManifest(
        int Version,
        MergePlan Plan,
        int CsvBytes,
        string CsvSha256,
        MergeAsset[] Assets,
        string FontSha256);
}
