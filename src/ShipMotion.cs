/*
 * Moves a ship in fixed-rate steps and forecasts its track. Each step turns the heading toward its
 * target at the ship's turn rate, wraps the heading into 0–360 and then moves forward along it.
 * Predict runs that same step on a copy of the ship's motion, so the forecast matches what
 * ShipState.Advance produces at the same step size.
 */
using UnityEngine;

namespace Lanravan
{
    public struct ShipMotionState
    {
        public Vector2 Position;
        public float Heading;
        public float TargetHeading;
        /// <summary>
        /// Once a turn starts nothing here clears the flag; after the target is reached,
        /// MoveTowardsAngle simply holds the heading there.
        /// </summary>
        public bool Turning;

        public ShipMotionState(Vector2 position, float heading)
        {
            Position = position;
            Heading = heading;
            TargetHeading = heading;
            Turning = false;
        }
    }

    public static class ShipMotion
    {
        public const float StepSeconds = 1f / 60f;

        public static Vector2 Direction(float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
        }

        public static ShipMotionState Advance(ShipMotionState state, ShipSpecs specs, float dt)
        {
            if (state.Turning)
            {
                state.Heading = Mathf.MoveTowardsAngle(state.Heading, state.TargetHeading,
                    specs.TurnDegrees * dt);
            }

            state.Heading = Mathf.Repeat(state.Heading, 360f);
            // Movement uses the heading after this step's turn.
            state.Position += Direction(state.Heading) * specs.Speed * dt;
            return state;
        }

        public static Vector2[] Predict(ShipState ship, Vector2 waypoint, float delaySeconds = 0f)
        {
            // 360 steps of 1/60 s cover six seconds; sampling every sixth step gives 60 points 0.1
            // s apart, plus the starting position.
            var predicted = new Vector2[61];
            ShipMotionState motion = ship.Motion;
            predicted[0] = motion.Position;
            bool released = false;

            for (int i = 1; i <= 360; i++)
            {
                // The turn starts at the first step whose start time reaches the delay, with 1e-4
                // of slack for float error: a delay of 0.5 starts it at step 31. The aim is taken
                // from the position at that moment and is not updated afterwards.
                if (!released && (i - 1) * StepSeconds + 1e-4f >= delaySeconds)
                {
                    motion.TargetHeading = Mathf.Atan2(
                        waypoint.y - motion.Position.y,
                        waypoint.x - motion.Position.x) * Mathf.Rad2Deg;
                    motion.Turning = true;
                    released = true;
                }

                motion = Advance(motion, ship.Specs, StepSeconds);
                if (i % 6 == 0)
                {
                    predicted[i / 6] = motion.Position;
                }
            }

            return predicted;
        }
    }
}
