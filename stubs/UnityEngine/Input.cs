// Stand-in for Unity's Input, Event, EventType and KeyCode. The keyboard and mouse are a device:
// their events come from a queue, one input line a frame (Player.Run fills it from standard input,
// tests through Player.Send). Lines: "key NAME" (a key press, e.g. "key Return"), "down X Y [B]"
// and "up X Y [B]" (mouse button B, 0 = left by default, pressed or released at screen pixel X, Y
// counted from the bottom-left), "move X Y" (the pointer moves), "click X Y [B]" (down, then up on
// the next frame), "wait N" (N frames without input). Blank lines and lines starting with # are
// skipped.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32,
        Alpha1 = 49, Alpha5 = 53, E = 101, M = 109, R = 114,
        KeypadEnter = 271, F11 = 292,
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4 }

    public sealed class Event
    {
        // Unity's value for the event the player sends besides the three above.
        internal const EventType Repaint = (EventType)7;

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public static Event current { get; set; }
    }

    public static class Input
    {
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static readonly Queue<string> deferred = new Queue<string>();
        static int waiting;
        static EventType? frameType;
        static KeyCode frameKey;
        static int frameButton;

        // The pointer in screen pixels, from the bottom-left.
        internal static Vector2 MousePosition { get; private set; }
        internal static bool PointerDown(int button) { return frameType == EventType.MouseDown && frameButton == button; }
        internal static bool PointerUp(int button) { return frameType == EventType.MouseUp && frameButton == button; }

        public static bool GetKeyDown(KeyCode key) { return frameType == EventType.KeyDown && frameKey == key; }

        internal static void Send(string line) { lines.Enqueue(line); }

        internal static void Reset()
        {
            while (lines.TryDequeue(out _)) { }
            deferred.Clear();
            waiting = 0;
            frameType = null;
            MousePosition = Vector2.zero;
        }

        // Takes this frame's input line, if any.
        internal static void BeginFrame()
        {
            frameType = null;
            if (waiting > 0) { waiting--; return; }
            string line;
            while ((line = deferred.Count > 0 ? deferred.Dequeue() : lines.TryDequeue(out var queued) ? queued : null) != null)
                if (Take(line)) return;
        }

        static bool Take(string line)
        {
            var parts = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#")) return false;
            string verb = parts[0].ToLowerInvariant();
            try
            {
                switch (verb)
                {
                    case "key":
                        if (!Enum.TryParse(parts[1], true, out frameKey)) break;
                        frameType = EventType.KeyDown;
                        return true;
                    case "wait":
                        waiting = Math.Max(0, int.Parse(parts[1], CultureInfo.InvariantCulture) - 1);
                        return true;
                    case "move":
                    case "down":
                    case "up":
                    case "click":
                        MousePosition = new Vector2(float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture));
                        frameButton = parts.Length > 3 ? int.Parse(parts[3], CultureInfo.InvariantCulture) : 0;
                        if (verb == "move") return true;
                        frameType = verb == "up" ? EventType.MouseUp : EventType.MouseDown;
                        if (verb == "click") deferred.Enqueue("up " + parts[1] + " " + parts[2] + " " + frameButton);
                        return true;
                }
            }
            catch (FormatException) { }
            catch (IndexOutOfRangeException) { }
            Debug.LogWarning("Input line not understood: " + line);
            return false;
        }

        // The events OnGUI sees this frame: the input event, if any, then the repaint.
        internal static List<Event> GuiEvents()
        {
            var gui = new Vector2(MousePosition.x, Screen.height - MousePosition.y);
            var list = new List<Event>();
            if (frameType != null)
                list.Add(new Event { type = frameType.Value, keyCode = frameType == EventType.KeyDown ? frameKey : KeyCode.None, button = frameButton, mousePosition = gui });
            list.Add(new Event { type = Event.Repaint, mousePosition = gui });
            return list;
        }
    }
}
