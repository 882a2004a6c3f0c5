namespace LorviNex.Export
{
    /// <summary>
    /// How much detail an export includes.
    /// </summary>
    internal enum ExportLevel { Summary, Gameplay, Full }
}
