/*
 * Validates output settings against fixed choice lists and numeric limits, then rewrites a PDF's
 * information dictionary, catalog entries, viewer preferences, opening action and XMP metadata,
 * optionally adding AES encryption with permissions. Apply opens the input bytes in modify mode
 * and returns what PdfSaveCompatibility.Save produces from the document and the generated
 * metadata. ReadProperties reads back the four descriptive fields, and ValidateSecurity runs
 * standalone and again inside Apply.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using RenraVik.Core;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RenraVik.Pdf;

public static class DocumentDelivery
{
    /// <summary>
    /// The only values Apply accepts for page layout, navigation panel and zoom; each is written as
    /// a PDF name with a leading slash, so "Fit" becomes /Fit.
    /// </summary>
    public static readonly string[] Layouts = ["SinglePage", "OneColumn", "TwoColumnLeft", "TwoColumnRight", "TwoPageLeft", "TwoPageRight"];
    public static readonly string[] Modes = ["UseNone", "UseOutlines", "UseThumbs", "FullScreen", "UseOC", "UseAttachments"];
    public static readonly string[] Zooms = ["Fit", "FitH", "FitV", "FitB", "FitBH", "FitBV", "XYZ"];

    private static void Choice(string value, string[] choices, string label)
    {
        if (!choices.Contains(value)) throw new LayoutException($"Invalid {label} selection.");
    }

    /// <summary>
    /// Opens in import mode and copies only title, author, subject and keywords from the
    /// information dictionary; the other properties keep their defaults.
    /// </summary>
    public static OutputProperties ReadProperties(byte[] bytes)
    {
        using MemoryStream stream = new(bytes);
        using PdfDocument document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
        return new OutputProperties
        {
            Title = document.Info.Title,
            Author = document.Info.Author,
            Subject = document.Info.Subject,
            Keywords = document.Info.Keywords
        };
    }

    public static void ValidateSecurity(OutputSecurity s)
    {
        // Null password fields are rejected even when protection is off, while an empty opening
        // password passes every check below.
        if (s is null || s.UserPassword is null || s.OwnerPassword is null)
            throw new LayoutException("Output security is incomplete; provide both password fields, even when the opening password is blank.");
        if (!s.Enabled) return;
        // The owner password must be non-blank, at least 12 characters and different from the
        // opening password, so an identical pair fails.
        if (string.IsNullOrWhiteSpace(s.OwnerPassword) || s.OwnerPassword.Length < 12 || s.OwnerPassword == s.UserPassword)
            throw new LayoutException("Use a separate owner password of at least 12 characters. Generate one in Security if needed.");
        // The cap counts UTF-8 bytes, not characters: 50 characters of a three-byte script are 150
        // bytes and fail.
        if (Encoding.UTF8.GetByteCount(s.OwnerPassword) > 127 || Encoding.UTF8.GetByteCount(s.UserPassword) > 127)
            throw new LayoutException("PDF passwords must be at most 127 UTF-8 bytes.");
        // AES-128 limits each password to 32 characters between space and tilde, so an owner
        // password containing "é" passes only with AES-256.
        if (!s.Aes256 && (s.OwnerPassword.Length > 32 || s.UserPassword.Length > 32 ||
            s.OwnerPassword.Concat(s.UserPassword).Any(c => c is < ' ' or > '~')))
            throw new LayoutException(
                "AES-128 passwords must use 12–32 printable ASCII characters for the owner, and up to 32 for opening. Choose AES-256 for longer or Unicode passwords.");
    }

    public static byte[] Apply(byte[] bytes, OutputProperties options, OutputSecurity? security = null)
    {
        using MemoryStream source = new(bytes);
        using PdfDocument doc = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        OutputProperties o = options;
        // Every check except the custom-property names runs before the document is changed; a
        // throw from any of them returns nothing.
        Choice(o.PageLayout, Layouts, "page layout"); Choice(o.PageMode, Modes, "navigation panel"); Choice(o.Zoom, Zooms, "zoom");
        Choice(o.NonFullScreen, ["UseNone", "UseOutlines", "UseThumbs", "UseOC"], "exit-full-screen panel");
        Choice(o.Direction, ["L2R", "R2L"], "reading direction"); Choice(o.PrintScaling, ["None", "AppDefault"], "print scaling");
        Choice(o.Duplex, ["Simplex", "DuplexFlipShortEdge", "DuplexFlipLongEdge"], "duplex"); Choice(o.Trapped, ["True", "False", "Unknown"], "trapping status");
        // StartPage is one-based, so a 5-page document accepts 1–5 and 1 opens the first page.
        if (o.StartPage is < 1 || o.StartPage > doc.PageCount)
            throw new LayoutException($"Initial page must be 1–{doc.PageCount} for this export.");
        // PdfVersion uses the integer form, 17 for 1.7 and 20 for 2.0; NaN or infinite zoom fails
        // IsFinite.
        if (!double.IsFinite(o.ZoomPercent) || o.ZoomPercent is < 8 or > 6400 ||
            o.Copies is < 1 or > 999 || o.PdfVersion is not (17 or 20))
            throw new LayoutException("Zoom must be 8–6,400%, copies 1–999 and PDF version 1.7 or 2.0.");
        // A blank value removes /Lang; otherwise the value needs a 2–8 letter primary tag and
        // optional hyphenated subtags of 1–8 letters or digits, so "en-GB" passes and "en_GB"
        // fails.
        if (o.Language.Length > 0 && !Regex.IsMatch(o.Language, "^[A-Za-z]{2,8}(-[A-Za-z0-9]{1,8})*$"))
            throw new LayoutException("Use a language tag such as en-GB, or leave it blank.");
        if (new[] { o.Title, o.Author, o.Subject, o.Keywords }.Any(s => s.Length > 4000) || o.Custom.Count > 100)
            throw new LayoutException("Description fields allow 4,000 characters each and at most 100 custom properties.");
        // Max never lowers the version: a 2.0 source asked for 1.7 stays 2.0.
        doc.Version = Math.Max(doc.Version, o.PdfVersion);
        doc.Info.Title = o.Title; doc.Info.Author = o.Author; doc.Info.Subject = o.Subject; doc.Info.Keywords = o.Keywords; doc.Info.Creator = "RenraVik 0.8";
        doc.Info.Elements.SetName("/Trapped", "/" + o.Trapped);
        foreach (var (name, value) in o.Custom)
        {
            // Reserved names are matched ignoring case, so "title" is refused; the pattern allows
            // at most 80 characters, the first a letter.
            if (!Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_.-]{0,79}$") || new[] { "Title", "Author", "Subject", "Keywords", "Creator", "Producer", "CreationDate", "ModDate", "Trapped" }.Contains(name, StringComparer.OrdinalIgnoreCase) || value.Length > 4000)
                throw new LayoutException("Custom names must be unique non-reserved names, 1–80 letters/digits/._-, starting with a letter. Values allow 4,000 characters.");
            doc.Info.Elements.SetString("/" + name, value);
        }
        PdfCatalog c = doc.Internals.Catalog;
        c.Elements.SetName("/PageLayout", "/" + o.PageLayout);
        c.Elements.SetName("/PageMode", "/" + o.PageMode);
        if (o.Language.Length > 0) c.Elements.SetString("/Lang", o.Language); else c.Elements.Remove("/Lang");
        // A fresh dictionary replaces any existing viewer preferences, so source entries not set
        // here are dropped.
        var vp = new PdfDictionary(doc);
        c.Elements["/ViewerPreferences"] = vp;
        foreach (var (key, value) in new[]
        {
            ("HideToolbar", o.HideToolbar), ("HideMenubar", o.HideMenubar), ("HideWindowUI", o.HideWindowUI),
            ("FitWindow", o.FitWindow), ("CenterWindow", o.CenterWindow), ("DisplayDocTitle", o.DisplayTitle),
            ("PickTrayByPDFSize", o.PickTrayByPdfSize)
        }) vp.Elements.SetBoolean("/" + key, value);
        vp.Elements.SetName("/NonFullScreenPageMode", "/" + o.NonFullScreen);
        vp.Elements.SetName("/Direction", "/" + o.Direction);
        vp.Elements.SetName("/PrintScaling", "/" + o.PrintScaling);
        vp.Elements.SetName("/Duplex", "/" + o.Duplex);
        vp.Elements.SetInteger("/NumCopies", o.Copies);
        if (!string.IsNullOrWhiteSpace(o.PrintRange))
        {
            // Page numbers from PageRange.Parse are deduplicated and sorted, and each becomes a
            // one-page pair: pages 3, 1, 3 give [1 1 3 3].
            int[] pages = [.. PageRange.Parse(o.PrintRange, doc.PageCount, false).Distinct().Order()];
            var ranges = new PdfArray(doc);
            foreach (int p in pages) { ranges.Elements.Add(new PdfInteger(p)); ranges.Elements.Add(new PdfInteger(p)); }
            vp.Elements["/PrintPageRange"] = ranges;
        }
        // The opening destination is [page /Zoom ...]: XYZ adds null left and top plus a scale
        // factor, so 150% becomes 1.5; the horizontal and vertical fits take one null, Fit and
        // FitB none.
        var open = new PdfArray(doc);
        open.Elements.Add(doc.Pages[o.StartPage - 1].Reference);
        open.Elements.Add(new PdfName("/" + o.Zoom));
        if (o.Zoom == "XYZ")
        {
            open.Elements.Add(PdfNull.Value); open.Elements.Add(PdfNull.Value);
            open.Elements.Add(new PdfReal(o.ZoomPercent / 100));
        }
        else if (o.Zoom is "FitH" or "FitV" or "FitBH" or "FitBV")
            open.Elements.Add(PdfNull.Value);
        c.Elements["/OpenAction"] = open;
        // The XMP packet repeats title, author, subject and keywords, adds a UTC round-trip
        // modification time, and stores each custom property as an element in its own namespace.
        XNamespace rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#", dc = "http://purl.org/dc/elements/1.1/", xmp = "http://ns.adobe.com/xap/1.0/", pdf = "http://ns.adobe.com/pdf/1.3/", ps = "https://renravik.local/ns/properties/1.0/";
        var description = new XElement(rdf + "Description", new XAttribute(rdf + "about", ""),
            new XElement(dc + "title", new XElement(rdf + "Alt", new XElement(rdf + "li", new XAttribute(XNamespace.Xml + "lang", "x-default"), o.Title))),
            new XElement(dc + "creator", new XElement(rdf + "Seq", new XElement(rdf + "li", o.Author))),
            new XElement(dc + "description", new XElement(rdf + "Alt", new XElement(rdf + "li", new XAttribute(XNamespace.Xml + "lang", "x-default"), o.Subject))),
            new XElement(pdf + "Keywords", o.Keywords), new XElement(xmp + "CreatorTool", "RenraVik 0.8"),
            new XElement(xmp + "ModifyDate", DateTime.UtcNow.ToString("o")));
        foreach (var item in o.Custom) description.Add(new XElement(ps + item.Key, item.Value));
        var metadata = Encoding.UTF8.GetBytes(new XElement(XName.Get("xmpmeta", "adobe:ns:meta/"), new XElement(rdf + "RDF", description)).ToString());
        if (security is not null && security.Enabled)
        {
            ValidateSecurity(security);
            // AES-256 forces version 2.0 whatever was requested; otherwise AES-128 is used and the
            // version set above stays.
            if (security.Aes256) { doc.Version = 20; doc.SecurityHandler.SetEncryptionToV5(true); }
            else doc.SecurityHandler.SetEncryptionToV4UsingAES(true);
            PdfSecuritySettings policy = doc.SecuritySettings;
            policy.UserPassword = security.UserPassword; policy.OwnerPassword = security.OwnerPassword;
            // Full-quality printing is granted only together with ordinary printing.
            policy.PermitPrint = security.Print; policy.PermitFullQualityPrint = security.Print && security.FullQualityPrint;
            policy.PermitModifyDocument = security.Modify; policy.PermitExtractContent = security.Copy; policy.PermitAnnotations = security.Annotate;
            policy.PermitFormsFill = security.FillForms; policy.PermitAssembleDocument = security.Assemble;
        }
        return PdfSaveCompatibility.Save(doc, metadata);
    }
}
