/*
 * Builds a 3D chess board and keeps its pieces and overlays in step with the shown game. Awake
 * loads the art set, creates the materials and builds the board: 64 clickable square cubes plus
 * board art, which is either placed as is, measured and fitted to the grid, or replaced by a
 * primitive frame. Start subscribes to the controller, coach, art-selection and settings events,
 * each of which ends in Refresh. Refresh compares the game's pieces with the kinds last drawn in
 * _kinds, reuses matching visuals by gliding them, turns pawns into promoted pieces, creates the
 * rest and captures what is left over, then redraws every overlay quad. BuildArt sets _surfaceY
 * and _modelScale, and piece and overlay placement reads them, so the art must be built before any
 * piece is created.
 */
using System.Collections.Generic;
using ChessDotNet;
using ChessDotNet.Pieces;
using UnityEngine;

/// <summary>
/// Builds and keeps the 3D chess board in sync with the game state.
/// Board and pieces come from the selected art when there is any, otherwise
/// from primitives built at runtime.
/// </summary>
public class ChessBoardView : MonoBehaviour
{
    /// <summary>
    /// Each square is one local unit, so the grid spans 0 to 8 on local x and z, and (4, y, 4) is
    /// its middle.
    /// </summary>
    const float SquareSize = 1f;
    /// <summary>
    /// Square colours, used only by the primitive squares that show when no board model replaces
    /// them.
    /// </summary>
    static readonly Color LightSquare = new Color(0.86f, 0.78f, 0.62f);
    static readonly Color DarkSquare = new Color(0.52f, 0.38f, 0.24f);

    /// <summary>
    /// Overlay quads for the last move, check, selection and legal targets; every Refresh destroys
    /// and recreates them through ClearHighlights.
    /// </summary>
    readonly List<GameObject> _highlights = new List<GameObject>();
    /// <summary>
    /// Visual standing on each occupied square. Every write to it also writes _kinds for the same
    /// square, and RebuildArt clears both, so the two always share the same keys.
    /// </summary>
    readonly Dictionary<Position, GameObject> _pieces = new Dictionary<Position, GameObject>();

    /// <summary>
    /// Type and owner of a piece visual. Pairing visuals by kind lets a piece
    /// glide to its new square instead of being rebuilt there.
    /// </summary>
    readonly struct PieceKind : System.IEquatable<PieceKind>
    {
        public readonly System.Type Type;
        public readonly Player Owner;

        public PieceKind(System.Type type, Player owner) => (Type, Owner) = (type, owner);

        /// <summary>
        /// System.Type is compared by identity, so a pawn and the queen it promotes to are
        /// different kinds even with the same owner.
        /// </summary>
        public bool Equals(PieceKind other) => Type == other.Type && Owner == other.Owner;
        public override bool Equals(object obj) => obj is PieceKind kind && Equals(kind);
        /// <summary>
        /// Combines the two fields into one hash; a null Type counts as 0.
        /// </summary>
        public override int GetHashCode() => (Type?.GetHashCode() ?? 0) * 31 + (int)Owner;
        public static bool operator ==(PieceKind a, PieceKind b) => a.Equals(b);
        public static bool operator !=(PieceKind a, PieceKind b) => !a.Equals(b);
    }

    /// <summary>
    /// Kind last drawn on each square; Refresh diffs the game against this rather than against the
    /// GameObjects.
    /// </summary>
    readonly Dictionary<Position, PieceKind> _kinds = new Dictionary<Position, PieceKind>();
    /// <summary>
    /// Renderers of the 64 square cubes, file by file; BuildArt hides or shows and repositions them
    /// each time the art changes.
    /// </summary>
    readonly List<Renderer> _squareRenderers = new List<Renderer>();
    /// <summary>
    /// Overlay materials built from the active palette; BuildMarkMaterials replaces them all when
    /// the settings change.
    /// </summary>
    Material _dotMat, _ringMat, _lastMoveMat, _checkMat, _dropLegalMat, _dropIllegalMat;
    /// <summary>
    /// Created on the first drag preview and then reused, hidden with SetActive(false) instead of
    /// destroyed.
    /// </summary>
    GameObject _dropMarker;

    /// <summary>
    /// The highlight colours. Every state is told by colour and by shape;
    /// Standard and ColorBlind only swap the colours.
    /// </summary>
    public struct Palette
    {
        /// <summary>
        /// Select colours the wash on the selected square, Target the dot or ring on a legal
        /// destination, LastMove the wash on both squares of the last move, Check the glow under a
        /// king in check, and the Drop colours the frame under a dragged piece.
        /// </summary>
        public Color Select;
        public Color Target;
        public Color LastMove;
        public Color Check;
        public Color DropLegal;
        public Color DropIllegal;
    }

    /// <summary>
    /// Alpha below 1 on every entry lets the board show through the overlay.
    /// </summary>
    public static readonly Palette Standard = new Palette
    {
        Select = new Color(0.35f, 0.72f, 0.95f, 0.55f),
        Target = new Color(0.2f, 0.8f, 0.35f, 0.75f),
        LastMove = new Color(0.95f, 0.85f, 0.3f, 0.32f),
        Check = new Color(0.95f, 0.12f, 0.08f, 0.8f),
        DropLegal = new Color(0.25f, 0.9f, 0.4f, 0.9f),
        DropIllegal = new Color(0.95f, 0.2f, 0.15f, 0.9f),
    };

    /// <summary>
    /// Blue, yellow and orange in place of green against red, the pair that
    /// is hard to tell apart for many colour-blind players.
    /// </summary>
    public static readonly Palette ColorBlind = new Palette
    {
        Select = new Color(0.00f, 0.45f, 0.70f, 0.60f),
        Target = new Color(0.94f, 0.89f, 0.26f, 0.85f),
        LastMove = new Color(0.34f, 0.71f, 0.91f, 0.38f),
        Check = new Color(0.84f, 0.37f, 0.00f, 0.90f),
        DropLegal = new Color(0.94f, 0.89f, 0.26f, 0.95f),
        DropIllegal = new Color(0.84f, 0.37f, 0.00f, 0.95f),
    };

