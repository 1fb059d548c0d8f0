// Stand-in for the game's PlayerAvatar, PlayerHealth, PlayerController, PlayerDeathHead and the player's parts (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Avatars add any missing parts in Awake, link the grabber back to themselves and join
/// GameDirector's player list, leaving it when destroyed. deadSet guards death and revival, so a
/// repeated call does nothing, and revival gives full health by truck and 1 otherwise. Health
/// starts from a positive value kept in StatsManager if there is one, capped at maxHealth, and
/// every hurt or heal stores it back. Saving grace leaves 1 only above 5 health: 20 health taking
/// 50 ends at 1, while 4 health ends at 0 and dies. Each fixed step the controller moves by input
/// at SprintSpeed, or at half speed without sprinting, drains energy while sprinting and refills it
/// at 1 per second once the recharge delay has passed. Room checks flag being within 3 units of any
/// extraction point.
/// </summary>
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerDeathHead playerDeathHead;
    public PlayerVoiceChat voiceChat;
    public RoomVolumeCheck RoomVolumeCheck;
    public string playerName = "Player";
    public string steamID = "";
    public bool isLocal, spawned, deadSet, isDisabled, isSprinting, isCrouching, isTumbling;

    void Awake()
    {
        photonView = GetComponent<PhotonView>() ?? gameObject.AddComponent<PhotonView>();
        playerHealth = GetComponent<PlayerHealth>() ?? gameObject.AddComponent<PlayerHealth>();
        physGrabber = GetComponent<PhysGrabber>() ?? gameObject.AddComponent<PhysGrabber>();
        voiceChat = GetComponent<PlayerVoiceChat>() ?? gameObject.AddComponent<PlayerVoiceChat>();
        RoomVolumeCheck = GetComponent<RoomVolumeCheck>() ?? gameObject.AddComponent<RoomVolumeCheck>();
        physGrabber.playerAvatar = this;
        if (GameDirector.instance != null && !GameDirector.instance.PlayerList.Contains(this)) GameDirector.instance.PlayerList.Add(this);
    }

    void OnDestroy() { GameDirector.instance?.PlayerList.Remove(this); }

    /// <summary>The player dies: disabled, its death head left where it fell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        if (playerDeathHead != null) { playerDeathHead.transform.position = transform.position; playerDeathHead.gameObject.SetActive(true); }
        Debug.Log(playerName + " died");
    }

    public void Revive(bool _revivedByTruck) => ReviveRPC(_revivedByTruck);

    /// <summary>Back to life with a little health, at the death head's place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveRPC(bool _revivedByTruck)
    {
        if (!deadSet) return;
        deadSet = false;
        isDisabled = false;
        if (playerDeathHead != null) { transform.position = playerDeathHead.transform.position; playerDeathHead.gameObject.SetActive(false); }
        playerHealth.health = _revivedByTruck ? playerHealth.maxHealth : 1;
        Debug.Log(playerName + " revived");
    }
}

