/*
 * Unit tests for the night rules and simulation: fuel levels and the emergency battery,
 * NightConfig validation, gate exits, grounding and ship collisions, Toby scheduling, ship view
 * pooling, and full replays of each night. Most tests drive plain model objects directly.
 * ReplayWinsTheNight steps a NightSimulation at 60 ticks per second and issues hold and release
 * commands from NightReplays at their scheduled ticks. It uses the Find and WaveAt helpers to map
 * each spawned ship back to its wave through ShipSpawned events.
 */
using System;
using System.Collections.Generic;
using Lanravan;
using UnityEngine;
using Xunit;

namespace Lanravan.Tests
{
    public class NightRulesTests
    {
        [Fact]
        public void FuelLevelsDimTheSignalAndTheBatteryOutlastsTheTank()
        {
            // Level starts Normal. The first 5 s drop it to Low with SignalRate at 0.5, and 15 s
            // more, 20 s in all, reach Critical.
            var fuel = new FuelModel(1f, 30f);
            Assert.Equal(FuelLevel.Normal, fuel.Level);
            fuel.Tick(5f);
            Assert.Equal(FuelLevel.Low, fuel.Level);
            Assert.Equal(0.5f, fuel.SignalRate);
            fuel.Tick(15f);
            Assert.Equal(FuelLevel.Critical, fuel.Level);
            // The tank runs dry 10 s into this tick; the battery is charged with the other 3.
            fuel.Tick(13f);
            // After 5 + 15 + 10 = 30 s the tank is Empty and SignalRate falls to 0, while the 3
            // spare seconds leave 5 on the emergency battery, so the lamp still burns.
            Assert.Equal(FuelLevel.Empty, fuel.Level);
            Assert.Equal(0f, fuel.SignalRate);
            Assert.Equal(5f, fuel.EmergencyRemaining, 3);
            Assert.False(fuel.LampOut);
            // Spending those 5 remaining seconds puts the lamp out.
            fuel.Tick(5f);
            Assert.True(fuel.LampOut);
            // Adding far more than fits clamps Amount at Capacity and also refills
            // EmergencyRemaining to EmergencySeconds. A negative tick is rejected.
            fuel.Add(500f);
            Assert.Equal(FuelModel.Capacity, fuel.Amount);
            Assert.Equal(FuelModel.EmergencySeconds, fuel.EmergencyRemaining);
            Assert.Throws<ArgumentOutOfRangeException>(() => fuel.Tick(-1f));
        }

        [Fact]
        public void ValidateRefusesBrokenNights()
        {
            // Each mutation breaks one rule of an otherwise valid night 1 config: duration, cargo,
            // ship limit, tutorial start, or a wave's time, start, heading, gate, kind or the wave
            // count.
            foreach (Action<NightConfig> breakIt in new Action<NightConfig>[]
            {
                c => c.durationSeconds = 10f,
                c => c.cargo = 0f,
                c => c.maxActiveShips = 0,
                c => c.tutorialStart = new Vector2(30f, 0f),
                c => c.waves[0].time = 45f,
                c => c.waves[0].start = new Vector2(0f, 0f),
                c => c.waves[0].heading = 180f,
                c => c.waves[0].gate = 4,
                c => c.waves[1].gate = 0,
                c => c.waves[1].kind = ShipKind.Large,
                c => c.waves = new[] { c.waves[0] },
            })
            {
                // A fresh config for each mutation keeps faults from piling up, so each case
                // checks a single broken rule. ThrowsAny also accepts ArgumentException
                // subclasses.
                var config = NightConfig.Night(1);
                breakIt(config);
                Assert.ThrowsAny<ArgumentException>(() => config.Validate());
            }
            // Night 6 is out of range, and the replay theory below covers nights 1 to 5.
            Assert.Throws<ArgumentOutOfRangeException>(() => NightConfig.Night(6));
        }

