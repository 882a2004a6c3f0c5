using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Die Requisite der Karte, die ein Objekt in der Welt ist: ihr Index in map.props und ihr
    /// Prefab-Name. Sucht in beide Richtungen – vom Index zum Objekt und von einem Treffer
    /// hinauf zur Requisite.
    /// </summary>
    internal sealed class ForgePropRef : MonoBehaviour
    {
        internal int Index;
        internal string Prefab;

        private static readonly Dictionary<int, ForgePropRef> ByIndex = new();

        internal static ForgePropRef Mark(GameObject go, int index, string prefab)
        {
            var r = go.GetComponent<ForgePropRef>() ?? go.AddComponent<ForgePropRef>();
            r.Index = index;
            r.Prefab = prefab;
            ByIndex[index] = r;
            return r;
        }

        /// <summary>The placed object of map.props[index]; null when it is not in the world.</summary>
        internal static ForgePropRef Of(int index) =>
            ByIndex.TryGetValue(index, out ForgePropRef r) && r != null && r.Index == index ? r : null;

        /// <summary>The prop a transform belongs to: the nearest reference on it or above it.</summary>
        internal static ForgePropRef Above(Transform t)
        {
            for (Transform c = t; c != null; c = c.parent)
            {
                var r = c.GetComponent<ForgePropRef>();
                if (r != null) return r;
            }
            return null;
        }

        private void OnDestroy()
        {
            if (ByIndex.TryGetValue(Index, out ForgePropRef r) && r == this) ByIndex.Remove(Index);
        }
    }
}
