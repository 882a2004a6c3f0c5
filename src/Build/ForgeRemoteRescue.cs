using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Other players' bodies follow where their owners report them. Where this client's gravity
    /// differs (planets), a body can get caught under a surface or on the far side of a slope and
    /// stay there while the follow keeps pulling: once it has stayed far from its reported place
    /// for a while, it is put there at once.
    /// </summary>
    internal static class ForgeRemoteRescue
    {
        /// <summary>Metres between body and reported place that count as stuck.</summary>
        internal const float Far = 4f;
        /// <summary>Seconds a body may stay that far before it is put in place.</summary>
        internal const float Wait = 1.5f;

        private static readonly Dictionary<Character, float> FarSince = new();

        /// <summary>Before the follow step: notes since when the body (hip at <paramref name="hip"/>) is far away.</summary>
        internal static void BeforeFollow(CharacterSyncer syncer, Character c, Vector3 hip)
        {
            if (syncer == null || c == null || c.IsLocal || c.warping) { if (c != null) FarSince.Remove(c); return; }
            if ((syncer.tPos - hip).sqrMagnitude > Far * Far)
            {
                if (!FarSince.ContainsKey(c)) FarSince[c] = Time.time;
            }
            else FarSince.Remove(c);
        }

        /// <summary>After the follow step: a body far away for longer than <see cref="Wait"/> is moved to its place.</summary>
        internal static void AfterFollow(CharacterSyncer syncer, Character c)
        {
            if (c == null || !FarSince.TryGetValue(c, out var since) || Time.time - since < Wait) return;
            FarSince.Remove(c);
            var hip = c.refs?.hip != null ? c.refs.hip.Rig : null;
            if (hip == null || c.refs.ragdoll == null) return;
            c.refs.ragdoll.MoveAllRigsInDirection(syncer.tPos - hip.position);
            foreach (var part in c.refs.ragdoll.partList)
                if (part != null && part.Rig != null && !part.Rig.isKinematic) part.Rig.linearVelocity = Vector3.zero;
            Plugin.Trace("[Forge] " + c.characterName + " hing fest und wurde an die gemeldete Stelle gesetzt.");
        }
    }
}
