namespace Lanravan
{
    using System.Collections.Generic;
    using UnityEngine;

    // The game's voice lines. There are two voices: `near`, the person you are
    // talking to, and `air`, a call coming in over the radio, which gets a click
    // as it starts.
    //
    // The lines arrive as a single TextAsset; VoiceLines.Index turns that into a
    // Dictionary of ids, so a TextAsset read on first use is the data layer here.
    public sealed class Dialogue : MonoBehaviour
    {
        [SerializeField] TextAsset registry;
        [SerializeField] string[] clipIds = new string[0];
        [SerializeField] AudioClip[] clips = new AudioClip[0];
        [SerializeField] string[] portraitIds = new string[0];
        [SerializeField] Sprite[] portraits = new Sprite[0];
        [SerializeField] DialogueView view;
        [SerializeField] AudioSource near;
        [SerializeField] AudioSource air;
        [SerializeField] AudioClip radioClick;
        // Whoever drives the speech clock instead of this component's own Update.
        [SerializeField] Behaviour clockOwner;

        readonly SpeechQueue queue = new SpeechQueue();

        public SpeechQueue Queue => queue;
        public DialogueView View => view;
        public int ClipCount => clips.Length;
        public bool Paused => paused;

        // True while one of the two voices is still sounding. A clip that has not
        // finished loading does not count.
        public bool Speaking => Audible(near) || Audible(air);
        static bool Audible(AudioSource source)
        {
            return source != null && source.clip != null
                && source.clip.loadState == AudioDataLoadState.Loaded && source.isPlaying;
        }

        public VoiceLine Current => queue.Current != null ? Find(queue.Current.Id) : null;

        // "The call now showing" in the sense the view cares about: whoever is
        // speaking now, else the standing call, else nothing. Keeping the
        // standing line through idle gaps is what makes the subtitle feel settled
        // rather than flickering between every beat.
        public VoiceLine Shown => Current ?? fallback;
        public string Text => VoiceLines.Format(Shown);

        // Everything this voice has ever recorded, in one pass.
        VoiceLine fallback;
        public IEnumerable<VoiceLine> All { get { Ensure(); return lines.Values; } }

        Dictionary<string, VoiceLine> lines;
        Dictionary<string, AudioClip> clipIndex;
        Dictionary<string, Sprite> portraitIndex;

        // The id of the most recently played line. "" until any line plays.
        public string LastVoice { get; private set; } = "";
        bool paused;

        public void Configure(TextAsset json, string[] ids, AudioClip[] audio,
            string[] faceIds, Sprite[] faces, DialogueView strip,
            AudioSource clean, AudioSource radio, AudioClip click)
        {
            registry = json;
            clipIds = ids;
            clips = audio;
            portraitIds = faceIds;
            portraits = faces;
            view = strip;
            near = clean;
            air = radio;
            radioClick = click;
            // Dropping the index makes the next lookup rebuild lines, clips and portraits from the
            // new arrays.
            lines = null;
        }

        public void SetClockOwner(Behaviour owner)
        {
            clockOwner = owner;
        }

        void Ensure()
        {
            // Built lazily on the first lookup and reused until Configure resets it.
            if (lines != null) return;
            // An empty registry is a fresh install, not an error: the document carries
            // no lines until somebody writes one, and the game plays in silence.
            lines = VoiceLines.Index(VoiceLines.Parse(registry != null ? registry.text : null));
            clipIndex = new Dictionary<string, AudioClip>();
            // Ids and clips pair by position, and the shorter array sets the count. A later
            // duplicate id overwrites an earlier one, and null clips are skipped.
            for (int i = 0; i < clipIds.Length && i < clips.Length; i++)
            {
                if (clips[i] == null) continue;
                clipIndex[clipIds[i]] = clips[i];
                // Loaded once, up front. A clip that is still decoding when it plays
                // starts late and the subtitle outlives the sound.
                if (clips[i].loadState == AudioDataLoadState.Unloaded) clips[i].LoadAudioData();
            }
            portraitIndex = new Dictionary<string, Sprite>();
            // Paired by position, the same way as the clips.
            for (int i = 0; i < portraitIds.Length && i < portraits.Length; i++)
            {
                if (portraits[i] == null) continue;
                portraitIndex[portraitIds[i]] = portraits[i];
            }
        }

        public VoiceLine Find(string id)
        {
            Ensure();
            VoiceLine line;
            // A null id counts as a miss without a dictionary lookup.
            return id != null && lines.TryGetValue(id, out line) ? line : null;
        }

        public bool HasClip(string id)
        {
            Ensure();
            return id != null && clipIndex.ContainsKey(id);
        }

        // The clip alone, on the near voice, without queueing it or changing the
        // subtitle.
        public bool PlayVoiceOnly(string id)
        {
            Ensure();
            StopVoice();
            // LastVoice is recorded even when no clip exists and nothing plays.
            LastVoice = id ?? "";
            AudioClip clip;
            if (id == null || !clipIndex.TryGetValue(id, out clip) || near == null) return false;
            near.clip = clip;
            near.Play();
            return true;
        }

        // Both channels.
        public void StopVoice()
        {
            if (near != null) near.Stop();
            if (air != null) air.Stop();
        }

