namespace LorviNex.Teams
{
    /// <summary>
    /// Log lines of the team modes, each prefixed with [Forge/Teams]. Trace lines only appear with
    /// [General] Verbose on.
    /// </summary>
    internal static class TeamLog
    {
        private const string Prefix = "[Forge/Teams] ";

        internal static void Info(string message) => Plugin.Log?.LogInfo(Prefix + message);

        internal static void Warn(string message) => Plugin.Log?.LogWarning(Prefix + message);

        internal static void Trace(string message) => Plugin.Trace(Prefix + message);
    }
}
