namespace LorviNex.Bridge
{
    /// <summary>Type of the timing markers DebugFrames puts between the systems of the PlayerLoop.</summary>
    internal struct ForgeLoopMark
    {
    }
}
