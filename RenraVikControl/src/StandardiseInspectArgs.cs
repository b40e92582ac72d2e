/*
 * Carries a job id, expected revision and standardisation options for inspection.
 */
using RenraVik.Pdf;

namespace RenraVik.Control;

internal sealed record StandardiseInspectArgs(string JobId, int ExpectedRevision, StandardisationOptions Options);
