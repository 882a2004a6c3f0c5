/*
 * Draws the inspector for a placed object in the map editor, plus the terrain brush card and the
 * luggage loot editor. DrawProp is the entry point. It sends NPC props to their own inspector,
 * then lays out collapsible sections for placement, material, settings and contents, and passes
 * the spec on to the other Draw methods. Several fields act as small caches: prop callbacks, the
 * rock-surface check, the interactive check and the settings summary. Each is rebuilt only when
 * its inputs change. Edits that replace data are queued through Later, and each is followed by
 * Change: swapping the prefab, switching loot mode, and sharing, renaming or deleting pools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Npc;
using UnityEngine;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    /// <summary>Symbol für die Ausrichtung einer Fläche: Wand, Decke oder sonst Boden.</summary>
    private static IconId InOrientationIcon(string orientation)
    {
        // Only "wall" and "ceiling" are recognised. Any other string, including null or an empty
        // one, falls to the default arm and gets the floor icon.
        return orientation switch
        {
            "wall" => IconId.Wall,
            "ceiling" => IconId.Ceiling,
            _ => IconId.Floor
        };
    }

    /// <summary>Karte des Gelände-Pinsels: Modus, Radius, Stärke und Randschutz.</summary>
    private void DrawBrushPanel(EditorTools tools)
    {
        // The card body is laid out in a fixed order: header, mode grid, radius and strength
        // sliders, optional rock controls, edge lock, then the hint.
        BeginCard();
        Rect head = Line(24f);
        // Header icons and labels take no input, so they are only painted during repaint.
        if (IsRepaint)
        {
            Icon(new Rect(head.x, head.y + 4f, 16f, 16f), IconId.Sculpt, Pal.Accent);
            Lbl(new Rect(head.x + 22f, head.y, head.width * 0.5f, head.height), Loc.Tr("Pinsel", "Brush"), _labelBold);
            // _rowDetail is a shared style. Its alignment is saved and restored so that other rows
            // using the style keep their own alignment.
            TextAnchor keep = _rowDetail.alignment;
            _rowDetail.alignment = TextAnchor.MiddleRight;
            Lbl(new Rect(head.x + head.width * 0.4f, head.y, head.width * 0.6f, head.height), Loc.Tr("B beendet", "Press B to finish"), _rowDetail);
            _rowDetail.alignment = keep;
        }
        Muted(Loc.Tr("Auf eigenes Gelände oder eine Felsmasse malen – Boden, Wand, Decke oder Fels.", "Paint on your own terrain or a rock mass – floor, wall, ceiling or rock."));
        // Modes are stored as plain integers 0–3 in tools.BrushMode. The grid highlights the entry
        // whose number matches and writes that number back on click.
        Grid(new (string Label, int Mode)[]
        {
            (Loc.Tr("Anheben", "Raise"), 0),
            (Loc.Tr("Absenken", "Lower"), 1),
            (Loc.Tr("Glätten", "Smooth"), 2),
            (Loc.Tr("Ebnen", "Flatten"), 3)
        }, 4, x => x.Label, x => tools.BrushMode == x.Mode, x => tools.BrushMode = x.Mode, false, null);
        tools.BrushRadius = Slider(Loc.Tr("Radius", "Radius"), tools.BrushRadius, 2f, 80f, "m");
        tools.BrushStrength = Slider(Loc.Tr("Stärke", "Strength"), tools.BrushStrength, 1f, 40f, "");
        // The rock-lift slider appears only when a map is loaded and has at least one rock mass. A
        // null map or an empty rock list skips the block.
        if (EditorSession.Map?.Rocks is { Count: > 0 })
        {
            float lift = Slider(Loc.Tr("Fels: Höhe/Strich", "Rock: height/stroke"), tools.RockLiftHeight, 0.1f, 10f, "m");
            // The value is written only when the slider actually moved. Otherwise an unrounded
            // stored value would be rewritten on every pass.
            if (!Mathf.Approximately(lift, tools.RockLiftHeight))
            {
                // Rounds to one decimal. For example, a drag to 2.37 stores 2.4.
                tools.RockLiftHeight = Mathf.Round(lift * 10f) / 10f;
            }
            Muted(Loc.Tr("Auf Felsmassen: Anheben/Absenken um diese Höhe je Strich, weich bis zum Pinselrand; Glätten bis 20 m; Ebnen nur auf Gelände.", "On rock masses: raise/lower by this height per stroke, fading out to the brush edge; smooth up to 20 m; flatten on terrain only."));
        }
        tools.BrushLockEdges = Toggle(Loc.Tr("Rand festhalten", "Lock edges"), tools.BrushLockEdges, Loc.Tr("Die äußerste Punktreihe bleibt, wie sie ist – Nähte zu Nachbarn reißen nicht auf.", "The outermost row of points stays as it is – seams to neighbors don't tear open."));
        Hint(Loc.Tr("Ebnen übernimmt die Höhe der ersten Berührung, Umschalt kehrt Anheben/Absenken um. Mausrad = Pinselgröße; Gelenke zu quer stehenden Flächen bleiben stehen.", "Flatten keeps the height of the first touch; Shift swaps raise and lower. Mouse wheel = brush size. Joins to angled pieces stay in place."));
        EndCard();
        Spacer(8f);
    }

    /// <summary>Die Rückrufe für ein Prop, solange dasselbe Prop gezeigt wird, wiederverwendet.</summary>
    private PropCalls PropCallsFor(PropSpec p)
    {
        // The cache is keyed by reference, not content. A different PropSpec instance with
        // identical fields still gets new PropCalls, while the same instance keeps its callbacks
        // across passes.
        if (_propCalls == null || !ReferenceEquals(_propCalls.P, p))
        {
            return _propCalls = new PropCalls(this, p);
        }
        return _propCalls;
    }

    /// <summary>
    /// Caches whether the prefab carries a surface material. The cache is keyed by prefab reference
    /// and MaterialCatalog.Version, so a catalog version change forces a recheck even for the same
    /// prefab. A null prefab returns false and leaves the cache untouched.
    /// </summary>
    private bool DpHasRock(GameObject prefab)
    {
        if (prefab == null)
        {
            return false;
        }
        if (!ReferenceEquals(prefab, _dpRockGo) || _dpRockVer != MaterialCatalog.Version)
        {
            _dpRockGo = prefab;
            _dpRockVer = MaterialCatalog.Version;
            _dpRock = SurfaceMaterials.HasSurface(prefab);
        }
        return _dpRock;
    }

    /// <summary>
    /// Caches by prefab reference only. The result is true when any MonoBehaviour in the prefab's
    /// children, inactive ones included, implements IInteractible.
    /// </summary>
    private bool InVanillaInteractive(GameObject prefab)
    {
        if (!ReferenceEquals(prefab, _itVanillaGo))
        {
            _itVanillaGo = prefab;
            _itVanilla = prefab.GetComponentsInChildren<MonoBehaviour>(true).Any(m => m is IInteractible);
        }
        return _itVanilla;
    }

    /// <summary>Kurzfassung des Einstellungs-Abschnitts, zwischengespeichert bis sich etwas ändert.</summary>
    private string DpSettingsSummary(PropSpec p)
    {
        // Only an explicit false counts as collider-less. A null Solid means the default, which is
        // solid.
        bool ghost = p.Solid == false;
        // The cached text is reused only when all six inputs match. Loc.Version is one of them, so
        // switching language rebuilds the summary.
        if (_dpSetText != null && _dpSetMat == p.Material && _dpSetBark == p.Bark && _dpSetSurf == p.Surface
            && _dpSetNested == p.NestedGeneration && _dpSetGhost == ghost && _dpSetLoc == Loc.Version)
        {
            return _dpSetText;
        }
        _dpSetMat = p.Material;
        _dpSetBark = p.Bark;
        _dpSetSurf = p.Surface;
        _dpSetNested = p.NestedGeneration;
        _dpSetGhost = ghost;
        _dpSetLoc = Loc.Version;
        List<string> parts = new List<string>();
        if (!string.IsNullOrEmpty(p.Bark))
        {
            parts.Add(Loc.Tr("Rinde ", "Bark ") + BarkLook.Label(p.Bark));
        }
        if (!string.IsNullOrEmpty(p.Surface))
        {
            parts.Add(InSurfaceLabel(p.Surface));
        }
        if (p.NestedGeneration)
        {
            parts.Add(Loc.Tr("eigene Generierung", "own spawns"));
        }
        if (ghost)
        {
            parts.Add(Loc.Tr("ohne Kollider", "no collider"));
        }
        // Parts are joined with " · ". For example, a prop with bark set and no collider gives
        // "Bark <label> · no collider". With nothing set, the summary reads "default".
        return _dpSetText = parts.Count > 0 ? string.Join(" · ", parts) : Loc.Tr("Standard", "default");
    }

    private void DrawSolid(PropSpec p)
    {
        // Items and prefabs with a PhotonView get no collider toggle at all. The method returns
        // before anything is drawn.
        if (PrefabCatalog.TryGet(p.Prefab, out GameObject prefab) && prefab != null
            && (ItemCatalog.IsItem(prefab) || prefab.GetComponentInChildren<PhotonView>(true) != null))
        {
            return;
        }
        bool ghost = p.Solid == false;
        bool wanted = Toggle(Loc.Tr("Ohne Kollider (nur zu sehen)", "No collider (visual only)"), ghost, Loc.Tr("Niemand steht darauf, stößt dagegen, klettert daran hoch oder bleibt hängen – für Lichtsäulen, Strahlen, Sterne, Schleier. Streuflächen und „Auf den Boden setzen“ gehen hindurch. Im Editor wählst du es weiter per Klick aus.", "Nobody stands on it, bumps into it, climbs it or gets stuck on it – for light pillars, beams, stars, veils. Scatter areas and “snap to ground” pass through. In the editor you can still click to select it."));
        // The warning uses the stored state from before this pass's toggle, so it appears only
        // once the collider is already off and an interaction exists.
        if (ghost && p.Interact != null)
        {
            Callout(Loc.Tr("Die E-Interaktion zielt auf Kollider – ohne Kollider kann sie niemand auslösen.", "The E interaction aims at colliders – without one nobody can trigger it."), CalloutKind.Warn);
        }
        if (wanted == ghost)
        {
            return;
        }
        PeakMap map = EditorSession.Map;
        // Collider-less is stored as false, but switching back stores null rather than true. This
        // returns the prop to the default.
        bool? solid = wanted ? false : null;
        // Applies the flag to every selected prop whose index is in range and non-null. p itself
        // is set again afterwards in case it is not among those entries.
        foreach (Sel sel in EditorSession.Selection)
        {
            if (sel.Kind == ForgeTag.Kind.Prop && map?.Props != null && sel.Index >= 0 && sel.Index < map.Props.Count && map.Props[sel.Index] != null)
            {
                map.Props[sel.Index].Solid = solid;
            }
        }
        p.Solid = solid;
        Change(false, false, true);
    }

    /// <summary>Schaltet das Aufsetzen um und rechnet die Drehung zwischen Welt- und Neigungsbezug um.</summary>
    private static void InSetSnap(PropSpec p, bool snap)
    {
        // DeltaAngle wraps the angle into −180..180, and the result is rounded to two decimals.
        // For example, 350.004 becomes −9.996 and then −10.
        static float Round2(float angle) => Mathf.Round(Mathf.DeltaAngle(0f, angle) * 100f) / 100f;

        p.SnapToGround = snap;
        // Without a full three-component position, only the snap flag changes and the rotation
        // stays as it is.
        if (p.Pos == null || p.Pos.Length < 3)
        {
            return;
        }
        // When gravity at the position points straight along world up, there is no tilt to
        // convert, so the rotation is left as is.
        Vector3 up = ForgeUp.GravityAt(TerrainBuilder.Vec(p.Pos));
        if (up == Vector3.up)
        {
            return;
        }
        Quaternion tilt = Quaternion.FromToRotation(Vector3.up, up);
        Quaternion rotation = Quaternion.Euler(InAt(p.Rot, 0, 0f), InAt(p.Rot, 1, 0f), InAt(p.Rot, 2, 0f));
        // Turning snap on stores inverse(tilt)·rotation, so tilt·stored equals the old world
        // rotation. Turning it off stores tilt·rotation. In both directions the converted value
        // represents the same overall orientation.
        Vector3 euler = (snap ? Quaternion.Inverse(tilt) * rotation : tilt * rotation).eulerAngles;
        p.Rot = new[] { Round2(euler.x), Round2(euler.y), Round2(euler.z) };
    }

    /// <summary>
    /// Only Prefab is replaced, so placement, scale, look and motion stay on the spec. The queued
    /// action also switches the tool back to Select.
    /// </summary>
    private void ReplacePropLater(PropSpec p, string placing, EditorTools tools)
    {
        Later(() =>
        {
            p.Prefab = placing;
            tools.SetTool(EditorTools.Tool.Select);
            Change(false, false, true);
        });
    }

    /// <summary>Inspektor eines platzierten Objekts.</summary>
    private void DrawProp(PropSpec p, EditorTools tools)
    {
        // NPC props have a separate inspector and skip everything below.
        if (NpcCatalog.Is(p.Prefab))
        {
            DrawNpcProp(p);
            return;
        }
        PropCalls calls = PropCallsFor(p);
        string category = PrefabCategories.Of(p.Prefab);
        InHeader(Loc.Tr("Objekt", "Object"), InPrimLabel(p.Prefab), PrefabCategories.Display(category), PrefabIcons.Get(p.Prefab), IconId.Box);
        // The actions row only appears for a single selection.
        if (EditorSession.Selection.Count == 1)
        {
            Actions();
        }
        // This reads Selection[0], so it relies on at least one selected entry. With several
        // selected, the planet field is shown with null instead of this prop's value.
        if (EditorSession.CanHavePlanet(EditorSession.Selection[0]))
        {
            InPlanet(EditorSession.Selection.Count == 1 ? p.Planet : null, null);
        }

        // The replace button appears only while the Place tool holds a prefab that differs from
        // this prop's.
        if (tools.Current == EditorTools.Tool.Place && !string.IsNullOrEmpty(tools.PlacingPrefab) && tools.PlacingPrefab != p.Prefab)
        {
            string placing = tools.PlacingPrefab;
            string placingLabel = InPrimLabel(placing);
            if (Button(Loc.Tr("→ durch „" + placingLabel + "“ ersetzen", "→ Replace with “" + placingLabel + "”"), Btn.Primary, IconId.Refresh, Loc.Tr("Tauscht den Baustein; Lage, Größe, Aussehen und Bewegung bleiben.", "Swaps the block; placement, size, look and motion are kept."), 28f))
            {
                ReplacePropLater(p, placing, tools);
            }
            Spacer(4f);
        }

        // The first scale component serves as the uniform scale. A missing or empty Scale counts
        // as 1.
        float uniform = p.Scale != null && p.Scale.Length != 0 ? p.Scale[0] : 1f;
        // Packs the yaw bits into the high 32 bits and the uniform scale into the low 32. Txt can
        // then cache the summary on one long key and unpack both values again with FromBits.
        long placeKey = Bits(InAt(p.Rot, 1, 0f)) << 32 | Bits(uniform);
        string placeSummary = Txt("prop.place", placeKey, k => string.Format("{0:0}° · {1}×", FromBits(k >> 32), InDec(FromBits(k & 0xFFFFFFFFL), "0.##")));
        if (BeginSection("prop.place", Loc.Tr("Lage", "Placement"), placeSummary, true, IconId.Move))
        {
            Vector3Row(Loc.Tr("Position", "Position"), p.Pos, "ppos", calls.Pos);
            InRotation(new Vector3(InAt(p.Rot, 0, 0f), InAt(p.Rot, 1, 0f), InAt(p.Rot, 2, 0f)), calls.Rot);
            if (PrefabCatalog.TryGet(p.Prefab, out GameObject itemPrefab) && ItemCatalog.IsItem(itemPrefab))
            {
                Callout(Loc.Tr("Gegenstand: feste Größe im Spiel – Skalieren wirkt nicht.", "Item: fixed size in game – scaling has no effect."), CalloutKind.Info);
            }
            float scale = Slider(Loc.Tr("Skalierung", "Scale"), uniform, 0.1f, 5f, "×");
            // The grid lambdas are created once through ??= and read these fields instead of
            // locals. _dpScalePicked is reset to NaN each pass, so only a click made in this pass
            // overrides the slider value.
            _dpScale = uniform;
            _dpScalePicked = float.NaN;
            Grid(InScaleSteps, 5, DpScaleLabel,
                _dpScaleActive ??= x => Mathf.Approximately(_dpScale, x),
                _dpScalePick ??= x => _dpScalePicked = x, true, null);
            if (!float.IsNaN(_dpScalePicked))
            {
                scale = _dpScalePicked;
            }
            if (!Mathf.Approximately(scale, uniform))
            {
                // The other two axes are scaled by the same factor as the first. For example,
                // Scale {2,4,1} with the slider moved to 3 gives factor 1.5 and {3,6,1.5}. A
                // near-zero uniform, or fewer than three components, sets all three axes to the
                // new value.
                float factor = Mathf.Abs(uniform) > 1e-05f ? scale / uniform : 1f;
                p.Scale = p.Scale != null && p.Scale.Length >= 3 && Mathf.Abs(uniform) > 1e-05f
                    ? new[] { scale, p.Scale[1] * factor, p.Scale[2] * factor }
                    : new[] { scale, scale, scale };
                Change(true, false, true);
            }
            if (EditorTools.Stretchable(p))
            {
                Vector3Row(Loc.Tr("Strecken", "Stretch"), p.Scale, "pscale", calls.Stretch);
                Hint(Loc.Tr("Breite × Höhe × Tiefe einzeln – oder in der Welt an den Seitengriffen ziehen (die Gegenseite bleibt stehen).", "Width × height × depth separately – or drag the side handles in the world (the opposite side stays put)."));
            }
            bool snap = Toggle(Loc.Tr("Auf den Boden setzen und zur Neigung ausrichten", "Snap to the ground and align to the slope"), p.SnapToGround, null);
            if (snap != p.SnapToGround)
            {
                // The rotation is converted along with the flag, so toggling snap does not visibly
                // turn the prop.
                InSetSnap(p, snap);
                Change(false, false, true);
            }
            SegmentRow(p.Segment, calls.Segment);
            TransitionRow(p.Segment, p.AlsoIn, calls.AlsoIn);
            EndSection();
        }

        // && binds tighter than ||. The test therefore reads: primitive, or (prefab found and it
        // has a rock surface).
        bool rocky = Primitives.IsPrimitive(p.Prefab) || PrefabCatalog.TryGet(p.Prefab, out GameObject rockPrefab) && DpHasRock(rockPrefab);
        if (rocky && BeginSection("prop.material", Loc.Tr("Material & Oberfläche", "Material & surface"), InMatSummary(p.Material, p.Surface), true, IconId.Tiles))
        {
            MatPicker(MatForProp(p));
            if (!Primitives.IsPrimitive(p.Prefab))
            {
                Hint(Loc.Tr("Automatisch nimmt bei Fels das Material des Bodens darunter, sonst das Biom des Gebiets. Gilt für alle gewählten Objekte.", "Automatic gives rock the material of the ground below, otherwise the biome of the area group. Applies to all selected objects."));
            }
            Spacer(4f);
            InSurface(p.Surface, calls.Surface);
            EndSection();
        }

        if (BeginSection("prop.settings", Loc.Tr("Einstellungen", "Settings"), DpSettingsSummary(p), true, IconId.Settings))
        {
            if (PrefabCatalog.TryGet(p.Prefab, out GameObject barkPrefab) && BarkLook.HasBark(barkPrefab))
            {
                InCaption(Loc.Tr("Rinde", "Bark"), null);
                Grid(InBarkChoices(), 2, x => x.Item1, calls.BarkActive, calls.BarkPick, true, null);
                Hint(Loc.Tr("Strand-Palmen des Spiels haben hellbraune Rinde, das Prefab graue.", "The game's beach palms have light brown bark, the prefab grey."));
            }
            // The surface picker sits here only when the material section above did not already
            // show it.
            if (!rocky)
            {
                InSurface(p.Surface, calls.Surface);
            }
            bool nested = Toggle(Loc.Tr("Eigene Generierung zulassen (Gegner, Beute, Pilze)", "Allow its own spawns (enemies, loot, mushrooms)"), p.NestedGeneration, null);
            if (nested != p.NestedGeneration)
            {
                p.NestedGeneration = nested;
                Change(false, false, true);
            }
            DrawSolid(p);
            EndSection();
        }

        DrawLoot(p);
        DrawLook(p.Look, calls.Look, "look", null);
        DrawMotion(p.Motion, calls.Motion, "p");
        DrawEmit(p);
        // Counts as networked only when a When condition is set and the prefab is an item or has a
        // PhotonView anywhere in its children.
        bool networked = !string.IsNullOrWhiteSpace(p.When) && PrefabCatalog.TryGet(p.Prefab, out GameObject whenPrefab) && whenPrefab != null
            && (ItemCatalog.IsItem(whenPrefab) || whenPrefab.GetComponentInChildren<PhotonView>(true) != null);
        DrawWhen(p.When, calls.When, "p", networked);
        DrawInteract(p);
        DrawBurn(p);
        DrawShaky(p);
        DrawLaunch(p);
        DrawHoneycombSeed(p);
        Spacer(4f);
        if (Button(Loc.Tr("Baustein tauschen …", "Swap block …"), false, IconId.Refresh, Loc.Tr("Zeigt ähnliche Bausteine links. Einen anklicken, dann hier „ersetzen“.", "Shows similar blocks on the left. Click one, then “Replace” here."), 28f))
        {
            // Filters the palette by the name prefix before the first space or underscore. For
            // example, "Rock_Big 2" gives "Rock".
            ShowInPalette(p.Prefab.Split(' ', '_')[0]);
        }
    }

    private static bool InIsLuggage(string prefabName)
    {
        // True only when the name resolves to a non-null prefab with a Luggage component in its
        // children, inactive ones included.
        return PrefabCatalog.TryGet(prefabName, out GameObject prefab) && prefab != null && prefab.GetComponentInChildren<Luggage>(true) != null;
    }

    private static LootMode LootModeOf(PropSpec p)
    {
        // Fixed items take priority over a loot list. A prop with both set is reported as Fixed,
        // and with neither it uses the game's pool.
        if (p.Items != null && p.Items.Length != 0)
        {
            return LootMode.Fixed;
        }
        return p.Loot != null && p.Loot.IsSet ? LootMode.Pool : LootMode.Game;
    }

    /// <summary>Inhalt eines Koffers: wie im Spiel, feste Gegenstände oder aus einer Liste.</summary>
    private void DrawLoot(PropSpec p)
    {
        // Contents only apply to luggage. Any other prefab draws nothing here.
        if (!InIsLuggage(p.Prefab))
        {
            return;
        }
        LootMode mode = LootModeOf(p);
        string summary = mode == LootMode.Fixed
            ? Loc.Tr(string.Format("{0} fest", p.Items.Length), string.Format("{0} fixed", p.Items.Length))
            : mode == LootMode.Pool && p.Loot.IsRef
                ? Loc.Tr("Liste „" + p.Loot.Ref + "“", "list “" + p.Loot.Ref + "”")
                : mode == LootMode.Pool
                    ? Loc.Tr(string.Format("Liste · {0}", p.Loot.Pool.Count), string.Format("list · {0}", p.Loot.Pool.Count))
                    : Loc.Tr("Zufall", "random");
        if (!BeginSection("prop.loot", Loc.Tr("Inhalt", "Contents"), summary, true, IconId.Box))
        {
            return;
        }
        Hint(Loc.Tr("Was beim Öffnen herauskommt.", "What comes out when it is opened."));
        Grid(new[] { LootMode.Game, LootMode.Fixed, LootMode.Pool }, 3, x => x switch
        {
            LootMode.Fixed => Loc.Tr("Fest", "Fixed"),
            LootMode.Game => Loc.Tr("Wie im Spiel", "Like the game"),
            _ => Loc.Tr("Aus Liste", "From list")
        }, x => x == mode, x =>
        {
            // Clicking the active mode does nothing. Otherwise InSetLootMode receives both the old
            // and the new mode.
            if (x == mode)
            {
                return;
            }
            Later(() =>
            {
                InSetLootMode(p, mode, x);
                Change(false, false, true);
            });
        }, false, x => x switch
        {
            LootMode.Fixed => Loc.Tr("Genau diese Gegenstände, jedes Mal.", "Exactly these items, every time."),
            LootMode.Game => Loc.Tr("Zufall aus dem Beutepool des Spiels.", "Random from the game's loot pool."),
            _ => Loc.Tr("Bei jedem Öffnen zufällig aus deiner Liste gezogen, gewichtet.", "Drawn at random from your list on every opening, weighted.")
        });
        if (mode == LootMode.Pool)
        {
            DrawLootSource(p);
        }
        else if (mode == LootMode.Game)
        {
            Spacer(4f);
            LootDropSlot(LootMode.Game, true);
        }
        else if (mode == LootMode.Fixed)
        {
            for (int i = 0; i < p.Items.Length; i++)
            {
                // The loop variable is copied because C# for-loops share one variable across
                // iterations. Without the copy, every deferred remove would see the final value of
                // i.
                int index = i;
                string item = p.Items[i];
                Rect row = Line(26f);
                if (IsRepaint)
                {
                    DrawRowContent(new Rect(row.x, row.y, row.width - 30f, row.height), string.Format("{0}. {1}", i + 1, ItemCatalog.Label(item)), item, false, IconId.Box, null, 0f);
                }
                if (ButtonAt(new Rect(row.xMax - 26f, row.y + 1f, 26f, row.height - 2f), "", _ghost, IconId.Close, Loc.Tr("Entfernen", "Remove"), TextAnchor.MiddleCenter))
                {
                    Later(() => InRemoveItem(p, index));
                }
            }
            Spacer(4f);
            LootDropSlot(LootMode.Fixed, p.Items.Length == 0);
            ItemPicker(add => InAddItem(p, add), false);
            Hint(Loc.Tr("Der Koffer legt die Gegenstände in dieser Reihenfolge ab; hat er weniger Plätze, entstehen weitere daneben.", "The luggage places the items in this order; if it has fewer slots, the rest appear next to it."));
        }
        EndSection();
    }

    /// <summary>Eigene oder gemeinsame Beuteliste eines Koffers.</summary>
    private void DrawLootSource(PropSpec p)
    {
        PeakMap map = EditorSession.Map;
        // Pool names are sorted case-insensitively. A map without pools gives an empty list.
        List<string> names = map.LootPools?.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>();
        // Matches the reference against pool names ignoring case, with the reference trimmed, and
        // shows the map's spelling. If no pool matches, the raw Ref is kept so a dangling
        // reference stays visible.
        string current = p.Loot.IsRef
            ? names.FirstOrDefault(n => string.Equals(n, p.Loot.Ref.Trim(), StringComparison.OrdinalIgnoreCase)) ?? p.Loot.Ref
            : null;
        if (names.Count > 0 || current != null)
        {
            // The null entry stands for "own list". The grid is only shown when there is a shared
            // pool or a reference.
            List<string> choices = new List<string> { null };
            choices.AddRange(names);
            // A reference to a missing pool is appended so the grid can still highlight it.
            if (current != null && !choices.Contains(current))
            {
                choices.Add(current);
            }
            Grid(choices, 2, x => x == null ? Loc.Tr("Eigene Liste", "Own list") : Loc.Tr("„" + x + "“", "“" + x + "”"), x => x == current, x =>
            {
                if (x == current)
                {
                    return;
                }
                Later(() =>
                {
                    InSetLootSource(map, p, x);
                    Change(false, false, true);
                });
            }, false, x => x == null
                ? Loc.Tr("Einträge nur für diesen Koffer.", "Entries for this luggage only.")
                : Loc.Tr(string.Format("Gemeinsame Liste der Karte – benutzt von {0} Koffer(n).", LootUsers(map, x)), string.Format("Shared list of the map – used by {0} luggage.", LootUsers(map, x))));
        }

        LootSpec shared = current != null ? map.LootPool(current) : null;
        // A reference whose pool is missing stops here, after the hint, with no editor or buttons.
        if (current != null && shared == null)
        {
            Hint(Loc.Tr("Die gemeinsame Liste „" + current + "“ fehlt in der Karte – der Koffer bleibt leer. Oben eine andere wählen.", "The shared list “" + current + "” is missing from the map – the luggage stays empty. Pick another one above."));
            return;
        }
        if (shared != null)
        {
            string name = TextRow(Loc.Tr("Name", "Name"), current, "lootpoolname");
            // A rename is queued only for a non-blank name that differs from the current one and
            // that LootPool does not already resolve.
            if (name != current && !string.IsNullOrWhiteSpace(name) && map.LootPool(name) == null)
            {
                Later(() =>
                {
                    InRenameLootPool(map, current, name.Trim());
                    Change(false, false, false);
                });
            }
            int users = LootUsers(map, current);
            Muted(Loc.Tr(string.Format("Gemeinsam: Änderungen gelten für alle {0} Koffer mit dieser Liste.", users), string.Format("Shared: changes apply to all {0} luggage using this list.", users)));
            DrawLootPool(p, shared, true);
        }
        else
        {
            DrawLootPool(p, p.Loot, false);
        }
        Spacer(4f);

        if (shared == null)
        {
            if (Button(Loc.Tr("Als gemeinsame Liste speichern", "Save as shared list"), false, IconId.Plus, Loc.Tr("Macht aus dieser Liste eine der Karte. Andere Koffer wählen sie oben aus – eine Änderung gilt dann für alle.", "Turns this list into one of the map. Other luggage picks it above – a change then applies to all."), 28f))
            {
                Later(() =>
                {
                    InShareLootPool(map, p);
                    Change(false, false, true);
                });
            }
        }
        else
        {
            if (Button(Loc.Tr("Eigene Kopie für diesen Koffer", "Own copy for this luggage"), false, IconId.Copy, Loc.Tr("Löst den Koffer von der gemeinsamen Liste; er behält ihre Einträge.", "Detaches the luggage from the shared list; it keeps the entries."), 28f))
            {
                Later(() =>
                {
                    // Cloning detaches this luggage. Later edits to the shared pool no longer
                    // reach it.
                    p.Loot = shared.Clone();
                    Change(false, false, true);
                });
            }
            if (Button(Loc.Tr("Gemeinsame Liste löschen", "Delete shared list"), false, IconId.Trash, Loc.Tr("Alle Koffer, die sie nutzen, behalten eine eigene Kopie.", "All luggage using it keeps its own copy."), 28f))
            {
                Later(() =>
                {
                    InDeleteLootPool(map, current);
                    Change(false, false, true);
                });
            }
        }

        // The list excludes p, so the button label adds 1 to count this luggage too.
        List<PropSpec> others = SelectedLuggage(map, p);
        if (others.Count > 0)
        {
            string tip = shared != null
                ? Loc.Tr("Alle markierten Koffer nutzen dann „" + current + "“.", "All selected luggage then uses “" + current + "”.")
                : Loc.Tr("Jeder markierte Koffer bekommt eine Kopie dieser Liste.", "Each selected luggage gets a copy of this list.");
            if (Button(Loc.Tr(string.Format("Allen {0} ausgewählten Koffern geben", others.Count + 1), string.Format("Give to all {0} selected luggage", others.Count + 1)), false, IconId.Check, tip, 28f))
            {
                Later(() =>
                {
                    foreach (PropSpec other in others)
                    {
                        // Items are cleared first, since LootModeOf would otherwise still report
                        // Fixed. A shared pool is handed out as a reference. An own list is cloned
                        // separately for each luggage, so no two share one instance.
                        other.Items = null;
                        other.Loot = shared == null ? p.Loot.Clone() : new LootSpec { Ref = current };
                    }
                    Change(false, false, true);
                });
            }
        }
    }

    private static int LootUsers(PeakMap map, string pool)
    {
        // Null props are skipped. Only the stored Ref is trimmed before the case-insensitive
        // comparison with the pool name.
        return map.Props.Count(x => x?.Loot != null && x.Loot.IsRef && string.Equals(x.Loot.Ref.Trim(), pool, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Collects the selected props whose index is in range, that are non-null, are not p itself,
    /// and are luggage.
    /// </summary>
    private static List<PropSpec> SelectedLuggage(PeakMap map, PropSpec p)
    {
        List<PropSpec> result = new List<PropSpec>();
        foreach (Sel sel in EditorSession.Selection)
        {
            if (sel.Kind == ForgeTag.Kind.Prop && sel.Index >= 0 && sel.Index < map.Props.Count)
            {
                PropSpec other = map.Props[sel.Index];
                if (other != null && !ReferenceEquals(other, p) && InIsLuggage(other.Prefab))
                {
                    result.Add(other);
                }
            }
        }
        return result;
    }
}
