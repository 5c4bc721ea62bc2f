namespace Lanravan
{
    /// <summary>Which screen of the game's flow is open.</summary>
    public enum FlowScreen
    {
        /// <summary>
        /// The values are explicit, so reordering the members keeps each one's number.
        /// </summary>
        None = 0,
        Menu = 1,
        /// <summary>Asks before a new game is started.</summary>
        Confirm = 2,
        Settings = 3,
        Authors = 4,
        Day = 5,
        Ending = 6,
    }
}
