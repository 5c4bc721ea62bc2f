using System;
using UnityEngine;
using UnityEngine.UI;

namespace Lanravan
{
    /// <summary>
    /// The story told slide by slide before a night, over everything else: the speaker's head,
    /// name and words, one voice line a slide. Enter, Space or a click moves on; past the last
    /// slide the novel closes and hands back to whoever started it.
    /// </summary>
    public sealed class NovelView : MonoBehaviour
    {
        /// <summary>One slide: the voice line it shows and speaks.</summary>
        public sealed class Slide
        {
            public readonly string Id;

            public Slide(string id) { Id = id; }
        }

        /// <summary>The night-1 story, also what the menu's «Как играть» plays.</summary>
        public static readonly Slide[] Script =
        {
            new Slide("MIC_VN_01"), new Slide("MIC_VN_02"), new Slide("MIC_VN_03"),
            new Slide("MIC_VN_04"), new Slide("MIC_VN_05"), new Slide("MIC_VN_06"),
        };

        /// <summary>The story before night 2, about the rocks. It opens with MIC_VN_07.</summary>
        public static readonly Slide[] RocksScript =
        {
            new Slide("MIC_VN_07"), new Slide("MIC_VN_08"), new Slide("MIC_VN_09"),
            new Slide("MIC_VN_10"), new Slide("MIC_VN_11"), new Slide("MIC_VN_12"),
            new Slide("MIC_VN_13"),
        };

        [SerializeField] private Canvas canvas;
        [SerializeField] private RectTransform panel;
        [SerializeField] private Image face;
        [SerializeField] private Text speaker;
        [SerializeField] private Text words;
        [SerializeField] private Text hint;
        [SerializeField] private Button clickCatcher;
        [SerializeField] private Dialogue dialogue;

        private Slide[] slides;
        private int index = -1;
        private Action done;
        // Remembered so that the key press that opened the novel on this frame does not also
        // skip its first slide.
        private int shownFrame = -1;

        public bool Visible => panel != null && panel.gameObject.activeSelf;
        /// <summary>The slides playing, the very array given to Play; null while hidden.</summary>
        public Slide[] Current => Visible ? slides : null;
        public string CurrentId => Visible && slides != null && index >= 0 && index < slides.Length
            ? slides[index].Id ?? "" : "";

        public void Configure(Camera camera, Dialogue talk)
        {
            dialogue = talk;
            gameObject.layer = Layer.UI;
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = camera;
            // Nearer the camera than the talk strip (0.45) and sorted above it (60), so the
            // story covers the strip and every screen.
            canvas.planeDistance = 0.4f;
            canvas.sortingOrder = 70;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            // Expand keeps the reference area at least 1280x720 in both directions, so the slide
            // fits on any aspect ratio.
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            // The raycaster is what lets a click reach the button below.
            gameObject.AddComponent<GraphicRaycaster>();

            panel = Rect(transform, "Novel", Vector2.zero, Vector2.zero);
            panel.anchorMin = Vector2.zero;
            panel.anchorMax = Vector2.one;
            panel.offsetMin = panel.offsetMax = Vector2.zero;
            Image back = panel.gameObject.AddComponent<Image>();
            back.color = PanelColor;
            back.raycastTarget = false;

            // The head stands at the left, taller than wide like the portraits themselves.
            RectTransform head = Rect(panel, "Head", new Vector2(-300f, -10f), new Vector2(340f, 470f));
            face = head.gameObject.AddComponent<Image>();
            face.preserveAspect = true;
            face.raycastTarget = false;

            speaker = Label(panel, "Speaker", 26, FontStyle.Bold, new Vector2(-90f, 130f), new Vector2(560f, 36f), NameColor);
            speaker.font = GameFonts.Heading;
            words = Label(panel, "Words", 24, FontStyle.Normal, new Vector2(-90f, 82f), new Vector2(560f, 260f), LineColor);
            words.horizontalOverflow = HorizontalWrapMode.Wrap;
            words.verticalOverflow = VerticalWrapMode.Overflow;
            hint = Label(panel, "Hint", 15, FontStyle.Normal, Vector2.zero, new Vector2(600f, 24f), HintColor);
            RectTransform hintRect = hint.rectTransform;
            // The hint sits 36 up from the bottom edge, centred.
            hintRect.anchorMin = hintRect.anchorMax = hintRect.pivot = new Vector2(0.5f, 0f);
            hintRect.anchoredPosition = new Vector2(0f, 36f);
            hint.alignment = TextAnchor.MiddleCenter;

            // A clear button over the whole slide, made last so it is the topmost thing a click
            // finds. The image is only its hit area.
            RectTransform catcher = Rect(panel, "Click to go on", Vector2.zero, Vector2.zero);
            catcher.anchorMin = Vector2.zero;
            catcher.anchorMax = Vector2.one;
            catcher.offsetMin = catcher.offsetMax = Vector2.zero;
            Image hit = catcher.gameObject.AddComponent<Image>();
            hit.color = Color.clear;
            clickCatcher = catcher.gameObject.AddComponent<Button>();
            clickCatcher.targetGraphic = hit;
            clickCatcher.onClick.AddListener(Next);
            panel.gameObject.SetActive(false);
        }

