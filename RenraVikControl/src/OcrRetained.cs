/*
 * Holds one immutable record of a job's recognition outputs: the source and project ids each
 * paired with a hash, three output ids, and the page count and query.
 */
using RenraVik.Pdf;
using RenraVik.PrintIntelligence;
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenraVik.Control
{
    /// <summary>
    /// Record equality compares all twelve members, so two instances match only when every id, hash
    /// and count agrees.
    /// </summary>
    internal record OcrRetained(
        int Version,
        string JobId,
        int PreparedRevision,
        string SourceId,
        string SourceSha256,
        string ProjectId,
        string ProjectSha256,
        string CsvId,
        string ExcelId,
        string HtmlId,
        int Pages,
        string Query);
}
