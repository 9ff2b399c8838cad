/*
 * Sends small JSON reports by POST: one at Start, one for each ended game that had moves, and one
 * for each distinct logged exception. Exceptions arrive through the threaded log callback into a
 * concurrent queue, and Update drains that queue on the main thread, where the web request is
 * made. Send drops every report when the player's setting is off or when running in the editor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

// The headset can't open a terminal, so this is how we find out a game is being abandoned and
// that something is throwing: one POST per launch, per finished game and per unhandled error,
// gated by a setting the player can turn off.
public class ChessReporter : MonoBehaviour
{
    [Serializable]
    struct Report
    {
        public string kind;       // launch | game-* | crash
        public string version;
        public string platform;
        public string device;     // crash only: which headset
        public string message;
        public string stack;
    }

    const int MaxCrashesPerSession = 10;

    // CHESS_REPORT_URL points the reports at another receiver, such as the stand-in on this machine.
    static readonly string ReportUrl = Environment.GetEnvironmentVariable("CHESS_REPORT_URL")
        ?? "https://chess-reports.example/api/report";

    /// <summary>
    /// Filled from whatever thread logs, so it has to be a concurrent queue; only Update empties
    /// it.
    /// </summary>
    readonly ConcurrentQueue<(string message, string stack)> _pending = new ConcurrentQueue<(string, string)>();
    readonly HashSet<string> _sent = new HashSet<string>();
    ChessGameController _controller;

    void Awake()
    {
        Application.logMessageReceivedThreaded += OnLog;
    }

    void Start()
    {
        _controller = ChessGameController.Instance;
        if (_controller != null) _controller.GameEnded += OnGameEnded;
        Send(new Report { kind = "launch" });
    }

    void OnDestroy()
    {
        Application.logMessageReceivedThreaded -= OnLog;
        if (_controller != null) _controller.GameEnded -= OnGameEnded;
    }

    void OnLog(string message, string stack, LogType type)
    {
        if (type == LogType.Exception) _pending.Enqueue((message, stack));
    }

    void OnGameEnded()
    {
        if (_controller.MoveHistory.Count == 0) return; // opening straight into a mode isn't a game
        // IsOnline is tested first, so it wins when both flags hold.
        Send(new Report { kind = _controller.IsOnline ? "game-online" : _controller.PlaysEngine ? "game-engine" : "game-local" });
    }

    void Update()
    {
        while (_pending.TryDequeue(out var error))
        {
            // After ten distinct errors the loop keeps dequeuing, so the queue doesn't grow, but
            // nothing more is sent.
            if (_sent.Count >= MaxCrashesPerSession) continue;
            if (!_sent.Add(error.message + error.stack)) continue; // the same throw every LateUpdate is one report
            Send(new Report { kind = "crash", message = error.message, stack = error.stack });
        }
    }

    void Send(Report report)
    {
        // The check sits here so that every kind of report, launch included, obeys the setting.
        if (!ChessSettings.SendReports || Application.isEditor) return;
        report.version = Application.version;
        report.platform = Application.platform.ToString();
        if (report.kind == "crash") report.device = SystemInfo.deviceModel + " / " + SystemInfo.operatingSystem;

        var request = new UnityWebRequest(ReportUrl, UnityWebRequest.kHttpVerbPOST)
        {
            uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(report))),
            downloadHandler = new DownloadHandlerBuffer(),
            timeout = 15,
        };
        request.SetRequestHeader("Content-Type", "application/json");
        // The request is disposed once it completes; nothing reads the response.
        request.SendWebRequest().completed += _ => request.Dispose();
    }
}
