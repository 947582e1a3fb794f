// Stand-in for the game REPO's own types (Assembly-CSharp): SemiFunc, NetworkConnect, RunManager,
// RunManagerPUN, Level, Moon - the flow from the main menu through hosting and
// joining to the levels of a run. Also the harness Stand.Game, which boots the game, moves it
// through levels, writes saves, adds mod items and plays the other players' game clients.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using UnityEngine.Localization;
using Object = UnityEngine.Object;

public class Level : ScriptableObject
{
    public string NarrativeName;
    public LocalizedString NarrativeNameLocalized;

    public Level(string name, string narrativeName)
    {
        this.name = name;
        NarrativeName = narrativeName;
        NarrativeNameLocalized = new LocalizedString(narrativeName);
    }
}

public class Moon
{
    public string moonName;
}

public static class SemiFunc
{
    static Level Current => RunManager.instance != null ? RunManager.instance.levelCurrent : null;

    public static bool MenuLevel() => Current == null || Current == RunManager.instance.levelMainMenu || Current == RunManager.instance.levelLobbyMenu;

    public static bool RunIsLevel() => Current != null && RunManager.instance.levels.Contains(Current);

    public static bool RunIsShop() => Current != null && Current == RunManager.instance.levelShop;

    public static bool RunIsArena() => Current != null && Current == RunManager.instance.levelArena;

    public static bool RunIsLobby() => Current != null && Current == RunManager.instance.levelLobby;

    public static bool RunIsLobbyMenu() => Current != null && Current == RunManager.instance.levelLobbyMenu;

    public static bool IsMasterClient() => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

    // False while a chat box of the game is being typed in.
    public static bool NoTextInputsActive() => !Stand.Game.Chat;

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance.PlayerList;

    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player _player)
    {
        foreach (var avatar in GameDirector.instance.PlayerList)
        {
            if (avatar != null && avatar.photonView != null && avatar.photonView.Owner != null && _player != null
                && avatar.photonView.Owner.ActorNumber == _player.ActorNumber) return avatar;
        }
        return null;
    }

    public static string PlayerGetSteamID(PlayerAvatar _player) => _player.steamID;

    // Loads the save (or starts a new one), goes to the lobby menu and connects; NetworkConnect
    // then creates the room.
    public static void MenuActionHostGame(string _saveFileName = null, List<string> _saveFileBackups = null)
    {
        if (_saveFileName != null) StatsManager.instance.SaveFileLoad(_saveFileName, _saveFileBackups);
        else StatsManager.instance.SaveFileCreate();
        Stand.Game.Load(RunManager.instance.levelLobbyMenu);
        Connect();
    }

    public static void MenuActionJoinGame(string _roomName)
    {
        DataDirector.instance.networkJoinServerName = _roomName;
        Connect();
    }

    static void Connect()
    {
        foreach (var old in Object.FindObjectsByType<NetworkConnect>(FindObjectsSortMode.None)) Object.Destroy(old.gameObject);
        new GameObject("NetworkConnect").AddComponent<NetworkConnect>();
    }
}

public class NetworkConnect : MonoBehaviourPunCallbacks
{
    bool done;

    void Start()
    {
        if (SteamClient.IsValid) PhotonNetwork.NickName = SteamClient.Name;
        if (!PhotonNetwork.ConnectUsingSettings() && PhotonNetwork.IsConnectedAndReady && !PhotonNetwork.InRoom) OnConnectedToMaster();
    }

    // Joins the room asked for, or creates one: named by DataDirector (a random code when empty),
    // listed when the game is public.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnConnectedToMaster()
    {
        if (done) return;
        done = true;
        var data = DataDirector.instance;
        if (!string.IsNullOrEmpty(data.networkJoinServerName))
        {
            PhotonNetwork.JoinRoom(data.networkJoinServerName);
            data.networkJoinServerName = "";
            return;
        }
        var game = GameManager.instance;
        var name = string.IsNullOrEmpty(data.networkServerName) ? Guid.NewGuid().ToString("N").Substring(0, 8) : data.networkServerName;
        PhotonNetwork.CreateRoom(name, new RoomOptions { MaxPlayers = game.maxPlayers, IsVisible = game.connectRandom, IsOpen = true });
    }

    public override void OnCreatedRoom() => GameManager.instance.SetMaxPlayers(GameManager.instance.maxPlayers);

