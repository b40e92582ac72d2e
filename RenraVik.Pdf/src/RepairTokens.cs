/*
 * Tokenises a page content stream and checks each operator against a fixed operand signature
 * before any rewrite. It throws LayoutException at the first problem, so it never returns a
 * partial result. Parse drives a nested Read closure, and both share one cursor and one token
 * counter. Operands queue until an operator token arrives; they are then checked and become an
 * Operation that spans from the first operand to the operator's end. Caps on nesting, token count,
 * operand size, operand count and operator count bound the work on any input.
 */
using System.Globalization;
using System.Text;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Conservative lexer/operator validator used before rewriting a selected content stream.</summary>
internal static class RepairTokens
{
    /// <summary>Operand kinds expected by each accepted content operator.</summary>
    private static readonly Dictionary<string, string> Signatures = new(StringComparer.Ordinal)
    {
        ["q"]="",["Q"]="",["cm"]="nnnnnn",["w"]="n",["J"]="n",["j"]="n",["M"]="n",
        ["d"]="an",["ri"]="/",["i"]="n",["gs"]="/",["m"]="nn",["l"]="nn",
        ["c"]="nnnnnn",["v"]="nnnn",["y"]="nnnn",["h"]="",["re"]="nnnn",
        ["S"]="",["s"]="",["f"]="",["F"]="",["f*"]="",["B"]="",["B*"]="",["b"]="",["b*"]="",
        ["n"]="",["W"]="",["W*"]="",
        ["BT"]="",["ET"]="",["Tc"]="n",["Tw"]="n",["Tz"]="n",["TL"]="n",["Tf"]="/n",
        ["Tr"]="n",["Ts"]="n",["Td"]="nn",["TD"]="nn",["Tm"]="nnnnnn",
        ["T*"]="",["Tj"]="s",["TJ"]="a",["'"]="s",["\""]="nns",
        ["CS"]="/",["cs"]="/",["G"]="n",["g"]="n",["RG"]="nnn",["rg"]="nnn",
        ["K"]="nnnn",["k"]="nnnn",["Do"]="/",["sh"]="/",
        ["MP"]="/",["BMC"]="/",["EMC"]="",["BX"]="",["EX"]=""
    };

