/*
 * Lists server regions with their pings and the visible rooms on them, and joins a room through
 * the game's own flow. Each step runs its own Photon client beside the game's connection, so the
 * player never leaves the room or region they are in: Ping asks the name server for the regions
 * and pings them, and a scan joins the lobby of one region after another and reads its room list.
 * Tick, called every frame by LoadPanel, services that client and moves on when the answer came,
 * the connection dropped, or Wait seconds passed without an answer.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin
{
    // One room read from a region's lobby.
    internal sealed class LobbyRoom
    {
        internal string Id = "";
        internal string Name = "";
        internal string Region = "";
        internal int Players;
        internal int Max;
        internal bool Joinable;
        internal RoomMeta Meta;
    }

    internal static class Lobby
    {
        internal enum Job { Idle, Pinging, Scanning }

        internal sealed class Server
        {
            internal string Code;
            internal int Ping;
        }

        /// <summary>Measured regions, fastest first.</summary>
        internal static readonly List<Server> Regions = new List<Server>();
        /// <summary>The pinned region, "" for automatic.</summary>
        internal static string Selected = "";
        internal static Job Working;
        internal static bool AllServers;
        internal static int ScanDone;
        internal static int ScanTotal;
        internal static readonly List<LobbyRoom> Rooms = new List<LobbyRoom>();
        /// <summary>A text key, "" for none.</summary>
        internal static string Error = "";
        internal static float RoomsAt = -1f;

        /// <summary>Seconds of unscaled time a step may take before it counts as failed.</summary>
        private const float Wait = 8f;
        private static Reader reader;
        private static float deadline;
        private static readonly Queue<string> Pending = new Queue<string>();
        /// <summary>The scan a ping was started for: 0 none, 1 selected, 2 all.</summary>
        private static int then;

        internal static void PickRegion(string code)
        {
            Selected = code ?? "";
            PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion = Selected.Length > 0 ? Selected : null;
        }

        internal static int PingOf(string region)
        {
            foreach (var r in Regions)
            {
                if (r.Code == region)
                {
                    return r.Ping;
                }
            }
            return -1;
        }

        // Once per switch to the lobby tab.
        internal static void Opened()
        {
            if (Working != Job.Idle)
            {
                return;
            }
            if (Regions.Count == 0)
            {
                then = RoomsAt < 0 ? 1 : 0;
                Ping();
            }
            else if (RoomsAt < 0)
            {
                ScanSelected();
            }
        }

        internal static void Ping()
        {
            if (Working != Job.Idle)
            {
                return;
            }
            Working = Job.Pinging;
            Start(null);
        }

        internal static void ScanAll()
        {
            if (Working != Job.Idle)
            {
                return;
            }
            AllServers = true;
            if (Regions.Count == 0)
            {
                then = 2;
                Ping();
                return;
            }
            var codes = new List<string>();
            foreach (var r in Regions)
            {
                codes.Add(r.Code);
            }
            Scan(codes);
        }

        internal static void ScanSelected()
        {
            if (Working != Job.Idle)
            {
                return;
            }
            AllServers = false;
            // Automatic reads the region the game is connected to, else the fastest one.
            string code = Selected;
            if (code.Length == 0 && !string.IsNullOrEmpty(PhotonNetwork.CloudRegion))
            {
                code = PhotonNetwork.CloudRegion.Split('/')[0];
            }
            if (code.Length == 0 && Regions.Count > 0)
            {
                code = Regions[0].Code;
            }
            if (code.Length == 0)
            {
                then = 1;
                Ping();
                return;
            }
            Scan(new List<string> { code });
        }

        internal static void Join(LobbyRoom room)
        {
            if (room == null)
            {
                return;
            }
            if (!HostFlow.Available)
            {
                Error = "lobbyNeedMenu";
                return;
            }
            PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion = room.Region;
            Plugin.Log.LogInfo($"Joining room \"{room.Name}\" in region {room.Region}.");
            SemiFunc.MenuActionJoinGame(room.Name);
        }

        private static void Scan(List<string> codes)
        {
            Rooms.Clear();
            Error = "";
            Pending.Clear();
            foreach (var code in codes)
            {
                Pending.Enqueue(code);
            }
            ScanTotal = Pending.Count;
            ScanDone = 0;
            Working = Job.Scanning;
            Next();
        }

        private static void Next()
        {
            if (Pending.Count == 0)
            {
                RoomsAt = Time.unscaledTime;
                Working = Job.Idle;
                return;
            }
            Start(Pending.Dequeue());
        }

        // A fresh client: the name server for a ping (region null), else that region's master.
        private static void Start(string region)
        {
            var settings = PhotonNetwork.PhotonServerSettings.AppSettings;
            reader = new Reader { Region = region, Client = new LoadBalancingClient() };
            reader.Client.AppId = settings.AppIdRealtime;
            // The game's own connection lists its rooms under this version, as PUN builds it.
            reader.Client.AppVersion = settings.AppVersion + "_" + PhotonNetwork.PunVersion;
            reader.Client.AddCallbackTarget(reader);
            deadline = Time.unscaledTime + Wait;
            bool asked = region == null ? reader.Client.ConnectToNameServer()
                : reader.Client.ConnectToRegionMaster(region);
            reader.Failed |= !asked;
        }

        private static void Stop()
        {
            reader.Client.RemoveCallbackTarget(reader);
            reader.Client.Disconnect();
            reader = null;
        }

        internal static void Tick()
        {
            if (reader == null)
            {
                return;
            }
            reader.Client.Service();
            bool late = Time.unscaledTime > deadline;
            if (Working == Job.Pinging)
            {
                var pinged = reader.Pinged;
                if (pinged == null && !reader.Failed && !late)
                {
                    return;
                }
                Stop();
                Working = Job.Idle;
                int scan = then;
                then = 0;
                if (pinged == null)
                {
                    Plugin.Log.LogWarning("Region ping got no answer.");
                    if (scan != 0)
                    {
                        Error = "lobbyTimeout";
                    }
                    return;
                }
                Regions.Clear();
                foreach (var r in pinged.EnabledRegions)
                {
                    Regions.Add(new Server { Code = r.Code, Ping = r.Ping });
                }
                Regions.Sort((a, b) => a.Ping.CompareTo(b.Ping));
                if (scan == 1)
                {
                    ScanSelected();
                }
                else if (scan == 2 && Regions.Count > 0)
                {
                    ScanAll();
                }
                return;
            }

            var found = reader.Found;
            if (found == null && !reader.Failed && !late)
            {
                return;
            }
            if (found == null)
            {
                Plugin.Log.LogWarning($"No room list from region {reader.Region}.");
                Error = "lobbyTimeout";
            }
            else
            {
                foreach (var info in found)
                {
                    if (info.RemovedFromList || !info.IsVisible)
                    {
                        continue;
                    }
                    var room = new LobbyRoom
                    {
                        Id = reader.Region + "/" + info.Name,
                        Name = info.Name,
                        Region = reader.Region,
                        Players = info.PlayerCount,
                        Max = info.MaxPlayers,
                        Meta = RoomMeta.Of(info)
                    };
                    room.Joinable = info.IsOpen && (room.Max <= 0 || room.Players < room.Max);
                    Rooms.Add(room);
                }
            }
            ScanDone++;
            Stop();
            Next();
        }

        // Collects what one client's callbacks report; Tick acts on it on the main thread.
        private sealed class Reader : IConnectionCallbacks, ILobbyCallbacks
        {
            internal LoadBalancingClient Client;
            internal string Region;
            internal volatile RegionHandler Pinged;
            internal List<RoomInfo> Found;
            internal bool Failed;

            public void OnRegionListReceived(RegionHandler regionHandler)
            {
                // The callback may come from the pinging thread.
                regionHandler.PingMinimumOfRegions(done => Pinged = done, null);
            }

            public void OnConnectedToMaster()
            {
                Client.OpJoinLobby(TypedLobby.Default);
            }

            public void OnRoomListUpdate(List<RoomInfo> roomList)
            {
                // The first update holds the whole list.
                if (Found == null)
                {
                    Found = new List<RoomInfo>(roomList);
                }
            }

            public void OnDisconnected(DisconnectCause cause)
            {
                Failed = true;
            }

            public void OnConnected()
            {
            }

            public void OnCustomAuthenticationResponse(Dictionary<string, object> data)
            {
            }

            public void OnCustomAuthenticationFailed(string debugMessage)
            {
            }

            public void OnJoinedLobby()
            {
            }

            public void OnLeftLobby()
            {
            }

            public void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics)
            {
            }
        }
    }
}
