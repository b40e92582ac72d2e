/*
 * Freezes a routing definition and its asset bytes into a snapshot whose fingerprint is computed
 * once at construction; each Definition read returns a new clone.
 */
using System.Text.Json;

namespace RenraVik.Pdf;

public sealed class CapturedRoutingProfile
{
    public RoutingDefinition Definition => RoutingProfiles.Clone(definition);
    internal readonly Dictionary<string, byte[]> Assets;
    private readonly RoutingDefinition definition;
    public string Fingerprint { get; }
    internal CapturedRoutingProfile(RoutingDefinition definition, Dictionary<string,byte[]> assets)
    {
        this.definition = RoutingProfiles.Clone(definition);
        Assets = assets.ToDictionary(x => x.Key, x => (byte[])x.Value.Clone(), StringComparer.Ordinal);
        // Sorting keys ordinally makes the fingerprint independent of dictionary enumeration
        // order.
        Fingerprint = RoutingProfiles.Hash(RoutingProfiles.Bytes(new { Definition = this.definition, Assets = Assets.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => new { x.Key, Bytes = x.Value.Length, Sha256 = RoutingProfiles.Hash(x.Value) }) }));
    }
}
