using UnityEngine;

namespace Lanravan
{
    /// <summary>
    /// Owns what the player is allowed to be doing.
    ///
    ///   Menu  →  night plays behind the menu, the camera turns slowly over the water
    ///   Day   →  the settled result, with the road to the next episode
    ///   Night →  the Director runs the shift to its end
    ///   …     →  back to the menu
    /// </summary>
    public sealed class GameFlow : MonoBehaviour
    {
        [SerializeField] private NightDirector director;
        [SerializeField] private ScreensView screens;
        [SerializeField] private NightHud hud;
        [SerializeField] private Stage0MapPreview map;
        [SerializeField] private Dialogue dialogue;
        [SerializeField] private SoundDirector sound;
        [SerializeField] private NovelView novel;
        public CampaignState Campaign { get { return campaign; } }
        public SaveService Saves { get { return saves; } }
        public GameSettings Settings { get { return settings; } }

        public ScreensView Screens { get { return screens; } }
        public bool InNight { get; private set; }
        public Dialogue Dialogue { get { return dialogue; } }

        private SaveService saves;
        private CampaignState campaign;
        private GameSettings settings = new GameSettings();
        /// <summary>
        /// -1 means no shift has been recorded yet. Poll compares it with the director's shift
        /// number so each win is recorded once.
        /// </summary>
        private int recordedShift = -1;
        /// <summary>
        /// Only in memory, so the episode 2 briefing plays once per session and again after a
        /// restart.
        /// </summary>
        private int briefed = -1;

        // Left true once the flow has handed the screen over. Update checks it first so
        // nothing here touches the screen again.
        private bool suspended;

        public void Configure(NightDirector night, ScreensView views, NightHud gauges,
            Stage0MapPreview sceneMap)
        {
            director = night;
            screens = views;
            hud = gauges;
            map = sceneMap;
        }

        public void AttachDialogue(Dialogue talk) { dialogue = talk; }
        public void AttachNovel(NovelView view) { novel = view; }
        public NovelView Novel { get { return novel; } }

        public void AttachSound(SoundDirector director) { sound = director; }
        public SoundDirector Sound { get { return sound; } }

        private void Awake()
        {
            // Saves and settings must exist before ShowMenu reads progress.
            Initialize(null);
            ShowMenu();
        }

        public void Initialize(string saveFolder)
        {
            saves = new SaveService(saveFolder);
            settings = saves.LoadSettings();
            suspended = false;
            screens.Bind(OnCommand);
            director.ContinueRequested = OnContinue;
            director.MenuAvailable = true;
            ApplySettings();
        }

        /// <summary>
        /// Stops the flow from updating: the screens are hidden and the night view with its
        /// gauges is left running.
        /// </summary>
        public void Suspend()
        {
            suspended = true;
            InNight = false;
            screens.Show(FlowScreen.None);
            hud.HudCanvas.enabled = true;
            director.enabled = true;
        }

        public void ShowMenu()
        {
            // The menu always resets and disables the night first.
            LeaveNight();
            string below = null;
            CampaignState saved;
            // A finished campaign offers no Continue entry.
            if (saves.TryLoadProgress(out saved) && saved.Phase != CampaignPhase.Ending)
            {
                below = saved.Phase == CampaignPhase.Day
                    ? "Продолжить · день " + saved.Episode
                    : "Продолжить · ночь " + saved.Episode;
            }

            screens.SetContinue(below);
            screens.Show(FlowScreen.Menu);
            if (sound != null) sound.SetMood(SoundMood.Menu);
        }

        public void NewGame()
        {
            // Not saved here: ShowDay saves it, replacing any earlier progress.
            campaign = CampaignState.NewGame();
            ShowDay();
        }

        /// <summary>Starts the night of the current day's episode.</summary>
        public void StartWatch()
        {
            // Ignored outside the day phase, so a repeated "watch" command does nothing.
            if (campaign == null || campaign.Phase != CampaignPhase.Day) return;
            // Saved as Night before the shift starts. Leaving mid-shift then resumes through the
            // "continue" branch with the resume note.
            campaign.StartNight();
            saves.SaveProgress(campaign);
            EnterNight();
        }

        /// <summary>Finishes the current night without playing it.</summary>
        public void CompleteNightWithoutPlaying()
        {
            if (campaign == null || campaign.Phase != CampaignPhase.Night) return;
            campaign.CompleteNight();
            saves.SaveProgress(campaign);
            AfterDawn();
        }

