using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using LorviNex.Bridge;
using LorviNex.Generation;
using LorviNex.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using LorviNex.Format;

namespace LorviNex.Build
{
    /// <summary>Meer und Abgrund, beides Karteneigenschaften.
    /// <para>Meer: die Wasserobjekte unter Misc (WaterMesh, Water, WaterZone) werden bei ausgeschaltetem
    /// Meer abgeschaltet und beim Wiedereinschalten in ihren alten Zustand zurückversetzt.</para>
    /// <para>Abgrund: VoidY ist ein fester y-Schwellwert, unter dem ein lebender Spieler ohne Boden
    /// aus dem Match fällt (ForgeAbyss).</para></summary>
    internal static class ForgeOcean
    {
        /// <summary>
        /// The automatic fall line sits this far below the lowest solid point; with Lowest at y -12
        /// the line lands at y -62.
        /// </summary>
        internal const float AutoMargin = 50f;

        /// <summary>
        /// NaN means no fall line, and ForgeAbyss skips its checks entirely while it stays NaN.
        /// </summary>
        internal static float VoidY = float.NaN;
        /// <summary>Tiefster Punkt der Karte (Boden-Colliders + Spawns + Feuer + Endpunkt) – die Grundlage
        /// für die automatische Kante und für die Warnung, wenn eine gesetzte darüber liegt.</summary>
        internal static float Lowest = float.NaN;
        /// <summary>true, wenn die Kante nicht gesetzt ist, sondern automatisch AutoMargin unter dem
        /// tiefsten Punkt liegt.</summary>
        internal static bool VoidAuto;
        /// <summary>Szene, in der der Abgrund gilt. -1: keine.</summary>
        private static int _voidScene = -1;
        /// <summary>Szene der zuletzt geschalteten Meeresobjekte (Misc). Wechselt sie, werden die
        /// gespeicherten Zustände verworfen.</summary>
        private static int _oceanScene = -1;
        /// <summary>Meereszustand in <i>_oceanScene</i>.</summary>
        private static bool _oceanOn = true;
        /// <summary>
        /// Original enabled state of each switched-off part, so turning the sea back on restores
        /// parts that were already disabled instead of forcing them on.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> SavedRenderers = new Dictionary<Renderer, bool>();
        private static readonly Dictionary<Collider, bool> SavedColliders = new Dictionary<Collider, bool>();
        private static readonly Dictionary<Behaviour, bool> SavedZones = new Dictionary<Behaviour, bool>();
        /// <summary>
        /// Last requested sea state and fall line, compared in Sync to skip a rebuild when nothing
        /// changed.
        /// </summary>
        private static bool _appliedOn = true;
        private static float? _appliedVoidY;

        [PmfBoot(124)]
        internal static void Boot(BootContext ctx) { ctx.Host.AddComponent<ForgeAbyss>(); }

        /// <summary>Ob das Meer des Spiels gerade an ist. Gehört der gespeicherte Zustand nicht zur Szene
        /// des aktuellen Misc-Objekts (oder fehlt es), gilt das Meer als an.</summary>
        internal static bool OceanOn
        {
            // A scene handle cast to int is stored; a missing Misc yields null, which never equals
            // it, so the sea counts as on.
            get
            {
                // Der Zustand gehört zu seiner Szene: fehlt sie (Misc…) oder ist es eine andere,
                // gilt das Meer als an.
                if ((SceneHandle)_oceanScene != Misc()?.gameObject.scene.handle)
                    return true;
                return _oceanOn;
            }
        }

        /// <summary>Der Abgrund gilt nur in der Szene, für die er gesetzt wurde.</summary>
        internal static bool VoidActiveIn(Scene scene) => !float.IsNaN(VoidY) && scene.handle == (SceneHandle)_voidScene;

        /// <summary>Bei Karten(neu)laden: Meer an/aus und der Abgrund setzen.</summary>
        internal static void Sync(PeakMap map, Transform root)
        {
            // A missing map, missing Base or an Ocean value other than false all mean the sea is
            // on.
            bool on = map?.Base?.Ocean != false;
            // Nichts zu tun, solange der Zustand stimmt und (bei ausgeschaltetem Meer) die Kante
            // unverändert ist.
            if (on == _appliedOn && on == OceanOn
                && (on || map.Base.VoidY == _appliedVoidY)) return;
            Apply(map, root);
        }

