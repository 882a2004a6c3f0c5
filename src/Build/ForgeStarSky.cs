using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Der eigene Nachthimmel des Forge: Sterne, Polarlicht, Sternschnuppen, Milchstraße und Nebel
    /// als globale Shader-Werte für die Himmelsschicht, dazu ob die Sterne und das Polarlicht des
    /// Spiels verdeckt werden. <see cref="ForgeSky"/> setzt die Werte jedes Bild; <see cref="Off"/>
    /// gibt den Himmel ganz an das Spiel zurück.
    /// </summary>
    internal static class ForgeStarSky
    {
        internal static readonly Color DefStar = new Color(0.92f, 0.95f, 1f);
        internal static readonly Color DefAuroraLow = new Color(0.25f, 1f, 0.55f);
        internal static readonly Color DefAuroraHigh = new Color(0.65f, 0.3f, 1f);
        internal static readonly Color DefMeteor = new Color(1f, 0.93f, 0.8f);
        internal static readonly Color DefMilky = new Color(0.75f, 0.8f, 1f);
        internal static readonly Color DefNebula = new Color(0.55f, 0.25f, 0.85f);
        internal static readonly Color DefNebula2 = new Color(0.2f, 0.6f, 0.85f);

        internal struct Values
        {
            internal float Stars, Aurora, Meteors, MilkyWay, Nebula;
            /// <summary>How fast the star field turns, 0..1.</summary>
            internal float Drift;
            /// <summary>Places the stars; the same seed gives the same sky.</summary>
            internal float Seed;
            internal Color StarColor, AuroraLow, AuroraHigh, MeteorColor, MilkyWayColor, NebulaColor, NebulaColor2;
            internal bool HideGameStars, HideGameAurora;

            /// <summary>Strengths and colours blend; seed and hide flags are the target's.</summary>
            internal static Values Lerp(Values a, Values b, float k)
            {
                k = Mathf.Clamp01(k);
                return new Values
                {
                    Stars = Mathf.Lerp(a.Stars, b.Stars, k), Aurora = Mathf.Lerp(a.Aurora, b.Aurora, k),
                    Meteors = Mathf.Lerp(a.Meteors, b.Meteors, k), MilkyWay = Mathf.Lerp(a.MilkyWay, b.MilkyWay, k),
                    Nebula = Mathf.Lerp(a.Nebula, b.Nebula, k), Drift = Mathf.Lerp(a.Drift, b.Drift, k),
                    Seed = b.Seed,
                    StarColor = Color.Lerp(a.StarColor, b.StarColor, k), AuroraLow = Color.Lerp(a.AuroraLow, b.AuroraLow, k),
                    AuroraHigh = Color.Lerp(a.AuroraHigh, b.AuroraHigh, k), MeteorColor = Color.Lerp(a.MeteorColor, b.MeteorColor, k),
                    MilkyWayColor = Color.Lerp(a.MilkyWayColor, b.MilkyWayColor, k), NebulaColor = Color.Lerp(a.NebulaColor, b.NebulaColor, k),
                    NebulaColor2 = Color.Lerp(a.NebulaColor2, b.NebulaColor2, k),
                    HideGameStars = b.HideGameStars, HideGameAurora = b.HideGameAurora,
                };
            }
        }

        /// <summary>The values last applied (zero after <see cref="Off"/>).</summary>
        internal static Values Last { get; private set; }

        /// <summary>Does the forge's night layer show anything, or hide a layer of the game's?</summary>
        internal static bool Visible { get; private set; }

        private static readonly int StarsId = Shader.PropertyToID("_ForgeStars");
        private static readonly int AuroraId = Shader.PropertyToID("_ForgeAurora");
        private static readonly int MeteorsId = Shader.PropertyToID("_ForgeMeteors");
        private static readonly int MilkyId = Shader.PropertyToID("_ForgeMilkyWay");
        private static readonly int NebulaId = Shader.PropertyToID("_ForgeNebula");
        private static readonly int SeedId = Shader.PropertyToID("_ForgeStarSeed");
        private static readonly int TurnId = Shader.PropertyToID("_ForgeStarTurn");
        private static readonly int StarColorId = Shader.PropertyToID("_ForgeStarColor");
        private static readonly int AuroraLowId = Shader.PropertyToID("_ForgeAuroraLow");
        private static readonly int AuroraHighId = Shader.PropertyToID("_ForgeAuroraHigh");
        private static readonly int MeteorColorId = Shader.PropertyToID("_ForgeMeteorColor");
        private static readonly int MilkyColorId = Shader.PropertyToID("_ForgeMilkyWayColor");
        private static readonly int NebulaColorId = Shader.PropertyToID("_ForgeNebulaColor");
        private static readonly int NebulaColor2Id = Shader.PropertyToID("_ForgeNebulaColor2");
        private static readonly int HideStarsId = Shader.PropertyToID("_ForgeHideGameStars");
        private static readonly int HideAuroraId = Shader.PropertyToID("_ForgeHideGameAurora");

        /// <summary>The star field's turn in degrees; drift advances it with the clock.</summary>
        private static float _turn;

        internal static void Apply(Values v)
        {
            Last = v;
            Visible = v.Stars > 0.001f || v.Aurora > 0.001f || v.Meteors > 0.001f || v.MilkyWay > 0.001f || v.Nebula > 0.001f
                      || v.HideGameStars || v.HideGameAurora;
            // Up to 2° a second at full drift.
            _turn = Mathf.Repeat(_turn + v.Drift * 2f * Time.deltaTime, 360f);
            Shader.SetGlobalFloat(StarsId, v.Stars);
            Shader.SetGlobalFloat(AuroraId, v.Aurora);
            Shader.SetGlobalFloat(MeteorsId, v.Meteors);
            Shader.SetGlobalFloat(MilkyId, v.MilkyWay);
            Shader.SetGlobalFloat(NebulaId, v.Nebula);
            Shader.SetGlobalFloat(SeedId, v.Seed);
            Shader.SetGlobalFloat(TurnId, _turn);
            Shader.SetGlobalColor(StarColorId, v.StarColor);
            Shader.SetGlobalColor(AuroraLowId, v.AuroraLow);
            Shader.SetGlobalColor(AuroraHighId, v.AuroraHigh);
            Shader.SetGlobalColor(MeteorColorId, v.MeteorColor);
            Shader.SetGlobalColor(MilkyColorId, v.MilkyWayColor);
            Shader.SetGlobalColor(NebulaColorId, v.NebulaColor);
            Shader.SetGlobalColor(NebulaColor2Id, v.NebulaColor2);
            Shader.SetGlobalFloat(HideStarsId, v.HideGameStars ? 1f : 0f);
            Shader.SetGlobalFloat(HideAuroraId, v.HideGameAurora ? 1f : 0f);
        }

        /// <summary>Switches the layer off and shows the game's stars and aurora again; nothing to do when already off.</summary>
        internal static void Off()
        {
            if (!Visible && Last.Stars == 0f && Last.Aurora == 0f) return;
            Apply(default);
            Visible = false;
        }
    }
}
