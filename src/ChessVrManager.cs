/*
 * The headset rig. Create turns the desktop scene into the VR one: the camera becomes the head
 * under an "XR Origin", a controller and a tracked hand are added for each side, the board is
 * brought down to table size unless a palace room has placed it, and the eval bar and the menu
 * panel are set beside it. The manager then answers the panel's comfort settings (seated, mixed
 * reality, table height, board size) and the controllers' turning, height and recentering.
 */
using System.Collections.Generic;
using UnityEngine;

public class ChessVrManager : MonoBehaviour
{
    public static ChessVrManager Instance { get; private set; }

    /// <summary>The board's scale on a table: 8 squares to 0.45 m, as ChessPalace places it.</summary>
    const float TableScale = ChessPalace.BoardMeters / 8f;
    const float StandingEye = 1.6f, SeatedEye = 1.2f;
    static readonly float[] BoardSizes = { 0.75f, 1f, 1.25f, 1.5f, 2f };

    public bool Seated { get; private set; }
    public bool MixedReality { get; private set; }
    /// <summary>True while the next select press places the board on the real table.</summary>
    public bool Placing { get; private set; }
    /// <summary>How far the table has been moved from its real height, in metres.</summary>
    public float TableRaise { get; private set; }
    public float BoardSize => BoardSizes[_sizeIndex];

    ChessBoardView _board;
    Camera _head;
    Color _background;
    int _sizeIndex = 1;
    readonly List<(ChessVrController controller, ChessVrHand hand)> _pointers = new List<(ChessVrController, ChessVrHand)>();

    void Awake() => Instance = this;

    // In the headset a player hands the clock over by pressing it, as the panel tells them. The scene builder adds
    // the clock after this rig, so it is there by the first frame.
    void Start()
    {
        if (ChessClock.Instance != null) ChessClock.Instance.PressToSwitch = true;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public static ChessVrManager Create(ChessBoardView board, Camera head)
    {
        var rig = head.GetComponent<ChessCameraRig>();
        if (rig != null) rig.enabled = false;
        var vr = new GameObject("XR Origin").AddComponent<ChessVrManager>();
        vr._board = board;
        vr._head = head;
        vr._background = head.backgroundColor;
        head.nearClipPlane = 0.02f;
        head.transform.SetParent(vr.transform, false);
        head.transform.localPosition = Vector3.up * StandingEye;
        head.transform.localRotation = Quaternion.identity;

        foreach (bool left in new[] { true, false })
        {
            var controller = new GameObject().AddComponent<ChessVrController>();
            controller.transform.SetParent(vr.transform, false);
            controller.Init(left, vr.transform);
            var hand = new GameObject().AddComponent<ChessVrHand>();
            hand.transform.SetParent(vr.transform, false);
            hand.Init(left, vr.transform, head.transform);
            vr._pointers.Add((controller, hand));
        }

        if (!ChessPalace.IsActive)
        {
            board.transform.localScale = Vector3.one * TableScale;
            board.transform.position += new Vector3(0f, ChessPalace.TableHeight, 0f) - board.BottomCenterWorld;
            board.SizeFactor = 1f;
        }
        ChessEvalBarView.Create(board);
        var panel = ChessVrPanel.Create(null, vr.Recenter);
        // Upright beyond the board, facing the player on white's side.
        panel.transform.SetPositionAndRotation(board.BoardCenterWorld + board.transform.forward * 0.55f + Vector3.up * 0.35f,
            board.transform.rotation);
        vr.Recenter();
        return vr;
    }

    void Update()
    {
        // A tracked hand takes over from the controller of the same side.
        foreach (var (controller, hand) in _pointers)
            controller.Suppressed = hand.IsTracked;
    }

    public void SetSeated(bool seated)
    {
        Seated = seated;
        Recenter();
    }

    /// <summary>The real room through the headset: the palace hides, and the board waits to be placed.</summary>
    public void SetMixedReality(bool on)
    {
        MixedReality = on;
        ChessPalace.Instance?.SetEnvironmentVisible(!on);
        _head.clearFlags = CameraClearFlags.SolidColor;
        _head.backgroundColor = on ? Color.clear : _background;
        Placing = on;
    }

    /// <summary>Stands the board's underside on a point of the real table.</summary>
    public void PlaceBoard(Vector3 point)
    {
        _board.transform.position += point - _board.BottomCenterWorld;
        TableRaise = 0f;
        Placing = false;
        Physics.SyncTransforms();
    }

    public void RaiseTable(float metres)
    {
        TableRaise += metres;
        _board.transform.position += Vector3.up * metres;
        Physics.SyncTransforms();
        ChessPalace.Instance?.BuildTable();
    }

    /// <summary>Steps through the board sizes, keeping the board's underside where it is.</summary>
    public void StepBoardSize(int step)
    {
        _sizeIndex = Mathf.Clamp(_sizeIndex + step, 0, BoardSizes.Length - 1);
        Vector3 bottom = _board.BottomCenterWorld;
        _board.transform.localScale = Vector3.one * TableScale * BoardSize;
        _board.transform.position += bottom - _board.BottomCenterWorld;
        _board.SizeFactor = BoardSize;
        Physics.SyncTransforms();
        ChessPalace.Instance?.BuildTable();
    }

    /// <summary>Walks the player around the board: the rig turns about the board's centre.</summary>
    public void TurnAroundBoard(float degrees)
    {
        transform.RotateAround(_board.BoardCenterWorld, Vector3.up, degrees);
    }

    public void AdjustHeight(float metres)
    {
        transform.position += Vector3.up * metres;
    }

    /// <summary>
    /// Back to white's side of the board, the eyes at standing or seated height; in mixed reality
    /// the board is placed again instead.
    /// </summary>
    public void Recenter()
    {
        if (MixedReality)
        {
            Placing = true;
            return;
        }
        float eye = Seated ? SeatedEye : StandingEye;
        _head.transform.localPosition = Vector3.up * eye;
        Vector3 center = _board.BoardCenterWorld;
        Quaternion yaw = Quaternion.Euler(0f, _board.transform.eulerAngles.y, 0f);
        // Seated, the eyes are 0.45 m above the board; standing, the floor stays the floor.
        float floor = Seated ? center.y + 0.45f - eye : 0f;
        transform.SetPositionAndRotation(new Vector3(center.x, floor, center.z) - yaw * Vector3.forward * 0.5f, yaw);
    }
}
