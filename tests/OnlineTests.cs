using System.Net;
using System.Net.Sockets;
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
    public void UnreachableServerShowsTheClientsError()
    {
        var server = "ws://127.0.0.1:" + FreePort();
        var output = Runs.Run(Runs.NewPrefs(), "button Skip\nbutton Options\nbutton Online\nbutton Quick match\nframes 90\n", "-chess-server", server);
        Assert.Contains("[label] Looking for an opponent…", output);
        Assert.Contains($"[label] Could not reach the server ({server}).", output);
    }
}
