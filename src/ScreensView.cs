/*
 * Builds the whole front end in code through Configure: a screen-space-camera canvas on this
 * object holds the menu, confirm, settings and credits panels, while CalendarView and EndingView
 * build their own panels under the same transform. Each clickable button is recorded in the
 * parallel buttons and commands arrays. Bind turns every click into one handler call carrying that
 * button's command string, and Press clicks a button by its command. Show decides which panels are
 * active. The settings controls report edits through Changed, which is muted while ShowSettings
 * loads stored values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Lanravan
{
    /// The front end: main menu, the New-game confirmation, the player's own volume and text settings,
    /// the credits, the calendar card between nights, and the ending. Everything is one screen-space overlay.
    public sealed class ScreensView : MonoBehaviour
    {
        /// <summary>
        /// Shared palette: Ink for text and slider handles, Dark for button captions, Amber for the
        /// first menu row, fills, checkmarks and primary card buttons, and Muted for secondary card
        /// buttons.
        /// </summary>
        static readonly Color32 Ink = new Color32(239, 235, 211, 255);
        static readonly Color32 Dark = new Color32(22, 36, 44, 255);
        static readonly Color32 Amber = new Color32(244, 190, 93, 255);
        static readonly Color32 Muted = new Color32(70, 98, 108, 255);

        [SerializeField] private Canvas canvas;
        [SerializeField] private RectTransform menu, confirm, settings, authors, day, ending;
        [SerializeField] private RectTransform menuArt;
        [SerializeField] private EndingView endingView;
        [SerializeField] private CalendarView calendar;
        [SerializeField] private Button continueButton;
        [SerializeField] private Text continueLabel, settingsValues;
        [SerializeField] private Slider music, voice, effects;
        [SerializeField] private Toggle subtitles, largeText, flashes, fullscreen;
        /// <summary>
        /// Parallel to commands: commands[i] is the string sent when buttons[i] is clicked. Several
        /// buttons share a command, such as "menu" or "confirm-new".
        /// </summary>
        [SerializeField] private Button[] buttons = Array.Empty<Button>();
        [SerializeField] private string[] commands = Array.Empty<string>();
        /// <summary>
        /// Set by Bind. Until then clicks and setting changes reach no one, because both call it
        /// with ?.Invoke.
        /// </summary>
        private Action<string> handler;
        /// <summary>
        /// True only while ShowSettings writes stored values into the controls, so those writes do
        /// not count as player edits.
        /// </summary>
        private bool silent;

        public EndingView Ending { get { return endingView; } }

        public FlowScreen Current { get; private set; }
        /// <summary>
        /// Checks only the button's own active flag, so it can be true while the menu panel itself
        /// is hidden.
        /// </summary>
        public bool ContinueVisible { get { return continueButton != null && continueButton.gameObject.activeSelf; } }
        public string ContinueText { get { return continueLabel != null ? continueLabel.text : ""; } }
        public CalendarView Day { get { return calendar; } }

        /// Hands the dialogue to the calendar card and the ending.
        public void AttachDialogue(Dialogue talk)
        {
            if (calendar != null) calendar.AttachDialogue(talk);
            if (endingView != null) endingView.AttachDialogue(talk);
        }
        public string DayTitle { get { return calendar != null ? "День " + calendar.Day : ""; } }
        /// <summary>
        /// Reports only the music slider's range. All three sliders get the same 0..100
        /// whole-number setup in SliderRow.
        /// </summary>
        public string SliderRange
        {
            get
            {
                if (music == null) return "no slider";
                return "music slider " + music.minValue + ".." + music.maxValue + " whole " + music.wholeNumbers;
            }
        }

        /// <summary>
        /// Creates every panel and control and fills the button and command tables. It ends hidden
        /// through Show(FlowScreen.None), so the caller must call Bind and then Show afterwards.
        /// </summary>
        public void Configure(Camera camera, Func<string, Sprite> sprite, Sprite endingArt, Sprite menuPicture = null)
        {
            // Every object this view creates is put on the UI layer, including the DefaultControls ones
            // (see SetLayer).
            gameObject.layer = Layer.UI;
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = camera;
            canvas.planeDistance = 0.5f;
            canvas.sortingOrder = 50;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            gameObject.AddComponent<GraphicRaycaster>();
            var list = new List<Button>();
            var names = new List<string>();
            // Appends to both lists together, which keeps a button and its command at the same
            // index once the lists become arrays.
            Button AddButton(Button button, string command) { list.Add(button); names.Add(command); return button; }

            // With a menu picture the menu fills the whole screen behind it; without one the menu
            // keeps its plain panel on the left.
            if (menuPicture != null)
            {
                menu = Panel("Menu", Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, new Color32(22, 36, 54, 255));
                var art = new GameObject("Menu painting", typeof(RectTransform), typeof(Image), typeof(AspectRatioFitter));
                art.layer = Layer.UI;
                art.transform.SetParent(menu, false);
                menuArt = (RectTransform)art.transform;
                // The picture is gently zoomed about this point in Update.
                menuArt.pivot = new Vector2(0.82f, 0.55f);
                var artImage = art.GetComponent<Image>();
                artImage.sprite = menuPicture;
                artImage.raycastTarget = false;
                var fit = art.GetComponent<AspectRatioFitter>();
                fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                // EnvelopeParent scales the picture to cover the whole menu and crops the
                // overflow. A 1920×1080 sprite gives a ratio of 1920/1080 ≈ 1.78.
                fit.aspectRatio = menuPicture.rect.width / menuPicture.rect.height;
            }
            else
            {
                // Anchored to the left edge over the full height, so sizeDelta (460, 0) gives a
                // strip 460 units wide and exactly screen-tall.
                menu = Panel("Menu", new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, 0.5f), new Vector2(460, 0), new Color32(10, 24, 32, 255));
            }
            Text(menu, "Title", "Маяк Мика", 44, FontStyle.Bold, new Vector2(60, -110), new Vector2(380, 56), TextAnchor.MiddleLeft);
            Text(menu, "Subtitle", "Пять ночей до рассвета", 18, FontStyle.Italic, new Vector2(62, -158), new Vector2(380, 26), TextAnchor.MiddleLeft);
            // Row 0 is the Continue button. Its caption is kept in continueLabel so SetContinue
            // can rewrite it.
            continueButton = AddButton(MenuButton(menu, "Продолжить", 0, out continueLabel), "continue");
            AddButton(MenuButton(menu, "Новая игра", 1, out var _), "new");
            AddButton(MenuButton(menu, "Настройки", 2, out var _), "settings");
            AddButton(MenuButton(menu, "Как играть", 3, out var _), "howto");
            AddButton(MenuButton(menu, "Авторы", 4, out var _), "authors");
            AddButton(MenuButton(menu, "Выход", 5, out var _), "quit");

            confirm = Card("Confirm", new Vector2(520, 200));
            Text(confirm, "Question", "Начать новую игру?\nТекущее сохранение будет заменено.", 18, FontStyle.Normal, new Vector2(0, -30), new Vector2(480, 80), TextAnchor.MiddleCenter, true);
            AddButton(CardButton(confirm, "Да, заново", new Vector2(-110, 28), Amber), "confirm-new");
            AddButton(CardButton(confirm, "Нет", new Vector2(110, 28), Muted), "menu");

            // Slider rows sit 50 units apart (−90, −140, −190) and toggle rows 40 apart (−246 to
            // −366). The values line and the bottom-anchored buttons sit below them on a card 510
            // tall.
            settings = Card("Settings", new Vector2(560, 510));
            Text(settings, "Heading", "Настройки", 26, FontStyle.Bold, new Vector2(0, -24), new Vector2(500, 36), TextAnchor.MiddleCenter, true);
            music = SliderRow(settings, "Музыка", -90);
            voice = SliderRow(settings, "Фразы", -140);
            effects = SliderRow(settings, "Эффекты", -190);
            subtitles = ToggleRow(settings, "Субтитры", -246);
            largeText = ToggleRow(settings, "Крупный текст", -286);
            flashes = ToggleRow(settings, "Вспышки шторма", -326);
            fullscreen = ToggleRow(settings, "Полный экран · F11", -366);
            settingsValues = Text(settings, "Values", "", 13, FontStyle.Normal, new Vector2(0, -410), new Vector2(500, 22), TextAnchor.MiddleCenter, true);
            AddButton(CardButton(settings, "Назад", new Vector2(-110, 26), Amber), "menu");
            AddButton(CardButton(settings, "Тест голоса", new Vector2(110, 26), Muted), "voice-test");

            authors = Card("Authors", new Vector2(560, 360));
            Text(authors, "Heading", "Авторы", 26, FontStyle.Bold, new Vector2(0, -24), new Vector2(500, 36), TextAnchor.MiddleCenter, true);
            Text(authors, "Credits", EndingView.Credits, 16, FontStyle.Normal, new Vector2(0, -70), new Vector2(500, 200), TextAnchor.UpperCenter, true);
            AddButton(CardButton(authors, "Назад", new Vector2(0, 26), Amber), "menu");

            // The calendar and the ending are added as components on this same object and build
            // their roots under this transform. Their buttons go into the same command table, so
            // Bind and Press treat them like the menu's own.
            calendar = gameObject.AddComponent<CalendarView>();
            calendar.Configure(transform);
            day = calendar.Root;
            AddButton(calendar.WatchButton, "watch");
            AddButton(calendar.MenuButton, "menu");

            endingView = gameObject.AddComponent<EndingView>();
            endingView.Configure(transform, endingArt);
            ending = endingView.Root;
            AddButton(endingView.MenuButton, "menu");
            AddButton(endingView.NewGameButton, "confirm-new");

            buttons = list.ToArray();
            commands = names.ToArray();
            Show(FlowScreen.None);
        }

        /// <summary>
        /// Can run more than once: existing listeners are removed before new ones are added, so
        /// handlers never stack.
        /// </summary>
        public void Bind(Action<string> onCommand)
        {
            handler = onCommand;
            // On WebGL the quit button is deactivated, so Press("quit") there finds no available
            // button and throws.
            if (Application.platform == RuntimePlatform.WebGLPlayer)
                for (int b = 0; b < commands.Length; b++)
                    if (commands[b] == "quit") buttons[b].gameObject.SetActive(false);
            for (int i = 0; i < buttons.Length; i++)
            {
                // Copies the command into a variable scoped to one iteration. A lambda that
                // captured i would read its final value and index past the array.
                var command = commands[i];
                buttons[i].onClick.RemoveAllListeners();
                buttons[i].onClick.AddListener(() => handler?.Invoke(command));
            }
            foreach (var slider in new[] { music, voice, effects })
            {
                slider.onValueChanged.RemoveAllListeners();
                // Any slider or toggle change goes to Changed, which decides whether it reaches
                // the handler.
                slider.onValueChanged.AddListener(_ => Changed());
            }
            foreach (var toggle in new[] { subtitles, largeText, flashes, fullscreen })
            {
                toggle.onValueChanged.RemoveAllListeners();
                toggle.onValueChanged.AddListener(_ => Changed());
            }
        }

        /// <summary>
        /// Clicks the first button with this command that is active in the hierarchy and
        /// interactable. Because "menu" sits on several panels, only the one on the visible screen
        /// qualifies. It invokes onClick, so it runs the same listener as a real click. With no
        /// such button it throws InvalidOperationException.
        /// </summary>
        public void Press(string command)
        {
            for (int i = 0; i < commands.Length; i++)
            {
                if (commands[i] == command && buttons[i].gameObject.activeInHierarchy && buttons[i].interactable)
                {
                    buttons[i].onClick.Invoke();
                    return;
                }
            }
            throw new InvalidOperationException("Button is not available: " + command);
        }

        void Update()
        {
            // A slow swell of the menu picture: about two percent either way over roughly 80 seconds.
            if (menuArt == null || !menuArt.gameObject.activeInHierarchy) return;
            // The scale runs from 1.00 to 1.04 and never drops below 1, so the enveloped picture
            // keeps covering the panel. The period is 2π/0.08 ≈ 78.5 s. Unscaled time keeps it
            // moving while the time scale is zero.
            menuArt.localScale = Vector3.one * (1.02f + 0.02f * Mathf.Sin(Time.unscaledTime * 0.08f));
        }

        public void Show(FlowScreen screen)
        {
            // The menu stays active under Confirm, Settings and Authors so those centred cards
            // draw over it. Only FlowScreen.None disables the canvas.
            Current = screen;
            Set(menu, screen == FlowScreen.Menu || screen == FlowScreen.Confirm || screen == FlowScreen.Settings || screen == FlowScreen.Authors);
            Set(confirm, screen == FlowScreen.Confirm);
            Set(settings, screen == FlowScreen.Settings);
            Set(authors, screen == FlowScreen.Authors);
            Set(day, screen == FlowScreen.Day);
            Set(ending, screen == FlowScreen.Ending);
            canvas.enabled = screen != FlowScreen.None;
        }

        public void SetContinue(string label)
        {
            // A null or empty label hides the button. Otherwise the button is shown with the new
            // text.
            bool show = !string.IsNullOrEmpty(label);
            continueButton.gameObject.SetActive(show);
            if (show) continueLabel.text = label;
        }

        public void SetDay(int number, CampaignState campaign = null)
        {
            calendar.Begin(number, campaign);
        }
        public void SetCalendarArt(Sprite sheet, Sprite strokeA, Sprite strokeB, Sprite ring)
        {
            calendar.SetArt(sheet, strokeA, strokeB, ring);
        }

        /// <summary>
        /// Show must come first: Changed returns early unless Current is Settings. With silent set,
        /// the seven writes trigger nothing, and the single Changed call at the end refreshes the
        /// values line and sends one "settings-changed".
        /// </summary>
        public void ShowSettings(GameSettings values)
        {
            Show(FlowScreen.Settings);
            silent = true;
            music.value = values.Music;
            voice.value = values.Voice;
            effects.value = values.Effects;
            subtitles.isOn = values.Subtitles;
            largeText.isOn = values.LargeText;
            flashes.isOn = values.Flashes;
            fullscreen.isOn = values.Fullscreen;
            silent = false;
            Changed();
        }

        /// <summary>
        /// The sliders are whole-number 0..100, so rounding only turns the float into an int. For
        /// example, 75.0 becomes 75.
        /// </summary>
        public GameSettings ReadSettings()
        {
            return new GameSettings
            {
                Music = Mathf.RoundToInt(music.value),
                Voice = Mathf.RoundToInt(voice.value),
                Effects = Mathf.RoundToInt(effects.value),
                Subtitles = subtitles.isOn,
                LargeText = largeText.isOn,
                Flashes = flashes.isOn,
                Fullscreen = fullscreen.isOn
            };
        }

        /// <summary>
        /// Unknown names are ignored. For the toggles, any value above 0 means on, while 0 or a
        /// negative value means off. The writes go through the controls' change events, so the
        /// handler is told only when the settings screen is showing and the value actually changed.
        /// </summary>
        public void SetSetting(string name, float value)
        {
            switch (name)
            {
                case "music": music.value = value; break;
                case "voice": voice.value = value; break;
                case "effects": effects.value = value; break;
                case "subtitles": subtitles.isOn = value > 0; break;
                case "largeText": largeText.isOn = value > 0; break;
                case "flashes": flashes.isOn = value > 0; break;
                case "fullscreen": fullscreen.isOn = value > 0; break;
            }
        }

        /// <summary>
        /// Skipped while loading values or when the settings screen is not current, so changes made
        /// elsewhere stay quiet. The line reads, for example, "Музыка 80 · Фразы 60 · Эффекты 100".
        /// </summary>
        void Changed()
        {
            if (silent || Current != FlowScreen.Settings) return;
            var values = ReadSettings();
            settingsValues.text = "Музыка " + values.Music + " · Фразы " + values.Voice + " · Эффекты " + values.Effects;
            handler?.Invoke("settings-changed");
        }

        /// <summary>
        /// Calls SetActive only when the state differs, so panels already in the right state are
        /// left untouched.
        /// </summary>
        private static void Set(RectTransform panel, bool visible) { if (panel.gameObject.activeSelf != visible) panel.gameObject.SetActive(visible); }

        /// <summary>
        /// Every panel is a direct child of this canvas. With full-stretch anchors, a zero
        /// sizeDelta makes the panel exactly the size of the screen.
        /// </summary>
        RectTransform Panel(string label, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size, Color32 tint)
        {
            var obj = new GameObject(label, typeof(RectTransform), typeof(Image));
            obj.layer = Layer.UI;
            obj.transform.SetParent(transform, false);
            var rect = obj.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.pivot = pivot;
            rect.sizeDelta = size; rect.anchoredPosition = Vector2.zero;
            obj.GetComponent<Image>().color = tint;
            return rect;
        }

        RectTransform Card(string label, Vector2 size)
        {
            return Panel(label, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), size, new Color32(12, 29, 38, 245));
        }

        /// <summary>
        /// When centred, both anchor and pivot are at the top centre; otherwise they are at the top
        /// left. The offset is measured from that point, with negative y going down.
        /// </summary>
        static Text Text(RectTransform parent, string label, string content, int size, FontStyle style, Vector2 offset, Vector2 box, TextAnchor alignment, bool centred = false)
        {
            var obj = new GameObject(label, typeof(RectTransform), typeof(Text)) { layer = Layer.UI };
            obj.transform.SetParent(parent, false);
            var rect = obj.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(centred ? 0.5f : 0f, 1f);
            rect.pivot = new Vector2(centred ? 0.5f : 0f, 1f);
            rect.anchoredPosition = offset; rect.sizeDelta = box;
            var text = obj.GetComponent<Text>();
            text.font = GameFonts.Body; text.fontSize = size; text.fontStyle = style; text.alignment = alignment;
            text.color = Ink; text.raycastTarget = false; text.text = content;
            return text;
        }

        /// <summary>
        /// Rows are 60 units apart, starting at −230 from the top: row 0 sits at −230 and row 5 at
        /// −530. Only row 0 keeps the amber tint; the others get a paler tint. The caption is
        /// left-aligned with 20 units of left padding.
        /// </summary>
        static Button MenuButton(RectTransform parent, string label, int row, out Text caption)
        {
            var button = MakeButton(parent, label, new Vector2(270, 46), Amber, out caption);
            var rect = (RectTransform)button.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(60, -230 - row * 60);
            if (row > 0) button.targetGraphic.color = new Color32(214, 206, 180, 255);
            caption.alignment = TextAnchor.MiddleLeft;
            caption.rectTransform.offsetMin = new Vector2(20, 0);
            return button;
        }

        /// <summary>
        /// Anchored to the card's bottom centre, so position.y is measured upward from the card's
        /// lower edge.
        /// </summary>
        static Button CardButton(RectTransform parent, string label, Vector2 position, Color32 tint)
        {
            var button = MakeButton(parent, label, new Vector2(200, 42), tint, out var _);
            var rect = (RectTransform)button.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0);
            rect.pivot = new Vector2(0.5f, 0);
            rect.anchoredPosition = position;
            return button;
        }

        /// <summary>
        /// The highlight multiplier above 1 brightens the tint on hover, and 0.82 darkens it when
        /// pressed. The caption is then stretched over the whole button, replacing the size Text
        /// gave it.
        /// </summary>
        static Button MakeButton(RectTransform parent, string label, Vector2 size, Color32 tint, out Text caption)
        {
            var obj = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
            obj.layer = Layer.UI;
            obj.transform.SetParent(parent, false);
            ((RectTransform)obj.transform).sizeDelta = size;
            var image = obj.GetComponent<Image>();
            image.color = tint;
            var button = obj.GetComponent<Button>();
            button.targetGraphic = image;
            var colours = button.colors;
            colours.highlightedColor = new Color(1.12f, 1.12f, 1.12f, 1f);
            colours.pressedColor = new Color(0.82f, 0.82f, 0.82f, 1f);
            button.colors = colours;
            caption = Text((RectTransform)obj.transform, "Label", label, 18, FontStyle.Bold, Vector2.zero, size, TextAnchor.MiddleCenter, true);
            var rect = caption.rectTransform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f); rect.offsetMin = rect.offsetMax = Vector2.zero;
            caption.color = Dark;
            return button;
        }

        /// <summary>
        /// The label is placed left of centre and the slider right of it. Shifting the slider by y
        /// − 14 centres the 20-high bar on the 28-high label row. Images are coloured by the child
        /// names DefaultControls gives them: Fill, Handle, and everything else as the track.
        /// </summary>
        static Slider SliderRow(RectTransform parent, string label, float y)
        {
            Text(parent, label, label, 16, FontStyle.Normal, new Vector2(-170, y), new Vector2(160, 28), TextAnchor.MiddleLeft, true);
            var go = DefaultControls.CreateSlider(new DefaultControls.Resources());
            go.name = label + " slider";
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f); rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(70, y - 14); rect.sizeDelta = new Vector2(260, 20);
            var slider = go.GetComponent<Slider>(); slider.minValue = 0; slider.maxValue = 100; slider.wholeNumbers = true;
            foreach (var image in go.GetComponentsInChildren<Image>(true))
                image.color = image.name == "Fill" ? Amber : image.name == "Handle" ? Ink : new Color32(40, 66, 76, 255);
            SetLayer(go);
            return slider;
        }

        /// <summary>
        /// Moving down by 12 centres the 24-high row at the same height a label row would have. The
        /// caption reuses the Text that DefaultControls creates inside the toggle.
        /// </summary>
        static Toggle ToggleRow(RectTransform parent, string label, float y)
        {
            var go = DefaultControls.CreateToggle(new DefaultControls.Resources());
            go.name = label + " toggle";
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f); rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(10, y - 12); rect.sizeDelta = new Vector2(340, 24);
            var text = go.GetComponentInChildren<Text>(true);
            text.text = label; text.font = GameFonts.Body; text.fontSize = 16; text.color = Ink;
            foreach (var image in go.GetComponentsInChildren<Image>(true))
                image.color = image.name == "Checkmark" ? Amber : new Color32(40, 66, 76, 255);
            SetLayer(go);
            return go.GetComponent<Toggle>();
        }

        /// <summary>
        /// Includes inactive children, so hidden parts such as an unchecked mark also end up on the
        /// UI layer.
        /// </summary>
        static void SetLayer(GameObject root)
        {
            foreach (var item in root.GetComponentsInChildren<Transform>(true)) item.gameObject.layer = Layer.UI;
        }
    }
}
