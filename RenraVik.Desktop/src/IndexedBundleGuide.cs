/*
 * Builds the help text for the PDF bundles and attachments window. The English guide is one
 * string whose paragraphs are separated by blank lines; each paragraph goes through
 * SharedDesktop.DesktopLanguage.Translate on its own and the results are joined again.
 */
namespace RenraVik.App;

/// <summary>The guide IndexedBundleWindow shows as its help (DG004 / DG006).</summary>
internal static class IndexedBundleGuide
{
    internal static string Text() => string.Join("\n\n",
"DG004 / DG006 — PDF bundles and attachments\n\nFor administrators, clerks and print operators who need one ordered, indexed PDF from several PDF snapshots, with the exact originals kept beside it.\n\nScenario1: choose Meeting papers and Load example. Two sources of12 and19 pages become a32-page bundle: an index page with links, one bookmark per source and footer references BOARD-000001 onwards. Prepare, review the preview, then Save bundle… to a new folder.\n\nScenario2: choose Attachment review. Each of three attachments gets its own cover page, giving39 pages. Reverse order or edit a title: every edit clears the review until you Prepare again.\n\nScenario3: choose Archive bundle. References start at ARC-000101. Open project… reopens the saved editable.renravikbundle with the same sources, order and settings.\n\nAdd PDFs… accepts PDF only, up to32MiB each; one to eight sources with unique IDs and titles of1–100 characters. Convert other formats in their own application and review the PDF first.\n\nThe combined PDF rebuilds navigation and numbering. Source annotations, forms, labels and signatures are not carried over, and footer references may overlap artwork. Original snapshots are retained unchanged.\n\nSave bundle… writes a new folder with bundle.pdf, the original attachments, the manifest as JSON, CSV and Excel, attachments.zip and the editable project; existing folders are protected and nothing is sent. Saving the package is licensed.\n\nClosing with unsaved changes keeps the window open the first time; close again to discard them."
        .Split("\n\n", StringSplitOptions.None)
        .Select(SharedDesktop.DesktopLanguage.Translate));
}
