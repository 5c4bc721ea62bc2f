/*
 * Geometry rules for the sea. Grounding uses circular rocks, a capsule-shaped pier and a polygon
 * island; ship collisions use circle overlap; four exit gates lie on the map edges. LeavingGate
 * classifies a ship whose hull has fully crossed an edge as leaving through a gate or missing one,
 * and Exit turns that result into a verdict. PredictGate steps a fresh ShipState forward to report
 * which gate a steering order leads to, or whether the ship runs aground. Gate indices 0..3 follow
 * the order of GateCenters, with NoGate and Staying as negative sentinels.
 */
using UnityEngine;

namespace Lanravan
{
    public static class MarineRules
    {
        /// Wooden pier: tiny east jut over the open main sea.
        public const float PierRadius = 0.1f;
        /// Exit gates: west band, south gap, north gap, northeast corner.
        public const int GateCount = 4;
        /// <summary>
        /// NoGate means the hull left the map without fitting a gate. Staying means it has not
        /// left, and PredictGate also returns it on grounding or timeout.
        /// </summary>
        public const int NoGate = -1;
        public const int Staying = -2;

        // Separate convex rocks; one convex pier; separate convex rocks plus
        // one concave little island in the serviceable southeast.
        public static readonly Vector3[] Rocks =
        {
            new(-6.95f, -1.4f, .45f), new(-6.35f, -1f, .28f),
            new(6.85f, 2.3f, .42f), new(7.45f, 2.9f, .26f)
        };
        public static readonly Vector2 PierFrom = new(6.75f, -6.95f);
        public static readonly Vector2 PierTo = new(7.8f, -5.95f);
        public static readonly string[] GateNames = { "западный", "южный", "северный", "северо-восточный" };
        public static readonly Vector2[] GateCenters =
        {
            new(-9.6f, .9f), new(-3f, -7.65f), new(-3f, 7.05f), new(8.3f, 7.05f)
        };

        /// <summary>
        /// Polygon vertices in order; Grounded joins the last vertex back to the first.
        /// </summary>
        public static readonly Vector2[] Island =
        {
            new(7.9f, -8.8f), new(7.6f, -7.1f), new(8.2f, -5.9f),
            new(9.6f, -5.3f), new(11.3f, -5.8f), new(11.8f, -8.8f)
        };

        /// <summary>
        /// True when the whole interval centre ± radius lies within [minimum, maximum], so the
        /// entire hull must fit inside a gate, not just its centre.
        /// </summary>
        static bool Span(float center, float radius, float minimum, float maximum) =>
            center - radius >= minimum && center + radius <= maximum;

        public static ExitVerdict Exit(ShipState ship)
        {
            int leavingGate = LeavingGate(ship);
            if (leavingGate == Staying) return ExitVerdict.None;
            return leavingGate == NoGate ? ExitVerdict.Missed : ExitVerdict.Safe;
        }

        public static int LeavingGate(ShipState ship)
        {
            // Resolved, moored or never-visible ships are not evaluated.
            if (ship.Resolved || ship.Moored || !ship.HasBeenVisible) return Staying;
            var p = ship.Motion.Position; float r = ship.Specs.Radius;
            // Each flag requires the whole hull to be past the edge, not just the centre.
            bool west = p.x + r <= MarineMap.MinX;
            bool east = p.x - r >= MarineMap.MaxX;
            bool south = p.y + r <= MarineMap.MinZ;
            bool north = p.y - r >= MarineMap.MaxZ;
            if (!west && !east && !south && !north) return Staying;
            // A ship that leaves without ever having entered gets NoGate, wherever it exits.
            if (!ship.HasEntered) return NoGate;
            // Gate spans are checked in index order. A west exit at y 3.3 with radius 0.3 reaches
            // 3.6, above 3.55, so it falls through to NoGate.
            if (west && Span(p.y, r, -1.75f, 3.55f)) return 0;
            if (south && Span(p.x, r, -5.6f, -.4f)) return 1;
            if (north && Span(p.x, r, -5.2f, -.8f)) return 2;
            if (north && Span(p.x, r, 7.15f, 9.45f)) return 3;
            return NoGate;
        }

