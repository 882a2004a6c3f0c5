/*
 * Holds the workshop panel's shared colours: hex strings copied from the editor palette, fixed
 * colour constants and a lookup table for difficulty colours, plus a small stage record. The
 * colour values are static readonly, so they are set once during type initialisation and shared by
 * every panel instance.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using LorviNex.Build;
using LorviNex.Editor;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        internal static partial class Ws
        {
            /// <summary>
            /// Each string is six hex digits for red, green and blue, with no leading '#' and no
            /// alpha. It is read once at type initialisation, so later changes to EditorUi.Pal are
            /// not reflected here.
            /// </summary>
            internal static readonly string TextHex = ColorUtility.ToHtmlStringRGB(EditorUi.Pal.Text);
            internal static readonly string MutedHex = ColorUtility.ToHtmlStringRGB(EditorUi.Pal.Muted);
            internal static readonly string FaintHex = ColorUtility.ToHtmlStringRGB(EditorUi.Pal.Faint);
            internal static readonly string AccentHex = ColorUtility.ToHtmlStringRGB(EditorUi.Pal.Accent);

            /// <summary>
            /// Channels run from 0 to 1. Backdrop, at 0.62 alpha, and LineSoft, at 0.5, are the
            /// only translucent colours; every other colour is opaque.
            /// </summary>
            internal static readonly Color Backdrop = new Color(0.03f, 0.02f, 0.02f, 0.62f);
            internal static readonly Color Window = new Color(0.118f, 0.099f, 0.088f, 1f);
            internal static readonly Color Header = new Color(0.078f, 0.064f, 0.057f, 1f);
            internal static readonly Color SubHeader = new Color(0.1f, 0.084f, 0.075f, 1f);
            internal static readonly Color Panel = new Color(0.16f, 0.136f, 0.12f, 1f);
            internal static readonly Color Card = new Color(0.172f, 0.146f, 0.128f, 1f);
            /// <summary>
            /// Each hover colour lightens its base on every channel, for example Card's red of
            /// 0.172 becomes 0.228.
            /// </summary>
            internal static readonly Color CardHover = new Color(0.228f, 0.194f, 0.168f, 1f);
            internal static readonly Color Inset = new Color(0.07f, 0.059f, 0.053f, 1f);
            internal static readonly Color Line = new Color(0.3f, 0.258f, 0.225f, 1f);
            /// <summary>
            /// Line's RGB at half alpha, so whatever lies underneath shows through.
            /// </summary>
            internal static readonly Color LineSoft = new Color(0.3f, 0.258f, 0.225f, 0.5f);
            internal static readonly Color Button = new Color(0.215f, 0.184f, 0.162f, 1f);
            internal static readonly Color ButtonHover = new Color(0.275f, 0.236f, 0.206f, 1f);
            internal static readonly Color Blue = new Color(0.18f, 0.42f, 0.86f, 1f);
            internal static readonly Color BlueHover = new Color(0.25f, 0.5f, 0.94f, 1f);
            internal static readonly Color Green = new Color(0.42f, 0.69f, 0.27f, 1f);
            internal static readonly Color GreenHover = new Color(0.5f, 0.78f, 0.33f, 1f);
            internal static readonly Color Studio = new Color(0.135f, 0.118f, 0.108f, 1f);

            /// <summary>
            /// The ordinal comparer makes lookups exact and case-sensitive, so "Hard" and "hard"
            /// would be separate keys.
            /// </summary>
            private static readonly Dictionary<string, Color> DifficultyColors = new Dictionary<string, Color>(StringComparer.Ordinal);
        }

        /// <summary>
        /// A plain mutable holder; any field left unset stays 0, null or false.
        /// </summary>
        private sealed class Stage
        {
            internal int Slot;
            internal string Key;
            internal string Biome;
            internal string Name;
            internal string Mode;
            internal bool Copy;
        }
    }
}
