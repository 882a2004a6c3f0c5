using System;
using System.Collections.Generic;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Generation;
using Zorro.Core;
using UnityEngine;

namespace LorviNex.Editor;

/// <summary>
/// Hidden editor pieces, tracked three ways: single entries by kind and index, whole areas, and
/// area/layer pairs. A piece is off if any of the three matches.
/// </summary>
internal static class Sichtbarkeit
{
    private static readonly HashSet<Sel> Einträge = new();
    private static readonly HashSet<string> Gebiete = new(StringComparer.Ordinal);
    private static readonly HashSet<string> Ebenen = new(StringComparer.Ordinal);
    //  Ausgeblendete Bauteile schaltet Unity ab, ihre Kollider fehlen dann in den Physik-Abfragen.
    //  Gemerkt wird darum beim Abschalten der Kasten der Kollider.
    private static readonly Dictionary<GameObject, Bounds?> Kasten = new();
    private static readonly List<Collider> KastenKollider = new();
    /// <summary>
    /// Cleanup threshold for dead keys in Kasten; it grows with the dictionary and never drops
    /// below 4096.
    /// </summary>
    private static int _kastenAufräumen = 4096;

    internal static bool Etwas => Einträge.Count > 0 || Gebiete.Count > 0 || Ebenen.Count > 0;
    internal static int Anzahl => Einträge.Count + Gebiete.Count + Ebenen.Count;

    /// <summary>
    /// Area and layer are joined into one key, e.g. area "Nord" layer 2 gives "Nord/2".
    /// </summary>
    private static string EbenenKey(string gebiet, int ebene) => gebiet + "/" + ebene;

    /// <summary>
    /// A null area is stored and looked up as the empty string, so null and "" are the same area.
    /// </summary>
    internal static bool GebietAus(string gebiet) => Gebiete.Contains(gebiet ?? "");
    internal static bool EbeneAus(string gebiet, int ebene) =>
        Ebenen.Count > 0 && Ebenen.Contains(EbenenKey(gebiet, ebene));
    internal static bool EintragAus(ForgeTag.Kind kind, int index) =>
        Einträge.Contains(new Sel(kind, index));

    internal static void ToggleGebiet(string gebiet)
    {
        gebiet ??= "";
        // Remove fails only if the area was not hidden, so this flips its state.
        if (!Gebiete.Remove(gebiet)) Gebiete.Add(gebiet);
        Anwenden();
    }

    internal static void SetGebiet(string gebiet, bool aus)
    {
        gebiet ??= "";
        // Applies only when the set actually changed, so setting the current state again costs no
        // scene pass.
        if (aus ? Gebiete.Add(gebiet) : Gebiete.Remove(gebiet)) Anwenden();
    }

    internal static void ToggleEbene(string gebiet, int ebene)
    {
        string k = EbenenKey(gebiet, ebene);
        if (!Ebenen.Remove(k)) Ebenen.Add(k);
        Anwenden();
    }

    internal static void ToggleEintrag(ForgeTag.Kind kind, int index)
    {
        var s = new Sel(kind, index);
        if (!Einträge.Remove(s)) Einträge.Add(s);
        Anwenden();
    }

    internal static void AllesZeigen()
    {
        Einträge.Clear();
        Gebiete.Clear();
        Ebenen.Clear();
        Anwenden();
    }

    // Ein Eintrag wurde entfernt: die dahinter rücken einen Index vor. Die Ausblendung folgt,
    // sonst hängt sie an fremden Bausteinen.
    internal static void Umnummerieren(ForgeTag.Kind kind, int entfernt)
    {
        // Example: with 2 and 5 hidden and 3 removed, the result is 2 and 4.
        if (Einträge.Count == 0) return;
        var neu = new List<Sel>();
        foreach (var s in Einträge)
        {
            if (s.Kind != kind) { neu.Add(s); continue; }
            if (s.Index == entfernt) continue;
            neu.Add(s.Index > entfernt ? new Sel(kind, s.Index - 1) : s);
        }
        // Rebuilt after the loop because a HashSet cannot be changed while it is enumerated.
        Einträge.Clear();
        foreach (var s in neu) Einträge.Add(s);
    }

    // Eingefügte Bausteine verschieben die Indizes dahinter; die Ausblendung rückt mit.
    internal static void Einfuegen(ForgeTag.Kind kind, int ab, int anzahl)
    {
        // Example: with 4 hidden and 2 inserted from index 3, the result is 6; index 2 stays 2.
        if (Einträge.Count == 0 || anzahl <= 0) return;
        var neu = new List<Sel>();
        foreach (var s in Einträge)
            neu.Add(s.Kind == kind && s.Index >= ab ? new Sel(kind, s.Index + anzahl) : s);
        Einträge.Clear();
        foreach (var s in neu) Einträge.Add(s);
    }

