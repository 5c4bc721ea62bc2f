// Stand-in for Unity's audio: AudioClip, AudioSource, the low-pass and reverb filters and the
// listener. Sound output is a device: nothing is heard, but every source keeps its state and its
// play position runs on the unscaled clock (Time.unscaledTime), as the mixer's would.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loaded = 2 }

    public enum AudioReverbPreset { User = 27 }

    public sealed class AudioClip : Object
    {
        int m_Samples, m_Frequency = 44100;
        AudioDataLoadState m_LoadState = AudioDataLoadState.Unloaded;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name ?? "",
                m_Samples = lengthSamples,
                m_Frequency = frequency,
                m_LoadState = AudioDataLoadState.Loaded,
            };
        }

        // The length in seconds.
        public float length { get { return m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f; } }

        // The length in samples (per channel).
        public int samples { get { return m_Samples; } }

        public AudioDataLoadState loadState { get { return m_LoadState; } }

        internal int frequency { get { return m_Frequency; } }

        // Nothing reads the samples back, so they are not kept; the result is still Unity's: false
        // for no data, for an offset outside the clip or for more data than the clip holds.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data.Length == 0 || offsetSamples < 0 || offsetSamples >= m_Samples) return false;
            long count = Math.Min(data.LongLength, m_Samples);
            return count == data.LongLength;
        }

        // A created clip is already loaded; loading only reports success.
        public bool LoadAudioData()
        {
            if (m_LoadState != AudioDataLoadState.Loaded) m_LoadState = AudioDataLoadState.Loaded;
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] AudioClip m_Clip;
        [SerializeField] bool m_Loop;
        [SerializeField] bool m_PlayOnAwake = true;
        [SerializeField] float m_Pan;
        [SerializeField] float m_SpatialBlend;
        [SerializeField] float m_Volume = 1f;

        // The main clip's play state. While playing and not paused, the clip's sample
        // 'startSample' sounds (or, for a delayed start, will sound) at unscaled time 'startTime'.
        // While paused, 'pausedSample' is the held position and 'pausedDelay' what was left of a
        // delay. 'pendingSample' is a position set while stopped, where the next Play starts.
        [NonSerialized] bool playing, paused;
        [NonSerialized] double startTime, startSample, pausedSample, pausedDelay;
        [NonSerialized] int pendingSample;

        // One-shots layered over the clip: the unscaled time each ends, or while paused the
        // seconds each has left.
        [NonSerialized] readonly List<double> oneShots = new List<double>();

        static double Now { get { return Time.unscaledTime; } }

        public AudioClip clip
        {
            get { return m_Clip; }
            set
            {
                if (ReferenceEquals(m_Clip, value)) return;
                // A new clip ends what the source was playing of the old one.
                playing = false;
                pendingSample = 0;
                m_Clip = value;
            }
        }

        public bool loop { get { return m_Loop; } set { m_Loop = value; } }
        public bool playOnAwake { get { return m_PlayOnAwake; } set { m_PlayOnAwake = value; } }
        public float panStereo { get { return m_Pan; } set { m_Pan = Mathf.Clamp(value, -1f, 1f); } }
        public float spatialBlend { get { return m_SpatialBlend; } set { m_SpatialBlend = Mathf.Clamp01(value); } }
        public float volume { get { return m_Volume; } set { m_Volume = Mathf.Clamp01(value); } }

        // True from Play until the clip has run out (never, when looping), or while a one-shot
        // is sounding; false once stopped or while paused.
        public bool isPlaying
        {
            get
            {
                Advance();
                if (paused) return false;
                if (playing) return true;
                double now = Now;
                foreach (double end in oneShots) if (end > now) return true;
                return false;
            }
        }

        // The play position of the clip in samples: running while playing, held while paused,
        // and while stopped 0 (or the value set, where the next Play starts).
        public int timeSamples
        {
            get
            {
                Advance();
                if (!playing) return pendingSample;
                return (int)(paused ? pausedSample : Position(Now));
            }
            set
            {
                int samples = m_Clip != null ? m_Clip.samples : 0;
                int position = Math.Max(0, Math.Min(value, samples - 1));
                Advance();
                if (!playing) { pendingSample = position; return; }
                if (paused) { pausedSample = position; return; }
                double now = Now;
                startSample = position;
                if (startTime < now) startTime = now;
            }
        }

        public void Play() { Begin(0.0); }

        public void PlayDelayed(float delay) { Begin(Math.Max(0f, delay)); }

        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }

        // Layers the clip over whatever plays; 'clip' is left as it is.
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!isActiveAndEnabled) return;
            if (paused) oneShots.Add(clip.length);
            else oneShots.Add(Now + clip.length);
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            pendingSample = 0;
            oneShots.Clear();
        }

        public void Pause()
        {
            Advance();
            if (paused) return;
            double now = Now;
            if (playing)
            {
                pausedDelay = startTime > now ? startTime - now : 0.0;
                pausedSample = Position(now);
            }
            for (int i = 0; i < oneShots.Count; i++) oneShots[i] -= now;
            paused = true;
        }

        // Resumes where Pause left the source.
        public void UnPause()
        {
            if (!paused) return;
            double now = Now;
            paused = false;
            if (playing)
            {
                startSample = pausedSample;
                startTime = now + pausedDelay;
            }
            for (int i = 0; i < oneShots.Count; i++) oneShots[i] += now;
        }

        // ---- Internals ---------------------------------------------------------------------

        // As in Unity, a source with a clip and playOnAwake starts playing when it is enabled
        // (on waking, and on each later enable); a disabled source falls silent.
        void OnEnable()
        {
            if (m_PlayOnAwake && m_Clip != null) Play();
        }

        void OnDisable()
        {
            Stop();
        }

        // Unity will not play a disabled source, nor one without a clip.
        void Begin(double delay)
        {
            if (m_Clip == null || !isActiveAndEnabled) return;
            if (paused) UnPause();
            playing = true;
            startSample = pendingSample;
            pendingSample = 0;
            startTime = Now + delay;
        }

        double Position(double now)
        {
            int samples = m_Clip != null ? m_Clip.samples : 0;
            if (samples <= 0) return 0;
            if (now <= startTime) return startSample;
            double position = startSample + (now - startTime) * m_Clip.frequency;
            if (m_Loop) return position % samples;
            return Math.Min(position, samples - 1);
        }

        // Ends a clip that has run out (unless it loops) and drops finished one-shots.
        void Advance()
        {
            if (paused) return;
            double now = Now;
            if (playing)
            {
                if (Object.IsNull(m_Clip)) playing = false;
                else if (!m_Loop && now >= startTime + (m_Clip.samples - startSample) / m_Clip.frequency) playing = false;
            }
            oneShots.RemoveAll(end => end <= now);
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        [SerializeField] float m_CutoffFrequency = 5000f;

        public float cutoffFrequency
        {
            get { return m_CutoffFrequency; }
            set { m_CutoffFrequency = Mathf.Clamp(value, 10f, 22000f); }
        }
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        // Unity's defaults for a new filter (the User preset's starting values).
        [SerializeField] AudioReverbPreset m_ReverbPreset = AudioReverbPreset.User;
        [SerializeField] float m_DecayTime = 1.49f;
        [SerializeField] float m_DryLevel = 0f;
        [SerializeField] float m_ReverbLevel = 200f;
        [SerializeField] float m_Room = -1000f;

        public AudioReverbPreset reverbPreset { get { return m_ReverbPreset; } set { m_ReverbPreset = value; } }

        // Setting a parameter by hand makes the preset User, as in Unity.
        public float decayTime { get { return m_DecayTime; } set { m_DecayTime = Mathf.Clamp(value, 0.1f, 20f); m_ReverbPreset = AudioReverbPreset.User; } }
        public float dryLevel { get { return m_DryLevel; } set { m_DryLevel = Mathf.Clamp(value, -10000f, 0f); m_ReverbPreset = AudioReverbPreset.User; } }
        public float reverbLevel { get { return m_ReverbLevel; } set { m_ReverbLevel = Mathf.Clamp(value, -10000f, 2000f); m_ReverbPreset = AudioReverbPreset.User; } }
        public float room { get { return m_Room; } set { m_Room = Mathf.Clamp(value, -10000f, 0f); m_ReverbPreset = AudioReverbPreset.User; } }
    }

    public sealed class AudioListener : Behaviour { }
}
