/*
 * Drives the loading screen's plane animation from ForgeLoad build progress. The postfix on
 * LoadingScreenAnimation.Update runs after the game's update and overwrites bar fill, plane
 * rotation and the visible loading text with a value from LoadOverlay.PlaneProgress. The nested
 * Flight patch reports to LoadOverlay a loading screen that appeared during a BeginIslandLoadRPC
 * for "WilIsland". After three exceptions the postfix stops for the rest of the run.
 */
using HarmonyLib;
using LorviNex.Generation;
using LorviNex.Net;
using TMPro;
using UnityEngine;

namespace LorviNex.Patches;

    [PmfPatch("load")]
    [HarmonyPatch(typeof(LoadingScreenAnimation), "Update")]
    internal static class LoadScreenPatch
    {
        /// <summary>
        /// The animation instance currently being driven, and its fill at takeover, which is the
        /// starting point for scaling the build progress.
        /// </summary>
        private static LoadingScreenAnimation _for;
        private static float _from;

        /// <summary>
        /// Caps the starting fill so at least 10% of the bar is left for build progress.
        /// </summary>
        private const float MaxFrom = 0.9f;

        [PmfPatch("load")]
        [HarmonyPatch(typeof(AirportCheckInKiosk), "BeginIslandLoadRPC")]
        internal static class Flight
        {
            [HarmonyPrefix]
            private static void Prefix(out LoadingScreen __state)
            {
                try { __state = LoadOverlay.CurrentScreen(); }
                catch { __state = null; }
            }

            [HarmonyPostfix]
            private static void Postfix(string sceneName, LoadingScreen __state)
            {
                try
                {
                    if (sceneName != "WilIsland") return;
                    var screen = LoadOverlay.CurrentScreen();
                    if (screen != null && !ReferenceEquals(screen, __state))
                        LoadOverlay.NoteFlight(screen);
                }
                catch (System.Exception e)
                {
                    Plugin.Trace("[Forge/Load] Flug für die Ladeanzeige nicht erkannt: " + e.Message);
                }
            }
        }

        [HarmonyPostfix]
        private static void Postfix(LoadingScreenAnimation __instance)
        {
            // After three failures the game's own animation is left alone.
            if (_errors >= 3) return;
            
            if (__instance == null || !ForgeSession.Active) return;

            try
            {
                var own = LoadOverlay.PlaneProgress(__instance);
                // A negative value means LoadOverlay has no progress for this screen, and the
                // game's values stay.
                if (own < 0f) return;

                // A new animation instance captures its current fill as the start and clears the
                // text cache.
                if (_for != __instance)
                {
                    _for = __instance;
                    _from = Mathf.Clamp(__instance.fillAmount, 0f, MaxFrom);
                    _textSource = null;
                }

                // Maps build progress onto the remaining bar. Example: _from 0.4 and own 0.5 gives
                // 0.4 + 0.6 × 0.5 = 0.7.
                var progress = Mathf.Clamp01(_from + (1f - _from) * Mathf.Clamp01(own));

                if (__instance.barFill != null)
                    __instance.barFill.fillAmount = Mathf.Lerp(
                        __instance.barFillMinMax.x, __instance.barFillMinMax.y, progress);

                if (__instance.planeRotation != null)
                    __instance.planeRotation.localEulerAngles = new Vector3(
                        0f, 0f, Mathf.Lerp(
                            __instance.planeRotationMinMax.x, __instance.planeRotationMinMax.y,
                            progress));

                var label = __instance.loadingText;
                var full = __instance.loadingString;
                if (label != null && !string.IsNullOrEmpty(full))
                {
                    // Example: defaultLoadingStringLength 10 at progress 0.7 shows 7 characters,
                    // clamped to the string's length.
                    int shown = Mathf.Clamp(
                        Mathf.RoundToInt(__instance.defaultLoadingStringLength * progress),
                        0, full.Length);
                    // The substring is rebuilt only when the source string object or the character
                    // count changes, so a frame without changes allocates nothing.
                    if (!ReferenceEquals(full, _textSource) || shown != _textChars)
                    {
                        _textSource = full;
                        _textChars = shown;
                        _text = full.Substring(0, shown);
                    }
                    label.text = _text;
                }
            }
            catch (System.Exception e)
            {
                _errors++;
                Plugin.Log.LogWarning(
                    $"[Forge/Load] Flugzeug-Fortschritt ({_errors}/3): {e.Message}" +
                    (_errors >= 3 ? " – abgeschaltet, der Ladebildschirm zeigt wieder die Animation des Spiels." : ""));
            }
        }
    
        /// <summary>
        /// Cached substring of the loading string that is written to the label.
        /// </summary>
        private static string _text;

        private static string _textSource;

        /// <summary>
        /// The last character count; together with _textSource it decides when _text is rebuilt.
        /// </summary>
        private static int _textChars = -1;

        /// <summary>
        /// Failures counted across all instances; three of them disable the postfix.
        /// </summary>
        private static int _errors;
    }
