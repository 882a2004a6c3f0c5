using HarmonyLib;
using UnityEngine;
using Zorro.Core;
using LorviNex.Editor;
using LorviNex.Expedition;

namespace LorviNex.Build
{
    /// <summary>Forge-Wand: sichtbarer Nebelvorhang oder unsichtbare Wand (nur Kollision). ActiveIn pinnt sie auf ein
    /// Segment (Expeditions-Segment, sonst das aktuelle Map-Segment); im Editor ist sie immer aktiv und sichtbar.</summary>
    public sealed class ForgeFogWall : MonoBehaviour
    {
        public Transform Plane;
        public bool Invisible;
        public int ActiveIn = -1;
        int _state = -1;
        float _next;

        internal void SetSize(Vector3 size)
        {
            if (Plane == null) return;
            // Assumes a 10-unit base plane, so size 40 × 20 gives scale 4 × 2. Each axis is kept
            // at least 0.1.
            Plane.localScale = new Vector3(Mathf.Max(0.1f, size.x / 10f), 1f, Mathf.Max(0.1f, size.y / 10f));
        }

        void Update()
        {
            // Re-evaluates at most four times per second in unscaled time, so it keeps working
            // while the game is paused.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;
            MapHandler map = Singleton<MapHandler>.Instance;
            bool editor = EditorMode.Active;
            // A negative segment when no map exists only matches unpinned walls, because ActiveIn
            // < 0 is handled first.
            int segment = ExpeditionRun.Running ? ExpeditionRun.Current : map != null ? map.currentSegment : -1;
            bool live = ActiveIn < 0 || editor || segment == ActiveIn;
            bool show = live && !Invisible || editor; // editor ignores pins AND invisibility
            // Renderers and colliders are touched only when the live/show pair changes, so
            // GetComponentsInChildren is not run every tick.
            int state = (live ? 1 : 0) | (show ? 2 : 0);
            if (_state == state) return;
            _state = state;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = show;
            foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = live;
        }

        /// <summary>Force an immediate evaluation after ActiveIn/Invisible changed.</summary>
        internal void Refresh() { _state = -1; _next = 0f; }
        void OnEnable() => Refresh();
    }
}
