/*
 * Builds the NightConfig for nights 2 to 5 from per-night tables and hard-coded wave lists. Create
 * picks the table row by night number, sets the Night 4 signal multiplier, attaches that night's
 * waves, and validates the result before returning it, so bad data fails at creation. Regular
 * entries go through Spawn, which gives each entry one fallback start. Toby entries go through
 * Toby, which marks a barge run with no exit gate.
 */
using UnityEngine;

namespace Lanravan
{
    internal static class NightCatalog
    {
        /// <summary>
        /// Gate indices in the order of MarineRules.GateCenters.
        /// </summary>
        const int West = 0;
        const int South = 1;
        const int North = 2;
        const int NorthEast = 3;

        internal static NightConfig Create(int number)
        {
            // Night 2 maps to row 0 and night 5 to row 3, so only numbers 2 to 5 give a valid row;
            // NightConfig.Night builds night 1 itself.
            int index = number - 2;
            // Each array holds one value per night, 2 to 5 in order. Night 4 reads row 2: 100 s,
            // burn 2, unload 7 s, cargo 50 and five active ships.
            float[] durations = { 75f, 100f, 100f, 100f };
            float[] burns = { 2f, 2f, 2f, 2f };
            float[] unloads = { 5f, 6f, 7f, 6f };
            float[] cargos = { 45f, 50f, 50f, 50f };
            int[] limits = { 4, 5, 5, 6 };
            var night = new NightConfig
            {
                number = number, durationSeconds = durations[index], burnPerSecond = burns[index],
                maxActiveShips = limits[index], unloadSeconds = unloads[index], cargo = cargos[index]
            };
            // Only night 4 lowers the multiplier.
            night.signalMultiplier = number == 4 ? .85f : 1f;
            switch (number)
            {
                case 2: night.waves = Night2(); break;
                case 3: night.waves = Night3(); break;
                case 4: night.waves = Night4(); break;
                // Any number other than 2, 3 or 4 gets Night5's waves.
                default: night.waves = Night5(); break;
            }
            // Validate throws if an entry starts inside the sea or points outward, uses an invalid
            // gate, or arrives within the last 20 s.
            night.Validate();
            return night;
        }

        /// <summary>
        /// Entries are in ascending time. The last, a Toby run at 36 s, stays within the 75 − 20 =
        /// 55 s limit Validate enforces.
        /// </summary>
        static WaveEntry[] Night2() => new[]
        {
            Spawn(ShipKind.Fishing, 3f, -10.6f, 4.6f, 345f, new Vector2(-10.6f, 4f), North),
            Toby(8f, 1.6f, -8.45f, 96f, new Vector2(1f, -8.45f)),
            Spawn(ShipKind.Barge, 12.3f, 10.6f, .6f, 182f, new Vector2(10.6f, 0f), North),
            Spawn(ShipKind.Fishing, 19.2f, 2.2f, -8.6f, 100f, new Vector2(1.6f, -8.6f), North),
            Spawn(ShipKind.Large, 25.567f, -10.6f, -5.4f, 12f, new Vector2(-10.6f, -4.8f), South),
            Spawn(ShipKind.Fishing, 31.317f, 4.4f, 8.1f, 250f, new Vector2(3.8f, 8.1f), South),
            Toby(36f, -.8f, -8.45f, 90f, new Vector2(-.2f, -8.45f))
        };

        /// <summary>
        /// Toby runs come at 6, 34 and 62 s. The last entry, at 65.4 s, is under the 80 s limit of
        /// a 100 s night.
        /// </summary>
        static WaveEntry[] Night3() => new[]
        {
            Spawn(ShipKind.Fishing, 3f, -4.6f, -8.6f, 96f, new Vector2(-4f, -8.6f), NorthEast),
            Toby(6f, -.8f, -8.45f, 90f, new Vector2(-.2f, -8.45f)),
            Spawn(ShipKind.Barge, 10.2f, -10.6f, 5.9f, 338f, new Vector2(-10.6f, 5.3f), West),
            Spawn(ShipKind.Large, 18.117f, -10.6f, -6.6f, 22f, new Vector2(-10.6f, -6f), South),
            Spawn(ShipKind.Fishing, 24.317f, 10.6f, 6.7f, 212f, new Vector2(10.6f, 6.1f), West),
            Spawn(ShipKind.Large, 30.967f, -9f, 8.1f, 302f, new Vector2(-8.4f, 8.1f), West),
            Toby(34f, 1.6f, -8.45f, 96f, new Vector2(1f, -8.45f)),
            Spawn(ShipKind.Barge, 38.75f, -5.8f, 8.1f, 264f, new Vector2(-5.2f, 8.1f), West),
            Spawn(ShipKind.Fishing, 43.867f, 6.6f, 8.1f, 248f, new Vector2(6f, 8.1f), West),
            Spawn(ShipKind.Barge, 49.95f, -8.2f, -8.6f, 68f, new Vector2(-7.6f, -8.6f), NorthEast),
            Spawn(ShipKind.Fishing, 54.433f, 10.6f, 4.1f, 186f, new Vector2(10.6f, 3.5f), NorthEast),
            Toby(62f, -4.2f, -8.45f, 72f, new Vector2(-3.6f, -8.45f)),
            Spawn(ShipKind.Fishing, 65.4f, 2.8f, 8.1f, 276f, new Vector2(2.2f, 8.1f), West)
        };

