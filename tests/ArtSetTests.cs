using System;
using System.IO;
using UnityEngine;
using Xunit;

// PlayerPrefs is one store for the whole process, so test classes that point it at their own folder run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The art-selection job: cycling the piece set is announced and the choice is read back at the next start.
public class ArtSetTests
{
    [Fact]
    public void CycledPieceSetIsAnnouncedAndKeptForTheNextStart()
    {
        var dir = Path.Combine(Path.GetTempPath(), "chess-prefs-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("UNITY_PREFS_DIR", dir);
        PlayerPrefs.Reload();
        var art = ScriptableObject.CreateInstance<ChessArtSet>();
        art.pieceSets = new[] { new ChessArtSet.PieceSet { name = "Classic" }, new ChessArtSet.PieceSet { name = "Wood" } };
        int changed = 0;
        Action count = () => changed++;
        ChessArtSet.SelectionChanged += count;

        Assert.Equal("Classic", art.PieceSetName);
        art.CyclePieceSet(-1);
        ChessArtSet.SelectionChanged -= count;

        PlayerPrefs.Reload(); // what the next start sees: only what was saved to disk
        Assert.Equal(1, changed);
        Assert.Equal("Wood", art.PieceSetName);
        Assert.Equal("Classic", ChessArtSet.Load().BoardName); // the shipped asset, board choice untouched
    }
}