public class PlayerHealth : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public int health = 100, maxHealth = 100;
    public bool healthSet = true, godMode;
    public float invincibleTimer;

    void Awake() { photonView = GetComponent<PhotonView>(); playerAvatar = GetComponent<PlayerAvatar>(); }

    /// <summary>The health kept from the last level, if any.</summary>
    void Start()
    {
        var kept = StatsManager.instance != null ? StatsManager.instance.dictionaryOfDictionaries["playerHealth"] : null;
        if (kept != null && kept.TryGetValue(playerAvatar.steamID, out int h) && h > 0) health = Mathf.Min(h, maxHealth);
    }

    void Update() { if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime; }
    void Keep() => StatsManager.instance?.SetPlayerHealth(playerAvatar.steamID, health, false);

    /// <summary>Takes damage; at zero the player dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByPlayer = false)
    {
        if (damage <= 0 || godMode || invincibleTimer > 0f || playerAvatar == null || playerAvatar.deadSet) return;
        health = Mathf.Max(savingGrace && health > 5 ? 1 : 0, health - damage);
        Keep();
        if (health <= 0) playerAvatar.PlayerDeathRPC(enemyIndex);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || playerAvatar == null || playerAvatar.deadSet) return;
        health = Mathf.Min(maxHealth, health + healAmount);
        Keep();
    }

    public void HealOther(int healAmount, bool effect) => Heal(healAmount, effect);
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public PlayerCollisionController CollisionController;
    public Rigidbody rb;
    public float EnergyStart = 40f, EnergyCurrent = 40f, EnergySprintDrain = 1f;
    public float sprintRechargeTime = 1f, sprintRechargeTimer, SprintSpeedUpgrades;
    public float MoveSpeed = 0.5f, playerOriginalSprintSpeed = 5f, overrideSpeedTimer, overrideTimeScaleTimer;
    public float SprintSpeed = 5f, CrouchSpeed = 1f, JumpForce = 17f;
    public int ExtraJumps;
    public float InputDisableTimer, kinematicTimer, antiGravityTimer, MoveForceTimer;
    public bool sprinting;
    Vector3 _force;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        playerAvatarScript = GetComponent<PlayerAvatar>();
        CollisionController = GetComponent<PlayerCollisionController>() ?? gameObject.AddComponent<PlayerCollisionController>();
        rb = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        EnergyCurrent = EnergyStart;
    }

    /// <summary>Moves with the movement input; sprinting (Shift held) is faster and drains energy, which recharges after a pause.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (InputDisableTimer > 0f) InputDisableTimer -= Time.fixedDeltaTime;
        if (antiGravityTimer > 0f) antiGravityTimer -= Time.fixedDeltaTime;
        var move = InputDisableTimer > 0f ? Vector2.zero : SemiFunc.InputMovement();
        sprinting = Input.GetKey(KeyCode.LeftShift) && EnergyCurrent > 0f;
        transform.position += new Vector3(move.x, 0f, move.y) * ((sprinting ? SprintSpeed : SprintSpeed / 2f) * Time.fixedDeltaTime);
        if (playerAvatarScript != null) playerAvatarScript.isSprinting = sprinting;
        if (sprinting) { EnergyCurrent = Mathf.Max(0f, EnergyCurrent - EnergySprintDrain * Time.fixedDeltaTime); sprintRechargeTimer = sprintRechargeTime; }
        else if (sprintRechargeTimer > 0f) sprintRechargeTimer -= Time.fixedDeltaTime;
        else EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + Time.fixedDeltaTime);
        if (MoveForceTimer > 0f) { MoveForceTimer -= Time.fixedDeltaTime; transform.position += _force * Time.fixedDeltaTime; }
    }

    public void AntiGravity(float _timer) => antiGravityTimer = _timer;
    public void MoveForce(Vector3 direction, float amount, float time) { _force = direction.normalized * amount; MoveForceTimer = time; }
}

public class PlayerCollisionController : MonoBehaviour { public bool Grounded = true; }

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    void Awake() { physGrabObject = GetComponent<PhysGrabObject>() ?? gameObject.AddComponent<PhysGrabObject>(); }
}

public class PlayerVoiceChat : MonoBehaviour { public bool isTalking; public float clipLoudness; }

public class SpectateCamera : MonoBehaviour { public static SpectateCamera instance; public PlayerAvatar player; void Awake() => instance = this; }

public class CameraAim : MonoBehaviour { public static CameraAim Instance; void Awake() => Instance = this; [MethodImpl(MethodImplOptions.NoInlining)] void Update() { } }

public class MapToolController : MonoBehaviour { public static MapToolController instance; public bool mapToggled; void Awake() => instance = this; }

public class RoomVolume : MonoBehaviour { public bool Truck, Extraction; }

public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
    public bool inTruck, inExtractionPoint;

    /// <summary>In an extraction point when within its area (3 m).</summary>
    void Update()
    {
        inExtractionPoint = false;
        foreach (var ep in FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            if (Vector3.Distance(ep.transform.position, transform.position) <= 3f) inExtractionPoint = true;
    }
}
