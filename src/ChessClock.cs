/*
 * Time is kept here for both sides and driven by the controller's events. GameStarted resets both
 * clocks to the current control and starts White's. MoveMade passes the clock to the other side
 * with an increment, or leaves it waiting for Press when press-to-switch applies. Update counts
 * down the running side each frame and, offline, calls LoseOnTime when it reaches zero. Online,
 * SetOnlineTimeControl and SyncOnline supply the control and the times. Through RequireClockPress,
 * the controller can ask this clock whether a press is due.
 */
using System;
using ChessDotNet;
using UnityEngine;

/// <summary>
/// A pair of chess clocks. Each side's time counts down while it is to move, with an optional increment
/// after every move. Offline, running out of time loses the game; online the server keeps the clocks and
/// this one only mirrors what it sends.
/// </summary>
public class ChessClock : MonoBehaviour
{
    public readonly struct TimeControl
    {
        public readonly string Name;
        public readonly float Minutes;
        public readonly float IncrementSeconds;   // added to the mover's clock after every move (Fischer)

        public TimeControl(string name, float minutes, float increment)
        {
            Name = name;
            Minutes = minutes;
            IncrementSeconds = increment;
        }
    }

    /// <summary>The presets the time control is chosen from; the first one turns the clock off.</summary>
    public static readonly TimeControl[] TimeControls =
    {
        new TimeControl("Off",     0f,  0f),
        new TimeControl("3 + 2",   3f,  2f),
        new TimeControl("5 + 0",   5f,  0f),
        new TimeControl("10 + 0", 10f,  0f),
        new TimeControl("15 + 10", 15f, 10f),
        new TimeControl("30 + 0", 30f,  0f),
    };

    public static ChessClock Instance { get; private set; }

    /// <summary>
    /// PlayerPrefs key that holds the preset index.
    /// </summary>
    const string TimeControlPref = "chess.timeControl";

    /// <summary>When on, a human side hands the clock over by pressing it rather than by moving.</summary>
    public bool PressToSwitch { get; set; }

    /// <summary>Stops the running side's clock in an offline game.</summary>
    public bool Paused { get; set; }

    public float WhiteSeconds { get; private set; }
    public float BlackSeconds { get; private set; }
    /// <summary>The side whose clock is counting down, or null while neither is.</summary>
    public Player? Running { get; private set; }

    /// <summary>The chosen preset, remembered between runs.</summary>
    public int TimeControlIndex =>
        Mathf.Clamp(PlayerPrefs.GetInt(TimeControlPref, 3), 0, TimeControls.Length - 1);
    /// <summary>
    /// TimeControlIndex falls back to 3, the "10 + 0" preset, and clamps a stored index that is out
    /// of range.
    /// </summary>
    public TimeControl Selected => TimeControls[TimeControlIndex];

    ChessGameController _controller;

    /// <summary>Online only: the control agreed for the match, or null before one is agreed. Cleared when
    /// an offline game starts.</summary>
    TimeControl? _online;

    /// <summary>The control actually being played: online, the agreed one; otherwise the chosen preset.</summary>
    public TimeControl Current => _online ?? Selected;

    /// <summary>
    /// With "Off", or any control of zero minutes, the clock is off and Running stays null.
    /// </summary>
    public bool IsOn => Current.Minutes > 0f;

    /// <summary>Raised with the side whose move ended its turn on the clock.</summary>
    public event Action<Player> ButtonPressed;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        _controller = ChessGameController.Instance;
        if (_controller == null)
        {
            return;
        }

        _controller.GameStarted += ResetClock;
        _controller.MoveMade += OnMoveMade;

        // Offline with press-to-switch on, a human side whose clock is running must press it once the
        // first moves are played.
        _controller.RequireClockPress = () => PressToSwitch && IsOn && !_controller.IsOnline &&
                                              Running.HasValue && _controller.IsHumanSide(Running.Value) &&
                                              _controller.MoveHistory.Count > 1;

