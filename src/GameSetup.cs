/*
 * Assembles the whole game scene in code and returns the process exit code from Player.Run on it.
 * Build fetches the map's camera first, because every canvas and view takes that one camera. Build
 * then makes the night canvas and its views, the ship templates and pool, the art, storm, voices,
 * sound and screens, and last the director, flow and demo that tie them together. Placeholder art
 * comes from one cache of blank sprites keyed by name, and audio from silent clips sized by
 * duration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Lanravan
{
    /// <summary>
    /// The game's start: builds the scene that the editor's setup task used to build and hands it
    /// to the player. Everything is made under an inactive root, configured and wired, and the
    /// root is activated last, so every Awake finds its references as in a loaded scene.
    ///
    /// The art and the recordings are missing: every sprite asked for is a blank placeholder and
    /// every voice line and sound cue a silent clip named by its id or cue.
    /// </summary>
    public static class GameSetup
    {
        public static int Main(string[] args)
        {
            // Int-returning Main makes Player.Run's result the process exit code.
            return Player.Run(Build());
        }

        /// <summary>
        /// Keyed by name, so asking twice for "glow" returns the same sprite; an entry that
        /// compares null, as a destroyed Unity object does, is made afresh.
        /// </summary>
        static readonly Dictionary<string, Sprite> blanks = new Dictionary<string, Sprite>();
        /// <summary>
        /// Made on first use; every blank sprite is cut from this one 64 × 64 texture.
        /// </summary>
        static Texture2D blankTexture;

        /// <summary>A blank placeholder sprite, one per name asked for.</summary>
        public static Sprite Blank(string name)
        {
            if (blanks.TryGetValue(name, out Sprite sprite) && sprite != null) return sprite;
            if (blankTexture == null) blankTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // At 100 pixels per unit a blank is 0.64 world units square, pivoted at its centre.
            sprite = Sprite.Create(blankTexture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100);
            sprite.name = name;
            blanks[name] = sprite;
            return sprite;
        }

        /// <summary>A silent clip, named by its id or cue.</summary>
        static AudioClip Silent(string name, float seconds)
        {
            const int rate = 8000;
            // Mono at 8000 Hz with at least one sample: 0.1 s gives 800 samples, and zero or
            // negative seconds give a one-sample clip.
            return AudioClip.Create(name, Mathf.Max(1, Mathf.RoundToInt(seconds * rate)), 1, rate, false);
        }

        public static GameObject Build()
        {
            var root = new GameObject("Lanravan");
            root.SetActive(false);
            // One material instance is passed to every view and ship below that draws lines or
            // sprites.
            Material plain = new Material(Shader.Find("Sprites/Default"));

            var map = Add<Stage0MapPreview>(root, "Map");
            map.EnsureGeometry();
            // Read only after EnsureGeometry, and this one camera is handed to each canvas and
            // view that takes a camera.
            Camera camera = map.MapCamera;
            Add<EventSystem>(root, "Event system");

            // The night's screen-space canvas: gauges, labels, the pier and the dawn card.
            var nightCanvas = Add<Canvas>(root, "Night canvas", typeof(RectTransform));
            nightCanvas.gameObject.layer = Layer.UI;
            nightCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            nightCanvas.worldCamera = camera;
            // Farther from the camera and sorted lower than the novel's canvas (0.4, order 70), so
            // the story covers these gauges.
            nightCanvas.planeDistance = 0.6f;
            nightCanvas.sortingOrder = 20;
            var scaler = nightCanvas.gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            nightCanvas.gameObject.AddComponent<GraphicRaycaster>();

            var overlay = Add<NightOverlay>(root, "Night overlay", typeof(RectTransform));
            overlay.Configure(nightCanvas);
            // Added to the overlay's own GameObject because PierView.Configure takes its status
            // label from the NightOverlay there, so overlay.Configure must run first.
            var pier = overlay.gameObject.AddComponent<PierView>();
            pier.Configure(nightCanvas, plain);
            var entries = Add<EntryWarningsView>(root, "Entry warnings");
            entries.Configure(nightCanvas, overlay.transform, plain, plain, null);
            // Called once the pier and the entry warnings both exist.
            overlay.Attach(pier, entries);
            var hud = Add<GameplayHud>(root, "Gameplay HUD", typeof(RectTransform));
            hud.Configure(nightCanvas);
            var gauges = Add<NightHud>(root, "Night HUD", typeof(RectTransform));
            gauges.Configure(nightCanvas);
            var preview = Add<CoursePreview>(root, "Course preview");
            preview.Configure(plain);
            var result = Add<ResultView>(root, "Result");
            result.Configure(overlay.transform);

            // The ship templates: fishing, barge, large and Toby, kept asleep as prefabs are.
            var templates = new GameObject("Ship templates");
            templates.transform.SetParent(root.transform, false);
            templates.SetActive(false);
            // The four gate sprites are shared by every ship and by the night art.
            var shapes = new[] { Blank("gate/0"), Blank("gate/1"), Blank("gate/2"), Blank("gate/3") };
            // Each call makes its own ShipTypeData, so no two ships share one. Blank is the sprite
            // source for the drafted views.
            ShipActor Ship(Transform parent, string label, int id, ShipKind kind, bool toby, Vector2 start, float heading)
            {
                var actor = Add<ShipActor>(parent.gameObject, label);
                var data = ScriptableObject.CreateInstance<ShipTypeData>();
                data.SetDefaults(kind);
                actor.Configure(id, data, start, heading, plain);
                NightArt.DraftShipViews(kind, toby, Blank, out Sprite[] views, out bool[] flips);
                actor.SetArt(views, flips);
                actor.SetGateMarks(shapes, Blank("gate-glow"));
                actor.AttachMarkers(new GameObject("Markers").transform);
                return actor;
            }
            var pool = Add<ShipViewPool>(root, "Ship views");
            // Templates all take id 0 at the origin facing 0. Toby is a Barge whose art is drafted
            // with the toby flag set.
            pool.Configure(new[]
            {
                Ship(templates.transform, "Fishing", 0, ShipKind.Fishing, false, Vector2.zero, 0),
                Ship(templates.transform, "Barge", 0, ShipKind.Barge, false, Vector2.zero, 0),
                Ship(templates.transform, "Large", 0, ShipKind.Large, false, Vector2.zero, 0),
                Ship(templates.transform, "Toby", 0, ShipKind.Barge, true, Vector2.zero, 0),
            });

            var art = Add<NightArt>(root, "Night art");
            art.Build(map, Blank, Blank("sea-painting"), Blank("wave"), Blank("glow"), plain, shapes, plain);
            // Must follow art.Build, since the dashes are its corridor; from here the pier's plain
            // frame stays hidden.
            pier.AttachDashes(art.Corridor);
            var storm = Add<StormView>(root, "Storm");
            storm.Configure(camera, plain, plain, overlay.transform);
            storm.AttachArt(art);

            // The voices: the registry ships beside the game, each line with a silent clip.
            string registry = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "VoiceLines.json"));
            var ids = new List<string>();
            var clips = new List<AudioClip>();
            var faces = new List<string>();
            // ids and clips stay parallel by index. Faces keeps each portrait once, in the order
            // first seen.
            foreach (VoiceLine line in VoiceLines.Parse(registry))
            {
                ids.Add(line.id);
                clips.Add(Silent(line.id, VoiceLines.ReadingSeconds(line.text)));
                if (!faces.Contains(line.portrait)) faces.Add(line.portrait);
            }
            var dialogue = Add<Dialogue>(root, "Dialogue");
            var view = Add<DialogueView>(root, "Talk strip", typeof(RectTransform));
            view.Configure(camera);
            var near = Add<AudioSource>(dialogue.gameObject, "Near voice");
            var air = Add<AudioSource>(dialogue.gameObject, "Radio voice");
            // With playOnAwake off, activating the root does not start either voice.
            near.playOnAwake = air.playOnAwake = false;
            // The same registry text goes in as a TextAsset. Each face name is paired with its
            // blank sprite at the same index.
            dialogue.Configure(new TextAsset(registry), ids.ToArray(), clips.ToArray(), faces.ToArray(),
                faces.ConvertAll(Blank).ToArray(), view, near, air, Silent("radio-click", 0.1f));

            var cues = new List<string> { "day-theme", "night-theme", "storm-layer", "ending-theme" };
            cues.AddRange(Stage4ScenarioChecks.Effects);
            var sound = Add<SoundDirector>(root, "Sound");
            // Names ending "-theme" or "-layer" get 60 s of silence and effects 1 s, so
            // "storm-layer" holds 480000 samples.
            sound.Configure(camera, cues.ToArray(), cues.ConvertAll(cue => Silent(cue, cue.EndsWith("-theme") || cue.EndsWith("-layer") ? 60f : 1f)).ToArray(), dialogue);

            var screens = Add<ScreensView>(root, "Screens", typeof(RectTransform));
            screens.Configure(camera, Blank, Blank("ending"), Blank("menu"));
            screens.SetCalendarArt(Blank("calendar/sheet"), Blank("calendar/stroke-a"), Blank("calendar/stroke-b"), Blank("calendar/ring"));
            screens.AttachDialogue(dialogue);
            screens.Ending.SetCreditsArt(Blank("credits"));
            var novel = Add<NovelView>(root, "Novel", typeof(RectTransform));
            novel.Configure(camera, dialogue);

            var director = Add<NightDirector>(root, "Night director");
            director.Configure(1, map, pool, overlay, gauges, hud, preview);
            director.AttachPresentation(result);
            director.AttachDialogue(dialogue);
            director.AttachSound(sound);
            director.AttachStorm(storm);
            // The result card's buttons drive the director directly.
            result.Retry.onClick.AddListener(director.Restart);
            result.Next.onClick.AddListener(director.ContinueAfterDawn);

            var flow = Add<GameFlow>(root, "Game flow");
            flow.Configure(director, screens, gauges, map);
            flow.AttachDialogue(dialogue);
            flow.AttachNovel(novel);
            flow.AttachSound(sound);

            // The stage 1 demo sleeps in this scene: its three ships are set so that, left alone,
            // two of them collide, and steered, all three reach their gates.
            var demo = Add<Stage1Demo>(root, "Stage 1 demo");
            demo.Configure(map, new[]
            {
                Ship(demo.transform, "Demo fishing", 101, ShipKind.Fishing, false, new Vector2(-9, 2), 0),
                Ship(demo.transform, "Demo tanker", 102, ShipKind.Barge, false, new Vector2(3, 2), 180),
                Ship(demo.transform, "Demo large", 103, ShipKind.Large, false, new Vector2(-3, -4), 90),
            }, hud, preview);
            // Set after Configure, so the demo is built fully but starts dormant.
            demo.Dormant = true;
            Add<Stage0SmokeCheck>(root, "Smoke check");

            root.SetActive(true);
            return root;
        }

        /// <summary>
        /// Shared builder for every component in the scene.
        /// </summary>
        static T Add<T>(GameObject parent, string label, params Type[] extra) where T : Component
        {
            var host = new GameObject(label, extra);
            // Parented before AddComponent. A child of the inactive root is inactive in the
            // hierarchy, so T's Awake waits for the root to be switched on. worldPositionStays
            // false keeps local values as set.
            host.transform.SetParent(parent.transform, false);
            return host.AddComponent<T>();
        }
    }
}
