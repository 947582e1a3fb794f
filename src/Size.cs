/*
 * Logs the room's and the game manager's player limits, and every attempt to change either.
 * Harmony prefixes on the room's MaxPlayers setter and on GameManager.SetMaxPlayers write the old
 * value, the requested one and a short chain of callers.
 */
using System.Diagnostics;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace LateJoin
{
    // Logs what the room and the game manager know about their player
    // limits, and who changes them.
    internal static class Size
    {
        /// <summary>
        /// Shows "-" for a missing room or game manager, so it can be called at any time.
        /// </summary>
        internal static void Report(string when)
        {
            var room = PhotonNetwork.CurrentRoom;

            Plugin.Log.LogInfo($"Room size ({when}): room limit {(room != null ? room.MaxPlayers.ToString() : "-")}, game setting {(GameManager.instance != null ? GameManager.instance.maxPlayers.ToString() : "-")}.");
        }

        // The calling methods, most recent first, up to six.
        internal static string Caller()
        {
            var text = new StringBuilder();
            // Skipping two frames drops Caller and the prefix that calls it. Frames whose method
            // or declaring type is missing are passed over and do not count toward the six.
            var frames = new StackTrace(2, false).GetFrames();
            int shown = 0;

            if (frames != null) foreach (var frame in frames)
            {
                var method = frame.GetMethod();

                if (method == null || method.DeclaringType == null) continue;

                if (shown > 0) text.Append(" < ");

                text.Append(method.DeclaringType.Name).Append('.').Append(method.Name);

                if (++shown >= 6) break;
            }

            return text.ToString();
        }
    }

    // Logs every change of the room's player limit and who made it.
    [HarmonyPatch(typeof(Room), nameof(Room.MaxPlayers), MethodType.Setter)]
    internal static class RoomLimitSet
    {
        private static void Prefix(Room __instance, int value)
        {
            // The prefix runs before the setter, so MaxPlayers still holds the old value; setting
            // the same value logs nothing.
            if (value != __instance.MaxPlayers) Plugin.Log.LogInfo($"Room limit {__instance.MaxPlayers} -> {value} by {Size.Caller()}");
        }
    }

    // Logs every request to set the game's player limit and who made it.
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.SetMaxPlayers))]
    internal static class GameLimitSet
    {
        private static void Prefix(GameManager __instance, int _target)
        {
            // Logs every call, including requests for the current value.
            Plugin.Log.LogInfo($"Game player limit {__instance.maxPlayers}, asked for {_target} by {Size.Caller()}");
        }
    }
}
