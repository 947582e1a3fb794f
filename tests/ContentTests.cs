/*
 * Mod content (issue 10): with ProtectContent on, the host's mod item is spawned only for players
 * who published its id, hiddenItems says so and the handover leaves it out; with it off everyone
 * gets it. TolerateMissingContent keeps a player in the room when a prefab is missing here.
 */
using System.Linq;
using ExitGames.Client.Photon;
using LateJoin;
using Photon.Pun;
using Stand;
using Xunit;

namespace Tests
{
    public class ContentTests
    {
        private static bool Names(Sent s, string id) => s.Args != null && s.Args.Contains(id);

        [Fact]
        public void ModItemIsKeptFromPlayersWhoLackIt()
        {
            Loaded.Fresh();
            Loaded.Hosting();
            Game.AddModItem("Mod Gun");
            var has = Cloud.Enter("Has", new Hashtable { { "ljp", new[] { "Mod Gun" } } });
            Cloud.Enter("Lacks");
            Game.StartRun();
            Frames.Run(6f);
            var spawn = Cloud.Sent.Single(s => s.Code == 202 && s.Content is Hashtable h && Equals(h[(byte)0], "Mod Gun"));
            Assert.Equal(new[] { has.ActorNumber }, spawn.TargetActors);
            Assert.Equal(L.F("hiddenItems", "Mod Gun", 1), LoadAct.Notice);
            var late = Cloud.Enter("Late");
            Frames.Run(12f);
            int view = (int)((Hashtable)spawn.Content)[(byte)7];
            Assert.Contains(Cloud.To(late), s => s.Method == "SetItemNameRPC");
            Assert.DoesNotContain(Cloud.To(late), s => s.ViewID == view || Names(s, "Mod Gun"));
        }

        [Fact]
        public void WithProtectionOffModItemGoesToEveryone()
        {
            Loaded.Fresh();
            Plugin.ProtectContent.Value = false;
            Loaded.Hosting();
            Game.StartRun();
            Frames.Run(6f);
            var late = Cloud.Enter("Late");
            int view = Game.AddModItem("Mod Gun").GetComponent<PhotonView>().ViewID;
            Assert.Null(Cloud.Sent.Last(s => s.Code == 202).TargetActors);
            Frames.Run(12f);
            Assert.Contains(Cloud.To(late), s => Names(s, "Mod Gun"));
            Assert.Contains(Cloud.To(late), s => s.ViewID == view);
        }

        [Fact]
        public void MissingPrefabIsSkippedOnlyWhenTolerated()
        {
            Loaded.Fresh();
            Loaded.Hosting();
            var other = Cloud.Enter("Other");
            Assert.NotNull(Cloud.Deliver("PlayerTumble", other));
            Assert.Null(Cloud.Deliver("Mod Only Elsewhere", other));
            Assert.True(PhotonNetwork.InRoom);
            Plugin.TolerateMissingContent.Value = false;
            Cloud.Deliver("Mod Only Elsewhere", other);
            Assert.False(PhotonNetwork.InRoom);
        }
    }
}
