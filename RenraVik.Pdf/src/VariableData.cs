/*
 * Variable-data merge inputs. Capture packs a plan, the whole UTF-8 CSV and the pictures the
 * selected records name into one .renravikmerge ZIP: manifest.json (MergeManifest with the CSV
 * and picture hashes and the bundled font's hash), data.csv and assets/<SHA-256>. Open refuses a
 * bundle whose entries, hashes or font do not match its manifest, so a prepared merge always
 * renders from exactly what was reviewed. Expand fills {Column} and the tokens {record},
 * {outputpage}, {sectionpage} and {sectionpages}; Records picks rows by the plan's 1-based
 * selection, its filter and its unique column, keeping the first row of each unique value.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DesktopInterchange;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static class VariableData
{
    /// <summary>
    /// Size caps in bytes: 64 MiB for a bundle, 4 MiB for a CSV, 16 MiB for a picture.
    /// </summary>
    const long BundleLimit = 64L * 1024 * 1024, CsvLimit = 4 * 1024 * 1024, ImageLimit = 16 * 1024 * 1024;
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Envelope for a saved layout file; ReadPlan accepts only Version 1.
    /// </summary>
    sealed record Layout(int Version, MergePlan Plan);

    /// <summary>
    /// SHA-256 as uppercase hex. The same string names picture entries and fills every hash in the
    /// manifest, so all checks are exact string comparisons.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// The length is checked before the buffer is allocated, so an oversized file is refused
    /// without being read. The message gives the cap in KiB.
    /// </summary>
    public static byte[] ReadBounded(string path, long limit)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > limit) throw new LayoutException($"{Path.GetFileName(path)} exceeds {limit / 1024:N0} KiB.");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>Strict UTF-8 (a byte-order mark is allowed), unique headers, equal-width rows.</summary>
    public static MergeCsv ParseCsv(byte[] bytes)
    {
        if (bytes.Length > CsvLimit) throw new LayoutException("Merge CSV files are limited to 4 MiB.");
        string text;
        // The throwing decoder turns any invalid byte sequence into an error instead of
        // replacement characters.
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { throw new LayoutException("Save the merge data as UTF-8 CSV."); }
        // A byte-order mark decodes to U+FEFF at the start of the text and is trimmed before
        // parsing. Validate then requires every row to match the header width.
        var table = Tabular.ParseCsv(new StringReader(text.TrimStart('\uFEFF')));
        Tabular.Validate(table);
        return new MergeCsv(table.Headers, [.. table.Rows]);
    }

    public static int Column(MergeCsv csv, string name)
    {
        // An exact match is tried first, then a case-insensitive one. Validated headers are unique
        // ignoring case, so the fallback can match at most one column.
        int index = Array.IndexOf(csv.Headers, name);
        if (index < 0) index = Array.FindIndex(csv.Headers, h => h.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : throw new LayoutException($"The CSV has no column '{name}'.");
    }

    /// <summary>
    /// An element with an empty WhenColumn is always included. Otherwise the record's cell must
    /// equal WhenEquals exactly, case included.
    /// </summary>
    public static bool Include(MergeElement element, MergeCsv csv, int record) =>
        element.WhenColumn.Length == 0 || csv.Rows[record][Column(csv, element.WhenColumn)] == element.WhenEquals;

    /// <summary>{record} is the 1-based CSV row; the page tokens are 1-based too.</summary>
    public static string Expand(string template, MergeCsv csv, int record, int page, int sectionPage, int sectionPages) =>
        Regex.Replace(template, @"\{([^{}]+)\}", m => m.Groups[1].Value.ToLowerInvariant() switch
        {
            "record" => (record + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            "outputpage" => page.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "sectionpage" => sectionPage.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "sectionpages" => sectionPages.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => csv.Rows[record][Column(csv, m.Groups[1].Value)]
        });

    /// <summary>
    /// The steps run in order: selection, duplicates dropped, filter, then uniqueness. The
    /// uniqueness Where adds to seen as it runs, so the query must be enumerated only once, which
    /// ToArray does. Example: all three rows selected, with City values A, B, A, and unique column
    /// City → records 0 and 1.
    /// </summary>
    public static int[] Records(MergePlan plan, MergeCsv csv)
    {
        if (csv.Rows.Length == 0) throw new LayoutException("The CSV has no records.");
        var selected = PageRange.Parse(plan.Records, csv.Rows.Length).Distinct()
            .Where(r => plan.FilterColumn.Length == 0 || csv.Rows[r][Column(csv, plan.FilterColumn)] == plan.FilterEquals);
        if (plan.UniqueColumn.Length > 0) { var seen = new HashSet<string>(StringComparer.Ordinal); int column = Column(csv, plan.UniqueColumn); selected = selected.Where(r => seen.Add(csv.Rows[r][column])); }
        var records = selected.ToArray();
        // An empty result is an error, so callers never get an empty record list.
        return records.Length > 0 ? records : throw new LayoutException("No CSV record matches the record selection and filter.");
    }

    /// <summary>
    /// Every string field is also checked for null, since a deserialized plan can carry nulls.
    /// Element ids must be unique ignoring case.
    /// </summary>
    public static void ValidatePlan(MergePlan plan)
    {
        if (plan is null || string.IsNullOrWhiteSpace(plan.Name) || plan.Name.Length > 200 || plan.Elements is null || plan.Elements.Length is < 1 or > 200
            || string.IsNullOrWhiteSpace(plan.TemplatePages) || string.IsNullOrWhiteSpace(plan.Records)
            || plan.PagesColumn is null || plan.FilterColumn is null || plan.FilterEquals is null || plan.UniqueColumn is null)
            throw new LayoutException("A merge layout needs a name, template pages, a record selection and 1–200 elements.");
        // For each element: all numbers finite, X and Y at least 0, width and height in (0, 2000],
        // font size 4–200, value up to 1000 characters, and colour like "#1A2B3C".
        foreach (var e in plan.Elements)
            if (e is null || string.IsNullOrWhiteSpace(e.Id) || !Enum.IsDefined(e.Kind) || string.IsNullOrWhiteSpace(e.Value) || e.Value.Length > 1000
                || !new[] { e.X, e.Y, e.Width, e.Height, e.FontSize }.All(double.IsFinite) || e.X < 0 || e.Y < 0 || e.Width is <= 0 or > 2000 || e.Height is <= 0 or > 2000
                || e.FontSize is < 4 or > 200 || string.IsNullOrWhiteSpace(e.Pages) || e.Colour is null || !Regex.IsMatch(e.Colour, "^#[0-9A-Fa-f]{6}$")
                || e.WhenColumn is null || e.WhenEquals is null)
                throw new LayoutException($"Element '{e?.Id}' needs a kind, a value, a box within 2,000 mm, a 4–200 pt size, pages and a #RRGGBB colour.");
        if (plan.Elements.Select(e => e.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != plan.Elements.Length)
            throw new LayoutException("Merge element names must be unique.");
    }

    /// <summary>
    /// The plan is validated before serializing, so only a valid plan is written, wrapped as
    /// Version 1.
    /// </summary>
    public static byte[] SerializePlan(MergePlan plan) { ValidatePlan(plan); return JsonSerializer.SerializeToUtf8Bytes(new Layout(1, plan), Json); }

    public static MergePlan ReadPlan(byte[] bytes)
    {
        Layout? layout;
        // Malformed JSON becomes a LayoutException. A missing plan or another version is refused
        // next, and the plan is then validated as on write.
        try { layout = JsonSerializer.Deserialize<Layout>(bytes, Json); }
        catch (JsonException) { throw new LayoutException("The merge layout file is unreadable."); }
        if (layout?.Version != 1 || layout.Plan is null) throw new LayoutException("Unsupported merge layout version.");
        ValidatePlan(layout.Plan);
        return layout.Plan;
    }

    /// <summary>A picture named relative to the chosen folder, never outside it.</summary>
    public static byte[] ReadLocalImage(string folder, string name)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // Backslashes become slashes and GetFullPath collapses "..", so "sub\a.png" stays inside
        // the folder while "../a.png" lands outside and is refused. The appended separator keeps a
        // sibling folder such as "pics2" from passing as inside "pics".
        var path = Path.GetFullPath(Path.Combine(root, name.Replace('\\', '/')));
        if (Path.IsPathRooted(name) || !path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new LayoutException($"Picture '{name}' must be inside the chosen picture folder.");
        // The extension test ignores case, so ".PNG" passes.
        if (Path.GetExtension(path).ToLowerInvariant() is not (".png" or ".jpg" or ".jpeg")) throw new LayoutException($"Picture '{name}' must be PNG or JPEG.");
        return ReadBounded(path, ImageLimit);
    }

    /// <summary>
    /// The font is read from the Fonts folder beside the application, and its hash ties each bundle
    /// to this exact file.
    /// </summary>
    static byte[] Font() => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Fonts", "NotoSans-Regular.ttf"));

    /// <summary>
    /// Picture names come from expanding each image element's value for every selected record it
    /// applies to. Each distinct name is read once through readImage.
    /// </summary>
    public static byte[] Capture(MergePlan plan, byte[] csvBytes, Func<string, byte[]> readImage)
    {
        ValidatePlan(plan);
        var csv = ParseCsv(csvBytes);
        var images = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var record in Records(plan, csv))
            foreach (var element in plan.Elements.Where(e => e.Kind == MergeElementKind.Image && Include(e, csv, record)))
            {
                // Page tokens are set to 0 because no output page exists at capture time.
                // Backslashes become slashes so both spellings map to one key.
                var key = Expand(element.Value, csv, record, 0, 0, 0).Replace('\\', '/');
                if (key.Length > 0 && !images.ContainsKey(key)) images[key] = readImage(key);
            }
        return Pack(plan, csvBytes, images);
    }

    /// <summary>
    /// Open verifies the bundle first, so the new plan is packed with the CSV bytes and pictures
    /// already checked. The CSV entry is read with its manifest size as the cap.
    /// </summary>
    public static byte[] Replan(byte[] bundle, MergePlan plan)
    {
        ValidatePlan(plan);
        var (_, _, manifest, images) = Open(bundle);
        using var zip = new ZipArchive(new MemoryStream(bundle), ZipArchiveMode.Read);
        return Pack(plan, Entry(zip.GetEntry("data.csv")!, manifest.CsvBytes), images);
    }

    static byte[] Pack(MergePlan plan, byte[] csvBytes, Dictionary<string, byte[]> images)
    {
        // Assets are sorted by name (ordinal), so the manifest lists them in a fixed order. Each
        // entry is named after its content hash.
        var assets = images.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => new MergeAsset(x.Key, "assets/" + Hash(x.Value), x.Value.Length, Hash(x.Value))).ToArray();
        var manifest = new MergeManifest(1, plan, csvBytes.Length, Hash(csvBytes), assets, Hash(Font()));
        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            void Add(string name, byte[] bytes) { using var s = zip.CreateEntry(name, CompressionLevel.Optimal).Open(); s.Write(bytes); }
            Add("manifest.json", JsonSerializer.SerializeToUtf8Bytes(manifest, Json));
            Add("data.csv", csvBytes);
            // Two names with identical bytes share one hash entry, so that entry is written only
            // once.
            foreach (var asset in assets.DistinctBy(a => a.Entry)) Add(asset.Entry, images[asset.Name]);
        }
        // The cap applies to the finished, compressed zip.
        if (output.Length > BundleLimit) throw new LayoutException("The captured merge exceeds 64 MiB. Use fewer or smaller pictures.");
        return output.ToArray();
    }

    /// <summary>
    /// entry.Length is the declared uncompressed size; it is checked against the cap before the
    /// buffer is allocated. ReadExactly throws if the stream yields fewer bytes.
    /// </summary>
    static byte[] Entry(ZipArchiveEntry entry, long limit)
    {
        if (entry.Length > limit) throw new LayoutException("A captured merge entry exceeds its recorded size.");
        using var stream = entry.Open();
        var bytes = new byte[entry.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Checks run in this order: bundle size, a manifest within 1 MiB at version 1, a valid plan,
    /// CSV size and hash, font hash, then each picture. Last comes a check that no entry exists
    /// beyond the manifest, data.csv and the listed pictures. A corrupt zip raises
    /// InvalidDataException, reported as an invalid bundle.
    /// </summary>
    public static (MergePlan Plan, MergeCsv Csv, MergeManifest Manifest, Dictionary<string, byte[]> Images) Open(byte[] bundle)
    {
        if (bundle.Length > BundleLimit) throw new LayoutException("A captured merge is limited to 64 MiB.");
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bundle), ZipArchiveMode.Read);
            var manifest = JsonSerializer.Deserialize<MergeManifest>(Entry(zip.GetEntry("manifest.json") ?? throw new LayoutException("The captured merge has no manifest."), 1024 * 1024), Json);
            if (manifest is null || manifest.Version != 1 || manifest.Assets is null) throw new LayoutException("Unsupported captured merge version.");
            ValidatePlan(manifest.Plan);
            var csvBytes = Entry(zip.GetEntry("data.csv") ?? throw new LayoutException("The captured merge has no CSV."), CsvLimit);
            if (csvBytes.Length != manifest.CsvBytes || Hash(csvBytes) != manifest.CsvSha256) throw new LayoutException("The captured CSV does not match its manifest.");
            if (manifest.FontSha256 != Hash(Font())) throw new LayoutException("This merge was captured with a different bundled font. Capture it again.");
            var images = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var asset in manifest.Assets)
            {
                var bytes = Entry(zip.GetEntry(asset.Entry) ?? throw new LayoutException($"Captured picture '{asset.Name}' is missing."), ImageLimit);
                // Each picture must match its recorded size and hash, and its entry name must be
                // "assets/" plus that hash. TryAdd refuses a picture name listed twice.
                if (bytes.Length != asset.Bytes || Hash(bytes) != asset.Sha256 || asset.Entry != "assets/" + asset.Sha256 || !images.TryAdd(asset.Name, bytes))
                    throw new LayoutException($"Captured picture '{asset.Name}' does not match its manifest.");
            }
            var expected = manifest.Assets.Select(a => a.Entry).Append("manifest.json").Append("data.csv").ToHashSet(StringComparer.Ordinal);
            if (zip.Entries.Any(e => !expected.Contains(e.FullName))) throw new LayoutException("The captured merge holds unrecognised entries.");
            return (manifest.Plan, ParseCsv(csvBytes), manifest, images);
        }
        catch (InvalidDataException) { throw new LayoutException("The captured merge is not a valid .renravikmerge file."); }
    }

    /// <summary>
    /// Plan and Data each open and verify the whole bundle again.
    /// </summary>
    public static MergePlan Plan(byte[] bundle) => Open(bundle).Plan;

    public static MergeCsv Data(byte[] bundle) => Open(bundle).Csv;

    /// <summary>
    /// Passes the source job and the bundle to DocumentTools.MergeVariableData.
    /// </summary>
    public static MergePreparation Prepare(PdfJob source, byte[] bundle) => DocumentTools.MergeVariableData(source, bundle);
}
