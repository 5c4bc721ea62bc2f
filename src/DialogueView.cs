/*
 * Builds a bottom-of-screen talk strip in code and shows voice lines in it. Configure must run
 * first: it adds a camera-space Canvas and scaler, then builds the strip, a medallion with a
 * circle-masked portrait and a hidden ring, and two wrapping labels, then applies the size preset
 * and hides the strip. Show fills the labels and portrait and moves the text beside or past the
 * medallion. Fit then regrows the strip to the wrapped line. SetArt swaps the skins and SetLarge
 * swaps the size preset, and both assume the parts Configure built.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lanravan
{
    /// <summary>
    /// The talk strip at the bottom of the screen: the speaker's name, the line, and the
    /// speaker's head in a round medallion at its left end.
    /// </summary>
    public sealed class DialogueView : MonoBehaviour
    {
        /// <summary>
        /// Reference-pixel layout: the strip's gap above the screen bottom, the medallion's side,
        /// and the label x when a head is shown. The medallion spans x -6 to 72, so text at 88
        /// clears it by 16.
        /// </summary>
        private const float Bottom = 32f;
        private const float Medal = 78f;
        private const float TextLeft = 88f;

        [SerializeField] private Canvas canvas;
        [SerializeField] private RectTransform panel;
        [SerializeField] private RectTransform faceFrame;
        [SerializeField] private Image face;
        [SerializeField] private Image faceBack;
        [SerializeField] private Image back;
        [SerializeField] private Image ring;
        [SerializeField] private Mask faceMask;
        [SerializeField] private Text speaker;
        [SerializeField] private Text line;
        /// <summary>
        /// Serialized so an editor-set preset is applied when Configure calls SetLarge.
        /// </summary>
        [SerializeField] private bool large;

        public Canvas Canvas => canvas;
        /// <summary>
        /// Checks the strip's own active flag only, not whether its parents are active.
        /// </summary>
        public bool Visible => panel != null && panel.gameObject.activeSelf;
        public string SpeakerText => speaker != null ? speaker.text : "";
        public string LineText => line != null ? line.text : "";
        public Sprite Face => face != null ? face.sprite : null;

        public RectTransform Panel => panel;
        public Sprite PanelArt => back != null ? back.sprite : null;
        public Sprite RingArt => ring != null ? ring.sprite : null;

        /// <summary>
        /// Adds components with AddComponent, so call it once per object.
        /// </summary>
        public void Configure(Camera camera)
        {
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = camera;
            // The canvas sits 0.45 units in front of the camera and draws above canvases with a
            // lower sorting order.
            canvas.planeDistance = 0.45f;
            canvas.sortingOrder = 60;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            // Expand keeps the whole 1280x720 reference area on screen, so on other aspect ratios
            // the canvas grows in one direction instead of cropping.
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;

            panel = Rect(transform, "Talk strip", new Vector2(0.5f, 0f), new Vector2(0f, Bottom), new Vector2(780, 62));
            // A bottom pivot makes the height changes in Fit grow the strip upward from its fixed
            // bottom edge.
            panel.pivot = new Vector2(0.5f, 0f);
            panel.anchoredPosition = new Vector2(0, Bottom);
            back = panel.gameObject.AddComponent<Image>();
            back.color = PanelColor;
            back.raycastTarget = false;

            // The medallion: a circle with the speaker's head in it.
            faceFrame = Rect(panel, "Head", new Vector2(0, 0.5f), new Vector2(-6, 0), new Vector2(Medal, Medal));
            // Left-middle anchor and pivot with x -6 make the medallion hang 6 pixels past the
            // strip's left end.
            faceFrame.pivot = new Vector2(0, 0.5f);
            faceFrame.anchoredPosition = new Vector2(-6f, 0f);
            faceBack = faceFrame.gameObject.AddComponent<Image>();
            faceBack.color = FrameColor; // marble, where there is no art yet
            faceBack.raycastTarget = false;
            // The circle itself: a masked child inside the medallion.
            RectTransform mask = Rect(faceFrame, "Head crop", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(62.4f, 62.4f));
            Image baseFill = mask.gameObject.AddComponent<Image>();
            baseFill.raycastTarget = false;
            faceMask = mask.gameObject.AddComponent<Mask>();
            // The mask graphic stays visible so its fill shows through any transparent parts of
            // the portrait.
            faceMask.showMaskGraphic = true;
            baseFill.color = new Color32(0xEC, 0xE4, 0xCE, 0xFF); // ground for the image's transparent corners
            // The portrait is taller than its native square and the oval takes a piece off the
            // top, so it goes a little above centre or the shoulders are what comes out.
            RectTransform portrait = Rect(mask, "Portrait", new Vector2(0.5f, 1), Vector2.zero, new Vector2(62.4f, 86.112f));
            portrait.pivot = new Vector2(0.5f, 1);
            // The crop is 62.4 square (0.8 of 78). The portrait is 86.112 tall, top-anchored and
            // raised 2, so about its top 62 pixels show and the bottom 24 are clipped.
            portrait.anchoredPosition = new Vector2(0, 2);
            face = portrait.gameObject.AddComponent<Image>();
            face.preserveAspect = true;
            face.raycastTarget = false;
            ring = Rect(faceFrame, "Medallion ring", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Medal, Medal)).gameObject.AddComponent<Image>();
            ring.raycastTarget = false;
            // The ring stays off until SetArt supplies a medallion sprite.
            ring.enabled = false;

            speaker = Label(panel, "Speaker", 15, FontStyle.Bold, new Vector2(TextLeft, -7f), new Vector2(680, 20));
            speaker.font = GameFonts.Heading;
            line = Label(panel, "Line", 18, FontStyle.Normal, new Vector2(TextLeft, -26f), new Vector2(680, 30));
            // The serialized preset sets the final label positions and sizes, replacing the y
            // values given to Label above.
            SetLarge(large);
            Hide();
        }

        /// <summary>
        /// The art for the talk strip itself: a wash across it, and the medallion that the head
        /// goes into. Takes the images whole - either may be null, and the old dark strip and
        /// marble circle are what they were before either was there.
        /// </summary>
        public void SetArt(Sprite wash, Sprite medallion, Sprite disc)
        {
            // Before Configure this does nothing. Only back is checked, because the other parts
            // are created in the same call.
            if (back == null) return;
            back.sprite = wash;
            // Nine-slicing is used only when the sprite has borders. The 3.2 multiplier draws
            // those borders at 1/3.2 of their pixel size.
            back.type = wash != null && wash.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
            back.pixelsPerUnitMultiplier = 3.2f;
            // White leaves the wash untinted. Without a wash, the plain colour comes back.
            back.color = wash != null ? Color.white : PanelColor;
            ring.sprite = medallion;
            ring.enabled = medallion != null;
            faceBack.enabled = medallion == null; // the ring carries the backing when it is there
            Image baseFill = faceMask.GetComponent<Image>();
            baseFill.sprite = disc;
            // With no disc, both the mask and its fill are off, so the portrait is no longer
            // cropped to a circle.
            faceMask.enabled = baseFill.enabled = disc != null;
        }

        /// <summary>Shows a voice line with the speaker's portrait.</summary>
        public void Show(VoiceLine voice, Sprite portrait)
        {
            // A call before Configure or with no voice line leaves the strip as it was.
            if (panel == null || voice == null) return;
            if (!panel.gameObject.activeSelf) panel.gameObject.SetActive(true);
            // On-air lines get a fixed suffix and the AirColor name colour.
            speaker.text = voice.onAir ? voice.speaker + " · по радио" : voice.speaker;
            speaker.color = voice.onAir ? AirColor : NameColor;
            line.text = voice.text;
            face.sprite = portrait;
            face.enabled = portrait != null;
            faceFrame.gameObject.SetActive(portrait != null);
            // With no portrait the whole medallion is hidden and the text starts at 22 instead.
            float left = portrait != null ? TextLeft : 22f;
            speaker.rectTransform.anchoredPosition = new Vector2(left, speaker.rectTransform.anchoredPosition.y);
            line.rectTransform.anchoredPosition = new Vector2(left, line.rectTransform.anchoredPosition.y);
            Fit();
        }

        /// <summary>
        /// Recomputes the label widths and the strip height from the current text. The width is set
        /// first because preferredHeight wraps at the current width. For example, 780 - 88 - 14
        /// gives 678.
        /// </summary>
        private void Fit()
        {
            float width = panel.sizeDelta.x - line.rectTransform.anchoredPosition.x - 14f;
            line.rectTransform.sizeDelta = new Vector2(width, line.rectTransform.sizeDelta.y);
            speaker.rectTransform.sizeDelta = new Vector2(width, speaker.rectTransform.sizeDelta.y);
            // The line gets at least 1.3 times its font size. If the wrapped text measured 46 in
            // the normal preset, the height would be 29 + 46 + 12 = 87, above the 66 minimum.
            float lineHeight = Mathf.Max(line.fontSize * 1.3f, line.preferredHeight);
            line.rectTransform.sizeDelta = new Vector2(width, lineHeight);
            float height = Mathf.Max(large ? 80 : 66, -line.rectTransform.anchoredPosition.y + lineHeight + 12f);
            panel.sizeDelta = new Vector2(panel.sizeDelta.x, height);
        }

        public void Hide()
        {
            // Only deactivates the strip. The text and portrait stay until the next Show.
            if (panel != null && panel.gameObject.activeSelf) panel.gameObject.SetActive(false);
        }

        public void SetLarge(bool value)
        {
            // Stored before the null check so a later Configure applies it.
            large = value;
            if (panel == null) return;
            panel.sizeDelta = new Vector2(value ? 940 : 780, value ? 80 : 66);
            line.fontSize = value ? 23 : 18;
            speaker.fontSize = value ? 17 : 15;
            speaker.rectTransform.anchoredPosition = new Vector2(speaker.rectTransform.anchoredPosition.x, -9f);
            line.rectTransform.anchoredPosition = new Vector2(line.rectTransform.anchoredPosition.x, value ? -32f : -29f);
            Fit();
        }

        /// <summary>
        /// Collapsing both anchors to one point makes sizeDelta the actual size. Passing false to
        /// SetParent keeps these local values unchanged.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = Layer.UI };
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            return rt;
        }

        private Text Label(Transform parent, string name, int size, FontStyle style, Vector2 position, Vector2 box)
        {
            // A top-left anchor and pivot measure positions from the strip's top-left, with
            // negative y going down.
            RectTransform rt = Rect(parent, name, new Vector2(0, 1), position, box);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = position;
            Text t = rt.gameObject.AddComponent<Text>();
            t.font = GameFonts.Body;
            t.fontSize = size;
            t.fontStyle = style;
            t.color = LineColor;
            t.alignment = TextAnchor.UpperLeft;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Wrapping across and overflow downward let Fit measure growth instead of getting cut
            // text.
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }

        private static readonly Color32 PanelColor = new Color32(0x0A, 0x1A, 0x22, 0xF6); // stormy sea
        private static readonly Color32 FrameColor = new Color32(0xEF, 0xE6, 0xCF, 0xFF); // marble: the frame too
        private static readonly Color32 NameColor = new Color32(0xF2, 0xB4, 0x53, 0xFF);
        private static readonly Color32 AirColor = new Color32(0x85, 0xCD, 0xD6, 0xFF);
        private static readonly Color32 LineColor = new Color32(0xEF, 0xEB, 0xD3, 0xFF);
    }
}
