/*
 * The author and pink marks on players. Remote players carry them as the "ljA" and "ljP" player
 * properties that LoadData.Announce publishes; this machine's own marks come from its Steam id.
 */
using System.Collections.Generic;
using Photon.Realtime;
using Steamworks;

namespace LateJoin
{
    internal static class Author
    {
        // Empty on purpose: the first commit holds no author or pink Steam ids.
        private static readonly HashSet<ulong> Authors = new HashSet<ulong>();
        private static readonly HashSet<ulong> Pinks = new HashSet<ulong>();

        internal static bool Is(Player player) => Has(player, "ljA");

        internal static bool IsPink(Player player) => Has(player, "ljP");

        internal static bool LocalIsAuthor => Local(Authors);

        internal static bool LocalIsPink => Local(Pinks);

        internal static string Tag => L.T("authorTag");

        private static bool Has(Player player, string key)
        {
            return player != null && player.CustomProperties != null && player.CustomProperties.ContainsKey(key);
        }

        private static bool Local(HashSet<ulong> ids)
        {
            return ids.Count > 0 && SteamClient.IsValid && ids.Contains(SteamClient.SteamId.Value);
        }
    }
}
