/*
 * Replaces the game's player spawn on the master in a generated level. Avatars not yet spawned go
 * to the non-debug spawn points in turn, starting at a random index. Every avatar lacking a death
 * head or a tumble object gets one, instantiated over the network.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LateJoin
{
    // On the master, in a generated level, spreads the avatars not yet
    // spawned over the spawn points in turn, from a random start, and gives
    // every avatar a death head and a tumble object if it lacks one.
    [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.PlayerSpawn))]
    internal static class SpawnPatch
    {
        private static bool Prefix(LevelGenerator __instance)
        {
            // Returning true lets the original spawn run unchanged outside generated levels, in
            // menu levels or on clients.
            if (!__instance.Generated || SemiFunc.MenuLevel() || !SemiFunc.IsMasterClient()) return true;

            var points = Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
            var pool = new List<SpawnPoint>();

            // Debug spawn points are left out.
            foreach (var point in points)
            {
                if (!point.debug) pool.Add(point);
            }

            // Only if there is no other spawn point at all.
            if (pool.Count == 0) pool.AddRange(points);

            // Mathf.Max keeps the range valid for an empty pool. For example, with 3 points and a
            // start of 2, the avatars get points 2, 0 and 1, and a fourth would get point 2 again.
            int start = Random.Range(0, Mathf.Max(1, pool.Count));

            foreach (var avatar in GameDirector.instance.PlayerList)
            {
                // With no spawn points at all, no avatar is spawned, but the loop below still
                // runs.
                if (avatar == null || avatar.spawned || pool.Count == 0) continue;

                var point = pool[start % pool.Count];

                avatar.Spawn(point.transform.position, point.transform.rotation, false);

                start++;
            }

            foreach (var avatar in GameDirector.instance.PlayerList)
            {
                if (avatar == null) continue;

                if (!avatar.playerDeathHead)
                {
                    var head = PhotonNetwork.Instantiate(__instance.PlayerDeathHeadPrefab.name, AssetManager.instance.physDisabledPosition, Quaternion.identity, 0, null).GetComponent<PlayerDeathHead>();

                    head.playerAvatar = avatar;
                    avatar.playerDeathHead = head;
                }

                if (!avatar.tumble)
                {
                    var tumble = PhotonNetwork.Instantiate(__instance.PlayerTumblePrefab.name, AssetManager.instance.physDisabledPosition, Quaternion.identity, 0, null).GetComponent<PlayerTumble>();

                    tumble.playerAvatar = avatar;
                    avatar.tumble = tumble;
                }
            }

            // Returning false skips the original PlayerSpawn.
            return false;
        }
    }
}
