/*
 * Serializable data for one night: duration, fuel burn, signal multiplier, active-ship limit,
 * tutorial start, unload time, cargo, and the timed list of WaveEntry spawns. Night returns a
 * validated config for numbers 1 to 5; it builds night 1 inline and passes the rest to
 * NightCatalog. Validate enforces the rules the data must meet and throws on the first violation,
 * as ArgumentException or, through FuelModel.Check, ArgumentOutOfRangeException. Three small
 * readonly structs carry pending spawns, simulation events and replay commands.
 */
using System;
using UnityEngine;

namespace Lanravan
{
    [Serializable]
    public sealed class WaveEntry
    {
        /// <summary>
        /// Seconds into the night; Validate requires a non-negative value no later than
        /// durationSeconds − 20.
        /// </summary>
        public float time;
        public ShipKind kind;
        public bool toby;
        public Vector2 start;
        public float heading;
        /// <summary>
        /// Either an index 0..3 into the gate arrays or NoGate; Toby runs must keep NoGate.
        /// </summary>
        public int gate = MarineRules.NoGate;
        /// <summary>
        /// Empty by default. Each element is validated like start, and null is treated as empty.
        /// </summary>
        public Vector2[] fallbackStarts = Array.Empty<Vector2>();
    }

    [Serializable]
    public sealed class NightConfig
    {
        public static NightConfig Night(int number)
        {
            if (number < 1 || number > 5) throw new ArgumentOutOfRangeException(nameof(number), "Night number must be in 1..5.");
            if (number > 1) return NightCatalog.Create(number);
            // Night 1 keeps the class defaults (60 s, burn 0.8, two ships, unload 4 s, cargo 35)
            // but turns rocks off.
            var night = new NightConfig
            {
                rocks = false,
                waves = new[]
                {
                    // West to gate 0.
                    new WaveEntry { time = 3f, kind = ShipKind.Fishing, start = new(-10.5f, 2.8f), heading = 0f, gate = 0,
                        fallbackStarts = new[] { new Vector2(-10.5f, 1.2f) } },
                    new WaveEntry { time = 18f, kind = ShipKind.Barge, toby = true, start = new(-.8f, -8.45f), heading = 90f,
                        fallbackStarts = new[] { new Vector2(-1.3f, -8.45f) } },
                    new WaveEntry { time = 36f, kind = ShipKind.Fishing, start = new(-3.8f, -8.35f), heading = 90f, gate = 0,
                        fallbackStarts = new[] { new Vector2(-4.4f, -8.35f) } }
                }
            };
            night.Validate();
            return night;
        }

        public int number = 1;
        public float durationSeconds = 60f;
        public float burnPerSecond = .8f;
        /// Lowered on Night 4.
        public float signalMultiplier = 1f;
        public int maxActiveShips = 2;
        public float tutorialHeading;
        public bool rocks = true;
        public float unloadSeconds = 4f;
        public float cargo = 35f;
        /// <summary>
        /// Passed through MarineMap.ToWorld, and the result must lie inside the map.
        /// </summary>
        public Vector2 tutorialStart = new(-4f, 2f);
        public WaveEntry[] waves = Array.Empty<WaveEntry>();

