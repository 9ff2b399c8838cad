using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

// Runs the game as a user starts it: the runner program with flags, typed lines on its input.
static class Runs
{
    // The checkout's stubs/ folder, above the test program.
    public static string Stubs
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }
    }

    public static string NewPrefs() => Path.Combine(Path.GetTempPath(), "chess-prefs-" + Guid.NewGuid().ToString("N"));

    public static string Run(string prefs, string lines, params string[] args) => Run(null, prefs, lines, args);

    public static string Run(IDictionary<string, string> env, string prefs, string lines, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Chess.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["UNITY_PREFS_DIR"] = prefs;
        foreach (var e in env ?? new Dictionary<string, string>()) psi.Environment[e.Key] = e.Value;
        using var p = Process.Start(psi);
        p.StandardInput.Write(lines + "quit\n");
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
