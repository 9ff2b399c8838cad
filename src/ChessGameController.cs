/*
 * Runs one chess game and keeps the ChessDotNet game, a list of UCI move strings and the UI-facing
 * selection and status in step with each other. A human move follows one path: TrySelect, then
 * TryApplyHumanMove (which may stop to ask for a promotion piece), then ApplyMove. An engine move
 * goes through MaybeEngineMove, and a network move through ApplyOnlineMove. Each of these paths
 * records the move, recomputes the status line and raises the move events through Played, which
 * announces the end once. NewGame, StartOnlineGame and TakeBack rebuild the game and the history
 * together, so the history's even indices stay White's half-moves. The clock, the online
 * coordinator and the coach call back in through PressClock, LoseOnTime, EndOnline and ShownGame.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ChessDotNet;
using ChessDotNet.Pieces;
using UnityEngine;

/// <summary>
/// Orchestrates a chess game: the rules engine (ChessDotNet), the Stockfish
/// opponent and the status/selection state the UI observes.
///
/// This component is UI-agnostic - it raises events and exposes state.
/// </summary>
public class ChessGameController : MonoBehaviour
{
    /// <summary>The single instance.</summary>
    public static ChessGameController Instance { get; private set; }

    //play-against-the-computer settings
    [Header("Engine")]
    /// <summary>When false the opponent is whoever else is at the PC; the board
    /// then offers both sides.</summary>
    public bool playAgainstEngine = true;

    /// <summary>The side the human plays. Reset to White on every new game and
    /// set to the seat's colour for an online game.</summary>
    public Player humanColor = Player.White;

    //two human players at one PC
    const string TwoPlayerPref = "chess.twoPlayer";

    // engine levels: the name shown to the player and the two strength
    // settings handed to the engine.
    public static readonly (string Name, int SkillLevel, int MoveMs)[] Levels =
    {
        ("Beginner",    0,  1),
        ("Easy",        4,  4),
        ("Medium",      10, 8),
        ("Hard",        16, 12),
        ("Master",      20, 16)
    };

    /// <summary>
    /// PlayerPrefs key for the saved index into Levels; LevelIndex reads it and CycleLevel writes
    /// it.
    /// </summary>
    const string LevelPref = "chess.level";

    /// <summary>
    /// Created the first time the engine must move, then reused for the rest of the component's
    /// life and disposed in OnDestroy.
    /// </summary>
    private StockfishUci _engine;
    /// <summary>
    /// Cancels the engine search in flight; CancelEngine cancels and disposes it, and
    /// MaybeEngineMove replaces it before each search.
    /// </summary>
    private CancellationTokenSource _engineCts;

    /// <summary>
    /// Read from PlayerPrefs on every access, so a change made by SetTwoPlayer shows up at once;
    /// only a stored 1 counts as on.
    /// </summary>
    public bool TwoPlayer => PlayerPrefs.GetInt(TwoPlayerPref, 0) == 1;

    //online / mirror
    private Player? _onlineColor;
    /// <summary>
    /// Set by EndOnline when the coordinator ends the game; IsGameOver then reports true even
    /// though the position itself has not ended.
    /// </summary>
    private bool _onlineEnded;
    private Player? _onlineWinner;   // set when a resignation/timeout ended it
    /// <summary>
    /// An online end reported as a draw; LocalOutcome turns it into 0 when there is no winner.
    /// </summary>
    private bool _onlineDraw;

    /// <summary>True while a network-driven game is running (either colour is
    /// the human on this screen).</summary>
    public bool IsOnline => _onlineColor.HasValue;
    /// <summary>
    /// Null outside network games; TurnLabel and TryGetResult compare whose turn it is or who won
    /// against it.
    /// </summary>
    public Player? OnlineColor => _onlineColor;

    /// <summary>Two local humans: neither side runs Stockfish and both boards take
    /// the same taps. False online or against the engine.</summary>
    public bool LocalTwoPlayer => TwoPlayer && !IsOnline;

    /// <summary>True when the engine makes this side's moves.</summary>
    public bool PlaysEngine => playAgainstEngine && !TwoPlayer && !IsOnline;

    //level saved so it survives between sittings
    public int LevelIndex => Mathf.Clamp(PlayerPrefs.GetInt(LevelPref, 3), 0, Levels.Length - 1);
    /// <summary>
    /// Uses the clamped index, so a stored value outside the range still names a real level; with
    /// nothing stored the index is 3, which is "Hard".
    /// </summary>
    public string LevelName => Levels[LevelIndex].Name;

    /// <summary>True when this client is allowed to play `side`'s moves.</summary>
    public bool IsHumanSide(Player side) =>
        IsOnline ? (_onlineColor.HasValue && side == _onlineColor.Value)
        : (!PlaysEngine || side == humanColor);

    /// <summary>UCI moves played so far, oldest first.</summary>
    public IReadOnlyList<string> MoveHistory => _uciHistory;

    /// <summary>
    /// Replaced, never reset in place, by NewGame, StartOnlineGame and TakeBack, so a listener must
    /// read it again after BoardChanged.
    /// </summary>
    public ChessGame Game { get; private set; }

    /// <summary>The game being shown: a review copy in the coach, else the live game.</summary>
    public ChessGame ShownGame =>
        ChessCoach.Instance != null && ChessCoach.Instance.ReviewGame != null
            ? ChessCoach.Instance.ReviewGame : Game;
    /// <summary>
    /// The square whose legal moves sit in _validTargets; null when nothing is picked.
    /// </summary>
    public Position Selected { get; private set; }
    /// <summary>
    /// Set only while MaybeEngineMove waits on Stockfish; TrySelect and ApplyMove refuse human
    /// input while it is true.
    /// </summary>
    public bool EngineThinking { get; private set; }

    public event Action BoardChanged;
    public event Action<string> StatusChanged;
    public event Action<Move[]> PromotionRequired;
    public event Action GameStarted;                       //fresh game: sounds/tutorial end
    public event Action<Player> MoveMade;                  //whose move just completed
    public event Action<Move, MoveType> MovePlayed;        //any move on the board
    public event Action Rejected;                          //illegal selection/move attempt
    public event Action GameEnded;                         //terminal position reached

    /// <summary>
    /// The legal moves of the piece on Selected, filled by RefreshValidTargets and cleared each
    /// time the selection is dropped or a move is made.
    /// </summary>
    private readonly List<Move> _validTargets = new List<Move>();
    /// <summary>
    /// Every half-move since the game's first, in order, so even indices are White's moves; it goes
    /// to the engine with the FEN and also drives takebacks.
    /// </summary>
    private readonly List<string> _uciHistory = new List<string>();

    /// <summary>The latest status line, for popups that need the value.</summary>
    public string Status { get; private set; } = "Your move.";

    /// <summary>
    /// Adds any missing companion component before the first NewGame, so ChessOnline, the coach and
    /// the audio listeners are present on the same object when the game starts.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        if (GetComponent<ChessOnline>() == null) gameObject.AddComponent<ChessOnline>();
        if (GetComponent<ChessCoach>() == null) gameObject.AddComponent<ChessCoach>();
        if (GetComponent<ChessAudio>() == null) gameObject.AddComponent<ChessAudio>();
        if (GetComponent<ChessSpeech>() == null) gameObject.AddComponent<ChessSpeech>();
        if (GetComponent<ChessTutorial>() == null) gameObject.AddComponent<ChessTutorial>();
        if (GetComponent<ChessReporter>() == null) gameObject.AddComponent<ChessReporter>();
        // The command-line moves are replayed on top of this fresh game rather than replacing it.
        NewGame();
        LoadMovesFromCommandLine();
    }

    //a game can be started on a given position from the command line, e.g.
    //-chess-moves e2e4,e7e5. Ignored when there is nothing to replay.
    private void LoadMovesFromCommandLine()
    {
        // Example: arguments "-chess-moves e2e4,e7e5" give i at the flag, and args[i + 1] is the
        // comma list.
        var args = Environment.GetCommandLineArgs();
        var i = Array.IndexOf(args, "-chess-moves");
        // The flag with no value after it is ignored as well.
        if (i < 0 || i + 1 >= args.Length) return;
        // Stops any search NewGame may have started before the position changes.
        CancelEngine();
        foreach (var u in args[i + 1].Split(','))
        {
            var move = FromUci(u.Trim(), Game.WhoseTurn);
            // Replay stops at the first string that cannot be parsed or is illegal; the moves
            // before it stay played and recorded.
            if (move == null || Game.MakeMove(move, true) == MoveType.Invalid) break;
            _uciHistory.Add(u.Trim());
        }
        UpdateStatusAfterMove();
        //the clock resumes on the side to move after the replayed moves
        if (ChessClock.Instance != null) ChessClock.Instance.Resume(Game.WhoseTurn);
        BoardChanged?.Invoke();
        // After the replay it can be the engine's turn, for example after an odd number of moves
        // with the human as White.
        MaybeEngineMove();
    }

    private void Start()
    {
        // repaint for listeners that subscribed after Awake
        BoardChanged?.Invoke();
    }

    /// <summary>
    /// Cancels before disposing so that a pending search ends without using a disposed engine;
    /// Instance is cleared only if it still points here.
    /// </summary>
    private void OnDestroy()
    {
        CancelEngine();
        _engine?.Dispose();
        if (Instance == this) Instance = null;
    }

    /// <summary>Starts a fresh game, with the human as White.</summary>
    public void NewGame()
    {
        var net = ChessOnline.Instance;
        // When ChessOnline exists and cannot start, or an online game is running, Leave is called
        // before any state is reset.
        if (net != null && !net.CanStart || IsOnline) net?.Leave(); // leave any in-progress game first
        _onlineColor = null;
        _onlineEnded = false;
        _onlineWinner = null;
        _onlineDraw = false;
        // Re-arms AnnounceEnd so the new game can raise GameEnded again.
        _endAnnounced = false;
        humanColor = Player.White;
        CancelEngine();
        Game = new ChessGame();
        Selected = null;
        _validTargets.Clear();
        _uciHistory.Clear();
        AwaitingClockPress = false;
        LostOnTime = null;
        SetStatus("New game. " + TurnLabel());
        GameStarted?.Invoke();
        BoardChanged?.Invoke();
        // With the human as White the engine never opens, so this returns at once unless the turn
        // check in MaybeEngineMove says otherwise.
        MaybeEngineMove();
    }

    /// <summary>Switches between playing the engine and two humans at the same PC.
    /// Starts a fresh game.</summary>
    public void SetTwoPlayer(bool twoPlayer)
    {
        // Saved at once, so the mode survives a restart; NewGame then drops the current game.
        PlayerPrefs.SetInt(TwoPlayerPref, twoPlayer ? 1 : 0);
        PlayerPrefs.Save();
        NewGame();
    }

    /// <summary>Steps the engine level (wrapping around) and remembers it: 0 = easiest.</summary>
    public void CycleLevel(int step)
    {
        // The double modulo wraps both ways: from index 0 with step -1 and n = 5, (-1 % 5 + 5) % 5
        // = 4, the last level.
        var n = Levels.Length;
        PlayerPrefs.SetInt(LevelPref, ((LevelIndex + step) % n + n) % n);
        PlayerPrefs.Save();
        // The game is not restarted; the new level takes effect on the engine's next search.
        StatusChanged?.Invoke(Status);   //listeners show the level
    }

    /// <summary>True while the clock is waiting for the active side to press its button.</summary>
    public bool AwaitingClockPress { get; private set; }

    /// <summary>Set when a player runs out of time; the winner is the other side.</summary>
    public Player? LostOnTime { get; private set; }

    /// <summary>Asked after each human move; true makes the mover press the clock
    /// to end the turn.</summary>
    public Func<bool> RequireClockPress;

    /// <summary>
    /// Only this side's press in PressClock ends the waiting turn; a press by the other side is
    /// ignored.
    /// </summary>
    private Player _awaitingSide;

    /// <summary>The active side has pressed its clock button; its turn now ends.</summary>
    public void PressClock(Player side)
    {
        // Calls outside a wait, or from the wrong side, do nothing, so a stray press cannot start
        // the engine.
        if (!AwaitingClockPress || side != _awaitingSide) return;
        AwaitingClockPress = false;
        UpdateStatusAfterMove();
        // The engine's reply was held back in ApplyMove until this press.
        MaybeEngineMove();
    }

    /// <summary>The clock calls this when a side's time is gone. The game ends with
    /// the other side winning.</summary>
    public void LoseOnTime(Player loser)
    {
        // Once the game is over a later timeout changes nothing, so the first result stands.
        if (IsGameOver()) return;
        CancelEngine();
        LostOnTime = loser;
        AwaitingClockPress = false;
        Selected = null;
        _validTargets.Clear();
        SetStatus(string.Format("{0} ran out of time. {1} wins.", loser,
            loser == Player.White ? "Black" : "White"));
        BoardChanged?.Invoke();
        AnnounceEnd();
    }

    public IReadOnlyList<Move> ValidTargets => _validTargets;

    //--- network-driven games ------------------------------------------------

    /// <summary>Starts (or resumes, given the moves played so far) a mirrored game
    /// where the moves come from the two people rather than from this device.</summary>
    public void StartOnlineGame(Player color, IReadOnlyList<string> moves)
    {
        // Any engine search stops; while _onlineColor is set PlaysEngine is false, so no new
        // search starts.
        CancelEngine();
        _onlineColor = color;
        _onlineEnded = false;
        _onlineWinner = null;
        _onlineDraw = false;
        _endAnnounced = false;
        humanColor = color;
        Game = new ChessGame();
        Selected = null;
        _validTargets.Clear();
        _uciHistory.Clear();
        AwaitingClockPress = false;
        LostOnTime = null;
        // Resuming means replaying the coordinator's moves from the start; the first move that
        // fails is logged and the replay stops there.
        foreach (var u in moves)
        {
            var move = FromUci(u, Game.WhoseTurn);
            if (move == null || Game.MakeMove(move, true) == MoveType.Invalid)
            {
                Debug.LogWarning("Chess online: could not replay " + u);
                break;
            }
            _uciHistory.Add(u);
        }
        UpdateStatusAfterMove();
        GameStarted?.Invoke();
        BoardChanged?.Invoke();
    }

    /// <summary>Plays a move another player made. Returns false to make
    /// the caller resync from the coordinator.</summary>
    public bool ApplyOnlineMove(string uci, int ply)
    {
        if (!IsOnline) return false;
        // ply is the history length after the move. Example: with 3 moves recorded, ply 3 matching
        // the last entry is an echo and is accepted, ply 4 is applied, and ply 5 returns false.
        if (ply == _uciHistory.Count && ply > 0 && _uciHistory[ply - 1] == uci)
            return true; //already played (our own move echoed back, or a replay)
        if (ply != _uciHistory.Count + 1) return false; //out of order: resync
        var move = FromUci(uci, Game.WhoseTurn);
        // A string that cannot be parsed is treated as an illegal move, which makes the caller
        // resync.
        var type = move == null ? MoveType.Invalid : Game.MakeMove(move, true);
        if (type == MoveType.Invalid) return false;
        Selected = null;
        _validTargets.Clear();
        // The history grows only after the move is legal on the board, so the two never drift
        // apart.
        _uciHistory.Add(uci);
        UpdateStatusAfterMove();
        Played(move, type);
        return true;
    }

    /// <summary>The game ended on the coordinator (resignation, disconnect, timeout).</summary>
    public void EndOnline(string message, Player? lostOnTime = null, Player? winner = null, bool draw = false)
    {
        // Ignored outside network games, and a null lostOnTime keeps any LostOnTime already set.
        if (!IsOnline) return;
        _onlineEnded = true;
        _onlineWinner = winner;
        _onlineDraw = draw;
        if (lostOnTime.HasValue) LostOnTime = lostOnTime;
        Selected = null;
        _validTargets.Clear();
        SetStatus(message);
        BoardChanged?.Invoke();
        AnnounceEnd();
    }

    /// <summary>
    /// The order is fixed: the move events first, then the repaint, then AnnounceEnd, so GameEnded
    /// comes after the board has shown the last move.
    /// </summary>
    private void Played(Move move, MoveType type)
    {
        MoveMade?.Invoke(move.Player);
        MovePlayed?.Invoke(move, type);
        BoardChanged?.Invoke();
        AnnounceEnd();
    }

    private bool _endAnnounced;

    /// <summary>
    /// Checked after every move and every forced end; the flag makes GameEnded fire at most once
    /// until a new game resets it.
    /// </summary>
    private void AnnounceEnd()
    {
        if (_endAnnounced || !IsGameOver()) return;
        _endAnnounced = true;
        GameEnded?.Invoke();
    }

    /// <summary>An illegal selection or move attempt; sound distinct from the board tap.</summary>
    public void Reject(string message)
    {
        SetStatus(message);
        Rejected?.Invoke();
    }

    /// <summary>The winner of a finished game, or null before it ends. Online the
    /// coordinator states it; against the computer we can derive it locally.</summary>
    public Player? Winner
    {
        get
        {
            // running out of time wins over the position's own conclusion
            if (LostOnTime.HasValue)
                return LostOnTime.Value == Player.White ? Player.Black : Player.White;
            // A checkmated side to move means the side that just moved has won.
            if (Game.IsCheckmated(Game.WhoseTurn))
                return Game.WhoseTurn == Player.White ? Player.Black : Player.White;
            // With no timeout or mate, only the coordinator's stated winner counts, and only after
            // the online game has ended.
            return _onlineEnded ? _onlineWinner : null;
        }
    }

    /// <summary>+1 when the human on this screen won, -1 when they lost, 0 for a
    /// draw, null while the game is going on.</summary>
    public int? LocalOutcome
    {
        get
        {
            var winner = Winner;
            // No winner yet becomes 0 only for a drawn or stalemated position or an online draw;
            // otherwise the game is still going and the result is null.
            if (winner == null)
                return Game.IsDraw() || Game.IsStalemated(Game.WhoseTurn) || (_onlineEnded && _onlineDraw)
                    ? 0 : (int?)null;
            if (IsOnline || PlaysEngine)
                return winner == humanColor ? 1 : -1;
            // Any finished game with a winner counts as a win here.
            return 1; //two humans at one PC: there is no opponent on this device
        }
    }

    /// <summary>Sets the status line without touching game state.</summary>
    public void ShowStatus(string message) => SetStatus(message);

    /// <summary>Re-derives the standing status line from whose move it is, unless
    /// the game is over.</summary>
    public void RefreshTurnStatus()
    {
        // Leaves the final result line in place after the game has ended.
        if (!IsGameOver()) UpdateStatusAfterMove();
    }

    /// <summary>Can the last human move be taken back?</summary>
    public bool CanTakeBack => !IsOnline && LostOnTime == null
        && HumanMovesPlayed > 0
        && (ChessCoach.Instance == null || !ChessCoach.Instance.Reviewing);

    //moves actually played by a human seat
    private int HumanMovesPlayed
    {
        get
        {
            // Counts entries made by a side this client plays: against the engine as White, after
            // e2e4 e7e5 d2d4 the count is 2.
            int n = 0;
            for (int i = 0; i < _uciHistory.Count; i++)
                if (IsHumanSide(i % 2 == 0 ? Player.White : Player.Black)) n++;
            return n;
        }
    }

    /// <summary>Takes back to the last human move. Interrupts the engine if it was
    /// about to move.</summary>
    public void TakeBack()
    {
        if (!CanTakeBack)
        {
            // The online branch reads IsOnline again because CanTakeBack is also false for a
            // timeout, a review or no human move.
            SetStatus(IsOnline ? "No takebacks in online games." : "Nothing to take back.");
            return;
        }
        // Stops a reply the engine was about to play, which would otherwise land on the shortened
        // game.
        CancelEngine();
        // last half-move belonging to a human side
        int keep = _uciHistory.Count - 1;
        // Walks back to the newest human half-move and removes it with everything after it.
        // Example: against the engine as White with e2e4 e7e5, keep goes 1 to 0 and both moves are
        // removed. The loop also stops at index 0.
        while (keep > 0 && !IsHumanSide(keep % 2 == 0 ? Player.White : Player.Black))
            keep--;
        _uciHistory.RemoveRange(keep, _uciHistory.Count - keep);
        // After RemoveRange the history holds exactly keep moves, so the game is rebuilt from the
        // whole remaining list.
        Game = Replay(_uciHistory, keep);
        Selected = null;
        _validTargets.Clear();
        AwaitingClockPress = false;
        //resume the clock on the side to move
        if (ChessClock.Instance != null) ChessClock.Instance.Resume(Game.WhoseTurn);
        SetStatus("Move taken back. " + TurnLabel());
        BoardChanged?.Invoke();
        MaybeEngineMove();
    }

    /// <summary>Replays the first `count` half-moves onto a fresh game.</summary>
    public static ChessGame Replay(IReadOnlyList<string> uciMoves, int count)
    {
        // Used for takebacks; each string is parsed for the side to move at that point of the
        // replay.
        var game = new ChessGame();
        for (int i = 0; i < count && i < uciMoves.Count; i++)
        {
            var m = FromUci(uciMoves[i], game.WhoseTurn);
            // Stops at the first string that fails, so the returned game holds only the moves
            // before it.
            if (m == null || game.MakeMove(m, true) == MoveType.Invalid) break;
        }
        return game;
    }

    /// <summary>
    /// Selects a square, or plays the move to a tapped target of the selected piece.
    /// Tapping the selected square again deselects it; tapping another own piece
    /// switches the selection.
    /// </summary>
    public bool TrySelect(Position square)
    {
        //reviewing a saved game is a read-only look at the board
        if (ChessCoach.Instance != null && ChessCoach.Instance.Reviewing)
        { Reject("Reviewing the game. Close the review to play."); return false; }
        // Taps are refused while a search runs, since the position would change under the
        // selection.
        if (EngineThinking) { Reject("Wait, Stockfish is thinking…"); return false; }
        // A finished game ignores taps without a status change.
        if (IsGameOver()) return false;
        if (AwaitingClockPress) { Reject("Press the clock first."); return false; }
        if (!IsHumanSide(Game.WhoseTurn)) { Reject("Not your turn."); return false; }
        var piece = Game.GetPieceAt(square);
        if (Selected == null)
        {
            // An empty first tap only sets the status; it does not count as a rejected attempt.
            if (piece == null) { SetStatus("Empty square. Select one of your pieces."); return false; }
            if (piece.Owner != Game.WhoseTurn)
            { Reject(LocalTwoPlayer || (!IsOnline && !PlaysEngine) ? string.Format("{0} to move.", Game.WhoseTurn) : string.Format("That piece is not yours. You play {0}.", humanColor)); return false; }
            Selected = square;
            RefreshValidTargets();
            BoardChanged?.Invoke();
            return true;
        }
        // A second tap on the selected square deselects it and counts as handled.
        if (Selected == square) { Selected = null; _validTargets.Clear(); BoardChanged?.Invoke(); return true; }
        // A tap on one of the selected piece's legal target squares plays that move.
        foreach (var target in _validTargets)
            if (target.NewPosition == square) return TryApplyHumanMove(target);
        // tapped another own piece: switch selection
        if (piece != null && piece.Owner == Game.WhoseTurn)
        {
            Selected = square;
            RefreshValidTargets();
            BoardChanged?.Invoke();
            return true;
        }
        // Any other tap drops the selection and returns false.
        Selected = null;
        _validTargets.Clear();
        BoardChanged?.Invoke();
        return false;
    }

    private bool TryApplyHumanMove(Move move)
    {
        // A pawn reaching its last rank without a chosen piece raises PromotionRequired and plays
        // nothing; the listener then calls ApplyMove with the piece it chose.
        if (NeedsPromotion(move))
        {
            PromotionRequired?.Invoke(new[] { move });
            return false;
        }
        return ApplyMove(move);
    }

    /// <summary>
    /// Applies a (possibly promotion-specialised) move on behalf of the human.
    /// Call with no promotion for normal moves, or with the chosen piece for a
    /// promoting pawn.
    /// </summary>
    public bool ApplyMove(Move move, char? promotion = null)
    {
        // Checked again here because the promotion path calls this from outside TrySelect.
        if (EngineThinking || IsGameOver() || !IsHumanSide(move.Player)) return false;
        if (promotion != null)
            move = new Move(move.OriginalPosition, move.NewPosition, move.Player, promotion);
        var type = Game.MakeMove(move, true);
        if (type == MoveType.Invalid) return false;
        Selected = null;
        _validTargets.Clear();
        // The history entry is written before the move is sent, so ApplyOnlineMove later sees the
        // coordinator's echo of this move as already played.
        _uciHistory.Add(ToUci(move));
        if (IsOnline) ChessOnline.Instance?.SendMove(ToUci(move));
        // The status is set before Played so listeners of MovePlayed already read the new status.
        UpdateStatusAfterMove();
        Played(move, type);
        // Asks RequireClockPress only while the game goes on; when it says yes the engine does not
        // reply until PressClock.
        if (!IsGameOver() && RequireClockPress != null && RequireClockPress())
        {
            AwaitingClockPress = true;
            _awaitingSide = move.Player;
            SetStatus("Press your clock button to end your turn.");
            return true;
        }
        MaybeEngineMove();
        return true;
    }

    private void RefreshValidTargets()
    {
        _validTargets.Clear();
        if (Selected == null) return;
        // Asks ChessDotNet for the legal moves from the selected square; TrySelect matches taps
        // against them.
        foreach (var m in Game.GetValidMoves(Selected)) _validTargets.Add(m);
    }

    private bool NeedsPromotion(Move move)
    {
        if (move.Promotion != null) return false; //caller supplied the choice
        var piece = Game.GetPieceAt(move.OriginalPosition);
        // Only a pawn can need the promotion choice.
        if (!(piece is Pawn)) return false;
        //any move that lands a pawn on its last rank promotes
        return (move.Player == Player.White && move.NewPosition.Rank == 8) ||
               (move.Player == Player.Black && move.NewPosition.Rank == 1);
    }

    /// <summary>
    /// Lets Stockfish play the engine's side when it is to move, at the chosen level.
    /// </summary>
    private async void MaybeEngineMove()
    {
        // Nothing runs unless the engine plays this game, the game is still on and it is the
        // engine's side to move.
        if (!PlaysEngine || IsGameOver()) return;
        if (Game.WhoseTurn == humanColor) return;
        // Any earlier search is cancelled before a new token is made, so only one search holds
        // _engineCts.
        CancelEngine();
        _engineCts = new CancellationTokenSource();
        var token = _engineCts.Token;
        EngineThinking = true;
        SetStatus("Stockfish is thinking…");
        try
        {
            if (_engine == null) _engine = new StockfishUci();
            // A failed start reports the engine's last error and plays no move.
            if (!await _engine.StartAsync(token))
            {
                SetStatus("Engine error: " + _engine.LastError);
                return;
            }
            // Reads the level when the search starts, so a level changed by CycleLevel applies
            // from the next engine move.
            var (_, skillLevel, moveMs) = Levels[LevelIndex];
            var uci = await _engine.BestMoveAsync(Game.GetFen(), _uciHistory, moveMs, skillLevel, token);
            // A take back or new game during the search leaves its answer unplayed.
            token.ThrowIfCancellationRequested();
            // An empty answer or "(none)" means no move was given; the status says so and nothing
            // is played.
            if (string.IsNullOrEmpty(uci) || uci == "(none)")
            {
                SetStatus("Engine returned no move.");
                return;
            }
            var move = FromUci(uci, Game.WhoseTurn);
            var type = move == null ? MoveType.Invalid : Game.MakeMove(move, true);
            // The engine's answer is checked against the board like any other move before it is
            // recorded.
            if (type == MoveType.Invalid)
            {
                SetStatus("Engine move rejected: " + uci);
                return;
            }
            _uciHistory.Add(uci);
            UpdateStatusAfterMove();
            Played(move, type);
        }
        catch (OperationCanceledException) { /* new game started */ }
        catch (Exception e)
        {
            SetStatus("Engine failed: " + e.Message);
            Debug.LogException(e);
        }
        finally { EngineThinking = false; }
    }

    /// <summary>
    /// Clearing the flag here lets the human tap right away without waiting for the cancelled
    /// search to finish.
    /// </summary>
    private void CancelEngine()
    {
        if (_engineCts != null) { _engineCts.Cancel(); _engineCts.Dispose(); _engineCts = null; }
        EngineThinking = false; // otherwise tapping a square stays blocked for the user
    }

    private void UpdateStatusAfterMove()
    {
        // The checks run in order: mate first, then a drawn or stalemated position, then check,
        // and only the first match sets the status.
        if (Game.IsCheckmated(Game.WhoseTurn))
        {
            var winner = Game.WhoseTurn == Player.White ? "Black" : "White";
            SetStatus("Checkmate. " + winner + " wins.");
            return;
        }
        if (Game.IsDraw() || Game.IsStalemated(Game.WhoseTurn))
        {
            SetStatus("Draw.");
            return;
        }
        if (Game.IsInCheck(Game.WhoseTurn)) SetStatus("Check! " + TurnLabel());
        else SetStatus(TurnLabel());
    }

    private string TurnLabel()
    {
        // Online, the side is named "Your move" only when it is this seat's colour.
        if (IsOnline) return (Game.WhoseTurn == _onlineColor ? "Your move" : "Opponent's move") + " (" + Game.WhoseTurn + ").";
        // Without the engine both sides are local, so the side is named instead of "your" move.
        if (!PlaysEngine) return Game.WhoseTurn + " to move.";
        return (Game.WhoseTurn == humanColor ? "Your move" : "Engine move") + " (" + Game.WhoseTurn + ").";
    }

    private void SetStatus(string message)
    {
        // Stored first so a handler of StatusChanged can read Status as well.
        Status = message;
        StatusChanged?.Invoke(message);
    }

    public static string ToUci(Move move)
    {
        // The squares are lowercased to match the engine's notation; a promotion adds its piece
        // letter, so e7 to e8 as a queen gives "e7e8q".
        var uci = move.OriginalPosition.ToString().ToLowerInvariant()
                + move.NewPosition.ToString().ToLowerInvariant();
        if (move.Promotion != null) uci += char.ToLowerInvariant(move.Promotion.Value);
        return uci;
    }

    public static Move FromUci(string uci, Player player)
    {
        // Anything shorter than four characters is rejected with null; callers treat null as an
        // illegal move.
        if (string.IsNullOrEmpty(uci) || uci.Length < 4) return null;
        var from = uci.Substring(0, 2);
        var to = uci.Substring(2, 2);
        // A fifth character is passed as the promotion piece, and anything after it is ignored.
        return uci.Length >= 5
            ? new Move(from, to, player, uci[4])
            : new Move(from, to, player);
    }

    /// <summary>Title/detail for the result card, once the game has ended.</summary>
    public bool TryGetResult(out string title, out string detail)
    {
        // Both outputs are null when the method returns false.
        title = detail = null;
        if (!IsGameOver()) return false;
        Player? winner = null;
        // The order matches Winner: a timeout ranks above checkmate, which ranks above stalemate
        // and a draw.
        if (LostOnTime != null)
        {
            title = "Out of time";
            winner = LostOnTime.Value == Player.White ? Player.Black : Player.White;
        }
        else if (Game.IsCheckmated(Game.WhoseTurn))
        {
            title = "Checkmate!";
            winner = Game.WhoseTurn == Player.White ? Player.Black : Player.White;
        }
        else if (Game.IsStalemated(Game.WhoseTurn)) title = "Stalemate";
        else if (Game.IsDraw()) title = "Draw";
        else { title = "Game over"; detail = Status; return true; }
        // Stalemate and a drawn position have no winner and share this detail.
        if (winner == null) detail = "The game is a draw.";
        else if (IsOnline) detail = winner == _onlineColor ? "You win!" : string.Format("{0} wins.", winner);
        else if (PlaysEngine) detail = winner == humanColor ? "You win!" : "Stockfish wins.";
        else detail = string.Format("{0} wins.", winner);
        return true;
    }

    /// <summary>
    /// Any one of these ends the game: a timeout, an online end, checkmate, stalemate or a drawn
    /// position.
    /// </summary>
    public bool IsGameOver() =>
        LostOnTime != null || _onlineEnded || Game.IsCheckmated(Game.WhoseTurn) || Game.IsStalemated(Game.WhoseTurn) || Game.IsDraw();
}
