/*
 * Runs the stage 4 scenario checks against a loaded Unity scene: a standalone speech queue, the
 * dialogue registry, night 1 played to dawn, the day, ending and settings screens, the art checks
 * and the sound. Run calls them in a fixed order, and checks go through Require, which throws on
 * the first false condition, so one failure stops everything after it. Dialogue, GameFlow,
 * NightDirector and ResultView are found in the scene rather than built, so the checks drive and
 * change live state; the night and campaign parts suspend, clear the dialogue or return to the
 * menu when done. The optional capture callback receives a name at chosen moments. The sound and
 * campaign parts each pass Initialize a temporary folder that is deleted before and after use.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Lanravan
{
    /// <summary>
    /// Stage 4 checks: the speech queue, the dialogue over the night, its campaign scenes and the sound of them.
    /// </summary>
    public static class Stage4ScenarioChecks
    {
        /// <summary>
        /// Every effect the night and its screens may call, named here once so the checks cannot drift from the player.
        /// </summary>
        public static readonly string[] Effects =
        {
            "sea-loop", "wind-loop", "rain-loop", "flame-loop",
            "horn-fishing", "horn-barge", "horn-large",
            "entry-bell", "signal-ready", "lens-turn", "radio-click", "dock-creak",
            "unload-barrels", "oil-pour", "collision", "ship-saved", "ui-tick",
            "dawn-sting", "fail-sting"
        };

        /// <summary>
        /// Order matters: RunQueue needs no scene objects, so it runs before Dialogue is looked up;
        /// the registry is checked before the night and campaign rely on its IDs; sound runs last,
        /// after the dialogue pass is logged, so a sound failure still leaves that log line.
        /// capture may be null; every call uses ?., so nothing is sent then.
        /// </summary>
        public static void Run(Action<string> capture = null)
        {
            RunQueue();
            var dialogue = UnityEngine.Object.FindFirstObjectByType<Dialogue>();
            Require(dialogue != null && dialogue.View != null, "Dialogue is missing; run Tools/Unity.ps1 -Task Setup.");
            RunRegistry(dialogue);
            RunNight(dialogue, capture);
            RunCampaign(dialogue, capture);
            Stage4ArtChecks.Run(capture);
            // The 84 in the message is fixed text matching the count RunRegistry requires;
            // ClipCount is only reported, never checked.
            Debug.Log("STAGE4_DIALOGUE_PASSED: registry of 84 lines with heads, " +
                      "speech queue, night talk on the strip, radio voices, pause, day lines with a single voicing, ending lines. " +
                      $"Recorded: {dialogue.ClipCount}.");
            RunSound();
        }

        /// <summary>
        /// Sound: four music tracks, every effect, stereo from the ship's position, and both volumes.
        /// </summary>
        static void RunSound()
        {
            var flow = UnityEngine.Object.FindFirstObjectByType<GameFlow>();
            var sound = flow.Sound;
            Require(sound != null, "Sound director is missing; run Tools/Unity.ps1 -Task Setup.");
            foreach (var track in new[] { "day-theme", "night-theme", "storm-layer", "ending-theme" })
            {
                Require(sound.Has(track), $"Music {track} is missing.");
            }

            foreach (var effect in Effects)
            {
                Require(sound.Has(effect), $"Effect {effect} is missing.");
            }

            // The folder is removed first so Initialize is given a path with no files left from an
            // earlier run.
            var cache = Path.Combine(Application.temporaryCachePath, "lanravan-stage4-sound");
            if (Directory.Exists(cache))
            {
                Directory.Delete(cache, recursive: true);
            }

            try
            {
                flow.Initialize(cache);
                flow.ShowMenu();
                // Menu and day share the day theme; only StartWatch switches to the night theme,
                // with StormOn still false.
                Require(sound.Mood == SoundMood.Menu && sound.MusicClip == "day-theme", "The menu plays the calm day theme.");
                flow.NewGame();
                Require(sound.Mood == SoundMood.Day && sound.MusicClip == "day-theme", "The day keeps the day theme.");
                flow.StartWatch();
                Require(sound.Mood == SoundMood.Night && sound.MusicClip == "night-theme" && !sound.StormOn,
                    "Night 1 plays the night theme.");
                // Setting the storm mood by hand must keep the night theme and only turn the storm
                // layer on.
                sound.SetMood(SoundMood.Storm);
                Require(sound.MusicClip == "night-theme" && sound.StormOn, "The storm adds its layer to the night theme.");
                // A far ship off to the left is heard far off, deepened and to the left.
                sound.PlayAt("horn-large", MarineMap.ToWorld(-8f, 7f, 0f), 1f, 0f);
                // LastDepth and LastPan describe only the latest PlayAt, so the first call's
                // values are saved before the second call overwrites them.
                var farDepth = sound.LastDepth;
                var leftPan = sound.LastPan;
                sound.PlayAt("horn-large", MarineMap.ToWorld(8f, -7f, 0f), 1f, 0f);
                // Map point (-8, 7) must come out far (depth above 0.6) and left (pan below -0.4);
                // the mirrored point (8, -7) must come out near (depth below 0.25) and right (pan
                // above 0.4).
                Require(farDepth > 0.6f && sound.LastDepth < 0.25f && leftPan < -0.4f && sound.LastPan > 0.4f,
                    "Effects must pan with the screen and sound farther up the sea: " +
                    $"{farDepth}/{sound.LastDepth}, {leftPan}/{sound.LastPan}");
                // Zero for both settings must give levels of exactly 0f, not merely quieter ones.
                var mute = new GameSettings { Music = 0, Effects = 0 };
                sound.ApplySettings(mute);
                Require(sound.MusicLevel == 0f && sound.EffectsLevel == 0f, "Music and effects volumes follow the settings.");
                flow.ShowMenu();
            }
            finally
            {
                // Runs even when a Require throws, so the folder is deleted and Initialize called
                // with null whatever the outcome.
                if (Directory.Exists(cache))
                {
                    Directory.Delete(cache, recursive: true);
                }

                flow.Initialize(null);
            }

            Debug.Log($"STAGE4_SOUND_PASSED: four original music tracks and {Effects.Length} effects, " +
                      "moods for menu, day, night and storm, effects panned and deepened by sea position.");
        }

        /// <summary>
        /// Drives a new SpeechQueue by hand with Request, Skip and Tick, so every timing is exact.
        /// Request's bool says whether the line was taken, started or queued. From these checks,
        /// Result outranks Warning, which outranks Story, while a Reaction is dropped rather than
        /// queued when the air is busy.
        /// </summary>
        static void RunQueue()
        {
            var queue = new SpeechQueue();
            Require(queue.Request("A", SpeechKind.Story, 2f, 10f) && queue.Current.Id == "A",
                "An idle queue starts a line at once.");
            // B0 queues behind A; after Skip ends A, a zero-length Tick is enough to start B0, so
            // a skip leaves no gap, unlike the natural end checked further down.
            queue.Request("B0", SpeechKind.Story, 2f, 10f);
            Require(queue.Skip() && queue.Current == null, "Space must end the line being read.");
            queue.Tick(0f);
            Require(queue.Current != null && queue.Current.Id == "B0", "The next line must start without the gap.");

            queue.Clear();
            Require(!queue.Skip() && queue.Request("A", SpeechKind.Story, 2f, 10f) && queue.Current.Id == "A",
                "Skipping silence does nothing.");
            Require(queue.Request("B", SpeechKind.Story, 2f, 10f) && queue.Current.Id == "A" && queue.Waiting == 1,
                "A story line waits for the current one.");
            Require(!queue.Request("R", SpeechKind.Reaction, 1f, 10f), "A reaction is dropped while the air is busy.");
            Require(queue.Request("W", SpeechKind.Warning, 2f, 10f) && queue.Current.Id == "W",
                "A warning cuts in over a story line.");
            Require(queue.Request("X", SpeechKind.Result, 2f, 10f) && queue.Current.Id == "X",
                "The shift result cuts in over a warning.");
            // Either outcome passes: S refused, or S accepted to wait while X stays on air.
            Require(!queue.Request("S", SpeechKind.Story, 2f, 0f) || queue.Current.Id == "X",
                "A story line never cuts in over the result.");

            queue.Clear();
            queue.Request("T1", SpeechKind.Tutorial, 2f, 10f);
            Require(queue.Request("T2", SpeechKind.Tutorial, 2f, 10f) && queue.Current.Id == "T2",
                "A new tutorial step replaces the previous one.");
            // The refusal takes the air from a tutorial step at once.
            Require(queue.Request("F", SpeechKind.Refusal, 1f, 10f) && queue.Current.Id == "F",
                "A refusal answers the player at once.");
            // 1.1 s is past F's 1 s length, so the air is free; the repeat must still be refused,
            // which shows the block comes from the repeat rule and not from a busy air.
            queue.Tick(1.1f);
            Require(queue.Current == null && !queue.Request("F", SpeechKind.Refusal, 1f, 10f),
                "The same refusal does not repeat within 3 s.");

            queue.Clear();
            queue.Request("S1", SpeechKind.Story, 1f, 10f);
            queue.Request("S2", SpeechKind.Story, 1f, 10f);
            // S1 lasts 1 s, so Tick(1f) ends it; S2 must not be on yet but must be on after 0.4 s
            // more, so the gap between lines is above zero and at most 0.4 s.
            queue.Tick(1f);
            Require(queue.Current == null, "A finished line leaves a short gap.");
            queue.Tick(0.2f);
            queue.Tick(0.2f);
            Require(queue.Current != null && queue.Current.Id == "S2", "An exchange continues after the gap.");

            queue.Clear();
            Require(queue.Request("R1", SpeechKind.Reaction, 1f, 10f), "A reaction plays on a quiet air.");
            // At 2 s after R1 started R2 is refused, and at 11 s R3 is taken, so the shared
            // reaction pause ends somewhere in that span.
            queue.Tick(2f);
            Require(!queue.Request("R2", SpeechKind.Reaction, 1f, 10f), "Reactions keep a shared pause.");
            queue.Tick(9f);
            Require(queue.Request("R3", SpeechKind.Reaction, 1f, 10f), "After the pause a reaction may play again.");

            queue.Clear();
            // L runs 30 s and M may wait at most 1 s, its fourth argument; after 2 s M must be
            // gone from the waiting list.
            queue.Request("L", SpeechKind.Story, 30f, 10f);
            queue.Request("M", SpeechKind.Story, 1f, 1f);
            queue.Tick(2f);
            Require(queue.Waiting == 0, "A line that waited too long is dropped.");

            queue.Clear();
            Require(queue.Current == null && queue.Waiting == 0, "Clear empties the queue.");
        }

        /// <summary>
        /// Walks every registry line once, then cross-checks the registry against text held
        /// elsewhere: novel slides, tutorial steps, ending lines, day notes and night openings.
        /// </summary>
        static void RunRegistry(Dialogue dialogue)
        {
            var ids = new System.Collections.Generic.HashSet<string>();
            // A speaker outside these five fails the line, so a new speaker must be added here as
            // well.
            var speakers = new System.Collections.Generic.HashSet<string> { "Мик", "Тоби", "Веран", "Борн", "Отец" };
            var count = 0;
            foreach (var line in dialogue.All)
            {
                count++;
                Require(ids.Add(line.id), $"Duplicate line ID {line.id}");
                Require(speakers.Contains(line.speaker) && !string.IsNullOrEmpty(line.text),
                    $"Line {line.id} needs a speaker and words.");
                Require(dialogue.PortraitOf(line) != null, $"Line {line.id} needs a head: {line.portrait}");
            }

            // An exact count catches both lost and extra lines; the pass log in Run repeats the
            // same 84.
            Require(count == 84, $"The registry holds 84 lines: {count}");
            foreach (var slide in NovelView.Script.Concat(NovelView.RocksScript))
            {
                Require(dialogue.Find(slide.Id) != null && dialogue.PortraitOf(dialogue.Find(slide.Id)) != null,
                    $"The novel line {slide.Id} needs a head.");
            }

            for (var step = 1; step <= 8; step++)
            {
                // Steps 1 to 8 map to MIC_TUT_01..MIC_TUT_08 and to Lines[1]..Lines[8]; Lines[0]
                // is not compared. The literal "0" in the ID only fits single-digit steps.
                Require(dialogue.Find($"MIC_TUT_0{step}").text == TutorialScript.Lines[step],
                    $"Tutorial step {step} must match the registry.");
            }

            // Ending text is compared after VoiceLines.Format, so EndingView.Lines must hold the
            // formatted form of END_01 and END_02.
            Require(VoiceLines.Format(dialogue.Find("END_01")) == EndingView.Lines[0] &&
                    VoiceLines.Format(dialogue.Find("END_02")) == EndingView.Lines[1],
                "Ending lines must match the registry.");
            for (var day = 1; day <= 5; day++)
            {
                // Day notes need a recorded clip as well as an entry; the night openings below
                // need only the entry.
                Require(dialogue.Find($"DAY_NOTE_{day}") != null && dialogue.HasClip($"DAY_NOTE_{day}"),
                    $"The calendar reads the father's note DAY_NOTE_{day}.");
            }

            for (var night = 1; night <= 5; night++)
            {
                Require(dialogue.Find($"MIC_START_0{night}") != null, $"Night {night} needs Lanravan's opening line.");
            }
        }

        /// <summary>
        /// Loads night 1 on the live NightDirector, checks its opening, tutorial and pause, plays
        /// it to dawn through Stage2ScenarioChecks.PlayNightOne, then drives a separate NightSpeech
        /// directly and ends with Restart.
        /// </summary>
        static void RunNight(Dialogue dialogue, Action<string> capture)
        {
            var flow = UnityEngine.Object.FindFirstObjectByType<GameFlow>();
            var night = UnityEngine.Object.FindFirstObjectByType<NightDirector>();
            var result = UnityEngine.Object.FindFirstObjectByType<ResultView>();
            Require(flow != null && night != null && result != null, "Game flow is missing; run Tools/Unity.ps1 -Task Setup.");
            flow.Suspend();
            var view = dialogue.View;
            night.LoadNight(1, false);
            // The night opens with Lanravan talking on the strip, with his head, before the watch begins.
            Require(dialogue.Current != null && dialogue.Current.id == "MIC_START_01" &&
                    view.Visible && view.Face != null && view.SpeakerText == "Мик" &&
                    view.LineText.Contains("Поможешь"),
                "Night 1 opens with Lanravan's head and line on the strip.");
            capture?.Invoke("stage-4-dialogue-start");
            // SkipLine must report success; afterwards the strip may be empty or already hold a
            // later line, since only MIC_START_01 is ruled out.
            Require(dialogue.SkipLine() && (dialogue.Current == null || dialogue.Current.id != "MIC_START_01"),
                "Space must skip the line being read.");

            // The watch begins: the tutorial's first step is spoken in Lanravan's voice, and the pause holds him too.
            night.Begin();
            Require(dialogue.LastVoice == "MIC_TUT_01" && night.Hint.Contains("наведём"),
                "The tutorial speaks its first step.");
            night.TogglePause();
            // Elapsed is read after pausing; a 5 s Tick must leave it unchanged within
            // Mathf.Approximately.
            var elapsed = dialogue.Queue.Elapsed;
            dialogue.Tick(5f);
            Require(dialogue.Paused && Mathf.Approximately(elapsed, dialogue.Queue.Elapsed), "Pause holds the line.");
            night.TogglePause();
            Require(!dialogue.Paused, "Unpausing resumes the line.");

            // Night 1 plays out to dawn; watch what is spoken and what is heard along the way.
            var heard = new System.Collections.Generic.List<string>();
            // effects gathers every name seen in sound.Recent over the night; heard keeps
            // LastVoice in order, dropping only a repeat of its last entry, so A A B A is stored
            // as A B A.
            var effects = new System.Collections.Generic.HashSet<string>();
            var sound = night.Sound;
            var radioShown = false;
            Stage2ScenarioChecks.PlayNightOne(night, () =>
            {
                if (sound != null)
                {
                    foreach (var effect in sound.Recent)
                    {
                        effects.Add(effect);
                    }
                    // Clearing Recent after copying means each callback adds only effects played
                    // since the previous one.
                    sound.Recent.Clear();
                }

                var voice = dialogue.LastVoice;
                if (heard.Count == 0 || heard[heard.Count - 1] != voice)
                {
                    heard.Add(voice);
                }

                // The radio check and its capture happen once, at the first visible on-air line.
                if (!radioShown && dialogue.Current != null && dialogue.Current.onAir && view.Visible)
                {
                    Require(view.SpeakerText.EndsWith("по радио") && view.Face != null, "A voice on air is marked as radio.");
                    capture?.Invoke("stage-4-dialogue-radio");
                    radioShown = true;
                }
            });
            var story = string.Join(" ", heard);
            foreach (var voice in new[] { "MIC_START_01", "N01_RAD_01", "N01_RAD_02", "N01_RAD_03", "TOB_SYS_01", "TOB_SYS_04", "MIC_RESULT_01" })
            {
                Require(heard.Contains(voice), $"Night 1 must voice {voice}: {story}");
            }

            // IndexOf returns first occurrences, so the order checked is that of each line's first
            // hearing.
            Require(heard.IndexOf("N01_RAD_01") < heard.IndexOf("N01_RAD_02") &&
                    heard.IndexOf("N01_RAD_02") < heard.IndexOf("N01_RAD_03"),
                $"The exchange plays in order: {story}");
            Require(radioShown, "A radio voice must reach the strip.");
            foreach (var effect in new[] { "entry-bell", "lens-turn", "signal-ready", "dock-creak",
                "unload-barrels", "oil-pour", "dawn-sting" })
            {
                // A null Sound skips these checks. LastEffect covers an effect played after the
                // callback last drained Recent.
                Require(sound == null || effects.Contains(effect) || sound.LastEffect == effect,
                    $"Night 1 must sound {effect}: {string.Join(" ", effects)}");
            }

            // Dawn: Lanravan's own line is the result, and the card keeps the numbers without speaking them again.
            Require(dialogue.Current != null && dialogue.Current.id == "MIC_RESULT_01" &&
                    result.Visible && !result.Body.Contains("Мик:"),
                "Dawn: Lanravan's result line is on the strip, the card keeps the numbers.");

            // Story exchanges open on their events, and a warning cuts in over a story.
            var speech = new NightSpeech();
            var sim = new NightSimulation(NightConfig.Night(3));
            sim.StartShift();
            dialogue.Clear();
            // One TobyIncoming event on night 3 must put N03_RAD_01 on air with two more lines
            // waiting, so the exchange is queued whole at once.
            speech.Step(dialogue, 3, sim, new[] { new NightEvent(NightEventType.TobyIncoming, -1, default, 0f) },
                tutorialBusy: false);
            Require(dialogue.Current.id == "N03_RAD_01" && dialogue.Queue.Waiting == 2,
                "Night 3: Toby's approach opens his exchange with Lanravan.");
            dialogue.Clear();
            // Both the dialogue and NightSpeech are reset, so the night 4 step starts with nothing
            // said before.
            speech.Reset();
            speech.Step(dialogue, 4, sim, new[] { new NightEvent(NightEventType.CargoDelivered, -1, default, 0f) },
                tutorialBusy: false);
            Require(dialogue.Current.id == "N04_RAD_04", "Night 4: Toby breathes out after the delivery.");
            // No Clear here: N04_RAD_04 is still on air when FuelLow arrives, so MIC_SYS_01 being
            // current shows the warning cut in.
            speech.Step(dialogue, 4, sim, new[] { new NightEvent(NightEventType.FuelLow, -1, default, 0f) },
                tutorialBusy: false);
            Require(dialogue.Current.id == "MIC_SYS_01", "A fuel warning cuts in over the story.");
            dialogue.Clear();

            // Restart must play the night through again, from its own opening.
            night.Restart();
            // CloseCalls at 0 shows that Restart resets NightSpeech's counters too, not just the
            // dialogue.
            Require(dialogue.Current != null && dialogue.Current.id == "MIC_START_01" && night.Speech.CloseCalls == 0,
                "A restarted night forgets what was said and opens again.");
            // Suspending and clearing leaves the scene quiet before RunCampaign.
            night.Suspend();
            dialogue.Clear();
        }

        /// <summary>
        /// Drives the day, ending and settings screens through the live GameFlow, using its own
        /// temporary folder, apart from the one RunSound uses.
        /// </summary>
        static void RunCampaign(Dialogue dialogue, Action<string> capture)
        {
            var flow = UnityEngine.Object.FindFirstObjectByType<GameFlow>();
            var screens = flow.Screens;
            var view = dialogue.View;
            var cache = Path.Combine(Application.temporaryCachePath, "lanravan-stage4-checks");
            if (Directory.Exists(cache))
            {
                Directory.Delete(cache, recursive: true);
            }

            try
            {
                // The morning note is the father speaking, and skipping it leaves his words on the strip.
                flow.Initialize(cache);
                flow.NewGame();
                var calendar = screens.Day;
                // Starts is sampled before Advance(0.9f) so the check can demand exactly one new
                // start: the note is voiced once, not restarted.
                var opened = dialogue.Queue.Starts;
                calendar.Advance(0.9f);
                Require(dialogue.LastVoice == "DAY_NOTE_1" && view.Visible && view.SpeakerText == "Отец" &&
                        view.Face != null && dialogue.Queue.Starts == opened + 1,
                    "The father's note is spoken in his voice with his head.");
                capture?.Invoke("stage-4-dialogue-day");
                // Skipping stops the voice, but the strip must stay visible with the note's text,
                // unlike the menu below, which hides it.
                Require(dialogue.SkipLine() && view.Visible && view.LineText.Contains("Вернусь скоро"),
                    "Space ends the note's voice; its words stay on the strip.");

                // Dawn: the ending is the father, then Lanravan, and the menu stops the talk.
                screens.Show(FlowScreen.Ending);
                screens.Ending.Begin();
                Require(dialogue.LastVoice == "END_01" && view.SpeakerText == "Отец" && view.Face != null,
                    "The father speaks first at dawn.");
                capture?.Invoke("stage-4-dialogue-ending");
                screens.Ending.Next();
                Require(dialogue.LastVoice == "END_02" && view.SpeakerText == "Мик", "Lanravan answers.");
                flow.ShowMenu();
                Require(!view.Visible, "The menu leaves the talk behind.");

                // The settings voice: «Тест голоса» speaks a line on the strip.
                screens.Press("settings");
                screens.Press("voice-test");
                Require(dialogue.LastVoice == "MIC_TUT_01" && view.Visible, "«Тест голоса» plays a line from the settings.");
                capture?.Invoke("stage-4-settings-voice");
                screens.Press("menu");
                dialogue.Clear();
                capture?.Invoke("stage-4-menu");
            }
            finally
            {
                // Runs even when a Require throws, so the folder never outlives the check.
                if (Directory.Exists(cache))
                {
                    Directory.Delete(cache, recursive: true);
                }
            }
        }

        /// <summary>
        /// A false condition throws with the STAGE4 prefix; no caller here catches it, so the first
        /// failure ends Run, with only the finally blocks cleaning up.
        /// </summary>
        static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new Exception($"STAGE4: {message}");
            }
        }
    }
}
