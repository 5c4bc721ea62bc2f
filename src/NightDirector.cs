/*
 * Drives one night of play in Unity around a NightSimulation that is built lazily. FixedUpdate
 * advances it through Tick, which steps the simulation, drains its events and sends them through
 * Consume to flashes, speech, sound and the tutorial. Present runs from LateUpdate and after most
 * input, and rebuilds the frame from simulation state: ship views, entry warnings, pier status,
 * gauges, focus text and course preview. OnGUI turns keys and mouse clicks into Begin, Restart,
 * TogglePause and the pointer calls. Configure and LoadNight switch designs by setting simulation
 * to null and calling Ensure, while Restart resets the existing simulation for a fresh shift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lanravan
{
    /// <summary>
    /// Binds one NightSimulation to the Unity map and to OnGUI input.
    /// The simulation owns every rule; this class owns clock, selection and drawing.
    /// </summary>
    public sealed class NightDirector : MonoBehaviour
    {
        /// <summary>
        /// Scene references. Configure and the Attach methods overwrite them at run time, and
        /// Present does nothing while map, pool or overlay is null.
        /// </summary>
        [SerializeField] private Stage0MapPreview map;
        [SerializeField] private ShipViewPool pool;
        [SerializeField] private NightOverlay overlay;
        [SerializeField] private NightHud gauges;
        [SerializeField] private GameplayHud hud;
        [SerializeField] private CoursePreview preview;
        [SerializeField] private ResultView result;
        [SerializeField] private StormView storm;

        /// <summary>
        /// Refreshes at once, so a storm attached partway through a night matches the current
        /// Stormy and enabled state.
        /// </summary>
        public void AttachStorm(StormView view)
        {
            storm = view;
            RefreshStorm();
        }

        public void RefreshStorm()
        {
            // The storm shows only while the night is stormy and this component is enabled.
            // Suspend disables the component and then calls this to hide it.
            if (storm != null) storm.SetActive(Stormy && enabled);
        }

        /// <summary>
        /// True only on night 4. It reads the stored number, so a placeholder night 4 that borrows
        /// night 1's design still storms.
        /// </summary>
        public bool Stormy => Night == 4;

        public StormView Storm => storm;
        [SerializeField] private Dialogue dialogue;
        [SerializeField] private SoundDirector sound;
        [SerializeField] private NightArt art;
        /// <summary>
        /// LoadNight clamps this to 1..5, but Configure stores whatever number it is given.
        /// </summary>
        [SerializeField] private int night = 1;

        /// <summary>True when this night has no design of its own and borrows night 1's.</summary>
        public bool PlaceholderNight { get; private set; }
        public int Night => night;
        public bool MenuAvailable { get; set; }
        /// <summary>Whether the guided prologue (tutorial ships) plays for this night.</summary>
        [SerializeField] private bool tutorialEnabled = true;
        public bool TutorialEnabled
        {
            get { return tutorialEnabled; }
            set { tutorialEnabled = value; }
        }
        public bool AutoStart { get; set; }
        /// <summary>
        /// While set, OnGUI ignores all input and the Ready-phase prompt in ResultText is blank.
        /// </summary>
        private bool inputLocked;
        public bool InputLocked
        {
            get { return inputLocked; }
            set
            {
                // Input is ignored on the frame of unlocking: the click that closed
                // the journal or brief must not reach the map.
                if (inputLocked && !value) unlockedFrame = Time.frameCount;
                inputLocked = value;
            }
        }

        /// <summary>
        /// Reading this builds the simulation first if none exists.
        /// </summary>
        public NightSimulation Simulation { get { return Ensure(); } }
        public TutorialScript Tutorial { get { return tutorial; } }
        public int SeaShips { get { return seaShips; } }
        public int ShiftNumber { get; private set; }
        public ShipState Ghost { get { return ghost; } }
        public bool Paused { get; private set; }
        public string Hint { get { return DisplayedHint(); } }
        public bool PreviewShown { get { return previewShown; } }
        public string LastVoice { get { return dialogue != null ? dialogue.LastVoice : ""; } }
        public Dialogue Dialogue { get { return dialogue; } }
        public NightSpeech Speech { get { return speech; } }

        /// <summary>Set before Restart to have the dialogue note that the night begins again.</summary>
        public bool ResumeNote { get; set; }
        /// <summary>
        /// Holds only the events from the latest Consume call, because each call replaces the list.
        /// </summary>
        public IReadOnlyList<NightEvent> RecentEvents { get { return recent; } }
        private readonly TutorialScript tutorial = new TutorialScript();
        private readonly List<NightEvent> recent = new List<NightEvent>();
        private readonly NightSpeech speech = new NightSpeech();
        /// <summary>
        /// Number of waves not flagged toby in the current design. Ensure recomputes it whenever it
        /// builds a simulation, and it is the denominator in the status line and the result view.
        /// </summary>
        private int seaShips;
        private NightSimulation simulation;
        private ShipState ghost;
        private bool previewShown;
        /// <summary>
        /// Last pointer position in map coordinates. Every pointer call and Aim update it, and the
        /// course preview, the cursor hint and the tutorial read it.
        /// </summary>
        private Vector2 pointer;
        /// <summary>
        /// clock counts seconds of live play since Restart. deliveredAt is the clock reading at the
        /// last CargoDelivered event, or -1 when there is none, and it times the pier's four-second
        /// thank-you.
        /// </summary>
        private float clock, deliveredAt = -1f;
        /// <summary>
        /// Id of the focused ship whose ready cue has already played, or -1. The cue plays once per
        /// ship until focus is lost.
        /// </summary>
        private int readyFor = -1;
        private int unlockedFrame = -1;

        /// <summary>Invoked after dawn to move on to the next night.</summary>
        public Action ContinueRequested;
        /// <summary>
        /// Buffer reused across ships and frames for the eight screen-space corners that PickDrawn
        /// projects.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[8];

        /// <summary>Other systems may read player-facing sounds without being able to replace the director's simulation effects.</summary>
        public SoundDirector Sound { get { return sound; } }

        /// <summary>
        /// The clock, pausing, pointer input and entry warnings are active only in the Tutorial,
        /// Running and Overtime phases.
        /// </summary>
        public bool Live { get { var phase = Ensure().Phase; return phase == NightPhase.Tutorial || phase == NightPhase.Running || phase == NightPhase.Overtime; } }

        /// <summary>
        /// Replaces the scene references, drops the current simulation, builds a fresh one for the
        /// given night and paints it.
        /// </summary>
        public void Configure(int number, Stage0MapPreview sceneMap, ShipViewPool views, NightOverlay labels, NightHud nightHud, GameplayHud gameplayHud, CoursePreview course)
        {
            night = number;
            map = sceneMap; pool = views; overlay = labels; gauges = nightHud; hud = gameplayHud; preview = course;
            simulation = null;
            Ensure(); Present();
        }

        public void AttachPresentation(ResultView resultView)
        {
            result = resultView;
            Present();
        }

        public void AttachDialogue(Dialogue talk)
        {
            dialogue = talk;
            if (talk != null) talk.SetClockOwner(this);
        }

        public void AttachSound(SoundDirector director) { sound = director; }

        /// <summary>
        /// Returns the cached simulation, or builds one from the night's config. For a night
        /// without a design, NightConfig.Night throws ArgumentOutOfRangeException. The code then
        /// takes night 1's config, sets its number to the requested night and sets PlaceholderNight
        /// to true.
        /// </summary>
        private NightSimulation Ensure()
        {
            if (simulation != null) return simulation;
            NightConfig config;
            try { config = NightConfig.Night(night); PlaceholderNight = false; }
            // Nights without a design borrow night 1's and keep their own number.
            catch (ArgumentOutOfRangeException) { config = NightConfig.Night(1); config.number = night; PlaceholderNight = true; }
            simulation = new NightSimulation(config);
            RefreshStorm();
            seaShips = 0;
            // Toby waves are left out, so the saved count is measured against sea ships only.
            foreach (WaveEntry wave in simulation.Config.waves) if (!wave.toby) seaShips++;

            // Each new simulation re-sends the approach zone to the pier corridor.
            if (overlay != null && overlay.Pier != null) overlay.Pier.SetCorridor(DeliveryModel.ApproachZone);
            return simulation;
        }

        private void Awake()
        {
            // Ten ships in the preview camera are a cast test, not information design.
            if (map != null) map.InteractivePreview = false;
            Ensure();
        }

        private void FixedUpdate()
        {
            // A paused shift does not advance.
            if (!Paused) Tick(Time.fixedDeltaTime);
        }

        private void LateUpdate()
        {
            // MonoBehaviour order: painting is known to be correct only after every
            // controller has finished this frame, including a tick drawn this frame.
            Present();
        }

        private void OnApplicationFocus(bool focused)
        {
            // Losing focus during live, unpaused play pauses the night. Regaining focus never
            // unpauses it.
            if (!focused && Live && !Paused) TogglePause();
        }

        /// <summary>
        /// The order of steps matters. The simulation steps first, its events are consumed into
        /// recent, the tutorial then sees those events, and only then does dialogue advance. The
        /// clock runs only during live phases, but the simulation is stepped in every phase.
        /// </summary>
        public void Tick(float dt)
        {
            NightSimulation sim = Ensure();
            if (Live) clock += dt;
            sim.Step(dt);
            Consume(sim.DrainEvents());
            AdvanceTutorial(dt);
            if (dialogue != null) dialogue.Tick(dt);

            // The aim controls depend on a distinct ready moment per ship.
            ShipState selected = Focused(sim);
            // Losing focus clears readyFor, so refocusing the same ship later plays the ready cue
            // again.
            if (selected == null) readyFor = -1;
            else if (selected.Signal >= 1 && readyFor != selected.Id)
            {
                readyFor = selected.Id;
                if (sound != null)
                    sound.PlayAt("signal-ready", MarineMap.ToWorld(selected.Motion.Position.x, selected.Motion.Position.y), 0.7f);
            }
            // The ghost moves on its own motion and is dropped once its whole hull has left the
            // map bounds.
            if (ghost != null) { ghost.Advance(dt); if (OutOfSea(ghost)) ghost = null; }
        }

        /// <summary>
        /// Acts only in the Ready phase. With tutorials on, night 2 can start the dim demo. Night 1
        /// starts the prologue on first play and a retry otherwise. Every other case disables the
        /// tutorial and starts the shift directly. AdvanceTutorial(0) lets the tutorial react to
        /// the start events in the same call.
        /// </summary>
        public void Begin()
        {
            NightSimulation sim = Ensure();
            if (sim.Phase != NightPhase.Ready) return;
            if (tutorialEnabled && night == 2 && tutorial.NeedsDim) tutorial.BeginDim(sim.BeginDimDemo().Id);
            else if (tutorialEnabled && night == 1)
            {
                if (tutorial.NeedsPrologue) tutorial.BeginPrologue(sim.BeginTutorial().Id);
                else { tutorial.BeginRetry(); sim.StartShift(); }
            }
            else { tutorial.Disable(); sim.StartShift(); }
            Consume(sim.DrainEvents());
            AdvanceTutorial(0f);
            Present();
        }

        /// <summary>The menu's one doorway: choose a night and say whether its prologue was learned.
        /// Choosing the night you are already on is a retry; a warning, when it costs something, is the caller's business.</summary>
        public void LoadNight(int number, bool prologueLearned)
        {
            // For example, 0 becomes 1 and 9 becomes 5. Tutorials are enabled only for nights 1
            // and 2.
            night = Mathf.Clamp(number, 1, 5);
            tutorialEnabled = night <= 2;
            if (prologueLearned) tutorial.MarkPrologueLearned(); else tutorial.ResetLearning();
            simulation = null; // the next design's briefing is not the old one
            // Restart then runs the usual shift reset, including Begin when AutoStart is set.
            Ensure(); Restart();
        }

        /// <summary>Dawn holds the night on its sting instead of ending it; the brief's button is this.</summary>
        public void ContinueAfterDawn()
        {
            // Continues only from a won night that has a listener. Otherwise nothing happens.
            if (Ensure().Phase == NightPhase.Won && ContinueRequested != null) ContinueRequested();
        }

        /// <summary>Applies the player's settings to sound, dialogue, text size and storm.</summary>
        public void ApplySettings(GameSettings settings)
        {
            // With the sound director present, entry cues come from it and the warnings view stays silent.
            if (overlay != null && overlay.Entries != null)
                overlay.Entries.SetVolume(sound != null ? 0 : settings.Effects / 100f);
            if (dialogue != null) dialogue.ApplySettings(settings);
            if (hud != null) hud.SetLargeText(settings.LargeText);
            if (storm != null) storm.ApplySettings(settings);
        }

        /// <summary>
        /// Each call increments ShiftNumber, resets the simulation, and clears all per-shift state
        /// held here: pause, clock, delivery time, ready cue, ghost, tutorial, recent events and
        /// speech. It then queues the opening lines: the optional resume note first, then the
        /// night's start line, whose key ends in the night number.
        /// </summary>
        public void Restart()
        {
            ShiftNumber++;
            Ensure().Reset();
            Paused = false; clock = 0; deliveredAt = -1; readyFor = -1; ghost = null;
            tutorial.Disable(); recent.Clear(); speech.Reset();
            if (dialogue != null)
            {
                dialogue.Clear();
                if (ResumeNote) dialogue.Say("MIC_CONTEXT_04", SpeechKind.Story, 12f); // you came back and it starts over
                dialogue.Say("MIC_START_0" + night, SpeechKind.Story, 12f);
            }
            // One-shot: each time ResumeNote is set, the note is spoken at most once.
            ResumeNote = false;
            pool.Clear(); preview.Hide();
            // The art lookup happens only while no art is cached. Once found, it is kept.
            if (art == null) art = FindFirstObjectByType<NightArt>();
            if (art != null) art.SetRocks(simulation.Config.rocks);
            Present();
            // With AutoStart the Ready phase is passed straight into Begin, which is also why
            // ResultText shows no prompt then.
            if (AutoStart) Begin();
        }

        /// <summary>
        /// Outside live phases this does nothing, so a Ready or won night cannot be paused. Pausing
        /// cancels any signal being held, and unpausing does not restore it.
        /// </summary>
        public void TogglePause()
        {
            if (!Live) return;
            Paused = !Paused;
            if (Paused) simulation.Cancel();
            if (dialogue != null) dialogue.Pause(Paused);
            Present();
        }

        /// <summary>Hides the night without changing it, for the journal and for leaving for the menu.</summary>
        public void Suspend()
        {
            enabled = false;
            RefreshStorm();
            pool.Clear(); overlay.FollowToby(null);
            overlay.ShowCursorHint("", Vector3.zero);
            // An empty Begin/End pair clears every entry mark.
            overlay.Entries.Begin(); overlay.Entries.End();
            overlay.Pier.HideStatus(); overlay.Pier.SetCorridorActive(false);
            if (result != null) result.Hide();
            preview.Hide();
        }

        /// <summary>
        /// The pointer is stored even when the press is ignored. The return value says whether the
        /// simulation took hold of a ship.
        /// </summary>
        public bool PointerDown(Vector2 point)
        {
            pointer = point;
            if (Paused || !Live) return false;
            bool held = simulation.Hold(point);
            Present();
            return held;
        }

        public void Aim(Vector2 point)
        {
            pointer = point;
        }

        public bool PointerUp(Vector2 point)
        {
            pointer = point;
            // Outside live play, releasing drops any held signal.
            if (Paused || !Live) { Ensure().Cancel(); return false; }
            ShipState selected = Focused(simulation);
            // The refusal reason is chosen before Release changes state, in this priority: no
            // focused ship gives none, then empty fuel, then a signal below full, then an invalid
            // waypoint. It is spoken only if Release refuses.
            string warning = selected == null ? null
                : simulation.Fuel.Level == FuelLevel.Empty ? "MIC_SYS_07"
                : selected.Signal < 1 ? "MIC_SYS_06"
                : (!SignalController.ValidWaypoint(selected, point) ? "MIC_SYS_04" : null);
            bool accepted = simulation.Release(point);
            Consume(simulation.DrainEvents());
            if (!accepted && warning != null && dialogue != null) dialogue.Say(warning, SpeechKind.Refusal, 10f);
            AdvanceTutorial(0f);
            preview.Hide();
            Present();
            return accepted;
        }

        public void CancelSignal()
        {
            Ensure().Cancel();
            preview.Hide(); Present();
        }

        /// <summary>
        /// When tutorial.Update reports the guided part finished, the tutorial ship is copied into
        /// the ghost, the shift starts and the start events are consumed at once. After that, a due
        /// voice line is spoken exactly once, and the standing line is set while a tutorial line is
        /// showing and cleared otherwise.
        /// </summary>
        private void AdvanceTutorial(float dt)
        {
            NightSimulation sim = Ensure();
            if (tutorial.Update(sim, pointer, dt, recent))
            {
                foreach (ShipState ship in sim.Ships) if (ship.Id == tutorial.ShipId)
                    {
                        // A ghost copy of the tutorial ship sails on once the shift starts.
                        // It is only drawn, never handed to the controller, audio, dialogue or night result.
                        ghost = new ShipState(ship.Id, ShipKind.Fishing, ship.Motion.Position, ship.Motion.Heading);
                        // Assigning Motion carries over the ship's full motion state, not only the
                        // position and heading the constructor took.
                        ghost.Motion = ship.Motion;
                        ghost.Invulnerable = true;
                    }
                sim.StartShift(); Consume(sim.DrainEvents());
            }
            if (dialogue == null) return;
            if (tutorial.VoiceDue) { dialogue.Say(tutorial.VoiceId, SpeechKind.Tutorial, 6f); tutorial.MarkVoicePlayed(); }
            dialogue.SetStanding(tutorial.Line != null ? tutorial.VoiceId : null);
        }

        /// <summary>
        /// Replaces recent with this batch and records the delivery time. It flashes perfect saves
        /// and losses at their map positions, then passes the batch to speech and, when present,
        /// sound. A ShipSaved Value of 1 or more marks a perfect course, and a ShipLost Value holds
        /// the FailCause.
        /// </summary>
        private void Consume(List<NightEvent> events)
        {
            recent.Clear(); recent.AddRange(events);
            foreach (NightEvent item in events)
            {
                if (item.Type == NightEventType.CargoDelivered) deliveredAt = clock;
                Vector3 position = MarineMap.ToWorld(item.Position.x, item.Position.y);
                if (item.Type == NightEventType.ShipSaved && item.Value >= 1) overlay.Flash("Идеальный курс!", position, NightArt.Perfect);
                // Losses get their own reading on the chart.
                if (item.Type == NightEventType.ShipLost) overlay.Flash(LossText((FailCause)item.Value), position, NightArt.Danger);
            }
            // Speech sees every batch, including batches drained from Begin, PointerUp and the
            // tutorial handoff, not only those from Tick.
            speech.Step(dialogue, night, Ensure(), events, tutorial.Active);
            if (sound != null) Sounds(events);
        }

        /// <summary>One cue per event that has one.</summary>
        private void Sounds(List<NightEvent> events)
        {
            NightSimulation sim = Ensure();
            foreach (NightEvent item in events)
            {
                ShipState subject = null;
                // A negative ShipId means the event concerns no ship.
                if (item.ShipId >= 0) foreach (ShipState ship in sim.Ships) if (ship.Id == item.ShipId) subject = ship;
                Vector2 at = subject != null ? subject.Motion.Position : item.Position;
                Vector3 world = MarineMap.ToWorld(at.x, at.y);
                switch (item.Type)
                {
                    case NightEventType.EntryWarning: sound.PlayAt("entry-bell", world, 0.75f); break;
                    case NightEventType.CourseAccepted:
                        sound.PlayAt("lens-turn", MarineMap.Lamp, 0.8f);
                        // Large ships get the large horn and non-Toby fishing ships the fishing
                        // horn. Every other kind, Toby included, gets the barge horn.
                        if (subject != null) sound.PlayAt(subject.Kind == ShipKind.Large ? "horn-large"
                                : subject.Kind == ShipKind.Fishing && !subject.IsToby ? "horn-fishing" : "horn-barge", world, 1, 0.35f);
                        break;
                    // A perfect course adds a second note.
                    case NightEventType.ShipSaved:
                        sound.PlayAt("ship-saved", world, 0.7f);
                        if (item.Value >= 1) sound.PlayAt("signal-ready", world, 0.8f, 0.25f);
                        break;
                    case NightEventType.ShipLost:
                        FailCause cause = (FailCause)item.Value;
                        // Only grounding and collision use the collision sound. Every other cause,
                        // such as a wrong gate or Toby lost, uses a quieter bell.
                        if (cause == FailCause.Grounded || cause == FailCause.ShipsCollided) sound.PlayAt("collision", world);
                        else sound.PlayAt("entry-bell", world, 0.5f); // the bell means attention everywhere; the banner says what it was
                        break;
                    case NightEventType.DockingStarted: sound.PlayAt("dock-creak", MarineMap.Harbour); break;
                    case NightEventType.UnloadStarted: sound.PlayAt("unload-barrels", MarineMap.Harbour); break;
                    case NightEventType.CargoDelivered: sound.PlayAt("oil-pour", MarineMap.Lamp); break;
                    case NightEventType.Won: sound.Play2D("dawn-sting", 0.9f); break;
                }
            }
        }

        private string DisplayedHint()
        {
            return dialogue != null ? dialogue.Text : "";
        }

        /// <summary>
        /// Rebuilds the whole picture from simulation state on each call, so a second call after
        /// any change just repaints. Between BeginFrame and EndFrame, every shown ship is marked in
        /// the pool, including the ghost.
        /// </summary>
        public void Present()
        {
            if (map == null || pool == null || overlay == null) return;
            NightSimulation sim = Ensure();
            Camera camera = map.MapCamera;
            pool.BeginFrame();

            bool storming = storm != null && storm.Active;
            foreach (ShipState ship in sim.Ships)
            {
                ShipActor view = pool.Show(ship, ship.Kind, ship.IsToby, camera);
                // In a storm every hull that is not moored sways; moored ones sit still.
                float sway = storming && !ship.Moored ? 4.5f * Mathf.Sin(Time.unscaledTime * 1.6f + ship.Id * 1.3f) : 0;
                // A view is rebuilt only when its sway changes. In a storm that is nearly every
                // frame, and after a storm only the frame it stops.
                if (!Mathf.Approximately(view.Sway, sway)) { view.SetSway(sway); view.RefreshView(camera); }
            }
            // The storm animation stops while paused or outside live play.
            if (storm != null) storm.Paused = Paused || !Live;
            // The ghost is drawn as an ordinary fishing hull, never as Toby.
            if (ghost != null) pool.Show(ghost, ShipKind.Fishing, false, camera);
            pool.EndFrame();

            overlay.FollowToby(pool.Toby != null ? pool.Toby.transform : null);
            EntryWarningsView entries = overlay.Entries;
            entries.Begin();
            // Entry warnings are marked only during live phases, so a Ready or won night shows
            // none.
            if (Live) foreach (PendingEntry pending in sim.Pending)
                entries.Mark(pending.Position, pending.Heading, pending.Kind, pending.Toby, pending.SecondsLeft);
            entries.End();
            PresentPier(sim);

            gauges.SetState(sim.Config.number, sim.Remaining, sim.Config.durationSeconds, sim.Fuel.Amount);
            // The lamp's brightness is a night-level truth; the map material follows it.
            map.SetBeamStrength(sim.Fuel.Level == FuelLevel.Empty ? 0 : sim.Fuel.Level == FuelLevel.Normal ? 1 : 0.5f);

            ShipState selected = Focused(sim);
            ShipActor actor = null;
            if (selected != null) pool.Active.TryGetValue(selected.Id, out actor);
            // The aim marker sits on the focused ship when there is one and follows the pointer
            // otherwise.
            Vector2 aim = selected != null ? selected.Motion.Position : pointer;
            map.SetAim(MarineMap.ToWorld(aim.x, aim.y));
            // Focus text and the course preview show only for a focused ship with a drawn actor
            // during live, unpaused play. In every other case both are hidden.
            if (selected != null && actor != null && Live && !Paused)
            {
                string outcome = PresentCourse(sim, selected);
                string subject = selected.IsToby ? "Тоби · баржа" : actor.Type.displayName;
                // Names the ship's own gate, or any gate when it has none.
                string target = selected.IsToby ? "к причалу под маяком"
                    : selected.Gate >= 0 ? "в <color=#" + NightArt.GateHex(selected.Gate) + ">" + MarineRules.GateNames[selected.Gate] + " проход</color>" : "в любой проход";
                string instruction = selected.Signal >= 1 ? "Отпусти — " + outcome
                    : sim.Fuel.Level == FuelLevel.Empty ? "Фонарь погас — сигнал не идёт"
                    : sim.Fuel.SignalRate < 1 ? "Слабый свет — держи дольше" : "Держи свет";
                // Truncated, not rounded: a signal of 0.476 reads "47%".
                string readiness = Mathf.FloorToInt(selected.Signal * 100) + "%  ";
                hud.ShowFocus(actor.transform, subject + " · " + readiness + target + "\n" + instruction, selected.Signal);
            }
            else { preview.Hide(); previewShown = false; hud.HideFocus(); }
            // The cursor hint shows only before the shift, during live, unpaused play.
            bool before = tutorial.BeforeShift && Live && !Paused;
            overlay.ShowCursorHint(before ? tutorial.CursorHint : "", MarineMap.ToWorld(pointer.x, pointer.y));

            if (result != null)
            {
                // The result view appears only in the Won phase. It gets a continue label only
                // when something listens to ContinueRequested.
                if (sim.Phase == NightPhase.Won) result.ShowShift(sim, seaShips, ContinueRequested != null ? "Дальше · Enter" : null);
                else result.Hide();
            }
            hud.ShowTexts(StatusLine(sim), "", ResultText(sim));
        }

        /// <summary>
        /// Predicts the course the selected ship would take after its remaining ready delay and
        /// draws it. The course is dangerous if the waypoint is invalid, if any on-map sample
        /// grounds, or if any other active hull comes within the sum of both radii at a matching
        /// sample. A clean course is then classified by gate or by docking. The returned phrase
        /// goes into the focus text.
        /// </summary>
        private string PresentCourse(NightSimulation sim, ShipState selected)
        {
            bool valid = SignalController.ValidWaypoint(selected, pointer);
            Vector2 target = SignalController.OnSea(pointer);
            bool rocks = sim.Config.rocks;
            float delay = sim.SecondsToReady(selected);
            // An infinite or NaN delay is replaced with 1000 seconds so prediction can still run.
            if (float.IsInfinity(delay) || float.IsNaN(delay)) delay = 1000;
            Vector2[] path = ShipMotion.Predict(selected, target, delay);
            bool danger = !valid;
            // An invulnerable ship skips both the grounding and the collision checks.
            for (int i = 0; i < path.Length && !danger && !selected.Invulnerable; i++)
                if (MarineMap.Contains(MarineMap.ToWorld(path[i].x, path[i].y)) && MarineRules.Grounded(path[i], selected.Specs.Radius, rocks)) danger = true;
            // Routing the cursor through a moving ship is a preview problem, not a safe route.
            // Keep the simulation's collision semantics but predict the other hull at the same sample times.
            foreach (ShipState other in sim.Ships) {
                if (danger) break;
                if (selected.Invulnerable) break;
                // Resolved, moored and invulnerable ships are not treated as obstacles.
                if (other == selected || other.Resolved || other.Moored || other.Invulnerable) continue;
                ShipMotionState motion = other.Motion;
                float minDistance = selected.Specs.Radius + other.Specs.Radius;
                for (int i = 0; i < path.Length; i++) {
                    // The other hull advances six StepSeconds steps between samples, so it stands
                    // at the same moment as each path point.
                    if (i > 0)
                        for (int step = 0; step < 6; step++) motion = ShipMotion.Advance(motion, other.Specs, ShipMotion.StepSeconds);
                    // Off-map samples are not compared, though the other hull still advances past
                    // them.
                    if (!MarineMap.Contains(MarineMap.ToWorld(path[i].x, path[i].y))) continue;
                    if (Vector2.Distance(motion.Position, path[i]) <= minDistance) { danger = true; break; }
                }
            }
            string outcome = danger ? "опасный курс!" : "курс передан";
            Color? gate = null;
            // Gate and docking outcomes are worked out only for a valid, non-dangerous course of a
            // vulnerable ship. Otherwise the outcome stays at the danger or handover phrase.
            if (!danger && !selected.Invulnerable && valid)
            {
                bool stranded;
                int open = MarineRules.PredictGate(selected, target, delay, 60, out stranded, rocks);
                if (selected.IsToby)
                {
                    bool docks = DeliveryModel.PredictDocking(selected, target, delay, 60);
                    // For Toby, docking takes priority over stranding. A stranded Toby course also
                    // turns the preview dangerous.
                    outcome = docks ? "Тоби пришвартуется" : stranded ? "на камни!" : "мимо причала";
                    if (docks) gate = NightArt.CorridorColor; else if (stranded) danger = true;
                }
                else if (stranded) { danger = true; outcome = "на камни!"; }
                else if (open >= 0 && (selected.Gate < 0 || open == selected.Gate)) { outcome = selected.Commands == 0 ? "идеальный курс" : "курс в свой проход"; gate = NightArt.GateColors[open]; }
                else if (open >= 0) outcome = "это чужой проход";
                else if (open == MarineRules.NoGate) outcome = "мимо вешек";
            }
            preview.Show(path, danger, gate);
            previewShown = true;
            return outcome;
        }

        /// <summary>
        /// Sets the corridor highlight and the pier status from the delivery stage. The corridor
        /// lights while Toby is at sea or docking, and also during live play in the last ten
        /// seconds before a spawn while the stage is Expected, Complete or Lost.
        /// </summary>
        private void PresentPier(NightSimulation sim)
        {
            PierView pier = overlay.Pier;
            DeliveryModel delivery = sim.Delivery;
            bool waiting = delivery.Stage == DeliveryStage.Expected || delivery.Stage == DeliveryStage.Complete
                || delivery.Stage == DeliveryStage.Lost;
            bool sending = Live && waiting && delivery.SecondsUntilSpawn <= 10;
            bool active = sending || delivery.Stage == DeliveryStage.AtSea
                || delivery.Stage == DeliveryStage.Docking;
            if (pier.CorridorActive != active) pier.SetCorridorActive(active);

            // The run shown is runs delivered plus runs lost plus the one under way or awaited,
            // capped at the total. With 3 runs, 1 delivered, none lost and the next expected or
            // at sea, it reads "рейс 2 из 3".
            int current = Mathf.Min(sim.TobyRuns, delivery.Runs + delivery.LostRuns + 1);
            string round = sim.TobyRuns > 1 ? " · рейс " + Mathf.Max(1, current) + " из " + sim.TobyRuns : "";
            // The thank-you lasts four clock seconds after delivery. Because the clock only runs
            // live, it holds while paused.
            bool thanked = delivery.Stage == DeliveryStage.Complete && deliveredAt >= 0
                && clock - deliveredAt < 4;
            // The countdown rounds up and never shows less than 1: 3.2 seconds left reads "4 с".
            // During the thank-you, the countdown waits.
            if (sending && !thanked)
            {
                pier.ShowStatus("Тоби подходит · " + Mathf.Max(1, Mathf.CeilToInt(delivery.SecondsUntilSpawn)) + " с" + round);
                return;
            }
            switch (delivery.Stage)
            {
                case DeliveryStage.Expected: pier.HideStatus(); break;
                case DeliveryStage.AtSea: pier.ShowStatus("Тоби идёт к причалу" + round); break;
                case DeliveryStage.Docking: pier.ShowStatus("Тоби швартуется", delivery.StageProgress); break;
                case DeliveryStage.Unloading:
                    // Example: progress 0.25 with unloadSeconds 8 leaves 6 seconds, shown rounded
                    // up with a floor of 1.
                    float left = (1 - delivery.StageProgress) * sim.Config.unloadSeconds;
                    pier.ShowStatus("Разгрузка · " + Mathf.Max(1, Mathf.CeilToInt(left)) + " с", delivery.StageProgress);
                    break;
                case DeliveryStage.Complete:
                    if (thanked) pier.ShowStatus("Жир получен · +" + Mathf.RoundToInt(sim.Config.cargo), -1f);
                    else pier.HideStatus();
                    break;
                // A DeliveryLost cause gets its own wording. Any other loss gets the general one.
                case DeliveryStage.Lost: pier.ShowStatus(sim.Cause == FailCause.DeliveryLost ? "Доставка ушла в море" : "Доставка сорвана", -1f); break;
            }
        }

        /// <summary>
        /// The tutorial phase names its step. An empty lamp during live play shows the emergency
        /// countdown, rounded up and never negative. Otherwise the line shows saved, perfect and
        /// lost counts, with zero counts left out.
        /// </summary>
        private string StatusLine(NightSimulation sim)
        {
            if (sim.Phase == NightPhase.Tutorial) return tutorial.Step == TutorialStep.Dim ? "Тусклый свет · часы стоят" : "Обучение · часы стоят";
            if (Live && sim.Fuel.Level == FuelLevel.Empty) return "Фонарь гаснет · " + Mathf.Max(0, Mathf.CeilToInt(sim.Fuel.EmergencyRemaining)) + " с — нужен жир Тоби";
            string line = "Проведено " + sim.Saved + " из " + seaShips;
            if (sim.Perfect > 0) line += " · идеально " + sim.Perfect;
            if (sim.Lost > 0) line += " · потеряно " + sim.Lost;
            return line;
        }

        private string ResultText(NightSimulation sim)
        {
            // The pause text takes priority over every phase.
            if (Paused) return "Пауза\nEsc — продолжить · R — начать ночь заново" + (MenuAvailable ? " · M — меню" : "") + "\nНочь не сохраняется посреди смены: после выхода она начнётся заново";
            switch (sim.Phase)
            {
                case NightPhase.Ready:
                    // The Ready prompt is blank when AutoStart or an input lock would make it
                    // misleading.
                    if (AutoStart || InputLocked) return "";
                    string line = "Ночь " + night + " из 5" + (Stormy ? " · шторм" : "") + "\nEnter — начать смену";
                    return PlaceholderNight ? line + "\n(волны этой ночи ещё в работе — временно как в ночи 1)" : line;
                // The dawn text appears only when no result view is attached, because ShowShift
                // covers that case.
                case NightPhase.Won: return result != null ? "" : "Рассвет! Смена завершена\nПроведено " + sim.Saved + " · жир +" + Mathf.RoundToInt(sim.CargoReceived) + " · в баке " + Mathf.CeilToInt(sim.Fuel.Amount) + "%\nR — сыграть ночь снова";
                default: return "";
            }
        }

        /// <summary>
        /// Short label used for on-chart flashes. Any cause not listed, including MissedExit and
        /// LampOut, uses the default.
        /// </summary>
        public static string LossText(FailCause cause)
        {
            switch (cause)
            {
                case FailCause.Grounded: return "На камни!";
                case FailCause.ShipsCollided: return "Столкнулись!";
                case FailCause.WrongGate: return "Не тот проход";
                case FailCause.DeliveryLost: return "Тоби ушёл в море";
                default: return "Мимо вешек";
            }
        }

        /// <summary>
        /// Longer sentence for a cause. WrongGate has no case of its own and falls to the default.
        /// </summary>
        public static string CauseText(FailCause cause)
        {
            switch (cause)
            {
                case FailCause.ShipsCollided: return "Корабли столкнулись";
                case FailCause.Grounded: return "Корабль налетел на скалы или берег";
                case FailCause.MissedExit: return "Корабль потерял безопасный курс";
                case FailCause.LampOut: return "Фонарь погас";
                case FailCause.DeliveryLost: return "Доставка ушла в море";
                default: return "Смена прервана";
            }
        }

        /// <summary>
        /// True only once the whole hull, radius included, is past an edge. The map's y coordinate
        /// is compared against the Z bounds.
        /// </summary>
        private static bool OutOfSea(ShipState ship)
        {
            Vector2 p = ship.Motion.Position;
            float r = ship.Specs.Radius;
            return p.x + r < MarineMap.MinX || p.x - r > MarineMap.MaxX || p.y + r < MarineMap.MinZ || p.y - r > MarineMap.MaxZ;
        }

        /// <summary>Position of the drawn hull nearest the pointer, hit-tested against its padded screen-space box.</summary>
        private bool PickDrawn(Vector2 mouse, out Vector2 position)
        {
            position = default(Vector2);
            // Picking is off while paused, outside live play, or before the simulation, pool and
            // map exist.
            if (simulation == null || pool == null || map == null || Paused || !Live) return false;
            Camera camera = map.MapCamera;
            float best = float.MaxValue;
            foreach (ShipState ship in simulation.Ships)
            {
                // Resolved, moored and never-visible ships cannot be picked.
                if (ship.Resolved || ship.Moored || !ship.HasBeenVisible) continue;
                ShipActor actor;
                if (!pool.Active.TryGetValue(ship.Id, out actor) || actor == null) continue;
                Bounds box = actor.DrawingBounds;
                Vector3 lo = box.min, hi = box.max;
                // Bits 0, 1 and 2 of i choose min or max on x, y and z, so i from 0 to 7 covers
                // all eight corners. For example, i = 5 gives (hi.x, lo.y, hi.z).
                for (int i = 0; i < 8; i++)
                    corners[i] = camera.WorldToScreenPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                Rect drawn = Rect.MinMaxRect(corners.Min(c => c.x), corners.Min(c => c.y), corners.Max(c => c.x), corners.Max(c => c.y));
                // The padding is at least 8 pixels. At a screen height of 1080 it is 12.96.
                float pad = Mathf.Max(8, Screen.height * 0.012f);
                drawn = Rect.MinMaxRect(drawn.xMin - pad, drawn.yMin - pad, drawn.xMax + pad, drawn.yMax + pad);
                if (!drawn.Contains(mouse)) continue;
                // When several padded boxes contain the cursor, the ship whose box center is
                // closest wins.
                float distance = (drawn.center - mouse).sqrMagnitude;
                if (distance < best) { best = distance; position = ship.Motion.Position; }
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// A focus id that names a resolved or absent ship reads as no focus.
        /// </summary>
        private static ShipState Focused(NightSimulation sim)
        {
            int id = sim.Signal.FocusId;
            if (id < 0) return null;
            foreach (ShipState ship in sim.Ships) if (ship.Id == id && !ship.Resolved) return ship;
            return null;
        }

        /// <summary>
        /// OnGUI can run several times per frame, once per event, so keys act only on KeyDown and
        /// clicks only on their own mouse event types. Input is dropped while locked and on the
        /// frame of unlocking.
        /// </summary>
        private void OnGUI()
        {
            if (map == null || InputLocked || Time.frameCount == unlockedFrame) return;
            Event input = Event.current;
            if (input.type == EventType.KeyDown)
            {
                if (input.keyCode == KeyCode.Return || input.keyCode == KeyCode.KeypadEnter)
                {
                    // Enter continues after dawn when there is a listener. Otherwise it calls
                    // Begin, which ignores every phase but Ready.
                    if (Ensure().Phase == NightPhase.Won && ContinueRequested != null) ContinueAfterDawn();
                    else Begin();
                }
                // R restarts in any phase, including mid-shift and while paused.
                if (input.keyCode == KeyCode.R) Restart();
                if (input.keyCode == KeyCode.Space && dialogue != null && !Paused) dialogue.SkipLine();
                if (input.keyCode == KeyCode.Escape) TogglePause();
            }
            // GUI coordinates start at the top left, and camera screen points at the bottom left,
            // so y is flipped here.
            Vector3 mouse = new Vector3(input.mousePosition.x, Screen.height - input.mousePosition.y);
            Vector3 hit;
            bool over = MarineMap.TryProject(map.MapCamera.ScreenPointToRay(mouse), out hit);
            Vector2 point = MarineMap.ToMap(hit);
            if (input.type == EventType.MouseDown && input.button == 0)
            {
                Vector2 drawn;
                // Pick a ship already under the cursor before anything underneath it fires (most importantly the Pier).
                if (PickDrawn(new Vector2(mouse.x, mouse.y), out drawn)) PointerDown(drawn);
                else if (over) PointerDown(point);
            }
            // A right click drops the signal being held and hides the preview.
            if (input.type == EventType.MouseDown && input.button == 1) CancelSignal();
            if (input.type == EventType.MouseUp && input.button == 0) PointerUp(point);
            // Aim updates only while the cursor projects onto the map.
            if (over) Aim(point);
        }
    }
}
