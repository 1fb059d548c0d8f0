// Stand-in for the game's LevelGenerator, Level, LevelValuables, ValuableDirector, ValuableObject, SpawnPoint and Module (Assembly-CSharp).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
    public static Level Make(string name) { var l = CreateInstance<Level>(); l.name = name; l.ValuablePresets.Add(LevelValuables.Generic); return l; }
}

/// <summary>A valuable's value range.</summary>
public class Value : ScriptableObject { public float valueMin = 1000f, valueMax = 3000f; }

/// <summary>A reference to a spawnable prefab.</summary>
public class PrefabRef
{
    public GameObject Prefab { get; set; }
    public string ResourcePath { get; set; } = "";
    public string PrefabName => Prefab != null ? Prefab.name : "";
}

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>(), medium = new List<PrefabRef>(), big = new List<PrefabRef>(),
        wide = new List<PrefabRef>(), tall = new List<PrefabRef>(), veryTall = new List<PrefabRef>();
    static LevelValuables _generic;

    /// <summary>The valuables every level draws from: one prefab per size, kept inactive as templates.</summary>
    public static LevelValuables Generic
    {
        get
        {
            if (_generic != null) return _generic;
            _generic = CreateInstance<LevelValuables>();
            _generic.name = "Valuables - Generic";
            var lists = new[] { _generic.tiny, _generic.small, _generic.medium, _generic.big, _generic.wide, _generic.tall, _generic.veryTall };
            for (int i = 0; i < lists.Length; i++)
            {
                var t = (ValuableObject.Type)i;
                var go = new GameObject("Valuable " + t);
                go.SetActive(false);
                DontDestroyOnLoad(go);
                var v = go.AddComponent<ValuableObject>();
                v.volumeType = t;
                v.valuePreset = CreateInstance<Value>();
                v.valuePreset.valueMin = 500f * (i + 1); v.valuePreset.valueMax = 1500f * (i + 1);
                lists[i].Add(new PrefabRef { Prefab = go, ResourcePath = "Valuables/" + go.name });
                PhotonNetwork.PrefabPool.ResourceCache["Valuables/" + go.name] = go;
            }
            return _generic;
        }
    }
}

public class ValuableObject : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Type volumeType;
    public Value valuePreset;
    public float dollarValueOriginal, dollarValueCurrent;
    public int dollarValueOverride;
    public bool dollarValueSet;
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;

    void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>() ?? gameObject.AddComponent<PhysGrabObject>();
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
    }

    void Start() { if (SemiFunc.IsMasterClientOrSingleplayer()) DollarValueSetLogic(); }

    /// <summary>The value is rolled once: the override when set, else within the preset's range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DollarValueSetLogic()
    {
        if (dollarValueSet) return;
        float v = dollarValueOverride != 0 ? dollarValueOverride
            : valuePreset != null ? Mathf.Round(Random.Range(valuePreset.valueMin, valuePreset.valueMax)) : 1000f;
        dollarValueOriginal = dollarValueCurrent = v;
        dollarValueSet = true;
    }

    public void DollarValueSetRPC(float value, PhotonMessageInfo _info = default)
    {
        dollarValueOriginal = dollarValueCurrent = value;
        dollarValueSet = true;
    }
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<PrefabRef> tinyValuables = new List<PrefabRef>(), smallValuables = new List<PrefabRef>(), mediumValuables = new List<PrefabRef>(), bigValuables = new List<PrefabRef>(),
        wideValuables = new List<PrefabRef>(), tallValuables = new List<PrefabRef>(), veryTallValuables = new List<PrefabRef>();
    public float totalMaxValue = 20000f;
    public int totalMaxAmount = 50, tinyMaxAmount = 2, smallMaxAmount = 1, mediumMaxAmount = 1, bigMaxAmount, wideMaxAmount, tallMaxAmount, veryTallMaxAmount;
    public int valuableSpawnAmount;
    public float totalCurrentValue;

    void Awake() => instance = this;

    /// <summary>The host spawns the level's valuables: the amounts of each size (scaled with the levels done), capped by count and total value.</summary>
    public IEnumerator SetupHost()
    {
        float f = 1f + 0.25f * (RunManager.instance != null ? RunManager.instance.levelsCompleted : 0);
        totalMaxValue = Mathf.RoundToInt(totalMaxValue * f);
        tinyMaxAmount = Mathf.RoundToInt(tinyMaxAmount * f);
        smallMaxAmount = Mathf.RoundToInt(smallMaxAmount * f);
        mediumMaxAmount = Mathf.RoundToInt(mediumMaxAmount * f);
        bigMaxAmount = Mathf.RoundToInt(bigMaxAmount * f);
        wideMaxAmount = Mathf.RoundToInt(wideMaxAmount * f);
        tallMaxAmount = Mathf.RoundToInt(tallMaxAmount * f);
        veryTallMaxAmount = Mathf.RoundToInt(veryTallMaxAmount * f);
        yield return null;
        var lists = new[] { tinyValuables, smallValuables, mediumValuables, bigValuables, wideValuables, tallValuables, veryTallValuables };
        var amounts = new[] { tinyMaxAmount, smallMaxAmount, mediumMaxAmount, bigMaxAmount, wideMaxAmount, tallMaxAmount, veryTallMaxAmount };
        for (int s = 0; s < lists.Length; s++)
            for (int i = 0; i < amounts[s] && valuableSpawnAmount < totalMaxAmount && totalCurrentValue < totalMaxValue && lists[s].Count > 0; i++)
            {
                var v = Spawn(lists[s][0].Prefab, new Vector3(2f * valuableSpawnAmount, 0.5f, 6f));
                v.DollarValueSetLogic();
                totalCurrentValue += v.dollarValueCurrent;
                valuableSpawnAmount++;
            }
        if (RoundDirector.instance != null) RoundDirector.instance.haulGoalMax = Mathf.RoundToInt(totalCurrentValue);
    }

    /// <summary>A valuable from a template at a position.</summary>
    public ValuableObject Spawn(GameObject prefab, Vector3 at)
    {
        var go = Instantiate(prefab, at, Quaternion.identity);
        go.name = prefab.name;
        go.SetActive(true);
        LevelGenerator.View(go, 0);
        return go.GetComponent<ValuableObject>();
    }
}

