namespace LorviNex.Net
{
    /// <summary>
    /// Byte-backed so the phase fits in one byte.
    /// </summary>
    internal enum SessionPhase : byte
    {
        Airport = 0,
        Loading = 1,
        Running = 2,
        Ended = 3,

        // Other names for phase 0, the time at the airport before and between runs; pmf.state
        // never holds more than these four values.
        Lobby = Airport,
        Hub = Airport,
        Empty = Airport,
        Idle = Airport,
    }
}
