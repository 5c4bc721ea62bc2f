/*
 * Holds fixed replay command lists for nights 1 to 5, a deterministic night simulation, and the
 * wave scheduler that spawns its ships. A caller builds NightSimulation from a config, which
 * leaves it Ready; it may run a tutorial, then calls StartShift, feeds Step(dt) with Hold and
 * Release between steps, and reads results through DrainEvents. Step cuts each dt into slices of
 * at most 1/60 s. In each slice AdvanceStep asks WaveSchedule to spawn due ships, then moves ships
 * and resolves collisions, exits, delivery and fuel, and ends the shift at the configured
 * duration. The ships, events and pending lists belong to the simulation, and WaveSchedule.Update
 * reads and fills them on every arrival pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lanravan
{
    /// <summary>
    /// Timed and deterministic replay schedules for the five authored nights.
    /// </summary>
    public static class NightReplays
    {
        /// <summary>
        /// Builds a new read-only array on every call. Within each night the entries are ordered by
        /// their second argument, and each entry's third argument is later than its second. The
        /// first arguments are not contiguous: night 4 lists 10 before 9, and night 5 jumps from 8
        /// to 12.
        /// </summary>
        public static IReadOnlyList<NightReplayCommand> Commands(int number)
        {
            // Rejects every number outside 1 to 5 before the switch, so only the five cases below
            // are reached.
            if (number < 1 || number > 5) throw new ArgumentOutOfRangeException(nameof(number));
            switch (number)
            {
                case 1: return Array.AsReadOnly(new[] {
                    Command(0, 4.20f, 5.05f, -9.90f, 1.8f),
                    Command(1, 19.30f, 20.85f, 6.30f, -7.9f),
                    Command(2, 37.00f, 37.85f, -9.90f, 0.0f)});
                // C# matches case labels by value, not by position, so a default placed between
                // cases changes nothing. It is here because every path out of the method must
                // return or throw.
                default: throw new ArgumentOutOfRangeException(nameof(number));
                case 2: return Array.AsReadOnly(new[] {
                    Command(0, 3.95f, 4.85f, -3.10f, 7.30f),
                    Command(1, 8.70f, 10.30f, 6.30f, -7.9f),
                    Command(2, 14.90f, 16.50f, -3.10f, 7.30f),
                    Command(3, 20.15f, 21.05f, -3.90f, 7.30f),
                    Command(4, 26.45f, 29.05f, -3.10f, -7.85f),
                    Command(6, 36.70f, 38.30f, 6.30f, -7.9f)});
                case 3: return Array.AsReadOnly(new[] {
                    Command(0, 3.933f, 4.833f, 8.40f, 7.30f),
                    Command(1, 6.700f, 8.300f, 6.30f, -7.9f),
                    Command(2, 11.767f, 13.367f, -9.90f, 2.70f),
                    Command(3, 19.033f, 21.633f, -3.50f, -7.85f),
                    Command(4, 25.383f, 26.283f, -9.90f, 0.70f),
                    Command(5, 31.933f, 34.533f, -9.90f, 1.9f),
                    Command(6, 35.200f, 36.800f, 6.30f, -7.9f),
                    Command(7, 39.750f, 41.350f, -9.90f, 0.70f),
                    Command(8, 44.867f, 45.767f, -9.90f, 0.70f),
                    Command(9, 51.017f, 52.617f, 8.40f, 7.30f),
                    Command(10, 57.367f, 58.267f, 8.40f, 7.30f),
                    Command(11, 62.717f, 64.317f, 5.70f, -7.2f),
                    Command(12, 66.333f, 67.233f, -9.90f, 0.70f)});
                case 4: return Array.AsReadOnly(new[] {
                    Command(0, 4.000f, 5.867f, 8.40f, 7.30f),
                    Command(1, 6.700f, 8.567f, 6.30f, -7.9f),
                    Command(2, 10.850f, 13.883f, -3.10f, -7.85f),
                    Command(3, 18.483f, 19.517f, 7.65f, 7.30f),
                    Command(4, 25.850f, 28.883f, -3.10f, -7.85f),
                    Command(5, 35.700f, 37.567f, -3.10f, -7.85f),
                    Command(6, 38.317f, 40.183f, 5.70f, -7.2f),
                    Command(7, 46.783f, 47.817f, -9.90f, 2.30f),
                    Command(8, 52.033f, 55.067f, -9.90f, 0.70f),
                    Command(10, 59.683f, 61.550f, -2.30f, 7.30f),
                    Command(9, 63.283f, 65.267f, 7.40f, 7.30f),
                    Command(11, 65.733f, 67.717f, -9.90f, 0.70f),
                    Command(12, 70.700f, 72.567f, 6.30f, -7.9f)});
                case 5: return Array.AsReadOnly(new[] {
                    Command(0, 3.700f, 5.300f, -3.10f, 7.30f),
                    Command(1, 6.783f, 7.683f, -9.90f, 1.9f),
                    Command(2, 9.700f, 11.300f, 6.30f, -7.9f),
                    Command(3, 15.850f, 18.450f, -3.10f, 7.30f),
                    Command(4, 21.367f, 22.267f, 8.65f, 7.30f),
                    Command(5, 24.783f, 25.683f, -3.10f, -7.85f),
                    Command(6, 36.133f, 38.733f, -3.10f, -7.85f),
                    Command(7, 39.217f, 40.817f, 5.70f, -7.2f),
                    Command(8, 44.583f, 45.483f, -9.90f, 0.70f),
                    Command(12, 70.700f, 72.300f, 6.30f, -7.9f)});
            }
        }

        /// <summary>
        /// Packs the last two numbers into a Vector2, so each table row stays a single short call.
        /// </summary>
        private static NightReplayCommand Command(int index, float hold, float release, float u, float v)
            => new NightReplayCommand(index, hold, release, new Vector2(u, v));
    }

    /// <summary>
    /// Deterministic marine simulation. The scene owns only controls and
    /// representation; every night rule lives here without UnityEngine Time,
    /// input, rendering, or hidden random sources.
    /// </summary>
    public sealed class NightSimulation
    {
        /// <summary>
        /// Source of ship ids. Reset sets it to 1 and PrepareShift leaves it alone, so ships
        /// spawned after a tutorial keep counting up from the tutorial ship's id.
        /// </summary>
        int nextId;
        /// <summary>
        /// One-shot latches for the fuel announcements in FuelEvents. PrepareShift clears them for
        /// each shift.
        /// </summary>
        bool lowAnnounced, criticalAnnounced, emptyAnnounced;
        /// <summary>
        /// Count of entries in tobyTimes that have already produced a TobyIncoming event.
        /// </summary>
        int tobyAnnounced;
        readonly List<ShipState> ships = new List<ShipState>();
        readonly List<PendingEntry> pending = new List<PendingEntry>();
        readonly List<NightEvent> events = new List<NightEvent>();
        /// <summary>
        /// Times of the Toby waves, sorted ascending so UpdateArrivals can walk them in order with
        /// tobyAnnounced.
        /// </summary>
        readonly List<float> tobyTimes = new List<float>();
        WaveSchedule schedule;
        /// <summary>
        /// Kept as a double so that thousands of 1/60 s float slices add up without visible drift.
        /// Elapsed exposes it as a float.
        /// </summary>
        double elapsed;

        public NightConfig Config { get; }
        public NightPhase Phase { get; private set; }
        public FailCause Cause { get; private set; }
        public float Elapsed => (float)elapsed;
        /// <summary>
        /// Uses the same 0.00001 tolerance as the end-of-shift check in AdvanceStep, so Remaining
        /// reads 0 exactly when the shift ends.
        /// </summary>
        public float Remaining => elapsed + 0.00001 >= Config.durationSeconds ? 0 : (float)(Config.durationSeconds - elapsed);
        public FuelModel Fuel { get; private set; }
        public DeliveryModel Delivery { get; private set; }
        public SignalController Signal { get; private set; }
        public IReadOnlyList<ShipState> Ships => ships;
        public IReadOnlyList<PendingEntry> Pending => pending;
        public int Saved { get; private set; }
        public int Perfect { get; private set; }
        public int Wrecked { get; private set; }
        public int WrongGates { get; private set; }
        public int Missed { get; private set; }
        /// <summary>
        /// Toby losses are not included here. Lose counts them in Delivery.LostRuns instead.
        /// </summary>
        public int Lost => Wrecked + WrongGates + Missed;
        public int AtSeaAtDawn { get; private set; }
        public bool TobyLost { get; private set; }
        public int TobyRuns => tobyTimes.Count;
        public float CargoReceived { get; private set; }
        public bool DeliveryPending => Phase == NightPhase.Overtime && Delivery.Stage != DeliveryStage.Complete;

        public NightSimulation(NightConfig config)
        {
            // Reset then validates the config and leaves the simulation in Ready.
            Config = config ?? throw new ArgumentNullException(nameof(config));
            Reset();
        }

        public ShipState BeginTutorial()
        {
            // Allowed only from Ready. After StartShift, PrepareShift clears the ship list and
            // removes the tutorial ship.
            if (Phase != NightPhase.Ready) throw new InvalidOperationException("Tutorial requires Ready.");
            Phase = NightPhase.Tutorial;
            ShipSpecs normal = ShipSpecs.ForKind(ShipKind.Fishing);
            // Keeps every fishing spec except speed, which drops to 20% of normal.
            var slow = new ShipSpecs(normal.Speed * 0.2f, normal.SignalSeconds, normal.TurnDegrees, normal.Length);
            // Being invulnerable keeps this ship out of Collisions, out of Safe, and out of the
            // active-ship count in WaveSchedule.
            var tutorial = new ShipState(nextId++, slow, Config.tutorialStart, Config.tutorialHeading) {
                Invulnerable = true, Kind = ShipKind.Fishing };
            ships.Add(tutorial);
            events.Add(new NightEvent(NightEventType.ShipSpawned, tutorial.Id, tutorial.Motion.Position));
            return tutorial;
        }

        public ShipState BeginDimDemo()
        {
            // Builds a fuel model with 25 in place of FuelModel.Capacity. The next StartShift
            // replaces it through PrepareShift.
            if (Config.number != 2) throw new InvalidOperationException("Dim demo requires night 2.");
            var ship = BeginTutorial();
            Fuel = new FuelModel(Config.burnPerSecond, 25);
            return ship;
        }

        public void StartShift()
        {
            // Calling this in any other phase does nothing. That makes a repeated call during a
            // running shift harmless.
            if (Phase != NightPhase.Ready && Phase != NightPhase.Tutorial) return;
            Config.Validate();
            // Clears ships, counters and the schedule but not events, so events raised during a
            // tutorial stay queued for DrainEvents.
            PrepareShift();
            Phase = NightPhase.Running;
            // Passing false raises TobyIncoming, entry warnings and the pending list at time zero
            // without spawning anything.
            UpdateArrivals(false);
        }

        public void Step(float dt)
        {
            FuelModel.Check(dt, "dt");
            // Negative or zero dt, and any phase other than Tutorial, Running or Overtime, leave
            // the state unchanged.
            if (!Interactive || dt <= 0) return;
            double remaining = dt;
            // Example: dt 0.05 runs as three slices of about 0.01667 s. The 1e-9 floor stops
            // rounding leftovers from running as an extra tiny slice. The loop also stops mid-dt
            // once EndShift sets Won.
            while (remaining > 0.000000001 && Interactive)
            {
                const float nominal = 1f / 60f;
                float slice = (float)Math.Min(remaining, nominal);
                AdvanceStep(slice);
                remaining -= slice;
            }
        }

        /// <summary>
        /// The order of steps matters. Ships move before collisions and exits are tested, delivery
        /// runs before fuel so its cargo counts this slice, and resolved ships are removed last so
        /// every earlier check still sees them.
        /// </summary>
        void AdvanceStep(float dt)
        {
            // Ships spawn only in Running. In Tutorial the clock does not advance.
            if (Phase == NightPhase.Running) UpdateArrivals(true);

            foreach (var ship in ships)
            {
                // A signal charges at the fuel-dependent rate scaled by the night's
                // signalMultiplier.
                Signal.Advance(ship, dt, Fuel.SignalRate * Config.signalMultiplier);
                ship.Advance(dt);
                // A ship that is turning is not clamped, so the turn can finish before the box
                // reflects the ship again.
                if (Phase == NightPhase.Tutorial && !ship.Motion.Turning) KeepTutorialVisible(ship);
            }
            // The tutorial stops here, so it has no clock, collisions, exits, delivery or fuel
            // burn.
            if (Phase == NightPhase.Tutorial) return;

            elapsed += dt;
            Collisions();
            ResolveExits();
            // Returns null when no ship has the bound Toby id, and Delivery.Advance receives that
            // null.
            var toby = ships.Find(s => s.Id == Delivery.TobyShipId);
            float cargo = Delivery.Advance(toby, ships, dt, Elapsed, Config, events);
            // A Toby ship that has moored can no longer keep the signal focus.
            if (toby != null && toby.Moored && Signal.FocusId == toby.Id) Cancel();
            Fuel.Tick(dt);
            if (cargo > 0) { Fuel.Add(cargo); CargoReceived += cargo; }
            FuelEvents();
            // Passing the duration ends the shift within this slice. Step's loop then stops
            // because Won is not interactive.
            if (elapsed + 0.00001 >= Config.durationSeconds) EndShift();
            ships.RemoveAll(s => s.Resolved);
        }

        // Keeps a tutorial ship bouncing inside a small box around its start.
        void KeepTutorialVisible(ShipState ship)
        {
            // Changes are made to a local copy and written back to ship.Motion at the end.
            var motion = ship.Motion;
            var p = motion.Position;
            float r = ship.Specs.Radius;
            // The box spans ±2 in x and ±1 in y around tutorialStart, shrunk so that the hull
            // radius stays inside the map.
            float minX = Mathf.Max(MarineMap.MinX + r, Config.tutorialStart.x - 2f);
            float maxX = Mathf.Min(MarineMap.MaxX - r, Config.tutorialStart.x + 2f);
            float minY = Mathf.Max(MarineMap.MinZ + r, Config.tutorialStart.y - 1f);
            float maxY = Mathf.Min(MarineMap.MaxZ - r, Config.tutorialStart.y + 1f);
            // Leaving the box sideways maps heading h to 180 - h, and leaving it vertically maps h
            // to -h. For example, 30 becomes 150 and -30 respectively. The position is clamped
            // back inside the box.
            if (p.x < minX || p.x > maxX) { motion.Heading = 180f - motion.Heading; p.x = Mathf.Clamp(p.x, minX, maxX); }
            if (p.y < minY || p.y > maxY) { motion.Heading = -motion.Heading; p.y = Mathf.Clamp(p.y, minY, maxY); }
            // Setting TargetHeading to the reflected heading keeps the ship from steering back
            // toward the wall it just left.
            motion.TargetHeading = motion.Heading; motion.Position = p; ship.Motion = motion;
        }

        void UpdateArrivals(bool canSpawn)
        {
            // Each Toby run is announced 10 s early, with the seconds left as payload. Example: a
            // Toby time of 5 s is announced at StartShift with 5. A while loop is used because one
            // pass can announce several runs.
            while (tobyAnnounced < tobyTimes.Count && elapsed + 0.00001 >= tobyTimes[tobyAnnounced] - 10) {
                events.Add(new NightEvent(NightEventType.TobyIncoming, -1, default, Mathf.Max(0, tobyTimes[tobyAnnounced] - Elapsed)));
                tobyAnnounced++;
            }
            // Only one Toby ship may be unresolved at a time, so a new Toby spawn waits until the
            // previous one resolves.
            bool freeBerth = !ships.Exists(s => s.IsToby && !s.Resolved);
            // No ship spawns in the last 20 s. With a duration of 120, spawning stops after
            // elapsed 100.
            schedule.Update(elapsed, ships, events, pending,
                canSpawn && elapsed <= Config.durationSeconds - 20f + 0.00001, SpawnShip, freeBerth);
            // The countdown is shown only while no Toby ship is at sea. In every other stage it is
            // 0.
            bool waiting = Delivery.Stage == DeliveryStage.Expected || Delivery.Stage == DeliveryStage.Complete || Delivery.Stage == DeliveryStage.Lost;
            Delivery.SecondsUntilSpawn = waiting ? schedule.SecondsToToby(elapsed) : 0;
        }

        void SpawnShip(WaveEntry entry, Vector2 position)
        {
            var ship = new ShipState(nextId++, entry.kind, position, entry.heading, entry.toby) { Gate = entry.gate };
            ships.Add(ship);
            // Binds the new Toby ship to the delivery model, which AdvanceStep later finds again
            // by TobyShipId.
            if (entry.toby) Delivery.Bind(ship);
            events.Add(new NightEvent(NightEventType.ShipSpawned, ship.Id, ship.Motion.Position));
        }

        /// <summary>
        /// Tests each pair once, with i &lt; j. The resolved, moored and invulnerable filter
        /// applies only to a. Whether ships[j] is excluded depends on MarineRules.ShipsCollide.
        /// </summary>
        void Collisions()
        {
            for (int i = 0; i < ships.Count; i++)
            {
                var a = ships[i];
                if (a.Resolved || a.Moored || a.Invulnerable) continue;
                if (MarineRules.Grounded(a.Motion.Position, a.Specs.Radius, Config.rocks))
                { Lose(a, ShipFate.Wrecked, FailCause.Grounded); continue; }
                for (int j = i + 1; j < ships.Count; j++)
                {
                    if (!MarineRules.ShipsCollide(a, ships[j])) continue;
                    Lose(a, ShipFate.Wrecked, FailCause.ShipsCollided);
                    Lose(ships[j], ShipFate.Wrecked, FailCause.ShipsCollided);
                    // Stops at a's first hit. Because Lose ignores ships that are already
                    // resolved, a ship caught in two pairs is counted once.
                    break;
                }
            }
        }

        void ResolveExits()
        {
            foreach (var ship in ships)
            {
                // Staying means the ship is still on the map. NoGate means it left outside any
                // gate. Any other value is the gate it left through.
                int exit = MarineRules.LeavingGate(ship);
                if (exit == MarineRules.Staying) continue;
                if (ship.IsToby)
                {
                    // A departing Toby ship resolves without a Fate or any counter. A Toby ship
                    // that leaves before departing is counted as a lost delivery.
                    if (ship.Departing) ship.ResolveOnce();
                    else Lose(ship, ShipFate.Missed, FailCause.DeliveryLost);
                    continue;
                }
                if (exit == MarineRules.NoGate) { Lose(ship, ShipFate.Missed, FailCause.MissedExit); continue; }
                // A Gate below zero accepts every gate. Otherwise the ship must leave through its
                // own gate.
                if (ship.Gate >= 0 && exit != ship.Gate) { Lose(ship, ShipFate.WrongGate, FailCause.WrongGate); continue; }
                // If the ship was already resolved in this slice, for example by a collision, it
                // is not counted as saved.
                if (!ship.ResolveOnce()) continue;
                ship.Fate = ShipFate.Saved; Saved++; if (ship.Perfect) Perfect++;
                if (Signal.FocusId == ship.Id) Cancel();
                events.Add(new NightEvent(NightEventType.ShipSaved, ship.Id, ship.Motion.Position, ship.Perfect ? 1 : 0));
            }
        }

        void Lose(ShipState ship, ShipFate fate, FailCause cause)
        {
            // ResolveOnce makes a second call for the same ship do nothing, so counters and the
            // ShipLost event happen only once.
            if (!ship.ResolveOnce()) return;
            ship.Fate = fate;
            if (Signal.FocusId == ship.Id) Cancel();
            // A lost Toby ship counts in LostRuns, not in Lost. Its stage becomes Lost only from
            // AtSea or Expected.
            if (ship.IsToby)
            {
                TobyLost = true;
                Cause = cause;
                Delivery.LostRuns++;
                if (Delivery.Stage == DeliveryStage.AtSea || Delivery.Stage == DeliveryStage.Expected)
                    Delivery.Stage = DeliveryStage.Lost;
            }
            else if (fate == ShipFate.Wrecked) Wrecked++;
            else if (fate == ShipFate.WrongGate) WrongGates++;
            else Missed++;
            // The cause is sent as the event's integer payload.
            events.Add(new NightEvent(NightEventType.ShipLost, ship.Id, ship.Motion.Position, (int)cause));
        }

        void EndShift()
        {
            // Runs only once per shift. Later calls do nothing.
            if (Phase == NightPhase.Won) return;
            // A delivery that was still expected at dawn counts as lost.
            if (Delivery.Stage == DeliveryStage.Expected) Delivery.Stage = DeliveryStage.Lost;
            AtSeaAtDawn = 0;
            // Only ships that have been visible count. Toby, invulnerable and resolved ships are
            // left out.
            foreach (var s in ships) if (!s.Resolved && !s.IsToby && !s.Invulnerable && s.HasBeenVisible) AtSeaAtDawn++;
            Phase = NightPhase.Won;
            // Clearing the schedule stops further spawns and makes SecondsToToby return infinity.
            Cancel(); schedule.Clear(); pending.Clear();
            events.Add(new NightEvent(NightEventType.Won, -1, default, Config.durationSeconds));
            events.Add(new NightEvent(NightEventType.Dawn, -1, default, Fuel.Amount));
        }

        void FuelEvents()
        {
            // Low and critical are announced once per shift. Empty is armed again by FuelRestored
            // once fuel rises above 0.
            if (Fuel.Amount <= FuelModel.LowThreshold && !lowAnnounced) { lowAnnounced = true; events.Add(new NightEvent(NightEventType.FuelLow, -1, default, Fuel.Amount)); }
            // If fuel falls from above the low threshold to 0 in one slice, the low, critical and
            // empty events all fire in that order.
            if (Fuel.Amount <= FuelModel.CriticalThreshold && !criticalAnnounced) { criticalAnnounced = true; events.Add(new NightEvent(NightEventType.FuelCritical, -1, default, Fuel.Amount)); }
            if (Fuel.Amount <= 0 && !emptyAnnounced) { emptyAnnounced = true; events.Add(new NightEvent(NightEventType.FuelEmpty, -1, default, 0)); }
            // This re-arms only the empty event. The low and critical events stay spent for the
            // rest of the shift.
            if (Fuel.Amount > 0 && emptyAnnounced) { emptyAnnounced = false; events.Add(new NightEvent(NightEventType.FuelRestored, -1, default, Fuel.Amount)); }
        }

        public bool Hold(Vector2 point)
        {
            // Points outside x -11 to 11 or y -9 to 8.5 are ignored.
            if (!Interactive || point.x < -11 || point.x > 11 || point.y < -9 || point.y > 8.5f) return false;
            ShipState best = null; float dist = float.MaxValue;
            foreach (var ship in ships)
            {
                if (ship.Resolved || ship.Moored || !ship.HasBeenVisible) continue;
                float d = Vector2.Distance(point, ship.Motion.Position);
                // Picks the nearest ship whose pick radius contains the point. When none
                // qualifies, Signal.Hold receives null.
                if (d <= MarineRules.PickRadius(ship) && d < dist) { best = ship; dist = d; }
            }
            return Signal.Hold(best);
        }

        bool Interactive => Phase == NightPhase.Tutorial || Phase == NightPhase.Running || Phase == NightPhase.Overtime;
        public bool Release(Vector2 point)
        {
            // Outside the interactive phases a release cancels any hold and reports nothing.
            if (!Interactive) { Cancel(); return false; }
            // Null when nothing holds focus or the focused ship has been removed.
            var ship = ships.Find(s => s.Id == Signal.FocusId);
            // A release can be accepted only while fuel still gives a positive signal rate.
            bool valid = Signal.Release(ship, point, Interactive && Fuel.SignalRate > 0);
            if (valid) ship.Commands++;
            // Posted whether the course was accepted or not, with id -1 when no ship was found.
            events.Add(new NightEvent(valid ? NightEventType.CourseAccepted : NightEventType.CourseRejected, ship != null ? ship.Id : -1, point));
            return valid;
        }

        public void Cancel() => Signal.Cancel();

        public float SecondsToReady(ShipState ship)
        {
            if (ship == null) throw new ArgumentNullException(nameof(ship));
            // Moored and resolved ships never become ready.
            if (ship.Moored || ship.Resolved) return float.PositiveInfinity;
            float rate = Fuel.SignalRate * Config.signalMultiplier * SignalController.Boost(ship);
            // Example: signal 0.4, SignalSeconds 2 and a combined rate of 1 give 0.6 × 2 / 1 = 1.2
            // s. A rate of zero gives infinity.
            return rate > 0 ? Mathf.Max(0, 1 - ship.Signal) * ship.Specs.SignalSeconds / rate : float.PositiveInfinity;
        }

        /// <summary>
        /// Hands out a copy and empties the queue, so each event is returned by exactly one call.
        /// </summary>
        public List<NightEvent> DrainEvents() { var copy = new List<NightEvent>(events); events.Clear(); return copy; }

        public void Reset()
        {
            // Unlike StartShift, this resets ids and discards queued events.
            Config.Validate(); events.Clear(); nextId = 1; PrepareShift(); Phase = NightPhase.Ready;
        }

        void PrepareShift()
        {
            // Rebuilds everything for a shift except the events queue, nextId and Phase, which
            // callers set themselves.
            ships.Clear(); pending.Clear(); Cause = FailCause.None;
            Saved = Perfect = Wrecked = WrongGates = Missed = AtSeaAtDawn = 0; TobyLost = false;
            lowAnnounced = criticalAnnounced = emptyAnnounced = false; tobyAnnounced = 0; tobyTimes.Clear();
            schedule = new WaveSchedule(Config);
            foreach (var w in Config.waves) if (w.toby) tobyTimes.Add(w.time);
            tobyTimes.Sort();
            elapsed = 0; CargoReceived = 0;
            // Each shift starts with fuel at FuelModel.Capacity.
            Fuel = new FuelModel(Config.burnPerSecond, FuelModel.Capacity);
            Delivery = new DeliveryModel();
            Signal = new SignalController();
            // Until the first Toby run is scheduled, the countdown is its wave time. With no Toby
            // waves it is infinity.
            Delivery.SecondsUntilSpawn = tobyTimes.Count > 0 ? tobyTimes[0] : float.PositiveInfinity;
        }
    }

    sealed class WaveSchedule
    {
        /// <summary>
        /// Due starts at the wave time and is pushed later when a spawn is delayed. Index keeps
        /// config order for ties. Warned makes the entry warning fire once. Retried allows fallback
        /// starts.
        /// </summary>
        sealed class Entry { internal WaveEntry Wave; internal double Due; internal int Index; internal bool Warned, Retried; }
        readonly int limit;
        readonly List<Entry> entries = new List<Entry>();

        internal WaveSchedule(NightConfig config)
        {
            // Caps the number of active non-Toby ships. Toby entries ignore it.
            limit = config.maxActiveShips;
            for (int i = 0; i < config.waves.Length; i++)
            {
                var w = config.waves[i];
                var copy = new WaveEntry { time = w.time, kind = w.kind, toby = w.toby, start = w.start,
                    heading = w.heading, gate = w.gate, fallbackStarts = (Vector2[])(w.fallbackStarts ?? Array.Empty<Vector2>()).Clone() };
                entries.Add(new Entry { Wave = copy, Due = copy.time, Index = i });
            }
        }

        internal float SecondsToToby(double elapsed)
        {
            float min = float.PositiveInfinity;
            // Takes the smallest remaining time over Toby entries still waiting. Entries that have
            // spawned are removed, so they no longer count.
            foreach (var e in entries) if (e.Wave.toby) min = Mathf.Min(min, (float)Math.Max(0, e.Due - elapsed));
            return min;
        }

        internal void Clear() => entries.Clear();

        internal void Update(double elapsed, List<ShipState> ships, List<NightEvent> events,
            List<PendingEntry> pending, bool canSpawn, Action<WaveEntry, Vector2> spawn, bool tobyFree = true)
        {
            // Toby entries sort first, so a due Toby ship spawns before regular ships and claims
            // the berth. The rest go by Due, then by config order.
            entries.Sort((a, b) => a.Wave.toby != b.Wave.toby ? (a.Wave.toby ? -1 : 1) :
                a.Due != b.Due ? a.Due.CompareTo(b.Due) : a.Index.CompareTo(b.Index));
            // Rebuilt on every call. It lists entries within 3 s of their Due that did not spawn.
            pending.Clear();
            for (int i = 0; i < entries.Count;)
            {
                var e = entries[i];
                // An entry is considered from 3 s before Due. Due 10 starts at elapsed 7. Because
                // Toby entries sort first, the loop cannot stop at the first entry that is far
                // off.
                if (elapsed + 0.00001 < e.Due - 3) { i++; continue; }
                if (!e.Warned)
                {
                    e.Warned = true;
                    // The warning names the primary start even when a fallback start is used
                    // later.
                    events.Add(new NightEvent(NightEventType.EntryWarning, -1, e.Wave.start, (float)Math.Max(0, e.Due - elapsed)));
                }
                if (canSpawn && elapsed + 0.00001 >= e.Due && e.Wave.toby && !tobyFree)
                {
                    e.Due = elapsed + 1; // One perpetual berth means one delivery at a time.
                }
                else if (canSpawn && elapsed + 0.00001 >= e.Due)
                {
                    int active = 0;
                    foreach (var s in ships) if (!s.Resolved && !s.Moored && !s.Invulnerable && !s.IsToby) active++;
                    // Toby ships ignore the active limit. Regular ships wait while active ships
                    // are at or above limit.
                    bool enough = e.Wave.toby || active < limit;
                    bool safe = enough && Safe(e.Wave.start, e.Wave, ships);
                    var chosen = e.Wave.start;
                    // Fallback starts are tried only after the primary start failed once. Due 10
                    // blocked moves to 12, and at 12 the primary is tested again before the
                    // fallbacks.
                    if (!safe && enough && e.Retried)
                        foreach (var start in e.Wave.fallbackStarts)
                            if (Safe(start, e.Wave, ships)) { safe = true; chosen = start; break; }
                    // RemoveAt shifts the next entry into slot i, so i is not advanced. A Toby
                    // ship spawned here takes the berth for the entries after it.
                    if (safe) { spawn(e.Wave, chosen); if (e.Wave.toby) tobyFree = false; entries.RemoveAt(i); continue; }
                    // A blocked or over-limit entry retries 2 s later and stays listed as pending.
                    e.Due = elapsed + 2; e.Retried = true;
                }
                pending.Add(new PendingEntry(e.Wave.start, e.Wave.heading, e.Wave.kind, e.Wave.toby, (float)Math.Max(0, e.Due - elapsed)));
                i++;
            }
        }

        static bool Safe(Vector2 position, WaveEntry wave, List<ShipState> ships)
        {
            var specs = ShipSpecs.ForKind(wave.kind);
            // A start is tested now and one step ahead, against each other ship also moved one step
            // ahead, so the spawned ship cannot overlap another ship during its first step.
            var mid = position + ShipMotion.Direction(wave.heading) * specs.Speed * ShipMotion.StepSeconds;
            // Both the start point and the point one step ahead must be clear of ground.
            if (MarineRules.GroundCollision(position, specs.Radius) || MarineRules.GroundCollision(mid, specs.Radius)) return false;
            foreach (var other in ships)
            {
                // Resolved, moored and invulnerable ships never block a spawn, so the tutorial
                // ship is ignored.
                if (other.Resolved || other.Moored || other.Invulnerable) continue;
                // Example: radii 0.5 and 0.6 need more than 1.25 between centres. The distances
                // are compared squared to avoid square roots.
                float clear = specs.Radius + other.Specs.Radius + 0.15f;
                var next = ShipMotion.Advance(other.Motion, other.Specs, ShipMotion.StepSeconds).Position;
                if ((position - other.Motion.Position).sqrMagnitude <= clear * clear ||
                    (mid - next).sqrMagnitude <= clear * clear) return false;
            }
            return true;
        }
    }
}
