using System.Text.RegularExpressions;
using Xunit;

// Online play against the server stand-in on this machine, and against a server that is not there.
public class OnlineTests
{
    // The server stand-in on a free port, and its address.
    static Session Server(out string url)
    {
        int port = Runs.FreePort();
        url = "ws://127.0.0.1:" + port;
        var server = Runs.Start(Runs.NewPrefs(), "ChessServer.dll", port.ToString());
        server.WaitFor("chess server on " + url);
        return server;
    }

    // A game with settings of its own, pointed at the server, its Online tab open and one button pressed.
    static Session Player(string url, string button)
    {
        var player = Runs.Start(Runs.NewPrefs(), "Chess.dll", "-chess-server", url);
        player.Send($"button Skip\nbutton Options\nbutton Online\nbutton {button}\n");
        return player;
    }

    [Fact]
    public void TwoPlayersPairByQuickMatchSeeEachOthersMovesAndDrawByRepetition()
    {
        using var server = Server(out var url);
        using var white = Player(url, "Quick match");
        white.WaitFor("[label] Looking for an opponent (10 + 0 min)…");
        using var black = Runs.Start(Runs.NewPrefs(), "Chess.dll", "-chess-phone", "-chess-quickmatch", "-chess-server", url);
        white.WaitFor("[label] Playing White against");
        white.Send("button Hide options\n");

        // The knights go out and back twice: the third time the start stands is a draw by repetition.
        // Each move is waited for in the Black phone's move list.
        string[] moves = { "g1f3", "g8f6", "f3g1", "f6g8", "g1f3", "g8f6", "f3g1", "f6g8" };
        var list = "[ui]";
        for (int i = 0; i < moves.Length; i++)
        {
            (i % 2 == 0 ? white : black).Send($"frames 30\nclick {moves[i][..2]}\nclick {moves[i][2..]}\n");
            // The phone lists them as "1. Nf3 Nf6   2. Ng1 …".
            list += i == 0 ? " 1." : i % 2 == 0 ? $"   {i / 2 + 1}." : "";
            list += " N" + moves[i][2..];
            black.WaitFor(list + "\n");
        }
        white.WaitFor("[label] Draw by repetition.");
        // The Black phone has rank 8 in the bottom-left cell.
        black.Send("show\n");
        black.WaitFor("[ui] 8  @ 68 1275");
    }

    [Fact]
    public void PrivateGameByCodeEndsByResignationForBothAndIsInTheHistory()
    {
        using var server = Server(out var url);
        using var white = Player(url, "Create game");
        white.WaitFor(". Tell your opponent to join with it.");
        var code = Regex.Match(white.Output, @"Game code (\d{4})\.").Groups[1].Value;
        using var black = Player(url, "Join");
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
        var server = "ws://127.0.0.1:" + Runs.FreePort();
        var output = Runs.Run(Runs.NewPrefs(), "button Skip\nbutton Options\nbutton Online\nbutton Quick match\nframes 90\n", "-chess-server", server);
        Assert.Contains("[label] Looking for an opponent…", output);
        Assert.Contains($"[label] Could not reach the server ({server}).", output);
    }
}