    private static bool White(byte c) => c is 0 or 9 or 10 or 12 or 13 or 32;
    private static bool Delimiter(byte c) => White(c) || c is (byte)'%' or (byte)'(' or (byte)')' or (byte)'/' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}';

    public static Operation[] Parse(byte[] bytes)
    {
        int i=0, tokens=0;
        // Consumes white space and % comments, each comment running to the next CR or LF, so a
        // comment may sit between any two tokens.
        void Skip()
        {
            while(i<bytes.Length && (White(bytes[i]) || bytes[i]==(byte)'%'))
                if(White(bytes[i])) i++; else while(i<bytes.Length && bytes[i] is not((byte)'\n' or (byte)'\r'))i++;
        }
        Token Read(int depth)
        {
            // Depth counts array and dictionary nesting, while the token counter is shared across
            // every depth, so two million tokens caps the whole stream rather than one array.
            if(depth>64 || ++tokens>2_000_000) throw new LayoutException("Content token/nesting limit reached.");
            Skip(); int s=i; if(i>=bytes.Length) throw new LayoutException("Content operand is incomplete.");
            // Kind codes: s string, a array, d dictionary, / name, n number, v true/false/null, o
            // operator. A bare word starting with +, -, . or a digit is a number, such as -.5, and
            // any other bare word, such as re, is an operator.
            byte c=bytes[i++]; Token[]? kids=null; char k;
            // A backslash consumes the byte after it, taking CR LF as one, so an escaped
            // parenthesis never changes the balance: (a\)b) closes only at its last parenthesis.
            if(c==(byte)'(')
            { k='s'; int nesting=1; while(i<bytes.Length && nesting>0){byte q=bytes[i++]; if(q==(byte)'\\'){if(i<bytes.Length)if(bytes[i++]==(byte)'\r' && i<bytes.Length && bytes[i]==(byte)'\n')i++;} else if(q==(byte)'(' ){if(++nesting>64)throw new LayoutException("String nesting exceeds 64.");} else if(q==(byte)')')nesting--;}
              if(nesting!=0)throw new LayoutException("A literal string is unterminated.");}
            else if(c==(byte)'<' && (i>=bytes.Length || bytes[i]!=(byte)'<')) { k='s'; while(i<bytes.Length && bytes[i]!=(byte)'>'){byte h=bytes[i++]; if(!White(h)&&!(h is >=(byte)'0' and <=(byte)'9'or >=(byte)'a' and <=(byte)'f'or >=(byte)'A' and <=(byte)'F'))throw new LayoutException("A hexadecimal string is malformed.");} if(i>=bytes.Length)throw new LayoutException("A hexadecimal string is unterminated."); i++; }
            else if(c==(byte)'[' || c==(byte)'<')
            { k=c==(byte)'[' ? 'a' : 'd'; var r=new List<Token>(); if(c==(byte)'<')i++; while(true){Skip(); if(i>=bytes.Length) throw new LayoutException("Array/dictionary operand is unterminated."); if(c==(byte)'[' && bytes[i]==(byte)']'){i++;break;} if(c==(byte)'<'&&bytes[i]==(byte)'>'&&i+1<bytes.Length&&bytes[i+1]==(byte)'>'){i+=2;break;} r.Add(Read(depth+1));} kids=r.ToArray(); }
            else if(c==(byte)'/') { k='/'; while(i<bytes.Length && !Delimiter(bytes[i]))i++; }
            else { if(Delimiter(c)) throw new LayoutException("Unexpected PDF delimiter in content."); while(i<bytes.Length && !Delimiter(bytes[i]))i++; string t=Encoding.Latin1.GetString(bytes,s,i-s); k=c is (byte)'+' or (byte)'-' or (byte)'.' || c is >=(byte)'0' and <=(byte)'9' ? 'n' : t is "true" or "false" or "null" ? 'v' : 'o'; }
            // The 2 MiB check runs only after the whole token is scanned. Value keeps the raw
            // bytes, including delimiters and escapes.
            if(i-s>2_097_152) throw new LayoutException("A content operand exceeds 2 MiB."); return new(s,i,k,Encoding.Latin1.GetString(bytes,s,i-s),kids); }
        var output=new List<Operation>(); var pending=new List<Token>();
        while(true){Skip(); if(i>=bytes.Length)break; var t=Read(0); if(t.Kind!='o'){pending.Add(t); if(pending.Count>64)throw new LayoutException("Too many operands before an operator.");continue;}
            var op=t.Value; if(op is "BI" or "ID" or "EI")throw new LayoutException("Inline-image content is not safely rewritten by this tool. The whole page is held; use a specialist prepress editor.");
            if(op is "BDC" or "DP")throw new LayoutException("Marked content with properties is not qualified for repair; its whole page is held.");
            // Colour-setting operators take a variable operand count, so they need 1 to 32 name or
            // number operands instead of a signature.
            if(op is "SC" or "sc" or "SCN" or "scn") {int count=pending.Count; if(count is<1 or>32 || pending.Any(p=>p.Kind is not ('/' or 'n'))) throw new LayoutException("Colour operands are malformed.");}
            else {if(!Signatures.TryGetValue(op,out var sig))throw new LayoutException("Unsupported content operator '"+op[..Math.Min(60,op.Length)]+"'. The whole page is held.");
                // Each signature character must match the operand kind at the same position, so [3
                // 2] 0 d gives kinds a and n. No signature uses the v or d kinds, so boolean, null
                // and dictionary operands always fail here.
                if(pending.Count!=sig.Length || pending.Where((p,n)=>p.Kind!=sig[n]).Any()) throw new LayoutException("Invalid operands for "+op+". The whole page is held.");}
            // Parsing each number and name rejects exponents, bad # escapes and non-finite values
            // even when the kinds match.
            foreach(var a in pending){ if(a.Kind=='n')a.Number(); if(a.Kind=='/')a.Name(); }
            // Array elements must be numbers, and TJ also accepts strings, as in [(A) -120 (B)]
            // TJ.
            if(op is "TJ" or "d")foreach(var a in pending[0].Children ?? []){if(a.Kind=='n')a.Number();else if(op!="TJ"||a.Kind!='s')throw new LayoutException("Malformed array operands for "+op+".");}
            // The byte range starts at the first operand, so a rewrite can replace the operands
            // and the operator together.
            output.Add(new(pending.Count==0?t.Start:pending[0].Start,t.End,op,[..pending])); pending.Clear(); if(output.Count>200_000)throw new LayoutException("A content stream exceeds 200,000 operators.");
        }
        // Operands left over at the end of the stream mean truncated content.
        if(pending.Count!=0)throw new LayoutException("Content ends with unused operands.");return [..output];
    }
    internal sealed record Token(int Start,int End,char Kind,string Value,Token[]? Children=null)
    {
        /// <summary>
        /// Only a sign and a decimal point are allowed, parsed with the invariant culture, so 1e3
        /// and 1,5 both throw.
        /// </summary>
        public double Number(){if(Kind!='n'||!double.TryParse(Value,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var v)||!double.IsFinite(v))throw new LayoutException("A PDF numeric operand is invalid or non-finite.");return v;}
        /// <summary>
        /// Each #xx escape becomes one character, so /F#201 decodes to /F 1. The decoded name,
        /// slash included, may not exceed 256 characters.
        /// </summary>
        public string Name(){if(Kind!='/')throw new LayoutException("A PDF resource operand is not a name.");var sb=new StringBuilder("/");for(int i=1;i<Value.Length;i++){if(Value[i]!='#')sb.Append(Value[i]);else {if(i+2>=Value.Length||!byte.TryParse(Value.AsSpan(i+1,2),NumberStyles.HexNumber,CultureInfo.InvariantCulture,out var b))throw new LayoutException("A PDF name escape is malformed.");sb.Append((char)b);i+=2;}}if(sb.Length>256)throw new LayoutException("A resource name exceeds 256 characters.");return sb.ToString();}
    }
    /// <summary>
    /// Start and End are byte offsets into the parsed stream, with End exclusive.
    /// </summary>
    internal sealed record Operation(int Start,int End,string Name,Token[] Args);
}
