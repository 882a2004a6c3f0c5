using System.Collections.Generic;
using LorviNex.Editor;
using UnityEngine;

namespace LorviNex.Build
{
	/// <summary>
	/// Wie weit ein Hindernis über seinen Ursprung hinausragt: vom Ursprung bis
	/// zur höchsten Kante.
	/// </summary>
	internal static class PrefabSize
	{
		/// <summary>Wie weit das Hindernis über seinen Punkt hinausragt.</summary>
		internal static float AboveOrigin(GameObject prefab)
		{
			return Measure(prefab).Hoch;
		}

		/// <summary>Die gemessenen Maße je Prefab.</summary>
		private static readonly Dictionary<GameObject, Maße> Cache = new();

		private static Maße Measure(GameObject prefab)
		{
			// A null prefab measures zero and is not cached.
			if (prefab == null) return default;
			// The cache is keyed by the object and is never cleared, so a prefab that changes
			// keeps its first size.
			if (Cache.TryGetValue(prefab, out var cached)) return cached;

			// Was in der Hand hängt, gehört nicht zur Größe des Hindernisses.
			var renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
			bool got = false;
			Bounds bounds = default;
			foreach (var r in renderers)
			{
				if (r == null || PrefabPreview.InHand(r.transform, prefab.transform)) continue;
				if (!got) { bounds = r.bounds; got = true; }
				else bounds.Encapsulate(r.bounds);
			}
			if (!got)
			{
				// Renderers come first; colliders are used only when there is no visible mesh
				// outside the hand.
				foreach (var c in prefab.GetComponentsInChildren<Collider>(true))
				{
					if (c == null) continue;
					if (!got) { bounds = c.bounds; got = true; }
					else bounds.Encapsulate(c.bounds);
				}
			}

			var result = new Maße();
			if (got)
			{
				var origin = prefab.transform.position;
				// World bounds are measured against the world position; a prefab lying fully below
				// its origin gives 0, not a negative value.
				result.Hoch = Mathf.Max(0f, bounds.max.y - origin.y);
			}
			Cache[prefab] = result;
			return result;
		}

		private struct Maße
		{
			internal float Hoch;
		}
	}
}
