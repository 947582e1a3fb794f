// Stand-in for the game REPO's own types (Assembly-CSharp): the managers that live for the whole
// session - GameManager, DataDirector, StatsManager with its ES3 saves, PunManager, RoundDirector,
// NetworkManager, GameDirector, LoadingUI, ShopManager, AssetManager, InputManager, MenuCursor,
// CursorManager. Plain: only what the plug-in reads and calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool connectRandom;
    public int maxPlayers = 6;

    void Awake() => instance = this;

    public void SetConnectRandom(bool _connectRandom) => connectRandom = _connectRandom;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetMaxPlayers(int _target)
    {
        maxPlayers = _target;
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) PhotonNetwork.CurrentRoom.MaxPlayers = _target;
    }
}

public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    public string networkServerName = "";
    public string networkJoinServerName = "";

    void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public class SaveFolder
    {
        public string name;
        public bool isValid;
        public List<string> backups = new List<string>();
    }

    public static StatsManager instance;
    public string teamName = "R.E.P.O.";
    public string totallyNormalString = "Why would you want to cheat?... :o It's no fun. :')";
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();

    void Awake()
    {
        instance = this;
        foreach (var key in new[] { "runStats", "itemsPurchased", "itemsUpgradesPurchased", "playerHealth", "playerUpgradeHealth", "playerUpgradeStamina", "item", "itemStatBattery" })
        {
            dictionaryOfDictionaries[key] = new Dictionary<string, int>();
        }
        dictionaryOfDictionaries["runStats"]["level"] = 0;
        dictionaryOfDictionaries["runStats"]["currency"] = 30;
        dictionaryOfDictionaries["itemsPurchased"]["Item Gun Handgun"] = 1;
    }

    // Health upgrades are worth 20 each.
    public int GetPlayerMaxHealth(string _steamID)
    {
        return _steamID != null && dictionaryOfDictionaries["playerUpgradeHealth"].TryGetValue(_steamID, out var n) ? n * 20 : 0;
    }

    public static string SavePath(string folder, string file) => Application.persistentDataPath + "/saves/" + folder + "/" + file + ".es3";

    ES3Settings Settings(string folder, string file) => new ES3Settings(SavePath(folder, file), ES3.EncryptionType.AES, totallyNormalString, null);

    // A missing key or an unreadable file gives the default.
    T Read<T>(string folder, string file, string key)
    {
        try
        {
            var settings = Settings(folder, file);
            return ES3.KeyExists(key, settings) ? ES3.Load<T>(key, settings) : default;
        }
        catch (Exception)
        {
            return default;
        }
    }

    public Task<List<SaveFolder>> SaveFileGetAllAsync()
    {
        var list = new List<SaveFolder>();
        var root = Application.persistentDataPath + "/saves";
        if (Directory.Exists(root))
        {
            var folders = Directory.GetDirectories(root);
            Array.Sort(folders, StringComparer.Ordinal);
            foreach (var path in folders)
            {
                var folder = new SaveFolder { name = Path.GetFileName(path) };
                folder.isValid = File.Exists(SavePath(folder.name, folder.name));
                foreach (var file in Directory.GetFiles(path, "*.es3"))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    if (name != folder.name) folder.backups.Add(name);
                }
                folder.backups.Sort(StringComparer.Ordinal);
                folder.backups.Reverse();
                list.Add(folder);
            }
        }
        return Task.FromResult(list);
    }

    // Levels completed, as text; null when the file cannot be read.
    public string SaveFileGetRunLevel(string _fileName, string _file)
    {
        try
        {
            var settings = Settings(_fileName, _file);
            return ES3.KeyExists("runLevel", settings) ? ES3.Load<int>("runLevel", settings).ToString() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public string SaveFileGetTeamName(string _fileName, string _file) => Read<string>(_fileName, _file, "teamName");

    public bool SaveFileGetRenamed(string _fileName, string _file) => Read<bool>(_fileName, _file, "teamNameChanged");

    public string SaveFileGetDateAndTime(string _fileName, string _file) => Read<string>(_fileName, _file, "dateAndTime");

    public void SaveFileCreate()
    {
        teamName = "R.E.P.O.";
        RunManager.instance.levelsCompleted = 0;
    }

    // Reads the save, or its first backup when the save itself is missing.
    public void SaveFileLoad(string _saveFileName, List<string> _backups = null)
    {
        var file = !File.Exists(SavePath(_saveFileName, _saveFileName)) && _backups != null && _backups.Count > 0 ? _backups[0] : _saveFileName;
        teamName = Read<string>(_saveFileName, file, "teamName") ?? "R.E.P.O.";
        RunManager.instance.levelsCompleted = Read<int>(_saveFileName, file, "runLevel");
    }
}

public class PunManager : MonoBehaviourPun
{
    public static PunManager instance;

    void Awake() => instance = this;

    [PunRPC]
    public void ReceiveSyncData(Hashtable _data, bool _finalChunk)
    {
        foreach (var key in _data.Keys)
        {
            var entries = new Dictionary<string, int>();
            var part = (Hashtable)_data[key];
            foreach (var name in part.Keys) entries[(string)name] = (int)part[name];
            StatsManager.instance.dictionaryOfDictionaries[(string)key] = entries;
        }
    }

    [PunRPC]
    public void SyncHaul(int _value) => RoundDirector.instance.totalHaul = _value;

    [PunRPC]
    public void SetItemNameRPC(string _name, int _photonViewID)
    {
        foreach (var item in FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
        {
            if (item.photonView != null && item.photonView.ViewID == _photonViewID) item.instanceName = _name;
        }
    }

    [PunRPC]
    public void UpdateShoppingListRPC(int _totalCost, string[] _itemNames, int[] _itemValues)
    {
        var shop = ShopManager.instance;
        shop.totalCost = _totalCost;
        shop.shoppingListItemNames = new List<string>(_itemNames);
        shop.shoppingListItemValues = new List<int>(_itemValues);
    }
}

public class RoundDirector : MonoBehaviourPun
{
    public static RoundDirector instance;
    public int haulGoal;
    public int totalHaul;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    public ExtractionPoint extractionPointCurrent;
    public int extractionPointSurplus;
    public bool allExtractionPointsCompleted;

    void Awake() => instance = this;

    [PunRPC]
    public void StartRoundRPC(int _haulGoal) => haulGoal = _haulGoal;

    [PunRPC]
    public void ExtractionPointActivateRPC(int _photonViewID)
    {
        foreach (var point in FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
        {
            if (point.photonView != null && point.photonView.ViewID == _photonViewID) extractionPointCurrent = point;
        }
    }

    [PunRPC]
    public void ExtractionCompletedAllRPC() => allExtractionPointsCompleted = true;
}

public class NetworkManager : MonoBehaviourPunCallbacks
{
    public static NetworkManager instance;
    public bool LoadingDone;

    void Awake() => instance = this;

    [PunRPC]
    public void AllPlayerSpawnedRPC() => LoadingDone = true;

    // Asks that player's game to leave the room.
    public void KickPlayer(Player _player) => photonView.RPC(nameof(KickPlayerRPC), _player);

    [PunRPC]
    public void KickPlayerRPC() => PhotonNetwork.LeaveRoom();

    public override void OnPlayerLeftRoom(Player otherPlayer) => Stand.Game.Gone(otherPlayer);
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main }

    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    void Awake() => instance = this;
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public bool levelAnimationCompleted;

    void Awake() => instance = this;
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public int totalCost;
    public List<string> shoppingListItemNames = new List<string>();
    public List<int> shoppingListItemValues = new List<int>();

    void Awake() => instance = this;
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public Vector3 physDisabledPosition = new Vector3(0f, -300f, 0f);

    void Awake() => instance = this;
}

public enum InputKey { }

public class InputManager : MonoBehaviour
{
    public static InputManager instance;

    void Awake() => instance = this;

    public void DisableMovement(float time = 0.1f) { }

    public void DisableAiming(float time = 0.1f) { }

    public void DisableControlsExcept(float time, List<InputKey> exceptKeys) { }
}

public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;

    void Awake() => instance = this;

    public void OverrideHide(float time) { }
}

// Keeps the cursor free for a while, then locks it again in gameplay.
public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    public float unlockTimer;

    void Awake() => instance = this;

    public void Unlock(float _time)
    {
        unlockTimer = _time;
        Cursor.lockState = CursorLockMode.None;
    }

    void Update()
    {
        if (unlockTimer <= 0f) return;
        unlockTimer -= Time.unscaledDeltaTime;
        if (unlockTimer <= 0f && !SemiFunc.MenuLevel())
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }
}