    public override void OnJoinedRoom()
    {
        if (!PhotonNetwork.IsMasterClient) Stand.Game.Load(RunManager.instance.levelLobbyMenu);
    }
}

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, LobbyMenu, MainMenu, Shop, Lobby, Arena }

    public static RunManager instance;
    public Level levelCurrent;
    public Level levelMainMenu = new Level("Level - Main Menu", "Main Menu");
    public Level levelLobbyMenu = new Level("Level - Lobby Menu", "Lobby Menu");
    public Level levelLobby = new Level("Level - Lobby", "Truck");
    public Level levelShop = new Level("Level - Shop", "Service Station");
    public Level levelArena = new Level("Level - Arena", "Arena");
    public List<Level> levels = new List<Level>
    {
        new Level("Level - Wizard", "Swiftbroom Academy"),
        new Level("Level - Manor", "Headman Manor"),
        new Level("Level - Arctic", "McJannek Station"),
        new Level("Level - Museum", "Museum of Human Art")
    };
    public List<Moon> moons = new List<Moon>
    {
        new Moon { moonName = "Crescent Moon" },
        new Moon { moonName = "Half Moon" },
        new Moon { moonName = "Full Moon" },
        new Moon { moonName = "Super Moon" },
        new Moon { moonName = "Blood Moon" }
    };
    public int levelsCompleted;
    public bool restarting;
    public RunManagerPUN runManagerPUN;

    void Awake()
    {
        instance = this;
        levelCurrent = levelMainMenu;
    }

    // A new moon every five levels.
    public int CalculateMoonLevel(int _levelsCompleted) => _levelsCompleted / 5;

    public string MoonGetName(int _moonLevel) => moons[Mathf.Clamp(_moonLevel, 1, moons.Count) - 1].moonName;

    // The master closes the room, loads the next level and tells the other clients which it is.
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (_completedLevel && SemiFunc.RunIsLevel()) levelsCompleted++;
        var next = Next(_levelFailed, _changeLevelType);
        bool master = PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
        restarting = true;
        if (master) PhotonNetwork.CurrentRoom.IsOpen = false;
        Stand.Game.Load(next);
        if (master) runManagerPUN.photonView.RPC(nameof(RunManagerPUN.UpdateLevelRPC), RpcTarget.Others, next.name, levelsCompleted, false);
    }

    Level Next(bool failed, ChangeLevelType type)
    {
        switch (type)
        {
            case ChangeLevelType.RunLevel: return levels[levelsCompleted % levels.Count];
            case ChangeLevelType.Shop: return levelShop;
            case ChangeLevelType.Lobby: return levelLobby;
            case ChangeLevelType.Arena: return levelArena;
            case ChangeLevelType.LobbyMenu: return levelLobbyMenu;
            case ChangeLevelType.MainMenu: return levelMainMenu;
        }
        if (failed) return levelArena;
        if (SemiFunc.RunIsLevel()) return levelShop;
        if (SemiFunc.RunIsShop()) return levelLobby;
        if (SemiFunc.RunIsArena()) return levelLobbyMenu;
        return levels[levelsCompleted % levels.Count];
    }

    public Level Find(string name)
    {
        foreach (var level in new List<Level>(levels) { levelMainMenu, levelLobbyMenu, levelLobby, levelShop, levelArena })
        {
            if (level.name == name) return level;
        }
        return null;
    }
}

public class RunManagerPUN : MonoBehaviourPun
{
    // On a client: the master has changed level.
    [PunRPC]
    public void UpdateLevelRPC(string _levelName, int _levelsCompleted, bool _gameOver)
    {
        RunManager.instance.levelsCompleted = _levelsCompleted;
        Stand.Game.Load(RunManager.instance.Find(_levelName));
    }
}

namespace Stand
{
    // The game around the plug-in: boots it, moves it through levels, writes saves, adds mod items
    // and plays the game clients of the other players in the room.
    public static class Game
    {
        // A chat box of the game is open (SemiFunc.NoTextInputsActive is false).
        public static bool Chat;
        // Objects of the current level, destroyed when it changes.
        public static readonly List<GameObject> Scene = new List<GameObject>();
        public static GameObject DeathHeadPrefab, TumblePrefab, ProjectilePrefab;

        sealed class Remote
        {
            public Player Player;
            public PlayerAvatar Avatar;
            public Coroutine Run;
        }

        sealed class Runner : MonoBehaviour
        {
        }

