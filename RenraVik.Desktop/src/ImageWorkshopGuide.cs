/*
 * Builds the image workshop help text: a fixed list of English paragraphs is translated one at a
 * time through DesktopLanguage.Translate and then joined with blank lines. The paragraphs only
 * describe workflows, bounds and licensing. Nothing in this code enforces the figures they quote,
 * so editing a number in the text changes no behaviour.
 */
using SharedDesktop;

namespace RenraVik.App;

/// <summary>
/// The class holds no state, and Text builds a new string on every call instead of caching one, so
/// each call runs every paragraph through the translator again.
/// </summary>
internal static class ImageWorkshopGuide {
  /// <summary>
  /// Each paragraph is translated before joining, so Translate never sees the "\n\n" separators.
  /// The ten entries below give nine blank-line breaks, and their order is the order the reader
  /// sees.
  /// </summary>
  internal static string Text() => string.Join("\n\n", new[] {
    "DG007 / DG024 — Images and contact sheets",
    "For photographers, archivists and administrators who need reusable image-to-PDF order, printable contact sheets or supported embedded image resources from an existing PDF.",
    "Scenario1: choose24 mixed photos, use Contact with3 columns and4 rows, prepare two captioned A4 pages, review both pages and save a new PDF. Edit a caption or move an image, then prepare again.",
    "Scenario2: choose18 archive details, switch to Pages and set150dpi. Each original pixel grid becomes one PDF page at that physical resolution. Save the embedded image project, export Name/Caption/SHA256 to CSV or Excel, reorder those rows and import them to remap the PDF.",
    "Embedded extraction reads unique reachable image XObjects, including nested forms. It supports8-bit DeviceRGB/DeviceGray raw or Flate pixels (including PNG prediction), and ordinary JPEG. JPEG bytes are retained; decoded raw/Flate pixels become lossless PNG. Masks, indexed/ICC/CMYK, JBIG2/JPX/CCITT and custom Decode are reported unsupported. Inline images are outside this POC. Resource presence does not prove visible use; shared resources are listed once with first-page association. This is not page screenshot export or redaction.",
    "Use Add images for PNG/JPEG. The image pixel grid is retained; Pages DPI controls physical size without resampling. Contact uses proportional fit and leaves space for captions: no cropping or stretching. Source EXIF orientation/colour interpretation follows the PDF image backend; prepare corrected source copies where required. No colour-managed archival fidelity is claimed.",
    "Bounds:1–200 images,32MiB per encoded image,128MiB total encoded,40million pixels per image and160million total. Pages36–1200dpi must yield20–2000mm pages. Contact paper50–1000mm,1–8 columns and1–10 rows. Captions at most240 characters must fit two lines or preparation is rejected. Images/project JSON may use substantial memory; files are not unlimited.",
    "The native .imagework.json file embeds image bytes, captions, order and layout, so it can reopen from a fresh folder. Replacement saves keep a .bak copy. CSV and Excel are caption/order interchange, not image containers: load the matching project first. Excel worksheet Data is literal values; formulas/macros/styles are not imported. Word/PowerPoint/Access are not claimed outputs for this workflow.",
    "Every edit invalidates PDF preview. Save reviewed PDF writes exact retained bytes to a new filename. Saving extracted images uses a new folder with hashes and an unsupported-resource report. Cancelled/failed extraction before publication retains a marked.partial folder; never use it as completed output. Originals remain unchanged. Undo holds up to30 project snapshots. Settings autosave is optional; Reset preserves projects and registration.",
    "The host supplies7 initial days and a fresh30-day trial on explicit full registration. Opening examples does not start a trial. Saving finished outputs is licensed. The Language menu, reviewed speech controls, hover/context Help, progress and cancellation remain. Detailed technical guidance/errors may use English fallback pending native-language qualification. Real email, microphone, physical DPI and installed-Office review remain separate."
  }.Select(DesktopLanguage.Translate));
}
