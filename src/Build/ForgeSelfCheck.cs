using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Die Spawn-Bedingungen eines gesetzten Bausteins (CustomSpawnCondition) im Aufbau: Bausteine,
    /// die sich selbst spannen (Brücken, Ranken), bauen sich dabei und fallen ohne Gegenüber aus;
    /// Wurzelpunkte zählen mit <see cref="groundPoints"/>, alle übrigen mit <see cref="vetoes"/>.
    /// Zählt die Ablehnungen je Bedingung für den Bericht.
    /// </summary>
    [Serializable]
    public class ForgeSelfCheck : PropSpawnerConstraintPost
    {
        /// <summary>Other conditions may turn a block down (selfCheck).</summary>
        public bool vetoes;
        /// <summary>The root-point check takes part (groundCheck).</summary>
        public bool groundPoints;

        private readonly Dictionary<string, int> _rejected = new(StringComparer.Ordinal);

        /// <summary>Does this condition build its block while checking (it spans to a counterpart)?</summary>
        internal static bool Builds(CustomSpawnCondition c) => c is SpawnConnectingBridge || c is JungleVine;

        public override bool CheckConstraint(GameObject spawned, PropSpawner.SpawnData spawnData)
        {
            if (spawned == null) return true;
            foreach (CustomSpawnCondition c in spawned.GetComponentsInChildren<CustomSpawnCondition>(true))
            {
                if (c == null) continue;
                bool counts = Builds(c) || (c is MultipleGroundPoints ? groundPoints : vetoes);
                if (!counts) continue;
                bool ok;
                try { ok = c.CheckCondition(spawnData); }
                catch { ok = false; }
                if (ok) continue;
                string key = c.GetType().Name;
                _rejected[key] = _rejected.TryGetValue(key, out int n) ? n + 1 : 1;
                return false;
            }
            return true;
        }

        /// <summary>A new run of the area starts counting afresh.</summary>
        internal void Forget() => _rejected.Clear();

        /// <summary>"Name n×" per condition that turned blocks down, most first; null when none did.</summary>
        internal string Summary() =>
            _rejected.Count == 0 ? null
                : string.Join(", ", _rejected.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}×"));
    }
}
