/*
 * Draws a scaled IMGUI overlay each time Unity calls OnGUI. Layout is in logical units for a
 * 480-high reference screen, and S() multiplies by s_Scale just before every draw. While drawing,
 * the panel and any open promotion, result or tutorial box store their rects in static fields, so
 * the static BlocksScreenPoint can tell other input code whether a screen point lies on the HUD.
 * The controller's PromotionRequired event stores a pending move and opens the picker, and a
 * picker button applies it. The result box stays hidden per game through _closedResultFor.
 * Overlays are drawn after the panel, so they sit on top of it.
 */
using System;
using System.Linq;
using ChessDotNet;
using UnityEngine;

/// <summary>
/// Dependency-free HUD built with IMGUI. Every IMGUI point is laid out for a
/// reference height of 480 and scaled with the screen height, so the text
/// stays proportionate on small and large displays.
/// </summary>
public class ChessHud : MonoBehaviour
{
    /// <summary>
    /// Takes Unity screen coordinates with a bottom-left origin, flips y to IMGUI's top-left origin
    /// and divides by the scale. Example: at 1080 px height the scale is 2.25, so (450, 1000)
    /// becomes (450, 80) / 2.25 = (200, 35.6), which is inside a panel at (12, 12, 360, 116). The
    /// rects come from the latest OnGUI pass.
    /// </summary>
    public static bool BlocksScreenPoint(Vector2 screenPosBottomLeft)
    {
        Vector2 guiPoint = new Vector2(screenPosBottomLeft.x, Screen.height - screenPosBottomLeft.y) / s_Scale;
        return ContainsGuiPoint(guiPoint);
    }

    /// <summary>
    /// The panel always counts. Each overlay counts only while its show flag is set, because its
    /// rect keeps its old value after the overlay closes.
    /// </summary>
    static bool ContainsGuiPoint(Vector2 guiPoint)
    {
        return s_Panel.Contains(guiPoint)
            || (s_ShowPromotion && s_PromotionDialog.Contains(guiPoint))
            || (s_ShowResult && s_Result.Contains(guiPoint))
            || (s_ShowTutorial && s_Tutorial.Contains(guiPoint));
    }

    /// <summary>
    /// Static so the static hit test can read them. Each is rewritten while its element is drawn.
    /// </summary>
    private static Rect s_Panel;
    private static Rect s_PromotionDialog;
    private static bool s_ShowPromotion;
    private static Rect s_Result;
    private static bool s_ShowResult;
    private static Rect s_Tutorial;
    private static bool s_ShowTutorial;
    /// <summary>
    /// The game whose result box was closed or sent to review. The box stays hidden while
    /// controller.Game is this same object, and a different game object lets it show again.
    /// </summary>
    ChessGame _closedResultFor;

    /// <summary>
    /// Only the first move from the PromotionRequired list is kept. The piece letter is chosen by
    /// the picker button and passed separately to ApplyMove.
    /// </summary>
    private ChessDotNet.Move _pendingPromotion;
    /// <summary>
    /// Instance flag that drives the picker. DrawHud copies it into the static s_ShowPromotion for
    /// the hit test.
    /// </summary>
    private bool _showPromotion;
    private bool _expanded;
    /// <summary>
    /// Holds at most 4 characters, all digits, after the filter in DrawOnlineTab.
    /// </summary>
    private string _joinCode = "";
    /// <summary>
    /// Stays 1 until the first OnGUI pass computes it.
    /// </summary>
    private static float s_Scale = 1f;

    /// <summary>
    /// Screen size in logical units. Example: 1920x1080 at scale 2.25 gives 853.3 x 480.
    /// </summary>
    static float ScreenWidth { get { return Screen.width / s_Scale; } }
    static float ScreenHeight { get { return Screen.height / s_Scale; } }

    private static GUIStyle s_Label;
    private static GUIStyle s_Centered;
    private static GUIStyle s_Button;
    private static GUIStyle s_TextField;
    private static GUIStyle s_Small;
    /// <summary>
    /// Font size the current styles were built for. A different value makes PrepareStyles rebuild
    /// them.
    /// </summary>
    private static int s_StyleSize;

    private enum Tab { Game, Coach, Online, Help, Settings }

    /// <summary>
    /// Starts at Game, the enum's first value.
    /// </summary>
    private Tab _tab;
    /// <summary>
    /// One scroll position shared by the leaderboard and history lists. It is in pixels, because
    /// the view rects passed with it are scaled.
    /// </summary>
    private Vector2 _listScroll;
    private static Vector2 s_CreditsScroll;

    private void OnGUI()
    {
        // When ChessPlatform.Clean is true, nothing is drawn, and the static hit rects keep the
        // values from the last pass that drew.
        if (ChessPlatform.Clean)
        {
            return;
        }
        // 480 is the reference height; clamp so phones and 4K both read well.
        s_Scale = Mathf.Clamp(Screen.height / 480f, 1.3f, 3f);
        // PrepareStyles reads s_Scale, so it must run after the clamp. At 600 px height the ratio
        // 1.25 is raised to 1.3, and at 2160 px the ratio 4.5 is cut to 3.
        PrepareStyles();
        DrawHud();
    }

