/*
 * A sealed positional record whose value equality compares all thirteen fields; Unit and Units are
 * nullable, so either can be absent.
 */
namespace RenraVik.Core;

public sealed record FinishingOperationEstimate(
    string Id, string Operation, bool Enabled, bool Resolved,
    string? Unit, long? Units, double UnitsPerHour, double SetupMinutes,
    double RunMinutes, double AllowanceMinutes, double TotalMinutes,
    string Formula, string Assumptions);