        // The face a line carries, or null. The actor comes from the line itself,
        // so a call brings its own picture.
        public Sprite PortraitOf(VoiceLine line)
        {
            Ensure();
            Sprite sprite;
            return line != null && line.portrait != null && portraitIndex.TryGetValue(line.portrait, out sprite)
                ? sprite : null;
        }

        // How long the line holds the queue: the clip itself when it has one,
        // the reading time when it has not. A recorded line queues behind itself
        // instead of the reading time ending while the voice is still going.
        public float Seconds(string id)
        {
            Ensure();
            AudioClip clip;
            if (clipIndex.TryGetValue(id, out clip) && clip.loadState == AudioDataLoadState.Loaded)
                return clip.length + 0.45f;
            VoiceLine line = Find(id);
            return VoiceLines.ReadingSeconds(line != null ? line.text : "");
        }

        public bool Say(string id, SpeechKind kind, float maxWait = 10f)
        {
            if (Find(id) == null) { Debug.LogWarning("Unknown voice line: " + id); return false; }
            // Synced straight after the request, so a line the queue starts now plays and shows in
            // this call, not on the next tick.
            bool heard = queue.Request(id, kind, Seconds(id), maxWait);
            Sync();
            return heard;
        }

        // The call the subtitle returns to when nobody is speaking. A line that was
        // never queued — the night's own note on the calendar — can still be the
        // standing call.
        public void SetStanding(string id)
        {
            VoiceLine line = id != null ? Find(id) : null;
            // Setting the same line again does nothing, which avoids an extra Sync.
            if (line == fallback) return;
            fallback = line;
            Sync();
        }

        // Driven by whoever feeds the delivery clock. A paused dialogue holds its
        // words too.
        public void Tick(float dt)
        {
            if (Paused) return;
            queue.Tick(dt);
            Sync();
        }

        // Space: skip the line, if the queue lets it go.
        public bool SkipLine()
        {
            // Refused while paused, so a paused line cannot be skipped past.
            if (Paused || !queue.Skip()) return false;
            // The clip was still going under the skipped line. Unity keeps
            // it talking after the subtitle has already moved on.
            if (near != null) near.Stop();
            if (air != null) air.Stop();
            // Ticked with zero time so the queue's per-tick work happens now, before Sync reads
            // it.
            queue.Tick(0f);
            Sync();
            return true;
        }

        // A new night is a new story. A line waiting from the old one must not
        // come out over the first call of the next, which would read as a bug.
        public void Clear()
        {
            queue.Clear();
            fallback = null;
            // Clear also unpauses, so the next night does not start frozen.
            paused = false;
            if (near != null) near.Stop();
            if (air != null) air.Stop();
            Sync();
        }

        public void Pause(bool value)
        {
            // A repeated value is ignored, so the sources only get Pause or UnPause when the state
            // actually changes.
            if (Paused == value) return;
            paused = value;
            foreach (AudioSource source in new[] { near, air })
            {
                if (source == null) continue;
                if (value) source.Pause(); else source.UnPause();
            }
        }

        // Voice volume from 0..100, subtitles and large text.
        public void ApplySettings(GameSettings settings)
        {
            // A Voice setting of 80 gives volume 0.8 on both channels.
            float v = settings.Voice / 100f;
            if (near != null) near.volume = v;
            if (air != null) air.volume = v;
            subtitles = settings.Subtitles;
            if (view != null) view.SetLarge(settings.LargeText);
            Sync();
        }

        bool subtitles = true;

        // A line that has just started plays its voice here; whatever is shown
        // goes to the view.
        int shownStart = -1;

        void Sync()
        {
            // Starts changes once per started line. Comparing it keeps a clip from restarting on
            // every Sync.
            if (queue.Starts != shownStart)
            {
                shownStart = queue.Starts;
                if (queue.Current != null) Play(queue.Current.Id);
            }
            // Audio is started above this return, so a missing view or subtitles being off does
            // not silence a line.
            if (view == null) return;
            VoiceLine line = Shown;
            if (line != null && subtitles) view.Show(line, PortraitOf(line));
            else view.Hide();
        }

        void Play(string id)
        {
            LastVoice = id;
            // A new line is a new thing to say, and the two never sound at once.
            if (near != null) near.Stop();
            if (air != null) air.Stop();
            AudioClip clip;
            // Outside play mode, or with no clip for the id, the line stays silent. The stops
            // above still apply.
            if (!Application.isPlaying || !clipIndex.TryGetValue(id, out clip)) return;
            VoiceLine line = Find(id);
            // Lines marked onAir go to the radio source; everything else goes to the near one.
            AudioSource source = line != null && line.onAir ? air : near;
            if (source == null) return;
            source.clip = clip;
            source.Play();
            // PlayOneShot layers the click at 0.6 volume over the call without replacing the air
            // clip.
            if (source == air && radioClick != null) air.PlayOneShot(radioClick, 0.6f);
        }

        // When another component owns the speech clock, it ticks this one itself.
        void Update()
        {
            // Skipped while the owner is active, so the queue is not ticked twice in one frame.
            // Unscaled time keeps it running with timeScale at zero.
            if (clockOwner != null && clockOwner.isActiveAndEnabled) return;
            Tick(Time.unscaledDeltaTime);
        }
    }
}
