namespace Lanravan
{
    using System;
    using UnityEngine;
    using UnityEngine.UI;

    // The calendar is shown between nights, and "Начать вахту" is how you get back in.
    // The five squares fill in one by one — a day you lived gets an X, the day you are
    // about to watch is ringed — so the shape of the whole week is visible before the
    // first call comes.
    //
    // The card is drawn in code instead of as a prefab.
    //
    // The X is two separately revealable strokes rather than one, drawn one after the
    // other. Day 1 has no crossings at all.
    public sealed class CalendarView : MonoBehaviour
    {
        // The design's 1920x1080 coordinates, fitted inside the 1280x720 design screen.
        public const float ArtWidth = 1920f;
        public const float ArtHeight = 1080f;
        /// <summary>
        /// 2/3 fits the 1920x1080 art to the 1280x720 screen: 1920 * 2/3 = 1280 and 1080 * 2/3 =
        /// 720.
        /// </summary>
        public const float Scale = 2f / 3f;
        public const float CellX = 221f;
        public const float CellStep = 212f;
        public const float CellY = 560f;
        public const float CellWidth = 190f;
        public const float CellHeight = 200f;
        public const int Days = 5;
        /// <summary>
        /// Stroke A draws over the first 0.35 s and stroke B over the next 0.35 s. Yesterday's X is
        /// complete at 0.7 s, before the note is due at NoteDelay, 0.9 s.
        /// </summary>
        public const float StrokeSeconds = 0.35f;
        public const float NoteDelay = 0.9f;
        static readonly Color32 Wall = new Color32(46, 58, 62, 255);
        static readonly Color32 Ink = new Color32(40, 48, 56, 255);
        static readonly Color32 InkRed = new Color32(150, 52, 40, 255);
        static readonly Color32 Amber = new Color32(214, 150, 60, 255);
        static readonly Color32 Muted = new Color32(70, 98, 108, 255);
        static readonly Color32 Cream = new Color32(239, 235, 211, 255);

        [SerializeField] RectTransform root;
        [SerializeField] RectTransform board;
        [SerializeField] Image backdrop;
        [SerializeField] Image sheet;
        [SerializeField] Image[] strokesA = new Image[0];
        [SerializeField] Image[] strokesB = new Image[0];
        [SerializeField] Image[] rings = new Image[0];
        [SerializeField] Text[] results = new Text[0];
        [SerializeField] Text title;
        [SerializeField] Text prompt;
        [SerializeField] Button watchButton;
        [SerializeField] Button menuButton;
        int day = 1;
        /// <summary>
        /// The one night whose X is animated, which is yesterday (day - 1). At 0 or below there is
        /// nothing to draw.
        /// </summary>
        int inking = -1;
        /// <summary>
        /// The frame on which the card was armed. Keys are ignored during that frame.
        /// </summary>
        int shownFrame = -1;
        float clock;
        bool noteSaid;
        [SerializeField] Dialogue dialogue;

        // The dialogue that speaks the day's note.
        public void AttachDialogue(Dialogue talk)
        {
            dialogue = talk;
        }

        public RectTransform Root => root;
        public Button WatchButton => watchButton;
        public Button MenuButton => menuButton;
        public int Day => day;

        public string Title => title != null ? title.text : "";
        public string Prompt => prompt != null ? prompt.text : "";
        public Sprite SheetArt => sheet != null ? sheet.sprite : null;

        // The note is the game's own line, looked up by id like any other.
        public string NoteId => "DAY_NOTE_" + day;
        public bool NoteSaid => noteSaid;

        // How far one result's two strokes have been drawn, 0..1.
        public float Crossed(int number)
        {
            if (!Valid(number)) return 0f;
            // The two fills are averaged, so 0.5 means stroke A is finished and stroke B has not
            // begun.
            return (strokesA[number - 1].fillAmount + strokesB[number - 1].fillAmount) * 0.5f;
        }

        public bool Circled(int number)
        {
            return Valid(number) && rings[number - 1].enabled;
        }

        public string Result(int number)
        {
            return Valid(number) ? results[number - 1].text : "";
        }

        /// <summary>
        /// Only strokesA's length is checked. Configure sizes all four arrays to Days together, and
        /// before it runs every query returns 0, false or "" instead of indexing.
        /// </summary>
        bool Valid(int number) => number >= 1 && number <= Days && strokesA.Length == Days;

        // Where square N sits, in the card's own pixels. Square 1 starts the row,
        // each later one steps 212.
        public static Rect Cell(int number)
        {
            // In scaled pixels, square 1 sits at x 147.3 and y 373.3 and is 126.7 by 133.3. Square
            // 5 sits at x (221 + 4 * 212) * 2/3 = 712.7.
            return new Rect((CellX + (number - 1) * CellStep) * Scale,
                CellY * Scale, CellWidth * Scale, CellHeight * Scale);
        }

