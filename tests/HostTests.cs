/*
 * The host's side of late joining (issue 4): the handover a mid-level joiner gets, the chimes, the
 * room's open and closed rules with Status, and the first-commit code the job rests on: SpawnPatch,
 * ProjectilePatch, RoomMeta, LoadAct's kick and force, and Net's two events.
 */
using System.Linq;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using LateJoin;
using Photon.Pun;
using Photon.Realtime;
using Stand;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        /// <summary>
        /// The room this machine is in, read fresh on each use.
        /// </summary>
        private static Room Room => PhotonNetwork.CurrentRoom;

        /// <summary>
        /// Hosts, starts a run and gives it six seconds, so the level is loaded and playing before
        /// a test goes on.
        /// </summary>
        private static void InLevel()
        {
            Loaded.Hosting();
            Game.StartRun();
            Frames.Run(6f);
        }

        /// <summary>
        /// One Step after the key lets the plug-in handle it before the test asserts anything.
        /// </summary>
        private static void Press(KeyCode key)
        {
            Frames.Press(key);
            Frames.Step();
        }

        /// <summary>
        /// Steps at most 900 frames and returns quietly if done never holds. The assertion that
        /// follows is what reports the failure.
        /// </summary>
        private static void Until(System.Func<bool> done)
        {
            for (int i = 0; i < 900 && !done(); i++) Frames.Step();
        }

        [Fact]
        public void MidLevelJoinerGetsTheHandoverAloneAndChimesPlay()
        {
            Loaded.Fresh();
            InLevel();
            // Sound count before anyone joins, so that only the sounds of this test's joins and
            // leaves are counted.
            int sounds = Frames.Sounds.Count;
            var joiner = Cloud.Enter("Remote");
            var leaver = Cloud.Enter("Leaver");
            Frames.Run(0.5f);
            // A player who leaves while still loading must set the leftLoading notice with their
            // name.
            Cloud.Leave(leaver);
            Frames.Step();
            Assert.Equal(L.F("leftLoading", "Leaver"), LoadAct.Notice);
            // Twelve seconds leaves time for the whole handover to reach the joiner.
            Frames.Run(12f);
            var rpcs = Cloud.To(joiner).Where(s => s.Kind == "rpc").Select(s => s.Method).ToList();
            Assert.Equal("UpdateLevelRPC", rpcs[0]);
            int at = 0;
            // Each step is searched for from where the last one was found, so the list must hold
            // them in this order. The "> 0" check also rules out a step standing at index 0, where
            // UpdateLevelRPC has to be.
            foreach (var part in new[] { "ModuleAmountRPC", "ReceiveSyncData", "DollarValueSetRPC", "SetItemNameRPC",
                "EnemyTeleportedRPC", "SpawnRPC", "StartRoundRPC", "OpenImpulseRPC", "LoadingLevelAnimationCompletedRPC" })
            {
                Assert.True((at = rpcs.IndexOf(part, at)) > 0, part);
            }
            // The joiner's views are reset exactly once during the handover.
            Assert.Equal(1, Cloud.ViewResets);
            float left = Time.unscaledTime;
            Cloud.Leave(joiner);
            Frames.Step();
            // Two players entered and two left, which gives four chimes.
            Assert.Equal(4, Frames.Sounds.Skip(sounds).Count(n => n == "LateJoin.Chime"));
            // The joiner left after loading, so no new notice is set and NoticeAt stays before the
            // leave.
            Assert.True(LoadAct.NoticeAt < left);
        }

        [Fact]
        public void LevelChangeClosesTheRoomUntilSettled()
        {
            Loaded.Fresh();
            // With three seconds to settle, the room is still closed 2.8 s into "settling" and
            // open after 3.1 s.
            Plugin.SettleSeconds.Value = 3f;
            Loaded.Hosting();
            Assert.Equal("lobby", Host.Instance.Status);
            Game.StartRun();
            Frames.Step();
            // A single frame after the start may land in either stage, so both are accepted.
            Assert.Contains(Host.Instance.Status, new[] { "changing", "loading" });
            Until(() => Host.Instance.Status == "settling");
            Frames.Run(2.8f);
            Assert.Equal("settling", Host.Instance.Status);
            Assert.False(Room.IsOpen);
            Frames.Run(0.3f);
            Assert.Equal("open", Host.Instance.Status);
            Assert.True(Room.IsOpen);
        }

        [Fact]
        public void ToggleKeyFlipsLateJoinExceptWhileTypingAndNewRoomsAllowIt()
        {
            Loaded.Fresh();
            InLevel();
            // F7 turns late joining off, and the room closes at once with status "off".
            Press(KeyCode.F7);
            Assert.False(Plugin.AllowLateJoin.Value);
            Assert.Equal("off", Host.Instance.Status);
            Assert.False(Room.IsOpen);
            // While chat is open, F7 is typing and must not flip the setting.
            Game.Chat = true;
            Press(KeyCode.F7);
            Assert.False(Plugin.AllowLateJoin.Value);
            Game.Chat = false;
            Press(KeyCode.F7);
            Assert.True(Room.IsOpen);
            // Turns it off again, so the next check shows that a new room starts with late joining
            // allowed whatever the last room had.
            Press(KeyCode.F7);
            Game.Reset();
            Loaded.Hosting();
            Assert.True(Plugin.AllowLateJoin.Value);
        }

        [Fact]
        public void ArenaClosesAndAnotherLateJoinModIsLeftTheRoom()
        {
            Loaded.Fresh();
            Loaded.Hosting();
            Game.LoadLevel("arena");
            Frames.Run(4f);
            Assert.Equal("arena", Host.Instance.Status);
            Assert.False(Room.IsOpen);
            // Registers a second plug-in so that Compat.Other finds another late-join mod.
            Loader.Other("example.late_join.other", "Other Mod");
            try
            {
                Assert.Equal("Other Mod", Compat.Other);
                // Opened by hand while the other mod is there, the room stays open and the status
                // reads "managed".
                Room.IsOpen = true;
                Frames.Run(0.5f);
                Assert.Equal("managed", Host.Instance.Status);
                Assert.True(Room.IsOpen);
                // Once yielding is switched off, this plug-in takes the room back and closes it
                // again for the arena.
                Plugin.YieldToOtherMods.Value = false;
                Frames.Step();
                Assert.Equal("arena", Host.Instance.Status);
                Assert.False(Room.IsOpen);
            }
            finally
            {
                // Removes the added plug-in so that later tests do not see another mod.
                Chainloader.PluginInfos.Remove("example.late_join.other");
            }
        }

        [Fact]
        public void SpawnPatchSpreadsNewAvatarsOnlyAndGivesHeadsAndTumbles()
        {
            Loaded.Fresh();
            Loaded.Hosting();
            Cloud.Enter("A");
            Cloud.Enter("B");
            Game.StartRun();
            var list = GameDirector.instance.PlayerList;
            Until(() => list.Count == 3 && list.All(a => a.spawned));
            // Debug spawn points are left out. The three first avatars must each stand on a
            // different one of the rest.
            var points = Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None).Where(p => !p.debug)
                .Select(p => p.transform.position).ToList();
            Assert.Equal(3, list.Select(a => a.transform.position).Where(points.Contains).Distinct().Count());
            Frames.Run(6f);
            var host = SemiFunc.PlayerAvatarGetFromPhotonPlayer(PhotonNetwork.LocalPlayer);
            // The host is moved away to show that a late spawn does not move avatars that have
            // already spawned.
            host.transform.position = new Vector3(50f, 0f, 50f);
            var late = Cloud.Enter("Late");
            Until(() => SemiFunc.PlayerAvatarGetFromPhotonPlayer(late)?.spawned == true);
            Assert.Contains(SemiFunc.PlayerAvatarGetFromPhotonPlayer(late).transform.position, points);
            Assert.Equal(new Vector3(50f, 0f, 50f), host.transform.position);
            Assert.Equal(4, list.Count);
            // Every avatar's death head and tumble must point back to that same avatar.
            Assert.All(list, a => Assert.True(a.playerDeathHead.playerAvatar == a && a.tumble.playerAvatar == a));
        }

        [Fact]
        public void DestroyedProjectileLeavesTheRoomCacheOnTheMaster()
        {
            Loaded.Fresh();
            Loaded.Hosting();
            var shooter = Cloud.Enter("Remote");
            int id = Cloud.Deliver("Enemy Slow Projectile", shooter).GetComponent<PhotonView>().InstantiationId;
            // A cached event with code 202 carries the projectile's InstantiationId under key 7.
            Cloud.Cache.Add(new Sent { Kind = "event", Code = 202, Content = new Hashtable { { (byte)7, id } }, Caching = EventCaching.AddToRoomCache });
            Frames.Run(1.5f);
            Assert.DoesNotContain(Cloud.Cache, c => c.Code == 202);
            var removal = Cloud.Sent.Single(s => s.Code == 202);
            // The one removal sent must use RemoveFromRoomCache and the same id under the same
            // key.
            Assert.Equal((EventCaching.RemoveFromRoomCache, id), (removal.Caching, ((Hashtable)removal.Content)[(byte)7]));
        }

        [Fact]
        public void RoomMetaRoundTripsAndIsPublishedOnlyWhenChangedEveryTwoSeconds()
        {
            Loaded.Fresh();
            Loaded.Hosting();
            // Starts the metadata from nothing, so the first publish is timed from here.
            RoomMeta.ResetForNewRoom();
            Frames.Step();
            // The name holds "|", ";" and ",", which must turn into spaces ("Bo b 1 x") so they
            // cannot break the encoded string. "ljA" and "ljP" set to "1" make the member an
            // author and pink.
            Cloud.Enter("Bo|b;1,x", new Hashtable { { "lj", "0.0.9" }, { "ljA", "1" }, { "ljP", "1" } });
            Frames.Step();
            // One frame later the joiner is not published yet: publishing happens at most every
            // two seconds.
            Assert.Single(RoomMeta.Of(Room).Members);
            Frames.Run(2.1f);
            var meta = RoomMeta.Of(Room);
            Assert.Equal(("lobby", 1), (meta.Stage, meta.LevelNo));
            Assert.Equal(new[] { (PhotonNetwork.NickName, Plugin.Version, true, false, false), ("Bo b 1 x", "0.0.9", false, true, true) },
                meta.Members.Select(m => (m.Name, m.Version, m.Host, m.Author, m.Pink)));
            // A foreign value is written by hand. Since nothing in the meta changed, the next
            // publish is skipped and the value survives.
            Room.CustomProperties[RoomMeta.Key] = "stale";
            Frames.Run(2.1f);
            Assert.Equal("stale", Room.CustomProperties[RoomMeta.Key]);
            // "stale" does not parse. The second string begins with version 2, and the third has
            // seven fields where eight are needed.
            Assert.All(new[] { "stale", "2|0.1.0|1|lobby|1|||", "1|0.1.0|1|lobby|1||" }, bad => Assert.Null(RoomMeta.Parse(bad)));
        }

        [Fact]
        public void KickArmsThenKicksAndFallsBackToClosingTheConnection()
        {
            Loaded.Fresh();
            Loaded.Hosting();
            var quick = Cloud.Enter("Quick");
            var stubborn = Cloud.Enter("Stubborn");
            // The first click only arms the kick. After 3.2 s the arm has lapsed, so the second
            // click arms it again instead of kicking.
            LoadAct.KickClick(quick);
            Frames.Run(3.2f);
            LoadAct.KickClick(quick);
            Frames.Run(1f);
            Assert.True(Net.PlayerStillHere(quick));
            // This click comes within a second of arming, so it kicks.
            LoadAct.KickClick(quick);
            Frames.Run(1f);
            Assert.False(Net.PlayerStillHere(quick));
            Assert.Equal(L.F("kicked", "Quick"), LoadAct.Notice);
            Game.Stuck(stubborn);
            Cloud.Stubborn.Add(stubborn);
            // Two clicks arm and fire the kick. The stubborn player ignores it, so after nine
            // seconds the fallback is the one event with code 203 sent to them, and they stay with
            // kickFailed shown.
            LoadAct.KickClick(stubborn);
            LoadAct.KickClick(stubborn);
            Frames.Run(9f);
            Assert.Single(Cloud.To(stubborn), s => s.Kind == "event" && s.Code == 203);
            Assert.True(Net.PlayerStillHere(stubborn));
            Assert.Equal(L.F("kickFailed", "Stubborn"), LoadAct.Notice);
        }

        [Fact]
        public void ForceOneSendsTheIntroInTheHostsNameFramedByOwnership()
        {
            Loaded.Fresh();
            InLevel();
            var joiner = Cloud.Enter("Remote");
            Frames.Run(1.5f);
            Game.Stuck(joiner);
            var avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(joiner);
            int id = avatar.photonView.ViewID;
            // Clears what was sent so that only the messages caused by the force are counted.
            Cloud.Sent.Clear();
            LoadAct.ForceOneClick(joiner);
            Frames.Step();
            var sent = Cloud.To(joiner).Where(s => s.Kind == "event" ? s.Code == 212 : s.ViewID == id).ToList();
            // The intro is framed by two code 212 events on the avatar's view. The first hands it
            // to the host's actor number, and the last gives it back to the joiner, with the RPC
            // in between.
            Assert.Equal(3, sent.Count);
            Assert.Equal(new[] { id, PhotonNetwork.LocalPlayer.ActorNumber }, sent[0].Content);
            Assert.Equal("LoadingLevelAnimationCompletedRPC", sent[1].Method);
            Assert.Equal(new[] { id, joiner.ActorNumber }, sent[2].Content);
            // Afterwards the avatar counts as done with its intro and the joiner as a ready
            // player.
            Assert.True(avatar.levelAnimationCompleted && LevelGenerator.Instance.SpawnedReadyPlayerList.Contains(joiner));
        }
    }
}