        /// <summary>Variante ohne bekannte Wurzel: sucht sie selbst.</summary>
        internal static void Apply(PeakMap map) => Apply(map, MapBuilder.FindRoot(Zorro.Core.Singleton<MapHandler>.Instance));

        internal static void Apply(PeakMap map, Transform root, BuildReport report = null)
        {
            bool on = map?.Base?.Ocean != false;
            _appliedOn = on;
            _appliedVoidY = map?.Base?.VoidY;
            // This runs before the fall line is set, so LowestPoint sees the map colliders
            // whatever the sea state is.
            int parts = SetOcean(on, out bool changed);

            if (on)
            {
                // With the sea on there is no abyss; NaN in VoidY stops the guard.
                VoidY = Lowest = float.NaN;
                VoidAuto = false;
                _voidScene = -1;
                if (changed)
                    Plugin.Log.LogInfo($"[Forge] Meer des Spiels wieder an ({parts} Teile).");
            }
            else
            {
                // NaN when the map has no colliders or points; the automatic line then falls back
                // to y 0 - AutoMargin = -50.
                Lowest = LowestPoint(map, root);
                VoidAuto = map.Base.VoidY == null;
                var basis = float.IsNaN(Lowest) ? 0f : Lowest;
                VoidY = VoidAuto ? basis - AutoMargin : map.Base.VoidY.Value;
                // The fall line is bound to the map root's scene, so the guard stays idle once
                // another scene is active.
                _voidScene = (int)(root != null ? root.gameObject.scene.handle : SceneManager.GetActiveScene().handle);
                var how = VoidAuto ? $"automatisch {AutoMargin:0} m unter dem tiefsten festen Teil bei y {basis:0.#}" : "base.voidY";
                Plugin.Log.LogInfo($"[Forge] Meer des Spiels aus ({parts} Teile) – Abgrund bei y {VoidY:0.#} ({how}).");
                if (parts == 0)
                    report?.Warn("base.ocean false: kein Meer in der Szene gefunden (Misc/WaterMesh, Misc/Water, Misc/WaterZone) – Spielversion geändert?");
                // A line set by hand above the lowest terrain eliminates players standing on low
                // parts as soon as they leave the ground.
                if (!VoidAuto && !float.IsNaN(Lowest) && VoidY > Lowest)
                    report?.Warn($"base.voidY {VoidY:0.#} liegt über dem tiefsten festen Teil der Karte (y {Lowest:0.#}) – wer darunter ohne Boden fällt, scheidet sofort aus.");
            }
        }

        /// <summary>Schaltet die drei Objektgruppen an/aus; kehrt zurück, wie viele angefasst
        /// wurden. <paramref name="changed"/> meldet einen tatsächlichen Zustandswechsel.</summary>
        private static int SetOcean(bool on, out bool changed)
        {
            changed = false;
            var misc = Misc();
            if (misc == null) return 0;
            int scene = (int)misc.gameObject.scene.handle;
            // Saved components belong to the old scene and may already be destroyed, so state
            // starts over as "sea on".
            if (scene != _oceanScene)
            {
                // Neue Szene: die gespeicherten Zustände gehören zur alten und werden verworfen.
                SavedRenderers.Clear(); SavedColliders.Clear(); SavedZones.Clear();
                _oceanScene = scene;
                _oceanOn = true;
            }
            int touched = SavedRenderers.Count + SavedColliders.Count + SavedZones.Count;
            // Already in the wanted state: the count is whatever is saved now, which is 0 while
            // the sea is on.
            if (on == _oceanOn) return touched;
            changed = true;
            if (on)
            {
                // Unity's null check skips components destroyed since they were saved.
                foreach (var kv in SavedRenderers) if (kv.Key != null) kv.Key.enabled = kv.Value;
                foreach (var kv in SavedColliders) if (kv.Key != null) kv.Key.enabled = kv.Value;
                foreach (var kv in SavedZones) if (kv.Key != null) kv.Key.enabled = kv.Value;
                SavedRenderers.Clear(); SavedColliders.Clear(); SavedZones.Clear();
                _oceanOn = true;
                // This returns the count taken before the clear, so the caller can report how many
                // parts were restored.
                return touched;
            }
            // Only direct children of Misc are checked by name; deeper objects count only under
            // one of these three.
            foreach (Transform t in misc)
            {
                if (t.name != "WaterMesh" && t.name != "Water" && t.name != "WaterZone") continue;
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                    if (!SavedRenderers.ContainsKey(r)) { SavedRenderers[r] = r.enabled; r.enabled = false; }
                foreach (var c in t.GetComponentsInChildren<Collider>(true))
                    if (!SavedColliders.ContainsKey(c)) { SavedColliders[c] = c.enabled; c.enabled = false; }
                foreach (var z in t.GetComponentsInChildren<WaterZone>(true))
                    if (!SavedZones.ContainsKey(z)) { SavedZones[z] = z.enabled; z.enabled = false; }
            }
            _oceanOn = false;
            return SavedRenderers.Count + SavedColliders.Count + SavedZones.Count;
        }

