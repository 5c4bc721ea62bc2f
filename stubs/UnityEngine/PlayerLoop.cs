// Stand-in for the Unity player's frame loop (the host): Start before the first update,
// FixedUpdate 0..n times by Time.fixedDeltaTime, Update, coroutines, LateUpdate, OnGUI once per
// event, then the end-of-frame destroys. Player.Run hands it a scene and plays 60 frames a second
// of real time with input read from standard input; Player.Frames and Player.Send let tests run
// frames and queue input themselves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
    public static class Player
    {
        // Plays the scene under root until Application.Quit, and returns Quit's exit code.
        public static int Run(GameObject root)
        {
            root.SetActive(true);
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) Input.Send(line);
            }) { IsBackground = true };
            reader.Start();
            var clock = Stopwatch.StartNew();
            long frame = 0;
            while (PlayerLoop.ExitCode == null)
            {
                PlayerLoop.Frame();
                frame++;
                long due = (long)(frame * 1000.0 / 60.0) - clock.ElapsedMilliseconds;
                if (due > 0) Thread.Sleep((int)due);
            }
            return PlayerLoop.ExitCode.Value;
        }

        // Runs that many frames at once (no waiting), or fewer when Application.Quit ends the loop.
        public static void Frames(int count)
        {
            for (int i = 0; i < count && PlayerLoop.ExitCode == null; i++) PlayerLoop.Frame();
        }

        // Queues one input line, in the format Player.Run reads from standard input.
        public static void Send(string line) { Input.Send(line); }

        // The code Application.Quit was called with; null while the player runs.
        public static int? ExitCode { get { return PlayerLoop.ExitCode; } }

        // Destroys every object and puts the clock, the screen and the input back to a new start.
        public static void Reset()
        {
            foreach (var go in GameObject.All.ToArray()) if (go.transform.parent == null) go.DestroyNow();
            GameObject.All.Clear();
            Object.ClearPending();
            PlayerLoop.Reset();
            Input.Reset();
            Screen.Reset();
        }
    }

    static class PlayerLoop
    {
        internal static int? ExitCode;
        static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> coroutines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();

        internal static void Reset()
        {
            ExitCode = null;
            coroutines.Clear();
            Time.Reset();
        }

        internal static void Quit(int code) { if (ExitCode == null) ExitCode = code; }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (Step(routine)) coroutines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(owner, routine));
        }

        internal static void StopCoroutines(GameObject go)
        {
            coroutines.RemoveAll(pair => pair.Key.owner == go);
        }

        static bool Step(IEnumerator routine)
        {
            try { return routine.MoveNext(); }
            catch (Exception error) { Debug.LogException(error); return false; }
        }

        // The behaviours that get frame messages now, in creation order.
        static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (var component in go.components)
                    if (component is MonoBehaviour script && script.isActiveAndEnabled) list.Add(script);
            }
            return list;
        }

        static void Starts()
        {
            foreach (var script in Live()) if (!script.started && script.isActiveAndEnabled) script.RunStart();
        }

        static void Send(string message)
        {
            foreach (var script in Live())
                if (script.started && script.isActiveAndEnabled && script.Has(message)) script.Send(message);
        }

        internal static void Frame()
        {
            Time.BeginFrame();
            Input.BeginFrame();
            Starts();
            while (Time.NextFixedStep())
            {
                Send("FixedUpdate");
            }
            Time.EndFixedSteps();
            Send("Update");
            foreach (var pair in coroutines.ToArray())
            {
                if (!coroutines.Contains(pair)) continue;
                if (pair.Key.destroyed || !pair.Key.owner.activeInHierarchy || !Step(pair.Value)) coroutines.Remove(pair);
            }
            Starts();
            Send("LateUpdate");
            foreach (var guiEvent in Input.GuiEvents())
            {
                foreach (var script in Live())
                {
                    if (!script.started || !script.isActiveAndEnabled || !script.Has("OnGUI")) continue;
                    Event.current = guiEvent;
                    script.Send("OnGUI");
                }
            }
            Event.current = null;
            Object.FlushDestroyed();
            Screen.ApplyPending();
        }
    }

    public static class Time
    {
        const float FrameSeconds = 1f / 60f;
        static float now, fixedTime, fixedDelta = 0.02f;
        static bool inFixed;

        public static int frameCount { get; private set; }
        public static float deltaTime { get { return inFixed ? fixedDelta : FrameSeconds; } }
        public static float time { get { return inFixed ? fixedTime : now; } }
        public static float unscaledDeltaTime { get { return FrameSeconds; } }
        public static float unscaledTime { get { return now; } }
        public static float fixedDeltaTime { get { return fixedDelta; } }

        internal static void BeginFrame()
        {
            if (frameCount > 0) now += FrameSeconds;
            frameCount++;
        }

        internal static bool NextFixedStep()
        {
            if (fixedTime + fixedDelta > now + 1e-5f) return false;
            fixedTime += fixedDelta;
            inFixed = true;
            return true;
        }

        internal static void EndFixedSteps() { inFixed = false; }

        internal static void Reset() { now = fixedTime = 0; frameCount = 0; inFixed = false; }
    }
}
