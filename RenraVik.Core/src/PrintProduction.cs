/*
 * Immutable records grouping what a production exchange needs: the connection target and host,
 * stock, equipment, costs and optional finishing rates, and the artwork hash and plan fingerprint
 * a job is bound to.
 */
namespace RenraVik.Core;

public sealed record ProductionConnection(
    ProductionExchangeTarget Target, ProductionHostKind HostKind, string Host = "", string AccountReference = "", string QueueReference = "");

public sealed record ProductionExchangeInputs(
    ProductionConnection Connection, StockProfile Stock, EquipmentProfile Equipment, RunCosts Costs,
    FinishingRateProfile FinishingRates = null, string Reference = "");

public sealed record ProductionExchangeBinding(
    string ArtworkSha256, string PlanFingerprint, string Origin, string WorkspaceId = null, string JobId = null, int? InputRevision = null);
