/*
 * Asset that stores editable handling values and direction sprites for one kind of ship. Specs
 * builds a fresh ShipSpecs from the current fields on each read, so edits to the asset apply the
 * next time a state is built. SetDefaults fills the fields from ShipSpecs.ForKind and picks a
 * display name per kind.
 */
using UnityEngine;

namespace Lanravan
{
    [CreateAssetMenu(menuName = "Lanravan/Ship type")]
    public sealed class ShipTypeData : ScriptableObject
    {
        public ShipKind kind;
        public string displayName;
        /// <summary>
        /// The Min attribute keeps inspector values at 0.01 or above; signalSeconds is used later
        /// as a divisor.
        /// </summary>
        [Min(0.01f)] public float speed;
        [Min(0.01f)] public float signalSeconds;
        [Min(0.01f)] public float turnDegrees;
        [Min(0.01f)] public float length;
        /// <summary>
        /// ShipActor indexes these by quarter turn and uses them only when there are at least four.
        /// </summary>
        public Sprite[] directions;

        public ShipSpecs Specs => new ShipSpecs(speed, signalSeconds, turnDegrees, length);

        public void SetDefaults(ShipKind value)
        {
            kind = value;
            displayName = value == ShipKind.Barge ? "Рабочая баржа"
                : value == ShipKind.Fishing ? "Рыбацкое"
                : "Большое судно";
            ShipSpecs specs = ShipSpecs.ForKind(value);
            speed = specs.Speed;
            signalSeconds = specs.SignalSeconds;
            turnDegrees = specs.TurnDegrees;
            length = specs.Length;
        }
    }
}
