/*
 * Runs one ship's delivery cycle. The ship stays at sea until its position enters the rectangular
 * approach zone, glides to the berth over a fixed two seconds, unloads for a configured time, then
 * departs. Bind records a ship id and resets the stage to AtSea. Advance is called per tick with a
 * ship: it changes that ship's motion and flags, appends NightEvents to the caller's list, and
 * returns cargo only on the tick unloading finishes. The fields stageElapsed, dockingStart and
 * dockingHeading carry state between ticks. PredictDocking is a separate forward simulation that
 * reports whether a steering order would reach the zone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lanravan
{
    public sealed class DeliveryModel
    {
        /// The heading the ship settles on at the berth.
        public const float AxisHeading = 0f;
        /// Two seconds to glide onto the berth.
        public const float DockSeconds = 2f;
        /// <summary>
        /// Turn target set by Depart when the ship leaves the berth after unloading.
        /// </summary>
        public const float DepartHeading = 270f;

        /// <summary>
        /// End point of the docking glide, and the position reported in unload and delivery events.
        /// </summary>
        public static readonly Vector2 Berth = new(6.3f, -7.4f);

        /// <summary>
        /// Corners of an axis-aligned rectangle. InZone reads only corner 0 as the minimum and
        /// corner 2 as the maximum, so those two must stay the lower-left and upper-right corners.
        /// </summary>
        public static readonly Vector2[] ApproachZone =
        {
            new(4.9f, -7.9f), new(6.5f, -7.9f), new(6.5f, -6.5f), new(4.9f, -6.5f)
        };
        /// <summary>
        /// Bounds are inclusive, so a point exactly on an edge, such as x = 6.5, counts as inside.
        /// </summary>
        public static bool InZone(Vector2 point) =>
            point.x >= ApproachZone[0].x && point.x <= ApproachZone[2].x &&
            point.y >= ApproachZone[0].y && point.y <= ApproachZone[2].y;

        // Simulates whether steering toward the waypoint after the delay brings
        // the ship into the approach zone before it leaves the map.
        public static bool PredictDocking(ShipState ship, Vector2 waypoint, float delaySeconds, float maxSeconds)
        {
            var motion = ship.Motion;
            bool ordered = false;
            const float Step = 1f / 60f;
            // Steps a local motion value forward at 60 steps per second until success, leaving the
            // map, or maxSeconds.
            for (float t = 0f; t < maxSeconds; t += Step)
            {
                // The tolerance lets the order fire on the step where the accumulated t falls a
                // hair short of delaySeconds after many additions of 1/60.
                if (!ordered && t + .0001f >= delaySeconds)
                {
                    // Heading is the Atan2 angle in degrees from the predicted position to the
                    // waypoint. It is set once and never re-aimed on later steps.
                    motion.TargetHeading = Mathf.Atan2(waypoint.y - motion.Position.y,
                        waypoint.x - motion.Position.x) * Mathf.Rad2Deg;
                    motion.Turning = true;
                    ordered = true;
                }
                motion = ShipMotion.Advance(motion, ship.Specs, Step);
                // Zone entry is tested before the map bounds, so a step that lands in the zone
                // counts as success.
                if (InZone(motion.Position)) return true;
                var p = motion.Position;
                // Leaving the fixed rectangle (x outside −11..11 or y outside −9..8.5) fails the
                // prediction, as does running out of maxSeconds.
                if (p.x < -11f || p.x > 11f || p.y < -9f || p.y > 8.5f) return false;
            }
            return false;
        }

        /// <summary>
        /// Stays −1 until Bind records a ship id.
        /// </summary>
        public int TobyShipId { get; internal set; } = -1;
        public DeliveryStage Stage { get; internal set; }
        public float StageProgress { get; internal set; }
        public float SecondsUntilSpawn { get; internal set; }
        public int Runs { get; internal set; }
        public int LostRuns { get; internal set; }
        /// <summary>
        /// Complete frees the berth, so it is held only during Docking and Unloading.
        /// </summary>
        public bool BerthOccupied => Stage == DeliveryStage.Docking || Stage == DeliveryStage.Unloading;

        /// <summary>
        /// Seconds spent in the current Docking or Unloading stage, reset to zero at each stage
        /// change.
        /// </summary>
        double stageElapsed;
        /// <summary>
        /// Position and heading captured on zone entry; the glide interpolates from these.
        /// </summary>
        Vector2 dockingStart;
        float dockingHeading;

        /// <summary>
        /// Resets the stage and progress for a new run, but Runs and LostRuns keep counting across
        /// runs.
        /// </summary>
        internal void Bind(ShipState ship)
        {
            TobyShipId = ship.Id; Stage = DeliveryStage.AtSea;
            StageProgress = 0f; SecondsUntilSpawn = 0f;
        }

        internal float Advance(ShipState ship, IReadOnlyList<ShipState> ships, float dt, float elapsed,
            NightConfig config, List<NightEvent> events)
        {
            // Depart sets Departing, so every call after delivery returns here and the cargo is
            // paid on only one tick.
            if (ship == null || ship.Resolved || ship.Departing) return 0f;

            // The branches are exclusive, so zone entry only switches the stage on this tick and
            // the glide starts moving the ship on the next call.
            if (Stage == DeliveryStage.AtSea && InZone(ship.Motion.Position))
            {
                dockingStart = ship.Motion.Position; dockingHeading = ship.Motion.Heading;
                stageElapsed = 0; Stage = DeliveryStage.Docking; StageProgress = 0f;
                // Mooring excludes the ship from MarineRules.ShipsCollide and LeavingGate.
                ship.Moored = true; ship.Signal = 0f;
                events.Add(new NightEvent(NightEventType.DockingStarted, ship.Id, ship.Motion.Position));
            }
            else if (Stage == DeliveryStage.Docking)
            {
                stageElapsed += dt;
                // After 1.5 s of gliding, for example, progress is 0.75 and the ship sits three
                // quarters of the way from dockingStart to Berth.
                StageProgress = (float)Math.Min(1.0, stageElapsed / DockSeconds);
                var motion = ship.Motion;
                motion.Position = Vector2.Lerp(dockingStart, Berth, StageProgress);
                // Turns along the shortest arc. From heading 90, DeltaAngle gives −90, so at
                // progress 0.5 the heading is 45 and at 1 it reaches 0.
                motion.Heading = dockingHeading + Mathf.DeltaAngle(dockingHeading, AxisHeading) * StageProgress;
                // Turning is cleared while the glide sets the position and heading directly.
                motion.TargetHeading = AxisHeading; motion.Turning = false;
                ship.Motion = motion;
                // Any time past two seconds is dropped, because unloading restarts stageElapsed
                // from zero.
                if (stageElapsed >= DockSeconds)
                {
                    Stage = DeliveryStage.Unloading; stageElapsed = 0; StageProgress = 0f;
                    // The event's value carries the unload duration.
                    events.Add(new NightEvent(NightEventType.UnloadStarted, ship.Id, Berth, config.unloadSeconds));
                }
            }
            else if (Stage == DeliveryStage.Unloading)
            {
                stageElapsed += dt;
                StageProgress = (float)Math.Min(1.0, stageElapsed / config.unloadSeconds);
                if (stageElapsed >= config.unloadSeconds)
                {
                    // Runs counts completed deliveries.
                    Stage = DeliveryStage.Complete; StageProgress = 1f; Runs++;
                    Depart(ship);
                    events.Add(new NightEvent(NightEventType.CargoDelivered, ship.Id, Berth, config.cargo));
                    // This is the only nonzero return; the same cargo amount goes out as the event
                    // value.
                    return config.cargo;
                }
            }
            return 0f;
        }

        /// <summary>
        /// Releases the mooring, makes the ship invulnerable to ShipsCollide, and starts a turn
        /// toward DepartHeading.
        /// </summary>
        static void Depart(ShipState ship)
        {
            ship.Moored = false; ship.Invulnerable = true; ship.Departing = true; ship.Signal = 0f;
            var motion = ship.Motion; motion.TargetHeading = DepartHeading; motion.Turning = true;
            ship.Motion = motion;
        }
    }
}
