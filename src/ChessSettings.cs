/*
 * Every getter reads PlayerPrefs afresh, with a default for an unset key. Every change goes
 * through Set, which writes the value, saves it to disk and raises Changed so listeners can
 * redraw.
 */
using System;
using UnityEngine;

// The preferences that are not about the game: how big the words are, the highlight palette, whether moves are
// read aloud, handedness and reporting. Saved between runs, and watched by anything that draws from them.
public static class ChessSettings
{
    /// <summary>
    /// Ordered smallest first; the stored preference is an index into this array.
    /// </summary>
    public static readonly (string Name, float Factor)[] TextSizes =
    {
        ("Normal", 1.0f), ("Large", 1.2f), ("Larger", 1.4f),
    };

    const string TextSizePref = "chess.textSize";
    const string PalettePref = "chess.palette";
    const string SpeakPref = "chess.speakMoves";
    const string LeftHandedPref = "chess.leftHanded";
    const string ReportsPref = "chess.sendReports";

    public static event Action Changed;

    public static int TextSizeIndex
    {
        // Clamped so any stored value outside the table picks the nearest end.
        get { return Mathf.Clamp(PlayerPrefs.GetInt(TextSizePref, 0), 0, TextSizes.Length - 1); }
    }

    public static float TextScale
    {
        get { return TextSizes[TextSizeIndex].Factor; }
    }

    public static string TextSizeName
    {
        get { return TextSizes[TextSizeIndex].Name; }
    }

    // True for the colour-blind palette; false for the standard one.
    public static bool ColorBlind
    {
        get { return PlayerPrefs.GetInt(PalettePref, 0) == 1; }
    }

    public static string PaletteName
    {
        get { return ColorBlind ? "Colour-blind" : "Standard"; }
    }

    public static bool SpeakMoves
    {
        get { return PlayerPrefs.GetInt(SpeakPref, 0) == 1; }
    }

    public static bool LeftHanded
    {
        get { return PlayerPrefs.GetInt(LeftHandedPref, 0) == 1; }
    }

    // On until the player turns it off (see ChessReporter).
    public static bool SendReports
    {
        get { return PlayerPrefs.GetInt(ReportsPref, 1) == 1; }
    }

    public static void CycleTextSize(int step)
    {
        // The double modulo keeps a backward step in range: from index 0 with step −1, (−1 % 3 +
        // 3) % 3 = 2, which wraps to Larger.
        Set(TextSizePref, ((TextSizeIndex + step) % TextSizes.Length + TextSizes.Length) % TextSizes.Length);
    }

    public static void ToggleColorBlind()
    {
        Set(PalettePref, ColorBlind ? 0 : 1);
    }

    public static void ToggleSpeakMoves()
    {
        Set(SpeakPref, SpeakMoves ? 0 : 1);
    }

    public static void ToggleLeftHanded()
    {
        Set(LeftHandedPref, LeftHanded ? 0 : 1);
    }

    public static void ToggleSendReports()
    {
        Set(ReportsPref, SendReports ? 0 : 1);
    }

    static void Set(string pref, int value)
    {
        PlayerPrefs.SetInt(pref, value);
        // Saved on every change rather than at quit, so a setting survives the app being killed.
        PlayerPrefs.Save();
        Changed?.Invoke();
    }
}
