// Stand-in for the game's ItemGun, ItemBattery, ItemUpgrade, ItemToggle, ItemAttributes, HurtCollider, explosions and PropLight (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName = "Item";
    public PrefabRef prefab;

    /// <summary>An item with its template (priced value, in thousands): an inactive object standing for the prefab, also in Photon's prefab pool.</summary>
    public static Item Make(string assetName, string itemName, int value, params System.Type[] parts)
    {
        var it = CreateInstance<Item>();
        it.name = assetName;
        it.itemName = itemName;
        var go = new GameObject(assetName);
        go.SetActive(false);
        DontDestroyOnLoad(go);
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<ItemToggle>();
        var a = go.AddComponent<ItemAttributes>();
        a.item = it; a.itemName = itemName; a.value = value;
        foreach (var t in parts) go.AddComponent(t);
        it.prefab = new PrefabRef { Prefab = go, ResourcePath = "Items/" + assetName };
        PhotonNetwork.PrefabPool.ResourceCache[it.prefab.ResourcePath] = go;
        return it;
    }
}

public class ItemAttributes : MonoBehaviour { public Item item; public string itemName = "Item"; public int value; }

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public int playerTogglePhotonID;

    /// <summary>Switched on by a player: an upgrade is used, a gun fires.</summary>
    public void ToggleItem(bool toggle, int player = -1)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
        if (!toggle) return;
        GetComponent<ItemUpgrade>()?.PlayerUpgrade();
        GetComponent<ItemGun>()?.Shoot();
    }
}

public class ItemUpgrade : MonoBehaviour
{
    public bool isPlayerUpgrade = true, upgradeDone;
    public string upgradeType = "Health";

    /// <summary>The player who toggled the pack gets one level of its upgrade; the pack is used up, no longer one of the team's purchases.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerUpgrade()
    {
        var toggle = GetComponent<ItemToggle>();
        var who = toggle != null ? SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID) : null;
        if (who == null || upgradeDone) return;
        StatsManager.instance.UpgradePlayer(upgradeType, SemiFunc.PlayerGetSteamID(who));
        upgradeDone = true;
        var bought = StatsManager.instance.itemsPurchased;
        string key = GetComponent<ItemAttributes>().item.name;
        if (bought.TryGetValue(key, out int n) && n > 1) bought[key] = n - 1; else bought.Remove(key);
    }
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f, chargeRate = 10f, chargeTimer;
    public int batteryBars = 6;
    public bool isUnchargable;
    public List<GameObject> chargerList = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drain(float amount) => batteryLife = Mathf.Max(0f, batteryLife - amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFullBar(int _bars) => batteryLife = Mathf.Max(0f, batteryLife - _bars * 100f / batteryBars);

    public void SetBatteryLife(int _batteryLife) => batteryLife = Mathf.Clamp(_batteryLife, 0, 100);

    public void ChargeBattery(GameObject chargerObject, float chargeAmount)
    {
        if (isUnchargable) return;
        if (!chargerList.Contains(chargerObject)) chargerList.Add(chargerObject);
        batteryLife = Mathf.Min(100f, batteryLife + chargeAmount);
        chargeTimer = 0.1f;
    }
}

public class ItemGun : MonoBehaviour
{
    public enum State { Idle, Shooting, Reloading }
    public State stateCurrent;
    public ItemBattery itemBattery;
    public float shootCooldown = 1f, gunRecoilForce = 1f, gunRange = 50f, gunRandomSpread, cameraShakeMultiplier = 1f, investigateRadius = 15f;
    public float stateTimeMax, stateTimer, shootTime = 0.5f, batteryDrain = 20f;   // shootTime: how long the shooting state lasts
    public int numberOfBullets = 1, damage = 10;
    public bool stateStart = true;

    void Awake() { itemBattery = GetComponent<ItemBattery>() ?? gameObject.AddComponent<ItemBattery>(); }

    /// <summary>Pull the trigger: shoots when the battery holds a shot.</summary>
    public void Shoot() { if (stateCurrent == State.Idle && itemBattery.batteryLife > 0f) StateSet(State.Shooting); }

    void StateSet(State s) { stateCurrent = s; stateStart = true; stateTimer = 0f; }

