/*
 * Checks that CampaignState.TryFromJson refuses bad saves, that RecordNight clamps its tallies,
 * and that SaveService tells a missing progress file from a damaged one while settings still save.
 * The assembly attribute below stops tests running in parallel, which the input tests need because
 * they share one static scene.
 */
using System.IO;
using Lanravan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanravan.Tests
{
    public class CampaignTests
    {
        [Fact]
        public void SavesOfAnotherVersionOrAnEarlyEndingAreRefusedAndANegativeTallyIsDropped()
        {
            Assert.False(CampaignState.TryFromJson("{\"version\":2,\"episode\":1,\"phase\":\"Day\",\"tutorialDone\":false,\"nightsWon\":0}", out _));
            // An ending needs all five nights won.
            Assert.False(CampaignState.TryFromJson("{\"version\":1,\"episode\":5,\"phase\":\"Ending\",\"tutorialDone\":true,\"nightsWon\":4}", out _));
            // A negative tally fails its array, so the save loads with zero tallies.
            Assert.True(CampaignState.TryFromJson("{\"version\":1,\"episode\":1,\"phase\":\"Day\",\"tutorialDone\":false,\"nightsWon\":0,\"saved\":[-1,0,0,0,0],\"ships\":[1,0,0,0,0],\"perfect\":[0,0,0,0,0]}", out var zero));
            // ships holds a 1, so a total of 0 shows that the bad saved array drops every tally,
            // not just its own.
            Assert.Equal(0, zero.ShipsTotal);
        }

        [Fact]
        public void RecordedNightsAreClamped()
        {
            var state = CampaignState.NewGame();
            // Counts above five and a night numbered past five go in, and all three totals are
            // expected to stop at 5.
            state.RecordNight(1, 7, 5, 9);
            state.RecordNight(6, 3, 3, 3);
            Assert.Equal((5, 5, 5), (state.ShipsSaved, state.ShipsTotal, state.PerfectCourses));
        }

        [Fact]
        public void SaveServiceFlagsOnlyAnExistingDamagedSave()
        {
            // The GUID in N form gives each run its own folder, and the finally block deletes it
            // even when an assertion fails.
            string folder = Path.Combine(Path.GetTempPath(), "lanravan-save-test-" + System.Guid.NewGuid().ToString("N"));
            try
            {
                var saves = new SaveService(folder);
                // With no file yet, loading fails but the save is not flagged as damaged.
                Assert.False(saves.TryLoadProgress(out _));
                Assert.False(saves.ProgressDamaged);
                saves.SaveProgress(CampaignState.NewGame());
                saves.SaveProgress(CampaignState.NewGame());
                Assert.True(new SaveService(folder).HasProgress);
                // Truncated JSON over the progress file must clear HasProgress and set
                // ProgressDamaged.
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
