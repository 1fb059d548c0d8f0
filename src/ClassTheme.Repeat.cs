using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

/// <summary>
/// The class-themed UI palette, built so it's readable by construction: every
/// derived colour is checked against its background at build time and falls
/// back to white/black until it passes. Backgrounds take the class colour's
/// hue at very low saturation, so each class reads as its colour without the
/// panels ever becoming coloured. The accent keeps the class colour's hue (it's
/// the class's own identity colour, used as dividers, borders and pips) and is
/// only lifted lighter until it passes for text where it's used as text.
/// </summary>
internal static class ClassTheme
{
	private const float Fade = 0.25f;

	private static Palette _from;
	private static float _fadeStart = -99f;
	private static string _key = "\0";
	private static bool _fading;

	public static Palette Cur { get; private set; }
	public static Palette Target { get; private set; }

	/// <summary>Bumped on every new target, built palettes can be cached against it.</summary>
	public static int Version { get; private set; }
	/// <summary>Bumped whenever Cur changes, per-frame content refreshes key off it.</summary>
	public static int FrameVersion { get; private set; }

	static ClassTheme()
	{
		Palette p = Build(null);
		_from = Target = Cur = p;
	}

	/// <summary>Fades to the local player's class colour. Called every frame from the menu.</summary>
	public static void Update(string classColorHex, bool instant = false)
	{
		string key = classColorHex + "|" + VanillaStyle.Version;
		if (key != _key)
		{
			_key = key;
			Color? classAccent = null;
			if (!string.IsNullOrEmpty(classColorHex) && ColorUtility.TryParseHtmlString(classColorHex, out Color c))
			{
				classAccent = c;
			}
			_from = Cur;
			Target = Build(classAccent);
			Version++;
			_fadeStart = Time.unscaledTime;
			_fading = !instant && !Plugin.Cfg.ReducedEffects.Value;
			if (!_fading)
			{
				Cur = Target;
				FrameVersion++;
			}
		}
		if (_fading)
		{
			float t = Mathf.Clamp01((Time.unscaledTime - _fadeStart) / Fade);
			t = t * t * (3f - 2f * t);
			Cur = Lerp(_from, Target, t);
			FrameVersion++;
			if (t >= 1f)
			{
				_fading = false;
			}
		}
	}

	public static Palette Build(Color? classAccent)
	{
		Color acc = classAccent ?? NeutralAccent();
		acc.a = 1f;
		Color.RGBToHSV(acc, out float hue, out float sat, out float _);
		// No class: derive from the game's accent but stay neutral rather than picking a hue.
		float tint = classAccent == null ? 0.04f : Mathf.Min(0.45f, sat * 0.45f);
		var p = new Palette
		{
			Bg = Hsv(hue, tint, 0.075f),
			Panel = Hsv(hue, tint * 0.9f, 0.135f),
			PanelHi = Hsv(hue, tint * 0.9f, 0.175f),
			PanelDim = Hsv(hue, tint * 0.6f, 0.1f),
			Accent = acc,
			Line = new Color(1f, 1f, 1f, 0.10f),
		};
		p.PanelSel = Color.Lerp(p.Panel, acc, 0.20f);
		p.PanelSel.a = 1f;
		Color bg = p.WorstBg;
		p.Text = Readable(new Color(0.95f, 0.95f, 0.93f), bg, TextRatio);
		p.TextSec = Readable(new Color(0.78f, 0.79f, 0.81f), bg, TextRatio);
		p.Muted = Readable(new Color(0.64f, 0.65f, 0.68f), bg, TextRatio);
		p.AccentText = Readable(acc, bg, TextRatio);
		p.OnAccent = OnFill(acc);
		return p;
	}

	private static bool _warnedAccent;

	// The game's own orange-yellow: anything else read out of its UI is not its accent.
	private static readonly Color GameOrange = new Color(1f, 0.7f, 0.12f);

	private static Color NeutralAccent()
	{
		Color acc = VanillaStyle.Accent;
		Color.RGBToHSV(acc, out float h, out float s, out float v);
		float deg = h * 360f;
		if (deg >= 25f && deg <= 55f && s >= 0.5f && v >= 0.7f)
		{
			return acc;
		}
		if (!_warnedAccent)
		{
			_warnedAccent = true;
			Plugin.Log.LogInfo($"UI: the accent read from the game's menus ({VanillaStyle.Hex(acc)}) isn't its orange-yellow; the neutral theme uses {VanillaStyle.Hex(GameOrange)} instead.");
		}
		return GameOrange;
	}