        static Runner runner;
        static readonly Dictionary<int, Remote> remotes = new Dictionary<int, Remote>();
        static readonly HashSet<int> stuck = new HashSet<int>();
        static readonly List<string> modItems = new List<string>();

        // Creates the game's managers and puts the game on the main menu; does nothing when booted.
        public static void Boot()
        {
            Cloud.OnSent -= Heard;
            Cloud.OnSent += Heard;
            if (GameManager.instance != null) return;
            remotes.Clear();
            Scene.Clear();
            Manager<GameManager>();
            Manager<DataDirector>();
            var run = Manager<RunManager>();
            run.runManagerPUN = Manager<RunManagerPUN>(true);
            Manager<StatsManager>();
            Manager<GameDirector>();
            Manager<NetworkManager>(true);
            Manager<PunManager>(true);
            Manager<RoundDirector>(true);
            Manager<InputManager>();
            Manager<MenuCursor>();
            Manager<CursorManager>();
            Manager<AssetManager>();
            Manager<LoadingUI>();
            Manager<ShopManager>();
            runner = Manager<Runner>();
            if (DeathHeadPrefab == null)
            {
                DeathHeadPrefab = Prefab<PlayerDeathHead>("PlayerDeathHead");
                TumblePrefab = Prefab<PlayerTumble>("PlayerTumble");
                ProjectilePrefab = Prefab<SlowProjectile>("Enemy Slow Projectile");
            }
        }

        static T Manager<T>(bool networked = false) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            Object.DontDestroyOnLoad(go);
            if (networked) Cloud.View(go);
            return go.AddComponent<T>();
        }

