/*
 * Drives ChessGame directly, with moves built from UCI text and MakeMove told each move is already
 * validated. The tests then check the returned MoveType flags, board contents, SAN and FEN. They
 * cover castling, en passant, promotion, ends of the game and refused moves. Perft counts leaf
 * moves to a fixed depth from four positions, rebuilding a game from FEN for every move it plays.
 */
using ChessDotNet;
using ChessDotNet.Pieces;
using Xunit;

// The rules job: the ChessDotNet stand-in plays chess by the rules, driven as the game controller drives it
// (UCI text through Move, MakeMove with alreadyValidated, the checks it asks after each move).
public class RulesTests
{
    /// <summary>
    /// A fifth character, as in a7a8n, becomes the promotion piece, and four-character text builds
    /// a move with none. The tests below still expect Invalid for illegal moves, even though true
    /// is passed as alreadyValidated.
    /// </summary>
    static MoveType Play(ChessGame game, string uci) =>
        game.MakeMove(uci.Length > 4
            ? new Move(uci.Substring(0, 2), uci.Substring(2, 2), game.WhoseTurn, uci[4])
            : new Move(uci.Substring(0, 2), uci.Substring(2, 2), game.WhoseTurn), true);

    static void PlayAll(ChessGame game, params string[] moves)
    {
        // The assert throws at the first rejected move, so no later move is played on a wrong
        // board.
        foreach (var uci in moves) Assert.NotEqual(MoveType.Invalid, Play(game, uci));
    }

    [Fact]
    public void CastlingMovesTheRookAndNeedsRightsAndSafeSquares()
    {
        var game = new ChessGame();
        PlayAll(game, "e2e4", "e7e5", "g1f3", "b8c6", "f1c4", "g8f6");
        var type = Play(game, "e1g1");
        Assert.True((type & MoveType.Castling) == MoveType.Castling);
        Assert.IsType<Rook>(game.GetPieceAt(new Position("F1")));
        Assert.Null(game.GetPieceAt(new Position("H1")));
        Assert.Equal("O-O", game.Moves[game.Moves.Count - 1].SAN);
        // After the six opening moves, f1 and g1 are empty. The FEN then shows Black to move, only
        // the kq rights left and a halfmove clock of 5, since e5 was followed by five piece moves
        // with no capture. The fullmove number is 4.
        Assert.Equal("r1bqkb1r/pppp1ppp/2n2n2/4p3/2B1P3/5N2/PPPP1PPP/RNBQ1RK1 b kq - 5 4", game.GetFen());

        // Queenside for Black, along the other rook's path.
        var black = new ChessGame("r3k2r/8/8/8/8/8/8/R3K2R b KQkq - 0 1");
        // The king goes two squares to c8, and the a8 rook lands on d8.
        Assert.NotEqual(MoveType.Invalid, Play(black, "e8c8"));
        Assert.IsType<Rook>(black.GetPieceAt(new Position("D8")));

        // Not through an attacked square (f1 under the rook on f8), nor out of check.
        Assert.Equal(MoveType.Invalid, Play(new ChessGame("5r1k/8/8/8/8/8/8/4K2R w K - 0 1"), "e1g1"));
        // The rook on e8 checks the king on e1, so castling is refused even with the K right
        // present.
        Assert.Equal(MoveType.Invalid, Play(new ChessGame("4r2k/8/8/8/8/8/8/4K2R w K - 0 1"), "e1g1"));

        // Rights go when the king walks, or when the rook is captured on its corner.
        var walked = new ChessGame("r3k2r/8/8/8/8/8/8/R3K2R w KQkq - 0 1");
        // The kings walk out and back, so the pieces stand as at the start but the rights are
        // gone.
        PlayAll(walked, "e1f1", "e8f8", "f1e1", "f8e8");
        Assert.Equal(MoveType.Invalid, Play(walked, "e1g1"));
        var taken = new ChessGame("r3k2r/8/8/8/8/8/6b1/R3K2R b KQkq - 0 1");
        PlayAll(taken, "g2h1");
        // After the bishop takes the h1 rook, White keeps only Q. The capture resets the halfmove
        // clock to 0, and Black's move raises the fullmove number to 2.
        Assert.Equal("r3k2r/8/8/8/8/8/8/R3K2b w Qkq - 0 2", taken.GetFen());
    }

