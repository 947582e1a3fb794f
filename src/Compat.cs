/*
 * Finds another late-join plug-in among those BepInEx loaded. A plug-in counts when its GUID or
 * name, lower-cased with everything but letters removed, contains "latejoin"; this plug-in is
 * skipped. With one found and YieldToOtherMods on, this plug-in leaves the room to it and only
 * shows its HUD.
 */
using System.Text;
using BepInEx.Bootstrap;

namespace LateJoin
{
    internal static class Compat
    {
        // The other plug-in's name, or null when there is none.
        internal static string Other
        {
            get
            {
                foreach (var info in Chainloader.PluginInfos.Values)
                {
                    var meta = info?.Metadata;

                    if (meta == null || meta.GUID == Plugin.Guid) continue;

                    if (LateJoin(meta.GUID) || LateJoin(meta.Name)) return meta.Name;
                }

                return null;
            }
        }

        // This plug-in runs the room.
        internal static bool Active => Other == null || !Plugin.YieldToOtherMods.Value;

        private static bool LateJoin(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;

            var letters = new StringBuilder(text.Length);

            foreach (char c in text)
            {
                if (char.IsLetter(c)) letters.Append(char.ToLowerInvariant(c));
            }

            return letters.ToString().Contains("latejoin");
        }
    }
}
