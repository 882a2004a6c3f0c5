/*
 * Records the original world pose of every segment root, a pivot for each segment and the first
 * fog spheres in static lists, then moves whole segments by the offset and yaw stored in the map.
 * RememberOriginals must run first: it fills Roots, Pivots and Fogs and sets the flag that Apply
 * and the fog entry points check before doing anything. Apply resets each root to its remembered
 * pose before turning it around its pivot and adding the offset, so repeated calls do not add up;
 * it then repositions the fog spheres and refreshes the fog handler. Place and Unplace convert
 * single points between original and moved positions by the same rule, and Corners, Contains and
 * FitFogRadius reuse the root-local boxes measured when the roots were remembered. Forget clears
 * all of this state, registered copies included.
 */
namespace LorviNex.Build {
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using LorviNex.Format;
using LorviNex.Generation;

/// <summary>
/// Versetzt ganze Segmente samt allem, was an ihrer Wurzel hängt, statt nur einzelner Einsatzstellen.
///
/// Jedes Segment steckt als Wurzelobjekt in der Szene. Eine Veränderung trägt genau zwei Angaben,
/// beide relativ zum *ursprünglichen* Ort des Segments: einen Schub und eine Drehung um den
/// Drehpunkt (das Lagerfeuer). Orte werden mit <see cref="Place"/> und <see cref="Unplace"/>
/// zwischen ursprünglicher und versetzter Lage umgerechnet; die Nebelkugel des Segments
/// fährt mit (<see cref="ApplyFog"/>).
/// </summary>
internal static class SegmentPlacer {
    /// <summary>
    /// Every remembered segment root with its original pose; one slot can own several roots, since
    /// both segment lists of the handler and registered copies add entries here.
    /// </summary>
    private static readonly List<RootInfo> Roots = new List<RootInfo>();
    /// <summary>
    /// Original pivot per slot in world space; the value is null when FindPivot found no root for
    /// the slot.
    /// </summary>
    private static readonly Dictionary<int, Vector3?> Pivots = new Dictionary<int, Vector3?>();
    /// <summary>
    /// Fog spheres as found by RememberFog, at most one per base slot, each keeping its starting
    /// values so ApplyFog can begin from them every time.
    /// </summary>
    private static readonly List<FogInfo> Fogs = new List<FogInfo>();

    /// <summary>
    /// Pos and Rot are the root's original world pose; Local is the collision box measured relative
    /// to Pos and turned back by Rot, and it is only meaningful when HasBounds is true.
    /// </summary>
    internal sealed class RootInfo {
        internal Transform Root;
        internal int Slot;
        internal Vector3 Pos;
        internal Quaternion Rot;
        internal Bounds Local;
        internal bool HasBounds;
    }

    /// <summary>Die ursprüngliche Nebelkugel eines Segments.</summary>
    internal sealed class FogInfo {
        /// <summary>
        /// These fields copy the sphere's values at the moment it was remembered, so every ApplyFog
        /// rewrites the sphere from them rather than from values it applied earlier.
        /// </summary>
        internal FogSphereOrigin Origin;
        internal int Slot;
        internal Vector3 Pos;
        internal Quaternion Rot;
        internal float Size, Height, Forward;
        internal bool Disabled;
    }

    /// <summary>
    /// Slots 0 to 4 are the base segments; every slot from 5 on is a copy, found in CopyKeys and
    /// CopyBase at index slot minus 5.
    /// </summary>
    internal const int BaseSlots = 5;

    /// <summary>Die fünf Grundsegmente und alle Kopien.</summary>
    internal static int SlotCount => BaseSlots + CopyKeys.Count;
    /// <summary>
    /// CopyKeys and CopyBase run in parallel: entry i belongs to slot BaseSlots + i and holds that
    /// copy's name and its base slot.
    /// </summary>
    internal static readonly List<string> CopyKeys = new List<string>();
    internal static readonly List<int> CopyBase = new List<int>();
    private static bool _remembered;

    /// <summary>Das Grundsegment, von dem eine Kopie stammt; -1, wenn unbekannt.</summary>
    internal static int BaseSlotOf(int slot) =>
        slot >= BaseSlots ? (slot - BaseSlots < CopyBase.Count ? CopyBase[slot - BaseSlots] : -1) : slot;

    internal static bool IsCopy(int slot) => slot >= BaseSlots;

    /// <summary>
    /// Copies are named by their key; a copy slot past the registered list gets "Kopie" plus its
    /// number, for example slot 9 with no copies gives Kopie9. This name is also the key into the
    /// map's SegmentMoves, Fog and Segments dictionaries.
    /// </summary>
    internal static string Name(int slot) =>
        slot >= BaseSlots ? (slot - BaseSlots < CopyKeys.Count ? CopyKeys[slot - BaseSlots] : "Kopie" + slot)
                          : NativeStripper.SegmentName(slot);