        public void Configure(Transform parent)
        {
            root = new GameObject("Calendar", typeof(RectTransform), typeof(Image)).transform
                as RectTransform;
            // Every piece of the card is put on Unity's built-in UI layer.
            root.gameObject.layer = Layer.UI;
            root.SetParent(parent, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;
            backdrop = root.GetComponent<Image>();
            backdrop.color = Wall;
            // The backdrop catches raycasts, so clicks do not fall through to whatever is behind
            // the card.
            backdrop.raycastTarget = true;

            board = Rect(root, "Board", new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(ArtWidth * Scale, ArtHeight * Scale), new Vector2(0.5f, 0.5f));
            sheet = Picture(board, "Sheet");
            Stretch(sheet.rectTransform);
            sheet.color = new Color32(200, 190, 165, 255);

            strokesA = new Image[Days];
            strokesB = new Image[Days];
            rings = new Image[Days];
            results = new Text[Days];
            for (int i = 0; i < Days; i++)
            {
                Rect cell = Cell(i + 1);
                // The ring sits just outside its square, like the hand drew it around it.
                rings[i] = Picture(board, "Ring " + (i + 1));
                // The ring reaches 16% of the width and 14% of the height past each side. A 126.7
                // x 133.3 square gets a 167.2 x 170.7 ring.
                Place(rings[i].rectTransform, new Rect(
                    cell.x - cell.width * 0.16f, cell.y - cell.height * 0.14f,
                    cell.width * 1.32f, cell.height * 1.28f));
                rings[i].color = InkRed;
                strokesA[i] = Stroke("Cross " + (i + 1) + " a", cell, Image.OriginHorizontal.Left);
                strokesB[i] = Stroke("Cross " + (i + 1) + " b", cell, Image.OriginHorizontal.Right);
                results[i] = Label(board, "Result " + (i + 1), 17, FontStyle.Bold,
                    TextAnchor.LowerCenter, Ink);
                // The result label takes the bottom strip of its square: 26 high, starting 30
                // above the lower edge.
                Place(results[i].rectTransform, new Rect(cell.x, cell.y + cell.height - 30, cell.width, 26));
            }

            title = Label(board, "Day title", 28, FontStyle.Bold, TextAnchor.UpperLeft, Cream);
            Place(title.rectTransform, new Rect(920, 402.6667f, 320, 80));
            watchButton = MakeButton(board, "Начать вахту · Enter", new Rect(920, 485.33334f,
                306.6667f, 44), Amber);
            menuButton = MakeButton(board, "Меню · M", new Rect(920, 541.3334f,
                146.66667f, 36), Muted);
            prompt = Label(board, "Prompt", 13, FontStyle.Normal, TextAnchor.MiddleLeft, Cream);
            Place(prompt.rectTransform, new Rect(1080, 537.3334f, 186.66667f, 44));
            prompt.text = "Enter — начать вахту\nПробел — дальше";

            // Armed for day 1 with no campaign, so the freshly built card already shows a valid
            // first day.
            Begin(1, null);
        }

        // Replace the plain card with real art. Without a sheet the card keeps
        // its plain paper colour.
        public void SetArt(Sprite sheetArt, Sprite strokeA, Sprite strokeB, Sprite ring)
        {
            sheet.sprite = sheetArt;
            sheet.color = sheetArt != null ? Color.white : new Color32(200, 190, 165, 255);
            for (int i = 0; i < Days; i++)
            {
                strokesA[i].sprite = strokeA;
                strokesB[i].sprite = strokeB;
                rings[i].sprite = ring;
            }
        }

        // Arm the board for the night that is about to be watched: earlier nights
        // are finished (each result drawn in), today is ringed and still to be drawn.
        public void Begin(int number, CampaignState campaign)
        {
            // An out-of-range day is clamped to 1..5 rather than rejected.
            day = Mathf.Clamp(number, 1, Days);
            inking = day - 1;
            // Remembered so that the key press that opened the calendar on this frame does not
            // also start the watch.
            shownFrame = Time.frameCount;
            clock = 0f;
            noteSaid = false;
            for (int i = 1; i <= Days; i++)
            {
                bool done = i < day;
                // Finished nights keep their ink with no motion, except last night's
                // stroke, which is the thing that moves on this screen.
                strokesA[i - 1].fillAmount = done && i != inking ? 1f : 0f;
                strokesB[i - 1].fillAmount = done && i != inking ? 1f : 0f;
                strokesA[i - 1].enabled = strokesB[i - 1].enabled = done;
                rings[i - 1].enabled = i == day;
                // With no campaign every count is 0. SavedOn is then never reached, and past days
                // show a blank result.
                int count = campaign != null ? campaign.ShipsOn(i) : 0;
                results[i - 1].text = done && count > 0
                    ? campaign.SavedOn(i) + " из " + count
                    : i == day ? "сегодня" : "";
                results[i - 1].color = i == day ? InkRed : Ink;
            }
            title.text = "День " + day + " из " + Days + "\nвпереди ночь " + day;
            // Day one has no yesterday to draw in, so its note comes sooner.
            if (inking < 1) Advance(0.7f);
        }

        /// <summary>
        /// Called every frame with unscaled time, and once from Begin on day 1 with 0.7 s. That
        /// puts the clock where both strokes would have ended, so the note follows 0.2 s later
        /// instead of 0.9 s. Needs Configure first, because it indexes rings.
        /// </summary>
        public void Advance(float dt)
        {
            clock += dt;
            if (inking >= 1)
            {
                strokesA[inking - 1].fillAmount = Mathf.Clamp01(clock / StrokeSeconds);
                // Stroke B starts only after A has had its full 0.35 s; the negative values before
                // that clamp to 0.
                strokesB[inking - 1].fillAmount = Mathf.Clamp01((clock - StrokeSeconds) / StrokeSeconds);
            }
            // Today's ring breathes, so which square is tonight reads at a glance.
            float s = 1f + 0.03f * Mathf.Sin(Time.unscaledTime * 3f);
            // The ring pulses by ±3% at 3 rad/s, about one cycle every 2.1 s. It runs on unscaled
            // time, so it keeps moving with timeScale at zero.
            rings[day - 1].rectTransform.localScale = new Vector3(s, s, 1f);
            // Fires once per Begin, because SayNote sets noteSaid itself.
            if (!noteSaid && clock >= NoteDelay) SayNote();
        }

        // The note is a line like any other — queued, subtitled and left standing —
        // so the player who does not hear it still reads it on the card.
        public void SayNote()
        {
            // Set before the null check, so a missing dialogue does not retry every frame.
            noteSaid = true;
            if (dialogue == null) return;
            // Clearing first drops anything left over from the previous night. The note is then
            // asked for with a maxWait of 2, and SetStanding keeps it on the subtitle after it
            // ends.
            dialogue.Clear();
            dialogue.Say(NoteId, SpeechKind.Story, 2f);
            dialogue.SetStanding(NoteId);
        }

        void Update()
        {
            // Nothing runs until Configure has built the card, or while the card is hidden.
            if (root == null || !root.gameObject.activeInHierarchy) return;
            Advance(Time.unscaledDeltaTime);
            // The strokes and the ring still advance on the arming frame; only input waits until
            // the next one.
            if (Time.frameCount == shownFrame) return;
            // Each handled key returns, so one press never fires two actions.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)
                || Input.GetKeyDown(KeyCode.E))
            { watchButton.onClick.Invoke(); return; }
            // M goes back to the menu.
            if (Input.GetKeyDown(KeyCode.M))
            { menuButton.onClick.Invoke(); return; }
            if (Input.GetKeyDown(KeyCode.Space) && dialogue != null) dialogue.SkipLine();
        }

