/*
 * Keeps map hazards working while the active scene is named "WilIsland", using Harmony patches on
 * spiders, breakables, antlions, frogs, trigger events and jellyfish. Trigger events and jellyfish
 * without a working parent relay get their own PhotonView and TriggerRelay on their own object,
 * marked with ForgeSelfRelay. The two relay RPC prefixes then call Trigger on the components of
 * that object directly. EnsureRelays handles a whole hierarchy, and the Start postfixes go through
 * LateFix to catch components one at a time. Every map check reads OnForgeMap, which re-reads the
 * scene name only when the active scene handle changes.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using LorviNex.Generation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorviNex.Patches
{
    internal static class HazardPatches
    {
        private static bool _onForgeMap;
        /// <summary>
        /// Static and never reset, so the frog message is logged at most once per process.
        /// </summary>
        private static bool _frogWarned;
        /// <summary>
        /// The name check reruns whenever the active scene's handle differs from the stored one, so
        /// a call from a per-frame patch usually costs one integer compare.
        /// </summary>
        private static int _sceneHandle = int.MinValue;
        private static bool OnForgeMap
        {
            get
            {
                var scene = SceneManager.GetActiveScene();
                if (scene.handle != _sceneHandle)
                {
                    _sceneHandle = scene.handle;
                    _onForgeMap = scene.name == "WilIsland";
                }
                return _onForgeMap;
            }
        }

        /// <summary>
        /// Created at most once and reused each time the map's own manager is missing or inactive.
        /// </summary>
        private static SpiderManager _ownSpiderManager;
        /// <summary>
        /// Returns early if the current singleton exists and is active and enabled. Otherwise it
        /// installs its own manager as the singleton and moves the old manager's spiders over, so
        /// spiders already registered stay tracked.
        /// </summary>
        internal static void EnsureSpiderManager()
        {
            var active = SpiderManager.instance;
            if (active != null && active.isActiveAndEnabled) return;
            if (_ownSpiderManager == null)
            {
                var owner = new GameObject("LorviNex_SpiderManager");
                _ownSpiderManager = owner.AddComponent<SpiderManager>();
            }
            SpiderManager.instance = _ownSpiderManager;
            // The identity check keeps the own manager from re-registering its own spiders into
            // itself.
            if (active != null && active != _ownSpiderManager)
                foreach (var spider in active.spiders)
                    if (spider != null) _ownSpiderManager.Register(spider);

            Plugin.Log.LogInfo("[Forge] Spinnen: eigener SpiderManager aktiv (keiner in der Karte oder dessen Segment ist aus).");
        }

        /// <summary>
        /// Includes inactive children and returns how many GameObjects got a new relay. Once one
        /// component on an object is handled, the ForgeSelfRelay marker makes RelayWorks true for
        /// its siblings. For example, two TriggerEvents plus one jellyfish on a single object count
        /// as 1.
        /// </summary>
        internal static int EnsureRelays(Transform root)
        {
            if (root == null || !OnForgeMap) return 0;
            int made = 0;
            foreach (var e in root.GetComponentsInChildren<TriggerEvent>(true))
                if (EnsureRelay(e)) made++;
            foreach (var j in root.GetComponentsInChildren<SlipperyJellyfish>(true))
                if (EnsureRelay(j)) made++;
            if (made > 0) Plugin.Log.LogInfo($"[Forge] Auslöser (Geysir, Qualle …): {made} mit eigenem Relais versorgt.");
            return made;
        }

        /// <summary>
        /// True if the object is already marked, or if the parent has both a TriggerRelay and a
        /// PhotonView and the nearest PhotonView searching upward from c is the parent's. A
        /// PhotonView on c's own object is found first and makes the comparison fail.
        /// </summary>
        private static bool RelayWorks(Component c)
        {
            if (c.GetComponent<ForgeSelfRelay>() != null) return true;
            var p = c.transform.parent;
            return p != null
                && p.GetComponent<TriggerRelay>() != null
                && p.GetComponent<PhotonView>() != null
                && c.GetComponentInParent<PhotonView>() == p.GetComponent<PhotonView>();
        }

        /// <summary>
        /// Reuses an existing PhotonView and TriggerRelay on the object or adds them, then points
        /// the relay and every TriggerEvent and SlipperyJellyfish on that object at this local
        /// pair. Returns false for null or already working components, which lets EnsureRelays
        /// count only new setups.
        /// </summary>
        private static bool EnsureRelay(Component c)
        {
            if (c == null || RelayWorks(c)) return false;
            var go = c.gameObject;
            var view = go.GetComponent<PhotonView>() ?? go.AddComponent<PhotonView>();
            var relay = go.GetComponent<TriggerRelay>() ?? go.AddComponent<TriggerRelay>();
            RelayView(relay) = view;
            go.AddComponent<ForgeSelfRelay>();
            foreach (var te in go.GetComponents<TriggerEvent>())
                TriggerView(te) = view;
            foreach (var j in go.GetComponents<SlipperyJellyfish>())
                JellyRelay(j) = relay;
            return true;
        }

        /// <summary>
        /// Runs from the Start postfixes. AssignLive is called only when RuntimeGenerator.InBuild
        /// is false, and only for components that had no working relay.
        /// </summary>
        private static void LateFix(Component c)
        {
            if (!OnForgeMap || c == null || RelayWorks(c)) return;
            EnsureRelay(c);
            if (!RuntimeGenerator.InBuild) LorviNex.Net.NetViews.AssignLive(c.gameObject);
        }

        /// <summary>
        /// These give write access by name to the non-public fields 'view' and 'relay', which
        /// EnsureRelay redirects.
        /// </summary>
        private static readonly AccessTools.FieldRef<TriggerEvent, PhotonView> TriggerView =
            AccessTools.FieldRefAccess<TriggerEvent, PhotonView>("view");
        private static readonly AccessTools.FieldRef<TriggerRelay, PhotonView> RelayView =
            AccessTools.FieldRefAccess<TriggerRelay, PhotonView>("view");
        private static readonly AccessTools.FieldRef<SlipperyJellyfish, TriggerRelay> JellyRelay =
            AccessTools.FieldRefAccess<SlipperyJellyfish, TriggerRelay>("relay");

        [HarmonyPatch(typeof(Spider), "Start")]
        internal static class SpiderStart
        {
            /// <summary>
            /// Runs before each spider's own Start, so a manager is active before the spider uses
            /// it.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix() { if (OnForgeMap) EnsureSpiderManager(); }
        }

        /// <summary>
        /// Shared, reused buffer: SphereCastNonAlloc stores at most 32 hits and drops the rest.
        /// </summary>
        private static readonly RaycastHit[] SpiderHits = new RaycastHit[32];
        /// <summary>
        /// -2 means the layer has not been looked up yet. NameToLayer returns -1 for an unknown
        /// name, so the two values cannot clash.
        /// </summary>
        private static int _terrainLayer = -2;

        [HarmonyPatch(typeof(Spider), "GetHit")]
        internal static class SpiderGetHit
        {
            [HarmonyPrefix]
            private static bool Prefix(Spider __instance, ref RaycastHit __result)
            {
                if (!OnForgeMap) return true;
                if (_terrainLayer == -2) _terrainLayer = LayerMask.NameToLayer("Terrain");
                var origin = __instance.startPoint.position;
                int count = Physics.SphereCastNonAlloc(origin, __instance.castRadius,
                    Vector3.down, SpiderHits, __instance.castDistance,
                    (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap));
                var terrainHit = default(RaycastHit);
                var characterHit = default(RaycastHit);
                float terrainDist = float.MaxValue, charDist = float.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    var h = SpiderHits[i];
                    // Sphere casts report distance 0 for colliders already overlapping the start
                    // sphere, so those hits are skipped.
                    if (h.collider == null || h.distance <= 0f) continue;
                    if (Vector3.Distance(origin, h.point) < __instance.minRaycastDistance) continue;
                    if (h.collider.gameObject.layer == _terrainLayer)
                    {
                        if (h.distance < terrainDist) { terrainDist = h.distance; terrainHit = h; }
                    }
                    else if (h.distance < charDist && CharacterRagdoll.TryGetCharacterFromCollider(h.collider, out _))
                    {
                        charDist = h.distance; characterHit = h;
                    }
                }
                // Der nähere Treffer gewinnt - Gelände, wenn kein
                // Charakter näher ist.
                __result = charDist < terrainDist ? characterHit : terrainHit;
                return false;
            }
        }

        [HarmonyPatch(typeof(Breakable), "Break")]
        internal static class BreakableBeforeStart
        {
            [HarmonyPrefix]
            private static bool Prefix(Breakable __instance)
            {
                if (!OnForgeMap) return true;
                var item = __instance.GetComponent<Item>();
                return item == null || item.data != null;
            }
        }

        [HarmonyPatch(typeof(Antlion), "Update")]
        internal static class AntlionUpdate
        {
            [HarmonyPrefix]
            private static bool Prefix(Antlion __instance)
            {
                if (__instance.collisionModifier != null && __instance.climbModifierSurface != null
                    && __instance.anim != null && __instance.slideObj != null
                    && __instance.head != null && __instance.slideMat != null)
                    return true;
                try
                {
                    var a = __instance;
                    // 'is null' tests only for a true null reference, unlike Unity's overloaded ==
                    // used in the other checks.
                    if (a.view is null) a.view = a.GetComponent<PhotonView>();
                    if (a.anim == null) a.anim = a.GetComponentInChildren<Animator>(true);
                    if (a.collisionModifier == null)
                    {
                        a.collisionModifier = a.GetComponentInChildren<CollisionModifier>(true);
                        // The 16 range is applied only to a modifier found here, not to one that
                        // was already assigned.
                        if (a.collisionModifier != null) a.collisionModifier.standableRange = 16f;
                    }
                    if (a.climbModifierSurface == null)
                    {
                        a.climbModifierSurface = a.GetComponentInChildren<ClimbModifierSurface>(true);
                        if (a.climbModifierSurface != null) a.climbModifierSurface.alwaysClimbableRange = 16f;
                    }
                    if (a.head == null) a.head = a.transform.Find("Head")?.gameObject;
                    if (a.slideObj == null) a.slideObj = a.transform.Find("Hill/Slide")?.gameObject;
                    if (a.slideMat == null && a.slideObj != null)
                    {
                        var rend = a.slideObj.GetComponent<MeshRenderer>();
                        // Renderer.material gives this renderer its own material instance, so
                        // setting _Str affects only this antlion.
                        if (!(rend is null)) { a.slideMat = rend.material; a.slideMat.SetFloat("_Str", a.str); }
                    }
                    bool ok = a.collisionModifier != null && a.climbModifierSurface != null
                        && a.anim != null && a.slideObj != null && a.head != null
                        && a.slideMat != null;
                    Plugin.Log.LogInfo(ok
                        ? $"[Forge] Ameisenlöwe '{a.name}': Teile nach dem Einschalten nachgeholt (waren beim Start noch aus)."
                        : $"[Forge] Ameisenlöwe '{a.name}': Teile fehlen auch nachträglich – abgeschaltet statt Fehler je Bild.");
                    // Disabling the component stops Update from being called at all, instead of
                    // failing every frame.
                    if (!ok) { __instance.enabled = false; return false; }
                    return true;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[Forge] Ameisenlöwe nachholen: {ex.Message} – abgeschaltet.");
                    __instance.enabled = false;
                    return false;
                }
            }
        }

        [HarmonyPatch(typeof(FrogTongue), "WaterRaycast")]
        internal static class FrogWaterRaycast
        {
            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                if (__exception is NullReferenceException && OnForgeMap)
                {
                    if (!_frogWarned)
                    {
                        _frogWarned = true;
                        Plugin.Log.LogInfo("[Forge] Frosch landet auf Fels statt Wasser – Platschen ohne WaterZone übersprungen (Fehler des Spiels abgefangen).");
                    }
                    return null;
                }
                return __exception;
            }
        }

        [HarmonyPatch(typeof(TriggerEvent), "Start")]
        internal static class TriggerEventStart
        {
            /// <summary>
            /// Catches trigger events that start after an EnsureRelays pass, or that one never
            /// reached.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(TriggerEvent __instance) { LateFix(__instance); }
        }

        [HarmonyPatch(typeof(SlipperyJellyfish), "Start")]
        internal static class JellyfishStart
        {
            [HarmonyPostfix]
            private static void Postfix(SlipperyJellyfish __instance) { LateFix(__instance); }
        }

        [HarmonyPatch(typeof(TriggerRelay), "RPCA_Trigger")]
        internal static class RelayTrigger
        {
            /// <summary>
            /// Needs no map check because only EnsureRelay adds the marker. Marked relays trigger
            /// every TriggerEvent on their own object and skip the original; unmarked relays run
            /// normally.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(TriggerRelay __instance)
            {
                if (__instance.GetComponent<ForgeSelfRelay>() == null) return true;
                foreach (var te in __instance.GetComponents<TriggerEvent>()) te.Trigger();
                return false;
            }
        }

        [HarmonyPatch(typeof(TriggerRelay), "RPCA_TriggerWithTarget")]
        internal static class RelayTriggerWithTarget
        {
            [HarmonyPrefix]
            private static bool Prefix(TriggerRelay __instance, int targetID)
            {
                if (__instance.GetComponent<ForgeSelfRelay>() == null) return true;
                foreach (var j in __instance.GetComponents<SlipperyJellyfish>()) j.Trigger(targetID);
                return false;
            }
        }
    }

    /// <summary>
    /// Empty marker. Its presence is checked by RelayWorks and by both relay RPC prefixes.
    /// </summary>
    internal sealed class ForgeSelfRelay : MonoBehaviour { }
}
