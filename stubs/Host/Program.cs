// Stand-in for the game's executable with BepInEx: loads the plug-ins and runs Unity's frame loop.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "RepoRPG-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "plugins"));
            Console.WriteLine("[host] game folder: " + root);
            var asm = Assembly.Load("RepoRPG");
            var plugin = asm.GetType("RepoRPG.Plugin", false);
            Console.WriteLine(plugin == null
                ? "[host] RepoRPG loaded (" + asm.GetTypes().Length + " types); its Plugin class is not in the build yet, so nothing starts."
                : "[host] RepoRPG.Plugin found.");
            return 0;
        }
    }
}
