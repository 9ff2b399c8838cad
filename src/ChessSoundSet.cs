/*
 * Holds the game's clips as fields of an asset loaded from Resources: arrays for sounds chosen
 * among several, and single clips for one-off events.
 */
using UnityEngine;

// Everything the game can say out loud, kept on a ScriptableObject loaded from Resources. A missing entry is
// silence on that event, never an error.
public class ChessSoundSet : ScriptableObject
{
    public const string ResourcePath = "ChessSoundSet";

    public AudioClip[] place = new AudioClip[0];
    public AudioClip[] capture = new AudioClip[0];
    public AudioClip[] music = new AudioClip[0];   // the rotation the in-game music plays through
    public AudioClip check;
    public AudioClip clock;
    public AudioClip tick;
    public AudioClip invalid;
    public AudioClip click;
    public AudioClip hover;
    public AudioClip matched;
    public AudioClip win;
    public AudioClip lose;
    public AudioClip draw;

    static ChessSoundSet s_Loaded;

    // Looked up once and remembered: the scene asks for a clip on virtually every move.
    public static ChessSoundSet Load()
    {
        // Unity's bool test of an object is false for null, so when the asset is missing nothing
        // is cached and the next call tries loading again.
        return s_Loaded = s_Loaded ? s_Loaded
                                   : Resources.Load<ChessSoundSet>(ResourcePath);
    }
}
