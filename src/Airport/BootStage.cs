namespace LorviNex.Airport;

/// <summary>
/// Named places in the boot order of <c>[PmfBoot]</c> methods. Most boot methods give their number
/// directly; the screen overlays run between 100 and 125.
/// </summary>
internal static class BootStage
{
    /// <summary>The title-screen Workshop sign, among the screen overlays.</summary>
    internal const int MenuSign = 105;
}