    [Fact]
    public void EnPassantRemovesThePassedPawnOnlyRightAfterTheDoubleStep()
    {
        var game = new ChessGame();
        PlayAll(game, "e2e4", "a7a6", "e4e5", "d7d5");
        // The spaces make the match hit the en passant field, d6 after the double step, and not
        // the board field.
        Assert.Contains(" d6 ", game.GetFen());
        var type = Play(game, "e5d6");
        Assert.True((type & MoveType.EnPassant) == MoveType.EnPassant);
        // The passed pawn stood on d5, beside the target square rather than on it.
        Assert.Null(game.GetPieceAt(new Position("D5")));
        Assert.IsType<Pawn>(game.GetPieceAt(new Position("D6")));
        Assert.Equal("exd6", game.Moves[game.Moves.Count - 1].SAN);

        var late = new ChessGame();
        PlayAll(late, "e2e4", "a7a6", "e4e5", "d7d5", "h2h3", "h7h6");
        // One pair of moves in between is enough for the same capture to be refused.
        Assert.Equal(MoveType.Invalid, Play(late, "e5d6"));
    }

    [Fact]
    public void PromotionPlacesTheChosenPiece()
    {
        var game = new ChessGame("4k3/P7/8/8/8/8/8/4K3 w - - 0 1");
        var targets = game.GetValidMoves(new Position("A7"));
        Assert.Single(targets);
        // A single target comes back for a7 even though four pieces are possible. The piece is
        // supplied with the played move.
        Assert.Null(targets[0].Promotion); // the controller asks the player which piece
        // A king is not a promotion choice.
        Assert.Equal(MoveType.Invalid, Play(game, "a7a8k"));
        var type = Play(game, "a7a8n");
        Assert.True((type & MoveType.Promotion) == MoveType.Promotion);
        // File.A with rank 8 is the same square as A8.
        var knight = game.GetPieceAt(new Position(File.A, 8));
        Assert.IsType<Knight>(knight);
        Assert.Equal('N', knight.GetFenCharacter());
        Assert.Equal("a8=N", game.Moves[0].SAN);

        var black = new ChessGame("4k3/8/8/8/8/8/1p6/R3K3 b - - 0 1");
        // An upper-case Q is accepted for Black, and the queen placed is Black's, with FEN letter
        // q.
        Assert.NotEqual(MoveType.Invalid, Play(black, "b2a1Q"));
        Assert.Equal('q', black.GetPieceAt(new Position("A1")).GetFenCharacter());
        // The SAN shows the capture, the promotion and the check, since the a1 queen sees e1 along
        // an empty first rank.
        Assert.Equal("bxa1=Q+", black.Moves[0].SAN);
    }

    [Fact]
    public void EndsOfTheGame()
    {
        var fools = new ChessGame();
        PlayAll(fools, "f2f3", "e7e5", "g2g4", "d8h4");
        Assert.True(fools.IsInCheck(Player.White));
        Assert.True(fools.IsCheckmated(Player.White));
        Assert.False(fools.IsStalemated(Player.White));
        Assert.Equal("Qh4#", fools.Moves[3].SAN);

        // The queen on f7 and the king on g6 cover g8, g7 and h7, while h8 itself is not attacked.
        var stalemate = new ChessGame("7k/5Q2/6K1/8/8/8/8/8 b - - 0 1");
        Assert.True(stalemate.IsStalemated(Player.Black));
        Assert.False(stalemate.IsCheckmated(Player.Black));
        Assert.False(stalemate.IsInCheck(Player.Black));

        // King and bishop against a king is a draw. King and rook against a king is not, until the
        // halfmove clock reaches 100.
        Assert.True(new ChessGame("8/8/4k3/8/8/3BK3/8/8 w - - 0 1").IsDraw());
        Assert.False(new ChessGame("8/8/4k3/8/8/3RK3/8/8 w - - 0 1").IsDraw());
        Assert.True(new ChessGame("8/8/4k3/8/8/3RK3/8/8 w - - 100 80").IsDraw());
        var repeated = new ChessGame();
        PlayAll(repeated, "g1f3", "g8f6", "f3g1", "f6g8", "g1f3", "g8f6", "f3g1");
        // After seven moves the start position has stood twice. The eighth move, f6g8, makes it
        // three times.
        Assert.False(repeated.IsDraw());
        PlayAll(repeated, "f6g8");
        Assert.True(repeated.IsDraw());
    }

