using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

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

    // A port nothing listens on now, for a server of this machine.
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string NewPrefs() => Path.Combine(Path.GetTempPath(), "chess-prefs-" + Guid.NewGuid().ToString("N"));

    public static string Run(string prefs, string lines, params string[] args) => Run(null, prefs, lines, args);

    public static string Run(IDictionary<string, string> env, string prefs, string lines, params string[] args)
    {
        using var p = Process.Start(Info(env, prefs, "Chess.dll", args));
        p.StandardInput.Write(lines + "quit\n");
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    // A program of the test folder (the game, or the server stand-in) that is sent lines while it runs.
    public static Session Start(string prefs, string program, params string[] args) => Start(null, prefs, program, args);

    public static Session Start(IDictionary<string, string> env, string prefs, string program, params string[] args) => new Session(Process.Start(Info(env, prefs, program, args)));

    static ProcessStartInfo Info(IDictionary<string, string> env, string prefs, string program, string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["UNITY_PREFS_DIR"] = prefs;
        foreach (var e in env ?? new Dictionary<string, string>()) psi.Environment[e.Key] = e.Value;
        return psi;
    }
}

sealed class Session : IDisposable
{
    readonly Process _process;
    readonly StringBuilder _output = new StringBuilder();

    public Session(Process process)
    {
        _process = process;
        process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public void Send(string lines) { _process.StandardInput.Write(lines); _process.StandardInput.Flush(); }

    // Waits, as long as a slow machine may need, until the text has been printed.
    public void WaitFor(string text)
    {
        for (int i = 0; i < 900 && !Output.Contains(text); i++) Thread.Sleep(100);
        Assert.True(Output.Contains(text), text + " never showed:\n" + Output);
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}
