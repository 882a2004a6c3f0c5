using System.Linq;
using HarmonyLib;
using LorviNex.Build;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Expedition
{
    /// <summary>
    /// Stimmt die Umgebungsmusik auf die aktuelle Etappe einer Expedition ab.
    /// </summary>
    /// <remarks>
    /// Während eines Laufs gelten alle Bereiche außerhalb der aktuellen Etappe als schon gespielt.
    /// Für die Dauer des Updates werden die Stinger-Schwellen um den Versatz der Etappe verschoben
    /// und danach wieder zurückgesetzt; die Höhe für die Ambience wird relativ zur Etappe gesetzt.
    /// </remarks>
    internal static class ExpeditionAudio
    {
        private static readonly AccessTools.FieldRef<AmbienceAudio, Animator> Volumes =
            AccessTools.FieldRefAccess<AmbienceAudio, Animator>("ambienceVolumes");
        private static readonly AccessTools.FieldRef<AmbienceAudio, int> HeightHash =
            AccessTools.FieldRefAccess<AmbienceAudio, int>("ANIM_HEIGHT");

        private static readonly string[] ClimbKeys ={ "beach","tropics","alpine","caldera","kiln","peak" };
        private static int _appliedStage = -1;

        private static int _appliedFor;

        internal static string[] MusicOf(ExpeditionStageSpec s)
        {
            if (s == null) return System.Array.Empty<string>();
            // These two pieces always open kiln and peak, whatever their slot; slots 4 and above
            // do the same.
            if (s.Piece == "Kiln" || s.Piece == "Citadel") return new[] { "kiln", "peak" };
            return s.Slot switch { 0 => new[] { "beach" }, 1 => new[] { "tropics" }, 2 => new[] { "alpine" }, 3 => new[] { "caldera" }, _ => new[] { "kiln","peak" } };
        }

        private static void ApplyStage(AmbienceAudio a, PeakMap map, int k)
        {
            int id = a.GetInstanceID();
            // The played flags are set again only when the stage or the AmbienceAudio instance
            // changes; a new instance gets them set again even at the same stage.
            if (_appliedStage == k && _appliedFor == id) return;
            _appliedStage = k; _appliedFor = id;
            string[] open = MusicOf(map.Expedition.Stages[k]);
            // Bereiche, die nicht zur Etappe gehören, gelten als gespielt und lösen keinen Stinger aus.
            foreach (string key in ClimbKeys)
                GameMusic.SetPlayed(a, key, !open.Contains(key));
            Plugin.Log.LogInfo($"[Forge/Expedition] Musik Etappe {k + 1}: offen {string.Join(", ", open)}, Linien um {Fmt(StageOffsets.Of(k))} verschoben.");
        }

        private static string Fmt(Vector3 v) => $"({v.x:0}, {v.y:0}, {v.z:0})";

        /// <summary>Verschiebt die Stinger-Schwellen um den Versatz; mit negiertem Versatz wieder zurück.</summary>
        private static void Shift(AmbienceAudio a, Vector3 o)
        {
            a.beachStingerZ += o.z; a.tropicsStingerZ += o.z; a.alpineStingerZ += o.z; a.calderaStingerZ += o.z; a.peaksTingerZ += o.z;
            a.kilnStingerY += o.y; a.nadirStingerY += o.y;
        }

        [PmfPatch("music")]
        [HarmonyPatch(typeof(AmbienceAudio), "Update")]
        internal static class UpdatePatch
        {
            [HarmonyPrefix]
            private static void Prefix(AmbienceAudio __instance, out Vector3? __state)
            {
                __state = null;
                PeakMap map = RuntimeGenerator.ActiveMap;
                if (!ExpeditionRun.Running || !ExpeditionRun.IsExpedition(map))
                {
                    // Resetting the cache means the flags are applied again as soon as an
                    // expedition run starts.
                    _appliedStage = -1;
                    return;
                }
                int k = ExpeditionRun.Current;
                // An out-of-range stage leaves __state null, so the finalizer neither shifts back
                // nor sets the height.
                if (k < 0 || k >= map.Expedition.Stages.Count) return;
                ApplyStage(__instance, map, k);
                Vector3 o = StageOffsets.Of(k);
                // The thresholds are shifted only for the length of Update; the finalizer applies
                // the negated offset, so an offset z of 100 adds 100 here and subtracts 100 there.
                Shift(__instance, o);
                __state = o;
            }

            /// <summary>
            /// Nimmt die Verschiebung zurück und setzt die Höhe des beobachteten Charakters,
            /// abzüglich des Etappenversatzes, in den Ambience-Animator.
            /// </summary>
            [HarmonyFinalizer]
            private static void Finalizer(AmbienceAudio __instance, Vector3? __state)
            {
                if (!__state.HasValue) return;
                Vector3 o = __state.Value;
                Shift(__instance, -o);
                try
                {
                    Animator volumes = Volumes(__instance);
                    Character c = Character.observedCharacter;
                    if (volumes != null && c != null)
                        volumes.SetFloat(HeightHash(__instance), c.Center.y - o.y);
                }
                catch (System.Exception ex) { Plugin.Trace("[Forge/Expedition] Ambience-Höhe: " + ex.Message); }
            }
        }
    }
}
