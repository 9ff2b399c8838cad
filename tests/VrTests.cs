using System;
using System.Collections.Generic;
using System.IO;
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

    [Fact]
    public void CreditsPageWrapsAnAddOnsLongLink()
    {
        // The shipped resources, with an add-on pack whose credit ends in a link longer than a line.
        var resources = Directory.CreateDirectory(Runs.NewPrefs()).FullName;
        foreach (var entry in Directory.GetFileSystemEntries(Path.Combine(AppContext.BaseDirectory, "Resources")))
            File.CreateSymbolicLink(Path.Combine(resources, Path.GetFileName(entry)), entry);
        Directory.CreateDirectory(Path.Combine(resources, "Addons"));
        File.WriteAllText(Path.Combine(resources, "Addons", "Hall.json"),
            "{\"credits\":[\"Hall by Example Museum (CC BY 4.0): https://example.org/" + new string('x', 90) + "\"]}");
        using var game = Runs.Start(new Dictionary<string, string> { ["UNITY_RESOURCES_DIR"] = resources }, Runs.NewPrefs(), "Chess.dll", "-vr");
        game.Send("button Skip\nbutton Settings\nbutton Credits\nframes 3\nbutton More\n");
        game.WaitFor("\n   https://example.org/" + new string('x', 51) + "\n   " + new string('x', 39) + "\n");
    }
}
