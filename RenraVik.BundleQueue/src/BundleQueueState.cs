/*
 * The states a grouped queue record moves through. Ready, Pending, Held and Invalid are the names
 * the control host and the desktop program use for the same states.
 */
namespace RenraVik.BundleQueue;

public enum BundleQueueState
{
    Processing, Completed, Attention, Retired,
    Pending = Processing, Ready = Completed, Held = Attention, Invalid = Attention
}
