/*
 * Each test starts the game inside this process through Game, drives it with runner lines (HUD
 * buttons by label, clicks on squares, keys, frame counts) and then checks the controller, the
 * clock, the camera or the text the HUD drew. Game.Start gives every test fresh settings and an
 * emptied scene. The one exception is the last step of the clock test, which writes a prefs file
 * and then launches the game as a separate process.
 */
using System.IO;
using System.Linq;
using ChessDotNet;
using UnityEngine;
using Xunit;

// The desktop jobs as a user does them through the runner: HUD buttons by label, clicks on squares.
public class DesktopTests
{
    /// <summary>
    /// The property reads Instance on every access rather than caching it, so each test sees the
    /// controller created by its own start.
    /// </summary>
    static ChessGameController Controller => ChessGameController.Instance;

    /// <summary>
    /// The square object is found by the name Square_ plus the square, as in Square_a1. If no
    /// object has that name, Find returns null and the chain throws.
    /// </summary>
    static Color SquareColor(string square) => GameObject.Find("Square_" + square).GetComponent<Renderer>().sharedMaterial.color;

    [Fact]
    public void ClickedMoveIsPlayedSoundedAndAnsweredWhileWrongClicksAreRefused()
    {
        Game.Start();
        // The plain board has a1 dark and b1 light.
        Assert.True(SquareColor("a1").r < SquareColor("b1").r);
        // A fresh start shows the tutorial, which the tutorial test steps through. Skip dismisses
        // it before the board is clicked.
        Game.Line("button Skip");
        Game.Line("click e4");
        Assert.Equal("Empty square. Select one of your pieces.", Controller.Status);
        // e7 holds a Black piece, so White cannot select it, and the router records the click as
        // rejected.
        Game.Line("click e7");
        Assert.Equal("Selected e7 (rejected).", ChessClickRouter.LastClick);

        // e5 is not a legal target from e2, so the second click plays nothing and the history
        // stays empty.
        Game.Line("click e2");
        Game.Line("click e5");
        Assert.Empty(Controller.MoveHistory);

        Game.Line("click e2");
        Game.Line("click e4");
        Assert.Equal("e2e4", Controller.MoveHistory[0]);
        // The test waits up to 30 frames for the placing sound.
        Assert.True(Game.Until(() => AudioSource.LastPlayed == "place", 30));
        // The test waits, by default up to 600 frames, until the engine's reply is the second
        // history entry and the engine has stopped thinking.
        Assert.True(Game.Until(() => Controller.MoveHistory.Count == 2 && !Controller.EngineThinking));
        Assert.Equal(Player.White, Controller.Game.WhoseTurn);
        Assert.True(Game.Shows("Your move (White)."));
    }

    [Fact]
    public void PromotionPickerPlacesTheChosenPiece()
    {
        Game.StartTwoPlayer();
        // The h-pawn captures its way up to g7, then takes the h8 rook. Reaching the eighth rank
        // opens the picker instead of recording a move.
        Game.Moves("h2h4", "g7g5", "h4g5", "h7h6", "g5h6", "f8g7", "h6g7", "g8f6", "g7h8");
        Assert.True(Game.Shows("Promote pawn to:"));
        Game.Line("button Knight");
        // The chosen piece becomes the fifth UCI character, n for a knight.
        Assert.Equal("g7h8n", Controller.MoveHistory.Last());
        Assert.IsType<ChessDotNet.Pieces.Knight>(Controller.Game.GetPieceAt(new Position("h8")));
    }

    [Fact]
    public void MateShowsTheResultAndTakeBackAndNewGameUndoIt()
    {
        Game.StartTwoPlayer();
        Game.Moves("f2f3", "e7e5", "g2g4", "d8h4");
        Assert.True(Game.Shows("Checkmate!") && Game.Shows("Black wins."));

        // Take back removes only the mating move, so four moves become three and the game is no
        // longer over.
        Game.Line("button Take back");
        Assert.Equal(3, Controller.MoveHistory.Count);
        Assert.False(Controller.IsGameOver());
        Assert.False(Game.Shows("Checkmate!"));

        // New game sits on the options panel, so Options is pressed first.
        Game.Line("button Options");
        Game.Line("button New game");
        Assert.Empty(Controller.MoveHistory);
        Assert.True(Game.Shows("New game. White to move."));
    }

    [Fact]
    public void ClockRunsForTheSideToMoveAndLosesOnTime()
    {
        Game.StartTwoPlayer();
        Game.Moves("e2e4");
        var clock = ChessClock.Instance;
        Assert.Equal(Player.Black, clock.Running);
        Assert.Equal(600f, clock.WhiteSeconds);
        // With each frame counting 60 seconds, Black's time runs out within the 20 frames allowed.
        // The finally block puts back 1/30 s so later tests don't run with fast frames.
        Host.FrameSeconds = 60f;
        try { Assert.True(Game.Until(() => Controller.LostOnTime == Player.Black, 20)); }
        finally { Host.FrameSeconds = 1f / 30f; }
        // One more frame lets the HUD draw the result before Shows reads what was drawn.
        Game.Frames(1);
        Assert.True(Game.Shows("Out of time") && Game.Shows("White wins."));
        Assert.False(Controller.CanTakeBack);

        // After a preset of one move Black's clock runs, and takes the increment when the engine moves.
        var prefs = Directory.CreateDirectory(Runs.NewPrefs()).FullName;
        // The prefs file holds one key and value per line, separated by a tab: the tutorial marked
        // done and a time control setting.
        System.IO.File.WriteAllText(Path.Combine(prefs, "prefs.txt"), "chess.tutorialDone\t1\nchess.timeControl\t4\n");
        // Run sends the lines followed by quit and returns all output. The regex wants Black at
        // 15:01 to 15:10 after 300 frames, above fifteen minutes, which the increment added after
        // Black's move accounts for.
        Assert.Matches(@"Black 15:(0[1-9]|10)", Runs.Run(prefs, "frames 300\n", "-chess-moves", "e2e4"));
    }

    [Fact]
    public void TutorialStepsAdvanceWithNextAndTheFirstMove()
    {
        Game.Start();
        Assert.True(Game.Shows("1 / 6"));
        Game.Line("button Next");
        Assert.True(Game.Shows("2 / 6"));
        Game.Line("click e2");
        Assert.True(Game.Shows("3 / 6"));
        Game.Line("click e4");
        // After e4 the test waits for step 5 instead of checking at once.
        Assert.True(Game.Until(() => Game.Shows("5 / 6")));
        Game.Line("button Next");
        Assert.True(Game.Shows("6 / 6"));
        // Done closes the tutorial, so no step counter is drawn any more.
        Game.Line("button Done");
        Assert.False(Game.Shows("6 / 6"));
    }

    [Fact]
    public void HelpTabListsTheCredits()
    {
        Game.Start();
        Game.Line("button Skip");
        Game.Line("button Options");
        // The Help tab is reached through the options panel.
        Game.Line("button Help");
        Assert.True(Game.Shows("Credits"));
        Assert.True(Game.Shows("Chess engine: Stockfish"));
    }

    [Fact]
    public void CameraFlipsSidesOnFAndResetsOnR()
    {
        Game.Start();
        var start = Camera.main.transform.position;
        Game.Line("key F");
        // The 90 frames give the camera time to finish its turn before the distance is measured.
        Game.Frames(90);
        Assert.True(Vector3.Distance(start, Camera.main.transform.position) > 1f);
        Game.Line("key R");
        Game.Frames(90);
        Assert.True(Vector3.Distance(start, Camera.main.transform.position) < 0.1f);
    }
}