    /// <summary>
    /// IMGUI's default skin is fixed at 12 px, which is unreadable on a VR
    /// headset panel, so the styles track the current scale.
    /// </summary>
    static void PrepareStyles()
    {
        // Example: scale 2.25 gives 27 px, and the minimum scale 1.3 gives 16 px (15.6 rounded).
        int size = Mathf.RoundToInt(12f * s_Scale);
        // Styles are rebuilt only on the first call or when the rounded size changes, so new
        // GUIStyle objects aren't allocated on every pass.
        if (s_Label != null && size == s_StyleSize)
        {
            return;
        }
        s_StyleSize = size;
        s_Label = new GUIStyle(GUI.skin.label) { fontSize = size, wordWrap = true };
        // Copies s_Label, so it inherits the scaled size. Wrapping is off so values stay on one
        // centred line.
        s_Centered = new GUIStyle(s_Label) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
        s_Button = new GUIStyle(GUI.skin.button) { fontSize = size };
        s_TextField = new GUIStyle(GUI.skin.textField) { fontSize = size, alignment = TextAnchor.MiddleLeft };
        // Example: at scale 1.3 the small text is 13 px, against 16 px for the main label.
        s_Small = new GUIStyle(s_Label) { fontSize = Mathf.RoundToInt(10f * s_Scale) };
    }

    /// <summary>
    /// Converts a logical rect to pixels. Example: (12, 12, 360, 116) at scale 2 becomes (24, 24,
    /// 720, 232).
    /// </summary>
    static Rect S(Rect r)
    {
        return new Rect(r.x * s_Scale, r.y * s_Scale, r.width * s_Scale, r.height * s_Scale);
    }

    static void Label(Rect r, string text, GUIStyle style = null)
    {
        // A null style falls back to the scaled label style.
        GUI.Label(S(r), text, style ?? s_Label);
    }

    static bool Button(Rect r, string text)
    {
        // The click sound plays only on the pass where GUI.Button reports a press.
        bool pressed = GUI.Button(S(r), text, s_Button);
        if (pressed)
        {
            ChessAudio.Click();
        }
        return pressed;
    }

    private void DrawHud()
    {
        // Mirrors the instance flag for the static hit test. The rect set here matches the one
        // DrawPromotionDialog computes later.
        s_ShowPromotion = _showPromotion;
        if (_showPromotion)
        {
            s_PromotionDialog = new Rect(ScreenWidth * 0.5f - 160f, ScreenHeight * 0.5f - 40f, 320f, 80f);
        }
        // Drawn first so the panel and dialogs paint over the bar.
        DrawEvalBar();
        // The panel is 438 units tall when expanded and 116 when collapsed. It is stored before
        // the controller check, so the loading placeholder also blocks clicks.
        Rect panel = new Rect(12f, 12f, 360f, _expanded ? 438f : 116f);
        s_Panel = panel;
        ChessGameController controller = ChessGameController.Instance;
        if (controller == null)
        {
            // Without a controller only the placeholder panel and title appear. No overlays are
            // drawn and their flags are not refreshed.
            DrawPanel(panel);
            Label(new Rect(panel.x + 14f, panel.y + 10f, panel.width - 28f, 24f), "Gambit  ·  loading…");
            return;
        }
        DrawPanel(panel);
        ChessClock clock = ChessClock.Instance;
        // Title priority: a running clock shows both times, then online play, then the engine
        // level, then two players.
        string title = clock != null && clock.IsOn
            ? "White " + ChessClock.Format(clock.WhiteSeconds) + "   ·   Black " + ChessClock.Format(clock.BlackSeconds)
            : controller.IsOnline ? "Gambit  ·  Online"
            : controller.PlaysEngine ? "Gambit  ·  Stockfish (" + controller.LevelName + ")"
            : "Gambit  ·  Two players";
        // The title width leaves 140 units for the Options button, which sits at xMax - 122 and is
        // 108 wide.
        Label(new Rect(panel.x + 14f, panel.y + 10f, panel.width - 140f, 24f), title);
        if (Button(new Rect(panel.xMax - 122f, panel.y + 8f, 108f, 24f), _expanded ? "Hide options" : "Options"))
        {
            _expanded = !_expanded;
        }
        // The status label is 48 tall, ending at y + 84, where the coach row starts.
        Label(new Rect(panel.x + 14f, panel.y + 36f, panel.width - 28f, 48f), controller.Status);
        DrawCoachRow(new Rect(panel.x + 14f, panel.y + 84f, panel.width - 28f, 24f), controller);

        if (_expanded)
        {
            const float tabHeight = 26f;
            const float space = 4f;
            // Five tabs share the inner width with four gaps. Example: (360 - 28 - 16) / 5 = 63.2
            // units each.
            float tabWidth = (panel.width - 28f - space * 4f) / 5f;
            for (int i = 0; i < 5; i++)
            {
                Tab tab = (Tab)i;
                // GUI.Toggle returns its new state. Clicking another tab returns true while _tab
                // still differs, so the tab switches. Clicking the active tab returns false, so
                // nothing changes.
                if (GUI.Toggle(S(new Rect(panel.x + 14f + i * (tabWidth + space), panel.y + 122f, tabWidth, tabHeight)),
                        _tab == tab, tab.ToString(), s_Button) && _tab != tab)
                {
                    _tab = tab;
                    GUIUtility.keyboardControl = 0;  // release any text field on other tabs
                    ChessAudio.Click();
                    if (tab == Tab.Online)
                    {
                        // The profile is refreshed each time the Online tab is selected, not on
                        // every pass.
                        ChessOnline.Instance?.RefreshProfile();
                    }
                }
            }
            // Content starts 158 units below the panel top. Expanded, it is 438 - 36 - 134 = 268
            // units tall.
            const float topInset = 36f;
            Rect content = new Rect(panel.x + 14f, panel.y + topInset + 122f, panel.width - 28f, panel.height - topInset - 134f);
            switch (_tab)
            {
                case Tab.Game: DrawGameTab(content, controller, clock); break;
                case Tab.Coach: DrawCoachTab(content); break;
                case Tab.Online: DrawOnlineTab(content, controller); break;
                case Tab.Help: DrawHelpTab(content); break;
                case Tab.Settings: DrawSettingsTab(content); break;
            }
        }
        // Drawn after the panel so IMGUI paints the picker, the result and the tutorial on top of
        // it.
        if (_showPromotion)
        {
            DrawPromotionDialog();
        }
        DrawResult(controller);
        DrawTutorial();
    }

