/*
 * Input and frame timing meet here. OnGUI turns mouse drags, scroll and key events into changes to
 * target yaw, pitch, distance and pan, and records which keys are down. LateUpdate turns held keys
 * into steady motion, clamps the targets, eases the shown values towards them and places the
 * camera through Apply. The controller's GameStarted and MoveMade events also change the target
 * yaw, so a game can turn the view without any input. ResetView restores the defaults and lets a
 * command-line view override them.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Orbits, pans and zooms a camera around the board centre with the keyboard and mouse.
///
/// Yaw, pitch, distance and pan are all expressed in the board's own frame, so a turned board still reads
/// the same however the camera is moved. Flipping the camera just adds 180 degrees to the yaw.
///
/// The pan is scaled by the board's size, so it covers the same fraction of the board on every set.
/// </summary>
public class ChessCameraRig : MonoBehaviour
{
    const float DefaultYaw = 0f;
    const float DefaultPitch = 58f;
    const float DefaultDistance = 14.5f;

    // The palace is seen from lower down and further back, to take in the whole building.
    const float PalacePitch = 30f;
    const float PalaceDistance = 17f;

    const float MinPitch = 12f;
    const float MaxPitch = 89f;
    const float PalaceOrbitFloor = 8f;      // still short of flat, so the camera never looks along the board
    /// <summary>
    /// A negative pitch tilts the view upward. It is only reachable in the palace, where Apply
    /// keeps the camera's position at PalaceOrbitFloor or higher.
    /// </summary>
    const float PalaceMinPitch = -75f;
    const float MinDistance = 5f;
    const float MaxDistance = 26f;
    const float MaxPan = 6f;                // how far the camera may wander off its home position
    public ChessBoardView Board;

    /// <summary>
    /// Filled from OnGUI KeyDown and KeyUp events and read every LateUpdate, so a held key gives
    /// motion in step with the frame time.
    /// </summary>
    readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
    Camera _camera;

    /// <summary>
    /// Shown values, eased each LateUpdate towards the target values below, which input changes
    /// directly.
    /// </summary>
    float _yaw, _pitch, _distance;
    float _targetYaw, _targetPitch, _targetDistance;
    Vector3 _pan, _targetPan;

    void Start()
    {
        _camera = GetComponent<Camera>();
        // Snapping places the camera on the first frame rather than easing it in from zero yaw,
        // pitch and distance.
        ResetView(snap: true);

        if (ChessGameController.Instance != null)
        {
            ChessGameController.Instance.MoveMade += OnMoveMade;
            ChessGameController.Instance.GameStarted += OnGameStarted;
        }
    }

    void OnDestroy()
    {
        if (ChessGameController.Instance != null)
        {
            ChessGameController.Instance.MoveMade -= OnMoveMade;
            ChessGameController.Instance.GameStarted -= OnGameStarted;
        }
    }

    // Online only: the match opens facing the side of the colour this player plays.
    void OnGameStarted()
    {
        ChessGameController controller = ChessGameController.Instance;
        if (controller == null || !controller.IsOnline)
        {
            return;
        }
        // DeltaAngle gives the signed short way to the wanted facing, so an unwrapped target stays
        // continuous: from 540, DeltaAngle to 0 is 180, giving 720, which faces the same way as 0.
        _targetYaw += Mathf.DeltaAngle(_targetYaw,
                                       controller.OnlineColor == ChessDotNet.Player.Black ? 180f : 0f);
    }

    // In a local two-player game the camera swings round after every move to face the side that moves
    // next. It goes the short way round, never past a full turn.
    void OnMoveMade(ChessDotNet.Player mover)
    {
        ChessGameController controller = ChessGameController.Instance;
        if (controller == null || !controller.LocalTwoPlayer || controller.IsGameOver())
        {
            return;
        }
        // After White moves, Black is next and sits at yaw 180. From a target of 350,
        // DeltaAngle(350, 180) is -170, so the target becomes 180.
        float nextSideYaw = mover == ChessDotNet.Player.White ? 180f : 0f;
        _targetYaw += Mathf.DeltaAngle(_targetYaw, nextSideYaw);
    }

    public void ResetView()
    {
        ResetView(snap: false);
    }

    public void ResetView(bool snap)
    {
        bool palace = ChessPalace.IsActive;
        _targetYaw = DefaultYaw;
        _targetPitch = palace ? PalacePitch : DefaultPitch;
        _targetDistance = palace ? PalaceDistance : DefaultDistance;
        _targetPan = Vector3.zero;
        // Runs after the defaults so a command-line view overrides them, on every reset as well as
        // at start.
        ApplyCommandLineView();

        if (snap)
        {
            _yaw = _targetYaw;
            _pitch = _targetPitch;
            _distance = _targetDistance;
            _pan = _targetPan;
            Apply();
        }
    }

    // '-chess-view yaw,pitch,distance' starts the camera somewhere other than the default.
    // Pitch and distance go through the same clamps as a keypress, so nothing here can leave the view unreachable.
    void ApplyCommandLineView()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        int at = System.Array.IndexOf(args, "-chess-view");
        // A flag with nothing after it is ignored.
        if (at < 0 || at + 1 >= args.Length)
        {
            return;
        }
        string[] parts = args[at + 1].Split(',');
        // Any malformed value keeps the defaults. The invariant culture makes '12.5' parse the
        // same on every locale.
        if (parts.Length != 3
            || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float yaw)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float pitch)
            || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float distance))
        {
            return;
        }
        _targetYaw = yaw;
        _targetPitch = pitch;
        _targetDistance = distance;
    }

    /// <summary>The board's own facing, so the orbit is measured from the board rather than the world.</summary>
    float BoardYaw => Board != null ? Board.transform.eulerAngles.y : 0f;
    float BoardScale => Board != null ? Board.transform.lossyScale.x : 1f;

    void OnGUI()
    {
        Event e = Event.current;

        // keyboardControl is nonzero while an IMGUI control holds keyboard focus, so typing there
        // does not move the camera; a key-up still passes, so a key held before is let go.
        if (e.type == EventType.KeyDown && GUIUtility.keyboardControl != 0)
        {
            return;
        }

        switch (e.type)
        {
            case EventType.MouseDrag:
                // Right drag, or Alt with left drag, orbits. ChessClickRouter skips Alt and Shift
                // left clicks, so these drags never also select a square.
                if (e.button == 1 || (e.button == 0 && e.alt))
                {
                    _targetYaw += e.delta.x * 0.3f;
                    _targetPitch += e.delta.y * 0.25f;
                }
                else if (e.button == 2 || (e.button == 0 && e.shift))
                {
                    // GUI y grows downwards, hence the negation. Relative to the board, so dragging always
                    // slides the board under the cursor whichever way the board is facing.
                    Quaternion spin = Quaternion.Euler(0f, _targetYaw + BoardYaw, 0f);
                    // Pan speed grows with zoom. At the default distance of 14.5, one pixel moves
                    // the target 0.02175 board units.
                    float drag = _targetDistance * 0.0015f;
                    _targetPan += (-e.delta.x * (spin * Vector3.right) +
                                    e.delta.y * (spin * Vector3.forward)) * drag;
                }
                break;

            case EventType.ScrollWheel:
                // A positive delta zooms out: a delta of 3 multiplies the distance by 1.12, and
                // LateUpdate clamps the result.
                _targetDistance *= 1f + e.delta.y * 0.04f;
                break;

            case EventType.KeyDown:
                if (e.keyCode == KeyCode.R)
                {
                    ResetView();
                }
                else if (e.keyCode == KeyCode.F && !_held.Contains(KeyCode.F))
                {
                    _targetYaw += 180f;
                }
                if (e.keyCode != KeyCode.None)
                {
                    _held.Add(e.keyCode);
                }
                break;

            case EventType.KeyUp:
                _held.Remove(e.keyCode);
                break;
        }
    }

    void OnApplicationFocus(bool focused)
    {
        // Key-up events can be missed while the window is unfocused, so the held keys are dropped
        // to stop the camera moving on by itself.
        if (!focused)
        {
            _held.Clear();
        }
    }

    void LateUpdate()
    {
        // Integrate held keys in the same place each frame, so key events and frame times stay in step.
        float dt = Time.unscaledDeltaTime;

        if (Held(KeyCode.A, KeyCode.LeftArrow))
        {
            _targetYaw += 90f * dt;
        }
        if (Held(KeyCode.D, KeyCode.RightArrow))
        {
            _targetYaw -= 90f * dt;
        }
        if (Held(KeyCode.W, KeyCode.UpArrow))
        {
            _targetPitch += 60f * dt;
        }
        if (Held(KeyCode.S, KeyCode.DownArrow))
        {
            _targetPitch -= 60f * dt;
        }
        if (Held(KeyCode.E, KeyCode.Equals))
        {
            // Zoom is multiplicative, so it feels the same near and far. At 60 fps each frame
            // shrinks the distance by 2%.
            _targetDistance *= 1f - 1.2f * dt;
        }
        if (Held(KeyCode.Q, KeyCode.Minus))
        {
            _targetDistance *= 1f + 1.2f * dt;
        }

        // The clamps act on the targets, so drag, scroll, key and command-line input all end up in
        // range before easing.
        _targetPitch = Mathf.Clamp(_targetPitch, ChessPalace.IsActive ? PalaceMinPitch : MinPitch, MaxPitch);
        _targetDistance = Mathf.Clamp(_targetDistance, MinDistance, MaxDistance);
        // Pan stays on the board plane, within a circle of radius MaxPan in board units. Apply
        // scales it by the board's size.
        _targetPan = Vector3.ClampMagnitude(new Vector3(_targetPan.x, 0f, _targetPan.z), MaxPan);

        // Frame-rate independent ease.
        float k = 1f - Mathf.Exp(-12f * dt);
        // LerpAngle goes the short way, so an unwrapped target such as 540 eases like 180.
        _yaw = Mathf.LerpAngle(_yaw, _targetYaw, k);
        _pitch = Mathf.Lerp(_pitch, _targetPitch, k);
        _distance = Mathf.Lerp(_distance, _targetDistance, k);
        _pan = Vector3.Lerp(_pan, _targetPan, k);
        Apply();
    }

    bool Held(KeyCode a, KeyCode b)
    {
        return _held.Contains(a) || _held.Contains(b);
    }

    void Apply()
    {
        // Everything is offset from the board's own facing and scaled by its size.
        float boardYaw = BoardYaw;
        float worldScale = BoardScale;

        // Without a board, the centre falls back to (4, 0, 4).
        Vector3 center = (Board != null ? Board.BoardCenterWorld : new Vector3(4f, 0f, 4f)) + _pan * worldScale;

        // In the palace the camera's position never drops below PalaceOrbitFloor, while its tilt may still
        // go below the horizon to look up the building.
        float lookFrom = ChessPalace.IsActive ? Mathf.Max(_pitch, PalaceOrbitFloor) : _pitch;

        // orbit places the camera and tilt aims it. Outside the palace, both use the same pitch.
        Quaternion orbit = Quaternion.Euler(lookFrom, _yaw + boardYaw, 0f);
        Quaternion tilt = Quaternion.Euler(_pitch, _yaw + boardYaw, 0f);
        // The camera sits distance times scale back from the centre, along the orbit's forward
        // direction.
        transform.SetPositionAndRotation(center - orbit * Vector3.forward * (_distance * worldScale), tilt);

        // A bigger board needs a proportionally further near plane.
        if (_camera != null)
        {
            _camera.nearClipPlane = 0.3f * worldScale;
        }
    }
}
