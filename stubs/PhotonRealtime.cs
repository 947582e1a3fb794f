// Stand-in for Photon Realtime and ExitGames.Client.Photon: Hashtable, players, rooms, room options,
// event options, callback interfaces, regions and LoadBalancingClient (a connection to the in-memory
// cloud of Stand.Cloud whose callbacks arrive on later Service() calls).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Stand;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Merges property changes into local hashtables and queues every network result as a Pending
    /// action that Service() runs a set number of ticks later. Disconnect bumps a generation
    /// counter so that queued actions not marked keep are dropped, and Reset clears the queue
    /// outright. Each hands the callbacks to the registered targets.
    /// </summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }

        // A missing key reads as null, as in Photon.
        public new object this[object key]
        {
            get { object value; return key != null && TryGetValue(key, out value) ? value : null; }
            set { base[key] = value; }
        }

        internal void Merge(Hashtable changes)
        {
            if (changes == null) return;
            foreach (KeyValuePair<object, object> pair in changes)
            {
                if (pair.Value == null) Remove(pair.Key);
                else base[pair.Key] = pair.Value;
            }
        }
    }

    public struct SendOptions
    {
        /// <summary>
        /// This is an empty value in this stub, while Photon's SendReliable selects reliable
        /// delivery.
        /// </summary>
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public class Player
    {
        internal Room room;
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => room != null && room.MasterClientId == ActorNumber;
        public Hashtable CustomProperties { get; } = new Hashtable();

        internal Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
        }

        // Merges the changes (null removes a key); in a room the update callback arrives a frame later.
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            // In this stub expectedProperties is ignored and every change is applied, while Photon
            // treats it as a compare-and-swap check and rejects the change when the current values
            // differ.
            if (propertiesToSet == null) return false;
            CustomProperties.Merge(propertiesToSet);
            Hashtable changed = new Hashtable();
            changed.Merge(propertiesToSet);
            if (room != null && room == PhotonNetwork.CurrentRoom)
                PhotonNetwork.NetworkingClient.Later(1, () => PhotonNetwork.NetworkingClient.Each<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(this, changed)));
            return true;
        }
    }

    public class RoomInfo
    {
        protected internal int maxPlayers;
        protected internal bool isOpen = true;
        protected internal bool isVisible = true;
        protected internal int playerCount;
        public bool RemovedFromList;
        public string Name { get; internal set; }
        public virtual int PlayerCount => playerCount;
        public int MaxPlayers => maxPlayers;
        public bool IsOpen => isOpen;
        public bool IsVisible => isVisible;
        public Hashtable CustomProperties { get; } = new Hashtable();

        internal RoomInfo(string name) { Name = name; }
    }

    public class Room : RoomInfo
    {
        internal int NextActor = 1;
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }
        public string[] PropertiesListedInLobby { get; internal set; } = new string[0];
        public override int PlayerCount => Players.Count;
        /// <summary>
        /// These setters only change the local fields in this stub, while Photon's Room setters
        /// also send the change to the server for the other clients.
        /// </summary>
        public new bool IsOpen { get => isOpen; set => isOpen = value; }
        public new bool IsVisible { get => isVisible; set => isVisible = value; }

        public new int MaxPlayers
        {
            get => maxPlayers;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { maxPlayers = value; }
        }

        internal Room(string name) : base(name) { }

        public Player GetPlayer(int id)
        {
            Player player;
            return Players.TryGetValue(id, out player) ? player : null;
        }

        internal void Add(Player player)
        {
            player.room = this;
            Players[player.ActorNumber] = player;
            NextActor = Math.Max(NextActor, player.ActorNumber + 1);
        }

        // Merges the changes; the update callback arrives a frame later.
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            // Here expectedProperties is ignored as well, unlike Photon's compare-and-swap check.
            if (propertiesToSet == null) return false;
            CustomProperties.Merge(propertiesToSet);
            Hashtable changed = new Hashtable();
            changed.Merge(propertiesToSet);
            if (this == PhotonNetwork.CurrentRoom)
                PhotonNetwork.NetworkingClient.Later(1, () => PhotonNetwork.NetworkingClient.Each<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(changed)));
            return true;
        }
    }

    public class RoomOptions
    {
        public int MaxPlayers;
        public bool IsVisible = true;
        public bool IsOpen = true;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby = new string[0];
    }

    public class TypedLobby
    {
        public static readonly TypedLobby Default = new TypedLobby();
        public TypedLobby() { }
    }

    public enum ReceiverGroup : byte { Others = 0 }

    public enum EventCaching : byte
    {
        DoNotCache = 0, AddToRoomCache = 4, AddToRoomCacheGlobal = 5, RemoveFromRoomCache = 6
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public EventCaching CachingOption;
        public int[] TargetActors;
        public ReceiverGroup Receivers;
    }

    public enum DisconnectCause
    {
        Exception = 4, InvalidRegion = 13, DisconnectByClientLogic = 15
    }

    public enum ClientState
    {
        PeerCreated, JoiningLobby = 3, JoinedLobby, Joining = 8, Joined, ConnectingToMasterServer = 12,
        Disconnected = 14, ConnectedToMasterServer, ConnectingToNameServer, ConnectedToNameServer
    }

    public class AppSettings
    {
        public string AppIdRealtime = "stand-in-app";
        public string AppVersion = "";
        public string FixedRegion;
        public bool IsBestRegion => string.IsNullOrEmpty(FixedRegion);
    }

    public class Region
    {
        public string Code { get; }
        public int Ping { get; set; } = int.MaxValue;
        public Region(string code, int ping = int.MaxValue) { Code = code; Ping = ping; }
    }

    public class RegionHandler
    {
        public List<Region> EnabledRegions { get; } = new List<Region>();
        public bool IsPinging { get; private set; }

        // The pings (Stand.Cloud.Regions) arrive a few frames later, then onCompleteCallback runs.
        public bool PingMinimumOfRegions(Action<RegionHandler> onCompleteCallback, string previousSummary)
        {
            if (IsPinging) return false;
            IsPinging = true;
            // In this stub previousSummary is ignored and nothing is measured: each region gets
            // the ping stored in Cloud.Regions, or int.MaxValue if its code is absent.
            PhotonNetwork.NetworkingClient.Later(3, () =>
            {
                foreach (Region region in EnabledRegions)
                {
                    int ms;
                    region.Ping = Cloud.Regions.TryGetValue(region.Code, out ms) ? ms : int.MaxValue;
                }
                IsPinging = false;
                if (onCompleteCallback != null) onCompleteCallback(this);
            }, true);
            return true;
        }
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
        void OnRegionListReceived(RegionHandler regionHandler);
        void OnCustomAuthenticationResponse(Dictionary<string, object> data);
        void OnCustomAuthenticationFailed(string debugMessage);
    }

    // The members Photon's callback interfaces have, so a plug-in class implements them as in the game.
    public interface ILobbyCallbacks
    {
        void OnJoinedLobby();
        void OnLeftLobby();
        void OnRoomListUpdate(List<RoomInfo> roomList);
        void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics);
    }

    public class TypedLobbyInfo : TypedLobby
    {
    }

    public interface IMatchmakingCallbacks
    {
        void OnCreatedRoom();
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    // One connection to the in-memory cloud. PhotonNetwork's own client is serviced every frame by
    // the hidden PhotonMono object; a client made by the caller is serviced by calling Service().
    public class LoadBalancingClient
    {
        private readonly List<object> targets = new List<object>();
        private readonly List<Pending> pending = new List<Pending>();
        private int tick;
        private int generation;
        private bool regionsAsked;
        internal bool Main;

        public string AppId;
        public string AppVersion;
        public ClientState State { get; internal set; } = ClientState.PeerCreated;
        public string CloudRegion { get; internal set; }
        public RegionHandler RegionHandler { get; private set; }
        public Room CurrentRoom { get; internal set; }
        public Player LocalPlayer { get; } = new Player(-1, "", true);
        public bool IsConnected => State != ClientState.PeerCreated && State != ClientState.Disconnected;
        public bool IsConnectedAndReady => State == ClientState.ConnectedToNameServer || State == ClientState.ConnectedToMasterServer
            || State == ClientState.JoinedLobby || State == ClientState.Joined;
        public bool InRoom => CurrentRoom != null && State == ClientState.Joined;

        private sealed class Pending
        {
            internal int Due;
            internal int Generation;
            internal bool Keep;
            internal Action Run;
        }

        public void AddCallbackTarget(object target)
        {
            if (target != null && !targets.Contains(target)) targets.Add(target);
        }

        public void RemoveCallbackTarget(object target) => targets.Remove(target);

        // Runs ticks Service() calls from now; a Disconnect drops it unless keep.
        internal void Later(int ticks, Action run, bool keep = false)
        {
            pending.Add(new Pending { Due = tick + ticks, Generation = generation, Keep = keep, Run = run });
            if (Main) PhotonMono.Ensure();
        }

        // Delivers the callbacks that are due.
        public void Service()
        {
            tick++;
            List<Pending> due = pending.Where(p => p.Due <= tick).ToList();
            foreach (Pending p in due)
            {
                pending.Remove(p);
                if (p.Keep || p.Generation == generation) p.Run();
            }
        }

        // Every live callback target that implements T; for PhotonNetwork's client also every
        // enabled MonoBehaviourPunCallbacks.
        internal void Each<T>(Action<T> call) where T : class
        {
            List<object> all = new List<object>(targets);
            if (Main)
            {
                foreach (MonoBehaviourPunCallbacks found in UnityEngine.Object.FindObjectsByType<MonoBehaviourPunCallbacks>(UnityEngine.FindObjectsSortMode.None))
                {
                    if (!all.Contains(found)) all.Add(found);
                }
            }
            foreach (object target in all)
            {
                if (target is UnityEngine.Object unityObject && unityObject == null) continue;
                if (target is UnityEngine.Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;
                T typed = target as T;
                if (typed == null) continue;
                try
                {
                    call(typed);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[Photon] callback on " + target.GetType().Name + " failed: " + e);
                }
            }
        }

        // Connects to the name server; the region list is asked for right after, as in Photon.
        public bool ConnectToNameServer()
        {
            if (IsConnected) return false;
            State = ClientState.ConnectingToNameServer;
            CloudRegion = null;
            Later(1, () =>
            {
                State = ClientState.ConnectedToNameServer;
                Each<IConnectionCallbacks>(c => c.OnConnected());
                OpGetRegions();
            });
            return true;
        }

        // The region list from Stand.Cloud.Regions (pings unknown until PingMinimumOfRegions).
        public bool OpGetRegions()
        {
            if (State != ClientState.ConnectedToNameServer) return false;
            if (regionsAsked) return true;
            regionsAsked = true;
            Later(1, () =>
            {
                regionsAsked = false;
                RegionHandler = new RegionHandler();
                foreach (string code in Cloud.Regions.Keys) RegionHandler.EnabledRegions.Add(new Region(code));
                Each<IConnectionCallbacks>(c => c.OnRegionListReceived(RegionHandler));
            });
            return true;
        }

        public bool ConnectToRegionMaster(string region)
        {
            if (State == ClientState.ConnectingToMasterServer || State == ClientState.ConnectedToMasterServer
                || State == ClientState.JoinedLobby || State == ClientState.Joined || State == ClientState.Joining) return false;
            State = ClientState.ConnectingToMasterServer;
            Later(1, () =>
            {
                if (string.IsNullOrEmpty(region) || !Cloud.Regions.ContainsKey(region))
                {
                    State = ClientState.Disconnected;
                    Each<IConnectionCallbacks>(c => c.OnDisconnected(DisconnectCause.InvalidRegion));
                    return;
                }
                CloudRegion = region;
                State = ClientState.ConnectedToMasterServer;
                Each<IConnectionCallbacks>(c => c.OnConnected());
                Each<IConnectionCallbacks>(c => c.OnConnectedToMaster());
            });
            return true;
        }

        // Joins the region's lobby: OnJoinedLobby, then the visible rooms (never when Cloud.Silent).
        public bool OpJoinLobby(TypedLobby lobby)
        {
            // In this stub the lobby argument is ignored and the region's rooms are listed
            // whatever lobby is passed, while Photon keeps typed lobbies apart.
            if (State != ClientState.ConnectedToMasterServer && State != ClientState.JoinedLobby) return false;
            State = ClientState.JoiningLobby;
            Later(1, () =>
            {
                State = ClientState.JoinedLobby;
                Each<ILobbyCallbacks>(c => c.OnJoinedLobby());
            });
            Later(2, () =>
            {
                if (Cloud.Silent || State != ClientState.JoinedLobby) return;
                List<RoomInfo> rooms = Cloud.RoomsIn(CloudRegion);
                Each<ILobbyCallbacks>(c => c.OnRoomListUpdate(rooms));
            });
            return true;
        }

        public void Disconnect() => Disconnect(DisconnectCause.DisconnectByClientLogic);

        // Drops the connection (and the room): OnLeftRoom if in one, then OnDisconnected, a frame later.
        internal void Disconnect(DisconnectCause cause)
        {
            if (!IsConnected) return;
            bool hadRoom = CurrentRoom != null;
            if (hadRoom) Cloud.Left(CurrentRoom);
            CurrentRoom = null;
            LocalPlayer.room = null;
            LocalPlayer.ActorNumber = -1;
            State = ClientState.Disconnected;
            CloudRegion = null;
            regionsAsked = false;
            generation++;
            Later(1, () =>
            {
                if (hadRoom) Each<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                Each<IConnectionCallbacks>(c => c.OnDisconnected(cause));
            }, true);
        }

        // Puts the local player into room with the given actor number.
        internal void Enter(Room room, int actor)
        {
            LocalPlayer.ActorNumber = actor;
            room.Add(LocalPlayer);
            CurrentRoom = room;
            State = ClientState.Joined;
        }

        internal void Reset()
        {
            pending.Clear();
            generation++;
            CurrentRoom = null;
            LocalPlayer.room = null;
            LocalPlayer.ActorNumber = -1;
            LocalPlayer.CustomProperties.Clear();
            State = ClientState.Disconnected;
            CloudRegion = null;
            RegionHandler = null;
            regionsAsked = false;
        }
    }
}
