namespace LeviathanAxe.Throwing
{
    // Where a flight stands, and the axe's berth between flights
    internal enum AxePhase
    {
        /// <summary>
        /// No flight in progress.
        /// </summary>
        None,
        Flying,
        Stuck,
        Returning,
        /// <summary>
        /// Free in the world, neither in flight nor returning.
        /// </summary>
        Loose,
    }

    // Which throwing motion an axe carries
    internal enum ThrowKind
    {
        /// <summary>
        /// No throw yet.
        /// </summary>
        None,
        Horizontal,
        Vertical,
    }
}
