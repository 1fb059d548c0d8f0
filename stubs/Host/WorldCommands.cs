// Stand-in for the game world at the Host: the game's start (singletons, menu scene, Photon room) and the world commands of design.md.
using System;
using Photon.Pun;
using UnityEngine;

public static class WorldCommands
{
    /// <summary>What the game does at start: its managers on DontDestroyOnLoad objects, then the main menu with the local player in the room.</summary>
    public static void Setup()
    {
        PhotonNetwork.LocalPlayer.UserId = "76561198000000001";
        var go = new GameObject("Game Managers");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<GameManager>(); go.AddComponent<StatsManager>(); go.AddComponent<GameDirector>(); go.AddComponent<RunManager>();
        go.AddComponent<InputManager>(); go.AddComponent<MenuManager>(); go.AddComponent<MenuCursor>(); go.AddComponent<ChatManager>();
        go.AddComponent<AssetManager>(); go.AddComponent<AudioManager>(); go.AddComponent<PunManager>(); go.AddComponent<NetworkManager>();
        go.AddComponent<NetworkConnect>(); go.AddComponent<LoadingUI>(); go.AddComponent<HealthUI>(); go.AddComponent<ParticleScriptExplosion>();
        UnityEngine.SceneManagement.SceneManager.LoadScene(RunManager.instance.levelCurrent.name);
    }

    /// <summary>One world command; false when the command is not a world command.</summary>
    public static bool Run(string cmd, string[] args)
    {
        var run = RunManager.instance;
        var me = SemiFunc.PlayerAvatarLocal();
        switch (cmd)
        {
            case "level": run.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel); Say("level: " + run.levelCurrent.name); return true;
            case "shop": run.ChangeLevel(SemiFunc.RunIsLevel(), false, RunManager.ChangeLevelType.Shop); Say("level: " + run.levelCurrent.name); return true;
            case "lobby":
                if (!SemiFunc.RunIsLobby()) run.ChangeLevel(false, false);
                Say("level: " + run.levelCurrent.name);
                return true;
            case "enemy": { var e = SpawnEnemy(); Say($"enemy {e.photonView.ViewID}: {e.enemy.EnemyParent.enemyName}, health {e.healthCurrent}"); return true; }
            case "hurt":
            {
                var e = Find<EnemyHealth>(Arg(args, 0));
                if (e == null) { Say("no enemy " + Arg(args, 0)); return true; }
                e.Hurt(Arg(args, 1), Vector3.forward);
                Say($"enemy {e.photonView.ViewID}: " + (e.dead ? "dead" : $"health {e.healthCurrent}/{e.health}"));
                return true;
            }
            case "valuable":
            {
                var prefab = LevelValuables.Generic.small[0].Prefab;
                var pos = me != null ? me.transform.position + Vector3.forward : Vector3.zero;
                var v = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity).GetComponent<ValuableObject>();
                v.gameObject.SetActive(true);
                v.dollarValueOverride = Arg(args, 0);
                v.DollarValueSetLogic();
                Say($"valuable {v.physGrabObject.photonView.ViewID}: worth ${v.dollarValueCurrent:0}");
                return true;
            }
            case "grab":
            {
                var o = Find<PhysGrabObject>(Arg(args, 0));
                if (o == null || me == null)
                {
                    var all = new System.Collections.Generic.List<string>();
                    foreach (var g in System.Linq.Enumerable.OrderBy(UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None), g => g.photonView.ViewID))
                        all.Add(g.photonView.ViewID + " " + g.name + (g.GetComponent<ValuableObject>() is ValuableObject v ? $" (${v.dollarValueCurrent:0})" : ""));
                    Say("objects: " + (all.Count > 0 ? string.Join(", ", all) : "none"));
                    return true;
                }
                me.physGrabber.GrabStart(o);
                Say($"{me.playerName} grabs {o.name}");
                return true;
            }
            case "extract":
            {
                var ep = UnityEngine.Object.FindFirstObjectByType<ExtractionPoint>();
                if (ep == null) { Say("no extraction point here"); return true; }
                foreach (var v in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)) v.physGrabObject.Teleport(ep.transform.position, Quaternion.identity);
                ep.OnClick();
                Say($"extraction point {ep.currentState}: haul goal ${ep.haulGoal}");
                return true;
            }
            case "die":
                if (me == null) { Say("no local player"); return true; }
                me.playerHealth.Hurt(me.playerHealth.health, false);
                Say(me.playerName + (me.deadSet ? " is dead" : $" has {me.playerHealth.health} health"));
                return true;
            case "me":
            {
                if (me == null) { Say("no local player"); return true; }
                var pc = PlayerController.instance; var g = me.physGrabber;
                Say($"{me.playerName}: health {me.playerHealth.health}/{me.playerHealth.maxHealth}, move {pc.MoveSpeed:0.##}, sprint {pc.SprintSpeed:0.##}, crouch {pc.CrouchSpeed:0.##}, jump {pc.JumpForce:0.##}+{pc.ExtraJumps}, stamina {pc.EnergyStart:0.#}, grab {g.grabStrength:0.##} range {g.grabRange:0.##} throw {g.throwStrength:0.##}");
                return true;
            }
            case "load": StatsManager.instance.LoadGame(Arg0(args)); Say($"loaded save '{Arg0(args)}' at level {run.levelsCompleted}"); return true;
            case "delete": StatsManager.instance.SaveFileDelete(Arg0(args)); Say($"deleted save '{Arg0(args)}'"); return true;
            case "revive":
                if (me == null) { Say("no local player"); return true; }
                me.Revive(false);
                Say(me.playerName + (me.deadSet ? " is still dead" : $" is alive with {me.playerHealth.health} health"));
                return true;
            case "join":
            {
                var p = PhotonNetwork.AddPlayer(args.Length > 0 ? string.Join(" ", args) : "Guest", "7656119800000000" + (PhotonNetwork.PlayerList.Length + 1));
                Say(p == null ? "the room is full" : $"{p.NickName} joined as actor {p.ActorNumber}");
                return true;
            }
        }
        return false;
    }

    /// <summary>An enemy in the world: its parent and the enemy with health, vision, navigation and states.</summary>
    static EnemyHealth SpawnEnemy()
    {
        int n = UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None).Length + 1;
        var parent = new GameObject("Enemy Parent " + n).AddComponent<EnemyParent>();
        parent.enemyName = "Enemy " + n;
        var go = new GameObject("Enemy");
        go.transform.SetParent(parent.transform, false);
        go.transform.position = new Vector3(0f, 0f, 8f);
        LevelGenerator.View(go, 0);
        go.AddComponent<EnemyRigidbody>(); go.AddComponent<EnemyNavMeshAgent>(); go.AddComponent<EnemyVision>();
        go.AddComponent<EnemyStateInvestigate>(); go.AddComponent<EnemyStateStunned>(); go.AddComponent<Enemy>();
        var eh = go.AddComponent<EnemyHealth>();
        parent.Spawn();
        if (EnemyDirector.instance != null) EnemyDirector.instance.enemiesSpawned.Add(parent);
        return eh;
    }

    static T Find<T>(int viewId) where T : Component { var pv = PhotonView.Find(viewId); return pv != null ? pv.GetComponent<T>() : null; }
    static int Arg(string[] args, int i) => args.Length > i && int.TryParse(args[i], out int v) ? v : 0;
    static string Arg0(string[] args) => args.Length > 0 ? args[0] : "";
    static void Say(string line) => Console.WriteLine(line);
}
