/*
 * Holds the fixed handling numbers of a ship kind: speed, seconds to fill the signal, turn rate in
 * degrees per second, and length. ForKind gives the built-in values for each kind.
 */
using UnityEngine;

namespace Lanravan
{
    public readonly struct ShipSpecs
    {
        public readonly float Speed;
        public readonly float SignalSeconds;
        public readonly float TurnDegrees;
        public readonly float Length;
        /// <summary>
        /// A length of 0.9 gives a radius of 0.405.
        /// </summary>
        public float Radius => Length * 0.45f;

        public ShipSpecs(float speed, float signal, float turn, float length)
        {
            Speed = speed;
            SignalSeconds = signal;
            TurnDegrees = turn;
            Length = length;
        }

        public static ShipSpecs ForKind(ShipKind kind)
        {
            switch (kind)
            {
                case ShipKind.Barge: return new ShipSpecs(0.5f, 1.5f, 40f, 0.56f);
                case ShipKind.Fishing: return new ShipSpecs(0.7f, 0.8f, 65f, 0.36f);
                // Every kind other than Barge and Fishing gets the slow, long-signal, wide-turning
                // values.
                default: return new ShipSpecs(0.36f, 2.5f, 22f, 0.9f);
            }
        }
    }
}