    /// <summary>
    /// Out-of-range indices fall back to area "" and layer 0, so they can still match a hidden ""
    /// area.
    /// </summary>
    private static string GebietVon(PeakMap map, ForgeTag.Kind kind, int index) => kind switch
    {
        ForgeTag.Kind.Terrain when index < map.Terrain.Count => map.Terrain[index].Group ?? "",
        ForgeTag.Kind.Prop when index < map.Props.Count => map.Props[index].Group ?? "",
        ForgeTag.Kind.Scatter when index < map.Scatters.Count => map.Scatters[index].Group ?? "",
        ForgeTag.Kind.Hazard when index < map.Hazards.Count => map.Hazards[index].Group ?? "",
        ForgeTag.Kind.Rock when map.Rocks != null && index < map.Rocks.Count => map.Rocks[index].Group ?? "",
        _ => "",
    };

    private static int EbeneVon(PeakMap map, ForgeTag.Kind kind, int index) => kind switch
    {
        ForgeTag.Kind.Terrain when index < map.Terrain.Count => map.Terrain[index].Ebene,
        ForgeTag.Kind.Prop when index < map.Props.Count => map.Props[index].Ebene,
        ForgeTag.Kind.Scatter when index < map.Scatters.Count => map.Scatters[index].Layer,
        ForgeTag.Kind.Hazard when index < map.Hazards.Count => map.Hazards[index].Ebene,
        ForgeTag.Kind.Rock when map.Rocks != null && index < map.Rocks.Count => map.Rocks[index].Ebene,
        _ => 0,
    };

    internal static bool Aus(PeakMap map, ForgeTag.Kind kind, int index)
    {
        // Single entries are checked first because they need no map lookup.
        if (Einträge.Contains(new Sel(kind, index))) return true;
        if (!Etwas || map == null) return false;
        string gebiet = GebietVon(map, kind, index);
        if (Gebiete.Contains(gebiet)) return true;
        return Ebenen.Contains(EbenenKey(gebiet, EbeneVon(map, kind, index)));
    }

    internal static void Vergessen()
    {
        Einträge.Clear();
        Gebiete.Clear();
        Ebenen.Clear();
        // Also drops the remembered boxes, unlike AllesZeigen, which keeps them.
        Kasten.Clear();
    }

    internal static bool Sichtbar(PeakMap map, ForgeTag tag)
    {
        // Pieces outside the segment focus stay hidden whatever the hiding sets say.
        if (!SegmentFocus.InFocus(tag)) return false;
        // Kinds other than the five map kinds can never be hidden here.
        if (tag.kind != ForgeTag.Kind.Terrain
            && tag.kind != ForgeTag.Kind.Prop
            && tag.kind != ForgeTag.Kind.Scatter
            && tag.kind != ForgeTag.Kind.Hazard
            && tag.kind != ForgeTag.Kind.Rock) return true;
        return !Aus(map, tag.kind, tag.index);
    }

    // Aus- oder einschalten. Nicht Reload der Scene: der ist langsam, kostet das Bild - und baut
    // die Bausteine nach dem gespeicherten Entwurf neu, wo doch die Auswahl gerade lebt.
    internal static void Anwenden()
    {
        var map = EditorSession.Map;
        Transform root = MapBuilder.FindRoot(Singleton<MapHandler>.Instance);
        if (root == null || map == null) return;
        // Includes inactive children, otherwise hidden pieces could never be switched back on.
        foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
        {
            if (tag == null) continue;
            if (tag.kind != ForgeTag.Kind.Terrain && tag.kind != ForgeTag.Kind.Prop
                && tag.kind != ForgeTag.Kind.Scatter && tag.kind != ForgeTag.Kind.Hazard
                && tag.kind != ForgeTag.Kind.Rock) continue;
            Schalten(tag.gameObject, Sichtbar(map, tag));
        }
    }

    // Geschaltet wird nur bei einem echten Wechsel; beim Abschalten wird der Kasten der Kollider
    // gemerkt.
    internal static void Schalten(GameObject go, bool sichtbar)
    {
        // Skipping unchanged objects keeps a remembered box from being overwritten while the
        // object is inactive and has no active colliders.
        if (go == null || go.activeSelf == sichtbar) return;
        if (sichtbar) Kasten.Remove(go);
        else
        {
            if (Kasten.Count >= _kastenAufräumen)
            {
                // A copy of the keys is needed because entries are removed during the loop.
                // Destroyed objects compare equal to null in Unity.
                foreach (GameObject rest in new List<GameObject>(Kasten.Keys))
                    if (rest == null) Kasten.Remove(rest);
                // Die Grenze wächst mit, sonst räumt jeder weitere Abschalter alles erneut auf.
                _kastenAufräumen = Mathf.Max(4096, Kasten.Count * 2);
            }
            Kasten[go] = KolliderKasten(go);
        }
        go.SetActive(sichtbar);
    }

