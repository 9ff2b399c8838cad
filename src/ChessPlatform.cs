/*
 * Answers which form the game runs as, from the command line and the platform. Each flag scans the
 * arguments once and caches the answer in a nullable field.
 */
using System;
using UnityEngine;

// What form the game is wearing. The phone build and the headset build are one project and one set of prefabs,
// but not the same experience, so every place that would differ asks here instead of comparing strings.
// A phone build is started with `-chess-phone` on the command line.
public static class ChessPlatform
{
    static bool? s_Phone;
    static bool? s_Clean;

    public static bool IsPhone
    {
        // The null-coalescing assignment stores the first lookup, so later reads skip scanning the
        // arguments.
        get { return s_Phone ?? (s_Phone = Array.IndexOf(Environment.GetCommandLineArgs(), "-chess-phone") >= 0).Value; }
    }

    // A video without the tutorial cards.
    public static bool Clean
    {
        get { return s_Clean ?? (s_Clean = Array.IndexOf(Environment.GetCommandLineArgs(), "-chess-clean") >= 0).Value; }
    }

    // A standalone headset: an Android build that isn't the phone one.
    public static bool IsVr
    {
        get { return Application.platform == RuntimePlatform.Android && !IsPhone; }
    }
}
