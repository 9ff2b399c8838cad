/*
 * Drives one tracked controller. Init binds input actions for the chosen hand and builds a small
 * primitive model. Each Update then turns trigger and grip values into held and pressed-this-frame
 * flags, moves the object to the grip pose and passes on to the shared pointer logic. The aim pose
 * feeds pointing and the grab point, and the grip pose stands in when no aim pose is bound.
 * Thumbstick and menu button drive turning, height and recentering through the manager singleton,
 * and OnDestroy disposes the actions.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;

/// <summary>
/// Tracked Quest controller. Uses the grip pose for position-in-space and the
/// aim pose for pointing.
///
/// Bindings use the <c>{LeftHand}</c> / <c>{RightHand}</c> usages, so they
/// follow handedness.
/// </summary>
public class ChessVrController : ChessVrPointer
{
    InputAction _position, _rotation, _aimPosition, _aimRotation, _tracked, _trigger, _grip, _stick, _menu;
    GameObject _model;
    bool _triggerDown, _pressedThisFrame;
    bool _gripDown, _gripPressedThisFrame;
    bool _stickTurnLatched;

    /// <summary>Thumbstick. X turns around the board, Y adjusts its height.</summary>
    public Vector2 Thumbstick => _stick?.ReadValue<Vector2>() ?? Vector2.zero;

    /// <summary>Menu button edge, used to recenter the view.</summary>
    public bool MenuPressedThisFrame => _menu != null && _menu.WasPressedThisFrame();

    /// <summary>
    /// Must be called once after the component is added. Until then _position is null and Update
    /// returns at once.
    /// </summary>
    public void Init(bool left, Transform origin)
    {
        Left = left;
        Origin = origin;
        name = (left ? "Left" : "Right") + " Controller";

        string hand = left ? "{LeftHand}" : "{RightHand}";
        _position = Bind(InputActionType.Value, $"<XRController>{hand}/devicePosition");
        _rotation = Bind(InputActionType.Value, $"<XRController>{hand}/deviceRotation");
        _aimPosition = Bind(InputActionType.Value, $"<XRController>{hand}/pointerPosition");
        _aimRotation = Bind(InputActionType.Value, $"<XRController>{hand}/pointerRotation");
        _tracked = Bind(InputActionType.PassThrough, $"<XRController>{hand}/isTracked");
        _trigger = Bind(InputActionType.PassThrough, $"<XRController>{hand}/trigger");
        _grip = Bind(InputActionType.PassThrough, $"<XRController>{hand}/grip");
        // Thumbstick on Touch, two-axis primary on other controllers.
        _stick = Bind(InputActionType.PassThrough,
                      $"<XRController>{hand}/thumbstick",
                      $"<XRController>{hand}/{{Primary2DAxis}}");
        _menu = Bind(InputActionType.Button, $"<XRController>{hand}/secondaryButton");

        _model = BuildModel(transform);
    }

    /// <summary>
    /// Each action is enabled as soon as it is created and stays enabled until OnDestroy disposes
    /// it.
    /// </summary>
    static InputAction Bind(InputActionType type, params string[] bindings)
    {
        var action = new InputAction(type: type);
        foreach (var path in bindings)
            action.AddBinding(path);
        action.Enable();
        return action;
    }

    static GameObject BuildModel(Transform parent)
    {
        var root = new GameObject("Model");
        root.transform.SetParent(parent, false);

        var dark = new Material(Shader.Find("Standard")) { color = new Color(0.12f, 0.12f, 0.14f) };
        var light = new Material(Shader.Find("Standard")) { color = new Color(0.85f, 0.86f, 0.9f) };

        Part(root.transform, PrimitiveType.Capsule, new Vector3(0, -0.02f, -0.035f), Quaternion.Euler(-20, 0, 0), new Vector3(0.032f, 0.045f, 0.032f), dark);
        Part(root.transform, PrimitiveType.Cylinder, new Vector3(0, 0.012f, 0.012f), Quaternion.Euler(-30, 0, 0), new Vector3(0.07f, 0.006f, 0.07f), light);
        Part(root.transform, PrimitiveType.Sphere, new Vector3(0, 0.016f, 0), Quaternion.identity, new Vector3(0.022f, 0.012f, 0.022f), dark);
        return root;
    }

    static void Part(Transform parent, PrimitiveType type, Vector3 pos, Quaternion rot, Vector3 scale, Material mat)
    {
        var go = GameObject.CreatePrimitive(type);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = rot;
        go.transform.localScale = scale;
        var col = go.GetComponent<Collider>();
        // Destroy only takes effect at the end of the frame, so disabling the collider first keeps
        // it out of physics queries in the meantime.
        col.enabled = false;
        Object.Destroy(col);
        var mr = go.GetComponent<Renderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>
    /// A bound position with no isTracked control counts as tracked. When that control exists, its
    /// value must exceed 0.5.
    /// </summary>
    public override bool IsTracked =>
        _position != null && _position.controls.Count > 0 && (_tracked.controls.Count == 0 || _tracked.ReadValue<float>() > 0.5f);

    protected override bool TryGetAim(out Vector3 position, out Quaternion rotation)
    {
        if (_aimPosition.controls.Count > 0)
        {
            position = _aimPosition.ReadValue<Vector3>();
            rotation = _aimRotation.ReadValue<Quaternion>();
        }
        else
        {
            // Fall back to the grip pose when no aim pose is bound.
            position = _position.ReadValue<Vector3>();
            rotation = _rotation.ReadValue<Quaternion>();
        }
        return true;
    }

    protected override bool SelectPressedThisFrame() => _pressedThisFrame;

    // Slightly below and ahead of the aim pose.
    public override bool TryGetGrabPoint(out Vector3 position)
    {
        position = default;
        if (!IsTracked || !TryGetAim(out var aim, out var rot))
            return false;
        // The offset is -0.01 on local y and 0.02 on local z, rotated into the aim frame.
        position = aim + rot * new Vector3(0f, -0.01f, 0.02f);
        return true;
    }

    /// <summary>
    /// Either the grip or the trigger holds a grab, and a press of either one starts it.
    /// </summary>
    protected override bool GrabHeld => _gripDown || _triggerDown;
    public override bool GrabPressedThisFrame => _gripPressedThisFrame || _pressedThisFrame;

    protected override void Haptic(float amplitude, float seconds)
    {
        // Does nothing unless the device behind the first position control supports rumble.
        if (_position == null || _position.controls.Count == 0 || !(_position.controls[0].device is XRControllerWithRumble rumble))
            return;
        rumble.SendImpulse(amplitude, seconds);
    }

    // Separate press and release thresholds so a trigger resting near one
    // threshold does not chatter into repeated presses.
    static bool Hysteresis(float value, bool down) => down ? value > 0.35f : value > 0.65f;

    void Update()
    {
        if (_position == null)
            return;

        // Example: a trigger at 0.5 does not press from rest, because pressing needs a value above
        // 0.65. Once it is down, it stays down until the value falls to 0.35 or below.
        bool trigger = Hysteresis(_trigger.ReadValue<float>(), _triggerDown);
        // Edges are computed before UpdatePointer runs below, so the pressed flags belong to this
        // frame when it runs.
        _pressedThisFrame = trigger && !_triggerDown;
        _triggerDown = trigger;
        bool grip = Hysteresis(_grip.ReadValue<float>(), _gripDown);
        _gripPressedThisFrame = grip && !_gripDown;
        _gripDown = grip;

        bool show = IsTracked && !Suppressed && HasFocus;
        _model.SetActive(show);

        // The grip pose is the tracked point of the controller itself and
        // moves with the hand.
        if (IsTracked)
        {
            // When tracking is lost, the object keeps its last pose and only the model is hidden.
            transform.localPosition = _position.ReadValue<Vector3>();
            transform.localRotation = _rotation.ReadValue<Quaternion>();
        }

        UpdatePointer();
        HandleThumbstick();
    }

    void HandleThumbstick()
    {
        var manager = ChessVrManager.Instance;
        if (manager == null || !IsTracked)
            return;

        Vector2 stick = Thumbstick;

        // Snap one turn per push. The stick must return near centre before the
        // next turn registers.
        if (!_stickTurnLatched && Mathf.Abs(stick.x) > 0.75f)
        {
            // Example: a right push past 0.75 turns by -45 and sets the latch. Holding the stick
            // there does nothing more until x falls below 0.3.
            _stickTurnLatched = true;
            manager.TurnAroundBoard(stick.x > 0f ? -45f : 45f);
        }
        else if (_stickTurnLatched && Mathf.Abs(stick.x) < 0.3f)
        {
            _stickTurnLatched = false;
        }

        // Below a 0.2 dead zone nothing happens. Otherwise the change scales with frame time, so a
        // full forward push (y = 1) at deltaTime 0.02 passes -0.006.
        if (Mathf.Abs(stick.y) > 0.2f)
            manager.AdjustHeight(-stick.y * 0.3f * Time.deltaTime);

        if (MenuPressedThisFrame)
            manager.Recenter();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // The model's two materials are its own, made in BuildModel.
        if (_model != null)
            foreach (var r in _model.GetComponentsInChildren<Renderer>()) Destroy(r.sharedMaterial);
        // Uses null-conditional calls because Init may never have run.
        foreach (var a in new[] { _position, _rotation, _aimPosition, _aimRotation, _tracked, _trigger, _grip, _stick, _menu })
            a?.Dispose();
    }
}
