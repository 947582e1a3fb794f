// Stand-in for the game REPO's own types (Assembly-CSharp): the level generator with its modules
// and spawn points. A LevelGenerator builds the current level over about a second of frames,
// waits until every player loading with it has its modules, spawns the avatars (master), then runs
// the loading intro. What a level holds depends on its kind: run level, shop, arena or lobby.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class Module : MonoBehaviourPun
{
    public enum Type { Normal, Mega = 4 }

    public Type type;
    public bool SetupDone;
    public bool First;
    public bool ConnectingTop, ConnectingBottom, ConnectingRight, ConnectingLeft;
    public bool ConnectingTopRight, ConnectingTopLeft, ConnectingRightTop, ConnectingRightBot;
    public bool ConnectingBottomRight, ConnectingBottomLeft, ConnectingLeftTop, ConnectingLeftBot;

    [PunRPC]
    public void ModuleConnectionSetRPC(bool _top, bool _bottom, bool _right, bool _left, bool _first)
    {
        ConnectingTop = _top;
        ConnectingBottom = _bottom;
        ConnectingRight = _right;
        ConnectingLeft = _left;
        First = _first;
        SetupDone = true;
    }

    [PunRPC]
    public void ModuleConnectionSetMegaRPC(bool _topRight, bool _topLeft, bool _rightTop, bool _rightBot,
        bool _bottomRight, bool _bottomLeft, bool _leftTop, bool _leftBot, bool _first)
    {
        ConnectingTopRight = _topRight;
        ConnectingTopLeft = _topLeft;
        ConnectingRightTop = _rightTop;
        ConnectingRightBot = _rightBot;
        ConnectingBottomRight = _bottomRight;
        ConnectingBottomLeft = _bottomLeft;
        ConnectingLeftTop = _leftTop;
        ConnectingLeftBot = _leftBot;
        First = _first;
        SetupDone = true;
    }
}

public class SpawnPoint : MonoBehaviour
{
    public bool debug;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public PhotonView PhotonView;
    public bool Generated;
    public bool AllPlayersReady;
    public int ModulesSpawnedTarget;
    public List<Player> ModulesReadyPlayerList = new List<Player>();
    public List<Player> SpawnedReadyPlayerList = new List<Player>();
    public List<Player> EnemyReadyPlayerList = new List<Player>();
    public GameObject PlayerDeathHeadPrefab;
    public GameObject PlayerTumblePrefab;

    void Awake()
    {
        Instance = this;
        PhotonView = GetComponent<PhotonView>();
        PlayerDeathHeadPrefab = Stand.Game.DeathHeadPrefab;
        PlayerTumblePrefab = Stand.Game.TumblePrefab;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Start() => StartCoroutine(Generate());

    [PunRPC]
    public void ModuleAmountRPC(int amount) => ModulesSpawnedTarget = amount;

    // The game's own spawn: every avatar to a spawn point, in turn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSpawn()
    {
        var points = new List<SpawnPoint>();
        foreach (var point in FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None))
        {
            if (!point.debug) points.Add(point);
        }
        if (points.Count == 0) return;
        int i = 0;
        foreach (var avatar in GameDirector.instance.PlayerList)
        {
            var point = points[i++ % points.Count];
            avatar.Spawn(point.transform.position, point.transform.rotation, true);
        }
    }

    static bool Master => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    IEnumerator Generate()
    {
        var run = RunManager.instance;
        var local = Stand.Game.Avatar(PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer : null, true);
        var me = PhotonNetwork.LocalPlayer;
        string kind = Stand.Game.Kind(run.levelCurrent);
        int modules = 0;

        // The scene has changed: from here on the new level is loading.
        yield return new WaitForSeconds(0.3f);
        run.restarting = false;
        for (int part = 0; part < 6; part++)
        {
            yield return new WaitForSeconds(0.15f);
            modules += Build(kind, part);
        }

        ModulesSpawnedTarget = modules;
        if (me != null) ModulesReadyPlayerList.Add(me);
        while (!AllPlayersReady && !Stand.Game.AllIn(ModulesReadyPlayerList)) yield return null;

        Generated = true;
        if (Master && PhotonNetwork.InRoom && !AllPlayersReady)
        {
            NetworkManager.instance.photonView.RPC(nameof(NetworkManager.AllPlayerSpawnedRPC), RpcTarget.All);
        }
        AllPlayersReady = true;
        if (Master) PlayerSpawn();
        if (me != null)
        {
            SpawnedReadyPlayerList.Add(me);
            EnemyReadyPlayerList.Add(me);
        }
        if (Master && kind != "lobby") Stand.Game.SpawnModItems();

        GameDirector.instance.currentState = GameDirector.gameState.Start;
        yield return new WaitForSeconds(1.5f);
        LoadingUI.instance.levelAnimationCompleted = true;
        if (local != null) local.levelAnimationCompleted = true;
        GameDirector.instance.currentState = GameDirector.gameState.Main;

        // An enemy fires a slow shot that hits a wall a second later.
        if (kind == "level" && Master && PhotonNetwork.InRoom)
        {
            yield return new WaitForSeconds(1f);
            PhotonNetwork.Instantiate(Stand.Game.ProjectilePrefab.name, new Vector3(4f, 1f, 4f), Quaternion.identity);
        }
    }

