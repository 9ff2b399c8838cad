/*
 * A tabbed sheet of play options, online play and settings, built once inside the canvas and then
 * refreshed each frame for the visible tab only. ChessPhoneUI creates it, shows and hides Root
 * through ShowMenu, calls Opened when showing it and calls Update while it is active. Choosers and
 * buttons call straight into the controller, clock, coach, audio, settings and online singletons
 * without touching any labels. The labels change on the next Update, which reads the state back,
 * so whatever the singletons report is what gets shown. Select records the current tab, which both
 * Update and Opened depend on.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public partial class ChessPhoneUI
{
    /// <summary>
    /// Play options, online play and settings on one sheet with tabs.
    /// </summary>
    sealed class Menu
    {
        enum Tab { Play, Online, Settings }

        readonly ChessPhoneUI _ui;
        /// <summary>
        /// Both arrays are indexed by (int)Tab.
        /// </summary>
        readonly RectTransform[] _pages = new RectTransform[3];
        readonly Button[] _tabs = new Button[3];
        /// <summary>
        /// Set only by Select.
        /// </summary>
        Tab _tab;

        // Play tab labels.
        Text _opponent, _level, _time, _eval;
        Button _review;

        // Online tab.
        Text _profile, _onlineStatus, _list;
        InputField _name, _code;
        Button _onlineAction;

        // Settings tab.
        Text _sound, _music, _colours, _speak, _reports;

        public GameObject Root { get; }

        public Menu(ChessPhoneUI ui, RectTransform canvas)
        {
            _ui = ui;
            // The root fills the whole canvas, so the blocker beneath the sheet catches taps
            // anywhere outside it.
            var root = ChessPhoneKit.Fill(ChessPhoneKit.Rect("Menu", canvas));
            Root = root.gameObject;

            // Tapping outside the sheet closes it.
            var blocker = ChessPhoneKit.Blocker(root, 0.55f);
            // Tapping outside the sheet closes the menu, the same as the Close tab.
            blocker.gameObject.AddComponent<Button>().onClick.AddListener(() => ui.ShowMenu(false));

            // Nearly full height: this is a place to go to, not a card.
            var sheet = ChessPhoneKit.Panel("Sheet", root, ChessPhoneKit.Background);
            var sheetRect = sheet.rectTransform;
            sheetRect.anchorMin = new Vector2(0f, 0f);
            // The sheet covers the canvas from the bottom up to 86% of its height and extends 40
            // units below the bottom edge.
            sheetRect.anchorMax = new Vector2(1f, 0.86f);
            sheetRect.offsetMin = new Vector2(0f, -40f);
            sheetRect.offsetMax = Vector2.zero;

            var content = ChessPhoneKit.Fill(ChessPhoneKit.Rect("Content", sheet.transform));
            // Bottom padding is 40 units plus the safe area's bottom inset, converted from pixels
            // to canvas units. A 48-pixel inset at a scale factor of 1.5 adds 32 units. The
            // conversion uses a factor of at least 1 and is computed only once, here.
            content.offsetMin = new Vector2(40f, 40f + Screen.safeArea.yMin /
                Mathf.Max(1f, canvas.GetComponent<Canvas>().scaleFactor));
            content.offsetMax = new Vector2(-40f, -30f);

            var tabs = ChessPhoneKit.Row(ChessPhoneKit.Rect("Tabs", content), 0f, 110f, 0f);
            string[] names = { "Play", "Online", "Settings" };
            // Four slots: the three tabs and Close, spread across one row.
            var tabParts = new RectTransform[4];
            for (int i = 0; i < 3; i++)
            {
                // A per-pass copy so each tab's lambda selects its own tab.
                var tab = (Tab)i;
                _tabs[i] = ChessPhoneKit.Button(names[i], tabs, names[i], () => Select(tab), fontSize: 40);
                tabParts[i] = (RectTransform)_tabs[i].transform;
            }
            tabParts[3] = (RectTransform)ChessPhoneKit.Button("Close", tabs, "Close", () => ui.ShowMenu(false),
                ChessPhoneKit.Card, fontSize: 40).transform;
            ChessPhoneKit.Spread(tabs, 14f, tabParts);

            for (int i = 0; i < 3; i++)
            {
                var page = ChessPhoneKit.Rect(names[i] + " Page", content);
                ChessPhoneKit.Fill(page);
                // Leave room above for the tabs.
                page.offsetMax = new Vector2(0f, -140f);
                _pages[i] = page;
            }

            BuildPlay(_pages[0]);
            BuildOnline(_pages[1]);
            BuildSettings(_pages[2]);
            // Sets the initial page visibility and tab colours.
            Select(Tab.Play);
        }

        static ChessGameController Controller => ChessGameController.Instance;

        void Select(Tab tab)
        {
            _tab = tab;
            for (int i = 0; i < 3; i++)
            {
                _pages[i].gameObject.SetActive(i == (int)tab);
                // The selected tab uses the dark accent colour and the others use the raised card
                // colour.
                _tabs[i].GetComponent<Image>().color = i == (int)tab ? ChessPhoneKit.AccentDark : ChessPhoneKit.CardRaised;
            }
            // Opening the Online tab refreshes the profile.
            if (tab == Tab.Online) ChessOnline.Instance?.RefreshProfile();
        }

        // ---- Play ----

        void BuildPlay(RectTransform page)
        {
            // The step is ignored here; each tap flips between one and two players. If Controller
            // is null, the null-conditional call skips evaluating its argument too, so
            // Controller.TwoPlayer is not read.
            _opponent = ChessPhoneKit.Chooser(page, 0f, "Opponent", step => Controller?.SetTwoPlayer(!Controller.TwoPlayer), out _);
            _level = ChessPhoneKit.Chooser(page, 120f, "Level", step => Controller?.CycleLevel(step), out _);
            _time = ChessPhoneKit.Chooser(page, 240f, "Game time", step => ChessClock.Instance?.CycleTimeControl(step), out _);
            _eval = ChessPhoneKit.Chooser(page, 360f, "Eval bar", step =>
            {
                var coach = ChessCoach.Instance;
                if (coach != null) coach.EvalBarOn = !coach.EvalBarOn;
            }, out _);

            var actions = ChessPhoneKit.Row(ChessPhoneKit.Rect("Buttons", page), 520f, 120f, 0f);
            // Closes the menu after starting, so the new game is visible at once.
            var newGame = ChessPhoneKit.Button("New", actions, "New game", () => { Controller?.NewGame(); _ui.ShowMenu(false); },
                ChessPhoneKit.AccentDark, fontSize: 40);
            _review = ChessPhoneKit.Button("Review", actions, "Review game", () => { ChessCoach.Instance?.StartReview(); _ui.ShowMenu(false); }, fontSize: 40);
            ChessPhoneKit.Spread(actions, 20f, (RectTransform)newGame.transform, (RectTransform)_review.transform);

            var tutorialRow = ChessPhoneKit.Row(ChessPhoneKit.Rect("Tutorial Row", page), 660f, 120f, 0f);
            // The menu closes before the tutorial begins; UpdateTutorial would hide the tutorial
            // while the menu is open anyway.
            ChessPhoneKit.Fill((RectTransform)ChessPhoneKit.Button("Tutorial", tutorialRow, "Show tutorial",
                () => { _ui.ShowMenu(false); ChessTutorial.Instance?.Begin(); }, fontSize: 40).transform);
        }

        // ---- Online ----

        void BuildOnline(RectTransform page)
        {
            _profile = ChessPhoneKit.Label("Profile", page, "", 38, ChessPhoneKit.Accent,
                TextAnchor.MiddleLeft, FontStyle.Bold);
            ChessPhoneKit.Row(_profile.rectTransform, 0f, 70f);

            var nameRow = ChessPhoneKit.Row(ChessPhoneKit.Rect("Name Row", page), 80f, 110f);
            ChessPhoneKit.Span(ChessPhoneKit.Label("Label", nameRow, "Your name", 38, ChessPhoneKit.TextColor,
                TextAnchor.MiddleLeft, FontStyle.Normal).rectTransform, 0f, 0f, 0f, 300f, 0f);
            // Names are limited to 20 characters.
            _name = Field(nameRow, "Name", InputField.ContentType.Standard, ChessOnline.MaxNameLength);
            ChessPhoneKit.Span((RectTransform)_name.transform, 0f, 1f, 300f, 0f, 8f);
            // Blank names are ignored. The field keeps showing them until Update, once the field
            // loses focus, writes PlayerName back.
            _name.onEndEdit.AddListener(value =>
            {
                var online = ChessOnline.Instance;
                if (online != null && !string.IsNullOrWhiteSpace(value)) online.PlayerName = value;
            });

            var playRow = ChessPhoneKit.Row(ChessPhoneKit.Rect("Play Row", page), 210f, 120f, 0f);
            var quick = ChessPhoneKit.Button("Quick", playRow, "Quick match",
                () => ChessOnline.Instance?.QuickMatch(), ChessPhoneKit.AccentDark, fontSize: 40);
            var create = ChessPhoneKit.Button("Create", playRow, "Create game", () => ChessOnline.Instance?.CreateGame(), fontSize: 40);
            ChessPhoneKit.Spread(playRow, 20f, (RectTransform)quick.transform, (RectTransform)create.transform);

            var joinRow = ChessPhoneKit.Row(ChessPhoneKit.Rect("Join Row", page), 350f, 120f, 0f);
            // Accepts integers only, up to four characters; the placeholder text is set below.
            _code = Field(joinRow, "Code", InputField.ContentType.IntegerNumber, 4);
            _code.placeholder.GetComponent<Text>().text = "4-digit code";
            ChessPhoneKit.Span((RectTransform)_code.transform, 0f, 0.6f, 0f, -10f, 8f);
            // Passes the raw text, even when it is shorter than four digits.
            var join = ChessPhoneKit.Button("Join", joinRow, "Join", () => ChessOnline.Instance?.JoinGame(_code.text), fontSize: 40);
            ChessPhoneKit.Span((RectTransform)join.transform, 0.6f, 1f, 10f, 0f, 0f);

            _onlineStatus = ChessPhoneKit.Label("Status", page, "", 34, ChessPhoneKit.TextDim, TextAnchor.UpperLeft, FontStyle.Normal);
            ChessPhoneKit.Row(_onlineStatus.rectTransform, 490f, 120f);

            var actionRow = ChessPhoneKit.Row(ChessPhoneKit.Rect("Action Row", page), 620f, 110f, 0f);
            // Playing resigns. Over starts an offline game and closes the menu. Any other phase
            // leaves, and since the button is shown only in Creating, Joining, Playing or Over,
            // that means Creating or Joining.
            _onlineAction = ChessPhoneKit.Button("Action", actionRow, "Resign", () =>
            {
                var online = ChessOnline.Instance;
                if (online == null) return;
                if (online.State == ChessOnline.Phase.Playing) online.Resign();
                else if (online.State == ChessOnline.Phase.Over) { Controller?.NewGame(); _ui.ShowMenu(false); }
                else online.Leave();
            }, ChessPhoneKit.Card, fontSize: 40);
            ChessPhoneKit.Fill((RectTransform)_onlineAction.transform);

            var listRow = ChessPhoneKit.Row(ChessPhoneKit.Rect("List Buttons", page), 750f, 110f, 0f);
            var leaders = ChessPhoneKit.Button("Leaderboard", listRow, "Leaderboard", () => ChessOnline.Instance?.LoadLeaderboard(), fontSize: 40);
            var history = ChessPhoneKit.Button("History", listRow, "My games", () => ChessOnline.Instance?.LoadHistory(), fontSize: 40);
            ChessPhoneKit.Spread(listRow, 20f, (RectTransform)leaders.transform, (RectTransform)history.transform);

            _list = ChessPhoneKit.Label("List", page, "", 32, ChessPhoneKit.TextColor,
                TextAnchor.UpperLeft, fontStyle: FontStyle.Normal);
            var listRect = _list.rectTransform;
            listRect.anchorMin = new Vector2(0f, 0f);
            listRect.anchorMax = new Vector2(1f, 1f);
            listRect.offsetMin = new Vector2(0f, 0f);
            // The list fills the page from the bottom up to 880 units below the top, just under
            // the list buttons, which end at 860.
            listRect.offsetMax = new Vector2(0f, -880f);
        }

        static InputField Field(Transform parent, string name, InputField.ContentType type, int limit)
        {
            var box = ChessPhoneKit.Panel(name, parent, ChessPhoneKit.Card);
            var field = box.gameObject.AddComponent<InputField>();
            var text = ChessPhoneKit.Label("Text", box.transform, "", 40, ChessPhoneKit.TextColor,
                TextAnchor.MiddleLeft, FontStyle.Normal);
            ChessPhoneKit.Fill(text.rectTransform, 20f);
            // Rich text is off, so any tags a player types are shown literally.
            text.supportRichText = false;
            var placeholder = ChessPhoneKit.Label("Placeholder", box.transform, "", 40, ChessPhoneKit.TextDim,
                TextAnchor.MiddleLeft, FontStyle.Italic);
            ChessPhoneKit.Fill(placeholder.rectTransform, 20f);
            field.textComponent = text;
            field.placeholder = placeholder;
            field.contentType = type;
            field.characterLimit = limit;
            return field;
        }

        // ---- Settings ----

        void BuildSettings(RectTransform page)
        {
            _sound = ChessPhoneKit.Chooser(page, 0f, "Sound", step => ChessAudio.Instance?.CycleLevel(step), out _);
            _music = ChessPhoneKit.Chooser(page, 120f, "Music", step => ChessAudio.Instance?.CycleMusic(step), out _);
            // These three choosers ignore the step and just toggle their setting.
            _colours = ChessPhoneKit.Chooser(page, 240f, "Colours", step => ChessSettings.ToggleColorBlind(), out _);
            _speak = ChessPhoneKit.Chooser(page, 360f, "Speak moves", step => ChessSettings.ToggleSpeakMoves(), out _);
            _reports = ChessPhoneKit.Chooser(page, 480f, "Crash reports", step => ChessSettings.ToggleSendReports(), out _);

            // Built once when the menu is created, with the app's version at the top.
            var credits = "Gambit " + Application.version + "\n\n" + ChessCredits.Text +
                "\n\nCrash reports are anonymous: what went wrong and the app version, never who you are.";
            ChessPhoneKit.Row(ChessPhoneKit.Label("Credits", page, credits, 28, ChessPhoneKit.TextDim,
                TextAnchor.UpperLeft, FontStyle.Normal).rectTransform, 640f, 700f, 0f);
        }

        // ---- Updates ----

        public void Update()
        {
            var controller = Controller;
            var clock = ChessClock.Instance;
            var coach = ChessCoach.Instance;
            var online = ChessOnline.Instance;

            // Only the visible tab is refreshed; hidden pages keep stale text until they are
            // selected.
            switch (_tab)
            {
                case Tab.Play:
                    if (controller != null)
                    {
                        ChessPhoneKit.SetText(_opponent, controller.TwoPlayer ? "Two players" : "Stockfish");
                        ChessPhoneKit.SetText(_level, controller.PlaysEngine ? controller.LevelName : "-");
                        // When the clock is on, the label shows its current time control's name
                        // followed by " min".
                        ChessPhoneKit.SetText(_time, clock == null || !clock.IsOn ? "Off" : clock.Current.Name + " min");
                        ChessPhoneKit.SetText(_eval, coach != null && coach.EvalBarOn ? "On" : "Off");
                        _review.interactable = coach != null && coach.CanReview;
                    }
                    break;

                case Tab.Online:
                    if (online != null)
                    {
                        ChessPhoneKit.SetText(_profile, online.ProfileLine);
                        // The field is not overwritten while the player is typing. After an edit,
                        // the stored name replaces the text, which also restores it when a blank
                        // name was rejected.
                        if (!_name.isFocused && _name.text != online.PlayerName) _name.text = online.PlayerName;
                        ChessPhoneKit.SetText(_onlineStatus, online.StatusText);

                        bool inGame = online.State == ChessOnline.Phase.Connecting || online.State == ChessOnline.Phase.Waiting
                            || online.State == ChessOnline.Phase.Playing;
                        // The action button appears only during an online game or after one has
                        // ended.
                        _onlineAction.gameObject.SetActive(inGame || online.State == ChessOnline.Phase.Over);
                        ChessPhoneKit.SetText(_onlineAction,
                            online.State == ChessOnline.Phase.Playing ? "Resign"
                            : online.State == ChessOnline.Phase.Over ? "Back to offline play" : "Cancel");

                        ChessPhoneKit.SetText(_list, ListText(online));
                    }
                    break;

                case Tab.Settings:
                    ChessPhoneKit.SetText(_sound, ChessAudio.Instance != null ? ChessAudio.Instance.LevelName : "-");
                    ChessPhoneKit.SetText(_music, ChessAudio.Instance != null ? ChessAudio.Instance.MusicName : "-");
                    ChessPhoneKit.SetText(_colours, ChessSettings.PaletteName);
                    ChessPhoneKit.SetText(_speak, ChessSettings.SpeakMoves ? "On" : "Off");
                    ChessPhoneKit.SetText(_reports, ChessSettings.SendReports ? "Send" : "Off");
                    break;
            }
        }

        static string ListText(ChessOnline online)
        {
            // With no list chosen the area is empty. A non-empty ListStatus is shown instead of
            // the entries. Otherwise at most 12 entries are listed, one per line.
            if (online.ListShown == ChessOnline.ListKind.None) return "";
            if (!string.IsNullOrEmpty(online.ListStatus)) return online.ListStatus;
            return online.ListShown == ChessOnline.ListKind.Leaderboard
                ? string.Join("\n", online.Leaders.Take(12).Select(ChessOnline.Describe))
                : string.Join("\n", online.History.Take(12).Select(ChessOnline.Describe));
        }

        public void Opened()
        {
            // Refreshes the profile on opening only when the sheet reopens on the Online tab;
            // Select handles it when that tab is chosen later.
            if (ChessOnline.Instance != null && _tab == Tab.Online) ChessOnline.Instance.RefreshProfile();
        }
    }
}
