/*
 * Records for the placement cache what the game's scatter placement produces. Install applies
 * three Harmony hook classes one by one. It also adds a transpiler to each ModifyObject and
 * JungleVine.CheckCondition target that calls a Transform rotation setter, and that transpiler
 * routes those calls through RotationSetters. The hooks and substitute setters call into
 * ScatterCache only while ScatterCache.Recording is set, and the substitute setters always perform
 * the original assignment first. Install reports which hooks took and the method names collected
 * in RotationMethods.
 */
using HarmonyLib;
using LorviNex.Build;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LorviNex.Patches
{
    /// <summary>
    /// Zeichnet für den Platzierungs-Cache auf, was die Scatter-Platzierung des Spiels erzeugt:
    /// Spawns über HelperFunctions.SpawnPrefab, gebaute Lianen (JungleVine.ForceBuildVine),
    /// bestandene SpineCheck-Prüfungen und Drehungen, die ModifyObject-Methoden an Transforms setzen.
    /// </summary>
    internal static class ScatterCapturePatch
    {
        /// <summary>Methoden, deren Drehungs-Setzer umgeleitet wurden.</summary>
        internal static readonly List<string> RotationMethods = new List<string>();

        /// <summary>
        /// ModifyObject der Typen aus <see cref="ScatterBuilder.TransformOnly"/> sowie JungleVine.CheckCondition.
        /// </summary>
        private static IEnumerable<MethodBase> RotationTargets()
        {
            // Sorting by full name with ordinal comparison keeps the patch order and the
            // RotationMethods list the same on every run, whatever order
            // ScatterBuilder.TransformOnly yields.
            var targets = ScatterBuilder.TransformOnly
                .Where(t => t != null)
                .OrderBy(t => t.FullName ?? t.Name, StringComparer.Ordinal)
                .ToList();
            foreach (var t in targets)
            {
                // Only a ModifyObject declared on the type itself with the (GameObject, SpawnData)
                // signature is taken; a type without one is skipped.
                var m = AccessTools.DeclaredMethod(t, "ModifyObject",
                    new[] { typeof(GameObject), typeof(PropSpawner.SpawnData) });
                if (m != null) yield return m;
            }
            var vine = AccessTools.DeclaredMethod(typeof(JungleVine), "CheckCondition", new[] { typeof(PropSpawner.SpawnData) });
            if (vine != null) yield return vine;
        }

        /// <summary>
        /// Setzt die Aufzeichnungs-Hooks und leitet die Drehungs-Setzer in den Zielmethoden um.
        /// </summary>
        internal static void Install(Harmony harmony, out bool spawn, out bool vine, out bool spine,
                                     out int rotationMethods)
        {
            // Each hook class is applied on its own, so a missing target leaves the other hooks
            // working. The flags report which ones took.
            spawn      = Patch(harmony, typeof(SpawnPrefabHook));
            vine       = Patch(harmony, typeof(ForceBuildVineHook));
            spine      = Patch(harmony, typeof(SpineCheckHook));
            rotationMethods = PatchRotationSetters(harmony);
            Plugin.Trace("[Forge] Platzierungs-Cache: Hooks SpawnPrefab " + (spawn ? "an" : "FEHLT") +
                         ", ForceBuildVine " + (vine ? "an" : "FEHLT") +
                         ", " + $"SpineCheck {(spine ? "an" : "FEHLT")}, Drehungs-Setzer in {rotationMethods} Methode(n)" +
                         (RotationMethods.Count > 0 ? $" ({string.Join(", ", RotationMethods)})" : "") + ".");
        }

        private static bool Patch(Harmony harmony, Type type)
        {
            try
            {
                // Patch() returns the patched methods; a null or empty list means the class found
                // no target, and the hook counts as not set.
                var done = harmony.CreateClassProcessor(type).Patch();
                if (done != null && done.Count > 0) return true;
                Plugin.Log.LogWarning($"[Forge] Platzierungs-Cache: Hook {type.Name} fand kein Ziel.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Forge] Platzierungs-Cache: Hook {type.Name} nicht gesetzt: " + e.Message);
            }
            return false;
        }

        private static int PatchRotationSetters(Harmony harmony)
        {
            // Cleared first, so calling Install again does not list methods twice.
            RotationMethods.Clear();
            // One HarmonyMethod for the transpiler is reused for every target.
            var transpiler = new HarmonyMethod(AccessTools.Method(typeof(ScatterCapturePatch), nameof(RotationTranspiler)));
            int ok = 0;
            foreach (var m in RotationTargets())
            {
                string tag = (m.DeclaringType?.Name ?? "?") + "." + m.Name;
                try
                {
                    // The IL is checked first, so a method without a tracked setter is neither
                    // patched nor counted. A read or patch error is only logged, and the loop goes
                    // on with the next target.
                    if (!UsesTrackedSetter(m)) continue;     // kein verfolgter Setzer: kein Patch
                    harmony.Patch(m, transpiler: transpiler);
                    RotationMethods.Add(tag);
                    ok++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Forge] Platzierungs-Cache: Drehungs-Setzer in {tag} nicht verfolgt ({e.Message})" +
                                          " – dort gesetzte Drehungen werden bei der Aufzeichnung nachgesucht.");
                }
            }
            return ok;
        }

        /// <summary>Ersatz-Setzer für die Drehungs-Eigenschaften von Transform, die zusätzlich aufzeichnen.</summary>
        internal static class RotationSetters
        {
            /// <summary>
            /// Caches the substitute lookup per name. A null result is stored too, so a failed
            /// lookup is not repeated.
            /// </summary>
            static readonly Dictionary<string, MethodInfo> ByName = new Dictionary<string, MethodInfo>(StringComparer.Ordinal);

            internal static MethodInfo For(MethodInfo called)
            {
                // Only instance members declared on Transform itself qualify; any other call is
                // left unchanged.
                if (called == null || called.IsStatic || called.DeclaringType != typeof(Transform)) return null;
                string target;
                switch (called.Name)
                {
                    case "set_rotation":           target = nameof(SetRotation); break;
                    case "set_localRotation":      target = nameof(SetLocalRotation); break;
                    case "set_eulerAngles":        target = nameof(SetEulerAngles); break;
                    case "set_localEulerAngles":   target = nameof(SetLocalEulerAngles); break;
                    case "set_forward":            target = nameof(SetForward); break;
                    case "set_up":                 target = nameof(SetUp); break;
                    case "set_right":              target = nameof(SetRight); break;
                    default: return null;
                }
                var p = called.GetParameters();
                if (p.Length != 1) return null;
                if (!ByName.TryGetValue(target, out var sub))
                    ByName[target] = sub = AccessTools.Method(typeof(RotationSetters), target);
                if (sub == null) return null;
                var sp = sub.GetParameters();
                // The substitute must take the Transform plus a value of exactly the setter's
                // parameter type. For example, set_rotation with a Quaternion pairs with
                // SetRotation(Transform, Quaternion); a type mismatch returns null and leaves the
                // call alone.
                if (sp.Length != 2 || sp[1].ParameterType != p[0].ParameterType) return null;
                return sub;
            }

            /// <summary>
            /// Each substitute takes the receiver as its first argument, so a static call finds the
            /// same two stack values, receiver then value, that the instance setter consumed.
            /// </summary>
            internal static void SetRotation(Transform t, Quaternion value)                  { t.rotation = value;           if (ScatterCache.Recording) ScatterCache.OnRotationSet(t, ScatterCache.RotWorld, value); }
            internal static void SetLocalRotation(Transform t, Quaternion value)            { t.localRotation = value;      if (ScatterCache.Recording) ScatterCache.OnRotationSet(t, ScatterCache.RotLocal, value); }
            /// <summary>
            /// Vector values are packed into a Quaternion with w = 0 just to share OnRotationSet;
            /// the kind tells which setter it was.
            /// </summary>
            internal static void SetEulerAngles(Transform t, Vector3 value)                 { t.eulerAngles = value;        if (ScatterCache.Recording) ScatterCache.OnRotationSet(t, ScatterCache.RotWorldEuler, new Quaternion(value.x, value.y, value.z, 0f)); }
            internal static void SetLocalEulerAngles(Transform t, Vector3 value)            { t.localEulerAngles = value;   if (ScatterCache.Recording) ScatterCache.OnRotationSet(t, ScatterCache.RotLocalEuler, new Quaternion(value.x, value.y, value.z, 0f)); }
            internal static void SetForward(Transform t, Vector3 value)                     { t.forward = value;            if (ScatterCache.Recording) ScatterCache.OnRotationSet(t, ScatterCache.RotForward, new Quaternion(value.x, value.y, value.z, 0f)); }
            internal static void SetUp(Transform t, Vector3 value)                          { t.up = value;                 if (ScatterCache.Recording) ScatterCache.OnRotationSet(t, ScatterCache.RotUp, new Quaternion(value.x, value.y, value.z, 0f)); }
            internal static void SetRight(Transform t, Vector3 value)                       { t.right = value;              if (ScatterCache.Recording) ScatterCache.OnRotationSet(t, ScatterCache.RotRight, new Quaternion(value.x, value.y, value.z, 0f)); }
        }

        /// <summary>Ruft die Methode einen der verfolgten Drehungs-Setzer von Transform auf?</summary>
        private static bool UsesTrackedSetter(MethodBase method)
        {
            // ReadMethodBody yields opcode and operand pairs; only call and callvirt operands that
            // are a MethodInfo are inspected.
            var body = PatchProcessor.ReadMethodBody(method);
            foreach (var kv in body)
            {
                if (kv.Key != OpCodes.Call && kv.Key != OpCodes.Callvirt) continue;
                if (kv.Value is MethodInfo called && RotationSetters.For(called) != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Ersetzt Aufrufe der Drehungs-Setzer von Transform durch die aufzeichnenden Setzer aus <see cref="RotationSetters"/>.
        /// </summary>
        private static IEnumerable<CodeInstruction> RotationTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instr in instructions)
            {
                if ((instr.opcode == OpCodes.Call || instr.opcode == OpCodes.Callvirt) && instr.operand is MethodInfo called)
                {
                    var sub = RotationSetters.For(called);
                    // Callvirt becomes call because the substitute is static. The receiver and
                    // value already on the stack become its two arguments, so no other instruction
                    // has to change.
                    if (sub != null) { instr.opcode = OpCodes.Call; instr.operand = sub; }
                }
                yield return instr;
            }
        }

        /// <summary>Direktspawn aufnehmen.</summary>
        [HarmonyPatch(typeof(HelperFunctions), nameof(HelperFunctions.SpawnPrefab))]
        internal static class SpawnPrefabHook
        {
            /// <summary>
            /// The Random state is captured before SpawnPrefab runs, but only while recording, and
            /// handed to the Postfix through __state; otherwise it is default.
            /// </summary>
            [HarmonyPrefix]  static void Prefix(out Random.State __state) { __state = ScatterCache.Recording ? Random.state : default; }

            [HarmonyPostfix]
            static void Postfix(GameObject __result, GameObject gameObject, Quaternion rotation, Transform transform, Random.State __state)
            {
                // Passes the gameObject and transform arguments, the returned object, the Random
                // state from before the call and the rotation.
                if (ScatterCache.Recording) ScatterCache.OnSpawned(gameObject, transform, __result, __state, rotation);
            }
        }

        /// <summary>Gebaute Lianen aufnehmen.</summary>
        [HarmonyPatch(typeof(JungleVine), nameof(JungleVine.ForceBuildVine))]
        internal static class ForceBuildVineHook
        {
            [HarmonyPostfix]
            static void Postfix(JungleVine __instance, Vector3 from, Vector3 to, float hang, Vector3 mid)
            {
                // Records the from, to, hang and mid values passed to ForceBuildVine after it has
                // run.
                if (ScatterCache.Recording) ScatterCache.OnVineBuilt(__instance, from, to, hang, mid);
            }
        }

        /// <summary>
        /// Bestandene SpineCheck-Prüfungen aufnehmen.
        /// </summary>
        [HarmonyPatch(typeof(SpineCheck), nameof(SpineCheck.CheckCondition))]
        internal static class SpineCheckHook
        {
            [HarmonyPostfix]
            static void Postfix(SpineCheck __instance, bool __result)
            {
                // Failed checks, where __result is false, are not recorded.
                if (__result && ScatterCache.Recording) ScatterCache.OnSpinePassed(__instance);
            }
        }
    }
}
