using Xunit;

// The headset start (-vr): the rig is built, a ray at the board moves a piece, panel buttons do their jobs.
public class VrTests
{
    [Fact]
    public void VrRigMovesPiecesByRayAndPanelButtonsWork()
    {
        var output = Runs.Run(Runs.NewPrefs(), "button Skip\nclick e2\nclick e4\nframes 5\nbutton Board\nbutton New game\nframes 5\n", "-vr");
        Assert.Contains("click: Selected e4 (accepted)", output);
        Assert.Contains("[3d] Wood", output);
        Assert.Contains("New game. Your move (White).", output.Substring(output.IndexOf("[3d] Wood")));
    }
}
