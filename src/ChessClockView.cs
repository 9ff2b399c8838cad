/*
 * Builds and drives the chess clock that stands beside the board. Create prefers the art set's
 * clock model and falls back to a clock assembled from primitives when there is no model or its
 * body or buttons are missing; both paths fill the same readout and button fields. Each frame
 * LateUpdate re-anchors and rescales the clock to the board and mirrors it for left-handed play.
 * It then reads the ChessClock's times and running side to set the readouts, hands and button
 * heights. Pressing a button calls Press for that side on the current ChessClock instance.
 */
using ChessDotNet;
using UnityEngine;

/// <summary>
/// The chess clock beside the board: body, a readout and a button for each side,
/// and optional clock hands when the imported model has them.
/// </summary>
public class ChessClockView : MonoBehaviour
{
    /// <summary>
    /// Sizes in metres at unit scale for the primitive clock; Depth is also _depth's default, and
    /// FaceOffset is each side's x distance from the centre, positive for White.
    /// </summary>
    const float Length = 0.17f, BodyHeight = 0.07f, Depth = 0.065f, FaceOffset = 0.042f;
    /// <summary>
    /// How far below its rest height a button sits when fully pressed; see SetButton.
    /// </summary>
    const float ButtonTravel = 0.006f;

    ChessBoardView _board;
    ChessClock _clock;
    TextMesh _whiteText, _blackText;
    Transform _whiteButton, _blackButton;
    /// <summary>
    /// Smoothed raise amount per button, from 0 to 1, heading to 1 while that side's time runs.
    /// </summary>
    float _whiteButtonUp, _blackButtonUp;
    /// <summary>
    /// Rest heights of the buttons in clock space, read from the model or set by Build.
    /// </summary>
    float _whiteButtonY, _blackButtonY;

    public static ChessClockView Create(ChessBoardView board, ChessClock clock)
    {
        var c = new GameObject("Chess Clock").AddComponent<ChessClockView>();
        c._board = board;
        c._clock = clock;
        var model = ChessArtSet.Load()?.clock;
        // Build runs when no art set or clock model is loaded, or when BuildModel rejects the
        // model.
        if (model == null || !c.BuildModel(model)) c.Build();
        return c;
    }

    /// <summary>
    /// Space between board edge and clock, scaled with the board in LateUpdate.
    /// </summary>
    const float GapMeters = 0.025f;

    /// <summary>
    /// Uses the imported clock model; returns false when its body or buttons are missing.
    /// </summary>
    bool BuildModel(GameObject prefab)
    {
        var instance = Instantiate(prefab, transform, false);
        instance.name = prefab.name;
        var t = instance.transform;
        var body = t.Find("Body");
        _whiteButton = t.Find("White Button");
        _blackButton = t.Find("Black Button");
        // The hands are optional; SetHands skips a side whose hands were not found.
        _whiteMinute = t.Find("White Minute Hand");
        _whiteHour = t.Find("White Hour Hand");
        _blackMinute = t.Find("Black Minute Hand");
        _blackHour = t.Find("Black Hour Hand");
        if (body == null || _whiteButton == null || _blackButton == null)
        {
            // The button fields are reset so that Build's own buttons replace the model's.
            Object.Destroy(instance);
            _whiteButton = _blackButton = null;
            return false;
        }
        // The body mesh's bounds give the depth LateUpdate uses to keep the clock clear of the
        // board, and the top surface the readouts rest on.
        var bounds = body.GetComponent<MeshFilter>().sharedMesh.bounds;
        _depth = bounds.size.z;
        _whiteButtonY = _whiteButton.localPosition.y;
        _blackButtonY = _blackButton.localPosition.y;
        MakePressable(_whiteButton, Player.White);
        MakePressable(_blackButton, Player.Black);
        var topY = bounds.max.y + 0.0005f;
        _whiteText = TopText(new Vector3(FaceOffset, topY, -0.018f));
        _blackText = TopText(new Vector3(-FaceOffset, topY, -0.018f));
        return true;
    }

    /// <summary>
    /// The hit area is a generous box around the button so it is easy to press.
    /// </summary>
    void MakePressable(Transform button, Player side)
    {
        var box = button.GetComponent<BoxCollider>();
        if (box == null) box = button.gameObject.AddComponent<BoxCollider>();
        // Enlarges the existing or default box, e.g. a 0.02 wide button gets a 0.028 wide hit box
        // with 1.6 times its height.
        box.size = Vector3.Scale(box.size, new Vector3(1.4f, 1.6f, 1.4f));
        var material = button.GetComponent<Renderer>().material;
        // The press goes to ChessClock.Instance, not to the _clock this view was created with.
        ChessVrButton.Attach(button.gameObject, side + " clock", material,
            () => ChessClock.Instance?.Press(side));
    }

