using System;
using System.IO;
using UnityEngine;
using Xunit;

// The settings job: a change is saved at once and a later start reads it back from PlayerPrefs.
public class SettingsTests
{
    [Fact]
    public void ChangedSettingsAreReadBackAtTheNextStart()
    {
        var dir = Path.Combine(Path.GetTempPath(), "chess-prefs-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("UNITY_PREFS_DIR", dir);
        PlayerPrefs.Reload();
        int changed = 0;
        ChessSettings.Changed += () => changed++;

        ChessSettings.CycleTextSize(-1);
        ChessSettings.ToggleColorBlind();
        ChessSettings.ToggleSendReports();

        PlayerPrefs.Reload(); // what the next start sees: only what was saved to disk
        Assert.Equal(3, changed);
        Assert.Equal("Larger", ChessSettings.TextSizeName);
        Assert.Equal("Colour-blind", ChessSettings.PaletteName);
        Assert.False(ChessSettings.SendReports);
        Assert.False(ChessSettings.SpeakMoves);
    }
}
