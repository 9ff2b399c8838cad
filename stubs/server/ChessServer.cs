// Stand-in for the online chess server, which is not rebuilt here: a plain WebSocket server on 127.0.0.1 that
// speaks the messages ChessOnline sends and reads. It pairs players by quick match or by a 4-digit code, checks
// and relays moves with the ChessDotNet stand-in, keeps the clocks, gives a dropped player a minute to rejoin,
// and sends the results. Players and their games live in memory only; no game is rated.
// Usage: dotnet run --project stubs/server -- PORT     (the game: -chess-server ws://127.0.0.1:PORT)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ChessDotNet;

// The fields of the client's one message class, in both directions.
class Message
{
    public string t, code, color, status, uci, result, reason, message, token, running;
    public string[] moves;
    public int ply;
    public float minutes, increment;
    public long white, black;
    public bool opponentConnected, connected;
    public string player, name;
    public string whiteName, blackName;
    public int games, wins, losses, draws;
    public History[] history;
}

class History
{
    public long id; public string color, opponent, outcome, result, reason, date;
    public int plies; public float minutes, increment;
}

class Client
{
    public WebSocket Socket;
    public string Id = "", Name = "Guest";
    public Message Waiting;   // the quick or create request while no opponent has come
    public Game Game;
}

class Game
{
    public string Code;
    public readonly ChessGame Board = new ChessGame();
    public readonly List<string> Moves = new List<string>(), Seen = new List<string>();
    public Client[] Seats = new Client[2];
    public string[] Ids = new string[2], Names = new string[2], Tokens = new string[2];
    public DateTime?[] GoneSince = new DateTime?[2];
    public long[] Ms = new long[2];
    public float Minutes, Increment;
    public DateTime TurnStarted;
    public string Result, Reason;
    public bool Timed => Minutes > 0f;
    // Repetitions count from the starting position on.
    public Game() => See(Board.GetFen().Split(' '));
    // Records a position for repetitions by its first four FEN fields.
    public void See(string[] fen) => Seen.Add(string.Join(" ", fen.Take(4)));
    // The side to move's clock runs from White's first move on.
    public int Running => !Timed || Result != null || Moves.Count == 0 ? -1 : (int)Board.WhoseTurn;
    public long Left(int side) => Ms[side] - (side == Running ? (long)(DateTime.UtcNow - TurnStarted).TotalMilliseconds : 0);
}

