/*
 * Holds the running edition, set once at startup, and derives from it the display names, versions,
 * data folder and the tool ids that edition may open. Allows checks a tool id, and Require turns a
 * refusal into a LayoutException that points to the other edition.
 */
using RenraVik.Core;
using System.IO;
namespace RenraVik.App;
/// <summary>Product-specific startup values. Core remains product-neutral.</summary>
public static class ProductContext
{
    /// <summary>
    /// Stays at the enum's default value until Initialize is called. Every derived property reads
    /// it afresh.
    /// </summary>
    public static DesktopProduct Product { get; private set; }
    public static bool IsOffice => Product == DesktopProduct.Office;
    public static string Name => IsOffice ? "Office" : "Print Imposer Server";
    public static string OtherName => IsOffice ? "RenraVik" : "Office";
    public static string Purpose => IsOffice ? "Documents and office work" : "Print preparation and imposition";
    /// <summary>
    /// Three-part version of the entry assembly. SharedVersion reads the assembly holding this
    /// class instead, and both fall back to 0.0.0.
    /// </summary>
    public static string Version => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
    public static string SharedVersion => typeof(ProductContext).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    public static string DataRoot
    {
        get
        {
            var args = System.Environment.GetCommandLineArgs();
            // The first argument starting with --verify- redirects the data folder. With args
            // [exe, --verify-x, a, out], option is 1 and 4 > 3, so the root is out/profile/Name.
            // Without two arguments after it, the local application data folder is used.
            var option = System.Array.FindIndex(args, a => a.StartsWith("--verify-", System.StringComparison.Ordinal));
            return option >= 0 && args.Length > option + 2
                ? Path.Combine(args[option + 2], "profile", Name)
                : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                               IsOffice ? "RenraVikOffice" : "RenraVikPOC");
        }
    }
    internal static void Initialize(DesktopProduct product) => Product = product;

    private static readonly System.Collections.Generic.HashSet<string> OfficeTools = new(System.StringComparer.Ordinal)
    {
        "reviewed-import", "document-assembly", "written-reports", "job-steps", "objectedit", "vectorredaction", "standardise",
        "redaction", "navigation", "links", "accessibility", "new-tags", "registration-capture", "scancleanup", "fontrepair",
        "ocr", "vault", "join", "shuffle", "reverse", "evenodd", "insert", "merge", "extract", "split", "delete",
        "duplicate", "move", "rotate", "trim", "shift", "resize", "direct-print", "tile", "text", "pdfstamp", "variable-merge",
        "variable", "sequence", "remember", "sample", "compare", "preferences", "help", "autofix"
    };
    private static readonly System.Collections.Generic.HashSet<string> OfficeSpecialists = new(System.StringComparer.Ordinal)
    { "redaction", "vectorredaction", "navigation", "links", "accessibility", "new-tags", "ocr" };

    /// <summary>
    /// Hot folders need Licensing.SupportsHotFolders in both editions. Office admits only listed
    /// ids. The other edition admits everything except the specialists and five named ids, so
    /// registration-capture and scancleanup stay Office-only.
    /// </summary>
    public static bool Allows(string id)
        => (Licensing.SupportsHotFolders || id != "hotfolders")
           && (IsOffice ? OfficeTools.Contains(id) : !OfficeSpecialists.Contains(id) && id is not ("production" or "registration-capture" or "scancleanup" or "easy-production" or "gang-planner"));
    public static void Require(string id)
    { if (!Allows(id)) throw new LayoutException($"This tool belongs to {OtherName}. Save this job or use Send to {OtherName} to continue there."); }
}
/// <summary>The edition a launcher starts: RenraVikPOC the default one, RenraVikOffice Office.</summary>
public enum DesktopProduct { PrintImposer, Office }
