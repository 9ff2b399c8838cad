/*
 * Builds a world-space menu for the chess board out of cubes, text meshes and buttons, then
 * refreshes it every frame from the game's singletons (controller, clock, coach, online service,
 * settings, audio, tutorial, room). Create runs Build once, which lays out the main page and every
 * sub-page as sibling objects; ShowPage then keeps exactly one of them active. Build finally moves
 * everything except the promotion row and the two cards into a Body group, so SetHidden can fold
 * the menu away as a unit. Button presses call straight into the other systems, and the per-frame
 * Update methods only copy their state back into labels. Promotion is the one two-step flow: a
 * PromotionRequired event stores a move, and a later piece button applies it.
 */
using System;
using System.Linq;
using ChessDotNet;
using UnityEngine;

/// <summary>
/// The in-headset menu: a panel by the board with new game, opponent and level,
/// time control, take back and hints, and pages for online play, comfort,
/// settings, credits and review.
/// </summary>
public class ChessVrPanel : MonoBehaviour
{
    /// <summary>
    /// Panel size in local units; Build positions every row and card as offsets from these.
    /// </summary>
    private const float Width = 0.5f;
    private const float Height = 0.41f;
    /// <summary>
    /// Column limit that Update passes to Wrap for the status line under the title.
    /// </summary>
    private const int WrapColumns = 44;

    /// <summary>
    /// True while the menu is dismissed for the game. The board stays; everything
    /// on the wall goes until you open it again.
    /// </summary>
    public bool Hidden => _body != null && !_body.gameObject.activeSelf;

    /// <summary>
    /// Builds the whole thing under the given parent.
    /// </summary>
    public static ChessVrPanel Create(Transform parent, Action recenter)
    {
        // Build runs synchronously here, so every field is assigned before Unity calls the
        // component's Start or Update.
        var go = new GameObject("VR Panel");
        go.transform.SetParent(parent, false);
        var panel = go.AddComponent<ChessVrPanel>();
        panel.Build(recenter);
        return panel;
    }

    /// <summary>
    /// Labels whose text Update and the Update* methods rewrite; most are written only through
    /// SetText, which skips unchanged values.
    /// </summary>
    TextMesh _status;
    TextMesh _hint;
    TextMesh _artChoice;
    /// <summary>
    /// Last art text written, so the label is touched only when the board or piece-set names
    /// change.
    /// </summary>
    string _shownArt;
    TextMesh _clockChoice;
    TextMesh _modeChoice;
    TextMesh _title;
    GameObject _promotionRow;

    // The game's verdict, once it's decided.
    GameObject _resultCard;
    TextMesh _resultTitle;
    TextMesh _resultDetail;
    /// <summary>
    /// Game object whose result card was dismissed, compared by reference in UpdateResultCard.
    /// </summary>
    ChessGame _closedResultFor;

    // The panel is pages, because a flat menu full of game options is a wall of
    // text you can't read when it's three feet away.
    GameObject _mainPage;
    GameObject _onlinePage;
    GameObject _comfortPage;
    GameObject _reviewPage;
    GameObject _listPage;
    GameObject _settingsPage;

    // The credits, paged - they're longer than the screen.
    GameObject _creditsPage;
    TextMesh _creditsTitle;
    TextMesh _creditsText;
    /// <summary>
    /// Index of the first wrapped credit line on screen; it advances by CreditLines per page and
    /// wraps to 0 past the end.
    /// </summary>
    int _creditsStart;
    TextMesh _soundText;
    TextMesh _musicText;
    TextMesh _textSizeText;
    TextMesh _paletteText;
    TextMesh _speakLabel;
    TextMesh _handLabel;
    TextMesh _reportsLabel;

    // The new player's tutorial, sitting over the board for the whole walk
    // through.
    GameObject _tutorialCard;
    GameObject _tutorialNext;
    TextMesh _tutorialTitle;
    TextMesh _tutorialBody;
    TextMesh _tutorialProgress;
    TextMesh _tutorialNextLabel;
    TextMesh _profileText;
    TextMesh _listTitle;
    TextMesh _listText;
    ChessVrButton _hintButton;
    ChessVrButton _takeBackButton;
    ChessVrButton _reviewButton;
    TextMesh _evalLabel;
    TextMesh _reviewInfo;
    /// <summary>
    /// Wrapped lines per credits page, and the column at which WrapCredit breaks a credit line.
    /// </summary>
    const int CreditLines = 11;
    const int CreditLineLength = 74;
    TextMesh _comfortInfo;
    TextMesh _seatedLabel;
    TextMesh _mixedLabel;
    TextMesh _recenterLabel;
    TextMesh _tableText;
    TextMesh _boardSizeText;
    TextMesh _roomText;
    TextMesh _tableModelText;
    TextMesh _onlineStatus;
    TextMesh _codeText;
    TextMesh _onlineAction;
    /// <summary>
    /// Maximum entries shown from the leaderboard or history.
    /// </summary>
    const int ListLines = 12;

