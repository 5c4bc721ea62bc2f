/*
 * Holds the shared constants and enumerations for the game's phases, stages, outcomes and event
 * kinds. Every enum member is given an explicit number, so a value stored or cast as an int keeps
 * its meaning even if members are reordered.
 */
namespace Lanravan
{
    /// <summary>Unity's built-in layers that the UI code names.</summary>
    public static class Layer
    {
        /// <summary>
        /// Unity's built-in UI layer index; StormView puts its lightning flash image on this layer.
        /// </summary>
        public const int UI = 5;
    }

    public enum CampaignPhase
    {
        Day = 0,
        Night = 1,
        Ending = 2,
    }

    /// <summary>
    /// TutorialScript reads Expected, Unloading and Complete to move its delivery beat along.
    /// </summary>
    public enum DeliveryStage
    {
        Expected = 0,
        AtSea = 1,
        Docking = 2,
        Unloading = 3,
        Complete = 4,
        Lost = 5,
    }

    public enum DemoMode
    {
        Ready = 0,
        Running = 1,
        Paused = 2,
        Failed = 3,
        Won = 4,
    }

    public enum ExitVerdict
    {
        None = 0,
        Safe = 1,
        Missed = 2,
    }

    public enum FailCause
    {
        None = 0,
        ShipsCollided = 1,
        Grounded = 2,
        MissedExit = 3,
        LampOut = 4,
        DeliveryLost = 5,
        WrongGate = 6,
    }

    /// <summary>
    /// FuelLevel and FuelWarning have the same names and numbers, so casting one to the other maps
    /// each member to its namesake.
    /// </summary>
    public enum FuelLevel
    {
        Normal = 0,
        Low = 1,
        Critical = 2,
        Empty = 3,
    }

    public enum FuelWarning
    {
        Normal = 0,
        Low = 1,
        Critical = 2,
        Empty = 3,
    }

    /// <summary>
    /// TutorialScript matches CourseAccepted, ShipSaved, UnloadStarted and CargoDelivered by type
    /// and, when it asks, by ship id.
    /// </summary>
    public enum NightEventType
    {
        EntryWarning = 0,
        ShipSpawned = 1,
        ShipSaved = 2,
        CourseAccepted = 3,
        CourseRejected = 4,
        FuelLow = 5,
        FuelCritical = 6,
        FuelEmpty = 7,
        FuelRestored = 8,
        TobyIncoming = 9,
        TobyWrongApproach = 10,
        DockingStarted = 11,
        UnloadStarted = 12,
        CargoDelivered = 13,
        Dawn = 14,
        Won = 15,
        Failed = 16,
        ShipLost = 17,
    }

    public enum NightPhase
    {
        Ready = 0,
        Tutorial = 1,
        Running = 2,
        Overtime = 3,
        Won = 4,
        Failed = 5,
    }

    public enum ShipFate
    {
        AtSea = 0,
        Saved = 1,
        WrongGate = 2,
        Missed = 3,
        Wrecked = 4,
    }

    public enum ShipKind
    {
        Fishing = 0,
        Barge = 1,
        Large = 2,
    }

    public enum SoundMood
    {
        Silent = 0,
        Menu = 1,
        Day = 2,
        Night = 3,
        Storm = 4,
        Ending = 5,
    }

    public enum SpeechKind
    {
        Reaction = 0,
        Story = 1,
        Tutorial = 2,
        Refusal = 3,
        Warning = 4,
        Result = 5,
    }
}
