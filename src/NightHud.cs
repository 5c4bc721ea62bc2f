using UnityEngine;
using UnityEngine.UI;

namespace Lanravan
{
    /// <summary>
    /// The night's gauges in the top-left corner: the night and its clock over a thin bar that
    /// drains toward dawn, and the lamp's oil as a bar. The widgets are built in Configure.
    /// </summary>
    public sealed class NightHud : MonoBehaviour
    {
        /// <summary>What the gauges last showed, in the numbers they were given.</summary>
        public readonly struct Reading
        {
            public readonly float RemainingSeconds;
            /// <summary>Oil as a percent of FuelModel.Capacity: 25 fuel reads 25.</summary>
            public readonly float FuelPercent;

            public Reading(float remainingSeconds, float fuelPercent)
            {
                RemainingSeconds = remainingSeconds;
                FuelPercent = fuelPercent;
            }
        }

        private const float BarWidth = 200f;

        [SerializeField] private Canvas canvas;
        [SerializeField] private Text clock;
        [SerializeField] private Text oil;
        [SerializeField] private RectTransform clockFill;
        [SerializeField] private RectTransform oilFill;
        [SerializeField] private Image oilFillImage;

        // The last state given, kept so PrepareForRender can lay it out again.
        private int night;
        private float duration;

        /// <summary>
        /// The night's screen-space canvas. GameFlow switches it on for the night and off for the
        /// menu, the day and the ending.
        /// </summary>
        public Canvas HudCanvas => canvas;
        public Reading State { get; private set; }

        public void Configure(Canvas parent)
        {
            canvas = parent;
            transform.SetParent(parent.transform, false);
            gameObject.layer = Layer.UI;
            // The gauges stretch over the whole canvas and hang their pieces from its top-left
            // corner.
            RectTransform owner = (RectTransform)transform;
            owner.anchorMin = Vector2.zero;
            owner.anchorMax = Vector2.one;
            owner.offsetMin = owner.offsetMax = Vector2.zero;

            // A dim plate under the gauges keeps them legible over the bright water. It is made
            // first, so as the first sibling it draws under the labels and bars.
            Block("Gauges plate", transform, new Vector2(12f, -10f), new Vector2(236f, 84f),
                new Color32(12, 29, 38, 170));
            clock = Label("Night clock", new Vector2(24f, -14f), new Vector2(220f, 24f), 18, FontStyle.Bold);
            clockFill = Bar("Night time", new Vector2(24f, -41f), 3f, new Color32(144, 220, 229, 255));
            oil = Label("Lamp oil", new Vector2(24f, -50f), new Vector2(220f, 20f), 14, FontStyle.Normal);
            oilFill = Bar("Lamp oil bar", new Vector2(24f, -73f), 8f, OilColor);
            oilFillImage = oilFill.GetComponent<Image>();
        }

        /// <summary>Shows the night's number, the time left before dawn and the oil in the lamp.</summary>
        public void SetState(int number, float remainingSeconds, float durationSeconds, float fuelAmount)
        {
            night = number;
            duration = durationSeconds;
            State = new Reading(remainingSeconds, fuelAmount / FuelModel.Capacity * 100f);
            Apply();
        }

        /// <summary>
        /// Lays the gauges out again for the camera as it is now, before a capture and after it.
        /// The canvas itself follows the camera, so re-applying the last state is enough.
        /// </summary>
        public void PrepareForRender()
        {
            Apply();
        }

        private void Apply()
        {
            // Rounded up and never below zero, so 59.2 s reads 1:00 and the last moments read
            // 0:01, never a negative clock.
            float remaining = State.RemainingSeconds;
            int seconds = Mathf.Max(0, Mathf.CeilToInt(remaining));
            clock.text = "Ночь " + night + " · " + seconds / 60 + ":" + (seconds % 60).ToString("00");
            // The time bar is full at dusk and empty at dawn. A night without a length shows it
            // empty rather than dividing by zero.
            clockFill.anchorMax = new Vector2(duration > 0f ? Mathf.Clamp01(remaining / duration) : 0f, 1f);
            float percent = State.FuelPercent;
            // Rounded up like the dawn card, so only a dry tank reads 0%.
            oil.text = "Жир в фонаре · " + Mathf.Max(0, Mathf.CeilToInt(percent)) + "%";
            oilFill.anchorMax = new Vector2(Mathf.Clamp01(percent / 100f), 1f);
            // At a quarter or less the bar turns the colour of a warning.
            oilFillImage.color = percent <= FuelModel.LowThreshold / FuelModel.Capacity * 100f ? LowOilColor : OilColor;
        }

        private Text Label(string name, Vector2 position, Vector2 size, int fontSize, FontStyle style)
        {
            GameObject child = new GameObject(name, typeof(RectTransform), typeof(Text)) { layer = Layer.UI };
            child.transform.SetParent(transform, false);
            RectTransform rect = child.GetComponent<RectTransform>();
            // Anchored and pivoted top-left, so negative y offsets measure down from the top edge.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            Text text = child.GetComponent<Text>();
            text.font = GameFonts.Body;
            text.fontSize = fontSize;
            text.fontStyle = style;
            text.color = new Color32(239, 235, 211, 255);
            text.alignment = TextAnchor.MiddleLeft;
            // Gauges must not catch pointer presses meant for the harbour below them.
            text.raycastTarget = false;
            return text;
        }

        private RectTransform Bar(string name, Vector2 position, float height, Color tint)
        {
            Image track = Block(name + " track", transform, position, new Vector2(BarWidth, height),
                new Color32(30, 55, 65, 255));
            // The fill spans the whole track. Apply then narrows anchorMax.x to the share, so 0.4
            // fills 80 of 200 units.
            GameObject fill = new GameObject(name + " fill", typeof(RectTransform), typeof(Image)) { layer = Layer.UI };
            fill.transform.SetParent(track.transform, false);
            RectTransform fillRect = fill.GetComponent<RectTransform>();
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = fillRect.offsetMax = Vector2.zero;
            Image image = fill.GetComponent<Image>();
            image.color = tint;
            image.raycastTarget = false;
            return fillRect;
        }

        private static Image Block(string name, Transform parent, Vector2 position, Vector2 size, Color tint)
        {
            GameObject block = new GameObject(name, typeof(RectTransform), typeof(Image)) { layer = Layer.UI };
            block.transform.SetParent(parent, false);
            RectTransform rect = block.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            Image image = block.GetComponent<Image>();
            image.color = tint;
            image.raycastTarget = false;
            return image;
        }

        private static readonly Color32 OilColor = new Color32(244, 190, 93, 255);
        private static readonly Color32 LowOilColor = new Color32(226, 98, 72, 255);
    }
}
