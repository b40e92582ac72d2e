/*
 * Holds one editable batch row: the user's per-document fields plus the PDF snapshot that supplies
 * its source name and checksum. It also converts itself into a batch input.
 */
using System.IO;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed class StampBatchRow
{
    public string Name { get; set; } = "document";
    public string Pages { get; set; } = "all";
    public string Exhibit { get; set; } = "A";
    public string CaseReference { get; set; } = "CASE-";
    /// <summary>
    /// Starts null, so SourceName, SourceSha256 and Input need it assigned first.
    /// </summary>
    public PdfJob Snapshot { get; set; } = null!;
    public bool Host { get; set; }
    public bool CheckDisk { get; set; }
    public string SourceName => Path.GetFileName(Snapshot.SourcePath);
    public string SourceSha256 => Snapshot.Sha256;
    internal StampBatchRow Copy() => new()
    {
        Name = Name, Pages = Pages, Exhibit = Exhibit, CaseReference = CaseReference,
        Snapshot = Snapshot, Host = Host, CheckDisk = CheckDisk
    };
    internal StampBatch.Input Input() =>
        new(new(Name, Pages, Exhibit, CaseReference, Snapshot.Sha256), Snapshot);
}
