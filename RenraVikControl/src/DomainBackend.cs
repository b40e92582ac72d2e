/*
 * Immutable argument records for packaging, designer-document and print-route simulation calls,
 * shaped for System.Text.Json. Calls that change a job carry ExpectedRevision and IdempotencyKey,
 * while validation calls carry neither.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RenraVik.Control;
using RenraVik.Core;
using RenraVik.Designer;
using RenraVik.Intake;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;

namespace RenraVik.Control;

internal record PackageArgs(string JobId, int ExpectedRevision, string IdempotencyKey,
    RenraVik.Pdf.ProductionDetails? Production = null)
{
    /// <summary>
    /// Left out of written JSON when null, so output without a finishing record has no such
    /// property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FinishingRecordArtifactId { get; init; }
}

internal record DesignerCreateArgs(string TemplateId, string IdempotencyKey);
internal record DesignerValidateArgs(DesignerDocument Document);
internal record DesignerSaveArgs(string JobId, int ExpectedRevision, string IdempotencyKey, DesignerDocument Document);

/// <summary>
/// Omitted arguments give one simplex copy, finishing "none" and no equipment profile.
/// </summary>
internal record SimulationValidateArgs(
    string JobId, string ArtifactId, RouteSelection Route,
    int Copies = 1, bool Duplex = false, string Finishing = "none", string? EquipmentProfileId = null);

/// <summary>
/// Same defaults as validation, plus an IdempotencyKey and a SimulateLostResponse flag that
/// defaults to false.
/// </summary>
internal record SimulationDispatchArgs(
    string JobId, string ArtifactId, RouteSelection Route, string IdempotencyKey,
    int Copies = 1, bool Duplex = false, string Finishing = "none", bool SimulateLostResponse = false,
    string? EquipmentProfileId = null);
