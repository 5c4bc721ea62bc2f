/*
 * Holds whole-run campaign progress and player settings. Each is written to and read from a small
 * flat JSON text without a JSON library. CampaignState moves through Day, Night and Ending with
 * StartNight and CompleteNight, and RecordNight stores clamped per-night ship counts. ToJson
 * writes every field. TryFromJson rejects text whose version, episode, phase or win count break
 * the rules CompleteNight keeps. GameSettings reads each key on its own, falls back to its
 * default, and reuses CampaignState.TryInt for integers.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Lanravan
{
    /// <summary>Versioned whole-run progress. Settings are deliberately separate.</summary>
    public sealed class CampaignState
    {
        /// <summary>
        /// Written into every save; TryFromJson rejects any other number.
        /// </summary>
        public const int Version = 1;
        /// <summary>
        /// Sizes the three per-night arrays, caps Episode and NightsWon, and is the only episode on
        /// which a run can reach Ending.
        /// </summary>
        public const int Nights = 5;
        public int Episode { get; private set; } = 1;
        public CampaignPhase Phase { get; private set; }
        public bool TutorialDone { get; private set; }
        public int NightsWon { get; private set; }
        /// <summary>
        /// Indexed by night minus one, so night 1 lives in slot 0.
        /// </summary>
        private readonly int[] saved = new int[Nights];
        private readonly int[] ships = new int[Nights];
        private readonly int[] perfect = new int[Nights];
        public int ShipsSaved => Sum(saved);
        public int ShipsTotal => Sum(ships);
        public int PerfectCourses => Sum(perfect);
        /// <summary>
        /// Nights outside 1..Nights read as 0 rather than throwing, e.g. SavedOn(6) is 0.
        /// </summary>
        public int SavedOn(int night) => night is >= 1 and <= Nights ? saved[night - 1] : 0;
        public int ShipsOn(int night) => night is >= 1 and <= Nights ? ships[night - 1] : 0;
        public static CampaignState NewGame() => new();

        /// <summary>
        /// Overwrites that night's entry, clamping so that 0 &lt;= perfect &lt;= saved &lt;= total.
        /// For example, (2, 7, 5, 9) stores ships 5, saved 5 and perfect 5. An out-of-range night
        /// is ignored.
        /// </summary>
        public void RecordNight(int night, int savedShips, int totalShips, int perfectCourses)
        {
            if (night is < 1 or > Nights) return;
            int total = Math.Max(0, totalShips);
            ships[night - 1] = total;
            saved[night - 1] = Math.Max(0, Math.Min(savedShips, total));
            perfect[night - 1] = Math.Max(0, Math.Min(perfectCourses, saved[night - 1]));
        }

        /// <summary>Verdict tier: 0 none lost, 1 few lost with a majority saved, 2 majority saved, 3 fewer than half saved.</summary>
        public static int VerdictTier(int savedShips, int totalShips)
        {
            // A saved count above the total gives zero lost and tier 0. Traced: 8 of 10 loses 2
            // with a majority, so tier 1; 5 of 10 loses 5 and is still a majority since 10 >= 10,
            // so tier 2; 4 of 10 gives tier 3.
            int lost = Math.Max(0, totalShips - savedShips);
            if (lost == 0) return 0;
            bool majority = savedShips * 2 >= totalShips;
            if (lost <= 4 && majority) return 1;
            return majority ? 2 : 3;
        }
        private static int Sum(int[] values)
        {
            int total = 0;
            foreach (int value in values) total += value;
            return total;
        }

        /// <summary>
        /// Has no effect unless the phase is Day.
        /// </summary>
        public void StartNight()
        {
            if (Phase == CampaignPhase.Day) Phase = CampaignPhase.Night;
        }

        /// <summary>
        /// Returns false and changes nothing outside Night. NightsWon only rises. On the last
        /// episode Episode stays at Nights and the phase becomes Ending, which is the shape
        /// TryFromJson demands for Ending.
        /// </summary>
        public bool CompleteNight()
        {
            if (Phase != CampaignPhase.Night) return false;
            NightsWon = Math.Max(NightsWon, Episode);
            if (Episode >= Nights) Phase = CampaignPhase.Ending;
            else
            {
                Episode++;
                Phase = CampaignPhase.Day;
            }
            return true;
        }

        public void MarkTutorialDone() { TutorialDone = true; }

        /// <summary>
        /// Braces are doubled for string.Format. The phase is written by enum name, which the
        /// loader matches against Day, Night or Ending.
        /// </summary>
        public string ToJson() => string.Format(CultureInfo.InvariantCulture,
                "{{\"version\":{0},\"episode\":{1},\"phase\":\"{2}\",\"tutorialDone\":{3},\"nightsWon\":{4}," +
                "\"saved\":[{5}],\"ships\":[{6}],\"perfect\":[{7}]}}",
                Version, Episode, Phase, TutorialDone ? "true" : "false", NightsWon, Join(saved), Join(ships), Join(perfect));
        private static string Join(int[] values) => string.Join(",", Array.ConvertAll(values, v => v.ToString(CultureInfo.InvariantCulture)));
        /// <summary>
        /// Negative numbers fail the pattern, which allows only digits, commas and whitespace.
        /// Empty entries are dropped, so exactly Nights values from 0 to 999 are needed.
        /// </summary>
        private static bool TryArray(string json, string key, out int[] values)
        {
            values = null;
            Match match = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\\[([0-9,\\s]*)\\]");
            if (!match.Success) return false;
            string[] parts = match.Groups[1].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != Nights) return false;
            values = new int[Nights];
            for (int i = 0; i < Nights; i++)
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i])
                    || values[i] is < 0 or > 999) return false;
            return true;
        }

        public static bool TryFromJson(string json, out CampaignState state)
        {
            state = null;
            if (string.IsNullOrWhiteSpace(json)) return false;
            // Each key is found by the first pattern match anywhere in the text, so nesting and
            // key order are not checked.
            if (!TryInt(json, "version", out int version) || version != Version) return false;
            if (!TryInt(json, "episode", out int episode) || episode is < 1 or > Nights) return false;
            if (!TryInt(json, "nightsWon", out int won) || won is < 0 or > Nights) return false;
            Match phase = Regex.Match(json, "\"phase\"\\s*:\\s*\"(Day|Night|Ending)\"");
            Match tutorial = Regex.Match(json, "\"tutorialDone\"\\s*:\\s*(true|false)");
            if (!phase.Success || !tutorial.Success) return false;
            // The pattern already limited the text to the three names, so Parse receives one of
            // them.
            var parsedPhase = (CampaignPhase)Enum.Parse(typeof(CampaignPhase), phase.Groups[1].Value);
            if (parsedPhase == CampaignPhase.Ending && (episode != Nights || won != Nights)) return false;
            // A run on episode 3 must have won at least 2 nights.
            if (won < episode - 1) return false;
            state = new CampaignState { Episode = episode, Phase = parsedPhase, TutorialDone = tutorial.Groups[1].Value == "true", NightsWon = won };
            // The arrays are optional. If any of the three is missing or malformed, all per-night
            // counts stay zero but the load still succeeds. RecordNight re-applies its clamps to
            // the loaded values.
            if (TryArray(json, "saved", out int[] savedShips) && TryArray(json, "ships", out int[] totalShips)
                && TryArray(json, "perfect", out int[] perfectCourses))
                for (int i = 1; i <= Nights; i++) state.RecordNight(i, savedShips[i - 1], totalShips[i - 1], perfectCourses[i - 1]);
            return true;
        }
        internal static bool TryInt(string json, string key, out int value)
        {
            value = 0;
            // Captures an optional minus and up to four digits, so values lie within -9999..9999.
            Match match = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(-?\\d{1,4})");
            return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>Player-owned presentation settings, separate from campaign progress.</summary>
    public sealed class GameSettings
    {
        public int Music = 80;
        public int Voice = 100;
        public int Effects = 80;
        public bool Subtitles = true;
        public bool LargeText;
        public bool Flashes = true;
        public bool Fullscreen = true;
        public string ToJson() => string.Format(CultureInfo.InvariantCulture,
            "{{\"music\":{0},\"voice\":{1},\"effects\":{2},\"subtitles\":{3},\"largeText\":{4},\"flashes\":{5},\"fullscreen\":{6}}}",
            Music, Voice, Effects, Bool(Subtitles), Bool(LargeText), Bool(Flashes), Bool(Fullscreen));
        /// <summary>
        /// Blank input yields all defaults; a key that is missing or malformed keeps only its own
        /// default.
        /// </summary>
        public static GameSettings FromJson(string json)
        {
            var settings = new GameSettings();
            if (string.IsNullOrWhiteSpace(json)) return settings;
            settings.Music = Volume(json, "music", settings.Music);
            settings.Voice = Volume(json, "voice", settings.Voice);
            settings.Effects = Volume(json, "effects", settings.Effects);
            settings.Subtitles = Flag(json, "subtitles", settings.Subtitles);
            settings.LargeText = Flag(json, "largeText", settings.LargeText);
            settings.Flashes = Flag(json, "flashes", settings.Flashes);
            settings.Fullscreen = Flag(json, "fullscreen", settings.Fullscreen);
            return settings;
        }
        private static string Bool(bool value) => value ? "true" : "false";
        /// <summary>
        /// Out-of-range volumes are clamped, e.g. 150 becomes 100 and -5 becomes 0.
        /// </summary>
        private static int Volume(string json, string key, int fallback) => CampaignState.TryInt(json, key, out int value) ? Math.Max(0, Math.Min(100, value)) : fallback;
        private static bool Flag(string json, string key, bool fallback)
        {
            Match match = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(true|false)");
            return match.Success ? match.Groups[1].Value == "true" : fallback;
        }
    }
}
