/*
 * Makes pressable buttons in two ways: Create builds a quad with its own material and a label
 * child, while Attach puts the same behaviour on an existing model using a material it is given.
 * SetHover recolours that material, and Press runs the action behind a 0.3 s cooldown. Only
 * Create's buttons play the menu sounds.
 */
using System;
using UnityEngine;

// A flat panel in the scene you press by pointing a hand at it
// and pinching. Cheap in every way: one quad, one collider, one change of colour when the ray sits on it.
public class ChessVrButton : MonoBehaviour
{
    static readonly Color Idle = new Color(0.22f, 0.24f, 0.3f);
    static readonly Color Hover = new Color(0.3f, 0.55f, 0.85f);

    Action _onPress;
    Material _material;
    float _cooldownUntil;
    /// <summary>
    /// Set only by Attach, from the given material's colour, so ending the hover restores it;
    /// Create's buttons fall back to Idle.
    /// </summary>
    Color? _idleColor;
    bool _menuSound;

    public string Label { get; private set; }

    public static ChessVrButton Create(Transform parent, string label, Vector3 localPos,
                                       Vector2 size, Action onPress)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = "Button " + label;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = new Vector3(size.x, size.y, 0.01f);

        var button = go.AddComponent<ChessVrButton>();
        button.Label = label;
        button._onPress = onPress;
        button._menuSound = true;
        // A fresh material for each button, so recolouring one on hover leaves the others alone.
        button._material = new Material(Shader.Find("Standard")) { color = Idle };
        go.GetComponent<Renderer>().sharedMaterial = button._material;

        // The label is its own object so the panel can be repainted without rebuilding text.
        var text = ChessVrText.Create(parent, label,
                    localPos + new Vector3(0f, 0f, -0.0055f),
                    size.y * 0.42f, TextAnchor.MiddleCenter);
        text.name = "Label " + label;
        // Reparented with its world transform kept, so the label doesn't pick up the quad's scale.
        text.transform.SetParent(go.transform, true);
        return button;
    }

    // A button on an existing model, with the same press and hover as the flat panels.
    public static ChessVrButton Attach(GameObject go, string label, Material hoverMaterial,
                                       Action onPress)
    {
        var button = go.AddComponent<ChessVrButton>();
        button.Label = label;
        button._onPress = onPress;
        button._material = hoverMaterial;
        if (hoverMaterial != null) button._idleColor = hoverMaterial.color;
        return button;
    }

    public void SetHover(bool hover)
    {
        if (_material != null) _material.color = hover ? Hover : _idleColor ?? Idle;
        if (hover && _menuSound) ChessAudio.Hover(transform.position);
    }

    public void Press()
    {
        if (Time.unscaledTime < _cooldownUntil) return; // don't let one sustained pinch repeat every frame
        // If Press is called on every frame of a one-second pinch, the action runs at 0, 0.3, 0.6
        // and 0.9 s; unscaled time keeps this working while the game is paused.
        _cooldownUntil = Time.unscaledTime + 0.3f;
        if (_menuSound) ChessAudio.Click(transform.position);
        _onPress?.Invoke();
    }
}