        private void OnCommand(string command)
        {
            switch (command)
            {
                case "continue":
                    CampaignState loaded;
                    // The save may have vanished since the menu was drawn. Fall back to a fresh
                    // menu.
                    if (!saves.TryLoadProgress(out loaded)) { ShowMenu(); return; }
                    campaign = loaded;
                    if (campaign.Phase == CampaignPhase.Day) ShowDay();
                    else if (campaign.Phase == CampaignPhase.Night)
                    {
                        // The shift was left unfinished. Say so before the first wave, so
                        // the player is never dropped into one mid-action.
                        director.ResumeNote = true;
                        EnterNight();
                    }
                    else ShowEnding();
                    break;
                case "new":
                    // Asks before existing progress would be overwritten.
                    if (saves.HasProgress) screens.Show(FlowScreen.Confirm);
                    else NewGame();
                    break;
                case "confirm-new":
                    NewGame();
                    break;
                case "settings":
                    // On the web the browser owns fullscreen; the checkbox shows the mode the
                    // page is actually in.
                    if (Web) settings.Fullscreen = Screen.fullScreen;
                    screens.ShowSettings(settings);
                    break;
                case "settings-changed":
                    settings = screens.ReadSettings();
                    // Only written on change, since the browser may already be in the chosen mode.
                    if (Web && settings.Fullscreen != Screen.fullScreen)
                        Screen.fullScreen = settings.Fullscreen;
                    saves.SaveSettings(settings);
                    ApplySettings();
                    break;
                case "authors":
                    screens.Show(FlowScreen.Authors);
                    break;
                case "howto":
                    // The cast picks the overload with no completion callback.
                    if (novel != null) novel.Play((System.Action)null);
                    break;
                case "voice-test":
                    // A bench for the voice itself: one line, no score attached. Lets the
                    // synthesis be judged on its own rather than inside a run the player loses.
                    if (dialogue != null)
                    {
                        dialogue.Clear();
                        dialogue.Say("MIC_TUT_01", SpeechKind.Story, 2f);
                    }
                    break;
                case "quit":
                    Application.Quit();
                    break;
                case "menu":
                    ShowMenu();
                    break;
                case "watch":
                    StartWatch();
                    break;
            }
        }

        /// <summary>True on the web build, where the browser owns fullscreen.</summary>
        private static bool Web
        {
            get { return Application.platform == RuntimePlatform.WebGLPlayer; }
        }

        /// <summary>
        /// Applies the chosen screen mode: a fullscreen window at the display's own size, or a
        /// 1280×720 window. Left alone in the editor, on the web, and when the command line
        /// already chose the mode.
        /// </summary>
        private static void ApplyScreen(bool full)
        {
            if (Application.isEditor || ScreenGiven || Web) return;

            var wanted = full ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            // Already in the wanted mode, so no resolution change is issued.
            if (Screen.fullScreenMode == wanted) return;

            if (full)
            {
                Screen.SetResolution(
                    Display.main.systemWidth, Display.main.systemHeight, wanted);
                return;
            }
            Screen.SetResolution(1280, 720, wanted);
        }

        /// <summary>Flips fullscreen from the ◱ button. Desktop and browser both.</summary>
        public void ToggleFullscreen()
        {
            // On the web, the live mode is flipped, since the stored flag may not match what the
            // page is actually in.
            settings.Fullscreen = Web ? !Screen.fullScreen : !settings.Fullscreen;
            if (Web) Screen.fullScreen = settings.Fullscreen;
            // This method is public and may run before Initialize has created the save service.
            if (saves != null) saves.SaveSettings(settings);
            ApplySettings();
            // The settings screen may be open; keep its checkbox in step with the mode.
            if (screens.Current == FlowScreen.Settings) screens.ShowSettings(settings);
        }

        private void ShowDay()
        {
            LeaveNight();
            // Each day shown is also a save point.
            saves.SaveProgress(campaign);
            screens.SetDay(campaign.Episode, campaign);
            screens.Show(FlowScreen.Day);
            if (sound != null) sound.SetMood(SoundMood.Day);
        }

        private void ShowEnding()
        {
            LeaveNight();
            screens.Show(FlowScreen.Ending);
            if (sound != null) sound.SetMood(SoundMood.Ending);
            // The verdict is set before Begin starts the ending.
            screens.Ending.SetVerdict(campaign.ShipsSaved, campaign.ShipsTotal, campaign.PerfectCourses);
            screens.Ending.Begin();
        }

        private void ApplySettings()
        {
            ApplyScreen(settings.Fullscreen);
            director.ApplySettings(settings);
            if (dialogue != null) dialogue.ApplySettings(settings);
            if (sound != null) sound.ApplySettings(settings);
        }