    TextMesh TopText(Vector3 position)
    {
        // The placeholder "00:00" gives the text a measurable size for its backing plate.
        var text = ChessVrText.Create(transform, "00:00", position, 0.013f, TextAnchor.MiddleCenter);
        text.transform.localRotation = Quaternion.Euler(90f, 0, 0);
        // Only readouts made here are flipped by LateUpdate when the mirroring changes.
        _topTexts.Add(text);
        var size = text.GetComponent<Renderer>().bounds.size;
        // If the renderer reports no width yet, a fixed 0.03 by 0.011 plate size is used.
        if (size.x < 0.001f) size = new Vector3(0.03f, 0, 0.011f);
        // A thin dark plate 0.4 mm below the text, 8 mm wider and 4 mm deeper than it.
        Part(PrimitiveType.Cube, "Display", position + new Vector3(0, -0.0004f, 0),
            new Vector3(size.x + 0.008f, 0.0006f, size.z + 0.004f), DisplayMat());
        return text;
    }

    void Build()
    {
        var tableWood = ChessArtSet.Load()?.tableWood;
        Part(PrimitiveType.Cube, "Body", new Vector3(0, BodyHeight / 2, 0),
            new Vector3(Length, BodyHeight, Depth), tableWood != null ? tableWood : Mat(new Color(0.35f, 0.2f, 0.1f)))
            .GetComponent<Renderer>().receiveShadows = true;
        var dark = Mat(new Color(0.05f, 0.05f, 0.06f));
        _whiteText = Face(FaceOffset, dark, "WHITE");
        _blackText = Face(-FaceOffset, dark, "BLACK");
        _whiteButton = Button(FaceOffset, Player.White, new Color(0.9f, 0.88f, 0.82f));
        _blackButton = Button(-FaceOffset, Player.Black, new Color(0.12f, 0.12f, 0.14f));
        // Matches Button's placement, so SetButton lowers both buttons from the same rest height.
        _whiteButtonY = _blackButtonY = BodyHeight + 0.007f;
    }

    TextMesh Face(float x, Material material, string label)
    {
        var faceNearEnd = -Depth / 2;
        Part(PrimitiveType.Cube, label + " Face", new Vector3(x, 0.0385f, faceNearEnd - 0.001f),
            new Vector3(0.062f, 0.042f, 0.002f), material);
        var readout = ChessVrText.Create(transform, "", new Vector3(x, 0.0385f, faceNearEnd - 0.0025f), 0.022f, TextAnchor.MiddleCenter);
        var labelText = ChessVrText.Create(transform, label, new Vector3(x, 0.0119f, faceNearEnd - 0.0015f), 0.007f, TextAnchor.MiddleCenter);
        labelText.color = new Color(0.85f, 0.75f, 0.5f);
        return readout;
    }

    Transform Button(float x, Player side, Color color)
    {
        var material = Mat(color);
        var button = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        button.name = side + " Button";
        button.transform.SetParent(transform, false);
        // Unity's cylinder primitive is two units tall, so a y scale of 0.007 makes it 14 mm high,
        // and a centre 0.007 above the body top seats its base on the body.
        button.transform.localScale = new Vector3(0.026f, 0.007f, 0.026f);
        button.transform.localPosition = new Vector3(x, BodyHeight + 0.007f, 0);
        button.GetComponent<Renderer>().sharedMaterial = material;
        ChessVrButton.Attach(button, side + " clock", material, () => ChessClock.Instance?.Press(side));
        return button.transform;
    }

    GameObject Part(PrimitiveType type, string name, Vector3 position, Vector3 scale, Material material)
    {
        var p = GameObject.CreatePrimitive(type);
        p.name = name;
        p.transform.SetParent(transform, false);
        p.transform.localPosition = position;
        p.transform.localScale = scale;
        p.GetComponent<Renderer>().sharedMaterial = material;
        var c = p.GetComponent<Collider>();
        // Disabled at once because Destroy only removes the collider at the end of the frame;
        // parts made here end up with no collider.
        c.enabled = false;
        Object.Destroy(c);
        return p;
    }

    /// <summary>
    /// One display material shared by every clock's plates, created on first use.
    /// </summary>
    static Material s_DisplayMat;

    static Material DisplayMat()
    {
        if (s_DisplayMat == null)
        {
            s_DisplayMat = Mat(new Color(0.04f, 0.04f, 0.05f));
            s_DisplayMat.SetFloat("_Glossiness", 0.7f);
        }
        return s_DisplayMat;
    }

    static Material Mat(Color color)
    {
        var m = new Material(Shader.Find("Standard")) { color = color };
        m.SetFloat("_Glossiness", 0.45f);
        return m;
    }

