// Stand-in for the game's RunManager, GameDirector, RoundDirector, ExtractionPoint and StatsManager (Assembly-CSharp).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, Tutorial, LobbyMenu, MainMenu, Shop, Recording }
    public static RunManager instance;
    public Level levelCurrent, levelPrevious, levelMainMenu, levelLobbyMenu, levelLobby, levelShop;
    public List<Level> levels = new List<Level>();
    public int levelsCompleted;

    void Awake()
    {
        instance = this;
        levelMainMenu = Level.Make("Level - Main Menu");
        levelLobbyMenu = Level.Make("Level - Lobby Menu");
        levelLobby = Level.Make("Level - Lobby");
        levelShop = Level.Make("Level - Shop");
        foreach (var n in new[] { "Level - Manor", "Level - Arctic", "Level - Wizard" }) levels.Add(Level.Make(n));
        levelCurrent = levelMainMenu;
        SceneManager.sceneLoaded += (s, m) => LevelGenerator.Build(levelCurrent);
    }

    /// <summary>Leaves this level for the next (saving the run unless it goes to a menu): a level once completed goes to the shop, the shop and menus to the lobby, the lobby to a run level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        bool inLevel = SemiFunc.RunIsLevel();
        if (_completedLevel && inLevel) levelsCompleted++;
        if (_levelFailed) { levelsCompleted = 0; StatsManager.instance?.ResetAllStats(); }
        Level next = _changeLevelType switch
        {
            ChangeLevelType.MainMenu => levelMainMenu,
            ChangeLevelType.LobbyMenu => levelLobbyMenu,
            ChangeLevelType.Shop => levelShop,
            ChangeLevelType.RunLevel => levels[levelsCompleted % levels.Count],
            _ => levelCurrent == levelLobby ? levels[levelsCompleted % levels.Count] : inLevel && _completedLevel ? levelShop : levelLobby,
        };
        if (StatsManager.instance != null) StatsManager.instance.runStats["level"] = levelsCompleted;
        levelPrevious = levelCurrent;
        levelCurrent = next;
        if (GameDirector.instance != null) GameDirector.instance.currentState = GameDirector.gameState.Load;
        StartCoroutine(LoadLevel(next.name, next != levelMainMenu && next != levelLobbyMenu));
    }

    /// <summary>The game saves and loads the next level after its transition, not inside ChangeLevel: here, at the next
    /// frame (a run in play is saved at each level change).</summary>
    IEnumerator LoadLevel(string scene, bool save)
    {
        yield return null;
        if (save) StatsManager.instance?.SaveFileSave();
        SceneManager.LoadScene(scene);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void RestartScene() => SceneManager.LoadScene(levelCurrent.name);
    /// <summary>Back to the main menu once the current frame is done.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator LeaveToMainMenu()
    {
        yield return null;
        ChangeLevel(false, false, ChangeLevelType.MainMenu);
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End, EndWait }
    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public bool DisableInput;
    public float DisableInputTimer;

    void Awake() => instance = this;
    void Update() { if (DisableInputTimer > 0f && (DisableInputTimer -= Time.deltaTime) <= 0f) DisableInput = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OutroStart() => currentState = gameState.Outro;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int currentHaul, totalHaul, haulGoal, haulGoalMax, extractionHaulGoal, extractionPoints, extractionPointsCompleted;
    public bool extractionPointActive, allExtractionPointsCompleted;
    public ExtractionPoint extractionPointCurrent;
    public List<GameObject> dollarHaulList = new List<GameObject>();

    void Awake() => instance = this;
    void Start() => StartCoroutine(StartRound());

    /// <summary>Once the level is generated, the haul goal is set from the level's value and shared among the extraction points.</summary>
    IEnumerator StartRound()
    {
        while (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) yield return new WaitForSeconds(0.1f);
        yield return null;
        haulGoal = Mathf.RoundToInt(haulGoalMax * 0.7f);
        extractionPoints = FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).Length;
        extractionHaulGoal = extractionPoints > 0 ? Mathf.CeilToInt((float)haulGoal / extractionPoints) : haulGoal;
        foreach (var ep in FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)) ep.haulGoal = extractionHaulGoal;
    }

    /// <summary>The valuables standing in the active extraction point make the current haul.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HaulCheck()
    {
        dollarHaulList.Clear();
        currentHaul = 0;
        foreach (var v in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            var check = v.GetComponent<RoomVolumeCheck>();
            if (check == null || !check.inExtractionPoint) continue;
            dollarHaulList.Add(v.gameObject);
            currentHaul += Mathf.RoundToInt(v.dollarValueCurrent);
        }
    }

    /// <summary>An extraction point finished: its haul is counted and the point closes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionCompleted()
    {
        totalHaul += currentHaul;
        var stats = StatsManager.instance.runStats;
        stats["totalHaul"] = (stats.TryGetValue("totalHaul", out int run) ? run : 0) + currentHaul;
        currentHaul = 0;
        extractionPointsCompleted++;
        extractionPointActive = false;
        extractionPointCurrent = null;
        allExtractionPointsCompleted = extractionPointsCompleted >= extractionPoints;
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Warning, Success, Surplus, TaxReturn, Complete }
    public State currentState;
    public GameObject extractionArea;
    public int haulGoal, haulCurrent;
    public bool isLocked, isShop;
    public float stateTimer;

    void Awake() => extractionArea = gameObject;

    /// <summary>The button: an idle point opens when no other point is active. Once the haul in it meets the goal a 3 s count-down (Warning) runs, then the haul is extracted.
    /// The shop's point instead buys, a second later, the items standing in it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClick()
    {
        if (isShop && currentState == State.Idle) { currentState = State.Active; stateTimer = 1f; return; }
        var rd = RoundDirector.instance;
        if (isLocked || currentState != State.Idle || rd == null || rd.extractionPointActive) return;
        currentState = State.Active;
        rd.extractionPointActive = true;
        rd.extractionPointCurrent = this;
    }

    void Update()
    {
        if (isShop) { if (currentState == State.Active && (stateTimer -= Time.deltaTime) <= 0f) ShopBuy(); return; }
        var rd = RoundDirector.instance;
        if (rd == null || currentState == State.Idle || currentState == State.Complete) return;
        if (currentState == State.Active || currentState == State.Warning)
        {
            rd.HaulCheck();
            haulCurrent = rd.currentHaul;
            bool met = haulCurrent >= haulGoal && haulCurrent > 0;
            if (currentState == State.Active && met) { currentState = State.Warning; stateTimer = 3f; }
            else if (currentState == State.Warning && !met) currentState = State.Active;
            else if (currentState == State.Warning && (stateTimer -= Time.deltaTime) <= 0f) currentState = State.Success;
        }
        else if (currentState == State.Success && stateTimer <= 0f)
        {
            rd.ExtractionCompleted();   // the point counts as done, and is paid, before its haul is taken away a moment later
            SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + haulCurrent / 1000); // the haul is paid out once the point has closed
            stateTimer = 0.02f;
        }
        else if (currentState == State.Success && (stateTimer -= Time.deltaTime) <= 0f)
        {
            DestroyTheFirstPhysObjectsInHaulList();
            DestroyAllPhysObjectsInHaulList();
            currentState = State.Complete;
            Debug.Log("Extraction complete: $" + haulCurrent);
        }
    }

    /// <summary>The items in the shop's point are bought for their price when the team's money covers it: paid, recorded as the
    /// team's for the run, and taken away. The point is idle again either way.</summary>
    void ShopBuy()
    {
        currentState = State.Idle;
        var items = new List<ItemAttributes>();
        foreach (var it in FindObjectsByType<ItemAttributes>(FindObjectsSortMode.InstanceID))
            if (it.GetComponent<RoomVolumeCheck>() is RoomVolumeCheck c && c.inExtractionPoint) items.Add(it);
        int cost = 0, money = SemiFunc.StatGetRunCurrency();
        foreach (var it in items) cost += it.value;
        Debug.Log($"Shop: {items.Count} item(s) for ${cost}K, the team has ${money}K" + (items.Count > 0 && cost <= money ? ": bought" : ""));
        if (items.Count == 0 || cost > money) return;
        SemiFunc.StatSetRunCurrency(money - cost);
        foreach (var it in items) { StatsManager.instance.ItemPurchase(it.item.name); it.GetComponent<PhysGrabObject>().DestroyPhysGrabObject(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTheFirstPhysObjectsInHaulList()
    {
        var list = RoundDirector.instance.dollarHaulList;
        if (list.Count == 0) return;
        list[0]?.GetComponent<PhysGrabObject>()?.DestroyPhysGrabObject();
        list.RemoveAt(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList()
    {
        foreach (var go in RoundDirector.instance.dollarHaulList) go?.GetComponent<PhysGrabObject>()?.DestroyPhysGrabObject();
        RoundDirector.instance.dollarHaulList.Clear();
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeHealth, playerUpgradeStamina, playerUpgradeSpeed, playerUpgradeStrength, playerUpgradeRange,
        playerUpgradeExtraJump, playerUpgradeLaunch, playerUpgradeMapPlayerCount;   // the tables in dictionaryOfDictionaries
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> itemsPurchased;   // the team's items for the run: how many of each (a table in dictionaryOfDictionaries)
    public string saveFileCurrent = "";
    static readonly string[] Upgrades = { "Health", "Stamina", "Speed", "Strength", "Range", "ExtraJump", "Launch", "MapPlayerCount" };

    void Awake()
    {
        instance = this;
        foreach (var it in new[] { Item.Make("Item Upgrade Player Health", "Health Upgrade", 1, typeof(ItemUpgrade)), Item.Make("Item Gun Handgun", "Handgun", 2, typeof(ItemBattery), typeof(ItemGun)) })
            itemDictionary[it.name] = it;
        ResetAllStats();
    }

    static string SaveFolder => Path.Combine(Application.persistentDataPath, "saves");

    /// <summary>Back to a fresh run: empty tables and the run's starting stats.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAllStats()
    {
        runStats = new Dictionary<string, int> { { "level", 0 }, { "currency", 0 }, { "lives", 3 }, { "totalHaul", 0 } };
        dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>> { { "runStats", runStats }, { "playerHealth", new Dictionary<string, int>() }, { "itemsPurchased", itemsPurchased = new Dictionary<string, int>() } };
        foreach (var u in Upgrades) GetType().GetField("playerUpgrade" + u).SetValue(this, dictionaryOfDictionaries["playerUpgrade" + u] = new Dictionary<string, int>());
    }

    /// <summary>One more level of an upgrade for a player; the new level.</summary>
    public int UpgradePlayer(string upgrade, string steamID)
    {
        if (!dictionaryOfDictionaries.TryGetValue("playerUpgrade" + upgrade, out var d)) dictionaryOfDictionaries["playerUpgrade" + upgrade] = d = new Dictionary<string, int>();
        d.TryGetValue(steamID, out int n);
        return d[steamID] = n + 1;
    }

    /// <summary>One more of an item bought for the run.</summary>
    public void ItemPurchase(string itemName) => itemsPurchased[itemName] = (itemsPurchased.TryGetValue(itemName, out int n) ? n : 0) + 1;

    /// <summary>A player's health kept between levels.</summary>
    public void SetPlayerHealth(string steamID, int health, bool persistent) => dictionaryOfDictionaries["playerHealth"][steamID] = health;

    /// <summary>Writes every table to the current save file (one "table key value" line each).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileSave()
    {
        if (saveFileCurrent == "") saveFileCurrent = "REPO_SAVE_" + System.DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
        Directory.CreateDirectory(SaveFolder);
        var lines = new List<string>();
        foreach (var t in dictionaryOfDictionaries) foreach (var kv in t.Value) lines.Add(t.Key + "\t" + kv.Key + "\t" + kv.Value);
        File.WriteAllLines(Path.Combine(SaveFolder, saveFileCurrent + ".txt"), lines);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName)
    {
        ResetAllStats();
        saveFileCurrent = fileName;
        string path = Path.Combine(SaveFolder, fileName + ".txt");
        if (!File.Exists(path)) return;
        foreach (var line in File.ReadAllLines(path))
        {
            var p = line.Split('\t');
            if (p.Length != 3 || !int.TryParse(p[2], out int v)) continue;
            if (!dictionaryOfDictionaries.TryGetValue(p[0], out var d)) dictionaryOfDictionaries[p[0]] = d = new Dictionary<string, int>();
            d[p[1]] = v;
        }
        runStats = dictionaryOfDictionaries["runStats"];
        if (RunManager.instance != null) RunManager.instance.levelsCompleted = runStats.TryGetValue("level", out int l) ? l : 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileDelete(string saveFileName)
    {
        string path = Path.Combine(SaveFolder, saveFileName + ".txt");
        if (File.Exists(path)) File.Delete(path);
        if (saveFileCurrent == saveFileName) saveFileCurrent = "";
    }
}
