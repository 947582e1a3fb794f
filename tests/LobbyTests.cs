/*
 * The lobby tab (issue 9): pings, a pinned region, every region's rooms with their details, a join;
 * a room list that never comes; scanning and joining from inside a room.
 */
using ExitGames.Client.Photon;
using LateJoin;
using Photon.Pun;
using Stand;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LobbyTests
    {
        [Fact]
        public void LobbyTabPingsScansAndJoins()
        {
            Loaded.Fresh();
            // The "lj" property gives this room its level, level number, save title and two
            // members. RoomMeta.Now keeps the entry current.
            Cloud.AddRoom("eu", RoomPrefix.En + " Fun", 2, 6, true, true, new Hashtable { { "lj",
                "1|0.1.0|" + RoomMeta.Now + "|level|3|Headman Manor|Night crew|Ann,0.1.0,0,0;Bo,,0,0" } });
            Cloud.AddRoom("us", "Plain", 3, 6, true, true, null);
            Cloud.AddRoom("us", "Packed", 6, 6, true, true, null);
            // "Shut" is closed and "Hidden" is not visible. The scan should list four rooms, all
            // but Hidden.
            Cloud.AddRoom("asia", "Shut", 2, 6, false, true, null);
            Cloud.AddRoom("jp", "Hidden", 1, 6, true, false, null);
            Frames.Press(KeyCode.F1);
            Frames.Run(0.3f);
            Loaded.ClickOn(L.T("tabLobby"));
            Frames.Run(0.5f);
            // The eu ping is set after the tab opens, so the test ping must read 42 ms from the
            // cloud.
            Cloud.Regions["eu"] = 42;
            Loaded.ClickOn(L.T("testPing"));
            Frames.Run(0.5f);
            foreach (var region in Cloud.Regions)
            {
                Assert.True(Frames.Shown(L.T("region_" + region.Key)) && Frames.Shown(region.Value + " ms"));
            }
            // Clicking a region pins it for hosting.
            Loaded.ClickOn(L.T("region_us"));
            Assert.Equal("us", HostFlow.Region);

            Loaded.ClickOn(L.T("scanAll"));
            Frames.Run(1f);
            Assert.Equal(4, Lobby.Rooms.Count);
            Assert.True(Frames.Shown(L.F("levelNo", 3) + "  ·  Headman Manor") && Frames.Shown(L.F("saveLabel", "Night crew")));
            Assert.True(Frames.Shown("Plain") && Frames.Shown(L.T("noModRoom")) && Frames.Shown(L.T("full")) && Frames.Shown(L.T("closed")));
            Assert.False(Frames.Shown("Hidden"));
            // Clicking the player count opens the member list of the eu room.
            Loaded.ClickOn("+  " + L.F("players", 2, 6));
            Assert.True(Frames.Shown("Ann") && Frames.Shown("Bo"));
            Loaded.ClickOn(L.T("join"));
            Frames.Run(1f);
            // Clears the pin. The join still went to eu, the room's own region, not the pinned
            // "us".
            Lobby.PickRegion("");
            Assert.True(PhotonNetwork.CurrentRoom.Name == RoomPrefix.En + " Fun" && PhotonNetwork.CloudRegion == "eu");
        }

        [Fact]
        public void SilentListTimesOutAndInARoomNothingIsLeft()
        {
            Loaded.Fresh();
            Cloud.Silent = true;
            Lobby.ScanSelected();
            // With no room list coming, the scan still runs at 7.5 s and has given up with
            // lobbyTimeout by 8.5 s.
            Frames.Run(7.5f);
            Assert.Equal(Lobby.Job.Scanning, Lobby.Working);
            Frames.Run(1f);
            Assert.True(Lobby.Working == Lobby.Job.Idle && Lobby.Error == "lobbyTimeout");

            Loaded.Fresh();
            Loaded.Hosting();
            Lobby.ScanSelected();
            Frames.Run(0.5f);
            // Scanned from inside a room, the list holds that room with its stage.
            Assert.True(Lobby.Rooms[0].Name == RoomPrefix.En + " Friday run" && Lobby.Rooms[0].Meta.Stage == "lobby");
            Lobby.Join(Lobby.Rooms[0]);
            Frames.Run(0.5f);
            // Joining is refused with lobbyNeedMenu, and the host stays in its own room as master.
            Assert.True(PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && Lobby.Error == "lobbyNeedMenu");
        }
    }
}