    /// <summary>
    /// Audio, colours, move speech, clock side and the crash-report consent.
    /// </summary>
    static void DrawSettingsTab(Rect content)
    {
        // Without audio, rows 0 and 1 stay blank. The other settings keep their fixed row indexes.
        ChessAudio audio = ChessAudio.Instance;
        if (audio != null)
        {
            // Chooser returns -1, 0 or +1, and the value is passed straight on as the cycle step.
            int s = Chooser(Row(content, 0), "Sound", audio.LevelName);
            if (s != 0)
            {
                audio.CycleLevel(s);
            }
            s = Chooser(Row(content, 1), "Music", audio.MusicName);
            if (s != 0)
            {
                audio.CycleMusic(s);
            }
        }
        // These settings have two states, so either arrow toggles them.
        if (Chooser(Row(content, 2), "Colours", ChessSettings.PaletteName) != 0)
        {
            ChessSettings.ToggleColorBlind();
        }
        if (Chooser(Row(content, 3), "Speak moves", ChessSettings.SpeakMoves ? "On" : "Off") != 0)
        {
            ChessSettings.ToggleSpeakMoves();
        }
        if (Chooser(Row(content, 4), "Clock side", ChessSettings.LeftHanded ? "Left" : "Right") != 0)
        {
            ChessSettings.ToggleLeftHanded();
        }
        if (Chooser(Row(content, 5), "Crash reports", ChessSettings.SendReports ? "Send (anonymous)" : "Off") != 0)
        {
            ChessSettings.ToggleSendReports();
        }
        // Tutorial button stacked with the picker, separated by a small gap.
        if (Button(new Rect(content.x, content.y + 32f * 6 + 6f, 150f, 26f), "Show tutorial"))
        {
            ChessTutorial.Instance?.Begin();
        }
        // The button spans y + 198 to y + 224, and this note starts at y + 234, below it.
        Label(new Rect(content.x, content.y + 32f * 7 + 10f, content.width, 70f),
            "The text grows with the window.\n" +
            "Credits and licences are on the Help tab.", s_Small);
    }

    // ------------------------------------------------------------------ tutorial

    static void DrawTutorial()
    {
        ChessTutorial tutorial = ChessTutorial.Instance;
        // The flag is updated even when the tutorial is hidden, so the hit test stops counting a
        // closed tutorial.
        s_ShowTutorial = tutorial != null && tutorial.Showing;
        if (!s_ShowTutorial)
        {
            return;
        }
        // The box goes right of the panel, or centred if that is further right. Example: at a
        // logical width of 853.3, left = max(386, 196.7) = 386 and width = min(460, 411.3) =
        // 411.3. The 56-unit margin keeps it clear of the eval bar.
        float left = Mathf.Max(s_Panel.xMax + 14f, ScreenWidth * 0.5f - 230f);
        Rect box = new Rect(left, 12f, Mathf.Min(460f, ScreenWidth - left - 56f), 150f);
        s_Tutorial = box;
        Color before = GUI.color;
        GUI.color = new Color(0.78f, 0.6f, 0.25f, 0.95f);
        // The gold border is a rect 2 units larger on each side, drawn before the dark panel
        // covers its middle.
        GUI.DrawTexture(S(new Rect(box.x - 2f, box.y - 2f, box.width + 4f, box.height + 4f)), Texture2D.whiteTexture);
        GUI.color = before;
        DrawPanel(box);
        GUIStyle title = new GUIStyle(s_Label) { fontSize = Mathf.RoundToInt(15f * s_Scale), fontStyle = FontStyle.Bold };
        Label(new Rect(box.x + 14f, box.y + 8f, box.width - 90f, 24f), tutorial.Title, title);
        Label(new Rect(box.xMax - 70f, box.y + 10f, 56f, 20f), tutorial.Progress, s_Small);
        Label(new Rect(box.x + 14f, box.y + 34f, box.width - 28f, 80f), tutorial.Body);
        if (Button(new Rect(box.x + 14f, box.yMax - 34f, 90f, 24f), "Skip"))
        {
            tutorial.Skip();
        }
        // Next is hidden while the step waits for a board action. On the last step it reads Done.
        if (!tutorial.WaitsForAction && Button(new Rect(box.xMax - 104f, box.yMax - 34f, 90f, 24f), tutorial.IsLast ? "Done" : "Next"))
        {
            tutorial.Next();
        }
    }