    // One part of the level; returns the number of modules it made.
    int Build(string kind, int part)
    {
        var round = RoundDirector.instance;
        bool level = kind == "level";
        if (!level && part > 0 && !(kind == "shop" && part == 2)) return 0;
        switch (part)
        {
            case 0:
                for (int i = 0; i < 5; i++)
                {
                    var point = Make<SpawnPoint>("Spawn Point " + i, new Vector3(i * 2f, 0f, 0f), false);
                    point.debug = i == 4;
                }
                if (kind == "shop")
                {
                    Make<ShopKeycardDoor>("Shop Keycard Door", new Vector3(0f, 0f, 12f)).currentState = ShopKeycardDoor.State.Unlocked;
                    var shop = ShopManager.instance;
                    shop.shoppingListItemNames = new List<string> { "Item Health Pack Small", "Item Grenade" };
                    shop.shoppingListItemValues = new List<int> { 1500, 2000 };
                    shop.totalCost = 3500;
                }
                if (!level) return 0;
                for (int i = 0; i < 6; i++)
                {
                    var module = Make<Module>("Module " + i, new Vector3(i * 15f, 0f, 30f));
                    module.type = i % 3 == 2 ? Module.Type.Mega : Module.Type.Normal;
                    module.First = i == 0;
                    module.ConnectingTop = module.ConnectingTopRight = true;
                    module.ConnectingRight = module.ConnectingRightBot = i % 2 == 0;
                    module.ConnectingBottom = module.ConnectingBottomLeft = i > 0;
                    module.SetupDone = true;
                }
                return 6;
            case 1:
                for (int i = 0; i < 5; i++)
                {
                    var valuable = Make<ValuableObject>("Valuable " + i, new Vector3(i * 3f, 0.5f, 10f));
                    valuable.dollarValueCurrent = 1000f + 250f * i;
                    valuable.dollarValueSet = i < 4;
                    valuable.discovered = i < 2;
                    if (i == 0) round.dollarHaulList.Add(valuable.gameObject);
                }
                break;
            case 2:
                string[] names = { "Item Gun Handgun", "Item Drone Battery", "Item Flashlight", "Item Grenade" };
                for (int i = 0; i < names.Length; i++)
                {
                    var item = Make<ItemAttributes>(names[i], new Vector3(i * 2f, 0.5f, 20f));
                    item.instanceName = names[i] + "/" + (i + 1);
                    item.value = i == 3 ? 0 : 2000 + 500 * i;
                    if (i < 2)
                    {
                        var battery = item.gameObject.AddComponent<ItemBattery>();
                        battery.batteryLife = i == 0 ? 50f : 100f;
                        battery.batteryLifeInt = i == 0 ? 3 : 6;
                    }
                    var toggle = item.gameObject.AddComponent<ItemToggle>();
                    toggle.toggleState = i == 2;
                    var equip = item.gameObject.AddComponent<ItemEquippable>();
                    if (i == 1)
                    {
                        equip.currentState = ItemEquippable.ItemState.Equipped;
                        equip.inventorySpotIndex = 1;
                        equip.ownerPlayerId = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 1;
                    }
                }
                break;
            case 3:
                for (int i = 0; i < 3; i++)
                {
                    var parent = Make<EnemyParent>("Enemy " + i, new Vector3(i * 6f, 0f, 40f));
                    var body = new GameObject("Enemy Body " + i);
                    body.transform.SetParent(parent.transform);
                    body.transform.position = parent.transform.position;
                    Stand.Cloud.View(body);
                    parent.Enemy = body.AddComponent<Enemy>();
                    parent.Enemy.Health = body.AddComponent<EnemyHealth>();
                    parent.Enemy.HasHealth = true;
                    parent.Spawned = i < 2;
                    parent.Enemy.Health.dead = i == 1;
                    parent.Enemy.FreezeTimer = i == 0 ? 3f : 0f;
                }
                break;
            case 4:
                for (int i = 0; i < 3; i++)
                {
                    var hinge = Make<PhysGrabHinge>("Door " + i, new Vector3(i * 8f, 0f, 25f));
                    hinge.photon = hinge.GetComponent<PhotonView>();
                    hinge.gameObject.AddComponent<PhysGrabObject>().photonTransformView = hinge.gameObject.AddComponent<PhotonTransformView>();
                    hinge.closed = i == 0;
                    hinge.broken = i == 2;
                    if (i > 0) hinge.transform.rotation = Quaternion.Euler(0f, 80f, 0f);
                }
                var floor = Make<BreakableFloor>("Breakable Floor", new Vector3(0f, 0f, 50f));
                floor.stateCurrent = BreakableFloor.State.Broken;
                Make<BreakableFloor>("Breakable Floor", new Vector3(5f, 0f, 50f));
                break;
            case 5:
                round.haulGoal = 6000;
                round.totalHaul = 1000;
                for (int i = 0; i < 2; i++)
                {
                    var point = Make<ExtractionPoint>("Extraction Point " + i, new Vector3(i * 20f, 0f, 60f));
                    point.haulGoal = 3000;
                    point.haulGoalFetched = i == 0;
                    point.currentState = i == 0 ? ExtractionPoint.State.Active : ExtractionPoint.State.Idle;
                    if (i == 0) round.extractionPointCurrent = point;
                }
                break;
        }
        return 0;
    }

    // A networked level object (or a plain one), removed with the level.
    static T Make<T>(string name, Vector3 position, bool networked = true) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = position;
        if (networked) Stand.Cloud.View(go);
        Stand.Game.Scene.Add(go);
        return go.AddComponent<T>();
    }
}
