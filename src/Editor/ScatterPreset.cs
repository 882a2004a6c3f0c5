/*
 * Holds one scatter preset: prefab names, count, size, JSON modifiers and constraints, layer type
 * and flags, with German and English texts.
 */
using Newtonsoft.Json.Linq;

namespace LorviNex.Editor
{
    /// Ein Eintrag der Streu-Vorlagen, mit deutschen und englischen Beschriftungen.
    internal sealed class ScatterPreset
    {
        internal string Id, LabelDe, LabelEn, HintDe, HintEn, ShortDe, ShortEn;
        internal string[] Prefabs;
        internal int Count;
        internal float[] Size;
        internal JObject[] Modifiers, Constraints;
        internal string LayerType = "TerrainMap";
        internal bool Surface;
        internal bool OpenSky;
        internal string Biome = "", Category = "";

        /// <summary>
        /// English text falls back to German, then to Id; Short stays null when there is no German
        /// short text.
        /// </summary>
        internal string Label => Loc.Tr(LabelDe ?? Id, LabelEn ?? LabelDe ?? Id);
        internal string Hint => Loc.Tr(HintDe ?? "", HintEn ?? HintDe ?? "");
        internal string Short => ShortDe != null ? Loc.Tr(ShortDe, ShortEn ?? ShortDe) : null;
    }
}
