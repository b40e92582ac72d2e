/*
 * The content walker behind Inspect: follows graphics state and colour through one content
 * sequence, classifies every fill, stroke, text show and image, and recurses into Form XObjects
 * with the shared byte and operator budgets.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static partial class PdfColourInspection
{
    /// <summary>
    /// Walks one content sequence. Operator counts are bounded per page and per job; Forms nest at
    /// most 16 deep and may not invoke themselves. Anything the walker cannot classify becomes an
    /// incomplete finding rather than a guess.
    /// </summary>
    private static void Run(CSequence content, PdfDictionary? resources, State state, int depth, string location,
        ref int totalBytes, ref int totalOperators, ref int pageBytes, Findings f, HashSet<PdfDictionary> active, CancellationToken cancellation)
    {
        // Each Form recursion passes depth + 1, so exceeding 16 stops the whole walk with an
        // exception rather than a finding.
        if (depth > 16) throw new LayoutException("Form XObject nesting exceeds 16 levels.");
        // The save stack is local to this sequence, so a Form's Q can never pop a state saved by
        // its caller.
        var saved = new Stack<State>();
        foreach (var item in content)
        {
            // Operands are reached through their operator, so only operators are counted and
            // handled.
            if (item is not COperator op) continue;
            // f.Operators counts per page including nested Forms, and totalOperators is shared by
            // reference across the job; either bound throws.
            if (++f.Operators > OperatorLimit || ++totalOperators > TotalOperators) throw new LayoutException("Content reached the 200,000 operator page / 1,000,000 operator job bound.");
            // Cancellation is checked every 4,096 operators, at 4,096, 8,192 and so on.
            if (f.Operators % 4096 == 0) cancellation.ThrowIfCancellationRequested();
            var a = op.Operands;
            // Only numeric operands become colour values; names and other operands are dropped.
            double[] Numbers() => a.OfType<CNumber>().Select(Number).ToArray();
            switch (op.Name)
            {
                // Every change below replaces state through a with expression, so the pushed value
                // stays as it was when q ran.
                case "q": saved.Push(state); break;
                // A Q without a matching q throws instead of being ignored.
                case "Q": state = saved.Count > 0 ? saved.Pop() : throw new LayoutException("Unbalanced graphics-state restore."); break;
                // Device colour operators set the space and components together; lowercase sets
                // fill and uppercase sets stroke.
                case "g": state = state with { Fill = ColourOf("/DeviceGray", Numbers(), resources) }; break;
                case "G": state = state with { Stroke = ColourOf("/DeviceGray", Numbers(), resources) }; break;
                case "rg": state = state with { Fill = ColourOf("/DeviceRGB", Numbers(), resources) }; break;
                case "RG": state = state with { Stroke = ColourOf("/DeviceRGB", Numbers(), resources) }; break;
                case "k": state = state with { Fill = ColourOf("/DeviceCMYK", Numbers(), resources) }; break;
                case "K": state = state with { Stroke = ColourOf("/DeviceCMYK", Numbers(), resources) }; break;
                case "cs": case "CS":
                {
                    // A new space starts at its initial colour; /Pattern and named spaces that do
                    // not resolve to a device space start without components.
                    var name = OperandName(a, 0); var colour = ColourOf(name, Initial(ResolveColourSpace(name, resources)).Values, resources);
                    // Lowercase cs sets the fill colour and uppercase CS the stroke colour.
                    state = op.Name == "cs" ? state with { Fill = colour } : state with { Stroke = colour };
                    break;
                }
                case "sc": case "scn": case "SC": case "SCN":
                {
                    // An uppercase first letter (SC, SCN) selects stroke; the side's current space
                    // is kept and only its components are replaced.
                    bool stroke = char.IsUpper(op.Name[0]); var current = stroke ? state.Stroke : state.Fill;
                    // A pattern name operand makes the paint a pattern, which is never classified.
                    var colour = a.Count > 0 && a[a.Count - 1] is CName ? new Colour("/Unsupported:Pattern", []) : current with { Values = Numbers() };
                    state = stroke ? state with { Stroke = colour } : state with { Fill = colour };
                    break;
                }
                // Fill-only painting operators.
                case "f": case "F": case "f*": BothPaint(true, false, state, resources, location, f); break;
                // Stroke-only painting operators.
                case "S": case "s": BothPaint(false, true, state, resources, location, f); break;
                // Operators that fill and stroke the same path.
                case "B": case "B*": case "b": case "b*": BothPaint(true, true, state, resources, location, f); break;
                // Only the font's resource name is kept; the size operand is not used.
                case "Tf": state = state with { Font = OperandName(a, 0) }; break;
                case "Tr": state = state with { TextMode = (int)OperandNumber(a, 0) }; break;
                case "Tj": case "TJ": case "'": case "\"":
                {
                    // A show with no text bytes adds no finding.
                    if (!a.Any(ContainsTextBytes)) break;
                    // The font is resolved from the current resources by its Tf name; with no font
                    // set or none resolved it is not treated as Type3.
                    var font = state.Font is null ? null : Dict(resources?.Elements.GetDictionary("/Font")?.Elements[state.Font]!);
                    if (font?.Elements.GetName("/Subtype") == "/Type3") { f.Unknown++; f.Add("type3-font", location, "Type3 glyphs carry their own painting procedures; their colour is not qualified.", true); break; }
                    // Modes 0, 2, 4 and 6 fill; 1, 2, 5 and 6 stroke; 3 and 7 paint nothing.
                    int mode = state.TextMode;
                    // For example mode 2 reports both fill and stroke, while mode 3 reports
                    // neither.
                    BothPaint(mode is 0 or 2 or 4 or 6, mode is 1 or 2 or 5 or 6, state, resources, location + " text", f);
                    break;
                }
                // Shadings and inline images count as unknown and become incomplete findings
                // without their colour being read.
                case "sh": f.Unknown++; f.Add("shading", location, "A shading is painted; shading colour is not qualified.", true); break;
                case "BI": case "ID": case "EI": f.Unknown++; f.Add("inline-image", location, "Inline images are not inspected.", true); break;
                case "gs":
                {
                    var g = Dict(resources?.Elements.GetDictionary("/ExtGState")?.Elements[OperandName(a, 0)]!);
                    // An unresolved ExtGState adds an incomplete finding but does not increase the
                    // unknown count.
                    if (g is null) { f.Add("extgstate", location, "An ExtGState could not be resolved.", true); break; }
                    // /OP sets stroke overprint and also fill overprint unless /op is present; for
                    // example /OP true with no /op makes both true.
                    if (g.Elements.ContainsKey("/OP")) { bool over = g.Elements.GetBoolean("/OP"); state = state with { StrokeOver = over, FillOver = g.Elements.ContainsKey("/op") ? g.Elements.GetBoolean("/op") : over }; }
                    else if (g.Elements.ContainsKey("/op")) state = state with { FillOver = g.Elements.GetBoolean("/op") };
                    // An /SMask named /None does not count as a mask.
                    bool mask = g.Elements.ContainsKey("/SMask") && g.Elements.GetName("/SMask") != "/None";
                    bool blend = g.Elements.ContainsKey("/BM") && g.Elements.GetName("/BM") is not ("/Normal" or "/Compatible");
                    // Either constant alpha below 1 counts, the fill /ca or the stroke /CA.
                    bool alpha = g.Elements.ContainsKey("/ca") && PdfNumber(g.Elements["/ca"]!) < 1 || g.Elements.ContainsKey("/CA") && PdfNumber(g.Elements["/CA"]!) < 1;
                    // Effect is only ever set here, never cleared, so it lasts until a Q restores
                    // an earlier state.
                    if (mask || blend || alpha) state = state with { Effect = "Paint uses a soft mask, blend mode or constant alpha; the composited appearance is not simulated." };
                    break;
                }
                case "Do":
                {
                    var name = OperandName(a, 0);
                    // With no resources or no matching entry the XObject is unresolved and counts
                    // as unknown.
                    var x = Dict(resources?.Elements.GetDictionary("/XObject")?.Elements[name]!);
                    if (x is null) { f.Unknown++; f.Add("xobject", location, name + " could not be resolved.", true); break; }
                    var subtype = x.Elements.GetName("/Subtype");
                    if (subtype == "/Image")
                    {
                        // Every image is counted, stencil masks included.
                        f.Images++;
                        // A stencil mask paints the current fill colour; other images are judged by
                        // their declared colour space only.
                        if (x.Elements.GetBoolean("/ImageMask")) { BothPaint(true, false, state, resources, location + " " + name, f); break; }
                        // Only a named colour space is resolved; an array space such as ICC or
                        // Indexed gives null and is reported as unsupported.
                        var space = Resolve(x.Elements["/ColorSpace"]!) is PdfName n ? ResolveColourSpace(n.Value, resources) : null;
                        if (space == "/DeviceGray") { f.Mono++; f.Add("gray-image", location + " " + name, "Image uses DeviceGray.", false); }
                        else if (space is "/DeviceRGB" or "/DeviceCMYK") { f.Colour++; f.Add("colour-image", location + " " + name, "Image uses " + space + "; its pixels are not decoded for neutrality.", false); }
                        else { f.Unknown++; f.Add("unsupported-image", location + " " + name, "Image colour space is ICC, indexed, spot, filtered (JPX) or unresolved; review it.", true); }
                        // An image drawn under a graphics effect or with fill overprint adds an
                        // incomplete finding as well.
                        if (state.Effect is not null || state.FillOver) f.Add("graphics-effect", location + " " + name, state.Effect ?? "Image painted with overprint.", true);
                    }
                    else if (subtype == "/Form")
                    {
                        // active holds only the Forms on the current chain; it is emptied in
                        // finally, so one Form drawn twice in a row is not a cycle.
                        if (!active.Add(x)) throw new LayoutException("Cyclic Form XObject reference.");
                        try
                        {
                            if (x.Elements.ContainsKey("/Group")) f.Add("form-group", location + " " + name, "A Form transparency group is present; its blending is not qualified.", true);
                            // A Form without its own /Resources uses the caller's resources.
                            var formResources = Dict(x.Elements["/Resources"]!) ?? resources;
                            // The Form's stream bytes are charged to the same page and job byte
                            // counters.
                            var bytes = Stream(x, ref totalBytes, ref pageBytes, cancellation);
                            // The Form starts from the current state, and its changes do not reach
                            // the caller's state variable.
                            Run(ContentReader.ReadContent(bytes), formResources, state, depth + 1, location + " > Form " + name, ref totalBytes, ref totalOperators, ref pageBytes, f, active, cancellation);
                        }
                        finally { active.Remove(x); }
                    }
                    else { f.Unknown++; f.Add("xobject", location, name + " is not an image or Form.", true); }
                    // The break ends the Do case for images, Forms and other subtypes alike.
                    break;
                }
            }
        }
    }
}
