using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LorviNex.Editor;

/// <summary>One chosen thing of the map: its kind and its index in the kind's list (for markers:
/// the place in <see cref="EditorSession.Markers"/>). Equal kind and index are the same entry.</summary>
internal readonly record struct Sel(ForgeTag.Kind Kind, int Index);

/// Kern der Sitzung: Auswahl, Marker, Verlauf und die Zwischenspeicher der übrigen Stücke.
internal static partial class EditorSession
{
    // ══════════ Auswahl ══════════

    /// <summary>What is chosen right now; the first entry leads (inspector, pivot).</summary>
    internal static readonly List<Sel> Selection = new();

    /// <summary>The area group new parts go into; empty means "everywhere".</summary>
    internal static string ActiveGroup = "";

    // ══════════ Status, Speichern ══════════

    /// <summary>The last message of <see cref="Say"/>; shown as a toast until <see cref="StatusUntil"/>.</summary>
    internal static string Status = "";

    /// <summary>The frame the last message was set in.</summary>
    internal static int CmSaidFrame = -1;

    /// <summary>When the map was last written to map.json; MinValue before the first save.</summary>
    internal static DateTime LastSave = DateTime.MinValue;

    // ══════════ Verlauf ══════════

    /// <summary>Snapshots before each committed change, the newest last (at most 200).</summary>
    private static readonly List<string> UndoStack = new();

    /// <summary>Snapshots undone, the next one to redo last; cleared by every new commit.</summary>
    private static readonly List<string> RedoStack = new();

    /// <summary>The snapshot of the last committed state; empty while there is no history.</summary>
    private static string _last = "";

    /// <summary>What one undo or redo step has to build again, worked out by <see cref="PlanStep"/>.</summary>
    private sealed class StepPlan
    {
        /// <summary>Entries to build again, by their index in the target state.</summary>
        internal readonly List<Sel> Build = new();
        /// <summary>Terrain pieces whose only change is their heights, with the spec before.</summary>
        internal readonly Dictionary<int, TerrainSpec> HeightsOnly = new();
        /// <summary>Specs of terrain pieces before they were rebuilt: what stood on them follows.</summary>
        internal readonly List<TerrainSpec> OldTerrain = new();
        /// <summary>Blocks replaced per kind: (kind, head, old count, new count).</summary>
        internal readonly List<(ForgeTag.Kind, int, int, int)> Splices = new();
        /// <summary>Groups whose scatters run again, with the layer they start from.</summary>
        internal readonly List<(string, int)> Rerun = new();
        internal bool Markers, RelativeMarkers, Natives, Fog;

        // Der Plan, der gerade entsteht, nimmt die Gruppen von MarkTargetsDirty auf.
        internal StepPlan() { _planning = this; }
    }

    private static StepPlan? _planning;

    /// <summary>
    /// A changed prop, hazard, rock or terrain piece is ground for the scatters of its group:
    /// the group is run again from the piece's layer up. A changed scatter is rebuilt itself.
    /// </summary>
    private static void MarkTargetsDirty(ForgeTag.Kind kind, JToken spec)
    {
        if (_planning == null || kind == ForgeTag.Kind.Scatter || spec is not JObject o) return;
        string group = o.Value<string>("group");
        if (string.IsNullOrEmpty(group)) return;
        _planning.Rerun.Add((group, o.Value<int?>("ebene") ?? 0));
    }

    // ══════════ Marker ══════════

    /// <summary>The game's and the map's markers in the scene, rebuilt by <see cref="RefreshMarkers"/>.</summary>
    internal static readonly List<MarkerRef> Markers = new();

    /// <summary>One marker: a place in the scene the editor can select and move.</summary>
    internal sealed class MarkerRef
    {
        internal ForgeTag.MarkerType Type;
        /// <summary>Index inside its own type (spawn point i, campfire i …); -1 for stage fires.</summary>
        internal int Index;
        internal Transform Transform;
        /// <summary>Key of a stage fire; null for every other marker.</summary>
        internal string StageKey;
        /// <summary>Its place is stored in the map (moved, or a spawn point).</summary>
        internal bool Overridden;
        internal string LabelDe;
        /// <summary>Builds the label in the current language.</summary>
        internal Func<string> CmMakeLabel;

        private string _label;
        private int _labelLoc = -1;

        /// <summary>The label in the current language, built again only when the language changed.</summary>
        internal string Label
        {
            get
            {
                if (_label == null || _labelLoc != Loc.Version)
                {
                    _label = CmMakeLabel?.Invoke() ?? LabelDe ?? "";
                    _labelLoc = Loc.Version;
                }
                return _label;
            }
        }