        Image Stroke(string label, Rect cell, Image.OriginHorizontal origin)
        {
            // Each mark spans the square with a little to spare on both ends, the
            // way a quick pencil pass does; the fill grows from the given end.
            Image i = Picture(board, label);
            // The stroke reaches 6 past each side horizontally and 4 vertically. A 126.7 x 133.3
            // square gets a 138.7 x 141.3 stroke.
            Place(i.rectTransform, new Rect(cell.x - 6, cell.y - 4, cell.width + 12, cell.height + 8));
            i.type = Image.Type.Filled;
            i.fillMethod = Image.FillMethod.Horizontal;
            // A is anchored left and B right, so the two marks grow from opposite ends.
            i.fillOrigin = (int)origin;
            i.preserveAspect = false;
            i.color = InkRed;
            return i;
        }

        static void Place(RectTransform rect, Rect at)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            // The anchor and pivot sit at the top-left, and at.y counts down from the top of the
            // board, hence the negated y.
            rect.anchoredPosition = new Vector2(at.x, -at.y);
            rect.sizeDelta = new Vector2(at.width, at.height);
        }

        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        static RectTransform Rect(Transform parent, string label, Vector2 anchor,
            Vector2 position, Vector2 size, Vector2 pivot)
        {
            RectTransform rect = new GameObject(label, typeof(RectTransform))
                .transform as RectTransform;
            rect.gameObject.layer = Layer.UI;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        static Image Picture(Transform parent, string label)
        {
            Image image = new GameObject(label, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            image.gameObject.layer = Layer.UI;
            image.transform.SetParent(parent, false);
            // Pictures ignore raycasts so they do not take the clicks meant for the buttons.
            image.raycastTarget = false;
            return image;
        }

        static Text Label(Transform parent, string label, int size, FontStyle style,
            TextAnchor alignment, Color color)
        {
            Text text = new GameObject(label, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            text.gameObject.layer = Layer.UI;
            text.transform.SetParent(parent, false);
            text.font = GameFonts.Body;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = alignment;
            text.color = color;
            text.raycastTarget = false;
            return text;
        }

        static Button MakeButton(Transform parent, string label, Rect at, Color tint)
        {
            GameObject go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = Layer.UI;
            go.transform.SetParent(parent, false);
            RectTransform rect = go.transform as RectTransform;
            Place(rect, at);
            Image image = go.GetComponent<Image>();
            image.color = tint;
            Button button = go.GetComponent<Button>();
            // The image is what the button's colour transitions tint.
            button.targetGraphic = image;
            Text text = Label(rect, "Label", 18, FontStyle.Bold, TextAnchor.MiddleCenter,
                new Color32(22, 36, 44, 255));
            Stretch(text.rectTransform);
            text.text = label;
            return button;
        }
    }
}
