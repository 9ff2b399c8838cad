/*
 * Builds the whole game screen in code once at Start, then redraws it every frame by reading the
 * controller, coach, clock, tutorial and online singletons rather than waiting for events. Start
 * makes sure an event system exists and calls Build, which creates the canvas, the stacked
 * regions, the buttons and the overlays, then calls ApplyLayout to fit them to the safe area.
 * Update runs ApplyLayout again only when the safe area or screen size changes, handles Escape,
 * moves the MatchFound subscription to the current online service, and then polls each section.
 * Overlays are sibling objects under the canvas, shown and hidden with SetActive, so the order in
 * which they are created decides which draws on top. A promotion arrives as the PromotionRequired
 * event; the picker keeps the first move and applies it with the chosen piece.
 */
using System.Linq;
using ChessDotNet;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

/// <summary>
/// The game screen: background, a player card each side with its clock, the board,
/// eval bar, status, moves, and one row of actions.
/// </summary>
public partial class ChessPhoneUI : MonoBehaviour
{
    /// <summary>
    /// Reference width of the canvas. Every size and offset in this file is in these reference
    /// units, which the CanvasScaler maps to real pixels.
    /// </summary>
    const float Width = 1080f;

    RectTransform _canvas, _safe, _main;
    CanvasScaler _scaler;
    /// <summary>
    /// The safe area and screen size that ApplyLayout last used. Update compares them with the live
    /// values to decide whether to lay out again.
    /// </summary>
    Rect _appliedSafeArea;
    Vector2Int _appliedScreen;

    ChessPhoneBoard _board;
    RectTransform _boardRect;
    RectTransform _top, _bottom, _evalBar, _statusRow, _movesRow, _actions;
    Image _evalWhite;
    PlayerCard _topCard, _bottomCard;
    Text _status, _moves;
    Button _newButton, _undoButton, _hintButton, _flipButton, _menuButton;
    Button _previousButton, _nextButton, _closeReviewButton;
    GameObject _menu, _promotion, _result, _tutorial, _match;
    Menu _menuView;
    Text _resultTitle, _resultDetail;
    Text _tutorialTitle, _tutorialBody, _tutorialProgress;
    Text _matchDetail;
    ChessOnline _online;
    /// <summary>
    /// Unscaled time at which the match card hides itself, set five seconds after OnMatchFound.
    /// </summary>
    float _matchHideAt;
    Button _tutorialNext;

    // Promotion.
    Image[] _promotionPieces;
    /// <summary>
    /// The move waiting for a piece choice. OnPromotionRequired sets it and Promote clears it.
    /// </summary>
    Move _pendingPromotion;

    /// <summary>
    /// May be null; every use below checks for null first.
    /// </summary>
    ChessGameController Controller => ChessGameController.Instance;

    void Start()
    {
        Application.targetFrameRate = 60;
        // Leaves screen dimming to the operating system's own setting.
        Screen.sleepTimeout = SleepTimeout.SystemSetting;
        EnsureEventSystem();
        Build();

        var controller = Controller;
        // Subscribed once here and removed again in OnDestroy.
        if (controller != null) controller.PromotionRequired += OnPromotionRequired;
    }

    void OnDestroy()
    {
        // Undoes both subscriptions so a destroyed screen gets no more callbacks.
        if (Controller != null) Controller.PromotionRequired -= OnPromotionRequired;
        if (_online != null) _online.MatchFound -= OnMatchFound;
    }

    static void EnsureEventSystem()
    {
        // Reuses an existing event system; otherwise it creates one with the Input System UI
        // module so taps reach the buttons.
        if (EventSystem.current != null) return;
        var eventSystemObject = new GameObject("Event System", typeof(EventSystem));
        eventSystemObject.AddComponent<InputSystemUIInputModule>();
    }

    // ---- Layout ----

