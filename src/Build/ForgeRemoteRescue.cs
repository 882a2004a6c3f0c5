using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Holt die Körper fremder Spieler nach, die in einem Schwerkraftfeld hängen bleiben: liegt
    /// der Körper nach dem Nachführen des Spiels länger als eine Sekunde mehr als 3 m hinter der
    /// gesendeten Position zurück (etwa in einem Planeten verkeilt), wird er in einem Schritt zur
    /// gesendeten Position gesetzt. Sprünge über 10 m sind Teleports und bleiben dem Spiel.
    /// </summary>
    internal static class ForgeRemoteRescue
    {
        private const float Behind = 3f;
        private const float Seconds = 1f;

        /// <summary>Since when each remote body lags behind; absent while it follows.</summary>
        private static readonly Dictionary<Character, float> LaggingSince = new();
        /// <summary>The hip before the game's follow of this step.</summary>
        private static readonly Dictionary<Character, Vector3> HipBefore = new();

        internal static int Rescued { get; private set; }

        internal static void BeforeFollow(CharacterSyncer syncer, Character c, Vector3 hip)
        {
            if (c == null || c.IsLocal) return;
            if (HipBefore.Count > 64) HipBefore.Clear();
            HipBefore[c] = hip;
        }

        internal static void AfterFollow(CharacterSyncer syncer, Character c)
        {
            if (syncer == null || c == null || c.IsLocal || c.warping || c.refs?.hip == null) return;
            // Only inside a gravity field: outside, the game's own follow is left alone.
            if (!ForgeGravityFrame.Pulls(ForgeGravityFrame.Of(c))) { LaggingSince.Remove(c); return; }
            Vector3 hip = c.refs.hip.Rig.position;
            Vector3 gap = syncer.tPos - hip;
            float d = gap.magnitude;
            if (d <= Behind || d > 10f) { LaggingSince.Remove(c); return; }
            // A body that moved toward its target this step is still coming.
            if (HipBefore.TryGetValue(c, out Vector3 before) && (syncer.tPos - before).magnitude - d > 0.05f)
            {
                LaggingSince.Remove(c);
                return;
            }
            float now = Time.time;
            if (!LaggingSince.TryGetValue(c, out float since)) { LaggingSince[c] = now; return; }
            if (now - since < Seconds) return;
            c.refs.ragdoll.MoveAllRigsInDirection(gap);
            LaggingSince.Remove(c);
            Rescued++;
            Plugin.Trace($"[Forge] Planet: Körper von {c.name} {d:0.#} m zur gesendeten Position nachgeholt.");
        }
    }
}
