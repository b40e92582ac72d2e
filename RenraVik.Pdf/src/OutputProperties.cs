/*
 * Holds the settings for a generated document as an immutable record with init-only properties:
 * information entries, how a viewer opens and shows it, print preferences and trapping state.
 * Every property has a default, so an empty initializer still gives a complete set, and `with`
 * makes changed copies.
 */
namespace RenraVik.Pdf;

public record OutputProperties
{
    public string Title { get; init; } = "";
    public string Author { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Keywords { get; init; } = "";
    /// <summary>
    /// Init-only protects only the reference, so entries can still be added after construction. A
    /// `with` copy shares this same dictionary instance, and record equality compares it by
    /// reference, not by its contents.
    /// </summary>
    public Dictionary<string, string> Custom { get; init; } = new();
    public string PageLayout { get; init; } = "SinglePage";
    public string PageMode { get; init; } = "UseNone";
    public int StartPage { get; init; } = 1;
    public string Zoom { get; init; } = "Fit";
    public double ZoomPercent { get; init; } = 100;
    public bool HideToolbar { get; init; } = false;
    public bool HideMenubar { get; init; } = false;
    public bool HideWindowUI { get; init; } = false;
    public bool FitWindow { get; init; } = false;
    public bool CenterWindow { get; init; } = false;
    public bool DisplayTitle { get; init; } = true;
    public string NonFullScreen { get; init; } = "UseNone";
    public string Direction { get; init; } = "L2R";
    public string Language { get; init; } = "en-GB";
    public string PrintScaling { get; init; } = "None";
    public string Duplex { get; init; } = "Simplex";
    public bool PickTrayByPdfSize { get; init; } = false;
    public int Copies { get; init; } = 1;
    public string PrintRange { get; init; } = "";
    public string Trapped { get; init; } = "Unknown";
    public int PdfVersion { get; init; } = 17;
}
