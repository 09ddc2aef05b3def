/*
 * The liveness test shared by every read of the native rig: a reference counts only while it is
 * set and its native object has not been destroyed.
 */
namespace QuestRagdoll;

internal sealed partial class LocalRig
{
    internal static bool Live(UnityEngine.Object obj) => obj is not null && !obj.WasCollected;
}
