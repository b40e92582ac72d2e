/*
 * Tokenizes a page content stream and maps the text shown inside each marked-content region that
 * declares an MCID to a readable Unicode string, keyed by that MCID. Read runs a loop that parses
 * tokens with the local Parse, which builds nested Token values. Operands are collected until an
 * operator token arrives; the operator then acts on them and they are cleared. The text step
 * depends on a stack of open marked-content scopes and on the current font, which q and Q save and
 * restore. Any construct outside the supported subset, and any input over the fixed count, size or
 * depth limits, throws LayoutException rather than returning a partial result.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>A bounded, read-only mapper for ordinary marked-content text visitation.</summary>
internal static class AccessibilityContent
{
    /// <summary>
    /// Kind is one of '/' name, 'n' number, 's' string, 'a' array, 'd' dictionary or 'o' operator.
    /// Raw is the exact source text, delimiters included, and Items holds the children of arrays
    /// and dictionaries.
    /// </summary>
    private sealed record Token(char Kind, string Raw, Token[] Items)
    {
        /// <summary>
        /// The result keeps the leading slash, so keys are compared as "/MCID" and "/ActualText".
        /// </summary>
        internal string Name
        {
            get
            {
                if (Kind is not '/') throw new LayoutException("Marked-content/font name is invalid.");
                return DecodeName(Raw);
            }
        }

        /// <summary>
        /// Only tokens that Parse classified as numbers and that fit in an int are accepted, so "3"
        /// gives 3 while "3.5" or an operator token throws.
        /// </summary>
        internal int Integer => Kind is 'n' && int.TryParse(Raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value : throw new LayoutException("MCID must be a whole number.");
    }

    /// <summary>
    /// These are the six PDF whitespace bytes: NUL, tab, line feed, form feed, carriage return and
    /// space.
    /// </summary>
    private static bool White(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;
    /// <summary>
    /// Delimiters end names, numbers and operators, so "/F1(" stops the name before the
    /// parenthesis.
    /// </summary>
    private static bool Delimiter(byte b) => White(b) || "()<>[]{}/%".Contains((char)b);

    /// <summary>
    /// Replaces each #xx hex escape with one character, so "/A#20B" becomes "/A B". A '#' without
    /// two hex digits after it throws.
    /// </summary>
    private static string DecodeName(string raw)
    {
        var output = new StringBuilder();
        for (var i = 0; i < raw.Length; i++)
            if (raw[i] is '#')
            {
                if (i + 2 >= raw.Length || !byte.TryParse(raw.AsSpan(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var decoded))
                    throw new LayoutException("Invalid PDF name escape.");
                output.Append((char)decoded);
                i += 2;
            }
            else output.Append(raw[i]);
        return output.ToString();
    }

    /// <summary>
    /// Turns a string token's Raw text back into bytes. Because Parse decodes Raw as Latin-1, each
    /// char maps back to exactly one byte.
    /// </summary>
    private static byte[] StringBytes(Token token)
    {
        if (token.Kind is not 's') throw new LayoutException("A text operand is not a string.");
        var raw = token.Raw;
        var bytes = new List<byte>();
        if (raw[0] is '<')
        {
            // Whitespace inside hex strings is ignored, so "<41 42>" reads as "4142".
            var hexadecimal = new string(raw[1..^1].Where(c => !White((byte)c)).ToArray());
            // An odd digit count is padded with a zero, so "<414>" gives the bytes 0x41 and 0x40.
            if (hexadecimal.Length % 2 is 1) hexadecimal += "0";
            try { return Convert.FromHexString(hexadecimal); }
            catch { throw new LayoutException("Invalid hexadecimal text."); }
        }
        // The loop skips the first and last characters, which are the enclosing parentheses of a
        // literal string.
        for (var i = 1; i < raw.Length - 1; i++)
        {
            var c = raw[i];
            if (c is not '\\') { bytes.Add((byte)c); continue; }
            // A backslash directly before the closing parenthesis has nothing after it to escape,
            // so the loop ends.
            if (++i >= raw.Length - 1) break;
            c = raw[i];
            // A backslash followed by a line break continues the string on the next line and adds
            // no byte; CR LF counts as one break.
            if (c is '\n' or '\r')
            {
                if (c is '\r' && i + 1 < raw.Length - 1 && raw[i + 1] is '\n') i++;
                continue;
            }
            // An octal escape uses up to three digits, so "\101" gives 1*64 + 0*8 + 1 = 65, the
            // byte for 'A'.
            if (c is >= '0' and <= '7')
            {
                var value = c - '0';
                for (var n = 0; n < 2 && i + 1 < raw.Length - 1 && raw[i + 1] is >= '0' and <= '7'; n++)
                    value = value * 8 + raw[++i] - '0';
                bytes.Add((byte)value);
                continue;
            }
            // Named escapes become their control bytes, and any other escaped character stands for
            // itself, as in "\(" giving '('.
            bytes.Add(c switch
            {
                'n' => (byte)'\n',
                'r' => (byte)'\r',
                't' => (byte)'\t',
                'b' => (byte)'\b',
                'f' => (byte)'\f',
                _ => (byte)c
            });
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// Returns one entry per MCID declared on the page, including MCIDs whose region shows no text,
    /// which map to an empty string.
    /// </summary>
    internal static Dictionary<int, string> Read(byte[] bytes, PdfDictionary resources, CancellationToken cancellation)
    {
        var cursor = 0;
        var tokens = 0;
        var operators = 0;
        var output = new Dictionary<int, StringBuilder>();
        var operands = new List<Token>();
        // Each open BDC or BMC pushes one entry: the region's MCID, or null when none was
        // declared.
        var scopes = new Stack<int?>();
        var graphicsStates = new Stack<PdfDictionary>();
        PdfDictionary? font = null;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            Skip(); if (cursor >= bytes.Length) break;
            var token = Parse();
            // Non-operator tokens pile up as operands for the next operator. More than 128 pending
            // operands throws.
            if (token.Kind is not 'o') { operands.Add(token); if (operands.Count > 128) throw new LayoutException("Too many content operands."); continue; }
            if (++operators > 100_000) throw new LayoutException("A page exceeds 100,000 content operators.");
            switch (token.Raw)
            {
                // Inline images stop the whole read with an error rather than being parsed.
                case "BI" or "ID" or "EI":
                    throw new LayoutException("Inline images require a more complete content mapper; this page is read-only.");
                case "BDC":
                {
                    // BDC needs exactly a tag name and a properties operand, which is either an
                    // inline dictionary or a resource name.
                    if (operands.Count != 2 || operands[0].Kind is not '/') throw new LayoutException("Malformed marked-content opening.");
                    var properties = operands[1]; int? mcid = null;
                    if (properties.Kind is 'd')
                    {
                        // Dictionary items alternate key and value, so an odd count means a key
                        // has no value.
                        if (properties.Items.Length % 2 is not 0) throw new LayoutException("Malformed marked-content property dictionary.");
                        var names = new HashSet<string>();
                        for (var i = 0; i < properties.Items.Length; i += 2)
                        {
                            var key = properties.Items[i].Name;
                            if (!names.Add(key)) throw new LayoutException("Duplicate marked-content property.");
                            if (key is "/MCID") mcid = properties.Items[i + 1].Integer;
                            // Regions that carry replacement text are refused, whether the
                            // properties are inline or named.
                            if (key is "/ActualText") throw new LayoutException("Content-level replacement text is read-only in this first editor.");
                        }
                    }
                    else if (properties.Kind is '/')
                    {
                        // A name operand is looked up under the page's /Properties resources. A
                        // missing entry throws.
                        if (resources?.Elements.GetDictionary("/Properties")?.Elements.GetDictionary(properties.Name) is not { } named) throw new LayoutException("Named marked-content properties cannot be resolved.");
                        if (named.Elements.ContainsKey("/ActualText")) throw new LayoutException("Content-level replacement text is read-only in this first editor.");
                        if (named.Elements.ContainsKey("/MCID")) mcid = named.Elements["/MCID"] is PdfInteger n ? n.Value : throw new LayoutException("Invalid named-property MCID.");
                    }
                    else throw new LayoutException("Unsupported marked-content properties.");
                    // The MCID must lie between 0 and 100,000, must not sit inside another region
                    // with an MCID, and must be new to this page. TryAdd also creates the empty
                    // text buffer that Text later appends to.
                    if (mcid is < 0 or > 100_000 || (mcid.HasValue && Scope() is not null || (mcid.HasValue && !output.TryAdd(mcid.Value, new()))))
                        throw new LayoutException("Duplicate, nested or invalid page MCID declaration.");
                    scopes.Push(mcid); break;
                }
                case "BMC":
                    if (operands.Count != 1 || operands[0].Kind is not '/') throw new LayoutException("Malformed marked-content opening.");
                    scopes.Push(null); break;
                case "EMC":
                    if (scopes.Count == 0) throw new LayoutException("Unbalanced marked-content closing.");
                    scopes.Pop(); break;
                case "Tf":
                    if (operands.Count != 2) throw new LayoutException("Malformed tagged font selection.");
                    // Only the font name operand is used. An unknown name leaves font null, and
                    // that error surfaces when tagged text is shown.
                    font = resources?.Elements.GetDictionary("/Font")?.Elements.GetDictionary(operands[0].Name);
                    break;
                // q and Q save and restore only the selected font; no other graphics state is
                // tracked.
                case "q": graphicsStates.Push(font!); break;
                case "Q":
                    if (graphicsStates.Count == 0) throw new LayoutException("Unbalanced graphics state.");
                    font = graphicsStates.Pop(); break;
                case "Tj" or "TJ" or "'" or "\"":
                    if (operands.Count == 0) throw new LayoutException("Missing tagged text operand.");
                    // The last operand holds the text in every case: the string for Tj and ', the
                    // third operand for ", and the array for TJ.
                    Text(operands[^1]); break;
                case "ET" or "T*" or "Td" or "TD":
                    // Ending a text object or moving to a new line adds one space between words,
                    // but only after some text, so no region starts with a space. For example,
                    // "Hello" followed by ET becomes "Hello ", and the final Trim removes the
                    // trailing space.
                    if (Scope() is { } separatedMcid && output[separatedMcid].Length > 0) output[separatedMcid].Append(' '); break;
                case "Do":
                    if (operands.Count != 1) throw new LayoutException("Invalid XObject invocation.");
                    // Only image XObjects are allowed. Form XObjects, and names that cannot be
                    // resolved, make the page unreadable.
                    if (resources?.Elements.GetDictionary("/XObject")?.Elements.GetDictionary(operands[0].Name) is not { } xobject
                        || xobject.Elements.GetName("/Subtype") is not "/Image")
                        throw new LayoutException("Form-XObject content needs a qualified cross-stream structure mapper; this page is read-only.");
                    break;
            }
            operands.Clear();
        }
        // Operands left without an operator, and marked-content or graphics scopes left open at
        // the end of the stream, are rejected.
        if (operands.Count > 0 || scopes.Count > 0 || graphicsStates.Count > 0)
            throw new LayoutException("Page content has incomplete operands or unbalanced scopes.");
        return output.ToDictionary(e => e.Key, e => e.Value.ToString().Trim());

        // Moves past whitespace and % comments, which run to the next CR or LF.
        void Skip()
        {
            while (cursor < bytes.Length)
                if (White(bytes[cursor])) cursor++;
                else if (bytes[cursor] is (byte)'%') while (++cursor < bytes.Length && bytes[cursor] is not (byte)'\n' and not (byte)'\r');
                else return;
        }

        // The tokens counter is shared across all calls, so the 500,000 limit covers the whole
        // page, while depth limits how deeply arrays and dictionaries can nest.
        Token Parse(int depth = 0)
        {
            if (depth > 40 || ++tokens > 500_000) throw new LayoutException("Page content exceeds the bounded token/depth limit.");
            Skip(); var start = cursor;
            if (cursor >= bytes.Length) throw new LayoutException("Incomplete content operand.");
            var first = bytes[cursor++]; char kind; var arrayItems = new List<Token>();
            if (first is (byte)'(')
            {
                // Literal strings may hold balanced parentheses. A backslash skips the byte after
                // it, so an escaped parenthesis does not change the nesting count.
                kind = 's'; var depthText = 1;
                while (cursor < bytes.Length && depthText > 0)
                {
                    var x = bytes[cursor++];
                    if (x is (byte)'\\') { if (cursor < bytes.Length) cursor++; }
                    else if (x is (byte)'(' && ++depthText > 40) throw new LayoutException("Text string nesting exceeds 40.");
                    else if (x is (byte)')') depthText--;
                }
                if (depthText != 0) throw new LayoutException("Unterminated literal text string.");
            }
            else if (first is (byte)'<' && (cursor >= bytes.Length || bytes[cursor] is not (byte)'<'))
            {
                // 62 is the byte for '>', which closes a hex string.
                kind = 's'; while (cursor < bytes.Length && bytes[cursor] is not 62) cursor++;
                if (cursor == bytes.Length) throw new LayoutException("Unterminated hex string.");
                cursor++;
            }
            else if (first is (byte)'<' or (byte)'[')
            {
                // For a dictionary, the second '<' is consumed here. Items are then parsed
                // recursively until "]" or ">>".
                kind = first is (byte)'[' ? 'a' : 'd'; if (first is (byte)'<') cursor++;
                while (true)
                {
                    Skip(); if (cursor >= bytes.Length) throw new LayoutException("Unterminated array/dictionary.");
                    if (first is (byte)'[' && bytes[cursor] is (byte)']') { cursor++; break; }
                    if (first is (byte)'<' && bytes[cursor] is (byte)'>' && cursor + 1 < bytes.Length && bytes[cursor + 1] is (byte)'>') { cursor += 2; break; }
                    arrayItems.Add(Parse(depth + 1));
                }
            }
            else if (first is (byte)'/')
            {
                kind = '/';
                while (cursor < bytes.Length && !Delimiter(bytes[cursor])) cursor++;
            }
            else
            {
                if (Delimiter(first)) throw new LayoutException("Unexpected content delimiter.");
                while (cursor < bytes.Length && !Delimiter(bytes[cursor])) cursor++;
                // A token that begins with a digit, '+', '-' or '.' is a number. Any other bare
                // word is treated as an operator.
                kind = first is (>= 48 and <= 57) or 43 or 45 or 46 ? 'n' : 'o';
            }
            if (cursor - start > 1_048_576) throw new LayoutException("A content operand exceeds 1 MB.");
            return new(kind, Encoding.Latin1.GetString(bytes, start, cursor - start), arrayItems.ToArray());
        }

        // Stack enumeration starts at the top, so this returns the innermost open region that has
        // an MCID. Because nesting such regions is rejected, there is at most one.
        int? Scope() => scopes.FirstOrDefault(v => v.HasValue);

        // Text outside any MCID region is ignored before any font or string is checked.
        void Text(Token text)
        {
            if (Scope() is not { } mcid) return;
            // TJ arrays mix strings with numeric spacing adjustments, and only the string items
            // are read.
            if (text.Kind is 'a') { foreach (var item in text.Items) if (item.Kind is 's') Text(item); return; }
            if (font is null) throw new LayoutException("Tagged text has no resolvable selected font.");
            var raw = StringBytes(text);
            var isType0 = font.Elements.GetName("/Subtype") is "/Type0";
            // Type0 fonts are read as two-byte codes, so an odd byte count cannot be split into
            // whole codes.
            if (isType0 && raw.Length % 2 is not 0) throw new LayoutException("Tagged CID text has an unsupported byte sequence.");
            var unicodeMap = FontRecovery.UnicodeMap(font);
            var preview = output[mcid];
            for (var i = 0; i < raw.Length;)
            {
                // Two-byte codes are big-endian, so the bytes 0x01 0x02 give 1*256 + 2 = 258.
                var code = isType0 ? raw[i] * 256 + raw[i + 1] : raw[i];
                // The font's own map from FontRecovery.UnicodeMap is tried first. Simple fonts
                // with /WinAnsiEncoding fall back to FontRecovery.WinAnsi, and any other unmapped
                // code throws.
                if (unicodeMap.TryGetValue(code, out var mapped) && Rune.IsValid(mapped)) preview.Append(char.ConvertFromUtf32(mapped));
                else if (!isType0 && font.Elements.GetName("/Encoding") is "/WinAnsiEncoding") preview.Append(char.ConvertFromUtf32(FontRecovery.WinAnsi(code)));
                else throw new LayoutException("A tagged glyph has no supported Unicode mapping. Its reading text cannot be safely previewed.");
                i += isType0 ? 2 : 1;
            }
            // The limit is checked after each string operand is appended, so one operand can push
            // the text past 20,000 before the throw.
            if (preview.Length > 20_000) throw new LayoutException("A marked-content text preview exceeds 20,000 characters.");
        }
    }
}