        internal Vector3 Position => Transform != null ? Transform.position : Vector3.zero;
        /// <summary>Where the game put it, before any move of the map.</summary>
        internal Vector3 Original => MarkerOverrides.OriginalOf(Transform);
        internal Quaternion OriginalRot => MarkerOverrides.OriginalRotOf(Transform);
        internal Vector3 OriginalScale => MarkerOverrides.OriginalScaleOf(Transform);

        internal bool IsSummit => Type == ForgeTag.MarkerType.Summit;
        internal bool IsNadirStatue => Type == ForgeTag.MarkerType.NadirStatue;
        internal bool IsStageFire => Type == ForgeTag.MarkerType.Campfire && StageKey != null;
        internal bool IsBiomePlatform => Type == ForgeTag.MarkerType.BiomeStart || Type == ForgeTag.MarkerType.BiomeEnd;

        /// <summary>Keeps its place in its own spec rather than in the map's marker moves.</summary>
        internal bool OwnPlace => IsStageFire || IsSummit || IsNadirStatue || IsBiomePlatform;

        /// <summary>Switched off through its marker move; reads the map without adding a move.</summary>
        internal bool Hidden
        {
            get
            {
                var spec = HasMap ? Map.Markers : null;
                if (spec == null || OwnPlace) return false;
                List<MarkerMove> list = Type switch
                {
                    ForgeTag.MarkerType.SpawnPoint => spec.SpawnPoints,
                    ForgeTag.MarkerType.Campfire => spec.Campfires,
                    ForgeTag.MarkerType.FogWall => spec.FogWalls,
                    ForgeTag.MarkerType.Weather => spec.Weather,
                    _ => spec.FogOrigins,
                };
                return list?.FirstOrDefault(x => x.Index == Index)?.Hidden ?? false;
            }
        }
    }

    // ══════════ Zwischenspeicher ══════════

    /// <summary>Placed object per entry, filled from the ForgeTags under the map root.</summary>
    private static readonly Dictionary<Sel, GameObject> ObjectCache = new();
    private static bool _objectsDirty = true;

    /// <summary>Map titles by file: (write time, size, title).</summary>
    private static readonly Dictionary<string, (DateTime, long, string)> MapTitles = new();

    /// <summary>Shared list for <see cref="StackObjects"/>; emptied after every use.</summary>
    private static readonly List<(Transform who, Bounds box, bool painted)> StackBuffer = new();

    /// <summary>Rock handle offsets by rock index: (frame measured, offset).</summary>
    private static readonly Dictionary<int, (int, Vector3)> RockHandleCache = new();

    /// <summary>Shared list for <see cref="RockMeshBounds"/>; emptied after every use.</summary>
    private static readonly List<MeshFilter> RockMeshScratch = new();

    /// <summary>Size and outline of each selected effect zone when scaling began, by hazard index.</summary>
    private static readonly Dictionary<int, (float[], float[])> ZoneScaleBase = new();

    /// <summary>Props built while a snap batch is open; settled together when the last batch closes.</summary>
    private static readonly List<int> SnapBatchProps = new();

