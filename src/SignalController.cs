/*
 * Tracks the single ship currently being held for a command and moves every ship's signal level.
 * Hold takes the focus, Advance fills the focused ship's signal and drains the others, and Release
 * delivers a course only when the held ship's signal is full. The focus is kept as a ship id, with
 * −1 meaning none.
 */
using UnityEngine;

namespace Lanravan
{
    public sealed class SignalController
    {
        public int FocusId { get; private set; } = -1;
        public bool Holding => FocusId >= 0;

        public bool Hold(ShipState ship)
        {
            // Only one ship can be held at a time; a second Hold fails until Cancel or Release.
            if (Holding || ship == null || ship.Resolved || ship.Moored)
            {
                return false;
            }

            FocusId = ship.Id;
            return true;
        }

        public void Cancel()
        {
            FocusId = -1;
        }

        public void Advance(ShipState ship, float dt)
        {
            Advance(ship, dt, 1f);
        }

        public void Advance(ShipState ship, float dt, float signalRate)
        {
            if (ship.Resolved || ship.Moored)
            {
                return;
            }

            if (ship.Id == FocusId)
            {
                ship.UnfocusedSeconds = 0;
                // For example, with SignalSeconds 1.5 and a ship already commanded (boost 2), the
                // signal fills in 0.75 s at rate 1. A negative rate counts as zero.
                ship.Signal = Mathf.Clamp01(ship.Signal + dt * Mathf.Max(0f, signalRate)
                    * Boost(ship) / ship.Specs.SignalSeconds);
                return;
            }

            float before = ship.UnfocusedSeconds;
            ship.UnfocusedSeconds += dt;
            // Only the time past a 0.5 s grace, within this step, drains the signal, at 0.5 per
            // second. For example, from 0.4 s with dt 0.2, the wait is 0.1 and the signal drops
            // 0.05.
            float wait = Mathf.Max(0, ship.UnfocusedSeconds - 0.5f) - Mathf.Max(0, before - 0.5f);
            ship.Signal = Mathf.Max(0, ship.Signal - wait * 0.5f);
        }

        // A ship that has already been commanded signals twice as fast.
        public static float Boost(ShipState ship)
        {
            return ship.Commands > 0 ? 2f : 1f;
        }

        // Waypoints are clamped to the sea.
        public static Vector2 OnSea(Vector2 waypoint)
        {
            return new Vector2(
                Mathf.Clamp(waypoint.x, MarineMap.MinX, MarineMap.MaxX),
                Mathf.Clamp(waypoint.y, MarineMap.MinZ, MarineMap.MaxZ));
        }

        // A waypoint right beside the ship names no turn and is rejected.
        public static bool ValidWaypoint(ShipState ship, Vector2 waypoint)
        {
            return Vector2.Distance(ship.Motion.Position, OnSea(waypoint)) > 0.05f;
        }

        public bool Release(ShipState ship, Vector2 waypoint)
        {
            return Release(ship, waypoint, true);
        }

        public bool Release(ShipState ship, Vector2 waypoint, bool allowCommand)
        {
            bool willDeliver = ship != null && ship.Id == FocusId;
            // The focus is dropped before any check, so a failed release still ends the hold.
            Cancel();

            if (!willDeliver || !allowCommand || ship.Resolved || ship.Moored || ship.Signal < 1f
                || !ValidWaypoint(ship, waypoint))
            {
                return false;
            }

            waypoint = OnSea(waypoint);
            ShipMotionState motion = ship.Motion;
            // Aims at the clamped waypoint from the current position, and the motion step turns
            // toward it at the ship's turn rate.
            motion.TargetHeading = Mathf.Atan2(
                waypoint.y - motion.Position.y,
                waypoint.x - motion.Position.x) * Mathf.Rad2Deg;
            motion.Turning = true;
            ship.Motion = motion;
            // Resetting to zero means the next command needs a full new hold.
            ship.Signal = 0;
            return true;
        }
    }
}
