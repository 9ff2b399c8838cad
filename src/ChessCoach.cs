/*
 * Turns Stockfish analysis into a live evaluation, on-demand hints and a post-game review for the
 * ChessGameController on the same object. The controller's board and game events trigger Pump, a
 * single async loop that asks NextJob for the next uncached position, analyses it and stores the
 * result in a cache keyed by the space-joined moves that lead there. The live position is served
 * first; during a review every prefix of the game is filled in after it. Once the cache holds them
 * all, AdvanceReview grades each move by how much winning chance it gave up. Eval, hint and review
 * all read that cache, and Changed tells listeners when marks or review state change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using ChessDotNet;
using UnityEngine;

/// <summary>
/// The coach: a live evaluation bar, hints, and a post-game review that walks back
/// through the game annotating mistakes and showing Stockfish's better moves.
/// </summary>
public class ChessCoach : MonoBehaviour
{
    public static ChessCoach Instance { get; private set; }
    /// <summary>
    /// Raised when marks, the review or its step change; the eval properties change without it.
    /// </summary>
    public event Action Changed;

    const string EvalBarPref = "chess.coach.evalBar";
    /// <summary>
    /// Search depth for the live position, which hints also use.
    /// </summary>
    const int LiveDepth = 15;
    /// <summary>
    /// Depth for each position of the review, lower than LiveDepth.
    /// </summary>
    const int ReviewDepth = 13;

    ChessGameController _controller;
    StockfishUci _engine;
    /// <summary>
    /// Created with the first job and cancelled only on destroy, which stops an analysis in
    /// progress.
    /// </summary>
    CancellationTokenSource _cts;
    /// <summary>
    /// True while a Pump loop runs; further Pump calls return at once, and the running loop finds
    /// their work when it next calls NextJob.
    /// </summary>
    bool _pumping;
    /// <summary>
    /// Set by Hint until a cached result can be shown; it also makes NextJob analyse the live
    /// position when the eval bar is off.
    /// </summary>
    bool _hintWanted;
    /// <summary>
    /// The hinted UCI move and the key of the position it was computed for.
    /// </summary>
    string _hint, _hintKey;

    public static readonly Color HintColor = new Color(1f, 0.78f, 0.2f, 0.6f);
    public static readonly Color PlayedColor = new Color(0.95f, 0.25f, 0.2f, 0.55f);
    public static readonly Color BestColor = new Color(0.2f, 0.85f, 0.35f, 0.6f);

    /// <summary>The eval bar, read from PlayerPrefs (sticky between sessions).</summary>
    public bool EvalBarOn
    {
        get => PlayerPrefs.GetInt(EvalBarPref, 1) == 1;
        // Turning the bar on starts analysis of the current position.
        set { PlayerPrefs.SetInt(EvalBarPref, value ? 1 : 0); PlayerPrefs.Save(); Pump(); }
    }

    /// <summary>
    /// Online games get no live eval until the game is over; local games always can.
    /// </summary>
    public bool Allowed => _controller != null && (!_controller.IsOnline || _controller.IsGameOver());

    /// <summary>Whether an eval is known; EvalBar is then White's chance to win (-1 lost .. 1 won).</summary>
    public bool HasEval { get; private set; }
    public float EvalBar { get; private set; }
    /// <summary>"+0.6", or "M3" (mate in 3) from White's point of view.</summary>
    public string EvalText { get; private set; } = "";
    public bool Thinking { get; private set; }

    /// <summary>Squares the coach asks the board to highlight, with their colours.</summary>
    public IReadOnlyList<(Position square, Color color)> Marks => _marks;
    public bool Reviewing { get; private set; }
    /// <summary>The review's analysis of every position is complete.</summary>
    public bool ReviewReady { get; private set; }
    public float ReviewProgress { get; private set; }
    public ChessGame ReviewGame { get; private set; }

    public List<ReviewedMove> Review { get; } = new List<ReviewedMove>();
    public List<ReviewedMove> Flagged { get; } = new List<ReviewedMove>();
    /// <summary>
    /// Index into Flagged of the step shown; -1 before the first step.
    /// </summary>
    public int ReviewIndex { get; private set; } = -1;

    public bool CanReview => _controller != null && _controller.IsGameOver() && _controller.MoveHistory.Count > 0;

    /// <summary>
    /// Keyed by Key(moves, ply); live and review lookups share entries, whatever depth produced
    /// them.
    /// </summary>
    readonly Dictionary<string, StockfishUci.Analysis> _cache = new();
    readonly List<(Position, Color)> _marks = new();

    void Awake()
    {
        Instance = this;
        // Expects the controller on the same GameObject; Start subscribes after every Awake has
        // run.
        _controller = GetComponent<ChessGameController>();
    }

    void Start()
    {
        _controller.BoardChanged += OnBoardChanged;
        _controller.GameStarted += OnGameStarted;
        Pump();
    }

    void OnDestroy()
    {
        if (_controller != null) { _controller.BoardChanged -= OnBoardChanged; _controller.GameStarted -= OnGameStarted; }
        _cts?.Cancel();
        _engine?.Dispose();
        if (Instance == this) Instance = null;
    }

    void OnGameStarted()
    {
        CloseReview();
        // The cache and review are reset on each new game, so a later review analyses from
        // scratch.
        _cache.Clear();
        Review.Clear();
        Flagged.Clear();
        ReviewReady = false;
        ClearHint();
    }

    void OnBoardChanged()
    {
        if (_hintKey != null && _hintKey != Key(_controller.MoveHistory, _controller.MoveHistory.Count))
            ClearHint();             // The hint belongs to an earlier position.
        UpdateEval();
        Pump();
    }

    /// <summary>
    /// E.g. moves e2e4, e7e5, g1f3 with count 2 give "e2e4 e7e5".
    /// </summary>
    static string Key(IReadOnlyList<string> moves, int count)
    {
        var prefix = new string[count];
        for (var i = 0; i < count; i++) prefix[i] = moves[i];
        return string.Join(" ", prefix);
    }

    string CurrentKey => Key(_controller.MoveHistory, _controller.MoveHistory.Count);

    /// <summary>Hints are for the human side's turn in a game that is still going, outside the review.</summary>
    public bool CanHint => Allowed && !Reviewing && !_controller.IsGameOver()
                           && _controller.IsHumanSide(_controller.Game.WhoseTurn) && !_controller.EngineThinking;

    /// <summary>
    /// "Help me": the engine's move for whoever is to play, drawn as two gold squares.
    /// If nothing is cached the engine computes first, the question is kept, and the
    /// pump shows the squares as soon as the answer arrives.
    /// </summary>
    public void Hint()
    {
        if (!CanHint)
        {
            _controller.ShowStatus(_controller.IsOnline
                ? "No hints in online games."
                : "A hint is available on your turn.");
            return;
        }
        _hintWanted = true;
        // The key lets OnBoardChanged drop the question once a move is made before the answer.
        _hintKey = CurrentKey;
        // A cached answer shows at once; otherwise Pump analyses the live position and calls
        // ShowHintIfReady when the result arrives.
        if (!ShowHintIfReady())
        {
            _controller.ShowStatus("Thinking of a hint…");
            Pump();
        }
    }

    bool ShowHintIfReady()
    {
        // Nothing happens until a hint was asked for and the current position is cached.
        if (!_hintWanted || !_cache.TryGetValue(CurrentKey, out var result)) return false;
        _hintWanted = false;
        if (string.IsNullOrEmpty(result.BestMove)) return true;   // No moves at all.
        _hint = result.BestMove;
        _hintKey = CurrentKey;
        _marks.Clear();
        // From and to squares of the UCI move.
        _marks.Add((Square(_hint, 0), HintColor));
        _marks.Add((Square(_hint, 2), HintColor));
        _controller.ShowStatus("Hint: " + San(_controller.MoveHistory, _controller.MoveHistory.Count, _hint)
                               + " (gold squares).");
        Changed?.Invoke();
        return true;
    }

    void ClearHint()
    {
        _hintWanted = false;
        _hint = _hintKey = null;
        // During a review the marks belong to the review and are kept.
        if (!Reviewing && _marks.Count > 0) { _marks.Clear(); Changed?.Invoke(); }
    }

    /// <summary>
    /// Two characters of a UCI move as a square: "e7e8q" gives E7 at 0 and E8 at 2; the promotion
    /// letter is ignored.
    /// </summary>
    static Position Square(string uci, int at) => new Position(uci.Substring(at, 2).ToUpperInvariant());

    /// <summary>
    /// The eval that goes with the displayed position: live play, or the review's
    /// current step (the position before the flagged move).
    /// </summary>
    void UpdateEval()
    {
        var moves = _controller.MoveHistory;
        // In review, the flagged move's ply is used, i.e. the position before that move.
        var ply = Reviewing && ReviewIndex >= 0 ? Flagged[ReviewIndex].Ply : moves.Count;
        // Without a cached result the previous eval stays shown.
        if (!_cache.TryGetValue(Key(moves, ply), out var result)) return;
        HasEval = true;
        EvalBar = WhiteChance(result, ply);
        EvalText = Format(result, ply);
    }

    // Lichess's curve: centipawns to winning chance, from the mover's point of view.
    static float Chance(StockfishUci.Analysis a)
    {
        // A mate for the mover counts as 1 and one against as -1; mate 0, the mover being mated,
        // also gives -1.
        if (a.Mate is { } mate) return mate > 0 ? 1 : -1;
        // E.g. +100 centipawns gives 2/(1+e^-0.368) - 1 ≈ 0.18, and +300 gives about 0.50.
        return 2 / (1 + Mathf.Exp(-0.00368208f * a.Centipawns)) - 1;
    }

    /// <summary>
    /// Even plies have White to move, so the mover's chance is White's; on odd plies it is negated.
    /// </summary>
    static float WhiteChance(StockfishUci.Analysis a, int ply) =>
        ply % 2 == 0 ? Chance(a) : -Chance(a);

    static string Format(StockfishUci.Analysis a, int ply)
    {
        var sign = ply % 2 == 0 ? 1 : -1;   // Mate scores are "for the side moving".
        if (a.Mate is { } mate)
        {
            var m = mate * sign;
            // Mate 0 means the side to move is mated: at ply 1, with Black to move, that gives
            // "1-0"; mate 3 at ply 1 shows "-M3".
            return mate == 0 ? (ply % 2 == 0 ? "0-1" : "1-0") : m > 0 ? "M" + m : "-M" + (-m);
        }
        // E.g. +60 centipawns for Black at ply 1 becomes -0.6 pawns, shown as "-0.6"; values of
        // zero or more get a "+".
        var pawns = a.Centipawns * sign / 100f;
        var text = pawns.ToString("0.0", CultureInfo.InvariantCulture);
        return pawns >= 0 ? "+" + text : text;
    }

    // --- the pump: engine work happens only when asked for ---

    async void Pump()
    {
        // A disabled coach also skips, and nothing runs until a later Pump call.
        if (_pumping || !isActiveAndEnabled) return;
        _pumping = true;
        try
        {
            while (NextJob(out var key, out var ply, out var depth, out var moves))
            {
                Thinking = true;
                _cts ??= new CancellationTokenSource();
                _engine ??= new StockfishUci();
                var result = await _engine.AnalyzeAsync(Prefix(moves, ply), depth, _cts.Token);
                // The coach was destroyed during the await.
                if (this == null) return;
                // A null result ends the loop with the eval text cleared; the next Pump call tries
                // again.
                if (result == null) { EvalText = ""; return; }
                _cache[key] = result.Value;
                UpdateEval();
                ShowHintIfReady();
                // Each stored position updates the review progress, and the last one builds the
                // review.
                if (Reviewing && !ReviewReady) AdvanceReview();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Debug.LogException(e); }
        finally { _pumping = false; Thinking = false; }
    }

    bool NextJob(out string key, out int ply, out int depth, out List<string> moves)
    {
        // A copy of the move list, so the key and the analysed prefix describe the same position.
        moves = new List<string>(_controller.MoveHistory);
        depth = LiveDepth;
        ply = moves.Count;
        key = Key(moves, ply);
        // The live position comes first when the coach is allowed and the eval bar or a pending
        // hint wants it.
        if (Allowed && (EvalBarOn || _hintWanted) && !_cache.ContainsKey(key)) return true;
        if (Reviewing && !ReviewReady)
        {
            depth = ReviewDepth;
            // Then the review takes the earliest uncached of the game's count + 1 positions, from
            // the start position to the final one.
            for (ply = 0; ply <= moves.Count; ply++)
                if (!_cache.ContainsKey(key = Key(moves, ply))) return true;
        }
        return false;
    }

    static List<string> Prefix(List<string> moves, int count) => moves.GetRange(0, count);

    // --- the review ---

    public void StartReview()
    {
        if (!CanReview) { _controller.ShowStatus("The review is available when the game is over."); return; }
        ClearHint();
        Reviewing = true;
        ReviewIndex = -1;
        if (!ReviewReady) { ReviewProgress = 0; _controller.ShowStatus("Reviewing the game…"); AdvanceReview(); Pump(); }
        else ShowReviewSummary();
        Changed?.Invoke();
    }

    void AdvanceReview()
    {
        var moves = _controller.MoveHistory;
        var analyzed = 0;
        // E.g. 40 moves with 20 of the 41 positions cached gives progress 20/41 ≈ 0.49; the review
        // is built only once all 41 are cached.
        for (var p = 0; p <= moves.Count; p++) if (_cache.ContainsKey(Key(moves, p))) analyzed++;
        ReviewProgress = (float)analyzed / (moves.Count + 1);
        if (analyzed < moves.Count + 1) return;

        Review.Clear();
        Flagged.Clear();
        // cache[k] is the position after the first k plies, i.e. the one the mover of
        // ply k is about to play from: its best move is what should have been played.
        for (var ply = 0; ply < moves.Count; ply++)
        {
            var before = _cache[Key(moves, ply)];
            var after = _cache[Key(moves, ply + 1)];
            // after is scored for the opponent, so its chance is negated to the mover's view; e.g.
            // before +100 cp (0.18) and after +300 cp for the opponent (-0.50) give a loss of
            // 0.68, a blunder.
            var loss = Chance(before) - -Chance(after);
            var kind = loss >= 0.3f ? Kind.Blunder : loss >= 0.2f ? Kind.Mistake
                        : loss >= 0.1f ? Kind.Inaccuracy : Kind.Good;
            var played = moves[ply];
            var best = before.BestMove;
            // Playing the engine's best move is always graded Good, whatever the loss.
            if (best == played) kind = Kind.Good;
            var item = new ReviewedMove
            {
                Ply = ply,
                Mover = ply % 2 == 0 ? Player.White : Player.Black,
                Played = played,
                PlayedSan = San(moves, ply, played),
                Best = best,
                BestSan = string.IsNullOrEmpty(best) ? "" : San(moves, ply, best),
                Kind = kind,
                EvalAfter = Format(after, ply + 1),
            };
            Review.Add(item);
            // Only moves not graded Good become review steps.
            if (kind != Kind.Good) Flagged.Add(item);
        }
        ReviewReady = true;
        ShowReviewSummary();
        Changed?.Invoke();
    }

    void ShowReviewSummary() =>
        _controller.ShowStatus(Flagged.Count == 0
            ? "Review: no mistakes found. Well played!"
            : "Review: " + Summary(Player.White) + ". " + Summary(Player.Black)
              + ". Use Next to step through them.");

    public string Summary(Player side)
    {
        int blunders = 0, mistakes = 0, inaccuracies = 0;
        foreach (var m in Flagged)
        {
            if (m.Mover != side) continue;
            // Flagged never holds Good moves, so anything else counts as an inaccuracy.
            if (m.Kind == Kind.Blunder) blunders++;
            else if (m.Kind == Kind.Mistake) mistakes++;
            else inaccuracies++;
        }
        // E.g. "White: 1 blunder, 0 mistakes, 2 inaccuracies".
        return $"{side}: {blunders} blunder{(blunders == 1 ? "" : "s")}, {mistakes} mistake{(mistakes == 1 ? "" : "s")}, {inaccuracies} inaccurac{(inaccuracies == 1 ? "y" : "ies")}";
    }

    /// <summary>Steps through the mistakes; ReviewGame holds each position.</summary>
    public void StepReview(int direction)
    {
        if (!Reviewing || !ReviewReady || Flagged.Count == 0) return;
        // The first step goes to the first flagged move, or the last when stepping back; later
        // steps clamp at both ends without wrapping.
        ReviewIndex = ReviewIndex < 0 ? (direction > 0 ? 0 : Flagged.Count - 1)
                                      : Mathf.Clamp(ReviewIndex + direction, 0, Flagged.Count - 1);
        var m = Flagged[ReviewIndex];
        // The board as it stood before the flagged move.
        ReviewGame = ChessGameController.Replay(_controller.MoveHistory, m.Ply);
        _marks.Clear();
        _marks.Add((Square(m.Played, 0), PlayedColor));
        _marks.Add((Square(m.Played, 2), PlayedColor));
        // Without a best move no green squares are added.
        if (!string.IsNullOrEmpty(m.Best))
        {
            _marks.Add((Square(m.Best, 0), BestColor));
            _marks.Add((Square(m.Best, 2), BestColor));
        }
        UpdateEval();
        _controller.ShowStatus(Describe(m));
        Changed?.Invoke();
    }

    public string Describe(ReviewedMove move)
    {
        var word = move.Kind == Kind.Blunder ? "a blunder" : move.Kind == Kind.Mistake ? "a mistake" : "an inaccuracy";
        var better = string.IsNullOrEmpty(move.BestSan) ? "" : $" Better was {move.BestSan} (green).";
        // The count uses the current ReviewIndex, so the text fits the step shown.
        return $"{ReviewIndex + 1}/{Flagged.Count}: {move.MoveNumber} {move.PlayedSan}{move.Mark} (red) was {word}.{better} Eval after: {move.EvalAfter}.";
    }

    /// <summary>Back to the live game.</summary>
    public void CloseReview()
    {
        if (!Reviewing) return;
        Reviewing = false;
        ReviewIndex = -1;
        ReviewGame = null;
        _marks.Clear();
        // Reviewing is off now, so the eval reverts to the live position.
        UpdateEval();
        if (_controller != null && _controller.IsGameOver())
            _controller.ShowStatus("Review closed. Start a new game, or open the review again.");
        else
            _controller?.RefreshTurnStatus();
        Changed?.Invoke();
    }

    /// <summary>SAN for the engine's UCI move, from the board way back then.</summary>
    static string San(IReadOnlyList<string> moves, int ply, string uci)
    {
        try
        {
            var game = ChessGameController.Replay(moves, ply);
            var move = ChessGameController.FromUci(uci, game.WhoseTurn);
            // A move that can't be converted or played, like any exception, falls back to the UCI
            // text.
            if (move == null || game.MakeMove(move, true) == MoveType.Invalid || game.Moves.Count == 0) return uci;
            return game.Moves[game.Moves.Count - 1].SAN;
        }
        catch (Exception) { return uci; }
    }

    public sealed class ReviewedMove
    {
        public int Ply;
        public Player Mover;
        public string Played, PlayedSan, Best, BestSan;
        public Kind Kind;
        public string EvalAfter;
        /// <summary>
        /// Ply 4 gives "3." and ply 5 gives "3...".
        /// </summary>
        public string MoveNumber => $"{Ply / 2 + 1}{(Mover == Player.White ? "." : "...")}";
        public string Mark => Kind switch { Kind.Blunder => "??", Kind.Mistake => "?", Kind.Inaccuracy => "?!", _ => "" };
    }

    public enum Kind
    {
        Good = 0,
        Inaccuracy = 1,
        Mistake = 2,
        Blunder = 3,
    }
}
