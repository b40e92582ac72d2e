/*
 * Parses a standalone TrueType font from a defensive copy of its bytes. The constructor reads the
 * table directory and the head, hhea, name, cmap, hmtx and optional OS/2 values, then picks one
 * Unicode cmap subtable. It bounds-checks the data that Glyph and Width read later and maps read
 * or overflow errors to LayoutException. Glyph turns a code point into a glyph index through that
 * subtable, and Width converts the glyph's advance into 1000-unit text space.
 */
using System.Buffers.Binary;
using System.Text;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Verified TrueType cmap/metrics data for document-scoped text editing.</summary>
public sealed class TrueTypeFont
{
 /// <summary>
 /// The tables dictionary keeps only offsets, not lengths. The cmap field is the offset of the
 /// chosen subtable, and metrics is the number of full advance records in hmtx.
 /// </summary>
 readonly Dictionary<string,int> tables=new();readonly int cmap;readonly int hmtx;readonly int metrics;
 public byte[]Data{get;}public string Name{get;}public string Family{get;}public string Path{get;}
 public int Units{get;}public int Ascent{get;}public int Descent{get;}public int[]Bounds{get;}
 public int EmbeddingFlags{get;}int U16(int o)=>BinaryPrimitives.ReadUInt16BigEndian(Data.AsSpan(o,2));
 int I16(int o)=>BinaryPrimitives.ReadInt16BigEndian(Data.AsSpan(o,2));
 /// <summary>
 /// The checked cast throws OverflowException for values of 2^31 or more. The constructor catches
 /// that as invalid font data.
 /// </summary>
 int U32(int o)=>checked((int)BinaryPrimitives.ReadUInt32BigEndian(Data.AsSpan(o,4)));
 /// <summary>
 /// This tests that l bytes starting at o lie inside Data. It subtracts instead of adding, so the
 /// test cannot overflow.
 /// </summary>
 bool In(long o,long l)=>o>=0&&l>=0&&o<=Data.Length-l;
 public TrueTypeFont(string path):this(File.ReadAllBytes(path),path){}
 public TrueTypeFont(byte[]data,string capturedName)
 {
  Path=System.IO.Path.GetFullPath(capturedName);Data=data.ToArray();
  // 0x00010000 is the TrueType-outline sfnt version, so collection and CFF headers fail here.
  if(Data.Length<100||Data.Length>40*1024*1024||BinaryPrimitives.ReadUInt32BigEndian(Data.AsSpan(0,4))!=0x00010000u)throw new LayoutException("Choose a standalone TrueType-outline TTF font; font collections and CFF/variable fonts are not supported here.");
  try{
  // Table records start at byte 12 and are 16 bytes each. The count is capped at 200.
  int n=U16(4);if(n>200||12+n*16>Data.Length)throw new LayoutException("Invalid TrueType table count.");
  // If a tag appears twice, the later record wins.
  for(int i=0;i<n;i++){int q=12+i*16;string tag=Encoding.ASCII.GetString(Data,q,4);int o=U32(q+8),l=U32(q+12);if(o<0||l<0||o>Data.Length-l)throw new LayoutException("Invalid TrueType table bounds.");tables[tag]=o;}
  if(tables.ContainsKey("fvar"))throw new LayoutException("Use a static TrueType font; variable-font instances need a specialist font engine.");
  // A missing required table throws KeyNotFoundException, which is converted below. unitsPerEm is
  // read at head+18.
  int head=tables["head"],hhea=tables["hhea"];Units=U16(head+18);if(Units==0)throw new LayoutException("Invalid font units.");
  Bounds=[I16(head+36),I16(head+38),I16(head+40),I16(head+42)];Ascent=I16(hhea+4);Descent=I16(hhea+6);metrics=U16(hhea+34);hmtx=tables["hmtx"];EmbeddingFlags=tables.TryGetValue("OS/2",out int os2)?U16(os2+8):0;
  int name=tables["name"];int count=U16(name+2),strings=name+U16(name+4);
  // Platform 0 and 3 strings are decoded as UTF-16BE and all others as Latin-1. A Windows record
  // replaces any earlier match, and the search stops at Windows US English (1033). Name ID 6 gives
  // the PostScript name and ID 1 gives the family.
  string ReadName(int id){string best="";for(int i=0;i<count;i++){int q=name+6+i*12;if(U16(q+6)!=id)continue;int p=U16(q),l=U16(q+8);int o=strings+U16(q+10);string s=p is 0 or 3?Encoding.BigEndianUnicode.GetString(Data,o,l):Encoding.Latin1.GetString(Data,o,l);if(best.Length==0||p==3)best=s;if(p==3&&U16(q+4)==1033)break;}return best;}
  Name=ReadName(6);
  if(Name.Length==0)Name=System.IO.Path.GetFileNameWithoutExtension(capturedName);
  Family=ReadName(1);
  int c=tables["cmap"];int sub=0,rank=-1;
  // Format 12 (rank 3) is preferred over format 4 (rank 2). The subtable must be on the Unicode
  // platform or on Windows with encoding 10 or 1.
  for(int i=0;i<U16(c+2);i++){int q=c+4+i*8,pid=U16(q),e=U16(q+2),s=c+U32(q+4);int f=U16(s),candidate=f==12&&(pid==0||(pid==3&&e==10))?3:f==4&&(pid==0||(pid==3&&e==1))?2:-1;if(candidate>rank){sub=s;rank=candidate;}}
  if(rank<0)throw new LayoutException("The replacement font has no supported Unicode cmap.");cmap=sub;
  // Each group is read once so that bad offsets or overflowing values fail here rather than later
  // inside Glyph.
  if(rank==3){int groups=U32(cmap+12);if(!In(cmap+16L,groups*12L))throw new LayoutException("Invalid TrueType cmap bounds.");for(int i=0;i<groups;i++){int q=cmap+16+i*12;U32(q);U32(q+4);U32(q+8);}}
  else{int seg=U16(cmap+6)/2;if(!In(cmap+14L,seg*8L+2))throw new LayoutException("Invalid TrueType cmap bounds.");}
  if(metrics<1||!In(hmtx,metrics*4L))throw new LayoutException("Invalid TrueType metrics.");
  }catch(Exception e)when(e is ArgumentException or KeyNotFoundException or OverflowException){throw new LayoutException("Invalid TrueType font data.");}
 }
 /// <summary>
 /// Returns true only when OS/2 fsType has neither bit 0x2 nor bit 0x200 set. A font without an
 /// OS/2 table counts as 0.
 /// </summary>
 public bool CanEmbed=>(EmbeddingFlags&0x202)==0;
 public int GlyphCount=>tables.TryGetValue("maxp",out int q)&&In(q+4L,2)?U16(q+4):0;
 public int Glyph(int unicode)
 {
  // This is a linear search of the groups. For example, a group covering 0x41–0x5A that starts at
  // glyph 36 maps 'C' (0x43) to glyph 38.
  if(U16(cmap)==12){int groups=U32(cmap+12);for(int i=0;i<groups;i++){int q=cmap+16+i*12;int a=U32(q),b=U32(q+4);if(unicode>=a&&unicode<=b)return U32(q+8)+unicode-a;}return 0;}
  if(unicode>0xffff)return 0;int seg=U16(cmap+6)/2;int end=cmap+14,start=end+seg*2+2,delta=start+seg*2,offset=delta+seg*2;
  // The loop takes the first segment whose end is at least the code point. If that segment starts
  // after the code point, the glyph is 0. Otherwise the glyph is computed with delta modulo 65536,
  // either directly or through the idRangeOffset entry, which is addressed relative to its own
  // position.
  for(int i=0;i<seg;i++){int e=U16(end+i*2);if(unicode>e)continue;int s=U16(start+i*2);if(unicode<s)return 0;int d=I16(delta+i*2),o=U16(offset+i*2);if(o==0)return (unicode+d)&0xffff;long p=offset+i*2L+o+(unicode-s)*2L;if(!In(p,2))return 0;int q=U16((int)p);return q==0?0:(q+d)&0xffff;}
  return 0;
 }
 /// <summary>
 /// Glyphs beyond the last advance record reuse that record's advance. For example, an advance of
 /// 1229 with 2048 units per em gives 600.
 /// </summary>
 public double Width(int unicode){int g=Glyph(unicode);if(g<0)g=0;return U16(hmtx+Math.Min(g,metrics-1)*4)*1000d/Units;}
 public override string ToString()=>Name;
}
