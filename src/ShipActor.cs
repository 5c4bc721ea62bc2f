/*
 * Presents one ship in the scene and keeps its look in step with a ShipState. The state is either
 * built from the serialized id, type, start position and heading, or bound from outside.
 * RefreshView rebuilds the view from that state. It places and turns the body, then shows one of
 * three things: a painted view from art, a per-side sprite from the type, or a primitive hull
 * model. It also places the gate flag, the glow and the course arrow. SetArt, SetGateMarks,
 * Configure and ResetState each end by calling RefreshView with the main camera.
 */
using UnityEngine;

namespace Lanravan
{
    public sealed class ShipActor : MonoBehaviour
    {
        /// <summary>
        /// Id, start position and start heading are the inputs used whenever the actor builds its
        /// own ShipState (Awake, the State getter, ResetState).
        /// </summary>
        [SerializeField] private int shipId;
        [SerializeField] private ShipTypeData type;
        [SerializeField] private Vector2 startPosition;
        [SerializeField] private float startHeading;
        [SerializeField] private SpriteRenderer spriteView;
        [SerializeField] private Transform modelView;
        [SerializeField] private LineRenderer headingArrow;
        [SerializeField] private Transform markers;
        /// <summary>
        /// Painted counts as true only for exactly eight views; artFlip runs parallel to it, and a
        /// missing or shorter flip array just means that view is not mirrored.
        /// </summary>
        [SerializeField] private Sprite[] art;
        [SerializeField] private bool[] artFlip;

        public void SetArt(Sprite[] views, bool[] flips)
        {
            art = views;
            artFlip = flips;
            RefreshView(Camera.main);
        }

        // The gate marks: a shaped flag above the drawing, set against a coloured glow under the ship.
        [SerializeField] private Sprite[] gateShapes;
        [SerializeField] private SpriteRenderer badge;
        [SerializeField] private SpriteRenderer halo;

        /// <summary>
        /// The flag sprite is not set here; RefreshView picks it from gateShapes by the state's
        /// Gate index on each refresh.
        /// </summary>
        public void SetGateMarks(Sprite[] shapes, Sprite glow)
        {
            gateShapes = shapes;
            // The flag and glow renderers are created only once, as children, so repeated calls
            // just swap the sprites.
            if (badge == null)
            {
                var badgeObject = new GameObject("Gate flag", typeof(SpriteRenderer));
                badge = badgeObject.GetComponent<SpriteRenderer>();
                badge.transform.SetParent(transform, false);
            }

            if (halo == null)
            {
                var haloObject = new GameObject("Gate glow", typeof(SpriteRenderer));
                halo = haloObject.GetComponent<SpriteRenderer>();
                halo.transform.SetParent(transform, false);
            }

            halo.sprite = glow;
            RefreshView(Camera.main);
        }

        /// <summary>
        /// These read-backs fall back to null, false, clear or zero when the renderer is missing or
        /// hidden, so callers need not check it themselves.
        /// </summary>
        public Sprite ShownSprite => spriteView != null && spriteView.enabled ? spriteView.sprite : null;
        public bool ShownMirrored => spriteView != null && spriteView.flipX;
        public Sprite GateFlag => badge != null && badge.enabled ? badge.sprite : null;
        public Color GateTint => badge != null ? badge.color : Color.clear;
        public bool Painted => art != null && art.Length == 8;
        public int DrawingOrder => spriteView != null ? spriteView.sortingOrder : 0;

        /// <summary>
        /// With no visible sprite, a 0.3-unit box centred on the ship stands in.
        /// </summary>
        public Bounds DrawingBounds =>
            spriteView != null && spriteView.enabled && spriteView.sprite != null
                ? spriteView.bounds
                : new Bounds(transform.position, Vector3.one * 0.3f);

        public Vector3 DrawingTop
        {
            get
            {
                if (spriteView == null || !spriteView.enabled || spriteView.sprite == null)
                {
                    return transform.position;
                }

                Transform t = spriteView.transform;
                // Moves from the sprite's pivot along its own up axis by the sprite's top edge
                // times its y scale, which gives the point the gate flag sits above.
                return t.position + t.up * (spriteView.sprite.bounds.max.y * t.localScale.y);
            }
        }

        public ShipTypeData Type => type;
        public Transform Markers => markers;
        public bool ModelVisible => modelView != null && modelView.gameObject.activeSelf;

        /// <summary>
        /// Built lazily from the serialized fields on first read when nothing has set one yet.
        /// </summary>
        public ShipState State => state ??= new ShipState(shipId, type.Specs, startPosition, startHeading);
        ShipState state;

        public void Bind(ShipState external)
        {
            // A first activation runs Awake, which makes a state of its own, so the external
            // one is set after it.
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            state = external;
        }

        /// <summary>
        /// Clearing the reference means the next read of State builds a fresh state from the
        /// serialized fields.
        /// </summary>
        public void Unbind()
        {
            state = null;
            gameObject.SetActive(false);
        }

