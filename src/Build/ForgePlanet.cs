/*
 * Builds planet gravity fields and scatters objects around them. ForgePlanet hangs a named child
 * under a piece. The child carries a ForgeEffectZone with one "planet" effect. Each frame the
 * child re-reads its PlanetSpec from the active map and removes itself once the anchor or the spec
 * is gone. ForgePlanetSpawner gets a center and reach from ResolveField during Configure. It then
 * picks directions over a cap, ring or polygon and casts rays inward toward that center. The
 * upright, lerp, slope, height and noise classes all measure against UpAt, the radial direction
 * from the same center, instead of world up.
 */
using System.Collections.Generic;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>Schwerkraftfeld eines Stücks: eine <see cref="ForgeEffectZone"/> mit einem <c>planet</c>-Effekt.
    /// Folgt seinem Anker und verschwindet, sobald Anker oder Planet-Block gelöscht sind.</summary>
    internal sealed class ForgePlanet : MonoBehaviour
    {
        /// <summary>
        /// Attach finds the existing child by this name, so a repeated Attach on the same owner
        /// reuses or replaces that field instead of adding a second one.
        /// </summary>
        internal const string ObjectName = "LorviNex_Planetenfeld";

        /// <summary>
        /// Apply overwrites this object's fields in place. It is the same object placed into
        /// Zone.Effects when the child is created, so the initial Amount of 1 only lasts until the
        /// first Apply.
        /// </summary>
        private readonly EffectSpec _effect = new EffectSpec { Kind = "planet", Amount = 1f };
        // alle, solange es sie gibt
        internal static readonly List<ForgePlanet> All = new List<ForgePlanet>();

        /// <summary>
        /// When Unit is set, Current looks the spec up by that unit name, and the tag is not
        /// consulted.
        /// </summary>
        internal Transform Anchor; internal ForgeEffectZone Zone; internal string Unit;
        private PlanetSpec _built;                          // was beim Anlegen gebaut wurde
        /// <summary>
        /// Set only when no unit is given. It is taken from the owner's ForgeTag, so it may also be
        /// null, in which case Current falls back to _built.
        /// </summary>
        private ForgeTag _tag;

        /// <summary>
        /// A null owner or a null spec both return null. A null spec also deletes an existing
        /// field. Otherwise the field is created or reused, configured, positioned and registered.
        /// </summary>
        internal static ForgePlanet Attach(GameObject owner, PlanetSpec spec, BuildReport report, string label, string unit = null)
        {
            if (owner == null) return null;
            var old = owner.transform.Find(ObjectName);
            var p = old != null ? old.GetComponent<ForgePlanet>() : null;

            if (spec == null) // ganzer Block gelöscht → weg damit
            {
                // DestroyImmediate removes the child before the method returns, so nothing named
                // ObjectName is left under the owner.
                if (old != null) Object.DestroyImmediate(old.gameObject);
                return null;
            }

            if (p == null)  // neu, oder das alte Kind trägt kein ForgePlanet
            {
                // A child with the name but no ForgePlanet is removed first. This leaves only one
                // child with this name, the new one.
                if (old != null) Object.DestroyImmediate(old.gameObject);
                var go = new GameObject(ObjectName);
                go.transform.SetParent(owner.transform, false);
                p = go.AddComponent<ForgePlanet>();
                p.Zone = go.AddComponent<ForgeEffectZone>();
                p.Zone.Effects = new List<EffectSpec> { p._effect };
            }

            p.Anchor = owner.transform;
            p.Unit = unit;
            p._built = spec;
            // With a unit the tag stays null, because Current resolves units before it looks at
            // the tag.
            p._tag = unit == null ? owner.GetComponent<ForgeTag>() : null;
            p.Zone.Label = string.IsNullOrEmpty(label) ? "Planet" : label;
            // Apply runs before RegisterPlanet, so size, position and effect values are already
            // set when the zone is registered.
            p.Apply(spec);
            p.Zone.RegisterPlanet();

            if (report != null)
            {
                // This is the same sphere test as Apply, so the report describes the shape Apply
                // actually used. Walk equal to false prints "only attract". Walk null or true
                // prints "walk on it".
                bool sphere = spec.Radius.HasValue && spec.Radius.Value > 0f;
                report.Info("planet '" + p.Zone.Label + "': Schwerkraftfeld "
                    + (sphere ? string.Format("Kugel R {0:0} m", spec.Radius.Value)
                              : string.Format("Kasten {0:0} × {1:0} × {2:0} m", p.Zone.Size.x, p.Zone.Size.y, p.Zone.Size.z))
                    + string.Format(" um {0}, Stärke {1:0.##}, ", TerrainBuilder.Fmt(p.transform.position), spec.Amount)
                    + ((spec.Walk == false) ? "nur anziehen." : "darauf laufen."));
            }
            return p;
        }

        /// <summary>
        /// The order is: no active map gives the spec from creation time; a unit gives that unit's
        /// current planet, or null if the unit or its planet is gone; no tag gives _built; a tagged
        /// prop, terrain or rock gives the entry at the tag index. An index outside the list gives
        /// null, and Update then removes the field.
        /// </summary>
        private PlanetSpec Current()
        {
            var map = Generation.RuntimeGenerator.ActiveMap;
            if (map == null) return _built;
            if (Unit != null) return ForgeUnits.SpecOf(map, Unit)?.Planet;
            if (_tag == null) return _built;

            var i = _tag.index;
            switch (_tag.kind)
            {
                case ForgeTag.Kind.Prop:
                    // kein Fallback aufs Beim-Anlegen-Stück: am gelöschten steht kein Planet mehr dran.
                    return (map.Props != null && i >= 0 && i < map.Props.Count) ? map.Props[i]?.Planet : null;
                case ForgeTag.Kind.Terrain:
                    return (map.Terrain != null && i >= 0 && i < map.Terrain.Count) ? map.Terrain[i]?.Planet : null;
                case ForgeTag.Kind.Rock:
                    return (map.Rocks != null && i >= 0 && i < map.Rocks.Count) ? map.Rocks[i]?.Planet : null;
                default:
                    return _built;
            }
        }

        /// <summary>
        /// A positive Radius makes a sphere, stored as a cube of its diameter. Radius 25 gives a
        /// 50×50×50 box. Otherwise the first three Size values are used, each raised to at least 1.
        /// Without them the box is 40 on each side.
        /// </summary>
        private void Apply(PlanetSpec s)
        {
            bool sphere = s.Radius.HasValue && s.Radius.Value > 0f;

            // For boxes Radius is cleared, so Sphere and Reach read the box size instead.
            _effect.Radius = sphere ? s.Radius : null;
            _effect.Amount = s.Amount;
            _effect.Edge = s.Edge;
            _effect.Walk = s.Walk;

            // Kugel → Durchmesser als Kasten
            var size = sphere ? Vector3.one * (s.Radius.Value * 2f)
                     : s.Size != null && s.Size.Length >= 3 ? new Vector3(Mathf.Max(1f, s.Size[0]), Mathf.Max(1f, s.Size[1]), Mathf.Max(1f, s.Size[2]))
                     : new Vector3(40f, 40f, 40f);
            // Assigned only when the size differs, so the per-frame call from Update leaves
            // Zone.Size alone while the spec is unchanged.
            if (Zone.Size != size) Zone.Size = size;

            // Center ist relativ zum Stück → mit dessen Ausrichtung drehen.
            var rot = Anchor.rotation;
            // Example: an anchor turned 90° about Y with Center (10, 0, 0) puts the field 10 m
            // along world −Z from the anchor.
            var pos = Anchor.position;
            if (s.Center != null && s.Center.Length >= 3) pos += rot * new Vector3(s.Center[0], s.Center[1], s.Center[2]);
            // The field also takes the anchor's rotation, so a box turns with its piece.
            transform.SetPositionAndRotation(pos, rot);
        }

        // Anker weg (Stück gelöscht) → auch das Planetenfeld weg. Jeden Frame Block lesen.
        private void Update()
        {
            // Update uses Destroy, which takes effect later, unlike the immediate removal in
            // Attach.
            if (Anchor == null || Zone == null) { Object.Destroy(gameObject); return; }
            var s = Current();
            if (s == null) { Object.Destroy(gameObject); return; }      // Planet am Stück gelöscht
            // Apply runs every frame, so edits to the map's planet block show up without calling
            // Attach again.
            Apply(s);
        }

        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        internal ForgeTag Tag => _tag;

        // Zonen-Lesart: wer legt hier den Planeten an?
        internal static string OwnerOf(ForgeEffectZone zone, LorviNex.Format.PeakMap map)
        {
            // Returns the owner labels that ResolveField compares with `of` (case ignored):
            // "unit:name", "prop:#index", "terrain:" or "rock:" followed by the entry Id,
            // "hazard:#index", or "?" when nothing can be determined.
            if (zone == null) return "?";
            var self = zone.GetComponent<ForgePlanet>();
            if (self != null)
            {
                if (self.Unit != null) return "unit:" + self.Unit;
                if (self.Tag == null) return "?";
                int i = self.Tag.index;
                switch (self.Tag.kind)
                {
                    case ForgeTag.Kind.Prop: return "prop:#" + i;
                    // Terrain and rock use the entry Id while the index is inside the list.
                    // Otherwise they use "#index", so index 7 with only 3 terrains gives
                    // "terrain:#7". Props always use the index.
                    case ForgeTag.Kind.Terrain: return "terrain:" + (map?.Terrain != null && i >= 0 && i < map.Terrain.Count ? map.Terrain[i].Id : "#" + i);
                    case ForgeTag.Kind.Rock: return "rock:" + (map?.Rocks != null && i >= 0 && i < map.Rocks.Count ? map.Rocks[i].Id : "#" + i);
                    default: return "?";
                }
            }
            // Zones without a ForgePlanet are named only when they carry a Hazard tag.
            var tag = zone.GetComponent<ForgeTag>();
            return tag != null && tag.kind == ForgeTag.Kind.Hazard ? "hazard:#" + tag.index : "?";
        }
        /// <summary>
        /// For a sphere this is the radius. For a box it is half the smallest side: 40×60×80 gives
        /// 20.
        /// </summary>
        internal float Reach { get { return _effect.Radius ?? Mathf.Min(Zone.Size.x, Mathf.Min(Zone.Size.y, Zone.Size.z)) * 0.5f; } }
        internal bool Sphere { get { return _effect.Radius.HasValue; } }
        /// <summary>
        /// A Walk left unset counts as true.
        /// </summary>
        internal bool Walk { get { return (_effect.Walk ?? true) != false; } }
        internal float Amount { get { return _effect.Amount; } }
    }

    /// <summary>Streut rund um eine Planetenmitte: Strahlen von außen (<c>rayFrom</c>) nach innen (<c>rayTo</c>),
    /// über eine Kappe, einen Ring oder ein Vieleck.</summary>
    public class ForgePlanetSpawner : ForgeSpawner
    {
        /// <summary>
        /// center is the point the rays aim at. rayFrom is how far out each ray starts, and rayTo
        /// is how far from center it ends, both in metres.
        /// </summary>
        public Vector3 center;
        public float rayFrom = 100f, rayTo;
        public Vector3 capDir = Vector3.up;
        /// <summary>
        /// Both angles are degrees from capDir. An innerAngle above 0 cuts a hole around capDir and
        /// turns the cap into a ring.
        /// </summary>
        public float capAngle = 180f, innerAngle;
        public Vector3[] polygon;                 // Richtungen von der Mitte zu den Ecken

        /// <summary>
        /// Prepare runs lazily on the first GetRandomPoint after this flag is cleared.
        /// </summary>
        private bool _ready;
        private Vector3 _t1, _t2;
        /// <summary>
        /// These are the cosines of the inner and outer angles that Direction interpolates between.
        /// </summary>
        private float _cosInner, _cosOuter;
        /// <summary>
        /// _poly holds the polygon corners projected onto the tangent plane at direction _pc, with
        /// _pu and _pv as the plane's axes. It is null when no polygon applies.
        /// </summary>
        private Vector2[] _poly; private Vector3 _pc, _pu, _pv;

        /// <summary>
        /// A cube centered on center whose side is twice rayFrom, and never less than 2.
        /// </summary>
        internal Bounds Volume { get { return new Bounds(center, Vector3.one * (2f * Mathf.Max(1f, rayFrom))); } }
        /// <summary>
        /// Clearing _ready makes the next GetRandomPoint rebuild the sampling data from the current
        /// fields.
        /// </summary>
        public override void Clear() { base.Clear(); _ready = false; }

        public override PropSpawner.SpawnData GetRandomPoint()
        {
            if (OutOfPatience()) return null;
            if (!_ready) Prepare();
            var u = new Vector2(Random.value, Random.value);
            var d = Direction(u);
            // With a polygon, the cap from Prepare only encloses it. Directions outside the
            // polygon are rejected and give null, so a spawn attempt can return nothing.
            if (_poly != null && !InPolygon(d)) return null;

            var from = center + d * rayFrom;
            // The end point is kept between the center and 0.01 m short of the start. With rayFrom
            // 100 and rayTo 120, the ray ends 99.99 m out, so it still points inward.
            var to = center + d * Mathf.Max(0f, Mathf.Min(rayTo, rayFrom - 0.01f));
            var hit = HelperFunctions.LineCheck(from, to, layerType, 0f, QueryTriggerInteraction.Ignore);
            if (!hit.transform) return null;
            return new PropSpawner.SpawnData
            {
                pos = hit.point, normal = hit.normal, rayDir = -d, hit = hit,
                spawnerTransform = transform, placement = u
            };
        }

        /// <summary>
        /// When a polygon is given, its mean direction becomes the cap axis, and the cap angle
        /// becomes the widest corner angle plus 0.5°, at most 90°. Corners each 30° from the mean
        /// give a 30.5° cap with no inner hole. If any corner is 89° or more away, _poly stays null
        /// and the clamped capDir/capAngle/innerAngle apply instead.
        /// </summary>
        private void Prepare()
        {
            _ready = true;
            _poly = null;
            float cap = Mathf.Clamp(capAngle, 0f, 180f);
            float inner = Mathf.Clamp(innerAngle, 0f, cap);
            var dir = capDir.sqrMagnitude > 1e-8f ? capDir.normalized : Vector3.up;

            if (polygon != null && polygon.Length >= 3)
            {
                var mean = Vector3.zero;
                foreach (var p in polygon) mean += p;
                // If the corners cancel out to a near-zero sum, the first corner serves as the
                // axis.
                var c = mean.sqrMagnitude > 1e-8f ? mean.normalized : polygon[0];
                float r = 0f;                                     // weitester Ausläufer einer Ecke von dort
                foreach (var p in polygon) r = Mathf.Max(r, Vector3.Angle(c, p));
                if (r < 89f)                                      // klein genug für eine Fläche
                {
                    dir = c; cap = Mathf.Min(90f, r + 0.5f); inner = 0f;
                    _pc = c;
                    Basis(c, out _pu, out _pv);
                    _poly = new Vector2[polygon.Length];
                    for (int i = 0; i < polygon.Length; i++) _poly[i] = Project(polygon[i]);
                }
            }

            Basis(dir, out _t1, out _t2);
            // capDir is overwritten with the axis actually used: the normalized input, world up,
            // or the polygon's mean direction.
            capDir = dir;
            _cosInner = Mathf.Cos(inner * Mathf.Deg2Rad);
            _cosOuter = Mathf.Cos(cap * Mathf.Deg2Rad);
        }

        private Vector3 Direction(Vector2 u)
        {
            // Flächengleich über die Winkel von innerAngle bis capAngle.
            float cosA = Mathf.Lerp(_cosInner, _cosOuter, u.x);
            // Max(0) keeps rounding from passing a negative number to Sqrt. On a full sphere, u.x
            // = 0.5 gives cosA = 0, a direction on the great circle perpendicular to capDir.
            float sinA = Mathf.Sqrt(Mathf.Max(0f, 1f - cosA * cosA));
            // u.y picks the angle around capDir, from 0 to one full turn.
            float phi = u.y * Mathf.PI * 2f;
            var side = _t1 * Mathf.Cos(phi) + _t2 * Mathf.Sin(phi);
            return (capDir * cosA + side * sinA).normalized;
        }

        /// <summary>Richtung auf die Tangentialebene bei _pc projizieren, als Ebenenpunkt im Rahmen (_pu/_pv).</summary>
        private Vector2 Project(Vector3 d)
        {
            // This is a central projection onto the plane touching the unit sphere at _pc. d equal
            // to _pc maps to (0, 0). The Max guards against dividing by zero when d is at right
            // angles to _pc.
            float k = Vector3.Dot(d, _pc);
            var p = d / Mathf.Max(0.0001f, k) - _pc;
            return new Vector2(Vector3.Dot(p, _pu), Vector3.Dot(p, _pv));
        }

        /// <summary>Liegt die Richtung innerhalb des projizierten Vielecks?</summary>
        private bool InPolygon(Vector3 d)
        {
            // Directions in the half opposite _pc have no usable projection, so they count as
            // outside.
            if (Vector3.Dot(d, _pc) <= 0.0001f) return false;
            var p = Project(d);
            bool inside = false;
            // Even-odd test: each polygon edge crossed by a horizontal ray from p flips inside.
            for (int i = 0, j = _poly.Length - 1; i < _poly.Length; j = i++)
            {
                var pi = _poly[i]; var pj = _poly[j];
                if ((pi.y > p.y) != (pj.y > p.y) &&
                    p.x < (pj.x - pi.x) * (p.y - pi.y) / (pj.y - pi.y) + pi.x)
                    inside = !inside;
            }
            return inside;
        }

        internal static void Basis(Vector3 n, out Vector3 a, out Vector3 b)
        {
            // The helper axis is switched to X when n is nearly vertical, so the cross product
            // does not collapse. For a unit n, a and b are unit length and perpendicular to n and
            // each other.
            Vector3 t = Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right;
            a = Vector3.Cross(t, n).normalized;
            b = Vector3.Cross(n, a);
        }

        internal static Vector3 UpAt(Vector3 center, Vector3 p)
        {
            var d = p - center;
            // A point at the center itself has no radial direction, so world up is used.
            return d.sqrMagnitude > 1e-8f ? d.normalized : Vector3.up;
        }

        /// <summary>
        /// Sets every spawner field from the scatter spec's planet block. It must run before
        /// sampling, because it clears _ready and fixes center and the ray lengths.
        /// </summary>
        internal void Configure(ScatterSpec spec, BuildReport report)
        {
            var pl = spec.Planet;
            var map = Generation.RuntimeGenerator.ActiveMap;
            bool found = ResolveField(spec, map, out var c, out float reach, out string owner);
            center = c;
            // An explicit RayFrom counts only above 0.5. Otherwise the field's reach is used.
            rayFrom = pl.RayFrom.HasValue && pl.RayFrom.Value > 0.5f ? pl.RayFrom.Value : reach;
            // RayTo is kept between 0 and rayFrom minus 0.5. With rayFrom 80 and RayTo 100 it
            // becomes 79.5.
            rayTo = Mathf.Clamp(pl.RayTo, 0f, Mathf.Max(0f, rayFrom - 0.5f));

            capDir = (pl.Dir != null && pl.Dir.Length >= 3) ? new Vector3(pl.Dir[0], pl.Dir[1], pl.Dir[2]) : Vector3.up;
            if (capDir.sqrMagnitude < 1e-8f) capDir = Vector3.up;
            capDir.Normalize();
            capAngle = Mathf.Clamp(pl.Angle, 0f, 180f);
            innerAngle = Mathf.Clamp(pl.InnerAngle, 0f, capAngle);

            polygon = null;
            // Points are absolute x,y,z triples, turned into directions from center. A trailing
            // incomplete triple and points within about 1 mm of the center are dropped.
            if (pl.Points != null && pl.Points.Length >= 9)
            {
                var list = new List<Vector3>();
                for (int i = 0; i + 2 < pl.Points.Length; i += 3)
                {
                    var w = new Vector3(pl.Points[i], pl.Points[i + 1], pl.Points[i + 2]) - center;
                    if (w.sqrMagnitude > 1e-6f) list.Add(w.normalized);
                }
                if (list.Count >= 3) polygon = list.ToArray();
                else report?.Warn("scatter '" + spec.Name + "': planet.points braucht mindestens 3 Ecken abseits der Mitte – ignoriert.");
            }

            _ready = false;
            transform.SetPositionAndRotation(center, Quaternion.identity);

            if (polygon != null)
            {
                Prepare();
                if (_poly == null) report?.Warn("scatter '" + spec.Name + "': planet.points reicht über eine Halbkugel hinaus – es gilt die Kappe (dir/angle).");
                // Prepare ran here only to learn whether the polygon fits within 89°. Clearing
                // _ready makes GetRandomPoint prepare again from the fields as they stand then.
                _ready = false;
            }

            // The label is chosen in this order: fitting polygon, whole sphere (cap of at least
            // 179.9° with no inner hole), ring, plain cap.
            string shape = polygon != null && _poly != null ? string.Format("Vieleck mit {0} Ecken", polygon.Length)
                         : capAngle >= 179.9f && innerAngle <= 0.01f ? "ganze Kugel"
                         : innerAngle > 0.01f ? string.Format("Ring {0:0.#}–{1:0.#}° um {2}", innerAngle, capAngle, Fmt(capDir))
                         : string.Format("Kappe {0:0.#}° um {1}", capAngle, Fmt(capDir));
            // True when `of` is given and the resolved owner differs from it, including when no
            // owner was found.
            bool wrongOf = !string.IsNullOrWhiteSpace(pl.Of) && !string.Equals(owner, pl.Of.Trim(), System.StringComparison.OrdinalIgnoreCase);
            if (!found)
                report?.Warn("scatter '" + spec.Name + "': kein Planetenfeld bei " + TerrainBuilder.Fmt(center) + (wrongOf ? " (of '" + pl.Of + "' nicht gefunden)" : "") + " – streut trotzdem rund um diesen Punkt.");
            else if (wrongOf)
                report?.Warn("scatter '" + spec.Name + "': Feld '" + pl.Of + "' nicht gefunden – genommen wird das Feld an der Mitte (" + owner + ").");
            report?.Info("scatter '" + spec.Name + "': Planeten-Streuen um " + TerrainBuilder.Fmt(center) + (owner != null ? " (" + owner + ")" : "")
                         + string.Format(", {0}, Strahlen {1:0.#} → {2:0.#} m.", shape, rayFrom, rayTo));
        }

        private static string Fmt(Vector3 v)
        {
            // Invariant culture writes a decimal point whatever the machine's locale.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", v.x, v.y, v.z);
        }

        /// <summary>Mitte und Reichweite des Planetenfeldes für ein Streufeld: zuerst das Feld nach <c>of</c>,
        /// sonst das Feld an der angegebenen Mitte. TRUE, wenn ein Planetenfeld gefunden wurde.</summary>
        internal static bool ResolveField(ScatterSpec spec, LorviNex.Format.PeakMap map, out Vector3 center, out float reach, out string owner)
        {
            // Returns false without matching when no planet zones exist, or when PlanetCenter
            // finds none at the given center. Either way center and reach keep their defaults.
            var pl = spec.Planet;
            owner = null;
            // The center comes from planet.center, else the scatter's center, else the world
            // origin.
            var mitte = pl?.Center != null && pl.Center.Length >= 3
                      ? new Vector3(pl.Center[0], pl.Center[1], pl.Center[2])
                      : (spec.Center != null && spec.Center.Length >= 3 ? new Vector3(spec.Center[0], spec.Center[1], spec.Center[2]) : Vector3.zero);
            center = mitte;
            // Default reach is half the larger of the first two Size values, at least 10. Size
            // (60, 300) gives 150. Without Size it is 100.
            reach = spec.Size != null && spec.Size.Length >= 2 ? Mathf.Max(10f, Mathf.Max(spec.Size[0], spec.Size[1]) * 0.5f) : 100f;

            bool anyPlanet = ForgeEffectZone.HasPlanets;
            if (!anyPlanet) return false;

            if (!string.IsNullOrWhiteSpace(pl?.Of))
            {
                // The first planet effect without a direction in a zone whose owner matches `of`
                // wins. If none matches, the search falls through to the center lookup below.
                foreach (var z in ForgeEffectZone.Planets)
                {
                    if (z == null || z.Effects == null) continue;
                    string owner_ = ForgePlanet.OwnerOf(z, map);
                    if (!string.Equals(owner_, pl.Of.Trim(), System.StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var e in z.Effects)
                    {
                        if (e == null || e.Kind != "planet") continue;
                        // Effects with a Dir of three or more values are skipped here and below.
                        if (e.Dir != null && e.Dir.Length >= 3) continue;
                        center = ForgeEffectZone.GravityCenter(z, e);
                        reach = ReachOf(z, e);
                        owner = owner_;
                        return true;
                    }
                }
            }

            if (!ForgeEffectZone.PlanetCenter(mitte, out var m)) return false;
            float d = 0f;
            foreach (var z in ForgeEffectZone.Planets)
            {
                if (z == null || z.Effects == null) continue;
                foreach (var e in z.Effects)
                {
                    if (e == null || e.Kind != "planet") continue;
                    if (e.Dir != null && e.Dir.Length >= 3) continue;
                    // 0.0025 is 0.05 squared, so only effects whose gravity center lies within 5
                    // cm of m count. Among these the largest reach wins and names the owner.
                    if ((ForgeEffectZone.GravityCenter(z, e) - m).sqrMagnitude > 0.0025f) continue;
                    float r = ReachOf(z, e);
                    if (r > d) { d = r; owner = ForgePlanet.OwnerOf(z, map); }
                }
            }
            center = m;
            // If no effect matched, reach keeps its default and owner stays null, yet the result
            // is still true with center moved to m.
            if (d > 0f) reach = d;
            return true;
        }

        private static float ReachOf(ForgeEffectZone z, EffectSpec e)
        {
            // A positive effect radius wins. Otherwise the zone's OuterRadius is used.
            return e.Radius.HasValue && e.Radius.Value > 0f ? e.Radius.Value
                 : z.OuterRadius;
        }
    }

    /// <summary>Richtet das gestreute Stück radial von <c>center</c> weg auf.</summary>
    public class ForgePlanetUpright : PropSpawnerMod
    {
        public Vector3 center;
        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        {
            var cu = ForgePlanetSpawner.UpAt(center, spawnData.pos);
            var t = spawned.transform;
            // The tilt is applied in world space before the existing rotation, so any earlier turn
            // about the old up is carried over onto the new up.
            t.rotation = Quaternion.FromToRotation(Vector3.up, cu) * t.rotation;
        }
    }

    /// <summary>Wie ForgePlanetUpright, aber nur zu einem zufälligen Anteil zwischen <c>minUpLerp</c> und <c>maxUpLerp</c>.</summary>
    public class ForgePlanetUpLerp : PropSpawnerMod
    {
        public Vector3 center;
        public float minUpLerp = 0f, maxUpLerp = 1f, randomPow = 1f;
        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        {
            // A randomPow above 1 pulls the weight toward minUpLerp: a random 0.5 with power 2
            // gives 0.25 of the way from min to max.
            float w = Mathf.Lerp(minUpLerp, maxUpLerp, Mathf.Pow(Random.value, randomPow));
            var t = spawned.transform;
            var u = Vector3.Lerp(t.up, ForgePlanetSpawner.UpAt(center, spawnData.pos), w);
            // Forward is kept as the reference while up moves part way toward the radial
            // direction.
            t.rotation = HelperFunctions.GetRotationWithUp(t.forward, u);
        }
    }

    /// <summary>Hangneigung gegenüber der radialen Oben-Richtung von <c>center</c>.</summary>
    public class ForgePlanetNormal : PropSpawnerConstraint
    {
        public Vector3 center;
        public float minAngle, maxAngle = 50f;
        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            // Both bounds are exclusive, so a surface tilted exactly minAngle or maxAngle from
            // radial up does not pass.
            float a = Vector3.Angle(ForgePlanetSpawner.UpAt(center, spawnData.pos), spawnData.normal);
            return a < maxAngle && a > minAngle;
        }
        public override void ShowGizmos(Transform transform) { }
    }

    /// <summary>Abstand von <c>center</c>.</summary>
    public class ForgePlanetHeight : PropSpawnerConstraint
    {
        public Vector3 center;
        public float minHeight = -10000f, maxHeight = 10000f;
        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            // This is the straight distance to center, not height above the surface. Both bounds
            // are exclusive.
            float h = Vector3.Distance(spawnData.pos, center);
            return h > minHeight && h < maxHeight;
        }
        public override void ShowGizmos(Transform transform) { }
    }

    /// <summary>Flecken im gekrümmten Gelände: <c>center</c>-Feldmitte, <c>perlin*</c> Skala.</summary>
    public class ForgePlanetPerlin : PropSpawnerConstraint
    {
        public Vector3 center;
        public float perlinSize = 10f, perlinOffset;
        public Vector2 minMax = new Vector2(0f, 0.5f);

        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            float v = Sample(spawnData.pos);
            return v > minMax.x && v < minMax.y;
        }

        internal float Sample(Vector3 p)
        {
            var up = ForgePlanetSpawner.UpAt(center, p);
            // This is a three-plane blend. Each plane's 2D noise is weighted by the fourth power
            // of the up component along the axis that plane faces. Up (0, 1, 0) uses only the x/z
            // sample.
            float a = up.x * up.x, b = up.y * up.y, c = up.z * up.z;
            float A = a * a, C = c * c; b *= b;
            float k = A + b + C;
            // If all weights vanish, the x/z plane alone is used.
            if (k < 1e-8f) { b = 1f; k = 1f; }
            // Coordinates are shifted by 500 and scaled by perlinSize × 0.1. A larger perlinSize
            // therefore gives smaller patches: 10 gives one noise unit per metre.
            float o = perlinSize * 0.1f;
            float u = (p.x + 500f) * o + perlinOffset;
            float v = (p.y + 500f) * o + perlinOffset;
            float w = (p.z + 500f) * o + perlinOffset;
            // The result is the weighted average of the three samples. CheckConstraint accepts it
            // only strictly between minMax.x and minMax.y.
            return (A * Mathf.PerlinNoise(v, w) + b * Mathf.PerlinNoise(u, w) + C * Mathf.PerlinNoise(u, v)) / k;
        }

        public override void ShowGizmos(Transform transform) { }
    }
}