    private sealed class SnapBatchScope : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            if (--_snapBatch > 0 || SnapBatchProps.Count == 0) return;
            var built = SnapBatchProps.Distinct().ToList();
            SnapBatchProps.Clear();
            SettleSnaps(built);
        }
    }

    // ══════════ Streuflächen ══════════

    /// <summary>Constraint types that cut a scatter to a shape.</summary>
    private static readonly string[] ShapeMasks = { "ForgePolygonMask", "ForgeSectorMask" };

    /// <summary>What one area rescatter did, for the status line and the check report.</summary>
    internal sealed class RescatterResult
    {
        /// <summary>Replayed in place rather than built anew.</summary>
        internal bool Local;
        internal string Why;
        internal Bounds? Changed;
        internal int Kept, Searched, ChangedCount, Objects;
        internal double Ms;
    }

    /// <summary>Names of the scatters on lower layers of the same group, lowest first: what a stacked area grows on.</summary>
    internal static List<string> ScattersBelow(ScatterSpec s)
    {
        var names = new List<string>();
        if (!HasMap || s == null || string.IsNullOrWhiteSpace(s.Group)) return names;
        foreach (var o in Map.Scatters.Where(o => o != null && !ReferenceEquals(o, s)
                     && string.Equals(o.Group, s.Group, StringComparison.Ordinal) && o.Layer < s.Layer).OrderBy(o => o.Layer))
            if (!names.Contains(o.Name, StringComparer.OrdinalIgnoreCase)) names.Add(o.Name);
        return names;
    }

    /// <summary>
    /// Square metres the ground strokes cover, sampled on a grid in the order the strokes were
    /// laid (an eraser removes what was painted before it). Without painted strokes the whole box
    /// counts.
    /// </summary>
    internal static float PaintedArea(ScatterSpec s)
    {
        if (s == null) return 0f;
        float whole = s.Size != null && s.Size.Length > 1 ? s.Size[0] * s.Size[1] : 0f;
        var p = s.Paint;
        if (p == null || p.Length < 4) return whole;
        float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue, minR = float.MaxValue;
        for (int i = 0; i + 3 < p.Length; i += 4)
        {
            if (p[i + 3] <= 0f) continue;
            float r = p[i + 3];
            minX = Mathf.Min(minX, p[i] - r); maxX = Mathf.Max(maxX, p[i] + r);
            minZ = Mathf.Min(minZ, p[i + 2] - r); maxZ = Mathf.Max(maxZ, p[i + 2] + r);
            minR = Mathf.Min(minR, r);
        }
        if (minR == float.MaxValue) return whole;
        // A quarter of the smallest brush, but never more than 256 cells a side.
        float cell = Mathf.Max(minR * 0.25f, Mathf.Max(maxX - minX, maxZ - minZ) / 256f);
        int nx = Mathf.CeilToInt((maxX - minX) / cell), nz = Mathf.CeilToInt((maxZ - minZ) / cell);
        int painted = 0;
        for (int ix = 0; ix < nx; ix++)
        for (int iz = 0; iz < nz; iz++)
        {
            float x = minX + (ix + 0.5f) * cell, z = minZ + (iz + 0.5f) * cell;
            bool on = false;
            for (int i = 0; i + 3 < p.Length; i += 4)
            {
                float r = p[i + 3], dx = x - p[i], dz = z - p[i + 2];
                if (dx * dx + dz * dz <= r * r) on = r > 0f;
            }
            if (on) painted++;
        }
        return painted * cell * cell;
    }

    /// <summary>All strokes gone: the area scatters in its whole box again (a stack on everything below).</summary>
    internal static void ClearScatterPaint(ScatterSpec s)
    {
        if (s == null) return;
        s.Paint = Array.Empty<float>();
    }

    /// <summary>
    /// Fits the area's box around its ground strokes. The first stroke measures the strokes alone
    /// and drops the shape masks (the painting becomes the shape); later strokes only widen the
    /// box. The count follows the painted area so the density stays: against the whole box before
    /// the first stroke, against <paramref name="areaBefore"/> after later ones.
    /// </summary>
    internal static void FitPaintBox(ScatterSpec s, bool firstStroke, float areaBefore)
    {
        if (s?.Paint == null || s.Size == null || s.Size.Length < 2 || s.Center == null || s.Center.Length < 3) return;
        float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
        for (int i = 0; i + 3 < s.Paint.Length; i += 4)
        {
            float r = s.Paint[i + 3];
            if (r <= 0f) continue;
            minX = Mathf.Min(minX, s.Paint[i] - r); maxX = Mathf.Max(maxX, s.Paint[i] + r);
            minZ = Mathf.Min(minZ, s.Paint[i + 2] - r); maxZ = Mathf.Max(maxZ, s.Paint[i + 2] + r);
        }
        // Only erased so far: box and count stay as they were.
        if (minX == float.MaxValue) return;
        if (firstStroke)
            s.Constraints?.RemoveAll(IsShapeMask);
        else
        {
            minX = Mathf.Min(minX, s.Center[0] - s.Size[0] * 0.5f); maxX = Mathf.Max(maxX, s.Center[0] + s.Size[0] * 0.5f);
            minZ = Mathf.Min(minZ, s.Center[2] - s.Size[1] * 0.5f); maxZ = Mathf.Max(maxZ, s.Center[2] + s.Size[1] * 0.5f);
        }
        float basis = firstStroke ? s.Size[0] * s.Size[1] : areaBefore;
        s.Center = new[] { Mathf.Round((minX + maxX) * 5f) / 10f, s.Center[1], Mathf.Round((minZ + maxZ) * 5f) / 10f };
        s.Size = new[] { Mathf.Ceil(maxX - minX), Mathf.Ceil(maxZ - minZ) };
        float area = PaintedArea(s);
        if (basis > 0.01f)
            s.Count = Mathf.Clamp(Mathf.RoundToInt(s.Count * area / basis), 5, 20000);
    }

    // ══════════ Wabenboden ══════════

    /// <summary>The game material for the prop; a hex fragment passes it to every fragment of its floor.</summary>
    internal static void SetPropMaterialID(int index, string id)
    {
        if (!HasMap || index < 0 || index >= Map.Props.Count) return;
        var p = Map.Props[index];
        var targets = IsHex(p) && !string.IsNullOrEmpty(p.Unit) ? HexMembers(p.Unit) : new List<int> { index };
        foreach (int i in targets) Map.Props[i].Material = id ?? "";
        if (!Commit()) return;
        BuildProps(targets.Select(i => new Sel(ForgeTag.Kind.Prop, i)).ToList());
    }

    /// <summary>The tiles crumble when stepped on, or (<paramref name="on"/> false) stand solid again.</summary>
    internal static void SetPropCrumbleMulti(List<int> tiles, bool on = true)
    {
        if (!HasMap || tiles == null) return;
        var changed = new List<Sel>();
        foreach (int i in tiles)
        {
            if (i < 0 || i >= Map.Props.Count) continue;
            var p = Map.Props[i];
            if (on)
            {
                p.Shaky ??= new ShakySpec();
                p.Shaky.Crumble = true;
            }
            else p.Shaky = null;
            changed.Add(new Sel(ForgeTag.Kind.Prop, i));
        }
        if (changed.Count == 0 || !Commit()) return;
        BuildProps(changed);
        Say(on ? Loc.Tr(changed.Count + " Felder zerbröseln jetzt.", changed.Count + " tiles crumble now.")
               : Loc.Tr(changed.Count + " Felder sind wieder fest.", changed.Count + " tiles are solid again."), 3f, true);
    }

    /// <summary>Every tile of the lead tile's floor takes its settings: shaking, material, look, size.</summary>
    internal static int CopyHoneycombFromTile(int lead)
    {
        if (!HasMap || lead < 0 || lead >= Map.Props.Count) return 0;
        var from = Map.Props[lead];
        int n = ApplyHexSettings(from.Unit, from);
        Say(n > 0 ? Loc.Tr(n + " Felder übernehmen das gewählte Feld.", n + " tiles now match the selected one.")
                  : Loc.Tr("Nichts zu übertragen.", "Nothing to copy."), 3f, true);
        return n;
    }

    /// <summary>
    /// A copy of the selected honeycomb floor whose lead tile stands at height <paramref name="y"/>;
    /// its fragments take <paramref name="material"/> (null: the same as above). The new unit's
    /// name, or null without a selected floor.
    /// </summary>
    internal static string CreateHoneycombBelow(float y, string material)
    {
        if (!HasMap || Selection.Count == 0) return null;
        var s = Selection.FirstOrDefault(x => x.Kind == ForgeTag.Kind.Prop && x.Index < Map.Props.Count
                                              && IsHex(Map.Props[x.Index]) && !string.IsNullOrEmpty(Map.Props[x.Index].Unit));
        if (s.Kind != ForgeTag.Kind.Prop || s.Index >= Map.Props.Count || !IsHex(Map.Props[s.Index])) return null;
        var lead = Map.Props[s.Index];
        return CopyUnitBelow(lead.Unit, lead.Pos[1] - y, material);
    }

    // ══════════ Verbund ══════════

    /// <summary>Dissolves every unit the selection belongs to; the parts stay where they are.</summary>
    internal static bool UngroupSelection()
    {
        bool any = false;
        foreach (var unit in Selection.Select(UnitOf).Where(u => !string.IsNullOrEmpty(u)).Distinct().ToList())
            any |= UngroupUnit(unit);
        return any;
    }

    // ══════════ Fußballfeld ══════════

    /// <summary>What CreatePitch and BuildGoalFrame build; the editor and the bridge fill it.</summary>
    internal sealed class PitchOptions
    {
        internal float Length = 56f, Width = 34f;
        internal float GoalWidth = 7f, GoalHeight = 2.8f, GoalDepth = 2.2f;
        internal int SpawnsPerTeam = 4;
        internal bool Stripes = true, Lines = true, Flags = true, Goals = true, Kickoff = true;
        /// <summary>Material of the goal frame; empty draws it plain white.</summary>
        internal string PostMaterial = "M_Wood";
        /// <summary>Material of the net, <see cref="NetCord"/> for the cord net, empty for none.</summary>
        internal string NetMaterial = NetCord;
        /// <summary>The two materials of the grass stripes, in turn.</summary>
        internal string GrassA = "M_Rock", GrassB = "M_HappyGrass";
        internal string LineColor = "#F2F2F2";

        /// <summary>Keeps every size in the range the editor offers.</summary>
        internal void Clamp()
        {
            Length = Mathf.Clamp(Length, 20f, 140f);
            Width = Mathf.Clamp(Width, 12f, 90f);
            GoalWidth = Mathf.Clamp(GoalWidth, 2f, Mathf.Min(14f, Width));
            GoalHeight = Mathf.Clamp(GoalHeight, 1.2f, 6f);
            GoalDepth = Mathf.Clamp(GoalDepth, 0.8f, 5f);
            SpawnsPerTeam = Mathf.Clamp(SpawnsPerTeam, 0, 6);
        }
    }

    /// <summary>A place and heading on the pitch: local x across, z along the heading.</summary>
    private struct PitchFrame
    {
        internal Vector3 Origin;
        internal float Yaw;

        internal Vector3 World(float x, float y, float z) => Origin + Quaternion.Euler(0f, Yaw, 0f) * new Vector3(x, y, z);
    }
}
