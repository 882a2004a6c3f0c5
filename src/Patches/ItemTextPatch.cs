using HarmonyLib;

namespace LorviNex.Patches
{
    /// <summary>
    /// Unsere Anzeigenamen/Beschreibungen: nach jeder Ladung der Haupttabelle
    /// per ReinjectTexts wieder eintragen.
    /// </summary>
    [HarmonyPatch(typeof(LocalizedText), nameof(LocalizedText.LoadMainTable))]
    internal static class ItemTextPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            LorviNex.Build.Items.CustomItems.ReinjectTexts();
        }
    }
}
