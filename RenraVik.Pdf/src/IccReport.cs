namespace RenraVik.Pdf;

/// <summary>Identity of the ICC profile used for a conversion.</summary>
public sealed record IccProfileInfo(string Name, string Sha256, int ByteLength,
                                    string Version, string DeviceClass, string ColourSpace,
                                    string Pcs, string Description, string Copyright);

/// <summary>Identity of the colour-management engine that performed a conversion.</summary>
public sealed record IccEngineInfo(string Name, string CmmIdentifier, uint CmmVersion,
                                   string NativeLibraryVersion, string OperatingSystem,
                                   string Quantization);

/// <summary>A colour given as RGB components and the CMYK components it was converted to.</summary>
public sealed record IccColourChange(double[] Rgb, double[] Cmyk);

/// <summary>
/// A finding about vector paint on a page, with a flag telling whether it blocks that page.
/// </summary>
public sealed record IccVectorFinding(int Page, string Code, string Message, bool BlocksPage);

/// <summary>
/// The colour conversion applied to one paint operation: where it occurs, which operator
/// painted it, its fill and optional stroke colours, and an explanation.
/// </summary>
public sealed record IccPaintConversion(string PaintId, int Page, string Location,
                                        string Operator, bool Text, IccColourChange Fill,
                                        IccColourChange? Stroke, string Explanation);
