// Stand-in for the MenuLib plug-in (GUID nickklmao.menulib): its plug-in class and MenuAPI's builders and factories.
using System;
using System.Collections.Generic;
using BepInEx;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;

namespace MenuLib
{
    [BepInPlugin("nickklmao.menulib", "MenuLib", "2.6.0")]
    public sealed class MenuLibPlugin : BaseUnityPlugin
    {
        private MenuPageLobby _lobby;

        private void Awake() => Logger.LogInfo("MenuLib loaded: escape, lobby and main menu builders ready.");

        // The game's lobby page: MenuLib's lobby builders run on each new one.
        private void Update()
        {
            var lobby = FindObjectOfType<MenuPageLobby>();
            if (lobby == null || lobby == _lobby) return;
            _lobby = lobby;
            MenuLib.StandIn.Menus.Build("lobby", lobby.gameObject);
        }
    }

    public static class MenuAPI
    {
        internal static readonly Dictionary<string, List<Action<Transform>>> Builders = new Dictionary<string, List<Action<Transform>>>
        {
            ["escape"] = new List<Action<Transform>>(), ["lobby"] = new List<Action<Transform>>(), ["main"] = new List<Action<Transform>>(),
        };

        /// <summary>The builder runs each time the game opens its escape menu, with the menu's transform.</summary>
        public static void AddElementToEscapeMenu(Action<Transform> builder) => Builders["escape"].Add(builder);
        public static void AddElementToLobbyMenu(Action<Transform> builder) => Builders["lobby"].Add(builder);
        public static void AddElementToMainMenu(Action<Transform> builder) => Builders["main"].Add(builder);

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            var button = NewElement<REPOButton>("REPOButton - " + text, parent, localPosition);
            button.labelTMP = NewText(button.transform, text);
            button.menuButton = button.gameObject.AddComponent<MenuButton>();
            button.onClick = onClick;
            button.rectTransform.sizeDelta = button.labelTMP.GetPreferredValues();
            return button;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition = default)
        {
            var label = NewElement<REPOLabel>("REPOLabel - " + text, parent, localPosition);
            label.labelTMP = NewText(label.transform, text);
            label.rectTransform.sizeDelta = label.labelTMP.GetPreferredValues();
            return label;
        }

        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide, bool shouldCachePage = false, bool pageDimmerVisibility = false, float spacing = 5f)
        {
            var page = NewElement<REPOPopupPage>("REPOPopupPage - " + headerText, null, Vector2.zero);
            page.headerTMP = NewText(page.transform, headerText);
            page.presetSide = presetSide;
            page.cachePage = shouldCachePage;
            page.pageDimmerVisibility = pageDimmerVisibility;
            page.spacing = spacing;
            page.scrollView = new GameObject("Scroll View", typeof(RectTransform)).GetComponent<RectTransform>();
            page.scrollView.SetParent(page.transform, false);
            return page;
        }

        /// <summary>
        /// Elements here are bare GameObjects with a RectTransform and a text child, unlike
        /// MenuLib, which copies the game's own menu objects, so they carry no styling and take
        /// their size only from their text.
        /// </summary>
        private static T NewElement<T>(string name, Transform parent, Vector2 localPosition) where T : REPOElement
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            if (parent != null) rt.SetParent(parent, false);
            rt.localPosition = localPosition;
            var element = go.AddComponent<T>();
            element.rectTransform = rt;
            return element;
        }

        private static TextMeshProUGUI NewText(Transform parent, string text)
        {
            var go = new GameObject("Label", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            return tmp;
        }
    }
}
