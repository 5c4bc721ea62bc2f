/*
 * Builds the gameplay overlay in code and fills it from the demo whenever it is refreshed.
 * Configure creates the score, hint, focus and result labels plus a signal bar under the focus
 * label; until it has run, every update method returns early on its null checks. Refresh turns the
 * demo's mode into texts. While a ship is selected during Running, ShowFocus moves the focus label
 * above that ship and sets the bar's fill from its signal. Text sizing depends on LargeText, which
 * ShowTexts rereads on each call.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lanravan
{
    public sealed class GameplayHud : MonoBehaviour
    {
        [SerializeField] private Text score;
        [SerializeField] private Text help;
        [SerializeField] private Text focus;
        [SerializeField] private Text result;
        [SerializeField] private Canvas canvas;
        [SerializeField] private RectTransform signalFill;

        public const string Controls = "ЛКМ — держать сигнал и выбрать курс · ПКМ — отмена · Пробел — дальше · R — заново · Esc — пауза";
        public bool SignalVisible => signalFill != null && signalFill.gameObject.activeInHierarchy;
        /// <summary>
        /// Screen-space y of the bottom edge of the signal track (the fill's parent), or 0 before
        /// Configure. It needs the canvas to have a world camera.
        /// </summary>
        public float FocusBottom
        {
            get
            {
                if (focus == null || signalFill == null) return 0f;
                Vector3[] corners = new Vector3[4];
                ((RectTransform)signalFill.parent).GetWorldCorners(corners);
                return canvas.worldCamera.WorldToScreenPoint(corners[0]).y;
            }
        }

        /// <summary>
        /// The HUD is stretched over the whole parent canvas.
        /// </summary>
        public void Configure(Canvas parent)
        {
            canvas = parent;
            transform.SetParent(parent.transform, false);
            RectTransform owner = (RectTransform)transform;
            owner.anchorMin = Vector2.zero;
            owner.anchorMax = Vector2.one;
            owner.offsetMin = owner.offsetMax = Vector2.zero;
            score = Label("Score", new Vector2(.5f, 1f), new Vector2(0, -22), new Vector2(240, 28), 16);
            help = Label("Lanravan hint", new Vector2(.5f, 0), new Vector2(0, 37), new Vector2(880, 62), 16);
            focus = Label("Signal", new Vector2(.5f, .5f), Vector2.zero, new Vector2(320, 44), 14);
            // The track hangs by its top edge from the focus label's bottom centre, 3 units below
            // it, and is 100 by 4.
            GameObject track = new GameObject("Signal track", typeof(RectTransform), typeof(Image));
            track.transform.SetParent(focus.transform, false);
            RectTransform trackRect = track.GetComponent<RectTransform>();
            trackRect.anchorMin = trackRect.anchorMax = new Vector2(.5f, 0);
            trackRect.pivot = new Vector2(.5f, 1f);
            trackRect.anchoredPosition = new Vector2(0, -3);
            trackRect.sizeDelta = new Vector2(100, 4);
            track.GetComponent<Image>().color = new Color32(30, 55, 65, 255);
            track.GetComponent<Image>().raycastTarget = false;
            GameObject fill = new GameObject("Signal fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(trackRect, false);
            // The fill spans the whole track; ShowFocus narrows it by moving its right anchor.
            signalFill = fill.GetComponent<RectTransform>();
            signalFill.anchorMin = Vector2.zero;
            signalFill.anchorMax = Vector2.one;
            signalFill.offsetMin = signalFill.offsetMax = Vector2.zero;
            fill.GetComponent<Image>().color = new Color32(144, 220, 229, 255);
            fill.GetComponent<Image>().raycastTarget = false;
            result = Label("Result", new Vector2(.5f, .5f), new Vector2(0, 45), new Vector2(700, 130), 24);
        }

        /// <summary>
        /// Labels ignore raycasts, so they do not block pointer input.
        /// </summary>
        private Text Label(string name, Vector2 anchor, Vector2 offset, Vector2 size, int fontSize)
        {
            GameObject child = new GameObject(name, typeof(RectTransform), typeof(Text)) { layer = Layer.UI };
            child.transform.SetParent(transform, false);
            RectTransform rect = child.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = offset;
            rect.sizeDelta = size;
            Text text = child.GetComponent<Text>();
            text.font = GameFonts.Body;
            text.fontSize = fontSize;
            text.color = new Color32(239, 235, 211, 255);
            text.alignment = TextAnchor.MiddleCenter;
            text.raycastTarget = false;
            return text;
        }

        public string ScoreText => score != null ? score.text : "";
        public string ResultText => result != null ? result.text : "";
        public string HintText => help != null ? help.text : "";
        public string FocusText => focus != null ? focus.text : "";
        public bool LargeText { get; private set; }
        /// <summary>
        /// The flag is stored before the null check, so ShowTexts honours it even when it was set
        /// before Configure.
        /// </summary>
        public void SetLargeText(bool large)
        {
            LargeText = large;
            if (score == null) return;
            score.fontSize = large ? 20 : 16;
            help.fontSize = large ? 20 : 16;
            focus.fontSize = large ? 17 : 14;
            help.rectTransform.sizeDelta = new Vector2(large ? 1100 : 880, large ? 76 : 62);
        }
        /// <summary>
        /// Only Running leaves the result label empty, and the focus label is shown only for a
        /// selected ship while Running.
        /// </summary>
        public void Refresh(Stage1Demo demo, ShipActor selected)
        {
            if (score == null) return;
            ShowTexts($"Проведено {demo.Saved} / {demo.Ships.Length}",
                demo.Hint,
                demo.Mode == DemoMode.Ready ? "Мик: «Поможешь провести корабли?»\nEnter — начать"
                    : demo.Mode == DemoMode.Paused ? "Пауза\nEsc — продолжить"
                    : demo.Mode == DemoMode.Failed ? demo.Result + "\nR — повторить"
                    : demo.Mode == DemoMode.Won ? "Все корабли прошли!\nR — новая попытка" : "");
            if (selected == null || demo.Mode != DemoMode.Running) { HideFocus(); return; }
            ShipState state = selected.State;
            // The percentage is floored, e.g. a signal of .876 shows 87%. The prompt switches once
            // the signal reaches 1.
            ShowFocus(selected.transform, selected.Type.displayName + " · " + Mathf.FloorToInt(state.Signal * 100) + "%\n" +
                                          (state.Signal >= 1f ? "Отпусти кнопку — передать курс" : "Держи свет"),
                state.Signal);
        }
        /// <summary>
        /// Without a hint, the label holds only the controls line, shrunk and lowered. At normal
        /// size it is 880 by 22 at y 17 with font 13, against 880 by 62 at y 40 with font 16 when a
        /// hint is present. These sizes override those SetLargeText sets.
        /// </summary>
        public void ShowTexts(string scoreText, string hintText, string resultText)
        {
            if (score == null) return;
            score.text = scoreText;
            bool hint = !string.IsNullOrEmpty(hintText);
            help.text = hint ? hintText + "\n" + Controls : Controls;
            help.rectTransform.anchoredPosition = new Vector2(0f, hint ? 40f : 17f);
            help.rectTransform.sizeDelta = new Vector2(LargeText ? 1100 : 880, hint ? (LargeText ? 76f : 62f) : (LargeText ? 26f : 22f));
            help.fontSize = hint ? (LargeText ? 20 : 16) : (LargeText ? 16 : 13);
            result.text = resultText;
        }
        public void HideFocus()
        {
            // Both the component and its object are turned off; ShowFocus turns both back on.
            if (focus == null) return;
            focus.enabled = false;
            focus.gameObject.SetActive(false);
        }
        public void ShowFocus(Transform target, string text, float signal)
        {
            if (focus == null) return;
            focus.enabled = true;
            focus.gameObject.SetActive(true);
            // The signal is clamped, so 1.3 fills the bar and a negative value empties it.
            signalFill.anchorMax = new Vector2(Mathf.Clamp01(signal), 1f);
            focus.text = text;
            ShipActor ship = target.GetComponent<ShipActor>();
            bool drawn = ship != null && ship.ShownSprite != null;
            // A ship with a shown sprite is tracked by its drawing top; any other target is
            // tracked by its transform position.
            Vector3 position = canvas.worldCamera.WorldToScreenPoint(drawn ? ship.DrawingTop : target.position);
            Vector2 local;
            // Place the label just above the ship.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)canvas.transform, new Vector2(position.x, position.y + (drawn ? 35f : 42f) * canvas.scaleFactor), canvas.worldCamera, out local);
            Rect area = ((RectTransform)canvas.transform).rect;
            // A side margin of 165 exceeds the label's half-width of 160, so the label stays
            // wholly inside the canvas sideways. Vertically it keeps 95 units from the bottom and
            // 140 from the top.
            local.x = Mathf.Clamp(local.x, area.xMin + 165, area.xMax - 165);
            local.y = Mathf.Clamp(local.y, area.yMin + 95, area.yMax - 140);
            focus.rectTransform.anchoredPosition = local;
        }
    }
}
