/*
 * The start: BepInEx's stand-in has loaded the plug-in, its config file holds every entry and each
 * Harmony patch is applied to its member.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using LateJoin;
using Xunit;

namespace Tests
{
    public class StartTest
    {
        [Fact]
        public void LoadedWithConfigAndPatches()
        {
            Loaded.Fresh();
            string cfg = File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
            foreach (var key in Plugin.Instance.Config.Keys)
            {
                Assert.Contains("[" + key.Section + "]", cfg);
                Assert.Contains(key.Key + " = ", cfg);
            }
            Assert.Equal(17, Plugin.Instance.Config.Keys.Count());
            var ours = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid))
                .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (var patched in new[] { "NetworkConnect.OnConnectedToMaster", "LevelGenerator.PlayerSpawn",
                "SlowProjectile.DestroyLogic", "Room.set_MaxPlayers", "GameManager.SetMaxPlayers", "PhotonNetwork.CreateRoom" })
            {
                Assert.Contains(patched, ours);
            }
        }
    }
}
