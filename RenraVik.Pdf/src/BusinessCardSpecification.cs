/*
 * Card, sheet and imposition settings, plus the per-name card orders, tied to one artwork hash.
 */
using RenraVik.Core;
namespace RenraVik.Pdf;
/// <summary>
/// With the defaults, two columns span 2×85+8=178 and four rows span 4×55+3×8=244, inside the 190
/// by 277 left after the margins.
/// </summary>
public sealed record BusinessCardSettings(double CardWidth=85,double CardHeight=55,double SheetWidth=210,double SheetHeight=297,int Columns=2,int Rows=4,double Margin=10,double GutterX=8,double GutterY=8,double Bleed=3,bool Marks=true,string Duplex="LongEdge",int Rotation=0,bool SeparateDesigns=true);
public sealed record BusinessCardRequest(string Name,int FrontPage,int BackPage,int Quantity);
public sealed record BusinessCardSpecification(int Version,string SourceSha256,BusinessCardSettings Settings,BusinessCardRequest[] Requests);
