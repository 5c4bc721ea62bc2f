/*
 * Configure builds the child sources, SetMood picks the music cue and starts the beds, and Mix
 * eases every volume toward its target. Mix runs each frame from Update, and immediately with zero
 * time after a settings or mood change. Music alternates between two sources, so one fades in
 * while the other fades out and is stopped once. Effects rotate through a fixed ring of sources,
 * each with filters set from the sound's height on screen. The name-to-clip lookup is built lazily
 * from two parallel arrays.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lanravan
{
    /// <summary>
    /// The ship's sound. Two music sources crossfade between the day, night and
    /// ending themes, with a storm layer above them. Looping beds of sea, lamp
    /// flame, wind and rain sit underneath, and a pool of sources plays placed
    /// effects. Clips are looked up by cue name, and everything ducks under
    /// spoken dialogue.
    /// </summary>
    public sealed class SoundDirector : MonoBehaviour
    {
        /// <summary>
        /// Configure creates this many effect sources; Shot reuses them in turn, so a ninth
        /// overlapping effect stops the one started eight effects earlier.
        /// </summary>
        const int Voices = 8;
        /// <summary>
        /// Seconds for fade to climb from 0 to 1 in Mix; a dt of 0.4 adds 0.25.
        /// </summary>
        const float Crossfade = 1.6f;

        [SerializeField] Camera seaCamera;
        [SerializeField] Dialogue dialogue;
        [SerializeField] string[] clipNames = new string[0];
        [SerializeField] AudioClip[] clips = new AudioClip[0];
        [SerializeField] AudioSource musicA, musicB, stormLayer, sea, flame, wind,
                                     rain, ui;
        [SerializeField] AudioSource[] shots = new AudioSource[0];

        System.Collections.Generic.Dictionary<string, AudioClip> byName;
        float musicVolume = 0.8f, effectsVolume = 0.8f;
        SoundMood mood;
        AudioSource activeMusic;
        /// <summary>
        /// duck scales music and the beds under dialogue; fade is crossfade progress, where 1 means
        /// the incoming source is at full level.
        /// </summary>
        float duck = 1f, fade = 1f;
        /// <summary>
        /// Keeps Mix from stopping the outgoing source more than once per crossfade; SetMood clears
        /// it when a new crossfade begins.
        /// </summary>
        bool outgoingStopped = true;
        int nextShot;
        float stormTarget;

        public SoundMood Mood => mood;
        public string MusicClip =>
            activeMusic != null && activeMusic.clip != null ? activeMusic.clip.name : "";
        public bool StormOn =>
            stormLayer != null && stormLayer.clip != null && stormTarget > 0f;
        public string LastEffect { get; private set; } = "";
        public float LastPan { get; private set; }
        public float LastDepth { get; private set; }
        public float Duck => duck;
        public float MusicLevel => musicVolume;
        public float EffectsLevel => effectsVolume;
        /// The most recent effects played, oldest dropped after 64.
        [System.NonSerialized] public readonly System.Collections.Generic.List<string>
                                                     Recent = new System.Collections.Generic.List<string>();

        public void Configure(Camera camera, string[] names, AudioClip[] audio,
                              Dialogue talk)
        {
            seaCamera = camera; clipNames = names; clips = audio; dialogue = talk;
            musicA = Source("Music A", true);
            musicB = Source("Music B", true);
            stormLayer = Source("Storm layer", true);
            sea = Source("Sea bed", true);
            // Starts fully open at 22000 Hz, the same value SetMood uses for night and storm.
            sea.gameObject.AddComponent<AudioLowPassFilter>().cutoffFrequency = 22000;
            flame = Source("Lamp flame", true);
            flame.panStereo = 0.75f;
            wind = Source("Wind", true);
            rain = Source("Rain", true);
            ui = Source("Interface", false);
            shots = new AudioSource[Voices];
            for (int a = 0; a < Voices; a++)
            {
                shots[a] = Source("Effect " + a, false);
                shots[a].gameObject.AddComponent<AudioLowPassFilter>().cutoffFrequency = 22000;
                // These reverb values are in millibels; Shot overwrites dryLevel and reverbLevel
                // per effect, so the level set here is only a starting value.
                var reverb = shots[a].gameObject.AddComponent<AudioReverbFilter>();
                reverb.reverbPreset = AudioReverbPreset.User;
                reverb.room = -1200;
                reverb.decayTime = 2.4f;
                reverb.reverbLevel = -2000;
            }
            // Drops the lookup so the next Clip call rebuilds it from the new arrays.
            byName = null;
        }

        /// <summary>
        /// Children keep local placement, play in 2D, and stay silent until Mix or Shot sets a
        /// volume.
        /// </summary>
        AudioSource Source(string label, bool loop)
        {
            var source = new GameObject(label).AddComponent<AudioSource>();
            source.transform.SetParent(transform, false);
            source.playOnAwake = false;
            source.loop = loop;
            source.spatialBlend = 0;
            source.volume = 0;
            return source;
        }

        /// <summary>
        /// The first call pairs names and clips by index up to the shorter array and skips null
        /// clips; a repeated name keeps the later clip. A null name returns null without a lookup,
        /// which SetMood relies on for moods with no cue.
        /// </summary>
        public AudioClip Clip(string name)
        {
            if (byName == null)
            {
                byName = new System.Collections.Generic.Dictionary<string, AudioClip>();
                for (int a = 0; a < clipNames.Length && a < clips.Length; a++)
                    if (clips[a] != null) byName[clipNames[a]] = clips[a];
            }
            return name != null && byName.TryGetValue(name, out var clip) ? clip : null;
        }

        public bool Has(string name) => Clip(name) != null;

        public void ApplySettings(GameSettings settings)
        {
            // Settings are on a 0 to 100 scale, so 80 becomes 0.8; Mix(0) applies it without
            // easing.
            musicVolume = settings.Music / 100f;
            effectsVolume = settings.Effects / 100f;
            Mix(0f);
        }

        public void SetMood(SoundMood next)
        {
            if (next == mood) return;
            mood = next;
            // Moods outside this chain get a null cue, so the incoming source gets no clip and
            // music goes silent.
            string cue = next == SoundMood.Menu || next == SoundMood.Day ? "day-theme"
                : next == SoundMood.Night || next == SoundMood.Storm ? "night-theme"
                : next == SoundMood.Ending ? "ending-theme" : null;
            var clip = Clip(cue);
            // A crossfade happens only when the clip changes, so going from Night to Storm keeps
            // the night theme running.
            if (activeMusic == null || activeMusic.clip != clip)
            {
                // On the first call activeMusic is null, so musicA becomes active.
                var incoming = activeMusic == musicA ? musicB : musicA;
                if (incoming != null)
                {
                    incoming.clip = clip;
                    incoming.loop = next != SoundMood.Ending;
                    incoming.volume = 0f;
                    if (clip != null && Application.isPlaying) incoming.Play();
                }
                activeMusic = incoming;
                fade = 0f;
                outgoingStopped = false;
            }
            stormTarget = next == SoundMood.Storm ? 1f : 0f;
            // The storm clip is assigned on the first Storm mood and kept; afterwards the layer
            // keeps playing while Mix eases its volume to 0.
            if (stormLayer != null && next == SoundMood.Storm && stormLayer.clip == null)
                stormLayer.clip = Clip("storm-layer");
            Bed(sea, "sea-loop");
            Bed(flame, "flame-loop");
            Bed(wind, "wind-loop");
            Bed(rain, "rain-loop");
            if (stormLayer != null && stormLayer.clip != null && Application.isPlaying
                && !stormLayer.isPlaying && activeMusic != null)
            {
                stormLayer.Play();
                // Aligns the storm layer with the music, for example music at sample 100000 with a
                // 44100-sample storm clip starts it at 11800; Max(1, …) keeps the modulo off zero.
                stormLayer.timeSamples =
                    activeMusic.timeSamples % Mathf.Max(1, stormLayer.clip.samples);
            }
            var filter = sea != null ? sea.GetComponent<AudioLowPassFilter>() : null;
            // Day muffles the sea to 700 Hz and Ending to 2500 Hz, while other moods leave it
            // open.
            if (filter != null) filter.cutoffFrequency =
                next == SoundMood.Ending ? 2500 : next == SoundMood.Day ? 700 : 22000;
            // With zero time, Mix sets fade to 1, so the new theme comes in at full level and the
            // old one stops at once.
            Mix(0f);
        }

        /// <summary>
        /// Only an empty clip is filled, and beds keep playing in every mood; Mix silences them by
        /// volume alone.
        /// </summary>
        void Bed(AudioSource source, string name)
        {
            if (source == null) return;
            if (source.clip == null) source.clip = Clip(name);
            if (source.clip != null && Application.isPlaying && !source.isPlaying) source.Play();
        }

        /// Places an effect coming from a world position. The sea camera's view
        /// of that position gives the effect's pan and distance.
        public void PlayAt(string name, Vector3 world, float volume = 1f, float delay = 0f)
        {
            // Without a camera, effects sit centred at a middle depth.
            float pan = 0f, depth = 0.3f;
            if (seaCamera != null)
            {
                var view = seaCamera.WorldToViewportPoint(world);
                // Viewport x of 0.8 gives a pan of 0.51, and x of 1 reaches the 0.85 limit.
                pan = Mathf.Clamp((view.x - 0.5f) * 1.7f, -0.85f, 0.85f);
                // Viewport y of 0.12 gives depth 0 and 0.87 gives depth 1; at y 0.495 the depth is
                // 0.5 and the volume factor below is 0.75.
                depth = Mathf.Clamp01((view.y - 0.12f) / 0.75f);
            }
            Shot(name, volume * Mathf.Lerp(1f, 0.5f, depth), pan, depth, delay);
        }

        public void Play2D(string name, float volume = 1f, float delay = 0f)
            => Shot(name, volume, 0f, 0f, delay, false);

        void Shot(string name, float volume, float pan, float depth, float delay,
                  bool spatial = true)
        {
            // Requests are recorded even when no clip or source exists, so these fields track what
            // was asked for, not what was heard.
            LastEffect = name;
            Recent.Add(name);
            if (Recent.Count > 64) Recent.RemoveAt(0);
            LastPan = pan;
            LastDepth = depth;
            var clip = Clip(name);
            if (clip == null || shots.Length == 0) return;
            var source = shots[nextShot];
            nextShot = (nextShot + 1) % shots.Length;
            source.Stop();
            source.clip = clip;
            source.panStereo = pan;
            source.volume = Mathf.Clamp01(volume * effectsVolume);
            var filter = source.GetComponent<AudioLowPassFilter>();
            if (filter != null) filter.cutoffFrequency =
                spatial ? Mathf.Lerp(16000, 2600, Mathf.Pow(depth, 1.2f)) : 22000;
            var reverb = source.GetComponent<AudioReverbFilter>();
            if (reverb != null)
            {
                reverb.dryLevel = spatial ? Mathf.Lerp(0, -700, depth) : 0;
                // Deeper effects get quieter dry sound and more reverb; non-spatial ones get the
                // lowest reverb level.
                reverb.reverbLevel = spatial ? Mathf.Lerp(-1600, -250, depth) : -10000;
            }
            // Outside play mode the source is set up but nothing plays.
            if (!Application.isPlaying) return;
            if (delay > 0) source.PlayDelayed(delay);
            else source.Play();
        }

        public void Click() => Play2D("ui-tick", 0.8f);

        bool hooked;
        void Start()
        {
            // hooked stops Click from being added twice; only buttons that exist at this point,
            // inactive ones included, get the listener.
            if (hooked || !Application.isPlaying) return;
            hooked = true;
            foreach (var button in FindObjectsByType<Button>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
                button.onClick.AddListener(Click);
        }

        /// <summary>
        /// Unscaled time keeps fades moving when the time scale is zero.
        /// </summary>
        void Update() => Mix(Time.unscaledDeltaTime);

        void Mix(float dt)
        {
            bool talking = dialogue != null && dialogue.Speaking;
            // Ducking falls to 0.42 at 3 per second, taking about 0.19 s, and recovers at 0.9 per
            // second, taking about 0.64 s.
            duck = Mathf.MoveTowards(duck, talking ? 0.42f : 1f, dt * (talking ? 3f : 0.9f));
            fade = Mathf.Min(1f, fade + (dt > 0 ? dt / Crossfade : 1f));
            if (dt <= 0f) fade = 1f;
            // With music at 0.8 and no dialogue, the level is 0.68.
            float level = musicVolume * duck * 0.85f;
            if (activeMusic != null) activeMusic.volume = level * fade;
            var outgoing = activeMusic == musicA ? musicB : musicA;
            if (outgoing != null)
            {
                outgoing.volume = level * (1f - fade);
                if (fade >= 1f && !outgoingStopped)
                {
                    outgoing.Stop();
                    outgoingStopped = true;
                }
            }
            // The storm layer follows its target at 0.5 per second, or snaps to it when dt is
            // zero.
            if (stormLayer != null) stormLayer.volume = Mathf.MoveTowards(
                stormLayer.volume, level * stormTarget, dt > 0 ? dt * 0.5f : 1f);
            bool night = mood == SoundMood.Night || mood == SoundMood.Storm;
            // Beds dip only to 70% under full ducking; a duck of 0.42 gives a factor of about
            // 0.83.
            float effectBed = effectsVolume * Mathf.Lerp(0.7f, 1f, duck);
            // The sea is silent in the menu, at 0.35 by day, and at 0.8 in every other mood.
            Set(sea, effectBed * (mood == SoundMood.Day ? 0.35f : mood == SoundMood.Menu ? 0 : 0.8f), dt);
            Set(flame, effectBed * (night ? 0.45f : 0), dt);
            Set(wind, effectBed * (mood == SoundMood.Storm ? 0.75f : 0), dt);
            Set(rain, effectBed * (mood == SoundMood.Storm ? 0.6f : 0), dt);
        }

        static void Set(AudioSource source, float target, float dt)
        {
            if (source == null) return;
            // Beds ease at 0.6 per second, and a zero dt sets the target at once.
            source.volume = dt > 0 ? Mathf.MoveTowards(source.volume, target, dt * 0.6f) : target;
        }
    }
}