    /// <summary>Hint / take back / review row shown under the status line.</summary>
    static void DrawCoachRow(Rect row, ChessGameController controller)
    {
        // Without a coach the whole row is blank, including Take back, which depends only on the
        // controller.
        ChessCoach coach = ChessCoach.Instance;
        if (coach == null)
        {
            return;
        }
        const float gap = 6f;
        // Three equal buttons with two 6-unit gaps. Example: (332 - 12) / 3 = 106.7 units.
        float width = (row.width - gap * 2f) / 3f;
        Rect first = new Rect(row.x, row.y, width, row.height);
        Rect second = new Rect(row.x + width + gap, row.y, width, row.height);
        Rect third = new Rect(row.x + (width + gap) * 2f, row.y, width, row.height);

        if (coach.Reviewing)
        {
            bool wasEnabled = GUI.enabled;
            // Review stepping stays disabled until the review is ready and has flagged moves.
            GUI.enabled = coach.ReviewReady && coach.Flagged.Count > 0;
            if (Button(first, "< Previous"))
            {
                coach.StepReview(-1);
            }
            if (Button(second, "Next >"))
            {
                coach.StepReview(1);
            }
            // GUI.enabled is restored before the third button, so Close review is always
            // clickable. While analysis runs, the button shows progress, e.g. 0.42 as "Reviewing
            // 42%".
            GUI.enabled = wasEnabled;
            string label = coach.ReviewReady
                ? "Close review"
                : "Reviewing " + Mathf.RoundToInt(coach.ReviewProgress * 100f) + "%";
            if (Button(third, label))
            {
                coach.CloseReview();
            }
            return;
        }

        bool enabled = GUI.enabled;
        // Each button gets its own enable condition, and the original state is restored at the end
        // so later controls aren't affected.
        GUI.enabled = coach.CanHint;
        if (Button(first, "Hint"))
        {
            coach.Hint();
        }
        GUI.enabled = controller.CanTakeBack;
        if (Button(second, "Take back"))
        {
            controller.TakeBack();
        }
        GUI.enabled = coach.CanReview;
        if (Button(third, "Review game"))
        {
            coach.StartReview();
        }
        GUI.enabled = enabled;
    }

    static void DrawCoachTab(Rect content)
    {
        ChessCoach coach = ChessCoach.Instance;
        if (coach == null)
        {
            return;
        }
        if (Chooser(Row(content, 0), "Eval bar", coach.EvalBarOn ? "On" : "Off") != 0)
        {
            coach.EvalBarOn = !coach.EvalBarOn;
        }
        // During online play the coach isn't allowed, so a fixed message replaces the evaluation.
        // Otherwise an ellipsis shows until an evaluation exists.
        string evalText = !coach.Allowed ? "Off during online games."
            : coach.HasEval ? coach.EvalText + " (+ is good for White)" : "…";
        Label(Row(content, 1), "Evaluation: " + evalText);
        // Once the review is ready, Black's summary is listed before White's.
        string review = coach.ReviewReady
            ? coach.Summary(Player.Black) + ".\n" + coach.Summary(Player.White) + "."
            : coach.Reviewing ? "Reviewing… " + Mathf.RoundToInt(coach.ReviewProgress * 100f) + "%"
            : "Review game becomes available when the game ends.";
        // Rows 0 and 1 use y + 0 and y + 32, so the review text starts at y + 66 and the help text
        // at y + 122.
        Label(new Rect(content.x, content.y + 66f, content.width, 50f), review);
        Label(new Rect(content.x, content.y + 122f, content.width, 110f),
            "Hint shows Stockfish's best move on gold squares. Take back undoes your last move (and "
            + "Stockfish's reply). In a review, red is the move played and green the better one. Moves "
            + "are rated by how much they lowered your winning chances: ?! inaccuracy, ? mistake, ?? blunder.",
            s_Small);
    }