        [Fact]
        public void ShipsLeaveThroughTheirGateBandsOrMissThem()
        {
            // Builds a ship at the given position that has already been visible and, by default,
            // is marked as entered.
            ShipState Leaving(Vector2 at, bool entered = true)
            {
                var ship = new ShipState(1, ShipKind.Fishing, at, 0f) { HasBeenVisible = true };
                ship.HasEntered = entered;
                return ship;
            }
            // Points just past the left, bottom and top edges map to gates 0 to 3. Past the right
            // edge at y = 1 there is no gate. A ship that never entered gets no gate even inside a
            // gate band.
            Assert.Equal(0, MarineRules.LeavingGate(Leaving(new Vector2(-10.3f, 1f))));
            Assert.Equal(1, MarineRules.LeavingGate(Leaving(new Vector2(-3f, -8.3f))));
            Assert.Equal(2, MarineRules.LeavingGate(Leaving(new Vector2(-3f, 7.8f))));
            Assert.Equal(3, MarineRules.LeavingGate(Leaving(new Vector2(8.3f, 7.8f))));
            Assert.Equal(MarineRules.NoGate, MarineRules.LeavingGate(Leaving(new Vector2(10.3f, 1f))));
            Assert.Equal(MarineRules.NoGate, MarineRules.LeavingGate(Leaving(new Vector2(-10.3f, 1f), false)));
            // A hull straddling the edge is still at sea.
            Assert.Equal(MarineRules.Staying, MarineRules.LeavingGate(Leaving(new Vector2(-10f, 1f))));
            // A ship leaving through the bottom edge outside gate 1's band is Missed.
            Assert.Equal(ExitVerdict.Missed, MarineRules.Exit(Leaving(new Vector2(0f, -8.3f))));
        }

        [Fact]
        public void GroundingCountsRocksOnlyWhenTheNightHasThem()
        {
            // The same point near the rocks grounds a ship of radius 0.2 only when the rocks flag
            // is set.
            Assert.True(MarineRules.Grounded(new Vector2(-6.95f, -1.4f), 0.2f, true));
            Assert.False(MarineRules.Grounded(new Vector2(-6.95f, -1.4f), 0.2f, false));
            // The pier and the concave island ground a ship on every night.
            Assert.True(MarineRules.Grounded(new Vector2(7.3f, -6.45f), 0.05f, false));
            Assert.True(MarineRules.Grounded(new Vector2(10f, -7.5f), 0.05f, false));
            // Open water at the origin does not ground even a ship of radius 0.5.
            Assert.False(MarineRules.Grounded(new Vector2(0f, 0f), 0.5f, true));
            // Two ships 0.3 apart collide, and marking b Invulnerable suppresses the collision.
            var a = new ShipState(1, ShipKind.Fishing, new Vector2(0f, 0f), 0f);
            var b = new ShipState(2, ShipKind.Fishing, new Vector2(0.3f, 0f), 0f);
            Assert.True(MarineRules.ShipsCollide(a, b));
            b.Invulnerable = true;
            Assert.False(MarineRules.ShipsCollide(a, b));
        }

        [Fact]
        public void TobyRunsDueTogetherSailOneAtATime()
        {
            // Every Toby wave of night 3 is moved to 6 s so they all come due at once. After 7 s
            // of 60 Hz steps (420 ticks), only one Toby ship is at sea.
            var config = NightConfig.Night(3);
            foreach (var wave in config.waves) if (wave.toby) wave.time = 6f;
            var sim = new NightSimulation(config);
            sim.StartShift();
            for (int tick = 0; tick < 7 * 60; tick++) sim.Step(1f / 60f);
            Assert.Single(sim.Ships, ship => ship.IsToby);
        }

