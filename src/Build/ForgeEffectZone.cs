/*
 * Applies a box, sphere or outline-prism volume's effect entries to the local character and
 * answers gravity and planet queries for other code. Every Update re-syncs the zone's membership
 * in static registries (hold, gravity, planet, fog volume), compares the character's center with
 * the shape, fires one-shot entry effects in Enter on the outside-to-inside transition, and then
 * applies per-frame effects scaled by Depth. FixedUpdate applies push accelerations and drives
 * planet bodies, while LateUpdate fades global height-fog shader values and restores the saved
 * originals. The static queries (PlanetUp, PlanetCenter, GravityFor, PlanetFields,
 * NearestPlanetDistance) read the shared static sets, so they only see zones that are enabled and
 * currently registered. Leave and OnDisable undo only what this zone set on the character and the
 * shaders.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LorviNex.Build.Items;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Npc;
using LorviNex.Teams;

namespace LorviNex.Build
{
    /// <summary>
    /// Ein Forge-Effektkörper (Quader, Kugel oder Umriss): wirkt auf den lokalen Spieler, solange
    /// er drin ist (Status, Stamina, Unverwundbarkeit, Nebel, Schub, Schwerkraft), und löst beim
    /// Betreten Einmal-Effekte aus (Treffer, Abschuss, Parcours, Auslöser).
    /// </summary>
    public sealed class ForgeEffectZone : MonoBehaviour
    {
        /// <summary>
        /// Full extents in the zone's local frame; x also serves as the sphere diameter, and y is
        /// the slab height used for outline zones.
        /// </summary>
        public Vector3 Size = new Vector3(60, 30, 60);
        /// <summary>
        /// Entries are matched by exact Kind string and null entries are skipped; an entry's index
        /// in this list becomes part of the once-key for "trigger" entries.
        /// </summary>
        public List<EffectSpec> Effects = new List<EffectSpec>();

        /// <summary>Kugel statt Quader.</summary>
        public bool Sphere;

        /// <summary>Nutzerdefinierter Grundriss in Welt-XZ: Paare von x,z. Fehlt er (weniger als
        /// drei Punkte), gilt der Quader.</summary>
        public float[] Outline;

        /// <summary>Name der Zone (Ausscheiden-Grund, Schlüssel für Einmal-Auslöser).</summary>
        internal string Label = "";

        /// <summary>Musik dieser Zone.</summary>
        internal MusicSpec Music;

        // ------------------------------------------------------------------
        //  Geometrie
        // ------------------------------------------------------------------

        /// <summary>Kugelradius (halbe Size.x).</summary>
        internal float Radius => Size.x * 0.5f;

        /// <summary>Größter Abstand vom Mittelpunkt bis zum Rand.</summary>
        internal float OuterRadius => Sphere ? Radius : Bounds.extents.magnitude;

        // ------------------------------------------------------------------
        //  Planeten
        // ------------------------------------------------------------------

        /// <summary>Gibt es aktive Planeten-Zonen?</summary>
        internal static bool HasPlanets => PlanetZones.Count > 0;

        /// <summary>
        /// Read-only view of the static planet set; membership changes only through SyncPlanet and
        /// OnDisable.
        /// </summary>
        internal static IReadOnlyCollection<ForgeEffectZone> Planets => PlanetZones;

        // ------------------------------------------------------------------
        //  Bounds (achsenausgerichtete Hülle; Drehung eingerechnet, Umriss nicht)
        // ------------------------------------------------------------------

        internal Bounds Bounds
        {
            // The shape is picked in a fixed order: a sphere ignores rotation, an unrotated box
            // uses Size directly, and a rotated box gets the hull of its rotated half-axes.
            get
            {
                // A cube whose side equals the diameter encloses the sphere in every orientation.
                if (Sphere)
                    return new Bounds(transform.position, Vector3.one * (Radius * 2f));
                Quaternion r = transform.rotation;
                if (r == Quaternion.identity) return new Bounds(transform.position, Size);
                // gedrehte Box: achsenausgerichtete Hülle der gedrehten Hälften-Ausdehnungen
                Vector3 half = Size * 0.5f;
                // Each half-axis is rotated separately, so every world axis can take its
                // contribution from all three of them.
                Vector3 ax = r * new Vector3(half.x, 0, 0), ay = r * new Vector3(0, half.y, 0), az = r * new Vector3(0, 0, half.z);
                // Summing absolute components gives the hull; for example, a 60x30x60 box rotated
                // 45° about Y has rotated half-axes (21.2, 0, -21.2) and (21.2, 0, 21.2), so ext
                // is (42.4, 15, 42.4).
                Vector3 ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                                          Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                                          Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
                // Extents are doubled back into a full size; with the 45° example the result is
                // roughly 84.9 x 30 x 84.9.
                return new Bounds(transform.position, ext * 2f);
            }
        }

        /// <summary>
        /// Moves a world point into the zone's unrotated frame with its origin at the zone center,
        /// so the box tests can compare against half of Size per axis.
        /// </summary>
        internal Vector3 Local(Vector3 p) =>
            Quaternion.Inverse(transform.rotation) * (p - transform.position);

        /// <summary>
        /// An outline needs at least six floats, which is three x,z pairs. Below that the zone
        /// falls back to the rotated box.
        /// </summary>
        internal bool Inside(Vector3 p)
        {
            if (Sphere)
            {
                float r = Radius;
                // Compares squared distances to avoid a square root; a point exactly on the
                // surface counts as inside.
                return (p - transform.position).sqrMagnitude <= r * r;
            }
            if (Outline == null || Outline.Length < 6)
            {
                Vector3 l = Local(p), half = Size * 0.5f;
                // Inclusive on all faces; with Size (60,30,60), a local point (30, 0, -10) is
                // still inside.
                return Mathf.Abs(l.x) <= half.x && Mathf.Abs(l.y) <= half.y && Mathf.Abs(l.z) <= half.z;
            }
            // The outline test is a vertical slab of height Size.y around the zone's y, combined
            // with a polygon test in world x,z. Rotation is ignored, and moving the zone sideways
            // does not move the polygon.
            float hy = Size.y * 0.5f, fy = transform.position.y;
            return p.y >= fy - hy && p.y <= fy + hy && ForgePolygonMask.Contains(Outline, p.x, p.z);
        }

        // ------------------------------------------------------------------
        //  Zonenlogik (pro effect-Eintrag einer Zone)
        // ------------------------------------------------------------------

        /// <summary>Breite der Randrampe (<see cref="Depth"/>): gesetztes edge, sonst fog und planet
        /// weich (10 m), dark über fade (Standard 8 m), alles andere harter Sprung.</summary>
        internal static float EdgeOf(EffectSpec e) => e.Edge ?? (e.Kind == "fog" || e.Kind == "planet" ? 10f : e.Kind == "dark" ? e.Fade ?? 8f : 0f);

        /// <summary>
        /// Wirkungsstärke 0..1 an einem Punkt: voll im Kern, zum Rand hin über
        /// <paramref name="edge"/> Meter auslaufend (Quader: nur horizontal, Umriss: dem Umriss folgend).
        /// </summary>
        internal float Depth(Vector3 p, float edge)
        {
            // Outside the shape the depth is zero, whatever edge is requested.
            if (!Inside(p)) return 0f;
            // An edge at or below 0.01 m is treated as a hard step, so the whole inside counts as
            // full strength.
            if (edge <= 0.01f) return 1f;
            // dist is how far the point lies inward from the nearest relevant boundary; the ramp
            // is measured on it.
            float dist;
            if (Sphere)
                dist = Radius - Vector3.Distance(p, transform.position);
            else if (Outline != null && Outline.Length >= 6)
                dist = ForgePolygonMask.EdgeDistance(Outline, p.x, p.z);
            else
            {
                Vector3 l = Local(p), half = Size * 0.5f;
                // Only x and z count for boxes, so the top and bottom faces never fade. For
                // example, with half size 30 and local x = 25, dist = 5, which gives 0.5 for a 10
                // m edge.
                dist = Mathf.Min(half.x - Mathf.Abs(l.x), half.z - Mathf.Abs(l.z));
            }
            // SmoothStep eases both ends of the ramp; dist 5 over edge 10 gives ratio 0.5 and
            // depth 0.5, while dist 2 gives 0.2 and about 0.104.
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(dist / edge));
        }

        /// <summary>Status-Kind -> Enum (Groß-/Kleinschreibung egal), unbekannt -> false.</summary>
        internal static bool TryStatus(string kind, out CharacterAfflictions.STATUSTYPE type)
        {
            // type stays at its default whenever the method returns false.
            type = default;
            if (string.IsNullOrEmpty(kind)) return false;
            // Hits and misses are both cached under the exact, case-sensitive string, so effect
            // kinds such as "fog" that are not statuses parse only once. "Cold" and "cold" would
            // get separate entries.
            if (!StatusCache.TryGetValue(kind, out var hit))
            {
                // Enum.TryParse ignores case here and also accepts numeric strings, so a purely
                // numeric kind can map to a status value.
                bool ok = Enum.TryParse(kind, true, out CharacterAfflictions.STATUSTYPE t);
                StatusCache[kind] = hit = (ok, t);
            }
            // The cached result is returned for both new and repeated kinds.
            type = hit.Type;
            return hit.Ok;
        }

        /// <summary>Halte-Ziel dieser Zone (größter "hold"-Wert); false ohne hold-Eintrag.</summary>
        internal bool HoldNeed(out float need)
        {
            // need stays 0 and the result is false when no hold entry exists.
            need = 0f;
            // any marks whether need has been seeded yet.
            bool any = false;
            if (Effects != null)
                foreach (var e in Effects)
                    if (e != null && string.Equals(e.Kind, "hold", StringComparison.OrdinalIgnoreCase))
                    {
                        // The first hold entry seeds the value instead of comparing against 0, so
                        // a lone negative amount survives; amounts 5 and 12 give 12.
                        need = any ? Mathf.Max(need, e.Amount) : e.Amount;
                        any = true;
                    }
            return any;
        }

        /// <summary>
        /// Mirrors what was last sent to ForgeKingOfTheHill, so SyncHold only calls Register or
        /// Unregister when the wanted state or value changes.
        /// </summary>
        private bool _holdRegistered; private float _holdNeed;            // tatsächlicher Anmelde-Zustand dieser Zone
        /// <summary>
        /// Mirror flags for the static sets; OnDisable clears them so the next OnEnable registers
        /// the zone afresh.
        /// </summary>
        private bool _gravityRegistered, _planetRegistered;               // GravityZones/PlanetZones-Mitgliedschaft

        /// <summary>
        /// Runs on OnEnable and every Update, so edits to Effects reach the hold registry within a
        /// frame.
        /// </summary>
        private void SyncHold()
        {
            bool want = HoldNeed(out float need);
            // Nothing is sent when both the wish and the value match; a changed need while still
            // wanted calls Register again with the new value.
            if (want == _holdRegistered && (!want || need == _holdNeed)) return;
            if (want) ForgeKingOfTheHill.Register(this, need);
            else ForgeKingOfTheHill.Unregister(this);
            _holdRegistered = want;
            _holdNeed = need;
        }

        /// <summary>Zonen mit "gravity"-Eintrag (für <see cref="GravityFor"/>).</summary>
        private static readonly HashSet<ForgeEffectZone> GravityZones = new HashSet<ForgeEffectZone>();

        // ------------------------------------------------------------------
        //  Schwerkraft-Zonen
        // ------------------------------------------------------------------

        private void SyncGravity()
        {
            // Exact, case-sensitive match on "gravity", unlike the case-insensitive "hold" check.
            bool want = FindEffect("gravity") != null;
            // Skipping unchanged states keeps the per-frame call cheap and leaves the set
            // untouched.
            if (want == _gravityRegistered) return;
            if (want) GravityZones.Add(this);
            else GravityZones.Remove(this);
            _gravityRegistered = want;
        }

        private void SyncPlanet()
        {
            // Exact match on "planet"; only the presence of an entry matters here, not its values.
            bool want = FindEffect("planet") != null;
            // Early return means the restore below only runs right after a membership change.
            if (want == _planetRegistered) return;
            if (want) PlanetZones.Add(this);
            else PlanetZones.Remove(this);
            _planetRegistered = want;
            // Only a removal can empty the set at this point, so planet bodies are restored once,
            // when the last planet zone drops out.
            if (PlanetZones.Count == 0) ForgeGravityBodies.RestoreAll();
        }

        /// <summary>Planeten-Mitgliedschaft sofort abgleichen.</summary>
        internal void RegisterPlanet() => SyncPlanet();

        /// <summary>
        /// Re-evaluates every enabled zone at once instead of waiting for each zone's next Update.
        /// </summary>
        internal static void SyncAllPlanets()
        {
            foreach (ForgeEffectZone z in Active)
                if (z != null) z.SyncPlanet();
        }

        /// <summary>
        /// Static, so planet queries see the registered zones of all scenes together.
        /// </summary>
        private static readonly HashSet<ForgeEffectZone> PlanetZones = new HashSet<ForgeEffectZone>();

        /// <summary>Größte Planeten-Reichweite je Zone (Radius des Eintrags, sonst
        /// <see cref="OuterRadius"/>).</summary>
        internal static IEnumerable<KeyValuePair<ForgeEffectZone, float>> PlanetFields()
        {
            // A lazy iterator: each zone's reach is computed only when the caller advances the
            // enumeration.
            foreach (ForgeEffectZone z in PlanetZones)
            {
                // Null zones and zones without entries produce nothing.
                if (z == null || z.Effects == null) continue;
                // far stays 0 for zones whose planet entries were removed, so such zones are
                // skipped below.
                float far = 0f;
                foreach (EffectSpec e in z.Effects)
                    if (e != null && e.Kind == "planet")
                        far = Mathf.Max(far, e.Radius.HasValue && e.Radius.Value > 0f ? e.Radius.Value : z.OuterRadius);
                // For example, a sphere of Size.x 60 with planet entries of radius 40 and of no
                // radius gives max(40, 30) = 40.
                if (far > 0f) yield return new KeyValuePair<ForgeEffectZone, float>(z, far);
            }
        }

        /// <summary>
        /// Cache key: the physics time plus the character below. The value -1 cannot equal
        /// Time.fixedTime, which is never negative, so the first call always computes.
        /// </summary>
        private static float _gravAt = -1f;                               // Einmal-pro-FixedUpdate-Cache GravityFor (unten)
        /// <summary>
        /// Cached multipliers; 1 means no change to fall or jump.
        /// </summary>
        private static float _gravFall = 1, _gravJump = 1;
        private static bool _gravAny;
        /// <summary>
        /// Caching per character keeps a query for one character from returning another character's
        /// factors within the same step.
        /// </summary>
        private static Character _gravFor;

        /// <summary>
        /// Lokale Oben-Richtung und Schwerkraft-Stärke an einem Punkt aus der tiefsten
        /// Planeten-Zone; false außerhalb aller Planeten.
        /// </summary>
        internal static bool PlanetUp(Vector3 p, out Vector3 up, out float strength) =>
            PlanetUp(p, out up, out strength, out _);

        /// <summary>Schwerkraft-Mittelpunkt eines Planeten-Eintrags: Zonenmitte plus gedrehter
        /// center-Versatz.</summary>
        internal static Vector3 GravityCenter(ForgeEffectZone z, EffectSpec e)
        {
            // Starts at the zone position; the offset below is rotated with the zone but not
            // scaled.
            Vector3 c = z.transform.position;
            // A center offset needs at least three values; shorter arrays are ignored.
            if (e?.Center != null && e.Center.Length >= 3)
                c += z.transform.rotation * new Vector3(e.Center[0], e.Center[1], e.Center[2]);
            return c;
        }

        /// <summary>
        /// Wie oben, dazu ob auf dem Planeten gelaufen werden kann. Es gewinnt der Eintrag mit der
        /// größten Tiefe, bei Gleichstand der nähere Mittelpunkt. Oben zeigt vom Zentrum weg oder
        /// entgegen einer festen Richtung (dir) und wird am Rand anteilig zur Welt-Oben-Richtung
        /// zurückgeführt.
        /// </summary>
        internal static bool PlanetUp(Vector3 p, out Vector3 up, out float strength, out bool walk)
        {
            // These defaults are what callers receive when the method returns false.
            up = Vector3.up; strength = 1f; walk = true;
            // best is the winning depth, amount its clamped strength, and bestNear its normalized
            // distance to the center, used only to break ties.
            float best = 0f, amount = 1f, bestNear = float.MaxValue;
            Vector3 bestFrom = Vector3.up;
            bool bestWalk = true;
            // Every planet entry of every registered zone competes; the result does not depend on
            // zone order unless depths and distances tie exactly.
            foreach (ForgeEffectZone z in PlanetZones)
            {
                if (z == null || z.Effects == null) continue;
                Vector3 zp = z.transform.position;
                foreach (EffectSpec e in z.Effects)
                    if (e != null && e.Kind == "planet")
                    {
                        Vector3 center = GravityCenter(z, e);
                        float edge = EdgeOf(e);
                        float d, near;
                        // A positive radius turns the entry into a sphere measured from the zone
                        // position, not from the offset gravity center.
                        if (e.Radius.HasValue && e.Radius.Value > 0f)
                        {
                            float R = e.Radius.Value, dist = Vector3.Distance(p, zp);
                            // At or beyond the radius the entry does not compete at all.
                            if (dist >= R) continue;
                            // The depth ramps inward from the radius over edge; with R = 50, the
                            // planet default edge of 10 and dist = 45, the ratio is 0.5 and the
                            // depth 0.5.
                            d = edge <= 0.01f ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((R - dist) / edge));
                            // Dividing by R makes closeness comparable between planets of
                            // different size.
                            near = Vector3.Distance(p, center) / R;    // Kugel rund um den Mittelpunkt
                        }
                        else
                        {
                            // Without a radius the zone's own shape and ramp decide the depth.
                            d = z.Depth(p, edge);
                            Vector3 ext = z.Bounds.extents;
                            // Normalized by the smallest half-extent, kept at least 0.1 so
                            // degenerate bounds cannot divide by zero.
                            near = Vector3.Distance(p, center) / Mathf.Max(0.1f, Mathf.Min(ext.x, Mathf.Min(ext.y, ext.z)));
                        }
                        // Clearly greater depth wins; within ±0.0001 of the best, a positive depth
                        // wins only when it is closer to its center.
                        if (d > best + 0.0001f || (d >= best - 0.0001f && d > 0f && near < bestNear))
                        {
                            // A fixed dir is taken as the pull direction, so up is its negation;
                            // otherwise up points from the center to the point.
                            Vector3 from = e.Dir != null && e.Dir.Length >= 3 ? -new Vector3(e.Dir[0], e.Dir[1], e.Dir[2]) : p - center;
                            // Skipping leaves the previous winner in place, so a point exactly at
                            // a center falls back to the next-best entry or to world up.
                            if (from.sqrMagnitude < 1e-8f) continue;          // genau im Zentrum: keine Richtung
                            bestNear = near; bestFrom = from.normalized;
                            best = d;
                            // Clamped to 0..5, matching GravityOf.
                            amount = Mathf.Clamp(e.Amount, 0f, 5f);
                            // A missing walk value counts as walkable; only an explicit false
                            // disables it.
                            bestWalk = e.Walk != false;
                        }
                    }
            }
            // Zero depth everywhere means no planet applies, and the defaults from the start are
            // returned.
            if (best <= 0f) return false;
            walk = bestWalk;
            // Near-full depth snaps straight to the planet direction without interpolating.
            if (best >= 0.9999f) up = bestFrom;                        // voll drin: volle Ausrichtung
            else                                                       // am Rand anteilig zwischen Welt-oben und Planeten-oben
            {
                // Slerp between exactly opposite vectors has no unique axis, so a tiny forward
                // nudge picks one.
                if (Vector3.Dot(bestFrom, Vector3.up) < -0.9999f)
                    bestFrom = (bestFrom + Vector3.forward * 0.001f).normalized;   // Gegenrichtung: eindeutige Drehachse für Slerp
                // Depth drives the tilt; with planet up = world right and depth 0.5, up leans 45°
                // from world up.
                up = Vector3.Slerp(Vector3.up, bestFrom, best).normalized;
            }
            // With amount 2 at depth 0.5, strength = 1.5; at the rim it stays 1.
            strength = Mathf.Lerp(1f, amount, best);                   // am Rand normale Stärke, innen der Planeten-Betrag
            return true;
        }

        /// <summary>
        /// Mittelpunkt des maßgeblichen Planeten an einem Punkt (gleiche Auswahl wie
        /// <see cref="PlanetUp"/>); false außerhalb oder wenn der Eintrag eine feste Richtung hat.
        /// </summary>
        internal static bool PlanetCenter(Vector3 p, out Vector3 center)
        {
            // center stays zero when the method returns false.
            center = Vector3.zero;
            // aim records whether the current winner has no fixed direction.
            float best = 0f, bestNear = float.MaxValue; bool aim = false;
            foreach (ForgeEffectZone z in PlanetZones)
            {
                if (z == null || z.Effects == null) continue;
                Vector3 zp = z.transform.position;
                foreach (EffectSpec e in z.Effects)
                    if (e != null && e.Kind == "planet")
                    {
                        // Same center and depth rules as PlanetUp, so both methods pick the same
                        // entry.
                        Vector3 c = GravityCenter(z, e);
                        float d, near;
                        if (e.Radius.HasValue && e.Radius.Value > 0f)
                        {
                            float R = e.Radius.Value, dist = Vector3.Distance(p, zp), edge = EdgeOf(e);
                            if (dist >= R) continue;
                            // Same ramp as in PlanetUp; edge 0 gives full depth anywhere inside R.
                            d = edge <= 0.01f ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((R - dist) / edge));
                            near = Vector3.Distance(p, c) / R;
                        }
                        else
                        {
                            d = z.Depth(p, EdgeOf(e));
                            Vector3 ext = z.Bounds.extents;
                            // Same normalization as PlanetUp, kept at least 0.1.
                            near = Vector3.Distance(p, c) / Mathf.Max(0.1f, Mathf.Min(ext.x, Mathf.Min(ext.y, ext.z)));
                        }
                        // Unlike PlanetUp, a point exactly at a center does not skip the entry,
                        // because no direction is needed here.
                        if (d > best + 0.0001f || (d >= best - 0.0001f && d > 0f && near < bestNear)) { best = d; bestNear = near; center = c; aim = e.Dir == null || e.Dir.Length < 3; }
                    }
            }
            // A winning entry with a fixed direction yields false even though the point lies
            // inside it.
            return best > 0f && aim;     // nur Zentren ohne feste Richtung
        }

        /// <summary>Abstand zur nächsten Planeten-Mitte (unendlich ohne Planeten).</summary>
        internal static float NearestPlanetDistance(Vector3 p)
        {
            // Starts at infinity so the result is infinite when no planet entry exists.
            float d2 = float.PositiveInfinity;
            // Every planet entry counts, whether or not the point lies within its radius or zone.
            foreach (ForgeEffectZone z in PlanetZones)
            {
                if (z == null || z.Effects == null) continue;
                foreach (EffectSpec e in z.Effects)
                    if (e != null && e.Kind == "planet")
                        d2 = Mathf.Min(d2, Vector3.Distance(p, GravityCenter(z, e)));
            }
            // Returns a plain distance, not a squared one.
            return d2;
        }

        /// <summary>
        /// Clamped to 0..5; for example, amount 8 becomes 5. Through AutoJump, gravity 0.5 gives
        /// jump 2, gravity 5 gives 0.2, clamped up to 0.35, and gravity 0 gives 100, clamped to
        /// MaxJump.
        /// </summary>
        internal static float GravityOf(EffectSpec e) => Mathf.Clamp(e.Amount, 0f, 5f);

        /// <summary>Gesetztes `jump` auf 0..MaxJump geklemmt, sonst aus der Schwerkraft abgeleitet.</summary>
        internal static float JumpOf(EffectSpec e) =>
            e.Jump.HasValue ? Mathf.Clamp(e.Jump.Value, 0f, MaxJump) : AutoJump(GravityOf(e));

        /// <summary>Sprung-Faktor aus der Schwerkraft: 1/Schwerkraft, geklemmt auf 0,35..MaxJump.</summary>
        internal static float AutoJump(float gravity) =>
            Mathf.Clamp(1f / Mathf.Max(gravity, 0.01f), 0.35f, MaxJump);

        /// <summary>Fall- und Sprung-Faktor aller Schwerkraft-Zonen am Spieler (multipliziert,
        /// nach Tiefe gewichtet); einmal pro Physik-Takt berechnet.</summary>
        internal static bool GravityFor(Character c, out float fall, out float jump)
        {
            // Neutral factors are the output whenever the method returns false.
            fall = jump = 1f;
            // No gravity zones, no live character or paused motion all mean no modification.
            if (GravityZones.Count == 0 || c == null || c.data == null || c.data.dead || ForgeMotion.Paused) return false;
            // Repeated calls within the same physics step for the same character reuse the earlier
            // result, including calls from Update between two steps.
            if (_gravAt == Time.fixedTime && _gravFor == c)
            {
                fall = _gravFall;
                jump = _gravJump;
                return _gravAny;
            }
            bool any = false;
            // The character's center is the single sample point for all zones.
            Vector3 at = c.Center;
            // The team is looked up at most once per call, on the first entry that has a team
            // filter.
            int myTeam = TeamUnknown;
            foreach (ForgeEffectZone z in GravityZones)
            {
                // Zones are skipped before their entries are scanned unless the center is inside
                // them.
                if (z == null || z.Effects == null || !z.Inside(at)) continue;
                foreach (EffectSpec e in z.Effects)
                {
                    if (e == null || e.Kind != "gravity" || !ForMe(e, ref myTeam)) continue;
                    // Depth fades the entry from neutral at the rim to its full value in the core.
                    float d = z.Depth(at, EdgeOf(e));
                    if (d <= 0f) continue;
                    // Factors multiply across zones. For example, gravity 0.5 at full depth and
                    // gravity 2 at depth 0.5 give fall = 0.5 × 1.5 = 0.75.
                    fall *= Mathf.Lerp(1f, GravityOf(e), d);
                    // Same example for jump: JumpOf gives 2 and 0.5, so jump = 2 × lerp(1, 0.5,
                    // 0.5) = 2 × 0.75 = 1.5.
                    jump *= Mathf.Lerp(1f, JumpOf(e), d);
                    any = true;
                }
            }
            // The result is stored even when no zone applied, so a miss is cached too.
            _gravAt = Time.fixedTime;
            _gravFor = c;
            _gravFall = fall;
            _gravJump = jump;
            _gravAny = any;
            return any;
        }

        /// <summary>Gilt der Eintrag für das eigene Team? Ohne team-Angabe oder ohne Teams immer.</summary>
        private static bool ForMe(EffectSpec e, ref int myTeam)
        {
            // Entries without a team apply to everyone and never trigger the team lookup.
            if (!e.Team.HasValue) return true;
            // The lookup result is written back through ref, so later entries in the same loop
            // reuse it.
            if (myTeam == TeamUnknown)
                myTeam = ForgeTeamPlay.MapTeams ? ForgeTeamPlay.LocalTeam : NoTeamFilter;
            // Without map teams every entry applies; otherwise only entries whose team equals the
            // local team.
            return myTeam == NoTeamFilter || myTeam == e.Team.Value;
        }

        // ------------------------------------------------------------------

        internal const float MaxJump = 10f;         // Obergrenze des Sprung-Faktors

        /// <summary>
        /// Enabled zones only: added in OnEnable, removed in OnDisable; SyncAllPlanets walks this
        /// set.
        /// </summary>
        internal static readonly HashSet<ForgeEffectZone> Active = new HashSet<ForgeEffectZone>();

        /// <summary>
        /// Whether the local character counted as inside last frame; Enter and Leave fire on
        /// changes of this value.
        /// </summary>
        private bool _inside;
        /// <summary>
        /// Marks that this zone switched on infinite stamina, so Leave resets only what this zone
        /// set.
        /// </summary>
        private bool _setStamina;
        /// <summary>
        /// Same ownership rule for invincibility.
        /// </summary>
        private bool _setInvincible;

        // --- Höhen-Nebel ------------------------------------------
        private bool _setFog;
        /// <summary>
        /// Shader values captured on the first fog frame and written back when the fog is removed.
        /// </summary>
        private float _fog0, _fogHeight0, _fogSoften0;
        private Color _fogColor0;
        /// <summary>
        /// The fog entry last seen in Update; it stays set after leaving, so LateUpdate can still
        /// fade it out.
        /// </summary>
        private EffectSpec _fogEffect;
        /// <summary>
        /// Moves toward the camera's depth in the fog zone at a rate set by the entry's fade time.
        /// </summary>
        private float _fogWeight;                  // Vor-/Abblendung (0..1)
        internal ForgeFogVolume FogVolume;

        /// <summary>
        /// Property IDs are resolved once, so the per-frame shader calls avoid string lookups.
        /// </summary>
        private static readonly int HeightFogAmount = Shader.PropertyToID("HeightFogAmount");
        private static readonly int HeightFogHeight = Shader.PropertyToID("HeightFogHeight");
        private static readonly int DeepFogColor = Shader.PropertyToID("DeepFogColor");
        private static readonly int GloomSoften = Shader.PropertyToID("GloomSoften");

        /// <summary>
        /// Shared by all zones; keyed by the exact kind string.
        /// </summary>
        private static readonly Dictionary<string, (bool Ok, CharacterAfflictions.STATUSTYPE Type)> StatusCache =
            new Dictionary<string, (bool, CharacterAfflictions.STATUSTYPE)>(StringComparer.Ordinal);
        /// <summary>
        /// Enumerated once, so healall does not allocate an array every frame.
        /// </summary>
        private static readonly CharacterAfflictions.STATUSTYPE[] AllStatus =
            (CharacterAfflictions.STATUSTYPE[])Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE));
        /// <summary>
        /// Sentinel meaning the team has not been looked up yet in the current loop.
        /// </summary>
        private const int TeamUnknown = int.MinValue;     // Team-Filter: Team noch nicht gefragt
        /// <summary>
        /// Sentinel meaning teams are off, so every entry applies.
        /// </summary>
        private const int NoTeamFilter = int.MaxValue;     // keine Teams: jeder Eintrag gilt

        /// <summary>
        /// Registration order matters only in that the zone must be in Active before planet syncing
        /// runs elsewhere.
        /// </summary>
        private void OnEnable()
        {
            Active.Add(this);
            SyncHold();
            SyncGravity();
            SyncPlanet();
            ForgeDarkness.Ensure();
            // The launch preview is only ensured if a launch entry exists at enable time.
            if (FindEffect("launch") != null) ForgeLaunchPreview.Ensure();
        }

        /// <summary>
        /// Syncing every frame picks up runtime edits to Effects without re-enabling the zone.
        /// </summary>
        private void Update()
        {
            SyncHold();
            SyncGravity();
            SyncPlanet();
            ForgeFogVolume.Sync(this, FindEffect("fogvolume"));

            // A missing character or affliction component counts as leaving.
            var c = Character.localCharacter;
            if (c == null || c.data == null || c.refs == null || c.refs.afflictions == null)
            {
                // Leave(null) restores fog at once and touches no character flags.
                if (_inside) Leave(null);
                return;
            }
            // A dead character counts as outside, so death triggers Leave.
            bool now = Inside(c.Center) && !c.data.dead;
            // Während des Warpens wird die Zone nicht betreten.
            if (now && !_inside && c.warping) return;
            if (now && !_inside) Enter();
            else if (!now && _inside) Leave(c);
            _inside = now;
            if (!now) return;

            // Per-frame rates use deltaTime, so amounts are per second.
            float dt = Time.deltaTime;
            int myTeam = TeamUnknown;

            // Continuous effects run every frame while inside, in list order.
            foreach (var e in Effects)
            {
                if (e == null || !ForMe(e, ref myTeam)) continue;
                string k = e.Kind;
                // Any kind that names a status is handled here and never reaches the switch below.
                if (TryStatus(k, out var type))
                {
                    // Near-zero amounts are skipped; for example, amount 0.1 with dt 0.02 and
                    // depth 0.5 changes the status by 0.001 this frame.
                    if (Mathf.Abs(e.Amount) > 1e-6f)
                        c.refs.afflictions.AdjustStatus(type, e.Amount * dt * Depth(c.Center, EdgeOf(e)), false);
                }
                else switch (k)
                {
                    // The amount's sign is ignored, and only statuses currently above zero are
                    // reduced.
                    case "healall":  // jeden Status außer Gewicht abbauen
                        foreach (var t in AllStatus)
                            if (t != CharacterAfflictions.STATUSTYPE.Weight
                                && c.refs.afflictions.GetCurrentStatus(t) > 0f)
                                c.refs.afflictions.AdjustStatus(t, -Mathf.Abs(e.Amount) * dt * Depth(c.Center, EdgeOf(e)), false);
                        break;
                    // Infinite stamina is reasserted every frame and stamina also refills at 0.5
                    // per second.
                    case "stamina": c.infiniteStam = true; _setStamina = true; c.AddStamina(0.5f * dt); break;
                    // Called every frame while inside, in addition to the call from Enter.
                    case "respawn": ForgeCourse.EnterRespawn(); break;
                    // Only spectators are eliminated; other players are unaffected.
                    case "arena": if (MatchCombat.Watching) MatchCombat.Eliminate("Spielfeld – Zuschauer"); break;
                    // Set every frame, so other code clearing the flag is overridden while the
                    // character stays inside.
                    case "invincible": c.data.isInvincible = true; _setInvincible = true; break;
                    case "fog":
                        // Originals are captured only once per fog session, until LateUpdate or
                        // Leave resets _setFog.
                        if (!_setFog)
                        {
                            _fog0 = Shader.GetGlobalFloat(HeightFogAmount);
                            _fogHeight0 = Shader.GetGlobalFloat(HeightFogHeight);
                            _fogSoften0 = Shader.GetGlobalFloat(GloomSoften);
                            _fogColor0 = Shader.GetGlobalColor(DeepFogColor);
                            _setFog = true;
                        }
                        _fogEffect = e;   // angewendet und ausgeblendet in LateUpdate
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the first entry whose Kind matches exactly; later entries of the same kind are
        /// ignored by callers of this method.
        /// </summary>
        private EffectSpec FindEffect(string kind)
        {
            if (Effects != null)
                foreach (var e in Effects)
                    if (e != null && e.Kind == kind) return e;
            return null;
        }

        private void LateUpdate()
        {
            // Keeps running after the character leaves, until the fade has finished.
            if (!_setFog) return;   // blendet auch nach dem Verlassen noch aus
            var e = _fogEffect;
            // Fade time in seconds, 0.4 by default.
            float fade = e?.Fade ?? 0.4f;
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
            // The camera position decides the fog, falling back to the character and then to the
            // zone.
            Vector3 at = cam != null ? cam.transform.position
                       : Character.localCharacter != null ? Character.localCharacter.Center : transform.position;
            float target = e != null ? Depth(at, EdgeOf(e)) : 0f;
            // Unscaled time keeps fades running under time scaling; with fade 0.4 and 0.02 s
            // frames the weight moves 0.05 per frame, reaching full in 0.4 s.
            _fogWeight = fade <= 0.01f ? target
                : Mathf.MoveTowards(_fogWeight, target, Time.unscaledDeltaTime / fade);
            // Restoring waits until the weight has faded out and the camera is outside, so a
            // camera still inside keeps the fog.
            if (e == null || (_fogWeight <= 0f && target <= 0f))   // abgeblendet UND Blick draußen -> zurück
            {
                Shader.SetGlobalFloat(HeightFogAmount, _fog0);
                Shader.SetGlobalFloat(HeightFogHeight, _fogHeight0);
                Shader.SetGlobalFloat(GloomSoften, _fogSoften0);
                Shader.SetGlobalColor(DeepFogColor, _fogColor0);
                _setFog = false; _fogEffect = null; return;
            }
            // Easing the weight softens both ends of the blend.
            float w = Mathf.SmoothStep(0f, 1f, _fogWeight);
            var col = e.Color != null && e.Color.Length >= 3
                ? new Color(e.Color[0], e.Color[1], e.Color[2]) : new Color(0.50f, 0.48f, 0.55f);
            Shader.SetGlobalFloat(HeightFogAmount, Mathf.Lerp(_fog0, Mathf.Max(0f, e.Amount), w));
            // The fog height blends toward the top of the zone's bounds.
            Shader.SetGlobalFloat(HeightFogHeight, Mathf.Lerp(_fogHeight0, Bounds.max.y, w));
            Shader.SetGlobalFloat(GloomSoften, Mathf.Lerp(_fogSoften0, 0.5f, w));
            Shader.SetGlobalColor(DeepFogColor, Color.Lerp(_fogColor0, col, w));
        }

        private void Enter()
        {
            // Bounds are computed once for all entries.
            var b = Bounds;
            // Half a metre above the bottom center of the bounds; start and checkpoint entries
            // receive this position.
            var foot = new Vector3(b.center.x, b.min.y + 0.5f, b.center.z);
            // Team lookup is shared across the entry loop, as in Update.
            int myTeam = TeamUnknown;
            foreach (var e in Effects)
            {
                if (e == null || !ForMe(e, ref myTeam)) continue;
                switch (e.Kind)
                {
                    case "hit":
                    {
                        Character c = Character.localCharacter;
                        if (c == null || e.Hit == null || ForgeMotion.Paused) break;
                        // The default pushes away from the zone center.
                        Vector3 dir = e.Dir != null && e.Dir.Length >= 3 ? new Vector3(e.Dir[0], e.Dir[1], e.Dir[2]) : c.Center - b.center;
                        // Flattened so a hit is always horizontal.
                        dir.y = 0;
                        // A vertical or zero direction falls back to the zone's forward axis.
                        dir = dir.sqrMagnitude < 0.0001f ? transform.forward : dir.normalized;
                        ForgeHit.Apply(c, e.Hit, dir, c.Center, 1f);
                        break;
                    }
                    case "launch":
                    {
                        Character c = Character.localCharacter;
                        // Skipped while paused or when the entry's condition fails.
                        if (c == null || ForgeMotion.Paused || !LaunchAllowed(e.If)) break;
                        AbilityDef a = ForgeLaunch.ToAbility(e.Launch, false);
                        // The zone direction is scaled by the ability's force.
                        ForgeLaunch.FireLocal(c, ForgeLaunch.ZoneDirection(e) * a.Force, a);
                        break;
                    }
                    // The HUD is ensured before the course starts; the entry's amount is passed
                    // through unchanged.
                    case "start": ForgeHud.Ensure(); ForgeCourse.EnterStart(foot, e.Amount); break;
                    // The checkpoint index is rounded; for example, 2.6 becomes checkpoint 3.
                    case "checkpoint": ForgeCourse.EnterCheckpoint(foot, Mathf.RoundToInt(e.Amount)); break;
                    case "respawn": ForgeCourse.EnterRespawn(); break;
                    case "finish": ForgeCourse.EnterFinish(); break;
                    // The zone's Label serves as the elimination reason.
                    case "eliminate": MatchCombat.Eliminate(Label); break;
                    case "extract": MatchRoles.LocalEnterExtract(); break;
                    case "trigger":
                    {
                        var mgr0 = NpcManager.Instance;
                        // Triggers require a running NPC manager; otherwise entering does nothing
                        // for this entry.
                        if (mgr0 == null || !mgr0.Running) break;
                        Vector3 tp = transform.position;
                        // The key combines label, rounded position and entry index, so moving the
                        // zone or reordering Effects produces a different once-key.
                        string key = string.Format("einmal:zone#{0}@{1},{2},{3}#{4}",
                            Label, Mathf.RoundToInt(tp.x), Mathf.RoundToInt(tp.y), Mathf.RoundToInt(tp.z),
                            Effects.IndexOf(e));
                        // An entry marked once stops here after its flag has been set.
                        if (e.Once == true && NpcManager.FlagOn(key)) break;
                        if (!mgr0.Check(e.If)) break;
                        // The flag is only set after the condition has passed, and before the
                        // actions run.
                        if (e.Once == true) mgr0.RunAction("flag:" + key, null);   // als erledigt merken
                        mgr0.RunActions(e.Actions);
                        // Both language variants of the message are passed to the UI.
                        ForgeInteractUi.Say(e.Say, e.SayEn, false);
                        break;
                    }
                }
            }
        }

        /// <summary>Bedingung für Zonen-Abschüsse: ohne Bedingung immer gültig; sonst über den
        /// laufenden NpcManager, ersatzweise über Flaggen.</summary>
        internal static bool LaunchAllowed(string cond)
        {
            // Blank or whitespace conditions always allow the launch.
            if (string.IsNullOrWhiteSpace(cond)) return true;
            NpcManager mgr = NpcManager.Instance;
            // The NPC manager is used only while it runs; otherwise flags alone decide.
            return mgr != null && mgr.Running ? mgr.Check(cond) : ForgeFlagGate.Check(cond);
        }

        /// <summary>Planeten-Schwerkraft und Schub im festen Physik-Takt.</summary>
        private void FixedUpdate()
        {
            // Only zones currently registered as planets drive the gravity bodies, whether or not
            // the character is inside.
            if (_planetRegistered)
                ForgeGravityBodies.Tick();

            // Push requires that Update has already marked the character inside.
            if (!_inside || Effects == null || ForgeMotion.Paused) return;
            Character c = Character.localCharacter;
            // Forces need the ragdoll part list, so characters without one are skipped.
            if (c == null || c.data == null || c.data.dead || c.refs?.ragdoll?.partList == null) return;
            int myTeam = TeamUnknown;

            foreach (var e in Effects)
            {
                // Only push entries with a non-negligible amount that apply to the local team are
                // processed.
                if (e == null || e.Kind != "push" || Mathf.Abs(e.Amount) < 0.0001f || !ForMe(e, ref myTeam)) continue;
                // The default direction is straight up.
                Vector3 dir = e.Dir != null && e.Dir.Length >= 3 ? new Vector3(e.Dir[0], e.Dir[1], e.Dir[2]) : Vector3.up;
                // A zero-length direction cannot be normalized and is skipped.
                if (dir.sqrMagnitude < 1e-6f) continue;
                // Acceleration mode ignores mass, so every part gets the same acceleration; amount
                // 20 at depth 0.5 gives 10 m/s².
                Vector3 f = dir.normalized * e.Amount * Depth(c.Center, EdgeOf(e));
                // Applying to every ragdoll part moves the body as a whole instead of pulling one
                // limb.
                foreach (var part in c.refs.ragdoll.partList)
                    if (part != null && part.Rig != null)
                        part.Rig.AddForce(f, ForceMode.Acceleration);
            }
        }

        private void Leave(Character c)
        {
            // Only flags this zone set are reset, and only on a present character.
            if (_setStamina && c != null) c.infiniteStam = false;
            if (_setInvincible && c != null && c.data != null && !EditorMode.Active)   // im Editor bleibt der Schutz bestehen
                c.data.isInvincible = false;
            // With a character and an enabled zone, LateUpdate handles the fade; otherwise no
            // LateUpdate will run for the fog, so the originals are written back immediately.
            if (_setFog && (c == null || !isActiveAndEnabled)) // sonst blendet LateUpdate aus
            {
                Shader.SetGlobalFloat(HeightFogAmount, _fog0);
                Shader.SetGlobalFloat(HeightFogHeight, _fogHeight0);
                Shader.SetGlobalFloat(GloomSoften, _fogSoften0);
                Shader.SetGlobalColor(DeepFogColor, _fogColor0);
                _setFog = false;
                _fogEffect = null;
                // Resetting the weight means the next fog session fades in from zero.
                _fogWeight = 0f;
            }
            // Ownership marks are cleared together, so a later Leave does nothing to the
            // character.
            _setStamina = _setInvincible = false;
            // Set here too, so callers other than Update leave a consistent state.
            _inside = false;
        }

        private void OnDisable()
        {
            // Removing from Active first keeps SyncAllPlanets from touching a disabled zone.
            Active.Remove(this);
            // Unregisters directly instead of through SyncHold, because HoldNeed may still want
            // the hold.
            if (_holdRegistered) ForgeKingOfTheHill.Unregister(this);
            _holdRegistered = false;
            // Clearing the mirror flags lets the next OnEnable re-register through the Sync
            // methods.
            GravityZones.Remove(this);
            _gravityRegistered = false;
            // Planet bodies are restored only when this removal empties the set.
            if (_planetRegistered && PlanetZones.Remove(this) && PlanetZones.Count == 0)
                ForgeGravityBodies.RestoreAll();     // letzte Planeten-Zone weg
            _planetRegistered = false;
            // The zone is disabled at this point, so Leave restores any fog immediately.
            if (_inside || _setFog) Leave(Character.localCharacter);
        }

        private void OnDestroy()
        {
            // Restores character flags and fog if they are still held when the zone is destroyed.
            if (_inside || _setFog) Leave(Character.localCharacter);
        }
    }
}
