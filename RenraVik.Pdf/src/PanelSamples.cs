/*
 * Builds a fold-proof PDF from the fold template. With labelled-panel input, each panel gets its
 * own page sized to that panel. Otherwise there is one outside page and one inside page the size
 * of the flat sheet, with every panel placed at its offset and rotation and dashed, numbered fold
 * lines drawn on top. DrawPanel splits each panel into bands by fractions of its height and hands
 * each band to Text, which shrinks the font until the wrapped text fits or throws LayoutException.
 * The document is saved to memory and passed to PdfJob.FromBytes, so a layout failure produces no
 * output.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static class PanelSamples
{
    /// <summary>
    /// Creates a visible proof right-side-up after the stated folds. Outside faces are normal
    /// front elevations. Inside faces are also normal elevations viewed from inside, so they are
    /// deliberately not mirrored. Samples are numbered both in filename order and by panel label.
    /// </summary>
    public static PdfJob Create(FoldSettings settings, string path)
    {
        var template = Folding.Template(settings);
        var panels = template.Outside.Concat(template.Inside).OrderBy(p => p.PageNumber).ToArray();
        // Rejects the whole job before any page is drawn if any panel is under 30 wide or 40 high;
        // a 29 × 50 panel fails.
        if (panels.Any(p => p.Width < 30 || p.Height < 40))
            throw new LayoutException("For readable numbered panel proofs, each panel needs at least 30 mm width and 40 mm height. Choose a larger flat sheet or change its orientation. Ordinary numbered pages remain available for smaller samples.");
        DocumentTools.EnsureFont();
        using var pdf = new PdfDocument();
        pdf.Info.Title = "RenraVik folding proof · " + template.Definition.Name;
        pdf.Info.Subject = "Generated numbered panels. Outside and inside are viewed face-on, not mirrored. Print at 100%, verify both TOP markers, fold a physical proof and confirm finishing before production.";
        // Steps are numbered from 1 and joined by newlines, so Text treats each step as its own
        // paragraph.
        var instructions = string.Join("\n", template.Instructions.Select((step, i) => $"{i + 1}. {step}"));
        // Labelled input gives one page per panel in page-number order; any other input gives
        // exactly two sheet-sized pages, outside then inside.
        if (settings.Input == FoldInput.LabelledPanels)
        {
            foreach (var panel in panels)
            {
                using var g = XGraphics.FromPdfPage(AddPage(pdf, panel.Width, panel.Height));
                // The face is chosen by matching the page number against the outside panels, so a
                // number found in neither list is labelled INSIDE.
                DrawPanel(
                    g, panel.Width, panel.Height, panel.PageNumber, panel.Label,
                    template.Outside.Any(p => p.PageNumber == panel.PageNumber) ? "OUTSIDE" : "INSIDE",
                    instructions, composed: false);
            }
        }
        else
        {
            // The cast gives both tuples the same element type, so the array type can be inferred.
            foreach (var face in new[] { ("OUTSIDE", (IReadOnlyList<FoldPanel>)template.Outside), ("INSIDE", template.Inside) })
            {
                using var g = XGraphics.FromPdfPage(AddPage(pdf, settings.FlatWidth, settings.FlatHeight));
                foreach (var panel in face.Item2)
                {
                    // Saving and restoring the state stops one panel's translation and rotation
                    // from carrying over into the next panel.
                    var state = g.Save();
                    g.TranslateTransform(Units.Pt(panel.X), Units.Pt(panel.Y));
                    // Rotation is about the panel centre: move to the centre, rotate, then move
                    // back. For example, a 100 × 50 panel turned 180 degrees pivots on the point
                    // 50, 25 from its origin and stays in its slot.
                    if (panel.Rotation != 0)
                    {
                        g.TranslateTransform(Units.Pt(panel.Width / 2), Units.Pt(panel.Height / 2));
                        g.RotateTransform(panel.Rotation);
                        g.TranslateTransform(-Units.Pt(panel.Width / 2), -Units.Pt(panel.Height / 2));
                    }
                    DrawPanel(g, panel.Width, panel.Height, panel.PageNumber, panel.Label, face.Item1, instructions, composed: true);
                    g.Restore(state);
                }
                // Fold lines are drawn after all panels of the face, so no panel background can
                // cover them.
                foreach (var line in face.Item1 == "OUTSIDE" ? template.OutsideLines : template.InsideLines)
                {
                    var pen = new XPen(XColor.FromArgb(190, 119, 36), 0.7) { DashStyle = XDashStyle.Dash };
                    g.DrawLine(
                        pen, Units.Pt(line.X1), Units.Pt(line.Y1), Units.Pt(line.X2), Units.Pt(line.Y2));
                    // The label sits 1.5 right of and below the smaller end coordinates, in a 17 ×
                    // 4 box.
                    double labelX = Math.Min(line.X1, line.X2) + 1.5;
                    double labelY = Math.Min(line.Y1, line.Y2) + 1.5;
                    g.DrawString($"FOLD {line.Order}", new XFont("RenraVik Sans", 6), new XSolidBrush(pen.Color),
                        new XRect(Units.Pt(labelX), Units.Pt(labelY),
                            Units.Pt(17), Units.Pt(4)), XStringFormats.TopLeft);
                }
            }
        }
        using var bytes = new MemoryStream();
        pdf.Save(bytes, closeStream: false);
        return PdfJob.FromBytes(bytes.ToArray(), path);
    }

    private static PdfPage AddPage(PdfDocument pdf, double width, double height)
    {
        var page = pdf.AddPage();
        page.Width = XUnit.FromMillimeter(width); page.Height = XUnit.FromMillimeter(height);
        var box = new PdfRectangle(new XRect(0, 0, Units.Pt(width), Units.Pt(height)));
        // Trim, bleed and crop boxes all equal the full page, so the proof has no separate bleed
        // area.
        page.Elements.SetRectangle("/TrimBox", box); page.Elements.SetRectangle("/BleedBox", box);
        page.Elements.SetRectangle("/CropBox", box);
        return page;
    }

    private static void DrawPanel(
        XGraphics g, double width, double height, int pageNumber, string label, string face,
        string instructions, bool composed)
    {
        double pw = Units.Pt(width), ph = Units.Pt(height);
        var ink = face == "OUTSIDE" ? XColor.FromArgb(23, 79, 101) : XColor.FromArgb(29, 115, 95);
        g.DrawRectangle(new XSolidBrush(face == "OUTSIDE" ? XColor.FromArgb(230, 240, 246) : XColor.FromArgb(230, 244, 237)), 0, 0, pw, ph);
        var cut = new XPen(XColor.FromArgb(190, 119, 36), 0.6) { DashStyle = XDashStyle.Dash };
        // The border is inset by half a point, so the 0.6 pen stroke stays inside the panel.
        g.DrawRectangle(cut, .5, .5, pw - 1, ph - 1);
        // The margin is 7% of the width, capped at 5: a 40-wide panel gets 2.8 and a 100-wide
        // panel gets 5.
        double margin = Units.Pt(Math.Min(5, width * .07));
        Text(g, face + " FACE", new XRect(margin, margin, pw - 2 * margin, ph * .07), 11, ink);
        // The arrow runs from 19% of the height up to its tip at 13%, because y grows downward.
        // The head size is 7% of the width, capped.
        double cx = pw / 2, arrowY = ph * .19, tipY = ph * .13, head = Math.Min(Units.Pt(3), pw * .07);
        g.DrawLine(new XPen(ink, 1.1), cx, arrowY, cx, tipY);
        g.DrawLine(new XPen(ink, 1.1), cx, tipY, cx - head, tipY + head);
        g.DrawLine(new XPen(ink, 1.1), cx, tipY, cx + head, tipY + head);
        Text(g, "TOP", new XRect(margin, ph * .205, pw - 2 * margin, ph * .065), 9, ink);
        // The page number is padded to two digits. Its preferred size is the smallest of 64, 55%
        // of the width and 15% of the height, and Text may shrink it further.
        Text(g, pageNumber.ToString("D2"), new XRect(margin, ph * .29, pw - 2 * margin, ph * .2),
            Math.Min(64, Math.Min(pw * .55, ph * .15)), ink);
        Text(g, $"INPUT PANEL {pageNumber} · {label}", new XRect(margin, ph * .51, pw - 2 * margin, ph * .14), 10, ink);
        Text(g, $"{width:0.###} × {height:0.###} mm\n" + (composed ? "Composed face · keep panels together" : "Separate input page · do not rotate before folding layout"),
            new XRect(margin, ph * .665, pw - 2 * margin, ph * .12), 7, ink);
        // Subtracting the margin ends this last band one margin above the bottom edge.
        Text(g, "PROOF AT 100% · check both TOP markers\n" + instructions,
            new XRect(margin, ph * .81, pw - 2 * margin, ph * .19 - margin), 7, ink);
    }

    private static void Text(XGraphics g, string text, XRect rectangle, double preferredSize, XColor colour)
    {
        // Tries sizes from the preferred size down to 4 in quarter-point steps; a preferred size
        // of 7 gets at most 13 attempts.
        for (double fontSize = preferredSize; fontSize >= 4; fontSize -= .25)
        {
            var font = new XFont("RenraVik Sans", fontSize);
            double lineHeight = font.GetHeight(); var lines = new List<string>(); bool overflow = false;
            // Carriage returns are dropped so CRLF text splits the same way. Every paragraph, even
            // an empty one, adds at least one line of height.
            foreach (string paragraph in text.Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    // A single word wider than the box cannot be wrapped, so it forces a smaller
                    // size.
                    if (g.MeasureString(word, font).Width > rectangle.Width) overflow = true;
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    // Greedy wrapping: a word that would widen the current line past the box
                    // starts a new line instead.
                    if (line.Length > 0 && g.MeasureString(candidate, font).Width > rectangle.Width)
                    { lines.Add(line); line = word; }
                    else line = candidate;
                }
                lines.Add(line);
            }
            // Overflow or too many lines for the band height moves on to the next smaller size.
            if (overflow || lineHeight * lines.Count > rectangle.Height) continue;
            for (int i = 0; i < lines.Count; i++)
                g.DrawString(lines[i], font, new XSolidBrush(colour), new XRect(rectangle.X, rectangle.Y + i * lineHeight, rectangle.Width, lineHeight), XStringFormats.TopCenter);
            return;
        }
        // Reached only when even size 4 does not fit.
        throw new LayoutException("The selected panel is too small to print its complete proof labels and folding directions legibly. Increase the flat page size; no partial sample was created.");
    }
}