        // Sets both clocks now, without waiting for the next GameStarted; after a -chess-moves
        // preset the side to move runs.
        ResetClock();
        Resume(_controller.Game.WhoseTurn);
    }

    void OnDestroy()
    {
        if (_controller != null)
        {
            _controller.GameStarted -= ResetClock;
            _controller.MoveMade -= OnMoveMade;
            // Cleared so the controller stops consulting a destroyed clock.
            _controller.RequireClockPress = null;
        }
        // Only cleared if no newer clock has taken its place.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>step moves through the presets and wraps at both ends. The choice is remembered between
    /// runs and starts a new game.</summary>
    public void CycleTimeControl(int step)
    {
        int count = TimeControls.Length;
        // Adding count keeps the index positive. From 0 with step -1, (0 - 1 + 6) % 6 is 5, the
        // "30 + 0" preset. From 3 with step 7, 7 % 6 is 1, giving 4.
        PlayerPrefs.SetInt(TimeControlPref, (TimeControlIndex + step % count + count) % count);
        PlayerPrefs.Save();
        // With no controller, only the stored choice changes.
        _controller?.NewGame();
    }

    /// <summary>Online only: the control agreed for this match becomes the one in effect.</summary>
    public void SetOnlineTimeControl(float minutes, float increment)
    {
        // Builds a display name such as "3 + 2" or "2.5 + 0".
        _online = new TimeControl($"{minutes:0.##} + {increment:0.##}", minutes, increment);
    }

    /// <summary>Online only: copies in the clocks the server sends. The server is the referee, so the
    /// remaining times and the running side come from it rather than being counted here.</summary>
    public void SyncOnline(float whiteSeconds, float blackSeconds, Player? running)
    {
        WhiteSeconds = whiteSeconds;
        BlackSeconds = blackSeconds;
        // While the clock is off, nothing runs, whatever the server sends.
        Running = IsOn ? running : null;
    }

    /// <summary>Offline only: sets side's clock running again.</summary>
    public void Resume(Player side)
    {
        if (_controller != null && !_controller.IsOnline)
        {
            Running = IsOn ? side : (Player?)null;
        }
    }

    void ResetClock()
    {
        // An offline game drops the time control agreed for the last online match.
        if (_controller == null || !_controller.IsOnline)
        {
            _online = null;
        }

        // White always starts. A 10-minute control gives both sides 600 seconds.
        WhiteSeconds = BlackSeconds = Current.Minutes * 60f;
        Running = IsOn ? Player.White : (Player?)null;
    }

    void OnMoveMade(Player mover)
    {
        // A move by a side whose clock is not running is ignored, for example after a flag or
        // while the clock is off.
        if (!IsOn || Running != mover || _controller == null)
        {
            return;
        }

        // After the first move of the game the clock passes straight to Black, without an increment.
        if (_controller.MoveHistory.Count == 1)
        {
            // Running starts as White, so only White's first move reaches this branch.
            // Press-to-switch is skipped here, which matches the MoveHistory.Count > 1 test in
            // RequireClockPress.
            Running = Player.Black;
            ButtonPressed?.Invoke(mover);
            return;
        }

        // With press-to-switch on, a human side offline hands the clock over by pressing it instead.
        if (!PressToSwitch || !_controller.IsHumanSide(mover) || _controller.IsOnline)
        {
            Switch(mover);
        }
    }

    /// <summary>
    /// Hands the clock over when side presses it. Only accepted from a human side whose clock is running,
    /// while the controller is waiting for that press.
    /// </summary>
    public void Press(Player side)
    {
        if (!IsOn || Running != side || _controller == null)
        {
            return;
        }
        if (!_controller.IsHumanSide(side))
        {
            return;
        }

        if (!_controller.AwaitingClockPress)
        {
            return;
        }

        // The clock switches before the controller is told, so the new running side is already set
        // when PressClock runs.
        Switch(side);
        _controller.PressClock(side);
    }

    void Switch(Player mover)
    {
        if (mover == Player.White)
        {
            // Under "3 + 2", White moving at 170.4 seconds goes to 172.4, and Black's clock
            // starts.
            WhiteSeconds += Current.IncrementSeconds;
        }
        else
        {
            BlackSeconds += Current.IncrementSeconds;
        }

        Running = mover == Player.White ? Player.Black : Player.White;
        ButtonPressed?.Invoke(mover);
    }

    void Update()
    {
        if (Running == null || _controller == null)
        {
            return;
        }
        if (_controller.IsGameOver())
        {
            Running = null;
            return;
        }

        // Neither clock counts down before the first move, nor while an offline game is paused.
        if (_controller.MoveHistory.Count == 0 || (Paused && !_controller.IsOnline))
        {
            return;
        }

        // Unscaled time, so a changed Time.timeScale does not speed up or slow the clocks.
        float dt = Time.unscaledDeltaTime;
        if (Running == Player.White)
        {
            // Clamped at zero, so the display never goes negative and the flag test below sees
            // exactly zero.
            WhiteSeconds = Mathf.Max(0f, WhiteSeconds - dt);
        }
        else
        {
            BlackSeconds = Mathf.Max(0f, BlackSeconds - dt);
        }

        // A flagged clock loses the game for that side. Online the server is the referee instead and
        // calls timeouts itself, so this one is skipped rather than duplicating that.
        if ((Running == Player.White ? WhiteSeconds : BlackSeconds) <= 0f && !_controller.IsOnline)
        {
            Player flagged = Running.Value;
            // Running is cleared first, so the next Update returns early and LoseOnTime is called
            // once.
            Running = null;
            _controller.LoseOnTime(flagged);
        }
    }

    /// <summary>Seconds with tenths under ten seconds, otherwise minutes and seconds.</summary>
    public static string Format(float seconds)
    {
        // 9.43 shows as "9.4". Values just under ten can round up to "10.0".
        if (seconds < 10f)
        {
            return seconds.ToString("0.0");
        }
        // Rounding up means 65.2 shows as "1:06" and 600 shows as "10:00". A clock reads 0:00 only
        // once it is below ten seconds, where the tenths format takes over.
        int whole = Mathf.CeilToInt(seconds);
        return $"{whole / 60}:{whole % 60:00}";
    }
}
