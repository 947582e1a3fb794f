/*
 * Shares run details with the room listing as one text value under the room property "lj". The
 * master client calls Publish repeatedly, and Build encodes the version, run start, stage, level,
 * save name and players. The value is written only when the text has changed, and at most every
 * two seconds. Anyone can decode a room's value with Of and Parse, and Age derives how long the
 * run has lasted. The CreateRoom patch seeds the value and adds the key to the lobby-visible
 * properties, so players browsing the room list receive it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;

namespace LateJoin
{
    // Published by the host in the room properties and read by everyone from the room listing.
    internal sealed class RoomMeta
    {
        internal const string Key = "lj";
        /// <summary>
        /// Start is the start time in Unix seconds as decoded by Parse. StartUnix is the run start
        /// this machine publishes.
        /// </summary>
        internal long Start;

        internal static long StartUnix;

        internal static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        internal string Version = "";
        internal string Stage = "";
        internal int LevelNo;
        internal string LevelTitle = "";
        internal string Save = "";
        internal readonly List<Member> Members = new List<Member>();

        internal sealed class Member
        {
            internal string Name = "";
            internal string Version = "";
            internal bool Host;
            internal bool Author;
            internal bool Pink;
        }

        /// <summary>
        /// Replaces '|', ';', ',' and control characters with spaces, so a player or save name can
        /// never shift the fields Parse splits on.
        /// </summary>
        private static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder result = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                result.Append(c == '|' || c == ';' || c == ',' || char.IsControl(c) ? ' ' : c);
            }
            return result.ToString().Trim();
        }

        private static string StageCode()
        {
            if (SemiFunc.RunIsArena()) return "arena";
            if (SemiFunc.RunIsShop()) return "shop";
            if (SemiFunc.RunIsLevel()) return "level";
            return "lobby";
        }

        private static string LevelName()
        {
            Level level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
            if (level == null || !SemiFunc.RunIsLevel()) return "";
            string localized = level.NarrativeNameLocalized != null ? level.NarrativeNameLocalized.GetLocalizedString() : null;
            return string.IsNullOrEmpty(localized) ? level.NarrativeName : localized;
        }

        /// <summary>
        /// The format is 1|version|start|stage|levelNo|levelTitle|save|members, with members split
        /// by ';' and each written as name,version,author,pink. For example, host Ann on 0.1.0 and
        /// Bo with no published version give a members field of Ann,0.1.0,0,0;Bo,,0,0.
        /// </summary>
        internal static string Build()
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (StartUnix == 0) StartUnix = Now;

            StringBuilder names = new StringBuilder();
            List<Player> players = new List<Player>();
            if (room != null)
            {
                foreach (Player player in room.Players.Values)
                {
                    // The master client goes first because Parse marks only the first member as
                    // host.
                    if (player.IsMasterClient) players.Insert(0, player);
                    else players.Add(player);
                }
            }
            foreach (Player player in players)
            {
                if (names.Length > 0) names.Append(';');
                string version = player.IsLocal ? Plugin.Version : (LoadData.ModVersion(player) ?? "");
                string fallbackName = string.IsNullOrEmpty(player.NickName) ? ("#" + player.ActorNumber) : player.NickName;
                names.Append(Clean(fallbackName)).Append(',').Append(Clean(version)).Append(',')
                    .Append(Author.Is(player) ? "1" : "0").Append(',')
                    .Append(Author.IsPink(player) ? "1" : "0");
            }

            // levelsCompleted 2 is shown as level 3, and level 1 is used when there is no
            // RunManager.
            int levelNo = RunManager.instance != null ? RunManager.instance.levelsCompleted + 1 : 1;
            string save = StatsManager.instance != null ? StatsManager.instance.teamName : "";
            return "1|" + Plugin.Version + "|" + StartUnix + "|" + StageCode() + "|" + levelNo + "|"
                + Clean(LevelName()) + "|" + Clean(save) + "|" + names;
        }

        internal static RoomMeta Parse(object value)
        {
            string text = value as string;
            if (string.IsNullOrEmpty(text)) return null;
            string[] fields = text.Split('|');
            // Text not in format 1, or with fewer than eight fields, counts as no data. Numeric
            // fields that fail to parse stay 0, which Age treats as an unknown start.
            if (fields.Length < 8 || fields[0] != "1") return null;
            RoomMeta meta = new RoomMeta { Version = fields[1], Stage = fields[3], LevelTitle = fields[5], Save = fields[6] };
            long.TryParse(fields[2], out meta.Start);
            int.TryParse(fields[4], out meta.LevelNo);
            foreach (string entry in fields[7].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] part = entry.Split(',');
                meta.Members.Add(new Member
                {
                    Name = part[0],
                    Version = part.Length > 1 ? part[1] : "",
                    Host = meta.Members.Count == 0,
                    Author = part.Length > 2 && part[2] == "1",
                    Pink = part.Length > 3 && part[3] == "1"
                });
            }
            return meta;
        }

        internal static RoomMeta Of(Room room)
        {
            object value;
            return room != null && room.CustomProperties.TryGetValue(Key, out value) ? Parse(value) : null;
        }

        internal static RoomMeta Of(RoomInfo room)
        {
            object value;
            return room != null && room.CustomProperties.TryGetValue(Key, out value) ? Parse(value) : null;
        }

        /// <summary>
        /// These hold the throttle time and the last text written. ResetForNewRoom clears both so
        /// that a new room publishes at once.
        /// </summary>
        private static float nextPublish;
        private static string published = "";

        internal static void Publish()
        {
            if (!Net.InRoomAsMaster() || Time.unscaledTime < nextPublish) return;
            nextPublish = Time.unscaledTime + 2f;
            Room room = PhotonNetwork.CurrentRoom;
            if (StartUnix == 0)
            {
                // a new host after a host move should keep counting from the real start
                RoomMeta meta = Of(room);
                StartUnix = meta != null && meta.Start > 0 ? meta.Start : Now;
            }
            string encoded = Build();
            // Unchanged text is not sent again, so repeated calls cause no network traffic.
            if (encoded == published) return;
            published = encoded;
            room.SetCustomProperties(new Hashtable { { Key, encoded } });
        }

        internal static void ResetForNewRoom()
        {
            StartUnix = 0;
            published = "";
            nextPublish = 0;
        }

        internal static int Age(Room room)
        {
            RoomMeta meta = Of(room);
            // Returns the seconds since the published start, never negative, or -1 when the room
            // has no usable start.
            return meta != null && meta.Start > 0 ? (int)Math.Max(0, Now - meta.Start) : -1;
        }
    }

    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.CreateRoom))]
    internal static class RoomMetaCreate
    {
        static void Prefix(RoomOptions roomOptions)
        {
            if (roomOptions == null) return;
            RoomMeta.ResetForNewRoom();
            RoomMeta.StartUnix = RoomMeta.Now;
            // Adding the key to the lobby list is what lets RoomInfo entries in the room list
            // carry it. Existing lobby keys are kept, and the key is never added twice.
            List<string> lobby = new List<string>(roomOptions.CustomRoomPropertiesForLobby ?? new string[0]);
            if (!lobby.Contains(RoomMeta.Key)) lobby.Add(RoomMeta.Key);
            roomOptions.CustomRoomPropertiesForLobby = lobby.ToArray();
            if (roomOptions.CustomRoomProperties == null) roomOptions.CustomRoomProperties = new Hashtable();
            // The seed value has eight fields and no members (1|version|start|lobby|1|||). Parse
            // accepts it until the first Publish replaces it.
            roomOptions.CustomRoomProperties[RoomMeta.Key] = "1|" + Plugin.Version + "|" + RoomMeta.StartUnix + "|lobby|1|||";
        }
    }
}