    /// <summary>
    /// Creates all the geometry in one pass: the backing plate, title and status, the main page
    /// rows, the sub-pages, the promotion row and the two cards, and last the Body group and the
    /// Menu button. The order matters because the grouping loop needs _promotionRow, _resultCard
    /// and _tutorialCard to exist before it can leave them out.
    /// </summary>
    void Build(Action recenter)
    {
        // The plate it is mounted on.
        var background = GameObject.CreatePrimitive(PrimitiveType.Cube);
        background.name = "Background";
        background.transform.SetParent(transform, false);
        // The plate sits 6 mm behind the text plane (positive local z), so labels and buttons at z
        // = 0 draw in front of it.
        background.transform.localPosition = new Vector3(0f, 0f, 0.006f);
        background.transform.localScale = new Vector3(Width, Height, 0.004f);
        var backgroundCollider = background.GetComponent<Collider>();
        // Destroy only takes effect at the end of the frame, so the collider is disabled first and
        // cannot catch a pointer or hand before then.
        backgroundCollider.enabled = false;
        Destroy(backgroundCollider);
        background.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard"))
        {
            color = new Color(0.08f, 0.09f, 0.11f)
        };

        // Left text margin, 2 cm in from the edge: -0.25 + 0.02 = -0.23.
        const float left = -Width / 2 + 0.02f;

        _title = ChessVrText.Create(transform, "Gambit", new Vector3(left, Height / 2 - 0.02f, 0f), 0.018f, TextAnchor.UpperLeft);
        _status = ChessVrText.Create(transform, "", new Vector3(left, Height / 2 - 0.05f, 0f), 0.014f, TextAnchor.UpperLeft);

        // The main page: the controls a game needs.
        var main = new GameObject("Main Page").transform;
        main.SetParent(transform, false);
        _mainPage = main.gameObject;

        // A headset has no hover; say how the controllers work.
        _hint = ChessVrText.Create(main,
            "Pinch a piece (or squeeze the grip) to pick it up, and let go on a " +
            "square.\nTouch a button or your clock to press it, or point and pinch / " +
            "pull the trigger.\nThumbstick: walk around, height.",
            new Vector3(left, 0.066f, 0f), 0.009f, TextAnchor.UpperLeft);
        _hint.color = new Color(0.75f, 0.78f, 0.85f);

        // The time-control row sits lowest; the rows above it stack upward.
        const float timeRow = -0.177f;
        // Cycles the clock forward one time control; does nothing if there is no clock instance.
        ChessVrButton.Create(main, "Game time >", new Vector3(-0.15f, timeRow, 0f),
            new Vector2(0.13f, 0.036f), () => ChessClock.Instance?.CycleTimeControl(1));
        _clockChoice = ChessVrText.Create(main, "", new Vector3(-0.07f, timeRow, 0f), 0.011f, TextAnchor.MiddleLeft);
        _clockChoice.color = new Color(0.75f, 0.78f, 0.85f);

        // Rows are 0.046 apart, built from the bottom up: -0.177 (time), -0.131 (opponent/level),
        // -0.085 (board/pieces), -0.039 (six main buttons), 0.007 (hint row).
        var opponentRow = timeRow + 0.046f;
        // Flips between two-player and engine play. The null-conditional skips the whole call,
        // argument included, when there is no controller.
        ChessVrButton.Create(main, "Opponent >", new Vector3(-0.15f, opponentRow, 0f),
            new Vector2(0.13f, 0.036f), () =>
                ChessGameController.Instance?.SetTwoPlayer(!ChessGameController.Instance.TwoPlayer));
        _modeChoice = ChessVrText.Create(main, "", new Vector3(0f, opponentRow, 0f), 0.009f, TextAnchor.MiddleCenter);
        _modeChoice.color = new Color(0.75f, 0.78f, 0.85f);
        ChessVrButton.Create(main, "Level >", new Vector3(0.15f, opponentRow, 0f), new Vector2(0.13f, 0.036f),
            () => ChessGameController.Instance?.CycleLevel(1));

        var artRow = opponentRow + 0.046f;
        ChessVrButton.Create(main, "Board >", new Vector3(-0.15f, artRow, 0f), new Vector2(0.13f, 0.036f),
            () => ChessArtSet.Load()?.CycleBoard(1));
        _artChoice = ChessVrText.Create(main, "", new Vector3(0f, artRow, 0f), 0.009f, TextAnchor.MiddleCenter);
        _artChoice.color = new Color(0.75f, 0.78f, 0.85f);
        ChessVrButton.Create(main, "Pieces >", new Vector3(0.15f, artRow, 0f), new Vector2(0.13f, 0.036f),
            () => ChessArtSet.Load()?.CyclePieceSet(1));

        // The sub-pages are handed mainRow (-0.039) as their top button row, so their first row lines
        // up with this one.
        var mainRow = artRow + 0.046f;
        var w = new Vector2(0.076f, 0.036f);
        // Six centres about 0.0835 apart, symmetric around 0; with 0.076-wide buttons this leaves
        // a gap of roughly 7.5 mm between neighbours.
        float[] col =
        {
            -0.2085f, -0.125f, -0.0417f, 0.0417f, 0.125f, 0.2085f
        };
        ChessVrButton.Create(main, "New game", new Vector3(col[0], mainRow, 0f), w,
            () => ChessGameController.Instance?.NewGame());
        ChessVrButton.Create(main, "Online", new Vector3(col[1], mainRow, 0f), w,
            () => ShowOnline(true));
        ChessVrButton.Create(main, "Comfort", new Vector3(col[2], mainRow, 0f), w,
            () => ShowPage(_comfortPage));
        ChessVrButton.Create(main, "Settings", new Vector3(col[3], mainRow, 0f), w,
            () => ShowPage(_settingsPage));
        ChessVrButton.Create(main, "Flip side", new Vector3(col[4], mainRow, 0f), w,
            () => ChessVrManager.Instance?.TurnAroundBoard(180f));
        ChessVrButton.Create(main, "Quit", new Vector3(col[5], mainRow, 0f), w,
            ChessHud.QuitGame);

        // Six buttons on one row need smaller labels to stay legible.
        foreach (var text in main.GetComponentsInChildren<TextMesh>())
        {
            // Exact float comparison works here because each button's label is a child of the
            // button, and the button's localPosition.y was set from this same mainRow value. Labels
            // on other rows, and the hint text whose parent is the page at y = 0, fail the test.
            if (text.transform.parent.localPosition.y == mainRow)
                text.transform.localScale *= 0.85f;
        }

        var hintRow = mainRow + 0.046f;
        var wide = new Vector2(0.105f, 0.036f);
        float[] cols =
        {
            -0.18f, -0.06f, 0.06f, 0.18f
        };
        _hintButton = ChessVrButton.Create(main, "Hint", new Vector3(cols[0], hintRow, 0f), wide,
            () => ChessCoach.Instance?.Hint());
        _takeBackButton = ChessVrButton.Create(main, "Take back", new Vector3(cols[1], hintRow, 0f), wide,
            () => ChessGameController.Instance?.TakeBack());
        // Only the label of this button is kept, since Update has to rewrite it to show the
        // current eval-bar state.
        _evalLabel = ChessVrButton.Create(main, "Eval bar: on", new Vector3(cols[2], hintRow, 0f), wide, () =>
        {
            var coach = ChessCoach.Instance;
            if (coach != null) coach.EvalBarOn = !coach.EvalBarOn;
        }).GetComponentInChildren<TextMesh>();
        // The toggle text is longer than the other labels on this row, so it is shrunk to fit the
        // 0.105-wide button.
        _evalLabel.transform.localScale *= 0.85f;
        _reviewButton = ChessVrButton.Create(main, "Review", new Vector3(cols[3], hintRow, 0f), wide,
            () => ChessCoach.Instance?.StartReview());

        // Pages.
        BuildOnlinePage(left, mainRow);
        BuildReviewPage(left, mainRow);
        BuildComfortPage(left, mainRow, recenter);
        BuildSettingsPage(left, mainRow);

        // The promotion pick, where it's needed.
        _promotionRow = new GameObject("Promotion");
        _promotionRow.transform.SetParent(transform, false);
        // The promotion row floats 3.5 cm above the panel's top edge (0.205 + 0.035 = 0.24),
        // outside the area the pages use.
        _promotionRow.transform.localPosition = new Vector3(0f, Height / 2 + 0.035f, 0f);
        var prompt = GameObject.CreatePrimitive(PrimitiveType.Cube);
        prompt.transform.SetParent(_promotionRow.transform, false);
        prompt.transform.localPosition = new Vector3(0f, 0f, 0.006f);
        prompt.transform.localScale = new Vector3(Width, 0.06f, 0.004f);
        var promptCollider = prompt.GetComponent<Collider>();
        promptCollider.enabled = false;
        Destroy(promptCollider);
        prompt.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard"))
        {
            color = new Color(0.25f, 0.18f, 0.08f)
        };
        ChessVrText.Create(_promotionRow.transform, "Promote to:", new Vector3(left, 0f, 0f), 0.014f, TextAnchor.MiddleLeft);

        // Same order in both arrays: index i pairs a button label with the letter passed to
        // Promote and then to ApplyMove.
        string[] names = { "Queen", "Rook", "Bishop", "Knight" };
        char[] letters = { 'Q', 'R', 'B', 'N' };
        for (var i = 0; i < 4; i++)
        {
            // Copied to a loop-local so each lambda captures its own letter rather than a shared
            // variable.
            var piece = letters[i];
            // Buttons sit at x = -0.07, 0.015, 0.10 and 0.185, to the right of the "Promote to:"
            // label.
            ChessVrButton.Create(_promotionRow.transform, names[i], new Vector3(-0.07f + i * 0.085f, 0f, 0f),
                new Vector2(0.078f, 0.036f), () => Promote(piece));
        }
        _promotionRow.SetActive(false);

        // The outcome and the tutorial, each on a card over the board.
        BuildResultCard();
        BuildTutorialCard();

        // Everything that's on the wall moves into a group together - so the menu
        // can be put away as one, while the promotion pick, the tutorial card and
        // the result card stay put when it is.
        _body = new GameObject("Body").transform;
        _body.SetParent(transform, false);
        // Works on a copied list, because reparenting children while walking transform's own child
        // list would change that list mid-loop.
        foreach (var child in transform.Cast<Transform>().ToList())
        {
            if (child == _body) continue;
            if (_promotionRow.Equals(child.gameObject) ||
                _resultCard.Equals(child.gameObject) ||
                _tutorialCard.Equals(child.gameObject))
                continue;
            // Keeps local positions, so the moved children look the same under the Body group as
            // before, which sits at the panel origin.
            child.SetParent(_body, false);
        }

        // Made after the grouping loop and placed straight under Body, so it hides along with
        // everything else.
        ChessVrButton.Create(_body, "Hide", new Vector3(Width / 2 - 0.05f, Height / 2 - 0.026f, 0f),
            new Vector2(0.075f, 0.032f), () => SetHidden(true));

        // A small Menu sign you can still reach, so the board is all there is
        // when you want it.
        _showButton = ChessVrButton.Create(transform, "Menu", new Vector3(0f, -Height / 2 + 0.03f, 0f),
            new Vector2(0.12f, 0.04f), () => SetHidden(false)).gameObject;
        _showButton.SetActive(false);
    }

