// Stand-in for the game REPO's own types (Assembly-CSharp): the things in a level - player avatars
// with health, death heads and tumbles, valuables, items, enemies, doors, extraction points,
// breakable floors, shop doors and the slow enemy projectile. Each keeps the fields the plug-in
// reads and the [PunRPC] methods it names; the RPCs set those fields.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviourPun
{
    public bool isLocal;
    public bool spawned;
    public bool deadSet;
    public bool isDisabled;
    public bool levelAnimationCompleted;
    public string steamID = "";
    public Vector3 clientPositionCurrent;
    public Quaternion clientRotationCurrent = Quaternion.identity;
    public PlayerHealth playerHealth;
    public PlayerDeathHead playerDeathHead;
    public PlayerTumble tumble;

    // The master places the avatar here and tells the others.
    public void Spawn(Vector3 position, Quaternion rotation, bool _levelStart)
    {
        SpawnRPC(position, rotation, _levelStart);
        if (PhotonNetwork.InRoom) photonView.RPC(nameof(SpawnRPC), RpcTarget.Others, position, rotation, _levelStart);
    }

    [PunRPC]
    public void SpawnRPC(Vector3 position, Quaternion rotation, bool _levelStart)
    {
        transform.position = position;
        transform.rotation = rotation;
        clientPositionCurrent = position;
        clientRotationCurrent = rotation;
        spawned = true;
    }

    [PunRPC]
    public void PlayerDeathRPC(int enemyIndex) => deadSet = true;

    [PunRPC]
    public void LoadingLevelAnimationCompletedRPC() => levelAnimationCompleted = true;

    void OnDestroy()
    {
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Remove(this);
    }
}

public class PlayerHealth : MonoBehaviourPun
{
    public int health = 100;
    public int maxHealth = 100;
    public bool healthSet;

    [PunRPC]
    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool _setInitialHealth)
    {
        health = healthNew;
        maxHealth = healthMax;
        healthSet = true;
    }
}

public class PlayerDeathHead : MonoBehaviourPun
{
    public PlayerAvatar playerAvatar;
}

public class PlayerTumble : MonoBehaviourPun
{
    public PlayerAvatar playerAvatar;
}

public class ValuableObject : MonoBehaviourPun
{
    public bool dollarValueSet;
    public float dollarValueCurrent;
    public bool discovered;

    [PunRPC]
    public void DollarValueSetRPC(float value)
    {
        dollarValueCurrent = value;
        dollarValueSet = true;
    }

    [PunRPC]
    public void DiscoverRPC() => discovered = true;

    [PunRPC]
    public void AddToDollarHaulListRPC()
    {
        if (!RoundDirector.instance.dollarHaulList.Contains(gameObject)) RoundDirector.instance.dollarHaulList.Add(gameObject);
    }
}

public class ItemAttributes : MonoBehaviourPun
{
    public string instanceName = "";
    public int value;

    [PunRPC]
    public void GetValueRPC(int _value) => value = _value;
}

public class ItemBattery : MonoBehaviourPun
{
    public float batteryLife = 100f;
    public int batteryLifeInt = 6;

    [PunRPC]
    public void BatteryFullPercentChangeRPC(int _batteryLifeInt, bool charge, float _batteryLife, bool _effect)
    {
        batteryLifeInt = _batteryLifeInt;
        batteryLife = _batteryLife;
    }
}

public class ItemEquippable : MonoBehaviourPun
{
    public enum ItemState { Equipped = 2 }

    public ItemState currentState;
    public int inventorySpotIndex;
    public int ownerPlayerId;

    [PunRPC]
    public void RPC_UpdateItemState(int state, int spotIndex, int ownerId)
    {
        currentState = (ItemState)state;
        inventorySpotIndex = spotIndex;
        ownerPlayerId = ownerId;
    }
}

public class ItemToggle : MonoBehaviourPun
{
    public bool toggleState;
    public int playerTogglePhotonID;

    [PunRPC]
    public void ToggleItemRPC(bool toggle, int player)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
    }
}

public class EnemyParent : MonoBehaviourPun
{
    public Enemy Enemy;
    public bool Spawned;

    [PunRPC]
    public void DespawnRPC() => Spawned = false;
}

public class Enemy : MonoBehaviourPun
{
    public bool HasHealth;
    public EnemyHealth Health;
    public float FreezeTimer;

    [PunRPC]
    public void EnemyTeleportedRPC(Vector3 _position) => transform.position = _position;

    [PunRPC]
    public void FreezeRPC(float _time) => FreezeTimer = _time;
}

public class EnemyHealth : MonoBehaviourPun
{
    public bool dead;

    [PunRPC]
    public void DeathImpulseRPC() => dead = true;
}

public class ExtractionPoint : MonoBehaviourPun
{
    public enum State { Idle, Active, Countdown, Hang, Surplus = 5, Completed = 7 }

    public State currentState;
    public int haulGoal;
    public bool haulGoalFetched;

    [PunRPC]
    public void HaulGoalSetRPC(int value)
    {
        haulGoal = value;
        haulGoalFetched = true;
    }

    [PunRPC]
    public void StateSetRPC(State state) => currentState = state;

    [PunRPC]
    public void ExtractionPointSurplusRPC(int value) { }
}

public class PhysGrabObject : MonoBehaviourPun
{
    public PhotonTransformView photonTransformView;
}

public class PhysGrabHinge : MonoBehaviour
{
    public PhotonView photon;
    public bool closed = true;
    public bool broken;
    public bool dead;
    public Quaternion restRotation = Quaternion.identity;

    [PunRPC]
    public void OpenImpulseRPC() => closed = false;

    [PunRPC]
    public void HingeBreakRPC() => broken = true;

    [PunRPC]
    public void DestroyHingeRPC() => dead = true;
}

public class BreakableFloor : MonoBehaviourPun
{
    public enum State { Idle, Broken = 2 }

    public State stateCurrent;

    [PunRPC]
    public void StateSetRPC(State state) => stateCurrent = state;
}

public class ShopKeycardDoor : MonoBehaviourPun
{
    public enum State { Idle, Unlocked = 2 }

    public State currentState;

    [PunRPC]
    public void StateSetRPC(int state) => currentState = (State)state;
}

// An enemy's slow shot: flies for a second, then its destroy logic removes it over the network.
public class SlowProjectile : MonoBehaviourPun
{
    private bool destroyed;
    private float age;

    void Update()
    {
        age += Time.deltaTime;
        if (age > 1f) DestroyLogic();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DestroyLogic()
    {
        if (destroyed) return;
        destroyed = true;
        if (photonView != null && photonView.IsMine) PhotonNetwork.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
