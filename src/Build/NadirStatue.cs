using System;
using System.Linq;
using HarmonyLib;
using Peak;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build;

// Die Edelstein-Variante „wie im Spiel“: die Amulett-Statue der Szene wird übernommen und auf
// die Karte gesetzt, samt ihrem Edelstein. Die Amulette kommen aus den platzierten Schreinen.
internal static class NadirStatue
{
    // Die übernommene Statue aus der Szene.
    static Transform _statue;
    static GameObject _root; // Elternobjekt für die übernommene Statue
    static Vector3 _origPos;
    static Quaternion _origRot;

    internal static bool Present => _statue != null;
    internal static Transform Transform => _statue;

    // Verweise auf Statue und Elternobjekt verwerfen.
    internal static void Forget()
    {
        _statue = null;
        _root = null;
    }

    // Statue aus der Szene holen, unter ein eigenes Elternobjekt hängen, sichtbar machen und platzieren.
    internal static void Prepare(PeakMap map)
    {
        if (!EndingPlacer.GemsActive(map))
        {
            return;
        }
        // Reuses the statue if it was already taken over, so the original pose is captured only
        // once.
        if (_statue == null)
        {
            ScoutStatue vanilla = UnityEngine.Object
                .FindObjectsByType<ScoutStatue>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .FirstOrDefault();
            if (vanilla == null)
            {
                Plugin.Log.LogWarning("[Forge] Nadir „wie im Spiel“: keine Amulett-Statue (Peak.ScoutStatue) in der Szene.");
                return;
            }
            _statue = vanilla.transform;
            // The scene pose is stored so Apply can return the statue there when the map sets no
            // position.
            _origPos = _statue.position;
            _origRot = _statue.rotation;
            if (_root == null)
            {
                _root = new GameObject("LorviNex_Nadir");
            }
            // worldPositionStays = true keeps the statue where it was until Apply moves it.
            _statue.SetParent(_root.transform, true);
            _statue.gameObject.SetActive(true);
            foreach (Renderer r in _statue.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
            }
            foreach (Collider c in _statue.GetComponentsInChildren<Collider>(true))
            {
                c.enabled = true;
            }
        }
        Apply(map);
        Plugin.Log.LogInfo($"[Forge] Nadir „wie im Spiel“: Amulett-Statue bei {TerrainBuilder.Fmt(_statue.position)} (vier Amulette einsetzen → Scout's Honor → Nadir).");
    }

    // Statue auf der Karte platzieren. point = null: zurück an den Ursprungsort.
    internal static void Place(PeakMap map, Vector3? point, float yaw)
    {
        if (map?.Base == null)
        {
            return;
        }
        // A missing Nadir spec is created as the "gems" way before the position is written.
        map.Base.Nadir ??= new NadirSpec { Way = "gems" };
        if (point is Vector3 v)
        {
            // Stored rounded to centimetres.
            map.Base.Nadir.Statue = new[] { Mathf.Round(v.x * 100f) / 100f, Mathf.Round(v.y * 100f) / 100f, Mathf.Round(v.z * 100f) / 100f };
            // Yaw wrapped into [0, 360) and rounded to whole degrees, e.g. -90.4 → 270.
            map.Base.Nadir.StatueYaw = Mathf.Round(Mathf.Repeat(yaw, 360f));
        }
        else
        {
            map.Base.Nadir.Statue = null;
            map.Base.Nadir.StatueYaw = null;
        }
        if (_statue == null)
        {
            // Not taken over yet: Prepare ends by calling Apply.
            Prepare(map); // noch nicht übernommen: Prepare ruft Apply selbst
            return;
        }
        Apply(map);
    }

    // Statue + Amulett auf die Karte schieben (oder an den Ursprungsort, wenn keine Position gesetzt ist).
    internal static void Apply(PeakMap map)
    {
        if (_statue == null)
        {
            return;
        }
        float[] f = map?.Base?.Nadir?.Statue;
        if (f != null && f.Length >= 3)
        {
            _statue.position = new Vector3(f[0], f[1], f[2]);
            // Only yaw is stored, so the statue stays upright.
            _statue.rotation = Quaternion.Euler(0, map.Base.Nadir.StatueYaw ?? 0, 0);
        }
        else
        {
            _statue.position = _origPos;
            _statue.rotation = _origRot;
        }
        var vs = _statue.GetComponent<ScoutStatue>();
        GameObject gem = vs != null
            ? Traverse.Create(vs).Field("spawnedGem_master").GetValue<GameObject>() : null;
        if (gem != null && vs.gemSpot != null)
        {
            gem.transform.SetPositionAndRotation(vs.gemSpot.position, vs.gemSpot.rotation);
            // The Rigidbody pose is set too, so physics starts from the gem spot and not from the
            // old place.
            var rb = gem.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = vs.gemSpot.position;
                rb.rotation = vs.gemSpot.rotation;
            }
        }
    }

    internal static readonly string[] Shrines = { "AmuletSpawner_1", "AmuletSpawner_2", "AmuletSpawner_3", "AmuletSpawner_4" };

    /// <summary>
    /// Both prefixes are accepted, case-insensitive.
    /// </summary>
    internal static bool IsShrine(string prefab) =>
        !string.IsNullOrEmpty(prefab) && (prefab.StartsWith("AmuletSpawner_", StringComparison.OrdinalIgnoreCase) || prefab.StartsWith("Amulet_", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Counts how many of the four shrine names occur at least once (0–4); duplicates count once.
    /// </summary>
    internal static int PlacedShrines(PeakMap map) =>
        map?.Props == null ? 0 : Shrines.Count(s => map.Props.Exists(p => string.Equals(p.Prefab, s, StringComparison.OrdinalIgnoreCase)));

    // Das echte Amulett hinter einem Schrein: das FakeItem-Kind verrät es.
    internal static string AmuletOf(string shrinePrefab)
    {
        if (!PrefabCatalog.TryGet(shrinePrefab, out GameObject root) || root == null)
        {
            return null;
        }
        FakeItem fake = root.GetComponentInChildren<FakeItem>(true);
        // The result is the prefab name of the real item, or null when the shrine has no FakeItem.
        return fake != null && fake.realItemPrefab != null ? fake.realItemPrefab.name : null;
    }
}