    GameObject _showButton;

    /// <summary>
    /// Puts the menu away (or brings it back) - just what's on it. The promotion
    /// pick, the result over the board, and the tutorial card stay, because they
    /// are the only way to do the thing they're for.
    /// </summary>
    public void SetHidden(bool hidden)
    {
        // The promotion row and the cards are not under Body, so this leaves them as they are.
        _body.gameObject.SetActive(!hidden);
        _showButton.SetActive(hidden);
    }

    /// <summary>
    /// A gold backing card with a plain panel on top of it - the shape the
    /// result card uses, and the one the tutorial card shares.
    /// </summary>
    static void CardBackground(Transform card, float width, float height)
    {
        var backing = GameObject.CreatePrimitive(PrimitiveType.Cube);
        backing.transform.SetParent(card, false);
        backing.transform.localPosition = new Vector3(0f, 0f, 0.008f);
        backing.transform.localScale = new Vector3(width + 0.012f, height + 0.012f, 0.003f);
        var backingCollider = backing.GetComponent<Collider>();
        backingCollider.enabled = false;
        Destroy(backingCollider);
        backing.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard"))
        {
            color = new Color(0.78f, 0.6f, 0.25f)
        };
        var panel = GameObject.CreatePrimitive(PrimitiveType.Cube);
        panel.transform.SetParent(card, false);
        panel.transform.localPosition = new Vector3(0f, 0f, 0.006f);
        panel.transform.localScale = new Vector3(width, height, 0.004f);
        var panelCollider = panel.GetComponent<Collider>();
        panelCollider.enabled = false;
        Destroy(panelCollider);
        panel.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard"))
        {
            color = new Color(0.07f, 0.06f, 0.05f)
        };
    }

    /// <summary>
    /// The lesson card over the board - what the tutor is saying, how far in it
    /// is, and Skip/Next. Hidden until a tutorial is on.
    /// </summary>
    void BuildTutorialCard()
    {
        _tutorialCard = new GameObject("Tutorial Card");
        _tutorialCard.transform.SetParent(transform, false);
        _tutorialCard.transform.localPosition = new Vector3(0f, 0.01f, -0.14f);
        var card = _tutorialCard.transform;
        CardBackground(card, 0.40f, 0.17f);

        const float left = -0.184f;
        _tutorialTitle = ChessVrText.Create(card, "", new Vector3(left, 0.069f, 0f), 0.020f, TextAnchor.UpperLeft);
        _tutorialTitle.color = new Color(1f, 0.85f, 0.45f);
        _tutorialProgress = ChessVrText.Create(card, "", new Vector3(0.184f, 0.067f, 0f), 0.011f, TextAnchor.UpperRight);
        _tutorialProgress.color = new Color(0.75f, 0.78f, 0.85f);
        _tutorialBody = ChessVrText.Create(card, "", new Vector3(left, 0.035f, 0f), 0.012f, TextAnchor.UpperLeft);

        var w = new Vector2(0.095f, 0.036f);
        var row = -0.055f;
        // A lesson that asks for the move itself hides Next, so the way past it
        // is Skip.
        ChessVrButton.Create(card, "Skip", new Vector3(-0.135f, row, 0f), w, () => ChessTutorial.Instance?.Skip());
        var next = ChessVrButton.Create(card, "Next", new Vector3(0.135f, row, 0f), w,
            () => ChessTutorial.Instance?.Next());
        _tutorialNext = next.gameObject;
        _tutorialNextLabel = next.GetComponentInChildren<TextMesh>();

        _tutorialCard.SetActive(false);
    }

    /// <summary>
    /// Shows the card only while a tutorial reports Showing and the result card is down. It returns
    /// early when hidden, so the text fields keep whatever they last held.
    /// </summary>
    void UpdateTutorialCard()
    {
        var tutorial = ChessTutorial.Instance;
        // Reads _resultCard.activeSelf, so Update runs UpdateResultCard just before this method
        // and the state is from the same frame.
        var showing = tutorial != null && tutorial.Showing && !_resultCard.activeSelf;
        if (_tutorialCard.activeSelf != showing) _tutorialCard.SetActive(showing);
        if (!showing) return;

        SetText(_tutorialTitle, tutorial.Title);
        SetText(_tutorialProgress, tutorial.Progress);
        // Wraps at 56 columns, wider than the status line, because the card is 0.40 wide and the
        // body text is 0.012 high.
        SetText(_tutorialBody, Wrap(tutorial.Body, 56));
        // Changes state only when it is wrong: Next is visible exactly when the step does not wait
        // for a move.
        if (_tutorialNext.activeSelf == tutorial.WaitsForAction)
            _tutorialNext.SetActive(!tutorial.WaitsForAction);
        // On the last step the same button reads "Done"; it still calls Next.
        SetText(_tutorialNextLabel, tutorial.IsLast ? "Done" : "Next");
    }