    /// <summary>
    /// A vertical evaluation gauge on the right edge: the light fraction is White's winning
    /// chances. It is drawn over the 3-D scene by this same IMGUI pass.
    /// </summary>
    static void DrawEvalBar()
    {
        ChessCoach coach = ChessCoach.Instance;
        // The bar is drawn only when a coach exists, the bar is switched on, the coach is allowed
        // and an evaluation is available.
        if (coach == null || !coach.EvalBarOn || !coach.Allowed || !coach.HasEval)
        {
            return;
        }
        const float width = 16f;
        // The bar is 55 % of the logical height, centred vertically, with 16 units of margin on
        // the right.
        float height = ScreenHeight * 0.55f;
        Rect bar = new Rect(ScreenWidth - 32f, (ScreenHeight - height) * 0.5f, width, height);
        Color before = GUI.color;
        GUI.color = new Color(0.08f, 0.08f, 0.09f, 0.9f);
        GUI.DrawTexture(S(new Rect(bar.x - 2f, bar.y - 2f, bar.width + 4f, bar.height + 4f)), Texture2D.whiteTexture);
        GUI.color = new Color(0.25f, 0.25f, 0.27f);  // Black's share (top)
        GUI.DrawTexture(S(bar), Texture2D.whiteTexture);
        // EvalBar is mapped from [-1, 1] to [0, 1], and values outside that range are clamped.
        // Example: 0.5 lights 0.75 of the height from the bottom, and -1 lights none.
        float white = Mathf.Clamp01((coach.EvalBar + 1f) * 0.5f) * bar.height;  // White's share from the bottom
        GUI.color = new Color(0.93f, 0.92f, 0.88f);
        GUI.DrawTexture(S(new Rect(bar.x, bar.yMax - white, bar.width, white)), Texture2D.whiteTexture);
        GUI.color = before;
        // The score label is 48 units wider than the bar, so the text fits below it.
        Label(new Rect(bar.x - 24f, bar.yMax + 4f, bar.width + 48f, 18f), coach.EvalText, s_Centered);
    }

    /// <summary>Row <paramref name="i"/> of a content block whose first row is at <paramref name="content"/>.</summary>
    static Rect Row(Rect content, int i)
    {
        // Rows are 32 units apart and 26 tall, leaving a 6-unit gap. Example: row 3 starts at y +
        // 96.
        return new Rect(content.x, content.y + i * 32f, content.width, 26f);
    }

    private void DrawGameTab(Rect content, ChessGameController controller, ChessClock clock)
    {
        // Row 0 holds the New game and Quit buttons, so the choosers start at row 1.
        if (Button(new Rect(content.x, content.y, 110f, 28f), "New game"))
        {
            controller.NewGame();
        }
        if (Button(new Rect(content.xMax - 110f, content.y, 110f, 28f), "Quit game"))
        {
            QuitGame();
        }
        if (Chooser(Row(content, 1), "Opponent", controller.TwoPlayer ? "Human (same screen)" : "Stockfish") != 0)
        {
            controller.SetTwoPlayer(!controller.TwoPlayer);
        }
        bool enabled = GUI.enabled;
        // Difficulty is disabled and shows "-" unless the controller plays the engine.
        GUI.enabled = controller.PlaysEngine;
        int s = Chooser(Row(content, 2), "Difficulty", controller.PlaysEngine ? controller.LevelName : "-");
        if (s != 0)
        {
            controller.CycleLevel(s);
        }
        GUI.enabled = enabled;
        if (clock != null)
        {
            s = Chooser(Row(content, 3), "Game time", clock.IsOn ? clock.Current.Name + " min" : "Off");
            if (s != 0)
            {
                clock.CycleTimeControl(s);
            }
        }
        // Load is called on every pass. If it returns null, rows 4 and 5 stay blank.
        ChessArtSet art = ChessArtSet.Load();
        if (art != null)
        {
            s = Chooser(Row(content, 4), "Board", art.BoardName);
            if (s != 0)
            {
                art.CycleBoard(s);
            }
            s = Chooser(Row(content, 5), "Pieces", art.PieceSetName);
            if (s != 0)
            {
                art.CyclePieceSet(s);
            }
        }
        ChessPalace palace = ChessPalace.Instance;
        if (palace != null && palace.IsReady)
        {
            // Both room and table choosers are disabled while a room loads, and GUI.enabled is
            // restored to its saved value afterwards.
            GUI.enabled = !palace.IsLoading;
            s = Chooser(Row(content, 6), "Room", palace.IsLoading ? "loading…" : palace.RoomName);
            if (s != 0)
            {
                palace.CycleRoom(s);
            }
            s = Chooser(Row(content, 7), "Table", palace.TableName);
            if (s != 0)
            {
                palace.CycleTable(s);
            }
            GUI.enabled = enabled;
        }
    }

