/*
 * Extracts readable text from one page by walking its content operators. PageText opens the bytes
 * for import and starts Read at depth zero with no font. Read tracks the current font dictionary
 * and recurses into form XObjects. Append decodes each string operand with that font. Every level
 * writes into one shared StringBuilder.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;
public static class PdfReading
{
	public static string PageText(PdfJob source, int index)
	{
		using var stream = new MemoryStream(source.SourceBytes());
		using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
		var output = new System.Text.StringBuilder();
		Read(ContentReader.ReadContent(document.Pages[index]), document.Pages[index].Elements.GetDictionary("/Resources"), null, 0, ref output);
		return output.ToString().Trim();
	}

	private static void Read(CSequence content, PdfDictionary? resources, PdfDictionary? selected, int depth, ref System.Text.StringBuilder output)
	{
		if (depth > 30) throw new LayoutException("Text extraction reached the nesting limit.");
		var font = selected;
		// Holds the fonts saved by q so that Q can restore them. A Q with nothing saved is ignored
		// and leaves the current font in place.
		var saved = new Stack<PdfDictionary?>();
		foreach (var value in content)
		{
			if (value is not COperator op) continue;
			switch (op.Name)
			{
				case "q": saved.Push(font); break;
				case "Q" when saved.Count > 0: font = saved.Pop(); break;
				// Looks the name up in the current /Font resources. An unknown name sets font to
				// null, so Append skips strings until the next Tf.
				case "Tf": font = resources?.Elements.GetDictionary("/Font")?.Elements.GetDictionary(((CName)op.Operands[0]).Name); break;
				case "Tj" or "TJ" or "\"" or "'":
					foreach (var operand in op.Operands) Append(operand, ref output, ref font);
					output.Append(' ');
					break;
				// These text-positioning operators and ET each become a line break, while every
				// shown string gets a trailing space.
				case "T*" or "Td" or "TD" or "ET": output.AppendLine(); break;
				case "Do":
					var xobject = resources?.Elements.GetDictionary("/XObject")?.Elements.GetDictionary(((CName)op.Operands[0]).Name);
					// A form without its own /Resources uses the caller's. The current font
					// carries into the form, but any Tf inside it stays local and is not returned.
					if (xobject?.Elements.GetName("/Subtype") == "/Form") Read(ContentReader.ReadContent(xobject.Stream.UnfilteredValue), xobject.Elements.GetDictionary("/Resources") ?? resources, font, depth + 1, ref output);
					break;
			}
			// This is checked after every operator, including after a nested form returns, so the
			// limit covers the page's whole output.
			if (output.Length > 250000) throw new LayoutException("Extracted page text exceeds 250,000 characters.");
		}
	}

	private static void Append(CObject value, ref System.Text.StringBuilder output, ref PdfDictionary? font)
	{
		if (value is CString text)
		{
			if (font is null) return;
			var map = FontRecovery.UnicodeMap(font);
			var pair = font.Elements.GetName("/Subtype") == "/Type0";
			for (var index = 0; index < text.Value.Length;)
			{
				// Type0 fonts read two-byte big-endian codes, so bytes 1 and 65 give 321. A lone
				// trailing byte is read as a one-byte code.
				var code = pair && index + 1 < text.Value.Length ? text.Value[index] * 256 + text.Value[index + 1] : text.Value[index];
				// The font's map is tried first. Simple fonts then fall back to WinAnsi when so
				// encoded or for codes 32 to 126. Anything else becomes the replacement character.
				output.Append(map.TryGetValue(code, out var unicode) ? char.ConvertFromUtf32(unicode) : !pair && (font.Elements.GetName("/Encoding") == "/WinAnsiEncoding" || code is >= 32 and <= 126) ? char.ConvertFromUtf32(FontRecovery.WinAnsi(code)) : "�");
				index += pair ? 2 : 1;
			}
		}
		else if (value is CSequence sequence) foreach (var nested in sequence) Append(nested, ref output, ref font);
	}
}