        public static int PredictGate(ShipState ship, Vector2 waypoint, float delaySeconds,
            float maxSeconds, out bool aground, bool rocks = true)
        {
            aground = false;
            // Stepping is done on a new ShipState seeded with the ship's motion and entry flags.
            var future = new ShipState(ship.Id, ship.Specs, ship.Motion.Position,
                ship.Motion.Heading) { HasEntered = ship.HasEntered,
                                       HasBeenVisible = ship.HasBeenVisible,
                                       Motion = ship.Motion };
            bool ordered = false;
            const float Step = 1f / 60f;
            for (float t = 0f; t < maxSeconds; t += Step)
            {
                // Uses the same tolerance and one-shot steering order as
                // DeliveryModel.PredictDocking.
                if (!ordered && t + .0001f >= delaySeconds)
                {
                    var motion = future.Motion;
                    motion.TargetHeading = Mathf.Atan2(
                        waypoint.y - motion.Position.y, waypoint.x - motion.Position.x) * Mathf.Rad2Deg;
                    motion.Turning = true;
                    future.Motion = motion;
                    ordered = true;
                }
                future.Advance(Step);
                // Grounding is tested before exits, so a hull that touches land on the step it
                // clears an edge reports aground.
                if (Grounded(future.Motion.Position, future.Specs.Radius, rocks))
                {
                    aground = true;
                    return Staying;
                }
                int gateNow = LeavingGate(future);
                if (gateNow != Staying) return gateNow;
            }
            // Running out of maxSeconds returns Staying with aground still false.
            return Staying;
        }

        /// <summary>
        /// Circles touch when the squared distance is at most the squared radius sum. Moored or
        /// invulnerable ships, such as one departing after delivery, never collide.
        /// </summary>
        public static bool ShipsCollide(ShipState a, ShipState b) =>
            !a.Resolved && !b.Resolved && !a.Moored && !b.Moored &&
            !a.Invulnerable && !b.Invulnerable &&
            (a.Motion.Position - b.Motion.Position).sqrMagnitude <=
                Mathf.Pow(a.Specs.Radius + b.Specs.Radius, 2f);

        public static bool GroundCollision(Vector2 point, float radius) =>
            Grounded(point, radius, rocks: true);

        public static bool Grounded(Vector2 point, float radius, bool rocks)
        {
            // Each rock packs its centre in x and y and its radius in z; the rocks flag skips only
            // these.
            if (rocks)
                foreach (var rock in Rocks)
                    if ((point - new Vector2(rock.x, rock.y)).sqrMagnitude <= Mathf.Pow(radius + rock.z, 2f))
                        return true;
            var pierAxis = PierTo - PierFrom;
            // Projects the point onto the pier segment, clamped to its ends, so the pier acts as a
            // capsule of radius PierRadius.
            var pierPoint = PierFrom + pierAxis * Mathf.Clamp01(Vector2.Dot(point - PierFrom, pierAxis) / pierAxis.sqrMagnitude);
            if ((point - pierPoint).sqrMagnitude <= (radius + PierRadius) * (radius + PierRadius)) return true;
            bool inside = false;
            for (int i = 0, previous = Island.Length - 1; i < Island.Length; previous = i++)
            {
                var a = Island[previous]; var b = Island[i];
                var ab = b - a; float at = Mathf.Clamp01(Vector2.Dot(point - a, ab) / ab.sqrMagnitude);
                // Hit when the hull circle reaches any island edge.
                if ((point - (a + ab * at)).sqrMagnitude <= radius * radius) return true;
                // Even-odd ray cast: each edge that straddles the point's y and crosses to its
                // right toggles inside. This catches a centre deep in the island that touches no
                // edge.
                if ((a.y > point.y) != (b.y > point.y) &&
                    point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        public static bool GroundCollision(Vector2 point, float radius, bool dockOccupied) => GroundCollision(point, radius);

        /// <summary>
        /// Takes the larger of a small margin over the hull radius and 0.8 of the length plus
        /// PierRadius. Radius 0.3 with length 1 gives max(0.42, 0.9) = 0.9.
        /// </summary>
        public static float PickRadius(ShipState ship) =>
            Mathf.Max(ship.Specs.Radius + .12f, ship.Specs.Length * .8f + PierRadius);
    }
}