    void Build()
    {
        // Creation order matters: the background is made first so it draws behind everything, and
        // the overlays come after Main so they draw over the game.
        var canvasObject = new GameObject("Canvas", typeof(RectTransform));
        canvasObject.transform.SetParent(transform, false);
        var canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _scaler = canvasObject.AddComponent<CanvasScaler>();
        _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // 1080 wide at any phone aspect.
        _scaler.referenceResolution = new Vector2(Width, 1920f);
        canvasObject.AddComponent<GraphicRaycaster>();
        _canvas = (RectTransform)canvasObject.transform;

        // The background fills the whole canvas, not the safe area, so the area behind notches and
        // rounded corners is painted too.
        ChessPhoneKit.Fill(ChessPhoneKit.Panel("Background", _canvas, ChessPhoneKit.Background, false).rectTransform);

        // ApplyLayout sets this rect's anchors to the safe area. Main fills it and is the parent
        // of every game region, so they all stay clear of notches.
        _safe = ChessPhoneKit.Fill(ChessPhoneKit.Rect("Safe Area", _canvas));
        _main = ChessPhoneKit.Fill(ChessPhoneKit.Rect("Main", _safe));

        // Header.
        var header = ChessPhoneKit.Row(ChessPhoneKit.Rect("Header", _main), 0f, 110f, 36f);
        ChessPhoneKit.Fill(ChessPhoneKit.Label("Title", header, "Gambit", 56, ChessPhoneKit.Accent,
            TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform);
        _menuButton = ChessPhoneKit.Button("Menu", header, "Menu", () => ShowMenu(true), fontSize: 40);
        ChessPhoneKit.Span((RectTransform)_menuButton.transform, 1f, 1f, -220f, 0f, 14f);

        // Players.
        _top = ChessPhoneKit.Rect("Top Player", _main);
        // The card builds its own child objects inside _top.
        _topCard = new PlayerCard(_top);
        _evalBar = ChessPhoneKit.Rect("Eval Bar", _main);
        // The dark panel fills the bar. The light panel on top is resized by UpdateEvalBar to
        // White's share.
        ChessPhoneKit.Fill(ChessPhoneKit.Panel("Black", _evalBar, new Color(0.2f, 0.2f, 0.22f), false).rectTransform);
        _evalWhite = ChessPhoneKit.Panel("White", _evalBar, new Color(0.92f, 0.92f, 0.9f), false);
        _boardRect = ChessPhoneKit.Rect("Board Area", _main);
        // The board fills its area, which ApplyLayout sizes to a square.
        _board = ChessPhoneBoard.Create(_boardRect);
        ChessPhoneKit.Fill((RectTransform)_board.transform);
        _bottom = ChessPhoneKit.Rect("Bottom Player", _main);
        _bottomCard = new PlayerCard(_bottom);

        // Game line.
        _statusRow = ChessPhoneKit.Rect("Status", _main);
        _status = ChessPhoneKit.Label("Text", _statusRow, "", 38, ChessPhoneKit.TextColor, fontStyle: FontStyle.Normal);
        ChessPhoneKit.Fill(_status.rectTransform, 8f);

        _movesRow = ChessPhoneKit.Rect("Moves", _main);
        // The moves line overflows sideways and is anchored to the right, so longer text grows
        // leftward; the mask cuts it off, keeping the latest moves visible and hiding the oldest.
        _movesRow.gameObject.AddComponent<RectMask2D>();
        _moves = ChessPhoneKit.Label("Text", _movesRow, "", 34, ChessPhoneKit.TextDim, TextAnchor.MiddleRight, FontStyle.Normal);
        _moves.horizontalOverflow = HorizontalWrapMode.Overflow;
        ChessPhoneKit.Fill(_moves.rectTransform);

        // Actions: a play row and a review row, swapped and spread in UpdateActions.
        _actions = ChessPhoneKit.Rect("Actions", _main);
        // Both rows are children of the same Actions rect; UpdateActions shows one row at a time
        // and spreads it across the width.
        _newButton = ChessPhoneKit.Button("New", _actions, "New game", () => OnNewOrResign());
        _undoButton = ChessPhoneKit.Button("Undo", _actions, "Take back", () => Controller?.TakeBack());
        _hintButton = ChessPhoneKit.Button("Hint", _actions, "Hint", () => ChessCoach.Instance?.Hint());
        // The cards and eval bar read _board.Flipped every frame, so they follow a flip without
        // further calls.
        _flipButton = ChessPhoneKit.Button("Flip", _actions, "Flip", () => _board.SetFlipped(!_board.Flipped));
        _previousButton = ChessPhoneKit.Button("Previous", _actions, "< Previous", () => ChessCoach.Instance?.StepReview(-1));
        _nextButton = ChessPhoneKit.Button("Next", _actions, "Next >", () => ChessCoach.Instance?.StepReview(1));
        _closeReviewButton = ChessPhoneKit.Button("Close Review", _actions, "Close review", () => ChessCoach.Instance?.CloseReview());

        // These overlays are created in this order, and later siblings draw on top: promotion,
        // result, tutorial (which lives under Main), match, and finally the menu.
        BuildPromotion();
        BuildResult();
        BuildTutorial();
        BuildMatch();
        _menuView = new Menu(this, _canvas);
        _menu = _menuView.Root;
        // The menu starts hidden; ShowMenu is the only way to open it.
        _menu.SetActive(false);

        // Runs last because it needs the scaler, the safe rect and every region created above.
        ApplyLayout();
    }

    /// <summary>
    /// Positions the regions against the screen's current safe area. Called when
    /// it changes rather than every frame.
    /// </summary>
    void ApplyLayout()
    {
        // Recorded first so Update does not trigger the same layout again.
        _appliedSafeArea = Screen.safeArea;
        _appliedScreen = new Vector2Int(Screen.width, Screen.height);

        // Wider than 9:16 matches height, narrower matches width.
        bool wide = (float)Screen.width / Screen.height > 0.5625f;
        // The reference is 9:16 (0.5625). A 1080x2400 phone (0.45) matches width, and a 1536x2048
        // tablet (0.75) matches height, so the 1920-unit height stays fixed and the canvas gets
        // wider.
        _scaler.matchWidthOrHeight = wide ? 1f : 0f;

        // Every region below hangs off the safe area.
        var safe = Screen.safeArea;
        // Converts the pixel safe area to anchors between 0 and 1. On a 2400-pixel-tall screen
        // whose safe area ends at 2310, anchorMax.y is 0.9625.
        _safe.anchorMin = new Vector2(safe.xMin / Screen.width, safe.yMin / Screen.height);
        _safe.anchorMax = new Vector2(safe.xMax / Screen.width, safe.yMax / Screen.height);
        // Zero offsets make the rect match its anchors exactly.
        _safe.offsetMin = _safe.offsetMax = Vector2.zero;

        // Size from the settled safe rect, not the screen.
        Canvas.ForceUpdateCanvases();

        // The board gets the largest square that fits.
        var safeRect = _safe.rect;
        // Subtracts the fixed heights of everything else: header 110, two player cards 256, eval
        // bar 12, status 96, moves 64 and actions 150, plus 50 more. With a safe rect of 1440x1920
        // units this leaves 1182, so the board is 1182 square with 129-unit margins on each side.
        var boardAreaHeight = safeRect.height - 110f - 256f - 12f - 96f - 64f - 150f - 50f;
        float boardSize = Mathf.Min(safeRect.width, boardAreaHeight);
        float horizontalMargin = (safeRect.width - boardSize) / 2f;

        // y is measured down from the top of Main, starting just under the 110-unit header. Each
        // line advances y by the region's height, plus a 6-unit gap after the top card and after
        // the board, so the regions stack without overlapping.
        float y = 116f;
        // The player cards and eval bar use horizontalMargin so they line up with the board's
        // width; the cards sit 28 units further in.
        ChessPhoneKit.Row(_top, y, 128f, 28f + horizontalMargin); y += 128f + 6f;
        ChessPhoneKit.Row(_evalBar, y, 12f, horizontalMargin); y += 12f;
        ChessPhoneKit.Row(_boardRect, y, boardSize, horizontalMargin); y += boardSize + 6f;
        ChessPhoneKit.Row(_bottom, y, 128f, 28f + horizontalMargin); y += 128f;
        ChessPhoneKit.Row(_statusRow, y, 96f, 30f); y += 96f;
        ChessPhoneKit.Row(_movesRow, y, 64f, 40f);

        // The actions row does not follow the y stack. It is pinned to the bottom of Main, from 24
        // to 150 units up, with 24-unit side insets.
        _actions.anchorMin = new Vector2(0f, 0f);
        _actions.anchorMax = new Vector2(1f, 0f);
        _actions.pivot = new Vector2(0.5f, 0f);
        _actions.offsetMin = new Vector2(24f, 24f);
        _actions.offsetMax = new Vector2(-24f, 150f);

        // Redraws the board after its rect has changed size.
        _board.Refresh();
    }

    void Update()
    {
        // Layout is redone only when the safe area or the screen size has changed, for example
        // after a rotation.
        if (Screen.safeArea != _appliedSafeArea || Screen.width != _appliedScreen.x
            || Screen.height != _appliedScreen.y) ApplyLayout();

        HandleBack();
        WatchOnline();
        // Uses unscaled time so the match card still hides when the game's time scale is changed.
        if (_match.activeSelf && Time.unscaledTime >= _matchHideAt) _match.SetActive(false);

        var controller = Controller;
        // Everything below needs the controller. Without one, the screen keeps whatever it last
        // showed.
        if (controller == null) return;

        UpdatePlayers(controller);
        UpdateStatus(controller);
        UpdateActions(controller);
        UpdateEvalBar();
        UpdateResult(controller);
        UpdateTutorial();
        // Menu labels are refreshed only while the menu is open.
        if (_menu.activeSelf) _menuView.Update();
    }

    // ---- Back ----

    /// <summary>
    /// Escape closes the surface in front of you rather than quitting the app.
    /// </summary>
    void HandleBack()
    {
        // Keyboard.current is null on devices with no keyboard, so Escape handling is skipped
        // there.
        if (Keyboard.current == null || !Keyboard.current.escapeKey.wasPressedThisFrame) return;

        // Only the front-most open surface closes on each press, checked in this order. The result
        // card is not hidden directly: marking the current game as dismissed makes UpdateResult
        // hide it on the next frame.
        if (_match.activeSelf) _match.SetActive(false);
        else if (_menu.activeSelf) ShowMenu(false);
        else if (_result.activeSelf) _closedResultFor = Controller?.Game;
        else if (_promotion.activeSelf) _promotion.SetActive(false);
    }

    public void ShowMenu(bool show)
    {
        _menu.SetActive(show);
        // Opened refreshes the profile when the Online tab is the current one.
        if (show) _menuView.Opened();
    }

    // ---- Updates ----

    void UpdatePlayers(ChessGameController controller)
    {
        // Follow the board: whoever is at the bottom is the player card there.
        var bottomColor = _board.Flipped ? Player.Black : Player.White;
        var topColor = bottomColor == Player.White ? Player.Black : Player.White;
        // Names, captured pieces and the side to move all come from ShownGame, while Name and
        // Detail read the controller's mode.
        var game = controller.ShownGame;
        var clock = ChessClock.Instance;

        // The toMove flag only changes how bright the clock text is when that clock is not
        // running.
        _topCard.Show(topColor, Name(controller, topColor), Detail(controller, topColor),
            Captured(game, topColor), clock, game.WhoseTurn == topColor);
        _bottomCard.Show(bottomColor, Name(controller, bottomColor), Detail(controller, bottomColor),
            Captured(game, bottomColor), clock, game.WhoseTurn == bottomColor);
    }

    static string Name(ChessGameController controller, Player side)
    {
        var online = ChessOnline.Instance;
        // In an online game, the player's own colour gets PlayerName and the other colour gets
        // OpponentName, both shortened.
        if (controller.IsOnline && online != null)
        {
            return Shorten(side == controller.OnlineColor ? online.PlayerName : online.OpponentName);
        }
        if (controller.PlaysEngine) return side == controller.humanColor ? "You" : "Stockfish";
        // Two players on one phone are shown simply as White and Black.
        return side.ToString();
    }

    static string Detail(ChessGameController controller, Player side)
    {
        var online = ChessOnline.Instance;
        if (controller.IsOnline && online != null)
        {
            // The player's own rating counts only when a profile exists. A rating of 0 or less
            // drops the rating, so a Black player rated 1500 shows "Black · 1500", and an unrated
            // one shows "Black".
            int rating = side == controller.OnlineColor ? (online.HasProfile ? online.Rating : 0) : online.OpponentRating;
            return rating > 0 ? $"{side} · {rating}" : side.ToString();
        }
        if (controller.PlaysEngine) return side == controller.humanColor ? side.ToString() : $"{side} · {controller.LevelName}";
        return "Same phone";
    }

    /// <summary>
    /// Null or empty names become "Guest". Longer names are cut to their first 18 characters with
    /// no ellipsis.
    /// </summary>
    static string Shorten(string name) =>
        string.IsNullOrEmpty(name) ? "Guest" : name.Substring(0, Mathf.Min(18, name.Length));

    void UpdateStatus(ChessGameController controller)
    {
        var coach = ChessCoach.Instance;
        string status = controller.Status;
        if (coach != null && coach.Reviewing)
        {
            // Review text in order of priority: a percentage while analysis runs (ReviewProgress
            // 0.374 shows "Reviewing… 37%"); then the flagged move at ReviewIndex when the index
            // is in range; otherwise a summary of how many moves were flagged.
            status = !coach.ReviewReady
                ? $"Reviewing… {Mathf.RoundToInt(coach.ReviewProgress * 100f)}%"
                : coach.ReviewIndex >= 0 && coach.ReviewIndex < coach.Flagged.Count
                    ? coach.Describe(coach.Flagged[coach.ReviewIndex])
                    : coach.Flagged.Count == 0 ? "No mistakes found. Well played!"
                    : $"{coach.Flagged.Count} moves to look at.";
        }
        ChessPhoneKit.SetText(_status, status);

        var moves = controller.ShownGame.Moves;
        var builder = new System.Text.StringBuilder();
        for (int i = 0; i < moves.Count; i++)
        {
            // A move number is written before each White move. Moves e4, e5, Nf3 become "1. e4 e5
            // 2. Nf3", with a wider gap after each Black move.
            if (i % 2 == 0) builder.Append(i / 2 + 1).Append(". ");
            builder.Append(moves[i].SAN).Append(i % 2 == 0 ? " " : "   ");
        }
        // TrimEnd removes the trailing spaces left after the last move.
        ChessPhoneKit.SetText(_moves, builder.ToString().TrimEnd());
    }

    void UpdateActions(ChessGameController controller)
    {
        var coach = ChessCoach.Instance;
        bool reviewing = coach != null && coach.Reviewing;

        // Each row's order here is also its left-to-right order after Spread.
        var playRow = new[] { _newButton, _undoButton, _hintButton, _flipButton };
        var reviewRow = new[] { _previousButton, _nextButton, _closeReviewButton };

        // Swap rows rather than greying out irrelevant buttons.
        foreach (var button in playRow) button.gameObject.SetActive(!reviewing);
        foreach (var button in reviewRow) button.gameObject.SetActive(reviewing);
        if (reviewing)
        {
            // The spread uses only the visible row, so its buttons share the full width.
            ChessPhoneKit.Spread(_actions, 18f, reviewRow.Select(b => (RectTransform)b.transform).ToArray());
            // Stepping through moves is possible only once analysis is ready and has flagged at
            // least one move.
            _previousButton.interactable = coach.ReviewReady && coach.Flagged.Count > 0;
            _nextButton.interactable = _previousButton.interactable;
            // In review mode the online label and the undo and hint states are left unchanged.
            return;
        }
        else
        {
            ChessPhoneKit.Spread(_actions, 18f, playRow.Select(b => (RectTransform)b.transform).ToArray());
        }

        // In an online game New game means something else: Resign, or leave a
        // game that never started.
        var online = ChessOnline.Instance;
        // These are the same phases in which OnNewOrResign resigns or leaves, so the label always
        // matches what a tap will do.
        bool onlineControls = online != null
            && (online.State == ChessOnline.Phase.Connecting || online.State == ChessOnline.Phase.Waiting
                || online.State == ChessOnline.Phase.Playing);
        ChessPhoneKit.SetText(_newButton, onlineControls
            ? (online.State == ChessOnline.Phase.Playing ? "Resign" : "Cancel")
            : "New game");

        _undoButton.interactable = controller.CanTakeBack;
        _hintButton.interactable = coach != null && coach.CanHint;
    }

    /// <summary>
    /// New game resigns an online game in play rather than silently starting a
    /// second one that the opponent cannot see.
    /// </summary>
    void OnNewOrResign()
    {
        // In Playing the button resigns; in Creating or Joining it leaves; in any other phase, or
        // with no online service, it starts a new offline game.
        var online = ChessOnline.Instance;
        if (online != null && online.State == ChessOnline.Phase.Playing)
        {
            online.Resign();
            return;
        }
        if (online != null && (online.State == ChessOnline.Phase.Connecting || online.State == ChessOnline.Phase.Waiting))
        {
            online.Leave();
            return;
        }
        Controller?.NewGame();
    }

    void UpdateEvalBar()
    {
        var coach = ChessCoach.Instance;
        // The bar is hidden unless a coach exists, the bar is switched on, the coach reports
        // Allowed and an evaluation is available.
        bool show = coach != null && coach.EvalBarOn && coach.Allowed && coach.HasEval;
        _evalBar.gameObject.SetActive(show);
        if (!show) return;

        // Maps EvalBar from -1..1 to White's share from 0 to 1, clamping values outside that
        // range. For example, 0.5 gives 0.75, so the white panel covers the left 75%, or the right
        // 75% when the board is flipped.
        float white = Mathf.Clamp01((coach.EvalBar + 1f) * 0.5f);
        var rect = _evalWhite.rectTransform;
        rect.anchorMin = new Vector2(_board.Flipped ? 1f - white : 0f, 0f);
        rect.anchorMax = new Vector2(_board.Flipped ? 1f : white, 1f);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    // ---- Promotion ----

    void BuildPromotion()
    {
        // A full-screen layer directly under the canvas, so it covers the whole game.
        _promotion = ChessPhoneKit.Rect("Promotion", _canvas).gameObject;
        ChessPhoneKit.Fill((RectTransform)_promotion.transform);

        // Tapping outside the picker leaves the pawn where it is.
        var blocker = ChessPhoneKit.Blocker(_promotion.transform, 0.55f);
        // Tapping the dimmed area hides the picker without applying a move.
        blocker.gameObject.AddComponent<Button>().onClick.AddListener(() => _promotion.SetActive(false));

        var panel = ChessPhoneKit.Panel("Card", _promotion.transform, ChessPhoneKit.Card);
        var panelRect = panel.rectTransform;
        panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        panelRect.sizeDelta = new Vector2(940f, 330f);

        ChessPhoneKit.Row(ChessPhoneKit.Label("Title", panel.transform, "Promote to", 44, ChessPhoneKit.TextColor).rectTransform, 20f, 70f);
        var pieceRow = ChessPhoneKit.Row(ChessPhoneKit.Rect("Pieces", panel.transform), 110f, 190f, 30f);

        // Same order as the "QRBN" string in OnPromotionRequired, so image i shows the piece that
        // button i applies.
        char[] choices = { 'Q', 'R', 'B', 'N' };
        _promotionPieces = new Image[4];
        var pieceRects = new RectTransform[4];
        for (int i = 0; i < 4; i++)
        {
            // Copied into a local on each pass so each button's lambda keeps its own piece; the
            // loop variable itself is shared across passes.
            char piece = choices[i];
            var button = ChessPhoneKit.Button(piece.ToString(), pieceRow, "", () => Promote(piece), fontSize: 40);
            var image = ChessPhoneKit.Rect("Piece", button.transform).gameObject.AddComponent<Image>();
            image.preserveAspect = true;
            // The image ignores taps so they reach the button underneath.
            image.raycastTarget = false;
            ChessPhoneKit.Fill(image.rectTransform, 14f);
            _promotionPieces[i] = image;
            pieceRects[i] = (RectTransform)button.transform;
        }
        ChessPhoneKit.Spread(pieceRow, 24f, pieceRects);
        _promotion.SetActive(false);
    }

    void OnPromotionRequired(Move[] moves)
    {
        // Null or empty arrays are ignored and the picker stays closed.
        if (moves == null || moves.Length == 0) return;
        // Only the first move is kept; the chosen piece is passed to ApplyMove separately.
        _pendingPromotion = moves[0];
        bool white = moves[0].Player == Player.White;
        const string pieces = "QRBN";
        for (int i = 0; i < 4; i++)
            _promotionPieces[i].sprite = ChessPhoneBoard.PieceSprite(white ? pieces[i] : char.ToLowerInvariant(pieces[i]));
        _promotion.SetActive(true);
    }

    void Promote(char piece)
    {
        _promotion.SetActive(false);
        // A tap with nothing pending only closes the picker.
        if (_pendingPromotion != null) Controller?.ApplyMove(_pendingPromotion, piece);
        _pendingPromotion = null;
    }

    // ---- Result ----

    // Material per piece: symbol, starting count, value.
    static readonly (char symbol, int count, int value)[] Material =
    {
        ('q', 1, 9), ('r', 2, 5), ('b', 2, 3), ('n', 2, 3), ('p', 8, 1),
    };
    /// <summary>
    /// Symbols and Glyphs follow Material's order, so index i means the same piece in all three.
    /// </summary>
    static readonly string Symbols = "qrbnp";
    static readonly string[] Glyphs = { "Q", "R", "B", "N", "P" };

    // The opponent's pieces that side has taken, most valuable first, then its lead in material.
    static string Captured(ChessDotNet.ChessGame game, Player side)
    {
        var counts = new int[2, Symbols.Length];
        for (int f = 0; f < 8; f++)
            for (int r = 1; r <= 8; r++)
            {
                var piece = game.GetPieceAt(new Position((ChessDotNet.File)f, r));
                int i = piece == null ? -1 : Symbols.IndexOf(char.ToLowerInvariant(piece.GetFenCharacter()));
                if (i >= 0) counts[piece.Owner == side ? 0 : 1, i]++;
            }
        var text = new System.Text.StringBuilder();
        int lead = 0;
        for (int i = 0; i < Material.Length; i++)
        {
            // A promoted pawn can leave more of a piece than the game began with, so nothing goes below zero.
            text.Append(string.Concat(Enumerable.Repeat(Glyphs[i], Mathf.Max(0, Material[i].count - counts[1, i]))));
            lead += (counts[0, i] - counts[1, i]) * Material[i].value;
        }
        return lead > 0 ? text + " +" + lead : text.ToString();
    }

    /// <summary>
    /// The game whose result overlay was dismissed; the overlay stays hidden
    /// for that game and shows again for the next one.
    /// </summary>
    ChessDotNet.ChessGame _closedResultFor;

    void BuildResult()
    {
        _result = ChessPhoneKit.Rect("Result", _canvas).gameObject;
        ChessPhoneKit.Fill((RectTransform)_result.transform);
        // Unlike the promotion and match overlays, no click handler is added to this blocker; the
        // card closes only through its buttons or Escape.
        ChessPhoneKit.Blocker(_result.transform, 0.45f);
        var border = ChessPhoneKit.Panel("Border", _result.transform, ChessPhoneKit.Accent);
        var borderRect = border.rectTransform;
        borderRect.anchorMin = borderRect.anchorMax = new Vector2(0.5f, 0.5f);
        borderRect.sizeDelta = new Vector2(900f, 520f);
        var card = ChessPhoneKit.Panel("Card", border.transform, new Color(0.09f, 0.08f, 0.07f));
        // The card is inset 6 units inside the accent border, which leaves a visible frame.
        ChessPhoneKit.Fill(card.rectTransform, 6f);

        _resultTitle = ChessPhoneKit.Label("Title", card.transform, "", 80,
            new Color(1f, 0.85f, 0.45f), fontStyle: FontStyle.Bold);
        ChessPhoneKit.Row(_resultTitle.rectTransform, 40f, 120f, 30f);

        _resultDetail = ChessPhoneKit.Label("Detail", card.transform, "", 40, ChessPhoneKit.TextColor, fontStyle: FontStyle.Normal);
        ChessPhoneKit.Row(_resultDetail.rectTransform, 170f, 140f, 40f);

        var actions = ChessPhoneKit.Row(ChessPhoneKit.Rect("Buttons", card.transform), 360f, 120f, 40f);
        var buttons = new[]
        {
            ChessPhoneKit.Button("New", actions, "New game", () => Controller?.NewGame(), fontSize: 40),
            ChessPhoneKit.Button("Review", actions, "Review", () => { _closedResultFor = Controller?.Game; ChessCoach.Instance?.StartReview(); }, fontSize: 40),
            ChessPhoneKit.Button("Close", actions, "Close", () => _closedResultFor = Controller?.Game, fontSize: 40),
        };
        ChessPhoneKit.Spread(actions, 20f, buttons.Select(b => (RectTransform)b.transform).ToArray());
        _result.SetActive(false);
    }

    void UpdateResult(ChessGameController controller)
    {
        var coach = ChessCoach.Instance;
        bool reviewing = coach != null && coach.Reviewing;
        string title = null, detail = null;
        // TryGetResult is called only when the other checks pass, so title and detail may stay
        // null; they are read only when show is true.
        bool show = !reviewing && !_menu.activeSelf && controller.Game != _closedResultFor
            && controller.TryGetResult(out title, out detail);
        if (show)
        {
            ChessPhoneKit.SetText(_resultTitle, title);
            ChessPhoneKit.SetText(_resultDetail, detail);
        }
        // Toggles the object only when its state actually changes.
        if (_result.activeSelf != show) _result.SetActive(show);
    }

    // ---- Online match found ----

    void BuildMatch()
    {
        _match = ChessPhoneKit.Rect("Match", _canvas).gameObject;
        ChessPhoneKit.Fill((RectTransform)_match.transform);
        var blocker = ChessPhoneKit.Blocker(_match.transform, 0.45f);
        // Tapping outside the card dismisses it early.
        blocker.gameObject.AddComponent<Button>().onClick.AddListener(() => _match.SetActive(false));

        var border = ChessPhoneKit.Panel("Border", _match.transform, ChessPhoneKit.Accent);
        var borderRect = border.rectTransform;
        borderRect.anchorMin = borderRect.anchorMax = new Vector2(0.5f, 0.5f);
        borderRect.sizeDelta = new Vector2(900f, 480f);
        var card = ChessPhoneKit.Panel("Card", border.transform, new Color(0.09f, 0.08f, 0.07f));
        ChessPhoneKit.Fill(card.rectTransform, 6f);

        ChessPhoneKit.Row(ChessPhoneKit.Label("Title", card.transform, "Opponent found", 72,
            new Color(1f, 0.85f, 0.45f), fontStyle: FontStyle.Bold).rectTransform, 36f, 110f, 30f);
        _matchDetail = ChessPhoneKit.Label("Detail", card.transform, "", 38, ChessPhoneKit.TextColor, fontStyle: FontStyle.Normal);
        ChessPhoneKit.Row(_matchDetail.rectTransform, 150f, 170f, 40f);

        var actions = ChessPhoneKit.Row(ChessPhoneKit.Rect("Buttons", card.transform), 340f, 110f, 200f);
        ChessPhoneKit.Fill((RectTransform)ChessPhoneKit.Button("Play", actions, "Play", () => _match.SetActive(false),
            ChessPhoneKit.AccentDark, fontSize: 40).transform);
        _match.SetActive(false);
    }

    void WatchOnline()
    {
        // The service is created after this screen, and may be recreated across
        // scenes, so the event is taken from it each frame rather than once.
        var online = ChessOnline.Instance;
        // When the service has not changed, nothing happens. Otherwise the handler moves from the
        // old instance to the new one, so it is never attached twice.
        if (online == _online) return;
        if (_online != null) _online.MatchFound -= OnMatchFound;
        _online = online;
        if (_online != null) _online.MatchFound += OnMatchFound;
    }

    void OnMatchFound(string line)
    {
        // Closes the menu so the card is not hidden behind it.
        ShowMenu(false);
        ChessPhoneKit.SetText(_matchDetail, line);
        _match.SetActive(true);
        // Moved to the front so it draws above every other overlay, including the menu.
        _match.transform.SetAsLastSibling();
        _matchHideAt = Time.unscaledTime + 5f;
    }

    // ---- Tutorial ----

    void BuildTutorial()
    {
        // Parented to Main rather than the canvas, so it stays inside the safe area and draws
        // beneath the canvas-level overlays.
        _tutorial = ChessPhoneKit.Rect("Tutorial", _main).gameObject;
        var rect = (RectTransform)_tutorial.transform;
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        // Anchored to the bottom from 170 to 500 units up, which sits just above the actions row
        // that ends at 150.
        rect.offsetMin = new Vector2(24f, 170f);
        rect.offsetMax = new Vector2(-24f, 500f);

        var border = ChessPhoneKit.Panel("Border", rect, ChessPhoneKit.Accent);
        ChessPhoneKit.Fill(border.rectTransform);
        var card = ChessPhoneKit.Panel("Card", border.transform, new Color(0.09f, 0.08f, 0.07f));
        ChessPhoneKit.Fill(card.rectTransform, 5f);

        _tutorialTitle = ChessPhoneKit.Label("Title", card.transform, "", 46,
            new Color(1f, 0.85f, 0.45f), TextAnchor.MiddleLeft, FontStyle.Bold);
        ChessPhoneKit.Row(_tutorialTitle.rectTransform, 16f, 66f, 30f);

        _tutorialProgress = ChessPhoneKit.Label("Progress", card.transform, "", 30, ChessPhoneKit.TextDim, TextAnchor.MiddleRight, FontStyle.Normal);
        ChessPhoneKit.Row(_tutorialProgress.rectTransform, 16f, 66f, 30f);

        _tutorialBody = ChessPhoneKit.Label("Body", card.transform, "", 36, ChessPhoneKit.TextColor,
            TextAnchor.UpperLeft, fontStyle: FontStyle.Normal);
        ChessPhoneKit.Row(_tutorialBody.rectTransform, 88f, 120f, 30f);

        var actions = ChessPhoneKit.Row(ChessPhoneKit.Rect("Buttons", card.transform), 216f, 96f, 30f);
        var skip = ChessPhoneKit.Button("Skip", actions, "Skip", () => ChessTutorial.Instance?.Skip());
        ChessPhoneKit.Span((RectTransform)skip.transform, 0f, 0f, 0f, 240f, 0f);
        _tutorialNext = ChessPhoneKit.Button("Next", actions, "Next", () => ChessTutorial.Instance?.Next(), ChessPhoneKit.AccentDark);
        ChessPhoneKit.Span((RectTransform)_tutorialNext.transform, 1f, 1f, -240f, 0f, 0f);

        _tutorial.SetActive(false);
    }

    void UpdateTutorial()
    {
        var tutorial = ChessTutorial.Instance;
        // The tutorial card stays hidden while the result card or the menu is showing.
        bool show = tutorial != null && tutorial.Showing && !_result.activeSelf && !_menu.activeSelf;
        if (_tutorial.activeSelf != show) _tutorial.SetActive(show);
        if (!show) return;

        ChessPhoneKit.SetText(_tutorialTitle, tutorial.Title);
        ChessPhoneKit.SetText(_tutorialBody, tutorial.Body);
        ChessPhoneKit.SetText(_tutorialProgress, tutorial.Progress);
        // Some steps finish from what the player does, not from Next.
        _tutorialNext.gameObject.SetActive(!tutorial.WaitsForAction);
        // The last step's button reads Done.
        ChessPhoneKit.SetText(_tutorialNext, tutorial.IsLast ? "Done" : "Next");
    }

    // ---- Player card ----

    sealed class PlayerCard
    {
        /// <summary>
        /// The name sits in the card's upper half, the detail in the lower half, and the captured
        /// line below the detail; the clock panel is on the right.
        /// </summary>
        readonly Text _name, _detail, _clock, _captured;
        readonly Image _clockBack, _icon;

        public PlayerCard(RectTransform parent)
        {
            var card = ChessPhoneKit.Panel("Card", parent, ChessPhoneKit.Card);
            ChessPhoneKit.Fill(card.rectTransform);

            // A light disc on the left that holds the side's king icon.
            var disc = ChessPhoneKit.Rect("Disc", card.transform).gameObject.AddComponent<Image>();
            disc.sprite = ChessPhoneKit.Circle;
            disc.color = ChessPhoneKit.LightSquare;
            disc.preserveAspect = true;
            disc.raycastTarget = false;
            ChessPhoneKit.Span(disc.rectTransform, 0f, 0f, 14f, 114f, 14f);

            _icon = ChessPhoneKit.Rect("Icon", disc.transform).gameObject.AddComponent<Image>();
            _icon.preserveAspect = true;
            _icon.raycastTarget = false;
            ChessPhoneKit.Fill(_icon.rectTransform);
            _icon.rectTransform.offsetMin = new Vector2(12f, 12f);
            _icon.rectTransform.offsetMax = new Vector2(-12f, -12f);

            _name = ChessPhoneKit.Label("Name", card.transform, "", 40, ChessPhoneKit.TextColor,
                TextAnchor.LowerLeft, FontStyle.Bold);
            ChessPhoneKit.Span(_name.rectTransform, 0f, 1f, 130f, -300f, 0f);
            // The name fills the upper half of the card and is aligned to the bottom of that half.
            _name.rectTransform.anchorMin = new Vector2(0f, 0.5f);

            _detail = ChessPhoneKit.Label("Detail", card.transform, "", 30, ChessPhoneKit.TextDim,
                TextAnchor.UpperLeft, FontStyle.Normal);
            ChessPhoneKit.Span(_detail.rectTransform, 0f, 1f, 130f, -300f, 0f);
            _detail.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            _detail.rectTransform.offsetMax = new Vector2(-300f, -6f);

            _captured = ChessPhoneKit.Label("Captured", card.transform, "", 30, ChessPhoneKit.TextDim,
                TextAnchor.UpperLeft, FontStyle.Normal);
            ChessPhoneKit.Span(_captured.rectTransform, 0f, 1f, 130f, -300f, 0f);
            _captured.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            _captured.rectTransform.offsetMax = new Vector2(-300f, -40f);
            // Captured pieces may run past the label's width instead of wrapping.
            _captured.horizontalOverflow = HorizontalWrapMode.Overflow;

            // The clock panel is hidden whenever no clock is running, as decided in Show.
            _clockBack = ChessPhoneKit.Panel("Clock", card.transform, ChessPhoneKit.CardRaised);
            ChessPhoneKit.Span(_clockBack.rectTransform, 1f, 1f, -270f, -14f, 16f);
            _clock = ChessPhoneKit.Label("Time", _clockBack.transform, "", 56, ChessPhoneKit.TextColor);
            ChessPhoneKit.Fill(_clock.rectTransform);
        }

        public void Show(Player side, string name, string detail, string captured, ChessClock clock, bool toMove)
        {
            // Shows the king of the card's colour.
            _icon.sprite = ChessPhoneBoard.PieceSprite(side == Player.White ? 'K' : 'k');
            ChessPhoneKit.SetText(_name, name);
            ChessPhoneKit.SetText(_detail, detail);
            ChessPhoneKit.SetText(_captured, captured);

            // With no clock, or the clock switched off, the clock panel is hidden and nothing else
            // changes.
            bool clocked = clock != null && clock.IsOn;
            _clockBack.gameObject.SetActive(clocked);
            if (!clocked) return;

            float seconds = side == Player.White ? clock.WhiteSeconds : clock.BlackSeconds;
            bool running = clock.Running == side;
            ChessPhoneKit.SetText(_clock, ChessClock.Format(seconds));
            // The running side's panel uses the accent colour, or the danger colour under 20
            // seconds (19.5 gives Danger). A stopped clock uses the raised card colour, with
            // bright text for the side to move and dim text otherwise.
            _clockBack.color = running
                ? (seconds < 20f ? ChessPhoneKit.Danger : ChessPhoneKit.Accent)
                : ChessPhoneKit.CardRaised;
            _clock.color = running ? new Color(0.08f, 0.08f, 0.1f)
                : (toMove ? ChessPhoneKit.TextColor : ChessPhoneKit.TextDim);
        }
    }
}
