/*
 * Draws an eight-by-eight board from Unity UI images under one RectTransform, with three layers in
 * sibling order: squares (with the coordinate labels), marks, then pieces, so marks draw over
 * squares and pieces over marks. Refresh rebuilds the marks and piece images from the controller's
 * shown game, move history, selection and legal targets, and runs whenever the controller, coach
 * or settings raise their change events. The pointer handlers turn screen points into squares and
 * pass presses, taps and drops to the controller's TrySelect. When the history grows by exactly
 * one move, Refresh starts a slide that Update animates each frame.
 */
using System.Collections.Generic;
using ChessDotNet;
using ChessDotNet.Pieces;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The phone chessboard. Reads straight off <see cref="ChessGameController"/>.
/// </summary>
public class ChessPhoneBoard : MonoBehaviour,
    IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// Measured with unscaled time, so the slide does not depend on Time.timeScale.
    /// </summary>
    const float GlideSeconds = 0.14f;

    RectTransform _rect;
    RectTransform _marks;
    RectTransform _pieces;
    /// <summary>
    /// How many pooled mark images the current Refresh has handed out; Refresh resets it to zero
    /// and Mark increments it.
    /// </summary>
    int _marksUsed;
    ChessGameController _controller;
    /// <summary>
    /// The piece image being slid into place, and its starting offset from its resting position in
    /// local units; a null _gliding means no slide.
    /// </summary>
    Image _gliding;
    Vector2 _glideFrom;
    Image _dragged;
    Position _dragFrom;
    bool _dragMoved;
    /// <summary>
    /// Whether the pressed square was already selected at pointer down, which decides what pointer
    /// up does with a tap.
    /// </summary>
    bool _selectedBefore;
    /// <summary>
    /// Set only around a drop's TrySelect call and cleared at the end of every Refresh, so only the
    /// drop's own move skips the slide.
    /// </summary>
    bool _justDropped;

    readonly Image[] _squares = new Image[64];
    readonly Image[] _pieceImages = new Image[64];
    readonly List<Image> _markPool = new List<Image>();
    readonly List<Text> _coordinates = new List<Text>();
    float _glideStart = -1f;
    /// <summary>
    /// The history length at the last Refresh; -1 means nothing has been drawn yet for this game,
    /// so the first Refresh never slides a piece.
    /// </summary>
    int _shownPlies = -1;

    /// <summary>
    /// Static, so one cache is shared by every board instance; a failed load is cached as well and
    /// not retried.
    /// </summary>
    static readonly Dictionary<char, Sprite> s_Sprites = new Dictionary<char, Sprite>();

    public bool Flipped { get; private set; }

    /// <summary>A FEN character to its sprite, cached.</summary>
    public static Sprite PieceSprite(char fen)
    {
        if (!s_Sprites.TryGetValue(fen, out Sprite sprite))
        {
            // For example 'n' gives "b" + 'N' = "bN" and 'Q' gives "wQ".
            string spriteName = (char.IsUpper(fen) ? "w" : "b") + char.ToUpperInvariant(fen);
            sprite = Resources.Load<Sprite>("Phone/Pieces/" + spriteName);
            s_Sprites[fen] = sprite;
        }
        return sprite;
    }

    public static ChessPhoneBoard Create(Transform parent)
    {
        RectTransform rect = ChessPhoneKit.Rect("Board", parent);
        ChessPhoneBoard board = rect.gameObject.AddComponent<ChessPhoneBoard>();
        board.Build(rect);
        return board;
    }

    void Build(RectTransform rect)
    {
        _rect = rect;

        // Unity's Color times a float scales alpha as well, so this backdrop is darker and more
        // transparent than a dark square.
        rect.gameObject.AddComponent<Image>().color = ChessPhoneKit.DarkSquare * 0.75f;

        RectTransform squares = ChessPhoneKit.Fill(ChessPhoneKit.Rect("Squares", rect));
        // Squares are created once here; their positions and colors come from Layout, which runs
        // again on every flip.
        for (int i = 0; i < 64; i++)
        {
            Image square = ChessPhoneKit.Rect("Square", squares).gameObject.AddComponent<Image>();
            square.raycastTarget = false;
            _squares[i] = square;
        }

        // Created after the squares container, so every mark draws above the squares and the
        // coordinate labels.
        _marks = ChessPhoneKit.Fill(ChessPhoneKit.Rect("Marks", rect));

        // a..h along the bottom edge, 1..8 up the left, in the square's other color.
        for (int i = 0; i < 16; i++)
            _coordinates.Add(ChessPhoneKit.Label(
                "Coordinate", squares, "", 26, Color.white,
                i < 8 ? TextAnchor.LowerRight : TextAnchor.UpperLeft,
                FontStyle.Bold));

        // Created last, so pieces draw above all marks.
        _pieces = ChessPhoneKit.Fill(ChessPhoneKit.Rect("Pieces", rect));
        for (int i = 0; i < 64; i++)
        {
            Image piece = ChessPhoneKit.Rect("Piece", _pieces).gameObject.AddComponent<Image>();
            piece.raycastTarget = false;
            piece.preserveAspect = true;
            piece.enabled = false;
            _pieceImages[i] = piece;
        }

        Layout();
    }

    void Start()
    {
        // The board subscribes here and unsubscribes in OnDestroy; the final OnGameStarted call
        // draws the board immediately.
        _controller = ChessGameController.Instance;
        if (_controller != null)
        {
            _controller.BoardChanged += Refresh;
            _controller.GameStarted += OnGameStarted;
        }
        if (ChessCoach.Instance != null) ChessCoach.Instance.Changed += Refresh;
        ChessSettings.Changed += Refresh;
        OnGameStarted();
    }

    void OnDestroy()
    {
        if (_controller != null)
        {
            _controller.BoardChanged -= Refresh;
            _controller.GameStarted -= OnGameStarted;
        }
        if (ChessCoach.Instance != null) ChessCoach.Instance.Changed -= Refresh;
        // ChessSettings.Changed is static, so without this the destroyed board would stay
        // referenced and keep receiving calls.
        ChessSettings.Changed -= Refresh;
    }

    /// <summary>On a new game, orients an online board and redraws it from scratch.</summary>
    void OnGameStarted()
    {
        // Without this reset, a new game whose history is one longer than the old one would slide
        // a piece on its first draw, also in the Refresh of a flip below.
        _shownPlies = -1;
        // An online game sets Flipped to whether OnlineColor is Black; an offline game keeps the
        // orientation it last had.
        if (_controller != null && _controller.IsOnline)
            SetFlipped(_controller.OnlineColor == Player.Black);
        Refresh();
    }

    public void SetFlipped(bool flipped)
    {
        // An unchanged orientation skips the Layout and Refresh that follow.
        if (Flipped == flipped) return;
        Flipped = flipped;
        Layout();
        Refresh();
    }

    // ---- geometry --------------------------------------------------------------

    static int Index(Position p) => (p.Rank - 1) * 8 + (int)p.File;
    /// <summary>
    /// The inverse of Index: index 12 gives file value 12 % 8 = 4 and rank 12 / 8 + 1 = 2.
    /// </summary>
    static Position At(int index) => new Position((File)(index % 8), index / 8 + 1);

    /// <summary>The grid cell of an index for the current orientation.</summary>
    Vector2Int Cell(int index)
    {
        // Flipped turns the grid half a turn, so index 0 (file 0, rank 1) goes from cell (0,0) at
        // bottom-left to cell (7,7) at top-right.
        int file = index % 8;
        int rank = index / 8;
        return Flipped
            ? new Vector2Int(7 - file, 7 - rank)
            : new Vector2Int(file, rank);
    }

    /// <summary>An anchored child filling one cell, bottom-left corner first.</summary>
    static void Place(RectTransform rect, Vector2Int cell, float inset = 0f)
    {
        // Anchors are fractions of the parent, so cell (2,5) spans (0.25,0.625) to (0.375,0.75); a
        // positive inset shrinks the child inside the cell and a negative one grows it past the
        // edges.
        rect.anchorMin = new Vector2(cell.x / 8f, cell.y / 8f);
        rect.anchorMax = new Vector2((cell.x + 1) / 8f, (cell.y + 1) / 8f);
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
    }

    void Layout()
    {
        for (int i = 0; i < 64; i++)
        {
            Place(_squares[i].rectTransform, Cell(i));
            Vector2Int cell = Cell(i);
            _squares[i].color = (cell.x + cell.y) % 2 == 0
                ? ChessPhoneKit.DarkSquare
                : ChessPhoneKit.LightSquare;
        }

        // a..h and 1..8, each printed in its square's other color.
        for (int i = 0; i < 8; i++)
        {
            Text file = _coordinates[i];
            // Labels stay in fixed cells on the bottom row and left column while their text
            // follows the orientation: when flipped, the bottom-left labels read "h" and "8". The
            // 4-unit inset keeps text off the cell edges.
            Place(file.rectTransform, new Vector2Int(i, 0), 4f);
            file.text = ((char)('a' + (Flipped ? 7 - i : i))).ToString();
            file.color = i % 2 == 0 ? ChessPhoneKit.LightSquare : ChessPhoneKit.DarkSquare;

            Text rank = _coordinates[8 + i];
            Place(rank.rectTransform, new Vector2Int(0, i), 4f);
            rank.text = (Flipped ? 8 - i : i + 1).ToString();
            rank.color = i % 2 == 0 ? ChessPhoneKit.LightSquare : ChessPhoneKit.DarkSquare;
        }
    }

    // ---- the pool --------------------------------------------------------------

    /// <summary>
    /// One mark on one square, taken from a pool so a refresh reuses the images.
    /// </summary>
    Image Mark(Sprite sprite, Color color, int index, float inset)
    {
        // The pool only grows, when every existing image is already used. Because pool order is
        // creation order and so sibling order, later Mark calls in one Refresh draw over earlier
        // ones.
        if (_marksUsed == _markPool.Count)
        {
            Image image = ChessPhoneKit.Rect("Mark", _marks).gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            _markPool.Add(image);
        }
        Image mark = _markPool[_marksUsed++];
        mark.enabled = true;
        mark.sprite = sprite;
        mark.color = color;
        Place(mark.rectTransform, Cell(index), inset);
        return mark;
    }

    /// <summary>
    /// One eighth of the board's width in local canvas units; the height is not consulted.
    /// </summary>
    float SquareSize => _rect.rect.width / 8f;

    public void Refresh()
    {
        // The controller is looked up here as well, because SetFlipped can call Refresh before
        // Start; without a controller or before Build ran, nothing is drawn.
        if (_controller == null) _controller = ChessGameController.Instance;
        if (_controller == null || _rect == null) return;

        // Drawing reads ShownGame, while the pointer handlers read Game.
        ChessGame game = _controller.ShownGame;
        ChessBoardView.Palette palette = ChessBoardView.CurrentPalette;
        ChessCoach coach = ChessCoach.Instance;
        bool reviewing = coach != null && coach.Reviewing;

        _marksUsed = 0;

        // Last move, coach marks, selection, check, targets.
        IReadOnlyList<string> history = _controller.MoveHistory;
        // A history entry of at least four characters gives its origin from the first two and its
        // destination from the next two, so "e7e8q" marks e7 and e8. No last move is shown while
        // the coach is reviewing.
        string last = !reviewing && history.Count > 0 && history[history.Count - 1].Length >= 4
            ? history[history.Count - 1]
            : null;
        if (last != null)
        {
            Mark(null, palette.LastMove, Index(new Position(last.Substring(0, 2))), 0f);
            Mark(null, palette.LastMove, Index(new Position(last.Substring(2, 2))), 0f);
        }

        if (coach != null)
            foreach ((Position square, Color color) in coach.Marks)
                Mark(null, color, Index(square), 0f);

        if (_controller.Selected != null)
            Mark(null, palette.Select, Index(_controller.Selected), 0f);

        // Only the king of the side to move gets the check glow, and only when that side is in
        // check; the negative inset extends it a tenth of a square past each edge.
        for (int i = 0; i < 64; i++)
        {
            Piece piece = game.GetPieceAt(At(i));
            if (piece is King && piece.Owner == game.WhoseTurn && game.IsInCheck(game.WhoseTurn))
                Mark(ChessPhoneKit.Glow, palette.Check, i, -SquareSize * 0.1f);
        }

        if (!reviewing)
            foreach (Move move in _controller.ValidTargets)
            {
                // An empty target still counts as a capture when a pawn changes file, which covers
                // en passant.
                bool capture = game.GetPieceAt(move.NewPosition) != null
                    || (game.GetPieceAt(move.OriginalPosition) is Pawn
                        && move.OriginalPosition.File != move.NewPosition.File);
                Color color = new Color(0, 0, 0, capture ? 0.28f : 0.22f);
                if (ChessSettings.ColorBlind) color = palette.Target;
                // A capture gets a ring nearly the full square. A quiet move gets a dot inset 0.34
                // of a square on each side, leaving 1 - 2 × 0.34 = 0.32 of a square.
                Mark(capture ? ChessPhoneKit.Ring : ChessPhoneKit.Circle, color, Index(move.NewPosition),
                    capture ? SquareSize * 0.02f : SquareSize * 0.34f);
            }

        // Pool images not handed out this time are hidden rather than destroyed.
        for (int i = _marksUsed; i < _markPool.Count; i++) _markPool[i].enabled = false;

        for (int i = 0; i < 64; i++)
        {
            Piece piece = game.GetPieceAt(At(i));

            Image image = _pieceImages[i];
            image.enabled = piece != null;
            if (piece != null) image.sprite = PieceSprite(piece.GetFenCharacter());
            // Every piece is placed again because a drag rewrites its anchors and a slide shifts
            // its offsets; this puts both back.
            Place(image.rectTransform, Cell(i), SquareSize * 0.04f);
        }

        // A new move glides into place, unless a drag just dropped it there.
        if (last != null && _shownPlies >= 0 && history.Count == _shownPlies + 1 && !_justDropped)
        {
            // Unflipped, e2 to e4 gives cells (4,1) − (4,3) = (0,−2), so the piece starts two
            // squares below its destination. It is moved to the last sibling so it passes over the
            // other pieces.
            int to = Index(new Position(last.Substring(2, 2)));
            _gliding = _pieceImages[to];
            _glideFrom = (Vector2)(Cell(Index(new Position(last.Substring(0, 2)))) - Cell(to)) * SquareSize;
            _glideStart = Time.unscaledTime;
            _gliding.rectTransform.SetAsLastSibling();
        }
        _shownPlies = history.Count;
        _justDropped = false;
    }

    void Update()
    {
        if (_gliding == null) return;
        // Ease-out: at t = 0.5, eased = 1 − 0.25 = 0.75, so only a quarter of the starting offset
        // remains.
        float t = Mathf.Clamp01((Time.unscaledTime - _glideStart) / GlideSeconds);
        float eased = 1f - (1f - t) * (1f - t);
        Vector2 offset = _glideFrom * (1f - eased);

        float inset = SquareSize * 0.04f;
        RectTransform rect = _gliding.rectTransform;
        rect.offsetMin = new Vector2(inset, inset) + offset;
        rect.offsetMax = new Vector2(-inset, -inset) + offset;

        // At t = 1 the offsets equal what Place set in Refresh, so clearing _gliding leaves the
        // piece exactly in its cell.
        if (t >= 1f) _gliding = null;
    }

    // ---- input ----------------------------------------------------------------

    bool SquareAt(Vector2 screen, Camera eventCamera, out Position square)
    {
        square = null;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rect, screen, eventCamera, out Vector2 local))
            return false;

        Rect r = _rect.rect;
        // The local point becomes a fraction of the board times eight. A point 30% across and 10%
        // up gives file 2 and rank 0, which is c1 unflipped and f8 once flipped (7 − 2 = 5, 7 − 0
        // = 7).
        int file = Mathf.FloorToInt((local.x - r.xMin) / r.width * 8f);
        int rank = Mathf.FloorToInt((local.y - r.yMin) / r.height * 8f);
        if (file < 0 || file > 7 || rank < 0 || rank > 7) return false;

        if (Flipped) { file = 7 - file; rank = 7 - rank; }
        square = new Position((File)file, rank + 1);
        return true;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (_controller == null || !SquareAt(eventData.position, eventData.pressEventCamera, out Position square))
            return;

        ChessGame game = _controller.Game;
        Piece piece = game.GetPieceAt(square);
        // Pressing an already selected square does not call TrySelect here; pointer up decides
        // what to do with that tap.
        _selectedBefore = _controller.Selected == square;
        _dragMoved = false;
        _dragged = null;

        // A press selects like a tap; a selected piece of the side to move can
        // then be dragged.
        if (!_selectedBefore) _controller.TrySelect(square);

        // Dragging needs the square selected after the press and holding a piece of the side to
        // move in Game.
        if (_controller.Selected == square && piece != null && piece.Owner == game.WhoseTurn)
        {
            _dragFrom = square;
            _dragged = _pieceImages[Index(square)];
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (_dragged == null) return;
        _dragMoved = true;
        // Stops any slide, so Update no longer overwrites the dragged image's offsets.
        _gliding = null;

        RectTransform rect = _dragged.rectTransform;
        rect.SetAsLastSibling();

        // Carried just above the finger, which the finger would otherwise cover.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
            _pieces, eventData.position, eventData.pressEventCamera, out Vector2 local))
        {
            float size = SquareSize * 1.35f;
            Rect r = _pieces.rect;
            Vector2 position = local + new Vector2(0f, SquareSize * 0.6f);
            // Anchors are pinned to the bottom-left corner of the piece layer so offsets are plain
            // positions. The image is 1.35 squares wide, centred 0.6 of a square above the finger.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0f);
            rect.offsetMin = position - r.min - new Vector2(size, size) / 2f;
            rect.offsetMax = position - r.min + new Vector2(size, size) / 2f;
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (_controller == null) return;

        // A press that selected a piece but never moved counts as a tap below, not as a drop.
        bool dragged = _dragged != null && _dragMoved;
        _dragged = null;

        if (dragged)
        {
            // The piece was drawn above the finger, so the drop square is looked up there.
            if (SquareAt(eventData.position + new Vector2(0f, SquareSize * 0.6f * CanvasScale),
                eventData.pressEventCamera, out Position target) && target != _dragFrom)
            {
                // A drop counts as a tap on the target square.
                _justDropped = true;
                if (!_controller.TrySelect(target)) _justDropped = false;
            }
            // Runs on every drop, including one off the board or back on its own square, so the
            // dragged image snaps back into its cell.
            Refresh();
            return;
        }

        // A tap on the selected square puts it down again.
        if (_selectedBefore && SquareAt(eventData.position, eventData.pressEventCamera, out Position square)
            && square == _controller.Selected)
            _controller.TrySelect(square);
    }

    float CanvasScale
    {
        get
        {
            // The parent canvas is looked up on each access; without one the scale is 1.
            Canvas canvas = GetComponentInParent<Canvas>();
            return canvas != null ? canvas.scaleFactor : 1f;
        }
    }
}