        static GameObject Prefab<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            Resources.Register(go);
            go.AddComponent<PhotonView>();
            go.AddComponent<T>();
            return go;
        }

        // The host in the lobby starts the run.
        public static void StartRun() => LoadLevel("level");

        // kind: level, shop, arena or lobby. Only starts the change; frames must run.
        public static void LoadLevel(string kind = "level")
        {
            Boot();
            var type = kind == "shop" ? RunManager.ChangeLevelType.Shop : kind == "arena" ? RunManager.ChangeLevelType.Arena
                : kind == "lobby" ? RunManager.ChangeLevelType.Lobby : RunManager.ChangeLevelType.RunLevel;
            RunManager.instance.ChangeLevel(kind != "arena" && SemiFunc.RunIsLevel(), kind == "arena", type);
        }

        public static string Kind(Level level)
        {
            var run = RunManager.instance;
            if (level == run.levelShop) return "shop";
            if (level == run.levelArena) return "arena";
            if (level == run.levelLobby) return "lobby";
            if (level == run.levelMainMenu || level == run.levelLobbyMenu) return "menu";
            return "level";
        }

        // Unloads the current level and loads the next: a generator for a level, nothing for a menu.
        internal static void Load(Level next)
        {
            var run = RunManager.instance;
            foreach (var remote in remotes.Values) Stop(remote);
            remotes.Clear();
            foreach (var go in Scene) Object.Destroy(go);
            Scene.Clear();
            foreach (var c in Object.FindObjectsByType<PlayerAvatar>(FindObjectsInactive.Include, FindObjectsSortMode.None)) Object.Destroy(c.gameObject);
            foreach (var c in Object.FindObjectsByType<PlayerDeathHead>(FindObjectsInactive.Include, FindObjectsSortMode.None)) Object.Destroy(c.gameObject);
            foreach (var c in Object.FindObjectsByType<PlayerTumble>(FindObjectsInactive.Include, FindObjectsSortMode.None)) Object.Destroy(c.gameObject);
            foreach (var c in Object.FindObjectsByType<ItemAttributes>(FindObjectsInactive.Include, FindObjectsSortMode.None)) Object.Destroy(c.gameObject);
            foreach (var c in Object.FindObjectsByType<SlowProjectile>(FindObjectsInactive.Include, FindObjectsSortMode.None)) Object.Destroy(c.gameObject);
            GameDirector.instance.PlayerList.Clear();
            var round = RoundDirector.instance;
            round.haulGoal = round.totalHaul = round.extractionPointSurplus = 0;
            round.dollarHaulList.Clear();
            round.extractionPointCurrent = null;
            round.allExtractionPointsCompleted = false;
            ShopManager.instance.totalCost = 0;
            ShopManager.instance.shoppingListItemNames.Clear();
            ShopManager.instance.shoppingListItemValues.Clear();
            NetworkManager.instance.LoadingDone = false;
            LoadingUI.instance.levelAnimationCompleted = false;
            run.levelCurrent = next;
            if (Kind(next) == "menu")
            {
                GameDirector.instance.currentState = GameDirector.gameState.Main;
                run.restarting = false;
                return;
            }
            GameDirector.instance.currentState = GameDirector.gameState.Load;
            var generator = new GameObject("Level Generator");
            Cloud.View(generator);
            Scene.Add(generator);
            generator.AddComponent<LevelGenerator>();
        }

        // A player's avatar as its game client makes it, owned by that player.
        internal static PlayerAvatar Avatar(Player owner, bool local)
        {
            var name = owner != null ? owner.NickName : PhotonNetwork.NickName;
            var go = new GameObject("Player Avatar " + name);
            go.transform.position = AssetManager.instance.physDisabledPosition;
            Cloud.View(go, owner);
            var avatar = go.AddComponent<PlayerAvatar>();
            avatar.isLocal = local;
            avatar.steamID = !local ? "76561198" + owner.ActorNumber.ToString("D9") : SteamClient.IsValid ? SteamClient.SteamId.Value.ToString() : "76561190000000000";
            avatar.clientPositionCurrent = go.transform.position;
            avatar.playerHealth = go.AddComponent<PlayerHealth>();
            avatar.playerHealth.healthSet = local;
            GameDirector.instance.PlayerList.Add(avatar);
            return avatar;
        }

        // Writes a save as the game does: persistentDataPath/saves/<folder>/<folder>.es3.
        public static void MakeSave(string folder, string teamName, int levelsCompleted, Dictionary<string, string> playerNames, bool renamed = false)
        {
            Boot();
            Directory.CreateDirectory(Application.persistentDataPath + "/saves/" + folder);
            var settings = new ES3Settings(StatsManager.SavePath(folder, folder), ES3.EncryptionType.AES, StatsManager.instance.totallyNormalString, null);
            ES3.Save("teamName", teamName, settings);
            ES3.Save("teamNameChanged", renamed, settings);
            ES3.Save("runLevel", levelsCompleted, settings);
            ES3.Save("dateAndTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), settings);
            ES3.Save("playerNames", playerNames ?? new Dictionary<string, string>(), settings);
        }

        // A save file that cannot be read.
        public static void MakeCorruptSave(string folder)
        {
            Directory.CreateDirectory(Application.persistentDataPath + "/saves/" + folder);
            File.WriteAllText(StatsManager.SavePath(folder, folder), "this is not a save file");
        }

        // A mod's item: its prefab goes into Photon's prefab pool (not Resources); the master spawns
        // it in every level from now on, and at once when a level is running. Returns that copy.
        public static GameObject AddModItem(string id)
        {
            Boot();
            var prefab = new GameObject(id);
            Resources.Asset(prefab);
            prefab.AddComponent<PhotonView>();
            var item = prefab.AddComponent<ItemAttributes>();
            item.instanceName = id;
            item.value = 1500;
            ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache[id] = prefab;
            if (!modItems.Contains(id)) modItems.Add(id);
            var level = LevelGenerator.Instance;
            return level != null && level.Generated && SemiFunc.IsMasterClient() && !SemiFunc.MenuLevel() ? SpawnItem(id) : null;
        }

        internal static void SpawnModItems()
        {
            if (PhotonNetwork.InRoom) foreach (var id in modItems) SpawnItem(id);
        }

        static GameObject SpawnItem(string id) => PhotonNetwork.Instantiate(id, new Vector3(6f, 0.5f, 20f), Quaternion.identity);

        // Leave any room and go back to the main menu of a fresh session.
        public static void Reset()
        {
            Boot();
            foreach (var old in Object.FindObjectsByType<NetworkConnect>(FindObjectsSortMode.None)) Object.Destroy(old.gameObject);
            if (PhotonNetwork.IsConnected) PhotonNetwork.Disconnect();
            Load(RunManager.instance.levelMainMenu);
            RunManager.instance.levelsCompleted = 0;
            DataDirector.instance.networkServerName = DataDirector.instance.networkJoinServerName = "";
            StatsManager.instance.teamName = "R.E.P.O.";
            foreach (var id in modItems) ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache.Remove(id);
            modItems.Clear();
            stuck.Clear();
            Chat = false;
        }

        // A remote player's game stops where it is (or goes on again), so its loading row sticks.
        public static void Stuck(Player player, bool isStuck = true)
        {
            if (isStuck) stuck.Add(player.ActorNumber);
            else stuck.Remove(player.ActorNumber);
        }

        // Every RPC that leaves this machine: the remote game clients it reaches react to it.
        static void Heard(Sent sent)
        {
            if (sent.Kind != "rpc" || !PhotonNetwork.InRoom || runner == null) return;
            foreach (var player in new List<Player>(PhotonNetwork.CurrentRoom.Players.Values))
            {
                if (player.IsLocal || !Reaches(sent, player)) continue;
                if (sent.Method == nameof(RunManagerPUN.UpdateLevelRPC)) Join(player);
                else if (sent.Method == nameof(NetworkManager.KickPlayerRPC)) runner.StartCoroutine(Kicked(player));
                else if (sent.Method == nameof(PlayerAvatar.SpawnRPC) && remotes.TryGetValue(player.ActorNumber, out var remote)
                    && remote.Avatar != null && remote.Avatar.photonView.ViewID == sent.ViewID) remote.Avatar.spawned = true;
            }
        }

        static bool Reaches(Sent sent, Player player)
        {
            if (sent.Target != null) return sent.Target.ActorNumber == player.ActorNumber;
            if (sent.TargetActors != null) return Array.IndexOf(sent.TargetActors, player.ActorNumber) >= 0;
            return sent.Group.HasValue && sent.Group.Value != RpcTarget.MasterClient;
        }

        // A stuck game does not take the kick; the server's CloseConnection still can.
        static IEnumerator Kicked(Player player)
        {
            if (stuck.Contains(player.ActorNumber)) yield break;
            yield return new WaitForSeconds(0.3f);
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.Players.ContainsKey(player.ActorNumber)) Cloud.Leave(player);
        }

        // The player's client loads the level the master named.
        static void Join(Player player)
        {
            if (SemiFunc.MenuLevel()) return;
            if (remotes.TryGetValue(player.ActorNumber, out var old)) Stop(old);
            var remote = new Remote { Player = player };
            remotes[player.ActorNumber] = remote;
            remote.Run = runner.StartCoroutine(Client(remote));
        }

        static void Stop(Remote remote)
        {
            if (remote.Run != null && runner != null) runner.StopCoroutine(remote.Run);
            if (remote.Avatar != null)
            {
                GameDirector.instance.PlayerList.Remove(remote.Avatar);
                Object.Destroy(remote.Avatar.gameObject);
            }
        }

        // A player left the room: its game and avatar go.
        internal static void Gone(Player player)
        {
            if (!remotes.TryGetValue(player.ActorNumber, out var remote)) return;
            Stop(remote);
            remotes.Remove(player.ActorNumber);
        }

        // True when every remote client loading this level is on the list.
        internal static bool AllIn(List<Player> list)
        {
            foreach (var remote in remotes.Values)
            {
                if (!list.Contains(remote.Player)) return false;
            }
            return true;
        }

        static WaitUntil After(Player player, float seconds)
        {
            float at = Time.time + seconds;
            return new WaitUntil(() => Time.time >= at && !stuck.Contains(player.ActorNumber));
        }

        // One remote client loading the level: avatar, health, the generator's ready lists, then the
        // spawn from the master, the intro and walking about.
        static IEnumerator Client(Remote remote)
        {
            var player = remote.Player;
            bool atLoad = GameDirector.instance.currentState == GameDirector.gameState.Load;
            yield return After(player, 1f);
            var avatar = remote.Avatar = Avatar(player, false);
            yield return After(player, 0.2f);
            avatar.playerHealth.healthSet = true;
            yield return After(player, 0.2f);
            yield return new WaitUntil(() => LevelGenerator.Instance != null);
            var generator = LevelGenerator.Instance;
            generator.ModulesReadyPlayerList.Add(player);
            yield return After(player, 0.3f);
            generator.SpawnedReadyPlayerList.Add(player);
            generator.EnemyReadyPlayerList.Add(player);
            yield return new WaitUntil(() => avatar.spawned && !stuck.Contains(player.ActorNumber));
            yield return After(player, 1f);
            if (atLoad) avatar.levelAnimationCompleted = true;
            var place = avatar.transform.position;
            for (int frame = 1; ; frame++)
            {
                yield return null;
                if (frame % 6 != 0 || stuck.Contains(player.ActorNumber)) continue;
                place += new Vector3(0.5f, 0f, 0f);
                avatar.transform.position = avatar.clientPositionCurrent = place;
            }
        }
    }
}
