/*
 * Listens to the game controller's move and game-end events and, when the spoken-moves setting is
 * on, turns each into a short phrase for Say. Describe builds the phrase from the move, its type
 * flags and the piece. Say runs the phrase through a PowerShell process, stopping the previous
 * utterance first.
 */
using System;
using System.Diagnostics;
using ChessDotNet;
using ChessDotNet.Pieces;
using UnityEngine;

// Reads moves and game results aloud with the Windows speech synthesizer when spoken moves are on.
public class ChessSpeech : MonoBehaviour
{
    public static ChessSpeech Instance { get; private set; }

    ChessGameController _controller;
    Process _say;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        _controller = ChessGameController.Instance;
        if (_controller == null) return;
        _controller.MovePlayed += OnMovePlayed;
        // The result is read out too.
        _controller.GameEnded += OnGameEnded;
    }

    void OnDestroy()
    {
        if (_controller != null)
        {
            _controller.MovePlayed -= OnMovePlayed;
            _controller.GameEnded -= OnGameEnded;
        }
        _say?.Dispose();
        if (Instance == this) Instance = null;
    }

    void OnMovePlayed(Move move, MoveType type)
    {
        if (!ChessSettings.SpeakMoves) return;
        var game = _controller.Game;
        // Reads the game as it stands when the event arrives: the piece now on the destination
        // square, and whether the side whose turn it is has been checked or mated.
        string phrase = Describe(move, type, game.GetPieceAt(move.NewPosition));
        // Checkmate is tested first, since a mated side is also in check.
        if (game.IsCheckmated(game.WhoseTurn)) phrase += ", checkmate";
        else if (game.IsInCheck(game.WhoseTurn)) phrase += ", check";
        Say(phrase);
    }

    void OnGameEnded()
    {
        if (ChessSettings.SpeakMoves && _controller.TryGetResult(out var headline, out var detail))
            Say(headline + " " + detail);
    }

    // bishop takes e4     queen to h7     knight to f3     pawn takes d4, promotes to queen
    public static string Describe(Move move, MoveType type, Piece moved)
    {
        if ((type & MoveType.Castling) != 0)
            return move.NewPosition.File > move.OriginalPosition.File ? "Castles kingside" : "Castles queenside";

        string square = move.NewPosition.ToString().ToLowerInvariant();
        bool takes = (type & (MoveType.Capture | MoveType.EnPassant)) != 0;
        if (move.Promotion != null)
            return $"Pawn {(takes ? "takes " : "to ")}{square}, promotes to {Name(char.ToUpperInvariant(move.Promotion.Value))}";

        string name = moved is King ? "King" : moved is Queen ? "Queen" : moved is Rook ? "Rook"
                    : moved is Bishop ? "Bishop" : moved is Knight ? "Knight" : "Pawn";
        return $"{name} {(takes ? "takes" : "to")} {square}";
    }

    static string Name(char promotion)
    {
        switch (promotion)
        {
            case 'Q': return "queen";
            case 'R': return "rook";
            case 'B': return "bishop";
            case 'N': return "knight";
            default: return "queen";
        }
    }

    public void Say(string text)
    {
        try
        {
            // Windows' speech synthesis through PowerShell; where it is missing, only a warning is logged.
            if (_say != null && !_say.HasExited) _say.Kill();
            _say?.Dispose();
            var unquoted = text.Replace("'", "").Replace("\"", "");
            var info = new ProcessStartInfo(
                "powershell.exe",
                "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"Add-Type -AssemblyName System.Speech; " +
                "$s = New-Object System.Speech.Synthesis.SpeechSynthesizer; $s.Rate = 1; $s.Speak($env:CHESS_SAY_TEXT)\"")
            { UseShellExecute = false, CreateNoWindow = true };
            // The phrase reaches the command through an environment variable that the command
            // reads, instead of being spliced into the command string.
            info.EnvironmentVariables["CHESS_SAY_TEXT"] = unquoted;
            _say = Process.Start(info);
        }
        catch (Exception e) { UnityEngine.Debug.LogWarning("Chess speech: " + e.Message); }
    }
}