        /// <summary>Plays the night-1 story.</summary>
        public void Play(Action onDone) { Play(Script, onDone); }

        /// <summary>
        /// Shows the first slide. A story already playing is replaced and its callback dropped.
        /// </summary>
        public void Play(Slide[] story, Action onDone)
        {
            slides = story;
            done = onDone;
            shownFrame = Time.frameCount;
            if (!panel.gameObject.activeSelf) panel.gameObject.SetActive(true);
            Show(0);
        }

        /// <summary>Moves on a slide; past the last one the novel closes and calls done once.</summary>
        public void Next()
        {
            if (!Visible) return;
            if (index + 1 < slides.Length) { Show(index + 1); return; }
            // The callback is taken before it runs, so a done that plays another story is not
            // cleared by this one.
            Action finished = done;
            Close();
            finished?.Invoke();
        }

        /// <summary>Hides the novel and stops its voice without calling done.</summary>
        public void Close()
        {
            bool wasVisible = Visible;
            done = null;
            slides = null;
            index = -1;
            if (!wasVisible) return;
            panel.gameObject.SetActive(false);
            // Only a novel that was showing stops the voice, so closing a hidden one does not
            // cut off somebody else's line.
            if (dialogue != null) dialogue.StopVoice();
        }

        private void Show(int slide)
        {
            index = slide;
            string id = slides[slide].Id;
            VoiceLine line = dialogue != null ? dialogue.Find(id) : null;
            // An on-air line gets the radio suffix, as in the talk strip.
            speaker.text = line == null ? "" : line.onAir ? line.speaker + " · по радио" : line.speaker;
            words.text = line != null ? line.text : "";
            Sprite head = dialogue != null ? dialogue.PortraitOf(line) : null;
            face.sprite = head;
            face.enabled = head != null;
            hint.text = "Enter — дальше · " + (slide + 1) + " / " + slides.Length;
            // The clip alone: the talk strip is not touched while the story covers it.
            if (dialogue != null) dialogue.PlayVoiceOnly(id);
        }

        private void Update()
        {
            // Nothing runs while hidden, and keys wait one frame after the novel opened.
            if (!Visible || Time.frameCount == shownFrame) return;
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)
                || Input.GetKeyDown(KeyCode.Space))
                Next();
        }

        private static RectTransform Rect(Transform parent, string name, Vector2 position, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = Layer.UI };
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            // Centre-anchored by default, so positions are measured from the middle of the screen.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            return rt;
        }

        private static Text Label(Transform parent, string name, int size, FontStyle style, Vector2 position,
            Vector2 box, Color tint)
        {
            // Pivoted top-left, so the words hang down from their position and grow downward.
            RectTransform rt = Rect(parent, name, position, box);
            rt.pivot = new Vector2(0f, 1f);
            Text t = rt.gameObject.AddComponent<Text>();
            t.font = GameFonts.Body;
            t.fontSize = size;
            t.fontStyle = style;
            t.color = tint;
            t.alignment = TextAnchor.UpperLeft;
            t.raycastTarget = false;
            return t;
        }

        private static readonly Color32 PanelColor = new Color32(0x0A, 0x1A, 0x22, 0xF4); // stormy sea
        private static readonly Color32 NameColor = new Color32(0xF2, 0xB4, 0x53, 0xFF);
        private static readonly Color32 LineColor = new Color32(0xEF, 0xEB, 0xD3, 0xFF);
        private static readonly Color32 HintColor = new Color32(0x85, 0xCD, 0xD6, 0xFF);
    }
}
