using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lanravan
{
    // Layers the picture over the marine provider: between the water and the
    // lantern. The models stay as they are — hidden, or used as plain route lines.
    public sealed class NightArt : MonoBehaviour
    {
        public static readonly string[] Blockout = {
            "Sea", "Lighthouse island", "Pier", "Pier plank",
            "West rocks A", "West rocks B", "East rocks A", "East rocks B",
            "Lighthouse base", "Lighthouse tower", "Lantern balcony", "Lighthouse lamp",
            "Lantern post", "Lighthouse roof", "Lighthouse roof finial", "Wave"
        };

        public static readonly Color Moonlight = new Color(0.80f, 0.85f, 0.94f, 1f);
        public static readonly Color LampLight = new Color(1.00f, 0.78f, 0.42f, 1f);
        static readonly Color FarStone = new Color(0.62f, 0.70f, 0.80f, 1f);
        public static readonly Color GateColor = new Color(0.95f, 0.90f, 0.78f, 0.62f);
        // One colour per gate, the icon wears it like a lantern.
        public static readonly Color[] GateColors =
        {
            new Color(0.96f, 0.56f, 0.72f, 1f), // lantern
            new Color(0.42f, 0.86f, 0.72f, 1f), // fishing
            new Color(0.50f, 0.75f, 0.99f, 1f), // barge
            new Color(0.98f, 0.80f, 0.33f, 1f), // large
        };
        public static readonly Color Perfect = new Color(1.0f, 0.93f, 0.58f, 1f);
        public static readonly Color Danger = new Color(1.0f, 0.42f, 0.34f, 1f);
        // Where the gates stand and what they are drawn as, one per gate in
        // order: lantern (west), fishing (south), barge (north west), large (north east).
        public static readonly Vector2[] GateIcons =
        {
            new Vector2(-9.05f, 0.9f), new Vector2(-3f, -7.1f), new Vector2(-3f, 6.45f), new Vector2(8.3f, 6.45f)
        };
        /// <summary>
        /// Returns six hex digits with no '#'. Alpha is dropped, and gate must be 0 to 3.
        /// </summary>
        public static string GateHex(int gate)
        {
            return ColorUtility.ToHtmlStringRGB(GateColors[gate]);
        }
        public static readonly Color EdgeColor = new Color(0.80f, 0.90f, 0.95f, 0.10f);
        public static readonly Color StormSea = new Color(0.78f, 0.82f, 0.86f, 1f);
        // The corridor reads against the water, teal.
        public static readonly Color CorridorColor = new Color(0.45f, 0.88f, 0.84f, 1f);
        /// <summary>
        /// The stack, back to front: sea -1000, foam -950, reflection -940, beam -930, pool -929,
        /// lanes -925, island -402, pier -401, then Order() values near -300, and gate markers at
        /// 5.
        /// </summary>
        public const int SeaOrder = -1000;
        public const int WaveOrder = -950;
        public const int ReflectionOrder = -940;
        public const int BeamOrder = -930;
        public const int LaneOrder = -925;
        public const int GroundOrder = -400;

        public static readonly string[] RockLayers = { "West rocks", "East rocks", "West rocks foam", "East rocks foam" };

        [SerializeField] private Camera view;
        [SerializeField] private Stage0MapPreview source;
        [SerializeField] private SpriteRenderer pool;
        [SerializeField] private SpriteRenderer sea;
        [SerializeField] private List<SpriteRenderer> layers = new List<SpriteRenderer>();
        [SerializeField] private List<LineRenderer> marks = new List<LineRenderer>();

        [SerializeField] private List<FloatingDashes> lanes = new List<FloatingDashes>();
        [SerializeField] private List<SpriteRenderer> buoys = new List<SpriteRenderer>();
        /// <summary>
        /// This list runs parallel to buoys: index i holds the rest point of buoys[i].
        /// </summary>
        [SerializeField] private List<Vector3> buoyRest = new List<Vector3>();
        public const float ShipSize = 1.6f;

        /// <summary>
        /// Indices follow the order of GateColors and GateIcons. Prefixes are distinct, so "Exit
        /// west" does not catch "Exit north west".
        /// </summary>
        public static int GateOfFrame(string frame)
        {
            if (frame.StartsWith("Exit west")) return 0;
            if (frame.StartsWith("Exit south")) return 1;
            if (frame.StartsWith("Exit north west")) return 2;
            if (frame.StartsWith("Exit north east")) return 3;
            return -1;
        }

        // One lane per gate, one per colour, so every gate is legible.
        public IReadOnlyList<FloatingDashes> GateLines
        {
            // FindAll builds a new list on each read.
            get { return lanes.FindAll(delegate (FloatingDashes lane) { return lane != null && lane.name.StartsWith("Gate"); }); }
        }
        public FloatingDashes Corridor
        {
            get { return lanes.Find(delegate (FloatingDashes lane) { return lane != null && lane.name == "Toby corridor"; }); }
        }
        public IReadOnlyList<SpriteRenderer> Layers
        {
            get { return layers; }
        }

        public SpriteRenderer Find(string label)
        {
            return layers.Find(delegate (SpriteRenderer item) { return item.name == label; });
        }

        // One shape above another still, so a turning hull passes under the rocks.
        public static int Order(float mapDepth)
        {
            // Larger map depth sorts further back. Depth 2 gives -300 - 20 = -320, and depth -7
            // gives -300 + 70 = -230. A result stays above GroundOrder (-400) only while the depth
            // is below about 10.
            return -300 - Mathf.RoundToInt(mapDepth * 10f);
        }

        // The orientations the catalogue holds, against the heading the wake was
        // painted under — the rule is the score's: up is north, east is to the
        // right. Nothing turns a picture, so nothing is drawn unpainted.
        public static int ViewIndex(float heading, Sprite[] views)
        {
            // A null array, or anything but exactly eight views, yields -1, which the caller must
            // treat as no picture.
            if (views == null || views.Length != 8) return -1;

            // The % 8 folds the top of the circle back to 0. Heading 350 gives 7.78, which rounds
            // to 8 and becomes 0; heading 100 gives 2.22, so 2. Repeat wraps negative headings
            // first.
            int direction = Mathf.RoundToInt(Mathf.Repeat(heading, 360f) / 45f) % 8;
            if (views[direction] != null) return direction;

            // Failing the exact direction, the nearest the catalogue holds.
            for (int step = 1; step <= 4; step++)
            {
                // The search widens one step at a time and tries the +step side before the -step
                // side, so ties go that way. At step 4 both sides name the opposite view. The
                // result is -1 only when all eight slots are empty.
                if (views[(direction + step) % 8] != null) return (direction + step) % 8;
                if (views[(direction + 8 - step) % 8] != null) return (direction + 8 - step) % 8;
            }
            return -1;
        }

        public static string Sheet(ShipKind kind, bool toby)
        {
            // Toby overrides kind. Every kind other than Barge and Fishing gets the large-ship
            // sheet.
            if (toby) return "tobi-barge-guide";
            switch (kind)
            {
                case ShipKind.Barge: return "barge-guide";
                case ShipKind.Fishing: return "fishing-guide";
                default: return "large-ship-guide";
            }
        }

        // Every orientation of one vessel, and which of them the sheet carries
        // mirrored: true is a view drawn in reverse of a painted one. The first
        // picture found for a direction is the one kept.
        public static void DraftShipViews(ShipKind kind, bool toby, Func<string, Sprite> sprite,
            out Sprite[] views, out bool[] flips)
        {
            Sprite[] painted = new Sprite[8];
            bool[] mirrored = new bool[8];
            // The out arrays are the same instances Take writes into. Slots left null are what
            // ViewIndex falls back from.
            views = painted;
            flips = mirrored;
            string sheet = Sheet(kind, toby);

            void Take(int index, string id, bool flip = false)
            {
                // The first write wins, so call order is priority. The later Take(2, "03"),
                // Take(6, "01") and Take(6, "03") fill a slot only when the earlier sheet id was
                // not found.
                if (painted[index] != null) return;
                Sprite found = sprite(sheet + "/" + id);
                if (found == null) return;
                painted[index] = found;
                mirrored[index] = flip;
            }

            // Down, down-east, across and back are drawn for every vessel.
            Take(0, "04");
            // Index 4 reuses the "04" picture mirrored, so its flip is true whenever that sprite
            // is found.
            Take(4, "04", true);
            Take(2, "05");
            Take(6, "06");

            if (toby)
            {
                Take(1, "07");
                Take(3, "07", true);
                Take(5, "02");
                Take(7, "00");
                Take(2, "03");
                Take(6, "01");
                return;
            }

            switch (kind)
            {
                case ShipKind.Fishing:
                    Take(1, "01");
                    Take(3, "02");
                    Take(5, "00", true);
                    Take(7, "00");
                    return;
                case ShipKind.Barge:
                    Take(1, "01");
                    Take(3, "01", true);
                    Take(5, "00");
                    Take(7, "02");
                    return;
                default:
                    Take(1, "01");
                    Take(3, "01", true);
                    Take(5, "02");
                    Take(7, "00");
                    Take(6, "03");
                    return;
            }
        }

        public void Build(Stage0MapPreview map, Func<string, Sprite> draft,
            Sprite seaPainting, Sprite wave, Sprite glow, Material softLine = null, Sprite[] gateShapes = null,
            Material lightCone = null)
        {
            // This must come first, because every Stand and Place below reads view.
            view = map.MapCamera;
            source = map;

            // Remade wholesale, so a rebuild never stacks layers on one another.
            foreach (var layer in layers)
            {
                // Every sprite made here goes through Layer, so it is in this list.
                if (layer != null) UnityEngine.Object.DestroyImmediate(layer.gameObject);
            }
            layers.Clear();
            foreach (var renderer in map.GetComponentsInChildren<Renderer>(true))
            {
                for (int i = 0; i < Blockout.Length; i++)
                {
                    // Names must match whole. Only the renderer is switched off; its object stays.
                    if (renderer.name == Blockout[i]) renderer.enabled = false;
                }
                // The cone's drawn shape shows through only up where the picture is
                // emptiest, so it needs to sit behind it — fragment order is exact
                // over these, local z is not.
                if (renderer.name == "Lighthouse beam")
                {
                    renderer.sortingOrder = BeamOrder;
                    if (lightCone != null) renderer.sharedMaterial = lightCone;
                }
            }
            // Rebuilt the old way, the stroke lanes are destroyed — a second build
            // would then find the list empty while the gates still sit there.
            foreach (var mark in marks)
            {
                if (mark != null) UnityEngine.Object.DestroyImmediate(mark.gameObject);
            }
            marks.Clear();
            foreach (var lane in lanes)
            {
                if (lane != null) UnityEngine.Object.DestroyImmediate(lane.gameObject);
            }
            lanes.Clear();
            buoys.Clear();
            buoyRest.Clear();

            if (softLine != null)
            {
                foreach (var renderer in map.GetComponentsInChildren<LineRenderer>(true))
                {
                    // Only lines named "Exit… frame" become gate bands; "Sea bounds" is hidden
                    // without a replacement. Without softLine none of this runs: frames stay
                    // visible and no lanes or corridor exist.
                    bool gate = renderer.name.StartsWith("Exit") && renderer.name.EndsWith(" frame");
                    if (!gate && renderer.name != "Sea bounds") continue;

                    renderer.enabled = false;
                    if (gate) Gate(renderer, softLine, GateOfFrame(renderer.name));
                }
                PierView harbour = UnityEngine.Object.FindFirstObjectByType<PierView>();
                FloatingDashes corridor = Lane("Toby corridor", PierView.DefaultCorridor, true, CorridorColor, softLine, 0.05f);
                // The corridor is built even with no PierView in the scene; it is just left
                // unattached.
                if (harbour != null) harbour.AttachDashes(corridor);
            }

            sea = Layer("Sea painting", seaPainting, SeaOrder);
            Fit();

            // Foam only along the coast, and only belonging to it.
            if (wave != null)
            {
                // These two labels match RockLayers, so SetRocks hides them along with the rocks.
                // The third keeps the label "Foam" and stays visible.
                Foam(wave, MarineMap.ToWorld(-6.75f, -1.75f, 0f), 2.3f, 0.30f, "West rocks foam");
                Foam(wave, MarineMap.ToWorld(7.15f, 2.10f, 0f), 1.9f, 0.26f, "East rocks foam");
                Foam(wave, MarineMap.ToWorld(8.6f, -8.1f, 0f), 3.4f, 0.24f, "Foam");
            }

            // A long same-colour fall of the lamp on the water.
            SpriteRenderer sheen = Stand("Lamp on the water", glow, MarineMap.ToWorld(8.7f, -6.6f, 0f),
                6.5f, new Vector2(0.5f, 0.5f), ReflectionOrder, new Color(LampLight.r, LampLight.g, LampLight.b, 0.16f));
            sheen.transform.localScale = new Vector3(sheen.transform.localScale.x, sheen.transform.localScale.y * 0.5f, 1f);

            // The pool of light where the lamp is aimed, just over the beam.
            pool = Stand("Light pool", glow, MarineMap.ToWorld(0f, 0f, 0f),
                2.6f, new Vector2(0.5f, 0.5f), BeamOrder + 1, LampLight);
            Follow();
            // Stand throws on a missing draft sprite, which stops the build partway. The next
            // Build still clears whatever was made.
            Stand("West rocks", draft("coast-guide/00"), MarineMap.ToWorld(-6.7f, -1.25f, 0f),
                2.0f, new Vector2(0.5f, 0.78f), Order(-1.25f), Moonlight);
            Stand("East rocks", draft("coast-guide/01"), MarineMap.ToWorld(7.1f, 2.55f, 0f),
                1.7f, new Vector2(0.5f, 0.9f), Order(2.55f), FarStone);
            Stand("Island", draft("coast-guide/03"), MarineMap.LighthouseBase,
                3.1f, new Vector2(0.5f, 0.42f), GroundOrder - 2, Moonlight);
            Stand("Pier boards", draft("coast-guide/02"), MarineMap.Harbour,
                1.9f, new Vector2(0.07f, 0.82f), GroundOrder - 1, Moonlight);
            // The tower climbs off its own painted base rather than off the map's
            // point.
            SpriteRenderer tower = StandBetween("Lighthouse", draft("lighthouse-guide/00"),
                MarineMap.LighthouseBase, MarineMap.Lamp,
                new Vector2(0.5f, 0.94f), new Vector2(0.5f, 0.21f), Order(-7f),
                Color.Lerp(Moonlight, Color.white, 0.35f));

            // The gallery deck, put where the painted railing is on the tower.
            Vector3 gallery = PointOn(tower, new Vector2(0.26f, 0.34f));
            // With widthIsHeight, 0.42 is a height, so the figure's size does not depend on the
            // picture's width.
            Stand("Lanravan on the gallery", draft("lanravan-guide/03"), gallery,
                0.42f, new Vector2(0.5f, 0.985f), Order(-7f) + 1, Moonlight, widthIsHeight: true);

            // Gate glyphs, one per gate, each wearing the colour of its lamp;
            // they bob gently.
            if (gateShapes != null && gateShapes.Length == GateIcons.Length)
            {
                for (int gate = 0; gate < GateIcons.Length; gate++)
                {
                    Vector2 icon = GateIcons[gate];
                    SpriteRenderer buoy = Stand("Gate " + gate, gateShapes[gate], MarineMap.ToWorld(icon.x, icon.y, 0f),
                        0.42f, new Vector2(0.5f, 0.5f), 5, GateColors[gate]);
                    // Lifted off the wake so the cut ribbon above it reads clean.
                    buoy.transform.position += view.transform.up * 0.05f;
                    buoys.Add(buoy);
                    // The rest point is recorded after the 0.05 lift, so the ±0.05 bob runs from
                    // the wake itself up to 0.1 above it.
                    buoyRest.Add(buoy.transform.position);
                }
            }

            // The lamp's own glow, pulled towards the camera.
            Stand("Lamp glow", glow, MarineMap.Lamp, 2.4f, new Vector2(0.5f, 0.5f),
                Order(-7f) + 2, new Color(LampLight.r, LampLight.g, LampLight.b, 0.55f));
            // This relies on the Stand just above being the last entry added to layers, so keep
            // nothing between them. Moving only along -forward brings the glow towards the camera
            // without shifting it on screen.
            layers[layers.Count - 1].transform.position =
                MarineMap.Lamp - view.transform.forward * 0.5f;
            // A rebuild keeps the storm's tint and the night's rocks setting.
            SetStorm(Stormy);
            SetRocks(RocksShown);
        }

        // The sea painting covers the view from behind everything. A square
        // sprite keeps its proportions and washes past left and right.
        public void Fit()
        {
            if (sea == null || view == null || sea.sprite == null) return;

            // With orthographic size 5 at 16:9, height is 10.4 and width is 10.4 × 1.78 × 1.04 ≈
            // 19.2, so the width carries the 4% margin twice. A 10 × 10 sprite then scales by 1.92
            // on both axes and overshoots top and bottom.
            float height = view.orthographicSize * 2f * 1.04f;
            float width = Mathf.Max(height * view.aspect, 1f) * 1.04f;
            Vector2 size = sea.sprite.bounds.size;
            float cover = Mathf.Max(width / size.x, height / size.y);
            sea.transform.rotation = view.transform.rotation;
            // At 90% of the far clip, the sea stays inside the frustum but behind every other
            // layer.
            sea.transform.position = view.transform.position + view.transform.forward * (view.farClipPlane * 0.9f);
            sea.transform.localScale = new Vector3(cover, cover, 1f);

            Follow();
        }

        // The pool walks where the lamp is pointed, growing with the distance
        // from the lamp within fixed bounds.
        void Follow()
        {
            // During Build, Fit calls this before the new pool exists. The old pool is already
            // destroyed, and Unity's null test is true for it, so the call returns here.
            if (pool == null || source == null) return;

            Vector3 aim = source.AimPoint;
            // A lamp-to-aim distance of 10 gives a 2-unit pool. A distance of 30 would give 6 but
            // is held at 3.4, and anything under 4.5 is held at 0.9.
            float reach = Mathf.Clamp(Vector3.Distance(MarineMap.Lamp, aim) * 0.20f, 0.9f, 3.4f);
            float square = reach / Mathf.Max(pool.sprite.bounds.size.x, 0.001f);
            pool.transform.rotation = view.transform.rotation;
            pool.transform.localScale = new Vector3(square, square * 0.5f, 1f);
            pool.transform.position = aim;
            // Dim with the lamp turned down; cut to nothing when it goes out.
            Color ray = LampLight;
            // BeamStrength 0 leaves the pool fully transparent.
            ray.a = 0.22f * source.BeamStrength;
            pool.color = ray;
        }

        void LateUpdate()
        {
            // The view can move, so the sea is refit every frame, not once.
            Fit();

            // Each marker drifts on its own phase, so they never bob in step.
            for (int i = 0; i < buoys.Count && i < buoyRest.Count; i++)
            {
                if (buoys[i] == null) continue;
                // At 1.4 rad/s one cycle takes about 4.5 s. The 1.9 rad gap between neighbours
                // keeps the markers out of step.
                float phase = Time.time * 1.4f + i * 1.9f;
                // Position is set absolutely from the rest point every frame, so any other move of
                // a marker is overwritten.
                buoys[i].transform.position = buoyRest[i] + view.transform.up * (0.05f * Mathf.Sin(phase));
            }
        }

        // The rocks are decorations, never routes: switching them off must not
        // touch a single pixel of the lane or the tint.
        public bool RocksShown { get; private set; } = true;

        public void SetRocks(bool shown)
        {
            RocksShown = shown;
            foreach (var label in RockLayers)
            {
                SpriteRenderer layer = Find(label);
                if (layer != null) layer.enabled = shown;
            }
        }

        // Storm is a colour: the water goes slate, everything else holds its own.
        public bool Stormy { get; private set; }
        public Color SeaTint { get { return sea != null ? sea.color : Color.clear; } }

        public void SetStorm(bool storm)
        {
            Stormy = storm;
            // White leaves the painting untinted, since the sprite colour multiplies.
            if (sea != null) sea.color = storm ? StormSea : Color.white;
        }

        // The water is a map layer, not a backdrop: if it does not fill the view
        // at any camera angle, the look is one scroll away from falling apart.
        public bool SeaCovers()
        {
            if (sea == null || view == null) return false;
            Fit();
            Vector3 scale = Vector3.Scale(sea.sprite.bounds.size, sea.transform.localScale);
            // This compares without Fit's 4% margins, so a freshly fitted sea passes with room to
            // spare.
            return scale.x >= view.orthographicSize * 2f * view.aspect
                && scale.y >= view.orthographicSize * 2f;
        }

        // A soft band along the tinted frame, inside it — gates are for choosing,
        // never walls. The frame's page-space corners give the axis-aligned box.
        void Gate(LineRenderer frame, Material material, int index)
        {
            Vector3[] corners = new Vector3[frame.positionCount];
            frame.GetPositions(corners);
            if (corners.Length < 4) return;

            // Corners 0 and 2 are taken as opposite corners of the frame. A frame with fewer than
            // four points gets no band.
            Vector2 first = MarineMap.ToMap(corners[0]);
            Vector2 third = MarineMap.ToMap(corners[2]);
            float west = Mathf.Min(first.x, third.x);
            float east = Mathf.Max(first.x, third.x);
            float south = Mathf.Min(first.y, third.y);
            float north = Mathf.Max(first.y, third.y);

            // Inside the water, on the gate's edge on the harbour side.
            Vector2[] band = west <= -9.6f
                ? new[] { new Vector2(east, south), new Vector2(east, north) }
                : south <= -7.6f
                    ? new[] { new Vector2(west, north), new Vector2(east, north) }
                    : new[] { new Vector2(west, south), new Vector2(east, south) };

            // An unrecognised frame (index -1) takes GateColor. Alpha is forced to 0.90 either
            // way.
            Color tint = index >= 0 ? GateColors[index] : GateColor;
            tint.a = 0.90f;
            // GateLines finds these lanes by the "Gate" prefix of this name.
            Lane("Gate line " + index, band, false, tint, material, 0.08f);
        }

        // The one builder behind the gate lines and the corridor.
        FloatingDashes Lane(string label, Vector2[] path, bool closed, Color tint, Material material, float width)
        {
            GameObject host = new GameObject(label, typeof(MeshFilter), typeof(MeshRenderer), typeof(FloatingDashes));
            host.transform.SetParent(transform, false);
            FloatingDashes lane = host.GetComponent<FloatingDashes>();
            lane.Configure(path, closed, tint, material, LaneOrder, width);
            lanes.Add(lane);
            return lane;
        }

        void Foam(Sprite wave, Vector3 point, float width, float alpha, string label = "Foam")
        {
            SpriteRenderer foam = Stand(label, wave, point, width, new Vector2(0.5f, 0.5f),
                WaveOrder, new Color(1f, 1f, 1f, alpha));
            foam.transform.localScale = new Vector3(foam.transform.localScale.x,
                foam.transform.localScale.y * 0.55f, 1f);
        }

        SpriteRenderer Layer(string label, Sprite sprite, int order)
        {
            GameObject host = new GameObject(label, typeof(SpriteRenderer));
            host.transform.SetParent(transform, false);
            SpriteRenderer item = host.GetComponent<SpriteRenderer>();
            item.sprite = sprite;
            item.sortingOrder = order;
            layers.Add(item);
            return item;
        }

        // Stands a sprite at a point by its anchor, facing the view.
        SpriteRenderer Stand(string label, Sprite sprite, Vector3 point, float width,
            Vector2 anchor, int order, Color tint, bool flip = false,
            bool widthIsHeight = false)
        {
            if (sprite == null) throw new InvalidOperationException("Draft sprite for " + label + " is missing.");

            SpriteRenderer item = Layer(label, sprite, order);
            Vector2 size = sprite.bounds.size;
            float scale = widthIsHeight ? width / size.y : width / size.x;

            Place(item, point, scale, anchor, flip);
            item.color = tint;
            return item;
        }

        // Scaled so the ground anchor sits on the ground point and the top
        // anchor reaches the top point.
        SpriteRenderer StandBetween(string label, Sprite sprite,
            Vector3 ground, Vector3 top,
            Vector2 groundAnchor, Vector2 topAnchor,
            int order, Color tint)
        {
            if (sprite == null) throw new InvalidOperationException("Draft sprite for " + label + " is missing.");

            SpriteRenderer item = Layer(label, sprite, order);
            Vector3 up = view.transform.up;
            // Only the component along the view's up counts, so a sideways offset between the two
            // points changes nothing.
            float height = Vector3.Dot(top - ground, up);
            // The ground anchor must sit lower on the sprite than the top anchor, with a larger y.
            // Otherwise the span is zero or negative, clamps to 0.001, and the scale blows up.
            // With anchors 0.94 and 0.21, 73% of the sprite's height spans base to lamp.
            float spriteHeight = (groundAnchor.y - topAnchor.y) * sprite.bounds.size.y;
            Place(item, ground, height / Mathf.Max(spriteHeight, 0.001f), groundAnchor, false);
            item.color = tint;
            return item;
        }

        void Place(SpriteRenderer item, Vector3 point, float scale, Vector2 anchor, bool flip)
        {
            Transform t = item.transform;
            t.rotation = view.transform.rotation;
            t.localScale = new Vector3(scale, scale, 1f);
            item.flipX = flip;

            Vector3 foot = Local(item.sprite, anchor, flip) * scale;
            Vector3 right = view.transform.right;
            Vector3 up = view.transform.up;
            // Subtracting the anchor's offset lands that anchor, not the pivot, on the point.
            // Right and up are the view's because the sprite was just turned to face it.
            t.position = point - right * foot.x - up * foot.y;
        }

        public Vector3 PointOn(SpriteRenderer item, Vector2 anchor)
        {
            // Place always applies a uniform scale, so y stands for both axes.
            Vector3 local = Local(item.sprite, anchor, item.flipX) * item.transform.localScale.y;
            Vector3 right = view.transform.right;
            Vector3 up = view.transform.up;
            return item.transform.position + right * local.x + up * local.y;
        }

        static Vector3 Local(Sprite sprite, Vector2 anchor, bool flip)
        {
            Bounds bounds = sprite.bounds;
            float x = Mathf.Lerp(bounds.min.x, bounds.max.x, flip ? 1f - anchor.x : anchor.x);
            // Anchor y runs from 0 at the top to 1 at the bottom, and x from 0 at the left. When
            // flipped, x is mirrored so the anchor follows the picture.
            float y = Mathf.Lerp(bounds.max.y, bounds.min.y, anchor.y);
            return new Vector3(x, y, 0f);
        }
    }
}
