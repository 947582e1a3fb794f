/*
 * Hosting from the host tab (issue 8): saves listed, renamed and hosted from with tag, limit and
 * team name; private rooms, tags that never stack, the pinned region, Size's limit log, and saves
 * read from a backup or without Steam.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LateJoin;
using Photon.Pun;
using Stand;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HostFlowTests
    {
        /// <summary>
        /// Points Frames.DataPath at a new random folder under the temp path, so each call starts
        /// from an empty data folder and no save from an earlier test is listed. The save gets the
        /// title "Old", the given completed count and the name map. The listed level number is one
        /// past the completed count: 6 shows as level 7 here, and 0 reads back as LevelNo 1 in the
        /// backup test.
        /// </summary>
        private static void Save(string folder, int completed, Dictionary<string, string> names)
        {
            Frames.DataPath = Path.Combine(Path.GetTempPath(), "lj" + Path.GetRandomFileName());
            Game.MakeSave(folder, "Old", completed, names);
        }

        [Fact]
        public void HostTabListsRenamesAndHostsFromASave()
        {
            Loaded.Fresh();
            // The key built from the local SteamId marks the entry for this machine's player. That
            // is why "Me" must be drawn in Gfx.Red while "Ann", under key "7", is listed as any
            // other player.
            Save("s1", 6, new Dictionary<string, string> { { "7", "Ann" }, { Steamworks.SteamClient.SteamId.ToString(), "Me" } });
            // A save that cannot be read is still listed, under its folder name "s2" and with the
            // corrupt label, instead of being dropped.
            Game.MakeCorruptSave("s2");
            Frames.Press(KeyCode.F1);
            Frames.Run(0.3f);
            Loaded.ClickOn(L.T("tabHost"));
            Frames.Run(0.5f);
            // The date part is today's date in yyyy-MM-dd, so a save made during the test must
            // show the current day.
            Assert.True(Frames.Shown(L.F("levelNo", 7)) && Frames.Shown("Crescent Moon  ·  " + System.DateTime.Now.ToString("yyyy-MM-dd")));
            Assert.True(Frames.Shown("Ann") && Frames.Shown("s2") && Frames.Shown(L.T("corrupt")));
            Assert.Equal(Gfx.Red, Frames.Texts.First(d => d.Text == "Me").Color);

            Loaded.ClickOn(L.T("rename"));
            Loaded.ClickOn(L.T("renameHint"));
            // The Step after typing lets the field take the text before OK is clicked.
            Frames.Type("Tuesday gang");
            Frames.Step();
            Loaded.ClickOn(L.T("ok"));
            // Leaving the host tab and coming back makes the list draw again, where the save must
            // now be found under its new title.
            Loaded.ClickOn(L.T("tabSettings"));
            Loaded.ClickOn(L.T("tabHost"));
            Frames.Run(0.5f);
            Loaded.ClickOn("Tuesday gang");
            Loaded.ClickOn(L.T("roomNameHint"));
            Frames.Type("Friday run");
            // The player limit is set on the config entry directly, not through the sheet's
            // control.
            Plugin.HostMaxPlayers.Value = 8;
            Frames.Step();
            // Index 1 picks the second text on screen that reads createRoom.
            Loaded.ClickOn(L.T("createRoom"), 1);
            Frames.Run(1f);
            var room = PhotonNetwork.CurrentRoom;
            // A public room gets the default prefix and one space: "Friday run" becomes
            // RoomPrefix.En + " Friday run".
            Assert.Equal(RoomPrefix.En + " Friday run", room.Name);
            Assert.True(room.IsVisible && room.MaxPlayers == 8 && RoomMeta.Of(room).Save == "Tuesday gang");
        }

        [Fact]
        public void PrivateRegionLimitLogAndTags()
        {
            Loaded.Fresh();
            // Remembers how long the log is so that only lines written from here on are checked.
            int from = Loader.Log.Count;
            Lobby.PickRegion("us");
            Loaded.Hosting("Quiet", false, 4);
            // Clears the pinned region so later tests do not host in "us". The room already made
            // stays in that region, as the next assertion checks.
            Lobby.PickRegion("");
            var room = PhotonNetwork.CurrentRoom;
            // The private room is named exactly "Quiet", with no prefix, and HostFlow.Available is
            // false once a room is up.
            Assert.True(room.Name == "Quiet" && !room.IsVisible && PhotonNetwork.CloudRegion == "us" && !HostFlow.Available);
            // Asking for the limit from the test produces a second log line that names
            // HostFlowTests as the caller. The room limit must still be logged only once.
            GameManager.instance.SetMaxPlayers(4);
            var log = Loader.Log.Skip(from).ToList();
            Assert.Contains(log, l => l.Contains(", asked for 4 by HostFlow.Create"));
            Assert.Contains(log, l => l.Contains("Game player limit 4, asked for 4 by HostFlowTests."));
            Assert.Single(log, l => l.Contains("Room limit "));

            // Each case is custom prefix, typed name, expected name. With no custom prefix, a name
            // that already starts with RoomPrefix.Zh is left as it is. " [EU] " is trimmed and
            // joined with a space, so "B" becomes "[EU] B". "[EU] C" already has it and stays
            // "[EU] C", so tags never stack.
            foreach (var (custom, name, made) in new[] { ("", RoomPrefix.Zh + " A", RoomPrefix.Zh + " A"),
                (" [EU] ", "B", "[EU] B"), (" [EU] ", "[EU] C", "[EU] C") })
            {
                // Fresh before each case drops the previous room and the prefix setting.
                Loaded.Fresh();
                Plugin.RoomPrefixText.Value = custom;
                Loaded.Hosting(name);
                Assert.Equal(made, PhotonNetwork.CurrentRoom.Name);
            }
        }

        [Fact]
        public void SaveFromItsBackupWithoutSteamThenRenamed()
        {
            Loaded.Fresh();
            // Ids "1" and "3" both carry "Ann". The save must report her as host and list only
            // "Bo" as the others, so the duplicate name is not repeated.
            Save("b", 0, new Dictionary<string, string> { { "1", "Ann" }, { "2", "Bo" }, { "3", "Ann" } });
            // With the save moved to its b_1 name, only the backup copy exists and must be read in
            // its place.
            File.Move(StatsManager.SavePath("b", "b"), StatsManager.SavePath("b", "b_1"));
            SteamUser.Off();
            try
            {
                Read();
            }
            finally
            {
                // Runs even if Read throws, because Fresh does not touch SteamUser and later tests
                // would otherwise run without Steam.
                SteamUser.Set(76561198000000001UL, "Host");
            }
            var save = Saves.All.Single();
            Assert.True(save.Valid && save.LevelNo == 1 && save.Moon == "" && save.HostName == "Ann");
            Assert.Equal(new[] { "Bo" }, save.Others);
            // The title is trimmed, so " New " reads back as "New".
            Saves.Rename(save, " New ");
            Read();
            Assert.True(Saves.All.Single().Valid && Saves.All.Single().Title == "New");
        }

        /// <summary>
        /// Refresh only starts the read, and Tick moves it on, so this loops until Saves.Loading
        /// turns false. If it never does, the loop never ends.
        /// </summary>
        private static void Read()
        {
            Saves.Refresh();
            while (Saves.Loading)
            {
                Saves.Tick();
            }
        }
    }
}