public class SpawnPoint : MonoBehaviour { public bool debug; }

public class Module : MonoBehaviour
{
    public bool SetupDone, ConnectingTop, ConnectingBottom, ConnectingRight, ConnectingLeft, First;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModuleConnectionSetRPC(bool top, bool bottom, bool right, bool left, bool first) { ConnectingTop = top; ConnectingBottom = bottom; ConnectingRight = right; ConnectingLeft = left; First = first; SetupDone = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModuleConnectionSetMegaRPC(bool top, bool bottom, bool right, bool left, bool first) => ModuleConnectionSetRPC(top, bottom, right, left, first);
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public Level Level;
    public bool Generated;
    public GameObject PlayerDeathHeadPrefab;

    void Awake() => Instance = this;
    void Start() => StartCoroutine(Generate());

    /// <summary>The objects of a level just loaded: the generator, the UI's EventSystem and spawn points; in run levels the directors, an extraction point,
    /// a cart and (host) the team's purchased items (the valuables come at generation); a shop gets one of each item and its extraction point.</summary>
    public static void Build(Level level)
    {
        var lg = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        lg.Level = level;
        lg.PlayerDeathHeadPrefab = HeadPrefab;
        new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>(); // the scene's UI input: the menus take clicks through it
        for (int i = 0; i < 6; i++) new GameObject("Spawn Point " + i).AddComponent<SpawnPoint>().transform.position = new Vector3(i * 1.5f, 0f, 0f);
        var floor = new GameObject("Floor"); // the ground everything stands on: its top at y = 0
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        if (SemiFunc.RunIsLevel())
        {
            new GameObject("Round Director").AddComponent<RoundDirector>();
            var vd = new GameObject("Valuable Director").AddComponent<ValuableDirector>();
            foreach (var set in level.ValuablePresets)
            {
                vd.tinyValuables.AddRange(set.tiny); vd.smallValuables.AddRange(set.small); vd.mediumValuables.AddRange(set.medium);
                vd.bigValuables.AddRange(set.big); vd.wideValuables.AddRange(set.wide); vd.tallValuables.AddRange(set.tall); vd.veryTallValuables.AddRange(set.veryTall);
            }
            new GameObject("Enemy Director").AddComponent<EnemyDirector>();
            ExtractionPointAt(new Vector3(0f, 0f, -10f), false);
            var cart = new GameObject("Cart");
            cart.transform.position = new Vector3(-3f, 0.5f, 0f);
            View(cart, 0);
            cart.AddComponent<PhysGrabCart>();
            float x = 0f; // the team's purchases for the run, by the truck (host)
            if (SemiFunc.IsMasterClientOrSingleplayer())
                foreach (var kv in StatsManager.instance.itemsPurchased)
                    for (int i = 0; i < kv.Value; i++) SpawnItem(StatsManager.instance.itemDictionary[kv.Key], new Vector3(x += 1.5f, 0.5f, -2f));
        }
        if (SemiFunc.RunIsShop())
        {
            float x = 0f;
            foreach (var it in StatsManager.instance.itemDictionary.Values) SpawnItem(it, new Vector3(x += 2f, 0.5f, 3f));
            ExtractionPointAt(new Vector3(0f, 0f, -10f), true);
        }
    }

    static void ExtractionPointAt(Vector3 at, bool shop)
    {
        var ep = new GameObject("Extraction Point");
        ep.transform.position = at;
        ep.AddComponent<ExtractionPoint>().isShop = shop;
    }

    /// <summary>An item from its template, owned by the room.</summary>
    static void SpawnItem(Item it, Vector3 at)
    {
        var go = Instantiate(it.prefab.Prefab, at, Quaternion.identity);
        go.name = it.name;
        go.SetActive(true);
        View(go, 0);
    }

    IEnumerator Generate()
    {
        yield return null;
        if (ValuableDirector.instance != null && SemiFunc.IsMasterClientOrSingleplayer()) yield return StartCoroutine(ValuableDirector.instance.SetupHost());
        if (EnemyDirector.instance != null) EnemyDirector.instance.AmountSetup();
        PlayerSpawn();
        GenerateDone();
    }

    /// <summary>One avatar for each player in the room, at the spawn points.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSpawn()
    {
        var points = FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
        int i = 0;
        foreach (var p in PhotonNetwork.PlayerList)
            SpawnAvatar(p, points.Length > 0 ? points[i++ % points.Length].transform.position : Vector3.zero);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDone()
    {
        Generated = true;
        if (GameDirector.instance != null) GameDirector.instance.currentState = GameDirector.gameState.Main;
    }

    static GameObject _headPrefab;

    /// <summary>The death head's template (inactive, also in Photon's prefab pool).</summary>
    static GameObject HeadPrefab
    {
        get
        {
            if (_headPrefab != null) return _headPrefab;
            _headPrefab = new GameObject("PlayerDeathHead");
            _headPrefab.SetActive(false);
            DontDestroyOnLoad(_headPrefab);
            _headPrefab.AddComponent<PlayerDeathHead>();
            PhotonNetwork.PrefabPool.ResourceCache[_headPrefab.name] = _headPrefab;
            return _headPrefab;
        }
    }

    /// <summary>A player's avatar with its health, grabber and (for the local player) controller.</summary>
    public static PlayerAvatar SpawnAvatar(Player owner, Vector3 at)
    {
        var go = new GameObject("Player " + owner.NickName);
        go.transform.position = at;
        View(go, owner.ActorNumber);
        bool local = owner.IsLocal;
        var a = go.AddComponent<PlayerAvatar>();
        a.playerName = owner.NickName;
        a.steamID = string.IsNullOrEmpty(owner.UserId) ? "7656119800000000" + owner.ActorNumber : owner.UserId;
        a.isLocal = local;
        a.spawned = true;
        if (local) { PlayerAvatar.instance = a; go.AddComponent<PlayerController>(); }
        if (local) // the local player's view: the main camera at eye height
        {
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.transform.SetParent(go.transform, false);
            cam.transform.localPosition = Vector3.up * 1.6f;
            cam.AddComponent<Camera>();
        }
        var park = AssetManager.instance != null ? AssetManager.instance.physDisabledPosition : Vector3.down * 500f;
        a.playerDeathHead = Instantiate(HeadPrefab, park, Quaternion.identity).GetComponent<PlayerDeathHead>();
        a.playerDeathHead.name = "PlayerDeathHead " + owner.NickName;
        a.playerDeathHead.playerAvatar = a;
        return a;
    }

    /// <summary>A PhotonView on the object, owned by the actor (0: the room).</summary>
    public static PhotonView View(GameObject go, int actor)
    {
        var pv = go.GetComponent<PhotonView>() ?? go.AddComponent<PhotonView>();
        pv.TransferOwnership(actor);
        return pv;
    }
}
