/*
 * Starts a Python receiver from the stubs folder and points the game at it through
 * CHESS_REPORT_URL. The stubs speech folder is put first on PATH. The test then checks both the
 * speech output and the launch report the receiver wrote to a temp file.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Xunit;

// Reports reach the receiver that CHESS_REPORT_URL names, and a move made with speech on is spoken.
public class ReportsAndSpeechTests
{
    [Fact]
    public void LaunchReportArrivesAndMovesAreSpokenWithSpeechOn()
    {
        int port = Runs.FreePort();
        var received = Path.GetTempFileName();
        using var receiver = Process.Start("python3", new[] { Path.Combine(Runs.Stubs, "receiver", "report-receiver.py"), port.ToString(), received });
        try
        {
            // The probe makes up to 100 tries 100 ms apart, about ten seconds in all. If the
            // receiver never listens, the loop simply ends and the run goes ahead.
            for (int i = 0; i < 100; i++)   // until the receiver listens
            {
                try { using var probe = new TcpClient("127.0.0.1", port); break; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            // The speech stub folder comes first on PATH, so the game finds the speech command
            // there rather than elsewhere.
            var env = new Dictionary<string, string>
            {
                ["CHESS_REPORT_URL"] = $"http://127.0.0.1:{port}/api/report",
                ["PATH"] = Path.Combine(Runs.Stubs, "speech") + ":" + System.Environment.GetEnvironmentVariable("PATH"),
            };
            var output = Runs.Run(env, Runs.NewPrefs(), "frames 30\nbutton Skip\nbutton Options\nbutton Settings\nclick 512 419\n" +
                                                       "button Hide options\nclick e2\nclick e4\nframes 30\n");
            Assert.Contains("said: Pawn to e4", output);
            // The receiver writes what it received into the temp file it was given, and the launch
            // report's fields are matched there as JSON text.
            Assert.Contains("\"kind\":\"launch\",\"version\":\"1.0\",\"platform\":\"LinuxPlayer\"", File.ReadAllText(received));
        }
        finally { receiver.Kill(); }
    }
}
