using System;
using System.IO;

namespace RepoRPG
{
    // Persistent record of balance-relevant numbers that would otherwise only exist on one
    // screen, once. `tuning-log.txt` in the class folder (RPG-2209): play a while, export this
    // file, and the balance discussion starts from facts. Quiet by design: one file, no config
    // knob, exceptions swallowed (this is instrumentation, never a reason to break play).
    internal static class Tuning
    {
        private static string Path => System.IO.Path.Combine(ClassDatabase.Folder, "tuning-log.txt");

        // One timestamped line. Past 512 KB the file is cut to its latest half.
        public static void Note(string topic, string line)
        {
            try
            {
                var path = Path;
                if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024)
                {
                    var old = File.ReadAllText(path);
                    File.WriteAllText(path, old.Substring(old.Length / 2));
                }
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{topic}] run {RunInfo.RunId} level {RunInfo.LevelIndex}: {line}\n");
            }
            catch { }
        }
    }
}
