namespace LorviNex.Bridge
{
    /// <summary>
    /// Shared helpers for the bridge classes that import it with <c>using static</c>
    /// (RockBridge, PlatformBridge); those keep their own small helpers, so it holds nothing yet.
    /// </summary>
    internal static class BridgeV
    {
    }
}
