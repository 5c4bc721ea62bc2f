/*
 * Draws a storm over the harbour map once Configure has built two mesh children, a full-screen
 * flash image and a looping audio source. SetActive turns everything on or off and seeds the drop
 * and haze arrays the first time it is turned on. While the storm is active, LateUpdate passes
 * frame time to Advance. Advance moves drops and haze patches in map-plane coordinates, rebuilds
 * both meshes through MarineMap.ToWorld, and runs the lightning fade and its countdown.
 * ApplySettings scales the hiss and can switch flashes off.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Lanravan
{
    /// <summary>
    /// The storm over the night harbour: rain streaks, drifting patches of
    /// haze, a lightning flash over the screen now and then, and a looping
    /// rain hiss. The rain and the haze are each a single mesh with
    /// per-vertex colours.
    /// </summary>
    public sealed class StormView : MonoBehaviour
    {
        /// <summary>
        /// Sizes the meshes: 260 drops give 1040 rain vertices, and 8 patches of 14 sides give 120
        /// haze vertices and 336 triangle indices.
        /// </summary>
        const int Drops = 260;
        const int Patches = 8;
        const int PatchSides = 14;
        /// <summary>
        /// The flash rises linearly over 0.08 s to an alpha of 0.2, then fades linearly over 0.45
        /// s, so one flash lasts 0.53 s.
        /// </summary>
        const float FlashRise = 0.08f;
        const float FlashFade = 0.45f;
        const float FlashPeak = 0.2f;
        /// <summary>
        /// Drift per unit of fall speed along map x and y; drops move along it at their own fall
        /// speed, and haze patches at 0.6 of it, about (0.21, -0.072) per second.
        /// </summary>
        static readonly Vector2 Wind = new Vector2(0.35f, -0.12f);

        [SerializeField] MeshFilter rainFilter;
        [SerializeField] MeshFilter fogFilter;
        [SerializeField] MeshRenderer rainRenderer;
        [SerializeField] MeshRenderer fogRenderer;
        [SerializeField] Image flash;
        [SerializeField] AudioSource hiss;
        [SerializeField] float hissLevel = 0.12f;

        [SerializeField] NightArt art;
        [SerializeField] Camera view;

        // Drop positions live in the map's plane coordinates and are
        // converted to world space each time the mesh is rebuilt.
        Mesh rain;
        Mesh fog;
        Vector3[] drops;
        float[] dropSpeed;
        Vector2[] patchCentre;
        float[] patchRadius;
        /// <summary>
        /// Fixed seed; Seed resets it, so the first drop layout, drop speeds and haze patches are
        /// the same every time.
        /// </summary>
        System.Random random = new System.Random(4);

        float flashClock = -1f;
        float flashTimer;
        /// <summary>
        /// Seconds of storm, counted in flashTimer, before the next flash starts; SetActive resets
        /// it to 6.
        /// </summary>
        float nextFlash;
        float volume = 0.8f;
        bool flashesEnabled = true;

        public bool Active { get; private set; }

        /// <summary>Freezes the drift while set.</summary>
        public bool Paused { get; set; }
        public int Flashes { get; private set; }
        public float FlashAlpha =>
            flash != null ? flash.color.a : 0f;

        public bool RainVisible => rainRenderer != null && rainRenderer.enabled;
        public int RainOrder => rainRenderer != null ? rainRenderer.sortingOrder : 0;
        public bool FogVisible => fogRenderer != null && fogRenderer.enabled;
        public bool FlashesEnabled => flashesEnabled;

        public void AttachArt(NightArt painting)
        {
            art = painting;
            if (art != null)
                art.SetStorm(Active);
        }

        public void Configure(
            Camera camera,
            Material rainMaterial,
            Material fogMaterial,
            Transform overlay)
        {
            view = camera;
            rainFilter = Layer("Storm rain", rainMaterial, out rainRenderer);
            fogFilter = Layer("Storm haze", fogMaterial, out fogRenderer);

            var go = new GameObject("Storm flash", typeof(RectTransform), typeof(Image));
            // Written in full because inside this class the name Layer resolves to the Layer
            // method below.
            go.layer = Lanravan.Layer.UI;
            flash = go.GetComponent<Image>();
            flash.transform.SetParent(overlay, false);
            // As the first sibling the flash draws behind the overlay's other children, and with
            // raycastTarget off it never takes clicks.
            flash.transform.SetAsFirstSibling();
            var rtf = flash.rectTransform;
            rtf.anchorMin = Vector2.zero;
            rtf.anchorMax = Vector2.one;
            rtf.offsetMin = rtf.offsetMax = Vector2.zero;
            flash.color = new Color(0.92f, 0.95f, 1f, 0f);
            flash.raycastTarget = false;

            hiss = gameObject.AddComponent<AudioSource>();
            hiss.playOnAwake = false;
            hiss.loop = true;

            SetActive(false);
        }

        /// <summary>Silences the rain loop for good.</summary>
        public void MuteHiss()
        {
            // Later SetActive and ApplySettings calls multiply the volume by this zero, so the
            // hiss stays silent.
            hissLevel = 0f;
            if (hiss != null) hiss.volume = 0f;
        }

        public void SetActive(bool active)
        {
            Active = active;
            // Needs the renderers and filters from Configure or the inspector; the arrays and
            // meshes are built only on the first activation.
            if (active && drops == null) Seed();
            rainRenderer.enabled = active;
            fogRenderer.enabled = active;
            if (art != null) art.SetStorm(active);
            if (!active) SetFlash(0f);
            // Every switch cancels a running flash and restarts the countdown, so the first flash
            // comes 6 seconds after the storm is turned on.
            flashClock = -1f;
            flashTimer = 0f;
            nextFlash = 6f;

            if (hiss == null) return;
            // Outside play mode the hiss clip is neither built nor played; in play mode the noise
            // clip is built once, the first time it is needed.
            if (active && Application.isPlaying)
            {
                if (hiss.clip == null) hiss.clip = Hiss();
                hiss.volume = hissLevel * volume;
                if (!hiss.isPlaying) hiss.Play();
            }
            else if (hiss.isPlaying)
            {
                hiss.Stop();
            }
        }

        public void ApplySettings(GameSettings settings)
        {
            flashesEnabled = settings.Flashes;
            // Effects is read as a percentage: 50 gives 0.5, so the default hiss level of 0.12
            // plays at 0.06.
            volume = settings.Effects / 100f;
            if (hiss != null) hiss.volume = hissLevel * volume;
            // Turning flashes off also cuts a flash already on screen; while they are off, the
            // countdown does not advance.
            if (!flashesEnabled)
            {
                flashClock = -1f;
                SetFlash(0f);
            }
        }

        void LateUpdate()
        {
            // While Paused, a time step of zero is passed, so nothing moves, but the meshes are
            // still rebuilt and keep facing the camera.
            if (Active) Advance(Paused ? 0f : Time.deltaTime);
        }

        /// <summary>One step of weather. Public so the state can be driven
        /// and inspected without a frame loop.</summary>
        public void Advance(float dt)
        {
            if (!Active) return;
            if (drops == null) Seed();

            for (int i = 0; i < Drops; i++)
            {
                var p = drops[i];
                // z is height above the plane; a drop falling at speed 5 from height 6 takes 1.2 s
                // to land and moves 2.1 along x on the way.
                p.z -= dropSpeed[i] * dt;
                p.x += Wind.x * dropSpeed[i] * dt;
                p.y += Wind.y * dropSpeed[i] * dt;
                // A drop that falls below the plane is replaced at height 6 to 7 with a new
                // position, but it keeps its old speed.
                if (p.z < 0f) p = NewDrop(top: true);
                drops[i] = p;
            }
            for (int i = 0; i < Patches; i++)
            {
                patchCentre[i] += Wind * 0.6f * dt;
                // A patch that has fully passed the right or bottom bound is wrapped back to the
                // opposite side, placed one radius beyond it.
                if (patchCentre[i].x - patchRadius[i] > 12f) patchCentre[i].x = -10f - patchRadius[i];
                if (patchCentre[i].y + patchRadius[i] < -10f) patchCentre[i].y = 7.5f + patchRadius[i];
            }

            BuildRain();
            BuildFog();

            // Lightning: a quick bright flash, rare and on a seeded schedule.
            if (flashClock >= 0f)
            {
                flashClock += dt;
                // At 0.04 s alpha is 0.2 × 0.04 / 0.08 = 0.1; at 0.305 s it is 0.2 × (1 − 0.225 /
                // 0.45) = 0.1 on the way down.
                float a = flashClock < FlashRise
                    ? FlashPeak * flashClock / FlashRise
                    : FlashPeak * Mathf.Max(
                        0f,
                        1f - (flashClock - FlashRise) / FlashFade);
                SetFlash(a);
                if (flashClock >= FlashRise + FlashFade)
                {
                    flashClock = -1f;
                    SetFlash(0f);
                }
            }
            else if (flashesEnabled)
            {
                flashTimer += dt;
                if (flashTimer >= nextFlash)
                {
                    flashTimer = 0f;
                    // A flash every nine to sixteen seconds of storm: rare
                    // enough to stay an event, frequent enough to be seen.
                    nextFlash = 9f + (float)random.NextDouble() * 7f;
                    flashClock = 0f;
                    Flashes++;
                }
            }
        }

        void Seed()
        {
            random = new System.Random(4);
            drops = new Vector3[Drops];
            dropSpeed = new float[Drops];
            for (int i = 0; i < Drops; i++)
            {
                drops[i] = NewDrop(top: false);
                // Fall speed of 5 to 8 units per second, which the drop keeps through every
                // respawn.
                dropSpeed[i] = 5f + (float)random.NextDouble() * 3f;
            }
            patchCentre = new Vector2[Patches];
            patchRadius = new float[Patches];
            for (int i = 0; i < Patches; i++)
            {
                patchCentre[i] = new Vector2(
                    Mathf.Lerp(MarineMap.MinX, MarineMap.MaxX, (float)random.NextDouble()),
                    Mathf.Lerp(MarineMap.MinZ, MarineMap.MaxZ, (float)random.NextDouble()));
                patchRadius[i] = 2.6f + (float)random.NextDouble() * 2.4f;
            }
            rain = new Mesh { name = "Storm rain" };
            fog = new Mesh { name = "Storm haze" };
            rainFilter.sharedMesh = rain;
            fogFilter.sharedMesh = fog;
        }

        Vector3 NewDrop(bool top)
        {
            // x spans −13 to 11 and y −8 to 10.5; a top drop starts at height 6 to 7, and a seeded
            // drop anywhere from 0 to 6, so the sky is full from the first frame.
            return new Vector3(
                Mathf.Lerp(-13f, 11f, (float)random.NextDouble()),
                Mathf.Lerp(-8f, 10.5f, (float)random.NextDouble()),
                top ? 6f + (float)random.NextDouble() : (float)random.NextDouble() * 6f);
        }

        void BuildRain()
        {
            // One quad per drop, each VERTEX carrying its own colour: the
            // whole rain is this one mesh.
            var v = new Vector3[Drops * 4];
            var c = new Color[Drops * 4];
            var t = new int[Drops * 6];
            // Streaks are widened along the camera's right vector, 0.024 units across, so they
            // face the viewer; without a camera the world x axis is used.
            Vector3 right = view != null ? view.transform.right : Vector3.right;
            var half = right * 0.012f;
            var head = new Color(0.75f, 0.85f, 0.95f, 0f);
            var tail = new Color(0.75f, 0.85f, 0.95f, 0.32f);
            for (int i = 0; i < Drops; i++)
            {
                var d = drops[i];
                var from = MarineMap.ToWorld(d.x, d.y, d.z);
                // The streak's far end sits 0.35 higher and upwind. It is fully transparent while
                // the drop end has alpha 0.32, so each streak fades toward its top.
                var to = MarineMap.ToWorld(
                    d.x - Wind.x * 0.35f,
                    d.y - Wind.y * 0.35f,
                    d.z + 0.35f);
                int vi = i * 4, ti = i * 6;
                v[vi] = to - half; v[vi + 1] = to + half;
                v[vi + 2] = from + half; v[vi + 3] = from - half;
                c[vi] = c[vi + 1] = head; c[vi + 2] = c[vi + 3] = tail;
                t[ti] = vi; t[ti + 1] = vi + 1; t[ti + 2] = vi + 2;
                t[ti + 3] = vi; t[ti + 4] = vi + 2; t[ti + 5] = vi + 3;
            }
            rain.Clear();
            rain.vertices = v;
            rain.colors = c;
            rain.triangles = t;
            rain.RecalculateBounds();
        }

        /// <summary>The haze is one mesh of eight fans: the centre at full
        /// weight, the rim faded to nothing.</summary>
        void BuildFog()
        {
            int per = PatchSides + 1;
            var v = new Vector3[Patches * per];
            var c = new Color[Patches * per];
            var t = new int[Patches * PatchSides * 3];
            var centreColor = new Color(0.55f, 0.62f, 0.66f, 0.13f);
            var rimColor = new Color(0.55f, 0.62f, 0.66f, 0f);
            for (int p = 0; p < Patches; p++)
            {
                int vo = p * per, to = p * PatchSides * 3;
                var centre = patchCentre[p];
                v[vo] = MarineMap.ToWorld(centre.x, centre.y, 0.025f);
                c[vo] = centreColor;
                for (int s = 0; s < PatchSides; s++)
                {
                    float angle = s * Mathf.PI * 2f / PatchSides;
                    // Three lobes around the rim, so a patch is not a
                    // perfect ellipse.
                    float radius = patchRadius[p] * (1f + 0.18f * Mathf.Sin(angle * 3f + p));
                    // The haze is squashed to 0.7 along map y and lies at height 0.025, just above
                    // the plane.
                    v[vo + 1 + s] = MarineMap.ToWorld(
                        centre.x + Mathf.Cos(angle) * radius,
                        centre.y + Mathf.Sin(angle) * radius * 0.7f,
                        0.025f);
                    c[vo + 1 + s] = rimColor;
                    // Each fan triangle joins the centre, the next rim vertex and this one; the
                    // modulo closes the ring by joining the last side back to rim vertex 0.
                    t[to + s * 3] = vo;
                    t[to + s * 3 + 1] = vo + 1 + (s + 1) % PatchSides;
                    t[to + s * 3 + 2] = vo + 1 + s;
                }
            }
            fog.Clear();
            fog.vertices = v;
            fog.colors = c;
            fog.triangles = t;
            fog.RecalculateBounds();
        }

        void SetFlash(float alpha)
        {
            if (flash == null) return;
            var col = flash.color;
            col.a = alpha;
            flash.color = col;
            // Below an alpha of 0.001 the image is disabled, so a fully faded flash is switched
            // off rather than drawn transparent.
            flash.enabled = alpha > 0.001f;
        }

        MeshFilter Layer(string label, Material material, out MeshRenderer renderer)
        {
            var go = new GameObject(label, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(transform, false);
            renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Weather casts nothing and takes no shadow.
            renderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return go.GetComponent<MeshFilter>();
        }

        /// <summary>Rain as a soft noise bed, generated at runtime.</summary>
        static AudioClip Hiss()
        {
            // 44100 samples played at 22050 Hz make a two-second loop.
            var samples = new float[44100];
            var r = new System.Random(7);
            float last = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                // A one-pole low-pass filter: each sample moves a quarter of the way toward fresh
                // white noise, which softens the hiss, and is then halved; seed 7 makes the clip
                // the same every time.
                last += ((float)r.NextDouble() * 2f - 1f - last) * 0.25f;
                samples[i] = last * 0.5f;
            }
            var clip = AudioClip.Create("Storm rain", samples.Length, 1, 22050, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