        [Fact]
        public void AShipViewFromASleepingTemplateShowsTheStateItIsBoundTo()
        {
            Player.Reset();
            // The template object is inactive and the pool gets the same actor four times. Show
            // must still return a view bound to this exact ShipState.
            var template = new GameObject("Fishing");
            template.SetActive(false);
            var data = ScriptableObject.CreateInstance<ShipTypeData>();
            data.SetDefaults(ShipKind.Fishing);
            var actor = template.AddComponent<ShipActor>();
            actor.Configure(0, data, Vector2.zero, 0f, new Material(Shader.Find("Sprites/Default")));
            var pool = new GameObject("Ship views").AddComponent<ShipViewPool>();
            pool.Configure(new[] { actor, actor, actor, actor });
            var ship = new ShipState(7, ShipKind.Fishing, new Vector2(2f, 1f), 90f);
            Assert.Same(ship, pool.Show(ship, ShipKind.Fishing, false, null).State);
        }

        /// <summary>Each night's replay schedule, played on the simulation, wins with every ship saved.</summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        [InlineData(5)]
        public void ReplayWinsTheNight(int number)
        {
            var config = NightConfig.Night(number);
            var sim = new NightSimulation(config);
            sim.StartShift();
            // Maps ship ids to wave indexes, filled from ShipSpawned events after each step.
            var waveOf = new Dictionary<int, int>();
            var commands = NightReplays.Commands(number);
            // Runs at most 7200 ticks, 120 s at 60 Hz, and stops as soon as the phase leaves
            // Running.
            for (int tick = 0; tick < 60 * 120 && sim.Phase == NightPhase.Running; tick++)
            {
                foreach (var command in commands)
                {
                    ShipState ship = Find(sim, waveOf, command.WaveIndex);
                    // Command times are in seconds and fire on the nearest tick, for example
                    // HoldAt 2.51 rounds to tick 151. A hold must grab the wave's ship and move
                    // the signal focus to it, and it fails if that ship has not spawned yet.
                    if (tick == Mathf.RoundToInt(command.HoldAt * 60f))
                        Assert.True(ship != null && sim.Hold(ship.Motion.Position) && sim.Signal.FocusId == ship.Id, "hold " + command.WaveIndex);
                    if (tick == Mathf.RoundToInt(command.ReleaseAt * 60f))
                        Assert.True(sim.Release(command.Waypoint), "release " + command.WaveIndex);
                }
                sim.Step(1f / 60f);
                // Events are drained after every step, so each new ship has its wave before the
                // next tick's commands look it up.
                foreach (var e in sim.DrainEvents())
                    if (e.Type == NightEventType.ShipSpawned) waveOf[e.ShipId] = WaveAt(config, waveOf, e.Position);
            }
            // Toby waves are not counted, so winning means every other wave's ship was saved and
            // none was lost.
            int seaShips = Array.FindAll(config.waves, w => !w.toby).Length;
            Assert.Equal(NightPhase.Won, sim.Phase);
            Assert.Equal(seaShips, sim.Saved);
            Assert.Equal(0, sim.Lost);
        }

        /// <summary>
        /// Linear scan of live ships. It returns null when the wave's ship has not spawned or is no
        /// longer in sim.Ships.
        /// </summary>
        static ShipState Find(NightSimulation sim, Dictionary<int, int> waveOf, int wave)
        {
            foreach (var ship in sim.Ships)
                if (waveOf.TryGetValue(ship.Id, out int index) && index == wave) return ship;
            return null;
        }

        // A spawned ship is the first unspawned wave whose start or fallback start it took.
        static int WaveAt(NightConfig config, Dictionary<int, int> waveOf, Vector2 position)
        {
            // Waves already in waveOf are skipped, so waves that share a start position are
            // claimed in order. It returns -1 when no free wave matches.
            for (int i = 0; i < config.waves.Length; i++)
            {
                if (waveOf.ContainsValue(i)) continue;
                if (config.waves[i].start == position || Array.Exists(config.waves[i].fallbackStarts, p => p == position)) return i;
            }
            return -1;
        }
    }
}
