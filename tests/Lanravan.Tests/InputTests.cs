/*
 * Plays the game through the text lines a player's input produces, such as "click x y", "key
 * Name", "down", "move", "up" and "wait". Each line goes in through Player.Send, and Player.Frames
 * then runs it, after which the test checks the flow screens, the saved settings or the night
 * simulation. Screen points come from projecting a control's world corners, or a map position,
 * through Camera.main. Scene and Player are reached statically, so a test that calls StartAt
 * partway through, as the novel test does, calls Scene.Start again and continues from that new
 * start.
 */
using System.Globalization;
using System.IO;
using Lanravan;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Lanravan.Tests
{
    /// <summary>Every job as a player reaches it: input lines through the player's queue.</summary>
    public class InputTests
    {
        /// <summary>
        /// The default of three frames lets a command take effect before the caller asserts. Long
        /// waits pass a frame count that matches the wait.
        /// </summary>
        static void Line(string line, int frames = 3)
        {
            Player.Send(line);
            Player.Frames(frames);
        }

        /// <summary>
        /// Invariant culture keeps the decimal separator a dot on any locale, and "0.#" keeps at
        /// most one decimal, so 412.0 gives "412" and 87.46 gives "87.5".
        /// </summary>
        static string At(Vector3 screen)
        {
            return screen.x.ToString("0.#", CultureInfo.InvariantCulture) + " " + screen.y.ToString("0.#", CultureInfo.InvariantCulture);
        }

        static Vector3 ScreenOf(RectTransform rect, float across = 0.5f)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // Unity orders world corners as bottom-left, top-left, top-right, bottom-right. The
            // first two lerps therefore take the points a fraction across the bottom and top
            // edges, and the outer lerp takes their midpoint. With across 0.25, the point lies a
            // quarter in from the left, halfway up.
            var world = Vector3.Lerp(Vector3.Lerp(corners[0], corners[3], across), Vector3.Lerp(corners[1], corners[2], across), 0.5f);
            return Camera.main.WorldToScreenPoint(world);
        }

        static void Click(string label)
        {
            // Buttons are found unsorted, and a caption matches by prefix, so the first match
            // found is the one clicked.
            foreach (var button in Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                var caption = button.gameObject.GetComponentInChildren<Text>(true);
                if (caption == null || !caption.text.StartsWith(label)) continue;
                Line("click " + At(ScreenOf((RectTransform)button.transform)));
                return;
            }
            // Fails the test when no active button has a caption starting with the label.
            Assert.Fail("No button " + label);
        }

        static GameFlow StartAt(int episode)
        {
            Scene.Start();
            var state = CampaignState.NewGame();
            state.MarkTutorialDone();
            // Each StartNight and CompleteNight pair moves the campaign on by one episode until it
            // reaches the one asked for.
            while (state.Episode < episode) { state.StartNight(); state.CompleteNight(); }
            new SaveService(Scene.SaveFolder).SaveProgress(state);
            var flow = Scene.Find<GameFlow>();
            // The menu is shown only after the save is written, so its continue button finds this
            // campaign.
            flow.ShowMenu();
            return flow;
        }

        [Fact]
        public void MenuButtonsOpenTheirScreensAndExitQuits()
        {
            Scene.Start();
            var flow = Scene.Find<GameFlow>();
            var screens = flow.Screens;
            Click("Авторы");
            Assert.Equal(FlowScreen.Authors, screens.Current);
            Click("Назад");
            Click("Как играть");
            Assert.True(flow.Novel.Visible);
            flow.Novel.Close();
            Click("Новая игра");
            Assert.Equal(FlowScreen.Day, screens.Current);
            Click("Меню");
            Click("Продолжить");
            Assert.Equal(FlowScreen.Day, screens.Current);
            Click("Меню");
            // A campaign is now under way, so a second new game first asks for confirmation, and
            // declining returns to the menu.
            Click("Новая игра");
            Assert.Equal(FlowScreen.Confirm, screens.Current);
            Click("Нет");
            Assert.Equal(FlowScreen.Menu, screens.Current);
            Click("Новая игра");
            Click("Да, заново");
            Assert.Equal(FlowScreen.Day, screens.Current);
            Click("Меню");
            Click("Выход");
            // Quitting is seen through the exit code that Player records.
            Assert.Equal(0, Player.ExitCode);
        }

        [Fact]
        public void SettingsSlidersTogglesAndVoiceTestWorkByMouseAndAreSaved()
        {
            Scene.Start();
            var flow = Scene.Find<GameFlow>();
            Click("Настройки");
            Assert.Equal(FlowScreen.Settings, flow.Screens.Current);
            foreach (var slider in Object.FindObjectsByType<Slider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                Line("click " + At(ScreenOf((RectTransform)slider.transform.Find("Handle Slide Area"), 0.25f)));
            foreach (var toggle in Object.FindObjectsByType<Toggle>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                Line("click " + At(ScreenOf((RectTransform)toggle.transform.Find("Background"))));
            var saved = new SaveService(Scene.SaveFolder).LoadSettings();
            Assert.Equal(25, saved.Music);
            Assert.Equal(25, saved.Voice);
            Assert.Equal(25, saved.Effects);
            Assert.Equal((false, true, false, false), (saved.Subtitles, saved.LargeText, saved.Flashes, saved.Fullscreen));
            Assert.False(Screen.fullScreen);
            Click("Тест голоса");
            // The voice test's line is checked through the last voice the dialogue played.
            Assert.Equal("MIC_TUT_01", flow.Dialogue.LastVoice);
            Click("Назад");
            Assert.Equal(FlowScreen.Menu, flow.Screens.Current);
        }

        [Fact]
        public void F11SwitchesFullScreenAndTheSettingsToggleFollows()
        {
            Scene.Start();
            var flow = Scene.Find<GameFlow>();
            Assert.True(Screen.fullScreen);
            Click("Настройки");
            Line("key F11");
            Assert.False(Screen.fullScreen);
            // Both the live settings screen and the saved file must show fullscreen off after the
            // key.
            Assert.False(flow.Screens.ReadSettings().Fullscreen);
            Assert.False(new SaveService(Scene.SaveFolder).LoadSettings().Fullscreen);
        }

        [Fact]
        public void CalendarSkipsTheNoteGoesToTheMenuAndStartsTheWatch()
        {
            var flow = StartAt(3);
            Click("Продолжить");
            // The wait line is paired with 60 frames so the day note has time to appear.
            Line("wait 60", 60);
            Assert.Equal("DAY_NOTE_3", flow.Dialogue.Current?.id);
            Line("key Space");
            Assert.Null(flow.Dialogue.Current);
            Line("key M");
            Assert.Equal(FlowScreen.Menu, flow.Screens.Current);
            Click("Продолжить");
            Line("key Return");
            // Return on the day screen starts the watch for the saved night, 3 here.
            Assert.True(flow.InNight);
            Assert.Equal(3, Scene.Find<NightDirector>().Night);
        }

        [Fact]
        public void NightTakesTheBeamByMouseAndItsKeys()
        {
            var flow = StartAt(3);
            var director = Scene.Find<NightDirector>();
            Click("Продолжить");
            Line("key Return");
            var sim = director.Simulation;
            Assert.Equal(NightPhase.Running, sim.Phase);
            Assert.Equal("MIC_START_03", flow.Dialogue.Current.id);
            // Space dismisses the night's opening line.
            Line("key Space");
            Assert.NotEqual("MIC_START_03", flow.Dialogue.Current?.id);
            ShipState ship = null;
            // Polls for up to 600 frames until a ship other than Toby has entered.
            for (int i = 0; i < 600 && ship == null; i++)
            {
                Player.Frames(1);
                foreach (var candidate in sim.Ships) if (candidate.HasEntered && !candidate.IsToby) ship = candidate;
            }
            Assert.NotNull(ship);
            var camera = Camera.main;
            // Maps a map position to world space and then to screen pixels.
            Vector3 Screen(Vector2 map) => camera.WorldToScreenPoint(MarineMap.ToWorld(map.x, map.y));
            Line("down " + At(Screen(ship.Motion.Position)), 1);
            Assert.Equal(ship.Id, sim.Signal.FocusId);
            // The same press with a trailing 1 clears the focus, leaving FocusId at -1.
            Line("down " + At(Screen(ship.Motion.Position)) + " 1", 1);
            Assert.Equal(-1, sim.Signal.FocusId);
            Line("down " + At(Screen(ship.Motion.Position)), 1);
            var target = ship.Motion.Position + new Vector2(0f, 2.5f);
            // A drag 2.5 map units above the ship, held for 180 frames, must show the course
            // preview, and releasing it issues one command.
            Line("move " + At(Screen(target)), 180);
            Assert.True(director.PreviewShown);
            Line("up " + At(Screen(target)));
            Assert.Equal(1, ship.Commands);
            Line("key Escape");
            Assert.True(director.Paused);
            Line("key M");
            Assert.Equal(FlowScreen.Menu, flow.Screens.Current);
            Click("Продолжить");
            int shift = director.ShiftNumber;
            // R restarts the shift, which raises ShiftNumber by one.
            Line("key R");
            Assert.Equal(shift + 1, director.ShiftNumber);
            // Night 3 has three runs: the first is steered to the berth, and while the second
            // is at sea the pier names it.
            var delivery = director.Simulation.Delivery;
            ShipState toby = null;
            for (int i = 0; i < 1200 && toby == null; i++)
            {
                Player.Frames(1);
                foreach (var candidate in director.Simulation.Ships) if (candidate.HasEntered && candidate.IsToby) toby = candidate;
            }
            Line("down " + At(Screen(toby.Motion.Position)), 1);
            Line("move " + At(Screen(DeliveryModel.Berth)), 180);
            Line("up " + At(Screen(DeliveryModel.Berth)));
            // Waits up to 3000 frames until the first run has counted and the delivery is at sea
            // again.
            for (int i = 0; i < 3000 && (delivery.Runs == 0 || delivery.Stage != DeliveryStage.AtSea); i++) Player.Frames(1);
            Assert.EndsWith("рейс 2 из 3", Scene.Find<NightOverlay>().Pier.StatusText);
            // 6100 frames are run so the night can reach Won before Return sends the player back
            // to the day with episode 4.
            Line("wait 6100", 6100);
            Assert.Equal(NightPhase.Won, director.Simulation.Phase);
            Line("key Return");
            Assert.Equal(FlowScreen.Day, flow.Screens.Current);
            Assert.Equal(4, flow.Campaign.Episode);
        }

        [Fact]
        public void EnterStartsAWaitingShift()
        {
            Scene.Start();
            // The flow is suspended and the tutorial turned off, so the director's restart leaves
            // a shift waiting for Enter.
            Scene.Find<GameFlow>().Suspend();
            var director = Scene.Find<NightDirector>();
            director.TutorialEnabled = false;
            director.Restart();
            Player.Frames(2);
            Line("key Return");
            Assert.Equal(NightPhase.Running, director.Simulation.Phase);
        }

        [Fact]
        public void NovelAndEndingMoveOnByKeysAndClicks()
        {
            Scene.Start();
            var flow = Scene.Find<GameFlow>();
            var novel = flow.Novel;
            Click("Как играть");
            Line("key Return");
            Assert.Equal("MIC_VN_02", novel.CurrentId);
            Line("key Space");
            Assert.Equal("MIC_VN_03", novel.CurrentId);
            // A click at 640, 360 advances the novel like Return and Space do, one line each.
            Line("click 640 360");
            Assert.Equal("MIC_VN_04", novel.CurrentId);

            flow = StartAt(5);
            Click("Продолжить");
            Line("key Return");
            // The ending opens after night 5 completes, and Return, Space and Escape each move it
            // on a step until its buttons show.
            flow.CompleteNightWithoutPlaying();
            var ending = flow.Screens.Ending;
            Assert.Equal(0, ending.Stage);
            Line("key Return");
            Assert.Equal(1, ending.Stage);
            Line("key Space");
            Assert.Equal(2, ending.Stage);
            Line("key Escape");
            Assert.True(ending.ButtonsVisible);
        }
    }
}