    [Fact]
    public void IllegalMovesAreRefusedAndLeaveTheGameAlone()
    {
        // The b4 bishop pins the d2 pawn to the e1 king, and the f8 rook holds the f-file.
        var game = new ChessGame("4kr2/8/8/8/1b6/8/3P4/4K3 w - - 0 1");
        var before = game.GetFen();
        Assert.Equal(MoveType.Invalid, Play(game, "d2d3"));                                     // pinned to the king
        Assert.Empty(game.GetValidMoves(new Position("D2")));
        Assert.Equal(MoveType.Invalid, Play(game, "e1f2"));                                     // into the rook's file
        // E8 to E7 is a Black move played while White is to move.
        Assert.Equal(MoveType.Invalid, game.MakeMove(new Move("E8", "E7", Player.Black), true)); // not its turn
        Assert.Equal(MoveType.Invalid, Play(game, "e1e3"));                                     // not how a king moves
        // None of the refused moves changed the FEN or recorded anything.
        Assert.Equal(before, game.GetFen());
        Assert.Empty(game.Moves);
    }

    [Theory]
    [InlineData("rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1", 3, 8902)]
    [InlineData("r3k2r/p1ppqpb1/bn2pnp1/3PN3/1p2P3/2N2Q1p/PPPBBPPP/R3K2R w KQkq - 0 1", 2, 2039)]
    [InlineData("8/2p5/3p4/KP5r/1R3p1k/8/4P1P1/8 w - - 0 1", 3, 2812)]
    [InlineData("r3k2r/Pppp1ppp/1b3nbN/nP6/BBP1P3/q4N2/Pp1P2PP/R2Q1RK1 w kq - 0 1", 3, 9467)]
    public void MoveCountsMatchKnownPositions(string fen, int depth, long expected)
    {
        // Each move is played on a game read back from the parent's FEN, so FEN in and out is walked too.
        Assert.Equal(expected, Perft(fen, depth));
    }

    static long Perft(string fen, int depth)
    {
        var game = new ChessGame(fen);
        // A position whose FEN does not read back unchanged fails here, before anything is
        // counted.
        Assert.Equal(fen, game.GetFen());
        long nodes = 0;
        // File values 0 to 7 together with ranks 1 to 8 cover all 64 squares.
        for (int f = 0; f < 8; f++)
            for (int r = 1; r <= 8; r++)
                foreach (var move in game.GetValidMoves(new Position((File)f, r)))
                {
                    // A pawn move to rank 1 or 8 is counted four times, once for each letter in
                    // QRBN. Any other move goes once through the single space, which passes null.
                    bool promotes = game.GetPieceAt(move.OriginalPosition) is Pawn && (move.NewPosition.Rank == 1 || move.NewPosition.Rank == 8);
                    foreach (var piece in promotes ? "QRBN" : " ")
                    {
                        // At depth 1 each move is counted without being played.
                        if (depth == 1) { nodes++; continue; }
                        // Each move gets a fresh game built from the parent FEN, so playing one
                        // move never affects the next.
                        var next = new ChessGame(fen);
                        var played = new Move(move.OriginalPosition, move.NewPosition, move.Player, promotes ? piece : null);
                        Assert.NotEqual(MoveType.Invalid, next.MakeMove(played, true));
                        nodes += Perft(next.GetFen(), depth - 1);
                    }
                }
        return nodes;
    }
}
