/*
 * Builds three sample business-card jobs. Each has a synthetic PDF with a front and back page per
 * card, requests pairing those pages, and sheet settings for 210 by 297 or, in example 3, 215.9 by
 * 279.4.
 */
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.Pdf;

public sealed record BusinessCardExample(
    string Name,
    PdfJob Source,
    BusinessCardSettings Settings,
    BusinessCardRequest[] Requests);

public static class BusinessCardExamples
{
    public static BusinessCardExample Create(int index, string directory)
    {
        if (index is < 1 or > 3)
        {
            throw new LayoutException("Choose one of the three business-card examples.");
        }

        var names = new[] { "Booklet-style contact cards", "Square event cards", "US contact cards" };
        var cards = index switch
        {
            1 => 6,
            2 => 8,
            _ => 12
        };
        var width = index switch
        {
            1 => 85.0,
            2 => 55.0,
            _ => 88.9
        };
        var height = index == 3 ? 50.8 : 55.0;
        // Pages are 6 larger each way, and the TrimBox request insets 3 on every side. For
        // example, 85 + 6 = 91 wide, and after 3 + 3 the box is back to 85.
        var given = DocumentTools.Sample(cards * 2, width + 6, height + 6,
            Path.Combine(directory, $"business-card-example-{index}.pdf"));
        var source = DocumentTools.Apply(given, new ToolRequest("pageboxes", "all", 3, 3, 3, 3, "TrimBox", "", 0));
        // Card i uses pages 2i+1 and 2i+2. The last argument starts at 13, or 29 and 7 for
        // examples 2 and 3, and rises by one per card.
        var requests = Enumerable.Range(0, cards)
            .Select(i => new BusinessCardRequest($"Design {i + 1:D3}", i * 2 + 1, i * 2 + 2,
                (index == 2 ? 29 : index == 3 ? 7 : 13) + i))
            .ToArray();
        var settings = new BusinessCardSettings(
            width,
            height,
            index == 3 ? 215.9 : 210,
            index == 3 ? 279.4 : 297,
            index == 2 ? 3 : 2,
            4,
            10,
            8,
            8,
            3,
            true,
            "LongEdge",
            0,
            true);
        return new BusinessCardExample(names[index - 1], source, settings, requests);
    }
}
