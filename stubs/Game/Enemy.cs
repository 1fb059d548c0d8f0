// Stand-in for the game's EnemyHealth, Enemy, EnemyParent, enemy states, vision, navigation and EnemyDirector (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public class EnemyHealth : MonoBehaviour
{
    public Enemy enemy;
    public PhotonView photonView;
    public int health = 100, healthCurrent = 100;
    public bool dead;

    void Awake() { enemy = GetComponent<Enemy>(); photonView = GetComponent<PhotonView>(); }

    /// <summary>Takes damage; at zero the enemy dies in its next update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0) return;
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
    }

    void Update() { if (!dead && healthCurrent <= 0) DeathImpulseRPC(); }

    /// <summary>Death: the body stays until the frame's end (the game plays its death first), then the enemy is
    /// gone until its parent spawns it again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeathImpulseRPC() => dead = true;

    void LateUpdate() { if (dead && enemy?.EnemyParent != null && enemy.EnemyParent.Spawned) enemy.EnemyParent.Despawn(); }
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyVision Vision;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyStateInvestigate StateInvestigate;
    public EnemyStateStunned StateStunned;
    public PhotonView photonView;
    public Transform CenterTransform;
    public bool HasStateInvestigate = true;
    public float DisableChaseTimer;

    void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>();
        photonView = GetComponent<PhotonView>();
        Vision = GetComponent<EnemyVision>();
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        Rigidbody = GetComponent<EnemyRigidbody>();
        StateInvestigate = GetComponent<EnemyStateInvestigate>();
        StateStunned = GetComponent<EnemyStateStunned>();
        CenterTransform = transform;
    }

    void Update() { if (DisableChaseTimer > 0f) DisableChaseTimer -= Time.deltaTime; }
    public void DisableChase(float time) => DisableChaseTimer = time;
    public bool IsStunned() => StateStunned != null && StateStunned.stunTimer > 0f;
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName = "Enemy";
    public Difficulty difficulty;
    public Enemy Enemy;
    public bool Spawned;
    public float DespawnedTimer;

    void Update()
    {
        if (Spawned || DespawnedTimer <= 0f) return;
        if ((DespawnedTimer -= Time.deltaTime) <= 0f) Spawn();
    }

    /// <summary>The enemy (re)appears with full health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        Spawned = true;
        Enemy = GetComponentInChildren<Enemy>(true);
        if (Enemy == null) return;
        Enemy.gameObject.SetActive(true);
        var eh = Enemy.GetComponent<EnemyHealth>();
        if (eh != null) { eh.dead = false; eh.healthCurrent = eh.health; }
    }

    public void Despawn()
    {
        Spawned = false;
        DespawnedTimer = 60f * (EnemyDirector.instance != null ? EnemyDirector.instance.despawnedTimeMultiplier : 1f);
        Enemy?.gameObject.SetActive(false);
    }
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    void Update() { if (stunTimer > 0f) stunTimer -= Time.deltaTime; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(float time) => stunTimer = Mathf.Max(stunTimer, time);
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public Vector3 onInvestigateTriggeredPosition;
    public bool onInvestigateTriggered;
    public void Set(Vector3 position, bool pathfindOnly) { onInvestigateTriggered = true; onInvestigateTriggeredPosition = position; GetComponent<EnemyNavMeshAgent>()?.SetDestination(position); }
}

public class EnemyVision : MonoBehaviour
{
    public Enemy Enemy;
    public float DisableTimer;
    void Awake() => Enemy = GetComponent<Enemy>();
    void Update() { if (DisableTimer > 0f) DisableTimer -= Time.deltaTime; }
    public void DisableVision(float time) => DisableTimer = time;

    /// <summary>The enemy has seen a player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
    {
        if (DisableTimer > 0f || player == null) return;
        Enemy?.StateInvestigate?.Set(player.transform.position, false);
    }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float DefaultSpeed = 3f, DefaultAcceleration = 8f, StopTimer;

    void Awake() { Agent = GetComponent<NavMeshAgent>() ?? gameObject.AddComponent<NavMeshAgent>(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetDestination(Vector3 position) { if (StopTimer <= 0f) Agent.SetDestination(position); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ResetPath() => Agent.ResetPath();
    [MethodImpl(MethodImplOptions.NoInlining)] public void Stop(float time) { StopTimer = time; Agent.ResetPath(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OverrideAgent(float speed, float acceleration, float time) => UpdateAgent(speed, acceleration);
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateAgent(float speed, float acceleration) { Agent.speed = speed; Agent.acceleration = acceleration; }
    void Update() { if (StopTimer > 0f) StopTimer -= Time.deltaTime; }
}

public class EnemyRigidbody : MonoBehaviour { public Rigidbody rb; void Awake() => rb = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>(); }

public class EnemySetup : ScriptableObject { public List<GameObject> spawnObjects = new List<GameObject>(); }

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemySetup> enemyList = new List<EnemySetup>(), enemyListCurrent = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public int amountCurve1Value, amountCurve2Value, amountCurve3Value, totalAmount;
    public float despawnedTimeMultiplier = 1f;

    void Awake()
    {
        instance = this;
        var lists = new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 };
        for (int d = 0; d < 3; d++)
            for (int i = 0; i < 2; i++) { var s = ScriptableObject.CreateInstance<EnemySetup>(); s.name = $"Enemy - Difficulty {d + 1} #{i + 1}"; lists[d].Add(s); }
    }

    /// <summary>How many enemies of each difficulty the level gets, from the levels completed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        int done = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        amountCurve1Value = 1 + done / 2;
        amountCurve2Value = done / 3;
        amountCurve3Value = done / 5;
        totalAmount = amountCurve1Value + amountCurve2Value + amountCurve3Value;
        enemyList.Clear();
        enemyListCurrent.Clear();
        for (int i = 0; i < amountCurve3Value; i++) PickEnemies(enemiesDifficulty3);
        for (int i = 0; i < amountCurve2Value; i++) PickEnemies(enemiesDifficulty2);
        for (int i = 0; i < amountCurve1Value; i++) PickEnemies(enemiesDifficulty1);
    }

    /// <summary>One enemy of a difficulty's list joins the level's picks.</summary>
    public void PickEnemies(List<EnemySetup> _enemiesList)
    {
        if (_enemiesList.Count == 0) return;
        var pick = _enemiesList[Random.Range(0, _enemiesList.Count)];
        enemyList.Add(pick);
        enemyListCurrent.Add(pick);
    }

    /// <summary>A noise at a point: every enemy within range goes to look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false)
    {
        foreach (var e in FindObjectsByType<EnemyStateInvestigate>(FindObjectsSortMode.None))
            if (Vector3.Distance(e.transform.position, position) <= radius) e.Set(position, pathfindOnly);
    }
}
