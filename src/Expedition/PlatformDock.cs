/*
 * Loads a level in quarantine and copies one catalog piece's subtree into the active scene as a
 * single root, offset so the piece's start or end lands on a dock anchor. It then captures the
 * level's lighting around that piece and unloads the level. The static fields (Root, Anchor,
 * _delta, _base) are shared with SetAnchor, Nudge and SnapFloor, which reposition the root
 * afterwards. Save and Reset persist or clear the anchor through CampPlatform. Unload destroys the
 * root and passes the renderer materials recorded in _kept to PlatformLook.Restore, and Busy
 * blocks a second load while one is running.
 */
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Online;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace LorviNex.Expedition;

internal static class PlatformDock
{
    internal const string RootName = "LorviNex_Dock";

    internal static GameObject Root;
    internal static string Piece;
    internal static string Variant;
    /// <summary>
    /// A negative value means no level has been chosen; LoadRoutine also treats a negative or
    /// out-of-range argument as a request to pick one.
    /// </summary>
    internal static int Level = -1;
    internal static bool End;

    // Andockpunkt in Level-Koordinaten.
    internal static Vector3 Anchor;
    /// <summary>
    /// Holds the anchor last taken from the stored or measured position, or last saved; it stays
    /// null until the first load reaches that point.
    /// </summary>
    internal static Vector3? Saved;
    /// <summary>
    /// Set by LoadRoutine once the piece is found, and cleared on each of its later exits.
    /// </summary>
    internal static bool Busy;
    /// <summary>
    /// Campfire correction: the piece's measured end minus the nearest level campfire, or zero when
    /// none is within 40 m.
    /// </summary>
    private static Vector3 _delta;
    /// <summary>
    /// Root position with the load-time shift taken out, so SetAnchor can rebuild the position for
    /// any anchor.
    /// </summary>
    private static Vector3 _base;
    /// <summary>
    /// Object names passed to LevelQuarantine.Take as its drop set.
    /// </summary>
    private static readonly HashSet<string> Drop = new() { "Campfire", "RespawnChest" };
    /// <summary>
    /// Original materials per renderer, filled by PlatformLook.Apply and handed back to
    /// PlatformLook.Restore.
    /// </summary>
    private static readonly Dictionary<Renderer, Material[]> _kept = new();
    internal static string Look = "";
    internal static string Status = "";

    internal static Vector3 Shift =>
        _delta - Anchor; // Geometrie vom Andockpunkt weg verschieben

    /// <summary>
    /// For an ascent piece, this returns the catalog piece whose Then names it; if there is none,
    /// or the piece is not an ascent, it returns the piece itself.
    /// </summary>
    internal static VanillaCatalog.Piece OwnerOf(VanillaCatalog.Piece p) => // der Baustein, auf dessen Ende er sitzt
        p != null && p.Ascent
            ? VanillaCatalog.Pieces.FirstOrDefault(o => o.Then == p.Key) ?? p
            : p;

    internal static bool SideLocked(VanillaCatalog.Piece p) => // ein Ausstieg ist nie Start einer Expedition
        p != null && p.Ascent;

    /// <summary>
    /// Stored anchors win over measured ones. The start side of an ascent uses its owner's end
    /// anchor, falling back to the owner's measured End.
    /// </summary>
    internal static Vector3 CurrentAnchor(VanillaCatalog.Piece p, bool end)
    {
        var s = new CampPlatformSpec { Anchors = CampPlatform.ReadAnchors() };
        if (!end && p.Ascent)
        {
            var own = OwnerOf(p);
            return CampPlatform.Anchor(s, own.Key, true) ?? own.End;
        }
        return CampPlatform.Anchor(s, p.Key, end) ?? (end ? p.End : p.Start);
    }

    internal static void Load(string piece, string variant, bool end, int level = -1)
    {
        if (Busy)
        {
            Status = Loc.Tr("Lädt schon …", "Already loading …");
            return;
        }
        OnlineRunner.Run(LoadRoutine(piece, variant, end, level));
    }

