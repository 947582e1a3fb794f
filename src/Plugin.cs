/*
 * Binds every setting the add-on reads to the BepInEx config file, then applies all Harmony
 * patches in the assembly and calls Panel.Ensure, LoadPanel.Ensure, Host.Ensure and Hud.Ensure.
 * The static Instance, Log and ConfigEntry fields are shared by the rest of the code, so they are
 * usable only after Awake has run. Readers go through each entry's Value, so they always see the
 * entry's current setting rather than a copy taken at startup.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LateJoin
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("REPO.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is also the Harmony id used in Awake, so every patch applied there is registered
        /// under it.
        /// </summary>
        public const string Guid = "com.cytavo.repo.latejoin";
        public const string Name = "LateJoin Host";
        public const string Version = "0.1.0";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> AllowLateJoin;
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<bool> ShowHud;
        internal static ConfigEntry<bool> ShowLoadPanel;
        internal static ConfigEntry<bool> ProtectContent;
        internal static ConfigEntry<bool> TolerateMissingContent;
        internal static ConfigEntry<float> SettleSeconds;
        internal static ConfigEntry<bool> YieldToOtherMods;
        internal static ConfigEntry<bool> Verbose;
        internal static ConfigEntry<string> Language;
        internal static ConfigEntry<bool> PrefixRoomName;
        internal static ConfigEntry<string> RoomPrefixText;
        internal static ConfigEntry<bool> JoinSounds;
        internal static ConfigEntry<string> HostRoomName;
        internal static ConfigEntry<int> HostMaxPlayers;
        internal static ConfigEntry<bool> HostPublic;
        internal static ConfigEntry<KeyCode> PanelKey;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // The default comes from L.DefaultLanguage(). The value list restricts which strings
            // BepInEx accepts for this entry.
            Language = Config.Bind("General", "Language", L.DefaultLanguage(),
                new ConfigDescription("Interface language: auto follows the game or system language. / 界面语言：auto 跟随系统语言。",
                    new AcceptableValueList<string>("auto", "zh", "zh-TW", "en", "ja", "ko", "ru", "de", "fr", "es", "pt", "it", "pl", "tr", "uk", "sv", "da", "fi", "th", "ar")));

            PrefixRoomName = Config.Bind("General", "PrefixRoomName", true,
                "Put the mod name in front of the name of a public room you create. / 开公开房间时在房名前自动加上模组前缀。");
            RoomPrefixText = Config.Bind("Room", "PrefixText", "",
                "Your own room name prefix. Empty uses the mod's tag in the game's language. / 自定义房名前缀，留空则使用模组默认前缀。");
            JoinSounds = Config.Bind("General", "JoinSounds", true,
                "Soft sounds when a player joins or leaves the room. / 有人加入或退出房间时播放轻柔提示音。");

            HostRoomName = Config.Bind("Room", "RoomName", "",
                "Name of the room created from the menu. / 从菜单开房时使用的房间名。");
            // The range keeps the player limit between 1 and 20 even if the file holds another
            // number. SettleSeconds below is bounded the same way, to 0 through 15.
            HostMaxPlayers = Config.Bind("Room", "MaxPlayers", 6,
                new ConfigDescription("Player limit of rooms created from the menu. / 从菜单开房的人数上限。",
                    new AcceptableValueRange<int>(1, 20)));
            HostPublic = Config.Bind("Room", "Public", true,
                "Rooms created from the menu are public. / 从菜单开的房间是否公开。");
            PanelKey = Config.Bind("General", "PanelKey", KeyCode.F1,
                "Opens the settings window. / 打开设置窗口。");

            AllowLateJoin = Config.Bind("General", "AllowLateJoin", true,
                "Open or close the room to late joiners while a game is running. Changes apply at once. Back to true every time you create a room. / 实时开关中途加入，每次新开房间都会恢复为开启。");
            ToggleKey = Config.Bind("General", "ToggleKey", KeyCode.F7,
                "Host hotkey that flips AllowLateJoin. / 房主快捷键，切换中途加入开关。");
            ShowHud = Config.Bind("General", "ShowHud", true,
                "Room info at the bottom left. / 左下角显示房间信息。");
            ShowLoadPanel = Config.Bind("General", "ShowLoadPanel", true,
                "Load progress card at the top while a level loads or someone joins. / 加载关卡或有人加入时在屏幕上方显示加载进度。");

            ProtectContent = Config.Bind("Compatibility", "ProtectContent", true,
                "Host: do not spawn items from mods unless every player has published that they have them, so players without the mod are not sent back to the menu. / 房主：除非所有玩家都声明装了对应模组，否则不生成模组物品，避免没装的人被送回菜单。");
            TolerateMissingContent = Config.Bind("Compatibility", "TolerateMissingContent", true,
                "Player: skip content this machine does not have instead of leaving the game. / 玩家：缺少某个模组内容时跳过它，而不是退出游戏。");
            SettleSeconds = Config.Bind("General", "SettleSeconds", 1.5f,
                new ConfigDescription("Seconds to wait after a level finished loading before the room opens again. / 关卡加载完成后等待多少秒再重新开放房间。",
                    new AcceptableValueRange<float>(0f, 15f)));
            YieldToOtherMods = Config.Bind("Compatibility", "YieldToOtherMods", true,
                "When another late join mod is installed, only show the HUD and let that mod run the room. / 检测到其他中途加入模组时只显示HUD，不抢控制权。");
            // Defaults to true, so Say writes its diagnostics unless the user switches this off.
            Verbose = Config.Bind("Debug", "Verbose", true,
                "Write handover and join diagnostics to the log. / 在日志里写入交接和加入诊断。");

            // Patching happens only after every entry is bound, because patched methods such as
            // RoomPrefix.Prefix read these entries and would meet null fields otherwise.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Panel.Ensure();
            LoadPanel.Ensure();
            Host.Ensure();
            Hud.Ensure();
            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        /// <summary>
        /// Writes only when Verbose is bound and true, so a call made before Awake binds it is
        /// dropped quietly instead of throwing.
        /// </summary>
        internal static void Say(string message)
        {
            if (Verbose != null && Verbose.Value)
            {
                Log.LogInfo(message);
            }
        }
    }
}
