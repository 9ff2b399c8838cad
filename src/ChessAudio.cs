/*
 * Plays the match's sounds on game-controller events and runs music and room tone from the frame
 * loop. Awake builds a pool of ten one-shot sources, a looping generated room tone and a music
 * source. Start subscribes to the controller, and Update later binds the clock. Move, clock and
 * result events queue clips with a play time in the _pending list, so a landing sounds when the
 * glide ends, and later events are placed relative to _lastLanding. Each frame plays the due
 * entries, ticks in low time and advances the playlist. Both levels are stored in PlayerPrefs, so
 * each read reflects the last cycle.
 */
using System.Collections.Generic;
using ChessDotNet;
using UnityEngine;
using VolumeLevel = System.ValueTuple<string, float>;

/// <summary>
/// Sound layer observing the match: piece landings in world space timed to the
/// glide, clock taps, check, low-time ticks and the result of the game, plus
/// background music between pauses and a quiet room tone. Spatial in the
/// headset, with level controls for sound and music.
/// </summary>
public class ChessAudio : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points here, so the static UI
    /// helpers do nothing when no instance exists.
    /// </summary>
    public static ChessAudio Instance { get; private set; }

    /// <summary>
    /// Pairs of display name and AudioListener volume; the stored index picks one.
    /// </summary>
    public static readonly VolumeLevel[] Levels = { ("Off", 0f), ("Low", 0.35f), ("Medium", 0.7f), ("High", 1f) };
    const string VolumePref = "chess.volume";

    /// <summary>
    /// Defaults to index 2 (Medium, 0.7), and the clamp keeps a bad stored value in range.
    /// </summary>
    public int LevelIndex =>
        Mathf.Clamp(PlayerPrefs.GetInt(VolumePref, 2), 0, Levels.Length - 1);
    public string LevelName => Levels[LevelIndex].Item1;

    ChessGameController _controller;
    ChessClock _clock;
    ChessBoardView _board;
    ChessSoundSet _sounds;

    readonly List<AudioSource> _sources = new List<AudioSource>();
    /// <summary>
    /// Generated noise loop that runs for the component's whole life.
    /// </summary>
    AudioSource _roomTone;
    // Music tracks play in order, one at a time, never looped.
    AudioSource _music;
    int _track;
    /// <summary>
    /// Time the next track may start; -1 means the last track just ended and no gap has been
    /// scheduled yet.
    /// </summary>
    float _nextTrackAt = -1f;

    public static readonly VolumeLevel[] MusicLevels =
        { ("Off", 0f), ("Quiet", 0.18f), ("Medium", 0.32f), ("Loud", 0.5f) };
    const string MusicPref = "chess.music";
    /// <summary>
    /// Defaults to index 1 (Quiet, 0.18).
    /// </summary>
    public int MusicIndex =>
        Mathf.Clamp(PlayerPrefs.GetInt(MusicPref, 1), 0, MusicLevels.Length - 1);
    public string MusicName => MusicLevels[MusicIndex].Item1;

    // Spatial sound only in the headset.
    static bool Spatial => ChessPlatform.IsVr;

    /// <summary>
    /// Sounds waiting for their play time, drained by Update.
    /// </summary>
    readonly List<Pending> _pending = new List<Pending>();

    void Awake()
    {
        Instance = this;
        _sounds = ChessSoundSet.Load();
        // Each source sits on its own child object, so moving one for spatial playback leaves the
        // others in place.
        for (int i = 0; i < 10; i++)
        {
            var t = new GameObject("Sound " + i);
            t.transform.SetParent(transform, false);
            var s = t.AddComponent<AudioSource>();
            s.playOnAwake = false;
            // No Doppler, so the pitch doesn't shift as the headset moves.
            s.dopplerLevel = 0f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = 1.2f;
            s.maxDistance = 30f;
            _sources.Add(s);
        }
        _roomTone = gameObject.AddComponent<AudioSource>();
        _roomTone.clip = RoomTone();
        _roomTone.loop = true;
        _roomTone.volume = RoomToneVolume;
        _roomTone.Play();

        _music = gameObject.AddComponent<AudioSource>();
        _music.playOnAwake = false;
        _music.spatialBlend = 0f;
        _music.priority = 0;
        int n = _sounds != null ? _sounds.music.Length : 0;
        // The playlist starts at a random track, then goes on in order.
        _track = n > 0 ? Random.Range(0, n) : 0;
        // The first track waits FirstTrackDelay after startup.
        _nextTrackAt = Time.unscaledTime + FirstTrackDelay;

        // The stored sound level takes effect at once; music volume is set each frame in
        // UpdateMusic.
        ApplyVolume();
    }

    void Start()
    {
        _controller = ChessGameController.Instance;
        if (_controller == null) return;
        _controller.MovePlayed += OnMovePlayed;
        _controller.GameEnded += OnGameEnded;
        _controller.Rejected += OnRejected;
        _controller.GameStarted += OnGameStarted;
        // The clock can appear later than this component; Update picks it up once.
    }

    void OnDestroy()
    {
        if (_controller != null)
        {
            _controller.MovePlayed -= OnMovePlayed;
            _controller.GameEnded -= OnGameEnded;
            _controller.Rejected -= OnRejected;
            _controller.GameStarted -= OnGameStarted;
        }
        if (_clock != null) _clock.ButtonPressed -= OnClockPressed;
        if (Instance == this) Instance = null;
    }

    public void CycleLevel(int step)
    {
        int n = Levels.Length;
        // Wraps both ways: from index 0 with step -1 and n = 4, (-1 % 4 + 4) % 4 = 3, so Off goes
        // to High.
        PlayerPrefs.SetInt(VolumePref, ((LevelIndex + step) % n + n) % n);
        PlayerPrefs.Save();
        ApplyVolume();
    }

    public void CycleMusic(int step)
    {
        int n = MusicLevels.Length;
        PlayerPrefs.SetInt(MusicPref, ((MusicIndex + step) % n + n) % n);
        PlayerPrefs.Save();
        // Applied next frame; an Off selection stops the player.
    }

    /// <summary>
    /// The listener volume scales every source, music and room tone included, so Off silences
    /// everything.
    /// </summary>
    void ApplyVolume() => AudioListener.volume = Levels[LevelIndex].Item2;

    // ---- public one-shots for UI --------------------------------------------

    public static void Click(Vector3? at = null) => Instance?.Play(Instance._sounds?.click, at, 0.6f);
    /// <summary>
    /// Without a position, or outside the headset, these play as flat 2D sounds.
    /// </summary>
    public static void Hover(Vector3? at = null) => Instance?.Play(Instance._sounds?.hover, at, 0.25f);

    // ---- match events ---------------------------------------------------------

    void OnGameStarted()
    {
        // Drops sounds queued in the previous game so they can't fire in the new one.
        _pending.Clear();
        _lastTickSecond = -1;
        // A fresh online game is a fresh opponent.
        if (_controller.IsOnline && _controller.MoveHistory.Count == 0)
            Play(_sounds?.matched, volume: 0.7f);
    }

    void OnMovePlayed(Move move, MoveType type)
    {
        if (_sounds == null) return;
        // The piece lands at the end of its glide.
        float at = Time.unscaledTime + ChessBoardView.GlideSeconds(move.OriginalPosition, move.NewPosition);
        var landingPoint = SquareWorld(move.NewPosition);
        // En passant counts as a capture, so it gets the heavier clip.
        bool capture = (type & (MoveType.Capture | MoveType.EnPassant)) != 0;
        Schedule(at, capture ? Pick(_sounds.capture) : Pick(_sounds.place), landingPoint, capture ? 0.9f : 0.75f,
            Random.Range(0.95f, 1.05f));
        // Castling sets the rook down too.
        if ((type & MoveType.Castling) != 0)
            Schedule(at + 0.09f, Pick(_sounds.place), landingPoint, 0.6f, Random.Range(1.0f, 1.08f));
        // Recorded so the clock press and the game result are timed after this landing.
        _lastLanding = at;
        var game = _controller.Game;
        // WhoseTurn is the side that must now move, which is the side the move may have checked;
        // checkmate is left to the result sound.
        if (game.IsInCheck(game.WhoseTurn) && !game.IsCheckmated(game.WhoseTurn))
            Schedule(at + 0.08f, _sounds.check, landingPoint, 0.55f);
    }

    float _lastLanding;

    void OnGameEnded()
    {
        var outcome = _controller.LocalOutcome;
        if (_sounds == null || outcome == null) return;
        // Positive outcome means a win, negative a loss, zero a draw.
        var clip = outcome > 0 ? _sounds.win : outcome < 0 ? _sounds.lose : _sounds.draw;
        // Waits at least 0.35 s after the final landing, or plays at once if that time has passed.
        Schedule(Mathf.Max(Time.unscaledTime, _lastLanding + 0.35f), clip, null, 0.7f);
    }

    void OnRejected() => Play(_sounds?.invalid, volume: 0.35f);

    void OnClockPressed(Player side)
    {
        // The press follows the landing.
        var at = Mathf.Max(Time.unscaledTime, _lastLanding + 0.12f);
        // Looked up on each press; if no clock view is found, the tap plays unpositioned.
        var view = FindAnyObjectByType<ChessClockView>();
        Schedule(at, _sounds?.clock, view != null ? (Vector3?)view.transform.position : null, 0.8f);
    }

    // ---- per-frame: deferred one-shots, low-time ticks, late-bound references --

    void Update()
    {
        // Binds only once, because _clock stays set afterwards; OnDestroy unsubscribes it.
        if (_clock == null && ChessClock.Instance != null)
        {
            _clock = ChessClock.Instance;
            _clock.ButtonPressed += OnClockPressed;
        }

        // Walks backwards so RemoveAt doesn't skip the next entry.
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            if (_pending[i].At > Time.unscaledTime) continue;
            var p = _pending[i];
            _pending.RemoveAt(i);
            Play(p.Clip, p.Position, p.Volume, p.Pitch);
        }

        UpdateLowTimeTicks();
        UpdateMusic();

        // In mixed reality the room tone is muted.
        var vr = ChessVrManager.Instance;
        _roomTone.mute = vr != null && vr.MixedReality;
    }

    // ---- music: tracks in order, with a gap between them ----------------------

    void UpdateMusic()
    {
        var tracks = _sounds != null ? _sounds.music : null;
        if (tracks == null || tracks.Length == 0) return;
        float level = MusicLevels[MusicIndex].Item2;
        _music.volume = level;
        // While music is Off, the start time keeps moving forward, so turning it back on waits
        // FirstTrackDelay before the next track.
        if (level <= 0f)
        {
            if (_music.isPlaying) _music.Stop();
            _nextTrackAt = Time.unscaledTime + FirstTrackDelay;
            return;
        }
        // Nothing starts while a track plays, audio is paused or a clip is still loading.
        if (_music.isPlaying
            || AudioListener.pause
            || (_music.clip != null && _music.clip.loadState == AudioDataLoadState.Loading))
            return;
        // The first idle frame after a track ends schedules a TrackGap pause of 3 s before the
        // next track starts.
        if (_nextTrackAt < 0f)
        {
            _nextTrackAt = Time.unscaledTime + TrackGap;
            return;
        }
        if (Time.unscaledTime < _nextTrackAt) return;
        _nextTrackAt = -1f;
        // The modulo wraps the playlist, so it repeats in order after the last track.
        _music.clip = tracks[_track % tracks.Length];
        _track++;
        _music.Play();
        // Logs which track played and at what level, to diagnose silence.
        Debug.Log($"Music: {_music.clip.name} at {_music.volume:0.00}, "
            + $"listener volume {AudioListener.volume:0.00}");
    }

    /// <summary>Ticks while the running clock is yours and under LowTimeSeconds; silence again when
    /// that ends, so a next low spell starts the count afresh.</summary>
    void UpdateLowTimeTicks()
    {
        if (_clock == null || _controller == null || _clock.Running is null
            || !_controller.IsHumanSide(_clock.Running.Value))
        {
            _lastTickSecond = -1;
            return;
        }
        // Only the running side's time matters; the guard above makes that a human side.
        float t = _clock.Running == Player.White ? _clock.WhiteSeconds : _clock.BlackSeconds;
        // Rounding up gives one tick for each whole second: 9.3 s and 9.01 s both give 10, so one
        // tick sounds, and the next at 9.0 s.
        int second = Mathf.CeilToInt(t);
        // Ticks only for 0 < t ≤ 10, once per new second value.
        if (t <= 0f || t > LowTimeSeconds || second == _lastTickSecond) return;
        _lastTickSecond = second;
        Play(_sounds?.tick, volume: 0.5f);
    }

    // ---- playback -------------------------------------------------------------

    void Schedule(float at, AudioClip clip, Vector3? position, float volume, float pitch = 1f)
    {
        if (clip != null)
            _pending.Add(new Pending { At = at, Clip = clip, Position = position, Volume = volume, Pitch = pitch });
    }

    void Play(AudioClip clip, Vector3? position = null, float volume = 1f, float pitch = 1f)
    {
        // The Off sound level skips playback entirely.
        if (clip == null || LevelIndex == 0) return;
        AudioSource source = null;
        foreach (var s in _sources)
            if (!s.isPlaying) { source = s; break; }
        // When all ten sources are busy, the first is reused and the clip layers onto it.
        source ??= _sources[0];
        bool spatial = Spatial && position != null;
        // Full 3D only in the headset with a position; otherwise 2D.
        source.spatialBlend = spatial ? 1f : 0f;
        if (spatial) source.transform.position = position.Value;
        source.pitch = pitch;
        source.PlayOneShot(clip, volume);
    }

    int _lastPick = -1;
    AudioClip Pick(AudioClip[] clips)
    {
        if (clips == null || clips.Length == 0) return null;
        int i = Random.Range(0, clips.Length);
        // Avoids repeating the last index: with 3 clips, if 1 was last and 1 is drawn, 2 is used.
        // _lastPick is shared by every call.
        if (clips.Length > 1 && i == _lastPick) i = (i + 1) % clips.Length;
        _lastPick = i;
        return clips[i];
    }

    /// <summary>Where to play a piece's sound: the square on the board when there is one,
    /// otherwise no position.</summary>
    Vector3? SquareWorld(Position square)
    {
        // The search repeats on each call until a board is found, then the result is cached.
        if (_board == null) _board = FindAnyObjectByType<ChessBoardView>();
        return _board != null ? _board.SquareWorld(square) : null;
    }

    /// <summary>Six seconds of random-walk noise, smoothed into a low rumble.</summary>
    static AudioClip RoomTone()
    {
        // 132,300 samples at the 22,050 Hz rate used below make 6 s; join is 0.5 s. The fixed seed
        // gives the same tone each run.
        int n = 44100 * 3, join = 11025, seed = 7;
        var walk = new float[n + join];
        var rng = new System.Random(seed);
        float v = 0f, p = 0f;
        for (int i = 0; i < walk.Length; i++)
        {
            // Random steps of at most ±0.02, clamped, with a 0.998 decay that pulls the walk back
            // toward zero.
            v = Mathf.Clamp(v + ((float)rng.NextDouble() * 2f - 1f) * 0.02f, -1f, 1f) * 0.998f;
            // A one-pole low-pass with coefficient 0.05 smooths the walk into a rumble.
            p += (v - p) * 0.05f;
            walk[i] = p * 3f;
        }
        // Cross-fade the seam of the looped clip.
        var data = new float[n];
        for (int i = 0; i < n; i++) data[i] = walk[i];
        for (int i = 0; i < join; i++)
        {
            float t = (float)i / join;
            // The head fades from the samples just past the end into the start, so the loop point
            // joins the tail smoothly.
            data[i] = walk[n + i] * (1 - t) + walk[i] * t;
        }
        var clip = AudioClip.Create("Room Tone", n, 1, 22050, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// One queued sound: its play time in unscaled seconds and the arguments for Play.
    /// </summary>
    struct Pending
    {
        public float At;
        public AudioClip Clip;
        public Vector3? Position;
        public float Volume;
        public float Pitch;
    }
    /// <summary>
    /// Last whole second ticked; -1 lets the next low-time spell tick from its first second.
    /// </summary>
    int _lastTickSecond = -1;

    const float RoomToneVolume = 0.05f;
    const float LowTimeSeconds = 10f;
    const float FirstTrackDelay = 1.5f;
    const float TrackGap = 3f;
}
