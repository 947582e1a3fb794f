/*
 * The loading card (issue 5) and LoadData's rules: steps, Alt and the cursor, the host's force and
 * kick, stuck rows, the movement count of late joiners, what a player who is not the host reads.
 */
using System.Collections.Generic;
using System.Linq;
using LateJoin;
using Photon.Realtime;
using Stand;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadPanelTests
    {
        // The texts on the line of that player's name.
        private static string Row(string name)
        {
            // Texts whose centers lie within 8 pixels of the name's height count as one row,
            // joined with "|". An empty string means the name is not shown.
            var at = Frames.Texts.FirstOrDefault(d => d.Text == name);
            return at == null ? "" : string.Join("|", Frames.Texts.Where(d => Mathf.Abs(d.Screen.center.y - at.Screen.center.y) < 8).Select(d => d.Text));
        }

        /// <summary>
        /// Throws if the player has no row yet.
        /// </summary>
        private static LoadRow Of(Player p) => LoadData.Rows.First(r => r.Player == p);

        [Fact]
        public void CardFollowsStepsAndHostKicksAndForces()
        {
            Loaded.Fresh();
            Loaded.Hosting();
            var bo = Cloud.Enter("Bo");
            var cy = Cloud.Enter("Cy");
            var di = Cloud.Enter("Di");
            Game.StartRun();
            var seen = new List<string>();
            // Bo's row is recorded on every frame so that each step is seen. At frame 70, Cy and
            // Di are held so they are still loading when the force buttons are used.
            for (int i = 0; i < 120; i++)
            {
                Frames.Step();
                seen.Add(Row("Bo"));
                if (i == 70)
                {
                    Game.Stuck(cy);
                    Game.Stuck(di);
                }
            }
            Assert.All(new[] { "st1", "st2", "st3", "st4" }, step => Assert.Contains(seen, r => r.Contains(L.T(step))));

            // Holding Alt frees the cursor and makes the row buttons clickable.
            Frames.Hold(KeyCode.LeftAlt);
            Frames.Step();
            Assert.True(LoadPanel.AltHeld && Cursor.visible);
            Loaded.ClickOn(L.T("kick"));
            // Kick asks to confirm first; only kickSure sends the RPC.
            Assert.DoesNotContain(Cloud.To(bo), s => s.Method == "KickPlayerRPC");
            Loaded.ClickOn(L.T("kickSure"));
            Assert.Contains(Cloud.To(bo), s => s.Method == "KickPlayerRPC");
            Frames.Run(0.6f);
            // After 0.6 s the notice is up and Bo's row is gone.
            Assert.True(Frames.Shown(L.F("kicked", "Bo")) && Row("Bo") == "");

            Loaded.ClickOn(L.T("forceOne"));
            int view = SemiFunc.PlayerAvatarGetFromPhotonPlayer(cy).photonView.ViewID;
            // The RPC for Cy's avatar also goes to Di, so other players see Cy finish.
            Assert.Contains(Cloud.To(di), s => s.Method == "LoadingLevelAnimationCompletedRPC" && s.ViewID == view);
            Assert.True(Frames.Shown(L.F("forcedOne", "Cy")));
            Loaded.ClickOn(L.T("forceAll"));
            Frames.Run(0.1f);
            // Force all sends AllPlayerSpawnedRPC exactly once.
            Assert.Single(Cloud.Sent, s => s.Method == "AllPlayerSpawnedRPC");
            Assert.True(Frames.Shown(L.T("forced")));
            // Lets go of Alt so that it is not left held.
            Frames.Release(KeyCode.LeftAlt);
        }

        [Fact]
        public void StuckAfter12sAndForcedEndsWithTheLevel()
        {
            Loaded.Fresh();
            Loaded.Hosting();
            var bo = Cloud.Enter("Bo");
            Game.StartRun();
            Frames.Run(1.2f);
            Game.Stuck(bo);
            Frames.Run(10f);
            // Bo is held from 1.2 s into the run. Ten seconds later nothing is flagged.
            Assert.False(Of(bo).Stuck || Frames.Shown(L.T("noteMap")));
            Frames.Run(2.3f);
            // At 12.3 s the row is stuck at step 2, with the map note shown and Bo's name red.
            Assert.True(Of(bo).Stuck && Of(bo).Done == 2 && Frames.Shown(L.T("noteMap")));
            Assert.Equal(Gfx.Red, Frames.Texts.First(d => d.Text == "Bo").Color);

            LoadAct.ForceOneClick(bo);
            Game.Stuck(bo, false);
            Frames.Run(4f);
            Game.LoadLevel("lobby");
            Frames.Run(2f);
            Game.LoadLevel();
            Frames.Run(0.5f);
            // A new level starts Bo's row again at the first step; the earlier force does not
            // carry over.
            Assert.Contains(L.T("st1"), Row("Bo"));
        }

        [Fact]
        public void LateJoinerIsInAfterThreeMoves()
        {
            Loaded.Fresh();
            Loaded.Hosting();
            Game.StartRun();
            Frames.Run(5f);
            var bo = Cloud.Enter("Bo");
            // The joiner comes in five seconds into the level. The loop waits until their row
            // exists and has reached step 4.
            while (LoadData.Rows.Count < 2 || Of(bo).Done < 4)
            {
                Frames.Step();
            }
            Game.Stuck(bo);
            Frames.Run(0.3f);
            Assert.True(Frames.Shown(L.T("someoneLoading")) && Frames.Shown(L.F("loadingCount", 1)));
            var avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(bo).transform;
            // Done is checked to still be 4 before each of the four nudges. It reads 5 only after
            // the last one, with a quarter second after each move so every position is sampled.
            foreach (float dx in new[] { 0.2f, 0.2f, 0.3f, 0.3f })
            {
                Assert.Equal(4, Of(bo).Done);
                avatar.position += new Vector3(dx, 0, 0);
                Frames.Run(0.25f);
            }
            Assert.True(Of(bo).Done == 5 && Frames.Shown(L.T("everyoneIn")));
            Frames.Run(2f);
            // Two seconds after everyone is in, the card hides.
            Assert.False(LoadData.Shown);
        }

        [Fact]
        public void PlayerReadsHostOnlyAndStopsWatchingAfterTheStart()
        {
            Loaded.Fresh();
            Cloud.AddRoom("eu", "Their room", 1, 6, true, true, null);
            SemiFunc.MenuActionJoinGame("Their room");
            Frames.Run(1f);
            // Calls the level RPC as if the host had sent it, which starts loading on this
            // player's side.
            RunManager.instance.runManagerPUN.UpdateLevelRPC("Level - Wizard", 0, false);
            Frames.Run(0.5f);
            Assert.True(Frames.Shown(L.T("hostOnly")) && Frames.Shown(L.T("st1")));
            // A player who is not the host sees the steps but none of the host's buttons.
            Assert.False(Frames.Shown(L.T("forceAll")) || Frames.Shown(L.T("kick")));
            Frames.Run(5f);
            // Five seconds later the card has stopped watching and is hidden.
            Assert.False(LoadData.Shown);
        }
    }
}
