/*
 * Mod content: network prefabs that mods add to PUN's prefab pool, as opposed to the game's own
 * prefabs, which come from Resources. RegisteredIds lists this machine's, which LoadData.Announce
 * publishes as "ljp". With ProtectContent on, the master sends the instantiation of mod content only
 * to players who published its id (players without this plug-in publish nothing and count as
 * lacking it) and says so with hiddenItems; HiddenFrom tells the handover the same. Map pieces are
 * never hidden. With TolerateMissingContent on, an instantiation whose prefab is missing here is
 * skipped with a warning instead of failing and leaving the game.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LateJoin
{
    internal static class Content
    {
        // The player property holding the ids a player has.
        internal const string Key = "ljp";

        internal static string[] RegisteredIds()
        {
            var ids = new List<string>();

            if (PhotonNetwork.PrefabPool is DefaultPool pool)
            {
                foreach (var id in pool.ResourceCache.Keys)
                {
                    if (Resources.Load<GameObject>(id) == null) ids.Add(id);
                }
            }

            return ids.ToArray();
        }

        internal static bool IsMod(string id)
        {
            return !string.IsNullOrEmpty(id) && System.Array.IndexOf(RegisteredIds(), id) >= 0;
        }

        internal static bool Published(Player player, string id)
        {
            return player != null && player.CustomProperties != null
                && player.CustomProperties.TryGetValue(Key, out var value)
                && value is string[] ids && System.Array.IndexOf(ids, id) >= 0;
        }

        // Whether this object must not reach this player.
        internal static bool HiddenFrom(Component c, Player p)
        {
            if (!Plugin.ProtectContent.Value || c == null || c.GetComponentInParent<Module>() != null) return false;

            var id = c.transform.root.gameObject.name.Replace("(Clone)", "").Trim();

            return IsMod(id) && !Published(p, id);
        }

        // Whether this machine can build the prefab.
        internal static bool Known(string id)
        {
            if (PhotonNetwork.PrefabPool is DefaultPool pool && pool.ResourceCache.ContainsKey(id)) return true;

            return Resources.Load<GameObject>(id) != null;
        }
    }

    // The master's instantiation of mod content goes only to the players who have it.
    [HarmonyPatch(typeof(PhotonNetwork), "RaiseEventInternal")]
    internal static class ContentSpawnPatch
    {
        private static void Prefix(byte eventCode, object eventContent, ref RaiseEventOptions raiseEventOptions)
        {
            if (eventCode != 202 || !Plugin.ProtectContent.Value || !Net.InRoomAsMaster()) return;

            // A removal filter carries no prefab name and passes untouched.
            if (!(eventContent is Hashtable data) || !data.TryGetValue((byte)0, out var name) || !(name is string id) || !Content.IsMod(id)) return;

            var targets = new List<int>();
            int lacking = 0;

            foreach (var player in PhotonNetwork.CurrentRoom.Players.Values)
            {
                if (player.IsLocal) continue;

                if (Content.Published(player, id)) targets.Add(player.ActorNumber);
                else lacking++;
            }

            if (lacking == 0) return;

            // A copy, since PUN may reuse its options object for the next instantiation.
            var old = raiseEventOptions ?? new RaiseEventOptions();

            raiseEventOptions = new RaiseEventOptions { CachingOption = old.CachingOption, Receivers = old.Receivers, TargetActors = targets.ToArray() };

            LoadAct.Tell("hiddenItems", id, lacking);
            Plugin.Log.LogInfo($"Mod content {id} sent only to players who have it; {lacking} cannot see it.");
        }
    }

    // A remote instantiation whose prefab is missing here is skipped instead of failing.
    [HarmonyPatch(typeof(PhotonNetwork), "NetworkInstantiate", new[] { typeof(Hashtable), typeof(Player) })]
    internal static class ContentMissingPatch
    {
        // The event is bound by position, as PUN and the stand-in name the parameter differently.
        private static bool Prefix(Hashtable __0, ref GameObject __result)
        {
            if (!Plugin.TolerateMissingContent.Value || __0 == null || !__0.TryGetValue((byte)0, out var name)) return true;

            if (!(name is string id) || Content.Known(id)) return true;

            Plugin.Log.LogWarning($"Prefab {id} is missing here; its network object is skipped.");
            __result = null;

            return false;
        }
    }
}
