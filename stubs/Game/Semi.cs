// Stand-in for the game's SemiFunc helpers, InputManager and InputKey (Assembly-CSharp).
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum InputKey { Jump, Crouch, Interact, Aim, Grab, Rotate, Sprint, Tumble, Inventory1, Inventory2, Inventory3, Map, Menu, Chat, Back, Confirm, Push, Pull }

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public float disableMovementTimer, disableControlsIncludeTimer, disableControlsExceptTimer;
    void Awake() => instance = this;
    void Update()
    {
        if (disableMovementTimer > 0f) disableMovementTimer -= Time.deltaTime;
        if (disableControlsIncludeTimer > 0f) disableControlsIncludeTimer -= Time.deltaTime;
        if (disableControlsExceptTimer > 0f) disableControlsExceptTimer -= Time.deltaTime;
    }

    /// <summary>
    /// Each key maps to one fixed KeyCode here, so rebinding a control changes nothing in this
    /// stub, whereas the game reads rebindable bindings from its input actions.
    /// </summary>
    public static KeyCode Code(InputKey key) => key switch
    {
        InputKey.Jump => KeyCode.Space, InputKey.Crouch => KeyCode.LeftControl, InputKey.Interact => KeyCode.E, InputKey.Aim => KeyCode.Mouse1,
        InputKey.Grab => KeyCode.Mouse0, InputKey.Rotate => KeyCode.R, InputKey.Sprint => KeyCode.LeftShift, InputKey.Tumble => KeyCode.Q,
        InputKey.Inventory1 => KeyCode.Alpha1, InputKey.Inventory2 => KeyCode.Alpha2, InputKey.Inventory3 => KeyCode.Alpha3, InputKey.Map => KeyCode.Tab,
        InputKey.Menu => KeyCode.Escape, InputKey.Chat => KeyCode.T, InputKey.Back => KeyCode.Escape, InputKey.Confirm => KeyCode.Return,
        InputKey.Push => KeyCode.Mouse3, _ => KeyCode.Mouse4,
    };

    bool Blocked => disableControlsIncludeTimer > 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyDown(InputKey key) => !Blocked && Input.GetKeyDown(Code(key));
    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyUp(InputKey key) => !Blocked && Input.GetKeyUp(Code(key));
    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyHold(InputKey key) => !Blocked && Input.GetKey(Code(key));
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMovementX() => disableMovementTimer > 0f ? 0f : (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMovementY() => disableMovementTimer > 0f ? 0f : (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
    [MethodImpl(MethodImplOptions.NoInlining)] public Vector2 GetMovement() => new Vector2(GetMovementX(), GetMovementY());
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMouseX() => Input.GetAxis("Mouse X");
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMouseY() => Input.GetAxis("Mouse Y");
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetScrollY() => Input.mouseScrollDelta.y;
    public string GetKeyString(InputKey key) => Code(key).ToString();
    public void SwitchToPlayerInputs() => disableControlsIncludeTimer = 0f;
}

public static class SemiFunc
{
    static RunManager Run => RunManager.instance;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static bool RunIsLevel() => Run != null && Run.levels.Contains(Run.levelCurrent);
    public static bool RunIsShop() => Run != null && Run.levelCurrent == Run.levelShop;
    public static bool RunIsLobby() => Run != null && Run.levelCurrent == Run.levelLobby;
    public static bool RunIsLobbyMenu() => Run != null && Run.levelCurrent == Run.levelLobbyMenu;
    public static bool MenuLevel() => Run != null && (Run.levelCurrent == Run.levelMainMenu || Run.levelCurrent == Run.levelLobbyMenu);

    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID)
    {
        foreach (var p in GameDirector.instance.PlayerList) if (p != null && p.photonView != null && p.photonView.ViewID == photonID) return p;
        return null;
    }

    /// <summary>The enemy the game numbers by this index (its place among the current enemies), or null.</summary>
    public static Enemy EnemyGetFromIndex(int enemyIndex)
    {
        var list = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
        return list != null && enemyIndex >= 0 && enemyIndex < list.Count ? list[enemyIndex]?.Enemy : null;
    }

    public static int StatGetRunCurrency() => StatsManager.instance.runStats.TryGetValue("currency", out int c) ? c : 0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StatSetRunCurrency(int value) => StatsManager.instance.runStats["currency"] = value;

    /// <summary>
    /// The _time argument is ignored here, so the cursor stays unlocked and visible until something
    /// else locks it; the game's version unlocks it only for that time.
    /// </summary>
    public static void CursorUnlock(float _time) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }

    static InputManager Im => InputManager.instance;
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool InputDown(InputKey key) => Im != null && Im.KeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool InputUp(InputKey key) => Im != null && Im.KeyUp(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool InputHold(InputKey key) => Im != null && Im.KeyHold(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static float InputMovementX() => Im != null ? Im.GetMovementX() : 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float InputMovementY() => Im != null ? Im.GetMovementY() : 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static Vector2 InputMovement() => Im != null ? Im.GetMovement() : Vector2.zero;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float InputMouseX() => Im != null ? Im.GetMouseX() : 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float InputMouseY() => Im != null ? Im.GetMouseY() : 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float InputScrollY() => Im != null ? Im.GetScrollY() : 0f;
}
