/*
 * The plug-in as the game has it: loaded once per test run through BepInEx's stand-in, with the
 * game booted. Fresh puts the game back on the main menu with the default settings, a closed sheet
 * and an empty lobby before a test;
 * Hosting hosts a room through the sheet's host flow; ClickOn clicks a text on screen.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using LateJoin;
using Stand;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class Loaded
    {
        private static bool loaded;

        internal static void Fresh()
        {
            if (!loaded)
            {
                Game.Boot();
                Loader.Load<Plugin>();
                loaded = true;
            }
            // The sheet back on its first tab, and no save list left half read.
            Panel.Open = false;
            typeof(Panel).GetField("tab", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Panel.Instance, 0);
            Saves.Loading = false;
            Lobby.Regions.Clear();
            Lobby.Rooms.Clear();
            Lobby.RoomsAt = -1;
            Lobby.Selected = Lobby.Error = "";
            Game.Reset();
            Cloud.Reset();
            foreach (var key in Plugin.Instance.Config.Keys.ToList())
            {
                ConfigEntryBase entry = Plugin.Instance.Config[key];
                entry.BoxedValue = entry.DefaultValue;
            }
            Frames.Run(0.3f);
        }

        internal static void Hosting(string name = "Friday run", bool isPublic = true, int max = 6, SaveInfo save = null)
        {
            HostFlow.Create(isPublic, name, max, save);
            Frames.Run(0.5f);
        }

        internal static void ClickOn(string text, int nth = 0)
        {
            var rect = Frames.Texts.Where(d => d.Text == text).ElementAt(nth).Screen;
            Frames.Click(rect.center.x, rect.center.y);
            Frames.Step();
        }
    }
}
