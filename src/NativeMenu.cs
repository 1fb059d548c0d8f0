using System;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace RepoRPG;

// ---------------------------------------------------------------------
//  Menu registration: a corner button in the escape and lobby menus
//  with the mod's pages behind it. MenuLib is resolved at runtime only,
//  so the game never needs the DLL present to start.
// ---------------------------------------------------------------------
internal static class NativeMenu
{
	private static bool _registered;

	/// <summary>Whether MenuLib is installed. Calls no MenuLib code, so safe before registration.</summary>
	public static bool Available
	{
		get
		{
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (assembly.GetName().Name == "MenuLib")
					return assembly.GetType("MenuLib.MenuAPI", false) != null;
			}
			return false;
		}
	}

	public static void TryRegister()
	{
		if (_registered) return;
		bool available = Available;
		MenuLibCheck.CheckLoaded(available);
		_registered = true;
		if (!available) return;
		try { Register(); }
		catch (Exception e) { Plugin.Log.LogWarning("[MenuLib] couldn't add the RepoRPG button to the game's menus: " + e.Message); }
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void Register()
	{
		MenuLib.MenuAPI.AddElementToEscapeMenu((Transform parent) =>
		{
			CornerButton(parent);
		});
		MenuLib.MenuAPI.AddElementToLobbyMenu((Transform parent) =>
		{
			CornerButton(parent);
		});
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void CornerButton(Transform parent)
	{
		// Corner of the screen instead of being sorted among the other
		// buttons. Width from the text, so the label does not cut off.
		var button = MenuLib.MenuAPI.CreateREPOButton("RPG", OpenMain, parent, Vector2.zero);
		var rt = button.rectTransform;
		Vector2 size = button.labelTMP.GetPreferredValues();
		button.overrideButtonSize = size;
		rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Right, 36, size.x);
		rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 90, size.y);
	}

	// ---------------------------------------------------------------
	//  The native pages, opened from the corner button.
	// ---------------------------------------------------------------
	private static RpgRuntime Runtime => RpgRuntime.Instance;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void OpenMain()
	{
		RpgRuntime rt = Runtime;
		if (rt == null) return;
		var page = NewPage("RepoRPG");
		if (!rt.RunReady)
		{
			// No save yet: there is nothing but a wait to show behind the button.
			AddText(page, Game.LocalPlayer() == null
				? "Load a save or join a game to see your run."
				: "Loading your progress... open this again in a moment.", true);
			page.AddElement((Transform parent) =>
			{
				MenuLib.MenuAPI.CreateREPOButton("Back", () => page.ClosePage(true), parent, new Vector2(66f, 18f));
			});
			page.OpenPage(true);
			return;
		}
		bool first = true;
		foreach (string line in rt.StatusLines())
		{
			AddText(page, line, first);
			first = false;
		}
		AddButton(page, "Choose class", () => OpenClassPage(page));
		int picks = rt.Run.perkPicksPending;
		if (picks > 0)
			AddButton(page, $"Choose perk ({picks} ready)", () => OpenPerkPage(page));
		AddButton(page, "Skill tree, gear & more", () => { page.ClosePage(true); rt.OpenModMenu(); });
		page.AddElement((Transform parent) =>
		{
			MenuLib.MenuAPI.CreateREPOButton("Back", () => page.ClosePage(true), parent, new Vector2(66f, 18f));
		});
		page.OpenPage(true);
	}

	private static MenuLib.MonoBehaviors.REPOPopupPage NewPage(string title)
	{
		var page = MenuLib.MenuAPI.CreateREPOPopupPage(title, MenuLib.MonoBehaviors.REPOPopupPage.PresetSide.Right, false, true, 2f);
		// Less of it lost to a clipped title, for every page that uses this.
		var padding = page.maskPadding;
		padding.top = 24f;
		padding.bottom = 0f;
		page.maskPadding = padding;
		return page;
	}

	private static void AddText(MenuLib.MonoBehaviors.REPOPopupPage page, string text, bool first)
	{
		string shown = "<size=60%>" + Wrap(text, 34) + "</size>";
		page.AddElementToScrollView((Transform parent) =>
		{
			// Size the label to its own text, so wrapped lines are not cut off
			// at the label's fixed height.
			var label = MenuLib.MenuAPI.CreateREPOLabel(shown, parent, Vector2.zero);
			try
			{
				Vector2 size = label.labelTMP.GetPreferredValues();
				label.rectTransform.sizeDelta = new Vector2(Mathf.Max(label.rectTransform.sizeDelta.x, size.x), size.y);
			}
			catch { }
			return label.rectTransform;
		}, first ? 20f : 0f, 2f);
	}

	private static void AddButton(MenuLib.MonoBehaviors.REPOPopupPage page, string text, System.Action onClick, bool enabled = true)
	{
		page.AddElementToScrollView((Transform parent) =>
		{
			// Disabled means no onClick and no clickable button, not a button
			// that does nothing when pressed.
			var button = MenuLib.MenuAPI.CreateREPOButton(text, enabled ? onClick : () => { }, parent, Vector2.zero);
			if (!enabled)
			{
				button.onClick = null;
				button.menuButton.enabled = false;
				button.labelTMP.color = new Color(0.40f, 0.40f, 0.40f, 0.80f);
			}
			return button.rectTransform;
		}, 6f, 0f);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void OpenClassPage(MenuLib.MonoBehaviors.REPOPopupPage parentPage)
	{
		RpgRuntime rt = Runtime;
		if (rt == null) return;
		var page = NewPage("Choose class");
		bool canSwitch = rt.CanSwitchClass(out string reason);
		if (!canSwitch) AddText(page, reason, true);
		foreach (ClassDef def in Plugin.Db.Classes)
		{
			ClassProgress saved = rt.Run.classes.Find(c => c.classId == def.id);
			string info = saved != null ? $"  LV {saved.level}" : "";
			if (def == rt.Current)
			{
				AddButton(page, "> " + def.name + " - playing" + info, () => { }, enabled: false);
			}
			else if (ClassClaims.TakenByOther(def.id, out string takenBy))
			{
				AddButton(page, def.name + " - taken by " + takenBy, () => { }, enabled: false);
			}
			else
			{
				AddButton(page, def.name + " - " + def.role + info, () =>
				{
					rt.RequestClass(def);
					page.ClosePage(true);
					parentPage.ClosePage(true);
					OpenMain();
				}, enabled: canSwitch);
			}
		}
		page.AddElement((Transform parent) =>
		{
			MenuLib.MenuAPI.CreateREPOButton("Back", () => page.ClosePage(true), parent, new Vector2(66f, 18f));
		});
		page.OpenPage(true);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void OpenPerkPage(MenuLib.MonoBehaviors.REPOPopupPage parentPage)
	{
		RpgRuntime rt = Runtime;
		if (rt == null) return;
		var page = NewPage("Choose a perk");
		foreach (string choice in rt.Run.perkChoices.ToArray())
		{
			var perk = Plugin.Rpg.Perk(choice);
			if (perk == null) continue;
			string id = perk.id;
			AddButton(page, perk.name, () =>
			{
				rt.PickPerk(id);
				page.ClosePage(true);
				parentPage.ClosePage(true);
				OpenMain();
			});
			AddText(page, "<color=#bbbbbb>" + perk.desc + "</color>", false);
		}
		page.AddElement((Transform parent) =>
		{
			MenuLib.MenuAPI.CreateREPOButton("Back", () => page.ClosePage(true), parent, new Vector2(66f, 18f));
		});
		page.OpenPage(true);
	}

	/// <summary>Breaks text into lines of at most <paramref name="width"/> characters, at spaces.</summary>
	private static string Wrap(string text, int width)
	{
		var sb = new StringBuilder();
		int column = 0;
		foreach (string word in text.Split(' '))
		{
			if (column > 0 && column + word.Length + 1 > width)
			{
				sb.Append('\n');
				column = 0;
			}
			else if (column > 0)
			{
				sb.Append(' ');
				column++;
			}
			sb.Append(word);
			column += word.Length;
		}
		return sb.ToString();
	}
}
