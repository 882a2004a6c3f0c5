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
    }
}
