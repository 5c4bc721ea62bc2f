/*
 * Carries the mutable state of one ship: its motion, signal level, entry flags, gate, command
 * count and outcome. Advance steps the motion unless the ship is resolved or moored, and then
 * refreshes the entry flags. SignalController reads and writes the signal fields, and ShipActor
 * reads this state to draw the ship.
 */
using UnityEngine;

namespace Lanravan
{
    public sealed class ShipState
    {
        public readonly int Id;
        public readonly ShipSpecs Specs;
        public ShipMotionState Motion;
        public float Signal;
        public float UnfocusedSeconds;
        public bool HasEntered;
        public bool HasBeenVisible;
        public bool Resolved;

        // The gate this ship is bound for, or -1 when the level has not said.
        public int Gate = -1;
        public ShipKind Kind;
        public bool IsToby;
        public bool Invulnerable;
        public bool Moored;
        public int Commands;

        public ShipFate Fate;

        public bool Departing;

        public bool Perfect => Fate == ShipFate.Saved && Commands == 1;

        /// <summary>
        /// This constructor leaves Kind and IsToby at their defaults; the kind-based one below sets
        /// them.
        /// </summary>
        public ShipState(int id, ShipSpecs specs, Vector2 position, float heading)
        {
            Id = id;
            Specs = specs;
            Motion = new ShipMotionState(position, heading);
            UpdateEntry();
        }

        public ShipState(int id, ShipKind kind, Vector2 position, float heading, bool isToby = false)
            : this(id, ShipSpecs.ForKind(kind), position, heading)
        {
            Kind = kind;
            IsToby = isToby;
        }

        public void Advance(float dt)
        {
            if (Resolved || Moored)
            {
                return;
            }

            Motion = ShipMotion.Advance(Motion, Specs, dt);
            UpdateEntry();
        }

        public void UpdateEntry()
        {
            Vector2 position = Motion.Position;
            const float seaX = 10f;
            const float seaTop = 7.5f;
            const float seaBottom = -8f;
            float radius = Specs.Radius;
            // Visible once any part of the ship's circle overlaps the sea box (x from −10 to 10, y
            // from −8 to 7.5), and entered once the whole circle is inside. Both flags latch. With
            // radius 0.405, x = −10.3 counts as visible but not yet entered.
            HasBeenVisible |= position.x + radius >= -seaX
                && position.x - radius <= seaX
                && position.y + radius >= seaBottom
                && position.y - radius <= seaTop;
            HasEntered |= position.x - radius >= -seaX && position.x + radius <= seaX
                && position.y - radius >= seaBottom && position.y + radius <= seaTop;
        }

        /// <summary>
        /// Returns true only on the first call, so outcome handling placed behind it runs once per
        /// ship.
        /// </summary>
        public bool ResolveOnce()
        {
            if (Resolved)
            {
                return false;
            }

            Resolved = true;
            return true;
        }
    }
}