    void Update()
    {
        if (stateCurrent == State.Shooting) StateShooting();
        else if (stateCurrent == State.Reloading) StateReloading();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StateShooting()
    {
        if (stateStart) { stateStart = false; stateTimeMax = shootTime; ShootRPC(); }
        if ((stateTimer += Time.deltaTime) >= stateTimeMax) StateSet(State.Reloading);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StateReloading()
    {
        if (stateStart) { stateStart = false; stateTimeMax = shootCooldown; }
        if ((stateTimer += Time.deltaTime) >= stateTimeMax) StateSet(State.Idle);
    }

    /// <summary>One shot: takes its cost from the battery and hurts the first enemy on the line of fire.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC()
    {
        itemBattery.batteryLife = Mathf.Max(0f, itemBattery.batteryLife - batteryDrain);
        if (EnemyDirector.instance != null) EnemyDirector.instance.SetInvestigate(transform.position, investigateRadius);
        for (int i = 0; i < numberOfBullets; i++)
            if (Physics.Raycast(transform.position, transform.forward, out RaycastHit hit, gunRange))
                hit.collider.GetComponentInParent<EnemyHealth>()?.Hurt(damage, transform.forward);
    }
}

public class ItemMelee : MonoBehaviour { }

public class HurtCollider : MonoBehaviour
{
    public enum BreakImpact { None, Light, Medium, Heavy }
    public int playerDamage = 10, enemyDamage = 10;
    public float enemyStunTime, physHitForce;
    public BreakImpact physImpact;
    public bool physHingeDestroy, playerKill;
    public Enemy enemyHost;
    public PlayerAvatar playerCausingHurt;

    /// <summary>Hits an enemy: its health takes the enemy damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EnemyHurt(Enemy _enemy)
    {
        var eh = _enemy != null ? _enemy.GetComponent<EnemyHealth>() : null;
        if (eh == null || enemyDamage <= 0) return false;
        eh.Hurt(enemyDamage, (_enemy.transform.position - transform.position).normalized);
        if (enemyStunTime > 0f) _enemy.StateStunned?.Set(enemyStunTime);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar _player)
    {
        if (_player != null && playerDamage > 0) _player.playerHealth.Hurt(playerDamage, false);
    }
}

public class ParticlePrefabExplosion : MonoBehaviour
{
    public float explosionSize = 1f;
    public int explosionDamage, explosionDamageEnemy;
    public HurtCollider HurtCollider;
    public bool SkipHurtColliderSetup;

    /// <summary>The blast hurts every enemy and player within its size, then is gone.</summary>
    void Start()
    {
        if (!SkipHurtColliderSetup) { HurtCollider.playerDamage = explosionDamage; HurtCollider.enemyDamage = explosionDamageEnemy; }
        foreach (var e in FindObjectsByType<Enemy>(FindObjectsSortMode.None))
            if (Vector3.Distance(e.transform.position, transform.position) <= explosionSize) HurtCollider.EnemyHurt(e);
        foreach (var p in FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None))
            if (Vector3.Distance(p.transform.position, transform.position) <= explosionSize) HurtCollider.PlayerHurt(p);
        Destroy(gameObject);
    }
}

public class ParticleScriptExplosion : MonoBehaviour
{
    /// <summary>An explosion at a point: a blast object whose hurt collider hurts enemies and players within its size.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ParticlePrefabExplosion Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f, bool onlyParticleEffect = false, bool disableSound = false, float shakeMultiplier = 1f)
    {
        var go = new GameObject("Explosion");
        go.transform.position = position;
        var e = go.AddComponent<ParticlePrefabExplosion>();
        e.explosionSize = size; e.explosionDamage = damage; e.explosionDamageEnemy = enemyDamage;
        e.HurtCollider = go.AddComponent<HurtCollider>();
        e.HurtCollider.playerDamage = damage; e.HurtCollider.enemyDamage = enemyDamage;
        return e;
    }
}

public class PropLight : MonoBehaviour
{
    public Light lightComponent;
    public float originalIntensity = 1f;
    void Awake() { lightComponent = GetComponent<Light>(); if (lightComponent != null) originalIntensity = lightComponent.intensity; }
    public void SetIntensity(float intensity) { if (lightComponent != null) lightComponent.intensity = intensity; }
}
