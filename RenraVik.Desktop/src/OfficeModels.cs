/*
 * Records carrying import options, a conversion result with its report lines, and a worker request
 * pairing input and output paths with options.
 */
using System.Text.Json;

namespace RenraVik.App;
internal sealed record OfficeImportOptions(string Engine = "Microsoft Office", string Sheets = "", int Orientation = 0,
    bool FitWide = false, bool IgnorePrintAreas = false, bool WordMarkup = false, bool Notes = false, bool HiddenSlides = false);
internal sealed record OfficeConversion(byte[] Pdf, string[] Report);
internal sealed record OfficeWorkerRequest(string Input, string Output, OfficeImportOptions Options);