	// sRGB -> linear, WCAG relative luminance.
	private static float Channel(float c) => c <= 0.03928f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);

	public static float Luminance(Color c) => 0.2126f * Channel(c.r) + 0.7152f * Channel(c.g) + 0.0722f * Channel(c.b);

	public static float Ratio(Color fg, Color bg)
	{
		bg.a = 1f;
		if (fg.a < 1f)
		{
			fg = Color.Lerp(bg, new Color(fg.r, fg.g, fg.b, 1f), fg.a);
		}
		float l1 = Luminance(fg), l2 = Luminance(bg);
		if (l1 < l2)
		{
			(l1, l2) = (l2, l1);
		}
		return (l1 + 0.05f) / (l2 + 0.05f);
	}

	/// <summary>Moves fg toward black or white (whichever helps the bg) until it reaches min.</summary>
	public static Color Readable(Color fg, Color bg, float min)
	{
		if (Ratio(fg, bg) >= min)
		{
			return fg;
		}
		var keep = new Color(fg.r, fg.g, fg.b, 1f);
		bool toWhite = Luminance(bg) < 0.18f;
		Color end = toWhite ? Color.white : Color.black;
		for (int i = 1; i <= 20; i++)
		{
			Color c = Color.Lerp(keep, end, i / 20f);
			c.a = fg.a;
			if (Ratio(new Color(c.r, c.g, c.b, 1f), bg) >= min)
			{
				return c;
			}
		}
		return toWhite ? new Color(0.95f, 0.95f, 0.93f, fg.a) : new Color(0.05f, 0.05f, 0.06f, fg.a);
	}

	/// <summary>Near-black or near-white, whichever reads on a solid fill.</summary>
	public static Color OnFill(Color fill)
	{
		Color dark = new Color(0.06f, 0.06f, 0.07f);
		Color light = new Color(0.97f, 0.97f, 0.95f);
		return Ratio(dark, fill) >= Ratio(light, fill) ? dark : light;
	}

	// The background colors the panel might really sit on, picking the lighter is the stricter test.
	private static Color Lighter(Color a, Color b) => Luminance(a) >= Luminance(b) ? a : b;

	private static Color Hsv(float h, float s, float v)
	{
		Color c = Color.HSVToRGB(h, Mathf.Clamp01(s), Mathf.Clamp01(v));
		return new Color(c.r, c.g, c.b, 1f);
	}

	private static Palette Lerp(Palette a, Palette b, float t) => new Palette
	{
		Bg = Color.Lerp(a.Bg, b.Bg, t),
		Panel = Color.Lerp(a.Panel, b.Panel, t),
		PanelHi = Color.Lerp(a.PanelHi, b.PanelHi, t),
		PanelSel = Color.Lerp(a.PanelSel, b.PanelSel, t),
		PanelDim = Color.Lerp(a.PanelDim, b.PanelDim, t),
		Accent = Color.Lerp(a.Accent, b.Accent, t),
		AccentText = Color.Lerp(a.AccentText, b.AccentText, t),
		OnAccent = t < 0.5f ? a.OnAccent : b.OnAccent,
		Text = Color.Lerp(a.Text, b.Text, t),
		TextSec = Color.Lerp(a.TextSec, b.TextSec, t),
		Muted = Color.Lerp(a.Muted, b.Muted, t),
		Line = Color.Lerp(a.Line, b.Line, t),
	};

	/// <summary>
	/// Every class x every colour combination the UI uses, as text lines.
	/// </summary>
	public static System.Collections.Generic.List<string> CheckAll()
	{
		var bad = new System.Collections.Generic.List<string>();
		var samples = new System.Collections.Generic.List<(string, Color?)> { ("neutral", null) };
		foreach (ClassDef c in Plugin.Db.Classes)
		{
			if (ColorUtility.TryParseHtmlString(c.color, out Color col))
			{
				samples.Add((c.name, col));
			}
		}
		foreach ((string name, Color? acc) in samples)
		{
			Palette p = Build(acc);
			var panels = new[] { ("background", p.Bg), ("panel", p.Panel), ("hovered panel", p.PanelHi), ("selected panel", p.PanelSel), ("locked panel", p.PanelDim) };
			var texts = new[] { ("text", p.Text), ("secondary text", p.TextSec), ("muted text", p.Muted), ("accent text", p.AccentText) };
			foreach ((string pname, Color bg) in panels)
			{
				foreach ((string tname, Color fg) in texts)
				{
					float r = Ratio(fg, bg);
					if (r < TextRatio)
					{
						bad.Add($"{name}: {tname} on {pname} is {r:0.00}:1");
					}
				}
			}
			float rt = Ratio(p.OnAccent, p.Accent);
			if (rt < TextRatio)
			{
				bad.Add($"{name}: text on the accent fill is {rt:0.00}:1");
			}
			// The name in the tooltip is drawn in the class colour, as a large-text accent.
			foreach (ClassDef cls in Plugin.Db.Classes)
			{
				if (!ColorUtility.TryParseHtmlString(cls.color, out Color cc))
				{
					continue;
				}
				float r = Ratio(Readable(cc, p.WorstBg, LargeRatio), p.WorstBg);
				if (r < LargeRatio)
				{
					bad.Add($"{name}: class name {cls.name} is {r:0.00}:1");
				}
			}
		}
		return bad;
	}

	private static readonly System.Collections.Generic.HashSet<string> Logged = new System.Collections.Generic.HashSet<string>();

	/// <summary>Logs a measured colour pair that falls short, once per distinct pair. Opt-in via config, it fires continuously.</summary>
	public static void Report(string text, Color fg, Color bg, float min)
	{
		if (!Plugin.Cfg.LogContrast.Value)
		{
			return;
		}
		float r = Ratio(fg, bg);
		if (r >= min)
		{
			return;
		}
		string label = text.Length > 60 ? text[..60] : text;
		string key = label + VanillaStyle.Hex(fg);
		if (Logged.Count > 2000 || !Logged.Add(key))
		{
			return;
		}
		Plugin.Log.LogWarning($"Contrast {r:0.00}:1 (needs {min:0.#}:1): \"{label}\" {VanillaStyle.Hex(fg)} on {VanillaStyle.Hex(bg)}");
	}

	public const float TextRatio = 4.5f;
	/// <summary>WCAG large text (18pt+ or 14pt+ bold), used for class names.</summary>
	public const float LargeRatio = 3f;

	public struct Palette
	{
		public Color Bg, Panel, PanelHi, PanelSel, PanelDim;
		public Color Accent, AccentText, OnAccent;
		public Color Text, TextSec, Muted;
		public Color Line;

		/// <summary>The lightest background a panel can end up on, the stricter end of the contrast test.</summary>
		public Color WorstBg => Lighter(Lighter(Panel, PanelHi), PanelSel);
	}
}
