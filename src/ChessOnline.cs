// Online play against someone on another phone, computer or headset.
//
// Creating or joining a game only talks to the chess server, so two headsets and two phones take
// exactly the same path to play each other. Quick match leaves the choice of opponent to the server.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using ChessDotNet;

public class ChessOnline : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points at this component, so a later
    /// instance is not wiped out by an older one being destroyed.
    /// </summary>
    public static ChessOnline Instance { get; private set; }

    /// <summary>
    /// Connect moves Offline to Connecting, a "waiting" message moves to Waiting, OnState moves to
    /// Playing, and Finish moves to Over. Leave and most failures return to Offline.
    /// </summary>
    public enum Phase { Offline, Connecting, Waiting, Playing, Over }
    public Phase State { get; private set; } = Phase.Offline;
    /// <summary>
    /// Filled from "waiting" and "state" messages and emptied by Leave.
    /// </summary>
    public string Code { get; private set; } = "";
    public string StatusText { get; private set; } = "Play someone on another phone, computer or headset.";
    /// <summary>
    /// True only when the server's "waiting" message has status "private". MatchLine uses it to
    /// skip the time-control explanation for private games.
    /// </summary>
    public bool PrivateGame { get; private set; }

    // Development only, never shown to players: -chess-server wss://host or ws://host.
    float _waitIncrement;
    /// <summary>
    /// Taken from the -chess-server argument in Awake and dropped as soon as ServerUrl is assigned,
    /// so a typed address wins from then on.
    /// </summary>
    string _overrideUrl;

    // The server the app shipped with. It speaks wss, so moves on the way to a game and names on the
    // way to the leaderboard are unreadable on the network between. As long as a studio needs the LAN
    // address it holds the PlayerPref below, and that beats this.
    public const string DefaultServerUrl = "wss://game-server.example";
    // Typed as the address itself, this looks for the server on the local network.
    public const string LanServer = "lan";
    /// <summary>
    /// UDP port the discovery query is sent to, on every target address.
    /// </summary>
    const int DiscoveryPort = 8788;
    /// <summary>
    /// Cache of the last discovered server address, shared by Connect and QueryAsync. Connect
    /// clears it after a failed connection so the next attempt searches again.
    /// </summary>
    string _foundUrl;

    /// <summary>
    /// The getter returns the override first, then the stored preference. An empty result makes
    /// Connect and QueryAsync fall back to DefaultServerUrl.
    /// </summary>
    public string ServerUrl
    {
        get { return _overrideUrl ?? PlayerPrefs.GetString(ServerPref, ""); }
        set
        {
            _overrideUrl = null;
            // Stored trimmed, so an address pasted with surrounding spaces still equals LanServer
            // or parses as a Uri.
            PlayerPrefs.SetString(ServerPref, value.Trim());
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// PlayerPrefs keys for the server address and the player identity. They persist across
    /// launches.
    /// </summary>
    const string ServerPref = "chess.server";
    const string PlayerIdPref = "chess.player.id";
    const string PlayerKeyPref = "chess.player.key";
    const string PlayerNamePref = "chess.player.name";
    public string PlayerId { get; private set; }
    /// <summary>
    /// 32 hex characters made in LoadIdentity. It is sent as key in every hello together with
    /// PlayerId.
    /// </summary>
    string _playerKey;
    /// <summary>
    /// Sent in every hello.
    /// </summary>
    const int Protocol = 1;
    // On a device your name travels with you. Change it and the server is told next time you connect.
    // Signed in to a Meta account, that account's name is used, so nothing that can be typed into
    // PlayerPrefs decides whose name goes on the board.
    public string PlayerName
    {
        get
        {
            // A signed-in account name overrides the stored one. The setter below does nothing in
            // that case.
            if (ChessMetaAccount.SignedIn) return ChessMetaAccount.Name;
            return PlayerPrefs.GetString(PlayerNamePref, "");
        }
        set
        {
            if (ChessMetaAccount.SignedIn) return;
            // Keeps letters, digits, space, hyphen, dot and underscore. For example "Al <3 chess!"
            // becomes "Al 3 chess".
            value = new string((value ?? "").Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '.' || c == '_').ToArray());
            // Cut to MaxNameLength, so a 25-character name keeps its first 20 characters.
            if (value.Length > MaxNameLength) value = value.Substring(0, MaxNameLength);
            // An unchanged name neither saves nor reschedules the profile load.
            if (value == PlayerName) return;
            PlayerPrefs.SetString(PlayerNamePref, value);
            PlayerPrefs.Save();
            // The keyboard closes before the name is final, and every letter so far set it again.
            _profileDueAt = Time.unscaledTime + 1.5f;
        }
    }
    public const int MaxNameLength = 20;
    /// <summary>
    /// Set by HandleStanding: true after a "profile" or "rating" reply, false after "guest".
    /// </summary>
    public bool HasProfile { get; private set; }
    public int Rating { get; private set; }
    public int Rank { get; private set; }
    public int Games { get; private set; }
    public int Wins { get; private set; }
    public int Losses { get; private set; }
    public int Draws { get; private set; }
    /// <summary>
    /// For example, a name of "Kim" with rating 1500, rank 12 and 10 games gives "Kim  ·  rating
    /// 1500  ·  #12  ·  6W 3L 1D". With 0 games, the tail reads "no rated games yet".
    /// </summary>
    public string ProfileLine
    {
        get
        {
            string name = string.IsNullOrWhiteSpace(PlayerName) ? "Player" : PlayerName.Trim();
            if (!HasProfile) return name + "  ·  rating not loaded";
            string line = $"{name}  ·  rating {Rating}";
            if (Rank > 0) line += $"  ·  #{Rank}";
            return Games <= 0 ? line + "  ·  no rated games yet" : line + $"  ·  {Wins}W {Losses}L {Draws}D";
        }
    }

    [Serializable] public class LeaderEntry
    {
        public string name; public int rank; public int rating;
        public int games; public int wins; public int losses; public int draws;
    }
    [Serializable] public class HistoryEntry
    {
        public long id; public string color; public string opponent; public string outcome;
        public string result; public string reason; public string date;
        public int opponentRating; public int plies; public int delta;
        public float minutes; public float increment; public bool rated;
    }

    public enum ListKind { None, Leaderboard, History }
    public ListKind ListShown { get; private set; } = ListKind.None;
    public LeaderEntry[] Leaders { get; private set; } = Array.Empty<LeaderEntry>();
    public HistoryEntry[] History { get; private set; } = Array.Empty<HistoryEntry>();
    public string ListStatus { get; private set; } = "";
    /// <summary>
    /// Below zero means no profile load is pending. Otherwise Update starts LoadProfile once
    /// unscaled time reaches this value and no load is already running.
    /// </summary>
    float _profileDueAt = -1f;
    /// <summary>
    /// Raised on every list request, so a reply that does not match the latest number is dropped.
    /// </summary>
    int _listRequest;
    /// <summary>
    /// Stops Update from starting a second profile query while one is still in flight.
    /// </summary>
    bool _profileLoading;

    ChessGameController Controller
    {
        get { return ChessGameController.Instance; }
    }

    void Awake()
    {
        Instance = this;
        var args = Environment.GetCommandLineArgs();
        int s = Array.IndexOf(args, "-chess-server");
        if (s >= 0 && s + 1 < args.Length) _overrideUrl = args[s + 1];
        // Started after a 3-second delay through Invoke.
        if (args.Contains("-chess-quickmatch")) Invoke(nameof(QuickMatch), 3f);
        s = Array.IndexOf(args, "-chess-online-list");
        // The value "history" opens the history list. Any other value opens the leaderboard, 2
        // seconds after start.
        if (s >= 0 && s + 1 < args.Length) Invoke(args[s + 1] == "history" ? nameof(LoadHistory) : nameof(LoadLeaderboard), 2f);
        LoadIdentity();
        // The board keeps running as the user watches, selects something or puts the headset down.
        Application.runInBackground = true;
    }

    void OnApplicationFocus(bool focused)
    {
        // On desktop, the frame rate drops to 10 while unfocused and goes back to the platform
        // default (-1) on focus. Mobile frame rates are left alone.
        if (!Application.isMobilePlatform) Application.targetFrameRate = focused ? -1 : 10;
    }

    void Start()
    {
        // Runs after Awake, so LoadIdentity has already filled PlayerId and the key before any
        // rejoin sends a hello.
        TryResume();
    }

    // A socket is dropped after 65 seconds away. If the game began recently this client may still
    // hold its token and can take its seat straight back.
    const string ResumePref = "chess.online.resume";
    /// <summary>
    /// True while a game saved before the app restarted is being rejoined. It decides between
    /// Offline and Over on failure, and keeps the error and connection-lost handlers from resetting
    /// the attempt.
    /// </summary>
    bool _resuming;
    /// <summary>
    /// The saved timestamp is renewed every 10 seconds of play, so it stays well inside the
    /// 65-second window TryResume accepts.
    /// </summary>
    const float ResumeRefreshSeconds = 10f;
    float _resumeSavedAt = -1f;

    /// <summary>
    /// Each frame does three jobs: refreshing the resume record, starting a due profile load, and
    /// driving the reconnect retries.
    /// </summary>
    void Update()
    {
        if (State == Phase.Playing && _socket != null && _token != null
            && Time.unscaledTime - _resumeSavedAt > ResumeRefreshSeconds) SaveResume();
        if (_profileDueAt >= 0f && Time.unscaledTime >= _profileDueAt && !_profileLoading)
        { _profileDueAt = -1f; LoadProfile(); }
        // Retries run only while a reconnect window is open and no socket exists. A connection in
        // progress holds _socket and so pauses them.
        if (_reconnectUntil < 0f || _socket != null) return;
        if (Time.unscaledTime > _reconnectUntil)
        {
            _reconnectUntil = -1f;
            bool resume = _resuming;
            ClearResume();
            // A failed resume returns to Offline, while a game lost mid-play ends as Over. Both
            // tell the controller through EndOnline.
            State = resume ? Phase.Offline : Phase.Over;
            StatusText = resume ? "Your online game could not be rejoined." : "Could not reconnect to the game.";
            Controller?.EndOnline(StatusText, null, null, false);
            return;
        }
        if (Time.unscaledTime >= _nextRetry)
        {
            // Retries every 3 seconds. The reconnecting flag keeps State unchanged and makes
            // Connect fail silently, so only this deadline ends the attempts.
            _nextRetry = Time.unscaledTime + 3f;
            Connect(new Message { t = "rejoin", code = _gameCode, token = _token }, reconnecting: true);
        }
    }

    const string NotOwnedText = "Online play needs Gambit from the Meta Horizon Store on this Meta account.";

    /// <summary>
    /// Thrown by HelloAsync. Connect and LoadList catch it to show its fixed text instead of a
    /// network error.
    /// </summary>
    sealed class OnlineRefused : Exception
    {
        public OnlineRefused() : base(NotOwnedText) { }
    }

    /// <summary>
    /// Throws only when sign-in fails and ChessMetaAccount reports NotOwned. Any other sign-in
    /// failure still builds a hello, without proof fields.
    /// </summary>
    async Task<Message> HelloAsync()
    {
        if (!await ChessMetaAccount.SignInAsync() && ChessMetaAccount.NotOwned) throw new OnlineRefused();
        var hello = new Message { t = "hello", protocol = Protocol, player = PlayerId, key = _playerKey, name = PlayerName.Trim() };
        // Vouched for only on the Quest, and only by this build. Everyone else keeps the old name.
        string proof = await ChessMetaAccount.ProofAsync();
        if (proof != null) { hello.metaUser = ChessMetaAccount.UserId; hello.metaProof = proof; }
        return hello;
    }

    /// <summary>
    /// Loads or creates the player identity. It must run before any hello, since HelloAsync sends
    /// PlayerId and _playerKey.
    /// </summary>
    void LoadIdentity()
    {
        PlayerId = PlayerPrefs.GetString(PlayerIdPref, "");
        _playerKey = PlayerPrefs.GetString(PlayerKeyPref, "");
        // A stored id that is not a GUID, or a key shorter than 32 characters, causes both to be
        // replaced.
        if (!Guid.TryParse(PlayerId, out _) || _playerKey.Length < 32)
        {
            // Mint the pair together, so identity and proof always stay a matching set.
            PlayerId = Guid.NewGuid().ToString();
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // 16 random bytes, each written as two lowercase hex digits (0x0A becomes "0a"), give
            // the 32-character key.
            _playerKey = string.Concat(bytes.Select(b => b.ToString("x2")));
            PlayerPrefs.SetString(PlayerIdPref, PlayerId);
            PlayerPrefs.SetString(PlayerKeyPref, _playerKey);
        }
        if (string.IsNullOrWhiteSpace(PlayerName))
        {
            // A name before the player has typed one, so the board has something to show.
            string who = ChessPlatform.IsVr ? "Quest" : ChessPlatform.IsPhone ? "Mobile" : "Player";
            // Random.Range with integers excludes its upper bound, so the suffix runs from 1000 to
            // 9999, for example "Mobile 4821".
            PlayerPrefs.SetString(PlayerNamePref, $"{who} {UnityEngine.Random.Range(1000, 10000)}");
        }
        // One Save covers the new id, the key and the default name.
        PlayerPrefs.Save();
    }

    // The desktop and phone clients speak the same WebSocket protocol to the same server.
    ClientWebSocket _socket;
    /// <summary>
    /// Cancelled by CloseSocket. That makes ReceiveLoop end through its cancellation branch without
    /// reporting a lost connection.
    /// </summary>
    CancellationTokenSource _cts;
    /// <summary>
    /// Allows one send at a time across every socket, because ClientWebSocket does not accept
    /// overlapping sends.
    /// </summary>
    readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Taken from the last "state" message. They are the seat credentials sent in "rejoin" and
    /// written by SaveResume.
    /// </summary>
    string _token, _gameCode;
    /// <summary>
    /// Unscaled time after which reconnecting stops. Below zero means no reconnect is underway.
    /// </summary>
    float _reconnectUntil = -1f;

    void OnDestroy()
    {
        CloseSocket();
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Replaced in OnState. "Guest" is used whenever the server sends no name.
    /// </summary>
    string _opponentName = "Guest";
    // 0 when the server has nothing confident to report, so there is no number to show.
    int _opponentRating;
    public string OpponentName { get { return _opponentName; } }
    public int OpponentRating { get { return _opponentRating; } }

    public void QuickMatch()
    {
        // Like CreateGame and JoinGame, this only fills the request type. Begin adds the time
        // control.
        Begin(new Message { t = "quick" }, "Looking for an opponent…");
    }

    public void CreateGame()
    {
        Begin(new Message { t = "create" }, "Creating a game…");
    }

    public void JoinGame(string code)
    {
        // For example, " 0427 " is trimmed and accepted, while "427" or "04a7" sets the hint and
        // sends nothing.
        code = (code ?? "").Trim();
        if (code.Length != 4 || !code.All(char.IsDigit))
        {
            StatusText = "Enter the 4-digit code your opponent sees.";
            return;
        }
        Begin(new Message { t = "join", code = code }, "Joining game " + code + "…");
    }

    /// <summary>
    /// Silently ignored unless CanStart. The time control comes from the clock's selection, or the
    /// TimeControls entry at index 3 when no clock exists.
    /// </summary>
    void Begin(Message request, string status)
    {
        if (!CanStart) return;
        var tc = ChessClock.Instance != null ? ChessClock.Instance.Selected : ChessClock.TimeControls[3];
        request.minutes = tc.Minutes;
        request.increment = tc.IncrementSeconds;
        StatusText = status;
        Connect(request);
    }

    public bool CanStart
    {
        get { return State == Phase.Offline || State == Phase.Over; }
    }

    public void Resign()
    {
        // Only sends the request. The result arrives later as an "end" message handled by Finish.
        if (State == Phase.Playing) Send(new Message { t = "resign" });
    }

    /// <summary>
    /// Raised from OnState only when a match begins while this client was in Waiting. Its text
    /// comes from MatchLine.
    /// </summary>
    public event Action<string> MatchFound;

    /// <summary>
    /// The socket is captured before the fields are reset. The final check then closes it only if
    /// no new connection replaced it during the awaited "leave" send.
    /// </summary>
    public async void Leave()
    {
        var socket = _socket;
        bool playing = State == Phase.Connecting || State == Phase.Waiting || State == Phase.Playing;
        State = Phase.Offline;
        Code = "";
        _token = null;
        _reconnectUntil = -1f;
        ClearResume();
        if (playing) StatusText = "Left the online game.";
        if (socket != null && socket.State == WebSocketState.Open) await SendAsync(socket, new Message { t = "leave" }); // best effort on the way out
        if (_socket == socket) CloseSocket();
    }

    public void SendMove(string uci)
    {
        // Moves made outside Playing are dropped. The server's echo arrives as a "move" message.
        if (State == Phase.Playing) Send(new Message { t = "move", uci = uci });
    }

    /// <summary>
    /// Closes any old connection, resolves the address, connects with an 8-second limit, and sends
    /// hello and then the first request. It then stays inside ReceiveLoop for the connection's
    /// whole life.
    /// </summary>
    async void Connect(Message first, bool reconnecting = false)
    {
        // Cancels the previous connection's token, so its receive loop stops without reporting a
        // lost connection.
        CloseSocket();
        if (!reconnecting) State = Phase.Connecting;
        var socket = new ClientWebSocket();
        var cts = new CancellationTokenSource();
        // Stored before any await. Every later check compares against this local socket to notice
        // a Leave or a newer Connect.
        _socket = socket;
        _cts = cts;
        // "wss://host" or "ws://host", or "lan" to look for the server on the network.
        var url = ServerUrl;
        if (string.IsNullOrEmpty(url)) url = DefaultServerUrl;
        try
        {
            if (url.Equals(LanServer, StringComparison.OrdinalIgnoreCase))
            {
                if (_foundUrl == null && !reconnecting) StatusText = "Looking for the chess server on your network…";
                // Discovery runs only when no address is cached, and it uses this connection's
                // token, so CloseSocket also stops the search.
                if (_foundUrl == null) _foundUrl = await DiscoverAsync(cts.Token);
                if (_socket != socket) return; // gave up while searching
                url = _foundUrl ?? throw new Exception("No chess server answered on this network. Is it running on the Mac?");
            }
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
            {
                // Linked to the connection token, so the attempt ends after 8 seconds or when
                // CloseSocket cancels, whichever comes first.
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                await socket.ConnectAsync(new Uri(url), timeout.Token);
            }
        }
        catch (Exception e)
        {
            if (_socket != socket) return; // closed or replaced while connecting
            CloseSocket();
            _foundUrl = null; // the next try may find a different one
            // A failed retry leaves State and status untouched. Update tries again until the
            // reconnect window ends.
            if (reconnecting) return;
            State = Phase.Offline;
            // LAN failures show only the innermost message, which already explains itself. Other
            // failures also name the address that was tried.
            StatusText = url.Equals(LanServer, StringComparison.OrdinalIgnoreCase)
                ? Short(e)
                : "Could not reach the server (" + url + "). " + Short(e);
            return;
        }

        if (_socket != socket) return; // replaced or aborted while connecting
        Message hello;
        try { hello = await HelloAsync(); }
        catch (OnlineRefused refused) { CloseSocket(); State = Phase.Offline; StatusText = refused.Message; return; }
        if (_socket != socket) return;
        // The hello goes first on purpose, so the server knows the player before the create, join,
        // quick or rejoin request.
        await SendAsync(socket, hello);
        await SendAsync(socket, first);
        await ReceiveLoop(socket, cts.Token);
    }

    /// <summary>
    /// Appends each read to one buffer until EndOfMessage. Reads are at most 8192 bytes, so a
    /// 20000-byte message needs at least three. It returns null on a close frame.
    /// </summary>
    static async Task<Message> ReceiveAsync(ClientWebSocket socket, byte[] buffer, CancellationToken token)
    {
        using var stream = new System.IO.MemoryStream();
        WebSocketReceiveResult part;
        do
        {
            part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            if (part.MessageType == WebSocketMessageType.Close) return null;
            stream.Write(buffer, 0, part.Count);
        } while (!part.EndOfMessage);
        return JsonUtility.FromJson<Message>(Encoding.UTF8.GetString(stream.ToArray()));
    }

    async Task ReceiveLoop(ClientWebSocket socket, CancellationToken token)
    {
        var buffer = new byte[8192];
        try
        {
            // Each message is handled in the order it arrives, one at a time, because the next
            // read waits for Handle to return.
            while (socket.State == WebSocketState.Open)
            {
                var msg = await ReceiveAsync(socket, buffer, token);
                // Stops on a close frame, or when Connect or CloseSocket has made another socket
                // current.
                if (msg == null || _socket != socket) break;
                Handle(msg);
            }
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // Closed deliberately (Leave, or a replacement connection).
            return;
        }
        catch (Exception ex)
        {
            Debug.Log("Chess online: connection lost: " + ex.Message);
        }

        // Only the connection that is still current reports the loss. A replaced one ends quietly.
        if (_socket == socket) OnConnectionLost();
    }

    /// <summary>
    /// A lost game in play opens a reconnect window. Repeated losses keep the first deadline
    /// instead of extending it, and the first retry comes after 1 second.
    /// </summary>
    void OnConnectionLost()
    {
        CloseSocket();
        if (State == Phase.Playing && _token != null)
        {
            if (_reconnectUntil < 0f) _reconnectUntil = Time.unscaledTime + ReconnectSeconds;
            _nextRetry = Time.unscaledTime + 1f;
            StatusText = "Connection lost. Reconnecting…";
            Controller?.ShowStatus(StatusText);
        }
        else if (State != Phase.Over && !(State == Phase.Connecting && _resuming))
        {
            State = Phase.Offline;
            StatusText = "Disconnected from the server.";
        }
    }
    const float ReconnectSeconds = 55f; // a minute is what the server gives a player to return
    /// <summary>
    /// Unscaled time of the next rejoin attempt, read by Update.
    /// </summary>
    float _nextRetry;

    public void RefreshProfile()
    {
        // Zero is always due, so the next Update starts the load, unless one is already running.
        _profileDueAt = 0f;
    }

    public void LoadLeaderboard() { LoadList(ListKind.Leaderboard); }
    public void LoadHistory() { LoadList(ListKind.History); }
    public void CloseList() { ListShown = ListKind.None; }

    /// <summary>
    /// Each call takes a new number. For example, a leaderboard request (1) followed quickly by a
    /// history request (2) ignores request 1 even if its reply arrives last.
    /// </summary>
    async void LoadList(ListKind kind)
    {
        int request = ++_listRequest;
        ListShown = kind;
        ListStatus = "Loading…";
        try
        {
            var reply = kind == ListKind.Leaderboard
                ? await QueryAsync(new Message { t = "leaderboard" }, "leaderboard")
                : await QueryAsync(new Message { t = "history" }, "history");
            if (request != _listRequest) return; // an older request arrived late
            // A server error replaces the status text and leaves the previous entries in place.
            if (reply.t == "error") { ListStatus = reply.message; return; }
            if (kind == ListKind.Leaderboard) Leaders = reply.leaders ?? Array.Empty<LeaderEntry>();
            else History = reply.history ?? Array.Empty<HistoryEntry>();
            int count = kind == ListKind.Leaderboard ? Leaders.Length : History.Length;
            // An empty list gets a kind-specific message, and a filled list clears the status.
            ListStatus = count > 0 ? "" : kind == ListKind.Leaderboard ? "No rated games yet." : "You have not played online yet.";
        }
        catch (Exception e)
        {
            // A refused account shows its own text. A stale request's failure changes nothing.
            if (request == _listRequest) ListStatus = e is OnlineRefused ? e.Message : "Could not reach the server. " + Short(e);
        }
    }

    async void LoadProfile()
    {
        _profileLoading = true;
        // The reply is discarded here because QueryAsync already applies any "profile" or "guest"
        // message through HandleStanding.
        try { await QueryAsync(new Message { t = "profile" }, "profile"); }
        catch (Exception e) { Debug.Log("Chess online: profile: " + Short(e)); }
        finally { _profileLoading = false; }
    }

    public static string Describe(LeaderEntry p)
    {
        // For example: "3.  Kim  ·  1620  ·  12W 5L 2D".
        return $"{p.rank}.  {p.name}  ·  {p.rating}  ·  {p.wins}W {p.losses}L {p.draws}D";
    }

    // An untimed game has no clock, so only a timed game's minutes and increment are named.
    static string TimeControlName(float minutes, float increment)
    {
        // For example, 5 and 3 give "5 + 3 min" and 0.5 and 0 give "0.5 + 0 min", while 0 minutes
        // gives "no clock".
        return minutes <= 0f ? "no clock" : $"{minutes:0.##} + {increment:0.##} min";
    }

    public static string Describe(HistoryEntry g)
    {
        // Any outcome other than "win" or "loss" is shown as Draw.
        string outcome = g.outcome == "win" ? "Won" : g.outcome == "loss" ? "Lost" : "Draw";
        string opp = g.opponentRating > 0 ? $"{g.opponent} ({g.opponentRating})" : g.opponent;
        // Rated games show the change with its sign, such as +12, -8 or ±0.
        string change = g.rated ? g.delta.ToString("+0;-0;±0") : "unrated";
        // The date is shown in local time as month and day. A date that does not parse leaves the
        // field empty.
        string date = DateTime.TryParse(g.date, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t.ToLocalTime().ToString("MMM d") : "";
        return outcome + " vs " + opp + "  ·  " + g.reason + "  ·  " + change + "  ·  " + date;
    }

    // One request on its own connection, for the menus.
    async Task<Message> QueryAsync(Message request, string replyType)
    {
        // The 10-second deadline covers discovery, the connection and every receive. HelloAsync
        // and the sends do not take this token.
        using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
        {
            var token = deadline.Token;
            var url = ServerUrl;
            if (string.IsNullOrEmpty(url)) url = DefaultServerUrl;
            if (url.Equals(LanServer, StringComparison.OrdinalIgnoreCase))
                url = _foundUrl ?? (_foundUrl = await DiscoverAsync(token) ?? throw new Exception("No chess server answered on this network."));
            using (var socket = new ClientWebSocket())
            {
                await socket.ConnectAsync(new Uri(url), token);
                var helloMsg = await HelloAsync();
                await SendAsync(socket, helloMsg);
                await SendAsync(socket, request);
                var buffer = new byte[8192];
                try
                {
                    for (;;)
                    {
                        var reply = await ReceiveAsync(socket, buffer, token)
                            ?? throw new Exception("The server closed the connection.");
                        // A standing is taken in on the way, whatever reply was asked for.
                        if (reply.t == "profile" || reply.t == "guest") HandleStanding(reply);
                        // Messages of other types are skipped until the awaited type or an "error"
                        // arrives, or the deadline cancels the receive.
                        if (reply.t == replyType || reply.t == "error") return reply;
                    }
                }
                finally
                {
                    // The close is started without waiting for it before the using block disposes
                    // the socket.
                    if (socket.State == WebSocketState.Open)
                        socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
            }
        }
    }

    /// <summary>
    /// Applies the player's rating data, whichever connection it arrived on.
    /// </summary>
    void HandleStanding(Message msg)
    {
        switch (msg.t)
        {
            case "profile":
                HasProfile = true;
                Rating = msg.rating;
                Rank = msg.rank;
                Games = msg.games;
                Wins = msg.wins;
                Losses = msg.losses;
                Draws = msg.draws;
                break;

            case "guest":
                HasProfile = false;
                Debug.Log("Chess online: " + msg.message);
                break;

            case "rating":
                // A "rating" message carries the same numbers as a profile, so it is relabelled
                // and run through the "profile" case first.
                msg.t = "profile";
                HandleStanding(msg);
                if (msg.rated && State == Phase.Over)
                {
                    // After a finished rated game the change is appended to the result, for
                    // example "... You win! Rating 1512 (+12).".
                    StatusText += $" Rating {msg.rating} ({msg.delta:+0;-0;±0}).";
                    Controller?.ShowStatus(StatusText);
                }
                break;
        }
    }

    void Handle(Message msg)
    {
        if (msg == null) return;
        switch (msg.t)
        {
            case "waiting":
                State = Phase.Waiting;
                Code = msg.code;
                // Waiting covers both cases. A private game shows its code to share, while a
                // public one shows the time control being searched for.
                PrivateGame = msg.status == "private";
                // Kept so MatchLine can tell whether the server matched a different time control
                // than the one waited for.
                _waitMinutes = msg.minutes;
                _waitIncrement = msg.increment;
                StatusText = PrivateGame
                    ? "Game code " + msg.code + ". Tell your opponent to join with it."
                    : "Looking for an opponent (" + TimeControlName(msg.minutes, msg.increment) + ")…";
                break;

            case "state":
                OnState(msg);
                break;

            case "move":
                // A move this copy cannot apply means it is out of step, so it asks the server for the game again.
                if (State != Phase.Playing || Controller == null) break;
                if (!Controller.ApplyOnlineMove(msg.uci, msg.ply)) Send(new Message { t = "sync" });
                // The clock is synced from the move message even when the move itself could not be
                // applied.
                SyncClock(msg.white, msg.black, msg.running);
                break;

            case "opponent":
                StatusText = msg.connected
                    ? OpponentLine()
                    : "Your opponent lost their connection. They have a minute to come back.";
                // On reconnect, the controller's own turn line is restored. On disconnect, the
                // warning is shown on the board.
                if (msg.connected) Controller?.RefreshTurnStatus(); else Controller?.ShowStatus(StatusText);
                break;

            case "end":
                // An empty running value stops both clocks at the server's final times.
                SyncClock(msg.white, msg.black, "");
                Finish(msg.result, msg.reason);
                break;

            case "profile":
            case "guest":
            case "rating":
                HandleStanding(msg);
                break;

            case "error":
                StatusText = msg.message;
                // An error during a fresh connection ends it. During a reconnect window it ends the
                // rejoin, as Offline for a resume and as Over otherwise. During play it is only shown.
                if (State == Phase.Connecting && !_resuming)
                {
                    State = Phase.Offline;
                    CloseSocket();
                }
                else if (_reconnectUntil >= 0f)
                {
                    _reconnectUntil = -1f;
                    State = _resuming ? Phase.Offline : Phase.Over;
                    ClearResume();
                    CloseSocket();
                    Controller?.EndOnline(msg.message, null, null, false);
                }
                else if (State == Phase.Playing)
                    Controller?.ShowStatus(msg.message);
                break;
        }
    }

    /// <summary>
    /// Handles the server's full game picture, which seats this client both at the start of a game
    /// and after every rejoin.
    /// </summary>
    void OnState(Message msg)
    {
        var controller = Controller;
        var clock = ChessClock.Instance;
        if (controller == null) return;

        // Being seated ends any reconnect window, so Update stops retrying.
        _reconnectUntil = -1f;
        _token = msg.token;
        _gameCode = msg.code;
        Code = msg.code;

        var color = msg.color == "black" ? Player.Black : Player.White;
        var history = msg.moves ?? Array.Empty<string>();

        // The same list this phone has already played through. A welcome after a dropped socket repeats
        // it, and that should leave the board, the move log and the clock exactly where the player left
        // them. Re-running the clock instead would wipe whatever was left of their last countdown.
        bool sameRejoin = controller.IsOnline && controller.OnlineColor == color
            && controller.MoveHistory.SequenceEqual(history);
        // Only a game entered from Waiting counts as a new match for MatchFound. Rejoins and
        // direct seating do not.
        bool newMatch = State == Phase.Waiting && msg.status != "over";

        // The opponent's name and rating, for the status lines.
        bool isWhite = color == Player.White;
        string who = isWhite ? msg.blackName : msg.whiteName;
        _opponentName = string.IsNullOrEmpty(who) ? "Guest" : who;
        // Zero when the server sends no rating, and the status lines then omit the number.
        _opponentRating = isWhite ? msg.blackRating : msg.whiteRating;

        if (!sameRejoin)
        {
            // The time control is set before StartOnlineGame, so the board starts under the
            // server's clock settings.
            clock?.SetOnlineTimeControl(msg.minutes, msg.increment);
            controller.StartOnlineGame(color, history);
        }
        // Clocks are resynced on every state message, including a same-position rejoin.
        SyncClock(msg.white, msg.black, msg.running);

        if (msg.status == "over")
        {
            // A rejoin into a finished game goes straight to Finish without entering Playing.
            Finish(msg.result, msg.reason);
            return;
        }

        State = Phase.Playing;
        _resuming = false;
        // Records the code and token, so a restart within 65 seconds can rejoin.
        SaveResume();
        StatusText = msg.opponentConnected ? OpponentLine() : "Your opponent lost their connection. They have a minute to come back.";
        if (sameRejoin) controller.RefreshTurnStatus(); // keep the turn indicator and any live warning
        if (newMatch) MatchFound?.Invoke(MatchLine(msg, color));
    }

    /// <summary>
    /// Below zero until a "waiting" message arrives. MatchLine then adds no explanation.
    /// </summary>
    float _waitMinutes = -1f;

    // Explains the time control when it is not the one asked for, which is the case worth explaining.
    string MatchLine(Message msg, Player color)
    {
        string who = _opponentName + (_opponentRating > 0 ? $" ({_opponentRating})" : "");
        string line = "You play " + color.ToString().ToLowerInvariant() + " against " + who
            + ", " + TimeControlName(msg.minutes, msg.increment) + ".";
        if (!PrivateGame && _waitMinutes >= 0f && (msg.minutes != _waitMinutes || msg.increment != _waitIncrement))
            line += "\nNobody was waiting for " + TimeControlName(_waitMinutes, _waitIncrement) + ", so you were matched with another time.";
        return line;
    }

    string OpponentLine()
    {
        // For example: "Playing White against Kim (1500). Game 0427.".
        return $"Playing {Controller?.OnlineColor} against {_opponentName}{(_opponentRating > 0 ? $" ({_opponentRating})" : "")}. Game {Code}.";
    }

    /// <summary>
    /// Ends the game locally and clears the token and resume record, so nothing tries to rejoin a
    /// finished game.
    /// </summary>
    void Finish(string result, string reason)
    {
        State = Phase.Over;
        _token = null;
        _reconnectUntil = -1f;
        ClearResume();
        var controller = Controller;
        Player? mine = controller != null ? controller.OnlineColor : null;
        // "1-0" means White won and "0-1" means Black won. Any other result means no winner, and a
        // null loser too.
        Player? winner = result == "1-0" ? Player.White : result == "0-1" ? Player.Black : (Player?)null;
        Player? loser = winner.HasValue ? (winner.Value == Player.White ? Player.Black : Player.White) : (Player?)null;

        string message;
        switch (reason)
        {
            case "checkmate": message = $"Checkmate. {winner} wins."; break;
            // For example, reason "time" with result "0-1" gives "White ran out of time. Black
            // wins.".
            case "time": message = $"{loser} ran out of time. {winner} wins."; break;
            case "resign": message = $"{loser} resigned. {winner} wins."; break;
            case "abandoned": message = $"{loser} left the game. {winner} wins."; break;
            case "aborted": message = "Game called off: White did not make a first move."; break;
            // Any other reason is read as a draw and named in the text.
            default: message = "Draw by " + reason + "."; break;
        }
        if (mine.HasValue && winner.HasValue) message += winner.Value == mine.Value ? " You win!" : " You lose.";
        StatusText = message;
        // A loser is passed only for a timeout. The last argument marks a draw, which excludes
        // aborted games.
        if (controller != null) controller.EndOnline(message, reason == "time" ? loser : null, winner, winner == null && reason != "aborted");
    }

    void SyncClock(long whiteMs, long blackMs, string running)
    {
        // The server sends milliseconds, so 90500 becomes 90.5 seconds. A value other than "white"
        // or "black" runs neither clock.
        Player? side = running == "white" ? Player.White : running == "black" ? Player.Black : (Player?)null;
        ChessClock.Instance?.SyncOnline(whiteMs / 1000f, blackMs / 1000f, side);
    }

    static async Task<string> DiscoverAsync(CancellationToken token)
    {
        // A query can go unanswered, so ask up to four times unless the caller gives up first.
        using (var udp = new UdpClient(0) { EnableBroadcast = true })
        {
            var query = Encoding.ASCII.GetBytes("CHESS3D?");
            var targets = new System.Collections.Generic.List<IPEndPoint>
            {
                new IPEndPoint(IPAddress.Loopback, DiscoveryPort),
                new IPEndPoint(IPAddress.Broadcast, DiscoveryPort),
            };
            var net = LocalAddress();
            if (net != null)
            {
                var bytes = net.GetAddressBytes();
                // Replaces the last byte with 255, so a.b.c.23 becomes a.b.c.255.
                bytes[3] = 255;
                targets.Add(new IPEndPoint(new IPAddress(bytes), DiscoveryPort));
            }

            // One pending receive is shared across every round. It is replaced only after a reply
            // has been read.
            var receive = udp.ReceiveAsync();
            for (int attempt = 0; attempt < 4 && !token.IsCancellationRequested; attempt++)
            {
                foreach (var target in targets)
                {
                    // A send error to one target is ignored, so the other targets are still tried.
                    try { await udp.SendAsync(query, query.Length, target); } catch (SocketException) { }
                }
                // Each round waits 700 ms, so with no reply the search gives up after about 2.8
                // seconds.
                var deadline = Task.Delay(700, token);
                // One socket, so a reply from the previous attempt is still welcome here.
                while (await Task.WhenAny(receive, deadline) == receive)
                {
                    var response = receive.Result;
                    var text = Encoding.ASCII.GetString(response.Buffer);
                    // The prefix is 8 characters, so the port starts at index 8. A reply with any
                    // other text is skipped.
                    if (text.StartsWith("CHESS3D ") && int.TryParse(text.Substring(8), out int wsPort))
                        return $"ws://{response.RemoteEndPoint.Address}:{wsPort}";
                    receive = udp.ReceiveAsync();
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Connecting a UDP socket only selects a route, which reveals the local IPv4 address of the
    /// interface that would be used. It returns null if that fails.
    /// </summary>
    static IPAddress LocalAddress()
    {
        try
        {
            using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                probe.Connect("8.8.8.8", 53); // no packet is sent
                return ((IPEndPoint)probe.LocalEndPoint).Address;
            }
        }
        catch (SocketException) { return null; }
    }

    void CloseSocket()
    {
        // _socket is cleared before cancelling, so any loop that wakes up already sees that it is
        // no longer current.
        var socket = _socket;
        _socket = null;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        socket?.Dispose();
    }

    void Send(Message message)
    {
        // The send is started without waiting for it, on whatever socket is current. Failures are
        // logged inside SendAsync.
        if (_socket != null) SendAsync(_socket, message);
    }

    async Task SendAsync(ClientWebSocket socket, Message message)
    {
        // The message is serialized before taking the lock, so the lock covers only the socket
        // write.
        var bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(message));
        await _sendLock.WaitAsync();
        try
        {
            // A socket that is no longer open is skipped without an error.
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Debug.Log("Chess online: send failed: " + ex.Message);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Returns the innermost exception's message, which is often more specific than the wrapper's.
    /// </summary>
    static string Short(Exception ex)
    {
        while (ex.InnerException != null) ex = ex.InnerException;
        return ex.Message;
    }

    /// <summary>
    /// One class carries every message in both directions. Each message fills only the fields it
    /// uses.
    /// </summary>
    [Serializable] class Message
    {
        public string t, code, color, status, uci, result, reason, message, token, running;
        public string[] moves;
        public int protocol, ply;
        public float minutes, increment;
        public long white, black;
        public bool opponentConnected, connected;
        public string player, key, name;
        public string whiteName, blackName;
        public string metaUser, metaProof;
        public int rating, delta, rank, games, wins, losses, draws;
        public int whiteRating, blackRating;
        public bool rated;
        public LeaderEntry[] leaders;
        public HistoryEntry[] history;
    }

    /// <summary>
    /// The record holds three space-separated parts: code, token and save time in Unix seconds. A
    /// malformed record is ignored, and one older than 65 seconds is deleted.
    /// </summary>
    void TryResume()
    {
        var parts = PlayerPrefs.GetString(ResumePref, "").Split(' ');
        if (parts.Length != 3 || !long.TryParse(parts[2], out long saved)) return;
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - saved > 65f)
        {
            ClearResume();
            return;
        }
        _gameCode = parts[0];
        _token = parts[1];
        _resuming = true;
        State = Phase.Connecting;
        StatusText = "Rejoining your online game…";
        // Opens the same 55-second window as a dropped connection, so Update keeps retrying every
        // 3 seconds if this first attempt fails.
        _reconnectUntil = Time.unscaledTime + ReconnectSeconds;
        _nextRetry = Time.unscaledTime + 3f;
        Connect(new Message { t = "rejoin", code = _gameCode, token = _token }, reconnecting: true);
    }

    void SaveResume()
    {
        _resumeSavedAt = Time.unscaledTime;
        // Same three-part format that TryResume parses.
        SetPref(ResumePref, $"{_gameCode} {_token} {DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
    }

    void ClearResume()
    {
        // Also ends resume mode, so later failures are treated as an ordinary lost game.
        _resuming = false;
        if (PlayerPrefs.HasKey(ResumePref)) SetPref(ResumePref, null);
    }

    static void SetPref(string key, string value)
    {
        // A null value deletes the key, and each change is saved immediately.
        if (value == null) PlayerPrefs.DeleteKey(key);
        else PlayerPrefs.SetString(key, value);
        PlayerPrefs.Save();
    }
}