    private static IEnumerator LoadRoutine(string pieceKey, string variant, bool end, int level)
    {
        var p = VanillaCatalog.Find(pieceKey);
        if (p == null)
        {
            Status = Loc.Tr($"Biom '{pieceKey}' gibt es nicht.", $"There is no biome '{pieceKey}'.");
            yield break;
        }
        // An ascent can only be docked by its end, so a start request is switched to the end side.
        if (SideLocked(p)) end = true;
        Busy = true;

        // The previous dock is removed before the new piece's fields are set, so Unload never acts
        // on the new piece's state.
        Unload();
        Piece = p.Key; Variant = variant; End = end;
        if (level < 0 || level >= VanillaCatalog.LevelCount)
            level = VanillaCatalog.Pick(p, variant, new System.Random());
        Level = level;
        if (level < 0)
        {
            Status = Loc.Tr("Keine Tageskarte mit diesem Biom.", "No daily map with this biome.");
            Busy = false;
            yield break;
        }
        Status = Loc.Tr($"Lade Level_{level} …", $"Loading Level_{level} …");

        yield return LevelQuarantine.LoadFor(level, ThreadPriority.Normal);
        if (!LevelQuarantine.IsLoaded)
        {
            Status = Loc.Tr($"Level_{level} lädt nicht.", $"Level_{level} doesn't load.");
            Busy = false;
            yield break;
        }

        string why = null;
        try
        {
            var own = OwnerOf(p);
            var src = LevelQuarantine.Find(p.Path);
            // Delta: das Lagerfeuer, das dem Ende des Bausteins am nächsten liegt
            // (höchstens 40 m), gleicht die Lage im Level aus.
            _delta = Vector3.zero;
            Campfire fire = null;
            // The limit is squared to 1600 so that squared distances can be compared without a
            // square root.
            var d2 = 40f * 40f;
            foreach (var f in src.GetComponentsInChildren<Campfire>(true))
            {
                var d = (f.transform.position - own.End).sqrMagnitude;
                if (d < d2) { d2 = d; fire = f; }
            }
            if (fire != null) _delta = own.End - fire.transform.position;

            Anchor = CurrentAnchor(p, end);
            // The anchor in use at load is treated as the saved one until SetAnchor or Nudge moves
            // it.
            Saved = Anchor;
            var shift = _delta - Anchor;

            PlatformLook.ApplySceneSwaps(LevelQuarantine.LoadedScene, src);
            LevelQuarantine.Take(p.Path, shift, false, false, false, null, Drop, name: RootName);
            Root = SceneManager.GetActiveScene().GetRootGameObjects()
                .FirstOrDefault(r => r.name == RootName);
            if (Root == null) throw new InvalidOperationException("eingesetzter Teilbaum nicht gefunden");
            // These are private PhotonView fields; the null-conditional sets skip a field that
            // reflection could not find.
            var viewId = AccessTools.Field(typeof(PhotonView), "viewIdField");
            var scn = AccessTools.Field(typeof(PhotonView), "sceneViewId");
            foreach (var pv in Root.GetComponentsInChildren<PhotonView>(true))
            {
                // Both IDs are zeroed so the copied views keep no view ID from the quarantined
                // level.
                viewId?.SetValue(pv, 0);
                scn?.SetValue(pv, 0);
            }
            Root.SetActive(true);
            // Example: if the root lands at (2,-5,0) with a shift of (2,-5,0), then _base is zero.
            _base = Root.transform.position - shift;
            // Colliders must match the new position before SnapFloor or other physics queries run.
            Physics.SyncTransforms();
        }
        catch (Exception e) { why = e.Message; }

        if (why == null && Root != null)
        {
            // Vanillas Lichtsetzung im Bereich beider Bausteine - erfasst *vor* dem
            // Entladen des Levels.
            var box = VanillaCatalog.LightBox(OwnerOf(p).Start, p.End);
            box.Encapsulate(VanillaCatalog.LightBox(p.Start, p.End));
            VanillaLight light = null;
            // Lighting has to be read while the quarantined scene is still loaded, before the
            // unload below.
            yield return VanillaLight.Capture(LevelQuarantine.LoadedScene, box, Vector3.zero, l => light = l);
            if (light != null && Root != null)
            {
                try
                {
                    var tex = light.BuildTexture(out var origin, out var size, out var blend);
                    Root.AddComponent<DockLight>().Init(tex, origin, size, blend);
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Plattform] Licht des Bioms: {e.Message}"); }
                finally { light.Dispose(); }
            }
        }

        // The level is unloaded on success and on failure alike, once the quarantine load has
        // succeeded.
        yield return LevelQuarantine.UnloadFor();
        OfflineCallbackFlush.Flush();
        Busy = false;
        var variantName = VanillaCatalog.VariantAt(level, p.Slot);
        Status = why != null
            ? Loc.Tr("Laden fehlgeschlagen: ", "Loading failed: ") + why
            : Loc.Tr($"{p.De} ({VanillaCatalog.Pretty(variantName)}, Level_{level}) – {(end ? "Ziel" : "Eingang")} liegt auf dem Andockpunkt.",
                     $"{p.En} ({VanillaCatalog.Pretty(variantName)}, Level_{level}) – {(end ? "goal" : "entrance")} sits on the dock point.");
        if (why == null) ApplyLook();
        // This hint is added only for the goal side of a piece that continues into another one.
        if (why == null && p.Then != null && end)
            Status += Loc.Tr(
                " Hinweis: In der Expedition steht hier keine Plattform – nach dem Lagerfeuer geht es direkt in "
                + VanillaCatalog.Find(p.Then)?.De + " weiter.",
                $" Note: in an expedition there is no platform here – after the campfire it goes straight into {VanillaCatalog.Find(p.Then)?.En}.");
        Plugin.Log.LogInfo($"[Forge/Plattform] Andocken: {Status} Anker {TerrainBuilder.Fmt(Anchor)}, Feuer-Ausgleich {TerrainBuilder.Fmt(_delta)}.");
    }

