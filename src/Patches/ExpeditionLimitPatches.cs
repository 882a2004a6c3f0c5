/*
 * Replaces fixed height limits that game methods load as float constants with calls to static
 * functions. During a running march these functions return values derived from the summit height,
 * and otherwise they return the vanilla numbers. Each nested patch class hands its target's IL to
 * Swap, which rewrites matching ldc.r4 loads into calls of the named function. The functions read
 * ExpeditionRun.SummitY and MinZ on every call, so the value follows the run state at the moment
 * the patched code executes.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using LorviNex.Expedition;

namespace LorviNex.Patches
{
    /// <summary>
    /// Hebt für einen laufenden Marsch Peaks feste Höhengrenzen an (1 200 m, 1 300 m und den
    /// Rückwärtsrand bei -2 000).
    ///
    /// Die Transpiler ersetzen genau diese Operanden durch Aufrufe, die während eines Marsches
    /// den Gipfel plus Offset liefern und sonst die Vanilla-Werte.
    /// </summary>
    internal static class ExpeditionLimitPatches
    {
        /// <summary>
        /// Re-evaluated on every call. When it is false, each limit function returns its vanilla
        /// constant unchanged.
        /// </summary>
        private static bool On => Plugin.Enabled.Value && ExpeditionRun.Running;

        public static float PeakUnits()
        {
            if (!On)
                return 1200f;
            // The vanilla 1200 is the floor: SummitY 1500 gives 1800, while SummitY 700 gives
            // max(1200, 1000) = 1200.
            return Mathf.Max(1200f, ExpeditionRun.SummitY + 300f);
        }

        public static float CurveScale()
        {
            if (!On)
                return 1200f;
            // Unlike PeakUnits this adds no offset, so SummitY 1500 yields a scale of 1500.
            return Mathf.Max(1200f, ExpeditionRun.SummitY);
        }

        public static float TopUnits()
        {
            if (!On)
                return 1300f;
            // SummitY 1500 gives 1900, and the vanilla 1300 stays the floor.
            return Mathf.Max(1300f, ExpeditionRun.SummitY + 400f);
        }

        public static float BackZ()
        {
            if (!On)
                return -2000f;
            // Uses Min because this edge lies on the negative side. MinZ -3000 gives -3500, and
            // MinZ -1000 gives min(-2000, -1500) = -2000.
            return Mathf.Min(-2000f, ExpeditionRun.MinZ - 500f);
        }

        // Ersetzt jede passende ldc.r4-Konstante durch einen Aufruf der zugeordneten Funktion;
        // warnt, wenn in "where" keine gefunden wurde.
        private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code, string where,
            params (float, string)[] map)
        {
            // Counts hits across all map entries. The warning below only runs after Harmony has
            // enumerated the whole method.
            var hits = 0;
            foreach (var it in code)
            {
                // Approximately tolerates float rounding. The first matching map entry wins, and
                // the break skips the remaining entries for this instruction.
                if (it.opcode == OpCodes.Ldc_R4 && it.operand is float v)
                    foreach (var (was, func) in map)
                        if (Mathf.Approximately(v, was))
                        {
                            // The instruction object is changed in place, so whatever labels it
                            // carries stay attached. A parameterless static call returning float
                            // pushes one float exactly as ldc.r4 did, which leaves the stack shape
                            // intact.
                            it.opcode = OpCodes.Call;
                            // The function is looked up by name on this class. The call sites pass
                            // nameof, so the name always matches an existing member.
                            it.operand = AccessTools.Method(typeof(ExpeditionLimitPatches), func);
                            hits++;
                            break;
                        }

                yield return it;
            }

            // Zero hits means none of the mapped constants occurred, so the target runs unchanged
            // and only a warning is logged.
            if (hits == 0)
                Plugin.Log.LogWarning($"[Forge/Expedition] Höhengrenze in {where} nicht gefunden – Spiel-Update? "
                                      + "Expeditionen über 1 200 m zeigen dort Vanilla-Werte.");
        }

        [HarmonyPatch(typeof(CharacterStats), nameof(CharacterStats.UnitsToMeters))]
        internal static class Meters
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> T(IEnumerable<CodeInstruction> code) =>
                Swap(code, "CharacterStats.UnitsToMeters", (1200f, nameof(PeakUnits)));
        }

        [HarmonyPatch(typeof(CharacterStats), nameof(CharacterStats.Record))]
        internal static class Record
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> T(IEnumerable<CodeInstruction> code) =>
                Swap(code, "CharacterStats.Record", (1200f, nameof(PeakUnits)));
        }

        [HarmonyPatch(typeof(EndScreen), nameof(EndScreen.DrawPip))]
        internal static class Pip
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> T(IEnumerable<CodeInstruction> code) =>
                Swap(code, "EndScreen.DrawPip", (1200f, nameof(CurveScale)));
        }

        [HarmonyPatch]
        internal static class Timeline
        {
            /// <summary>
            /// TimelineRoutine is an iterator, so its body runs inside the enumerator's MoveNext,
            /// and that is the method patched here.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod() =>
                AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(EndScreen), "TimelineRoutine"));

            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> T(IEnumerable<CodeInstruction> code) =>
                Swap(code, "EndScreen.TimelineRoutine", (1300f, nameof(TopUnits)));
        }

        [HarmonyPatch(typeof(ReconnectData), nameof(ReconnectData.CreateFromCharacter))]
        internal static class Reconnect
        {
            /// <summary>
            /// Replaces two constants in one method. Because both share one hit counter, the
            /// warning appears only if neither is found.
            /// </summary>
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> T(IEnumerable<CodeInstruction> code) =>
                Swap(code, "ReconnectData.CreateFromCharacter", (1300f, nameof(TopUnits)), (-2000f, nameof(BackZ)));
        }
    }
}