        public void AttachMarkers(Transform root)
        {
            markers = root;
            // Passing false keeps the markers' local pose, so they sit relative to the ship rather
            // than where they were.
            root.SetParent(transform, false);
        }

        public void Configure(int id, ShipTypeData data, Vector2 position, float heading, Material material)
        {
            shipId = id;
            type = data;
            startPosition = position;
            startHeading = heading;
            // The state is replaced on every call, but the child visuals below are built only
            // while modelView is missing, so later calls neither rebuild nor resize them.
            state = new ShipState(id, data.Specs, position, heading);

            if (modelView == null)
            {
                var model = new GameObject("Hull model").transform;
                modelView = model;
                model.SetParent(transform, false);

                var hull = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
                hull.SetParent(model, false);
                hull.localPosition = Vector3.up * 0.16f;
                // The hull is 0.58 of the ship's length wide and the full length long; for a
                // length of 0.9 that is about 0.52 by 0.9.
                hull.localScale = new Vector3(data.length * 0.58f, 0.16f, data.length);
                hull.GetComponent<Renderer>().sharedMaterial = material;

                var cabin = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
                cabin.SetParent(model, false);
                // Negative local z is astern, because the root's forward axis is turned to the
                // heading in RefreshView.
                cabin.localPosition = new Vector3(0f, 0.3f, -data.length * 0.15f);
                cabin.localScale = new Vector3(data.length * 0.4f, 0.18f, data.length * 0.3f);
                cabin.GetComponent<Renderer>().sharedMaterial = material;

                var sprite = new GameObject("Watercolor sprite", typeof(SpriteRenderer));
                spriteView = sprite.GetComponent<SpriteRenderer>();
                spriteView.transform.SetParent(transform, false);

                var arrow = new GameObject("Course arrow", typeof(LineRenderer));
                headingArrow = arrow.GetComponent<LineRenderer>();
                headingArrow.transform.SetParent(transform, false);
                headingArrow.sharedMaterial = material;
                headingArrow.startWidth = headingArrow.endWidth = 0.025f;
                // Five points match the tail, tip, barb, tip, barb polyline that RefreshView
                // writes.
                headingArrow.positionCount = 5;
            }

            RefreshView(Camera.main);
        }

        /// <summary>
        /// Sway is in degrees; the model and markers roll by all of it and the camera-facing sprite
        /// by 0.6 of it.
        /// </summary>
        public float Sway => sway;
        float sway;

        public void SetSway(float degrees)
        {
            sway = degrees;
        }

        /// <summary>
        /// Without a type nothing is built here, and the State getter builds the state on first
        /// read instead.
        /// </summary>
        void Awake()
        {
            if (type != null)
            {
                state = new ShipState(shipId, type.Specs, startPosition, startHeading);
            }
        }

        public void ResetState()
        {
            // This also drops any state given through Bind, so the ship returns to its serialized
            // start.
            state = new ShipState(shipId, type.Specs, startPosition, startHeading);
            RefreshView(Camera.main);
        }

