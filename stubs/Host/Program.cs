// Stand-in for the game's executable with BepInEx: lays out BepInEx, loads the plug-ins and runs frames on typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using MenuLib.StandIn;
using UnityEngine;
using UnityEngine.StandIn;

namespace Host
{
    public static class Program
    {
        private static readonly List<string> Logged = new List<string>();

        public static int Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "RepoRPG-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            string line;
            while ((line = Console.ReadLine()) != null)
                if (!Command(line)) break;
            return 0;
        }

        /// <summary>Lays out the game folder, loads MenuLib and RepoRPG like BepInEx's chainloader, and sets up the world.</summary>
        public static void Start(string root)
        {
            root = Path.GetFullPath(root);
            Paths.SetRoot(root);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Engine.DataPath = root;
            Engine.Log += Console.WriteLine;
            BepInEx.Logging.Logger.LogMessage += (_, e) => Logged.Add(e.ToString());
            Console.WriteLine("[host] game folder: " + root);
            Chainloader.LoadPlugins(typeof(MenuLib.MenuAPI).Assembly);
            if (Chainloader.LoadPlugins(Assembly.Load("RepoRPG")).Count == 0)
                Console.WriteLine("[host] RepoRPG.dll holds no loadable [BepInPlugin] class (Plugin isn't in the build yet); carrying on.");
            WorldCommands.Setup();
        }

        /// <summary>Runs one typed command; false after quit.</summary>
        public static bool Command(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#")) return true;
            string cmd = parts[0].ToLowerInvariant(), rest = string.Join(" ", parts.Skip(1));
            var args = parts.Skip(1).ToArray();
            switch (cmd)
            {
                case "frames":
                    int n = args.Length > 0 && int.TryParse(args[0], out var v) ? v : 1;
                    for (int i = 0; i < n; i++) Engine.Frame();
                    break;
                case "key":
                    // "key LeftShift Tab": the keys before the last are held while the last is pressed
                    var keys = args.Select(a => Enum.TryParse<KeyCode>(a, true, out var k) ? k : KeyCode.None).ToArray();
                    if (keys.Length == 0 || keys.Contains(KeyCode.None)) { Console.WriteLine("[host] key [HELD ...] K: each a KeyCode (K, F, Escape, Alpha1, LeftShift ...)"); break; }
                    foreach (var h in keys.Take(keys.Length - 1)) Engine.HoldKey(h, true);
                    Engine.PressKey(keys[keys.Length - 1]);
                    Engine.Frame(); // the frame the key goes down
                    Engine.Frame(); // the frame it comes up
                    foreach (var h in keys.Take(keys.Length - 1)) Engine.HoldKey(h, false);
                    break;
                case "hold": // hold K N: K goes down and stays held for N frames, then comes up
                    if (args.Length == 0 || !Enum.TryParse<KeyCode>(args[0], true, out var held)) { Console.WriteLine("[host] hold K N: K a KeyCode, N frames"); break; }
                    Engine.HoldKey(held, true); Engine.PressKey(held);
                    for (int i = args.Length > 1 && int.TryParse(args[1], out var hn) ? hn : 1; i > 0; i--) Engine.Frame();
                    Engine.HoldKey(held, false); Engine.Frame();
                    break;
                case "click": // a control before plain text, a whole match before a part: IMGUI's, then MenuLib's
                    if (!Engine.Click(rest, 12) && !Menus.Click(rest, true) && !Engine.Click(rest, 8) && !Menus.Click(rest) && !Engine.Click(rest)) Console.WriteLine("[host] nothing drawn holds '" + rest + "'");
                    Engine.Frame();
                    break;
                case "scroll": // scroll N [TEXT]: the wheel turns N steps (down when N > 0), over the drawn TEXT if given
                    if (args.Length == 0 || !float.TryParse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var steps) || !Engine.Scroll(steps, string.Join(" ", args.Skip(1))))
                        Console.WriteLine("[host] scroll N [TEXT]: N wheel steps (down when N > 0), over the drawn TEXT");
                    Engine.Frame();
                    break;
                case "menu":
                    if (args.Length > 0 && args[0].ToLowerInvariant() == "lobby" && !SemiFunc.RunIsLobbyMenu())
                    {   // the game's lobby menu is a level of its own: the game goes there first, and the menu opens once it is generated
                        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
                        for (int i = 0; i < 60 && GameDirector.instance.currentState != GameDirector.gameState.Main; i++) Engine.Frame();
                        Console.WriteLine("level: " + RunManager.instance.levelCurrent.name);
                    }
                    if (args.Length == 0 || !Menus.OpenMenu(args[0])) Console.WriteLine("[host] menu escape|lobby|main");
                    break;
                case "screen":
                    foreach (var s in Engine.Screen().Concat(Menus.Screen())) Console.WriteLine(s);
                    break;
                case "log":
                    foreach (var s in Logged) Console.WriteLine(s);
                    Logged.Clear();
                    break;
                case "quit":
                    Engine.Quit();
                    return false;
                default:
                    if (!WorldCommands.Run(cmd, args))
                        Console.WriteLine("[host] commands: frames N, key K, hold K N, click TEXT, menu escape|lobby|main, screen, log, quit, and the world's (level, shop, lobby, enemy [D], hurt N D, me, input KEY, join NAME, send ACTOR CODE ITEMS, load SAVE, delete SAVE, ...)");
                    break;
            }
            return true;
        }
    }
}
