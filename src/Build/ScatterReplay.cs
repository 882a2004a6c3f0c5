/*
 * Reuses the result of a spawner's previous complete run, attempt by attempt, and re-runs only the
 * attempts that changes made since then could alter. Create checks through Capable and the run's
 * bookkeeping that the old run can serve as a template, records each old child under its attempt
 * number and works out a reach. Detach then moves those children into a holder object with their
 * colliders off. For each attempt the caller pairs Before with After. Unaffected attempts get
 * their old child reattached or their old rejected probes replayed. Affected attempts are
 * evaluated for real and compared with the old object, and any difference is fed back into the
 * dirty log. Finish destroys every old child not put back, then the holder.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    internal sealed class ScatterReplay
    {
        private readonly ForgeSpawner _spawner;
        private readonly ScatterDirty _dirty;
        private readonly int _seed;
        private readonly int _oldAttempts;
        private readonly int _oldPulledAt;
        /// <summary>
        /// Copy of the spawner's per-attempt rejected probe counts, replayed for attempts that are
        /// not re-evaluated.
        /// </summary>
        private readonly Dictionary<int, int> _oldProbes;
        /// <summary>
        /// Old child for each attempt number. An entry leaves only when it is reattached, so
        /// whatever remains at Finish is destroyed.
        /// </summary>
        private readonly Dictionary<int, GameObject> _old = new Dictionary<int, GameObject>();
        private readonly Dictionary<GameObject, PropSpawner.SpawnData> _oldData =
            new Dictionary<GameObject, PropSpawner.SpawnData>();
        private readonly Dictionary<GameObject, List<(Collider Col, bool Enabled)>> _colliders =
            new Dictionary<GameObject, List<(Collider, bool)>>();
        private readonly HashSet<GameObject> _kept = new HashSet<GameObject>();
        private readonly List<(long Key, float At)> _visited = new List<(long, float)>();
        private GameObject _holder;
        /// <summary>
        /// Horizontal distance within which a dirty change counts as near an attempt; it only
        /// grows, in Create and After.
        /// </summary>
        private float _reach;
        /// <summary>
        /// Attempt number that Before handed over for real evaluation, or 0 when none is pending
        /// for After.
        /// </summary>
        private int _evaluating;

        private readonly int _index;
        private Func<int, bool> _sees;

        private int _since;

        private readonly ForgeSurfaceSpawner _surface;
        private Dictionary<long, ulong> _oldCells;
        private Dictionary<long, float> _oldAreas;
        private Dictionary<long, float> _newAreas;
        private HashSet<long> _changedCells;

        private readonly Vector3 _origin;
        private readonly Vector3 _right;
        private readonly Vector3 _up;
        private readonly Vector3 _dir;
        private readonly Vector2 _area;
        private readonly float _length;

        /// <summary>
        /// Statistics: kept old objects, evaluated attempts, evaluations that changed, changed and
        /// total surface cells, simulated draws and checked picks.
        /// </summary>
        internal int Kept;
        internal int Searched;
        internal int Changed;
        internal int ChangedColumns;
        internal int Columns;

        internal long Draws;
        internal long Checked;

        /// <summary>
        /// Union of the world bounds of all old and new objects that differed, or null while
        /// nothing has changed.
        /// </summary>
        internal Bounds? ChangedBounds;

        private ScatterReplay(ForgeSpawner spawner, ScatterDirty dirty, int seed, int index)
        {
            _spawner = spawner;
            _dirty = dirty;
            _seed = seed;
            _index = index;
            _oldAttempts = spawner.Attempts;
            _oldPulledAt = spawner.PulledAtAttempt;
            _oldProbes = new Dictionary<int, int>(spawner.ProbeAttempts);
            Transform t = spawner.transform;
            _origin = t.position;
            _right = t.right;
            _up = t.up;
            // The ray direction is forward scaled by one plus the near cutoff, plus the offset,
            // normalized. Its usable length is rayLength minus that cutoff.
            _dir = (t.forward + t.forward * spawner.rayNearCutoff + spawner.rayDirectionOffset).normalized;
            _length = spawner.rayLength - spawner.rayNearCutoff;
            _area = spawner.area;
            _surface = spawner as ForgeSurfaceSpawner;
        }

        internal static ScatterReplay Create(
            ForgeSpawner spawner, ScatterSpec spec, ScatterDirty dirty, PeakMap map, int index,
            out string why)
        {
            // Returns null with why set to the reason whenever the spawner cannot be replayed; a
            // non-null result always comes with why null.
            why = Capable(spawner, spec);
            if (why != null)
            {
                return null;
            }
            int seed = ScatterBuilder.SeedOf(spec);
            // The template must be a finished run whose randomness was drawn per attempt with the
            // same seed, since StartOf regenerates each attempt's ray from that seed.
            if (!spawner.RunComplete || !spawner.StableAttempts || spawner.RunSeed != seed)
            {
                why = $"kein voller Lauf mit Zufall je Versuch als Vorlage (fertig {spawner.RunComplete}, " +
                      $"je Versuch {spawner.StableAttempts}, Saat {spawner.RunSeed}/{seed})";
                return null;
            }
            int kids = spawner.transform.childCount;
            // Every child must match a recorded hit, because child i is paired with HitAttempt(i)
            // below.
            if (spawner.HitCount != kids)
            {
                why = $"{kids} Objekte, aber {spawner.HitCount} Treffer gemerkt";
                return null;
            }
            // A run older than the change log's floor cannot be checked against the changes made
            // since it ran.
            if (spawner.DirtySeq < dirty.FloorSeq)
            {
                why = "lange nicht gestreut (Änderungsprotokoll weggeräumt)";
                return null;
            }
            ScatterReplay r = new ScatterReplay(spawner, dirty, seed, index);
            r._since = spawner.DirtySeq;
            r._sees = Sees(spawner, map, index);

            if (r._surface != null)
            {
                if (r._surface.CellHashes == null || r._surface.CellAreas == null)
                {
                    why = "kein Zellen-Vorlauf (Oberfläche)";
                    return null;
                }
                // Snapshots of the old cell hashes and areas; CompareCells compares the surface's
                // live dictionaries against them.
                r._oldCells = new Dictionary<long, ulong>(r._surface.CellHashes);
                r._oldAreas = new Dictionary<long, float>(r._surface.CellAreas);
            }

            float far = 0f;
            // StartOf reseeds Unity's global Random, so the caller's state is saved here and
            // restored in finally, even on an early return.
            UnityEngine.Random.State st = UnityEngine.Random.state;
            try
            {
                for (int i = 0; i < kids; i++)
                {
                    int attempt = spawner.HitAttempt(i);
                    GameObject go = spawner.transform.GetChild(i).gameObject;
                    // Attempt numbers must be positive and unique; a zero, negative or repeated
                    // number aborts the whole replay.
                    if (attempt <= 0 || r._old.ContainsKey(attempt))
                    {
                        why = "Versuchsnummern unvollständig";
                        return null;
                    }
                    r._old[attempt] = go;
                    Bounds b = WorldBounds(go);
                    if (r._surface != null)
                    {
                        Vector3 p = go.transform.position;
                        // A surface prop is measured from its own position, plus 2 units, rather
                        // than from a ray.
                        far = Mathf.Max(far, Far(b, p.x, p.z, p.x, p.z) + 2f);
                        continue;
                    }
                    Vector3 s = r.StartOf(attempt, out Vector3 e);
                    far = Mathf.Max(far, Far(b, Mathf.Min(s.x, e.x), Mathf.Min(s.z, e.z),
                        Mathf.Max(s.x, e.x), Mathf.Max(s.z, e.z)));
                }
            }
            finally
            {
                UnityEngine.Random.state = st;
            }
            // Example: a farthest object 4 units from its ray box and a spacing of 3 give 4 × 1.25
            // + 2 + 3 + 1 = 11. With no children the base is 12, so 12 + 3 + 1 = 16.
            r._reach = (kids > 0 ? far * 1.25f + 2f : 12f) + Spacing(spawner) + 1f;
            return r;
        }

        /// <summary>
        /// Returns null when the spawner can be replayed, otherwise a short reason. The checks run
        /// in order and the first failing one is reported.
        /// </summary>
        internal static string Capable(ForgeSpawner spawner, ScatterSpec spec)
        {
            if (spawner == null || spec == null)
            {
                return "kein Streuer";
            }
            if (!spec.StableSeed)
            {
                return "ohne Zufall je Versuch (stableSeed)";
            }
            // The type must match exactly, so subclasses of these three are rejected as well.
            if (spawner.GetType() != typeof(ForgeSpawner)
                && spawner.GetType() != typeof(ForgeLayerSpawner)
                && spawner.GetType() != typeof(ForgeSurfaceSpawner))
            {
                return "Planeten-Fläche";
            }
            if (ScatterBuilder.Rerolled(spec))
            {
                return "würfelt je Lauf neu";
            }
            if (spec.Drop != null)
            {
                return "Abwurf am Fallschirm";
            }
            if (!spawner.raycastPosition)
            {
                return "ohne Strahl";
            }
            if (spawner.postSpawnBehaviors != null && spawner.postSpawnBehaviors.Count > 0)
            {
                return "Nachlauf-Schritte";
            }
            foreach (PropSpawnerConstraint c in spawner.constraints ?? new List<PropSpawnerConstraint>())
            {
                if (c == null || c.mute)
                {
                    continue;
                }
                int cost = ScatterBuilder.CostClass(c);
                if (cost < 0)
                {
                    return "Bedingung " + c.GetType().Name + " unbekannt";
                }
                // Cost class 3 is accepted only for ForgeOpenSky and ForgeHeadroom; a negative
                // class counts as unknown and is rejected above.
                if (cost == 3 && !(c is ForgeOpenSky) && !(c is ForgeHeadroom))
                {
                    return "Bedingung " + c.GetType().Name + " sucht weit";
                }
            }
            foreach (PropSpawnerMod m in spawner.modifiers ?? new List<PropSpawnerMod>())
            {
                if (m != null && !m.mute && !ScatterBuilder.TransformOnly.Contains(m.GetType()))
                {
                    return "Modifier " + m.GetType().Name;
                }
            }
            foreach (PropSpawnerConstraintPost p in spawner.postConstraints ?? new List<PropSpawnerConstraintPost>())
            {
                // ForgeNoOverlap is allowed outright, and ForgeSelfCheck only when no prop carries
                // a condition that Builds reports. Any other active post constraint stops the
                // replay.
                if (p == null || p.mute || p is ForgeNoOverlap)
                {
                    continue;
                }
                if (!(p is ForgeSelfCheck))
                {
                    return "Nachprüfung " + p.GetType().Name;
                }
                foreach (GameObject block in spawner.props ?? new GameObject[0])
                {
                    if (block == null)
                    {
                        continue;
                    }
                    foreach (CustomSpawnCondition cond in block.GetComponents<CustomSpawnCondition>())
                    {
                        if (ForgeSelfCheck.Builds(cond))
                        {
                            return "Bausteine spannen sich selbst (Brücken, Ranken)";
                        }
                    }
                }
            }
            foreach (GameObject block in spawner.props ?? new GameObject[0])
            {
                if (block == null)
                {
                    continue;
                }
                // Inactive children are included; any non-kinematic Rigidbody in any prop rules
                // the replay out.
                foreach (Rigidbody rb in block.GetComponentsInChildren<Rigidbody>(true))
                {
                    if (!rb.isKinematic)
                    {
                        return "Bausteine mit Physik (fallen nach dem Setzen)";
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the filter passed to the dirty log's Near: for a source scatter index, it says
        /// whether that scatter's changes count for this one. Returns null when there is no map or
        /// the index lies outside it.
        /// </summary>
        private static Func<int, bool> Sees(ForgeSpawner spawner, PeakMap map, int index)
        {
            if (map == null || index < 0 || index >= map.Scatters.Count)
            {
                return null;
            }
            int order = MapBuilder.OrderOf(map.Scatters[index]);
            ForgeLayerSpawner layer = spawner as ForgeLayerSpawner;
            // Sources in the layer spawner's own group are filtered only when it has a group, no
            // active ForgeHeadroom and no active post constraint of any kind.
            bool throughOwn = layer != null && !string.IsNullOrEmpty(layer.ownGroup);
            foreach (PropSpawnerConstraint c in spawner.constraints ?? new List<PropSpawnerConstraint>())
            {
                if (c is ForgeHeadroom && !c.mute)
                {
                    throughOwn = false;
                }
            }
            foreach (PropSpawnerConstraintPost p in spawner.postConstraints ?? new List<PropSpawnerConstraintPost>())
            {
                if (p != null && !p.mute)
                {
                    throughOwn = false;
                }
            }
            string group = throughOwn ? layer.ownGroup : null;
            int level = throughOwn ? layer.ownLayer : 0;

            // A source is later if its map order is higher, or equal with a higher index; changes
            // from such scatters never count.
            bool Later(int other)
            {
                int otherOrder = MapBuilder.OrderOf(map.Scatters[other]);
                return otherOrder > order || otherOrder == order && other > index;
            }

            return source =>
            {
                // This scatter's own changes, and indices outside the map, always count.
                if (source == index || source < 0 || source >= map.Scatters.Count)
                {
                    return true;
                }
                if (Later(source))
                {
                    return false;
                }
                if (!throughOwn)
                {
                    return true;
                }
                ScatterSpec spec = map.Scatters[source];
                // Example: own group "g" at layer 2 ignores sources in "g" at layer 2 or higher,
                // but counts "g" at layer 1 and every other group.
                return !string.Equals(spec.Group ?? "", group, StringComparison.Ordinal) || spec.Layer < level;
            };
        }

        /// <summary>
        /// Largest clearance among active constraints: either SameTypeDistance minDistance times
        /// max(1, |axis x|, |axis z|), or the Headroom radius. Example: minDistance 2 with an x
        /// multiplier of 3 gives 6.
        /// </summary>
        private static float Spacing(ForgeSpawner spawner)
        {
            float spacing = 0f;
            foreach (PropSpawnerConstraint c in spawner.constraints ?? new List<PropSpawnerConstraint>())
            {
                if (c == null || c.mute)
                {
                    continue;
                }
                if (c is PSC_SameTypeDistance same)
                {
                    spacing = Mathf.Max(spacing, same.minDistance * Mathf.Max(1f,
                        Mathf.Abs(same.axisMultipliers.x), Mathf.Abs(same.axisMultipliers.z)));
                }
                else if (c is ForgeHeadroom headroom)
                {
                    spacing = Mathf.Max(spacing, headroom.radius);
                }
            }
            return spacing;
        }

        internal void Detach()
        {
            Transform spawner = _spawner.transform;
            // The holder copies the spawner's parent and local transform, so children reparented
            // with worldPositionStays false keep their world placement.
            _holder = new GameObject("LorviNex_ReplayHold");
            _holder.transform.SetParent(spawner.parent, false);
            _holder.transform.localPosition = spawner.localPosition;
            _holder.transform.localRotation = spawner.localRotation;
            _holder.transform.localScale = spawner.localScale;
            Dictionary<GameObject, PropSpawner.SpawnData> dataMap = _spawner.SpawnDataMap;
            // Children are listed first because reparenting removes them from the spawner and
            // would shift the indices during a direct loop.
            List<Transform> children = new List<Transform>(spawner.childCount);
            for (int i = 0; i < spawner.childCount; i++)
            {
                children.Add(spawner.GetChild(i));
            }
            foreach (Transform child in children)
            {
                GameObject go = child.gameObject;
                if (dataMap != null && dataMap.TryGetValue(go, out PropSpawner.SpawnData data))
                {
                    _oldData[go] = data;
                }
                List<(Collider, bool)> cols = new List<(Collider, bool)>();
                // Each collider's enabled state is stored for Reattach and then switched off;
                // disabled colliders are not hit by physics queries while the props are held.
                foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                {
                    cols.Add((col, col.enabled));
                    col.enabled = false;
                }
                _colliders[go] = cols;
                child.SetParent(_holder.transform, false);
            }
        }

        /// <summary>
        /// Called before the spawner's next attempt. Returns true when that attempt must be
        /// evaluated for real, followed by After. Otherwise it returns false and sets result to the
        /// attempt's outcome: true when the old child was reattached, and false when ReplayTick
        /// reports true or there is no old child.
        /// </summary>
        internal bool Before(ref bool result)
        {
            // Cells are compared only once, on the first call, after the surface has collected its
            // current cells.
            if (_surface != null && _changedCells == null)
            {
                CompareCells();
            }
            int attempt = _spawner.Attempts + 1;
            if (Affected(attempt))
            {
                _evaluating = attempt;
                Searched++;
                return true;
            }
            _evaluating = 0;
            if (_spawner.ReplayTick())
            {
                result = false;
                return false;
            }
            if (_old.TryGetValue(attempt, out GameObject old) && old != null)
            {
                _old.Remove(attempt);
                Reattach(old);
                Kept++;
                result = true;
            }
            else
            {
                // Replays the old run's rejected probes for this attempt, with one
                // NoteRejectedProbe per recorded probe.
                if (_oldProbes.TryGetValue(attempt, out int probes))
                {
                    for (int i = 0; i < probes; i++)
                    {
                        _spawner.NoteRejectedProbe();
                    }
                }
                result = false;
            }
            return false;
        }

        /// <summary>
        /// Completes an attempt that Before marked for evaluation and does nothing otherwise. When
        /// result is true, the new object is taken to be the spawner's last child.
        /// </summary>
        internal void After(bool result)
        {
            if (_evaluating == 0)
            {
                return;
            }
            int attempt = _evaluating;
            _evaluating = 0;
            Transform spawner = _spawner.transform;
            GameObject now = result && spawner.childCount > 0
                ? spawner.GetChild(spawner.childCount - 1).gameObject : null;
            _old.TryGetValue(attempt, out GameObject old);
            if (old == null && now == null)
            {
                return;
            }
            // An identical name, child count and exact local position, rotation and scale count as
            // unchanged. The old object stays in _old and is destroyed by Finish.
            if (old != null && now != null && Same(old.transform, now.transform))
            {
                return;
            }
            Changed++;
            // The bounds of both the vanished and the new object enter the dirty log. Reach is
            // raised, if larger, to the new object's distance run through Create's formula.
            if (old != null)
            {
                Grow(old);
            }
            if (now != null)
            {
                Grow(now);
                float enlarge;
                if (_surface != null)
                {
                    Vector3 p = now.transform.position;
                    enlarge = Far(WorldBounds(now), p.x, p.z, p.x, p.z) + 2f;
                }
                else
                {
                    Vector3 s = StartOf(attempt, out Vector3 e);
                    enlarge = Far(WorldBounds(now), Mathf.Min(s.x, e.x), Mathf.Min(s.z, e.z),
                        Mathf.Max(s.x, e.x), Mathf.Max(s.z, e.z));
                }
                _reach = Mathf.Max(_reach, enlarge * 1.25f + 2f + Spacing(_spawner) + 1f);
            }
        }

        internal bool IsKept(GameObject go) => _kept.Contains(go);

        /// <summary>
        /// Run after the last attempt. Destroys the old children that were never reattached,
        /// including those replaced by evaluated attempts, then the holder, and unlinks the
        /// spawner's Replay if it still points here.
        /// </summary>
        internal void Finish()
        {
            foreach (GameObject go in _old.Values)
            {
                if (go != null)
                {
                    UnityEngine.Object.DestroyImmediate(go);
                }
            }
            _old.Clear();
            if (_holder != null)
            {
                UnityEngine.Object.DestroyImmediate(_holder);
            }
            _holder = null;
            if (_spawner != null && _spawner.Replay == this)
            {
                _spawner.Replay = null;
            }
        }

        /// <summary>
        /// Marks as changed every cell whose hash differs, that is new, or that has disappeared
        /// since the snapshot; missing areas later read as 0.
        /// </summary>
        private void CompareCells()
        {
            _surface.EnsureCollected();
            _changedCells = new HashSet<long>();
            Dictionary<long, ulong> current = _surface.CellHashes ?? new Dictionary<long, ulong>();
            foreach (KeyValuePair<long, ulong> pair in current)
            {
                if (!_oldCells.TryGetValue(pair.Key, out ulong was) || was != pair.Value)
                {
                    _changedCells.Add(pair.Key);
                }
            }
            foreach (long key in _oldCells.Keys)
            {
                if (!current.ContainsKey(key))
                {
                    _changedCells.Add(key);
                }
            }
            ChangedColumns = _changedCells.Count;
            Columns = current.Count;
            _newAreas = _surface.CellAreas ?? new Dictionary<long, float>();
        }

        private bool Affected(int k)
        {
            // Attempts beyond the old run's count have no template and are always evaluated. So
            // are attempts from the old run's pulled-at attempt onward, when that value is set.
            if (k > _oldAttempts)
            {
                return true;
            }
            if (_oldPulledAt > 0 && k >= _oldPulledAt)
            {
                return true;
            }
            if (_surface != null)
            {
                _visited.Clear();
                // Simulates the attempt's cell draws; each visited pair is a cell key and the draw
                // value tested against that cell's area.
                bool picked = _surface.SimulatePick(k, _visited, out Vector3 pick);
                Draws += _visited.Count;
                Checked++;
                foreach ((long key, float at) in _visited)
                {
                    if (!_changedCells.Contains(key))
                    {
                        continue;
                    }
                    _oldAreas.TryGetValue(key, out float oldArea);
                    _newAreas.TryGetValue(key, out float newArea);
                    // A changed cell matters only if the draw falls on different sides of its old
                    // and new area. Example: draw 0.4, old area 0.5 and new area 0.3 give true
                    // versus false, so the attempt is affected.
                    if ((at < oldArea) != (at < newArea))
                    {
                        return true;
                    }
                }
                if (!picked)
                {
                    return false;
                }
                // A pick inside a changed cell is affected. Otherwise, changes within reach of a
                // 4-unit square around the pick decide.
                if (_changedCells.Contains(_visited[_visited.Count - 1].Key))
                {
                    return true;
                }
                return _dirty.Near(pick.x - 2f, pick.z - 2f, pick.x + 2f, pick.z + 2f,
                    _reach, _sees, _since);
            }
            // Ray attempts are tested with the horizontal box spanned by the ray's start and end
            // points.
            Vector3 start = StartOf(k, out Vector3 end);
            return _dirty.Near(Mathf.Min(start.x, end.x), Mathf.Min(start.z, end.z),
                Mathf.Max(start.x, end.x), Mathf.Max(start.z, end.z), _reach, _sees, _since);
        }

        /// <summary>
        /// Regenerates the ray for attempt k by reseeding Unity's global Random with AttemptSeed
        /// and rolling two values across the spawner's area. Example: area.x 10 and roll.x 0.25
        /// offset the start by -2.5 along right. The global Random state is left changed
        /// afterwards.
        /// </summary>
        private Vector3 StartOf(int k, out Vector3 end)
        {
            UnityEngine.Random.InitState(ForgeSpawner.AttemptSeed(_seed, k, 0));
            Vector2 roll = new Vector2(UnityEngine.Random.value, UnityEngine.Random.value);
            Vector3 start = _origin;
            start += _right * Mathf.Lerp(-_area.x * 0.5f, _area.x * 0.5f, roll.x);
            start += _up * Mathf.Lerp(-_area.y * 0.5f, _area.y * 0.5f, roll.y);
            end = start + _dir * _length;
            return start;
        }

        private void Reattach(GameObject go)
        {
            // The object is reparented without keeping its world position, matching Detach, so it
            // returns to its original local placement.
            go.transform.SetParent(_spawner.transform, false);
            if (_colliders.TryGetValue(go, out List<(Collider Col, bool Enabled)> cols))
            {
                foreach ((Collider col, bool enabled) in cols)
                {
                    if (col != null)
                    {
                        col.enabled = enabled;
                    }
                }
            }
            if (_oldData.TryGetValue(go, out PropSpawner.SpawnData data) && _spawner.SpawnDataMap != null)
            {
                _spawner.SpawnDataMap[go] = data;
            }
            _kept.Add(go);
        }

        /// <summary>
        /// Logs the object's bounds as dirty under this scatter's index and widens ChangedBounds to
        /// include them.
        /// </summary>
        private void Grow(GameObject go)
        {
            Bounds b = WorldBounds(go);
            _dirty.Add(b, _index);
            if (ChangedBounds.HasValue)
            {
                Bounds all = ChangedBounds.Value;
                all.Encapsulate(b);
                ChangedBounds = all;
                return;
            }
            ChangedBounds = b;
        }

        /// <summary>
        /// Uses Equals, which compares components exactly, unlike Unity's tolerant == on vectors
        /// and quaternions.
        /// </summary>
        private static bool Same(Transform a, Transform b)
        {
            return a.name == b.name
                && a.childCount == b.childCount
                && a.localPosition.Equals(b.localPosition)
                && a.localRotation.Equals(b.localRotation)
                && a.localScale.Equals(b.localScale);
        }

        /// <summary>
        /// Largest horizontal distance from the box x0..x1, z0..z1 to the far side of the bounds,
        /// taken per axis and then combined. Example: bounds spanning x 3..5 and a box at x 0 give
        /// dx = max(3, 5) = 5.
        /// </summary>
        private static float Far(Bounds b, float x0, float z0, float x1, float z1)
        {
            float dx = Mathf.Max(Mathf.Abs(b.min.x - x1), Mathf.Abs(b.max.x - x0));
            float dz = Mathf.Max(Mathf.Abs(b.min.z - z1), Mathf.Abs(b.max.z - z0));
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        internal static Bounds WorldBounds(GameObject go)
        {
            // Starts as a zero-size box at the object's position, so that point is always
            // included.
            Bounds bounds = new Bounds(go.transform.position, Vector3.zero);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r != null && r.enabled && !(r is ParticleSystemRenderer))
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            // Colliders on inactive children count too. Box, sphere, capsule and mesh shapes are
            // transformed corner by corner into world space; other shapes fall back to their world
            // bounds.
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                if (col == null)
                {
                    continue;
                }
                Bounds local;
                if (col is BoxCollider box)
                {
                    local = new Bounds(box.center, box.size);
                }
                else if (col is SphereCollider sphere)
                {
                    local = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
                }
                else if (col is CapsuleCollider capsule)
                {
                    Vector3 size = Vector3.one * capsule.radius * 2f;
                    // The capsule's long axis gets its height, but never less than its diameter.
                    size[Mathf.Clamp(capsule.direction, 0, 2)] = Mathf.Max(capsule.height, capsule.radius * 2f);
                    local = new Bounds(capsule.center, size);
                }
                else if (col is MeshCollider mesh && mesh.sharedMesh != null)
                {
                    local = mesh.sharedMesh.bounds;
                }
                else
                {
                    bounds.Encapsulate(col.bounds);
                    continue;
                }
                Matrix4x4 toWorld = col.transform.localToWorldMatrix;
                Vector3 ext = local.extents;
                // The three low bits of i choose the sign on each axis; for example, i = 5 (binary
                // 101) gives +x, -y, +z.
                for (int i = 0; i < 8; i++)
                {
                    bounds.Encapsulate(toWorld.MultiplyPoint3x4(local.center + new Vector3(
                        (i & 1) == 0 ? -ext.x : ext.x,
                        (i & 2) == 0 ? -ext.y : ext.y,
                        (i & 4) == 0 ? -ext.z : ext.z)));
                }
            }
            return bounds;
        }
    }
}
