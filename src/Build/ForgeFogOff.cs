/*
 * Keeps an OrbFogHandler's fog switched off while a request holds. During an expedition run the
 * request comes from ExpeditionRun.FogOff. Otherwise it comes from the force flag or from
 * disableFog on the current segment's fog origin. Ensure attaches the guard or reuses one, then
 * hands it the handler, its fog spheres and the force flag. Each LateUpdate re-applies the
 * suppression. When the request ends, it re-enables the renderers it hid and sets the global
 * FogEnabled back to 1, once.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Photon.Pun;
using HarmonyLib;
using BepInEx;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;

namespace LorviNex.Build
{
    /// <summary>Dauer-Wächter eines OrbFogHandlers: hält den Nebel aus, solange das aktuelle Segment (oder die laufende
    /// Expedition) es verlangt, und setzt das jeden Frame neu. Danach werden die abgeschalteten Nebelkugeln wieder eingeschaltet.</summary>
    internal sealed class ForgeFogOff : MonoBehaviour
    {
        static readonly int ExtraFogId = Shader.PropertyToID("EXTRAFOG");
        static readonly int CutPos = Shader.PropertyToID("FogCutoutPosition");
        static readonly int CutMin = Shader.PropertyToID("FogCutoutMin");
        static readonly int CutMax = Shader.PropertyToID("FogCutoutMax");
        static readonly int CutAmount = Shader.PropertyToID("FogCutoutAmount");
        static readonly int FogEnabledId = Shader.PropertyToID("FogEnabled");
        static readonly int FogSphereSizeId = Shader.PropertyToID("_FogSphereSize");

        /// <summary>
        /// Calling again reuses the existing guard and overwrites its force flag, so a later call
        /// without force drops an earlier forced state.
        /// </summary>
        internal static void Ensure(OrbFogHandler handler, bool force = false)
        {
            if (handler == null) return;
            ForgeFogOff guard = handler.GetComponent<ForgeFogOff>() ?? handler.gameObject.AddComponent<ForgeFogOff>();
            guard._handler = handler;
            guard._spheres = handler.GetComponentsInChildren<FogSphere>(true);
            guard._force = force;
        }

        OrbFogHandler _handler;
        FogSphere[] _spheres;
        readonly List<Renderer> _disabled = new();
        /// <summary>
        /// True while the last frame suppressed fog, so the restore branch runs once per transition
        /// and not every frame.
        /// </summary>
        bool _was;
        bool _force;
        bool _logged;
        /// <summary>
        /// Counts suppressed frames; on every 30th the sphere list is fetched again, so spheres
        /// spawned after Ensure are also caught.
        /// </summary>
        int _recheck;

        void LateUpdate()
        {
            if (_handler == null) { Destroy(this); return; }
            SegmentPlacer.FogInfo fog = ExpeditionRun.Running ? null : SegmentPlacer.FogOf(_handler.currentID);
            // Example: with an expedition running, only ExpeditionRun.FogOff counts and _force is
            // ignored; outside one, a null fog info or origin leaves only _force.
            bool want = ExpeditionRun.Running ? ExpeditionRun.FogOff : _force || (fog?.Origin != null && fog.Origin.disableFog);
            if (!want)
            {
                if (_was)
                {
                    foreach (Renderer r in _disabled) if (r != null) r.enabled = true;
                    _disabled.Clear();
                    Shader.SetGlobalFloat(FogEnabledId, 1f);
                    _was = false; _logged = false;
                    Plugin.Trace($"[Forge] Nebel-Wächter: Nebel wieder an (Segment {_handler.currentID}).");
                }
                return;
            }
            _was = true;
            _handler.hasArrived = true; // Hängenbleiben des Nebels beenden
            _handler.isMoving = false;
            if (_spheres == null || _spheres.Length == 0 || ++_recheck >= 30) { _recheck = 0; _spheres = _handler.GetComponentsInChildren<FogSphere>(true); }
            foreach (FogSphere sphere in _spheres)
            {
                if (sphere == null) continue;
                sphere.ENABLE = 0f;
                Renderer r = sphere.GetComponent<Renderer>();
                // Only renderers that were enabled are recorded, so the restore touches just the
                // ones this guard turned off.
                if (r != null && r.enabled) { r.enabled = false; _disabled.Add(r); }
            }
            Shader.SetGlobalFloat(FogEnabledId, 0f);
            Shader.SetGlobalFloat(FogSphereSizeId, 9999999f);
            Shader.SetGlobalFloat(ExtraFogId, 0f);
            // Cuts the fog around the own light-volume area: extents (10, 4, 20) give margin 20,
            // so CutMin 20 and CutMax 36.
            if (LightVolumeExtender.OwnArea is Bounds ob)
            {
                float margin = Mathf.Max(ob.extents.x, Mathf.Max(ob.extents.y, ob.extents.z));
                Shader.SetGlobalVector(CutPos, ob.center);
                Shader.SetGlobalFloat(CutMin, margin); Shader.SetGlobalFloat(CutMax, margin * 1.8f);
                Shader.SetGlobalFloat(CutAmount, 1f);
            }
            // Logs once per suppression period; the restore branch resets _logged.
            if (!_logged)
            {
                _logged = true;
                Plugin.Trace($"[Forge] Nebel-Wächter aktiv (Segment {_handler.currentID}, erzwungen: {_force}) – " +
                    $"Nebelkugel und EXTRAFOG bleiben aus.");
            }
        }
    }
}