        /// <summary>
        /// Toby runs come at 6, 36 and 68 s. The final Toby entry is also the latest, still within
        /// 80 s.
        /// </summary>
        static WaveEntry[] Night4() => new[]
        {
            Spawn(ShipKind.Barge, 3f, -2.8f, -8.6f, 86f, new Vector2(-2.2f, -8.6f), NorthEast),
            Toby(6f, 1.6f, -8.45f, 96f, new Vector2(1f, -8.45f)),
            Spawn(ShipKind.Large, 10f, 5.3f, 8.1f, 262f, new Vector2(4.7f, 8.1f), South),
            Spawn(ShipKind.Fishing, 17.45f, -7.4f, -8.6f, 60f, new Vector2(-6.8f, -8.6f), NorthEast),
            Spawn(ShipKind.Large, 24.983f, -10.6f, -4f, 14f, new Vector2(-10.6f, -3.4f), South),
            Spawn(ShipKind.Barge, 29.383f, -10.6f, 1.5f, 352f, new Vector2(-10.6f, .9f), South),
            Toby(36f, -4.2f, -8.45f, 72f, new Vector2(-3.6f, -8.45f)),
            Spawn(ShipKind.Fishing, 40.117f, 3.1f, -8.6f, 122f, new Vector2(2.5f, -8.6f), West),
            Spawn(ShipKind.Large, 45.083f, -3.1f, 8.1f, 238f, new Vector2(-2.5f, 8.1f), West),
            Spawn(ShipKind.Fishing, 51.533f, -10.6f, 6.9f, 328f, new Vector2(-10.6f, 6.3f), NorthEast),
            Spawn(ShipKind.Barge, 56.683f, 10.6f, 5f, 176f, new Vector2(10.6f, 4.4f), North),
            Spawn(ShipKind.Fishing, 62.4f, .5f, 8.1f, 300f, new Vector2(-.1f, 8.1f), West),
            Toby(68f, -.8f, -8.45f, 90f, new Vector2(-.2f, -8.45f))
        };

        /// <summary>
        /// Toby runs come at 9, 38 and 64 s, and no entry here is later than 64 s.
        /// </summary>
        static WaveEntry[] Night5() => new[]
        {
            Spawn(ShipKind.Barge, 3f, 3.2f, -8.45f, 90f, new Vector2(3.5f, -8.45f), North),
            Spawn(ShipKind.Fishing, 6f, -10.5f, 2.8f, 0f, new Vector2(-10.5f, 1.2f), West),
            Toby(9f, -.8f, -8.45f, 90f, new Vector2(-1.3f, -8.45f)),
            Spawn(ShipKind.Large, 15f, -.8f, -8.6f, 90f, new Vector2(-1.3f, -8.6f), North),
            Spawn(ShipKind.Fishing, 20f, 8.8f, 8.05f, 270f, new Vector2(8.9f, 8.05f), NorthEast),
            Spawn(ShipKind.Fishing, 24f, -10.5f, -5.2f, 0f, new Vector2(-10.5f, -5.5f), South),
            Spawn(ShipKind.Large, 35f, 9f, 8.2f, 270f, new Vector2(9.2f, 8.2f), South),
            Toby(38f, -4.2f, -8.45f, 72f, new Vector2(-3.6f, -8.45f)),
            Spawn(ShipKind.Fishing, 44f, -3.8f, -8.35f, 90f, new Vector2(-4.4f, -8.35f), West),
            Spawn(ShipKind.Barge, 50f, -4.4f, 8.2f, 270f, new Vector2(-3.8f, 8.2f), South),
            Spawn(ShipKind.Large, 52f, -3f, -8.6f, 90f, new Vector2(-2.4f, -8.6f), North),
            Spawn(ShipKind.Fishing, 56f, -1.6f, 8.05f, 270f, new Vector2(-1f, 8.05f), South),
            Toby(64f, 1.6f, -8.45f, 96f, new Vector2(1f, -8.45f))
        };

        /// <summary>
        /// Gate defaults to NoGate. The single fallback becomes the whole fallbackStarts array and
        /// is validated the same way as start.
        /// </summary>
        static WaveEntry Spawn(ShipKind kind, float time, float x, float y, float heading, Vector2 fallback,
            int gate = MarineRules.NoGate) => new()
        {
            kind = kind, time = time, start = new(x, y), heading = heading, gate = gate,
            fallbackStarts = new[] { fallback }
        };

        /// <summary>
        /// Always a barge with NoGate and the toby flag, the combination Validate requires of a
        /// Toby run.
        /// </summary>
        static WaveEntry Toby(float time, float x, float y, float heading, Vector2 fallback)
        {
            var entry = Spawn(ShipKind.Barge, time, x, y, heading, fallback, MarineRules.NoGate);
            entry.toby = true;
            return entry;
        }
    }
}
