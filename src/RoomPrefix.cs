/*
 * Just before the connection to the master server is handled, adds Current in front of the room
 * name. Current is the trimmed custom prefix text, or L.RoomPrefix when that text is blank. This
 * happens only when the setting is on, a name exists and GameManager.connectRandom is set.
 */
using System;
using HarmonyLib;

namespace LateJoin
{
    // Put the mod's tag in front of the name of a public room, unless the name
    // already starts with one of its tags.
    [HarmonyPatch(typeof(NetworkConnect), nameof(NetworkConnect.OnConnectedToMaster))]
    internal static class RoomPrefix
    {
        internal const string Zh = "[晚加入主机]";
        internal const string ZhTw = "[晚加入主機]";
        internal const string En = "[LateJoin Host]";

        internal static string Current
        {
            get
            {
                string custom = Plugin.RoomPrefixText.Value;
                return string.IsNullOrWhiteSpace(custom) ? L.RoomPrefix : custom.Trim();
            }
        }

        static void Prefix()
        {
            DataDirector dd = DataDirector.instance;
            if (dd == null || !Plugin.PrefixRoomName.Value || string.IsNullOrEmpty(dd.networkServerName)
                || GameManager.instance == null || !GameManager.instance.connectRandom) return;
            string name = dd.networkServerName;
            string prefix = Current;
            // Names that already start with the current tag or any built-in tag are left alone, so
            // reconnecting or switching language never stacks tags.
            if (name.StartsWith(prefix) || name.StartsWith(Zh) || name.StartsWith(ZhTw) || name.StartsWith(En)) return;
            dd.networkServerName = prefix + " " + name;
            Plugin.Log.LogInfo("Room name: " + dd.networkServerName);
        }
    }
}
