using System.IO;
using Lanravan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanravan.Tests
{
    public class CampaignTests
    {
        [Fact]
        public void SaveRoundTripsEveryFieldAndRefusesDamagedOrInconsistentSaves()
        {
            var state = CampaignState.NewGame();
            state.RecordNight(1, 6, 7, 2);
            state.StartNight();
            state.MarkTutorialDone();
            state.CompleteNight();
            Assert.True(CampaignState.TryFromJson(state.ToJson(), out var back));
            Assert.Equal(state.ToJson(), back.ToJson());
            Assert.Equal(2, back.Episode);

            Assert.False(CampaignState.TryFromJson("{\"version\":1,\"episode\":", out _));
            Assert.False(CampaignState.TryFromJson("{\"version\":2,\"episode\":1,\"phase\":\"Day\",\"tutorialDone\":false,\"nightsWon\":0}", out _));
            // Episode 3 needs at least two nights won; an ending needs all five.
            Assert.False(CampaignState.TryFromJson("{\"version\":1,\"episode\":3,\"phase\":\"Day\",\"tutorialDone\":false,\"nightsWon\":1}", out _));
            Assert.False(CampaignState.TryFromJson("{\"version\":1,\"episode\":5,\"phase\":\"Ending\",\"tutorialDone\":true,\"nightsWon\":4}", out _));
            // A negative tally fails its array, so the save loads with zero tallies.
            Assert.True(CampaignState.TryFromJson("{\"version\":1,\"episode\":1,\"phase\":\"Day\",\"tutorialDone\":false,\"nightsWon\":0,\"saved\":[-1,0,0,0,0],\"ships\":[1,0,0,0,0],\"perfect\":[0,0,0,0,0]}", out var zero));
            Assert.Equal(0, zero.ShipsTotal);
        }

        [Fact]
        public void RecordedNightsAreClampedAndTheVerdictTiersFollowTheLosses()
        {
            var state = CampaignState.NewGame();
            state.RecordNight(1, 7, 5, 9);
            state.RecordNight(6, 3, 3, 3);
            Assert.Equal((5, 5, 5), (state.ShipsSaved, state.ShipsTotal, state.PerfectCourses));
            Assert.Equal(0, CampaignState.VerdictTier(0, 0));
            Assert.Equal(1, CampaignState.VerdictTier(6, 10));
            Assert.Equal(2, CampaignState.VerdictTier(12, 20));
            Assert.Equal(2, CampaignState.VerdictTier(5, 10));
            Assert.Equal(3, CampaignState.VerdictTier(4, 9));
        }

        [Fact]
        public void CampaignMovesDayToNightAndEndsAfterTheFifthNight()
        {
            var state = CampaignState.NewGame();
            Assert.False(state.CompleteNight());
            for (int night = 1; night <= CampaignState.Nights; night++)
            {
                state.StartNight();
                state.StartNight();
                Assert.Equal(CampaignPhase.Night, state.Phase);
                Assert.True(state.CompleteNight());
            }
            Assert.Equal(CampaignPhase.Ending, state.Phase);
            Assert.Equal(5, state.Episode);
            Assert.Equal(5, state.NightsWon);
        }

        [Fact]
        public void SettingsKeepDefaultsForMissingKeysAndClampVolumes()
        {
            var parsed = GameSettings.FromJson("{\"music\":150,\"voice\":-3,\"flashes\":false}");
            Assert.Equal(100, parsed.Music);
            Assert.Equal(0, parsed.Voice);
            Assert.Equal(80, parsed.Effects);
            Assert.False(parsed.Flashes);
            Assert.True(parsed.Fullscreen);
            var custom = new GameSettings { Effects = 40, Subtitles = false, LargeText = true, Fullscreen = false };
            Assert.Equal(custom.ToJson(), GameSettings.FromJson(custom.ToJson()).ToJson());
            Assert.Equal(new GameSettings().ToJson(), GameSettings.FromJson(null).ToJson());
        }

        [Fact]
        public void SaveServiceFlagsOnlyAnExistingDamagedSave()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lanravan-save-test-" + System.Guid.NewGuid().ToString("N"));
            try
            {
                var saves = new SaveService(folder);
                Assert.False(saves.TryLoadProgress(out _));
                Assert.False(saves.ProgressDamaged);
                saves.SaveProgress(CampaignState.NewGame());
                saves.SaveProgress(CampaignState.NewGame());
                Assert.True(new SaveService(folder).HasProgress);
                File.WriteAllText(saves.ProgressPath, "{\"version\":1");
                Assert.False(saves.HasProgress);
                Assert.True(saves.ProgressDamaged);
                saves.SaveSettings(new GameSettings { Music = 10 });
                Assert.Equal(10, new SaveService(folder).LoadSettings().Music);
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
