/*
 * Builds and drives two pieces of in-game UI in code: the dawn ending screen and the entry
 * warnings for ships about to reach the map. EndingView makes its whole panel tree in Configure
 * and then runs as a small state machine. Stages 0 and 1 show voiced lines together with the
 * verdict, stage 2 shows the credits while an optional picture fades in, and stage 3 shows the
 * menu and new-game buttons. EntryWarningsView is refilled every pass by a Begin, Mark…, End
 * sequence. It keeps a pool of arrow-and-label markers and sounds a short generated tone the first
 * time each entry appears.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lanravan
{
    /// <summary>
    /// Stage -1 means idle: Update and Advance do nothing until Begin is called. Stages 0 to 3 are
    /// set only through Enter.
    /// </summary>
    public sealed class EndingView : MonoBehaviour
    {
        /// <summary>
        /// Seconds each spoken stage (0 and 1) stays up before Advance moves on by itself.
        /// </summary>
        public const float LineSeconds = 4f;
        /// <summary>
        /// Seconds the credits stage lasts before Advance moves to the final stage 3.
        /// </summary>
        public const float CreditsSeconds = 10f;
        /// <summary>
        /// Seconds for the credits picture to go from transparent to opaque once stage 2 starts.
        /// </summary>
        public const float FadeSeconds = 1.2f;
        public const string Credits =
            "Анна Светлова\n" +
            "Олег Светлов\n\n" +
            "Сделано для геймджема, ноябрь 2026\n\n" +
            "Спасибо, что не дали погаснуть маяку";

        private static readonly Color32 Paper = new Color32(236, 228, 206, 255);
        private static readonly Color32 Ink   = new Color32(70, 48, 36, 255);
        /// <summary>
        /// Indexed by the verdict tier, so the tier must be 0 to 3. SetVerdict's text choice treats
        /// 0 as the best result and 3 as the worst.
        /// </summary>
        public static readonly string[] VerdictTitles =
        {
            "Идеальная вахта",
            "Почти идеально",
            "Маяк выстоял",
            "Трудные ночи",
        };
        /// <summary>
        /// Stage 0 shows the first entry. Stage 1 shows both entries, separated by a blank line.
        /// </summary>
        public static readonly string[] Lines ={
            "Отец: «Я слышал, ты держал свет»",
            "Мик: «Мы держали»" };
        [SerializeField] private RectTransform root;
        [SerializeField] private RectTransform credits;
        [SerializeField] private RectTransform buttons;
        [SerializeField] private Image picture;
        [SerializeField] private Text heading;
        [SerializeField] private Text line;
        [SerializeField] private Text creditsText;
        [SerializeField] private Text verdictTitle;
        [SerializeField] private Text verdictBody;
        [SerializeField] private Image creditsArt;
        [SerializeField] private Button menuButton;
        [SerializeField] private Button newGameButton;
        [SerializeField] private Dialogue dialogue;
        /// <summary>
        /// Seconds spent in the current stage. Enter resets it to zero on every stage change.
        /// </summary>
        private float clock;
        private int stage = -1;

        public int Stage => stage;
        public string LastVoice { get; private set; } = "";
        public string Line => line != null ? line.text : "";
        public bool CreditsVisible => credits != null && credits.gameObject.activeSelf;
        /// <summary>
        /// The credits text is re-anchored at zero on every Enter, so this reads 0 right after any
        /// stage change.
        /// </summary>
        public float CreditsOffset => creditsText != null ? creditsText.rectTransform.anchoredPosition.y : 0f;
        public bool ButtonsVisible => buttons != null && buttons.gameObject.activeSelf;
        public Sprite Picture => picture != null ? picture.sprite : null;
        public string CreditsText => creditsText != null ? creditsText.text : "";
        public string VerdictTitle => verdictTitle != null ? verdictTitle.text : "";
        public string VerdictBody => verdictBody != null ? verdictBody.text : "";
        public bool VerdictVisible => verdictTitle != null && verdictTitle.gameObject.activeSelf;
        public Sprite CreditsPicture => creditsArt != null ? creditsArt.sprite : null;
        public float CreditsPictureAlpha => creditsArt != null ? creditsArt.color.a : 0f;
        public RectTransform Root => root;
        public Button MenuButton => menuButton;
        public Button NewGameButton => newGameButton;

        /// <summary>
        /// Builds the panel tree under parent. The order of creation sets draw order: the picture
        /// goes first so it sits beneath every label and button made after it. Begin is called to
        /// put every child into its stage-0 visibility, and stage is then set back to -1. As a
        /// result the screen stays idle until a later Begin, while LastVoice already holds the
        /// stage-0 id.
        /// </summary>
        public void Configure(Transform parent, Sprite illustration)
        {
            root = new GameObject("Ending", typeof(RectTransform), typeof(Image)).transform
                as RectTransform;
            root.gameObject.layer = Layer.UI;
            root.SetParent(parent, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;
            root.GetComponent<Image>().color = Paper;

            picture = new GameObject("Dawn", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            picture.gameObject.layer = Layer.UI;
            picture.transform.SetParent(root, false);
            var photo = picture.rectTransform;
            // Anchored to the right edge and stretched top to bottom, with a fixed width of 720.
            // Pivot x = 1 keeps the right edge flush with the panel.
            photo.anchorMin = new Vector2(1f, 0f);
            photo.anchorMax = new Vector2(1f, 1f);
            photo.pivot = new Vector2(1f, 0.5f);
            photo.sizeDelta = new Vector2(720f, 0f);
            photo.anchoredPosition = Vector2.zero;
            picture.sprite = illustration;
            picture.preserveAspect = true;
            // Without a sprite, the Image shows as a plain warm colour block instead of white.
            picture.color = illustration != null
                ? Color.white
                : (Color)new Color32(246, 210, 160, 255);
            picture.raycastTarget = false;

            heading = Label(root, "Heading", "Рассвет", 40, FontStyle.Bold,
                new Vector2(40f, -60f), new Vector2(480f, 56f));
            line = Label(root, "Line", "", 24, FontStyle.Normal,
                new Vector2(40f, -200f), new Vector2(480f, 140f));
            verdictTitle = Label(root, "Verdict", "", 30, FontStyle.Bold,
                new Vector2(40f, -140f), new Vector2(480f, 44f));
            verdictBody = Label(root, "Verdict text", "", 20, FontStyle.Normal,
                new Vector2(40f, -194f), new Vector2(470f, 260f));
            // Fills the verdict with empty counts so the labels hold text before a real result is
            // set.
            SetVerdict(0, 0, 0);

            // RectMask2D clips the credits text to this 480×470 box, which is shorter than the
            // 520-high text inside it.
            credits = new GameObject("Credits viewport", typeof(RectTransform), typeof(RectMask2D))
                .transform as RectTransform;
            credits.gameObject.layer = Layer.UI;
            credits.SetParent(root, false);
            credits.anchorMin = credits.anchorMax = credits.pivot = new Vector2(0f, 1f);
            credits.anchoredPosition = new Vector2(40f, -130f);
            credits.sizeDelta = new Vector2(480f, 470f);
            creditsText = Label(credits, "Credits", Credits, 18, FontStyle.Normal,
                Vector2.zero, new Vector2(480f, 520f));
            creditsText.alignment = TextAnchor.UpperCenter;

            buttons = new GameObject("Ending buttons", typeof(RectTransform)).transform as RectTransform;
            buttons.gameObject.layer = Layer.UI;
            buttons.SetParent(root, false);
            buttons.anchorMin = buttons.anchorMax = buttons.pivot = new Vector2(0f, 0f);
            buttons.anchoredPosition = new Vector2(40f, 40f);
            buttons.sizeDelta = new Vector2(480f, 50f);
            // The buttons sit side by side from the bottom-left: 0 to 220 and 250 to 470, leaving
            // a 30-unit gap.
            menuButton = MakeButton(buttons, "В меню", new Vector2(0f, 0f),
                new Color32(70, 98, 108, 255));
            newGameButton = MakeButton(buttons, "Новая игра", new Vector2(250f, 0f),
                new Color32(244, 190, 93, 255));
            Begin();
            stage = -1;
        }

        /// <summary>
        /// With a dialogue attached, lines are voiced and shown through it and the built-in line
        /// label is hidden. Set it before Begin so that stage 0 uses it.
        /// </summary>
        public void AttachDialogue(Dialogue talk)
        {
            dialogue = talk;
        }

        public static int Tier(int saved, int total) => CampaignState.VerdictTier(saved, total);

        /// <summary>
        /// Returns early when Configure has not run. The tier comes from CampaignState and must
        /// fall in 0 to 3 to index VerdictTitles. lost is clamped at zero, so saved &gt; total
        /// never gives a negative count. Example: saved 9, total 10, tier 1 gives lost = 1 and the
        /// singular sentence.
        /// </summary>
        public void SetVerdict(int saved, int total, int perfect)
        {
            if (verdictTitle == null) return;
            int tier = Tier(saved, total);
            int lost = Mathf.Max(0, total - saved);
            verdictTitle.text = VerdictTitles[tier];
            string mood = tier == 3
                ? "Море оказалось сильнее. Но на острове снова горит свет — " +
                  "а значит, будет и новая вахта."
                : tier == 2
                    ? "Ночи были трудными, но свет горел каждую из них. " +
                      "Капитаны это запомнят."
                    : tier == 1
                        ? (lost == 1 ? "Не дошло всего одно судно."
                                     : "Не дошли всего " + lost + " судна.") +
                          " Отец говорит, что сам в первую зиму терял больше."
                        : "Ни одно судно не пропало за пять ночей. " +
                          "Про такого смотрителя в порту сложат сказку.";
            // The count line switches noun form only for total == 1. The perfect-course line is
            // added only when perfect > 0.
            verdictBody.text = mood + "\n\n" +
                "Проведено " + saved + " из " + total +
                (total == 1 ? " судна" : " судов") +
                (perfect > 0 ? "\nИдеальных курсов: " + perfect : "");
        }

        /// <summary>
        /// Null art is ignored. The image is created once and then reused, with only its sprite
        /// replaced. It is placed just above the main picture, so it covers the picture but stays
        /// under the text. Alpha starts at 1 if the credits are already showing; otherwise it stays
        /// hidden until stage 2 fades it in.
        /// </summary>
        public void SetCreditsArt(Sprite art)
        {
            if (art == null || root == null) return;
            if (creditsArt == null)
            {
                creditsArt = new GameObject("Farewell", typeof(RectTransform), typeof(Image))
                    .GetComponent<Image>();
                creditsArt.gameObject.layer = Layer.UI;
                creditsArt.transform.SetParent(root, false);
                creditsArt.transform.SetSiblingIndex(picture.transform.GetSiblingIndex() + 1);
                var rect = creditsArt.rectTransform;
                rect.anchorMin = new Vector2(1f, 0f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(1f, 0.5f);
                rect.sizeDelta = new Vector2(720f, 0f);
                rect.anchoredPosition = Vector2.zero;
                creditsArt.preserveAspect = true;
                creditsArt.raycastTarget = false;
            }
            creditsArt.sprite = art;
            creditsArt.color = new Color(1f, 1f, 1f, stage >= 2 ? 1f : 0f);
        }

        /// <summary>
        /// Runs at most once: an existing child named "Paper wash" makes later calls return. The
        /// strip is anchored to the left edge and is 1250 wide. It is tinted with the panel colour
        /// and inserted directly above the picture.
        /// </summary>
        public void SetWash(Sprite wash)
        {
            if (wash == null || root == null || root.Find("Paper wash") != null) return;
            Image veil = new GameObject("Paper wash", typeof(RectTransform), typeof(Image))
                .GetComponent<Image>();
            veil.gameObject.layer = Layer.UI;
            veil.transform.SetParent(root, false);
            veil.transform.SetSiblingIndex(picture.transform.GetSiblingIndex() + 1);
            var rect = veil.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.sizeDelta = new Vector2(1250f, 0f);
            rect.anchoredPosition = Vector2.zero;
            veil.sprite = wash;
            veil.color = Paper;
            veil.raycastTarget = false;
        }

        /// <summary>
        /// Restarts from stage 0 and plays its voice line. It can be called again to replay the
        /// ending.
        /// </summary>
        public void Begin()
        {
            clock = 0f;
            Enter(0);
        }

        /// <summary>
        /// Auto-advances the stages. Stages 0 and 1 move on after LineSeconds; any time past that
        /// is dropped, because Enter zeroes the clock. In stage 2 the picture alpha tracks clock /
        /// FadeSeconds, so at 0.6 s it is 0.5. After 10 s the stage becomes 3, which is terminal
        /// here.
        /// </summary>
        public void Advance(float seconds)
        {
            if (stage < 0 || stage >= 3) return;
            clock += seconds;
            if (stage < 2 && clock >= LineSeconds) { Enter(stage + 1); return; }
            if (stage == 2)
            {
                if (creditsArt != null)
                    creditsArt.color = new Color(1f, 1f, 1f,
                        Mathf.Clamp01(clock / FadeSeconds));
                if (clock >= CreditsSeconds) Enter(3);
            }
        }

        /// <summary>
        /// At stage 2 this jumps straight to the buttons. It does nothing while idle or at stage 3.
        /// </summary>
        public void Next()
        {
            if (stage >= 0 && stage < 3) Enter(stage + 1);
        }

        /// <summary>
        /// Works from any active stage, including 3, where it re-enters the final stage.
        /// </summary>
        public void Skip()
        {
            if (stage >= 0) Enter(3);
        }

        /// <summary>
        /// Advance runs before input is read, so a key press in a frame where time has already
        /// moved the stage acts on the new stage. At stage 3, confirm keys fire the menu button's
        /// click handlers instead of advancing.
        /// </summary>
        private void Update()
        {
            if (root == null || !root.gameObject.activeInHierarchy || stage < 0) return;
            Advance(Time.deltaTime);
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space) ||
                Input.GetKeyDown(KeyCode.E))
            {
                if (stage == 3) menuButton.onClick.Invoke();
                else Next();
            }
            if (Input.GetKeyDown(KeyCode.Escape)) Skip();
        }

        /// <summary>
        /// Sets every child's visibility for the new stage. The verdict and line show only in
        /// stages 0 and 1, the credits in 2 and 3, and the buttons only in 3. The credits picture
        /// is set fully transparent on entering stage 2 so Advance can fade it in, and is set
        /// opaque in stage 3.
        /// </summary>
        private void Enter(int next)
        {
            stage = next;
            clock = 0f;
            bool speaking = stage < 2;
            line.gameObject.SetActive(speaking);
            heading.text = speaking ? "Рассвет" : stage == 2 ? "Титры" : "Спасибо";
            if (speaking)
            {
                line.text = stage == 0 ? Lines[0] : Lines[0] + "\n\n" + Lines[1];
                // With a dialogue attached, the text stays current but the label is disabled,
                // because the dialogue shows the line itself.
                line.enabled = dialogue == null;
                PlayVoice(stage == 0 ? "END_01" : "END_02");
            }
            else if (dialogue != null)
                dialogue.Clear();
            credits.gameObject.SetActive(stage >= 2);
            verdictTitle.gameObject.SetActive(speaking);
            verdictBody.gameObject.SetActive(speaking);
            if (creditsArt != null)
                creditsArt.color = new Color(1f, 1f, 1f, stage >= 3 ? 1f : 0f);
            creditsText.rectTransform.anchoredPosition = Vector2.zero;
            buttons.gameObject.SetActive(stage == 3);
        }

        /// <summary>
        /// LastVoice is recorded even without a dialogue. Clear runs first so the previous line
        /// does not linger beside the new one.
        /// </summary>
        private void PlayVoice(string id)
        {
            LastVoice = id;
            if (dialogue == null) return;
            dialogue.Clear();
            dialogue.Say(id, SpeechKind.Story, 2f);
            dialogue.SetStanding(id);
        }

        /// <summary>
        /// Top-left pivot and anchors measure position from the parent's top-left corner, so
        /// negative y moves the label down.
        /// </summary>
        private static Text Label(Transform parent, string label, string content, int size,
            FontStyle style, Vector2 position, Vector2 box)
        {
            Text text = new GameObject(label, typeof(RectTransform), typeof(Text))
                .GetComponent<Text>();
            text.gameObject.layer = Layer.UI;
            text.transform.SetParent(parent, false);
            var rect = text.rectTransform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = box;
            text.font = GameFonts.Body;
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = TextAnchor.UpperLeft;
            text.color = Ink;
            text.raycastTarget = false;
            text.text = content;
            return text;
        }

        /// <summary>
        /// Bottom-left pivot and anchors, so position is an offset from the bottom-left of the
        /// button row. The label is then re-anchored to the centre of the 220×46 face.
        /// </summary>
        private static Button MakeButton(Transform parent, string label, Vector2 position, Color tint)
        {
            GameObject go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = Layer.UI;
            go.transform.SetParent(parent, false);
            RectTransform rect = go.transform as RectTransform;
            rect.pivot = rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(220f, 46f);
            Image image = go.GetComponent<Image>();
            image.color = tint;
            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            Text text = Label(rect, "Label", label, 18, FontStyle.Bold,
                Vector2.zero, new Vector2(220f, 46f));
            text.rectTransform.anchorMin = text.rectTransform.anchorMax = text.rectTransform.pivot =
                new Vector2(0.5f, 0.5f);
            text.alignment = TextAnchor.MiddleCenter;
            text.color = new Color32(22, 36, 44, 255);
            return button;
        }
    }

    public sealed class EntryWarningsView : MonoBehaviour
    {
        /// <summary>
        /// Pooled pair of a world-space chevron and its screen label. Point is the map position
        /// that the label follows.
        /// </summary>
        private sealed class Marker
        {
            public LineRenderer Arrow;
            public Text Label;
            public Vector2 Point;
        }

        [SerializeField] private Canvas canvas;
        [SerializeField] private Transform labelRoot;
        [SerializeField] private Material shipMaterial;
        [SerializeField] private Material tobyMaterial;
        [SerializeField] private string[] classNames =
        {
            "Рыбацкое", "Рабочая баржа", "Большое судно",
        };

        /// <summary>
        /// Pool of markers that only grows. Entries from index used onward are hidden but kept for
        /// reuse.
        /// </summary>
        private readonly System.Collections.Generic.List<Marker> markers =
            new System.Collections.Generic.List<Marker>();
        /// <summary>
        /// Keys of entries already announced with a tone. The set is kept across passes so a tone
        /// plays only once per continuous appearance.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> announced =
            new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Keys marked during the current pass. End uses them to prune announced.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> current =
            new System.Collections.Generic.HashSet<int>();

        [SerializeField] private AudioSource tone;
        private AudioClip toneClip;
        /// <summary>
        /// Count of markers filled since the last Begin. It is also the next pool index for Take.
        /// </summary>
        private int used;

        public int VisibleCount => used;
        public Vector2 MarkerPoint(int index) => markers[index].Point;
        public string MarkerLabel(int index) => markers[index].Label.text;
        public int Announcements { get; private set; }

        /// <summary>
        /// A names array is accepted only with exactly three entries, because Mark indexes it by
        /// ShipKind. A new AudioSource is added on every call.
        /// </summary>
        public void Configure(Canvas parent, Transform overlay, Material ship,
            Material toby, string[] names)
        {
            canvas = parent;
            labelRoot = overlay;
            shipMaterial = ship;
            tobyMaterial = toby;
            if (names != null && names.Length == 3) classNames = names;
            tone = gameObject.AddComponent<AudioSource>();
            tone.playOnAwake = false;
            tone.volume = 0.35f;
        }

        /// <summary>
        /// The argument is clamped to 0–1 and scales the base level of 0.35, so 0.5 gives 0.175.
        /// </summary>
        public void SetVolume(float volume)
        {
            if (tone != null) tone.volume = 0.35f * Mathf.Clamp01(volume);
        }

        /// <summary>
        /// Starts a pass: markers are refilled from index 0 and current is cleared, while announced
        /// is kept until End.
        /// </summary>
        public void Begin()
        {
            used = 0;
            current.Clear();
        }

        /// <summary>
        /// Draws a chevron 0.45 units inside the field along the ship's route. The tip is 0.30
        /// ahead and the two tail points are 0.10 behind and 0.28 to each side. The label shows the
        /// name and the remaining seconds rounded up, never below 1: 2.1 shows 3 and 0.2 shows 1.
        /// </summary>
        public void Mark(Vector2 start, float heading, ShipKind kind, bool toby, float secondsLeft)
        {
            Marker marker = Take(used++);
            Vector2 forward = ShipMotion.Direction(heading);
            Vector2 point = EntryPoint(start, forward) + forward * 0.45f;
            marker.Point = point;
            Vector2 side = new Vector2(-forward.y, forward.x) * 0.28f;
            Vector2 tip = point + forward * 0.30f;
            Vector2 tail = point - forward * 0.10f;
            marker.Arrow.SetPosition(0, MarineMap.ToWorld(tail.x + side.x, tail.y + side.y, 0.06f));
            marker.Arrow.SetPosition(1, MarineMap.ToWorld(tip.x, tip.y, 0.06f));
            marker.Arrow.SetPosition(2, MarineMap.ToWorld(tail.x - side.x, tail.y - side.y, 0.06f));
            marker.Arrow.sharedMaterial = toby ? tobyMaterial : shipMaterial;
            marker.Arrow.gameObject.SetActive(true);
            marker.Label.text = (toby ? "Тоби" : classNames[(int)kind]) + " · " +
                Mathf.Max(1, Mathf.CeilToInt(secondsLeft));
            marker.Label.color = toby
                ? new Color32(255, 214, 120, 255)
                : new Color32(239, 235, 211, 255);
            marker.Label.gameObject.SetActive(true);
            int key = Key(start, kind, toby);
            current.Add(key);
            // HashSet.Add returns false for a key already present, so the tone sounds only for an
            // entry not seen in the previous pass.
            if (announced.Add(key)) Announce();
        }

        /// <summary>
        /// Hides unused pool entries, calling SetActive only on those still active. It then keeps
        /// only the announced keys that were marked again this pass.
        /// </summary>
        public void End()
        {
            for (int index = used; index < markers.Count; index++)
            {
                if (markers[index].Arrow.gameObject.activeSelf)
                    markers[index].Arrow.gameObject.SetActive(false);
                if (markers[index].Label.gameObject.activeSelf)
                    markers[index].Label.gameObject.SetActive(false);
            }
            // A key survives only while its own entry is on screen. A later ship of the
            // same class at the same point is a new entry and brings the notice back.
            announced.IntersectWith(current);
            Refresh();
        }

        /// <summary>
        /// Uses unscaled time so the pulse continues while the game is paused. The width swings
        /// between 0.05 and 0.08 with a period of about 0.79 s.
        /// </summary>
        private void LateUpdate()
        {
            // The outline pulses so it reads against the rough-sea shine.
            float pulse = 0.05f + 0.03f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 8f));
            for (int index = 0; index < used; index++)
                markers[index].Arrow.startWidth = markers[index].Arrow.endWidth = pulse;
            Refresh();
        }

        /// <summary>
        /// Projects each active marker's map point at height 0 through the canvas camera and passes
        /// 20 to NightOverlay.Place. It does nothing until Configure has supplied a canvas.
        /// </summary>
        public void Refresh()
        {
            if (canvas == null) return;
            for (int index = 0; index < used; index++)
            {
                Vector2 point = markers[index].Point;
                NightOverlay.Place(markers[index].Label.rectTransform,
                    MarineMap.ToWorld(point.x, point.y, 0f),
                    canvas.worldCamera, 20f);
            }
        }

        /// <summary>Where the route meets the playable field.</summary>
        public static Vector2 EntryPoint(Vector2 start, Vector2 direction)
        {
            // This is a ray and box entry. On each axis where start lies outside and the ray
            // points inward, it takes the distance needed to cross that bound, and the largest of
            // these is where the ray is inside on every axis. Example: 3 units left of MinX with
            // direction.x 0.6 needs distance 5. A start already inside gives 0. The final clamp
            // pulls onto the border a ray that misses the box.
            float distance = 0f;
            if (start.x < MarineMap.MinX && direction.x > 0f)
                distance = Mathf.Max(distance, (MarineMap.MinX - start.x) / direction.x);
            if (start.x > MarineMap.MaxX && direction.x < 0f)
                distance = Mathf.Max(distance, (MarineMap.MaxX - start.x) / direction.x);
            if (start.y < MarineMap.MinZ && direction.y > 0f)
                distance = Mathf.Max(distance, (MarineMap.MinZ - start.y) / direction.y);
            if (start.y > MarineMap.MaxZ && direction.y < 0f)
                distance = Mathf.Max(distance, (MarineMap.MaxZ - start.y) / direction.y);
            Vector2 point = start + direction * distance;
            return new Vector2(Mathf.Clamp(point.x, MarineMap.MinX, MarineMap.MaxX),
                Mathf.Clamp(point.y, MarineMap.MinZ, MarineMap.MaxZ));
        }

        /// <summary>
        /// Position is rounded to tenths and mixed with the multiplier 7919. It is then shifted by
        /// 8 to leave room for kind*2 plus the toby bit. Example: start (1.23, -0.5), kind 2, not
        /// toby gives ((12*7919 - 5)*8) + 4 = 760188.
        /// </summary>
        private static int Key(Vector2 start, ShipKind kind, bool toby) =>
            ((Mathf.RoundToInt(start.x * 10f) * 7919 + Mathf.RoundToInt(start.y * 10f)) * 8 +
                (int)kind * 2) + (toby ? 1 : 0);

        /// <summary>
        /// The count increases even outside play mode or without a source; only the sound is
        /// skipped there. The clip is built once, on first use.
        /// </summary>
        private void Announce()
        {
            Announcements++;
            if (!Application.isPlaying || tone == null) return;
            if (toneClip == null) toneClip = Tone();
            tone.PlayOneShot(toneClip);
        }

        /// <summary>
        /// A 0.14 s mono clip at 44100 Hz, which is 6174 samples of an 880 Hz sine at amplitude
        /// 0.3. It fades in over the first 220.5 samples and out over the last 2205 to avoid
        /// clicks.
        /// </summary>
        private static AudioClip Tone()
        {
            int count = Mathf.RoundToInt(0.14f * 44100f);
            float frequency = 880f;
            float[] samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                float envelope = Mathf.Min(1f, i / (0.005f * 44100f)) *
                    Mathf.Min(1f, (count - i) / (0.05f * 44100f));
                samples[i] = Mathf.Sin(2f * Mathf.PI * frequency * i / 44100f) * 0.3f * envelope;
            }
            AudioClip clip = AudioClip.Create("Entry warning", count, 1, 44100, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Returns a pooled marker or grows the pool by one. Callers pass used, so the index is
        /// never more than one past the end. The arrow lives under this object in world space, and
        /// the label goes under labelRoot on the UI layer.
        /// </summary>
        private Marker Take(int index)
        {
            if (index < markers.Count) return markers[index];
            LineRenderer arrow = new GameObject("Entry arrow", typeof(LineRenderer))
                .GetComponent<LineRenderer>();
            arrow.transform.SetParent(transform, false);
            arrow.useWorldSpace = true;
            arrow.positionCount = 3;
            arrow.startWidth = arrow.endWidth = 0.06f;
            GameObject text = new GameObject("Entry label", typeof(RectTransform), typeof(Text))
            {
                layer = Layer.UI
            };
            text.transform.SetParent(labelRoot, false);
            RectTransform rect = text.GetComponent<RectTransform>();
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(170f, 20f);
            Text label = text.GetComponent<Text>();
            label.font = GameFonts.Body;
            label.fontSize = 12;
            label.alignment = TextAnchor.MiddleCenter;
            label.raycastTarget = false;
            Marker marker = new Marker { Arrow = arrow, Label = label };
            markers.Add(marker);
            return marker;
        }
    }
}
