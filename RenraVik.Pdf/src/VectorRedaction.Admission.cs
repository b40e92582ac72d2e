/*
 * Admits a PDF only when every byte fits a narrow grammar: one classic xref, flat page tree,
 * Courier text and gray rectangles. It turns the file into a page model of text and rectangle
 * paints, and anything else throws a LayoutException through Hold. Inspect runs that admission and
 * lists each text paint as a block with top-left-origin geometry, or returns the rejection
 * message. Prepare re-admits the same source, checks the hash from inspection, and drops every
 * text block wholly inside a chosen field. It then adds a black rectangle per field and writes a
 * fresh file, which is parsed back and compared with an exact schema before its bytes are
 * returned.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RenraVik.Core;
using PdfDict = System.Collections.Generic.Dictionary<string, object?>;
namespace RenraVik.Pdf;
/// <summary>Bounded Courier/gray vector redaction. Always inspect before preparing.</summary>
public static partial class VectorRedaction
{
    /// <summary>
    /// Copied into every receipt that Prepare returns.
    /// </summary>
    public const string Profile="BasicDirectText-1";
    /// <summary>
    /// Returned with every inspection result, admitted or held, so the caller always receives the
    /// scope statement alongside the blocks or the error.
    /// </summary>
    public const string Scope="Canonical Courier/WinAnsi printable ASCII text and filled gray rectangles only. Every page must have an upright unit MediaBox and matching page boxes; one classic cross-reference revision is required. Text blocks are removed in full. Every page is rebuilt from admitted surviving text and rectangles. Original metadata, tags, names, outlines and private application data are discarded. Images, Forms, embedded/custom fonts, annotations, transparency, clipping and unsupported operators hold the entire document. Existing source/history stays private; deliver only the exact recipient PDF. Surviving context and layout can still disclose information.";
    /// <summary>
    /// Every rejection goes through here; Inspect catches LayoutException and turns its message
    /// into a non-admitted result.
    /// </summary>
    static LayoutException Hold(string message)=>new("Vector redaction held: "+message);
    /// <summary>
    /// The six PDF whitespace bytes: NUL, tab, line feed, form feed, carriage return and space.
    /// </summary>
    static bool White(byte b)=>b is 0 or 9 or 10 or 12 or 13 or 32;
    /// <summary>
    /// A bare token or a name ends at the first whitespace or delimiter byte.
    /// </summary>
    static bool Delimiter(byte b)=>White(b)||b is (byte)'%'||b is (byte)'('||b is (byte)')'||b is (byte)'/'||b is (byte)'<'||b is (byte)'>'||b is (byte)'['||b is (byte)']'||b is (byte)'{'||b is (byte)'}';
    /// <summary>
    /// These casts turn a type mismatch in the parsed tree into a hold instead of an
    /// InvalidCastException.
    /// </summary>
    static PdfDict Dict(object? value)=>value as PdfDict??throw Hold("An expected PDF dictionary is absent.");
    static object[] Array(object? value)=>value as object[]??throw Hold("An expected PDF array is absent.");
    static double Number(object? value)=>value is double d?d:throw Hold("An expected numeric value is absent.");
    /// <summary>
    /// Requires a whole number inside [min,max]; 3.0 passes as 3, while 3.5 or a value outside the
    /// range holds.
    /// </summary>
    static int Integer(object? value,int min,int max)
    {double v=Number(value);if(v<min||v>max||v!=Math.Truncate(v))throw Hold("An integer is outside its allowed range.");return (int)v;}
    /// <summary>
    /// An absent key reads as null, exactly like an explicit PDF null value.
    /// </summary>
    static object? Get(PdfDict dictionary,string key)=>dictionary.TryGetValue(key,out var v)?v:null;
    /// <summary>
    /// Structural comparison: byte strings by content, arrays by position, dictionaries by key set
    /// and values, numbers within 1e-8; Ref, Name and booleans fall to value equality.
    /// </summary>
    static bool Equal(object? a,object? b)=>a switch{
        byte[] x when b is byte[] y=>x.SequenceEqual(y),
        object[] x when b is object[] y=>x.Length==y.Length&&x.Zip(y).All(p=>Equal(p.First,p.Second)),
        PdfDict x when b is PdfDict y=>x.Count==y.Count&&x.All(p=>y.ContainsKey(p.Key)&&Equal(p.Value,y[p.Key])),
        double x when b is double y=>Math.Abs(x-y)<=1e-8,
        _=>Equals(a,b)};
    /// <summary>
    /// Ref carries only an object number because the reader forms references solely from the "n 0
    /// R" pattern; DataStream keeps the raw, still-encoded stream bytes.
    /// </summary>
    sealed record Ref(int Number);sealed record Name(string Value);sealed record DataStream(PdfDict Dictionary,byte[] Data);
    /// <summary>
    /// Tokenizer over one byte slice; Position is shared with callers, which save and restore it to
    /// backtrack.
    /// </summary>
    sealed class Reader
    {
        /// <summary>
        /// Counts Value calls over this reader's lifetime, capping the total at 100,000.
        /// </summary>
        int count;
        /// <summary>
        /// Plain decimal notation only, with no exponent; the timeout bounds regex matching time.
        /// </summary>
        static readonly Regex NumberPattern = new("^[+-]?(?:\\d+(?:\\.\\d*)?|\\.\\d+)$",RegexOptions.CultureInvariant,TimeSpan.FromSeconds(1));
        public Reader(byte[] data){Data=data;}
        public byte[] Data{get;}
        public int Position{get;set;}
        public void Skip()
        {
            while(Position<Data.Length)
            {
                if(White(Data[Position])){Position++;continue;}
                // A comment runs from % to the next CR or LF, which the following pass then skips
                // as whitespace.
                if(Data[Position]!=(byte)'%') break;
                while(Position<Data.Length&&Data[Position] is not (10 or 13))Position++;
            }
        }
        public string Word()
        {
            Skip();var s=Position;
            while(Position<Data.Length&&!Delimiter(Data[Position]))Position++;
            // An empty token means the next byte is a delimiter Word cannot consume.
            if(s==Position||Position-s>0x100000) throw Hold("Invalid or oversized PDF token.");
            // Latin-1 maps each byte to one char, so tokens keep their bytes unchanged.
            return Encoding.Latin1.GetString(Data,s,Position-s);
        }
        /// <summary>
        /// Compares without advancing; a token that would run past the end never matches.
        /// </summary>
        bool At(string token)=>Position+token.Length<=Data.Length&&Data.AsSpan(Position,token.Length).SequenceEqual(Encoding.ASCII.GetBytes(token));
        public object? Value(int depth=0)
        {
            Skip();
            // Depth stops deep nesting, and the count stops long flat token runs.
            if(depth>32||++count>100000||Position>=Data.Length) throw Hold("PDF nesting/token boundary exceeded.");
            if(At("<<")){Position+=2;var d=new PdfDict(StringComparer.Ordinal);
                // Keys must be names and unique, so a second /Type in one dictionary holds rather
                // than letting a later value win.
                while(true){Skip();if(At(">>")){Position+=2;return d;}if(Value(depth+1) is not Name key||d.ContainsKey(key.Value))throw Hold("Dictionary keys must be unique PDF names.");d[key.Value]=Value(depth+1);}}
            var b=Data[Position++];
            if(b==(byte)'['){var a=new List<object?>();while(true){Skip();if(Position>=Data.Length)throw Hold("Unterminated array.");if(Data[Position]==(byte)']'){Position++;return a.ToArray();}a.Add(Value(depth+1));}}
            // Rejects #-escapes and any byte outside 33–126, so every name is stored exactly as
            // written.
            if(b==(byte)'/'){int s=Position;while(Position<Data.Length&&!Delimiter(Data[Position]))Position++;var raw=Data[s..Position];if(raw.Length==0||raw.Any(c=>c<33||c>126||c=='#'))throw Hold("Escaped or noncanonical names are outside this profile.");return new Name(Encoding.ASCII.GetString(raw));}
            if(b==(byte)'('){var raw=new List<byte>();int balance=1;
                while(Position<Data.Length){byte c=Data[Position++];
                    if(c==(byte)'\\'){if(Position>=Data.Length)break;byte e=Data[Position++];
                        // Up to three octal digits: \101 gives 65, and \777 gives 511 masked to
                        // 255.
                        if(e is >=(byte)'0' and <=(byte)'7'){int v=e-48,n=1;while(n<3&&Position<Data.Length&&Data[Position] is >=(byte)'0' and <=(byte)'7'){v=v*8+Data[Position++]-48;n++;}raw.Add((byte)(v&255));}
                        else if(e is (byte)'\n'or(byte)'\r'){if(e==13&&Position<Data.Length&&Data[Position]==10)Position++;}
                        else raw.Add(e switch{(byte)'n'=>(byte)'\n',(byte)'r'=>(byte)'\r',(byte)'t'=>(byte)'\t',(byte)'b'=>(byte)8,(byte)'f'=>(byte)12,var other=>other});}
                    else if(c==(byte)'(') {if(++balance>32)throw Hold("Literal-string nesting exceeds 32.");raw.Add(c);}
                    else if(c==(byte)')'){if(--balance==0)return raw.ToArray();raw.Add(c);}
                    else raw.Add(c);
                    if(raw.Count>0x100000)throw Hold("A source string exceeds 1 MiB.");}
                throw Hold("Unterminated literal string.");}
            if(b==(byte)'<'){var sb=new StringBuilder();bool closed=false;while(Position<Data.Length){byte c=Data[Position++];if(c==(byte)'>'){closed=true;break;}if(White(c))continue;if(!(c is >=(byte)'0'and<=(byte)'9'or>=(byte)'A'and<=(byte)'F'or>=(byte)'a'and<=(byte)'f'))throw Hold("Malformed hex string.");sb.Append((char)c);if(sb.Length>2097152)throw Hold("A hex string exceeds 1 MiB.");}
                // Whitespace between digits is ignored, and an odd digit count gets a trailing 0,
                // so <ABC> decodes as the two bytes AB and C0.
                if(!closed)throw Hold("Unterminated hex string.");if(sb.Length%2!=0)sb.Append('0');return Convert.FromHexString(sb.ToString());}
            // Steps back so Word re-reads the byte just consumed as the start of a bare token.
            Position--;var t=Word();
            // Only null, true, false and plain numbers are values here, and any other word holds.
            // A positive integer without a dot may start a reference: "12 0 R" becomes Ref(12),
            // while "0", "-3" and "12.0" stay numbers.
            return t switch{"null"=>null,"true"=>true,"false"=>false,_=>NumberPattern.IsMatch(t)&&double.TryParse(t,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var v)&&double.IsFinite(v)&&Math.Abs(v)<=1e8 ? (!t.Contains('.')&&v>0&&v==Math.Truncate(v)?TryRef(v):v):throw Hold("Unsupported or excessive PDF value.")};
        }
        /// <summary>
        /// Looks ahead for "0 R"; if the next words differ or cannot be read, Position is restored
        /// so "1 0 0 1" still parses as four numbers.
        /// </summary>
        object TryRef(double value){int p=Position;try{if(Word()=="0"&&Word()=="R")return new Ref((int)value);}catch(LayoutException){}Position=p;return value;}
        /// <summary>
        /// Only whitespace and comments may remain after the last parsed item.
        /// </summary>
        public void End(){Skip();if(Position!=Data.Length)throw Hold("Unexplained physical file bytes.");}
    }
    /// <summary>
    /// Objects maps object numbers 1 to Size−1 onto their parsed values.
    /// </summary>
    sealed record Envelope(Dictionary<int,object?> Objects,PdfDict Trailer)
    {
        /// <summary>
        /// Follows one level of reference; Walk has already confirmed every Ref names a present
        /// object, so the lookup finds it.
        /// </summary>
        public object? Resolve(object? value)=>value is Ref r?Objects[r.Number]:value;
    }
    static Envelope ReadEnvelope(byte[] data)
    {
        // 0x1000000 bytes is 16 MiB.
        if(data.Length is < 1 or >0x1000000)throw Hold("Source exceeds the 16 MiB profile limit.");
        string text=Encoding.Latin1.GetString(data);var header=Regex.Match(text,@"\A%PDF-1\.[4-7]\r?\n",RegexOptions.CultureInvariant,TimeSpan.FromSeconds(1));
        // startxref must begin a line and be followed only by its offset, %%EOF and optional line
        // ends at the very end of the file.
        var sx=Regex.Match(text,@"(?<=\n)startxref[\r\n ]+(\d+)[\r\n ]+%%EOF[\r\n]*\z",RegexOptions.CultureInvariant,TimeSpan.FromSeconds(1));
        // The xref offset must lie after the header and before startxref.
        if(!header.Success||!sx.Success||!int.TryParse(sx.Groups[1].Value,out int xref)||xref<header.Length||xref>=sx.Index)throw Hold("Use a single canonical classic-xref PDF revision.");
        if(!data.AsSpan(xref,Math.Min(4,data.Length-xref)).SequenceEqual("xref"u8))throw Hold("startxref must point to the exact xref keyword.");
        // Exactly one subsection starting at object 0; its count includes the free head entry, so
        // 2–10001 means 1–10,000 real objects.
        var x=new Reader(data[xref..sx.Index]);if(x.Word()!="xref"||x.Word()!="0"||!int.TryParse(x.Word(),out int total)||total is<2 or>10001)throw Hold("Use one complete classic xref subsection with at most 10,000 objects.");
        if(x.Position<x.Data.Length&&x.Data[x.Position]==13)x.Position++;if(x.Position>=x.Data.Length||x.Data[x.Position++]!=10)throw Hold("The classic xref subsection header must end on its own line.");
        var offsets=new List<int>();for(int i=0;i<total;i++){if(x.Position+20>x.Data.Length)throw Hold("A classic xref row is truncated.");var row=x.Data.AsSpan(x.Position,20);x.Position+=20;
            // Each row is 20 bytes: ten offset digits, space, five generation digits, space, type
            // letter, then either space LF or CR LF.
            if(row[10]!=' '||row[16]!=' '||row[19]!=10||row[18] is not ((byte)'\r'or(byte)' '))throw Hold("Classic xref entries must use exact 20-byte rows.");
            string offsetText=Encoding.ASCII.GetString(row[..10]),generationText=Encoding.ASCII.GetString(row[11..16]),kind=((char)row[17]).ToString();
            if(offsetText.Length!=10||!offsetText.All(char.IsAsciiDigit)||generationText.Length!=5||!generationText.All(char.IsAsciiDigit)||!int.TryParse(offsetText,out int offset))throw Hold("Malformed classic xref entry.");
            // Entry 0 must be the conventional free-list head and adds no offset.
            if(i==0){if(offsetText!="0000000000"||generationText!="65535"||kind!="f")throw Hold("Invalid free-head xref entry.");continue;}
            if(generationText!="00000"||kind!="n")throw Hold("Free objects and nonzero object generations are outside this profile.");offsets.Add(offset);}
        // Parsing the trailer with this reader and calling End leaves no room for bytes between
        // the trailer and startxref.
        if(x.Word()!="trailer")throw Hold("Missing trailer.");var trailer=Dict(x.Value());x.End();
        // Size must equal the xref count and Root must be a reference.
        if(!Only(trailer,"Size","Root","Info","ID")||Integer(Get(trailer,"Size"),2,10001)!=total||Get(trailer,"Root") is not Ref)throw Hold("Unsupported, incremental, encrypted or hybrid trailer.");
        // Offsets must be strictly increasing, lie after the header and end before the xref.
        if(!offsets.SequenceEqual(offsets.Distinct().Order())||offsets[0]<header.Length||offsets[^1]>=xref)throw Hold("Duplicate, unordered or invalid object offsets.");
        // Between the header and the first object only whitespace and comments may appear.
        var prefix=new Reader(data[header.Length..offsets[0]]);prefix.End();
        // Each object's slice runs from its offset to the next object's offset, or to the xref for
        // the last one, so every byte belongs to exactly one object.
        var objects=new Dictionary<int,object?>();for(int i=1;i<total;i++){int end=i<total-1?offsets[i]:xref;var r=new Reader(data[offsets[i-1]..end]);
            // The slice must begin with a digit and with "i 0 obj", tying object number i to the
            // i-th xref row.
            if(r.Data.Length==0||r.Data[0] is <(byte)'0'or>(byte)'9'||r.Word()!=i.ToString(CultureInfo.InvariantCulture)||r.Word()!="0"||r.Word()!="obj")throw Hold("Object identity differs from its exact xref offset.");
            object? value=r.Value();var keyword=r.Word();
            // Length must be a direct integer, so an indirect length holds; one optional CR and a
            // required LF follow "stream", and exactly Length bytes must be followed by endstream.
            if(keyword=="stream"){var dictionary=Dict(value);if(Integer(Get(dictionary,"Length"),0,1<<24) is var length){if(r.Position<r.Data.Length&&r.Data[r.Position]==13)r.Position++;if(r.Position>=r.Data.Length||r.Data[r.Position++]!=10||length>r.Data.Length-r.Position)throw Hold("Invalid stream start or Length.");var raw=r.Data[r.Position..(r.Position+length)];r.Position+=length;if(r.Word()!="endstream")throw Hold("Declared stream Length does not reach endstream.");value=new DataStream(dictionary,raw);keyword=r.Word();}}
            if(keyword!="endobj")throw Hold("Invalid object boundary.");r.End();objects[i]=value;}
        // Every object and the trailer are walked so that Resolve never meets a dangling
        // reference.
        Walk(trailer,objects);foreach(object? o in objects.Values)Walk(o,objects);return new(objects,trailer);
    }
    /// <summary>
    /// Checks reference targets and nesting depth across the whole parsed tree; stream data bytes
    /// are not inspected, only their dictionaries.
    /// </summary>
    static void Walk(object? value,Dictionary<int,object?> objects,int depth=0)
    {
        if(depth>32)throw Hold("Object-tree nesting limit.");
        if(value is Ref r&& !objects.ContainsKey(r.Number))throw Hold("A PDF reference is dangling.");
        if(value is DataStream s){Walk(s.Dictionary,objects,depth+1);return;}
        if(value is PdfDict d)foreach(object? child in d.Values)Walk(child,objects,depth+1);
        else if(value is object[] a)foreach(object? child in a)Walk(child,objects,depth+1);
    }
    /// <summary>
    /// Decodes the Deflate bit structure without keeping output, only counting decoded bytes, so
    /// malformed or oversized data holds before ZLibStream runs; Decode compares the count with the
    /// real output.
    /// </summary>
    static int ValidateDeflate(byte[] bytes)
    {
        // Base values and extra-bit counts for Deflate length symbols 257–285 and distance symbols
        // 0–29.
        var b=new Bits(bytes);int output=0,symbols=0,blocks=0;bool final;int[] lbase={3,4,5,6,7,8,9,10,11,13,15,17,19,23,27,31,35,43,51,59,67,83,99,115,131,163,195,227,258},lx={0,0,0,0,0,0,0,0,1,1,1,1,2,2,2,2,3,3,3,3,4,4,4,4,5,5,5,5,0},dbase={1,2,3,4,5,7,9,13,17,25,33,49,65,97,129,193,257,385,513,769,1025,1537,2049,3073,4097,6145,8193,12289,16385,24577},dx={0,0,0,0,1,1,2,2,3,3,4,4,5,5,6,6,7,7,8,8,9,9,10,10,11,11,12,12,13,13};
        do{
            if(++blocks>100000)throw Hold("Deflate block count limit.");final=b.Read(1)!=0;int type=b.Read(2);
            // Stored block: after byte alignment, LEN and its complement NLEN must XOR to 0xFFFF,
            // and LEN raw bytes are skipped.
            if(type==0){b.Align();int n=b.Read(16),ones=b.Read(16);if((n^ones)!=0xffff)throw Hold("Invalid stored Deflate block length.");b.SkipBytes(n);output+=n;}
            else if(type is 1 or 2){int[] lit,dist;if(type==1){lit=Enumerable.Range(0,288).Select(i=>i<=143?8:i<=255?9:i<=279?7:8).ToArray();dist=Enumerable.Repeat(5,32).ToArray();}
                else{int hlit=b.Read(5)+257,hdist=b.Read(5)+1,hclen=b.Read(4)+4;if(hlit>286)throw Hold("Reserved Deflate literal code count.");int[] order={16,17,18,0,8,7,9,6,10,5,11,4,12,3,13,2,14,1,15},lens=new int[19];for(int i=0;i<hclen;i++)lens[order[i]]=b.Read(3);var code=new Huffman(lens);var all=new List<int>();while(all.Count<hlit+hdist){int s=code.Read(b);if(s<=15)all.Add(s);else{int n,v;if(s==16){if(all.Count==0)throw Hold("Deflate repeats an absent code length.");n=b.Read(2)+3;v=all[^1];}else if(s==17){n=b.Read(3)+3;v=0;}else if(s==18){n=b.Read(7)+11;v=0;}else throw Hold("Invalid Deflate length-code symbol.");if(all.Count+n>hlit+hdist)throw Hold("Deflate code-length run exceeds its table.");all.AddRange(Enumerable.Repeat(v,n));}}
                    // Without a code for symbol 256 the block could never end.
                    lit=all.Take(hlit).ToArray();dist=all.Skip(hlit).ToArray();if(lit[256]==0)throw Hold("Deflate tree lacks an end-of-block symbol.");}
                var litCode=new Huffman(lit);var distCode=new Huffman(dist);
                // A copy may reach back no further than bytes already produced and no more than
                // the 32 KiB window; output holds above 1 MiB.
                while(true){if(++symbols>2000000)throw Hold("Deflate symbol budget exceeded.");int s=litCode.Read(b);if(s==256)break;if(s<256)output++;else{int c=s-257;if(c<0||c>=lbase.Length)throw Hold("Reserved Deflate length symbol.");int length=lbase[c]+b.Read(lx[c]),ds=distCode.Read(b);if(ds>=dbase.Length)throw Hold("Reserved Deflate distance symbol.");int distance=dbase[ds]+b.Read(dx[ds]);if(distance>output||distance>32768)throw Hold("Deflate copy distance refers outside prior output.");output+=length;}if(output>0x100000)throw Hold("Decoded page exceeds 1 MiB.");}
            }else throw Hold("Reserved Deflate block type.");
            if(output>0x100000)throw Hold("Decoded page exceeds 1 MiB.");
        }while(!final);
        // After the final block, the aligned bit position must land exactly on the end of the
        // input, so appended data holds.
        b.Align();if(b.Position!=bytes.Length*8)throw Hold("Trailing or concatenated Deflate payload.");return output;
    }
    /// <summary>
    /// Hands the decompressor one byte per read, keeping the source position close to the bytes it
    /// has actually taken, which Decode compares with the input length.
    /// </summary>
    sealed class BytewiseStream(byte[] bytes):MemoryStream(bytes)
    {
        public override int Read(byte[] buffer,int offset,int count)=>base.Read(buffer,offset,Math.Min(1,count));
        public override int Read(Span<byte> buffer)=>base.Read(buffer[..Math.Min(1,buffer.Length)]);
    }
    /// <summary>
    /// Reads bits least-significant first within each byte; bytes {0x05} read with Read(3) give
    /// bits 1,0,1, so 5.
    /// </summary>
    sealed class Bits(byte[] bytes)
    {
        public int Position;
        public int Read(int count)
        {
            if(count<0||count>16||Position+count>bytes.Length*8)throw Hold("Truncated Deflate structure.");
            int v=0;for(int i=0;i<count;i++){v|=((bytes[Position/8]>>(Position%8))&1)<<i;Position++;}return v;
        }
        /// <summary>
        /// Rounds up to the next byte boundary: position 13 becomes 16, and 16 stays 16.
        /// </summary>
        public void Align()=>Position=((Position+7)/8)*8;
        public void SkipBytes(int count){if(count<0||Position+count*8>bytes.Length*8)throw Hold("Stored Deflate block exceeds its input.");Position+=count*8;}
    }
    /// <summary>
    /// Canonical Huffman decoder keyed by code length and bit-reversed code value.
    /// </summary>
    sealed class Huffman
    {
        readonly Dictionary<(int L,int C),int> codes=new();readonly int maximum;
        public Huffman(int[] lengths)
        {
            if(lengths.Any(n=>n<0||n>15))throw Hold("Invalid Deflate Huffman length.");maximum=lengths.Max();
            var count=new int[16];foreach(int n in lengths)if(n>0)count[n]++;
            // Kraft check: each length level doubles the available codes and subtracts those used;
            // a negative remainder means more codes than bit patterns.
            int left=1;for(int n=1;n<=15;n++){left=(left*2)-count[n];if(left<0)throw Hold("Oversubscribed Deflate Huffman tree.");}
            // Canonical first codes per length: lengths {2,1,3,3} give next[1]=0, next[2]=2,
            // next[3]=6, so symbol 1 gets 0, symbol 0 gets 10, symbols 2 and 3 get 110 and 111.
            var next=new int[16];int code=0;for(int n=1;n<=15;n++){code=(code+count[n-1])<<1;next[n]=code;}
            // Codes are stored reversed because Deflate sends Huffman codes most-significant bit
            // first inside an LSB-first stream.
            for(int i=0;i<lengths.Length;i++)if(lengths[i]!=0){int c=next[lengths[i]]++,reversed=0;for(int n=0;n<lengths[i];n++){reversed=(reversed<<1)|(c&1);c>>=1;}codes[(lengths[i],reversed)]=i;}
        }
        public int Read(Bits bits)
        {
            int value=0;
            // Each new bit goes above the earlier ones, rebuilding the reversed code one length at
            // a time until a stored (length, code) pair matches.
            for(int length=1;length<=maximum;length++){value|=bits.Read(1)<<(length-1);if(codes.TryGetValue((length,value),out int symbol))return symbol;}
            throw Hold("Invalid Deflate Huffman symbol.");
        }
    }
    /// <summary>
    /// Returns the page's content bytes, inflated when a FlateDecode filter is present, with
    /// decoded size limited to 1 MiB.
    /// </summary>
    static byte[] Decode(DataStream stream)
    {
        if(!Only(stream.Dictionary,"Length","Filter"))throw Hold("Content streams need only Length and optional FlateDecode.");
        if(!stream.Dictionary.ContainsKey("Filter"))return stream.Data.Length>0x100000?throw Hold("Decoded page exceeds 1 MiB."):stream.Data;
        if(!IsName(Get(stream.Dictionary,"Filter"),"FlateDecode"))throw Hold("Unsupported content filter.");
        byte[] z=stream.Data;
        // zlib header rules: method 8, window field at most 7, header check divisible by 31, and
        // no preset dictionary flag.
        if(z.Length<6||(z[0]&15)!=8||(z[0]>>4)>7||(((z[0]<<8)+z[1])%31)!=0||(z[1]&32)!=0)throw Hold("Invalid or dictionary-dependent zlib header.");
        // The first two bytes are the zlib header and the last four the Adler-32 checksum, so only
        // the middle is raw Deflate.
        int stored=ValidateDeflate(z[2..^4]);
        using var s=new BytewiseStream(z);using var streamInflater=new ZLibStream(s,CompressionMode.Decompress);using var m=new MemoryStream();byte[] buffer=new byte[8192];int n;
        while((n=streamInflater.Read(buffer))>0){if(m.Length+n>0x100000)throw Hold("Decoded page exceeds 1 MiB.");m.Write(buffer,0,n);}byte[] output=m.ToArray();
        // Recomputes Adler-32 over the inflated bytes and compares it with the big-endian trailer.
        uint a=1,b=0;foreach(byte c in output){a=(a+c)%65521;b=(b+a)%65521;}uint expected=(uint)((z[^4]<<24)|(z[^3]<<16)|(z[^2]<<8)|z[^1]);
        // The decompressor must consume the full input, and its output must match both the
        // pre-validated length and the checksum.
        if(s.Position!=z.Length||output.Length!=stored||((b<<16)|a)!=expected)throw Hold("Flate content is truncated, concatenated or has trailing payload.");
        return output;
    }
    static bool IsName(object? value,string name)=>value is Name n&&n.Value==name;
    abstract record Paint;
    sealed record TextPaint(string Text,double X,double Y,double Size,double Gray):Paint;
    sealed record RectPaint(double X,double Y,double Width,double Height,double Gray):Paint;
    sealed record Page(double Width,double Height,Paint[] Paints);
    sealed record Model(Page[] Pages);
    /// <summary>
    /// Accepts only a sequence of q…Q groups, each either one fully reset text show or one filled
    /// gray rectangle; any other operator or order holds.
    /// </summary>
    static Paint[] ParsePaints(byte[] bytes,HashSet<string> fonts)
    {
        var reader=new Reader(bytes);var paints=new List<Paint>();
        void Q(string op){if(reader.Word()!=op)throw Hold("Content is outside the self-contained text/gray-rectangle profile.");}
        // S demands an exact operand value, so text state such as Tz must be written out as 100
        // rather than inherited.
        double N(){double v=Number(reader.Value());if(Math.Abs(v)>200000)throw Hold("Excessive content geometry.");return v;}void S(double expected){if(N()!=expected)throw Hold("Text state must be explicitly reset to the admitted values.");}
        // A group starting with BT must name a font from this page's resources and contain exactly
        // Tf, g, the six zeroed or default state operators, an unscaled Tm matrix, one printable
        // string, Tj and ET.
        do{reader.Skip();if(reader.Position==bytes.Length)return paints.ToArray();Q("q");int start=reader.Position;if(reader.Word()=="BT"){if(reader.Value() is not Name font||!fonts.Contains(font.Value))throw Hold("Text references a noncanonical font.");double size=N();Q("Tf");double gray=N();Q("g");foreach((double v,string op) in new[]{(0.0,"Tc"),(0,"Tw"),(100.0,"Tz"),(0,"TL"),(0,"Tr"),(0,"Ts")}){S(v);Q(op);}foreach(double v in new[]{1,0,0,1})S(v);double x=N(),y=N();Q("Tm");if(reader.Value() is not byte[] text||text.Length is <1 or>1000||text.Any(c=>c is <32 or >126))throw Hold("Text must be one printable ASCII string of 1–1,000 characters.");Q("Tj");Q("ET");if(size<4||size>144||gray<0||gray>1)throw Hold("Unsupported text size or gray paint.");paints.Add(new TextPaint(Encoding.ASCII.GetString(text),x,y,size,gray));}
            else{reader.Position=start;double g=N();Q("g");double x=N(),y=N(),width=N(),height=N();Q("re");Q("f");if(g<0||g>1||width<=0||height<=0)throw Hold("Gray rectangles require positive dimensions.");paints.Add(new RectPaint(x,y,width,height,g));}Q("Q");
        }while(paints.Count<=5000);throw Hold("Paint-object limit exceeded.");
    }
    /// <summary>
    /// Runs the whole admission: envelope, catalog, flat page tree, then per-page boxes, resources,
    /// fonts and content, returning only geometry and paints; keys such as Metadata or Outlines are
    /// allowed but never read, so they do not reach the model.
    /// </summary>
    static Model Admit(byte[] bytes)
    {
        var env=ReadEnvelope(bytes);var root=Dict(env.Resolve(Get(env.Trailer,"Root")));
        if(!IsName(Get(root,"Type"),"Catalog")||!Only(root,"Type","Pages","Metadata","Names","Outlines","PageLabels","MarkInfo","StructTreeRoot","Lang","ViewerPreferences"))throw Hold("Catalog has unsupported visual, interactive or extension semantics.");
        var pages=Dict(env.Resolve(Get(root,"Pages")));var kids=Array(Get(pages,"Kids"));
        // Count must equal the number of Kids, each kid a distinct reference, with no nested Pages
        // nodes.
        if(pages.Count!=3||!Only(pages,"Type","Kids","Count")||!IsName(Get(pages,"Type"),"Pages")||Integer(Get(pages,"Count"),1,50)!=kids.Length||kids.Any(k=>k is not Ref)||kids.Distinct().Count()!=kids.Length)throw Hold("Use a flat complete page tree of 1–50 distinct pages.");
        var model=new List<Page>();int streamBytes=0,paintCount=0;
        // Parent must be the same reference the catalog uses for Pages.
        foreach(object kid in kids){var page=Dict(env.Resolve(kid));if(!IsName(Get(page,"Type"),"Page")||!Equals(Get(page,"Parent"),Get(root,"Pages"))||!Only(page,"Type","Parent","MediaBox","CropBox","TrimBox","BleedBox","Rotate","UserUnit","Resources","Contents","Metadata","PieceInfo","StructParents","Thumb"))throw Hold("Page has unsupported keys or inconsistent parent identity.");
            var box=Array(Get(page,"MediaBox"));if(box.Length!=4||Number(box[0])!=0||Number(box[1])!=0||Number(box[2])<20||Number(box[2])>5669.3||Number(box[3])<20||Number(box[3])>5669.3)throw Hold("Use zero-origin bounded MediaBoxes.");
            // Rotate defaults to 0 and UserUnit to 1, and any Crop, Trim or Bleed box present must
            // equal the MediaBox.
            if(Number(Get(page,"Rotate") ?? 0.0)!=0||Number(Get(page,"UserUnit") ?? 1.0)!=1||new[]{"CropBox","TrimBox","BleedBox"}.Any(k=>page.ContainsKey(k)&&!Equal(page[k],box)))throw Hold("Use upright unit pages with matching page boxes.");
            // Resources may hold only the Font dictionary, so XObjects, patterns and graphics
            // states never appear.
            var resources=Dict(env.Resolve(Get(page,"Resources")));if(resources.Count!=1||!resources.ContainsKey("Font"))throw Hold("Only canonical fonts are admitted; images, Forms, patterns, transparency and colour overrides are held.");
            var fonts=Dict(env.Resolve(resources["Font"]));if(fonts.Count is <1 or>16)throw Hold("Invalid font resources.");
            foreach(object? f in fonts.Values){var fd=Dict(env.Resolve(f));if(fd.Count!=4||!Only(fd,"Type","Subtype","BaseFont","Encoding")||!IsName(Get(fd,"Type"),"Font")||!IsName(Get(fd,"Subtype"),"Type1")||!IsName(Get(fd,"BaseFont"),"Courier")||!IsName(Get(fd,"Encoding"),"WinAnsiEncoding"))throw Hold("Only exact Courier/WinAnsi definitions are admitted; embedded fonts, custom maps and font payloads are held.");}
            // Contents must resolve to one stream, so an array of streams holds; decoded bytes and
            // paints are also budgeted across the whole document.
            if(env.Resolve(Get(page,"Contents")) is not DataStream contents)throw Hold("Each page needs one content stream.");byte[] decoded=Decode(contents);streamBytes+=decoded.Length;var paints=ParsePaints(decoded,fonts.Keys.ToHashSet(StringComparer.Ordinal));paintCount+=paints.Length;if(streamBytes>0x1000000||paintCount>5000)throw Hold("Whole-document decoded/paint budget exceeded.");model.Add(new(Number(box[2]),Number(box[3]),paints));}
        return new(model.ToArray());
    }
    readonly record struct Bounds(double X0,double Y0,double X1,double Y1)
    {public bool Intersects(Bounds b)=>X0<b.X1&&X1>b.X0&&Y0<b.Y1&&Y1>b.Y0;public bool Contains(Bounds b)=>X0<=b.X0&&Y0<=b.Y0&&X1>=b.X1&&Y1>=b.Y1;}
    /// <summary>
    /// Text extent assumes Courier's fixed advance of 0.6 of the size per character plus margins:
    /// size 10, "AB" at (100,200) gives (97.5,196)–(114.5,211).
    /// </summary>
    static Bounds Box(Paint paint)=>paint switch{TextPaint t=>new(t.X-t.Size*.25,t.Y-t.Size*.4,t.X+t.Size*(.6*t.Text.Length+.25),t.Y+t.Size*1.1),RectPaint r=>new(r.X,r.Y,r.X+r.Width,r.Y+r.Height),_=>throw Hold("Unknown paint model.")};
    /// <summary>
    /// Block ids use 1-based page and paint indexes, counting rectangles too, so a text paint after
    /// one rectangle on page one is "p1-b2"; y is flipped to a top-left origin with Height−Y1.
    /// </summary>
    static VectorRedactionInspection Inspection(PdfJob job,Model model)=>new(job.Sha256,true,new[] {Scope},model.Pages.SelectMany((p,pi)=>p.Paints.Select((paint,index)=>(paint,index)).Where(x=>x.paint is TextPaint).Select(x=>{var b=Box(x.paint);return new VectorRedactionBlock($"p{pi+1}-b{x.index+1}",pi,Units.Mm(b.X0),Units.Mm(p.Height-b.Y1),Units.Mm(b.X1-b.X0),Units.Mm(b.Y1-b.Y0));})).ToArray());
    public static VectorRedactionInspection Inspect(PdfJob job)
    {
        // Only parsing and format exceptions become a held result; any other exception propagates
        // to the caller.
        try{return Inspection(job,Admit(job.SourceBytes()));}catch(Exception e) when(e is LayoutException or InvalidDataException or FormatException or OverflowException)
        {return new(job.Sha256,false,new[] {e.Message,Scope},System.Array.Empty<VectorRedactionBlock>());}
    }
    public static VectorRedactionPrepared Prepare(PdfJob job,IReadOnlyList<VectorRedactionField> fields,string expectedSourceSha256)
    {
        // The hash given from inspection must equal the job's current hash, ordinally.
        if(!string.Equals(expectedSourceSha256,job.Sha256,StringComparison.Ordinal))throw Hold("Source changed after inspection.");
        var model=Admit(job.SourceBytes());var inspection=Inspection(job,model);if(fields.Count is <1 or>200)throw Hold("Choose 1–200 fixed fields.");
        var selected=new HashSet<(int,int)>();var defining=new HashSet<string>(StringComparer.Ordinal);
        foreach(VectorRedactionField field in fields)
        {
            if(field.Page<0||field.Page>=model.Pages.Length||new[]{field.X,field.Y,field.Width,field.Height}.Any(n=>!double.IsFinite(n)))throw Hold("A field refers to invalid page geometry.");
            // Field geometry is converted with Units.Pt into page units before any comparison.
            var page=model.Pages[field.Page];double x=Units.Pt(field.X),y=Units.Pt(field.Y),width=Units.Pt(field.Width),height=Units.Pt(field.Height);
            if(x<0||y<0||width<=0||height<=0||x+width>page.Width+.00001||y+height>page.Height+.00001)throw Hold("Fields must lie within the full physical page.");
            // Fields use a top-left origin: page height 792, y 72, height 36 gives a zone from 684
            // to 720.
            var zone=new Bounds(x,page.Height-y-height,x+width,page.Height-y);bool hit=false;
            // Every paint the zone touches must be text lying wholly inside it; one field may
            // select several blocks, and the set removes repeats when fields overlap.
            for(int i=0;i<page.Paints.Length;i++){var paint=page.Paints[i];var box=Box(paint);if(zone.Intersects(box)){if(paint is not TextPaint text)throw Hold("A field overlaps surviving vector artwork. Choose a safe text field.");if(!zone.Contains(box))throw Hold("Expand the fixed field to include the complete conservative text block.");selected.Add((field.Page,i));defining.Add(text.Text);hit=true;}}
            if(!hit)throw Hold("A field contains no complete admitted text block.");
        }
        if(selected.Count>200)throw Hold("Choose at most 200 text blocks.");
        // Any text block whose string equals a selected one but is not itself selected holds, so a
        // removed text does not survive elsewhere.
        for(int p=0;p<model.Pages.Length;p++)for(int i=0;i<model.Pages[p].Paints.Length;i++)if(model.Pages[p].Paints[i] is TextPaint text&&defining.Contains(text.Text)&&!selected.Contains((p,i)))throw Hold($"An exact duplicate of selected text remains at p{p+1}-b{i+1}. Resolve every duplicate.");
        // Survivors keep their order, and each field then adds a rectangle with gray 0 covering
        // its area, placed after the text so it paints last.
        var safe=new Model(model.Pages.Select((page,p)=>{var paints=new List<Paint>();paints.AddRange(page.Paints.Where((_,i)=>!selected.Contains((p,i))));paints.AddRange(fields.Where(f=>f.Page==p).Select(f=>new RectPaint(Units.Pt(f.X),page.Height-Units.Pt(f.Y+f.Height),Units.Pt(f.Width),Units.Pt(f.Height),0)));return new Page(page.Width,page.Height,paints.ToArray());}).ToArray());
        var bytes=WriteRecipient(safe);var recipient=PdfJob.FromBytes(bytes,"Sanitized recipient.pdf");
        return new(recipient,inspection,fields.ToArray(),new VectorRedactionReceipt(Profile,recipient.Sha256,recipient.Pages.Count));
    }
    /// <summary>
    /// Fixed-point invariant formatting without exponent: 12.5 prints as "12.5" and 3 as "3", a
    /// form the reader's number pattern accepts.
    /// </summary>
    static string N(double number)
    {if(!double.IsFinite(number)||Math.Abs(number)>200000)throw Hold("Writer geometry is outside the profile.");return number.ToString("0.#################",CultureInfo.InvariantCulture);}
    static string Literal(string text)
    {if(text.Length is <1 or>1000||text.Any(c=>c<' '||c>'~'))throw Hold("Writer accepts bounded printable ASCII only.");
        // Backslashes are escaped before parentheses; in the other order the backslashes added for
        // "(" would be doubled, and "a(b" correctly becomes "(a\(b)".
        return "("+text.Replace("\\","\\\\",StringComparison.Ordinal).Replace("(","\\(",StringComparison.Ordinal).Replace(")","\\)",StringComparison.Ordinal)+")";}
    /// <summary>
    /// Emits exactly the operator sequences ParsePaints accepts, always with /F1, the one font
    /// every written page declares.
    /// </summary>
    static byte[] Content(Page page)
    {
        var sb=new System.Text.StringBuilder();
        foreach(var paint in page.Paints)
            if(paint is TextPaint t)sb.Append($"q BT /F1 {N(t.Size)} Tf {N(t.Gray)} g 0 Tc 0 Tw 100 Tz 0 TL 0 Tr 0 Ts 1 0 0 1 {N(t.X)} {N(t.Y)} Tm {Literal(t.Text)} Tj ET Q\n");
            else if(paint is RectPaint r)sb.Append($"q {N(r.Gray)} g {N(r.X)} {N(r.Y)} {N(r.Width)} {N(r.Height)} re f Q\n");
            else throw Hold("Writer received an unsupported surviving object.");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }
    /// <summary>
    /// Fixed numbering: 1 catalog, 2 page tree, 3 font, 4 info, then page i at 5+2i with its
    /// content at 6+2i; two pages give Kids [5 0 R 7 0 R] and contents 6 and 8.
    /// </summary>
    static byte[] WriteRecipient(Model model)
    {
        var objects=new List<byte[]>{
            Encoding.ASCII.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"),
            Encoding.ASCII.GetBytes($"<< /Type /Pages /Count {model.Pages.Length} /Kids [{string.Join(" ",Enumerable.Range(0,model.Pages.Length).Select(i=>$"{5+i*2} 0 R"))}] >>"),
            Encoding.ASCII.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>"),
            Encoding.ASCII.GetBytes("<< /Title (Sanitized recipient document) /Creator (RenraVik vector redaction) >>")};
        for(int p=0;p<model.Pages.Length;p++){
            var page=model.Pages[p];var content=Content(page);
            objects.Add(Encoding.ASCII.GetBytes($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(page.Width)} {N(page.Height)}] /Resources << /Font << /F1 3 0 R >> >> /Contents {6+p*2} 0 R >>"));
            // Content is written unfiltered, with Length equal to its exact byte count and a
            // single LF after "stream" as the reader requires.
            objects.Add([..Encoding.ASCII.GetBytes($"<< /Length {content.Length} >>\nstream\n"),..content,.."endstream"u8.ToArray()]);
        }
        using var result=new MemoryStream();
        void Put(string text)=>result.Write(Encoding.ASCII.GetBytes(text));
        // The leading 0 stands for the free head, so offsets.Count equals object count plus one,
        // the value written as Size.
        Put("%PDF-1.4\n");var offsets=new List<long>{0};
        for(int i=0;i<objects.Count;i++){offsets.Add(result.Position);Put($"{i+1} 0 obj\n");result.Write(objects[i]);Put("\nendobj\n");}
        // Each row is ten digits, " 00000 n ", and LF, the 20-byte form the reader requires.
        long start=result.Position;Put($"xref\n0 {offsets.Count}\n0000000000 65535 f \n");foreach(long o in offsets.Skip(1))Put(o.ToString("0000000000",CultureInfo.InvariantCulture)+" 00000 n \n");
        // A GUID in "N" form is 32 hex digits, so each ID string decodes to 16 bytes, the length
        // the audit checks.
        string id=Guid.NewGuid().ToString("N");Put($"trailer\n<< /Size {offsets.Count} /Root 1 0 R /Info 4 0 R /ID [<{id}> <{id}>] >>\nstartxref\n{start}\n%%EOF\n");
        // The audit throws on any mismatch, so no bytes leave this method unless they pass it.
        byte[] bytes=result.ToArray();AuditRecipient(bytes,model);return bytes;
    }
    static void AuditRecipient(byte[] bytes,Model expected)
    {
        var env=ReadEnvelope(bytes);var o=env.Objects;var t=env.Trailer;
        // Exactly four plus two objects per page, and a trailer limited to Size, Root 1, Info 4
        // and ID.
        if(o.Count!=4+2*expected.Pages.Length||t.Count!=4||!Only(t,"Size","Root","Info","ID")||Get(t,"Root") is not Ref {Number:1}||Get(t,"Info") is not Ref {Number:4})throw Hold("Recipient has unexpected objects/trailer fields.");
        var catalog=Dict(o[1]);if(catalog.Count!=2||!Only(catalog,"Type","Pages")||!IsName(Get(catalog,"Type"),"Catalog")||Get(catalog,"Pages") is not Ref {Number:2})throw Hold("Recipient catalog exceeds the closed schema.");
        var info=Dict(o[4]);if(info.Count!=2||!Only(info,"Title","Creator")||!Equal(Get(info,"Title"),"Sanitized recipient document"u8.ToArray())||!Equal(Get(info,"Creator"),"RenraVik vector redaction"u8.ToArray()))throw Hold("Recipient contains unexpected metadata.");
        var trailerIds=Array(Get(t,"ID"));if(trailerIds.Length!=2||trailerIds.Any(id=>id is not byte[] b||b.Length!=16))throw Hold("Recipient IDs are invalid.");
        // The output must pass the same admission as any source.
        if(Admit(bytes).Pages.Length!=expected.Pages.Length)throw Hold("Recipient page count changed.");
        var pages=Dict(o[2]);if(pages.Count!=3||Integer(Get(pages,"Count"),1,50)!=expected.Pages.Length||!Array(Get(pages,"Kids")).SequenceEqual(Enumerable.Range(0,expected.Pages.Length).Select(i=>new Ref(5+i*2))))throw Hold("Recipient page tree is unexpected.");
        for(int i=0;i<expected.Pages.Length;i++){
            var page=Dict(o[5+2*i]);var resources=Dict(Get(page,"Resources"));var fonts=Dict(Get(resources,"Font"));
            // Each page must have exactly five keys, its font F1 pointing to object 3, its
            // contents at 6+2i and a MediaBox equal to the model size within 1e-8.
            if(page.Count!=5||resources.Count!=1||fonts.Count!=1||Get(fonts,"F1") is not Ref {Number:3}||Get(page,"Contents") is not Ref {Number:var cn}||cn!=6+i*2||!Equal(Get(page,"MediaBox"),new object[] {0.0,0.0,expected.Pages[i].Width,expected.Pages[i].Height}))throw Hold("Recipient page/resources exceed the exact schema.");
            // Content is regenerated from the survivor model and compared byte for byte with the
            // written stream.
            byte[] content=Content(expected.Pages[i]);if(o[6+i*2] is not DataStream s||s.Dictionary.Count!=1||Integer(Get(s.Dictionary,"Length"),0,1<<20)!=content.Length||!s.Data.SequenceEqual(content))throw Hold("Recipient stream differs from its survivor-only model.");
        }
    }
}