    private static void ApplyLook()
    {
        // Previous swaps are undone first, so repeated calls after each move do not stack
        // materials.
        PlatformLook.Restore(_kept);
        Look = "";
        if (Root == null) return;
        try
        {
            var handler = Singleton<MapHandler>.Instance;
            var map = handler != null ? MapBuilder.FindRoot(handler) : null;
            var walls = PlatformLook.PartsOf(map, EditorSession.Map, null);
            // Pick reports through touch whether the chosen material touches the piece; zero means
            // it falls back to the most common one.
            var mat = PlatformLook.Of(Root.transform).Pick(walls, out var touch);
            if (mat == null) return;
            PlatformLook.Apply(walls, mat, _kept);
            Look = Loc.Tr(
                RockLook.Label(mat.name) + " (" + (touch > 0 ? "berührt das Biom" : "häufigster im Biom") + ")",
                RockLook.Label(mat.name) + " (" + (touch > 0 ? "touches the biome" : "most common in the biome") + ")");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Plattform] Fels der Plattform: {e.Message}"); }
    }

    // Andockpunkt in Level-Koordinaten ändern: verschiebt die Plattform mit.
    // Gespeichert wird über Save().
    internal static void SetAnchor(Vector3 a)
    {
        Anchor = a;
        if (Root != null)
        {
            // Raising the anchor lowers the geometry. Example: with _base zero, _delta (2,0,0) and
            // Anchor (0,5,0), the position is (2,-5,0); Nudge(0,1,0) makes it (2,-6,0).
            Root.transform.position = _base + _delta - Anchor;
            Physics.SyncTransforms();
            ApplyLook();
        }
    }

    internal static void Nudge(Vector3 d) => SetAnchor(Anchor + d);

    // Andockpunkt auf den Boden holen: am gefundenen Untergrund wird die
    // Plattformhöhe über den vorhandenen Nudge nachgeführt. Bleibt die Suche
    // ohne Boden, bleibt alles stehen.
    internal static bool SnapFloor(out float moved)
    {
        moved = 0f;
        if (Root == null) return false;
        // One ray from y=30 straight down for 60 m, at the scene origin, covers heights from 30 to
        // -30.
        var hits = Physics.RaycastAll(new Vector3(0, 30, 0), Vector3.down, 60f,
            ~0, QueryTriggerInteraction.Ignore);
        var best = float.MaxValue;
        var found = false;
        foreach (var h in hits)
            if (h.collider.transform.IsChildOf(Root.transform)
                && Mathf.Abs(h.point.y) < Mathf.Abs(best))
            { best = h.point.y; found = true; }
        if (!found) return false;
        moved = best;
        // Example: a floor hit at y=-2 nudges the anchor by -2, which lifts the root by 2 so that
        // the floor sits at height zero.
        Nudge(new Vector3(0f, best, 0f));
        return true;
    }

    internal static void Save()
    {
        // Nothing has been loaded yet, so there is no piece or side to save under.
        if (Piece == null) return;
        CampPlatform.SaveAnchor(Piece, End, Anchor, Level);
        Saved = Anchor;
        Status = Loc.Tr($"Anker {Piece} {(End ? "Ziel" : "Eingang")} gespeichert: {TerrainBuilder.Fmt(Anchor)}.",
                        $"Anchor {Piece} {(End ? "goal" : "entrance")} saved: {TerrainBuilder.Fmt(Anchor)}.");
        Plugin.Log.LogInfo($"[Forge/Plattform] {Status}");
    }

    internal static void Reset()
    {
        var p = VanillaCatalog.Find(Piece);
        if (p == null) return;
        // A null anchor with level -1 clears the stored value, so CurrentAnchor falls back to the
        // measured position.
        CampPlatform.SaveAnchor(Piece, End, null, -1);
        SetAnchor(CurrentAnchor(p, End));
        Saved = Anchor;
        Status = Loc.Tr("Anker zurück auf die gemessene Lage.", "Anchor back to the measured position.");
    }

    internal static void Unload()
    {
        PlatformLook.Restore(_kept);
        Look = "";
        if (Root != null)
        {
            UnityEngine.Object.Destroy(Root);
            Root = null;
            // Done only after a root was destroyed, to release assets that only the copied subtree
            // used.
            Resources.UnloadUnusedAssets();
        }
        Status = "";
    }

    /// <summary>
    /// A JSON snapshot of the dock state; saved is null until an anchor has been set, and anchors
    /// lists every stored anchor.
    /// </summary>
    internal static JObject State() => new()
    {
        ["loaded"] = Root != null,
        ["busy"] = Busy,
        ["piece"] = Piece,
        ["variant"] = Variant,
        ["level"] = Level,
        ["side"] = End ? "end" : "start",
        ["anchor"] = new JArray(Anchor.x, Anchor.y, Anchor.z),
        ["saved"] = Saved.HasValue ? new JArray(Saved.Value.x, Saved.Value.y, Saved.Value.z) : null,
        ["delta"] = new JArray(_delta.x, _delta.y, _delta.z),
        ["status"] = Status,
        ["look"] = Look,
        ["anchors"] = JObject.FromObject(CampPlatform.ReadAnchors())
    };
}
