namespace LorviNex.Export
{
    /// <summary>
    /// How much detail an export includes. From Standard on (Gameplay and Full lie above it) the
    /// gameplay components and spawners are gathered.
    /// </summary>
    internal enum ExportLevel { Summary, Standard, Gameplay, Full }
}
