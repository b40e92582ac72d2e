/*
 * Loads and saves the user's settings as indented UTF-8 JSON. Read returns defaults when no file
 * exists, and rejects an oversized, unparsable or out-of-range file with one shared message. Write
 * replaces the file through a temporary copy.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace RenraVik.App;

internal sealed record SizeSplitPreferences(
    string Language = "en",
    string Limit = "10",
    double Width = 980,
    double Height = 720,
    double HelpSize = 18,
    bool AutoSave = false)
{
    internal static SizeSplitPreferences Read(string path, bool autoSave)
    {
        // A missing file gives all defaults except the caller's autosave flag.
        if (!File.Exists(path)) return new(AutoSave: autoSave);
        // Files over 16384 bytes are refused before any text is read.
        if (new FileInfo(path).Length > 16384)
            throw new InvalidDataException("The settings file is invalid. Reset settings to restore defaults; the existing file is retained.");
        SizeSplitPreferences? value;
        try { value = JsonSerializer.Deserialize<SizeSplitPreferences>(File.ReadAllText(path, Encoding.UTF8)); }
        catch (JsonException) { value = null; }
        if (value is null)
            throw new InvalidDataException("The settings file is invalid. Reset settings to restore defaults; the existing file is retained.");
        // Limit is stored as text and parsed with the invariant culture. It must lie between 0.001
        // and 256 inclusive, so "300" fails. HelpSize must be exactly 16, 18, 22 or 28.
        if (!SizeSplitText.Codes.Contains(value.Language) || !double.IsFinite(value.Width) || value.Width < 650 || value.Width > 4000 ||
            !double.IsFinite(value.Height) || value.Height < 480 || value.Height > 2400 || value.HelpSize is not (16 or 18 or 22 or 28) ||
            !decimal.TryParse(value.Limit, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var limit) || limit < .001m || limit > 256)
            throw new InvalidDataException("The settings file is invalid. Reset settings to restore defaults; the existing file is retained.");
        return value;
    }

    internal void Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random suffix keeps concurrent writes from sharing one temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            // An existing file is kept as ".bak"; the finally block removes any temporary file
            // left behind.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak", true);
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
