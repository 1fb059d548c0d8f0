/*
 * Key and controller rebinding for the Controls settings: which Rebind ids are keyboard or pad
 * ones, the config entry behind each, the readable form of a pad chord, and the warnings for two
 * actions that share a binding where both can fire at once.
 */

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    private static bool IsKeyRebind(Rebind r) => r >= Rebind.KeyMenu && r <= Rebind.KeyNoticeDismiss;

    private static bool IsPadRebind(Rebind r) => r >= Rebind.PadMenu && r <= Rebind.PadMainR;

    // The keys that move the menu selection (WASD and the arrows).
    private static bool IsNavKey(KeyCode k)
        => Array.IndexOf(NavKeysUp, k) >= 0 || Array.IndexOf(NavKeysDown, k) >= 0
        || Array.IndexOf(NavKeysLeft, k) >= 0 || Array.IndexOf(NavKeysRight, k) >= 0;

    // A pad chord as shown in the settings and prompts; an empty one is UNBOUND.
    private static string PrettyChord(string chord) => string.IsNullOrWhiteSpace(chord) ? "UNBOUND" : PadButtons(chord);

    private static ConfigEntry<KeyCode> KeyEntry(Rebind r)
    {
        var c = Plugin.Cfg;
        return r switch
        {
            Rebind.KeyMenu => c.MenuKey, Rebind.KeyAbility => c.AbilityKey,
            Rebind.KeyConfirm => c.MenuConfirmKey, Rebind.KeyBack => c.MenuBackKey,
            Rebind.KeyTabL => c.MenuTabLeftKey, Rebind.KeyTabR => c.MenuTabRightKey,
            Rebind.KeySecondary => c.MenuSecondaryKey, Rebind.KeyAttrConfirm => c.MenuAttrConfirmKey,
            Rebind.KeyAttrReset => c.MenuAttrResetKey, Rebind.KeyHum => c.HumKey,
            Rebind.KeyHandOff => c.HandOffKey, Rebind.KeyMimicSwap => c.MimicSwapKey,
            Rebind.KeyCartFollow => c.CartFollowKey, Rebind.KeySalvage => c.SalvageKey,
            Rebind.KeyCallOut => c.CallOutKey, Rebind.KeyHighlights => c.HighlightsKey,
            Rebind.KeyNotice => c.NoticeCycleKey, Rebind.KeyClassView => c.MenuClassViewKey,
            Rebind.KeyTeamPanel => c.TeamPanelKey, Rebind.KeyNoticeDismiss => c.NoticeDismissKey,
            _ => null
        };
    }

    private static ConfigEntry<string> PadEntry(Rebind r)
    {
        var c = Plugin.Cfg;
        return r switch
        {
            Rebind.PadMenu => c.PadMenuButton, Rebind.PadAbility => c.PadAbilityButton,
            Rebind.PadConfirm => c.PadConfirmButton, Rebind.PadBack => c.PadBackButton,
            Rebind.PadTabL => c.PadTabLeftButton, Rebind.PadTabR => c.PadTabRightButton,
            Rebind.PadSecondary => c.PadSecondaryButton, Rebind.PadAttrConfirm => c.PadAttrConfirmButton,
            Rebind.PadAttrReset => c.PadAttrResetButton, Rebind.PadHum => c.PadHumButton,
            Rebind.PadHandOff => c.PadHandOffButton, Rebind.PadMimicSwap => c.PadMimicSwapButton,
            Rebind.PadCartFollow => c.PadCartFollowButton, Rebind.PadSalvage => c.PadSalvageButton,
            Rebind.PadCallOut => c.PadCallOutButton, Rebind.PadHighlights => c.PadHighlightsButton,
            Rebind.PadNotice => c.PadNoticeCycleButton, Rebind.PadClassView => c.PadClassViewButton,
            Rebind.PadTeamPanel => c.PadTeamPanelButton, Rebind.PadNoticeDismiss => c.PadNoticeDismissButton,
            Rebind.PadMainL => c.PadMainTabLeftButton, Rebind.PadMainR => c.PadMainTabRightButton,
            _ => null
        };
    }

    // Per action, in Rebind order (keys from KeyMenu, pads from PadMenu): its name and where it
    // fires (1 alive in play, 16 as a death head, 2 menu tabs, 4 Class/Attributes/Perks tabs,
    // 8 Gear tab). Two actions clash only when they share a binding and a place.
    private static readonly (string Name, int Where)[] BindUse =
    {
        ("Open / close menu", 31), ("Use class ability", 1), ("Menu: confirm", 14), ("Menu: back", 14),
        ("Menu: previous sub-tab", 14), ("Menu: next sub-tab", 14), ("Menu: secondary action", 10),
        ("Confirm changes", 4), ("Reset changes", 4), ("Herald: hum", 1), ("Quartermaster: hand off", 1),
        ("Mimic: swap", 1), ("Cartwright: cart follow", 1), ("Gear tab: salvage", 8), ("Death head: call out", 16),
        ("Shop highlights", 1), ("Action needed: next notice", 17), ("Class tab: Talents / Overview", 4),
        ("Team panel", 17), ("Action needed: dismiss", 17), ("Menu: previous main tab", 14), ("Menu: next main tab", 14),
    };

    private static List<string> BindClashes()
    {
        var found = new List<string>();
        var seen = new List<(string Bind, string Shown, int At)>();
        void Check(string bind, string shown, int at)
        {
            foreach (var s in seen)
                if (s.Bind == bind && (BindUse[s.At].Where & BindUse[at].Where) != 0)
                    found.Add($"{BindUse[s.At].Name} and {BindUse[at].Name} share {shown}");
            seen.Add((bind, shown, at));
        }
        for (Rebind r = Rebind.KeyMenu; r <= Rebind.KeyNoticeDismiss; r++)
        {
            KeyCode k = KeyEntry(r).Value;
            if (k != KeyCode.None) Check(k.ToString(), k.ToString().ToUpperInvariant(), r - Rebind.KeyMenu);
        }
        seen.Clear();
        for (Rebind r = Rebind.PadMenu; r <= Rebind.PadMainR; r++)
        {
            string chord = PadEntry(r).Value;
            if (string.IsNullOrWhiteSpace(chord)) continue;
            string[] parts = chord.ToLowerInvariant().Split('+');
            for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();
            Array.Sort(parts, StringComparer.Ordinal);
            Check(string.Join("+", parts), PrettyChord(chord), r - Rebind.PadMenu);
        }
        return found;
    }
}
