/*
 * Positional record holding one routing setup; defaults give five stable seconds, both holds on,
 * version one.
 */
namespace RenraVik.Pdf
{
public sealed record RoutingDefinition(string RouterId,int Revision,string Name,string Input,string Output,string Attention,RoutingRule[] Rules,RoutingTarget[] Profiles,int StableSeconds=5,bool HoldWarnings=true,bool HoldNotChecked=true,string PolicyReason="",int Version=1);
}
