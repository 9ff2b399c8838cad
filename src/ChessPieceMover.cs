/*
 * Animates one piece on its local transform: MoveTo starts a smoothstepped slide with a parabolic
 * hop, SetLifted, SetHovered and Release steer a vertical lift on top of it, and PopIn and Capture
 * run a separate scale animation. Update rebuilds the height from _baseY each frame, then adds the
 * slide arc and then the lift, so the effects don't compound. Init must run first, because it
 * records the rest height and the full scale that these animations return to.
 */
using UnityEngine;

public class ChessPieceMover : MonoBehaviour
{
    const float LiftSpeed = 2.5f; // lift units per second

    float _baseY;
    Vector3 _from, _to;
    float _duration;
    /// <summary>
    /// _t at 1 means no slide is running; MoveTo resets it to 0 and Update advances it back to 1.
    /// </summary>
    float _t = 1f, _liftSpeed = LiftSpeed;
    float _arc, _lift, _liftTarget;
    bool _hovered;
    public bool Held { get; set; }   // held by a VR hand: this mover goes quiet
    public bool Moving { get { return _t < 1f; } }

    // shrink-and-vanish for a captured piece; also the birth pop-in when a saved game is restored
    float _scaleT = 1f, _scaleDuration, _scaleDelay;
    Vector3 _fullScale;
    bool _shrinking;

    System.Action _onArrive;  // fires once, when the slide ends; the board uses it to chain a promotion

    public void Init()
    {
        _baseY = transform.localPosition.y;
        _fullScale = transform.localScale;   // the prefab's authored size: the pop-in grows the piece back to this, not to 1
        _to = transform.localPosition;
    }

    public void MoveTo(Vector3 squareLocal, float duration, float arc, System.Action onArrive = null)
    {
        var p = transform.localPosition;
        _from = new Vector3(p.x, _baseY, p.z);
        _to = new Vector3(squareLocal.x, _baseY, squareLocal.z);
        // The floor keeps Update's dt / _duration finite when a zero duration is passed; such a
        // move lands on the next frame.
        _duration = Mathf.Max(0.01f, duration);
        _arc = arc;
        _t = 0f;
        _onArrive = onArrive;
    }

    public void SetLifted(bool lifted, float amount = 0.3f)
    {
        _liftTarget = lifted ? amount : 0f;
    }

    // The cursor is over a square you can move to: pop a little higher.
    public void SetHovered(bool hovered)
    {
        _hovered = hovered;
    }

    // Let go: come down under our own power.
    public void Release()
    {
        Held = false;
        _lift = transform.localPosition.y - _baseY;
        // Example: let go 0.6 above the rest height, the speed is max(2.5, 3) = 3 and the piece
        // lands in 0.2 s; from 0.3 up, 2.5 wins and the drop takes 0.12 s.
        _liftSpeed = Mathf.Max(LiftSpeed, Mathf.Abs(_lift) / 0.2f); // a long drop takes 0.2 s
    }

    // Grow from nothing into place.
    public void PopIn(float duration = 0.2f, float delay = 0)
    {
        _shrinking = false;
        _scaleDuration = duration;
        _scaleDelay = delay;
        _scaleT = 0;
        // Zeroed at once so the piece stays invisible through any delay before it starts to grow.
        transform.localScale = Vector3.zero;
    }

    // Shrink away and destroy, after `delay` seconds (so a leaving capture doesn't empty its square before the slide ends).
    public void Capture(float duration = 0.2f, float delay = 0)
    {
        _shrinking = true;
        _scaleDuration = duration;
        _scaleDelay = delay;
        _scaleT = 0;
        _onArrive = null;
        // It's dying, not tappable.
        foreach (var c in GetComponentsInChildren<Collider>())
            c.enabled = false;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        var p = transform.localPosition;

        // While held, the position belongs to the hand; only the scale animation still runs.
        if (Held)
        {
            UpdateScale(dt, ref p); // a chain capture shrinks even the piece in your hand
            return;
        }

        if (_t < 1f)
        {
            _t = Mathf.Min(1f, _t + dt / _duration);
            // Example: at _t 0.5, s is 0.5 and the height term 4·s·(1−s) is 1, so the piece peaks
            // exactly _arc above the rest height halfway across.
            float s = _t * _t * (3f - 2f * _t); // smoothstep
            p = Vector3.Lerp(_from, _to, s);
            p.y = _baseY + _arc * 4f * s * (1f - s); // parabola over the journey
            if (_t >= 1f)
            {
                // Cleared before the call, so a callback that starts another MoveTo with its own
                // onArrive doesn't have it wiped afterwards.
                var cb = _onArrive;
                _onArrive = null;
                cb?.Invoke();
                if (this == null) return; // the callback removed us (a pawn chaining into its own promotion)
            }
        }
        else
        {
            // Height is rebuilt from _baseY every frame; without this, the _lift added below would
            // stack up frame after frame.
            p.y = _baseY;
        }

        float liftTarget = _liftTarget + (_hovered ? HoverLift : 0f);
        _lift = Mathf.MoveTowards(_lift, liftTarget, _liftSpeed * dt);
        if (Mathf.Approximately(_lift, liftTarget)) _liftSpeed = LiftSpeed; // a release all the way down is done
        p.y += _lift;

        if (!UpdateScale(dt, ref p)) // a leaving capture shrinks in place
            return;
        transform.localPosition = p;
    }

    const float HoverLift = 0.08f;

    // Returns false once a shrinking capture has destroyed itself.
    bool UpdateScale(float dt, ref Vector3 pos)
    {
        // _scaleT starts at 1, so a piece with no PopIn or Capture pending skips scaling entirely.
        if (_scaleT >= 1f) return true;
        if (_scaleDelay > 0) { _scaleDelay -= dt; return true; }

        _scaleT = Mathf.Min(1f, _scaleT + dt / Mathf.Max(0.01f, _scaleDuration));
        float s = _scaleT * _scaleT * (3f - 2f * _scaleT);
        transform.localScale = _fullScale * (_shrinking ? 1f - s : s);
        if (_shrinking) pos.y -= 0.3f * s; // fall into the square as it goes, so nothing floats where it stood
        if (_shrinking && _scaleT >= 1f)
        {
            // Returning false tells Update not to write the position of an object that is being
            // destroyed.
            Destroy(gameObject);
            return false;
        }

        return true;
    }
}
