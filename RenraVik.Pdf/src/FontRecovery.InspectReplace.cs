/*
 * Finds fonts in a job's PDF that are not embedded, records which character codes each one shows,
 * checks that those codes map to Unicode in a way a replacement can reproduce, and embeds chosen
 * TrueType fonts in their place. Inspect and Replace both rebuild the same font list through Scan.
 * Scan first walks every page's resources and form XObjects to collect unembedded fonts, then
 * reads the content streams to record the codes each font shows. Mapping turns each entry into a
 * code-to-Unicode table, or throws a LayoutException that says why substitution is refused.
 * Inspect reports that outcome, while Replace uses the table to choose glyphs and rewrite the font
 * dictionaries.
 */
namespace RenraVik.Pdf;
using RenraVik.Core;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using System.IO.Compression;

public static class FontRecovery
{
    /// <summary>
    /// Stands for one unembedded font dictionary, shared by every page and form that references the
    /// same object. Id is the resource path where the font was first met, such as p1/F1 or
    /// p2/Fm0/F3. Pages holds zero-based page indexes, and a non-empty Error makes Mapping refuse
    /// the font.
    /// </summary>
    private sealed class Entry(string id, PdfDictionary font)
    {
        public string Id=id;
        public PdfDictionary Font=font;
        public HashSet<int> Pages=[];
        public HashSet<int> Codes=[];
        public string Error="";
    }
    /// <summary>
    /// Resolves an indirect reference to its dictionary; any other item that is not a dictionary
    /// yields null.
    /// </summary>
    private static PdfDictionary? Dict(PdfSharp.Pdf.PdfItem? item)=>item is PdfReference r?r.Value as PdfDictionary:item as PdfDictionary;
    public static bool Embedded(PdfDictionary font,int depth=0)
    {
        // The depth cap ends descendant chains that loop back, and such a chain counts as not
        // embedded.
        if(depth>8)return false;
        if(font.Elements.GetName("/Subtype")=="/Type3")return font.Elements.GetDictionary("/CharProcs")?.Elements.Count>0;
        var descendants=font.Elements.GetArray("/DescendantFonts");
        // A composite font counts as embedded only when it has at least one descendant and every
        // descendant is embedded; an empty array returns false.
        if(descendants!=null)return descendants.Elements.Count>0&&descendants.Elements.All(i=>Dict(i) is{} d&&Embedded(d,depth+1));
        var descriptor=font.Elements.GetDictionary("/FontDescriptor");
        return descriptor!=null&&new[] {"/FontFile","/FontFile2","/FontFile3"}.Any(k=>descriptor.Elements.GetDictionary(k)?.Stream?.Value.Length>0);
    }
    private static List<Entry> Scan(PdfDocument pdf)
    {
        var entries=new List<Entry>();
        // Keys on object identity, so the same font dictionary reached from several pages or forms
        // adds to one entry.
        var byFont=new Dictionary<PdfDictionary,Entry>(ReferenceEqualityComparer.Instance);
        void Walk(PdfDictionary? res,int page,string path,HashSet<PdfDictionary> seen,int depth)
        {
            // The seen set is made afresh for each page, so a form shared by two pages records
            // both pages. A repeat within one page, or nesting past 35 levels, stops without an
            // error.
            if(res==null||!seen.Add(res)||depth>35)return;
            // Keys are visited in sorted order so that every scan of the same bytes assigns the
            // same Ids.
            if(res.Elements.GetDictionary("/Font") is{} fonts)foreach(var key in fonts.Elements.Keys.Order())if(Dict(fonts.Elements[key]) is{} font&&!Embedded(font))
            {
                if(!byFont.TryGetValue(font,out var entry)){entry=new(path+key,font);entries.Add(entry);byFont[font]=entry;}
                entry.Pages.Add(page);
            }
            // Only Form XObjects are followed, and the form's key joins the path, giving Ids like
            // p1/Fm0/F1.
            if(res.Elements.GetDictionary("/XObject") is{} xobjects)foreach(var key in xobjects.Elements.Keys.Order())if(Dict(xobjects.Elements[key]) is{} x&&x.Elements.GetName("/Subtype")=="/Form")Walk(x.Elements.GetDictionary("/Resources"),page,path+key+"/",seen,depth+1);
        }
        // Replays one content stream and tracks the current font. A font that is embedded, or
        // missing from the current resources, leaves font null, so its text is not counted.
        void Content(CSequence content,PdfDictionary? res,Entry? initial,HashSet<PdfDictionary> active,int depth)
        {
            if(depth>35)throw new LayoutException("Font content nesting exceeds the supported limit.");
            var font=initial;
            var saved=new Stack<Entry?>();
            void Collect(CObject obj)
            {
                if(obj is CString s&&font!=null)
                {
                    // Type0 strings are read as two-byte big-endian codes and simple fonts as one
                    // byte per code. The bytes 0x01 0x41 give code 321 under a Type0 font, and
                    // codes 1 and 65 otherwise. An odd length or a character above 255 sets Error
                    // and drops the rest of that string.
                    var text=s.Value;bool cid=font.Font.Elements.GetName("/Subtype")=="/Type0";
                    if(cid&&text.Length%2!=0){font.Error="Odd byte count in a two-byte CID string.";return;}
                    for(int i=0;i<text.Length;i+=cid?2:1)
                    {
                        if(text[i]>255||cid&&text[i+1]>255){font.Error="Unsupported text string encoding.";return;}
                        font.Codes.Add(cid?text[i]*256+text[i+1]:text[i]);
                    }
                    return;
                }
                // TJ arrays mix strings with kerning numbers, so sequences are searched
                // recursively and the numbers are skipped.
                if(obj is CSequence sequence)foreach(var item in sequence)Collect(item);
            }
            foreach(var item in content)if(item is COperator op)
            {
                // q pushes the current font and Q restores it; a Q with nothing saved is ignored.
                // Tf looks the name up only in the current resources. The four text-showing
                // operators pass every operand to Collect.
                if(op.Name=="q")saved.Push(font);
                else if(op.Name=="Q"&&saved.Count>0)font=saved.Pop();
                else if(op.Name=="Tf")
                {
                    var name=(op.Operands[0] as CName)?.Name;
                    var dict=name!=null?res?.Elements.GetDictionary("/Font")?.Elements.GetDictionary(name):null;
                    font=dict!=null&&byFont.TryGetValue(dict,out var found)?found:null;
                }
                else if(op.Name is "Tj" or "TJ" or "'" or "\"")foreach(var operand in op.Operands)Collect(operand);
                else if(op.Name=="Do")
                {
                    var name=(op.Operands[0] as CName)?.Name;
                    if(name!=null&&res?.Elements.GetDictionary("/XObject")?.Elements.GetDictionary(name) is{} form&&form.Elements.GetName("/Subtype")=="/Form")
                    {
                        if(!active.Add(form))throw new LayoutException("Cyclic PDF form content.");
                        // A form uses its own resources, or the caller's when it has none, and
                        // starts with the caller's font. Its font changes do not flow back to the
                        // caller. The active set holds only forms on the current call chain, so a
                        // form drawn twice is read twice, but a form that draws itself throws.
                        Content(ContentReader.ReadContent(form.Stream.UnfilteredValue),form.Elements.GetDictionary("/Resources")??res,font,active,depth+1);
                        active.Remove(form);
                    }
                }
            }
        }
        // Every page is walked before any content is read, so byFont already holds fonts that are
        // first reached on later pages.
        for(int i=0;i<pdf.PageCount;i++)Walk(pdf.Pages[i].Elements.GetDictionary("/Resources"),i,"p"+(i+1)+"/",new(),0);
        for(int i=0;i<pdf.PageCount;i++)
        {
            // A read failure on one page does not stop the scan; each entry seen on that page
            // keeps the message as its Error, and Mapping later rethrows it.
            try{Content(ContentReader.ReadContent(pdf.Pages[i]),pdf.Pages[i].Elements.GetDictionary("/Resources"),null,new(),0);}
            catch(Exception ex){foreach(var entry in entries.Where(e=>e.Pages.Contains(i)))entry.Error="Text usage could not be read reliably: "+ex.Message;}
        }
        return entries;
    }
    /// <summary>
    /// Codes 0x80 through 0x9F are read from the 32-entry table at index code-128; every other code
    /// is returned unchanged, so 0x41 stays 0x41.
    /// </summary>
    internal static int WinAnsi(int code)=>code is >=0x80 and <0xA0?(new[]{0x20AC,0x81,0x201A,0x192,0x201E,0x2026,0x2020,0x2021,0x2C6,0x2030,0x160,0x2039,0x152,0x8D,0x17D,0x8F,0x90,0x2018,0x2019,0x201C,0x201D,0x2022,0x2013,0x2014,0x2DC,0x2122,0x161,0x203A,0x153,0x9D,0x17E,0x178})[code-128]:code;
    internal static Dictionary<int,int> UnicodeMap(PdfDictionary font)
    {
        // Decodes a destination as UTF-16BE and accepts exactly one code point, so a surrogate
        // pair passes but a destination of two characters throws.
        int Scalar(string hex){var bytes=Convert.FromHexString(hex);var t=System.Text.Encoding.BigEndianUnicode.GetString(bytes).EnumerateRunes().ToArray();if(t.Length!=1)throw new LayoutException("A character maps to multiple Unicode characters (for example a ligature). Automatic substitution cannot preserve its shaping.");return t[0].Value;}
        Dictionary<int,int> map=[];
        var toUnicode=font.Elements.GetDictionary("/ToUnicode");
        // A font with no ToUnicode gets an empty map, so every Type0 code it uses fails, and the
        // WinAnsi cross-check has nothing to compare.
        if(toUnicode==null)return map;
        var text=System.Text.Encoding.ASCII.GetString(DecodeUnicode(toUnicode));
        // bfchar pairs are applied before bfrange entries, so a range overrides a single mapping
        // for the same code.
        foreach(Match block in Regex.Matches(text,"beginbfchar(.*?)endbfchar",RegexOptions.Singleline))foreach(Match m in Regex.Matches(block.Groups[1].Value,@"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>"))
            map[Convert.ToInt32(m.Groups[1].Value,16)]=Scalar(m.Groups[2].Value);
        foreach(Match block in Regex.Matches(text,"beginbfrange(.*?)endbfrange",RegexOptions.Singleline))foreach(Match r in Regex.Matches(block.Groups[1].Value,@"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*(<([0-9A-Fa-f]+)>|\[([^\]]*)\])",RegexOptions.Singleline))
        {
            int start=Convert.ToInt32(r.Groups[1].Value,16),end=Convert.ToInt32(r.Groups[2].Value,16);
            if(end>0xFFFF||start>end)throw new LayoutException("Unsupported CID range.");
            // A single destination counts upward: <0003> <0005> <0041> maps codes 3, 4 and 5 to
            // 0x41, 0x42 and 0x43. An array destination must give exactly one value per code in
            // the range.
            if(r.Groups[4].Success){int first=Scalar(r.Groups[4].Value);for(int c=start;c<=end;c++)map[c]=first+c-start;}
            else{var values=Regex.Matches(r.Groups[5].Value,@"<([0-9A-Fa-f]+)>");if(values.Count!=end-start+1)throw new LayoutException("Invalid CID Unicode range.");for(int c=start;c<=end;c++)map[c]=Scalar(values[c-start].Groups[1].Value);}
        }
        return map;
    }
    private static byte[] DecodeUnicode(PdfDictionary stream)
    {
        // Both the stored stream and the inflated result are capped at 4<<20 = 4,194,304 bytes;
        // the inflated size is checked before each 8 KiB chunk is written.
        if(stream.Stream==null||stream.Stream.Value.Length>4<<20)throw new LayoutException("The font Unicode map is absent or exceeds 4 MiB.");
        PdfSharp.Pdf.PdfItem? filter=stream.Elements["/Filter"];
        if(filter is PdfReference r)filter=r.Value;
        // A one-element filter array is treated as that single filter, and longer chains are
        // refused below.
        if(filter is PdfArray a&&a.Elements.Count==1)filter=a.Elements[0];
        if(filter==null)return stream.Stream.Value;
        // Only a lone FlateDecode with no DecodeParms is inflated; an unfiltered stream has
        // already been returned raw.
        if(filter is not PdfName n || n.Value!="/FlateDecode" || stream.Elements.ContainsKey("/DecodeParms"))throw new LayoutException("This font Unicode map filter is not qualified for editing.");
        using var input=new MemoryStream(stream.Stream.Value);using var z=new ZLibStream(input,CompressionMode.Decompress);using var output=new MemoryStream();byte[] b=new byte[8192];int read;
        while((read=z.Read(b,0,b.Length))>0){if(output.Length+read>4<<20)throw new LayoutException("The decoded font Unicode map exceeds 4 MiB.");output.Write(b,0,read);}
        return output.ToArray();
    }
    /// <summary>
    /// Returns the code-to-Unicode table used to pick glyphs, or throws a LayoutException whose
    /// message Inspect shows as the reason for refusal.
    /// </summary>
    private static Dictionary<int,int> Mapping(Entry entry)
    {
        if(entry.Error.Length>0)throw new LayoutException(entry.Error);
        var font=entry.Font;
        var subtype=font.Elements.GetName("/Subtype");
        // An Encoding given as a dictionary leaves encodingName empty. The Differences branch must
        // therefore run before the empty-name check, or every custom encoding would be reported as
        // implicit.
        string encodingName=font.Elements["/Encoding"] is PdfName n?n.Value:"";
        var unicode=UnicodeMap(font);
        if(subtype=="/Type0")
        {
            if(encodingName!="/Identity-H")throw new LayoutException("Only horizontal Identity-H CID encoding can currently be remapped. A custom/vertical CMap needs a specialist PDF editor.");
            // Every code that is shown must have a ToUnicode entry. The returned map may also hold
            // unused codes, and Replace gives those glyph slots too.
            foreach(int code in entry.Codes)if(!unicode.ContainsKey(code))throw new LayoutException($"CID {code} has no reliable ToUnicode mapping. The original glyph cannot be identified; request the font/source file or rebuild that text in an editor.");
            return unicode;
        }
        if(subtype!="/Type1"&&subtype!="/TrueType")throw new LayoutException("This font type cannot be substituted by the current recovery tool.");
        var differences=Dict(font.Elements["/Encoding"]);
        if(differences!=null)return SimpleDifferences(differences,unicode,entry.Codes);
        if(encodingName!="/WinAnsiEncoding"&&encodingName.Length>0)throw new LayoutException("A custom, symbolic or non-WinAnsi encoding needs a specialist font remap. Selecting a similar font alone would risk wrong characters.");
        if(encodingName.Length==0)throw new LayoutException("Implicit font encoding does not establish a reliable character mapping, even for ASCII codes. Supply an explicit qualified encoding or use the authoring application's font repair.");
        var map=Enumerable.Range(0,256).ToDictionary(c=>c,WinAnsi);
        // A used code that ToUnicode also names must agree with WinAnsi; codes that ToUnicode
        // leaves out are taken from WinAnsi.
        foreach(int c in entry.Codes)if(unicode.TryGetValue(c,out int u)&&u!=map[c])throw new LayoutException("The font's extraction map differs from WinAnsi. Blind replacement could change the characters; a specialist remap is required.");
        return map;
    }
    /// <summary>
    /// Reads an import copy and reports each unembedded font with its sorted page indexes and
    /// whether Mapping accepts it. Any exception becomes the refusal text and does not stop the
    /// report.
    /// </summary>
    public static IReadOnlyList<MissingFont> Inspect(PdfJob job)
    {
        using var source=new MemoryStream(job.SourceBytes());using var pdf=PdfReader.Open(source,PdfDocumentOpenMode.Import);
        return Scan(pdf).Select(e=>{try{Mapping(e);return new MissingFont(e.Id,e.Font.Elements.GetName("/BaseFont").TrimStart('/'),e.Pages.Order().ToArray(),true,"Supported character encoding. Replacement preserves existing advances where provided, but glyph shapes and ink bounds can change. Customer reproof is required.");}catch(Exception exception){return new MissingFont(e.Id,e.Font.Elements.GetName("/BaseFont").TrimStart('/'),e.Pages.Order().ToArray(),false,exception.Message);}}).ToArray();
    }
    /// <summary>
    /// Applies all replacements to one modifiable copy and saves only after the loop ends. A
    /// refusal for any font therefore throws before a new job is produced.
    /// </summary>
    public static FontRecoveryResult Replace(PdfJob job,IReadOnlyList<FontReplacement> replacements)
    {
        if(replacements.Count==0)throw new LayoutException("Choose at least one missing font and a replacement.");
        using var source=new MemoryStream(job.SourceBytes());using var pdf=PdfReader.Open(source,PdfDocumentOpenMode.Modify);
        // Scan runs again on this copy so that entries refer to its own dictionaries; a selected
        // Id must still match exactly one entry.
        var entries=Scan(pdf);
        List<string> applied=[];
        foreach(var replacement in replacements)
        {
            var entry=entries.SingleOrDefault(x=>x.Id==replacement.Id)??throw new LayoutException("The selected missing font no longer exists in this revision.");
            var map=Mapping(entry);
            var ttf=new TrueTypeFont(replacement.FontPath);
            if(!ttf.CanEmbed)throw new LayoutException(ttf.Name+": font flags prohibit outline embedding. Choose an embeddable font.");
            // Every used code must map to Unicode and to a non-zero glyph, because glyph 0 is the
            // TrueType missing-glyph slot.
            foreach(int c in entry.Codes)if(!map.TryGetValue(c,out int u)||ttf.Glyph(u)==0)throw new LayoutException($"{ttf.Name} lacks a used character (code {c}). Choose another font with the required glyphs.");
            var font=entry.Font;
            var original=font.Elements.GetName("/BaseFont");
            // The font name keeps only letters, digits, underscores and hyphens.
            string postName="/"+Regex.Replace(ttf.Name,"[^A-Za-z0-9_-]","");
            // PDF font metrics use 1000 units per em. With 2048 units per em the factor is
            // 0.48828125, so an ascent of 1900 becomes about 927.7.
            double scale=1000.0/ttf.Units;
            // Length1 records the size of the TrueType program before any stream encoding.
            var file=new PdfDictionary(pdf);file.Elements.SetInteger("/Length1",ttf.Data.Length);file.CreateStream(ttf.Data);pdf.Internals.AddObject(file);
            var descriptor=new PdfDictionary(pdf);descriptor.Elements.SetName("/Type","/FontDescriptor");descriptor.Elements.SetName("/FontName",postName);
            // The value 32 sets only the Nonsymbolic flag bit.
            descriptor.Elements.SetInteger("/Flags",32);
            descriptor.Elements["/FontBBox"]=new PdfArray(pdf,ttf.Bounds.Select(v=>new PdfReal(v*scale)).ToArray());
            descriptor.Elements.SetReal("/Ascent",ttf.Ascent*scale);descriptor.Elements.SetReal("/Descent",ttf.Descent*scale);descriptor.Elements.SetReal("/CapHeight",ttf.Ascent*scale);descriptor.Elements.SetInteger("/ItalicAngle",0);descriptor.Elements.SetInteger("/StemV",80);
            descriptor.Elements["/FontFile2"]=file.Reference;pdf.Internals.AddObject(descriptor);
            if(font.Elements.GetName("/Subtype")=="/Type0")
            {
                var descendant=Dict(font.Elements.GetArray("/DescendantFonts")!.Elements[0])!;
                // The CIDToGIDMap must reach the highest mapped code; an empty map gives a maximum
                // of 0 and a two-byte array.
                int maxCode=map.Keys.DefaultIfEmpty().Max();
                if(maxCode>0xFFFF)throw new LayoutException("CID outside the supported two-byte range.");
                byte[] cidMap=new byte[(maxCode+1)*2];
                // Each CID owns two big-endian bytes at offset CID*2. For example, CID 65 mapped
                // to glyph 0x0123 writes 0x01 at byte 130 and 0x23 at byte 131. Codes missing from
                // the map stay at glyph 0.
                foreach(var p in map){int g=ttf.Glyph(p.Value);cidMap[p.Key*2]=(byte)(g>>8);cidMap[p.Key*2+1]=(byte)g;}
                var cidToGid=new PdfDictionary(pdf);cidToGid.CreateStream(cidMap);pdf.Internals.AddObject(cidToGid);
                descendant.Elements.SetName("/Subtype","/CIDFontType2");descendant.Elements.SetName("/BaseFont",postName);
                descendant.Elements["/FontDescriptor"]=descriptor.Reference;
                descendant.Elements["/CIDToGIDMap"]=cidToGid.Reference;
                font.Elements.SetName("/BaseFont",postName);
            }
            else
            {
                font.Elements.SetName("/Subtype","/TrueType");font.Elements.SetName("/BaseFont",postName);
                // A Differences dictionary is kept; otherwise Mapping has already required
                // WinAnsi, so this only restates it.
                if(Dict(font.Elements["/Encoding"])==null)font.Elements.SetName("/Encoding","/WinAnsiEncoding");
                font.Elements["/FontDescriptor"]=descriptor.Reference;
                // Widths already in the font are kept, so the original advances survive. Only when
                // Widths is absent are 256 widths built, with 0 for codes the map lacks.
                if(font.Elements.GetArray("/Widths")==null)
                {
                    font.Elements.SetInteger("/FirstChar",0);font.Elements.SetInteger("/LastChar",255);
                    font.Elements["/Widths"]=new PdfArray(pdf,Enumerable.Range(0,256).Select(c=>{return new PdfReal(map.TryGetValue(c,out int u)?ttf.Width(u):0);}).ToArray());
                }
            }
            // Page numbers in the note are shown one-based.
            applied.Add($"{original.TrimStart('/')} → {ttf.Name}; pages {string.Join<int>(", ",entry.Pages.Order().Select(i=>i+1))}. Embedded outline font; inspect spacing, symbols and line endings before approval.");
        }
        // The joined notes are stored in the catalog under a private key, so the saved file
        // records what was substituted.
        pdf.Internals.Catalog.Elements.SetString("/RenraVikFontRecovery",string.Join("\n",applied));
        using var output=new MemoryStream();pdf.Save(output,false);
        return new FontRecoveryResult(PdfJob.FromBytes(output.ToArray(),job.SourcePath),applied.ToArray());
    }
    private static Dictionary<int,int> SimpleDifferences(PdfDictionary encoding,Dictionary<int,int> unicode,HashSet<int> used)
    {
        // Only Type, BaseEncoding and Differences keys are accepted, and the base must be WinAnsi.
        if(encoding.Elements.Keys.Any(k=>k!="/Type"&&k!="/BaseEncoding"&&k!="/Differences")||encoding.Elements.GetName("/BaseEncoding")!="/WinAnsiEncoding")throw new LayoutException("Custom font recovery supports a WinAnsi base with explicit standard Latin Differences only.");
        Dictionary<string,int> names=new(StringComparer.Ordinal);
        for(char c='A';c<='Z';c++)names[c.ToString()]=c;for(char c='a';c<='z';c++)names[c.ToString()]=c;
        var digits=new[]{"zero","one","two","three","four","five","six","seven","eight","nine"};for(int i=0;i<10;i++)names[digits[i]]=48+i;
        // These 16 names take consecutive codes starting at 32, so space is 32 and slash is 47.
        var punct=new[]{"space","exclam","quotedbl","numbersign","dollar","percent","ampersand","quotesingle","parenleft","parenright","asterisk","plus","comma","hyphen","period","slash"};for(int i=0;i<punct.Length;i++)names[punct[i]]=32+i;
        foreach(var kv in new Dictionary<string,int>{["colon"]=58,["semicolon"]=59,["less"]=60,["equal"]=61,["greater"]=62,["question"]=63,["at"]=64,["bracketleft"]=91,
            ["backslash"]=92,["bracketright"]=93,["asciicircum"]=94,["underscore"]=95,["grave"]=96,["braceleft"]=123,["bar"]=124,["braceright"]=125,["asciitilde"]=126,
            ["Euro"]=0x20AC,["sterling"]=163,["copyright"]=169,["registered"]=174,["degree"]=176})names[kv.Key]=kv.Value;
        // code stays -1 until the first number, so a name that comes before any number is
        // malformed.
        var map=Enumerable.Range(0,256).ToDictionary(c=>c,WinAnsi);var replaced=new HashSet<int>();int code=-1;
        var differences=encoding.Elements.GetArray("/Differences")??throw new LayoutException("The custom font encoding has no Differences array.");
        if(differences.Elements.Count>512)throw new LayoutException("Font Differences exceeds its supported limit.");
        foreach(var item in differences.Elements)
        {
            // A number sets the code for the names after it, and each name takes the next code:
            // [65 /B /C] maps 65 to 66 and 66 to 67.
            if(item is PdfInteger n){code=n.Value;if(code<0||code>255)throw new LayoutException("Invalid Differences code.");}
            else if(item is PdfName name&&code is>=0 and<=255)
            {
                if(!replaced.Add(code))throw new LayoutException("Duplicate Differences codes are ambiguous.");
                // An unknown name removes its code, which fails only if that code is used. Naming
                // a code twice throws. After a name at 255 the counter reaches 256, so a further
                // name with no new number is malformed.
                if(names.TryGetValue(name.Value.TrimStart('/'),out int u))map[code]=u;else map.Remove(code);code++;
            }
            else throw new LayoutException("Malformed Differences array.");
        }
        // A used code must remain in the map and, where ToUnicode names it, agree with it.
        foreach(int c in used)if(!map.TryGetValue(c,out int u)||unicode.TryGetValue(c,out int declared)&&declared!=u)
            throw new LayoutException("A used custom glyph name is unknown or conflicts with ToUnicode. No font was substituted.");
        return map;
    }
}
