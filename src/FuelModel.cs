/*
 * Tracks a lantern's fuel as a double capped at Capacity and burned at a fixed rate on each Tick.
 * An eight-second emergency reserve drains only while the tank is dry. Level, SignalRate and
 * LampOut are derived on each read from the amount and the dry time, and Add refuels and restores
 * the reserve.
 */
using System;

namespace Lanravan
{
    public sealed class FuelModel
    {
        public const float Capacity = 100f;
        public const float LowThreshold = 25f;
        public const float CriticalThreshold = 10f;
        public const float EmergencySeconds = 8f;

        public float Amount => (float)amount;
        /// <summary>
        /// Thresholds are inclusive: exactly 10 is Critical and exactly 25 is Low.
        /// </summary>
        public FuelLevel Level =>
            Amount <= 0f ? FuelLevel.Empty :
            Amount <= CriticalThreshold ? FuelLevel.Critical :
            Amount <= LowThreshold ? FuelLevel.Low : FuelLevel.Normal;
        /// <summary>
        /// Low and Critical both halve the rate.
        /// </summary>
        public float SignalRate => Level == FuelLevel.Normal ? 1f : Level == FuelLevel.Empty ? 0f : .5f;
        public float EmergencyRemaining => (float)Math.Max(0.0, EmergencySeconds - emptySeconds);
        /// Lantern truly out: tank dry AND the battery spent.
        public bool LampOut => Amount <= 0f && EmergencyRemaining <= 0f;

        readonly double burn;
        double amount;
        double emptySeconds;

        public FuelModel(float burnPerSecond, float amount = Capacity)
        {
            Check(burnPerSecond, nameof(burnPerSecond)); Check(amount, nameof(amount));
            burn = burnPerSecond; this.amount = Math.Min(amount, Capacity);
        }

        /// <summary>
        /// Shared validator: rejects NaN, infinities and negatives, but lets zero pass.
        /// </summary>
        internal static void Check(float value, string name)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
                throw new ArgumentOutOfRangeException(name);
        }

        public void Tick(float dt)
        {
            Check(dt, nameof(dt));
            // Credit the emergency battery only for the part of dt during which
            // the tank was already dry.
            double fuelledSeconds = amount > 0 ? (burn > 0 ? Math.Min(dt, amount / burn) : dt) : 0;
            amount = Math.Max(0, amount - burn * dt);
            if (amount < 0.000001) amount = 0; // one-ULP float residue is not fuel
            if (amount == 0) emptySeconds += Math.Max(0.0, dt - fuelledSeconds);
        }

        public void Add(float amount)
        {
            Check(amount, nameof(amount));
            this.amount = Math.Min(Capacity, this.amount + amount);
            // Any positive amount after refuelling restores the full emergency reserve.
            if (this.amount > 0) emptySeconds = 0;
        }
    }
}
