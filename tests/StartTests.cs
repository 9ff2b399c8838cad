using UnityEngine;
using Xunit;

// The start: ChessBootstrap builds the desktop scene, and typed lines reach the game.
public class StartTests
{
    [Fact]
    public void DesktopStartBuildsTheSceneAndTakesClicks()
    {
        Game.Start();
        Assert.NotNull(Object.FindAnyObjectByType<ChessGameController>());
        Assert.NotNull(Object.FindAnyObjectByType<ChessBoardView>());
        Assert.NotNull(Object.FindAnyObjectByType<ChessHud>());
        Assert.Equal("MainCamera", Camera.main.tag);
        Assert.True(Game.Shows("Take back"));

        Game.Line("click e2");
        Assert.Equal("Selected e2 (accepted).", ChessClickRouter.LastClick);
    }
}
