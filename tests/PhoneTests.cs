using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The phone start (-chess-phone): taps and drags on the board, the promotion chooser, the menu's
// buttons, and settings kept for the next start.
public class PhoneTests
{
    [Fact]
    public void PhoneBoardPlaysTapsAndDragsAndTheMenuChoicesLast()
    {
        var prefs = Runs.NewPrefs();
        var first = Runs.Run(prefs, "button Skip\nclick e2\nclick e4\nframes 150\ndrag g1 f2\nframes 5\n" +
                                    "button Menu\nclick 985 614\nclick 985 734\nbutton Close\nframes 2\n", "-chess-phone");
        Assert.Contains("[ui] 1. e4", first);
        Assert.Matches(@"2\. Nf3", first);
        Assert.Contains("[ui] Black · Master", first);

        var next = Runs.Run(prefs, "click g7\nclick h8\nbutton wN\nbutton Menu\nframes 2\nshow\n",
            "-chess-phone", "-chess-moves", "h2h4,g7g5,h4g5,h7h6,g5h6,f8g7,h6g7,g8f6");
        Assert.Contains("[ui] Promote to", next);
        Assert.Contains("5. gxh8=N", next);
        Assert.Contains("[ui] 15 + 10 min", next);
    }

    [Fact]
    public void FlippedPhoneBoardKeepsA1Dark()
    {
        var board = ChessPhoneBoard.Create(new GameObject("Canvas").transform);
        board.SetFlipped(true);
        // The first square is a1, now in the top-right cell.
        Assert.Equal(ChessPhoneKit.DarkSquare, board.transform.Find("Squares").GetChild(0).GetComponent<Image>().color);
    }
}
