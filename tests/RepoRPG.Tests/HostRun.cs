/*
 * Starts the Host as a separate dotnet process on a game folder, types each command into its
 * standard input, then "quit", and returns its standard output followed by its standard error.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace RepoRPG.Tests
{
    // Runs the start (stubs/Host) as a player would: a fresh game folder, typed commands, what it prints.
    internal static class HostRun
    {
        public static string Run(params string[] commands) => RunIn(Path.Combine(Path.GetTempPath(), "RepoRPG-test-" + Guid.NewGuid().ToString("N")), commands);

        public static string RunIn(string folder, params string[] commands)
        {
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Host.dll") + "\" \"" + folder + "\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            // Standard error is drained in the background while standard output is read, so a full
            // error pipe cannot stall the Host.
            var err = p.StandardError.ReadToEndAsync();
            foreach (var c in commands) p.StandardInput.WriteLine(c);
            p.StandardInput.WriteLine("quit");
            // Closing standard input ends the Host's input.
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            // The timeout is 120000 ms, two minutes.
            if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("the Host did not quit"); }
            return output + err.Result;
        }
    }
}
