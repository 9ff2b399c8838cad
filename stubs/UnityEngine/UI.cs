// Stand-in for the Unity engine's UI (no registry serves it): canvases, rect layout from anchors and
// offsets, images, texts, buttons, input fields and pointer events, worked out for real; nothing is drawn.
// The runner's taps go through EventSystem.Tap, which finds the topmost raycast target under the point.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        readonly List<Action> m_Calls = new List<Action>();
        public void AddListener(Action a) => m_Calls.Add(a);
        public void RemoveListener(Action a) => m_Calls.Remove(a);
        public void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke() { foreach (var a in m_Calls.ToArray()) a(); }
    }
    public class UnityEvent<T>
    {
        readonly List<Action<T>> m_Calls = new List<Action<T>>();
        public void AddListener(Action<T> a) => m_Calls.Add(a);
        public void RemoveListener(Action<T> a) => m_Calls.Remove(a);
        public void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke(T v) { foreach (var a in m_Calls.ToArray()) a(v); }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; } = new Vector2(-50, -50);
        public Vector2 offsetMax { get; set; } = new Vector2(50, 50);

        public Vector2 sizeDelta
        {
            get => offsetMax - offsetMin;
            set { var p = anchoredPosition; var s = value; offsetMin = p - new Vector2(s.x * pivot.x, s.y * pivot.y); offsetMax = offsetMin + s; }
        }
        public Vector2 anchoredPosition
        {
            get => offsetMin + new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set { var d = value - anchoredPosition; offsetMin += d; offsetMax += d; }
        }

        /// <summary>The rect in screen pixels, origin bottom left.</summary>
        public Rect ScreenRect
        {
            get
            {
                var canvas = gameObject.GetComponent<Canvas>();
                Rect parentRect;
                if (canvas != null && (parent == null || parent.GetComponentInParent<Canvas>() == null))
                {
                    return new Rect(0, 0, Screen.width, Screen.height);
                }
                parentRect = parent is RectTransform pr ? pr.ScreenRect : new Rect(0, 0, Screen.width, Screen.height);
                var scale = ScaleFactor;
                var min = new Vector2(parentRect.x + parentRect.width * anchorMin.x + offsetMin.x * scale, parentRect.y + parentRect.height * anchorMin.y + offsetMin.y * scale);
                var max = new Vector2(parentRect.x + parentRect.width * anchorMax.x + offsetMax.x * scale, parentRect.y + parentRect.height * anchorMax.y + offsetMax.y * scale);
                return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
            }
        }
        float ScaleFactor { get { var c = GetComponentInParent<Canvas>(); return c != null && c.scaleFactor > 0 ? c.scaleFactor : 1f; } }

        /// <summary>The rect in its own units, relative to the pivot.</summary>
        public Rect rect
        {
            get
            {
                var r = ScreenRect;
                var s = ScaleFactor;
                return new Rect(-pivot.x * r.width / s, -pivot.y * r.height / s, r.width / s, r.height / s);
            }
        }
        /// <summary>
        /// Writes size straight into sizeDelta, so the rect has that size only when anchorMin and
        /// anchorMax match on that axis; Unity first subtracts the parent's span between the
        /// anchors.
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var s = sizeDelta;
            if (axis == Axis.Horizontal) s.x = size; else s.y = size;
            sizeDelta = s;
        }
        /// <summary>
        /// Corners are screen pixels with z zero; Unity gives world positions, which match these
        /// only on a screen-space overlay canvas.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = ScreenRect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
        public enum Axis { Horizontal, Vertical }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the result is always true; Unity uses the camera for other
        /// render modes and returns false when the point's ray misses the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var r = rect.ScreenRect;
            var c = rect.GetComponentInParent<Canvas>();
            var s = c != null && c.scaleFactor > 0 ? c.scaleFactor : 1f;
            localPoint = new Vector2((screenPoint.x - r.x) / s - rect.pivot.x * r.width / s, (screenPoint.y - r.y) / s - rect.pivot.y * r.height / s);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null) => rect.ScreenRect.Contains(screenPoint);
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas => GetComponentsInParent<Canvas>().LastOrDefault() ?? this;
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        // Scales the canvas as the engine does for ScaleWithScreenSize: a log blend of the two axes.
        void Update()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null) return;
            // screenMatchMode is ignored, so Expand and Shrink blend like MatchWidthOrHeight, and
            // ConstantPhysicalSize just copies scaleFactor; Unity uses the smaller or larger axis
            // ratio and the screen DPI for those.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) { canvas.scaleFactor = scaleFactor; return; }
            var w = Mathf.Log(Screen.width / referenceResolution.x) / Mathf.Log(2);
            var h = Mathf.Log(Screen.height / referenceResolution.y) / Mathf.Log(2);
            // A 1600x900 screen at 800x600 with match 0.5 gives 2^(0.5·1 + 0.5·0.585) ≈ 1.73.
            canvas.scaleFactor = Mathf.Pow(2, Mathf.Lerp(w, h, matchWidthOrHeight));
        }
    }

    /// <summary>
    /// Empty here: EventSystem.Hit searches every canvas with or without one, while Unity hits a
    /// canvas's graphics only through its GraphicRaycaster.
    /// </summary>
    public class GraphicRaycaster : MonoBehaviour { }

    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public virtual void SetAllDirty() { }
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { }
    }

    public abstract class MaskableGraphic : Graphic { public bool maskable { get; set; } = true; }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
        public int fillOrigin { get; set; }
    }

    public class RawImage : MaskableGraphic { public Texture texture { get; set; } }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1f;
        /// <summary>
        /// A fixed 0.55 of fontSize per character, so "Play" at 14 gives 30.8; Unity measures the
        /// font's glyphs, and preferredHeight here is always one line.
        /// </summary>
        public float preferredWidth => text.Length * fontSize * 0.55f;
        public float preferredHeight => fontSize * 1.3f;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.gray, selectedColor = Color.white, disabledColor = Color.gray, colorMultiplier = 1, fadeDuration = 0.1f };
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        /// <summary>
        /// Only this component's flag and active state count; Unity also blocks interaction under a
        /// parent CanvasGroup with interactable false.
        /// </summary>
        public bool IsInteractable() => interactable && isActiveAndEnabled;
        public virtual void Select() { EventSystem.current?.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool m_IsOn;
        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn { get => m_IsOn; set { if (m_IsOn == value) return; m_IsOn = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool v) { m_IsOn = v; }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        string m_Text = "";
        public string text
        {
            get => m_Text;
            set
            {
                var v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                // The limit comes before the filter, so "12a3" with limit 3 becomes "12". Only
                // IntegerNumber and Pin are filtered, and a '-' is kept anywhere; Unity also
                // validates other content types and takes a minus sign only at the start.
                if (contentType == ContentType.IntegerNumber || contentType == ContentType.Pin) v = new string(v.Where(c => char.IsDigit(c) || c == '-').ToArray());
                if (v == m_Text) return;
                m_Text = v;
                if (textComponent != null) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public bool isFocused { get; private set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public void ActivateInputField() { isFocused = true; }
        public void DeactivateInputField() { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(m_Text); }
        public void SetTextWithoutNotify(string v) { m_Text = v ?? ""; if (textComponent != null) textComponent.text = m_Text; }
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth = -1, minHeight = -1, preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1, flexibleHeight = -1;
        public bool ignoreLayout { get; set; }
    }

    /// <summary>
    /// Neither mask clips, and Hit ignores both, so a graphic outside its mask still takes taps;
    /// Unity skips points a mask hides.
    /// </summary>
    public class Mask : MonoBehaviour { public bool showMaskGraphic { get; set; } = true; }
    public class RectMask2D : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public enum PointerEventDataButton { Left, Right, Middle }

    public class BaseEventData { public void Use() { used = true; } public bool used { get; private set; } }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public Vector2 screenPosition;
        public Vector3 worldPosition;
        public bool isValid => gameObject != null;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem system) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public int pointerId { get; set; }
        public InputButton button { get; set; }
        public Camera pressEventCamera { get; set; }
        public Camera enterEventCamera { get; set; }
        public GameObject pointerPress { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public bool dragging { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData e); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData e); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData e); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData e); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData e); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData e); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData e); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData e); }

    public class UIBehaviour : MonoBehaviour { }
    public class BaseInputModule : UIBehaviour { }
    public class StandaloneInputModule : BaseInputModule { }

    public class EventSystem : UIBehaviour
    {
        static EventSystem s_Current;
        public static EventSystem current { get => s_Current ? s_Current : null; set => s_Current = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        public bool sendNavigationEvents { get; set; } = true;
        void OnEnable() { if (!s_Current) s_Current = this; }
        public void SetSelectedGameObject(GameObject go) { currentSelectedGameObject = go; }
        /// <summary>
        /// Always false; Unity reports whether the pointer is over a UI object.
        /// </summary>
        public bool IsPointerOverGameObject() => false;

        GameObject m_Pressed;
        UnityEngine.UI.InputField m_Editing;

        /// <summary>The topmost active raycast target under a screen point (origin bottom left).</summary>
        public static GameObject Hit(Vector2 screen)
        {
            GameObject best = null;
            foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None).OrderBy(c => c.sortingOrder))
                foreach (var g in canvas.GetComponentsInChildren<UnityEngine.UI.Graphic>())
                    if (g.enabled && g.raycastTarget && g.transform is RectTransform rt && rt.ScreenRect.Contains(screen)
                        && (g.GetComponentInParent<CanvasGroup>() == null || g.GetComponentInParent<CanvasGroup>().blocksRaycasts))
                        best = g.gameObject;   // later in the hierarchy draws on top
            return best;
        }

        static T Handler<T>(GameObject go) where T : class
        {
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                foreach (var c in t.gameObject.GetComponents<MonoBehaviour>())
                    if (c is T h && c.isActiveAndEnabled) return h;
            return null;
        }

        /// <summary>A pointer press at a screen point: pointer-down on the target under it.</summary>
        public static void PointerDown(Vector2 screen)
        {
            var es = current;
            var hit = Hit(screen);
            if (es != null) { es.m_Pressed = hit; es.m_Editing?.DeactivateInputField(); es.m_Editing = null; }
            var data = new PointerEventData(es) { position = screen, pressPosition = screen, pointerCurrentRaycast = new RaycastResult { gameObject = hit, screenPosition = screen } };
            Handler<IPointerDownHandler>(hit)?.OnPointerDown(data);
        }

        /// <summary>A drag to a screen point while pressed.</summary>
        public static void Drag(Vector2 screen, Vector2 delta)
        {
            var es = current;
            var pressed = es?.m_Pressed;
            var data = new PointerEventData(es) { position = screen, delta = delta, dragging = true, pointerCurrentRaycast = new RaycastResult { gameObject = Hit(screen), screenPosition = screen } };
            Handler<IDragHandler>(pressed)?.OnDrag(data);
        }

        /// <summary>The release: pointer-up on the pressed target, and a click when it is released over it.</summary>
        public static void PointerUp(Vector2 screen)
        {
            var es = current;
            var pressed = es?.m_Pressed;
            var hit = Hit(screen);
            var data = new PointerEventData(es) { position = screen, pointerCurrentRaycast = new RaycastResult { gameObject = hit, screenPosition = screen } };
            Handler<IPointerUpHandler>(pressed)?.OnPointerUp(data);
            if (pressed == null || hit == null || Handler<UnityEngine.UI.Selectable>(hit) != Handler<UnityEngine.UI.Selectable>(pressed)) return;
            var sel = Handler<UnityEngine.UI.Selectable>(hit);
            // The click handler is looked up from the release target alone; Unity clicks only when
            // the release finds the same handler the press found.
            if (sel == null || !sel.IsInteractable()) { Handler<IPointerClickHandler>(hit)?.OnPointerClick(data); return; }
            switch (sel)
            {
                case UnityEngine.UI.Button b: b.onClick.Invoke(); break;
                case UnityEngine.UI.Toggle t: t.isOn = !t.isOn; break;
                case UnityEngine.UI.InputField f: f.ActivateInputField(); if (es != null) es.m_Editing = f; break;
            }
        }

        /// <summary>Typed text goes to the input field being edited; Enter ends the edit.</summary>
        public static bool Type(string text, bool submit)
        {
            var f = current?.m_Editing;
            if (f == null) return false;
            f.text += text;
            if (submit) { current.m_Editing = null; f.DeactivateInputField(); }
            return true;
        }
    }
}
