using System.Linq;
using ChessDotNet;
using UnityEngine;

// Starts the game as the runner does and drives it through the runner's input lines.
static class Game
{
    // Each start has fresh settings unless a test keeps them for the next start.
    public static void Start(bool keepSettings = false)
    {
        if (!keepSettings)
        {
            System.Environment.SetEnvironmentVariable("UNITY_PREFS_DIR", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "chess-prefs-" + System.Guid.NewGuid().ToString("N")));
            PlayerPrefs.Reload();
        }
        foreach (var go in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
            Object.DestroyImmediate(go);
        Host.Start(typeof(ChessBootstrap).Assembly);
        Frames(3);
    }

    public static void Frames(int n) { for (int i = 0; i < n; i++) Runner.Frame(); }

    public static void Line(string line) { var w = line.Split(' ', 2); Frames(Runner.Run(w[0], w.Length > 1 ? w[1] : "")); }

    // A click on a square where the camera shows it.
    public static void Click(string square)
    {
        var p = Camera.main.WorldToScreenPoint(Object.FindAnyObjectByType<ChessBoardView>().SquareWorld(new Position(square)));
        Line($"click {p.x} {Screen.height - p.y}");
    }

    public static bool Shows(string text) => GUI.Drawn.Any(i => i.Text != null && i.Text.Contains(text));
}
