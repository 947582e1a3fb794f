/*
 * The author and pink marks (issue 11): a remote player's "ljA"/"ljP" properties make the author
 * badge and the pink name on the loading card, go into the room's RoomMeta, and show in another
 * machine's lobby member list. This machine is neither, as the first commit holds no ids.
 */
using System.Linq;
using ExitGames.Client.Photon;
using LateJoin;
using Photon.Pun;
using Stand;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AuthorTests
    {
        private static void MarksShown()
        {
            var ann = Frames.Texts.First(t => t.Text == "Ann");
            Assert.Equal(new[] { false, true, false }, new[] { "Ann", "Cy", "Bo" }.Select(n => Frames.Texts.First(t => t.Text == n).Color == Gfx.Pink));
            Assert.True(Mathf.Abs(Frames.Texts.Single(t => t.Text == Author.Tag).Screen.y - ann.Screen.y) < 10);
        }

        [Fact]
        public void AuthorAndPinkShowOnTheLoadingCardAndInTheLobby()
        {
            Loaded.Fresh();
            Loaded.Hosting();
            Game.StartRun();
            Frames.Run(6f);
            var ann = Cloud.Enter("Ann", new Hashtable { { "lj", "0.1.0" }, { "ljA", "1" } });
            var cy = Cloud.Enter("Cy", new Hashtable { { "lj", "0.1.0" }, { "ljP", "1" } });
            var bo = Cloud.Enter("Bo", new Hashtable { { "lj", "0.1.0" } });
            Frames.Run(0.8f);
            Assert.True(Author.Is(ann) && !Author.IsPink(ann) && !Author.Is(cy) && Author.IsPink(cy));
            Assert.False(Author.Is(bo) || Author.IsPink(bo) || Author.Is(PhotonNetwork.LocalPlayer));
            Assert.False(Author.LocalIsAuthor || Author.LocalIsPink);
            MarksShown();
            Frames.Run(2.5f);
            string published = (string)PhotonNetwork.CurrentRoom.CustomProperties[RoomMeta.Key];
            var members = RoomMeta.Parse(published).Members;
            Assert.Equal(new[] { (false, false), (true, false), (false, true), (false, false) }, members.Select(m => (m.Author, m.Pink)));

            Loaded.Fresh();
            foreach (var region in Cloud.Regions.Keys)
            {
                Cloud.AddRoom(region, "Friday", 4, 6, true, true, new Hashtable { { RoomMeta.Key, published } });
            }
            Frames.Press(KeyCode.F1);
            Frames.Run(0.5f);
            Loaded.ClickOn(L.T("tabLobby"));
            Frames.Run(3f);
            Loaded.ClickOn(L.T("refresh"));
            Frames.Run(3f);
            Loaded.ClickOn("+  " + L.F("players", 4, 6));
            Frames.Run(0.2f);
            MarksShown();
        }
    }
}
