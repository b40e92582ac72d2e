/*
 * Defines the records that carry a job from preparation through route validation to dispatch.
 * FromPdf builds a PreparedPrintJob from an opened PDF, and its sheet counts come from the page
 * count: five pages duplex give (5 + 1) / 2 = 3 sheets per copy, while simplex gives 5.
 * Multiplying by copies is checked, so a total that overflows throws OverflowException instead of
 * wrapping. RouteValidation allows dispatch only when none of its issues is an error.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenraVik.PrintIntelligence;

/// <summary>
/// Normalized PDF facts with the submitter's job decisions. The file bytes are sha256-pinned, while
/// <see cref="JobId"/> is a logical ID supplied with the job.
/// </summary>
/// <param name="PdfPath">Full path of the PDF the job was prepared from.</param>
public sealed record PreparedPrintJob(
    string JobId,
    string Title,
    string PdfPath,
    string PdfSha256,
    PreparedPage[] Pages,
    int Copies = 1,
    bool Duplex = false,
    string Finishing = "none",
    ReplacementOrigin? Replacement = null)
{
    /// <summary>Physical sheets one copy consumes: pages, rounded up to even for duplex (blank back of odd finishes).</summary>
    public int SheetsPerCopy => (Pages.Length + (Duplex ? 1 : 0)) / (Duplex ? 2 : 1);

    /// <summary>Total stock the job needs across all copies.</summary>
    public int PhysicalSheets => checked(SheetsPerCopy * Copies);

    /// <summary>
    /// Builds a job from the file at path and keeps the submitter's copies, duplex and finishing as
    /// given; copies is not checked here, so zero copies yields zero physical sheets.
    /// </summary>
    public static PreparedPrintJob FromPdf(string path, string jobId, string title, int copies = 1,
        bool duplex = false, string finishing = "none")
    {
        // The fingerprint is taken from the opened PdfJob. The path is stored after resolving it
        // against the current directory, so a relative path points to where it was at preparation
        // time.
        var pdf = PdfJob.Open(path);
        return new PreparedPrintJob(jobId, title, Path.GetFullPath(path), pdf.Sha256,
            pdf.Pages.Select((p, i) =>
            {
                // Sizes come from each page's trim box, the box PDF defines as the finished page's
                // dimensions.
                var (width, height) = p.Size(BoxKind.TrimBox);
                // Select's index starts at zero, so adding one numbers pages from 1 in document
                // order.
                return new PreparedPage(i + 1, width, height);
            }).ToArray(),
            copies, duplex, finishing);
    }
}

/// <summary>Operator/client route request: tray, media, duplex, scale, and warning acknowledgements.</summary>
public sealed record RouteSelection(
    string TrayId,
    string StockId,
    DuplexMode Duplex = DuplexMode.Simplex,
    double ScalePercent = 100,
    bool RotateToFit = false,
    bool PrintableAreaConfirmed = false,
    string[]? AcknowledgedWarnings = null);

/// <summary>A problem with the requested route, with the fix a dispatcher can act on.</summary>
public sealed record RouteIssue(string Code, IssueSeverity Severity, string Problem, string SuggestedFix, int? Page = null);

/// <summary>Answer to "can this job run this way".</summary>
public sealed record RouteValidation(RouteIssue[] Issues, int PhysicalSheets, string Summary)
{
    /// <summary>True when no issue is an error; warnings are accepted but shown.</summary>
    public bool CanDispatch => Issues.All(i => i.Severity != IssueSeverity.Error);
}

/// <summary>
/// Everything needed to dispatch a job, as an explicit input. <paramref name="SimulateLostResponse"/> holds
/// back the equipment's reply.
/// </summary>
public sealed record DispatchRequest(
    string IdempotencyKey,
    PreparedPrintJob Job,
    EquipmentProfile Equipment,
    RouteSelection Route,
    bool SimulateLostResponse = false);