    private void DrawOnlineTab(Rect content, ChessGameController controller)
    {
        ChessOnline online = ChessOnline.Instance;
        if (online == null)
        {
            return;
        }
        // While a list is open it replaces the whole Online tab.
        if (online.ListShown != ChessOnline.ListKind.None)
        {
            DrawOnlineList(content, online);
            return;
        }
        Rect serverRow = Row(content, 0);
        Label(new Rect(serverRow.x, serverRow.y + 4f, 60f, serverRow.height), "Server");
        Rect urlRect = new Rect(serverRow.x + 62f, serverRow.y, serverRow.width - 62f, serverRow.height);
        // Naming the field lets the later focus check tell whether the user is typing in it.
        GUI.SetNextControlName("ServerField");
        string url = GUI.TextField(S(urlRect), online.ServerUrl, 200, s_TextField);
        // Edits are stored only while CanStart is true. Otherwise the field keeps showing
        // ServerUrl on the next pass, so typing has no effect.
        if (url != online.ServerUrl && online.CanStart)
        {
            online.ServerUrl = url;
        }
        // A placeholder hint is drawn over the empty field only when it doesn't have focus.
        if (string.IsNullOrEmpty(url) && GUI.GetNameOfFocusedControl() != "ServerField")
        {
            Label(new Rect(urlRect.x + 6f, urlRect.y + 5f, urlRect.width - 8f, urlRect.height),
                "default: " + ChessOnline.DefaultServerUrl + " (type lan for this network, or a server's address)",
                s_Small);
        }

        Rect nameRow = Row(content, 1);
        Label(new Rect(nameRow.x, nameRow.y + 4f, 60f, nameRow.height), "Name");
        string typed = GUI.TextField(S(new Rect(nameRow.x + 62f, nameRow.y, 130f, nameRow.height)),
            online.PlayerName, ChessOnline.MaxNameLength, s_TextField);
        if (typed != online.PlayerName)
        {
            online.PlayerName = typed;
        }
        // The rank is appended only when it is positive. Example: rating 1520 and rank 3 give
        // "1520  ·  #3".
        string ratingText = !online.HasProfile
            ? "not rated yet"
            : (online.Rank > 0 ? online.Rating + "  ·  #" + online.Rank : (online.Rating + ""));
        Label(new Rect(nameRow.x + 198f, nameRow.y + 5f, nameRow.width - 198f, nameRow.height),
            "Rating " + ratingText, s_Small);

        bool enabled = GUI.enabled;
        // Matchmaking buttons and the join-code field are disabled unless CanStart is true.
        GUI.enabled = online.CanStart;
        Rect matchRow = Row(content, 2);
        // Example: (332 - 6) / 2 = 163 units per button.
        float half = (matchRow.width - 6f) / 2f;
        if (Button(new Rect(matchRow.x, matchRow.y, half, 28f), "Quick match"))
        {
            online.QuickMatch();
        }
        if (Button(new Rect(matchRow.x + half + 6f, matchRow.y, half, 28f), "Create game"))
        {
            online.CreateGame();
        }

        Rect codeRow = Row(content, 3);
        Label(new Rect(codeRow.x, codeRow.y + 4f, 60f, codeRow.height), "Code");
        // The field limits input to 4 characters, then non-digits are dropped on each pass.
        // Example: "12a4" is stored as "124".
        _joinCode = new string(GUI.TextField(S(new Rect(codeRow.x + 62f, codeRow.y, 80f, codeRow.height)),
            _joinCode, 4, s_TextField).Where(char.IsDigit).ToArray());
        if (Button(new Rect(codeRow.x + 148f, codeRow.y, 90f, 28f), "Join"))
        {
            online.JoinGame(_joinCode);
        }
        GUI.enabled = enabled;

        ChessClock clock = ChessClock.Instance;
        // This reads the Selected time control, which is the one new online games use.
        string clockText = clock == null ? ""
            : clock.Selected.Minutes > 0f ? clock.Selected.Name + " min" : "no clock";
        // Status at y + 128, the note at y + 172 and the chips at y + 192 all sit below row 3,
        // which ends at y + 122.
        Label(new Rect(content.x, content.y + 128f, content.width, 44f), online.StatusText);
        Label(new Rect(content.x, content.y + 172f, content.width, 20f),
            "New games use the Game time setting: " + clockText + ".", s_Small);

        const float chipHeight = 28f;
        // Three chips with two 6-unit gaps. The third one is right-aligned to the content edge.
        float chipWidth = (content.width - 12f) / 3f;
        if (Button(new Rect(content.x, content.y + 192f, chipWidth, chipHeight), "Leaderboard"))
        {
            online.LoadLeaderboard();
        }
        if (Button(new Rect(content.x + chipWidth + 6f, content.y + 192f, chipWidth, chipHeight), "My games"))
        {
            online.LoadHistory();
        }
        // The third chip depends on the phase. Other phases show no third chip.
        switch (online.State)
        {
            case ChessOnline.Phase.Playing:
                if (Button(new Rect(content.xMax - chipWidth, content.y + 192f, chipWidth, chipHeight), "Resign"))
                {
                    online.Resign();
                }
                break;
            case ChessOnline.Phase.Connecting:
            case ChessOnline.Phase.Waiting:
                if (Button(new Rect(content.xMax - chipWidth, content.y + 192f, chipWidth, chipHeight), "Cancel"))
                {
                    online.Leave();
                }
                break;
            case ChessOnline.Phase.Over:
                if (Button(new Rect(content.xMax - chipWidth, content.y + 192f, chipWidth, chipHeight), "Play locally"))
                {
                    controller.NewGame();
                }
                break;
        }
    }

