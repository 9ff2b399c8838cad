/*
 * Holds the game's art as fields of an asset loaded from Resources: the board designs and piece sets
 * to choose among, the clock model, the table wood and models, the VR hand and the post-processing
 * resources. The chosen board and piece set are saved by name in PlayerPrefs, and every change
 * raises SelectionChanged so the views rebuild.
 */
using System.Collections.Generic;
using ChessDotNet;
using UnityEngine;

// Everything the game draws that isn't built from primitives, kept on a ScriptableObject loaded from Resources.
// A missing entry falls back to the primitive art, never an error.
public class ChessArtSet : ScriptableObject
{
    public const string ResourcePath = "ChessArtSet";

    [System.Serializable]
    public class BoardOption
    {
        public string name;
        public GameObject prefab;   // null leaves the primitive frame
        public bool fitted;         // squares already on the 8x8 grid, surface at height 0
    }

    [System.Serializable]
    public class PieceSet
    {
        public string name;
        // In PieceOrder; a missing entry is drawn as a primitive piece.
        public GameObject[] white = new GameObject[0];
        public GameObject[] black = new GameObject[0];
    }

    public BoardOption[] boards = new BoardOption[0];
    public PieceSet[] pieceSets = new PieceSet[0];
    public GameObject clock;
    public Material tableWood;
    public ChessTableModel[] tables = new ChessTableModel[0];
    public GameObject vrHand;
    public Object postProcessResources;

    const string BoardPref = "chess.board";
    const string PieceSetPref = "chess.pieceSet";
    static readonly string[] PieceOrder = { "Pawn", "Knight", "Bishop", "Rook", "Queen", "King" };

    // Raised after the board or piece-set choice changed.
    public static event System.Action SelectionChanged;

    static ChessArtSet s_Loaded;

    // Looked up once and remembered, like ChessSoundSet: views ask for it every frame.
    public static ChessArtSet Load()
    {
        return s_Loaded = s_Loaded ? s_Loaded
                                   : Resources.Load<ChessArtSet>(ResourcePath);
    }

    public IReadOnlyList<ChessTableModel> AllTables => tables;

    public BoardOption CurrentBoard => boards.Length == 0 ? null : boards[Selected(BoardPref, boards.Length, i => boards[i].name)];
    public string BoardName => CurrentBoard != null ? CurrentBoard.name : "";

    PieceSet CurrentPieceSet => pieceSets.Length == 0 ? null : pieceSets[Selected(PieceSetPref, pieceSets.Length, i => pieceSets[i].name)];
    public string PieceSetName => CurrentPieceSet != null ? CurrentPieceSet.name : "";

    // The current set's model for a piece, or null for the primitive one.
    public GameObject PrefabFor(Piece piece)
    {
        var set = CurrentPieceSet;
        if (set == null) return null;
        var row = piece.Owner == Player.White ? set.white : set.black;
        int i = System.Array.IndexOf(PieceOrder, piece.GetType().Name);
        return i >= 0 && i < row.Length ? row[i] : null;
    }

    public void CycleBoard(int step)
    {
        Cycle(BoardPref, boards.Length, i => boards[i].name, step);
    }

    public void CyclePieceSet(int step)
    {
        Cycle(PieceSetPref, pieceSets.Length, i => pieceSets[i].name, step);
    }

    // The saved name's position; an unknown or unset name picks the first entry.
    static int Selected(string pref, int count, System.Func<int, string> name)
    {
        string wanted = PlayerPrefs.GetString(pref, "");
        for (int i = 0; i < count; i++)
            if (name(i) == wanted) return i;
        return 0;
    }

    static void Cycle(string pref, int count, System.Func<int, string> name, int step)
    {
        if (count == 0) return;
        // Wraps both ways: from 0 with step -1 and 3 entries, (-1 % 3 + 3) % 3 = 2.
        int next = ((Selected(pref, count, name) + step) % count + count) % count;
        // The name is saved rather than the index, so the choice survives a change in the order.
        PlayerPrefs.SetString(pref, name(next));
        PlayerPrefs.Save();
        SelectionChanged?.Invoke();
    }
}
