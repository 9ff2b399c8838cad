using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

// Online play against the server stand-in on this machine, and against a server that is not there.
public class OnlineTests
{
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void TwoPlayersPairByQuickMatchAndSeeEachOthersMoves()
    {
        int port = FreePort();
        var url = "ws://127.0.0.1:" + port;
        using var server = Runs.Start(Runs.NewPrefs(), "ChessServer.dll", port.ToString());
        server.WaitFor("chess server on " + url);
        using var white = Runs.Start(Runs.NewPrefs(), "Chess.dll", "-chess-server", url);
        white.Send("button Skip\nbutton Options\nbutton Online\nbutton Quick match\n");
        white.WaitFor("[label] Looking for an opponent (10 + 0 min)…");
        using var black = Runs.Start(Runs.NewPrefs(), "Chess.dll", "-chess-server", url);
        black.Send("button Skip\nbutton Options\nbutton Online\nbutton Quick match\n");
        black.WaitFor("[label] Playing Black against");
        white.WaitFor("[label] Playing White against");
        white.Send("button Hide options\nclick e2\nclick e4\n");
        black.WaitFor("[label] Your move (Black).");
    }

    [Fact]
    public void PrivateGameByCodeEndsByResignationForBothAndIsInTheHistory()
    {
        int port = FreePort();
        var url = "ws://127.0.0.1:" + port;
        using var server = Runs.Start(Runs.NewPrefs(), "ChessServer.dll", port.ToString());
        server.WaitFor("chess server on " + url);
        using var white = Runs.Start(Runs.NewPrefs(), "Chess.dll", "-chess-server", url);
        white.Send("button Skip\nbutton Options\nbutton Online\nbutton Create game\n");
        white.WaitFor(". Tell your opponent to join with it.");
        var code = Regex.Match(white.Output, @"Game code (\d{4})\.").Groups[1].Value;
        using var black = Runs.Start(Runs.NewPrefs(), "Chess.dll", "-chess-server", url);
        black.Send("button Skip\nbutton Options\nbutton Online\nbutton Join\n");
        black.WaitFor("[label] Enter the 4-digit code your opponent sees.");
        black.Send($"click 192 419\ntype {code}\nbutton Join\n");
        black.WaitFor($"[label] Playing Black against");
        white.WaitFor($"Game {code}.");
        black.Send("button Resign\n");
        black.WaitFor("[label] Black resigned. White wins. You lose.");
        white.WaitFor("[label] Black resigned. White wins. You win!");
        white.Send("button My games\n");
        white.WaitFor("[label] Won vs Player ");
    }

    [Fact]
    public void UnreachableServerShowsTheClientsError()
    {
        var server = "ws://127.0.0.1:" + FreePort();
        var output = Runs.Run(Runs.NewPrefs(), "button Skip\nbutton Options\nbutton Online\nbutton Quick match\nframes 90\n", "-chess-server", server);
        Assert.Contains("[label] Looking for an opponent…", output);
        Assert.Contains($"[label] Could not reach the server ({server}).", output);
    }
}
