/*
 * Computes a 64-bit fingerprint of everything a spawner has placed beneath it, so two scatter
 * results can be compared as numbers. Of walks the spawner's children depth-first. For each object
 * it feeds the name, active flag, local position, rotation and scale, material names and child
 * count into an xor-then-multiply byte hash seeded with Offset and Prime, in the FNV-1a style.
 * Combine folds several named fingerprints into one, in the given order. Every Mix overload
 * updates the running hash through a ref parameter, so the order of calls is part of the result.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build
{
    internal static class ScatterFingerprint
    {
        private const ulong Offset = 14695981039346656037L;

        private const ulong Prime = 1099511628211L;

        internal static readonly List<(string Name, ulong Hash, int Objects)> Results =
            new List<(string, ulong, int)>();

        internal static void Clear() => Results.Clear();

        internal static ulong Of(Transform spawner, out int objects)
        {
            ulong h = Offset;
            objects = 0;
            // A null spawner yields the bare Offset and zero objects, the same result as a spawner
            // with no children.
            if (spawner == null)
            {
                return h;
            }
            List<Renderer> renderers = new List<Renderer>();
            for (int i = 0; i < spawner.childCount; i++)
            {
                // Only the children are hashed; the spawner's own transform does not enter the
                // value.
                Walk(spawner.GetChild(i), ref h, ref objects, renderers);
            }
            return h;
        }

        private static void Walk(
            Transform t, ref ulong h, ref int objects, List<Renderer> renderers)
        {
            objects++;
            Mix(ref h, t.name);
            Mix(ref h, t.gameObject.activeSelf ? 1u : 0u);
            Vector3 p = t.localPosition;
            Quaternion q = t.localRotation;
            Vector3 s = t.localScale;
            Mix(ref h, p.x);
            Mix(ref h, p.y);
            Mix(ref h, p.z);
            Mix(ref h, q.x);
            Mix(ref h, q.y);
            Mix(ref h, q.z);
            Mix(ref h, q.w);
            Mix(ref h, s.x);
            Mix(ref h, s.y);
            Mix(ref h, s.z);
            // GetComponents refills the shared list. Reusing it in the recursion below works
            // because this loop has finished with it before Walk descends.
            t.GetComponents(renderers);
            foreach (Renderer r in renderers)
            {
                if (r == null)
                {
                    continue;
                }
                r.GetSharedMaterials(Materials);
                for (int i = 0; i < Materials.Count; i++)
                {
                    Material m = Materials[i];
                    Mix(ref h, m != null ? m.name : "-");
                }
            }
            // Mixing the child count lets the same sequence of names hash differently when the
            // objects are nested differently.
            Mix(ref h, (uint)t.childCount);
            for (int i = 0; i < t.childCount; i++)
            {
                Walk(t.GetChild(i), ref h, ref objects, renderers);
            }
        }

        /// <summary>Aus den Besonderheiten der Streuer eine gemeinsame Zahl - die Reihenfolge
        /// gehoert zur Lage, sie wird hier nicht umsortiert.</summary>
        internal static ulong Combine(IEnumerable<(string Name, ulong Hash, int Objects)> parts)
        {
            ulong h = Offset;
            foreach ((string name, ulong hash, int _) in parts)
            {
                Mix(ref h, name ?? "");
                Mix64(ref h, hash);
            }
            return h;
        }

        private static void Mix(ref ulong h, string text)
        {
            foreach (char c in text)
            {
                h ^= c;
                h *= Prime;
            }
            // The 0xFF terminator keeps string boundaries apart, so "ab" then "c" hashes
            // differently from "a" then "bc".
            h ^= 0xFF;
            h *= Prime;
        }

        private static void Mix(ref ulong h, uint value)
        {
            for (int i = 0; i < 4; i++)
            {
                h ^= (value >> (i * 8)) & 0xFF;
                h *= Prime;
            }
        }

        private static unsafe void Mix(ref ulong h, float value)
        {
            float v = value;
            // Uses the raw bit pattern, so 0f and -0f give different hashes.
            Mix(ref h, *(uint*)&v);
        }

        private static void Mix64(ref ulong h, ulong value)
        {
            Mix(ref h, (uint)value);
            Mix(ref h, (uint)(value >> 32));
        }

        private static readonly List<Material> Materials = new List<Material>();
    }
}
