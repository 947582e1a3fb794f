/*
 * The settings sheet and its widgets (issue 7): F1 opens it and its three tabs draw; switches,
 * sliders, the segmented control and the language list write their config entries, which the
 * config file keeps; the text fields keep to their limits and report focus for IME; the hotkey,
 * Done and Escape open and close it with the cursor; the join chime.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using LateJoin;
using Stand;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SheetTests
    {
        [Fact]
        public void F1OpensTheSheetWithThreeTabs()
        {
            Loaded.Fresh();
            Frames.Press(KeyCode.F1);
            Frames.Run(0.5f);
            // F1 opens the sheet; each tab must then draw its own sections.
            Assert.True(Panel.Open);
            Loaded.ClickOn(L.T("tabSettings"));
            Frames.Run(1f);
            Assert.True(Frames.Shown(L.T("secLate")) && Frames.Shown(L.T("secOptions")));
            Loaded.ClickOn(L.T("tabHost"));
            Frames.Run(1f);
            Assert.True(Frames.Shown(L.T("secNewRoom")) && Frames.Shown(L.T("newSave")));
            Loaded.ClickOn(L.T("tabLobby"));
            Frames.Run(1f);
            Assert.True(Frames.Shown(L.T("secServers")) && Frames.Shown(L.T("testPing")));
        }

        [Fact]
        public void ControlsWriteTheirEntries()
        {
            Loaded.Fresh();
            Frames.Press(KeyCode.F1);
            Frames.Run(0.5f);
            Loaded.ClickOn(L.T("tabSettings"));
            Frames.Run(1f);
            // Every switch starts on by default, so a single click must turn each entry off.
            foreach (var (key, entry) in new[] { ("allow", Plugin.AllowLateJoin), ("loadPanel", Plugin.ShowLoadPanel),
                ("hud", Plugin.ShowHud), ("yield", Plugin.YieldToOtherMods), ("verbose", Plugin.Verbose),
                ("prefixRoom", Plugin.PrefixRoomName), ("sounds", Plugin.JoinSounds),
                ("protect", Plugin.ProtectContent), ("tolerate", Plugin.TolerateMissingContent) })
            {
                Loaded.ClickOn(L.T(key));
                Assert.False(entry.Value, key);
            }
            var settle = Frames.Texts.First(d => d.Text == L.T("settle")).Screen;
            // Clicks are placed relative to the settle label. Clicking 95 px past its right edge
            // sets 15, and clicking halfway across sets 7.5.
            Frames.Click(settle.xMax + 95, settle.y + 40);
            Frames.Step();
            Assert.Equal(15f, Plugin.SettleSeconds.Value);
            Frames.Click(settle.x + (settle.width + 88) * 0.5f, settle.y + 40);
            Frames.Step();
            Assert.Equal(7.5f, Plugin.SettleSeconds.Value);

            // The engine logs what OnGUI throws and goes on, so the click is checked in the log.
            var log = new StringWriter();
            // Console output is caught for the click that opens the language list, since an
            // exception would only show up there.
            var console = System.Console.Out;
            System.Console.SetOut(log);
            Loaded.ClickOn(L.T("language"));
            System.Console.SetOut(console);
            Assert.DoesNotContain("Exception", log.ToString());
            Frames.Run(0.2f);
            // Choosing Español stores "es".
            Loaded.ClickOn("Español");
            Assert.Equal("es", Plugin.Language.Value);
            Loaded.ClickOn(L.T("tabHost"));
            Frames.Run(1f);
            // The segmented control writes HostPublic both ways.
            Loaded.ClickOn(L.T("privateRoom"));
            Assert.False(Plugin.HostPublic.Value);
            Loaded.ClickOn(L.T("publicRoom"));
            Assert.True(Plugin.HostPublic.Value);

            string cfg = File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
            Assert.Contains("SettleSeconds = 7.5", cfg);
            Assert.Contains("Language = es", cfg);
            // Writes an out-of-range limit of 50 into the file. After a reload the entry holds 20,
            // the highest it accepts.
            File.WriteAllText(Plugin.Instance.Config.ConfigFilePath, cfg.Replace("MaxPlayers = 6", "MaxPlayers = 50"));
            Plugin.Instance.Config.Reload();
            Assert.Equal(20, Plugin.HostMaxPlayers.Value);
        }

        [Fact]
        public void FieldsKeepTheirLimitsAndReportFocus()
        {
            Loaded.Fresh();
            Frames.Press(KeyCode.F1);
            Frames.Step();
            Loaded.ClickOn(L.T("tabHost"));
            Frames.Run(1f);
            Loaded.ClickOn(L.T("roomNameHint"));
            Frames.Type(new string('a', 70));
            Frames.Step();
            // Seventy typed letters keep only 60.
            Assert.Equal(60, Plugin.HostRoomName.Value.Length);
            Frames.Step();
            // IME is on while a text field has focus.
            Assert.Equal(IMECompositionMode.On, Input.imeCompositionMode);
            Loaded.ClickOn(L.F("prefixDefault", L.RoomPrefix));
            Frames.Type(new string('b', 30) + "\b");
            Frames.Step();
            // Thirty letters are cut to 24, and the backspace leaves 23. The room name field is
            // not changed by typing in the prefix field.
            Assert.Equal(new string('b', 23), Plugin.RoomPrefixText.Value);
            Assert.Equal(60, Plugin.HostRoomName.Value.Length);
            Frames.Press(KeyCode.Escape);
            Frames.Run(0.1f);
            // Escape takes the focus away, and IME turns off.
            Assert.Equal(IMECompositionMode.Off, Input.imeCompositionMode);
        }

        [Fact]
        public void HotkeyDoneAndEscapeWithTheCursor()
        {
            Loaded.Fresh();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            // While chat is open, F1 is typing and must not open the sheet.
            Game.Chat = true;
            Frames.Press(KeyCode.F1);
            Frames.Step();
            Assert.False(Panel.Open);
            Game.Chat = false;
            Frames.Press(KeyCode.F1);
            Frames.Run(0.3f);
            // Opening the sheet shows and unlocks the cursor; Done hides it again.
            Assert.True(Panel.Open && Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Loaded.ClickOn(L.T("done"));
            Frames.Step();
            Assert.False(Panel.Open || Cursor.visible);
            Frames.Press(KeyCode.F1);
            Frames.Run(0.3f);
            Frames.Press(KeyCode.Escape);
            Frames.Step();
            Assert.False(Panel.Open);
        }

        [Fact]
        public void ChimeBuiltOnceAndSilentWhenOff()
        {
            Loaded.Fresh();
            Loaded.Hosting();
            // The clip field is read by reflection to show that a single clip is reused.
            var join = typeof(Sounds).GetField("join", BindingFlags.NonPublic | BindingFlags.Static);
            Frames.Sounds.Clear();
            // Joe entering and leaving plus Ann entering make three chimes.
            Cloud.Leave(Cloud.Enter("Joe"));
            var clip = join.GetValue(null);
            Cloud.Enter("Ann");
            Assert.Equal(new[] { "LateJoin.Chime", "LateJoin.Chime", "LateJoin.Chime" }, Frames.Sounds);
            Assert.Same(clip, join.GetValue(null));
            // With join sounds off, Bo's arrival adds no chime.
            Plugin.JoinSounds.Value = false;
            Cloud.Enter("Bo");
            Assert.Equal(3, Frames.Sounds.Count);
        }
    }
}
