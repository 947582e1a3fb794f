/*
 * Before a projectile's destroy logic first runs on the room's master client, hands its
 * instantiation id to Net.RemoveCachedInstantiate. This happens only for runtime-instantiated
 * views with a positive id, and only while Compat.Active holds.
 */
using HarmonyLib;
using Photon.Pun;

namespace LateJoin
{
    [HarmonyPatch(typeof(SlowProjectile), "DestroyLogic")]
    internal static class ProjectilePatch
    {
        [HarmonyPrefix]
        private static void BeforeDestroy(SlowProjectile __instance, bool ___destroyed)
        {
            if (___destroyed || !Compat.Active || !Net.InRoomAsMaster()) return;
            PhotonView view = __instance.GetComponent<PhotonView>();
            if (view != null && view.isRuntimeInstantiated && view.InstantiationId > 0)
            {
                Net.RemoveCachedInstantiate(view.InstantiationId);
            }
        }
    }
}
