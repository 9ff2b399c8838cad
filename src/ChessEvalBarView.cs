/*
 * Draws the engine's evaluation as cube primitives and a text label placed beside a board,
 * refreshed every frame after Update. Create must be used: it sets the board and calls Build,
 * which makes the _visual, _fill and _text objects that LateUpdate relies on. Each frame
 * LateUpdate hides the visual unless the coach exists and its flags allow the bar, then places and
 * scales it from the board's transform, eases the fill toward the coach's value, updates the
 * number and turns it toward the main camera.
 */
using System.Collections.Generic;
using UnityEngine;

// Stockfish's read of the game drawn beside the board: a thin vertical bar at the board's left edge
// whose white fill rises and falls with the evaluation, with its number on top for the exact figure.
// It shows only while the coach has an evaluation and allows the bar.
public class ChessEvalBarView : MonoBehaviour
{
    const float Height = 0.22f;      // the bar, end to end
    const float Width = 0.016f;
    const float GapMeters = 0.05f;   // across the gap from the board's left edge

    ChessBoardView _board;
    /// <summary>
    /// Starting at 0.5 means a new bar opens half filled and eases from there.
    /// </summary>
    float _shown = 0.5f;             // the displayed fill, smoothed toward the engine's read
    Transform _fill;
    TextMesh _text;
    /// <summary>
    /// All parts hang under this child, so deactivating it hides them while this component keeps
    /// running LateUpdate.
    /// </summary>
    GameObject _visual;
    /// <summary>The parts' own materials, destroyed with the bar.</summary>
    readonly List<Material> _materials = new List<Material>();

    public static ChessEvalBarView Create(ChessBoardView board)
    {
        var view = new GameObject("Eval Bar").AddComponent<ChessEvalBarView>();
        view._board = board;
        view.Build();
        return view;
    }

    void Build()
    {
        _visual = new GameObject("Visual");
        _visual.transform.SetParent(transform, false);

        // a dark frame and track, the white fill rising on it, and its number above
        Part("Frame", new Vector3(0f, Height / 2, 0f), new Vector3(0.020f, Height + 0.004f, 0.020f), new Color(0.06f, 0.06f, 0.07f));
        Part("Black", new Vector3(0f, Height / 2, 0f), new Vector3(Width, Height, 0.01632f), new Color(0.16f, 0.16f, 0.18f));
        // The fill begins half high, centred at a quarter of the height so its bottom rests on the
        // base; it is slightly wider and deeper than the track so its faces sit outside the
        // track's.
        _fill = Part("White", new Vector3(0f, Height / 4, 0f), new Vector3(0.01664f, Height / 2, 0.01664f), new Color(0.93f, 0.92f, 0.88f)).transform;
        _text = ChessVrText.Create(_visual.transform, "", new Vector3(0f, Height + 0.02f, 0f), 0.012f, TextAnchor.MiddleCenter);
    }

    GameObject Part(string name, Vector3 position, Vector3 scale, Color color)
    {
        var p = GameObject.CreatePrimitive(PrimitiveType.Cube);
        p.name = name;
        p.transform.SetParent(_visual.transform, false);
        p.transform.localPosition = position;
        p.transform.localScale = scale;
        // Each part gets its own new material rather than a shared one.
        var material = new Material(Shader.Find("Standard")) {color = color};
        material.SetFloat("_Glossiness", 0.4f);
        _materials.Add(material);
        p.GetComponent<Renderer>().sharedMaterial = material;
        Collider col = p.GetComponent<Collider>();
        // Destroy only takes effect at the end of the frame, so the collider is disabled first to
        // keep it out of physics and raycasts until then.
        col.enabled = false;
        Destroy(col);
        return p;
    }

    void OnDestroy()
    {
        foreach (var material in _materials) Destroy(material);
    }

    void LateUpdate()
    {
        if (_board == null) return;
        ChessCoach c = ChessCoach.Instance;
        bool show = c != null && c.EvalBarOn && c.Allowed && c.HasEval && !ChessPlatform.Clean;
        _visual.SetActive(show);
        if (!show) return;

        Transform bt = _board.transform;
        // This factor scales the gap and the whole bar together with the board's size factor.
        float factor = 17.777778f / _board.SizeFactor;     // the laid-out board's scale factor
        var o = new Vector3(4f - _board.HalfWidthLocal - GapMeters * factor, _board.BottomLocalY, 4f);
        transform.SetPositionAndRotation(bt.TransformPoint(o), bt.rotation);
        // Only the x component of the board's world scale is used, so the bar's size follows the
        // board's width scaling.
        transform.localScale = Vector3.one * (bt.lossyScale.x * factor);

        // the fill follows the engine's read, eased so a measured change sweeps rather than snaps
        float target = Mathf.Clamp01((c.EvalBar + 1f) * 0.5f);    // +1 is the scale's top, -1 its bottom
        // The blend fraction 1 - e^(-6·dt) keeps the easing independent of frame rate; at 60
        // frames per second about 9.5% of the remaining gap closes each frame, and unscaled time
        // keeps it moving when the time scale is zero.
        _shown = Mathf.Lerp(_shown, target, 1f - Mathf.Exp(-6f * Time.unscaledDeltaTime));
        // The floor keeps the fill's scale above zero, so an empty bar still has a sliver 0.0005
        // high.
        float h = Mathf.Max(0.0005f, _shown * Height);
        _fill.localScale = new Vector3(_fill.localScale.x, h, _fill.localScale.z);
        _fill.localPosition = new Vector3(0f, h / 2, 0f);

        // Assigning only on change avoids rebuilding the text mesh every frame.
        if (_text.text != c.EvalText) _text.text = c.EvalText;

        // the number turns to face the camera
        Camera cam = Camera.main;
        if (cam != null)
        {
            var toCamera = cam.transform.position - _text.transform.position;
            // Flattening the direction keeps the label upright; the length check skips a near-zero
            // vector when the camera is straight above or below it.
            toCamera.y = 0f;
            if (toCamera.sqrMagnitude > 1e-6f) _text.transform.rotation = Quaternion.LookRotation(-toCamera.normalized, Vector3.up);
        }
    }
}