    /// <summary>
    /// Sound, music, text size, colours, spoken moves, handedness and crash
    /// reports, with the way to the credits and the tutorial.
    /// </summary>
    void BuildSettingsPage(float left, float topRow)
    {
        var page = new GameObject("Settings Page").transform;
        page.SetParent(transform, false);
        _settingsPage = page.gameObject;

        ChessVrText.Create(page,
                "Colour-blind uses blue and orange highlights. Left-handed puts\n" +
                "your clock on the left. Reports: anonymous crash reports.",
                new Vector3(left, 0.070f, 0f), 0.011f, TextAnchor.UpperLeft)
            .color = new Color(0.75f, 0.78f, 0.85f);

        var w = new Vector2(0.105f, 0.036f);
        float[] cols = { -0.18f, -0.06f, 0.06f, 0.18f };

        ChessVrButton.Create(page, "Sound >", new Vector3(cols[0], topRow, 0f), w, () =>
            ChessAudio.Instance?.CycleLevel(1));
        _soundText = ChessVrText.Create(page, "", new Vector3(cols[1] - 0.05f, topRow, 0f), 0.012f, TextAnchor.MiddleLeft);

        ChessVrButton.Create(page, "Credits", new Vector3(cols[2], topRow, 0f), w, () =>
        {
            // Opening the credits always starts from the first page.
            _creditsStart = 0;
            ShowPage(_creditsPage);
        });
        ChessVrButton.Create(page, "Back", new Vector3(cols[3], topRow, 0f), w,
            () => ShowPage(_mainPage));

        var second = topRow - 0.046f;
        ChessVrButton.Create(page, "Text size >", new Vector3(cols[0], second, 0f), w, () =>
            ChessSettings.CycleTextSize(1));
        _textSizeText = ChessVrText.Create(page, "", new Vector3(cols[1] - 0.05f, second, 0f), 0.012f, TextAnchor.MiddleLeft);

        ChessVrButton.Create(page, "Music >", new Vector3(cols[2], second, 0f), w, () =>
            ChessAudio.Instance?.CycleMusic(1));
        _musicText = ChessVrText.Create(page, "", new Vector3(cols[3] - 0.05f, second, 0f), 0.012f, TextAnchor.MiddleLeft);

        var third = second - 0.046f;
        ChessVrButton.Create(page, "Colours >", new Vector3(cols[0], third, 0f), w, () =>
            ChessSettings.ToggleColorBlind());
        _paletteText = ChessVrText.Create(page, "", new Vector3(cols[1] - 0.05f, third, 0f), 0.012f, TextAnchor.MiddleLeft);

        var fourth = third - 0.046f;
        _speakLabel = ChessVrButton.Create(page, "Speak moves", new Vector3(cols[0], fourth, 0f), w,
            () => ChessSettings.ToggleSpeakMoves()).GetComponentInChildren<TextMesh>();
        _handLabel = ChessVrButton.Create(page, "Left-handed", new Vector3(cols[1], fourth, 0f), w,
            () => ChessSettings.ToggleLeftHanded()).GetComponentInChildren<TextMesh>();
        _reportsLabel = ChessVrButton.Create(page, "Reports", new Vector3(cols[2], fourth, 0f), w,
            () => ChessSettings.ToggleSendReports()).GetComponentInChildren<TextMesh>();
        // These three labels are rewritten to the longer "X: on/off" form, so they are scaled down
        // to 80% to fit the button.
        foreach (var t in new[] { _speakLabel, _handLabel, _reportsLabel })
            t.transform.localScale *= 0.8f;

        ChessVrButton.Create(page, "Tutorial", new Vector3(cols[3], fourth, 0f), w, () =>
        {
            // Switches back to the main page first, so the board and the tutorial card are not
            // left behind the settings page.
            ShowPage(_mainPage);
            ChessTutorial.Instance?.Begin();
        });

        _settingsPage.SetActive(false);
        BuildCreditsPage(left, cols, w);
    }

    /// <summary>
    /// Who made this. A page of lines at a time, because the full list is longer
    /// than the panel.
    /// </summary>
    void BuildCreditsPage(float left, float[] x, Vector2 size)
    {
        var page = new GameObject("Credits Page").transform;
        page.SetParent(transform, false);
        _creditsPage = page.gameObject;

        _creditsTitle = ChessVrText.Create(page, "", new Vector3(left, 0.090f, 0f), 0.011f, TextAnchor.UpperLeft);
        _creditsTitle.color = new Color(1f, 0.85f, 0.45f);
        _creditsText = ChessVrText.Create(page, "", new Vector3(left, 0.066f, 0f), 0.0085f, TextAnchor.UpperLeft);
        _creditsText.color = new Color(0.85f, 0.87f, 0.92f);

        const float row = -0.177f;
        // No bound check here; UpdateCreditsPage wraps an index past the end back to 0.
        ChessVrButton.Create(page, "More", new Vector3(x[2], row, 0f), size, () => _creditsStart += CreditLines);
        ChessVrButton.Create(page, "Back", new Vector3(x[3], row, 0f), size, () => ShowPage(_settingsPage));

        _creditsPage.SetActive(false);
    }

    /// <summary>
    /// Rebuilds the wrapped line list from ChessCredits.Text every frame while the page is open,
    /// then shows the slice at _creditsStart. Example: 25 wrapped lines give pages = (25 + 10) / 11
    /// = 3. The starts are 0, 11 and 22; the last page shows min(11, 3) = 3 lines titled "Credits
    /// (3/3)", and one more press moves the start to 33, which resets it to 0.
    /// </summary>
    void UpdateCreditsPage()
    {
        if (!_creditsPage.activeSelf) return;

        var lines = ChessCredits.Text.Split('\n')
            .SelectMany(WrapCredit).ToList();
        // Also covers the credits getting shorter while the page is open.
        if (_creditsStart >= lines.Count) _creditsStart = 0;

        var shown = Math.Min(CreditLines, lines.Count - _creditsStart);
        var pages = (lines.Count + CreditLines - 1) / CreditLines;
        SetText(_creditsTitle, $"Credits ({_creditsStart / CreditLines + 1}/{pages})");
        SetText(_creditsText, string.Join("\n", lines.Skip(_creditsStart).Take(shown)));
    }

    /// <summary>
    /// Splits one credit line into pieces of at most 74 characters, cutting at the last space at or
    /// before index 74 and dropping the spaces at the cut. Example: an 80-character line with its
    /// last early space at index 70 yields its first 70 characters, then "   " plus the remaining
    /// words.
    /// </summary>
    static System.Collections.Generic.IEnumerable<string> WrapCredit(string line)
    {
        // Long lines break at a space; the rest is indented so it reads as a
        // continuation.
        while (line.Length > CreditLineLength)
        {
            var cut = line.LastIndexOf(' ', CreditLineLength);
            // When LastIndexOf finds no space (-1), or finds one only within the first three
            // characters where a continuation's indent stands, the line is cut hard at 74
            // characters.
            if (cut <= 2) cut = CreditLineLength;
            yield return line.Substring(0, cut);
            line = "   " + line.Substring(cut).TrimStart();
        }
        yield return line;
    }

