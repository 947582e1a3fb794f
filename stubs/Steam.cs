// Stand-in for the Steam client (Facepunch.Steamworks): whether Steam runs, the user's SteamId and
// name. Valid by default with a fixed id and the name "Host"; Stand.SteamUser changes them.
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };

        public override string ToString() => Value.ToString();
    }

    public static class SteamClient
    {
        public static bool IsValid { get; set; } = true;
        public static SteamId SteamId { get; set; } = 76561198000000001UL;
        public static string Name { get; set; } = "Host";
    }
}

namespace Stand
{
    public static class SteamUser
    {
        // Steam running with that user.
        public static void Set(ulong id, string name)
        {
            Steamworks.SteamClient.IsValid = true;
            Steamworks.SteamClient.SteamId = id;
            Steamworks.SteamClient.Name = name;
        }

        // Steam not running.
        public static void Off() => Steamworks.SteamClient.IsValid = false;
    }
}
