/*
 * The pointer logic that a tracked controller and a tracked hand share. Subclasses say whether they
 * are tracked, give their aim pose in the rig's space and their select and grab edges; UpdatePointer,
 * called from their Update, turns that into a world ray. The ray hovers ChessVrButtons, a select
 * press goes to ChessClickRouter.Select (or places the board while the manager is placing it), a
 * fingertip touching a button presses it, and a grab held near a piece carries it to the square it
 * is let go over.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class ChessVrPointer : MonoBehaviour
{
    /// <summary>Which hand this is; set by Init.</summary>
    public bool Left;

    /// <summary>The rig's origin; tracked poses are local to it.</summary>
    public Transform Origin;

    /// <summary>Set by the manager while the other kind of pointer on this side is in use.</summary>
    public bool Suppressed { get; set; }

    /// <summary>False while the app has lost focus (the headset's system menu is up).</summary>
    protected bool HasFocus { get; private set; } = true;

    void OnApplicationFocus(bool focus) => HasFocus = focus;

    public abstract bool IsTracked { get; }

    /// <summary>Aim position and rotation in the rig's space.</summary>
    protected abstract bool TryGetAim(out Vector3 position, out Quaternion rotation);

    protected abstract bool SelectPressedThisFrame();

    protected abstract bool GrabHeld { get; }

    public abstract bool GrabPressedThisFrame { get; }

    /// <summary>Where a grab picks up, in the rig's space.</summary>
    public virtual bool TryGetGrabPoint(out Vector3 position)
    {
        position = default;
        return false;
    }

    /// <summary>A fingertip that presses buttons by touch, in the rig's space.</summary>
    public virtual bool TryGetPokePoint(out Vector3 position)
    {
        position = default;
        return false;
    }

    /// <summary>How far back the ray used for a select press is taken, so a pinch does not drag the aim.</summary>
    protected virtual float SelectRayLagSeconds => 0f;

    protected virtual void Haptic(float amplitude, float seconds) { }

    /// <summary>World distance within which a grab takes a piece.</summary>
    const float GrabReach = 0.04f;

    readonly List<(float time, Ray ray)> _rays = new List<(float, Ray)>();
    ChessVrButton _hover, _poked;
    ChessPieceMover _held;

    Vector3 ToWorld(Vector3 local) => Origin != null ? Origin.TransformPoint(local) : local;

    protected void UpdatePointer()
    {
        if (!IsTracked || Suppressed || !HasFocus || !TryGetAim(out var pos, out var rot))
        {
            SetHover(null);
            Drop(null);
            return;
        }
        var ray = new Ray(ToWorld(pos), (Origin != null ? Origin.rotation * rot : rot) * Vector3.forward);
        // Rays of the last SelectRayLagSeconds are kept; a select press uses the oldest.
        _rays.Add((Time.unscaledTime, ray));
        while (_rays.Count > 1 && _rays[1].time <= Time.unscaledTime - SelectRayLagSeconds) _rays.RemoveAt(0);

        bool hit = ChessClickRouter.RaycastPreferButtons(ray, out var rayHit);
        SetHover(hit ? rayHit.collider.GetComponentInParent<ChessVrButton>() : null);
        UpdatePoke();
        if (UpdateGrab() || !SelectPressedThisFrame()) return;

        var manager = ChessVrManager.Instance;
        if (manager != null && manager.Placing)
        {
            if (TryGetPokePoint(out var p) || TryGetGrabPoint(out p)) manager.PlaceBoard(ToWorld(p));
            else if (hit) manager.PlaceBoard(rayHit.point);
        }
        else
        {
            ChessClickRouter.Select(_rays[0].ray, preferButtons: true);
        }
        Haptic(0.2f, 0.03f);
    }

    void SetHover(ChessVrButton button)
    {
        if (button == _hover) return;
        if (_hover != null) _hover.SetHover(false);
        _hover = button;
        if (_hover != null) _hover.SetHover(true);
    }

    /// <summary>A fingertip within about a centimetre of a button's collider presses it, once per touch.</summary>
    void UpdatePoke()
    {
        ChessVrButton touched = null;
        if (TryGetPokePoint(out var local))
        {
            Vector3 tip = ToWorld(local);
            foreach (var b in FindObjectsByType<ChessVrButton>())
            {
                var c = b.GetComponentInChildren<Collider>();
                if (c == null || !c.enabled) continue;
                // The buttons are flat quads, so their bounds are grown by a centimetre on each side.
                var reach = c.bounds;
                reach.Expand(0.02f);
                if (reach.Contains(tip)) { touched = b; break; }
            }
        }
        if (touched != null && touched != _poked)
        {
            touched.Press();
            Haptic(0.4f, 0.03f);
        }
        _poked = touched;
    }

    /// <summary>
    /// A grab pressed near a piece that may move picks it up; it follows the grab point over the
    /// board's drop preview and is played on the square it is let go over. True while one is held.
    /// </summary>
    bool UpdateGrab()
    {
        var controller = ChessGameController.Instance;
        var board = FindAnyObjectByType<ChessBoardView>();
        bool hasPoint = TryGetGrabPoint(out var local);
        Vector3 at = ToWorld(local);
        if (_held == null)
        {
            if (!hasPoint || !GrabPressedThisFrame || controller == null || board == null) return false;
            ChessPiecePick nearest = null;
            float best = GrabReach;
            foreach (var pick in FindObjectsByType<ChessPiecePick>())
            {
                float d = Vector3.Distance(pick.transform.position, at);
                if (d < best) { best = d; nearest = pick; }
            }
            if (nearest == null) return false;
            if (controller.Selected != nearest.Square && !controller.TrySelect(nearest.Square)) return false;
            _held = nearest.GetComponent<ChessPieceMover>();
            if (_held == null) return false;
            _held.Held = true;
            Haptic(0.3f, 0.04f);
        }
        var square = hasPoint ? SquareUnder(at) : null;
        if (!GrabHeld || !hasPoint)
        {
            Drop(square);
            return true;
        }
        _held.transform.position = at;
        bool legal = false;
        foreach (var move in controller.ValidTargets) legal |= move.NewPosition == square;
        board.ShowDropPreview(square, legal);
        return true;
    }

    static ChessDotNet.Position SquareUnder(Vector3 at)
    {
        foreach (var h in Physics.RaycastAll(new Ray(at + Vector3.up, Vector3.down), 2f))
        {
            var square = h.collider.GetComponentInParent<ChessSquare>();
            if (square != null) return square.Position;
        }
        return null;
    }

    /// <summary>Lets go of a held piece; a drop off the board or on an illegal square puts it back.</summary>
    void Drop(ChessDotNet.Position square)
    {
        if (_held == null) return;
        var mover = _held;
        _held = null;
        mover.Release();
        var board = FindAnyObjectByType<ChessBoardView>();
        var controller = ChessGameController.Instance;
        if (board != null) board.ShowDropPreview(null, false);
        bool played = controller != null && square != null && square != controller.Selected && controller.TrySelect(square);
        if (!played && board != null) board.Refresh();
        Haptic(0.3f, 0.04f);
    }

    protected virtual void OnDestroy()
    {
        SetHover(null);
    }
}