    /// <summary>
    /// One colour per base slot; a slot whose base is unknown falls back to white.
    /// </summary>
    internal static readonly Color[] Colors = {
        new Color(0.96f, 0.84f, 0.42f), new Color(0.38f, 0.85f, 0.42f),
        new Color(0.62f, 0.86f, 1f), new Color(1f, 0.52f, 0.26f), new Color(0.8f, 0.52f, 1f),
    };
    internal static Color ColorOf(int slot) {
        int b = BaseSlotOf(slot);
        Color c = b >= 0 && b < Colors.Length ? Colors[b] : Color.white;
        if (!IsCopy(slot)) return c;
        int n = 1;                                     // i-te Kopie desselben Grundsegments, aufgehellt
        for (int i = 0; i < slot - BaseSlots; i++) if (CopyBase[i] == b) n++;
        // For example with CopyBase [2, 2], slot 5 counts n = 1 and mixes 35 % white into base
        // colour 2, while slot 6 counts n = 2 and mixes 35 % of the pink tone instead.
        return Color.Lerp(c, n % 2 == 1 ? Color.white : new Color(1f, 0.6f, 0.9f), 0.35f);
    }

    internal static bool TakeUnassigned = true;

    /// <summary>
    /// Compares case-insensitively against the names of base and copy slots alike; the first match
    /// wins, otherwise -1.
    /// </summary>
    internal static int SlotOfName(string name) {
        for (int i = 0; i < SlotCount; i++)
            if (string.Equals(Name(i), name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>
    /// Returns null both for a slot that was never recorded and for one where FindPivot stored
    /// null.
    /// </summary>
    private static Vector3? Pivot(int slot) => Pivots.TryGetValue(slot, out Vector3? v) ? v : null;

    /// <summary>
    /// Only spheres whose component still exists are found; a destroyed origin makes its slot look
    /// as if it had no fog.
    /// </summary>
    internal static FogInfo FogOf(int slot) {
        foreach (FogInfo f in Fogs) if (f.Slot == slot && f.Origin != null) return f;
        return null;
    }

    /// <summary>
    /// Lets a picked transform be matched to the segment whose fog sphere it is.
    /// </summary>
    internal static int FogSlotOf(Transform t) {
        foreach (FogInfo f in Fogs) if (f.Origin != null && f.Origin.transform == t) return f.Slot;
        return -1;
    }

    /// <summary>
    /// Takes the spheres under the root of the first fog handler found, or without a handler all
    /// spheres in the order MarkerOverrides.Sorted returns; the first five become slots 0 to 4 by
    /// their position in that array, so the array order decides which segment owns which sphere.
    /// </summary>
    private static void RememberFog() {
        Fogs.Clear();
        OrbFogHandler handler = UnityEngine.Object.FindObjectsByType<OrbFogHandler>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();
        FogSphereOrigin[] origins = handler != null
            ? handler.transform.root.GetComponentsInChildren<FogSphereOrigin>(true)
            : MarkerOverrides.Sorted(UnityEngine.Object.FindObjectsByType<FogSphereOrigin>(FindObjectsInactive.Include, FindObjectsSortMode.None)).ToArray();
        for (int i = 0; i < origins.Length && i < BaseSlots; i++) {
            FogSphereOrigin o = origins[i];
            Fogs.Add(new FogInfo { Origin = o, Slot = i, Pos = o.transform.position, Rot = o.transform.rotation,
                Size = o.size, Height = o.moveOnHeight, Forward = o.moveOnForward, Disabled = o.disableFog });
        }
        Plugin.Trace("[Forge] Nebelursprünge: " + string.Join(", ", Fogs.Select(f => $"{Name(f.Slot)}={f.Origin.name} r{f.Size:0}{(f.Disabled ? " aus" : "")}")));
    }

    /// <summary>Setzt Größe und Höhen der Nebelkugeln neu, ohne sie zu verschieben.</summary>
    internal static void ApplyFogSettings(PeakMap map) { if (_remembered) ApplyFog(map, true); }

    /// <summary>Setzt die Nebelkugeln an den gewählten Ort und wendet die Nebelangaben an.</summary>
    internal static void ApplyFogPlacement(PeakMap map) { if (_remembered) ApplyFog(map); }

    /// <summary>
    /// Starts each sphere from its remembered values, applies the segment move, then lets the map's
    /// fog entry for the segment override the result; keepPosition leaves the transform untouched
    /// and only rewrites size, thresholds and the off flag.
    /// </summary>
    private static void ApplyFog(PeakMap map, bool keepPosition = false) {
        foreach (FogInfo f in Fogs) {
            if (f.Origin == null) continue;
            var (offset, yaw) = MoveOf(map, f.Slot);
            // Without a pivot the sphere's own original position is the centre, so Place only
            // shifts it and the yaw merely turns it in place.
            Vector3 pivot = Pivot(f.Slot) ?? f.Pos;
            // Same thresholds as IsMoved: an offset shorter than 0.001 and a yaw under 0.001
            // degrees count as unmoved.
            bool placed = offset.sqrMagnitude > 1e-6f || Mathf.Abs(yaw) > 0.001f;

            if (!keepPosition) f.Origin.transform.SetPositionAndRotation(
                placed ? Place(pivot, offset, yaw, f.Pos) : f.Pos,
                placed ? Quaternion.Euler(0, yaw, 0) * f.Rot : f.Rot);
            f.Origin.size = f.Size;
            // The height threshold follows the vertical shift, for example a remembered 200 with
            // offset.y 15 becomes 215.
            f.Origin.moveOnHeight = f.Height + (placed ? offset.y : 0);
            f.Origin.moveOnForward = placed && Mathf.Abs(yaw) > 0.001f ? -1000000f : f.Forward + (placed ? offset.z : 0);   // gedreht: Nebel zieht NICHT mit der Spitze
            f.Origin.disableFog = f.Disabled;

            // The fog entry is looked up by segment name; a missing map, base or dictionary leaves
            // spec null and the moved values stand.
            FogSpec spec = null; map?.Base?.Fog?.TryGetValue(Name(f.Slot), out spec);
            // Nackt ohne Nebel-Angabe heißt: aus.
            if (NakedDefault(map, f.Slot, spec)) spec = new FogSpec { Enabled = false };
            if (spec != null) {
                // Switching off also pushes size and both thresholds to 100000, which FogState
                // reports as off because it treats a size of 50000 or more as off.
                if (spec.Enabled == false) {
                    f.Origin.disableFog = true;
                    f.Origin.size = 100000f;
                    f.Origin.moveOnHeight = 100000f;
                    f.Origin.moveOnForward = 100000f;
                } else {
                    // A sphere that was off when remembered and is switched on by the map gets a
                    // radius of 750 and a height threshold 30 below the moved pivot, for example
                    // pivot y 100 with offset.y 20 gives 90.
                    if (spec.Enabled == true && f.Disabled) {                          // ursprünglich abgeschalteter Nebel: eigene Kugel
                        f.Origin.disableFog = false;
                        f.Origin.size = 750f;
                        f.Origin.moveOnHeight = pivot.y + offset.y - 30f;
                        f.Origin.moveOnForward = -1000000f;
                    }
                    // Explicit values from the map win over everything above; the size is kept at
                    // no less than 60.
                    if (spec.Size.HasValue) f.Origin.size = Mathf.Max(60f, spec.Size.Value);
                    if (spec.MoveOnHeight.HasValue) f.Origin.moveOnHeight = spec.MoveOnHeight.Value;
                    if (spec.MoveOnForward.HasValue) f.Origin.moveOnForward = spec.MoveOnForward.Value;
                }
            }
        }
        // Evaluated after all spheres are written, because NoSegmentWantsFog reads their current
        // disableFog.
        NoFogAtAll = NoSegmentWantsFog(map);
        RefreshFogHandler();
    }

    /// <summary>Liest die aktuelle Kugel am Handler neu ein.</summary>
    internal static void RefreshFogHandler() {
        // Nothing is re-read without a handler, or when the handler's currentID, used here as a
        // slot number, has no remembered sphere.
        OrbFogHandler handler = UnityEngine.Object.FindObjectsByType<OrbFogHandler>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();
        if (handler == null) return;
        // The global no-fog flag is handed over before the current sphere is read in again.
        ForgeFogOff.Ensure(handler, NoFogAtAll);
        FogInfo now = FogOf(handler.currentID);
        if (now?.Origin == null) return;
        try {
            handler.InitNewSphere(now.Origin);
            if (now.Origin.disableFog) { handler.hasArrived = true; handler.isMoving = false; }
            SetSpheres(handler, !now.Origin.disableFog);
            Plugin.Trace($"[Forge] Nebel-Handler neu gelesen: Segment {Name(now.Slot)}, Radius {now.Origin.size:0}{(now.Origin.disableFog ? " (aus)" : "")}.");
        } catch (Exception e) {
            // While a build is running the handler may not be ready yet, so a failure is only
            // traced then and logged as a warning otherwise.
            if (RuntimeGenerator.InBuild)
                Plugin.Trace("[Forge] Nebel-Handler noch nicht bereit (Aufbau läuft): " + e.Message);
            else
                Plugin.Log.LogWarning("[Forge] Nebel-Handler: " + e.Message);
        }
    }

    // ---------- Nebelkugeln je Segment ----------

    /// <summary>Kein einziges Segment soll Nebel tragen.</summary>
    internal static bool NoFogAtAll;

    /// <summary>
    /// Turning off sets the global shader values FogEnabled to 0 and _FogSphereSize very large;
    /// turning on does nothing beyond the Ensure call.
    /// </summary>
    private static void SetSpheres(OrbFogHandler handler, bool on) {
        ForgeFogOff.Ensure(handler, NoFogAtAll);
        if (on) return;
        Shader.SetGlobalFloat("FogEnabled", 0f);                 // Nebel soll aus sein
        Shader.SetGlobalFloat("_FogSphereSize", 9999999f);
    }

    // ---------- Rahmen ----------

    internal static float? FitFogRadius(PeakMap map, int baseSlot, float margin = 40) {
        FogInfo u = FogOf(baseSlot);                                  // die Kugel an ihrem aktuellen Ort
        if (u?.Origin == null) return null;
        Vector3 c = u.Origin.transform.position;
        float far = 0;
        foreach (int s in SegmentChain.Stations(baseSlot))
            foreach (Vector3[] cs in Corners(s))
                foreach (Vector3 p in cs) far = Mathf.Max(far, Vector3.Distance(c, p));
        // The radius reaches the farthest box corner of every station in the chain from the
        // sphere's current centre, plus margin, rounded up to tens: a farthest corner at 512 with
        // margin 40 gives ceil(55.2) * 10 = 560. Null when no corner was found.
        return far <= 0 ? (float?)null : Mathf.Ceil((far + margin) / 10f) * 10f;
    }

    /// <summary>Der aktuelle Zustand der Nebelkugel eines Segments: an, Größe, Höhe, Vorlauf.</summary>
    internal static (bool on, float size, float height, float forward)? FogState(int slot) {
        // On means not disabled and size below 50000, so the 100000 radius ApplyFog uses for
        // switched-off fog reads as off.
        FogInfo f = FogOf(slot);
        return f == null ? ((bool, float, float, float)?)null : (!f.Origin.disableFog && f.Origin.size < 50000f, f.Origin.size,
            f.Origin.moveOnHeight, f.Origin.moveOnForward);
    }

    /// <summary>Ein nacktes Grundsegment ohne eigene Nebelangabe bekommt keinen Nebel.</summary>
    private static bool NakedDefault(PeakMap map, int slot, FogSpec spec) =>
        map?.Base != null && slot >= 0 && slot < BaseSlots
        && NativeStripper.IsNaked(SegmentChain.ModeOf(map.Base, Name(slot)))
        && (spec == null || (spec.Enabled == null && spec.Size == null && spec.MoveOnHeight == null && spec.MoveOnForward == null));

    /// <summary>
    /// True only when each base segment is either set to "off" in Segments, switched off in Fog,
    /// naked without a fog entry, or has its sphere disabled now without the map explicitly
    /// enabling it; without a map base the answer is false.
    /// </summary>
    private static bool NoSegmentWantsFog(PeakMap map) {
        if (map?.Base == null) return false;
        for (int s = 0; s < BaseSlots; s++) {
            string n = Name(s);
            string m = null;
            map.Base.Segments?.TryGetValue(n, out m);
            if (string.Equals(m, "off", StringComparison.OrdinalIgnoreCase)) continue;             // abgeschaltetes Segment
            FogSpec f = null;
            map.Base.Fog?.TryGetValue(n, out f);
            FogInfo info = FogOf(s);
            if (f?.Enabled == false || NakedDefault(map, s, f) || (f?.Enabled != true && info?.Origin != null && info.Origin.disableFog)) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Carries the eight corners of a local box into world space and then into the root frame
    /// (relative to root, turned back by inv), and merges their box into all; a box of near-zero
    /// size or wider than 1200 on any axis is skipped and returns false.
    /// </summary>
    private static bool TakeBox(Transform t, Bounds m, ref Bounds all, ref bool any, Vector3 root, Quaternion inv) {
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++) {
            // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z, so i = 5 (binary 101) is max x,
            // min y, max z.
            Vector3 p = new Vector3((i & 1) == 0 ? m.min.x : m.max.x, (i & 2) == 0 ? m.min.y : m.max.y, (i & 4) == 0 ? m.min.z : m.max.z);
            corners[i] = inv * (t.TransformPoint(p) - root);
        }
        Bounds b = new Bounds(corners[0], Vector3.zero);
        for (int i = 1; i < 8; i++) b.Encapsulate(corners[i]);
        if (b.size.sqrMagnitude < 0.0001f || b.size.x > 1200 || b.size.y > 1200 || b.size.z > 1200) return false;
        if (!any) { all = b; any = true; } else all.Encapsulate(b);
        return true;
    }

    /// <summary>
    /// Same as TakeBox for a box already given in world space, such as Collider.bounds or
    /// Renderer.bounds; because that box is world-aligned, the result can be looser than the
    /// object.
    /// </summary>
    private static bool TakeWorld(Bounds s, ref Bounds all, ref bool any, Vector3 root, Quaternion inv) {
        Bounds b = default;
        for (int i = 0; i < 8; i++) {
            Vector3 w = new Vector3((i & 1) == 0 ? s.min.x : s.max.x, (i & 2) == 0 ? s.min.y : s.max.y, (i & 4) == 0 ? s.min.z : s.max.z);
            Vector3 c = inv * (w - root);
            if (i == 0) b = new Bounds(c, Vector3.zero); else b.Encapsulate(c);
        }
        if (b.size.sqrMagnitude < 0.0001f || b.size.x > 1200 || b.size.y > 1200 || b.size.z > 1200) return false;
        if (!any) { all = b; any = true; } else all.Encapsulate(b);
        return true;
    }

    /// <summary>
    /// Measures a root by its solid colliders on the Terrain or Map layers, skipping triggers and
    /// any collider whose own or parent name matches the decor pattern; only when no collider
    /// yields a box are renderers used, minus particle renderers and decor names.
    /// </summary>
    private static void ComputeLocalBounds(RootInfo info) {
        Bounds all = default;
        var inv = Quaternion.Inverse(info.Rot);
        bool any = false;
        int field = LayerMask.GetMask("Terrain", "Map");
        var decorNames = new Regex(@"fog|sky|water|ocean|sea|blocker|bounds|cloud|volume|wall_next|wall_prev|fogwall|gloomwall|invis", RegexOptions.IgnoreCase);
        foreach (var col in info.Root.GetComponentsInChildren<Collider>(true)) {
            if (col.isTrigger) continue;
            if ((field & (1 << col.gameObject.layer)) == 0) continue;
            if (decorNames.IsMatch(col.name)) continue;
            if (col.transform.parent != null && decorNames.IsMatch(col.transform.parent.name)) continue;
            // Mesh and box colliders contribute their local shape for a tighter box; every other
            // collider contributes its world bounds.
            if (col is MeshCollider mc && mc.sharedMesh != null) { TakeBox(mc.transform, mc.sharedMesh.bounds, ref all, ref any, info.Pos, inv); continue; }
            else if (col is BoxCollider bc) { TakeBox(bc.transform, new Bounds(bc.center, bc.size), ref all, ref any, info.Pos, inv); continue; }
            TakeWorld(col.bounds, ref all, ref any, info.Pos, inv);
        }
        if (!any) {
            foreach (var r in info.Root.GetComponentsInChildren<Renderer>(true)) {
                if (r.GetType().Name == "ParticleSystemRenderer" || decorNames.IsMatch(r.name)) continue;
                var mf = r.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null) TakeBox(r.transform, mf.sharedMesh.bounds, ref all, ref any, info.Pos, inv);
                else TakeWorld(r.bounds, ref all, ref any, info.Pos, inv);
            }
        }
        info.Local = all;
        info.HasBounds = any;
    }

    /// <summary>
    /// Adds the copy as the next free slot and records its current pose as the original, so the
    /// copy has to stand at its starting place when it is registered.
    /// </summary>
    internal static int RegisterCopy(Transform root, int baseSlot, string key) {
        int slot = SlotCount;
        CopyKeys.Add(key); CopyBase.Add(baseSlot);
        var info = new RootInfo { Root = root, Slot = slot, Pos = root.position, Rot = root.rotation };
        ComputeLocalBounds(info);
        Roots.Add(info);
        // Drehpunkt: das Lagerfeuer der Kopie, sonst das des Grundsegments.
        Campfire fire = root.GetComponentsInChildren<Campfire>(true).OrderBy(c => MarkerOverrides.PathOf(c.transform)).FirstOrDefault();
        // The base segment's pivot may itself be null, which leaves the copy without a pivot.
        Pivots[slot] = fire != null ? fire.transform.position : Pivot(baseSlot);
        return slot;
    }

    /// <summary>Der Drehpunkt eines Segments: am liebsten das Lagerfeuer einer Wurzel, deren Biom dem
    /// gewählten entspricht; fehlt eines, der Spawnpunkt, sonst die Mitte der Umgrenzung oder die Wurzel.</summary>
    private static Vector3? FindPivot(int slot, MapHandler h, BaseSpec settings) {
        var mine = Roots.Where(r => r.Slot == slot).ToList();
        if (mine.Count == 0) return null;
        // The wanted biome is taken from settings.Biomes at the slot's index; missing settings or
        // a short array leave it null, which then matches roots that have no Biome parent.
        string wanted = settings?.Biomes != null && slot < settings.Biomes.Length ? settings.Biomes[slot] : null;
        var matching = mine.Where(r => BiomeNameOf(r.Root) == wanted).ToList();
        if (matching.Count == 0) matching = mine;                  // keine passende Variante: alle Wurzeln
        // Roots are tried in MarkerOverrides.PathOf order, and within a root the first campfire in
        // path order is used.
        foreach (RootInfo r in matching.OrderBy(r => MarkerOverrides.PathOf(r.Root))) {
            Campfire fire = r.Root.GetComponentsInChildren<Campfire>(true).OrderBy(c => MarkerOverrides.PathOf(c.transform)).FirstOrDefault();
            if (fire != null) return fire.transform.position;
        }
        // Next comes the reconnect spawn of the handler's segment at the same index.
        if (h.segments != null && slot < h.segments.Length) {
            Transform sp = h.segments[slot]?.reconnectSpawnPos;
            if (sp != null) return sp.position;
        }
        RootInfo first = matching.FirstOrDefault(r => r.HasBounds);
        // Last resort: the centre of the first measured root carried back to world space,
        // otherwise the first root's own position.
        return first != null ? first.Pos + first.Rot * first.Local.center : matching[0].Pos;
    }

    /// <summary>Der Biomtyp des Biome-Containers über einer Wurzel.</summary>
    internal static string BiomeNameOf(Transform root) =>
        root != null && root.GetComponentInParent<Biome>(true) is Biome b ? b.biomeType.ToString() : null;

    // ---------- Versatz ----------

    internal static (Vector3 offset, float yaw) MoveOf(PeakMap map, int slot) {
        // A missing entry gives zero offset and zero yaw; an offset array with fewer than three
        // values counts as no offset.
        if (map?.Base?.SegmentMoves == null || !map.Base.SegmentMoves.TryGetValue(Name(slot), out var m) || m == null)
            return (Vector3.zero, 0f);
        Vector3 o = m.Offset != null && m.Offset.Length >= 3 ? new Vector3(m.Offset[0], m.Offset[1], m.Offset[2]) : Vector3.zero;
        return (o, m.Yaw);
    }

    internal static bool IsMoved(PeakMap map, int slot) {
        var (o, y) = MoveOf(map, slot);
        return o.sqrMagnitude > 1e-6f || Mathf.Abs(y) > 0.001f;
    }

    /// <summary>Schreibt Schub und Drehung eines Segments in die Karte, auf Hundertstel gerundet;
    /// ohne Schub und Drehung wird der Eintrag entfernt.</summary>
    internal static void Set(PeakMap map, int slot, Vector3 offset, float yaw) {
        if (map?.Base == null) return;
        if (map.Base.SegmentMoves == null) map.Base.SegmentMoves = new Dictionary<string, SegmentMove>();
        // Yaw is wrapped into 0 to 360 and values above 359.95 snap to 0, so -90 is stored as 270
        // and 359.97 as 0; rounding to hundredths follows below.
        yaw = Mathf.Repeat(yaw, 360f);
        if (yaw > 359.95f) yaw = 0f;
        float R(float v) => Mathf.Round(v * 100f) / 100f;
        // Removing the entry instead of storing zeros keeps unmoved segments out of the map.
        if (offset.sqrMagnitude < 1e-6f && Mathf.Abs(yaw) < 0.001f) { map.Base.SegmentMoves.Remove(Name(slot)); return; }
        map.Base.SegmentMoves[Name(slot)] = new SegmentMove { Offset = new[] { R(offset.x), R(offset.y), R(offset.z) }, Yaw = R(yaw) };
    }

    // ---------- Drehpunkt und Umrechnung ----------

    /// <summary>Der ursprüngliche Drehpunkt eines Segments in Weltkoordinaten.</summary>
    internal static Vector3? PivotOriginal(int slot) => slot < 0 || slot >= SlotCount ? null : Pivot(slot);

    /// <summary>
    /// Only the offset is applied, since the pivot is the centre of the turn and yaw leaves it
    /// where it is.
    /// </summary>
    internal static Vector3? PivotWorld(PeakMap map, int slot) {
        var (offset, _) = MoveOf(map, slot);
        Vector3? pivot = PivotOriginal(slot);
        return pivot.HasValue ? pivot.Value + offset : (Vector3?)null;
    }

    /// <summary>
    /// Turns around the original pivot, then shifts: with pivot (0,0,0), offset (10,0,0) and yaw
    /// 90, the original point (0,0,5) goes to (15,0,0).
    /// </summary>
    internal static Vector3 Place(Vector3 pivot, Vector3 offset, float yaw, Vector3 original) =>
        pivot + offset + Quaternion.Euler(0f, yaw, 0f) * (original - pivot);

    /// <summary>
    /// Exact inverse of Place: with the same values, (15,0,0) comes back to (0,0,5).
    /// </summary>
    internal static Vector3 Unplace(Vector3 pivot, Vector3 offset, float yaw, Vector3 placed) =>
        pivot + Quaternion.Euler(0f, -yaw, 0f) * (placed - pivot - offset);

    /// <summary>Überträgt einen vorhandenen Punkt aus dem einen Zustand in den anderen.</summary>
    internal static Func<Vector3, Vector3> Mapper(int slot, (Vector3 offset, float yaw) from,
                                                  (Vector3 offset, float yaw) to) {
        // A point is first taken back to its unmoved position under from, then placed under to;
        // without a pivot the world origin serves both directions, so the two steps still match.
        Vector3 pivot = PivotOriginal(slot) ?? Vector3.zero;
        return p => Place(pivot, to.offset, to.yaw, Unplace(pivot, from.offset, from.yaw, p));
    }

    // ---------- Einbau ----------

    internal static int Apply(PeakMap map, BuildReport report = null) {
        if (!_remembered) return 0;
        // n counts moved roots, not segments, so a slot with several roots counts once per root.
        int n = 0;
        var parts = new List<string>();
        foreach (RootInfo r in Roots) {
            if (r.Root == null) continue;
            r.Root.SetPositionAndRotation(r.Pos, r.Rot);                  // zurück an den ursprünglichen Ort
            var (offset, yaw) = MoveOf(map, r.Slot);
            // An unmoved root stays at the original pose it was just reset to and is not counted.
            if (offset.sqrMagnitude < 1e-6f && Mathf.Abs(yaw) < 0.001f) continue;
            Vector3 pivot = Pivot(r.Slot) ?? r.Pos;
            // The turn comes before the shift, which matches Place: rotate around the original
            // pivot, then add the offset.
            if (Mathf.Abs(yaw) > 0.001f) r.Root.RotateAround(pivot, Vector3.up, yaw);
            r.Root.position += offset;
            n++;
            parts.Add($"{Name(r.Slot)} ({r.Root.name}) um {TerrainBuilder.Fmt(offset)}" + (Mathf.Abs(yaw) > 0.001f ? $", {yaw:0}°" : ""));
        }
        // Fog is repositioned even when nothing moved, which also puts spheres of unmoved segments
        // back at their remembered place.
        ApplyFog(map);
        int z = MarkerOverrides.RecenterAllZones();            // jede Wetterzone mit ihrem Segment
        if (z > 0) Plugin.Trace($"[Forge] {z} Wetterzone(n) mit ihrem Segment versetzt.");
        if (n > 0) {
            // Pushes the new transforms to the physics scene at once, so physics queries made
            // before the next simulation step see the moved colliders.
            Physics.SyncTransforms();
            report?.Info("Segmente versetzt: " + string.Join("; ", parts) + ".");
        }
        return n;
    }

    /// <summary>Ecken eines Segments in <em>aktueller</em> (verschobener) Weltlage.</summary>
    internal static List<Vector3[]> Corners(int slot) {
        // Uses each root's current transform, so the corners follow Apply; roots without a
        // measured box are left out, and an unknown or unmeasured slot gives an empty list.
        var list = new List<Vector3[]>();
        foreach (RootInfo r in RootsOf(slot)) {
            if (!r.HasBounds) continue;
            var arr = new Vector3[8];
            var b = r.Local;
            for (int i = 0; i < 8; i++)
                arr[i] = r.Root.TransformPoint(new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                                         (i & 2) == 0 ? b.min.y : b.max.y,
                                                         (i & 4) == 0 ? b.min.z : b.max.z));
            list.Add(arr);
        }
        return list;
    }

    /// <summary>
    /// World-aligned box around all corners of the slot's roots; null when Corners is empty.
    /// </summary>
    internal static Bounds? WorldBounds(int slot) {
        Bounds? all = null;
        foreach (Vector3[] cs in Corners(slot)) foreach (Vector3 p in cs) {
            if (all == null) all = new Bounds(p, Vector3.zero);
            else { Bounds b = all.Value; b.Encapsulate(p); all = b; }
        }
        return all;
    }

    /// <summary>
    /// Takes the point back to the unmoved scene under the given move, then into each root's frame;
    /// x and z allow margin, while y allows 60 below and 200 above the box, so points high above a
    /// segment still count as inside.
    /// </summary>
    internal static bool Contains(int slot, Vector3 point, (Vector3 offset, float yaw) at, float margin = 8f) {
        Vector3? pivot = PivotOriginal(slot);
        if (pivot == null) return false;
        Vector3 local = Unplace(pivot.Value, at.offset, at.yaw, point);
        foreach (RootInfo r in RootsOf(slot)) {
            if (!r.HasBounds) continue;
            Vector3 q = Quaternion.Inverse(r.Rot) * (local - r.Pos);
            Bounds b = r.Local;
            if (q.x < b.min.x - margin || q.x > b.max.x + margin) continue;
            if (q.z < b.min.z - margin || q.z > b.max.z + margin) continue;
            if (q.y < b.min.y - 60f || q.y > b.max.y + 200f) continue;
            return true;
        }
        return false;
    }

    internal static bool Remembered => _remembered;

    /// <summary>
    /// Destroyed roots are skipped.
    /// </summary>
    internal static IEnumerable<RootInfo> RootsOf(int slot) { foreach (RootInfo r in Roots) if (r.Slot == slot && r.Root != null) yield return r; }

    /// <summary>Wer hinter einem getroffenen Kollider steht.</summary>
    internal static int SlotOfTransform(Transform t) {
        // Walks up from the transform itself through its parents and returns the slot of the
        // nearest remembered root; -1 when none is found.
        for (Transform x = t; x != null; x = x.parent)
            foreach (RootInfo r in Roots) if (r.Root == x) return r.Slot;
        return -1;
    }

    /// <summary>
    /// Copies are cleared too, so slot numbers from 5 on are handed out afresh and
    /// RememberOriginals runs again on its next call.
    /// </summary>
    internal static void Forget() { Roots.Clear(); Fogs.Clear(); Pivots.Clear(); CopyKeys.Clear(); CopyBase.Clear(); _remembered = false; }

    /// <summary>Merkt sich Wurzeln, Drehpunkte und Nebelkugeln der Grundsegmente im Ausgangszustand.</summary>
    internal static void RememberOriginals(MapHandler h, BaseSpec settings) {
        // Runs only once until Forget; later calls return at once.
        if (_remembered || h == null) return;
        Roots.Clear();
        var seen = new HashSet<Transform>();
        void Take(MapHandler.MapSegment[] list) {
            if (list == null) return;
            foreach (var s in list) {
                // Reading the segment parent is guarded, so an entry whose access throws is
                // skipped like a missing one.
                GameObject go = null; try { go = s?._segmentParent; } catch { }
                if (go == null) continue;
                // Als Wurzel dient der Biome-Container, sofern er nicht der Handler selbst ist.
                Biome biome = go.GetComponentInParent<Biome>(true);
                Transform tr = biome != null && biome.transform != h.transform ? biome.transform : go.transform;
                // The seen set stops a Biome container shared by several segments from being
                // recorded twice; the first segment that reaches it decides its slot.
                if (!seen.Add(tr)) continue;
                int slot = NativeStripper.SlotOf(go.transform, h);
                // Only slots 0 to 4 from NativeStripper.SlotOf are kept.
                if (slot < 0 || slot >= BaseSlots) continue;
                var info = new RootInfo { Root = tr, Slot = slot, Pos = tr.position, Rot = tr.rotation };
                ComputeLocalBounds(info);
                Roots.Add(info);
            }
        }
        Take(h.segments);
        Take(h.variantSegments);      // auch die Segmente der Varianten
        // Pivots are looked up only after both lists are read, so FindPivot can choose among all
        // roots of a slot.
        for (int i = 0; i < BaseSlots; i++) Pivots[i] = FindPivot(i, h, settings);
        // Fog is remembered last and the flag set only afterwards, so Apply and the fog methods
        // stay inactive until everything is in place.
        RememberFog();
        _remembered = true;
        Plugin.Trace("[Forge] Segmentwurzeln: " + string.Join(", ", Roots.Select(r => r.Root.name + "→" + Name(r.Slot))) +
            " · Drehpunkte: " + string.Join(", ", Enumerable.Range(0, BaseSlots).Select(i => Name(i) + "=" + (Pivot(i) is Vector3 v ? TerrainBuilder.Fmt(v) : "–"))));
    }

}
}
