using System.Collections.Generic;

namespace Lanravan
{
    /// <summary>One voiced line asking for its slot.</summary>
    public sealed class SpeechItem
    {
        public string Id;
        public SpeechKind Kind;
        public float Seconds;
        public float MaxWait;
        public float Waited;
    }

    /// <summary>
    /// Voiced speech shares one voice, so lines must not overlap. Requests
    /// wait their turn behind a short gap. Reactions are spaced at least nine
    /// seconds apart. The same refusal is not repeated within three seconds.
    /// A tutorial cuts ordinary story short.
    /// </summary>
    public sealed class SpeechQueue
    {
        public const float Gap = 0.35f;
        public const float ReactionPause = 9f;
        public const float RefusalRepeat = 3f;
        readonly List<SpeechItem> waiting = new List<SpeechItem>();
        float elapsed, gap;
        /// Far enough back that the first reaction is not held back.
        float sinceReaction = ReactionPause;
        float sinceRefusal = RefusalRepeat;
        string lastRefusal;

        public SpeechItem Current { get; private set; }
        public float Elapsed => elapsed;
        public int Waiting => waiting.Count;
        public int Starts { get; private set; }

        public static int Rank(SpeechKind kind)
        {
            switch (kind)
            {
                case SpeechKind.Result: return 5;
                case SpeechKind.Warning: return 4;
                case SpeechKind.Tutorial:
                case SpeechKind.Refusal: return 3;
                case SpeechKind.Story: return 2;
                default: return 1;
            }
        }

        /// Asks for a slot.
        public bool Request(string id, SpeechKind kind, float seconds, float maxWait = 10f)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // A reaction within nine seconds of the last reaction's start is dropped, not queued.
            if (kind == SpeechKind.Reaction && sinceReaction < ReactionPause) return false;
            if (kind == SpeechKind.Refusal && id == lastRefusal
                                           && sinceRefusal < RefusalRepeat) return false;
            // A repeat of the line now speaking is ignored.
            if (Current != null && Current.Id == id) return false;
            var item = new SpeechItem { Id = id, Kind = kind, Seconds = seconds,
                                        MaxWait = maxWait };
            // A newer tutorial replaces any tutorial still waiting.
            if (kind == SpeechKind.Tutorial) waiting.RemoveAll(
                    queued => queued.Kind == SpeechKind.Tutorial);
            // When idle, tutorials, refusals, warnings and results skip the gap; lower kinds wait
            // for it.
            if ((Current == null && (gap <= 0 || Rank(kind) >= Rank(SpeechKind.Tutorial)))
                || (Current != null && CutsIn(item, Current)))
            {
                Start(item);
                return true;
            }
            // Reactions and refusals never queue: they play now or not at all.
            if (kind == SpeechKind.Reaction || kind == SpeechKind.Refusal) return false;
            foreach (var queued in waiting)
                if (queued.Id == id) return false;
            waiting.Add(item);
            return true;
        }

        static bool CutsIn(SpeechItem next, SpeechItem current)
        {
            int rank = Rank(next.Kind), live = Rank(current.Kind);
            // A tutorial replaces a tutorial or refusal; a refusal cuts in on refusals, tutorials
            // and anything lower; warnings and results cut in on any lower rank; lower kinds
            // interrupt only lines of Story rank or below.
            if (next.Kind == SpeechKind.Tutorial && (current.Kind == SpeechKind.Tutorial
                || current.Kind == SpeechKind.Refusal)) return true;
            if (next.Kind == SpeechKind.Refusal) return live <= Rank(SpeechKind.Tutorial);
            if (rank >= Rank(SpeechKind.Warning)) return rank > live;
            return rank > live && live <= Rank(SpeechKind.Story);
        }

        /// Advances the current line and, once it ends, the gap and the next one.
        public void Tick(float dt)
        {
            sinceReaction += dt;
            sinceRefusal += dt;
            // Waiting time builds even while a line speaks, and a request waiting longer than its
            // MaxWait is dropped.
            for (int a = waiting.Count - 1; a >= 0; a--)
            {
                waiting[a].Waited += dt;
                if (waiting[a].Waited > waiting[a].MaxWait) waiting.RemoveAt(a);
            }
            if (Current != null)
            {
                elapsed += dt;
                if (elapsed >= Current.Seconds)
                {
                    Current = null;
                    gap = Gap;
                }
                // Queued lines never start while one is speaking.
                return;
            }
            if (gap > 0)
            {
                gap -= dt;
                if (gap > 0) return;
            }
            if (waiting.Count == 0) return;
            int best = 0;
            for (int a = 1; a < waiting.Count; a++)
                if (Rank(waiting[a].Kind) > Rank(waiting[best].Kind)) best = a;
            var next = waiting[best];
            waiting.RemoveAt(best);
            Start(next);
        }

        /// Ends the current line at once; returns false when nothing was speaking.
        public bool Skip()
        {
            if (Current == null) return false;
            Current = null;
            // With no gap, the next queued line starts on the following Tick.
            gap = 0;
            return true;
        }

        public void Clear()
        {
            waiting.Clear();
            Current = null;
            gap = 0;
            // This resets the timers so that the next reaction or refusal is not held back.
            sinceReaction = ReactionPause;
            sinceRefusal = RefusalRepeat;
            lastRefusal = null;
        }

        void Start(SpeechItem item)
        {
            // An interrupted line is discarded, not requeued.
            Current = item;
            elapsed = 0;
            gap = 0;
            Starts++;
            if (item.Kind == SpeechKind.Reaction) sinceReaction = 0;
            if (item.Kind == SpeechKind.Refusal)
            {
                sinceRefusal = 0;
                lastRefusal = item.Id;
            }
        }
    }
}
