/*
 * Runs a six-step first-run tutorial, taking the phone, headset or desktop wording from
 * ChessPlatform. Next moves to the following step, and steps that wait for an action advance on
 * their own: Select once the controller has a selection, Move when a human side's move is played,
 * and Reply when the other side's move arrives or eight seconds pass. Finish records the done
 * flag, and each change raises Changed so the UI can redraw from Title, Body and Progress.
 */
using System;
using ChessDotNet;
using UnityEngine;

public class ChessTutorial : MonoBehaviour
{
    public static ChessTutorial Instance { get; private set; }

    readonly struct Step
    {
        public readonly string Title, Body;
        public readonly Wait Wait;
        public Step(string title, string body, Wait wait) { Title = title; Body = body; Wait = wait; }
    }

    /// <summary>
    /// Next waits for the player to press on; the other kinds wait for something to happen in the
    /// game.
    /// </summary>
    enum Wait { Next, Select, Move, Reply }

    static readonly Step[] Desktop =
    {
        new Step("Welcome to Gambit", "You play the pieces nearest you. Let's make a first move together.", Wait.Next),
        new Step("Pick a piece", "Click one of your pawns.", Wait.Select),
        new Step("Make a move", "Dots show where it can go, rings show what it can capture. Click a dot.", Wait.Move),
        new Step("Your opponent replies", "The last move stays lit up so you can see what changed.", Wait.Reply),
        new Step("Look around", "Right-drag (or Alt+drag) to turn the view, scroll to zoom, R to reset it.", Wait.Next),
        new Step("Options", "Change your opponent, clock, board, room and table, or play online. Settings has sound, colour-blind highlights and spoken moves. Hint and Review help you learn.", Wait.Next),
    };

    static readonly Step[] Vr =
    {
        new Step("Welcome to Gambit", "You play the pieces nearest you. Let's make a first move together.", Wait.Next),
        new Step("Pick up a piece", "Reach out and pinch one of your pawns, or squeeze the controller's grip.", Wait.Select),
        new Step("Put it down", "Move it over a square with a dot (it lights up as a frame) and let go.", Wait.Move),
        new Step("Your opponent replies", "The last move stays lit up so you can see what changed.", Wait.Reply),
        new Step("Getting around", "Thumbstick left or right walks around the board; up or down sets your height. Touch a button, or point at it and pinch.", Wait.Next),
        new Step("Make it yours", "Comfort: seated, table height, mixed reality on your real table. Settings: sound, text size, colours, left-handed.", Wait.Next),
    };

    static readonly Step[] Phone =
    {
        new Step("Welcome to Gambit", "You play the pieces at the bottom. Let's make a first move together.", Wait.Next),
        new Step("Pick a piece", "Tap one of your pawns.", Wait.Select),
        new Step("Make a move", "Dots show where it can go, rings show what it can capture. Tap a dot, or drag the piece there.", Wait.Move),
        new Step("Your opponent replies", "The last move stays lit up so you can see what changed.", Wait.Reply),
        new Step("Learn as you play", "Hint shows a good move, Take back undoes yours, and after a game Review finds your mistakes.", Wait.Next),
        new Step("Menu", "Change your opponent, level and clock, play online, or open Settings for sound, colour-blind highlights and spoken moves.", Wait.Next),
    };

    static Step[] Steps
    {
        get { return ChessPlatform.IsPhone ? Phone : ChessPlatform.IsVr ? Vr : Desktop; }
    }

    const string DonePref = "chess.tutorialDone";

    ChessGameController _controller;
    int _index;
    float _replyDeadline;

    public bool Showing { get; private set; }
    public string Title { get { return Steps[_index].Title; } }
    public string Body { get { return Steps[_index].Body; } }
    public bool WaitsForAction { get { return Steps[_index].Wait != Wait.Next; } }
    public bool IsLast { get { return _index == Steps.Length - 1; } }
    public string Progress { get { return $"{_index + 1} / {Steps.Length}"; } }

    public event Action Changed;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        _controller = ChessGameController.Instance;
        if (_controller != null) _controller.MovePlayed += OnMovePlayed;

        // Shown on the first run, until the done flag is saved, and whenever the command line asks
        // for it.
        bool offered = Array.IndexOf(Environment.GetCommandLineArgs(), "-chess-tutorial") >= 0
                       || PlayerPrefs.GetInt(DonePref, 0) == 0;
        if (offered) Begin();
    }

    void OnDestroy()
    {
        if (_controller != null) _controller.MovePlayed -= OnMovePlayed;
        if (Instance == this) Instance = null;
    }

    public void Begin()
    {
        // An online game, or one with moves already made, is ended through NewGame before the
        // first step.
        if (_controller != null && (_controller.IsOnline || _controller.MoveHistory.Count > 0))
            _controller.NewGame(); // the tutorial starts from a fresh board
        _index = 0;
        Showing = true;
        Changed?.Invoke();
    }

    public void Next()
    {
        if (!Showing) return;
        // On the last step Next finishes instead, so _index never runs past the array.
        if (IsLast) { Finish(); return; }

        _index++;
        if (Steps[_index].Wait == Wait.Reply)
        {
            // Without the engine, no reply comes on its own.
            if (_controller == null || !_controller.PlaysEngine) { _index++; }
            else _replyDeadline = Time.unscaledTime + 8f;
        }
        Changed?.Invoke();
    }

    public void Skip()
    {
        Finish();
    }

    void Finish()
    {
        Showing = false;
        // Skip and the last Next both end here, so skipping also keeps the tutorial from showing
        // on later runs unless the command-line flag asks for it.
        PlayerPrefs.SetInt(DonePref, 1);
        PlayerPrefs.Save();
        Changed?.Invoke();
    }

    void OnMovePlayed(Move move, MoveType type)
    {
        if (!Showing || _controller == null) return;

        Wait wait = Steps[_index].Wait;
        // byHuman is true for a move by a human side, so a Move step needs the player's own move
        // and a Reply step needs the other side's.
        bool byHuman = _controller.IsHumanSide(move.Player);
        if ((wait == Wait.Move && byHuman) || (wait == Wait.Reply && !byHuman)) Next();
    }

    void Update()
    {
        if (!Showing || _controller == null) return;

        Wait wait = Steps[_index].Wait;
        // Selection is polled every frame, and the reply deadline is checked here as well, so a
        // Reply step ends even if no move ever comes.
        if (wait == Wait.Select && _controller.Selected != null) Next();
        else if (wait == Wait.Reply && Time.unscaledTime > _replyDeadline) Next();
    }
}
