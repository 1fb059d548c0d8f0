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
        PhotonNetwork.CurrentRoom.MaxPlayers = GameManager.instance.maxPlayers; // the room holds the game's own player limit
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
            case "enemy": { var e = SpawnEnemy(args.Length > 0 ? Arg(args, 0) : 8); Say($"enemy {e.photonView.ViewID}: {e.enemy.EnemyParent.enemyName}, health {e.healthCurrent}"); return true; }
            case "hurt":
            {
                var e = Find<EnemyHealth>(Arg(args, 0));
                if (e == null) { Say("no enemy " + Arg(args, 0)); return true; }
                e.Hurt(Arg(args, 1), Vector3.forward);
                Say(Status(e));
                return true;
            }
            case "hit": // hit N D: the local player's weapon (a hurt collider on what it holds, if anything) strikes enemy N for D
            {
                var e = Find<EnemyHealth>(Arg(args, 0));
                if (e == null || me == null) { Say("no enemy " + Arg(args, 0)); return true; }
                var weapon = new GameObject("Weapon Hurt Collider").AddComponent<HurtCollider>();
                if (me.physGrabber.grabbed && me.physGrabber.grabbedPhysGrabObject != null) weapon.transform.SetParent(me.physGrabber.grabbedPhysGrabObject.transform, false);
                weapon.transform.position = me.transform.position;
                weapon.playerCausingHurt = me;
                weapon.enemyDamage = Arg(args, 1);
                weapon.EnemyHurt(e.enemy);
                UnityEngine.Object.Destroy(weapon.gameObject);
                Say(Status(e));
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
                        all.Add(g.photonView.ViewID + " " + g.name + (g.GetComponent<ValuableObject>() is ValuableObject v ? $" (${v.dollarValueCurrent:0})" : "") + " at " + g.transform.position);
                    Say("objects: " + (all.Count > 0 ? string.Join(", ", all) : "none"));
                    return true;
                }
                me.physGrabber.GrabStart(o);
                Say($"{me.playerName} grabs {o.name}");
                return true;
            }
            case "extract": // extract [N ...]: objects N (else every valuable) are hauled into the extraction point, and its button pressed
            {
                var ep = UnityEngine.Object.FindFirstObjectByType<ExtractionPoint>();
                if (ep == null) { Say("no extraction point here"); return true; }
                if (args.Length == 0) foreach (var v in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)) v.physGrabObject.Teleport(ep.transform.position, Quaternion.identity);
                for (int i = 0; i < args.Length; i++) Find<PhysGrabObject>(Arg(args, i))?.Teleport(ep.transform.position, Quaternion.identity);
                ep.OnClick();
                Say($"extraction point {ep.currentState}: " + (ep.isShop ? "buys the items in it" : $"haul goal ${ep.haulGoal}"));
                return true;
            }
            case "impact": // impact N [FORCE]: object N hits something with FORCE (300, a heavy break, if not given)
            {
                var o = Find<PhysGrabObject>(Arg(args, 0));
                if (o == null) { Say("no object " + Arg(args, 0)); return true; }
                o.impactDetector.Impact(args.Length > 1 ? Arg(args, 1) : 300, o.transform.position);
                Say($"{o.name} {Arg(args, 0)}: " + (o.dead ? "destroyed" : o.GetComponent<ValuableObject>() is ValuableObject v ? $"worth ${v.dollarValueCurrent:0}" : "no value to lose"));
                return true;
            }
            case "face": // face NAME: the local player turns toward the player NAME
            {
                if (me == null || args.Length == 0 || !(Named(args, me) is PlayerAvatar to)) { Say("no such player"); return true; }
                var look = to.transform.position - me.transform.position;
                me.transform.rotation = Quaternion.LookRotation(new Vector3(look.x, 0f, look.z));
                Say($"{me.playerName} faces {to.playerName}");
                return true;
            }
            case "die": // die [NAME]: the local player, or the joined player NAME, takes a hit of all their health
                if (!(Named(args, me) is PlayerAvatar who)) { Say("no such player"); return true; }
                who.playerHealth.Hurt(who.playerHealth.health, false);
                Say(who.playerName + (who.deadSet ? " is dead" : $" has {who.playerHealth.health} health"));
                return true;
            case "fall": // fall M: the local player drops M metres (off the level if M is large)
                if (me == null) { Say("no local player"); return true; }
                me.transform.position += Vector3.down * Arg(args, 0);
                Say($"{me.playerName} falls to {me.transform.position}");
                return true;
            case "me": // me [NAME]: the local player, or the joined player NAME (whose controller is on their machine)
            {
                if (!(Named(args, me) is PlayerAvatar them)) { Say("no such player"); return true; }
                var pc = them.GetComponent<PlayerController>(); var g = them.physGrabber;
                Say($"{them.playerName} at {them.transform.position}: health {them.playerHealth.health}/{them.playerHealth.maxHealth}"
                    + (pc == null ? "" : $", move {pc.MoveSpeed:0.##}, sprint {pc.SprintSpeed:0.##}, crouch {pc.CrouchSpeed:0.##}, jump {pc.JumpForce:0.##}+{pc.ExtraJumps}, stamina {pc.EnergyStart:0.#}")
                    + $", grab {g.grabStrength:0.##} range {g.grabRange:0.##} throw {g.throwStrength:0.##}");
                return true;
            }
            case "send":
            {
                // send ACTOR CODE ITEMS: player ACTOR's machine raises event CODE for this one. ITEMS: 5 (int), 5b (byte),
                // 1.5f (float), true/false, [ ... ] (an object[]), s[ ... ] (a string[]), '' (empty text), anything else text.
                int at = 2;
                var items = Items(args, ref at);
                bool ok = PhotonNetwork.ReceiveFrom(Arg(args, 0), (byte)Arg(args, 1), items.Count == 1 ? items[0] : items.ToArray());
                Say(ok ? $"actor {Arg(args, 0)} sent event {Arg(args, 1)}" : "no other player " + Arg(args, 0));
                return true;
            }
            case "load": StatsManager.instance.LoadGame(Arg0(args)); Say($"loaded save '{Arg0(args)}' at level {run.levelsCompleted}"); return true;
            case "delete": StatsManager.instance.SaveFileDelete(Arg0(args)); Say($"deleted save '{Arg0(args)}'"); return true;
            case "revive": // revive [NAME]
                if (!(Named(args, me) is PlayerAvatar back)) { Say("no such player"); return true; }
                back.Revive(false);
                Say(back.playerName + (back.deadSet ? " is still dead" : $" is alive with {back.playerHealth.health} health"));
                return true;
            case "master": // master N: actor N becomes the room's host (this machine turns client, or host again with 1)
                if (PhotonNetwork.CurrentRoom.GetPlayer(Arg(args, 0)) == null) { Say("no player " + Arg(args, 0)); return true; }
                PhotonNetwork.CurrentRoom.MasterClientId = Arg(args, 0);
                Say($"actor {Arg(args, 0)} is the host");
                return true;
            case "input": // press the key the game reads for an InputKey and print what the game's input gives
            {
                if (!Enum.TryParse<InputKey>(args.Length > 0 ? args[0] : "", true, out var k)) { Say("input KEY: an InputKey (Crouch, Interact, Jump ...)"); return true; }
                UnityEngine.StandIn.Engine.PressKey(InputManager.Code(k));
                UnityEngine.StandIn.Engine.Frame();
                Say($"game input {k}: " + (SemiFunc.InputDown(k) ? "down" : "blocked"));
                UnityEngine.StandIn.Engine.Frame();
                return true;
            }
            case "join":
            {
                var p = PhotonNetwork.AddPlayer(args.Length > 0 ? string.Join(" ", args) : "Guest", "7656119800000000" + (PhotonNetwork.PlayerList.Length + 1));
                Say(p == null ? "the room is full" : $"{p.NickName} joined as actor {p.ActorNumber}");
                return true;
            }
        }
        return false;
    }

    /// <summary>An enemy in the world, distance m down the level from the start: its parent and the enemy with health, vision, navigation and states.</summary>
    static EnemyHealth SpawnEnemy(float distance)
    {
        int n = UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None).Length + 1;
        var parent = new GameObject("Enemy Parent " + n).AddComponent<EnemyParent>();
        parent.enemyName = "Enemy " + n;
        var go = new GameObject("Enemy");
        go.transform.SetParent(parent.transform, false);
        go.transform.position = new Vector3(0f, 0f, distance);
        LevelGenerator.View(go, 0);
        go.AddComponent<EnemyRigidbody>(); go.AddComponent<EnemyNavMeshAgent>(); go.AddComponent<EnemyVision>();
        go.AddComponent<EnemyStateInvestigate>(); go.AddComponent<EnemyStateStunned>(); go.AddComponent<Enemy>();
        var eh = go.AddComponent<EnemyHealth>();
        parent.Spawn();
        if (EnemyDirector.instance != null) EnemyDirector.instance.enemiesSpawned.Add(parent);
        return eh;
    }

    /// <summary>A monster's health, and where it went to look after a noise.</summary>
    static string Status(EnemyHealth e) => $"enemy {e.photonView.ViewID}: " + (e.dead ? "dead" : $"health {e.healthCurrent}/{e.health}")
        + (e.enemy.StateInvestigate is EnemyStateInvestigate s && s.onInvestigateTriggered ? $", investigating {s.onInvestigateTriggeredPosition}" : "");
    static PlayerAvatar Named(string[] args, PlayerAvatar me) => args.Length == 0 ? me : GameDirector.instance?.PlayerList.Find(p => p != null && p.playerName == string.Join(" ", args));
    static T Find<T>(int viewId) where T : Component { var pv = PhotonView.Find(viewId); return pv != null ? pv.GetComponent<T>() : null; }
    static int Arg(string[] args, int i) => args.Length > i && int.TryParse(args[i], out int v) ? v : 0;
    static System.Collections.Generic.List<object> Items(string[] a, ref int i)
    {
        var list = new System.Collections.Generic.List<object>();
        for (; i < a.Length && a[i] != "]"; i++)
        {
            string t = a[i];
            if (t == "[") { i++; list.Add(Items(a, ref i).ToArray()); }
            else if (t == "s[") { int from = ++i; while (i < a.Length && a[i] != "]") i++; list.Add(a[from..i]); }
            else if (int.TryParse(t, out int n)) list.Add(n);
            else if (t.EndsWith("b") && byte.TryParse(t[..^1], out byte b)) list.Add(b);
            else if (t.EndsWith("f") && float.TryParse(t[..^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f)) list.Add(f);
            else if (bool.TryParse(t, out bool o)) list.Add(o);
            else list.Add(t == "''" ? "" : t);
        }
        return list;
    }
    static string Arg0(string[] args) => args.Length > 0 ? args[0] : "";
    static void Say(string line) => Console.WriteLine(line);
}