    /// <summary>
    /// Applies the text-size setting to the whole panel, cards included, before the page check, so
    /// it takes effect whichever page is showing. The labels are refreshed only while the settings
    /// page is open.
    /// </summary>
    void UpdateSettingsPage()
    {
        // The panel itself is the part this changes, so the whole thing grows to
        // fit it.
        var scale = ChessSettings.TextScale;
        // Compares only the x scale, since the panel is always scaled uniformly here; the check
        // avoids writing the transform every frame.
        if (!Mathf.Approximately(transform.localScale.x, scale))
            transform.localScale = Vector3.one * scale;

        if (!_settingsPage.activeSelf) return;
        SetText(_soundText, ChessAudio.Instance != null ? ChessAudio.Instance.LevelName : "");
        SetText(_musicText, ChessAudio.Instance != null ? ChessAudio.Instance.MusicName : "");
        SetText(_textSizeText, ChessSettings.TextSizeName);
        SetText(_paletteText, ChessSettings.PaletteName);
        SetText(_speakLabel, ChessSettings.SpeakMoves ? "Speak: on" : "Speak: off");
        SetText(_handLabel, ChessSettings.LeftHanded ? "Left hand: on" : "Left hand: off");
        SetText(_reportsLabel, ChessSettings.SendReports ? "Reports: on" : "Reports: off");
    }

    // The rules' verdict, once it's in, on a card over the board.
    void BuildResultCard()
    {
        _resultCard = new GameObject("Result Card");
        _resultCard.transform.SetParent(transform, false);
        _resultCard.transform.localPosition = new Vector3(0f, 0.01f, -0.14f);
        var card = _resultCard.transform;
        CardBackground(card, 0.34f, 0.17f);

        _resultTitle = ChessVrText.Create(card, "", new Vector3(0f, 0.045f, 0f), 0.04f, TextAnchor.MiddleCenter);
        _resultTitle.color = new Color(1f, 0.85f, 0.45f);
        _resultDetail = ChessVrText.Create(card, "", new Vector3(0f, 0.004f, 0f), 0.019f, TextAnchor.MiddleCenter);

        var w = new Vector2(0.095f, 0.036f);
        var row = -0.055f;
        ChessVrButton.Create(card, "New game", new Vector3(-0.105f, row, 0f), w,
            () => ChessGameController.Instance?.NewGame());
        ChessVrButton.Create(card, "Review", new Vector3(0f, row, 0f), w, () =>
        {
            // Closed before the review starts, so the card stays down after the review ends too.
            CloseResult();
            ChessCoach.Instance?.StartReview();
        });
        // Close only records which game was dismissed; the next UpdateResultCard call then hides
        // the card.
        ChessVrButton.Create(card, "Close", new Vector3(0.105f, row, 0f), w, () => CloseResult());

        _resultCard.SetActive(false);
    }

    void CloseResult()
    {
        // Per game, not once, so the next game's verdict shows up too.
        _closedResultFor = ChessGameController.Instance?.Game;
    }

    /// <summary>
    /// The card shows only when all of these hold: a controller exists, no review is running, the
    /// current Game is not the one last dismissed, and TryGetResult reports a verdict. The
    /// &amp;&amp; order means TryGetResult is not called at all during a review or after a
    /// dismissal. The text is set only while showing.
    /// </summary>
    void UpdateResultCard()
    {
        var controller = ChessGameController.Instance;
        // A review reopens the board to study a game that is already decided, and
        // the card sitting over it asking for a new game wasn't part of that.
        var reviewing = ChessCoach.Instance != null && ChessCoach.Instance.Reviewing;
        string title = null, detail = null;
        // ReferenceEquals makes dismissal per game object: once controller.Game refers to a
        // different object, the card can show again. Before any dismissal, _closedResultFor is
        // null.
        var showing = controller != null && !reviewing &&
                      !ReferenceEquals(controller.Game, _closedResultFor) &&
                      controller.TryGetResult(out title, out detail);
        if (showing)
        {
            SetText(_resultTitle, title);
            SetText(_resultDetail, detail);
        }
        if (_resultCard.activeSelf != showing) _resultCard.SetActive(showing);
    }

    /// <summary>
    /// Lays out the profile line, connection status and the typed code on top. Below them are
    /// Leaderboard and My games, the row of match buttons, and a 3-by-4 keypad. The list page is
    /// built from here so it shares the column positions.
    /// </summary>
    void BuildOnlinePage(float left, float topRow)
    {
        var page = new GameObject("Online Page").transform;
        page.SetParent(transform, false);
        _onlinePage = page.gameObject;

        // Who you are online, what the connection is doing, and the code typed
        // so far.
        _profileText = ChessVrText.Create(page, "", new Vector3(left, 0.090f, 0f), 0.011f, TextAnchor.UpperLeft);
        _profileText.color = new Color(1f, 0.85f, 0.45f);
        _onlineStatus = ChessVrText.Create(page, "", new Vector3(left, 0.070f, 0f), 0.011f, TextAnchor.UpperLeft);
        _onlineStatus.color = new Color(0.75f, 0.78f, 0.85f);
        _codeText = ChessVrText.Create(page, "", new Vector3(left, 0.028f, 0f), 0.014f, TextAnchor.UpperLeft);
        var w = new Vector2(0.105f, 0.036f);
        float[] col = { -0.18f, -0.06f, 0.06f, 0.18f };

        // Leaderboard and your games, the two ways of looking at how the game has
        // gone from here.
        ChessVrButton.Create(page, "Leaderboard", new Vector3(col[2], 0.018f, 0f), w,
            () =>
            {
                // Starts the load before switching pages; UpdateListPage shows ListStatus or the
                // list as it arrives.
                ChessOnline.Instance?.LoadLeaderboard();
                ShowPage(_listPage);
            });
        ChessVrButton.Create(page, "My games", new Vector3(col[3], 0.018f, 0f), w,
            () =>
            {
                ChessOnline.Instance?.LoadHistory();
                ShowPage(_listPage);
            });

        var row1 = topRow;
        ChessVrButton.Create(page, "Quick match", new Vector3(col[0], row1, 0f), w,
            () => ChessOnline.Instance?.QuickMatch());
        ChessVrButton.Create(page, "Create game", new Vector3(col[1], row1, 0f), w,
            () => ChessOnline.Instance?.CreateGame());
        // Its label is rewritten each frame by UpdateOnlinePage to match what OnlineAction will do
        // in the current phase.
        _onlineAction = ChessVrButton.Create(page, "Resign", new Vector3(col[2], row1, 0f), w,
            () => OnlineAction()).GetComponentInChildren<TextMesh>();
        ChessVrButton.Create(page, "Back", new Vector3(col[3], row1, 0f), w,
            () => ShowPage(_mainPage));

        // A keypad for the code.
        string[] keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "Del", "Join" };
        for (var i = 0; i < keys.Length; i++)
        {
            var key = keys[i];
            // Integer division gives four keys per row. Keys 0-3 sit at topRow - 0.046, 4-7 at
            // -0.092 and 8-11 at -0.138, so with topRow = -0.039 the rows fall at -0.085, -0.131
            // and -0.177. Column i % 4 puts Del and Join in the last two slots.
            var row = topRow - 0.046f * (1 + i / 4);
            // key is copied per iteration, so each button passes its own label to Key.
            ChessVrButton.Create(page, key, new Vector3(col[i % 4], row, 0f), w, () => Key(key));
        }