    /// <summary>
    /// Read only when materials are built, so a change to ChessSettings.ColorBlind shows once
    /// BuildMarkMaterials runs again.
    /// </summary>
    public static Palette CurrentPalette => ChessSettings.ColorBlind ? ColorBlind : Standard;

    /// <summary>World point over the middle of the board (top of the
    /// surface) - the camera focuses here.</summary>
    public Vector3 BoardCenterWorld =>
        transform.TransformPoint(new Vector3(4 * SquareSize, _surfaceY, 4 * SquareSize));

    /// <summary>Top of the board art in local space - pieces rest here.</summary>
    public float SurfaceLocalY => _surfaceY;

    /// <summary>
    /// Half the board art's footprint in local units.
    /// </summary>
    public float HalfWidthLocal { get; private set; } = 4.3f;

    /// <summary>Framing factor (1 = default).</summary>
    public float SizeFactor { get; set; } = 1f;

    /// <summary>
    /// Lowest point of the board art in local space.
    /// </summary>
    public float BottomLocalY { get; private set; }

    /// <summary>World point under the middle of the board.</summary>
    public Vector3 BottomCenterWorld => transform.TransformPoint(new Vector3(4 * SquareSize, BottomLocalY, 4 * SquareSize));

    /// <summary>
    /// May be null; every use below checks it and falls back to primitive art.
    /// </summary>
    ChessArtSet _art;
    Transform _boardRoot;
    Transform _piecesRoot;
    GameObject _boardModel;
    /// <summary>
    /// 0.12 for the primitive frame, 0 for fitted and measured board models; pieces and overlays
    /// are placed at this height.
    /// </summary>
    float _surfaceY = 0.12f;   // local y of the playing surface
    /// <summary>
    /// Scale applied to measured board art; piece art is multiplied by the same factor so it
    /// matches the board.
    /// </summary>
    float _modelScale = 1f;
    Material _lightMat, _darkMat, _highlightMat, _whiteMat, _blackMat;

    /// <summary>
    /// BuildMaterials must run before BuildBoard, because the squares and the fallback frame take
    /// those materials.
    /// </summary>
    void Awake()
    {
        _art = ChessArtSet.Load();
        BuildMaterials();
        BuildBoard();
        // The click router is added only when this object has none yet.
        if (GetComponent<ChessClickRouter>() == null) gameObject.AddComponent<ChessClickRouter>();
        var cam = Camera.main;
        // A rig already on the camera keeps whatever board it had; only a newly added rig is
        // pointed at this view.
        if (cam != null && cam.GetComponent<ChessCameraRig>() == null)
            cam.gameObject.AddComponent<ChessCameraRig>().Board = this;
    }

    /// <summary>
    /// Each subscription here is undone in OnDestroy. Without a controller this first Refresh
    /// returns at once, and so does every later one.
    /// </summary>
    void Start()
    {
        if (ChessGameController.Instance != null)
            ChessGameController.Instance.BoardChanged += Refresh;
        if (ChessCoach.Instance != null)
            ChessCoach.Instance.Changed += Refresh;
        ChessArtSet.SelectionChanged += RebuildArt;
        ChessSettings.Changed += OnSettingsChanged;
        Refresh();

        // Every board mounts its own clock view, sharing the one clock.
        var clock = ChessClock.Instance != null ? ChessClock.Instance : gameObject.AddComponent<ChessClock>();
        // The clock view is mounted on this board, on a clock added to this object when no shared
        // instance exists.
        ChessClockView.Create(this, clock);
    }

    /// <summary>
    /// The art-selection and settings events are reached through their type names, so without this
    /// removal they would keep calling into a destroyed view.
    /// </summary>
    void OnDestroy()
    {
        if (ChessGameController.Instance != null)
            ChessGameController.Instance.BoardChanged -= Refresh;
        if (ChessCoach.Instance != null)
            ChessCoach.Instance.Changed -= Refresh;
        ChessArtSet.SelectionChanged -= RebuildArt;
        ChessSettings.Changed -= OnSettingsChanged;
    }

    /// <summary>
    /// Raised after the board and the pieces have been rebuilt.
    /// </summary>
    public event System.Action ArtRebuilt;

    /// <summary>
    /// Rebuilds the board and the pieces for the current art selection.
    /// </summary>
    public void RebuildArt()
    {
        // Build in a neutral pose so the art is measured in board space, then
        // restore the pose and keep the board centre where it was.
        var held = BoardCenterWorld;
        // Pose is saved so the art can be built at the origin with unit scale, where world-space
        // renderer bounds equal board-local values.
        var position = transform.position;
        var rot = transform.rotation;
        var localScale = transform.localScale;
        transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        transform.localScale = Vector3.one;

        // The pieces are rebuilt as well, on the new surface.
        foreach (var piece in _pieces.Values)
        {
            // Destroy takes effect at the end of the frame; deactivating first hides the piece and
            // stops it taking clicks at once.
            piece.SetActive(false);
            Destroy(piece);
        }
        // Both maps are emptied together so they keep the same keys.
        _pieces.Clear();
        _kinds.Clear();
        // Coach marks are not cleared here; the Refresh below recreates them.
        ClearHighlights();

        if (_boardModel != null)
        {
            _boardModel.SetActive(false);
            Destroy(_boardModel);
        }
        // BuildArt also resets _surfaceY and _modelScale for the new art.
        BuildArt();

        transform.localScale = localScale;
        transform.SetPositionAndRotation(position, rot);
        // Shifts the board so its centre lands where it was. With unit scale and no rotation,
        // moving from the frame (surface 0.12) to a fitted board (surface 0) raises the board by
        // 0.12 in world.
        transform.position += held - BoardCenterWorld;
        // Colliders are moved to the restored pose before any raycast in this frame.
        Physics.SyncTransforms();
        // Both maps are empty here, so Refresh treats this as a first sync and the pieces appear
        // without the pop-in animation.
        Refresh();
        ArtRebuilt?.Invoke();
    }

    void BuildMaterials()
    {
        _lightMat = Mat(LightSquare);
        _darkMat = Mat(DarkSquare);
        BuildMarkMaterials();
        // Colours of the primitive pieces; piece art brings its own materials.
        _whiteMat = Mat(new Color(0.94f, 0.94f, 0.9f));
        _blackMat = Mat(new Color(0.15f, 0.16f, 0.2f));
    }

