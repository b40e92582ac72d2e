/*
 * One account-protected automation credential: its ID, who it is for and why, when it was created,
 * and the output security it applies.
 */
using RenraVik.Pdf;
namespace RenraVik.WindowsDelivery;
public sealed record AutomationCredential(string Id, string Recipient, string Purpose, DateTimeOffset CreatedUtc, OutputSecurity Security);