    private void DrawOnlineList(Rect content, ChessOnline online)
    {
        // True for the leaderboard, false for the player's game history.
        bool leaderboard = online.ListShown == ChessOnline.ListKind.Leaderboard;
        Label(new Rect(content.x, content.y + 4f, content.width - 170f, 24f),
            leaderboard ? "Leaderboard" : "My games");
        if (Button(new Rect(content.xMax - 164f, content.y, 80f, 26f), "Refresh"))
        {
            if (leaderboard)
            {
                online.LoadLeaderboard();
            }
            else
            {
                online.LoadHistory();
            }
        }
        if (Button(new Rect(content.xMax - 78f, content.y, 78f, 26f), "Back"))
        {
            online.CloseList();
        }
        Label(new Rect(content.x, content.y + 30f, content.width, 20f), online.ProfileLine, s_Small);

        string[] lines = leaderboard
            ? online.Leaders.Select(ChessOnline.Describe).ToArray()
            : online.History.Select(ChessOnline.Describe).ToArray();
        Rect viewport = new Rect(content.x, content.y + 54f, content.width, content.height - 54f);
        // Any non-empty list status replaces the list entirely.
        if (!string.IsNullOrEmpty(online.ListStatus))
        {
            Label(viewport, online.ListStatus);
            return;
        }
        const float lineHeight = 18f;
        // Inner height is 18 units per line, and the width leaves 16 units for the scrollbar. Both
        // rects go through S, so scrolling works in pixels.
        Rect inner = new Rect(0f, 0f, viewport.width - 16f, lines.Length * lineHeight);
        _listScroll = GUI.BeginScrollView(S(viewport), _listScroll, S(inner));
        GUIStyle lineStyle = new GUIStyle(s_Small) { wordWrap = false, clipping = TextClipping.Clip };
        GUIStyle boldStyle = new GUIStyle(lineStyle) { fontStyle = FontStyle.Bold };
        for (int i = 0; i < lines.Length; i++)
        {
            // Lines are built from Leaders in order, so index i matches. On the leaderboard, the
            // row whose name equals the trimmed player name is bold.
            bool mine = leaderboard && online.Leaders[i].name == online.PlayerName.Trim();
            Label(new Rect(0f, i * lineHeight, inner.width, lineHeight), lines[i], mine ? boldStyle : lineStyle);
        }
        GUI.EndScrollView();
    }

    private static void DrawHelpTab(Rect content)
    {
        Label(new Rect(content.x, content.y, content.width, 150f),
            "Click one of your pieces, then a green square.\n\n" +
            "Camera: right-drag (or Alt+drag) to orbit, scroll to zoom, middle-drag (or Shift+drag) to pan. " +
            "A/D W/S Q/E keys too. R resets the view, F flips sides.\n\n" +
            "Online: both players pick the same Game time and press Quick match, or one creates a game and " +
            "the other joins with its code.");
        if (Button(new Rect(content.x, content.y + 160f, 150f, 26f), "Show tutorial"))
        {
            ChessTutorial.Instance?.Begin();
        }
        Label(new Rect(content.x, content.y + 194f, content.width, 24f),
            ChessClickRouter.LastClick, s_Small);

        // Credits, scrolled inside the same panel so they never run off the side.
        GUIStyle creditStyle = new GUIStyle(s_Small) { wordWrap = false, clipping = TextClipping.Clip };
        Label(new Rect(content.x, content.y + 224f, content.width, 20f), "Credits",
            new GUIStyle(creditStyle) { fontStyle = FontStyle.Bold });
        // One label per newline-separated credits line.
        string[] lines = ChessCredits.Text.Split('\n');
        // The viewport is at least 60 units tall. Example: expanded content of 268 leaves 268 -
        // 246 = 22, so 60 is used.
        Rect viewport = new Rect(content.x, content.y + 224f + 22f, content.width,
            Mathf.Max(60f, content.height - 224f - 22f));
        Rect inner = new Rect(0f, 0f, viewport.width - 16f, lines.Length * 17f);
        s_CreditsScroll = GUI.BeginScrollView(S(viewport), s_CreditsScroll, S(inner));
        for (int i = 0; i < lines.Length; i++)
        {
            Label(new Rect(0f, i * 17f, inner.width, 17f), lines[i], creditStyle);
        }
        GUI.EndScrollView();
    }

    private void Start()
    {
        // This command-line flag opens the panel straight on the Online tab.
        if (Environment.GetCommandLineArgs().Contains("-chess-online-list"))
        {
            _expanded = true;
            _tab = Tab.Online;
        }
        // The subscription happens only if the controller exists when Start runs.
        if (ChessGameController.Instance != null)
        {
            ChessGameController.Instance.PromotionRequired += OnPromotionRequired;
        }
    }

    private void OnDestroy()
    {
        // Unsubscribes so the controller no longer calls into this destroyed component.
        if (ChessGameController.Instance != null)
        {
            ChessGameController.Instance.PromotionRequired -= OnPromotionRequired;
        }
    }

    private void OnPromotionRequired(ChessDotNet.Move[] moves)
    {
        // A null or empty move list leaves the picker closed.
        if (moves == null || moves.Length == 0)
        {
            return;
        }
        _pendingPromotion = moves[0];
        _showPromotion = true;
    }