        _onlinePage.SetActive(false);
        BuildListPage(left, col, w);
    }

    /// <summary>
    /// A leaderboard or your recent games, with the way back out.
    /// </summary>
    void BuildListPage(float left, float[] x, Vector2 size)
    {
        var page = new GameObject("List Page").transform;
        page.SetParent(transform, false);
        _listPage = page.gameObject;

        _listTitle = ChessVrText.Create(page, "", new Vector3(left, 0.090f, 0f), 0.011f, TextAnchor.UpperLeft);
        _listTitle.color = new Color(1f, 0.85f, 0.45f);
        _listText = ChessVrText.Create(page, "", new Vector3(left, 0.056f, 0f), 0.0095f, TextAnchor.UpperLeft);
        _listText.color = new Color(0.85f, 0.87f, 0.92f);

        const float row = -0.177f;
        ChessVrButton.Create(page, "Leaderboard", new Vector3(x[0], row, 0f), size,
            () => ChessOnline.Instance?.LoadLeaderboard());
        ChessVrButton.Create(page, "My games", new Vector3(x[1], row, 0f), size,
            () => ChessOnline.Instance?.LoadHistory());
        ChessVrButton.Create(page, "Refresh", new Vector3(x[2], row, 0f), size,
            () =>
            {
                var online = ChessOnline.Instance;
                // Any kind other than History, or no online instance, takes the leaderboard
                // branch. With a null instance, both the comparison and the call come to nothing.
                if (online?.ListShown == ChessOnline.ListKind.History) online.LoadHistory();
                else online?.LoadLeaderboard();
            });
        ChessVrButton.Create(page, "Back", new Vector3(x[3], row, 0f), size, () =>
        {
            // Closes the list before going back, so ChessOnline stops treating a list as shown.
            ChessOnline.Instance?.CloseList();
            ShowPage(_onlinePage);
        });

        _listPage.SetActive(false);
    }

    /// <summary>
    /// Runs only while the list page is open. ListShown picks leaderboard or history, and a
    /// non-empty ListStatus replaces the entries entirely. Otherwise at most ListLines entries are
    /// formatted through ChessOnline.Describe, one per line.
    /// </summary>
    void UpdateListPage()
    {
        var online = ChessOnline.Instance;
        if (online == null || !_listPage.activeSelf) return;

        var leaderboard = online.ListShown != ChessOnline.ListKind.History;
        SetText(_listTitle, (leaderboard ? "Leaderboard" : "My games") + "\nYou: " + online.ProfileLine);
        string text;
        if (!string.IsNullOrEmpty(online.ListStatus))
            text = Wrap(online.ListStatus, 70);
        else if (leaderboard)
            text = string.Join("\n", online.Leaders.Take(ListLines).Select(ChessOnline.Describe));
        else
            text = string.Join("\n", online.History.Take(ListLines).Select(ChessOnline.Describe));
        SetText(_listText, text);
    }

    /// <summary>
    /// The settings a person playing at a desk never needs: seated or standing,
    /// the real room, recentering, the table's height, the board's size, and the
    /// room and table around it.
    /// </summary>
    void BuildComfortPage(float left, float topRow, Action recenter)
    {
        var page = new GameObject("Comfort Page").transform;
        page.SetParent(transform, false);
        _comfortPage = page.gameObject;

        _comfortInfo = ChessVrText.Create(page, "", new Vector3(left, 0.070f, 0f), 0.011f, TextAnchor.UpperLeft);
        _comfortInfo.color = new Color(0.75f, 0.78f, 0.85f);

        var w = new Vector2(0.105f, 0.036f);
        float[] col = { -0.18f, -0.06f, 0.06f, 0.18f };
        _seatedLabel = ChessVrButton.Create(page, "Seated", new Vector3(col[0], topRow, 0f), w,
            () => Vr?.SetSeated(!Vr.Seated)).GetComponentInChildren<TextMesh>();
        _mixedLabel = ChessVrButton.Create(page, "Mixed reality", new Vector3(col[1], topRow, 0f), w,
            () => Vr?.SetMixedReality(!Vr.MixedReality)).GetComponentInChildren<TextMesh>();
        // The recenter label changes to "Place board" in mixed reality, but the action stays the
        // delegate passed to Create.
        _recenterLabel = ChessVrButton.Create(page, "Recenter", new Vector3(col[2], topRow, 0f), w, recenter)
            .GetComponentInChildren<TextMesh>();
        foreach (var label in new[] { _seatedLabel, _mixedLabel })
            label.transform.localScale *= 0.8f;
        ChessVrButton.Create(page, "Back", new Vector3(col[3], topRow, 0f), w,
            () => ShowPage(_mainPage));

        // The board as it sits. A real table is never exactly the height
        // the seated setting guesses at.
        var row1 = topRow - 0.046f;
        // Each press moves the table by 2 cm (0.02), which UpdateComfortPage shows as a whole
        // number of centimetres.
        ChessVrButton.Create(page, "Table lower", new Vector3(col[0], row1, 0f), w,
            () => Vr?.RaiseTable(-0.02f));
        ChessVrButton.Create(page, "Table higher", new Vector3(col[1], row1, 0f), w,
            () => Vr?.RaiseTable(0.02f));
        _tableText = ChessVrText.Create(page, "", new Vector3(col[2] - 0.05f, row1, 0f), 0.012f, TextAnchor.MiddleLeft);
        var row2 = row1 - 0.046f;
        ChessVrButton.Create(page, "Board smaller", new Vector3(col[0], row2, 0f), w,
            () => Vr?.StepBoardSize(-1));
        ChessVrButton.Create(page, "Board bigger", new Vector3(col[1], row2, 0f), w,
            () => Vr?.StepBoardSize(1));
        _boardSizeText = ChessVrText.Create(page, "", new Vector3(col[2] - 0.05f, row2, 0f), 0.012f, TextAnchor.MiddleLeft);
        var row3 = row2 - 0.046f;
        ChessVrButton.Create(page, "Room >", new Vector3(col[0], row3, 0f), w, () => NextRoom());
        _roomText = ChessVrText.Create(page, "", new Vector3(col[1] - 0.05f, row3, 0f), 0.011f, TextAnchor.MiddleLeft);
        ChessVrButton.Create(page, "Table >", new Vector3(col[2], row3, 0f), w,
            () => ChessPalace.Instance?.CycleTable(1));
        _tableModelText = ChessVrText.Create(page, "", new Vector3(col[3] - 0.05f, row3, 0f), 0.011f, TextAnchor.MiddleLeft);

        _comfortPage.SetActive(false);
    }

    /// <summary>
    /// Looked up on every use, so a manager created or replaced later is picked up.
    /// </summary>
    static ChessVrManager Vr => ChessVrManager.Instance;

    /// <summary>
    /// Step to the next room, unless one is still loading.
    /// </summary>
    static void NextRoom()
    {
        var palace = ChessPalace.Instance;
        if (palace == null || palace.IsLoading) return;
        // Stepping away from the real room puts the virtual one back.
        if (Vr != null && Vr.MixedReality) Vr.SetMixedReality(false);
        palace.CycleRoom(1);
    }

    /// <summary>
    /// The finished game, stepped through move by move, with each side's
    /// summary once the review is ready.
    /// </summary>
    void BuildReviewPage(float left, float topRow)
    {
        var page = new GameObject("Review Page").transform;
        page.SetParent(transform, false);
        _reviewPage = page.gameObject;

        _reviewInfo = ChessVrText.Create(page, "", new Vector3(left, 0.066f, 0f), 0.011f, TextAnchor.UpperLeft);
        _reviewInfo.color = new Color(0.75f, 0.78f, 0.85f);

        var w = new Vector2(0.105f, 0.036f);
        ChessVrButton.Create(page, "< Previous", new Vector3(-0.18f, topRow, 0f), w,
            () => ChessCoach.Instance?.StepReview(-1));
        ChessVrButton.Create(page, "Next >", new Vector3(-0.06f, topRow, 0f), w,
            () => ChessCoach.Instance?.StepReview(1));
        ChessVrButton.Create(page, "New game", new Vector3(0.06f, topRow, 0f), w,
            () => ChessGameController.Instance?.NewGame());
        ChessVrButton.Create(page, "Close", new Vector3(0.18f, topRow, 0f), w,
            () => ChessCoach.Instance?.CloseReview());

        ChessVrText.Create(page,
            "Red: the move played.  Green: the better move.  ?! inaccuracy  ? mistake  ?? blunder",
            new Vector3(left, topRow - 0.040f, 0f), 0.009f, TextAnchor.UpperLeft)
            .color = new Color(0.75f, 0.78f, 0.85f);

        _reviewPage.SetActive(false);
    }

    /// <summary>
    /// Keeps the page in step with the coach: a review starting or ending switches the page,
    /// whichever page was open. On the review page it shows progress, or both sides' summaries once
    /// ready, and returns. Otherwise it refreshes the eval toggle and dims unavailable buttons only
    /// while the main page is open.
    /// </summary>
    void UpdateCoach()
    {
        var coach = ChessCoach.Instance;
        var controller = ChessGameController.Instance;
        if (coach == null || controller == null) return;

        // Reviewing swaps the page, rather than leaving both up.
        if (coach.Reviewing != _reviewPage.activeSelf)
            ShowPage(coach.Reviewing ? _reviewPage : _mainPage);

        if (_reviewPage.activeSelf)
        {
            SetText(_reviewInfo, coach.ReviewReady
                ? $"{coach.Summary(Player.Black)}.\n{coach.Summary(Player.White)}."
                : $"Reviewing the game… {Mathf.RoundToInt(coach.ReviewProgress * 100f)}%");
            return;
        }

        if (!_mainPage.activeSelf) return;
        SetText(_evalLabel, coach.EvalBarOn ? "Eval bar: on" : "Eval bar: off");
        SetEnabled(_hintButton, coach.CanHint);
        SetEnabled(_takeBackButton, controller.CanTakeBack);
        SetEnabled(_reviewButton, coach.CanReview);
    }

    /// <summary>
    /// Only fades the label to 35% alpha; nothing in this method changes whether the button still
    /// reacts to a press.
    /// </summary>
    static void SetEnabled(ChessVrButton button, bool enabled)
    {
        var label = button.GetComponentInChildren<TextMesh>();
        var color = enabled ? Color.white : new Color(1f, 1f, 1f, 0.35f);
        if (label != null && label.color != color) label.color = color;
    }

    /// <summary>
    /// Runs only while the comfort page is open. The label texts follow the VR manager's flags, and
    /// the help text takes the first case that applies: placing, then real room, then neither.
    /// </summary>
    void UpdateComfortPage()
    {
        var vr = Vr;
        if (vr == null || !_comfortPage.activeSelf) return;
        SetText(_seatedLabel, vr.Seated ? "Seated: on" : "Seated: off");
        SetText(_mixedLabel, vr.MixedReality ? "Real room: on" : "Real room: off");
        SetText(_recenterLabel, vr.MixedReality ? "Place board" : "Recenter");
        var raise = Mathf.RoundToInt(vr.TableRaise * 100f);
        // TableRaise is scaled by 100 and rounded. For example 0.04 gives "+4 cm"; -0.02 gives "-2
        // cm", with the minus from the number itself; anything that rounds to 0 reads "real
        // height".
        SetText(_tableText, raise == 0 ? "Table: real height" : $"Table: {(raise > 0 ? "+" : "")}{raise} cm");
        // BoardSize 1.25 shows as "Board: 125%".
        SetText(_boardSizeText, $"Board: {Mathf.RoundToInt(vr.BoardSize * 100f)}%");
        // Name the room you're in, since the only way out of one room is through
        // all of them.
        var palace = ChessPalace.Instance;
        SetText(_roomText, palace == null ? "" : palace.IsLoading ? "loading…" :
            vr.MixedReality ? "your real room" : palace.RoomName);
        // In mixed reality the table model name is blanked along with the room name, since the
        // real room is on show.
        SetText(_tableModelText, palace == null || vr.MixedReality ? "" : palace.TableName);
        SetText(_comfortInfo,
            vr.Placing ? "Touch your real table where the board should go,\nthen pinch or pull the trigger."
            : vr.MixedReality ? "Real room: you see your room through the headset.\nPlace board puts the board on your table again."
            : "Seated fits the table to your eye height.\nReal room shows your room and puts the board on your table.");
    }

    /// <summary>
    /// Writes only when the value differs, so the per-frame refresh does not reassign TextMesh text
    /// that is already current. A null label is skipped.
    /// </summary>
    static void SetText(TextMesh text, string value)
    {
        if (text != null && text.text != value) text.text = value;
    }

    void ShowOnline(bool show)
    {
        ShowPage(show ? _onlinePage : _mainPage);
        // Asks for a fresh profile each time the page opens, not on every frame.
        if (show) ChessOnline.Instance?.RefreshProfile();
    }

    /// <summary>
    /// Sets every page's active state each call, so whatever page is passed ends up the only one
    /// active. A page not in this list leaves all seven hidden.
    /// </summary>
    void ShowPage(GameObject page)
    {
        _mainPage.SetActive(ReferenceEquals(page, _mainPage));
        _onlinePage.SetActive(ReferenceEquals(page, _onlinePage));
        _comfortPage.SetActive(ReferenceEquals(page, _comfortPage));
        _reviewPage.SetActive(ReferenceEquals(page, _reviewPage));
        _listPage.SetActive(ReferenceEquals(page, _listPage));
        _settingsPage.SetActive(ReferenceEquals(page, _settingsPage));
        _creditsPage.SetActive(ReferenceEquals(page, _creditsPage));
    }

    /// <summary>
    /// Digits typed on the keypad, at most four, kept across page switches until deleted.
    /// </summary>
    string _code = "";

    /// <summary>
    /// Del removes the last digit (no change when empty). Join sends the code as typed, even if
    /// shorter than four digits. Any other key appends only while fewer than four digits are held,
    /// so a fifth press is ignored.
    /// </summary>
    void Key(string key)
    {
        if (key == "Del")
        {
            _code = _code.Length > 0 ? _code.Substring(0, _code.Length - 1) : "";
        }
        else if (key == "Join")
        {
            ChessOnline.Instance?.JoinGame(_code);
        }
        else if (_code.Length < 4)
        {
            _code += key;
        }
    }

    // One button does several jobs: it resigns a game in progress, abandons a
    // game that hasn't started yet, and goes back to a local game once it's over.
    static void OnlineAction()
    {
        // Phases not listed in the switch fall through with no action, and UpdateOnlinePage labels
        // the button "-" for them.
        var online = ChessOnline.Instance;
        if (online == null) return;
        switch (online.State)
        {
            case ChessOnline.Phase.Playing:
                online.Resign();
                break;
            case ChessOnline.Phase.Connecting:
            case ChessOnline.Phase.Waiting:
                online.Leave();
                break;
            case ChessOnline.Phase.Over:
                ChessGameController.Instance?.NewGame();
                break;
        }
    }

    /// <summary>
    /// Refreshes the online page only while it is open: profile, wrapped status, the code padded
    /// with underscores, and the action label. Example: after typing 1 and 2 the line reads "Join
    /// code: 12__".
    /// </summary>
    void UpdateOnlinePage()
    {
        var online = ChessOnline.Instance;
        if (online == null || !_onlinePage.activeSelf) return;

        SetText(_profileText, "You: " + online.ProfileLine);
        var status = Wrap(online.StatusText, 64);
        if (_onlineStatus.text != status) _onlineStatus.text = status;
        var code = "Join code: " + _code.PadRight(4, '_');
        if (_codeText.text != code) _codeText.text = code;

        var action = online.State switch
        {
            ChessOnline.Phase.Playing => "Resign",
            ChessOnline.Phase.Connecting or ChessOnline.Phase.Waiting => "Cancel",
            ChessOnline.Phase.Over => "Play locally",
            _ => "-"
        };
        if (_onlineAction != null && _onlineAction.text != action) _onlineAction.text = action;
    }

    /// <summary>
    /// Subscribes in Start only if the controller exists by then; this method makes no later
    /// attempt.
    /// </summary>
    void Start()
    {
        if (ChessGameController.Instance != null)
            ChessGameController.Instance.PromotionRequired += OnPromotionRequired;
    }

    /// <summary>
    /// Unsubscribes from the same event so the controller no longer holds a handler for a destroyed
    /// panel.
    /// </summary>
    void OnDestroy()
    {
        if (ChessGameController.Instance != null)
            ChessGameController.Instance.PromotionRequired -= OnPromotionRequired;
    }

    /// <summary>
    /// The promotion move waiting for a piece choice; null when none is pending.
    /// </summary>
    Move _pendingPromotion;

    /// <summary>
    /// Keeps only the first move of the array and shows the piece picker. The piece letter is
    /// supplied later by Promote, not by the move that is kept.
    /// </summary>
    void OnPromotionRequired(Move[] moves)
    {
        if (moves == null || moves.Length == 0) return;
        _pendingPromotion = moves[0];
        _promotionRow.SetActive(true);
    }

    /// <summary>
    /// Hides the picker first and clears the pending move last. A press with nothing pending only
    /// hides the row.
    /// </summary>
    void Promote(char piece)
    {
        _promotionRow.SetActive(false);
        if (_pendingPromotion != null) ChessGameController.Instance?.ApplyMove(_pendingPromotion, piece);
        _pendingPromotion = null;
    }

    /// <summary>
    /// Runs every page and card refresh, then the main-page labels that are not tied to one page.
    /// The status block comes last because its unchanged case returns early and would skip anything
    /// placed after it.
    /// </summary>
    void Update()
    {
        UpdateOnlinePage();
        UpdateListPage();
        UpdateComfortPage();
        UpdateCoach();
        // Must come before UpdateTutorialCard, which reads whether the result card is active.
        UpdateResultCard();
        UpdateTutorialCard();
        UpdateSettingsPage();
        UpdateCreditsPage();

        var arts = ChessArtSet.Load();
        // Two lines, board name over piece-set name; empty while no art set loads.
        var artNames = arts != null ? $"{arts.BoardName}\n{arts.PieceSetName}" : "";
        if (artNames != _shownArt)
        {
            _shownArt = artNames;
            _artChoice.text = artNames;
        }

        var clock = ChessClock.Instance;
        var online = ChessGameController.Instance != null && ChessGameController.Instance.IsOnline;
        // Online always runs a clock - it's the server's - even one that isn't
        // drawn, so name what it actually tells you rather than what you see.
        var clockName = clock == null ? "" : !clock.IsOn ? "Off"
            : online ? $"{clock.Current.Name} min  ·  online, switches by itself"
            : $"{clock.Current.Name} min  ·  press your clock after each move";
        if (_clockChoice.text != clockName) _clockChoice.text = clockName;

        if (ChessGameController.Instance != null)
        {
            var controller = ChessGameController.Instance;
            // Online takes priority over engine play; a game that is neither is shown as two
            // players on one headset.
            var mode = controller.IsOnline ? "Online game"
                : controller.PlaysEngine ? $"Stockfish\n{controller.LevelName}" : "Two players\n(same headset)";
            if (_modeChoice.text != mode) _modeChoice.text = mode;

            var title = controller.IsOnline ? $"Gambit  ·  Online as {controller.OnlineColor}"
                : controller.PlaysEngine ? $"Gambit  ·  Stockfish ({controller.LevelName})" : "Gambit  ·  Two players";
            if (_title.text != title) _title.text = title;
        }

        var status = ChessGameController.Instance != null ? ChessGameController.Instance.Status : "Loading…";
        // Wrapping runs only when the status string changes; _shownStatus holds the unwrapped text
        // for that comparison.
        if (status == _shownStatus) return;
        _shownStatus = status;
        _status.text = Wrap(status, WrapColumns);
    }

    /// <summary>
    /// Breaks text at spaces into lines of at most the given number of columns.
    /// </summary>
    static string Wrap(string text, int columns)
    {
        var lines = new System.Text.StringBuilder();
        var lineLength = 0;
        foreach (var word in text.Split(' '))
        {
            // The +1 counts the space that would join the word to the line; the first word on a
            // line never breaks.
            if (lineLength > 0 && lineLength + word.Length + 1 > columns)
            {
                lines.Append('\n');
                lineLength = 0;
            }
            else if (lineLength > 0)
            {
                lines.Append(' ');
                lineLength++;
            }
            lines.Append(word);
            lineLength += word.Length;
        }
        return lines.ToString();
    }

    /// <summary>
    /// Unwrapped status last written to the status label, compared at the end of Update.
    /// </summary>
    string _shownStatus;
    /// <summary>
    /// Parent of everything SetHidden folds away; it is null until the end of Build.
    /// </summary>
    Transform _body;
}
