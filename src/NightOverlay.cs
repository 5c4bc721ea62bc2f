using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Lanravan
{
    // The night's on-screen labels. Toby's name, the cursor hint and the short flashes
    // track their world positions every frame; the pier and entry warning views are
    // refreshed alongside them.
    public sealed class NightOverlay : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        [SerializeField]
        private Text tobyName;
        [SerializeField] private Text cursorHint;
        [SerializeField]
        private PierView pier;
        [SerializeField]
        private EntryWarningsView entries;
        private Transform tobyTarget;
        /// <summary>
        /// The three flash lists are parallel: index i in each describes one label. They only ever
        /// grow, and expired slots are reused instead of removed.
        /// </summary>
        private readonly List<Text> flashes = new List<Text>();
        private readonly List<Vector3> flashAt = new List<Vector3>();
        private readonly List<float> flashBorn = new List<float>();
        private const float FlashSeconds = 1.8f;
        public string LastFlash { get; private set; } = "";

        // Height of the overlay canvas in its own units: at least 720, and taller when the
        // camera is too narrow to show 1280 units across, so a world point converts with
        // the camera's aspect ratio alone.
        public static float CanvasHeight(Camera camera) =>
            Mathf.Max(720f, 1280f / camera.aspect);

        // A gesture's consequence floats up where the ship is once and fades, so the
        // screen still says what a press did after the radio log has moved on.
        public void Flash(string text, Vector3 world, Color tint)
        {
            if (canvas == null) { return; }
            // This reuses any label older than FlashSeconds. A new label is built only when every
            // existing one is still showing.
            var slot = flashBorn.FindIndex(born => Time.unscaledTime - born > FlashSeconds);
            if (slot < 0)
            {
                var label = Label("Flash", 17, tint);
                label.fontStyle = FontStyle.Bold;
                label.rectTransform.sizeDelta = new Vector2(260, 26);
                var shade = label.gameObject.AddComponent<Outline>();
                shade.effectColor = new Color(0.04f, 0.08f, 0.12f, 0.9f);
                flashes.Add(label);
                flashAt.Add(world);
                flashBorn.Add(Time.unscaledTime);
                slot = flashes.Count - 1;
            }
            flashes[slot].text = text;
            flashes[slot].color = tint;
            flashAt[slot] = world;
            flashBorn[slot] = Time.unscaledTime;
            flashes[slot].gameObject.SetActive(true);
            LastFlash = text;
            // The label is placed at once, so a reused one does not show for a frame at its
            // previous ship's position.
            PlaceFlashes();
        }

        private void PlaceFlashes()
        {
            for (var i = 0; i < flashes.Count; i++)
            {
                var age = Time.unscaledTime - flashBorn[i];
                var visible = age <= FlashSeconds
                    && Place(flashes[i].rectTransform, flashAt[i], canvas.worldCamera, 24f + age * 22f);
                if (flashes[i].gameObject.activeSelf != visible) { flashes[i].gameObject.SetActive(visible); }
                if (visible)
                {
                    var a = flashes[i].color;
                    // Alpha stays full until the last 0.6 seconds. At age 1.5 it is (1.8 - 1.5) /
                    // 0.6 = 0.5.
                    a.a = Mathf.Clamp01((FlashSeconds - age) / 0.6f);
                    flashes[i].color = a;
                }
            }
        }

        // Handles to the pieces the builder arranged, so they need not be found by their
        // place in the object tree.
        public Text TobyName => tobyName;
        public PierView Pier => pier;
        public EntryWarningsView Entries => entries;

        public void Attach(PierView pierView, EntryWarningsView entryView)
        {
            pier = pierView;
            entries = entryView;
        }

        public void Configure(Canvas parent)
        {
            canvas = parent;
            transform.SetParent(parent.transform, false);
            gameObject.layer = Layer.UI;
            var full = (RectTransform)transform;
            full.anchorMin = Vector2.zero;
            full.anchorMax = Vector2.one;
            // Stretched over the whole canvas, so a label's anchoredPosition is measured from the
            // canvas centre.
            full.offsetMin = full.offsetMax = Vector2.zero;

            tobyName = Label("Toby name", 13, new Color32(255, 214, 120, 255));
            tobyName.text = "Тоби";
            tobyName.fontStyle = FontStyle.Bold;
            tobyName.gameObject.SetActive(false);

            cursorHint = Label("Cursor hint", 13,
                new Color32(255, 236, 190, 255));
            cursorHint.rectTransform.sizeDelta = new Vector2(260, 22);
            cursorHint.gameObject.SetActive(false);
        }

        // The hint currently shown at the cursor, or empty when none is shown.
        public string CursorHintText => cursorHint != null && cursorHint.gameObject.activeSelf
            ? cursorHint.text : "";

        public void ShowCursorHint(string text, Vector3 world)
        {
            if (cursorHint == null) { return; }
            // Text is written only when the hint shows. A hidden hint keeps its old text, but
            // CursorHintText still reports empty.
            var visible = !string.IsNullOrEmpty(text) && canvas != null
                && Place(cursorHint.rectTransform, world, canvas.worldCamera, -30f);
            if (visible) { cursorHint.text = text; }
            if (cursorHint.gameObject.activeSelf != visible) { cursorHint.gameObject.SetActive(visible); }
        }

        public void FollowToby(Transform target)
        {
            tobyTarget = target;
            Refresh();
        }

        private void LateUpdate() { Refresh(); }
        public void Refresh()
        {
            // Nothing can be placed before Configure has supplied the canvas and the name label.
            if (canvas == null || tobyName == null) { return; }
            var tobyShip = tobyTarget != null ? tobyTarget.GetComponent<ShipActor>() : null;
            const float pointerBase = 32f;
            // A ship showing a sprite takes its name just above the drawing. Otherwise the name
            // sits a fixed 32 units above the transform.
            var drawn = tobyShip != null && tobyShip.ShownSprite != null;
            var visible = tobyTarget != null && tobyTarget.gameObject.activeInHierarchy
                && Place(tobyName.rectTransform,
                    drawn ? tobyShip.DrawingTop : tobyTarget.position,
                    canvas.worldCamera,
                    drawn ? 10f : pointerBase);
            if (tobyName.gameObject.activeSelf != visible) { tobyName.gameObject.SetActive(visible); }
            if (pier != null) { pier.Refresh(); }
            if (entries != null) { entries.Refresh(); }
            PlaceFlashes();
        }

        // Places an overlay item over a world point with the same perspective division
        // the game camera uses, so a label always sits on the thing it names. World
        // points the camera cannot see leave the item where it was and report false.
        public static bool Place(RectTransform item, Vector3 world, Camera camera, float liftUnits)
        {
            if (camera == null) { return false; }
            var view = camera.WorldToViewportPoint(world);
            // Negative z is behind the camera. Points off the viewport also return false without
            // moving the item.
            if (view.z < 0f || view.x < 0f || view.x > 1f || view.y < 0f || view.y > 1f) { return false; }
            var canvasHeight = CanvasHeight(camera);
            // At a 16:9 aspect the canvas is 720 high and 1280 wide, so viewport x 0.75 lands at
            // 0.25 × 1280 = 320.
            item.anchoredPosition = new Vector2(
                (view.x - 0.5f) * canvasHeight * camera.aspect,
                (view.y - 0.5f) * canvasHeight + liftUnits);
            return true;
        }

        internal Text Label(string label, int size, Color tint)
        {
            var holder = new GameObject(label, typeof(RectTransform), typeof(Text));
            holder.layer = Layer.UI;
            holder.transform.SetParent(transform, false);
            var box = holder.GetComponent<RectTransform>();
            box.pivot = new Vector2(0.5f, 0.5f);
            box.anchorMin = box.anchorMax = new Vector2(0.5f, 0.5f);
            box.sizeDelta = new Vector2(160, 22);
            var text = holder.GetComponent<Text>();
            text.font = GameFonts.Body;
            text.fontSize = size;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = tint;
            // Labels must not catch pointer presses meant for the harbour below them.
            text.raycastTarget = false;
            return text;
        }
    }
}
