using UnityEngine;
using UnityEngine.UI;

namespace Lanravan
{
    // The pier's share of the night overlay: the status line over the harbour with a thin
    // progress bar under it, and Toby's approach corridor on the water. The corridor starts as
    // a plain frame; once the painted dashes are attached they are the corridor instead.
    public sealed class PierView : MonoBehaviour
    {
        // The label floats this many canvas units above the harbour point.
        private const float StatusLift = 46f;
        // Just above the water, so the frame is not lost in the sea surface.
        private const float FrameHeight = 0.05f;

        [SerializeField] private Canvas canvas;
        [SerializeField] private Text status;
        [SerializeField] private RectTransform progressTrack;
        [SerializeField] private RectTransform progressFill;
        [SerializeField] private LineRenderer frame;
        [SerializeField] private FloatingDashes dashes;
        [SerializeField] private bool corridorOn;
        [SerializeField] private bool statusShown;
        [SerializeField] private bool progressShown;

        /// <summary>The corridor's outline: the rules' own approach zone, so drawing and rule agree.</summary>
        public static Vector2[] DefaultCorridor => DeliveryModel.ApproachZone;

        public LineRenderer Corridor => frame;
        public FloatingDashes Dashes => dashes;
        public bool CorridorActive => corridorOn;

        // These report the line as the director set it, whether or not the harbour is on screen.
        public bool StatusVisible => status != null && statusShown;
        public bool ProgressVisible => StatusVisible && progressShown;
        public string StatusText => StatusVisible ? status.text : "";

        public void Configure(Canvas parent, Material line)
        {
            canvas = parent;
            // The line is one of the overlay's labels, since this view sits on the overlay.
            status = GetComponent<NightOverlay>().Label("Pier status", 14, new Color32(255, 214, 120, 255));
            status.fontStyle = FontStyle.Bold;
            status.rectTransform.sizeDelta = new Vector2(320, 22);
            var shade = status.gameObject.AddComponent<Outline>();
            shade.effectColor = new Color(0.04f, 0.08f, 0.12f, 0.9f);

            // The track hangs 2 units below the label's bottom centre, 120 × 4.
            var track = new GameObject("Pier progress", typeof(RectTransform), typeof(Image)) { layer = Layer.UI };
            track.transform.SetParent(status.transform, false);
            progressTrack = track.GetComponent<RectTransform>();
            progressTrack.anchorMin = progressTrack.anchorMax = new Vector2(0.5f, 0f);
            progressTrack.pivot = new Vector2(0.5f, 1f);
            progressTrack.anchoredPosition = new Vector2(0, -2);
            progressTrack.sizeDelta = new Vector2(120, 4);
            track.GetComponent<Image>().color = new Color32(30, 55, 65, 230);
            track.GetComponent<Image>().raycastTarget = false;
            var fill = new GameObject("Pier progress fill", typeof(RectTransform), typeof(Image)) { layer = Layer.UI };
            fill.transform.SetParent(progressTrack, false);
            progressFill = fill.GetComponent<RectTransform>();
            // The fill spans the whole track; ShowStatus narrows anchorMax.x to the progress.
            progressFill.anchorMin = Vector2.zero;
            progressFill.anchorMax = Vector2.one;
            progressFill.offsetMin = progressFill.offsetMax = Vector2.zero;
            fill.GetComponent<Image>().color = new Color32(255, 214, 120, 255);
            fill.GetComponent<Image>().raycastTarget = false;
            status.gameObject.SetActive(false);

            // The frame is drawn in world space on the sea, a closed rectangle.
            frame = new GameObject("Toby corridor frame", typeof(LineRenderer)).GetComponent<LineRenderer>();
            frame.transform.SetParent(transform, false);
            frame.useWorldSpace = true;
            frame.sharedMaterial = line;
            frame.startWidth = frame.endWidth = 0.045f;
            SetCorridor(DefaultCorridor);
            ApplyCorridor();
        }

        /// <summary>Redraws the frame round the given outline, in map coordinates.</summary>
        public void SetCorridor(Vector2[] zone)
        {
            // One point more than the corners: the last repeats the first to close the rectangle.
            var points = new Vector3[zone.Length + 1];
            for (int i = 0; i < points.Length; i++)
            {
                Vector2 corner = zone[i % zone.Length];
                points[i] = MarineMap.ToWorld(corner.x, corner.y, FrameHeight);
            }
            frame.positionCount = points.Length;
            frame.SetPositions(points);
        }

        /// <summary>
        /// The painted dashes become the corridor, and the old frame is hidden for good. The dashes
        /// take over whatever the corridor was showing.
        /// </summary>
        public void AttachDashes(FloatingDashes painted)
        {
            dashes = painted;
            ApplyCorridor();
        }

        public void SetCorridorActive(bool active)
        {
            corridorOn = active;
            ApplyCorridor();
        }

        private void ApplyCorridor()
        {
            if (frame != null) frame.enabled = corridorOn && dashes == null;
            if (dashes != null) dashes.Show(corridorOn);
        }

        // No progress: the line alone.
        public void ShowStatus(string text) { ShowStatus(text, -1f); }

        /// <summary>Shows the line over the harbour; a negative progress hides the bar.</summary>
        public void ShowStatus(string text, float progress)
        {
            if (status == null) return;
            statusShown = true;
            status.text = text;
            progressShown = progress >= 0f;
            if (progressShown) progressFill.anchorMax = new Vector2(Mathf.Clamp01(progress), 1f);
            if (progressTrack.gameObject.activeSelf != progressShown) progressTrack.gameObject.SetActive(progressShown);
            // Placed at once, so a line shown for the first time does not sit a frame at its old
            // position.
            Refresh();
        }

        public void HideStatus()
        {
            statusShown = false;
            progressShown = false;
            if (status != null && status.gameObject.activeSelf) status.gameObject.SetActive(false);
        }

        /// <summary>Keeps the line over the harbour; it is hidden while the harbour is off screen.</summary>
        public void Refresh()
        {
            if (canvas == null || status == null) return;
            var visible = statusShown
                && NightOverlay.Place(status.rectTransform, MarineMap.Harbour, canvas.worldCamera, StatusLift);
            if (status.gameObject.activeSelf != visible) status.gameObject.SetActive(visible);
        }
    }
}
