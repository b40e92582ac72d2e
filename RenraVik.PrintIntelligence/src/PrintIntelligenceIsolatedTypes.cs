/*
 * Small enums for simulated print dispatch: the state of a dispatch attempt, who established a
 * value, duplex mode, hint severity, and the outcome of confirming an uncertain job.
 */
using System.Text.Json.Serialization;

namespace RenraVik.PrintIntelligence;

/// <summary>
///     A finite lifecycle state for a print dispatch attempt.
/// </summary>
public enum DispatchState
{
	Accepted,
	Uncertain,
	Spooled,
	Printed,
	Finished,
	Cancelled,
	NotSubmitted
}

/// <summary>
///     Encodes who establishes evidence for values that may either be explicitly configured
///     or later observed from external systems.
/// </summary>
public enum EvidenceSource
{
	/// <summary>
	/// Unknown is the first member, so it is the default value of an unset EvidenceSource.
	/// </summary>
	Unknown,
	Configured,
	Observed,
	OperatorConfirmed
}

/// <summary>
///     Describes whether a simulated printer should process a document in simplex or duplex mode.
/// </summary>
public enum DuplexMode
{
	Simplex,
	LongEdge,
	ShortEdge
}

/// <summary>
///     Indicates severity for rendered hints and warnings.
/// </summary>
public enum IssueSeverity
{
	Warning,
	Error
}

/// <summary>
/// This converter reads and writes member names, so the JSON holds text such as "StillUnknown"
/// rather than an integer.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ReconciliationDecision
{
	Accepted,
	NotSubmitted,
	StillUnknown
}