    private static Bounds? KolliderKasten(GameObject go)
    {
        Bounds? kasten = null;
        // Only active colliders are found, so this must run before SetActive(false).
        go.GetComponentsInChildren(false, KastenKollider);
        foreach (Collider c in KastenKollider)
        {
            // Only enabled, non-trigger colliders on terrain-mask layers can carry ground.
            if (c == null || !c.enabled || c.isTrigger
                || ((1 << c.gameObject.layer) & ForgeMasks.TerrainMap) == 0) continue;
            if (kasten is Bounds k)
            {
                k.Encapsulate(c.bounds);
                kasten = k;
            }
            else kasten = c.bounds;
        }
        KastenKollider.Clear();
        return kasten;
    }

    // Für die Bodensuche werden ausgeblendete Bausteine, die Boden tragen können und deren
    // gemerkter Kasten die Spalte trifft, kurz eingeschaltet. Das Freigeben schaltet sie wieder aus.
    internal static IDisposable BodenZeigen(Vector3 spalte)
    {
        if (!EditorMode.Active || !EditorSession.HasMap) return null;
        // No switching during a build or deferred network spawn.
        if (RuntimeGenerator.InBuild || Net.NetSpawnQueue.Deferring) return null;
        if (!Etwas && SegmentFocus.Focus < 0) return null; // ohne Beschränkung ist nichts verborgen
        List<GameObject> an = null;
        //  Im Schwerkraftfeld gilt das örtliche Oben, sonst die Weltsenkrechte.
        bool schräg = LorviNex.Build.ForgeUp.InField(spalte);
        Vector3 s = schräg ? LorviNex.Build.ForgeUp.GravityAt(spalte) : Vector3.up;
        // The ray starts 200 units above the column and points down along the local up.
        var strahl = new Ray(spalte + s * 200f, -s);
        foreach (var e in EditorSession.Objects())
        {
            GameObject ziel = e.Value;
            // Active objects already take part in queries; only hidden ones are candidates.
            if (ziel == null || ziel.activeSelf) continue;
            if (e.Key.Kind != ForgeTag.Kind.Terrain && e.Key.Kind != ForgeTag.Kind.Rock
                && e.Key.Kind != ForgeTag.Kind.Prop) continue; // nur was den Strahl aufhalten kann
            //  Ein gemerkter Kasten ohne Kollider trägt keinen Boden; liegt ein Kasten vor, muss
            //  die Spalte ihn treffen.
            if (Kasten.TryGetValue(ziel, out Bounds? kasten))
            {
                if (kasten is not Bounds k) continue;
                if (schräg)
                {
                    // One unit of margin on each side, and hits further than 1200 units away are
                    // ignored.
                    k.Expand(1f);
                    if (!k.IntersectRay(strahl, out float d) || d > 1200f) continue;
                }
                else
                {
                    // Straight down, only the horizontal footprint plus half a unit of margin is
                    // tested.
                    if (spalte.x < k.min.x - .5f || spalte.x > k.max.x + .5f ||
                        spalte.z < k.min.z - .5f || spalte.z > k.max.z + .5f) continue;
                }
            }
            (an ??= new List<GameObject>()).Add(ziel);
        }
        if (an == null) return null;
        foreach (GameObject go in an) go.SetActive(true);
        // SetActive allein bringt die Kollider nicht sofort in die Physik-Abfragen.
        Physics.SyncTransforms();
        Plugin.Trace($"[Forge/Editor] Bodensuche bei ({spalte.x:0.#}, {spalte.z:0.#}): {an.Count} ausgeblendete(n) Baustein(e) kurz eingeschaltet.");
        return new WiederAus(an);
    }

    private sealed class WiederAus : IDisposable
    {
        private List<GameObject> _an;
        internal WiederAus(List<GameObject> an) => _an = an;

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_an == null) return;
            foreach (GameObject go in _an)
                if (go != null) go.SetActive(false);
            _an = null;
            Physics.SyncTransforms(); // zurück in den Stand vor der Anfrage
        }
    }

    // Schaltet alles Ausgeblendete wieder ein, ohne die Ausblendung zu vergessen.
    internal static void KurzZeigen()
    {
        if (!Etwas && SegmentFocus.Focus < 0) return; // ohne Verbergen und Fokus ist nichts ausgeblendet
        Transform root = MapBuilder.FindRoot(Singleton<MapHandler>.Instance);
        if (root == null) return;
        foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
            if (tag != null && !tag.gameObject.activeSelf) tag.gameObject.SetActive(true);
    }
}
