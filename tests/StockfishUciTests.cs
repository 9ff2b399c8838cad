using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The engine link against the real Stockfish: moves, scores, cancelling, and a missing binary.
public class StockfishUciTests
{
    const string StartFen = "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";
    static readonly Regex UciMove = new Regex("^[a-h][1-8][a-h][1-8][qrbn]?$");

    [Fact]
    public async Task StartPositionGivesALegalLookingMove()
    {
        using var engine = new StockfishUci();
        Assert.True(await engine.StartAsync(CancellationToken.None), engine.LastError);
        var uci = await engine.BestMoveAsync(StartFen, new List<string>(), 50, 0, CancellationToken.None);
        Assert.Matches(UciMove, uci);
    }

    [Fact]
    public async Task MateInOneIsFound()
    {
        using var engine = new StockfishUci();
        Assert.True(await engine.StartAsync(CancellationToken.None), engine.LastError);
        // Back-rank mate: Ra8#.
        Assert.Equal("a1a8", await engine.BestMoveAsync("6k1/5ppp/8/8/8/8/8/R5K1 w - - 0 1", new List<string>(), 100, 20, CancellationToken.None));

        // Scholar's mate from the start position: Qxf7#, a mate in 1 for White to move.
        var moves = new List<string> { "e2e4", "e7e5", "f1c4", "b8c6", "d1h5", "g8f6" };
        var a = (await engine.AnalyzeAsync(moves, 8, CancellationToken.None)).Value;
        Assert.Equal("h5f7", a.BestMove);
        Assert.Equal(1, a.Mate);

        // After it Black is mated: mate 0 for the side to move and no best move.
        moves.Add("h5f7");
        a = (await engine.AnalyzeAsync(moves, 8, CancellationToken.None)).Value;
        Assert.Equal(0, a.Mate);
        Assert.Null(a.BestMove);
    }

    [Fact]
    public async Task QueenUpFavoursThatSide()
    {
        using var engine = new StockfishUci();
        // 3.Qxf7+?? Kxf7: Black is a queen up and White is to move, so the score is well below 0.
        var a = (await engine.AnalyzeAsync(new List<string> { "e2e4", "e7e5", "d1h5", "b8c6", "h5f7", "e8f7" }, 10, CancellationToken.None)).Value;
        Assert.Null(a.Mate);
        Assert.True(a.Centipawns < -500, "score " + a.Centipawns);
        Assert.Matches(UciMove, a.BestMove);
    }

    [Fact]
    public async Task CancelledSearchLeavesTheEngineUsable()
    {
        using var engine = new StockfishUci();
        using var cts = new CancellationTokenSource(200);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.AnalyzeAsync(new List<string>(), 60, cts.Token));
        var a = await engine.AnalyzeAsync(new List<string> { "e2e4" }, 6, CancellationToken.None);
        Assert.Matches(UciMove, a.Value.BestMove);
    }

    [Fact]
    public async Task MissingBinaryIsReportedNotThrown()
    {
        var saved = Environment.GetEnvironmentVariable("STOCKFISH_PATH");
        Environment.SetEnvironmentVariable("STOCKFISH_PATH", "/nonexistent/stockfish");
        try
        {
            using var engine = new StockfishUci();
            // The controller shows "Engine error: " + LastError; the coach gets a null analysis.
            Assert.False(await engine.StartAsync(CancellationToken.None));
            Assert.False(string.IsNullOrEmpty(engine.LastError));
            Assert.Null(await engine.AnalyzeAsync(new List<string>(), 5, CancellationToken.None));
        }
        finally { Environment.SetEnvironmentVariable("STOCKFISH_PATH", saved); }
    }
}
