namespace LorviNex.Online
{
    /// <summary>Kinds of content a publish job sends; the values are the server's content types.</summary>
    internal static class PublishKind
    {
        internal const string Map = "map";
        internal const string Biome = "biome";
        internal const string Asset = "asset";
        internal const string Item = "item";
        internal const string Npc = "npc";
    }
}