        private void EnterNight()
        {
            screens.Show(FlowScreen.None);
            hud.HudCanvas.enabled = true;
            director.enabled = true;
            // Episode 1 opens with the tutorial and episode 2 with its briefing; the shift
            // starts only once that story has been played.
            bool teach = novel != null && campaign.Episode == 1 && !campaign.TutorialDone;
            bool brief = novel != null && !teach && campaign.Episode == 2 && briefed != 2;
            // While the story plays, the night takes no input. Night 1's tutorial already starts
            // behind its novel; the briefing holds night 2 until the callback below releases
            // both and begins the shift.
            director.AutoStart = !brief;
            director.InputLocked = teach || brief;
            // Loaded before the story plays, so the night is already set up behind it.
            director.LoadNight(campaign.Episode, campaign.TutorialDone);
            // Marked before playing, so leaving mid-briefing does not replay it this session.
            if (brief) briefed = 2;
            if (teach || brief)
                novel.Play(teach ? NovelView.Script : NovelView.RocksScript, delegate
                {
                    director.InputLocked = false;
                    director.AutoStart = true;
                    director.Begin();
                });
            // Applied again after LoadNight, so the freshly loaded night gets the current
            // settings.
            ApplySettings();
            // Stormy is read only after the night is loaded.
            if (sound != null) sound.SetMood(director.Stormy ? SoundMood.Storm : SoundMood.Night);
            // Set last: Poll does nothing until the night is fully entered.
            InNight = true;
        }

        private void LeaveNight()
        {
            InNight = false;
            if (novel != null) novel.Close();
            director.InputLocked = false;
            director.AutoStart = false;
            // The director is reset before it is disabled, so the backdrop night starts clean.
            director.Restart();
            director.enabled = false;
            director.RefreshStorm();
            hud.HudCanvas.enabled = false;
            if (dialogue != null) dialogue.Clear();
        }

        private void OnContinue()
        {
            // Polls first so a just-won night is recorded before AfterDawn reads the phase.
            Poll();
            AfterDawn();
        }

        private void AfterDawn()
        {
            if (campaign.Phase == CampaignPhase.Ending) ShowEnding();
            else ShowDay();
        }

        /// <summary>Drops the UI selection unless a slider holds it.</summary>
        private static void ReleaseSelection()
        {
            var focus = UnityEngine.EventSystems.EventSystem.current;
            var held = focus != null ? focus.currentSelectedGameObject : null;
            // A slider keeps focus so the keyboard can still move it. Any other element is
            // released after a click.
            if (held != null && held.GetComponent<UnityEngine.UI.Slider>() == null)
                focus.SetSelectedGameObject(null);
        }

        private void Update()
        {
            // Nothing may touch the screen from here once the flow is suspended.
            if (suspended) return;

            ReleaseSelection();

            // The settings check guards the toggle, which writes to the settings.
            if (settings != null && Input.GetKeyDown(KeyCode.F11)) ToggleFullscreen();
            Poll();

            if (InNight && Input.GetKeyDown(KeyCode.M))
            {
                // Only a paused or won night may be left for the menu.
                if (director.Paused || director.Simulation.Phase == NightPhase.Won)
                    ShowMenu();
            }

            // The menu backdrop: night still runs behind the screens, emptier, with the
            // gauges nobody asked for put away. Day keeps its own clean painted water.
            if (!InNight && map != null && screens.Current != FlowScreen.Day
                && screens.Current != FlowScreen.Ending)
            {
                // Unscaled time keeps the backdrop turning while the game clock is paused.
                float t = Time.unscaledTime;
                map.SetBeamStrength(screens.Current == FlowScreen.Menu ? 1f : 0f);
                // The aim sweeps x over 2.5 ± 3 and y over 0.8 ± 3.5. Its periods of about 25 s
                // and 33 s differ, so the path is slow to repeat.
                map.SetAim(MarineMap.ToWorld(2.5f + 3f * Mathf.Sin(t * 0.25f),
                                             0.8f + 3.5f * Mathf.Cos(t * 0.19f), 0f));
            }
        }

        /// <summary>True when the command line already chose the screen mode, or for a smoke run.</summary>
        private static readonly bool ScreenGiven = System.Array.Exists(System.Environment.GetCommandLineArgs(),
            delegate(string a) { return a == "-screen-fullscreen" || a.EndsWith("-smoke"); });

        /// <summary>
        /// Reads the running night and records what it has earned, once per shift.
        /// </summary>
        public void Poll()
        {
            if (!InNight || campaign == null) return;

            // The tutorial is marked done as soon as its prologue reports finished.
            if (director.Tutorial.PrologueDone && !campaign.TutorialDone)
            {
                campaign.MarkTutorialDone();
                saves.SaveProgress(campaign);
            }

            NightSimulation sim = director.Simulation;
            // Poll runs every frame, so the shift number is what keeps this block to once per
            // shift.
            if (sim.Phase == NightPhase.Won && director.ShiftNumber != recordedShift)
            {
                recordedShift = director.ShiftNumber;
                campaign.RecordNight(director.Night, sim.Saved, director.SeaShips, sim.Perfect);
                // Completes the campaign's night only when it is the one just played.
                if (campaign.Phase == CampaignPhase.Night && campaign.Episode == director.Night)
                    campaign.CompleteNight();
                saves.SaveProgress(campaign);
            }
        }
    }
}