        public void Validate()
        {
            // The night number must be 1 to 5, with at least one active ship.
            if (number < 1 || number > 5 || maxActiveShips < 1) throw new ArgumentException("Invalid night number or ship limit.");
            // Check rejects NaN, infinities and negatives; the next test then requires strict
            // positivity for the multiplier, unload time and cargo.
            FuelModel.Check(durationSeconds, nameof(durationSeconds));
            FuelModel.Check(burnPerSecond, nameof(burnPerSecond));
            FuelModel.Check(signalMultiplier, nameof(signalMultiplier));
            FuelModel.Check(unloadSeconds, nameof(unloadSeconds));
            FuelModel.Check(cargo, nameof(cargo));
            // A duration under 20 s is rejected outright, since every wave must arrive before the
            // final 20 s.
            if (durationSeconds < 20f || signalMultiplier == 0f || unloadSeconds == 0f || cargo == 0f)
                throw new ArgumentException("Night timings, signal rate and cargo must be positive; allow 20 seconds for clearing the sea.");
            if (!Finite(tutorialStart) || !Finite(tutorialHeading) ||
                !MarineMap.Contains(MarineMap.ToWorld(tutorialStart.x, tutorialStart.y, 0f)))
                throw new ArgumentException("Invalid tutorial start.");
            if (waves == null) throw new ArgumentException("Waves are required.");
            int tobyCount = 0;
            foreach (var entry in waves)
            {
                if (entry == null) throw new ArgumentException("Null wave entry.");
                FuelModel.Check(entry.time, "wave time");
                // A 60 s night accepts waves up to 40 s, so night 1's last entry at 36 s passes.
                if (entry.time > durationSeconds - 20f) throw new ArgumentException("A planned wave enters in the final 20 seconds.");
                // Enum.IsDefined rejects kinds cast from integers with no named member.
                if (!Enum.IsDefined(typeof(ShipKind), entry.kind) || !Finite(entry.heading)) throw new ArgumentException("Invalid ship kind or heading.");
                if (entry.toby)
                {
                    tobyCount++;
                    if (entry.kind != ShipKind.Barge) throw new ArgumentException("Toby must use the barge class.");
                }
                // Valid gates run from NoGate (−1) to GateCount − 1 (3), so Staying (−2) is
                // rejected.
                if (entry.gate < MarineRules.NoGate || entry.gate >= MarineRules.GateCount || (entry.toby && entry.gate != MarineRules.NoGate))
                    throw new ArgumentException("Invalid exit gate.");
                ValidateStart(entry.start, entry);
                foreach (var fallback in entry.fallbackStarts ?? Array.Empty<Vector2>()) ValidateStart(fallback, entry);
            }
            // Zero Toby entries fail, which includes an empty wave list.
            if (tobyCount < 1) throw new ArgumentException("A shift requires at least one Toby run.");
        }
        static bool Finite(float value) => !(float.IsNaN(value) || float.IsInfinity(value));
        static bool Finite(Vector2 point) => Finite(point.x) && Finite(point.y);
        /// <summary>
        /// Uses the same edge test as LeavingGate, sizing the hull by its kind's radius. The hull
        /// must lie wholly past at least one edge, and for every edge it is past, the heading
        /// direction must point back in, so a corner start must head inward on both axes.
        /// </summary>
        static void ValidateStart(Vector2 point, WaveEntry entry)
        {
            if (!Finite(point)) throw new ArgumentException("Invalid wave position.");
            float radius = ShipSpecs.ForKind(entry.kind).Radius;
            var heading = ShipMotion.Direction(entry.heading);
            bool west = point.x + radius <= MarineMap.MinX;
            bool east = point.x - radius >= MarineMap.MaxX;
            bool south = point.y + radius <= MarineMap.MinZ;
            bool north = point.y - radius >= MarineMap.MaxZ;
            if (!(west || east || south || north) || (west && heading.x <= 0f) || (east && heading.x >= 0f) ||
                (south && heading.y <= 0f) || (north && heading.y >= 0f))
                throw new ArgumentException("Wave hull must start outside the sea and head inward.");
        }
    }

    public readonly struct PendingEntry
    {
        public readonly Vector2 Position; public readonly float Heading;
        public readonly ShipKind Kind; public readonly bool Toby; public readonly float SecondsLeft;
        public PendingEntry(Vector2 position, float heading, ShipKind kind, bool toby, float secondsLeft)
        { Position = position; Heading = heading; Kind = kind; Toby = toby; SecondsLeft = secondsLeft; }
    }

    /// <summary>
    /// Defaults are ship id −1, a zero position and a zero value. DeliveryModel puts the unload
    /// seconds or the cargo in Value.
    /// </summary>
    public readonly struct NightEvent
    {
        public readonly NightEventType Type; public readonly int ShipId;
        public readonly Vector2 Position; public readonly float Value;
        public NightEvent(NightEventType type, int shipId = -1, Vector2 position = default, float value = 0f)
        { Type = type; ShipId = shipId; Position = position; Value = value; }
    }

    public readonly struct NightReplayCommand
    {
        public readonly int WaveIndex; public readonly float HoldAt;
        public readonly float ReleaseAt; public readonly Vector2 Waypoint;
        public NightReplayCommand(int waveIndex, float holdAt, float releaseAt, Vector2 waypoint)
        { WaveIndex = waveIndex; HoldAt = holdAt; ReleaseAt = releaseAt; Waypoint = waypoint; }
    }
}