    /// <summary>
    /// The board's overlays, from the active palette. Each state also has its
    /// own shape - a wash, a dot, a ring, a glow, a frame - so it reads
    /// without its colour.
    /// </summary>
    void BuildMarkMaterials()
    {
        // Each call creates new materials; quads already on the board keep the old ones until
        // Refresh replaces them.
        var pal = CurrentPalette;
        _highlightMat = OverlayMat(pal.Select);
        // The dot and the ring share the Target colour and differ only in texture, so a capture
        // reads by shape alone.
        _dotMat = OverlayMat(pal.Target, MarkTexture(Mark.Dot));
        _ringMat = OverlayMat(pal.Target, MarkTexture(Mark.Ring));
        _lastMoveMat = OverlayMat(pal.LastMove);
        _checkMat = OverlayMat(pal.Check, MarkTexture(Mark.Glow));
        _dropLegalMat = OverlayMat(pal.DropLegal, MarkTexture(Mark.Frame));
        _dropIllegalMat = OverlayMat(pal.DropIllegal, MarkTexture(Mark.Frame));
    }

    /// <summary>
    /// Rebuilds the highlight materials when the settings change, so the
    /// palette switches without a relaunch.
    /// </summary>
    void OnSettingsChanged()
    {
        // Runs on every settings change, not only on the palette switch.
        BuildMarkMaterials();
        Refresh();
    }

    enum Mark { Dot, Ring, Glow, Frame }
    /// <summary>
    /// Static, so each mark texture is built once and shared by every board view for the rest of
    /// the run.
    /// </summary>
    static readonly Dictionary<Mark, Texture2D> s_MarkTextures = new Dictionary<Mark, Texture2D>();

