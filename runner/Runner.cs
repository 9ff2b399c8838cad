/*
 * The host's part, for running the game without the engine: calls the game's
 * [RuntimeInitializeOnLoadMethod] start, drives frames at 30 a second, takes typed input lines on
 * standard input and prints what the game shows (Debug lines, IMGUI, UI and 3D texts as they appear,
 * ChessClickRouter.LastClick, the sound last played). Its own flag -vr makes the platform Android, which starts the VR
 * path, and -chess-phone gets a portrait phone screen; every argument is left for the game. Input lines:
 *   click X Y | drag X1 Y1 X2 Y2   screen pixels from the top left, or a square's name (click e2, drag e2 e4)
 *   button TEXT                    an IMGUI button, a UI button (or its sprite's name) or a VR panel button by its label
 *   key KEYCODE | type TEXT | enter
 *   frames N | show (every text, IMGUI and UI ones with their screen point) | quit
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;

public static class Runner
{
    static HashSet<string> s_Shown = new HashSet<string>();
    static string s_LastClick = ChessClickRouter.LastClick, s_LastSound;

    public static int Main(string[] args)
    {
        if (args.Contains("-vr")) Application.platform = RuntimePlatform.Android;
        if (args.Contains("-chess-phone")) { Screen.width = 1080; Screen.height = 1920; Screen.orientation = ScreenOrientation.Portrait; }
        Application.logMessageReceived += (text, trace, type) =>
            Console.WriteLine(type == LogType.Log ? text : type == LogType.Exception ? $"{type}: {text}\n{trace}" : $"{type}: {text}");
        Host.Start(typeof(ChessBootstrap).Assembly);
        Frame();   // the first frame is shown before any line is read

        var lines = new BlockingCollection<string>();
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        int wait = 0;
        while (true)
        {
            if (wait == 0 && lines.TryTake(out var line))
            {
                var w = line.Trim().Split(' ', 2);
                if (w[0] == "quit") break;
                try { wait = Run(w[0], w.Length > 1 ? w[1] : ""); }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException) { Console.WriteLine($"? {line}"); }
                continue;
            }
            if (wait == 0 && lines.IsCompleted) break;
            if (wait > 0) wait--;
            Frame();
        }
        Host.Quit();
        return 0;
    }

    internal static void Frame()
    {
        Host.Frame();
        Thread.Sleep(1000 / 30);
        var now = Texts().ToHashSet();
        foreach (var t in now) if (!s_Shown.Contains(t)) Console.WriteLine(t);
        s_Shown = now;
        if (ChessClickRouter.LastClick != s_LastClick) Console.WriteLine("click: " + (s_LastClick = ChessClickRouter.LastClick));
        if (AudioSource.LastPlayed != s_LastSound) Console.WriteLine("sound: " + (s_LastSound = AudioSource.LastPlayed));
    }

    static IEnumerable<string> Texts(bool at = false)
    {
        foreach (var i in GUI.Drawn)
            if (i.Kind != "box" || !string.IsNullOrEmpty(i.Text)) yield return $"[{i.Kind}] {i.Text}" + (at ? $"  @ {i.Rect.center.x:0} {i.Rect.center.y:0}" : "");
        foreach (var t in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None))
            if (t.isActiveAndEnabled && t.text.Length > 0)
                yield return "[ui] " + t.text + (at ? $"  @ {t.rectTransform.ScreenRect.center.x:0} {Screen.height - t.rectTransform.ScreenRect.center.y:0}" : "");
        foreach (var t in UnityEngine.Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None))
            if (t.gameObject.activeInHierarchy && t.text.Length > 0) yield return "[3d] " + t.text;
    }

    // Runs one command; returns how many frames to run before the next line is read.
    internal static int Run(string cmd, string rest)
    {
        var n = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (cmd)
        {
            case "click": Press(Point(n, 0), null); return 0;
            case "drag": Press(Point(n, 0), Point(n, n.Length == 2 ? 1 : 2)); return 0;
            case "button": Button(rest); return 0;
            case "key":
                var k = Enum.Parse<KeyCode>(rest, true);
                Input.SetKey(k, true);
                GUI.Queue(new Event { type = EventType.KeyDown, keyCode = k });
                Frame();
                Input.SetKey(k, false);
                GUI.Queue(new Event { type = EventType.KeyUp, keyCode = k });
                return 1;
            case "type":
                if (!EventSystem.Type(rest, false))
                    foreach (var c in rest) GUI.Queue(new Event { type = EventType.KeyDown, character = c });
                return 1;
            case "enter":
                if (!EventSystem.Type("", true)) GUI.Queue(new Event { type = EventType.KeyDown, keyCode = KeyCode.Return, character = '\n' });
                return 1;
            case "frames": return int.Parse(rest);
            case "show": foreach (var t in Texts(true)) Console.WriteLine(t); return 0;
            default: throw new FormatException();
        }
    }

    // X Y, or a square's name for where the camera shows that square now.
    static Vector2 Point(string[] n, int i)
    {
        if (n[i].Length != 2 || !char.IsLetter(n[i][0])) return new Vector2(float.Parse(n[i]), float.Parse(n[i + 1]));
        var sq = new ChessDotNet.Position(n[i]);
        var phone = UnityEngine.Object.FindAnyObjectByType<ChessPhoneBoard>();
        if (phone != null)   // the phone board: an 8 by 8 grid over its rect, turned when flipped
        {
            var r = ((RectTransform)phone.transform).ScreenRect;
            float f = (int)sq.File + 0.5f, k = sq.Rank - 0.5f;
            if (phone.Flipped) { f = 8 - f; k = 8 - k; }
            return new Vector2(r.x + r.width * f / 8, Screen.height - (r.y + r.height * k / 8));
        }
        var p = Camera.main.WorldToScreenPoint(UnityEngine.Object.FindAnyObjectByType<ChessBoardView>().SquareWorld(sq));
        return new Vector2(p.x, Screen.height - p.y);
    }

    // A left press at a point (from the top left), one frame held, then released there or at the drag's end.
    static void Press(Vector2 at, Vector2? to)
    {
        Vector2 Bottom(Vector2 p) => new Vector2(p.x, Screen.height - p.y);
        Input.mousePosition = Bottom(at);
        Input.SetKey(KeyCode.Mouse0, true);
        GUI.Queue(new Event { type = EventType.MouseDown, button = 0, mousePosition = at });
        EventSystem.PointerDown(Bottom(at));
        Frame();
        var end = to ?? at;
        if (to.HasValue)
        {
            Input.mousePosition = Bottom(end);
            GUI.Queue(new Event { type = EventType.MouseDrag, button = 0, mousePosition = end, delta = end - at });
            EventSystem.Drag(Bottom(end), Bottom(end) - Bottom(at));
            Frame();
        }
        Input.SetKey(KeyCode.Mouse0, false);
        GUI.Queue(new Event { type = EventType.MouseUp, button = 0, mousePosition = end });
        EventSystem.PointerUp(Bottom(end));
        Frame();
    }

    static void Button(string label)
    {
        var item = GUI.Drawn.Where(i => i.Kind == "button" || i.Kind.StartsWith("toggle"))
            .OrderBy(i => i.Text == label ? 0 : 1).FirstOrDefault(i => i.Text != null && i.Text.Contains(label));
        if (item.Text != null) { Press(item.Rect.center, null); return; }
        var ui = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.isActiveAndEnabled && (b.GetComponentsInChildren<UnityEngine.UI.Text>().Any(t => t.text.Contains(label))
                || b.GetComponentsInChildren<UnityEngine.UI.Image>().Any(i => i.sprite != null && i.sprite.name == label)));
        if (ui != null) { var c = ((RectTransform)ui.transform).ScreenRect.center; Press(new Vector2(c.x, Screen.height - c.y), null); return; }
        var vr = UnityEngine.Object.FindObjectsByType<ChessVrButton>(FindObjectsSortMode.None).FirstOrDefault(b => b.Label != null && b.Label.Contains(label));
        if (vr != null) { vr.Press(); Frame(); return; }
        Console.WriteLine($"no button \"{label}\"");
    }
}