static class ChessServer
{
    static readonly object Gate = new object();
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    static readonly List<Client> Waiting = new List<Client>();
    static readonly List<Game> Games = new List<Game>();
    static readonly Dictionary<string, List<History>> Played = new Dictionary<string, List<History>>();
    const double ReturnSeconds = 60;

    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
        listener.Start();
        Console.WriteLine($"chess server on ws://127.0.0.1:{args[0]}");
        new Thread(Watch) { IsBackground = true }.Start();
        for (;;)
        {
            var context = listener.GetContext();
            if (context.Request.IsWebSocketRequest) _ = Serve(context);
            else { context.Response.StatusCode = 400; context.Response.Close(); }
        }
    }

    static async Task Serve(HttpListenerContext context)
    {
        var me = new Client { Socket = (await context.AcceptWebSocketAsync(null)).WebSocket };
        var buffer = new byte[8192];
        var text = new MemoryStream();
        try
        {
            while (me.Socket.State == WebSocketState.Open)
            {
                var part = await me.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (part.MessageType == WebSocketMessageType.Close) break;
                text.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                var msg = JsonSerializer.Deserialize<Message>(text.ToArray(), Json);
                text.SetLength(0);
                lock (Gate) Handle(me, msg);
            }
        }
        catch (WebSocketException) { }
        lock (Gate) Gone(me);
    }

    static void Handle(Client me, Message msg)
    {
        var game = me.Game;
        int side = game == null ? -1 : Array.IndexOf(game.Seats, me);
        switch (msg.t)
        {
            case "hello":
                me.Id = msg.player ?? "";
                if (!string.IsNullOrWhiteSpace(msg.name)) me.Name = msg.name;
                break;
            case "quick":
            case "create":
                var waiter = msg.t == "quick" ? Waiting.FirstOrDefault(c => c.Waiting.t == "quick") : null;
                if (waiter != null) { Start(waiter, me); break; }
                msg.code = NewCode();
                me.Waiting = msg;
                Waiting.Add(me);
                Send(me, new Message { t = "waiting", code = msg.code, status = msg.t == "create" ? "private" : "public", minutes = msg.minutes, increment = msg.increment });
                break;
            case "join":
                var host = Waiting.FirstOrDefault(c => c.Waiting.t == "create" && c.Waiting.code == msg.code);
                if (host == null) Send(me, new Message { t = "error", message = "No game is waiting with code " + msg.code + "." });
                else Start(host, me);
                break;
            case "rejoin":
                game = Games.FirstOrDefault(g => g.Code == msg.code);
                side = game == null ? -1 : Array.IndexOf(game.Tokens, msg.token);
                if (side < 0) { Send(me, new Message { t = "error", message = "That game is no longer available." }); break; }
                game.Seats[side] = me;
                game.GoneSince[side] = null;
                me.Game = game;
                SendState(game, side);
                Send(game.Seats[1 - side], new Message { t = "opponent", connected = true });
                break;
            case "sync":
                if (side >= 0) SendState(game, side);
                break;
            case "move":
                if (side >= 0 && game.Result == null) Move(game, side, msg.uci ?? "");
                break;
            case "resign":
                if (side >= 0 && game.Result == null) End(game, Lost(side), "resign");
                break;
            case "leave":
                Waiting.Remove(me);
                if (side >= 0 && game.Result == null) End(game, Lost(side), "abandoned");
                me.Game = null;
                break;
            case "profile":
                var mine = Played.TryGetValue(me.Id, out var list) ? list : new List<History>();
                Send(me, new Message { t = "profile", games = mine.Count, wins = mine.Count(h => h.outcome == "win"), losses = mine.Count(h => h.outcome == "loss"), draws = mine.Count(h => h.outcome == "draw") });
                break;
            case "leaderboard":
                Send(me, new Message { t = "leaderboard" });   // no game is rated here, so no one is on it
                break;
            case "history":
                Send(me, new Message { t = "history", history = Played.TryGetValue(me.Id, out var games) ? games.AsEnumerable().Reverse().ToArray() : Array.Empty<History>() });
                break;
        }
    }

    // The player who waited plays White, at the time control they asked for.
    static void Start(Client waiter, Client me)
    {
        Waiting.Remove(waiter);
        var game = new Game { Code = waiter.Waiting.code, Minutes = waiter.Waiting.minutes, Increment = waiter.Waiting.increment, Seats = new[] { waiter, me } };
        for (int side = 0; side < 2; side++)
        {
            game.Ids[side] = game.Seats[side].Id;
            game.Names[side] = game.Seats[side].Name;
            game.Tokens[side] = Guid.NewGuid().ToString("N");
            game.Ms[side] = (long)(game.Minutes * 60000);
            game.Seats[side].Game = game;
        }
        Games.Add(game);
        SendState(game, 0);
        SendState(game, 1);
    }

    static void Move(Game game, int side, string uci)
    {
        var move = uci.Length < 4 ? null : new Move(uci.Substring(0, 2), uci.Substring(2, 2), (Player)side, uci.Length > 4 ? uci[4] : (char?)null);
        long left = game.Left(side);
        if (game.Running == side && left <= 0) { End(game, Lost(side), "time"); return; }
        if ((int)game.Board.WhoseTurn != side || game.Board.MakeMove(move, false) == MoveType.Invalid) { SendState(game, side); return; }
        game.Ms[side] = left;
        if (game.Timed) game.Ms[side] += (long)(game.Increment * 1000);
        game.TurnStarted = DateTime.UtcNow;
        game.Moves.Add(uci);
        var fen = game.Board.GetFen().Split(' ');
        game.See(fen);
        var relay = new Message { t = "move", uci = uci, ply = game.Moves.Count };
        Clocks(game, relay);
        foreach (var seat in game.Seats) Send(seat, relay);

        var next = game.Board.WhoseTurn;
        if (game.Board.IsCheckmated(next)) End(game, Lost((int)next), "checkmate");
        else if (game.Board.IsStalemated(next)) End(game, "1/2-1/2", "stalemate");
        else if (game.Board.IsDraw())
            End(game, "1/2-1/2", int.Parse(fen[4]) >= 100 ? "the fifty-move rule"
                : game.Seen.Count(s => s == game.Seen[^1]) >= 3 ? "repetition" : "insufficient material");
    }

    // The result of a game that this side lost.
    static string Lost(int side) => side == 0 ? "0-1" : "1-0";

    static void End(Game game, string result, string reason)
    {
        for (int side = 0; side < 2; side++) game.Ms[side] = Math.Max(0, game.Left(side));
        game.Result = result;
        game.Reason = reason;
        var end = new Message { t = "end", result = result, reason = reason };
        Clocks(game, end);
        foreach (var seat in game.Seats) Send(seat, end);
        for (int side = 0; side < 2; side++)
        {
            if (!Played.TryGetValue(game.Ids[side], out var list)) Played[game.Ids[side]] = list = new List<History>();
            list.Add(new History
            {
                id = Games.IndexOf(game) + 1, color = side == 0 ? "white" : "black", opponent = game.Names[1 - side],
                outcome = result == Lost(1 - side) ? "win" : result.StartsWith("1/2") ? "draw" : "loss", result = result, reason = reason,
                date = DateTime.UtcNow.ToString("o"), plies = game.Moves.Count, minutes = game.Minutes, increment = game.Increment,
            });
        }
    }

    static void SendState(Game game, int side)
    {
        var state = new Message
        {
            t = "state", code = game.Code, token = game.Tokens[side], color = side == 0 ? "white" : "black",
            moves = game.Moves.ToArray(), status = game.Result != null ? "over" : "playing", result = game.Result, reason = game.Reason,
            whiteName = game.Names[0], blackName = game.Names[1], minutes = game.Minutes, increment = game.Increment,
            opponentConnected = game.Seats[1 - side] != null,
        };
        Clocks(game, state);
        Send(game.Seats[side], state);
    }

    static void Clocks(Game game, Message msg)
    {
        msg.white = Math.Max(0, game.Left(0));
        msg.black = Math.Max(0, game.Left(1));
        msg.running = game.Running == 0 ? "white" : game.Running == 1 ? "black" : "";
    }

    // A dropped player's opponent is told, and the seat is kept for a minute.
    static void Gone(Client me)
    {
        Waiting.Remove(me);
        var game = me.Game;
        int side = game == null ? -1 : Array.IndexOf(game.Seats, me);
        if (side < 0 || game.Result != null) return;
        game.Seats[side] = null;
        game.GoneSince[side] = DateTime.UtcNow;
        Send(game.Seats[1 - side], new Message { t = "opponent", connected = false });
    }

    // Flags fallen clocks and seats left empty for longer than a minute.
    static void Watch()
    {
        for (;; Thread.Sleep(200))
            lock (Gate)
                foreach (var game in Games.Where(g => g.Result == null).ToList())
                {
                    int running = game.Running;
                    if (running >= 0 && game.Left(running) <= 0) End(game, Lost(running), "time");
                    else for (int side = 0; side < 2; side++)
                        if (game.GoneSince[side] is DateTime gone && (DateTime.UtcNow - gone).TotalSeconds > ReturnSeconds)
                        { End(game, Lost(side), "abandoned"); break; }
                }
    }

    static string NewCode()
    {
        string code;
        do code = Random.Shared.Next(10000).ToString("0000");
        while (Games.Any(g => g.Code == code) || Waiting.Any(c => c.Waiting.code == code));
        return code;
    }

    static void Send(Client to, Message msg)
    {
        if (to == null || to.Socket.State != WebSocketState.Open) return;
        try { to.Socket.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(msg, Json)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }
        catch (Exception) { }
    }
}
