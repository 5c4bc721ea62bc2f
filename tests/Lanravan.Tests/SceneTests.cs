/*
 * Scene-level tests that build the whole game through GameSetup in a fresh player, then check the
 * first-launch menu state and run each stage's scenario checks. Every test calls Scene.Start
 * first, and that call also records the save folder.
 */
using System;
using System.IO;
using Lanravan;
using UnityEngine;
using Xunit;

namespace Lanravan.Tests
{
    /// <summary>The scene the game's setup builds, in a fresh player with an empty save folder.</summary>
    static class Scene
    {
        public static string SaveFolder { get; private set; }

        public static void Start()
        {
            Player.Reset();
            // A unique temp folder per run, exported as XDG_CONFIG_HOME before GameSetup.Build,
            // keeps one test's saves out of the next. SaveFolder is read after the build from
            // Application.persistentDataPath.
            string home = Path.Combine(Path.GetTempPath(), "lanravan-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            GameSetup.Build();
            SaveFolder = Application.persistentDataPath;
            Player.Frames(2);
        }

        public static T Find<T>() where T : UnityEngine.Object
        {
            // Returns the first loaded object of type T, or null if there is none.
            return UnityEngine.Object.FindFirstObjectByType<T>();
        }
    }

    public class SceneTests
    {
        [Fact]
        public void FirstLaunchShowsTheMenuWithoutContinueOverASleepingNight()
        {
            // With a fresh save folder there is nothing to continue: the menu hides Continue, the
            // night director and HUD canvas stay off, and no exit code is set.
            Scene.Start();
            var flow = Scene.Find<GameFlow>();
            Assert.Equal(FlowScreen.Menu, flow.Screens.Current);
            Assert.False(flow.Screens.ContinueVisible);
            Assert.False(Scene.Find<NightDirector>().enabled);
            Assert.False(Scene.Find<NightHud>().HudCanvas.enabled);
            Assert.Null(Player.ExitCode);
        }

        [Fact]
        public void StageOneDemoChecksPass()
        {
            Scene.Start();
            Stage1ScenarioChecks.Run(Scene.Find<Stage1Demo>(), null);
        }

        [Fact]
        public void StageTwoNightDirectorChecksPass()
        {
            Scene.Start();
            Stage2ScenarioChecks.Run(null);
        }

        [Fact]
        public void StageThreeCampaignChecksPass()
        {
            Scene.Start();
            Stage3ScenarioChecks.Run(null);
        }

        [Fact]
        public void StageFourDialogueArtAndSoundChecksPass()
        {
            Scene.Start();
            Stage4ScenarioChecks.Run(null);
        }
    }
}
