/*
 * The printer's imprint a layout carries: the actual printer's name and postal address (or older
 * wording kept as it was), printed in a white-backed band at the foot of every, the first or the
 * last finished page. PrinterProfile keeps one printer's details on this computer for reuse.
 */
using System.Text.Json;
using RenraVik.Core;

namespace SharedPrinting;

public sealed record PrinterImprint
{
    public static readonly string[] Placements = ["Every page", "First page", "Last page"];

    public bool Enabled { get; init; }
    public string Name { get; init; } = "";
    public string Address { get; init; } = "";
    /// <summary>Keep the older "Printed by" wording passed to Text and Validate.</summary>
    public bool UseLegacyText { get; init; }
    public string Placement { get; init; } = "Every page";
    public double BandMm { get; init; } = 10;
    public double InsetMm { get; init; } = 2;
    public double FontSize { get; init; } = 8;

    /// <summary>The wording, address lines joined with commas.</summary>
    public string Text(string legacy) => UseLegacyText && !string.IsNullOrWhiteSpace(legacy)
        ? string.Join(" ", legacy.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        : "Printed by " + Name.Trim() + ", " + string.Join(", ", Address.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>Dimensions and placement are checked even when the imprint is off; wording only when on.</summary>
    public void Validate(string legacy)
    {
        if (!Placements.Contains(Placement) || !double.IsFinite(BandMm) || !double.IsFinite(InsetMm) || !double.IsFinite(FontSize)
            || BandMm is <= 0 or > 100 || InsetMm is < 0 or > 50 || FontSize is < 8 or > 72)
            throw new LayoutException("Imprint: choose Every, First or Last page, a 0–100 mm band, a 0–50 mm inset and 8–72 pt type.");
        if (!Enabled) return;
        if (UseLegacyText ? string.IsNullOrWhiteSpace(legacy) : string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Address))
            throw new LayoutException("Imprint: enter the actual printer's name and full postal address.");
        if (Name.Length > 200 || Address.Length > 1000 || (legacy?.Length ?? 0) > 1000)
            throw new LayoutException("Imprint: the name or address is too long.");
    }

    /// <summary>Whether the zero-based source page carries the imprint.</summary>
    public bool OnPage(int sourceIndex, int pageCount) => Placement switch
    {
        "First page" => sourceIndex == 0,
        "Last page" => sourceIndex == pageCount - 1,
        _ => true,
    };

    /// <summary>Breaks text into lines no wider than width, splitting a word only when it cannot fit alone.</summary>
    public static List<string> Wrap(string text, double width, Func<string, double> measure)
    {
        var lines = new List<string>(); var line = "";
        foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            if (measure(candidate) <= width) { line = candidate; continue; }
            if (line.Length > 0) lines.Add(line);
            line = "";
            foreach (var c in word)
            {
                if (line.Length > 0 && measure(line + c) > width) { lines.Add(line); line = ""; }
                line += c;
            }
        }
        if (line.Length > 0) lines.Add(line);
        return lines;
    }
}

/// <summary>One saved printer (name and address) per Windows user, or at an explicit path.</summary>
public static class PrinterProfile
{
    static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenraVik", "printer-imprint.json");

    public static PrinterImprint Load(string? path)
    {
        path ??= DefaultPath;
        if (!File.Exists(path)) throw new LayoutException("No printer has been saved on this computer yet.");
        return JsonSerializer.Deserialize<PrinterImprint>(File.ReadAllBytes(path)) ?? throw new LayoutException("The saved printer is empty.");
    }

    public static void Save(PrinterImprint printer, string? path)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(printer with { Enabled = false, UseLegacyText = false }));
    }
}
