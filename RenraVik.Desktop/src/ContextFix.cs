/*
 * Pairs a fix's label and explanation with the asynchronous action that performs it.
 */
using System.Threading.Tasks;
using RenraVik.Core;

namespace RenraVik.App;

internal sealed record ContextFix(string Label, string Explanation, Func<Task> Run);

/// <summary>A window offering its own one-click fixes to Auto Fix (ContextualAutoFix).</summary>
internal interface IContextualFix
{
    IReadOnlyList<ContextFix> Fixes();
}