        public void RefreshView(Camera camera)
        {
            if (type == null)
            {
                // Every later step reads type, so with no type the view is left as it was.
                return;
            }

            ShipState shipState = State;
            ShipMotionState motion = shipState.Motion;
            Vector2 position = motion.Position;

            transform.position = MarineMap.ToWorld(position.x, position.y, 0);

            // The body turns with the ship's heading.
            Vector2 heading = ShipMotion.Direction(motion.Heading);
            Vector3 worldHeading = MarineMap.ToWorld(heading.x, heading.y, 0);
            // LookRotation turns the root's forward axis onto the heading, which the model, cabin
            // and markers inherit.
            transform.rotation = Quaternion.LookRotation(worldHeading, Vector3.up);

            // A finished painting is the ship; until then the model keeps representing it.
            int side = Mathf.RoundToInt(Mathf.Repeat(motion.Heading, 360f) / 90f) % 4;
            int artView = NightArt.ViewIndex(motion.Heading, art);
            // A non-negative view index means painted art wins; otherwise the type's per-side
            // sprite is used if it has at least four entries and that side is filled.
            bool drawn = artView >= 0 || type.directions != null && type.directions.Length >= 4 && type.directions[side] != null;
            if (modelView != null)
            {
                // The model stands in only when no sprite is drawn, and it is hidden for resolved
                // ships.
                modelView.gameObject.SetActive(!drawn && !shipState.Resolved);
                modelView.localRotation = Quaternion.Euler(0f, 0f, sway);
            }

            if (markers != null)
            {
                // Markers disappear as soon as painted art exists, unlike the model, which
                // per-side sprites also hide.
                markers.gameObject.SetActive(!shipState.Resolved && artView < 0);
                markers.localRotation = Quaternion.Euler(0f, 0f, sway);
            }

            if (spriteView != null)
            {
                spriteView.enabled = drawn && !shipState.Resolved;
                if (drawn)
                {
                    spriteView.sprite = artView >= 0 ? art[artView] : type.directions[side];
                    spriteView.flipX = artView >= 0 && artFlip != null && artView < artFlip.Length && artFlip[artView];
                    spriteView.color = artView >= 0 ? NightArt.Moonlight : Color.white;
                    float artSize = Mathf.Max(spriteView.sprite.bounds.size.x, spriteView.sprite.bounds.size.y);
                    // The sprite is scaled so that its larger side spans the ship length times a
                    // factor: for example, length 0.9 with a 2-unit per-side sprite gives 0.9 ×
                    // 1.3 / 2 = 0.585. The floor of 1e-3 avoids dividing by zero.
                    spriteView.transform.localScale = Vector3.one
                                                      * (type.length * (artView >= 0 ? NightArt.ShipSize : 1.3f)
                                                         / Mathf.Max(artSize, 1e-3f));
                    // Uses a world-space lift rather than the root's rotation, so the sprite
                    // hovers 0.22 above the ship whatever its heading.
                    spriteView.transform.position = transform.position + Vector3.up * 0.22f;

                    // Face the camera, rolling slightly with the ship's sway.
                    if (camera != null)
                    {
                        spriteView.transform.rotation = camera.transform.rotation * Quaternion.Euler(0f, 0f, sway * 0.6f);
                    }

                    spriteView.sortingOrder = NightArt.Order(position.y);
                }
            }

            // Each ship carries the mark of the gate it is bound for, against a coloured glow.
            int gate = shipState.Gate;
            // Flags appear only with painted art, on unresolved ships whose gate index has a
            // shape.
            bool marked = artView >= 0 && !shipState.Resolved && gate >= 0
                          && gateShapes != null && gate < gateShapes.Length && gateShapes[gate] != null;
            if (badge != null)
            {
                badge.enabled = marked;
                if (marked)
                {
                    badge.sprite = gateShapes[gate];
                    badge.color = NightArt.GateColors[gate];
                    // Scales the flag so that its width is 0.22 units whatever the sprite's size.
                    float markSize = 0.22f / Mathf.Max(badge.sprite.bounds.size.x, 1e-3f);
                    badge.transform.localScale = new Vector3(markSize, markSize, 1f);
                    if (camera != null)
                    {
                        badge.transform.rotation = camera.transform.rotation;
                        // The flag floats 0.16 along the camera's up above the sprite's top, so it
                        // stays above the drawing on screen.
                        badge.transform.position = DrawingTop + camera.transform.up * 0.16f;
                    }

                    // The flag sorts just in front of the ship sprite and the glow (below) just
                    // behind it.
                    badge.sortingOrder = spriteView.sortingOrder + 1;
                }
            }

            if (halo != null)
            {
                halo.enabled = marked && halo.sprite != null;
                if (halo.enabled)
                {
                    Color glow = NightArt.GateColors[gate];
                    // The glow takes the gate colour at 0.42 alpha.
                    glow.a = 0.42f;
                    halo.color = glow;
                    float glowSize = type.length * NightArt.ShipSize * 1.25f / Mathf.Max(halo.sprite.bounds.size.x, 1e-3f);
                    // The glow spans 1.25 times the painted ship size across and is squashed to
                    // 0.45 of that in height, giving a flat ellipse.
                    halo.transform.localScale = new Vector3(glowSize, glowSize * 0.45f, 1f);
                    if (camera != null)
                    {
                        halo.transform.rotation = camera.transform.rotation;
                    }

                    halo.transform.position = transform.position;
                    halo.sortingOrder = spriteView.sortingOrder - 1;
                }
            }

            if (headingArrow != null)
            {
                headingArrow.enabled = !shipState.Resolved;

                // From the bow, so the mark ahead of the ship is where she is steered.
                Vector2 tail = artView >= 0 ? position + heading * (type.length * 0.95f) : position;
                Vector2 tip = position + heading * (type.length * (artView >= 0 ? 1.6f : 0.85f));
                // The barbs sit 0.3 lengths back from the tip and 0.2 lengths to each side.
                Vector2 perpendicular = new Vector2(-heading.y, heading.x) * type.length * 0.2f;
                Vector2 neck = tip - heading * type.length * 0.3f;
                // Going back through the tip lets one five-point line draw the shaft and both
                // barbs.
                Vector2[] points = { tail, tip, neck + perpendicular, tip, neck - perpendicular };

                for (int i = 0; i < points.Length; i++)
                {
                    // The arrow is lifted 0.1 in the third map coordinate, so it lies slightly off
                    // the surface.
                    headingArrow.SetPosition(i, MarineMap.ToWorld(points[i].x, points[i].y, 0.1f));
                }
            }
        }
    }
}
