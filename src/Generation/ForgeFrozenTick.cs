namespace LorviNex.Generation
{
    /// <summary>Type of the PlayerLoop system that runs WorldFreeze's own tick while the world is frozen.</summary>
    internal struct ForgeFrozenTick
    {
    }
}
