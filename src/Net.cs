/*
 * Small Photon helpers for the rest of the plug-in: whether this machine is the room's master,
 * whether a player is still in the room, an RPC to one player alone, an ownership update that only
 * one player receives, and the removal of a cached instantiation from the room's cache. The two
 * events use PUN's own reserved codes, which PhotonNetwork.RaiseEvent refuses, so they go through
 * PUN's internal RaiseEventInternal, as PUN itself sends them.
 */
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LateJoin
{
    internal static class Net
    {
        // PUN's event codes: an instantiation and an ownership update.
        private const byte Instantiation = 202;
        private const byte OwnershipUpdate = 212;

        private static readonly MethodInfo RaiseInternal = AccessTools.Method(typeof(PhotonNetwork), "RaiseEventInternal");

        internal static bool InRoomAsMaster()
        {
            return PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
        }

        internal static bool PlayerStillHere(Player player)
        {
            return player != null && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.Players.ContainsKey(player.ActorNumber);
        }

        // An RPC that reaches this player alone.
        internal static void Send(PhotonView view, string method, Player player, params object[] args)
        {
            if (view == null || player == null) return;

            view.RPC(method, player, args);
        }

        // Tells only this player that actor owns the view; nobody else's view changes.
        internal static void SetOwnerFor(Player player, int viewId, int actor)
        {
            if (player == null) return;

            Raise(OwnershipUpdate, new int[] { viewId, actor }, new RaiseEventOptions { TargetActors = new[] { player.ActorNumber } });
        }

        // Drops the instantiation with this id from the room's cache, so later joiners do not get it.
        internal static void RemoveCachedInstantiate(int id)
        {
            Raise(Instantiation, new Hashtable { { (byte)7, id } }, new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache });
        }

        private static void Raise(byte code, object content, RaiseEventOptions options)
        {
            if (!PhotonNetwork.InRoom || RaiseInternal == null) return;

            RaiseInternal.Invoke(null, new object[] { code, content, options, SendOptions.SendReliable });
        }
    }
}
