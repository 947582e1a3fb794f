// Stand-in for the Photon cloud and the other machines (test harness, namespace Stand): regions with
// pings, rooms listed per region, remote players entering and leaving, and every RPC and event that
// left this machine.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Stand
{
    // One RPC or event that left this machine.
    public sealed class Sent
    {
        public string Kind;
        public int ViewID;
        public string Method;
        public byte Code;
        public object[] Args;
        public object Content;
        public Player Target;
        public RpcTarget? Group;
        public int[] TargetActors;
        public EventCaching Caching;
    }

    public static class Cloud
    {
        private static readonly Dictionary<string, List<RoomInfo>> rooms = new Dictionary<string, List<RoomInfo>>();

        // Region code -> ping in ms.
        public static readonly Dictionary<string, int> Regions = new Dictionary<string, int>();
        // Room list requests never answer while true.
        public static bool Silent;
        public static readonly List<Sent> Sent = new List<Sent>();
        // The current room's cached events (instantiations, buffered RPCs).
        public static readonly List<Sent> Cache = new List<Sent>();
        // Players that ignore PhotonNetwork.CloseConnection.
        public static readonly HashSet<Player> Stubborn = new HashSet<Player>();
        public static event Action<Sent> OnSent;

        // How often ResetPhotonViewsOnSerialize ran.
        public static int ViewResets => PhotonNetwork.ViewResets;

        static Cloud()
        {
            DefaultRegions();
        }

        private static void DefaultRegions()
        {
            Regions.Clear();
            Regions["asia"] = 180;
            Regions["eu"] = 35;
            Regions["us"] = 110;
            Regions["usw"] = 150;
            Regions["jp"] = 220;
        }

        internal static string BestRegion() => Regions.OrderBy(r => r.Value).Select(r => r.Key).FirstOrDefault();

        // Lists another machine's room in a region's lobby.
        public static RoomInfo AddRoom(string region, string name, int players, int max, bool open, bool visible, Hashtable props)
        {
            RoomInfo room = new RoomInfo(name) { playerCount = players, maxPlayers = max, isOpen = open, isVisible = visible };
            room.CustomProperties.Merge(props);
            List<RoomInfo> list;
            if (!rooms.TryGetValue(region, out list)) rooms[region] = list = new List<RoomInfo>();
            list.RemoveAll(r => r.Name == name);
            list.Add(room);
            return room;
        }

        internal static RoomInfo Listed(string region, string name)
        {
            List<RoomInfo> list;
            return region != null && rooms.TryGetValue(region, out list) ? list.FirstOrDefault(r => r.Name == name) : null;
        }

        // The visible rooms of a region as its lobby lists them (copies), this machine's room included.
        public static List<RoomInfo> RoomsIn(string region)
        {
            List<RoomInfo> shown = new List<RoomInfo>();
            List<RoomInfo> list;
            if (region != null && rooms.TryGetValue(region, out list))
            {
                foreach (RoomInfo room in list.Where(r => r.IsVisible))
                {
                    RoomInfo copy = new RoomInfo(room.Name) { playerCount = room.PlayerCount, maxPlayers = room.MaxPlayers, isOpen = room.IsOpen, isVisible = true };
                    copy.CustomProperties.Merge(room.CustomProperties);
                    shown.Add(copy);
                }
            }
            Room own = PhotonNetwork.CurrentRoom;
            if (own != null && own.IsVisible && PhotonNetwork.CloudRegion == region && shown.All(r => r.Name != own.Name))
            {
                RoomInfo copy = new RoomInfo(own.Name) { playerCount = own.PlayerCount, maxPlayers = own.MaxPlayers, isOpen = own.IsOpen, isVisible = true };
                foreach (string key in own.PropertiesListedInLobby)
                {
                    if (own.CustomProperties.ContainsKey(key)) copy.CustomProperties[key] = own.CustomProperties[key];
                }
                shown.Add(copy);
            }
            return shown;
        }

        // The local player left the room: a listed room counts one player less.
        internal static void Left(Room room)
        {
            RoomInfo listed = Listed(PhotonNetwork.CloudRegion, room.Name);
            if (listed != null && listed.playerCount > 0) listed.playerCount--;
        }

        internal static void Record(Sent sent)
        {
            Sent.Add(sent);
            if (OnSent != null) OnSent(sent);
        }

        // RemoveFromRoomCache: drops cached events of that code whose content holds the filter's keys and values.
        internal static void Uncache(byte code, Hashtable filter)
        {
            Cache.RemoveAll(c => c.Code == code && (filter == null
                || (c.Content is Hashtable content && filter.All(f => content.ContainsKey(f.Key) && Equals(content[f.Key], f.Value)))));
        }

        // The entries that reach p alone.
        public static List<Sent> To(Player p) =>
            Sent.Where(s => s.Target == p || (s.TargetActors != null && s.TargetActors.Length == 1 && s.TargetActors[0] == p.ActorNumber)).ToList();

        private static Room RoomOrThrow()
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) throw new InvalidOperationException("Stand.Cloud: not in a room.");
            return room;
        }

        // A remote player enters the current room (next actor number); refused (null) when the
        // room is closed or full, as the server does.
        public static Player Enter(string nick, Hashtable props = null)
        {
            Room room = RoomOrThrow();
            if (!room.IsOpen || (room.MaxPlayers > 0 && room.PlayerCount >= room.MaxPlayers))
            {
                Console.WriteLine("[Cloud] " + nick + " cannot join: room " + (room.IsOpen ? "full" : "closed") + ".");
                return null;
            }
            Player player = new Player(room.NextActor, nick, false);
            player.CustomProperties.Merge(props);
            room.Add(player);
            PhotonNetwork.NetworkingClient.Each<IInRoomCallbacks>(c => c.OnPlayerEnteredRoom(player));
            return player;
        }

        // A remote player leaves: his instantiated objects are cleaned up, a new master is picked if needed.
        public static void Leave(Player p)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || p == null || p.IsLocal || !room.Players.Remove(p.ActorNumber)) return;
            bool wasMaster = room.MasterClientId == p.ActorNumber;
            p.room = null;
            foreach (PhotonView view in PhotonNetwork.Views.Values.ToList())
            {
                if (view != null && view.isRuntimeInstantiated && view.CreatorActorNr == p.ActorNumber) UnityEngine.Object.Destroy(view.gameObject);
            }
            Player master = null;
            if (wasMaster && room.Players.Count > 0)
            {
                room.MasterClientId = room.Players.Keys.Min();
                master = room.GetPlayer(room.MasterClientId);
            }
            PhotonNetwork.NetworkingClient.Each<IInRoomCallbacks>(c => c.OnPlayerLeftRoom(p));
            if (master != null) PhotonNetwork.NetworkingClient.Each<IInRoomCallbacks>(c => c.OnMasterClientSwitched(master));
        }

        // A remote client's instantiation reaches this machine; a failure makes this client leave the room.
        public static GameObject Deliver(string prefabName, Player sender)
        {
            int id = PhotonNetwork.NextViewId(sender.ActorNumber);
            Hashtable ev = new Hashtable { { (byte)0, prefabName }, { (byte)6, PhotonNetwork.ServerTimestamp }, { (byte)7, id } };
            try
            {
                return PhotonNetwork.NetworkInstantiate(ev, sender);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[Photon] " + e.GetType().Name + ": " + e.Message + " - leaving the room.");
                PhotonNetwork.NetworkingClient.Disconnect(DisconnectCause.Exception);
                return null;
            }
        }

        // Adds a PhotonView with a fresh scene ViewID (owner null = room object).
        public static PhotonView View(GameObject go, Player owner = null)
        {
            PhotonView view = go.GetComponent<PhotonView>();
            if (view == null) view = go.AddComponent<PhotonView>();
            view.owner = owner;
            view.CreatorActorNr = 0;
            view.ViewID = PhotonNetwork.NextViewId(0);
            return view;
        }

        // Leaves any room and forgets everything: disconnected, no rooms, nothing sent or cached.
        public static void Reset()
        {
            PhotonNetwork.NetworkingClient.Reset();
            Sent.Clear();
            Cache.Clear();
            rooms.Clear();
            Stubborn.Clear();
            Silent = false;
            DefaultRegions();
            PhotonNetwork.OfflineMode = false;
            PhotonNetwork.EnableCloseConnection = false;
            PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion = null;
            PhotonNetwork.ViewResets = 0;
        }
    }
}
