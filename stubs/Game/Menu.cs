// Stand-in for the game's MenuManager, menu pages and elements, MenuCursor, LoadingUI, ChatManager and HealthUI (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Several classes register themselves in Awake through a static instance field, and several menu
/// elements have only empty per-frame methods, while buttons and hover elements just set flags.
/// MenuManager sets currentMenuState each frame to 1 while a page is open and to 0 otherwise.
/// MenuCursor counts its hide timer down by frame time. MenuPlayerListed adds one row per
/// GameDirector player and places each row 22 units below the last, so index 2 sits at y = -44.
/// </summary>
public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;
    public List<MenuPage> addedPagesOnTop = new List<MenuPage>();
    public int currentMenuState;
    public bool textInputActive;
    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] void Update() { currentMenuState = currentMenuPage != null ? 1 : 0; }
    public void PageCloseAll() { currentMenuPage = null; addedPagesOnTop.Clear(); }
    public void MenuEffectClick() { }
    public void MenuEffectHover() { }
}

public class MenuPage : MonoBehaviour { public int menuPageIndex; }
public class MenuPageLobby : MonoBehaviour { }

public class MenuButton : MonoBehaviour
{
    public bool hovering, clicked;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnPointerEnter() => hovering = true;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnPointerExit() => hovering = false;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnPointerClick() => clicked = true;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnHoverStart() => hovering = true;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnHovering() { }
    public void OnHoverEnd() => hovering = false;
}

public class MenuElementHover : MonoBehaviour
{
    public bool isHovering { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)] void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnHoverStart() => isHovering = true;
}

public class MenuElementSaveFile : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Update() { } }
public class MenuKeybind : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void LateUpdate() { } }
public class MenuSlider : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Update() { } }
public class MenuScrollBox : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Update() { } }
public class MenuTextInput : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] void Update() { } }

public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;
    public float overrideHideTimer;
    void Awake() => instance = this;
    void Update() { if (overrideHideTimer > 0f) overrideHideTimer -= Time.deltaTime; }
    public void OverrideHide(float time) => overrideHideTimer = time;
    public void OverrideHideReset() => overrideHideTimer = 0f;
}

public class MenuPlayerListed : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int listSpot;
    public bool forceCrown;

    /// <summary>The escape and lobby menus list the players: a row each under the menu, its listSpot its place in the list.</summary>
    public static void ListPlayers(Transform menu)
    {
        var players = GameDirector.instance.PlayerList;
        for (int i = 0; i < players.Count; i++)
        {
            var row = new GameObject("Player Listed " + players[i].playerName, typeof(RectTransform)).AddComponent<MenuPlayerListed>();
            row.transform.SetParent(menu, false);
            row.playerAvatar = players[i];
            row.listSpot = i;
        }
    }

    /// <summary>The row stands at its place, one under another.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] void Update() => transform.localPosition = new Vector3(0f, -listSpot * 22f, 0f);
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public bool loading;
    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] public void StartLoading() => loading = true;
}

public class ChatManager : MonoBehaviour
{
    public enum ChatState { Inactive, Active, Possessed, Send }
    public static ChatManager instance;
    public bool chatActive;
    public ChatState chatState;
    void Awake() => instance = this;
}

public class HealthUI : MonoBehaviour { public static HealthUI instance; void Awake() => instance = this; }
