/*
 * Keeps an invisible full-screen overlay canvas active exactly while WorkshopPanel is open, so
 * clicks outside the workshop window land on the blocker instead of the UI underneath. Boot
 * attaches a Ticker to the host object. The Ticker's Update polls the panel every frame and
 * creates the shield lazily on the first open. Boot also closes the panel when a room state change
 * puts the session into the Loading phase.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace LorviNex.Airport
{
    /// <summary>
    /// Klick-Schutz, solange die Workshop-Bühne offen ist: ein bildschirmfüllender,
    /// unsichtbarer Canvas — klicken im Umkreis des Fensters geht nirgends sonst hin.
    /// Ist die Bühne zu, ist er inaktiv.
    /// </summary>
    internal static class WorkshopInputShield
    {
        /// <summary>
        /// One shared shield, kept across scene loads by DontDestroyOnLoad.
        /// </summary>
        private static GameObject _shield;

        private static void Tick()
        {
            bool open = WorkshopPanel.IsOpen;
            if (open && _shield == null) Create();
            // SetActive is called only when the state differs, not every frame.
            if (_shield != null && _shield.activeSelf != open) _shield.SetActive(open);
        }

        private static void Create()
        {
            _shield = new GameObject("LorviNex_WorkshopInputShield");
            UnityEngine.Object.DontDestroyOnLoad(_shield);
            var c = _shield.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32767 is the highest canvas sorting order, so the shield draws above the other
            // overlay canvases.
            c.sortingOrder = 32767;
            _shield.AddComponent<GraphicRaycaster>();
            var b = new GameObject("Blocker", typeof(RectTransform));
            b.transform.SetParent(_shield.transform, false);
            var r = (RectTransform)b.transform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            // Anchors 0..1 with zero offsets stretch the blocker over the whole screen.
            r.offsetMin = r.offsetMax = Vector2.zero;
            var img = b.AddComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0f); // unsichtbar — reines Raycast-Ziel
            img.raycastTarget = true;
            // Starts inactive; the Tick that follows in the same frame activates it while the
            // panel is open.
            _shield.SetActive(false);
            Plugin.Trace("[Forge] Workshop: Klick-Schutz angelegt (Menü dahinter bleibt unberührt, solange das Fenster offen ist).");
        }

        [Net.PmfBoot(71)]
        internal static void Boot(Net.BootContext ctx)
        {
            // The component check avoids adding a second Ticker to the same host.
            if (ctx?.Host != null && ctx.Host.GetComponent<Ticker>() == null) ctx.Host.AddComponent<Ticker>();
            // Workshop schließt, sobald der Host die Runde startet (Phase Loading).
            Net.SessionState.RoomChanged += props =>
            {
                try
                {
                    // Room updates that do not carry "pmf.state" are ignored.
                    if (props == null || !props.ContainsKey("pmf.state")) return; // nur Zustands-Änderungen zählen
                    if (!WorkshopPanel.IsOpen) return;
                    if (Net.SessionState.Room.Phase != Net.SessionPhase.Loading) return;
                    WorkshopPanel.Instance.Close();
                    Plugin.Log.LogInfo("[Forge] Workshop geschlossen: der Host hat die Runde gestartet.");
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Forge] Workshop beim Rundenstart schließen: " + e.Message); }
            };
        }

        private sealed class Ticker : MonoBehaviour
        {
            /// <summary>
            /// Exceptions are logged rather than thrown, so polling continues on the next frame.
            /// </summary>
            private void Update() { try { Tick(); } catch (Exception e) { Plugin.Log.LogWarning("[Forge] Workshop-Klickschutz: " + e.Message); } }
        }
    }
}
