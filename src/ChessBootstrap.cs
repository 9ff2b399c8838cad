/*
 * Runs once after the first scene has loaded, looks for the phone UI on a phone or the game
 * controller elsewhere, and calls ChessSceneBuilder.Build only when that object is missing.
 */
using UnityEngine;

/// <summary>
/// Last-resort scene setup. A scene loaded without a game controller (or, on a phone, without the phone UI)
/// would otherwise be a black screen with no camera, so the scene is built here instead.
/// </summary>
public static class ChessBootstrap
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void EnsureScene()
    {
        if (ChessPlatform.IsPhone ? Object.FindAnyObjectByType<ChessPhoneUI>() != null
                                  : Object.FindAnyObjectByType<ChessGameController>() != null)
        {
            return;
        }

        ChessSceneBuilder.Build();
    }
}
