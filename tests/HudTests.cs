/*
 * The room card at the bottom left (issue 6): its lines for the host and for a player, following
 * F7 and the room's state, gone with ShowHud off.
 */
using LateJoin;
using Stand;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HudTests
    {
        [Fact]
        public void HudFollowsTheRoomForHostAndPlayer()
        {
            Loaded.Fresh();
            Loaded.Hosting();
            Assert.True(Frames.Shown(RoomPrefix.En + " Friday run") && Frames.Shown(L.T("open") + " · " + L.T("s_lobby")));
            // The default limit is six, so the host alone reads 1 of 6.
            Assert.True(Frames.Shown(L.F("players", 1, 6) + "  ·  Host" + L.T("hostTag")) && Frames.Shown(L.F("hudHint", KeyCode.F1)));
            // The room's age may have ticked to one second by now, so either reading passes.
            Assert.True(Frames.Shown(L.F("hudLate", L.T("on"))) && (Frames.Shown(L.F("roomAge", 0, 0)) || Frames.Shown(L.F("roomAge", 0, 1))));
            Frames.Press(KeyCode.F7);
            Frames.Step();
            Assert.True(Frames.Shown(L.F("hudLate", L.T("off"))));
            Game.StartRun();
            Frames.Run(0.1f);
            // With late joining off, the card goes closed through changing and loading, and after
            // the level it stays closed with "off" instead of settling.
            Assert.True(Frames.Shown(L.T("closed") + " · " + L.T("s_changing")));
            Frames.Run(0.4f);
            Assert.True(Frames.Shown(L.T("closed") + " · " + L.T("s_loading")));
            Frames.Run(5f);
            Assert.True(Frames.Shown(L.T("closed") + " · " + L.T("s_off")));
            Frames.Press(KeyCode.F7);
            Frames.Run(0.2f);
            // Once open, the card shows the open state alone, with no status word after it.
            Assert.True(Frames.Shown(L.T("open")) && !Frames.Shown(L.T("s_open")));

            Loaded.Fresh();
            Cloud.AddRoom("eu", "Their room", 2, 6, true, true, null);
            SemiFunc.MenuActionJoinGame("Their room");
            Frames.Run(3f);
            // Two players are already in, so joining shows 3 of 6 and how long this player has
            // been in the room.
            Assert.True(Frames.Shown("Their room") && Frames.Shown(L.F("players", 3, 6)) && Frames.Shown(L.F("joinedFor", 0, 2)));
            // A player's card has no late-join line; that line is only for the host.
            Assert.False(Frames.Shown(L.F("hudLate", L.T("on"))));
            // With ShowHud off, the card is gone on the next frame.
            Plugin.ShowHud.Value = false;
            Frames.Step();
            Assert.False(Frames.Shown("Their room"));
        }
    }
}
