using System.Linq;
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

    // Runs frames until the condition holds, as long as a slow engine may need.
    public static bool Until(System.Func<bool> done, int frames = 600)
    {
        for (int i = 0; i < frames && !done(); i++) Runner.Frame();
        return done();
    }

    // Both sides played from this screen: the HUD's opponent switched to a human, options closed.
    public static void StartTwoPlayer()
    {
        Start();
        Line("button Skip");
        Line("button Options");
        Line("button >");
        Line("button Hide options");
    }

    // Clicks each move's two squares, then lets the camera turn to the side to move.
    public static void Moves(params string[] uci)
    {
        foreach (var m in uci) { Line("click " + m.Substring(0, 2)); Line("click " + m.Substring(2, 2)); Frames(45); }
    }

    public static bool Shows(string text) => GUI.Drawn.Any(i => i.Text != null && i.Text.Contains(text));
}