        /// <summary>Das Wurzelobjekt Misc der geladenen Szene WilIsland, oder null.</summary>
        private static Transform Misc()
        {
            // Only the loaded scene named WilIsland is searched; any other scene yields null and
            // the sea is left alone.
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded || scene.name != "WilIsland") continue;
                foreach (var go in scene.GetRootGameObjects())
                    if (go != null && go.name == "Misc") return go.transform;
            }
            return null;
        }

        /// <summary>Tiefster Punkt des Kartengeländes: Boden-Colliders, Spawnpunkte, Feuer, Endpunkt.
        /// NaN, wenn die Szene nichts hält – dann gibt es keine sinnvolle Voreinstellung.</summary>
        private static float LowestPoint(PeakMap map, Transform root)
        {
            // Starts at +infinity so that any real point lowers it; if nothing lowers it, the
            // result becomes NaN.
            var low = float.PositiveInfinity;
            if (root != null)
                foreach (var c in root.GetComponentsInChildren<Collider>(true))
                    if (c != null && c.enabled && !c.isTrigger) low = Mathf.Min(low, LowestY(c));
            var spawns = map?.Spawns?.Points;
            if (spawns != null)
                foreach (var sp in spawns)
                    if (sp?.Pos != null && sp.Pos.Length >= 3) low = Mathf.Min(low, sp.Pos[1]);
            if (map?.Base?.StageFires != null)
                foreach (var fire in map.Base.StageFires.Values)
                    if (fire?.Pos != null && fire.Pos.Length >= 3) low = Mathf.Min(low, fire.Pos[1]);
            if (map?.Base?.EndPoint != null && map.Base.EndPoint.Length >= 3)
                low = Mathf.Min(low, map.Base.EndPoint[1]);
            return float.IsInfinity(low) ? float.NaN : low;
        }

        /// <summary>Unterkante eines Colliders, aus den Ecken seiner Form gerechnet. Ein Mesh-Collider
        /// ohne Mesh zählt nicht.</summary>
        private static float LowestY(Collider c)
        {
            var t = c.transform;
            switch (c)
            {
                case BoxCollider b:
                    return MinY(t, b.center, b.size * 0.5f);
                case MeshCollider m:
                    // Mesh bounds are in local space, so their corners go through the transform to
                    // include rotation and scale.
                    return m.sharedMesh != null ? MinY(t, m.sharedMesh.bounds.center, m.sharedMesh.bounds.extents)
                                                : float.PositiveInfinity;
                case SphereCollider s:
                    return MinY(t, s.center, Vector3.one * s.radius);
                case CapsuleCollider cap:
                    var e = Vector3.one * cap.radius;
                    // Along the capsule axis the half extent is the larger of radius and half
                    // height; a direction outside 0..2 is clamped.
                    e[Mathf.Clamp(cap.direction, 0, 2)] = Mathf.Max(cap.radius, cap.height * 0.5f);
                    return MinY(t, cap.center, e);
            }
            // Other collider types fall back to world bounds, which are only usable while the
            // object is active.
            return c.gameObject.activeInHierarchy ? c.bounds.min.y : float.PositiveInfinity;
        }

        /// <summary>
        /// Lowest world y among the eight corners of a local box; this stays correct under
        /// rotation, where transforming only the centre would not.
        /// </summary>
        private static float MinY(Transform t, Vector3 center, Vector3 ext)
        {
            var low = float.PositiveInfinity;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 0..7 covers every
                // corner once.
                var p = center + new Vector3((i & 1) == 0 ? -ext.x : ext.x,
                                             (i & 2) == 0 ? -ext.y : ext.y,
                                             (i & 4) == 0 ? -ext.z : ext.z);
                var w = t.TransformPoint(p);
                if (w.y < low) low = w.y;
            }
            return low;
        }

        /// <summary>Zustand von Meer und Abgrund für die Diagnose. groundBelow: Boden unter dem Spieler
        /// (Strahl nach unten, dieselbe Maske wie im Fall-Wächter).</summary>
        internal static JObject State()
        {
            var me = Character.localCharacter;
            bool active = me != null && VoidActiveIn(me.gameObject.scene);
            var state = new JObject
            {
                ["ocean"] = OceanOn,
                ["parts"] = OceanOn ? 0 : SavedRenderers.Count + SavedColliders.Count + SavedZones.Count,
                ["voidY"] = float.IsNaN(VoidY) ? (JToken)null : Math.Round(VoidY, 2),
                ["voidAuto"] = VoidAuto,
                ["voidActive"] = active,
                ["lowest"] = float.IsNaN(Lowest) ? (JToken)null : Math.Round(Lowest, 2),
                ["eliminations"] = ForgeAbyss.Count,
            };
            if (me != null)
            {
                state["player"] = new JArray(Math.Round(me.Center.x, 2), Math.Round(me.Center.y, 2), Math.Round(me.Center.z, 2));
                // Same ray, range and mask as ForgeAbyss uses, so this value matches the guard's
                // own decision.
                state["groundBelow"] = Physics.Raycast(me.Center, Vector3.down, 5000f, ForgeMasks.TerrainMap, QueryTriggerInteraction.Ignore);
            }
            return state;
        }
    }

    /// <summary>Fällt der lokale Spieler unter ForgeOcean.VoidY, ohne Halt und ohne Boden unter sich,
    /// wird er aus dem Match genommen (Teams.MatchCombat.Eliminate).</summary>
    internal sealed class ForgeAbyss : MonoBehaviour
    {
        internal static int Count;
        private float _next;

        private void Update()
        {
            var pfChance = DebugFrames.Begin();
            var pfMem = DebugFrames.BeginMem();
            try { UpdateInner(); }
            finally
            {
                DebugFrames.End("ForgeAbyss.Update", pfChance);
                DebugFrames.EndMem("ForgeAbyss.Update", pfMem);
            }
        }

        private void UpdateInner()
        {
            // Checks at most every 0.1 s; after an elimination, _next pauses the check for 1.5 s.
            if (float.IsNaN(ForgeOcean.VoidY) || Time.time < _next) return;
            _next = Time.time + 0.1f;
            var me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead || me.warping) return;
            // Nur in der Szene, für die der Abgrund gesetzt ist.
            if (!ForgeOcean.VoidActiveIn(me.gameObject.scene)) return;
            // No eliminations while building, loading or editing, when players may briefly hang in
            // the air.
            if (RuntimeGenerator.InBuild || LoadingScreenHandler.loading || Editor.EditorMode.Active) return;
            var pos = me.Center;
            if (pos.y >= ForgeOcean.VoidY || me.data.isGrounded || me.data.isClimbingAnything) return;
            // Nur bei Schwerkraft nach unten.
            if (Vector3.Dot(ForgeUp.GravityAt(pos), Vector3.up) < 0.99f) return;
            // Boden darunter: kein Abgrund.
            if (Physics.Raycast(pos, Vector3.down, 5000f, ForgeMasks.TerrainMap, QueryTriggerInteraction.Ignore)) return;
            Count++;
            _next = Time.time + 1.5f;
            Plugin.Log.LogInfo($"[Forge] Abgrund: in die Tiefe gefallen (y {pos.y:0.#} < {ForgeOcean.VoidY:0.#}) – scheidet aus.");
            // Elimination is called on the local player only; each client watches its own
            // character.
            Teams.MatchCombat.Eliminate("Abgrund");
        }
    }
}
