// Stand-in for the game opening the menus MenuLib builds into, plus what the Host shows and clicks of them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MenuLib.MonoBehaviors;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MenuLib.StandIn
{
    public static class Menus
    {
        private static readonly Dictionary<string, GameObject> Open = new Dictionary<string, GameObject>();
        private static readonly HashSet<GameObject> Made = new HashSet<GameObject>();   // menu objects made here, not the game's

        /// <summary>Opens the game's "escape", "lobby" or "main" menu: a fresh menu object (escape and lobby list the players), and MenuLib's builders run on it.</summary>
        public static bool OpenMenu(string which)
        {
            which = which.ToLowerInvariant();
            if (!MenuAPI.Builders.ContainsKey(which)) return false;
            CloseMenu(which);
            var menu = new GameObject("Menu " + which, typeof(RectTransform));
            Made.Add(menu);
            if (which != "main") MenuPlayerListed.ListPlayers(menu.transform);
            Build(which, menu);
            return true;
        }

        /// <summary>Runs MenuLib's builders for a menu on the game's menu object.</summary>
        internal static void Build(string which, GameObject menu)
        {
            Open[which] = menu;
            foreach (var build in MenuAPI.Builders[which]) build(menu.transform);
        }

        private static void CloseMenu(string which)
        {
            if (Open.TryGetValue(which, out var menu)) { Open.Remove(which); if (Made.Remove(menu) && menu != null) UnityEngine.Object.Destroy(menu); }
        }

        /// <summary>The open menus and pages, each with its elements' text.</summary>
        public static List<string> Screen()
        {
            var lines = new List<string>();
            foreach (var kv in Open.Where(kv => kv.Value != null))
            {
                lines.Add("[menu " + kv.Key + "]");
                lines.AddRange(kv.Value.GetComponentsInChildren<REPOElement>().Select(Describe));
                lines.AddRange(kv.Value.GetComponentsInChildren<MenuPlayerListed>().Select(r => $"  [player {r.listSpot}] {r.playerAvatar.playerName} at {r.transform.localPosition}"));
            }
            foreach (var page in REPOPopupPage.OpenPages.Where(p => p != null))
            {
                lines.Add("[page] " + Plain(page.headerTMP?.text));
                lines.AddRange(page.GetComponentsInChildren<REPOElement>().Where(e => e != page).Select(Describe));
            }
            return lines;
        }

        /// <summary>Presses the enabled button, topmost first, whose text holds text (is text, if whole); the game's UI takes the click only while an EventSystem is enabled.</summary>
        public static bool Click(string text, bool whole = false)
        {
            var containers = REPOPopupPage.OpenPages.Where(p => p != null).Select(p => p.gameObject).Reverse()
                .Concat(Open.Values.Where(m => m != null));
            foreach (var container in containers)
                foreach (var button in container.GetComponentsInChildren<REPOButton>())
                    if (Usable(button) && (whole ? Plain(button.labelTMP?.text).Equals(text, StringComparison.OrdinalIgnoreCase) : Plain(button.labelTMP?.text).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        if (UnityEngine.Object.FindObjectsByType<EventSystem>(FindObjectsSortMode.None).Any(e => e.enabled)) button.onClick();
                        else Console.WriteLine("[host] '" + Plain(button.labelTMP?.text) + "' takes no click: no EventSystem is enabled");
                        return true;
                    }
            return false;
        }

        private static bool Usable(REPOButton b) => b.onClick != null && (b.menuButton == null || b.menuButton.enabled);

        private static string Describe(REPOElement e) => e is REPOButton b
            ? "  [" + (Usable(b) ? "button" : "button, off") + "] " + Plain(b.labelTMP?.text)
            : "  " + Plain((e as REPOLabel)?.labelTMP?.text);

        private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "").Replace("\n", " ");
    }
}
