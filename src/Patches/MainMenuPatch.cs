/*
 * Hooks the Start of the main-menu page type supplied by Airport.MainMenuLobby, registers the page
 * instance there and tells ForgeSession that the main menu is shown. Failures only go to trace.
 * Label is a component that keeps a child TMP text set to the localized multiplayer caption.
 */
using System;
using HarmonyLib;
using LorviNex.Generation;
using LorviNex.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorviNex.Patches;

    [PmfPatch("lobby")]
    [HarmonyPatch]
    internal static class MainMenuPatch
    {
        private const string ButtonName = "PMF_MultiplayerButton";

        private const bool AddButton = false;

        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.Method(Airport.MainMenuLobby.PageType, "Start");

        [HarmonyPostfix]
        private static void Postfix(MonoBehaviour __instance)
        {
            try
            {
                Airport.MainMenuLobby.Register(__instance);
                ForgeSession.OnMainMenu();
            }
            catch (Exception e)
            {
                Plugin.Trace("[Forge/Lobby] Hauptmenü-Knopf fehlgeschlagen: " + e.Message);
            }
        }

        /// <summary>
        /// Reads a Button field by name through reflection; it returns null when the field is
        /// missing or does not hold a Button.
        /// </summary>
        private static Button FieldButton(object page, string field)
        {
            var button = AccessTools.Field(Airport.MainMenuLobby.PageType, field)?.GetValue(page) as Button;
            return button != null ? button : null;
        }
    
        internal sealed class Label : MonoBehaviour
        {
            private TMP_Text _text;
            private string _last;

            /// <summary>
            /// Looks up the first TMP_Text among the children, inactive ones included, and retries
            /// every frame until one exists. It writes only when the localized caption changes or
            /// the label was overwritten.
            /// </summary>
            private void Update()
            {
                if (_text == null) _text = GetComponentInChildren<TMP_Text>(true);
                if (_text == null) return;
                var text = Loc.Tr("MEHRSPIELER (PEAK WORKSHOP)", "MULTIPLAYER (PEAK WORKSHOP)");
                if (_last == text && _text.text == text) return;
                _last = text;
                _text.text = text;
            }
        }
    }
