/*
 * Records for creating simulation equipment profiles: a request pairs an idempotency key with a
 * draft, and the result returns the saved profile and whether an existing one was reused.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.PrintIntelligence;

public sealed record SimulationProfileCreateRequest(
	string IdempotencyKey,
	SimulationProfileDraft Profile );

public sealed record SimulationProfileCreateResult(
	SimulationEquipmentProfile Profile,
	bool Reused );

public sealed record SimulationEquipmentProfile(
	string ProfileId,
	string Name,
	DateTimeOffset? CreatedUtc,
	EquipmentProfile Equipment,
	bool IsSample = false );
