/*
 * Hosts a room from the settings sheet through the game's own menu flow. Create pins the region
 * chosen in the lobby tab, sets visibility, name and player limit on the game's managers, and
 * starts hosting from the chosen save, or a new one when none is given. RoomPrefix then tags a
 * public room's name and RoomMetaCreate seeds its "lj" property.
 */
using Photon.Pun;

namespace LateJoin
{
    internal static class HostFlow
    {
        /// <summary>Hosting and joining can start here: the main menu, not in a room.</summary>
        internal static bool Available =>
            RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.instance.levelMainMenu
            && !PhotonNetwork.InRoom;

        /// <summary>The region pinned in the lobby tab, "" for automatic.</summary>
        internal static string Region => Lobby.Selected;

        internal static void Create(bool isPublic, string name, int maxPlayers, SaveInfo save)
        {
            if (!Available || GameManager.instance == null || DataDirector.instance == null)
            {
                return;
            }
            PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion = Region.Length > 0 ? Region : null;
            GameManager.instance.SetConnectRandom(isPublic);
            // An empty name keeps the game's own.
            if (!string.IsNullOrWhiteSpace(name))
            {
                DataDirector.instance.networkServerName = name.Trim();
            }
            GameManager.instance.SetMaxPlayers(maxPlayers);
            Plugin.Log.LogInfo($"Hosting a {(isPublic ? "public" : "private")} room \"{DataDirector.instance.networkServerName}\" for {maxPlayers} players"
                + $" from {(save != null ? "save " + save.Folder : "a new save")}, region {(Region.Length > 0 ? Region : "auto")}.");
            // A null save starts a new one.
            SemiFunc.MenuActionHostGame(save?.Folder, save?.Backups);
        }
    }
}
