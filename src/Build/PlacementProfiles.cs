/*
 * Derives a placement profile for each prefab name: how to orient, restrict to slopes, space,
 * scale and offset it when scattering. Rebuild reads every scene PropSpawner not named with the
 * own prefix and turns its active modifiers and constraints into a Recipe. It tallies recipes per
 * prop name and writes the most frequent one onto a copy of the shape profile measured from the
 * prefab's mesh bounds. Names that no spawner uses get a shape-based guess on their first For
 * call, with fixed values for custom rocks. Both dictionaries compare names case-insensitively.
 * Rebuild empties ByName but leaves ShapeCache, so measured shapes survive a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Editor;
using UnityEngine;

namespace LorviNex.Build
{
    // Aufstell-Profile: wie die Streuer des Spiels jeden Baustein aufstellen – sonst aus der Form geschätzt.
    internal static class PlacementProfiles
    {
        /// <summary>
        /// Final profile per name, filled by Rebuild and lazily by For.
        /// </summary>
        private static readonly Dictionary<string, Profile> ByName = new Dictionary<string, Profile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Measured shape profiles per name; nothing here clears it.
        /// </summary>
        private static readonly Dictionary<string, Profile> ShapeCache = new Dictionary<string, Profile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Coarse outline class that Shape chooses from the height-to-width ratio and the pivot
        /// depth.
        /// </summary>
        internal enum Form
        {
            Steher = 0,
            Brocken = 1,
            Flach = 2,
        }

        internal sealed class Profile
        {
            internal string Name;
            internal Form Shape;
            /// <summary>
            /// Height, Width and Foot come from LocalBounds: Width is the larger horizontal extent,
            /// and Foot is the lowest point relative to the pivot, so it is negative when the mesh
            /// reaches below it.
            /// </summary>
            internal float Height;
            internal float Width;
            internal float Foot;

            /// <summary>
            /// A value of -1 means no up-alignment or random-rotation modifier, and NaN angles mean
            /// no slope constraint; Describe reads these markers.
            /// </summary>
            internal float UpMin = -1f;
            internal float UpMax = -1f;
            internal float Tumble = -1f;
            internal float AngleMin = float.NaN;
            internal float AngleMax = float.NaN;
            internal float Distance;
            internal float ScaleMin = 1f;
            internal float ScaleMax = 1f;
            internal float OffsetMin;
            internal float OffsetMax;
            /// <summary>
            /// Total number of spawner entries that listed this prop; zero means the values are
            /// estimated.
            /// </summary>
            internal int Seen;

            /// <summary>
            /// SelfSpan marks a prefab with a custom spawn condition; Spans is also set when that
            /// prefab is a vine with distance limits.
            /// </summary>
            internal bool SelfSpan;
            internal bool Spans;
            internal float SpanMin;
            internal float SpanMax;
            internal float SpanHeight;
            internal string SpanKind;

            internal bool FromGame => Seen > 0;

            /// <summary>
            /// Shallow copy; all fields are values or strings, so the copy can be changed without
            /// touching the cached original.
            /// </summary>
            internal Profile Clone() => (Profile)MemberwiseClone();

            internal string Describe()
            {
                bool en = Loc.En;
                if (Spans)
                {
                    if (!en)
                        return string.Format("Spannwerk – braucht gegenüber eine Wand in {0:0}–{1:0} m", SpanMin, SpanMax)
                            + (SpanHeight > 0f ? string.Format(", höchstens {0:0} m Höhenunterschied", SpanHeight) : "")
                            + ". Auf eine Wand streuen, nicht auf den Boden.";
                    return string.Format("Spans a gap – needs a facing wall {0:0}–{1:0} m away", SpanMin, SpanMax)
                        + (SpanHeight > 0f ? string.Format(", at most {0:0} m height difference", SpanHeight) : "")
                        + ". Scatter it on a wall, not on the ground.";
                }

                // Height is clamped so the foot thresholds keep working for flat or empty bounds.
                float height = Mathf.Max(Height, 0.01f);
                string form = Shape == Form.Steher ? (en ? "Tall piece" : "Steher")
                    : Shape == Form.Brocken ? (en ? "Boulder" : "Brocken")
                    : (en ? "Flat piece" : "Flachstück");
                // Example with height 2: a Foot of -0.2 is above -0.3, so the base sits at the
                // pivot; -0.8 is below -0.7, so the center sits at the pivot; anything in between
                // lies deep inside.
                string foot = Foot > -0.15f * height ? (en ? "base at the pivot" : "Fuß im Nullpunkt")
                    : Foot < -0.35f * height ? (en ? "center at the pivot (sinks in halfway)" : "Mitte im Nullpunkt (sinkt halb ein)")
                    : (en ? "pivot deep inside the object" : "Nullpunkt tief im Objekt");
                // Order matters: strong tumble wins first, then -1 for no alignment, then the
                // UpMax bands at 0.35 and 0.7. UpMin 0.2 and UpMax 0.3 read as nearly upright,
                // 20–30 %.
                string lie = Tumble >= 0.4f ? (en ? "tilted any way" : "beliebig gekippt")
                    : UpMax < 0f ? (en ? "upright" : "aufrecht")
                    : UpMax <= 0.35f ? (en
                        ? string.Format("nearly upright ({0:0}–{1:0} % with the slope)", UpMin * 100f, UpMax * 100f)
                        : string.Format("fast aufrecht ({0:0}–{1:0} % Hang)", UpMin * 100f, UpMax * 100f))
                    : UpMax <= 0.7f ? (en ? "half on the slope" : "halb auf dem Hang")
                    : (en ? "flat on the slope" : "ganz auf dem Hang");
                // A negative AngleMin is shown as 0.
                string slope = float.IsNaN(AngleMax) ? (en ? "any slope" : "jede Neigung")
                    : en ? string.Format("slopes {0:0}–{1:0}°", Mathf.Max(0f, AngleMin), AngleMax)
                    : string.Format("Hang {0:0}–{1:0}°", Mathf.Max(0f, AngleMin), AngleMax);
                string tall = EditorUi.UiNum(Height, "0.#");

                if (!en)
                    return form + ", " + tall + " m hoch, " + foot + " · im Spiel: " + lie + ", " + slope
                        + (Seen > 0 ? string.Format(" ({0} Streuer)", Seen) : " (geschätzt)");
                return form + ", " + tall + " m tall, " + foot + " · in the game: " + lie + ", " + slope
                    + (Seen > 0 ? string.Format(" (seen in {0} scatterers)", Seen) : " (estimated)");
            }
        }

        private struct Recipe
        {
            internal float UpMin;
            internal float UpMax;
            internal float Tumble;
            internal float AngleMin;
            internal float AngleMax;
            internal float Distance;
            internal float ScaleMin;
            internal float ScaleMax;
            internal float OffsetMin;
            internal float OffsetMax;

            /// <summary>
            /// Invariant rounding builds the key, so recipes that differ only below it, such as
            /// UpMin 0.201 and 0.204, share a key and are counted as one.
            /// </summary>
            internal string Key =>
                FormattableString.Invariant($"{UpMin:0.00}/{UpMax:0.00}|{Tumble:0.00}|{AngleMin:0.#}/{AngleMax:0.#}|")
                + FormattableString.Invariant($"{Distance:0.#}|{ScaleMin:0.00}/{ScaleMax:0.00}|{OffsetMin:0.#}/{OffsetMax:0.#}");
        }

        // Liest aus allen Streuern der Szene, wie jeder Baustein gestreut wird; die häufigste Einstellung gewinnt.
        internal static void Rebuild()
        {
            ByName.Clear();
            // For each prop name, maps a recipe key to the last recipe seen with that key and its
            // count.
            var seen = new Dictionary<string, Dictionary<string, (Recipe Recipe, int Count)>>(StringComparer.OrdinalIgnoreCase);

            using (BuildClock.Step("Aufstell-Profile: Streuer"))
            {
                // Inactive spawners are included as well.
                foreach (PropSpawner spawner in MarkerOverrides.Sorted(UnityEngine.Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None)))
                {
                    // Eigene Streuer nicht mitzählen.
                    if (spawner == null || spawner.props == null || spawner.name.StartsWith("LorviNex_", StringComparison.Ordinal))
                        continue;
                    // Keeps Photon alive while large scenes are scanned.
                    NetKeepAlive.Tick();
                    Recipe recipe = RecipeOf(spawner);
                    string key = recipe.Key;
                    foreach (GameObject prop in Props(spawner))
                    {
                        if (prop == null) continue;
                        if (!seen.TryGetValue(prop.name, out var byRecipe))
                            seen[prop.name] = byRecipe = new Dictionary<string, (Recipe Recipe, int Count)>();
                        // The count grows, and the stored recipe is replaced by the latest one
                        // with the same key.
                        byRecipe[key] = byRecipe.TryGetValue(key, out var old) ? (recipe, old.Count + 1) : (recipe, 1);
                    }
                }
            }

            // Ordinal name order keeps the order in which profiles are created stable.
            foreach (var entry in seen.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                string name = entry.Key;
                var byRecipe = entry.Value;
                // Example: recipe A counted 3 times and B twice gives A; ties go to the ordinally
                // smaller key, so the choice does not depend on dictionary order.
                Recipe best = byRecipe
                    .OrderByDescending(kv => kv.Value.Count)
                    .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                    .First().Value.Recipe;

                // Shape returns the cached object, so game values are written into a copy of the
                // shared shape profile.
                Profile profile = Shape(name).Clone();
                profile.UpMin = best.UpMin;
                profile.UpMax = best.UpMax;
                profile.Tumble = best.Tumble;
                profile.AngleMin = best.AngleMin;
                profile.AngleMax = best.AngleMax;
                profile.Distance = best.Distance;
                profile.ScaleMin = best.ScaleMin;
                profile.ScaleMax = best.ScaleMax;
                profile.OffsetMin = best.OffsetMin;
                profile.OffsetMax = best.OffsetMax;
                // Seen sums every recipe, which is 5 in the example above, not only the winner's
                // count.
                profile.Seen = byRecipe.Values.Sum(v => v.Count);
                ByName[name] = profile;
            }
            Plugin.Trace(string.Format("[Forge] Aufstell-Profile: {0} Bausteine aus den Streuern des Spiels gelesen.", ByName.Count));

            var spans = new List<string>();
            var selfSpans = new List<string>();
            using (BuildClock.Step("Aufstell-Profile: Formen"))
            {
                // Second pass: For fills ByName for every catalog name that no spawner used, and
                // the pieces that span gaps or carry their own spawn condition are collected for
                // the log.
                foreach (string name in PrefabCatalog.Names)
                {
                    NetKeepAlive.Tick();
                    Profile profile = For(name);
                    // Spans takes precedence, so a vine goes only into the spans list.
                    if (profile.Spans)
                        spans.Add(string.Format("{0} ({1:0}–{2:0} m)", name, profile.SpanMin, profile.SpanMax));
                    else if (profile.SelfSpan)
                        selfSpans.Add(name + " [" + profile.SpanKind + "]");
                }
            }

            if (spans.Count > 0)
                Plugin.Log.LogInfo(string.Format("[Forge] Spannwerke ({0}): {1}", spans.Count, string.Join(", ", spans)));
            if (selfSpans.Count > 0)
                Plugin.Log.LogInfo(string.Format("[Forge] Bausteine mit eigener Spawn-Bedingung ({0}): {1}", selfSpans.Count, string.Join(", ", selfSpans)));
        }

        private static IEnumerable<GameObject> Props(PropSpawner spawner)
        {
            // The spawner's own props come first; the override list is added only when
            // overrideProps is set. A prop listed twice counts twice.
            foreach (GameObject prop in spawner.props)
                yield return prop;
            if (spawner.overrideProps && spawner.overridePropsList != null && spawner.overridePropsList.gameObjects != null)
            {
                foreach (GameObject prop in spawner.overridePropsList.gameObjects)
                    yield return prop;
            }
        }

        private static Recipe RecipeOf(PropSpawner spawner)
        {
            // Defaults match Profile's markers: -1, NaN and scale 1; Distance and the offsets
            // default to 0.
            var recipe = new Recipe
            {
                UpMin = -1f, UpMax = -1f, Tumble = -1f,
                AngleMin = float.NaN, AngleMax = float.NaN,
                ScaleMin = 1f, ScaleMax = 1f,
            };

            // A null list counts as empty, and null or muted entries are skipped; a later modifier
            // of the same type overwrites an earlier one.
            foreach (PropSpawnerMod mod in spawner.modifiers ?? new List<PropSpawnerMod>())
            {
                if (mod == null || mod.mute) continue;
                if (mod is PSM_SetUpRotationToNormal up)
                {
                    recipe.UpMin = up.minEffect;
                    recipe.UpMax = up.maxEffect;
                }
                else if (mod is PSM_RandomRotation rotation)
                {
                    // Only the maximum rotation is recorded.
                    recipe.Tumble = rotation.maxRotation;
                }
                else if (mod is PSM_RandomScale scale)
                {
                    recipe.ScaleMin = scale.minScaleMult;
                    recipe.ScaleMax = scale.maxScaleMult;
                }
                else if (mod is PSM_NormalOffset offset)
                {
                    recipe.OffsetMin = offset.minOffset;
                    recipe.OffsetMax = offset.maxOffset;
                }
            }

            // Constraints follow the same rules: null and muted are skipped, and later ones
            // overwrite earlier ones.
            foreach (PropSpawnerConstraint constraint in spawner.constraints ?? new List<PropSpawnerConstraint>())
            {
                if (constraint == null || constraint.mute) continue;
                if (constraint is PSC_Normal normal)
                {
                    recipe.AngleMin = normal.minAngle;
                    recipe.AngleMax = normal.maxAngle;
                }
                else if (constraint is PSC_SameTypeDistance distance)
                {
                    recipe.Distance = distance.minDistance;
                }
            }
            return recipe;
        }

        internal static Profile For(string name)
        {
            // An empty or null name gets the bare shape profile, with no guess and no ByName
            // entry.
            if (string.IsNullOrEmpty(name)) return Shape(name);
            // Profiles read from the game or guessed earlier are returned as stored.
            if (ByName.TryGetValue(name, out Profile known)) return known;

            Profile profile = Shape(name);
            Guess(profile);
            // Custom rocks replace the guess with fixed values: no alignment or tumble, slopes of
            // 0–40° and a fixed offset range.
            if (CustomRocks.IsCustom(name))
            {
                profile.UpMin = -1f;
                profile.UpMax = -1f;
                profile.Tumble = -1f;
                profile.AngleMin = 0f;
                profile.AngleMax = 40f;
                profile.OffsetMin = -0.3f;
                profile.OffsetMax = -1f;
            }
            ByName[name] = profile;
            return profile;
        }

        // Für eine Mischung: Steher vor Flachstück vor Brocken, bei Gleichstand der höhere.
        internal static Profile ForAll(IEnumerable<string> names)
        {
            int Rank(Profile p) => p.Shape == Form.Steher ? 2 : p.Shape == Form.Flach ? 1 : 0;

            Profile best = null;
            foreach (string name in names ?? Enumerable.Empty<string>())
            {
                Profile profile = For(name);
                if (best == null)
                {
                    best = profile;
                    continue;
                }
                int rank = Rank(profile);
                int bestRank = Rank(best);
                // Example: a 3 m Brocken against a 1 m Steher gives the Steher; between two Steher
                // of 1 m and 2 m the 2 m one wins; with equal rank and height the earlier one
                // stays.
                if (rank > bestRank || (rank == bestRank && profile.Height > best.Height))
                    best = profile;
            }
            // An empty or null list falls back to the profile of the empty name.
            return best ?? Shape("");
        }

        // Schätzung für Bausteine, die kein Streuer des Spiels kennt.
        private static void Guess(Profile p)
        {
            // Guess by form: Steher get 20–30 % alignment and slopes up to 25°; Flach pieces get
            // full alignment up to 40°; anything else gets any alignment, full tumble and no slope
            // limit.
            switch (p.Shape)
            {
                case Form.Steher:
                    p.UpMin = 0.2f;
                    p.UpMax = 0.3f;
                    p.Tumble = -1f;
                    p.AngleMin = 0f;
                    p.AngleMax = 25f;
                    break;
                case Form.Flach:
                    p.UpMin = 1f;
                    p.UpMax = 1f;
                    p.Tumble = -1f;
                    p.AngleMin = 0f;
                    p.AngleMax = 40f;
                    break;
                default:
                    p.UpMin = 0f;
                    p.UpMax = 1f;
                    p.Tumble = 1f;
                    p.AngleMin = float.NaN;
                    p.AngleMax = float.NaN;
                    break;
            }
        }

        private static Profile Shape(string name)
        {
            // Null is never cached, so each call with null builds a fresh Brocken.
            if (name != null && ShapeCache.TryGetValue(name, out Profile cached)) return cached;

            // Without a prefab the profile stays a Brocken with zero sizes.
            var profile = new Profile { Name = name, Shape = Form.Brocken };
            if (name != null && PrefabCatalog.TryGet(name, out GameObject prefab) && prefab != null)
            {
                Bounds bounds = LocalBounds(prefab);
                profile.Height = bounds.size.y;
                profile.Width = Mathf.Max(bounds.size.x, bounds.size.z);
                profile.Foot = bounds.min.y;

                // The first condition's type name becomes SpanKind; a JungleVine replaces it with
                // its own kind and distances.
                CustomSpawnCondition[] conditions = prefab.GetComponents<CustomSpawnCondition>();
                if (conditions != null && conditions.Length != 0)
                {
                    profile.SelfSpan = true;
                    profile.SpanKind = conditions[0].GetType().Name;
                    JungleVine vine = prefab.GetComponent<JungleVine>();
                    if (vine != null)
                    {
                        profile.Spans = true;
                        profile.SpanKind = "Spannwerk";
                        profile.SpanMin = vine.minDist;
                        profile.SpanMax = vine.maxDist;
                        profile.SpanHeight = vine.maxHeightDifference;
                    }
                }

                // Clamping avoids comparing against zero when the bounds are empty.
                float height = Mathf.Max(profile.Height, 0.01f);
                float width = Mathf.Max(profile.Width, 0.01f);
                bool footDown = profile.Foot > -0.3f * height;
                // Examples: height 3, width 1.5, foot 0 gives Steher; height 0.4, width 2 gives
                // Flach; height 1.2, width 1, foot -0.1 gives Steher through the last branch; the
                // same with foot -0.5, which is below -0.36, gives Brocken.
                if (height > 1.4f * width && footDown)
                    profile.Shape = Form.Steher;
                else if (height < 0.5f * width)
                    profile.Shape = Form.Flach;
                else
                    profile.Shape = footDown && height > width ? Form.Steher : Form.Brocken;
            }

            if (name != null) ShapeCache[name] = profile;
            return profile;
        }

        // Umriss im eigenen Raum des Prefabs (ohne Skalierung der Wurzel), ohne LOD-Stufen ab 1 und ohne Handmodelle.
        internal static Bounds LocalBounds(GameObject prefab)
        {
            Transform root = prefab.transform;
            // Inverts only the root's position and rotation; the root's scale stays in the
            // measured points because each child's localToWorldMatrix includes it.
            Matrix4x4 toLocal = Matrix4x4.TRS(root.position, root.rotation, Vector3.one).inverse;

            var skip = new HashSet<Renderer>();
            // Renderers from LOD index 1 upward are skipped; LOD 0 and renderers outside LOD
            // groups count.
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (Renderer renderer in lods[i].renderers)
                    {
                        if (renderer != null) skip.Add(renderer);
                    }
                }
            }
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that InHand reports for this root are skipped as well.
                if (PrefabPreview.InHand(renderer.transform, root)) skip.Add(renderer);
            }

            var meshes = new List<(Transform Transform, Mesh Mesh)>();
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                // A mesh filter counts only with a MeshRenderer on the same object.
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh != null && renderer != null && !skip.Contains(renderer))
                    meshes.Add((filter.transform, filter.sharedMesh));
            }
            foreach (SkinnedMeshRenderer skinned in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // For skinned meshes, a MeshCollider's mesh on the same object is preferred over
                // the shared mesh.
                Mesh mesh = skinned.GetComponent<MeshCollider>()?.sharedMesh ?? skinned.sharedMesh;
                if (mesh != null && !skip.Contains(skinned))
                    meshes.Add((skinned.transform, mesh));
            }

            bool any = false;
            Bounds result = default(Bounds);
            // Each mesh contributes the eight corners of its own axis-aligned bounds, transformed
            // into root space; the result encloses all of them.
            foreach (var (transform, mesh) in meshes)
            {
                Bounds b = mesh.bounds;
                Matrix4x4 m = toLocal * transform.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    // The corner's bits pick min or max per axis: 0 is all min, 7 is all max, 5 is
                    // max x, min y, max z.
                    Vector3 point = m.MultiplyPoint3x4(new Vector3(
                        (corner & 1) == 0 ? b.min.x : b.max.x,
                        (corner & 2) == 0 ? b.min.y : b.max.y,
                        (corner & 4) == 0 ? b.min.z : b.max.z));
                    if (!any)
                    {
                        // The first corner seeds a zero-size box, so the origin is not included
                        // unless a corner lies there.
                        result = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        result.Encapsulate(point);
                    }
                }
            }
            // Without any mesh this is the default Bounds with zero center and size, which gives
            // Shape a height and width of 0.
            return result;
        }
    }
}
