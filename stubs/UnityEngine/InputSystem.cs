// Stand-in for the Unity engine (no registry serves it): the Input System package. The keyboard reads the
// keys the runner feeds to Input; XR controllers are the headset's, so actions bound to them find no control.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public class InputDevice { }

    public class InputControl
    {
        public InputDevice device { get; internal set; }
    }

    public sealed class InputAction : IDisposable
    {
        public InputAction(string name = null, InputActionType type = InputActionType.Value) { }
        // No device here matches a binding, so no control is ever bound and values stay at rest.
        public IReadOnlyList<InputControl> controls => Array.Empty<InputControl>();
        public void AddBinding(string path) { }
        public void Enable() { }
        public TValue ReadValue<TValue>() where TValue : struct => default;
        public bool WasPressedThisFrame() => false;
        public void Dispose() { }
    }

    public class KeyControl : InputControl
    {
        readonly KeyCode m_Key;
        internal KeyControl(InputDevice device, KeyCode key) { this.device = device; m_Key = key; }
        public bool wasPressedThisFrame => Input.GetKeyDown(m_Key);
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl escapeKey { get; }
        Keyboard() { escapeKey = new KeyControl(this, KeyCode.Escape); }
    }
}

namespace UnityEngine.InputSystem.XR
{
    public class XRControllerWithRumble : InputDevice
    {
        public void SendImpulse(float amplitude, float duration) { }
    }
}

namespace UnityEngine.InputSystem.UI
{
    // Pointer input reaches the UI through EventSystem's PointerDown/Drag/PointerUp, fed by the runner.
    public class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule { }
}
