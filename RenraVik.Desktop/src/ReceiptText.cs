/*
 * Supplies receipt-catalogue text from two sources. Short strings come from a tab-separated
 * embedded table with one column per desktop language, and otherwise from the shared desktop
 * translator. The guide is a language-keyed JSON object that is reread on every access. Tooltips
 * are fixed English strings chosen by exact key.
 */
using System.Reflection;
using System.Text.Json;

namespace RenraVik.App;
internal static class ReceiptText {
    /// <summary>
    /// Built once, on first use of the class. Each value is the whole split line, so index 0 holds
    /// the key itself.
    /// </summary>
    static readonly Dictionary<string,string[]> entries=Load();
    /// <summary>
    /// Lines without exactly six tab-separated fields are skipped, and a repeated key keeps its
    /// last line. A missing resource leaves the table empty, which sends every lookup to the shared
    /// translator.
    /// </summary>
    static Dictionary<string,string[]> Load(){ var d=new Dictionary<string,string[]>(); using var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("RenraVik.ReceiptLanguages"); if(s is null) return d; using var r=new StreamReader(s); string? line; while((line=r.ReadLine())!=null){var p=line.Split('\t'); if(p.Length==6)d[p[0]]=p;} return d; }
    /// <summary>
    /// The current language's position in DesktopLanguage.Codes is used directly as the array
    /// index, so position 2 returns the third field. A language absent from Codes gives -1, which
    /// is clamped to 0 and returns the key text unchanged.
    /// </summary>
    internal static string T(string key)=>entries.TryGetValue(key,out var v)?v[Math.Max(0,Array.IndexOf(SharedDesktop.DesktopLanguage.Codes,SharedDesktop.DesktopLanguage.Language))]:SharedDesktop.DesktopLanguage.Translate(key);
    /// <summary>
    /// Throws IOException when the resource is missing. Falls back to the "en" entry when the
    /// current language has none, and the dictionary indexer throws if "en" is missing too. Nothing
    /// is cached, so each read reopens and parses the resource.
    /// </summary>
    internal static string Guide { get { using var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("RenraVik.ReceiptGuide")??throw new IOException("Receipt guide missing."); var d=JsonSerializer.Deserialize<Dictionary<string,string>>(s)!; return d.TryGetValue(SharedDesktop.DesktopLanguage.Language,out var v)?v:d["en"]; } }
    /// <summary>
    /// Tips are not routed through T, so they stay English in every language. An unlisted key is
    /// returned as its own tip, and the CSV and Excel export buttons share one text.
    /// </summary>
    internal static string Tip(string key)=>key switch{
     "Enlarge original"=>"Open a separate scrollable original-image preview with zoom. This snapshot does not change the selected receipt.",
     "Review state"=>"Needs review until you explicitly check and apply valid fields against the original.",
     "Supplier"=>"Supplier name as shown on the original. OCR suggestion always needs your review.",
     "Date"=>"Use YYYY-MM-DD. Ambiguous day/month dates are never silently interpreted.",
     "Amount"=>"Nonnegative amount with decimal point, up to four decimals and one trillion. Refund and credit-note workflows are not implemented.",
     "Currency"=>"Three uppercase currency letters from the source. Separate currencies are never converted or combined.",
     "Reference"=>"Literal receipt or invoice reference; leading zeros are preserved.",
     "Category"=>"Optional local category for search and export; not a tax classification.",
     "Notes"=>"Your editable review notes. Keep private information out of feedback unless deliberately included.",
     "Add current PDF"=>"Recognize the current host PDF into this separate catalogue. The host document stays unchanged.",
     "Add PDF or image…"=>"Recognize a local PDF, PNG or JPEG up to16MiB; retain its original bytes and hash.",
     "Apply reviewed fields"=>"Validate and retain this row as one Undo step. Mark reviewed only after checking the original.",
     "Remove selected receipt"=>"Remove only the selected catalogue row; its original source remains retained. Undo restores it.",
     "Export reviewed CSV…" or "Export reviewed Excel…"=>"Export all20 fields for every receipt. All rows must be explicitly reviewed; original images remain in the editable catalogue.",
     "Import review CSV / Excel…"=>"Import all rows from this exact catalogue. Only editable fields and Reviewed may change; provenance and raw OCR are protected.",
     "Export reviewed report…"=>"Write a local HTML report of reviewed records and separate currency totals. No payment, tax or authenticity certification.",
     "Save catalogue…"=>"Save retained originals, raw OCR, proposals and editable reviews atomically in a .receipts file.",
     "Open catalogue…"=>"Reopen a saved .receipts catalogue after reviewing unsaved work; images and originals remain embedded.",
     "New catalogue"=>"Start an empty local catalogue after Save/Discard/Cancel review. No trial or network action starts.",
     "Undo"=>"Restore the previous catalogue state, retaining source and reviewed-field relationships.",
     "Redo"=>"Reapply the last catalogue state reversed by Undo.",
     "Cancel operation"=>"Request cancellation; no partial recognition/import replaces the current catalogue.",
     "Desktop settings…"=>"Manage language, hover, autosave, named workspace and scoped preference reset for this module.",
     "Host settings…"=>"Open existing RenraVik settings without changing receipt records.",
     "Help / F1"=>"Open searchable, resizable, non-modal instructions with audience, scenarios and format limits.",
     "If it only did…"=>"Save reviewed local feedback; an explicit email-client handoff does not confirm delivery.",
     _=>key};
}
