/*
 * Talks the UCI protocol to a Stockfish process for ChessGameController (the engine's moves) and
 * ChessCoach (evaluations and hints). The process starts on first use and is kept until Dispose.
 * One search runs at a time; a cancelled search is sent "stop" and read up to its bestmove, so the
 * next search starts clean. The binary is STOCKFISH_PATH when set, else /usr/games/stockfish when
 * present, else "stockfish" on the PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>One Stockfish process spoken to over UCI.</summary>
public sealed class StockfishUci : IDisposable
{
    /// <summary>
    /// A finished search, scored for the side to move: Mate is the moves to mate (negative when
    /// that side gets mated, 0 when it already is), else Centipawns holds the score. BestMove is a
    /// UCI move such as "e7e8q", or null when there is no legal move.
    /// </summary>
    public struct Analysis
    {
        public int Centipawns;
        public int? Mate;
        public string BestMove;
    }

    Process _process;
    /// <summary>Held for a start or a search, so their commands and replies never interleave.</summary>
    readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

    /// <summary>Why the last start failed, e.g. the binary was not found.</summary>
    public string LastError { get; private set; } = "";

    /// <summary>Starts the engine unless it runs already; false with LastError set when it can't.</summary>
    public async Task<bool> StartAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try { return await Start(ct); }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// The engine's move for the game: the history from the start position (so it sees
    /// repetitions), or the FEN when there is no history. skillLevel is Stockfish's Skill Level,
    /// 0 to 20; the search lasts moveMs milliseconds.
    /// </summary>
    public async Task<string> BestMoveAsync(string fen, IReadOnlyList<string> history, int moveMs, int skillLevel, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            if (!await Start(ct)) throw new InvalidOperationException(LastError);
            Send("setoption name Skill Level value " + skillLevel);
            Send(history.Count > 0 ? "position startpos moves " + string.Join(" ", history) : "position fen " + fen);
            return (await Search("go movetime " + moveMs, ct)).BestMove;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Analyses the position after `moves` from the start position to `depth`; null when the
    /// engine can't be started.
    /// </summary>
    public async Task<Analysis?> AnalyzeAsync(IReadOnlyList<string> moves, int depth, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            if (!await Start(ct)) return null;
            Send("position startpos" + (moves.Count > 0 ? " moves " + string.Join(" ", moves) : ""));
            return await Search("go depth " + depth, ct);
        }
        finally { _lock.Release(); }
    }

    public void Dispose() => Stop();

    async Task<bool> Start(CancellationToken ct)
    {
        if (_process != null && !_process.HasExited) return true;
        Stop();
        try
        {
            var path = Environment.GetEnvironmentVariable("STOCKFISH_PATH");
            if (string.IsNullOrEmpty(path)) path = File.Exists("/usr/games/stockfish") ? "/usr/games/stockfish" : "stockfish";
            var p = _process = Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            p.StandardInput.AutoFlush = true;
            // Cancelling the handshake kills the process, which ends the pending read.
            using (ct.Register(() => { try { p.Kill(); } catch (Exception) { } }))
            {
                Send("uci");
                while (await ReadLine(ct) != "uciok") { }
                Send("isready");
                while (await ReadLine(ct) != "readyok") { }
            }
            return true;
        }
        catch (OperationCanceledException) { Stop(); throw; }
        catch (Exception e) { Stop(); LastError = e.Message; return false; }
    }

    /// <summary>
    /// Runs one "go" command and keeps the score of the last info line, from the engine's
    /// "info depth 12 score cp 35 ..." or "info ... score mate -2 ...".
    /// </summary>
    async Task<Analysis> Search(string go, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var result = new Analysis();
        Send(go);
        using (ct.Register(() => { try { Send("stop"); } catch (Exception) { } }))
        {
            while (true)
            {
                var words = (await ReadLine(ct)).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "bestmove")
                {
                    result.BestMove = words.Length > 1 && words[1] != "(none)" ? words[1] : null;
                    break;
                }
                var at = Array.IndexOf(words, "score");
                if (words[0] != "info" || at < 0 || at + 2 >= words.Length) continue;
                var value = int.Parse(words[at + 2], CultureInfo.InvariantCulture);
                result.Mate = words[at + 1] == "mate" ? value : (int?)null;
                result.Centipawns = words[at + 1] == "cp" ? value : 0;
            }
        }
        ct.ThrowIfCancellationRequested();
        return result;
    }

    void Send(string command) => _process.StandardInput.WriteLine(command);

    /// <summary>The next line; a process that ended or was killed is a cancel when ct asks for one, else an error.</summary>
    async Task<string> ReadLine(CancellationToken ct)
    {
        string line = null;
        try { line = await _process.StandardOutput.ReadLineAsync(); }
        catch (Exception) when (ct.IsCancellationRequested) { }
        ct.ThrowIfCancellationRequested();
        return line ?? throw new IOException("Stockfish exited.");
    }

    void Stop()
    {
        var p = _process;
        _process = null;
        if (p == null) return;
        try
        {
            if (!p.HasExited) { p.StandardInput.WriteLine("quit"); if (!p.WaitForExit(200)) p.Kill(); }
        }
        catch (Exception) { }
        p.Dispose();
    }
}
