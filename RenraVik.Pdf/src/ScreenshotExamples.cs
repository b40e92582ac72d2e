/*
 * The three built-in screenshot guide examples: each step carries a generated placeholder
 * screen image with one labelled mark, so a guide can be prepared without real captures.
 */
namespace RenraVik.Pdf
{
    public static partial class ScreenshotExamples
    {
        static readonly string[][] Steps =
        {
            new[] { "Sign in with the volunteer account", "Open the rota and choose a shift", "Confirm the induction checklist" },
            new[] { "Record the error message", "Capture the settings page", "Attach the log export" },
            new[] { "Open the proof preview", "Check the bleed and trim marks", "Approve the final layout" },
        };

        /// <summary>Example 0–2 as a version-1 guide; each step's image is a 640 × 400 PNG.</summary>
        public static ScreenshotGuide Create(int index)
        {
            if (index < 0 || index >= Names.Length) throw new RenraVik.Core.LayoutException("Choose one of the three screenshot guide examples.");
            return new ScreenshotGuide(1, Names[index], Steps[index].Select((title, n) =>
                new ScreenshotStep($"step-{n + 1}", title, $"Step {n + 1} of {Steps[index].Length}: {title}.", Screen(index, n),
                    new[] { new ScreenshotMark(40 + 60 * n, 60 + 40 * n, 220, 90, title) })).ToArray());
        }

        /// <summary>A window-like picture: a title bar, a pale body and the marked panel shaded.</summary>
        static byte[] Screen(int example, int step)
        {
            const int width = 640, height = 400;
            var pixels = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int o = (y * width + x) * 3;
                    bool bar = y < 32, panel = x >= 40 + 60 * step && x < 260 + 60 * step && y >= 60 + 40 * step && y < 150 + 40 * step;
                    pixels[o] = (byte)(bar ? 40 + 60 * example : panel ? 200 : 245);
                    pixels[o + 1] = (byte)(bar ? 70 : panel ? 220 : 245);
                    pixels[o + 2] = (byte)(bar ? 140 : panel ? 255 : 245);
                }
            return ImageWorkshop.EncodePng(width, height, 3, pixels);
        }
    }
}