    private void DrawPromotionDialog()
    {
        // A centred 320 x 80 box, the same rect DrawHud records for the hit test.
        Rect dialog = new Rect(ScreenWidth * 0.5f - 160f, ScreenHeight * 0.5f - 40f, 320f, 80f);
        s_PromotionDialog = dialog;
        DrawPanel(dialog);
        Label(new Rect(dialog.x + 12f, dialog.y + 8f, dialog.width - 24f, 20f), "Promote pawn to:");
        float x = dialog.x + 12f;
        float y = dialog.y + 34f;
        // Because of &&, Promote runs only for the pressed button, and the return skips the
        // buttons after it.
        if (Button(new Rect(x, y, 70f, 32f), "Queen") && Promote('Q')) return;
        if (Button(new Rect(x + 76f, y, 70f, 32f), "Rook") && Promote('R')) return;
        if (Button(new Rect(x + 152f, y, 70f, 32f), "Bishop") && Promote('B')) return;
        if (Button(new Rect(x + 228f, y, 70f, 32f), "Knight") && Promote('N')) return;
    }

    /// <summary>Game-over summary and a way to close it back to the board.</summary>
    private void DrawResult(ChessGameController controller)
    {
        ChessCoach coachForResult = ChessCoach.Instance;
        string title = null;
        string detail = null;
        // Short-circuit order matters: TryGetResult is called only when no promotion is pending,
        // this game wasn't closed and no review is running.
        s_ShowResult = !_showPromotion
            && controller.Game != _closedResultFor
            && (coachForResult == null || !coachForResult.Reviewing)
            && controller.TryGetResult(out title, out detail);
        if (!s_ShowResult)
        {
            return;
        }
        // Example: at a logical size of 853.3 x 480, the box starts at (276.7, 178).
        Rect box = new Rect(ScreenWidth * 0.5f - 150f, ScreenHeight * 0.5f - 62f, 300f, 124f);
        s_Result = box;
        DrawPanel(box);
        GUIStyle big = new GUIStyle(s_Centered) { fontSize = Mathf.RoundToInt(22f * s_Scale), fontStyle = FontStyle.Bold };
        big.normal.textColor = new Color(1f, 0.85f, 0.45f);
        Label(new Rect(box.x, box.y + 10f, box.width, 32f), title, big);
        Label(new Rect(box.x, box.y + 46f, box.width, 24f), detail, s_Centered);
        const float btnH = 30f;
        // Example: (300 - 24 - 12) / 3 = 88, putting the buttons at x + 12, x + 106 and x + 200.
        float btnW = (box.width - 24f - 12f) / 3f;
        float by = box.y + 82f;
        // The else-if chain handles at most one of the three buttons per pass.
        if (Button(new Rect(box.x + 12f, by, btnW, btnH), "New game"))
        {
            // New game leaves _closedResultFor unchanged.
            controller.NewGame();
        }
        else if (Button(new Rect(box.x + 18f + btnW, by, btnW, btnH), "Review"))
        {
            // The game is recorded before the review starts, so the box stays hidden after the
            // review closes.
            _closedResultFor = controller.Game;
            ChessCoach coach = ChessCoach.Instance;
            if (coach != null)
            {
                coach.StartReview();
            }
        }
        else if (Button(new Rect(box.x + 24f + 2f * btnW, by, btnW, btnH), "Close"))
        {
            _closedResultFor = controller.Game;
        }
    }

    private bool Promote(char piece)
    {
        ChessGameController controller = ChessGameController.Instance;
        if (controller == null)
        {
            return false;
        }
        // The picker is hidden whether or not the move applied. Without a controller it returns
        // false and the picker stays open.
        bool applied = controller.ApplyMove(_pendingPromotion, piece);
        _showPromotion = false;
        return applied;
    }

    private static int Chooser(Rect row, string label, string value)
    {
        // Layout: an 80-unit label, "<" at +82, the value from +116 to xMax - 36, and ">" at xMax
        // - 32. Example: a 332-unit row leaves a 180-unit value area.
        Label(new Rect(row.x, row.y + 4f, 80f, row.height), label);
        int delta = 0;
        if (Button(new Rect(row.x + 82f, row.y, 30f, row.height), "<"))
        {
            delta = -1;
        }
        Label(new Rect(row.x + 116f, row.y, row.width - 152f, row.height), value, s_Centered);
        if (Button(new Rect(row.xMax - 32f, row.y, 30f, row.height), ">"))
        {
            delta = 1;
        }
        return delta;
    }

    // ------------------------------------------------------------------ actions

    /// <summary>Closes the running app.</summary>
    public static void QuitGame()
    {
        // In the Unity editor this call is ignored, so the button only closes a built player.
        Application.Quit();
    }

    // ------------------------------------------------------------------ drawing helper

    static void DrawPanel(Rect rect)
    {
        // Tints the white texture dark and translucent, then restores GUI.color so later controls
        // draw in their own colours.
        Color before = GUI.color;
        GUI.color = new Color(0.12f, 0.12f, 0.14f, 0.92f);
        GUI.DrawTexture(S(rect), Texture2D.whiteTexture);
        GUI.color = before;
    }
}