    /// <summary>
    /// Depth at unit scale; BuildModel replaces it with the model body's depth.
    /// </summary>
    float _depth = Depth;
    Transform _whiteMinute, _whiteHour, _blackMinute, _blackHour;
    readonly System.Collections.Generic.List<TextMesh> _topTexts = new();

    /// <summary>
    /// Whether the top readouts are flipped; starts false to match their unflipped scale.
    /// </summary>
    bool _mirrored;

    void LateUpdate()
    {
        if (_board == null) return;
        var board = _board.transform;
        // Multiplier from clock metres to board-local units; a larger SizeFactor gives a smaller
        // multiplier.
        var metresToLocal = 17.777779f / _board.SizeFactor;
        var gap = GapMeters * metresToLocal;
        var leftHanded = ChessSettings.LeftHanded;
        // Beside the board on the dominant hand's side, standing at the board's base.
        var past = _board.HalfWidthLocal + gap + _depth / 2 * metresToLocal;
        // Measured from x = 4: e.g. HalfWidthLocal 5, gap 0.1 and a half-depth term of 0.2 give
        // past 5.3, so x is 9.3 right-handed and -1.3 left-handed.
        var local = new Vector3((leftHanded ? 4 - past : 4 + past), _board.BottomLocalY, 4);
        transform.SetPositionAndRotation(board.TransformPoint(local),
                rotation: board.rotation * Quaternion.Euler(0, 90, 0));
        // Uniform world scale: the board's world x scale times the same multiplier.
        var world = board.lossyScale.x * metresToLocal;
        // Mirrored along z for left-handed play.
        transform.localScale = new Vector3(world, world, leftHanded ? -world : world);
        // Flip the top readouts whenever the mirroring changes.
        if (leftHanded != _mirrored)
        {
            _mirrored = leftHanded;
            // The readouts lie flat with their local y along the clock's z, so negating y undoes
            // the z mirror and keeps the digits readable.
            foreach (var text in _topTexts)
            {
                var s = text.transform.localScale;
                text.transform.localScale = new Vector3(s.x, -s.y, s.z);
            }
        }
        UpdateDisplay();
    }

    void UpdateDisplay()
    {
        if (_clock == null) return;
        var on = _clock.IsOn;
        var running = _clock.Running;
        Show(_whiteText, on, _clock.WhiteSeconds, running == Player.White);
        Show(_blackText, on, _clock.BlackSeconds, running == Player.Black);
        // When the clock is off, the hands go to their zero-time angles.
        SetHands(_whiteMinute, _whiteHour, on ? _clock.WhiteSeconds : 0f);
        SetHands(_blackMinute, _blackHour, on ? _clock.BlackSeconds : 0f);
        // Frame-rate independent easing: at 72 fps, dt ≈ 0.0139 covers about 0.29 of the remaining
        // distance per frame, so a button has nearly settled after about 0.2 s.
        var ease = 1f - Mathf.Exp(-25f * Time.unscaledDeltaTime);
        _whiteButtonUp = Mathf.Lerp(_whiteButtonUp, running == Player.White ? 1f : 0f, ease);
        _blackButtonUp = Mathf.Lerp(_blackButtonUp, running == Player.Black ? 1f : 0f, ease);
        SetButton(_whiteButton, _whiteButtonY, _whiteButtonUp);
        SetButton(_blackButton, _blackButtonY, _blackButtonUp);
    }

    static readonly Color Running = new(1f, 0.95f, 0.8f), Waiting = new(0.62f, 0.62f, 0.64f);
    static readonly Color Flagged = new(1f, 0.25f, 0.2f);

    static void Show(TextMesh text, bool on, float seconds, bool running)
    {
        text.text = on ? ChessClock.Format(seconds) : "--:--";
        // Red once an active clock reaches zero; this takes precedence over the running colour.
        text.color = on && seconds <= 0 ? Flagged : running ? Running : Waiting;
    }

    /// <summary>Turns the hands to match the time left on the clock.</summary>
    static void SetHands(Transform minute, Transform hour, float secondsLeft)
    {
        if (minute == null || hour == null) return;
        var s = Mathf.Max(0, secondsLeft);
        // The minute hand turns 0.1° per second (360° per hour) and the hour hand 1/120° per
        // second; e.g. 300 s left gives -330° and -177.5°.
        minute.localRotation = Quaternion.Euler(0, 0, -(360f - s / 10));
        hour.localRotation = Quaternion.Euler(0, 0, -(180f - s / 120));
    }

    static void SetButton(Transform button, float upY, float up)
    {
        var p = button.localPosition;
        // up = 1 leaves the button at upY and up = 0 puts it ButtonTravel lower; x and z are kept.
        button.localPosition = new Vector3(p.x, upY - ButtonTravel * (1 - up), p.z);
    }
}