    /// <summary>
    /// One soft-edged white texture per mark, cached. The alpha comes from
    /// the texture and the colour from the overlay material, so a palette
    /// swap repaints every mark.
    /// </summary>
    static Texture2D MarkTexture(Mark mark)
    {
        // A cached texture is returned as is, so each mark is rasterised only once.
        if (s_MarkTextures.TryGetValue(mark, out var cached))
        {
            return cached;
        }

        const int size = 128;
        // Coordinates run from -1 to 1 across 128 pixels, so one pixel is 0.0156 wide and the
        // 0.0195 feather softens each edge over about 1.25 pixels.
        const float feather = 2.5f / size;
        // Clamp keeps the edge texels from wrapping around onto the opposite side.
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true)
        {
            wrapMode = TextureWrapMode.Clamp,
            name = mark + " Mark",
        };
        var pixels = new Color32[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Pixel centres are mapped to -1..1: x = 0 gives -0.992 and x = 127 gives 0.992.
                var dx = (x + 0.5f) / size * 2f - 1f;
                var dy = (y + 0.5f) / size * 2f - 1f;
                var radius = Mathf.Sqrt(dx * dx + dy * dy);   // 1 at the edge midpoints, √2 at the corners
                float alpha;
                switch (mark)
                {
                    case Mark.Dot:
                        // A small disc in the middle of the square.
                        alpha = Mathf.Clamp01((0.32f - radius) / feather);
                        break;
                    case Mark.Ring:
                        // A ring near the square's edge for a capture.
                        alpha = Mathf.Clamp01((0.98f - radius) / feather)
                                * Mathf.Clamp01((radius - 0.8f) / feather);
                        break;
                    case Mark.Glow:
                        // Check: a glow fading out from the centre.
                        alpha = Mathf.Clamp01(1f - radius) * Mathf.Clamp01(1f - radius);
                        break;
                    default:
                        // Drop guide: a thin square frame.
                        alpha = Mathf.Clamp01((Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) - 0.84f) / feather)
                                * Mathf.Clamp01((1f - Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy))) / feather);
                        break;
                }
                // White with alpha only, so the overlay material's colour tints the mark.
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        }
        texture.SetPixels32(pixels);
        // Dropping the CPU copy saves memory, so the pixels cannot be read back afterwards.
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        s_MarkTextures[mark] = texture;
        return texture;
    }

    static Material Mat(Color color)
    {
        // Opaque Standard material with a low gloss of 0.18.
        var m = new Material(Shader.Find("Standard")) { color = color };
        m.SetFloat("_Glossiness", 0.18f);
        return m;
    }

    /// <summary>
    /// A wash or a mark laid over the board, tinted with the given colour.
    /// </summary>
    static Material OverlayMat(Color color, Texture2D texture = null)
    {
        // Standard stands in where Sprites/Default is missing.
        var mat = new Material(
            Shader.Find("Sprites/Default") ?? Shader.Find("Standard"))
        {
            color = color,
        };
        // Wash overlays take no texture, so the colour covers the whole quad.
        if (texture != null)
        {
            mat.mainTexture = texture;
        }
        return mat;
    }

    void BuildBoard()
    {
        // Parent of the squares and also of every highlight, coach mark and drop marker.
        _boardRoot = new GameObject("Squares").transform;
        _boardRoot.SetParent(transform, false);
        _piecesRoot = new GameObject("Pieces").transform;
        _piecesRoot.SetParent(transform, false);

        // Always built: the squares take the clicks, and hide themselves
        // once a board model replaces them.
        for (int f = 0; f < 8; f++)
        {
            for (int r = 1; r <= 8; r++)
            {
                // The cube keeps its collider, unlike every other primitive here, because the
                // squares are what clicks hit.
                var sq = GameObject.CreatePrimitive(PrimitiveType.Cube);
                sq.name = $"Square_{(char)('a' + f)}{r}";
                sq.transform.SetParent(_boardRoot, false);
                // 0.12 thick; BuildArt sets the height so the top meets the playing surface.
                sq.transform.localScale = new Vector3(SquareSize, 0.12f, SquareSize);
                var marker = sq.AddComponent<ChessSquare>();
                // File is cast from 0..7 here and back to int in SquareToLocal, so both sides use
                // the same order.
                marker.File = (File)f;
                marker.Rank = r;
                var renderer = sq.GetComponent<Renderer>();
                // Squares alternate by the parity of file index plus rank: an odd sum takes the
                // dark material, since the rank counts from 1, so a1 is dark.
                renderer.sharedMaterial = (f + r) % 2 == 1 ? _darkMat : _lightMat;
                _squareRenderers.Add(renderer);
            }
        }

        // The squares must exist first, since BuildArt hides and repositions them.
        BuildArt();
    }

    /// <summary>
    /// Uses the selected board art when one exists; otherwise falls back
    /// to a primitive frame so the game always has a board to play on.
    /// </summary>
    void BuildArt()
    {
        // No art set or no board choice leads to the primitive frame below.
        var option = _art != null ? _art.CurrentBoard : null;
        var boardPrefab = option != null ? option.prefab : null;
        // A fitted board is always accepted; other art goes through BuildBoardModel, which reports
        // false when the prefab has no renderers.
        var hasModel = boardPrefab != null && (option.fitted ? PlaceFittedBoard(boardPrefab) : BuildBoardModel(boardPrefab));

        if (!hasModel)
        {
            // Resets values a previous model may have set.
            _modelScale = 1f;
            _surfaceY = 0.12f;
            var frame = GameObject.CreatePrimitive(PrimitiveType.Cube);
            frame.name = "Frame";
            frame.transform.SetParent(transform, false);
            // 8.6 wide leaves a 0.3 rim around the 8-unit grid; 0.08 thick and centred on y 0, so
            // its top is at 0.04.
            frame.transform.localScale = new Vector3(8.6f, 0.08f, 8.6f);
            frame.transform.localPosition = new Vector3(4 * SquareSize, 0f, 4 * SquareSize);
            // The frame takes no clicks, leaving them to the squares.
            StripColliders(frame);
            frame.GetComponent<Renderer>().sharedMaterial = Mat(new Color(0.28f, 0.18f, 0.1f));
            _boardModel = frame;
        }

        // Footprint and underside of the board art.
        var artRenderers = _boardModel.GetComponentsInChildren<Renderer>();
        if (artRenderers.Length > 0)
        {
            var bounds = artRenderers[0].bounds;
            foreach (var r in artRenderers)
            {
                bounds.Encapsulate(r.bounds);
            }
            // For the primitive frame this gives 8.6 / 2 = 4.3, the same as the default, and
            // BottomLocalY becomes -0.04.
            HalfWidthLocal = Mathf.Max(bounds.size.x, bounds.size.z) / 2f;
            BottomLocalY = bounds.min.y;
        }

        // The squares show only when no board model stands in for them, and
        // always sit just under the playing surface.
        foreach (var r in _squareRenderers)
        {
            r.enabled = !hasModel;
            var sq = r.GetComponent<ChessSquare>();
            // Centred 0.06 under the surface with 0.12 thickness: for the frame (surface 0.12) a
            // square runs from 0 to 0.12, so its top is the surface.
            r.transform.localPosition = SquareToLocal(new Position(sq.File, sq.Rank)) + Vector3.up * (_surfaceY - 0.06f);
        }
    }

    /// <summary>
    /// Places a fitted board as it is: its squares already match the 8x8
    /// grid at the board's height, so nothing is scaled or moved.
    /// </summary>
    bool PlaceFittedBoard(GameObject prefab)
    {
        // Instantiated with its local transform under the board, so the prefab's own placement on
        // the grid is kept.
        var board = Instantiate(prefab, transform, false);
        board.name = "BoardModel";
        StripColliders(board);
        _boardModel = board;
        _modelScale = 1f;
        // A fitted board's surface is at local y 0.
        _surfaceY = 0f;
        return true;
    }

    /// <summary>
    /// Fits other board art to the grid. The squares are the renderers no
    /// larger than the one named "black", or, without one, everything but
    /// the largest renderer. They are scaled to span the grid and centred
    /// on it; downward probes then turn the board so a1 is dark and set its
    /// height from the surface at the centre.
    /// </summary>
    bool BuildBoardModel(GameObject prefab)
    {
        // Colliders of the art are stripped so raycasts only meet the square cubes and the
        // temporary probes added below.
        var board = Instantiate(prefab, transform, false);
        board.name = "BoardModel";
        StripColliders(board);
        var renderers = board.GetComponentsInChildren<Renderer>();
        // Without renderers there is nothing to measure; the caller then builds the primitive
        // frame.
        if (renderers.Length == 0)
        {
            Destroy(board);
            return false;
        }

        _boardModel = board;
        var squares = new List<Renderer>();
        Renderer black = null;
        foreach (var r in renderers)
        {
            // Case-insensitive name match; when several match, the last one is used.
            if (r.name.ToLowerInvariant().Contains("black"))
            {
                black = r;
            }
        }
        if (black != null)
        {
            var blackArea = Area(black.bounds);
            foreach (var r in renderers)
            {
                // Footprint area up to 10% above the black renderer's counts as a square, which
                // includes the black renderer itself.
                if (Area(r.bounds) <= blackArea * 1.1f)
                {
                    squares.Add(r);
                }
            }
        }
        // Reached only when no renderer's name contains "black", since the black renderer always
        // passes its own area test.
        if (squares.Count == 0)
        {
            // No square found by size: leave the largest footprint out as
            // the frame.
            Renderer frame = null;
            // With a single renderer no frame is chosen and that renderer alone is treated as the
            // squares.
            if (renderers.Length > 1)
            {
                foreach (var r in renderers)
                {
                    if (frame == null || Area(r.bounds) > Area(frame.bounds))
                    {
                        frame = r;
                    }
                }
            }
            foreach (var r in renderers)
            {
                if (r != frame)
                {
                    squares.Add(r);
                }
            }
        }

        // 1. Size: scale the model until its squares span the 8x8 grid.
        _modelScale = 8f / Mathf.Max(Union(squares).size.x, Union(squares).size.z);
        board.transform.localScale *= _modelScale;

        // 2. Centre: centre of the squares over centre of the grid.
        var b = Union(squares);
        var center = transform.TransformPoint(new Vector3(4 * SquareSize, 0f, 4 * SquareSize));
        // Moves the squares' centre over the grid centre and their top onto the grid plane.
        board.transform.position += new Vector3(center.x - b.center.x, center.y - b.max.y, center.z - b.center.z);

        // 3. Orientation and height: temporary mesh colliders on the squares
        //    are probed from above. Without readable meshes the board stays
        //    with its squares' top on the grid.
        var surfaceY = 0f;
        var probes = new List<MeshCollider>();
        foreach (var r in squares)
        {
            var f = r.GetComponent<MeshFilter>();
            // Renderers without a CPU-readable mesh get no probe collider and are left out of the
            // probing.
            if (f == null || f.sharedMesh == null || !f.sharedMesh.isReadable)
            {
                continue;
            }
            var probe = r.gameObject.AddComponent<MeshCollider>();
            probe.sharedMesh = f.sharedMesh;
            probes.Add(probe);
        }
        if (probes.Count > 0)
        {
            // Makes the new colliders and the moved board visible to the raycasts below.
            Physics.SyncTransforms();
            // World point above the centre of a1.
            var dropAt = transform.TransformPoint(SquareToLocal(new Position(File.A, 1)));
            // a1 must be the dark square; turn the board a quarter if not.
            if (black != null && ProbeSquare(dropAt, probes, out var first) && first.collider.gameObject != black.gameObject)
            {
                // Turns about the grid centre and the board's up axis, so the centring from step 2
                // is kept.
                board.transform.RotateAround(center, transform.up, 90f);
                Physics.SyncTransforms();
            }
            // d4's centre, half a square from the grid centre, falls inside one square instead of
            // on the corner where four meet.
            if (ProbeSquare(transform.TransformPoint(SquareToLocal(new Position(File.D, 4))), probes, out var centreHit))
            {
                // Height of the probed surface above the grid plane; positive when the squares
                // stand above it.
                surfaceY = centreHit.point.y - center.y;
            }
            // The probes are only for measuring; they are disabled and removed so they take no
            // later clicks.
            foreach (var probe in probes)
            {
                probe.enabled = false;
                Destroy(probe);
            }
        }
        // Squares sit on the surface; pieces share the same y.
        board.transform.position -= transform.up * surfaceY;
        _surfaceY = 0f;
        return true;
    }

    /// <summary>
    /// Casts from 20 above the point down 40 units, so surfaces within 20 units either side are
    /// found; only probe colliders count, and the nearest hit wins.
    /// </summary>
    static bool ProbeSquare(Vector3 point, List<MeshCollider> probes, out RaycastHit hit)
    {
        hit = default;
        var found = false;
        foreach (var h in Physics.RaycastAll(point + Vector3.up * 20f, Vector3.down, 40f))
        {
            if (!(h.collider is MeshCollider hc) || !probes.Contains(hc))
            {
                continue;
            }
            if (!found || h.distance < hit.distance)
            {
                hit = h;
                found = true;
            }
        }
        return found;
    }

    static float Area(Bounds b) => b.size.x * b.size.z;

    /// <summary>
    /// Expects at least one renderer; BuildBoardModel's list is never empty by the time it calls
    /// this.
    /// </summary>
    static Bounds Union(List<Renderer> renderers)
    {
        var b = renderers[0].bounds;
        for (var i = 1; i < renderers.Count; i++)
        {
            b.Encapsulate(renderers[i].bounds);
        }
        return b;
    }

    /// <summary>
    /// Synchronises the piece visuals with the current game state.
    /// </summary>
    public void Refresh()
    {
        // Refresh reads the controller's shown game, which is what the board displays.
        var controller = ChessGameController.Instance;
        var game = controller?.ShownGame;
        if (game is null) return;

        // What stands on each square now.
        var current = new Dictionary<Position, Piece>();
        for (var f = 0; f < 8; f++)
            for (var r = 1; r <= 8; r++)
            {
                var pos = new Position((File)f, r);
                var piece = game.GetPieceAt(pos);
                if (piece is not null) current[pos] = piece;
            }

        // Squares whose kind changed: stale ones give up their visual, fresh
        // ones need one. Squares whose kind survives stay put.
        var stale = new List<Position>();
        foreach (var kv in _kinds)
            if (!current.TryGetValue(kv.Key, out var piece) || KindOf(piece) != kv.Value)
                stale.Add(kv.Key);

        var fresh = new List<Position>();
        foreach (var kv in current)
            if (!_kinds.TryGetValue(kv.Key, out var was) || was != KindOf(kv.Value))
                fresh.Add(kv.Key);

        // Visuals released from stale squares, available for reuse by kind before anything is
        // created.
        var spare = new Dictionary<Position, (GameObject Go, PieceKind Kind)>();
        foreach (var square in stale)
        {
            spare[square] = (_pieces[square], _kinds[square]);
            _pieces.Remove(square);
            _kinds.Remove(square);
        }

        // True when nothing was removed and no visuals exist: the first fill, or the one right
        // after RebuildArt. Pieces then appear without popping in.
        var firstSync = stale.Count == 0 && _pieces.Count == 0;
        // Longest glide of this refresh; captures are timed against it.
        var longestGlide = 0f;

        // Fresh squares for which no spare of the same kind was found.
        var unmatched = new List<Position>();
        foreach (var to in fresh)
        {
            var kind = KindOf(current[to]);
            // Each fresh square takes the nearest spare of its own kind; the order of the fresh
            // list decides who takes it first.
            var from = Nearest(spare, to, k => k == kind);
            if (from is null)
            {
                unmatched.Add(to);
                continue;
            }
            // Capture example exd5: the e4 pawn glides to d5 in 0.22 + 0.07 × 1.414, about 0.32 s,
            // and the black pawn left at d5 is captured after 0.7 × 0.32, about 0.22 s.
            longestGlide = Mathf.Max(longestGlide, Glide(spare[from].Go, from, to, current[to], null));
            _pieces[to] = spare[from].Go;
            _kinds[to] = kind;
            spare.Remove(from);
        }

        // A promoted piece comes from a spare pawn of the same owner, which
        // glides over and is swapped for the new piece on arrival. Anything
        // else is created on its square.
        foreach (var to in unmatched)
        {
            var piece = current[to];
            var kind = KindOf(piece);
            // Promotion example e7-e8=Q: no spare queen exists, so the spare white pawn from e7
            // glides to e8 and is replaced on arrival.
            var from = Nearest(spare, to, k => k.Owner == kind.Owner && k.Type == typeof(Pawn));
            if (from is not null)
            {
                var pawn = spare[from].Go;
                longestGlide = Mathf.Max(longestGlide, Glide(pawn, from, to, piece, () => SwapPromoted(pawn)));
                _pieces[to] = pawn;
                // The new kind is recorded at once even though the visual is still the pawn, so
                // the next Refresh does not treat e8 as changed.
                _kinds[to] = kind;
                spare.Remove(from);
                continue;
            }
            var go = CreatePiece(piece, to);
            // New pieces pop in except on the first sync, when the whole board appears together.
            if (!firstSync) go.GetComponent<ChessPieceMover>().PopIn();
            _pieces[to] = go;
            _kinds[to] = kind;
        }

        // Removed units are captured once the mover is most of the way there.
        foreach (var departed in spare.Values)
            departed.Go.GetComponent<ChessPieceMover>().Capture(delay: longestGlide * 0.7f);

        // Lift the selected piece.
        foreach (var kv in _pieces)
            kv.Value.GetComponent<ChessPieceMover>().SetLifted(controller.Selected == kv.Key);

        // All action highlights are rebuilt from scratch below.
        ClearHighlights();

        // Review only shows the position itself - no last-move marks on top.
        var reviewing = ChessCoach.Instance != null && ChessCoach.Instance.Reviewing;
        var history = controller.MoveHistory;
        // The last history entry is read as two squares from its first four characters, e.g.
        // "e2e4" gives e2 and e4; shorter entries get no mark.
        if (!reviewing && history.Count > 0 && history[^1].Length >= 4)
        {
            // Heights are staggered so later overlays lie above earlier ones: last move 0.016,
            // check 0.018, selection 0.020, targets 0.022, coach 0.025, drop frame 0.026.
            AddHighlight(new Position(history[^1].Substring(0, 2)), _lastMoveMat, 0.96f, 0.016f);
            AddHighlight(new Position(history[^1].Substring(2, 2)), _lastMoveMat, 0.96f, 0.016f);
        }
        // Only the king of the side to move can be in check here; its glow is 1.25 squares wide
        // and spills onto the neighbours.
        if (game.IsInCheck(game.WhoseTurn))
        {
            foreach (var kv in current)
                if (kv.Value is King && kv.Value.Owner == game.WhoseTurn)
                    AddHighlight(kv.Key, _checkMat, 1.25f, 0.018f);
        }
        if (controller.Selected is not null) AddHighlight(controller.Selected, _highlightMat, 0.9f, 0.020f);
        foreach (var move in controller.ValidTargets)
        {
            // A capture is a target holding a piece, or a pawn changing file, which also covers en
            // passant onto an empty square, e.g. e5xd6.
            var capture = game.GetPieceAt(move.NewPosition) is not null ||
                          (game.GetPieceAt(move.OriginalPosition) is Pawn && move.OriginalPosition.File != move.NewPosition.File);
            AddHighlight(move.NewPosition, capture ? _ringMat : _dotMat, 1f, 0.022f);
        }

        RefreshCoachMarks();
    }

    // Square tints from the coach, kept apart from the action highlights and
    // laid just above them.
    readonly List<GameObject> _coachMarks = new List<GameObject>();
    /// <summary>
    /// One overlay material per coach colour, reused across refreshes; these do not follow the
    /// palette.
    /// </summary>
    readonly Dictionary<Color, Material> _coachMaterials = new Dictionary<Color, Material>();

    void RefreshCoachMarks()
    {
        // Coach marks are rebuilt on every Refresh, like the action highlights.
        foreach (var g in _coachMarks)
        {
            Destroy(g);
        }
        _coachMarks.Clear();
        var coach = ChessCoach.Instance;
        if (coach == null)
        {
            return;
        }
        foreach (var mark in coach.Marks)
        {
            if (!_coachMaterials.TryGetValue(mark.color, out var mat))
            {
                _coachMaterials[mark.color] = mat = OverlayMat(mark.color);
            }
            var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            q.name = "Coach Mark";
            q.transform.SetParent(_boardRoot, false);
            // 0.025 above the surface puts coach marks over every action highlight (highest at
            // 0.022).
            q.transform.localPosition = SquareToLocal(mark.square) + Vector3.up * (_surfaceY + 0.025f);
            q.transform.localRotation = Quaternion.Euler(90, 0, 0);
            q.transform.localScale = new Vector3(0.96f, 0.96f, 1f);
            // The quad takes no clicks, so picks go through to the squares beneath.
            StripColliders(q);
            q.GetComponent<Renderer>().sharedMaterial = mat;
            _coachMarks.Add(q);
        }
    }

    static PieceKind KindOf(Piece piece) => new PieceKind(piece.GetType(), piece.Owner);

    /// <summary>
    /// The spare unit matching a kind that stands closest to a square, so a
    /// line of identical units glides rather than swaps.
    /// </summary>
    static Position Nearest(Dictionary<Position, (GameObject Go, PieceKind Kind)> candidates, Position to, System.Func<PieceKind, bool> match)
    {
        // Returns null when no candidate matches.
        Position best = null;
        var bestDistance = int.MaxValue;
        foreach (var kv in candidates)
        {
            if (!match(kv.Value.Kind)) continue;
            // Manhattan distance; a tie keeps the candidate found first. Example castling: a white
            // rook needed on f1 picks the spare on h1 (distance 2) over a1 (distance 5).
            var distance = Mathf.Abs((int)kv.Key.File - (int)to.File) + Mathf.Abs(kv.Key.Rank - to.Rank);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = kv.Key;
            }
        }
        return best;
    }

    /// <summary>
    /// How long a glide of this distance takes - one formula for every
    /// animation that has to land together with it.
    /// </summary>
    public static float GlideSeconds(Position from, Position to)
    {
        // Straight-line distance in squares, so one diagonal step counts as 1.414.
        var squares = Vector2.Distance(new Vector2((int)from.File, from.Rank), new Vector2((int)to.File, to.Rank));
        // One square takes 0.29 s; the 0.7 s cap is reached from about 6.9 squares, so a full rank
        // of 7 squares takes 0.7 s.
        return Mathf.Min(0.22f + 0.07f * squares, 0.7f);
    }

    /// <summary>World point above a square's surface - where animations anchor.</summary>
    public Vector3 SquareWorld(Position square) => transform.TransformPoint(SquareToLocal(square) + Vector3.up * _surfaceY);

    /// <summary>
    /// Glides a unit to a square in an arc; knights hop higher. Returns the
    /// seconds the glide takes.
    /// </summary>
    float Glide(GameObject go, Position from, Position to, Piece piece, System.Action onArrive)
    {
        var squares = Vector2.Distance(new Vector2((int)from.File, from.Rank), new Vector2((int)to.File, to.Rank));
        var duration = GlideSeconds(from, to);
        // Knights always hop 0.8 high; other pieces arc 0.12 + 0.04 per square, e.g. 0.28 over
        // four squares.
        var lift = piece is Knight ? 0.8f : 0.12f + 0.04f * squares;
        // Picking follows the unit to its new square as soon as the glide starts.
        go.GetComponent<ChessPiecePick>().Square = to;
        go.GetComponent<ChessPieceMover>().MoveTo(SquareToLocal(to), duration, lift, onArrive);
        return duration;
    }

    /// <summary>
    /// Swaps a promoting pawn's model for the unit's new likeness
    /// and pops the new one in.
    /// </summary>
    void SwapPromoted(GameObject pawn)
    {
        // The pawn's square is found again by identity, since it is stored under its destination
        // square when it arrives.
        Position square = null;
        foreach (var kv in _pieces)
            if (kv.Value == pawn) { square = kv.Key; break; }
        var piece = square is not null ? ChessGameController.Instance?.ShownGame?.GetPieceAt(square) : null;
        // With nothing on that square the pawn visual is left in place.
        if (piece is null) return;
        // Colliders go first because Destroy is deferred; the pawn then takes no clicks for the
        // rest of the frame.
        StripColliders(pawn);
        Destroy(pawn);
        var go = CreatePiece(piece, square);
        go.GetComponent<ChessPieceMover>().PopIn(0.2f);
        // The new visual replaces the pawn under the same square; the kind matches what Refresh
        // already recorded.
        _pieces[square] = go;
        _kinds[square] = KindOf(piece);
    }

    GameObject CreatePiece(Piece piece, Position pos)
    {
        // Piece art from the art set; without it, the primitive pieces below
        // stand in.
        var art = _art != null ? _art.PrefabFor(piece) : null;
        var instance = art != null ? BuildPieceModel(art, piece, pos) : BuildPrimitivePiece(piece, pos);
        // Clicks read the square from this component; Glide moves it with the piece.
        instance.AddComponent<ChessPiecePick>().Square = pos;
        instance.AddComponent<ChessPieceMover>().Init();
        return instance;
    }

    GameObject BuildPieceModel(GameObject prefab, Piece piece, Position pos)
    {
        // An empty root carries position, facing and collider; the art sits under it as a child.
        var go = new GameObject($"{piece.Owner} {piece.GetType().Name}");
        go.transform.SetParent(_piecesRoot, false);
        go.transform.localPosition = SquareToLocal(pos) + Vector3.up * _surfaceY;
        if (piece.Owner == Player.Black)
        {
            // Black pieces are turned half a turn so they face the other side.
            go.transform.localRotation = Quaternion.Euler(0, 180, 0);
        }

        var model = Instantiate(prefab, go.transform, false);
        model.name = prefab.name;   // not "(Clone)"
        StripColliders(model);
        model.transform.localPosition = Vector3.zero;
        // Scaled with the board art.
        model.transform.localScale *= _modelScale;

        var renderers = model.GetComponentsInChildren<Renderer>();
        // Art without renderers can't be measured, so the root is returned without a collider.
        if (renderers.Length == 0)
        {
            return go;
        }
        var bounds = renderers[0].bounds;
        foreach (var r in renderers)
        {
            bounds.Encapsulate(r.bounds);
        }
        // Sit on the square, centred on its footprint.
        var anchor = go.transform.position;
        // Puts the model's lowest point on the root, which is at the surface, and centres its
        // footprint over the square.
        var offset = new Vector3(anchor.x - bounds.center.x, anchor.y - bounds.min.y, anchor.z - bounds.center.z);
        model.transform.position += offset;
        // The bounds are moved by the same offset so the collider below matches the moved model.
        bounds.center += offset;
        // Generous hit box, at least 0.6 of a square wide. The world size is
        // divided by the piece root's lossy scale, the space the box lives in.
        var collider = go.AddComponent<BoxCollider>();
        var rootScale = go.transform.lossyScale;
        collider.center = go.transform.InverseTransformPoint(bounds.center);
        // Example: a model 0.3 wide on a board of world scale 1 still gets a box 0.6 wide.
        var flat = Mathf.Max(bounds.size.x, bounds.size.z, 0.6f * transform.lossyScale.x);
        collider.size = new Vector3(flat / Mathf.Abs(rootScale.x), bounds.size.y / Mathf.Abs(rootScale.y), flat / Mathf.Abs(rootScale.z));
        return go;
    }

    GameObject BuildPrimitivePiece(Piece piece, Position pos)
    {
        // Parts are added at the origin with local offsets and the whole piece is then placed on
        // its square.
        var go = new GameObject(piece.GetType().Name);
        var mat = piece.Owner == Player.White ? _whiteMat : _blackMat;
        switch (piece)
        {
            case Pawn:
                // Unity's cylinder is 2 units tall, so a y-scale of 0.18 centred at 0.18 gives a
                // base from 0 to 0.36, resting on the surface.
                Part(go, PrimitiveType.Cylinder, new Vector3(0, 0.18f, 0), new Vector3(0.34f, 0.18f, 0.34f), mat);
                Part(go, PrimitiveType.Sphere, new Vector3(0, 0.42f, 0), new Vector3(0.28f, 0.28f, 0.28f), mat);
                break;
            case Rook:
                Part(go, PrimitiveType.Cylinder, new Vector3(0, 0.28f, 0), new Vector3(0.42f, 0.28f, 0.42f), mat);
                Part(go, PrimitiveType.Cube, new Vector3(0, 0.52f, 0), new Vector3(0.48f, 0.12f, 0.48f), mat);
                break;
            case Knight:
                Part(go, PrimitiveType.Cylinder, new Vector3(0, 0.22f, 0), new Vector3(0.38f, 0.22f, 0.38f), mat);
                Part(go, PrimitiveType.Sphere, new Vector3(0.08f, 0.48f, 0.05f), new Vector3(0.32f, 0.34f, 0.3f), mat);
                break;
            case Bishop:
                Part(go, PrimitiveType.Cylinder, new Vector3(0, 0.24f, 0), new Vector3(0.34f, 0.24f, 0.34f), mat);
                Part(go, PrimitiveType.Sphere, new Vector3(0, 0.5f, 0), new Vector3(0.26f, 0.36f, 0.26f), mat);
                break;
            case Queen:
                Part(go, PrimitiveType.Cylinder, new Vector3(0, 0.26f, 0), new Vector3(0.4f, 0.26f, 0.4f), mat);
                Part(go, PrimitiveType.Sphere, new Vector3(0, 0.54f, 0), new Vector3(0.34f, 0.34f, 0.34f), mat);
                Part(go, PrimitiveType.Cylinder, new Vector3(0, 0.78f, 0), new Vector3(0.08f, 0.12f, 0.08f), mat);
                break;
            case King:
                Part(go, PrimitiveType.Cylinder, new Vector3(0, 0.28f, 0), new Vector3(0.42f, 0.28f, 0.42f), mat);
                Part(go, PrimitiveType.Sphere, new Vector3(0, 0.56f, 0), new Vector3(0.34f, 0.34f, 0.34f), mat);
                // Two crossed thin cubes at the same height form the king's cross.
                Part(go, PrimitiveType.Cube, new Vector3(0, 0.82f, 0), new Vector3(0.08f, 0.22f, 0.08f), mat);
                Part(go, PrimitiveType.Cube, new Vector3(0, 0.82f, 0), new Vector3(0.22f, 0.08f, 0.08f), mat);
                break;
        }
        go.transform.SetParent(_piecesRoot, false);
        go.transform.localPosition = SquareToLocal(pos) + Vector3.up * _surfaceY;
        // One box per piece, 0.6 wide and reaching from just below the surface to about 0.93,
        // replaces the parts' own colliders as the pick target.
        var collider = go.AddComponent<BoxCollider>();
        collider.center = new Vector3(0, 0.45f, 0);
        collider.size = new Vector3(0.6f, 0.95f, 0.6f);
        return go;
    }

    static void Part(GameObject parent, PrimitiveType type, Vector3 localPos, Vector3 scale, Material mat)
    {
        var part = GameObject.CreatePrimitive(type);
        part.transform.SetParent(parent.transform, false);
        part.transform.localPosition = localPos;
        part.transform.localScale = scale;
        // The parts' colliders are removed so only the root box takes picks.
        StripColliders(part);
        part.GetComponent<Renderer>().sharedMaterial = mat;
    }

    static void StripColliders(GameObject go)
    {
        // Covers the object and all its children; disabling first takes the collider out of
        // physics at once, before the deferred Destroy.
        foreach (var col in go.GetComponentsInChildren<Collider>())
        {
            col.enabled = false;
            Destroy(col);
        }
    }

    void AddHighlight(Position pos, Material mat, float size, float lift)
    {
        var quad = MarkQuad("Highlight", mat);
        quad.transform.localPosition = SquareToLocal(pos) + Vector3.up * (_surfaceY + lift);
        // The quad lies in the xz plane once rotated, so its x and y scales set its width along
        // files and ranks.
        quad.transform.localScale = new Vector3(size, size, 1f);
        _highlights.Add(quad);
    }

    GameObject MarkQuad(string name, Material mat)
    {
        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = name;
        quad.transform.SetParent(_boardRoot, false);
        // A quad faces -z by default; a 90° turn about x lays it flat with its visible side up.
        quad.transform.localRotation = Quaternion.Euler(90, 0, 0);
        StripColliders(quad);
        var renderer = quad.GetComponent<Renderer>();
        renderer.sharedMaterial = mat;
        // Overlays cast no shadows onto the board or the pieces.
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return quad;
    }

    void ClearHighlights()
    {
        // Only action highlights are cleared here; coach marks and the drop marker are handled
        // separately.
        foreach (var go in _highlights) Destroy(go);
        _highlights.Clear();
    }

    /// <summary>
    /// Floor guide while dragging: frames the square under the pointer in
    /// the legal or the illegal drop colour; a null square hides it.
    /// </summary>
    public void ShowDropPreview(Position square, bool legal)
    {
        // A null square hides the marker but keeps it for the next preview.
        if (square is null)
        {
            if (_dropMarker != null)
            {
                _dropMarker.SetActive(false);
            }
            return;
        }
        if (_dropMarker == null)
        {
            _dropMarker = MarkQuad("Drop Preview", _dropLegalMat);
        }
        _dropMarker.SetActive(true);
        // The material is set on every call, so a palette change reaches the marker on its next
        // update.
        _dropMarker.GetComponent<Renderer>().sharedMaterial = legal ? _dropLegalMat : _dropIllegalMat;
        // 0.026 above the surface, the highest overlay, so the frame shows above coach marks.
        _dropMarker.transform.localPosition = SquareToLocal(square) + Vector3.up * (_surfaceY + 0.026f);
        _dropMarker.transform.localScale = new Vector3(0.98f, 0.98f, 1f);
    }

    /// <summary>Board-local position of a square's centre.</summary>
    public static Vector3 SquareToLocal(Position pos)
    {
        // Files run along local x, ranks along local z.
        var f = (int)pos.File;
        // Example e4: file index 4 and rank 4 - 1 = 3 give (4.5, 0, 3.5). Y is 0; callers add the
        // surface height where they need it.
        var r = pos.Rank - 1;
        return new Vector3(f * SquareSize + SquareSize / 2, 0f, r * SquareSize + SquareSize / 2);
    }
}
