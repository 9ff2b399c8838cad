/*
 * The building blocks of the phone screens: one dark palette, one built-in font, a few round
 * sprites drawn into textures on first use, and helpers that make UI objects and place them. All
 * sizes are in the canvas's reference units. Rows are measured down from the top of their parent,
 * Span places a rect between two horizontal anchors, and Spread shares a row's width between its
 * items with equal gaps, using anchors only so it holds at any width. SetText writes a label only
 * when the text changes, so the screens can call it every frame.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Colours, sprites and builders shared by the phone UI, menu and board.
/// </summary>
public static class ChessPhoneKit
{
    // ---- Palette ----

    public static readonly Color Background = new Color(0.11f, 0.10f, 0.09f);
    public static readonly Color Card = new Color(0.17f, 0.16f, 0.14f);
    public static readonly Color CardRaised = new Color(0.25f, 0.23f, 0.21f);
    public static readonly Color Accent = new Color(0.95f, 0.72f, 0.30f);
    /// <summary>
    /// A deeper accent for primary buttons, dark enough to carry light text.
    /// </summary>
    public static readonly Color AccentDark = new Color(0.60f, 0.42f, 0.14f);
    public static readonly Color Danger = new Color(0.90f, 0.30f, 0.25f);
    public static readonly Color TextColor = new Color(0.94f, 0.92f, 0.88f);
    public static readonly Color TextDim = new Color(0.62f, 0.60f, 0.56f);
    public static readonly Color LightSquare = new Color(0.93f, 0.85f, 0.72f);
    public static readonly Color DarkSquare = new Color(0.70f, 0.53f, 0.39f);

    // ---- Sprites ----

    /// <summary>
    /// Side length in pixels of the generated round sprites.
    /// </summary>
    const int SpriteSize = 128;

    static Sprite s_Circle, s_Ring, s_Glow;
    static Font s_Font;

    /// <summary>A filled disc touching the edges of its square.</summary>
    public static Sprite Circle => s_Circle ??= Round("Circle", d => Edge(1f - d));

    /// <summary>A ring whose band is the outer fifth of the radius.</summary>
    public static Sprite Ring => s_Ring ??= Round("Ring", d => Mathf.Min(Edge(1f - d), Edge(d - 0.8f)));

    /// <summary>A soft radial glow, full at the centre and fading out at the edge.</summary>
    public static Sprite Glow => s_Glow ??= Round("Glow", d => { float a = Mathf.Clamp01(1f - d); return a * a; });

    /// <summary>
    /// Alpha for a signed distance in radius units, smoothed over about one pixel.
    /// </summary>
    static float Edge(float inside) => Mathf.Clamp01(inside * SpriteSize * 0.5f + 0.5f);

    /// <summary>
    /// A white square sprite whose alpha comes from the distance to the centre, where 1 is the edge.
    /// </summary>
    static Sprite Round(string name, Func<float, float> alpha)
    {
        var texture = new Texture2D(SpriteSize, SpriteSize) { name = name };
        float radius = SpriteSize * 0.5f;
        for (int y = 0; y < SpriteSize; y++)
            for (int x = 0; x < SpriteSize; x++)
            {
                // Pixel centres, so the disc is symmetric.
                float dx = x + 0.5f - radius, dy = y + 0.5f - radius;
                float d = Mathf.Sqrt(dx * dx + dy * dy) / radius;
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha(d)));
            }
        texture.Apply();
        return Sprite.Create(texture, new Rect(0, 0, SpriteSize, SpriteSize), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// The engine's built-in font, loaded once and shared by every label.
    /// </summary>
    static Font DefaultFont => s_Font ??= Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

    // ---- Builders ----

    /// <summary>An empty UI object under a parent.</summary>
    public static RectTransform Rect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    /// <summary>A plain coloured image; raycast decides whether it catches taps.</summary>
    public static Image Panel(string name, Transform parent, Color color, bool raycast = true)
    {
        var image = Rect(name, parent).gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = raycast;
        return image;
    }

    /// <summary>
    /// A full-size dimming layer that catches every tap behind an overlay.
    /// </summary>
    public static Image Blocker(Transform parent, float alpha)
    {
        var image = Panel("Blocker", parent, new Color(0f, 0f, 0f, alpha));
        Fill(image.rectTransform);
        return image;
    }

    /// <summary>A text label. Labels never catch taps, so they don't hide what lies beneath.</summary>
    public static Text Label(string name, Transform parent, string text, int fontSize, Color color,
        TextAnchor alignment = TextAnchor.MiddleCenter, FontStyle fontStyle = FontStyle.Bold)
    {
        var label = Rect(name, parent).gameObject.AddComponent<Text>();
        label.font = DefaultFont;
        label.text = text ?? "";
        label.fontSize = fontSize;
        label.color = color;
        label.alignment = alignment;
        label.fontStyle = fontStyle;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>
    /// A button: a coloured image that takes the taps, with a centred label filling it.
    /// The colour defaults to the raised card colour.
    /// </summary>
    public static Button Button(string name, Transform parent, string text, Action onClick,
        Color? color = null, int fontSize = 36)
    {
        var image = Panel(name, parent, color ?? CardRaised);
        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(() => onClick());
        Fill(Label("Text", image.transform, text, fontSize, TextColor).rectTransform, 8f);
        return button;
    }

    /// <summary>
    /// One settings line at a given distance from the top of the page: its name on the left, then
    /// a back button, the current value and a forward button. The buttons call onStep with -1 and
    /// 1. Returns the value label, which the caller fills in.
    /// </summary>
    public static Text Chooser(RectTransform page, float top, string title, Action<int> onStep, out RectTransform row)
    {
        row = Row(Rect(title, page), top, 110f);
        Span(Label("Name", row, title, 38, TextColor, TextAnchor.MiddleLeft, FontStyle.Normal).rectTransform,
            0f, 1f, 0f, -560f, 0f);
        Span((RectTransform)Button("Back", row, "<", () => onStep(-1), fontSize: 44).transform, 1f, 1f, -550f, -440f, 0f);
        var box = Panel("Value", row, Card, false);
        Span(box.rectTransform, 1f, 1f, -430f, -120f, 0f);
        var value = Label("Text", box.transform, "", 38, TextColor);
        Fill(value.rectTransform, 8f);
        Span((RectTransform)Button("Forward", row, ">", () => onStep(1), fontSize: 44).transform, 1f, 1f, -110f, 0f, 0f);
        return value;
    }

    // ---- Layout ----

    /// <summary>Stretches a rect over its parent, less an inset on every side.</summary>
    public static RectTransform Fill(RectTransform rect, float inset = 0f)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
        return rect;
    }

    /// <summary>
    /// A full-width strip starting top units below the parent's top edge, height units tall, with
    /// the same margin on the left and right.
    /// </summary>
    public static RectTransform Row(RectTransform rect, float top, float height, float margin = 0f)
    {
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.offsetMin = new Vector2(margin, -(top + height));
        rect.offsetMax = new Vector2(-margin, -top);
        return rect;
    }

    /// <summary>
    /// Places a rect between two horizontal anchors, offset by left and right from them, over the
    /// parent's full height less a vertical inset at top and bottom.
    /// </summary>
    public static RectTransform Span(RectTransform rect, float anchorLeft, float anchorRight, float left, float right, float inset)
    {
        rect.anchorMin = new Vector2(anchorLeft, 0f);
        rect.anchorMax = new Vector2(anchorRight, 1f);
        rect.offsetMin = new Vector2(left, inset);
        rect.offsetMax = new Vector2(right, -inset);
        return rect;
    }

    /// <summary>
    /// Lays items left to right across the row, all the same width, with gap units between them
    /// and none at the ends. Item i takes the i-th nth of the row, pulled in so the gaps come out
    /// even: its left edge moves right by i·gap/n and its right edge left by (n-1-i)·gap/n.
    /// </summary>
    public static void Spread(RectTransform row, float gap, params RectTransform[] items)
    {
        int n = items.Length;
        for (int i = 0; i < n; i++)
        {
            var rect = items[i];
            rect.anchorMin = new Vector2((float)i / n, 0f);
            rect.anchorMax = new Vector2((float)(i + 1) / n, 1f);
            rect.offsetMin = new Vector2(i * gap / n, 0f);
            rect.offsetMax = new Vector2(-(n - 1 - i) * gap / n, 0f);
        }
    }

    // ---- Text ----

    /// <summary>Sets a label's text, only when it differs.</summary>
    public static void SetText(Text label, string text)
    {
        text ??= "";
        if (label != null && label.text != text) label.text = text;
    }

    /// <summary>Sets the text of a button's label.</summary>
    public static void SetText(Button button, string text)
    {
        if (button != null) SetText(button.GetComponentInChildren<Text>(true), text);
    }
}
