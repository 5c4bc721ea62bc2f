/*
 * Builds a centred result panel under a given overlay transform at runtime and fills it with
 * statistics for one night or for a whole shift. Configure must run first: it creates the panel,
 * the title and body labels and two buttons, stores them in the serialized fields, and then hides
 * the panel. ShowShift and ShowWon compose a heading and body text and hand them to the private
 * Show. Show sets the captions, shows or hides the second button depending on whether a
 * next-action caption was passed, moves and tints both buttons, and activates the panel. Read-only
 * properties expose visibility, the current texts and both Button components.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Lanravan
{
    // Итог ночи или всей смены: текст и две кнопки — повторить и продолжить.
    public sealed class ResultView : MonoBehaviour
    {
        /// <summary>
        /// Primary tints the main action. Secondary tints the retry button only while a next button
        /// is also shown. MakeButton also uses Primary as every button's initial colour.
        /// </summary>
        private static readonly Color32 Primary = new Color32(244, 190, 93, 255);
        private static readonly Color32 Secondary = new Color32(92, 120, 128, 255);
        [SerializeField] private RectTransform panel;
        [SerializeField] private Text title;
        [SerializeField] private Text body;
        [SerializeField] private Text retryLabel;
        [SerializeField] private Text nextLabel;
        [SerializeField] private Button retry;
        [SerializeField] private Button next;

        /// <summary>
        /// Before Configure has run, these properties return false or an empty string instead of
        /// throwing.
        /// </summary>
        public bool Visible => panel != null && panel.gameObject.activeSelf;
        public bool NextVisible => next != null && next.gameObject.activeSelf;
        public string Title => title != null ? title.text : "";
        public string Body => body != null ? body.text : "";
        public Button Retry => retry;
        public Button Next => next;

        /// <summary>
        /// Creates a 540×270 panel centred on the overlay and raised 20 units. The panel field must
        /// be assigned before MakeButton runs, because MakeButton parents the buttons to it.
        /// </summary>
        public void Configure(Transform overlay)
        {
            var panelObject = new GameObject("Shift result", typeof(RectTransform), typeof(Image));
            panelObject.layer = Layer.UI;
            panelObject.transform.SetParent(overlay, false);
            panel = panelObject.GetComponent<RectTransform>();
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = new Vector2(0f, 20f);
            panel.sizeDelta = new Vector2(540f, 270f);
            panelObject.GetComponent<Image>().color = new Color32(12, 29, 38, 232);

            title = Label("Title", panel, new Vector2(0f, -22f), new Vector2(460f, 34f),
                24, FontStyle.Bold);
            body = Label("Body", panel, new Vector2(0f, -62f), new Vector2(500f, 132f),
                15, FontStyle.Normal);

            // Both buttons are created at the same bottom-centre spot. Show moves them apart
            // later.
            retry = MakeButton("Retry button", out retryLabel);
            next = MakeButton("Next button", out nextLabel);
            // Hiding last leaves the panel built but invisible until a Show call.
            Hide();
        }

        // Итог ночи на рассвете.
        public void ShowShift(NightSimulation sim, int total, string nextAction = null)
        {
            // The celebratory heading is chosen only when no boat was lost and Toby was not lost
            // either.
            string result = sim.Lost == 0 && !sim.TobyLost ? "Рассвет! Все дома" : "Рассвет. Вахта окончена";
            var text = new StringBuilder();
            text.Append("Проведено: ").Append(sim.Saved).Append(" из ").Append(total);
            if (sim.Perfect > 0)
                text.Append(" · идеальных курсов: ").Append(sim.Perfect);
            // Only non-zero causes are listed. For example, Wrecked 2 and Missed 1 give "(разбито
            // 2, мимо вешек 1)".
            if (sim.Lost > 0)
            {
                var parts = new System.Collections.Generic.List<string>();
                if (sim.Wrecked > 0) parts.Add("разбито " + sim.Wrecked);
                if (sim.WrongGates > 0) parts.Add("не в свой проход " + sim.WrongGates);
                if (sim.Missed > 0) parts.Add("мимо вешек " + sim.Missed);
                text.Append("\nПотеряно: ").Append(sim.Lost).Append(" (").Append(string.Join(", ", parts)).Append(")");
            }
            if (sim.AtSeaAtDawn > 0)
                text.Append("\nВ море на рассвете: ").Append(sim.AtSeaAtDawn);
            // With at least one delivery run, this shows runs out of TobyRuns and the cargo
            // rounded to the nearest whole number. Otherwise one of two messages is chosen by
            // TobyLost.
            if (sim.Delivery.Runs > 0)
                text.Append("\nТоби: рейсов ").Append(sim.Delivery.Runs).Append(" из ").Append(sim.TobyRuns)
                    .Append(" · жир +").Append(Mathf.RoundToInt(sim.CargoReceived));
            else
                text.Append(sim.TobyLost ? "\nТоби не дошёл до причала" : "\nТоби не успел разгрузиться");
            // Fuel is rounded up, so an amount of 12.1 shows as 13%.
            text.Append("\nВ баке на рассвете: ").Append(Mathf.CeilToInt(sim.Fuel.Amount)).Append("%");
            Show(result, text.ToString(),
                nextAction != null ? "Ещё раз · R" : "Сыграть ночь снова · R",
                nextAction);
        }

        // Итог полной смены: проведено, жир от Тоби, остаток топлива.
        public void ShowWon(int saved, int total, float cargo, float oil, string nextAction = null)
        {
            // Takes ready-made totals instead of a simulation. The same rule applies: the retry
            // caption is shorter whenever a next action is given.
            Show("Рассвет! Смена завершена",
                "Проведено: " + saved + " из " + total +
                "\nЖир от Тоби: +" + Mathf.RoundToInt(cargo) + "\nВ баке на рассвете: " + Mathf.CeilToInt(oil) + "%",
                nextAction != null ? "Ещё раз · R" : "Сыграть ночь снова · R", nextAction);
        }

        public void Hide()
        {
            // Does nothing if Configure has not run or the panel is already hidden.
            if (panel != null && panel.gameObject.activeSelf)
                panel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Requires Configure to have run, since it uses the fields without null checks.
        /// </summary>
        private void Show(string heading, string text, string retryAction, string nextAction)
        {
            title.text = heading;
            body.text = text;
            retryLabel.text = retryAction;
            bool hasNext = nextAction != null;
            // When there is no next action, the old next caption is left as it was on the now
            // hidden button.
            if (hasNext)
                nextLabel.text = nextAction;
            if (next.gameObject.activeSelf != hasNext)
                next.gameObject.SetActive(hasNext);
            // Без кнопки «Продолжить» кнопка повтора стоит посередине.
            Place(next, new Vector2(-112f, 22f), Primary);
            Place(retry, hasNext ? new Vector2(112f, 22f) : new Vector2(0f, 22f),
                hasNext ? Secondary : Primary);
            if (!panel.gameObject.activeSelf)
                panel.gameObject.SetActive(true);
        }

        /// <summary>
        /// The cast holds because every button is created with a RectTransform. The tint goes to
        /// the targetGraphic Image, and the Button's colour block is multiplied on top of it.
        /// </summary>
        private static void Place(Button button, Vector2 position, Color tint)
        {
            ((RectTransform)button.transform).anchoredPosition = position;
            button.targetGraphic.color = tint;
        }

        /// <summary>
        /// The button is anchored and pivoted at bottom-centre, so a y of 22 is the gap between its
        /// bottom edge and the panel's bottom edge.
        /// </summary>
        private Button MakeButton(string label, out Text caption)
        {
            var buttonObject = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button)) { layer = Layer.UI };
            buttonObject.transform.SetParent(panel, false);
            var rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, 22f);
            rect.sizeDelta = new Vector2(210f, 40f);
            var image = buttonObject.GetComponent<Image>();
            image.color = Primary;
            var button = buttonObject.GetComponent<Button>();
            button.targetGraphic = image;
            var tone = button.colors;
            // A highlighted factor above 1 brightens the tint on hover. The pressed factor darkens
            // it by 15%.
            tone.highlightedColor = new Color(1.12f, 1.12f, 1.12f, 1f);
            tone.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            button.colors = tone;
            caption = Label("Label", rect, Vector2.zero, new Vector2(210f, 40f),
                16, FontStyle.Bold);
            // Label anchors to top-centre, so the caption is re-anchored to the centre for its
            // zero offset to centre it in the button.
            caption.rectTransform.anchorMin = caption.rectTransform.anchorMax = caption.rectTransform.pivot =
                new Vector2(0.5f, 0.5f);
            caption.color = new Color32(22, 36, 44, 255);
            return button;
        }

        /// <summary>
        /// The anchor and pivot are at top-centre, so a negative y offset moves down from the
        /// panel's top edge. The title's top sits 22 units down, and the body starts 62 units down
        /// and is 132 tall.
        /// </summary>
        private static Text Label(string label, RectTransform parent, Vector2 offset, Vector2 size,
            int fontSize, FontStyle style)
        {
            var textObject = new GameObject(label, typeof(RectTransform), typeof(Text));
            textObject.layer = Layer.UI;
            textObject.transform.SetParent(parent, false);
            var rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = offset;
            rect.sizeDelta = size;
            var text = textObject.GetComponent<Text>();
            text.font = GameFonts.Body;
            text.fontSize = fontSize;
            text.fontStyle = style;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = new Color32(239, 235, 211, 255);
            // Turning off raycasts keeps the labels from catching clicks, so they reach the
            // buttons underneath.
            text.raycastTarget = false;
            return text;
        }
    }
}
