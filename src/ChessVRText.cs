/*
 * Creates a world-space TextMesh label as a child of a given parent, sized by a target height and
 * aligned to match its anchor. One built-in font is loaded on first use and shared by every label.
 */
using UnityEngine;

/// <summary>
/// Runtime TextMesh helper for labels placed in the VR scene.
/// </summary>
public static class ChessVrText
{
    private const int FontSize = 64;
    private static Font s_Font;

    public static TextMesh Create(Transform parent, string text, Vector3 localPos, float heightMeters, TextAnchor anchor)
    {
        if (s_Font is null)
            s_Font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        var go = new GameObject("Text");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;

        var tm = go.AddComponent<TextMesh>();
        tm.font = s_Font;
        tm.fontSize = FontSize;
        // With FontSize 64, the divisor is FontSize / 10. For example, a height of 0.05 gives
        // characterSize 0.0078125.
        tm.characterSize = heightMeters / 6.4f;
        tm.anchor = anchor;
        tm.alignment = anchor switch
        {
            TextAnchor.UpperLeft or TextAnchor.MiddleLeft or TextAnchor.LowerLeft => TextAlignment.Left,
            TextAnchor.UpperRight or TextAnchor.MiddleRight or TextAnchor.LowerRight => TextAlignment.Right,
            _ => TextAlignment.Center,
        };
        tm.color = Color.white;
        tm.text = text;

        var mr = go.GetComponent<MeshRenderer>();
        // Renders with the font's own material, so every label shares one material.
        mr.sharedMaterial = s_Font.material;
        return tm;
    }
}
