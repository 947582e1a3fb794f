// Stand-in for Photon PUN 2 (Photon.Pun): PhotonNetwork over the in-memory cloud of Stand.Cloud,
// prefab pool, instantiation, events, room creation and joining. Callbacks arrive on later frames.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Stand;
using UnityEngine;

namespace Photon.Pun
{
    public class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
    }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    // Prefabs by name: ResourceCache first (mods add theirs there), else Resources.Load, cached.
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        // The copy is made inactive; PhotonNetwork activates it once its view is set up.
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            GameObject prefab;
            if (!ResourceCache.TryGetValue(prefabId, out prefab) || prefab == null)
            {
                prefab = Resources.Load<GameObject>(prefabId);
                if (prefab == null)
                {
                    Console.Error.WriteLine("[Photon] DefaultPool failed to load \"" + prefabId + "\". Make sure it's in a \"Resources\" folder.");
                    return null;
                }
                ResourceCache[prefabId] = prefab;
            }
            bool wasActive = prefab.activeSelf;
            if (wasActive) prefab.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (wasActive) prefab.SetActive(true);
            return copy;
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public static class PhotonNetwork
    {
        public const string PunVersion = "2.41";

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient { Main = true };
        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static IPunPrefabPool PrefabPool { get; } = new DefaultPool();
        public static bool OfflineMode { get; set; }
        public static bool EnableCloseConnection { get; set; }

        internal static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static readonly Dictionary<int, int> lastIds = new Dictionary<int, int>();
        internal static int ViewResets;

        public static bool IsConnected => OfflineMode || NetworkingClient.IsConnected;
        public static bool IsConnectedAndReady => OfflineMode || NetworkingClient.IsConnectedAndReady;
        public static bool InRoom => NetworkingClient.InRoom;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static Player MasterClient => CurrentRoom == null ? null : CurrentRoom.GetPlayer(CurrentRoom.MasterClientId);
        public static bool IsMasterClient => OfflineMode || (InRoom && LocalPlayer.IsMasterClient);
        public static string CloudRegion => NetworkingClient.CloudRegion;
        /// <summary>
        /// Here it is this machine's time since start-up in milliseconds; PUN gives the server's
        /// clock, which every client in the room shares.
        /// </summary>
        public static int ServerTimestamp => (int)(UnityEngine.Time.realtimeSinceStartup * 1000f);

        public static string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }

        public static void AddCallbackTarget(object target) => NetworkingClient.AddCallbackTarget(target);
        public static void RemoveCallbackTarget(object target) => NetworkingClient.RemoveCallbackTarget(target);

        // Connects to the master server of FixedRegion or of the region with the best ping;
        // OnConnectedToMaster a frame later.
        public static bool ConnectUsingSettings()
        {
            AppSettings settings = PhotonServerSettings.AppSettings;
            return ConnectToRegion(settings.IsBestRegion ? Cloud.BestRegion() : settings.FixedRegion);
        }

        public static bool ConnectToRegion(string region)
        {
            if (NetworkingClient.IsConnected) return false;
            return NetworkingClient.ConnectToRegionMaster(region);
        }

        public static void Disconnect() => NetworkingClient.Disconnect();

        private static bool OnMaster => NetworkingClient.State == ClientState.ConnectedToMasterServer || NetworkingClient.State == ClientState.JoinedLobby;

        // Makes the room with the local player as master (actor 1); OnCreatedRoom and OnJoinedRoom
        // a frame later.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null, string[] expectedUsers = null)
        {
            // typedLobby and expectedUsers are ignored here, while PUN uses them to choose the
            // lobby and to reserve slots for the listed users.
            LoadBalancingClient client = NetworkingClient;
            if (client.CurrentRoom != null || !OnMaster)
            {
                Console.Error.WriteLine("[Photon] CreateRoom failed: client is in state " + client.State + ".");
                return false;
            }
            roomOptions = roomOptions ?? new RoomOptions();
            Room room = new Room(string.IsNullOrEmpty(roomName) ? Guid.NewGuid().ToString() : roomName);
            room.IsOpen = roomOptions.IsOpen;
            room.IsVisible = roomOptions.IsVisible;
            room.MaxPlayers = roomOptions.MaxPlayers;
            room.CustomProperties.Merge(roomOptions.CustomRoomProperties);
            room.PropertiesListedInLobby = roomOptions.CustomRoomPropertiesForLobby ?? new string[0];
            room.MasterClientId = 1;
            client.State = ClientState.Joining;
            client.Later(1, () =>
            {
                Cloud.Cache.Clear();
                client.Enter(room, 1);
                client.Each<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
                client.Each<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
            });
            return true;
        }

        // Joins a room listed in Stand.Cloud for the current region; its master is a simulated remote.
        public static bool JoinRoom(string roomName, string[] expectedUsers = null)
        {
            LoadBalancingClient client = NetworkingClient;
            if (client.CurrentRoom != null || !OnMaster) return false;
            ClientState before = client.State;
            client.State = ClientState.Joining;
            client.Later(1, () =>
            {
                RoomInfo info = Cloud.Listed(client.CloudRegion, roomName);
                short code = 0;
                string message = "";
                if (info == null) { code = 32758; message = "Game does not exist"; }
                else if (!info.IsOpen) { code = 32764; message = "Game closed"; }
                else if (info.MaxPlayers > 0 && info.PlayerCount >= info.MaxPlayers) { code = 32765; message = "Game full"; }
                if (code != 0)
                {
                    client.State = before;
                    client.Each<IMatchmakingCallbacks>(c => c.OnJoinRoomFailed(code, message));
                    return;
                }
                Room room = new Room(info.Name) { maxPlayers = info.MaxPlayers, isOpen = info.IsOpen, isVisible = info.IsVisible };
                room.CustomProperties.Merge(info.CustomProperties);
                for (int i = 1; i <= Math.Max(1, info.PlayerCount); i++)
                {
                    room.Add(new Player(i, i == 1 ? "Host" : "Player " + i, false));
                }
                room.MasterClientId = 1;
                info.playerCount++;
                Cloud.Cache.Clear();
                client.Enter(room, room.NextActor);
                client.Each<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
            });
            return true;
        }

        // OnLeftRoom a frame later, then back on the master server (OnConnectedToMaster), as in PUN.
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            // becomeInactive is ignored and instantiated objects stay in the scene; PUN passes the
            // flag to the server and cleans up the room's instantiated objects locally on leaving.
            LoadBalancingClient client = NetworkingClient;
            if (client.CurrentRoom == null) return false;
            Cloud.Left(client.CurrentRoom);
            client.CurrentRoom = null;
            client.LocalPlayer.room = null;
            client.LocalPlayer.ActorNumber = -1;
            client.State = ClientState.ConnectedToMasterServer;
            client.Later(1, () => client.Each<IMatchmakingCallbacks>(c => c.OnLeftRoom()));
            client.Later(2, () => client.Each<IConnectionCallbacks>(c => c.OnConnectedToMaster()));
            return true;
        }

        // Master only: asks the server to drop the player; he leaves a moment later unless Cloud.Stubborn.
        public static bool CloseConnection(Player kickPlayer)
        {
            if (!EnableCloseConnection || !IsMasterClient || !InRoom || kickPlayer == null || kickPlayer.IsLocal) return false;
            RaiseEventInternal(203, null, new RaiseEventOptions { TargetActors = new[] { kickPlayer.ActorNumber } }, SendOptions.SendReliable);
            if (!Cloud.Stubborn.Contains(kickPlayer))
                NetworkingClient.Later(10, () => { if (CurrentRoom != null && CurrentRoom.Players.ContainsValue(kickPlayer)) Cloud.Leave(kickPlayer); });
            return true;
        }

        internal static int NextViewId(int actor)
        {
            // IDs only count up here, with no check for an ID still in use; PUN searches the
            // owner's block of 999 for a free one and throws when none is left.
            int last;
            lastIds.TryGetValue(actor, out last);
            lastIds[actor] = ++last;
            // Room views use 1..999, then a range no player reaches.
            return actor == 0 && last >= 1000 ? 900000 + last : actor * 1000 + last;
        }

        // Creates the object here and sends its instantiation to the others (cached in the room).
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            // Outside a room the object is still made here, only not sent; PUN logs an error and
            // returns null in that case unless OfflineMode is on.
            return Spawn(prefabName, position, rotation, group, data, LocalPlayer);
        }

        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data, Player owner)
        {
            int id = NextViewId(owner != null && owner.ActorNumber > 0 ? owner.ActorNumber : 0);
            GameObject go = Make(prefabName, position, rotation, owner, id);
            if (go != null && InRoom) SendInstantiate(prefabName, position, rotation, group, data, id);
            return go;
        }

        private static GameObject Make(string prefabName, Vector3 position, Quaternion rotation, Player owner, int id)
        {
            // group and data reach only the sent event; PUN also stores them on the new view and
            // calls OnPhotonInstantiate on its components.
            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) return null;
            PhotonView view = go.GetComponent<PhotonView>();
            if (view == null) view = go.AddComponent<PhotonView>();
            view.owner = owner;
            view.CreatorActorNr = owner != null ? owner.ActorNumber : 0;
            view.ViewID = id;
            view.InstantiationId = id;
            view.isRuntimeInstantiated = true;
            go.SetActive(true);
            return go;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Hashtable SendInstantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data, int id)
        {
            Hashtable ev = new Hashtable
            {
                { (byte)0, prefabName },
                { (byte)1, position },
                { (byte)2, rotation },
                { (byte)6, ServerTimestamp },
                { (byte)7, id }
            };
            if (group != 0) ev[(byte)3] = group;
            if (data != null) ev[(byte)5] = data;
            RaiseEventInternal(202, ev, new RaiseEventOptions { CachingOption = EventCaching.AddToRoomCache, Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            return ev;
        }

        // Receive path of a remote instantiation (Stand.Cloud.Deliver); throws when the prefab is missing.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static GameObject NetworkInstantiate(Hashtable instantiateEvent, Player creator)
        {
            string prefabName = (string)instantiateEvent[(byte)0];
            Vector3 position = instantiateEvent[(byte)1] is Vector3 p ? p : Vector3.zero;
            Quaternion rotation = instantiateEvent[(byte)2] is Quaternion r ? r : Quaternion.identity;
            int id = (int)instantiateEvent[(byte)7];
            GameObject go = Make(prefabName, position, rotation, creator, id);
            if (go == null) throw new InvalidOperationException("PrefabPool could not instantiate \"" + prefabName + "\" (instantiation " + id + ").");
            return go;
        }

        // Removes the object's instantiation from the room cache, tells the others, destroys it here.
        public static void Destroy(GameObject targetGo)
        {
            // Here the master may remove any view, and the object is destroyed locally in every
            // case; PUN removes only views whose IsMine is true, and otherwise, or without a
            // PhotonView, it logs an error and destroys nothing.
            if (targetGo == null) return;
            PhotonView view = targetGo.GetComponent<PhotonView>();
            if (view != null && InRoom && (view.IsMine || IsMasterClient))
            {
                if (view.isRuntimeInstantiated)
                    RaiseEventInternal(202, new Hashtable { { (byte)7, view.InstantiationId } }, new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache }, SendOptions.SendReliable);
                RaiseEventInternal(204, new Hashtable { { (byte)0, view.ViewID } }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
            PrefabPool.Destroy(targetGo);
        }

        // Every event send: recorded in Cloud.Sent, room cache applied.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool RaiseEventInternal(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            // Nothing is delivered to any client here, this one included; PUN also hands the event
            // to this client's OnEvent when Receivers is All.
            if (!InRoom) return false;
            RaiseEventOptions options = raiseEventOptions ?? RaiseEventOptions.Default;
            Sent sent = new Sent
            {
                Kind = "event", Code = eventCode, Content = eventContent, TargetActors = options.TargetActors,
                Caching = options.CachingOption
            };
            if (options.CachingOption == EventCaching.RemoveFromRoomCache) Cloud.Uncache(eventCode, eventContent as Hashtable);
            else if (options.CachingOption == EventCaching.AddToRoomCache || options.CachingOption == EventCaching.AddToRoomCacheGlobal) Cloud.Cache.Add(sent);
            Cloud.Record(sent);
            return true;
        }

        // Makes every view send its full state again on the next serialization.
        private static void ResetPhotonViewsOnSerialize()
        {
            // Only counts and logs here; PUN clears each view's record of what it last sent, so
            // its next OnPhotonSerializeView update goes out in full.
            ViewResets++;
            Console.WriteLine("[Photon] views reset for full serialization.");
        }
    }

    // Runs PhotonNetwork's pending callbacks once per frame.
    internal sealed class PhotonMono : MonoBehaviour
    {
        private static PhotonMono instance;

        internal static void Ensure()
        {
            if (instance != null) return;
            GameObject go = new GameObject("PhotonMono");
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<PhotonMono>();
        }

        private void Update() => PhotonNetwork.NetworkingClient.Service();
    }
}
