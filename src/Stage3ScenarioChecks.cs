/*
 * Runs three groups of in-game checks in a fixed order: the save and settings model on its own,
 * then the whole campaign from menu to ending through the scene's components, then the storm
 * presentation. Every check goes through Require, which throws an exception starting with
 * "STAGE3:", so a run stops at the first failed condition, and each group logs a PASSED line only
 * when all its checks hold. The flow and storm groups find their components with
 * FindFirstObjectByType, so they need a scene that has already been set up. The flow group keeps
 * its saves in a scratch folder under the temporary cache path, and Reload reads that folder back
 * to see what was really written. The optional capture callback gets a name at each moment worth a
 * picture.
 */
using System;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Lanravan
{
    /// <summary>
    /// The five-night campaign: save model, calendar, novel, ending and
    /// storm are checked through the running game.
    /// </summary>
    public static class Stage3ScenarioChecks
    {
        /// <summary>
        /// RunModel needs no scene objects. RunFlow ends by suspending the flow, and RunStorm then
        /// enables the night director itself before it loads night 4.
        /// </summary>
        public static void Run(Action<string> capture = null)
        {
            RunModel();
            RunFlow(capture);
            RunStorm(capture);
        }

        private static void RunModel()
        {
            // A new game starts on the day of episode 1, so completing a night must be refused and
            // must return false.
            CampaignState fresh = CampaignState.NewGame();
            Require(fresh.Episode == 1 && fresh.Phase == CampaignPhase.Day && !fresh.TutorialDone, "A new game starts on day 1.");
            Require(!fresh.CompleteNight(), "A day cannot be completed as a night.");

            // Each pass opens the night that matches the current episode and then completes it.
            // After five passes the phase must be Ending with five nights won.
            for (int night = 1; night <= 5; night++)
            {
                fresh.StartNight();
                Require(fresh.Phase == CampaignPhase.Night && fresh.Episode == night, "Watch must open night " + night + ".");
                // The saved JSON text is compared, not single fields, so any value that is lost or
                // changes its form on loading fails the check.
                Require(CampaignState.TryFromJson(fresh.ToJson(), out CampaignState round) && round.ToJson() == fresh.ToJson(), "A night save must round-trip.");
                fresh.CompleteNight();
            }
            Require(fresh.Phase == CampaignPhase.Ending && fresh.NightsWon == 5, "Night 5 must lead to the ending.");

            // Four saves must be refused: malformed JSON, null, episode 9 (beyond the five
            // nights), and a save that says episode 4 but records only one night won.
            Require(!CampaignState.TryFromJson("{broken", out _)
                && !CampaignState.TryFromJson(null, out _)
                && !CampaignState.TryFromJson("{\"version\":1,\"episode\":9,\"phase\":\"Day\",\"tutorialDone\":false,\"nightsWon\":0}", out _)
                && !CampaignState.TryFromJson("{\"version\":1,\"episode\":4,\"phase\":\"Day\",\"tutorialDone\":false,\"nightsWon\":1}", out _),
                "Damaged or inconsistent saves must be refused.");

            // An empty object gives full screen. A false value written by ToJson must still be
            // false after FromJson.
            Require(GameSettings.FromJson("{}").Fullscreen && !GameSettings.FromJson(new GameSettings { Fullscreen = false }.ToJson()).Fullscreen, "Full screen must be the default and its switch must be saved.");
            GameSettings settings = GameSettings.FromJson("{\"music\":150,\"voice\":-3,\"effects\":40,\"subtitles\":false,\"largeText\":true,\"flashes\":false}");
            // Volumes are clamped to 0..100: music 150 becomes 100, voice -3 becomes 0, and
            // effects 40 stays 40. The three flags are kept as written.
            Require(settings.Music == 100 && settings.Voice == 0 && settings.Effects == 40 && !settings.Subtitles && settings.LargeText && !settings.Flashes, "Settings must clamp volumes and keep flags.");
            // Text that does not parse gives default settings, and the default voice volume is
            // 100.
            Require(GameSettings.FromJson("garbage").Voice == 100, "Damaged settings fall back to defaults.");

            CampaignState graded = CampaignState.NewGame();
            // The values are read as night, ships saved, ships in total and perfect courses, which
            // fits the totals below. Night 2 is recorded twice.
            graded.RecordNight(1, 2, 2, 2);
            graded.RecordNight(2, 3, 4, 1);
            graded.RecordNight(2, 4, 4, 2);
            // Only the second record of night 2 (4, 4, 2) must count. Saved is then 2+4=6, total
            // 2+4=6 and perfect 2+2=4. If both records counted, saved would be 9.
            Require(graded.ShipsSaved == 6 && graded.ShipsTotal == 6 && graded.PerfectCourses == 4, "A replayed night must overwrite its result.");
            Require(CampaignState.TryFromJson(graded.ToJson(), out CampaignState back)
                && back.ShipsSaved == 6 && back.ShipsTotal == 6 && back.PerfectCourses == 4
                && back.ToJson() == graded.ToJson(), "Night results must survive the save.");
            // This save has no night-result fields, as older saves don't, and must still load with
            // a ship total of 0.
            Require(CampaignState.TryFromJson("{\"version\":1,\"episode\":2,\"phase\":\"Day\",\"tutorialDone\":true,\"nightsWon\":1}", out CampaignState old)
                && old.ShipsTotal == 0, "A save without night results still loads.");
            // Worked bounds out of 30 ships: 30 saved gives tier 0. Losing 3 or 4 (27, 26) gives
            // tier 1. Losing 5 (25) down to exactly half (15) gives tier 2. 14 saved gives tier 3.
            Require(CampaignState.VerdictTier(30, 30) == 0 && CampaignState.VerdictTier(27, 30) == 1
                && CampaignState.VerdictTier(26, 30) == 1 && CampaignState.VerdictTier(25, 30) == 2
                && CampaignState.VerdictTier(15, 30) == 2 && CampaignState.VerdictTier(14, 30) == 3,
                "Verdict tiers: none lost, up to four lost, at least half saved, fewer.");
            Debug.Log("STAGE3_MODEL_PASSED: five-episode campaign, JSON round trip, damaged saves, settings.");
        }

        private static void RunFlow(Action<string> capture)
        {
            // All of these are looked up in the loaded scene, so they must exist there beforehand.
            GameFlow flow = Object.FindFirstObjectByType<GameFlow>();
            NightDirector director = Object.FindFirstObjectByType<NightDirector>();
            ResultView result = Object.FindFirstObjectByType<ResultView>();
            GameplayHud hud = Object.FindFirstObjectByType<GameplayHud>();
            NightHud nightHud = Object.FindFirstObjectByType<NightHud>();
            Require(flow != null && director != null && result != null, "Game flow is missing; run Tools/Unity.ps1 -Task Setup.");

            // The scratch folder is deleted first, so the flow sees a first launch with no save
            // and no settings.
            string folder = Path.Combine(Application.temporaryCachePath, "lanravan-stage3-checks");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // Initialize points the flow's saves at the scratch folder. Every Reload below reads
            // the same folder.
            flow.Initialize(folder);
            ScreensView screens = flow.Screens;

            flow.ShowMenu();
            // With no save, «Продолжить» is hidden, and the night HUD and the director stay off
            // until a night is opened.
            Require(screens.Current == FlowScreen.Menu && !screens.ContinueVisible && !nightHud.HudCanvas.enabled && !director.enabled, "A first launch shows the menu without «Продолжить» and without the night.");
            capture?.Invoke("stage-3-menu");

            screens.Press("new");
            // HasProgress shows that pressing «Новая игра» already wrote day 1 to disk.
            Require(screens.Current == FlowScreen.Day && screens.DayTitle == "День 1" && flow.Saves.HasProgress, "«Новая игра» without a save opens day 1 and saves it.");
            capture?.Invoke("stage-3-day");

            // The night's day is the sheet of the calendar; the watch is
            // Enter. The father's note is read at the calendar, so it is
            // checked there.
            RunCalendar(screens.Day, capture);
            // Watch presses the calendar's watch button and checks that no menu screen is left
            // open.
            Watch(screens);
            NovelView novel = flow.Novel;
            NightArt art = Object.FindFirstObjectByType<NightArt>();
            // Night 1 starts with the novel on screen and the director's input locked, so the
            // player can't steer during the tutorial text.
            Require(flow.InNight && director.enabled && nightHud.HudCanvas.enabled && director.Night == 1 && novel != null && novel.Visible && director.InputLocked
                && director.Simulation.Phase == NightPhase.Tutorial && director.TutorialEnabled,
                "Enter on the calendar opens night 1 with the novel tutorial before the practice.");
            // No entry of the night-1 novel script may have the id MIC_VN_07, which night 2 uses
            // for the rocks story.
            Require(!director.Simulation.Config.rocks && art != null && !art.RocksShown
                && System.Array.TrueForAll(NovelView.Script, s => s.Id != "MIC_VN_07"),
                "Night 1 has no rocks, on the sea or in its novel (author, 15.11).");
            // The save must already be in the night phase when the night starts, before anything
            // has been played.
            Require(Reload(folder).Phase == CampaignPhase.Night, "Night start must be saved.");
            capture?.Invoke("stage-3-novel");

            // Next is called once for each script entry, which reads the whole novel through.
            for (int i = 0; i < NovelView.Script.Length; i++) novel.Next();
            Require(!novel.Visible && !director.InputLocked && director.Simulation.Phase == NightPhase.Tutorial, "The novel ends straight into the first practice, no Enter.");
            // Stage2ScenarioChecks plays night 1 to a win. Poll then lets the flow notice the Won
            // phase and show the result card.
            Stage2ScenarioChecks.PlayNightOne(director, null);
            flow.Poll();
            Require(director.Simulation.Phase == NightPhase.Won && result.NextVisible, "Dawn in the campaign offers «Дальше».");
            // The win is on disk as day 2 before «Дальше» is pressed, so quitting on the result
            // card loses nothing.
            CampaignState afterWin = Reload(folder);
            Require(afterWin.Phase == CampaignPhase.Day && afterWin.Episode == 2, "A won night must be saved as the next day.");

            result.Next.onClick.Invoke();
            Require(screens.Current == FlowScreen.Day && screens.DayTitle == "День 2" && !flow.InNight, "«Дальше» opens day 2.");

            // Closing and reopening the game resumes on the calendar of
            // the day ahead.
            flow.Initialize(folder);
            // Calling Initialize on the same folder again stands for closing and reopening the
            // game. The progress must come back from disk.
            flow.ShowMenu();
            Require(screens.ContinueVisible && screens.ContinueText.Contains("день 2"), "After a restart «Продолжить» names day 2: " + screens.ContinueText);
            screens.Press("continue");
            Require(screens.Current == FlowScreen.Day && screens.DayTitle == "День 2", "«Продолжить» returns to day 2.");
            Watch(screens);
            // Night 2 opens with the rocks on the sea and their story.
            Require(novel.Visible && novel.Current == NovelView.RocksScript && novel.CurrentId == "MIC_VN_07"
                && director.InputLocked && director.Simulation.Config.rocks && art.RocksShown,
                "Night 2 opens with the rocks on the sea and the novel about them.");
            capture?.Invoke("stage-3-novel-rocks");
            for (int i = 0; i < NovelView.RocksScript.Length; i++) novel.Next();
            // The novel for night 2 hands straight over to the tutorial phase, and no result text
            // is left over from night 1.
            Require(director.Night == 2 && director.Simulation.Config.number == 2 && hud.ResultText == "" && !novel.Visible
                && director.Simulation.Phase == NightPhase.Tutorial, "Night 2 starts at once after its novel (no Enter): " + hud.ResultText);

            // Night 2 goes out at a quarter of the fuel and opens with the
            // dim-light demonstration, shown as a hint and spoken.
            Stage0MapPreview map = Object.FindFirstObjectByType<Stage0MapPreview>();
            NightOverlay drawn = Object.FindFirstObjectByType<NightOverlay>();
            // Begin starts night 2. At a quarter of the fuel the tutorial opens on the Dim step
            // with its hint and voice line.
            director.Begin();
            NightSimulation sim = director.Simulation;
            // Fuel is rounded up to a whole percent before it is compared with 25. The map beam is
            // at half strength, 0.5.
            Require(sim.Phase == NightPhase.Tutorial && director.Tutorial.Step == TutorialStep.Dim
                && director.Hint.Contains("четверть") && director.LastVoice == "MIC_TUT_08"
                && Mathf.CeilToInt(nightHud.State.FuelPercent) == 25 && Mathf.Approximately(map.BeamStrength, 0.5f),
                "Night 2 must open with the dim-light demonstration at 25%: "
                + director.Hint + " / " + nightHud.State.FuelPercent);
            ShipState dimShip = sim.Ships[0];
            // The aim point is 3 units in y from the demonstration boat, whose Invulnerable flag
            // is checked next.
            Vector2 dimAim = dimShip.Motion.Position + new Vector2(0f, 3f);
            Require(dimShip.Invulnerable && director.PointerDown(dimShip.Motion.Position), "The demonstration boat must accept focus.");
            director.Aim(dimAim);
            Stage2ScenarioChecks.Advance(director, 1f);
            // The message says a 0.8 s signal takes about 1.6 s at 25% fuel. After 1 s the signal
            // should be near 1/1.6 ≈ 0.625, which is why it must lie between 0.55 and 0.7.
            Require(dimShip.Signal > 0.55f && dimShip.Signal < 0.7f
                && hud.FocusText.Contains("Слабый свет") && drawn.CursorHintText == "",
                "At 25% a 0.8 s signal must need about 1.6 s, said by the ship's label: " + dimShip.Signal + " / " + hud.FocusText);
            capture?.Invoke("stage-3-dim");
            // The extra 0.7 s makes 1.7 s of holding, which is past the 1.6 s needed, so releasing
            // the pointer sends the signal.
            Stage2ScenarioChecks.Advance(director, 0.7f);
            // Once the dim signal is accepted, the real night starts from zero elapsed time with a
            // full tank. The tutorial records that dimming has been learned.
            Require(director.PointerUp(dimAim) && sim.Phase == NightPhase.Running && Mathf.Approximately(sim.Fuel.Amount, 100f)
                && sim.Elapsed < 0.01f && director.Ghost != null && director.Tutorial.DimLearned,
                "The accepted dim signal must start night 2 with a full tank while the boat sails away.");

            // An idle night is counted at dawn, its losses on the card.
            Stage2ScenarioChecks.Advance(director, 100f);
            // 100 s without input reaches dawn. Poll is needed so the flow shows the result card.
            flow.Poll();
            Require(director.Simulation.Phase == NightPhase.Won && result.Visible
                && result.Body.Contains("Потеряно") && result.Title.Contains("окончена"),
                "An idle night ends at dawn with its losses on the card: " + result.Body);
            CampaignState afterLost = Reload(folder);
            // Losses don't hold the campaign back: the save already points at day 3.
            Require(afterLost.Phase == CampaignPhase.Day && afterLost.Episode == 3, "A night with losses still moves the campaign on.");
            // Retry replays night 2 at once. Because dimming was learned, the tutorial doesn't
            // return to the Dim step.
            result.Retry.onClick.Invoke();
            Require(director.Night == 2 && director.Simulation.Phase == NightPhase.Running
                && director.Tutorial.Step != TutorialStep.Dim, "Retry replays night 2 at once and skips the learned demonstration.");

            // Nights 3 to 5 are completed without playing them.
            flow.ShowMenu();
            screens.Press("continue");
            // The retry didn't change the save, so «Продолжить» still leads to day 3.
            Require(screens.Current == FlowScreen.Day && screens.DayTitle == "День 3", "«Продолжить» returns to day 3.");
            for (int n = 3; n <= 5; n++)
            {
                Watch(screens);
                Require(director.Night == n, "Night " + n + " must open from its day.");
                // Nights 3 to 5 are finished through the flow without being played. After night 5
                // the flow opens the ending screen.
                flow.CompleteNightWithoutPlaying();
            }
            Require(screens.Current == FlowScreen.Ending && Reload(folder).Phase == CampaignPhase.Ending, "Night 5 leads to the ending.");

            // The ending: dawn, the father's line, the answer, the names.
            EndingView ending = screens.Ending;
            // Stage 0 is the dawn picture with the father's line and the voice line END_01.
            Require(ending.Stage == 0 && ending.Line.Contains("держал свет") && ending.Picture != null && ending.LastVoice == "END_01", "The ending opens on the dawn picture with the father's line.");
            // Index 3 of the verdict titles is the lowest tier, which VerdictTier gives when fewer
            // than half are saved. 3 of 7 is below 3.5.
            Require(ending.VerdictVisible && ending.VerdictTitle == EndingView.VerdictTitles[3] && ending.VerdictBody.Contains("3 из 7"), "The ending sums the nights into a verdict: " + ending.VerdictTitle + " / " + ending.VerdictBody);
            // Each step is just over a whole value, so the stage boundary is passed within one
            // Advance call.
            ending.Advance(4.01f);
            Require(ending.Stage == 1 && ending.Line.Contains("Мы держали") && ending.LastVoice == "END_02", "Lanravan answers.");
            capture?.Invoke("stage-3-ending");
            ending.Advance(4.01f);
            // At stage 2 the credits are shown and the buttons are still hidden.
            Require(ending.Stage == 2 && ending.CreditsVisible && !ending.ButtonsVisible, "Credits follow the lines.");
            ending.Advance(1.3000001f);
            Require(!ending.VerdictVisible && ending.CreditsText.Contains("Анна Светлова") && ending.CreditsText.Contains("Олег Светлов") && ending.CreditsPicture != null && ending.CreditsPictureAlpha > 0.99f,
                "Credits name the authors over the farewell picture.");
            capture?.Invoke("stage-3-credits");
            ending.Advance(10f);
            // Stage 3 is the last stage, where the menu and new-game buttons appear.
            Require(ending.Stage == 3 && ending.ButtonsVisible, "After about 24 s the ending offers the menu or a new game.");
            capture?.Invoke("stage-3-ending-end");

            // Esc skips the reading.
            ending.Begin();
            // Skip goes from a fresh Begin straight to stage 3 with the buttons shown.
            ending.Skip();
            Require(ending.Stage == 3 && ending.ButtonsVisible, "Esc jumps to the end of the credits.");

            // The new game asks when there is a running campaign.
            screens.Press("menu");
            // The save still exists in the Ending phase, yet «Продолжить» is hidden because there
            // is nothing left to continue.
            Require(screens.Current == FlowScreen.Menu && !screens.ContinueVisible, "After the ending the menu offers a new game.");
            screens.Press("new");
            // Because a save exists, «Новая игра» asks for confirmation before it replaces the
            // save.
            Require(screens.Current == FlowScreen.Confirm, "«Новая игра» over a save asks first.");
            screens.Press("menu");
            // Backing out to the menu must leave the ending save on disk unchanged.
            Require(screens.Current == FlowScreen.Menu && Reload(folder).Phase == CampaignPhase.Ending, "Declining keeps the save.");
            screens.Press("new");
            screens.Press("confirm-new");
            // Confirming writes a fresh episode 1 to disk and opens day 1.
            Require(screens.Current == FlowScreen.Day && screens.DayTitle == "День 1" && Reload(folder).Episode == 1, "Confirming starts again.");

            // Settings, including the voice slider and the subtitles.
            screens.Press("menu");
            screens.Press("settings");
            Require(screens.Current == FlowScreen.Settings, "Settings open from the menu.");
            // The folder was emptied at the start, so the stored settings are the defaults. Music
            // must be 80 and large text off, and the screen must show the same JSON as the stored
            // settings.
            Require(screens.ReadSettings().ToJson() == flow.Settings.ToJson() && flow.Settings.Music == 80 && !screens.ReadSettings().LargeText,
                "The settings screen must show the stored values: shown " + screens.ReadSettings().ToJson()
                + ", stored " + flow.Settings.ToJson() + ", " + screens.SliderRange);
            capture?.Invoke("stage-3-settings");
            // Toggles are set with 0 or 1 through the same float setter as the sliders.
            screens.SetSetting("voice", 40f);
            screens.SetSetting("subtitles", 0f);
            screens.SetSetting("largeText", 1f);
            // A separate SaveService reads the file, which shows the values reached disk and are
            // not only held in memory. hud.LargeText shows they were applied too.
            GameSettings fromDisk = new SaveService(folder).LoadSettings();
            Require(fromDisk.Voice == 40 && !fromDisk.Subtitles && fromDisk.LargeText && hud.LargeText, "Settings must apply and persist.");
            // Subtitles and large text are switched back so the HUD doesn't keep large text for
            // the checks that follow.
            screens.SetSetting("subtitles", 1f);
            screens.SetSetting("largeText", 0f);
            screens.Press("menu");

            // A damaged save: the menu offers a new game, not «Продолжить» or the ending.
            File.WriteAllText(Path.Combine(folder, "progress.json"), "{\"version\":1,\"episode\":");
            // ShowMenu reads the save again and finds the truncated JSON written just before.
            flow.ShowMenu();
            Require(!screens.ContinueVisible && flow.Saves.ProgressDamaged, "A damaged save hides «Продолжить» and offers a new game.");

            // The scratch folder is removed and the flow suspended, so RunStorm can drive the
            // director directly.
            Directory.Delete(folder, true);
            flow.Suspend();
            Debug.Log("STAGE3_FLOW_PASSED: menu, new game, the calendar, watch by Enter, novel tutorial, no rocks on night 1, rocks novel before night 2, night 1, next day, continue, night 2 dim-light demo at once, idle night counted at dawn, retry without demo, ending lines and credits, confirm, settings, damaged save.");
        }

        /// <summary>The calendar is updated day by day: the night reached is
        /// circled, a night won is crossed out with its ships, and the late
        /// nights stay empty squares. The strokes are drawn over a while, not
        /// appearing ready-made.</summary>
        private static void RunCalendar(CalendarView calendar, Action<string> capture)
        {
            // The calendar arrives on day 1 from the flow. Crossed returns how far a day's cross
            // is drawn, from 0 to 1, and Result gives the text under a day.
            Require(calendar.Day == 1 && calendar.Circled(1) && !calendar.Circled(2) && calendar.Crossed(1) == 0f
                && calendar.SheetArt != null && calendar.Result(1) == "сегодня" && calendar.Prompt.Contains("Enter")
                && calendar.Title.Contains("День 1"), "Day 1: nothing crossed out, today circled, the painted sheet: " + calendar.Title);
            // The father's note is read after a short delay, which 0.9 s passes.
            calendar.Advance(0.9f);
            Require(calendar.NoteSaid && calendar.NoteId == "DAY_NOTE_1", "The father's note is read on day 1.");
            capture?.Invoke("stage-3-calendar");

            CampaignState progress = CampaignState.NewGame();
            // Night 1 saved 6 of 7, which the calendar must show as «6 из 7». Night 2 saved 4 of
            // 8.
            progress.RecordNight(1, 6, 7, 2);
            progress.RecordNight(2, 4, 8, 0);
            // When opened on day 3, only the latest finished day (2) is animated. Day 1 is already
            // fully crossed.
            calendar.Begin(3, progress);
            Require(calendar.Crossed(1) == 1f && calendar.Crossed(2) == 0f && calendar.Circled(3) && !calendar.Circled(2)
                && calendar.Result(1) == "6 из 7" && calendar.Result(3) == "сегодня" && calendar.Result(4) == "",
                "Day 3: day 1 crossed out with its ships, day 2 about to be crossed, day 3 circled.");
            // The cross is drawn stroke by stroke: half way in, it is half
            // drawn.
            calendar.Advance(0.35f);
            Require(calendar.Crossed(2) > 0.45f && calendar.Crossed(2) < 0.55f, "The latest cross is drawn stroke by stroke.");
            calendar.Advance(0.35f);
            // After the second 0.35 s the cross is complete, day 2 shows its ships, and the note
            // for day 3 is chosen.
            Require(calendar.Crossed(2) == 1f && calendar.Result(2) == "4 из 8" && calendar.NoteId == "DAY_NOTE_3", "The latest day is crossed out in ink.");
            capture?.Invoke("stage-3-calendar-progress");
            // The calendar goes back to a day 1 view with no progress.
            calendar.Begin(1, null);
            Debug.Log("STAGE3_CALENDAR_PASSED: crossed days with their ships, the cross drawn in ink, today circled, the father's note.");
        }

        private static void Watch(ScreensView screens)
        {
            screens.Day.WatchButton.onClick.Invoke();
            // The None screen means the calendar closed and no menu screen took its place.
            Require(screens.Current == FlowScreen.None, "Enter on the calendar must start the watch at once.");
        }

        private static void RunStorm(Action<string> capture)
        {
            NightDirector director = Object.FindFirstObjectByType<NightDirector>();
            ShipViewPool pool = Object.FindFirstObjectByType<ShipViewPool>();
            StormView visuals = director.Storm;
            Require(visuals != null, "Storm view is missing; run Tools/Unity.ps1 -Task Setup.");

            // The flow was suspended at the end of RunFlow, so the director is enabled here by
            // hand.
            director.enabled = true;
            // Default settings have flashes on, which the lightning check below needs.
            director.ApplySettings(new GameSettings());
            director.LoadNight(4, true);
            Require(visuals.Active && visuals.RainVisible && visuals.FogVisible && director.Stormy,
                "Night 4 must bring rain and haze.");
            director.Begin();
            // 4.5 s of play gives ships time to spawn so that a hull can be checked.
            Stage2ScenarioChecks.Advance(director, 4.5f);

            // A spawned hull sways gently on the sea.
            ShipActor actor = null;
            // The loop keeps the last active actor. Any spawned hull will do.
            foreach (ShipActor value in pool.Active.Values) actor = value;
            Require(actor != null && Mathf.Abs(actor.Sway) > 0.01f && Mathf.Abs(actor.Sway) <= 4.5f,
                "Hulls must sway gently in the storm.");

            // Soft lightning appears every now and then.
            int lit = visuals.Flashes;
            float peak = 0f;
            // 1200 steps of 1/60 s is 20 s, and at least one flash must happen in that time. Its
            // peak alpha must stay between 0.05 and 0.21.
            for (int step = 0; step < 1200; step++)
            {
                visuals.Advance(1f / 60f);
                peak = Mathf.Max(peak, visuals.FlashAlpha);
            }
            Require(visuals.Flashes > lit && peak > 0.05f && peak <= 0.21f, "Soft lightning must appear within 20 s: " + visuals.Flashes + ", peak " + peak);
            visuals.Advance(1f);
            capture?.Invoke("stage-3-storm");

            // With flashes switched off the storm stays dark.
            director.ApplySettings(new GameSettings { Flashes = false });
            int unlit = visuals.Flashes;
            // 1800 steps is 30 s with flashes off. The flash count must not rise and the alpha
            // must stay at 0.
            for (int step = 0; step < 1800; step++)
            {
                visuals.Advance(1f / 60f);
            }
            Require(visuals.Flashes == unlit && visuals.FlashAlpha == 0f, "Flashes must stay off when disabled.");

            director.LoadNight(3, true);
            // Present refreshes the visuals for night 3, so the storm view reports that it is
            // inactive.
            director.Present();
            Require(!visuals.Active && !visuals.RainVisible, "Night 3 must be clear.");
            // Default settings and night 1 are restored, so the scene is left calm for any later
            // checks.
            director.ApplySettings(new GameSettings());
            director.LoadNight(1, true);
            Debug.Log("STAGE3_STORM_PASSED: night 4 rain, haze, sway, soft flashes, flashes setting, clear night 3.");
        }

        private static CampaignState Reload(string folder)
        {
            // A new SaveService reads the folder from disk. A save that fails to load stops the
            // run, so the returned state is always one that loaded.
            Require(new SaveService(folder).TryLoadProgress(out CampaignState state), "Saved progress must load.");
            return state;
        }

        private static void Require(bool condition, string message)
        {
            // The "STAGE3:" prefix marks which group of checks failed in the log.
            if (!condition) throw new Exception("STAGE3: " + message);
        }
    }
}
