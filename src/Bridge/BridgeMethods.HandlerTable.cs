/*
 * Maps bridge method names to handler delegates, each taking a JSON parameter object p and a
 * completion object j and answering through j.Complete. Handlers read p, act on the editor
 * session, loaded map, scene, local character, airport layout, panels or menus, then reply with a
 * JSON token or throw InvalidOperationException or ArgumentException with a German message.
 * Several handlers start work and complete only later through ForgeRunner.After, so the reply
 * reflects state after a delay rather than at call time. Shared static state is the PatchMerge
 * settings used by sky.set and the saved light map used by debug.shader; the static constructor
 * runs CollectAttributed once the field initialisers have built the table.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using LorviNex.Airport;
using LorviNex.Net;
using LorviNex.Teams;

namespace LorviNex.Bridge
{
    // Eingebaute Methoden der Brücke: Name → Handler.
    internal static partial class BridgeMethods
    {
        /// <summary>
        /// Lookup ignores case through OrdinalIgnoreCase, so "Map.Get" and "map.get" reach the same
        /// handler. The initialiser uses indexer assignment, so a key written twice keeps the later
        /// delegate instead of throwing; airport.get and airport.list are two distinct keys sharing
        /// one body.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Handler> Handlers =
            new System.Collections.Generic.Dictionary<string, Handler>(System.StringComparer.OrdinalIgnoreCase)
            {
            ["state"] = (p, j) => j.Complete(State()),

            // --- Karte lesen / ändern ---
            ["map.get"] = (p, j) => { var m = RequireMap(); if (m == null) throw new System.InvalidOperationException("Keine Karte geladen."); j.Complete(Newtonsoft.Json.Linq.JObject.FromObject(m)); },
            ["map.set"] = MapSet,
            ["map.merge"] = MapMerge,
            ["map.remove"] = MapRemove,
            ["map.update"] = MapUpdate,
            ["map.save"] = (p, j) => { RequireMap(); j.Complete(new JObject { ["saved"] = Editor.EditorSession.Save(), ["dir"] = Editor.EditorSession.MapDir }); },
            ["map.list"] = (p, j) => j.Complete(new JArray(Editor.EditorSession.ListMaps().Select(x => (JObject)new JObject { ["id"] = x.Id, ["title"] = x.Title }))),
            ["map.load"] = (p, j) => { RequireLevel(); Editor.EditorSession.LoadMap(Req(p, "id")); j.Complete(State()); },
            ["map.new"] = (p, j) => { RequireLevel(); Editor.EditorSession.NewMap(); if (p["title"] != null) Editor.EditorSession.Map.Title = p.Value<string>("title"); j.Complete(State()); },

            // --- Welt lesen ---
            ["world.height"] = WorldHeight,
            ["world.raycast"] = WorldRaycast,
            ["world.grid"] = WorldGrid,
            ["world.objects"] = WorldObjects,

            // --- Kataloge: wählbare Bausteine ---
            ["catalog.prefabs"] = CatalogPrefabs,
            ["catalog.hazards"] = (p, j) => j.Complete(new JArray(LorviNex.Build.HazardCatalog.All.Select(h => new JObject { ["name"] = h.Name, ["kind"] = h.Kind, ["biome"] = h.Biome, ["defaultSize"] = Vec(h.DefaultSize) }))),
            ["catalog.items"] = (p, j) => j.Complete(new JArray(LorviNex.Build.ItemCatalog.All.Where(i => Match(i.Prefab, p) || Match(i.Name, p)).Take(Limit(p))
                .Select(i => (JObject)new JObject { ["prefab"] = i.Prefab, ["label"] = i.Name }))),
            ["catalog.materials"] = (p, j) => j.Complete(p.Value<bool?>("surface") == true
                ? new JArray(LorviNex.Build.SurfaceMaterials.GameEntries().Concat(LorviNex.Build.SurfaceMaterials.CustomEntries(Editor.EditorSession.Map))
                    .Where(e => Match(e.Value, p) || Match(e.Label, p) || Match(e.Group, p)).Take(Limit(p))
                    .Select(e => (JObject)new JObject { ["value"] = e.Value, ["label"] = e.Label, ["group"] = e.Group, ["biome"] = e.Biome, ["shader"] = e.Shader, ["triplanar"] = e.Triplanar }))
                : new JArray(LorviNex.Build.MaterialCatalog.Names.Where(n => Match(n, p)).OrderBy(n => n).Take(Limit(p)))),
            ["catalog.natives"] = CatalogNatives,
            ["catalog.textures"] = (p, j) => j.Complete(new JObject
            {
                ["textures"] = new JArray(LorviNex.Build.LookApplier.ListTextures().Select(t => (JObject)new JObject { ["name"] = t.Name, ["source"] = t.Source })),
                ["mapFolder"] = string.IsNullOrEmpty(Editor.EditorSession.MapDir) ? null : Path.Combine(Editor.EditorSession.MapDir, "textures"),
                ["libraryFolder"] = LorviNex.Build.LookApplier.LibraryTextures,
                ["patterns"] = new JArray(LorviNex.Build.LookApplier.Patterns),
                ["shapes"] = new JArray(LorviNex.Build.Primitives.Names),
            }),
            ["catalog.models"] = (p, j) => j.Complete(new JObject
            {
                ["models"] = new JArray(LorviNex.Build.Models.ModelLibrary.All.OrderBy(e => e.Name).Select(e =>
                {
                    // Only animated entries with a template are searched, and the search includes
                    // inactive children; otherwise clips stays null and the reply carries "clips":
                    // null instead of an empty list.
                    var clips = e.Animated && e.Template != null ? e.Template.GetComponentInChildren<UnityEngine.Animation>(true) : null;
                    // Each clip length is rounded to two decimals in the reply, so 1.23456 seconds
                    // appears as 1.23.
                    return (JObject)new JObject
                    {
                        // The prefab id is the library name with a "model:" prefix, e.g. "crate"
                        // becomes "model:crate", the same form that models.reload lists.
                        ["prefab"] = "model:" + e.Name,
                        ["file"] = e.File,
                        ["source"] = e.Source,
                        ["vertices"] = e.Vertices,
                        ["materials"] = e.Materials,
                        ["size"] = Vec(e.Size),
                        ["error"] = e.Error,
                        ["warnings"] = new JArray(e.Warnings),
                        ["animated"] = e.Animated,
                        ["clips"] = clips == null ? null : new JArray(Enumerable.Cast<UnityEngine.AnimationState>(clips)
                            .Select(s => (JObject)new JObject { ["name"] = s.name, ["length"] = System.Math.Round(s.length, 2) })),
                        ["defaultClip"] = e.Animated && e.Template != null ? e.Template.GetComponentInChildren<UnityEngine.Animation>(true)?.clip?.name : null,
                    };
                })),
                ["mapFolder"] = string.IsNullOrEmpty(Editor.EditorSession.MapDir) ? null : Path.Combine(Editor.EditorSession.MapDir, "models"),
                ["libraryFolder"] = LorviNex.Build.Models.ModelLibrary.LibraryDir,
                ["formats"] = new JArray(LorviNex.Build.Models.ModelLibrary.Extensions),
            }),
            ["models.reload"] = (p, j) =>
            {
                // The reply reads ModelLibrary only after Reload returns, so Count and names
                // describe the library as it stands at that moment.
                LorviNex.Build.AssetLibrary.Reload();
                // Entries with an error get it appended to their id, e.g. "model:tree (Fehler:
                // …)", so one flat string list shows both loaded and failed models.
                j.Complete(new JObject
                {
                    ["models"] = LorviNex.Build.Models.ModelLibrary.Count,
                    ["names"] = new JArray(LorviNex.Build.Models.ModelLibrary.All.Select(e => "model:" + e.Name + (e.Error != null ? " (Fehler: " + e.Error + ")" : ""))),
                });
            },
            ["sky.get"] = (p, j) => j.Complete(new JObject
            {
                ["sky"] = RequireMap().Base.Sky == null ? null : JObject.FromObject(RequireMap().Base.Sky),
                ["presets"] = new JArray(LorviNex.Build.ForgeSky.Presets.Select(x => (JObject)new JObject
                {
                    // Each preset is listed with its name, label and sky spec; a preset without a
                    // sky spec yields null there, and timeOfDay is null when no DayNightManager
                    // exists, the JToken cast letting both ternary branches share one type.
                    ["name"] = x.Name, ["label"] = x.Label,
                    ["sky"] = x.Sky == null ? null : JObject.FromObject(x.Sky),
                })),
                ["timeOfDay"] = DayNightManager.instance != null ? (JToken)System.Math.Round(DayNightManager.instance.timeOfDay, 2) : null,
            }),
            ["sky.set"] = (p, j) =>
            {
                // Applies the request in a fixed order: preset, then patch, then clear. A preset
                // plus a sky patch therefore edits the preset copy, and clear:true wins over both.
                var map = RequireMap();
                // ForgeSky.Ensure runs before the sky spec is changed, regardless of which of the
                // three options the request uses.
                LorviNex.Build.ForgeSky.Ensure();
                // A preset name replaces the map's base sky with a copy of that preset, so later
                // patches do not alter the stored preset itself.
                var preset = p.Value<string>("preset");
                if (preset != null)
                    map.Base.Sky = LorviNex.Build.ForgeSky.PresetCopy(preset);          // Basis = Vorgabe
                // Only an object under "sky" is treated as a patch; any other token type under
                // that key is ignored.
                if (p["sky"] is JObject patch)
                {
                    // With no current sky the patch is merged into an empty object, so a patch
                    // alone creates a new sky spec from just the given fields.
                    var cur = map.Base.Sky != null ? JObject.FromObject(map.Base.Sky) : new JObject();
                    // PatchMerge replaces arrays wholesale and lets explicit nulls overwrite, e.g.
                    // {"fog":null} clears that field instead of being skipped.
                    cur.Merge(patch, PatchMerge);
                    // The merged JSON is converted back to a SkySpec; fields the spec does not
                    // declare are dropped by this round trip.
                    map.Base.Sky = cur.ToObject<LorviNex.Format.SkySpec>();
                }
                // Checked last, so {"preset":"x","clear":true} leaves the map with no sky at all.
                if (p.Value<bool?>("clear") == true) map.Base.Sky = null;
                // Commit records the change in the editor session; the hint in the reply notes
                // that saving to disk is a separate step.
                Editor.EditorSession.Commit();
                j.Complete(new JObject
                {
                    ["sky"] = map.Base.Sky == null ? null : JObject.FromObject(map.Base.Sky),
                    ["hint"] = "Wirkt sofort; peak_map_save speichert.",
                });
            },

            ["catalog.palette"] = (p, j) => j.Complete(new JArray(LorviNex.Build.LookApplier.Palette.Select(c => (JObject)new JObject
            {
                // Each palette entry gives its key as name, its display name as label and its
                // colour converted by ToHex.
                ["name"] = c.Key, ["label"] = c.Name, ["hex"] = LorviNex.Build.LookApplier.ToHex(c.Value),
            }))),

            // Bewegungsvorschau der Block-Achsen im Editor ein-/ausschalten und Zustand lesen.
            ["motion.preview"] = (p, j) =>
            {
                // The preview flag changes only when "on" is present, so a call without it just
                // reads the current state.
                if (p["on"] != null) LorviNex.Build.ForgeMotion.PreviewInEditor = p.Value<bool>("on");
                // "moving" is the inverse of ForgeMotion.Paused and "time" is ForgeMotion.Now
                // rounded to two decimals; the carry block exposes the motion statistics counters
                // unchanged.
                j.Complete(new JObject
                {
                    ["preview"] = LorviNex.Build.ForgeMotion.PreviewInEditor,
                    ["editor"] = Editor.EditorMode.Active,
                    ["moving"] = !LorviNex.Build.ForgeMotion.Paused,
                    ["time"] = System.Math.Round(LorviNex.Build.ForgeMotion.Now, 2),
                    // Mitnehm-Statistik: zeigt, warum jemand nicht mitkommt.
                    ["carry"] = new JObject
                    {
                        ["steps"] = LorviNex.Build.ForgeMotion.StatSteps,
                        ["applied"] = LorviNex.Build.ForgeMotion.StatApplied,
                        ["noCharacter"] = LorviNex.Build.ForgeMotion.StatNoCharacter,
                        ["noHit"] = LorviNex.Build.ForgeMotion.StatNoHit,
                        ["otherGround"] = LorviNex.Build.ForgeMotion.StatOther,
                        ["otherName"] = LorviNex.Build.ForgeMotion.StatOtherName,
                        ["inField"] = LorviNex.Build.ForgeMotion.StatInField,
                    },
                });
            },

            // --- Editor ---
            ["editor.enter"] = (p, j) => { RequireLevel(); Editor.EditorMode.Instance.SetActive(true); j.Complete(State()); },
            ["editor.leave"] = (p, j) => { Editor.EditorMode.Instance?.SetActive(false); j.Complete(State()); },
            ["editor.focus"] = (p, j) => { RequireLevel(); Editor.SegmentFocus.Set(p.Value<int?>("segment") ?? -1); j.Complete(State()); },
            ["editor.select"] = (p, j) =>
            {
                // Selection replaces the current one (additive: false); index defaults to 0 when
                // absent.
                RequireMap();
                // Kind converts the required kind string before selecting.
                Editor.EditorSession.Select(Kind(Req(p, "kind")), p.Value<int?>("index") ?? 0, additive: false);
                // unit=true: einen Teil anklicken greift seinen ganzen Verbund, nicht
                // nur das Teil – so kann der Verbund als Ganzes verschoben werden.
                if (p.Value<bool?>("unit") == true && Editor.EditorSession.Selection.Count > 0)
                {
                    // With unit:true the first selected part decides which compound is expanded
                    // into the selection.
                    var first = Editor.EditorSession.Selection[0];
                    // A part that belongs to no compound yields null and the selection stays as
                    // Select left it.
                    var unit = Editor.EditorSession.UnitOf(first);
                    if (unit != null)
                    {
                        // The compound's member list is reordered so the clicked part sits at
                        // index 0.
                        var members = Editor.EditorSession.MembersOf(unit);
                        // Remove followed by Insert puts the clicked part first even when
                        // MembersOf did not list it, so it always ends up as the anchor.
                        members.Remove(first);
                        members.Insert(0, first);                    // angeklickter Teil bleibt Anker
                        // Clearing before AddRange keeps the selection from holding the part
                        // twice.
                        Editor.EditorSession.Selection.Clear();
                        Editor.EditorSession.Selection.AddRange(members);
                    }
                }
                // Reads Selection[0], so this expects Select to have left at least one entry;
                // count reports the size after any compound expansion.
                var r = new JObject { ["selected"] = Editor.EditorSession.DescribeDe(Editor.EditorSession.Selection[0]), ["count"] = Editor.EditorSession.Selection.Count };
                // Bounds are optional: without a value the reply has no "bounds" key and framing
                // below is skipped.
                var bounds = Editor.EditorSession.SelectedBounds();
                if (bounds.HasValue) r["bounds"] = new JObject { ["center"] = Vec(bounds.Value.center), ["size"] = Vec(bounds.Value.size) };
                // The pivot reports the selected object's world position and its rotation as Euler
                // angles.
                var pivotObj = Editor.EditorSession.SelectedObject();
                if (pivotObj != null)
                    r["pivot"] = new JObject { ["pos"] = Vec(pivotObj.transform.position), ["rot"] = Vec(pivotObj.transform.rotation.eulerAngles) };
                // Framing happens only when frame:true is passed and the selection has bounds.
                if (p.Value<bool?>("frame") == true && bounds.HasValue)
                {
                    // Framing needs the editor camera rig; outside the editor this throws before
                    // any camera change.
                    var cam = Editor.EditorMode.Instance?.CameraRig ?? throw new System.InvalidOperationException("Editor nicht aktiv – editor.enter zuerst.");
                    // The camera is moved to frame the selection bounds, then its new position and
                    // forward direction are reported.
                    cam.Frame(bounds.Value);                                 // herranzoomen
                    r["camera"] = new JObject { ["pos"] = Vec(cam.transform.position), ["forward"] = Vec(cam.transform.forward) };
                }
                j.Complete(r);
            },
            ["editor.camera"] = EditorCamera,
            ["editor.duplicate"] = (p, j) =>
            {
                // When kind is given the selection is reset to that single entry first; otherwise
                // the existing selection is duplicated.
                RequireMap();
                if (p["kind"] != null) Editor.EditorSession.Select(Kind(Req(p, "kind")), p.Value<int?>("index") ?? 0, additive: false);
                // The scatter count is taken before duplicating so the reply can report how many
                // scatters were added.
                var n0 = Editor.EditorSession.Map.Scatters.Count;
                Editor.EditorSession.DuplicateSelected();
                // "dazu" is the scatter count after minus before, e.g. 10 before and 12 after
                // gives 2; "neu" describes whatever the selection holds after DuplicateSelected.
                j.Complete(new JObject { ["neu"] = new JArray(Editor.EditorSession.Selection.Select(sel => Editor.EditorSession.DescribeDe(sel))), ["scatters"] = Editor.EditorSession.Map.Scatters.Count, ["dazu"] = Editor.EditorSession.Map.Scatters.Count - n0 });
            },
            // editor.group: Teile (props:[i], terrain:[i]) oder die vorher gewählten zu einem Verbund zusammenfassen.
            ["editor.group"] = (p, j) =>
            {
                // Groups either the parts named in props and terrain or, when both lists are
                // missing, the current selection.
                RequireMap();
                // Teile vorwählen: props:[Index] und terrain:[Index] – gemischt erlaubt.
                var props = p["props"] as JArray;
                // Either list may be absent, and a non-array value under either key counts as
                // absent because of the as cast.
                var terrain = p["terrain"] as JArray;
                // Supplying either list replaces the current selection entirely; with neither,
                // grouping works on what was already selected.
                if (props != null || terrain != null)
                {
                    // Collects every requested part first, so an out-of-range index throws before
                    // the selection is touched.
                    var sels = new System.Collections.Generic.List<Editor.Sel>();
                    // A missing list is replaced by an empty JArray so both loops can run
                    // unconditionally.
                    foreach (var v in props ?? new JArray())
                    {
                        // The explicit int cast throws for tokens that are not numbers.
                        var i = (int)v;
                        // Valid indices run from 0 to Count-1; with five props the message reads
                        // "0–4", and with no props every index is rejected.
                        if (i < 0 || i >= Editor.EditorSession.Map.Props.Count)
                            throw new System.ArgumentException($"props: Index {i} gibt es nicht (0–{Editor.EditorSession.Map.Props.Count - 1}).");
                        // The part is recorded as a Prop selection with its index into Map.Props.
                        sels.Add(new Editor.Sel(Editor.ForgeTag.Kind.Prop, i));
                    }
                    foreach (var v in terrain ?? new JArray())
                    {
                        // The same int cast and range check apply to terrain indices, against
                        // Map.Terrain.
                        var i = (int)v;
                        if (i < 0 || i >= Editor.EditorSession.Map.Terrain.Count)
                            throw new System.ArgumentException($"terrain: Index {i} gibt es nicht (0–{Editor.EditorSession.Map.Terrain.Count - 1}).");
                        // Props and terrain may be mixed in one request; both end up in the same
                        // selection list.
                        sels.Add(new Editor.Sel(Editor.ForgeTag.Kind.Terrain, i));
                    }
                    // ClearSelection runs only after all indices have passed their checks.
                    Editor.EditorSession.ClearSelection();
                    // Distinct drops repeated entries, so props:[2,2] selects that prop once.
                    Editor.EditorSession.Selection.AddRange(sels.Distinct());
                }
                // The stopwatch measures only GroupSelection, and its time is reported as "ms".
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // A null result means no compound was made; the message asks for at least two
                // terrain pieces or objects.
                var unit = Editor.EditorSession.GroupSelection() ?? throw new System.ArgumentException(
                    "Mindestens zwei Geländestücke/Objekte angeben (props, terrain) oder vorher wählen.");
                sw.Stop();
                // "parts" is the selection size after grouping.
                j.Complete(new JObject { ["unit"] = unit, ["parts"] = Editor.EditorSession.Selection.Count, ["ms"] = sw.ElapsedMilliseconds });
            },
            ["editor.ungroup"] = (p, j) =>
            {
                RequireMap();
                // name is preferred; unit is used only when it is a string, so a number under unit
                // is ignored.
                var unit = p.Value<string>("name") ?? (p["unit"]?.Type == JTokenType.String ? p.Value<string>("unit") : null);
                // Without an explicit name, the compound of the first selected part is used.
                if (string.IsNullOrEmpty(unit) && Editor.EditorSession.HasSelection)
                    unit = Editor.EditorSession.UnitOf(Editor.EditorSession.Selection[0]);
                // An empty string counts as missing, so name:"" with nothing selected still
                // throws.
                if (string.IsNullOrEmpty(unit)) throw new System.ArgumentException("name (Verbund) angeben oder ein Teil des Verbunds wählen.");
                // Only UngroupUnit is timed.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // A false result from UngroupUnit is reported as the compound having no parts.
                if (!Editor.EditorSession.UngroupUnit(unit)) throw new System.ArgumentException($"Verbund „{unit}“ hat keine Teile.");
                sw.Stop();
                j.Complete(new JObject { ["unit"] = unit, ["ms"] = sw.ElapsedMilliseconds });
            },
            // editor.align: richtet die Auswahl auf einer Achse an min, center oder max aus.
            // items:[{kind,index}] und props:[Index] setzen die Auswahl; key {kind,index} bleibt
            // stehen, alle anderen rücken an ihn heran.
            ["editor.align"] = (p, j) =>
            {
                // Aligns the selection along one axis to the min, centre or max edge, optionally
                // keeping a key entry fixed.
                RequireMap();
                // The editor tools are required; outside the editor this throws before the
                // selection is changed.
                var tools = Editor.EditorMode.Instance?.Tools ?? throw new System.InvalidOperationException("Editor nicht aktiv – editor.enter zuerst.");
                // Auswahl setzen: Items (jeder Typ) und/oder Props per Index.
                if (p["items"] != null || p["props"] != null) {
                    // Each items entry must be an object with kind and an optional index
                    // defaulting to 0.
                    var sels = new System.Collections.Generic.List<Editor.Sel>();
                    foreach (var v in p["items"] as JArray ?? new JArray()) {
                        // A non-object entry aborts the whole request before the selection is
                        // changed.
                        if (!(v is JObject o)) throw new System.ArgumentException("items: Liste aus {kind, index}.");
                        sels.Add(new Editor.Sel(Kind(Req(o, "kind")), o.Value<int?>("index") ?? 0));
                    }
                    foreach (var v in p["props"] as JArray ?? new JArray()) {
                        // Prop indices are checked against Map.Props exactly as in editor.group.
                        var i = (int)v;
                        if (i < 0 || i >= Editor.EditorSession.Map.Props.Count)
                            throw new System.ArgumentException($"props: Index {i} gibt es nicht (0–{Editor.EditorSession.Map.Props.Count - 1}).");
                        sels.Add(new Editor.Sel(Editor.ForgeTag.Kind.Prop, i));
                    }
                    // The new selection is applied only after every entry has been parsed.
                    Editor.EditorSession.ClearSelection();
                    // Distinct keeps one entry per kind and index even if items and props name the
                    // same prop.
                    Editor.EditorSession.Selection.AddRange(sels.Distinct());
                }
                // axis x/y/z
                var axis = "xyz".IndexOf((Req(p, "axis") ?? "").Trim().ToLowerInvariant());
                // IndexOf finds the trimmed lower-case text inside "xyz", and the length check
                // rejects inputs that IndexOf would accept: "Y" maps to 1, but "xy" and "" both
                // give 0 yet fail the single-character test.
                if (axis < 0 || Req(p, "axis").Trim().Length != 1) throw new System.ArgumentException("axis: x, y (Höhe) oder z.");
                // to min/center/max (bei y auch bottom/top/oben/unten/mitte)
                var toWord = (p.Value<string>("to") ?? "center").Trim().ToLowerInvariant();
                // Words map to edge codes 0, 1 and 2, with "center" as the default; bottom/top and
                // unten/oben are accepted on every axis, not only y.
                int to = toWord == "min" || toWord == "bottom" || toWord == "unten" ? 0
                       : toWord == "center" || toWord == "mid" || toWord == "mitte" ? 1
                       : toWord == "max" || toWord == "top" || toWord == "oben" ? 2
                       : throw new System.ArgumentException("to: min, center oder max (bei y auch bottom/top).");
                // The key stays null unless a key object is given, and then it must already be
                // part of the selection.
                Editor.Sel? key = null;
                if (p["key"] is JObject ko)
                {
                    key = new Editor.Sel(Kind(Req(ko, "kind")), ko.Value<int?>("index") ?? 0);
                    // Checking membership after the selection is set lets a request choose items
                    // and key together.
                    if (!Editor.EditorSession.Selection.Contains(key.Value)) throw new System.ArgumentException("key gehört nicht zur Auswahl – erst wählen (items) oder key weglassen.");
                }
                // AlignApply returns how many entries moved and reports unsnapped entries through
                // the out value; say: true is passed on to it.
                var moved = tools.AlignApply(axis, to, key, out var unsnapped, say: true);
                // The alignable items are read after AlignApply; fewer than two is then reported
                // as an error.
                var items = tools.AlignItems();
                if (items.Count < 2) throw new System.ArgumentException("Mindestens zwei ausrichtbare Einträge wählen (Objekte, Gelände, Gefahren, Felsmassen, Marker, Insel-Objekte – keine Flächen/Biome).");
                // With a key the reference box is the key item's own box; otherwise AlignFrame
                // supplies it.
                var frame = key.HasValue ? tools.AlignKeyItemOf(key.Value) : (Editor.EditorTools.AlignItem)null;
                // The reported value is the chosen edge of that box on the chosen axis, rounded to
                // three decimals.
                var box = frame != null ? frame.Box : tools.AlignFrame();
                // The hint depends on moved: zero means everything was already aligned.
                j.Complete(new JObject
                {
                    ["moved"] = moved,
                    ["unsnapped"] = unsnapped,
                    ["aligned"] = Editor.EditorTools.AlignNameDe(axis, to),
                    ["value"] = System.Math.Round(Editor.EditorTools.AlignEdge(box, axis, to), 3),
                    ["items"] = new JArray(items.Select(it => new JObject {
                        ["parts"] = new JArray(it.Parts.Select(Editor.EditorSession.DescribeDe)),
                        ["unit"] = it.Unit, ["min"] = Vec(it.Box.min), ["max"] = Vec(it.Box.max)
                    })),
                    ["hint"] = moved > 0 ? "Ein Schritt im Verlauf (Strg+Z). peak_map_save speichert." : "Schon ausgerichtet – nichts bewegt.",
                });
            },
            // editor.hide: blendet Einträge lokal aus oder ein (nichts wird gelöscht).
            // kind+index, gebiet, gebiet+ebene oder all:true (alles zeigen).
            ["editor.hide"] = (p, j) =>
            {
                // Hides or shows entries locally; nothing is deleted from the map.
                RequireMap();
                // Options are checked in order all, kind, ebene, gebiet, so {gebiet:"A", ebene:2}
                // toggles the level and not the whole area.
                if (p.Value<bool?>("all") == true) Editor.Sichtbarkeit.AllesZeigen();
                else if (p["kind"] != null) Editor.Sichtbarkeit.ToggleEintrag(Kind(Req(p, "kind")), p.Value<int?>("index") ?? 0);
                else if (p["ebene"] != null) Editor.Sichtbarkeit.ToggleEbene(p.Value<string>("gebiet") ?? "", p.Value<int>("ebene"));
                else if (p["gebiet"] != null) Editor.Sichtbarkeit.ToggleGebiet(p.Value<string>("gebiet"));
                else throw new System.ArgumentException("kind+index, gebiet[+ebene] oder all: true angeben.");
                // After toggling, tagged objects under the map root are counted by their own
                // active flag.
                int sichtbar = 0, aus = 0;
                // The map root is found from the MapHandler singleton; with no root both counts
                // stay 0.
                var root = LorviNex.Build.MapBuilder.FindRoot(Zorro.Core.Singleton<MapHandler>.Instance);
                // Inactive objects are included in the search so hidden entries can be counted.
                if (root != null)
                    foreach (var tag in root.GetComponentsInChildren<Editor.ForgeTag>(true))
                        if (tag.kind != Editor.ForgeTag.Kind.Marker && tag.kind != Editor.ForgeTag.Kind.Native)
                        { if (tag.gameObject.activeSelf) sichtbar++; else aus++; }
                // "ausgeblendet" is the Sichtbarkeit count, while the two object counts come from
                // the scene scan above and exclude markers and natives.
                j.Complete(new JObject { ["ausgeblendet"] = Editor.Sichtbarkeit.Anzahl, ["objekteSichtbar"] = sichtbar, ["objekteAus"] = aus });
            },
            ["editor.rebuild"] = (p, j) => { RequireMap(); Editor.EditorSession.Commit(); Editor.EditorSession.Rebuild(); j.Complete(State()); },

            // --- Debug: Zustand der Figur und fremde Komponenten an ihr lesen ---
            ["debug.fly"] = (p, j) =>
            {
                // Reports the local character's hip physics and every component that belongs to
                // neither the game assembly nor a UnityEngine namespace.
                var c = Character.localCharacter ?? throw new System.InvalidOperationException("Kein Charakter.");
                // The hip rig may be null; the matching reply fields then become null.
                var rig = c.GetBodypartRig(BodypartType.Hip);
                // One JSON object is collected per foreign component.
                var comps = new Newtonsoft.Json.Linq.JArray();
                // Inactive children are included in the component search.
                foreach (var comp in c.GetComponentsInChildren<UnityEngine.Component>(true))
                {
                    // Components whose scripts cannot be loaded show up as null and are skipped.
                    if (comp == null) continue;
                    // The component's runtime type decides the assembly and namespace filters
                    // below.
                    var t = comp.GetType();
                    // Nur Komponenten, die weder aus dem Spiel noch aus Unity kommen.
                    if (t.Assembly == typeof(Character).Assembly) continue;
                    // StartsWith also excludes nested namespaces such as UnityEngine.UI.
                    if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine")) continue;
                    // Holds the bool and float field values of one component.
                    var obj = new JObject();
                    // Public and non-public instance fields declared or inherited as visible are
                    // read by reflection.
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Only bool and float fields are reported; a field whose read or
                        // conversion throws is silently left out.
                        if (f.FieldType == typeof(bool) || f.FieldType == typeof(float))
                        { try { obj[f.Name] = JToken.FromObject(f.GetValue(comp)); } catch { } }
                    }
                    // enabled is the Behaviour flag where the component is a Behaviour and true
                    // for every other component type.
                    comps.Add(new JObject { ["type"] = t.FullName, ["assembly"] = t.Assembly.GetName().Name, ["enabled"] = comp is UnityEngine.Behaviour b ? b.enabled : true, ["fields"] = obj });
                }
                // ragdollControl is rounded to two decimals; pos is the character's Center.
                j.Complete(new JObject
                {
                    ["pos"] = Vec(c.Center),
                    ["hipVelocity"] = rig != null ? Vec(rig.linearVelocity) : (JToken)null,
                    ["useGravity"] = rig != null ? (JToken)rig.useGravity : null,
                    ["kinematic"] = rig != null ? (JToken)rig.isKinematic : null,
                    ["isGrounded"] = c.data.isGrounded,
                    ["isClimbing"] = c.data.isClimbing,
                    ["ragdollControl"] = System.Math.Round(c.data.currentRagdollControll, 2),
                    ["foreignComponents"] = comps,
                });
            },

            // --- Debug: Startpunkte und Platzverteilung lesen ---
            ["debug.spawn"] = (p, j) =>
            {
                // Reports spawn state; MapHandler and the local character may both be null, and
                // the reply degrades to false or null for them.
                var map = MapHandler.Instance;
                var me = Character.localCharacter;
                // The local spawn point is looked up by the session seat number.
                var mySpawn = SpawnPoint.GetSpawnPoint(Peak.Network.NetCode.Session.SeatNumber);
                // All SpawnPoint objects, inactive ones included, are listed in no particular
                // order.
                var allSpawns = UnityEngine.Object.FindObjectsByType<SpawnPoint>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None);
                // rank and slot are shifted by one, so a zero-based SlotFor result of 0 appears as
                // slot 1; slot is null while ForgeSpawns is not active, and players are ordered by
                // ActorNumber.
                j.Complete(new JObject
                {
                    ["pending"] = LorviNex.Generation.SpawnPlacer.Pending,
                    ["custom"] = LorviNex.Build.ForgeSpawns.Active,
                    ["mode"] = LorviNex.Build.ForgeSpawns.Mode,
                    ["count"] = LorviNex.Build.ForgeSpawns.Count,
                    ["rank"] = LorviNex.Build.ForgeSpawns.Rank(Peak.Network.NetCode.Session.SeatNumber) + 1,
                    ["slot"] = LorviNex.Build.ForgeSpawns.Active ? (int?)(LorviNex.Build.ForgeSpawns.SlotFor(Peak.Network.NetCode.Session.SeatNumber) + 1) : null,
                    ["players"] = new JArray(Photon.Pun.PhotonNetwork.PlayerList.OrderBy(pl => pl.ActorNumber)
                        .Select(pl => (JObject)new JObject { ["actor"] = pl.ActorNumber, ["name"] = pl.NickName,
                            ["slot"] = LorviNex.Build.ForgeSpawns.Active ? (int?)(LorviNex.Build.ForgeSpawns.SlotFor(pl.ActorNumber) + 1) : null })),
                    ["last"] = LorviNex.Generation.SpawnPlacer.LastResult,
                    ["startRoutineDone"] = map != null && map.hasFinishedStartRoutine,
                    ["character"] = me != null ? Vec(me.Center) : null,
                    ["seat"] = Peak.Network.NetCode.Session.SeatNumber,
                    ["mySpawn"] = mySpawn != null ? Vec(mySpawn.transform.position) : null,
                    ["spawnPoints"] = new JArray(allSpawns.Select(x => (JObject)new JObject { ["name"] = x.name, ["pos"] = Vec(x.transform.position) })),
                });
            },

            // --- Debug: blockiert den Hauptthread für seconds Sekunden (höchstens 120). ---
            ["debug.stall"] = (p, j) =>
            {
                // seconds defaults to 12, is clamped to 0–120 and converted to milliseconds: 0.5
                // gives 500, 300 gives 120000 and -3 gives 0.
                int ms = (int)(System.Math.Max(0, System.Math.Min(120, p.Value<double?>("seconds") ?? 12)) * 1000);
                // The reply reports measured time, which can exceed the requested sleep.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Sleep holds the thread that runs this handler for the whole duration.
                System.Threading.Thread.Sleep(ms);     // blockiert auch Updates/Coroutinen
                // Completion happens only after the sleep, so the caller waits for the full stall.
                j.Complete(new JObject { ["sleptMs"] = sw.ElapsedMilliseconds });
            },

            // --- Editor verlassen und an dieser Stelle spielen. ---
            ["editor.playHere"] = (p, j) =>
            {
                // Needs a loaded level and an active editor before handing over to PlayHere.
                RequireLevel();
                // Outside the editor there is nothing to leave, so this throws.
                if (!Editor.EditorMode.Active) throw new System.InvalidOperationException("Editor ist aus – erst editor.enter.");
                // The editor instance performs the switch from editing to playing.
                var em = Editor.EditorMode.Instance;
                // Without pos the argument is null and PlayHere picks the point itself.
                em.PlayHere(p["pos"] != null ? Vec(p["pos"]) : (UnityEngine.Vector3?)null);
                // "player" is null when no local character exists right after the switch.
                j.Complete(new JObject { ["editor"] = Editor.EditorMode.Active, ["player"] = Character.localCharacter != null ? Vec(Character.localCharacter.Center) : null });
            },

            // --- Fußballplatz samt Toren und Startpunkten je Team. ---
            ["editor.pitch"] = (p, j) =>
            {
                // Builds a football pitch with goals and per-team spawns, from request values or
                // defaults.
                RequireLevel();
                if (!Editor.EditorMode.Active) throw new System.InvalidOperationException("Editor ist aus – erst editor.enter.");
                // Missing keys fall back to a 56 × 34 pitch, 7 × 2.8 × 2.2 goals and 4 spawns per
                // team, with every decoration switched on.
                var opt = new Editor.EditorSession.PitchOptions
                {
                    Length = p.Value<float?>("length") ?? 56f,
                    Width = p.Value<float?>("width") ?? 34f,
                    GoalWidth = p.Value<float?>("goalWidth") ?? 7f,
                    GoalHeight = p.Value<float?>("goalHeight") ?? 2.8f,
                    GoalDepth = p.Value<float?>("goalDepth") ?? 2.2f,
                    SpawnsPerTeam = p.Value<int?>("spawnsPerTeam") ?? 4,
                    Stripes = p.Value<bool?>("stripes") ?? true,
                    Lines = p.Value<bool?>("lines") ?? true,
                    Flags = p.Value<bool?>("flags") ?? true,
                    Goals = p.Value<bool?>("goals") ?? true,
                    Kickoff = p.Value<bool?>("kickoff") ?? true,
                };
                // post and net turn an explicit null into "", while absent keys leave the
                // PitchOptions default.
                if (p["post"] != null) opt.PostMaterial = p.Value<string>("post") ?? "";
                if (p["net"] != null) opt.NetMaterial = p.Value<string>("net") ?? "";
                // Grass materials are set only when their key is present.
                if (p["grassA"] != null) opt.GrassA = p.Value<string>("grassA");
                if (p["grassB"] != null) opt.GrassB = p.Value<string>("grassB");
                // Ohne Angabe: Boden unter dem Blick, Feldrichtung nach Kamera.
                UnityEngine.Vector3 center;
                // Without center the pitch goes at the ground point resolved from the editor view,
                // facing along the camera.
                float yaw;
                // An explicit center takes yaw from the request, defaulting to 0.
                if (p["center"] != null)
                {
                    center = Vec(p["center"]);
                    yaw = p.Value<float?>("yaw") ?? 0f;
                }
                else
                {
                    // ResolvePlayPoint(null) yields the ground point in view, or null when none is
                    // found.
                    var place = Editor.EditorMode.Instance != null
                        ? Editor.EditorMode.Instance.ResolvePlayPoint(null)
                        : (UnityEngine.Vector3?)null;
                    // No ground in view and no center given aborts before anything is built.
                    if (place == null) throw new System.InvalidOperationException("Kein Boden in Sicht – center angeben oder die Kamera auf den Boden richten.");
                    // The pitch centre becomes the resolved ground point.
                    center = place.Value;
                    // The camera rig supplies the default heading when yaw is absent.
                    var yawCam = Editor.EditorMode.Instance?.CameraRig;
                    // Ohne yaw: Blickrichtung der Kamera, auf 5 Grad gerundet.
                    yaw = p.Value<float?>("yaw")
                          ?? (yawCam != null
                              ? UnityEngine.Mathf.Round(yawCam.transform.eulerAngles.y / 5f) * 5f
                              : 0f);
                }
                // CreatePitch returns a message, which is passed back with the centre and yaw
                // actually used.
                var msg = Editor.EditorSession.CreatePitch(center, yaw, opt);
                // Counts are read after building; spawns is 0 when the map has no spawn list.
                j.Complete(new JObject
                {
                    ["message"] = msg, ["center"] = Vec(center), ["yaw"] = yaw,
                    ["props"] = Editor.EditorSession.Map.Props.Count,
                    ["hazards"] = Editor.EditorSession.Map.Hazards.Count,
                    ["spawns"] = Editor.EditorSession.Map.Spawns?.Points?.Count ?? 0,
                });
            },

            // --- Torrahmen nachrüsten: für eine Torzone (index) oder alle ohne Rahmen. ---
            ["editor.goalFrame"] = (p, j) =>
            {
                // Adds goal frames to one goal zone, or to every zone still without a frame.
                RequireLevel();
                if (!Editor.EditorMode.Active) throw new System.InvalidOperationException("Editor ist aus – erst editor.enter.");
                // A fresh PitchOptions supplies default dimensions; only post and net materials
                // can be overridden here.
                var opt = new Editor.EditorSession.PitchOptions();
                if (p["post"] != null) opt.PostMaterial = p.Value<string>("post") ?? "";
                if (p["net"] != null) opt.NetMaterial = p.Value<string>("net") ?? "";
                // Collects the messages of frames that were built.
                var built = new JArray();
                // With index only that zone is handled; otherwise the zones lacking a frame are
                // listed first.
                var indices = p["index"] != null ? new System.Collections.Generic.List<int> { p.Value<int>("index") } : Editor.EditorSession.GoalZonesWithoutFrame();
                foreach (var zi in indices)
                {
                    // A null message means no frame was built for that zone, and it is left out of
                    // "built".
                    var msg = Editor.EditorSession.BuildGoalFrame(zi, opt);
                    if (msg != null) built.Add(msg);
                }
                // withoutFrame is recomputed after building, so it lists the zones that still lack
                // frames.
                j.Complete(new JObject { ["built"] = built, ["withoutFrame"] = new JArray(Editor.EditorSession.GoalZonesWithoutFrame()) });
            },

            // --- Editor-UI fernsteuern. ---
            ["editor.ui"] = (p, j) => { RequireLevel(); j.Complete(Newtonsoft.Json.Linq.JToken.FromObject(Editor.EditorUi.Remote(p))); },

            ["editor.say"] = (p, j) => { Editor.EditorSession.Say(Req(p, "text"), p.Value<float?>("seconds") ?? 5f); j.Complete(true); },

            ["debug.mouse"] = (p, j) => (DebugMouse.Instance ?? throw new System.InvalidOperationException("Kein DebugMouse.")).Run(Req(p, "script"), j),

            // --- Spieler: lesen/teleportieren ---
            ["player.position"] = (p, j) => j.Complete(Character.localCharacter != null ? Vec(Character.localCharacter.Center) : null),
            ["player.teleport"] = (p, j) => j.Complete(new JObject { ["ok"] = Editor.EditorSession.TeleportPlayer(Vec(p["pos"])) }),

            // --- Sicht: ein Bild zurück ---
            ["view.screenshot"] = ViewScreenshot,

            // --- Validieren + Segmente ---
            ["validate"] = Validate,
            ["validate.reach"] = ValidateReach,
            ["segment.list"] = (p, j) => j.Complete(new JObject { ["segments"] = new JArray(Enumerable.Range(0, Editor.SegmentFocus.Count).Select(i => SegmentInfo(RequireMap(), i))), ["hint"] = "move: segment + offset (Versatz) oder pos (Ziel des Griffs) und/oder yaw; reset. Griff = Lagerfeuer des Segments." }),
            ["segment.move"] = SegmentMoveMethod,
            ["segment.fog"] = SegmentFogMethod,

            // --- Wackelblock an props[index] auslösen. ---
            ["debug.shaky"] = (p, j) =>
            {
                // Triggers the shaky block registered for props[index].
                int idx = p.Value<int>("index");
                // A missing or null registry entry is reported as no shaky block at that index.
                if (!LorviNex.Build.ForgeShaky.Registry.TryGetValue(idx, out var sh) || sh == null)
                    throw new System.ArgumentException($"Kein Wackelblock an props[{idx}].");
                // The registry check runs first, so a bad index is reported even inside the
                // editor.
                if (Editor.EditorMode.Active) throw new System.InvalidOperationException("Im Editor ruht der Wackelblock – erst editor.leave bzw. playHere.");
                // Trigger starts the block's own behaviour; the reply only confirms the call.
                sh.Trigger();
                j.Complete(new JObject { ["index"] = idx, ["triggered"] = true });
            },

            // --- FPS-Messung über seconds Sekunden (1–60). ---
            ["debug.frames"] = (p, j) =>
            {
                // seconds defaults to 5.
                var seconds = p.Value<float?>("seconds") ?? 5f;
                // The span is clamped to 1–60 seconds, so 0.2 becomes 1 and 90 becomes 60.
                var sec = UnityEngine.Mathf.Clamp(seconds, 1f, 60f);
                // The old probe result is cleared first so the reply cannot carry a stale one.
                Editor.EditorUi.TextProbeResult = null;
                // The text probe is requested only when probe:true.
                if (p.Value<bool?>("probe") == true) Editor.EditorUi.TextProbeRequested = true;
                // exact, gui and loop default to false.
                DebugFrames.Start(sec, p.Value<bool?>("exact") ?? false, p.Value<bool?>("gui") ?? false, p.Value<bool?>("loop") ?? false);
                // The reply is sent 0.3 seconds after the measuring span ends, e.g. 5.3 seconds
                // for 5; this handler returns without completing.
                LorviNex.Build.Items.ForgeRunner.After(sec + 0.3f, () => j.Complete(DebugFrames.Result()));
            },

            // --- Debug: Spielerfigur selbsttätig laufen lassen und die Strecke messen. ---
            ["debug.walk"] = (p, j) =>
            {
                // Inside the editor the character is frozen, so walking is refused.
                if (Editor.EditorMode.Active) throw new System.InvalidOperationException("Im Editor ist die Figur eingefroren – erst editor.leave bzw. playHere.");
                // stop:true ends a running walk and answers at once, skipping the measurement.
                if (p.Value<bool?>("stop") == true) { DebugWalk.Stop(); j.Complete(new JObject { ["stopped"] = true }); return; }
                // Walking lasts two seconds unless seconds is given.
                var seconds = p.Value<float?>("seconds") ?? 2f;
                // forward defaults to 1 and right to 0, giving a straight walk ahead; yaw stays
                // null when absent.
                DebugWalk.Start(p.Value<float?>("forward") ?? 1f, p.Value<float?>("right") ?? 0f,
                    p.Value<bool?>("sprint") ?? false, p.Value<float?>("jumpEvery") ?? 0f, seconds,
                    p.Value<float?>("yaw"));
                // The character is looked up after DebugWalk.Start, so a missing character throws
                // only after the walk was started.
                var me = Character.localCharacter ?? throw new System.InvalidOperationException("Kein Spieler.");
                // Start position and stamina are captured now for comparison when the walk ends.
                var start = me.Center; var stamina0 = me.data.currentStamina;
                // Measures 0.1 seconds after the walk's end.
                LorviNex.Build.Items.ForgeRunner.After(seconds + 0.1f, () =>
                {
                    // If the character is gone the start position is used, so distance, drop and
                    // speed all come out 0.
                    var cur = me != null ? me.Center : start;              // Figur kann weg sein
                    // Only horizontal movement counts: from (0,5,0) to (3,2,4) over 2 s gives
                    // distance 5, speed 2.5 and drop 3; speed divides by at least 0.01 s, and rise
                    // stays 0 while DebugWalk.MaxY is still float.MinValue.
                    var delta = new UnityEngine.Vector3(cur.x - start.x, 0, cur.z - start.z);
                    j.Complete(new JObject
                    {
                        ["start"] = Vec(start), ["end"] = Vec(cur),
                        ["distance"] = System.Math.Round(delta.magnitude, 2),
                        ["speed"] = System.Math.Round(delta.magnitude / UnityEngine.Mathf.Max(0.01f, seconds), 2),
                        ["drop"] = System.Math.Round(start.y - cur.y, 2),          // positiv = abwärts
                        ["rise"] = DebugWalk.MaxY > float.MinValue ? System.Math.Round(DebugWalk.MaxY - start.y, 2) : 0.0,  // höchste Weghöhe
                        ["airTime"] = System.Math.Round(DebugWalk.AirTime, 2),            // Sekunden ohne Boden
                        ["jumpDistance"] = System.Math.Round(DebugWalk.JumpDistance, 2),  // Horizontalweg in der Luft
                        ["injury"] = me != null ? System.Math.Round(me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3) : 0.0,
                        ["stamina"] = me != null ? System.Math.Round(me.data.currentStamina, 3) : 0.0,
                        ["stamina0"] = System.Math.Round(stamina0, 3),
                        ["grounded"] = me != null && me.data.isGrounded,
                        ["dead"] = me != null && me.data.dead,
                    });
                });
            },

            // --- Ball: Stand lesen, zum Testen platzieren, Testschuss. ---
            ["ball.state"] = (p, j) => { var me = Character.localCharacter;
                // distance is -1 when there is no local character, and the stamina and kicking
                // fields fall back to 0 and false.
                j.Complete(new JObject {
                    ["active"] = MatchBall.Active, ["practice"] = MatchBall.IsPractice,
                    ["kickMode"] = MatchBall.KickMode, ["present"] = MatchBall.Present,
                    ["preview"] = MatchBall.PreviewShown, ["pos"] = Vec(MatchBall.Position),
                    ["vel"] = Vec(MatchBall.Velocity), ["speed"] = System.Math.Round(MatchBall.Velocity.magnitude, 2),
                    ["frozen"] = MatchBall.Frozen, ["kickoff"] = Vec(MatchBall.Kickoff()),
                    ["model"] = MatchBall.LookName, ["size"] = MatchBall.Rules.Size,
                    ["lastKicker"] = MatchBall.LastKicker, ["bounces"] = MatchBall.Bounces,
                    ["distance"] = me != null ? System.Math.Round((MatchBall.Position - me.Center).magnitude, 2) : -1.0,
                    ["stamina"] = me != null && me.data != null ? System.Math.Round(me.data.currentStamina, 3) : 0.0,
                    ["kicking"] = me != null && me.data != null && me.data.isKicking,
                });
            },
            ["ball.place"] = (p, j) =>
            {
                // Places the test ball at pos, or in front of the character, then checks
                // TestPlace's verdict.
                var me = Character.localCharacter;
                // The default distance is half the ball size plus 0.9 along the flat look
                // direction, e.g. size 1 gives 1.4 ahead; with no character the ball goes to the
                // origin.
                var pos = p["pos"] != null ? Vec(p["pos"])
                    : me != null ? me.Center + me.data.lookDirection_Flat * (MatchBall.Rules.Size * 0.5f + 0.9f)
                    : UnityEngine.Vector3.zero;
                // front replaces that distance only when no pos is given.
                if (p["pos"] == null && p["front"] != null && me != null)
                    pos = me.Center + me.data.lookDirection_Flat * p.Value<float>("front");
                // TestPlace returns a reason string on failure and null on success; vel defaults
                // to zero.
                var why = MatchBall.TestPlace(pos, p["vel"] != null ? Vec(p["vel"]) : UnityEngine.Vector3.zero);
                // A refusal reason is thrown unchanged.
                if (why != null) throw new System.InvalidOperationException(why);
                // The reply echoes the position that was used.
                j.Complete(new JObject { ["pos"] = Vec(pos) });
            },
            ["debug.kick"] = (p, j) =>
            {
                // TestKick returns a reason string when no kick happens.
                var why = BallKick.TestKick();
                if (why != null) throw new System.InvalidOperationException(why);
                // Ball velocity is captured before the kick so the reply can compare.
                var before = MatchBall.Velocity;
                // The result is read one second later, after the kick has acted on the ball.
                LorviNex.Build.Items.ForgeRunner.After(1f, () => j.Complete(new JObject {
                    ["kicked"] = true, ["ballSpeedBefore"] = System.Math.Round(before.magnitude, 2),
                    ["ballVel"] = Vec(MatchBall.Velocity),
                    ["ballSpeed"] = System.Math.Round(MatchBall.Velocity.magnitude, 2),
                    ["lastKicker"] = MatchBall.LastKicker }));
            },

            // --- Zustand aller Wackelblöcke ---
            ["shaky.state"] = (p, j) =>
            {
                // Null registry entries are dropped before any counting.
                var all = LorviNex.Build.ForgeShaky.Registry.Where(kv => kv.Value != null).ToList();
                // Indices of fallen blocks are sorted ascending.
                var down = all.Where(kv => kv.Value.IsDown).Select(kv => kv.Key).OrderBy(i => i).ToList();
                // "down" counts every fallen block, but downIndices lists at most the first 400.
                j.Complete(new JObject
                {
                    ["total"] = all.Count,
                    ["crumble"] = all.Count(kv => kv.Value.IsCrumble),
                    ["triggered"] = all.Count(kv => kv.Value.IsTriggered),
                    ["down"] = down.Count,
                    ["recorded"] = LorviNex.Build.ForgeShaky.Triggered.Count,
                    ["settled"] = LorviNex.Build.ForgeShaky.Settled.Count,
                    ["downIndices"] = new JArray(down.Take(400)),
                });
            },

            // --- Szenenobjekt per Pfad ein-/ausschalten bzw. seine Renderer schalten. ---
            ["debug.object"] = (p, j) =>
            {
                // Resolves a scene path; an unresolved path throws before anything is changed.
                var t = Airport.ScenePath.Resolve(Req(p, "path")) ?? throw new System.ArgumentException("Pfad nicht in der Scene.");
                // active switches only the object's own flag.
                if (p["active"] != null) t.gameObject.SetActive(p.Value<bool>("active"));
                // renderers switches every Renderer in the subtree, inactive ones included.
                if (p["renderers"] != null)
                {
                    // The requested value is applied to every renderer found.
                    var rs = p.Value<bool>("renderers");
                    foreach (var r in t.GetComponentsInChildren<UnityEngine.Renderer>(true)) r.enabled = rs;
                }
                // activeSelf and activeInHierarchy are both reported, since a parent can keep an
                // active object hidden.
                j.Complete(new JObject { ["path"] = p.Value<string>("path"), ["active"] = t.gameObject.activeSelf, ["activeInHierarchy"] = t.gameObject.activeInHierarchy });
            },

            // --- Was ist gerade sichtbar? Renderer, Partikel und (wahlweise) Kollider,
            //     gruppiert nach dem Namen des Vorfahren in depth Ebenen Höhe.
            ["debug.visible"] = (p, j) =>
            {
                // Objects are grouped under the name of the ancestor depth levels up, 3 by
                // default.
                var depth = p["depth"] != null ? p.Value<int>("depth") : 3;
                // inactive: auch deaktivierte Objekte mitzählen.
                var inactive = p["inactive"] != null && p.Value<bool>("inactive");
                // Inactive objects are counted only when inactive:true.
                var incl = inactive ? UnityEngine.FindObjectsInactive.Include : UnityEngine.FindObjectsInactive.Exclude;
                // Per group: index 0 counts renderers, 2 particle systems and 3 colliders.
                var groups = new System.Collections.Generic.Dictionary<string, int[]>();   // [renderer, -, partikel, kollider]
                // Climbs idx parents but stops at the root, so with depth 3 an object one level
                // below a root is grouped under that root's name.
                System.Func<UnityEngine.Component, int, string> keyOf = (c, idx) =>
                {
                    var tr = c.transform;
                    while (idx-- > 0 && tr.parent != null) tr = tr.parent;
                    return tr.name;
                };
                // Adds one to the given column of the object's group, creating the group on first
                // use.
                System.Action<UnityEngine.Component, int> tally = (c, part) =>
                {
                    var k = keyOf(c, depth);
                    int[] v;
                    if (!groups.TryGetValue(k, out v)) { v = new int[4]; groups[k] = v; }
                    v[part]++;
                };
                // Disabled renderers are skipped, and particle renderers are left to the particle
                // pass so they are not counted twice.
                foreach (var r in UnityEngine.Object.FindObjectsByType<UnityEngine.Renderer>(incl, UnityEngine.FindObjectsSortMode.None))
                { if (r.enabled && !(r is UnityEngine.ParticleSystemRenderer)) tally(r, 0); }
                // A particle system counts only when it has an enabled ParticleSystemRenderer.
                foreach (var ps in UnityEngine.Object.FindObjectsByType<UnityEngine.ParticleSystem>(incl, UnityEngine.FindObjectsSortMode.None))
                { var r = ps.GetComponent<UnityEngine.ParticleSystemRenderer>(); if (r != null && r.enabled) tally(ps, 2); }
                // Colliders are counted only on request, and triggers never.
                bool kollider = p["colliders"] != null && p.Value<bool>("colliders");
                if (kollider)
                    foreach (var c in UnityEngine.Object.FindObjectsByType<UnityEngine.Collider>(incl, UnityEngine.FindObjectsSortMode.None))
                    { if (c.enabled && !c.isTrigger) tally(c, 3); }              // Trigger zählen nicht
                // Groups are sorted by their total across all columns, largest first, and cut to
                // limit, 80 by default.
                var top = new JArray(groups.OrderByDescending(kv => kv.Value.Sum()).Take(p["limit"] != null ? p.Value<int>("limit") : 80)
                    .Select(kv => (JObject)new JObject { ["name"] = kv.Key, ["renderer"] = kv.Value[0], ["coronerParticles"] = kv.Value[2], ["unityParticles"] = kv.Value[1], ["colliders"] = kv.Value[3] }));
                // The totals cover every group, not only the top list.
                var j2 = new JObject { ["groups"] = groups.Count, ["renderers"] = groups.Values.Sum(v => v[0]), ["particles"] = groups.Values.Sum(v => v[2]), ["top"] = top };
                // colliders appears only when collider counting was requested.
                if (kollider) j2["colliders"] = groups.Values.Sum(v => v[3]);
                j.Complete(j2);
            },
            // --- Kletterversuch in eine Richtung auslösen ---
            ["debug.climb"] = (p, j) =>
            {
                // Starts a wall-climb attempt in a chosen direction and reports the climb state
                // later.
                var me = Character.localCharacter ?? throw new System.InvalidOperationException("Kein Spieler.");
                // The climbing component must sit on the same object as the character.
                var cl = me.GetComponent<CharacterClimbing>() ?? throw new System.InvalidOperationException("Kein CharacterClimbing.");
                // lookAt aims from the main camera towards a point, dir is used as given after
                // normalising, and otherwise the character's look direction applies.
                var dir = p["lookAt"] != null ? (Vec(p["lookAt"]) - MainCamera.instance.transform.position).normalized
                        : p["dir"] != null ? Vec(p["dir"]).normalized : me.data.lookDirection;
                // TryToStartWallClimb ist eine private Methode des Spiels; sie prüft selbst per Raycast.
                HarmonyLib.AccessTools.Method(typeof(CharacterClimbing), "TryToStartWallClimb")
                    .Invoke(cl, new object[] { true, dir, false, p.Value<float?>("dist") ?? 3f });

                // Erst nach wait Sekunden lesen, damit der Kletterzustand aktuell ist.
                float wait = p.Value<float?>("wait") ?? 1.5f;
                // The position is taken after the attempt, as the reference for "now".
                var start = me.Center;
                // Reading is delayed by wait, 1.5 seconds by default.
                LorviNex.Build.Items.ForgeRunner.After(wait, () => j.Complete(new JObject
                {
                    ["isClimbing"] = me.data.isClimbing, ["climbNormal"] = Vec(me.data.climbNormal),
                    ["climbPos"] = Vec(me.data.climbPos), ["start"] = Vec(start), ["now"] = Vec(me.Center),
                }));
            },

            // --- Körperteil gegen eine Fläche drücken; wahlweise einseitige Geländekollision erzwingen. ---
            ["debug.limbs"] = (p, j) =>
            {
                // Optionally forces one-sided terrain collision, then optionally pushes a body
                // part into a surface.
                var me = Character.localCharacter ?? throw new System.InvalidOperationException("Kein Spieler.");
                // A boolean sets the force, any other value under oneSided clears it back to null.
                if (p["oneSided"] != null)
                {
                    LorviNex.Build.TerrainCollision.Force = p["oneSided"].Type == JTokenType.Boolean ? p.Value<bool>("oneSided") : (bool?)null;
                    // The setting is applied to every terrain under the map root.
                    LorviNex.Build.TerrainCollision.ApplyAll(LorviNex.Build.MapBuilder.FindRoot(Zorro.Core.Singleton<MapHandler>.Instance));
                    // SyncTransforms makes the physics scene see the changed colliders before the
                    // raycast below in the same call.
                    UnityEngine.Physics.SyncTransforms();
                }
                // Stays null when no push is requested.
                JObject pushed = null;
                if (p["push"] is JObject push)
                {
                    // Part names parse case-insensitively with Hand_R as default; an unknown name
                    // throws from Enum.Parse.
                    var part = (BodypartType)System.Enum.Parse(typeof(BodypartType), push.Value<string>("part") ?? "Hand_R", true);
                    // The character must have a rig for that part.
                    var rig = me.GetBodypartRig(part) ?? throw new System.InvalidOperationException("Kein Körperteil " + part + ".");
                    // The ray starts at the hip.
                    var from = me.refs.hip.transform.position;
                    // Direction follows the same lookAt, dir or look-direction order as
                    // debug.climb, but lookAt is measured from the hip.
                    var dir = push["lookAt"] != null ? (Vec(push["lookAt"]) - from).normalized
                            : push["dir"] != null ? Vec(push["dir"]).normalized : me.data.lookDirection;
                    // Only terrain-mask colliders count and triggers are ignored; reach defaults
                    // to 3.
                    if (!UnityEngine.Physics.Raycast(from, dir, out var hit, push.Value<float?>("reach") ?? 3f,
                            LorviNex.Build.ForgeMasks.TerrainMap, UnityEngine.QueryTriggerInteraction.Ignore))
                        throw new System.InvalidOperationException("Keine Fläche in Blickrichtung.");
                    // The target lies depth units behind the surface, e.g. a hit at (0,0,5) with
                    // normal (0,0,-1) and depth 0.3 gives (0,0,5.3).
                    var target = hit.point - hit.normal * (push.Value<float?>("depth") ?? 0.3f);
                    // The rig is moved directly, without a physics move.
                    rig.transform.position = target;
                    // Velocity is zeroed only on non-kinematic bodies.
                    if (!rig.isKinematic) rig.linearVelocity = UnityEngine.Vector3.zero;
                    pushed = new JObject { ["part"] = part.ToString(), ["surface"] = hit.collider.name, ["hit"] = Vec(hit.point), ["to"] = Vec(target) };
                }
                // Completes with the push description, or null when nothing was pushed.
                System.Action report = () => j.Complete(new JObject { ["pushed"] = pushed });
                // wait defaults to 0, meaning an immediate reply.
                var wait = p.Value<float?>("wait") ?? 0f;
                // A positive wait defers the reply, and the handler returns without completing.
                if (wait > 0f) { LorviNex.Build.Items.ForgeRunner.After(wait, report); return; }
                // Without a wait the reply goes out at once.
                report();
            },

            // --- Zustand der Figur: Nebel, Klettern, Schwimmen, Schwerkraft, Kamera, Sonne. ---
            ["debug.character"] = (p, j) =>
            {
                // Reports the local character's state; throws when there is none.
                var me = Character.localCharacter ?? throw new System.InvalidOperationException("Kein Spieler.");
                // Prefers the game's main camera and falls back to Camera.main.
                var cam = MainCamera.instance != null ? MainCamera.instance.cam : UnityEngine.Camera.main;
                // Occlusion culling is changed before reading so the reply shows the new setting.
                if (cam != null && p["occlusion"] != null) cam.useOcclusionCulling = p.Value<bool>("occlusion");
                // Negative infinity means no liquid was found and becomes null in the reply.
                var swimDepth = LorviNex.Build.ForgeLiquid.SwimDepth(me.Center, 0.4f);
                // Fall and jump multipliers come back through the out values.
                var zone = LorviNex.Build.ForgeEffectZone.GravityFor(me, out var fall, out var jump);
                // With no DayNightManager the sun block is null.
                var day = DayNightManager.instance;
                // climbAngle is the angle between up and the climb normal, so a vertical wall
                // gives 90 and flat ground 0; it is null while not climbing.
                j.Complete(new JObject
                {
                    ["pos"] = Vec(me.Center),
                    ["isInFog"] = me.data.isInFog,
                    ["dead"] = me.data.dead,
                    ["passedOut"] = me.data.fullyPassedOut,
                    ["climbing"] = me.data.isClimbing,
                    ["climbAngle"] = me.data.isClimbing ? System.Math.Round(UnityEngine.Vector3.Angle(UnityEngine.Vector3.up, me.data.climbNormal), 1) : (double?)null,
                    ["climbOn"] = me.data.isClimbing && me.data.climbHit.collider != null ? me.data.climbHit.collider.name : null,
                    ["stamina"] = System.Math.Round(me.data.currentStamina, 3),
                    ["grounded"] = me.data.isGrounded,
                    ["injury"] = System.Math.Round(me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3),
                    ["swim"] = new JObject
                    {
                        ["depth"] = float.IsNegativeInfinity(swimDepth) ? null : (JToken)System.Math.Round(swimDepth, 2),
                        ["pose"] = LorviNex.Build.ForgeLiquid.SwimPose(me, false),
                        ["anim"] = LorviNex.Build.ForgeLiquid.SwimAnimationPatch.IsSwimming(me),
                        ["state"] = LorviNex.Build.ForgeLiquid.SwimAnimationPatch.BaseState(me),
                    },
                    ["gravity"] = new JObject
                    {
                        ["zone"] = zone,
                        ["fall"] = System.Math.Round(fall, 3),
                        ["jump"] = System.Math.Round(jump, 3),
                        ["floatMultiplier"] = System.Math.Round(me.refs.movement.balloonFloatMultiplier, 3),
                        ["jumpMultiplier"] = System.Math.Round(me.refs.movement.balloonJumpMultiplier, 3),
                    },
                    ["camera"] = cam == null ? null : new JObject
                    {
                        ["pos"] = Vec(cam.transform.position),
                        ["near"] = cam.nearClipPlane,
                        ["far"] = cam.farClipPlane,
                        ["occlusion"] = cam.useOcclusionCulling,
                        ["mask"] = cam.cullingMask,
                    },
                    ["zones"] = ZonesAt(me.Center),
                    ["status"] = StatusOf(me),
                    ["sun"] = day == null ? null : new JObject
                    {
                        ["intensity"] = System.Math.Round(day.sun != null ? day.sun.intensity : 0f, 3),
                        ["time"] = System.Math.Round(day.timeOfDay, 2),
                        ["profile"] = day.currentProfile != null ? day.currentProfile.name : null,
                        ["blendingTo"] = day.newProfile != null ? day.newProfile.name : null,
                        ["profileSun"] = day.newProfile != null ? day.newProfile.sunIntensity : (float?)null,
                    },
                });
            },

            // --- Globale Shader-Werte setzen/lesen; Lichtkarte ersetzen und zurücksetzen. ---
            ["debug.shader"] = (p, j) =>
            {
                // Applies set, lightMapColor, restore and get in that order, so get reads the
                // values just written.
                var result = new JObject();
                // Each key in set names a global shader property.
                if (p["set"] is JObject set)
                {
                    foreach (var kv in set)
                    {
                        // Arrays become vectors padded with zeros, e.g. [1,2] gives (1,2,0,0); any
                        // other value is read as a float.
                        if (kv.Value is JArray a)
                            UnityEngine.Shader.SetGlobalVector(kv.Key, new UnityEngine.Vector4(
                                a.Count > 0 ? (float)a[0] : 0f, a.Count > 1 ? (float)a[1] : 0f,
                                a.Count > 2 ? (float)a[2] : 0f, a.Count > 3 ? (float)a[3] : 0f));
                        else
                            UnityEngine.Shader.SetGlobalFloat(kv.Key, kv.Value.Value<float>());
                    }
                }
                // Replaces the global _LightMap with a single-colour texture.
                if (p["lightMapColor"] is JArray color)
                {
                    // The original texture is saved only once, so repeated replacements keep the
                    // first original.
                    if (_lightMapBefore is null) _lightMapBefore = UnityEngine.Shader.GetGlobalTexture("_LightMap");
                    // A 1×1×1 RGBA32 texture without mipmaps holds the single colour.
                    var tex = new UnityEngine.Texture3D(1, 1, 1, UnityEngine.TextureFormat.RGBA32, false);
                    // At least three components are required; alpha defaults to 1.
                    tex.SetPixels(new[] { new UnityEngine.Color((float)color[0], (float)color[1], (float)color[2], color.Count > 3 ? (float)color[3] : 1f) });
                    // Apply uploads the pixel to the GPU before the texture is bound.
                    tex.Apply();
                    UnityEngine.Shader.SetGlobalTexture("_LightMap", tex);
                    result["lightMap"] = "ersetzt";
                }
                // Restoring works only after a replacement, and then clears the saved texture so a
                // later replacement saves again.
                if (p.Value<bool?>("restore") == true && _lightMapBefore != null)
                {
                    UnityEngine.Shader.SetGlobalTexture("_LightMap", _lightMapBefore);
                    _lightMapBefore = null;
                    result["lightMap"] = "zurück";
                }
                // Each requested name is read back as a global.
                if (p["get"] is JArray names)
                {
                    foreach (var n in names)
                    {
                        // ToString of the token gives the property name.
                        var name = n.ToString();
                        // A vector is read first for every name.
                        var v = UnityEngine.Shader.GetGlobalVector(name);
                        // An all-zero vector is reported as a single float, any other as a
                        // four-element array.
                        result[name] = v == UnityEngine.Vector4.zero ? (JToken)UnityEngine.Shader.GetGlobalFloat(name) : new JArray(v.x, v.y, v.z, v.w);
                    }
                }
                // The reply holds only the keys this call touched.
                j.Complete(result);
            },

            // --- Licht-Volumen, globale Lichtkarte und Nebel lesen. ---
            ["world.light"] = (p, j) =>
            {
                // Only the first LightVolume found, inactive ones included, is reported.
                var volume = UnityEngine.Object.FindObjectsByType<LightVolume>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None).FirstOrDefault();
                // Reads the texture currently bound as the global _LightMap.
                var lightMap = UnityEngine.Shader.GetGlobalTexture("_LightMap");
                // Only the first fog handler found is reported.
                var fog = UnityEngine.Object.FindObjectsByType<OrbFogHandler>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None).FirstOrDefault();
                // Each section is null when its object is missing.
                var result = new JObject();
                // Grid resolution components are truncated to integers.
                result["lightVolume"] = volume == null ? null : new JObject
                {
                    ["gridRes"] = new JArray((int)volume.gridRes.x, (int)volume.gridRes.y, (int)volume.gridRes.z),
                    ["gridOffset"] = Vec(volume.gridOffset),
                    ["raySpacing"] = volume.raySpacing,
                    ["hasCompressed"] = volume.lightMapData.HasCompressedData,
                    ["uncompressed"] = volume.lightMapData.Uncompressed != null,
                };
                // depth comes from Texture3D or RenderTexture volume depth and is 0 for other
                // texture types.
                result["lightMapGlobal"] = lightMap == null ? null : new JObject
                {
                    ["name"] = lightMap.name,
                    ["width"] = lightMap.width,
                    ["height"] = lightMap.height,
                    ["depth"] = lightMap is UnityEngine.Texture3D t3 ? t3.depth
                              : lightMap is UnityEngine.RenderTexture rt ? rt.volumeDepth : 0,
                };
                // The cast to Vector3 drops the w component of the shader vector.
                result["shaderGridOffset"] = Vec((UnityEngine.Vector3)UnityEngine.Shader.GetGlobalVector("_GridOffset"));
                result["shaderGridRes"] = Vec((UnityEngine.Vector3)UnityEngine.Shader.GetGlobalVector("_GridRes"));
                // Fog state comes from the handler's current fields.
                result["fog"] = fog == null ? null : new JObject
                {
                    ["currentID"] = fog.currentID,
                    ["currentSize"] = fog.currentSize,
                    ["hasArrived"] = fog.hasArrived,
                    ["isMoving"] = fog.isMoving,
                    ["closeFog"] = fog.currentCloseFog,
                };
                // Lists every FogSphere, inactive ones included; renderer is true only when a
                // Renderer exists and is enabled.
                result["fogQuads"] = new JArray(UnityEngine.Object.FindObjectsByType<FogSphere>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None)
                    .Select(s => new JObject
                    {
                        ["name"] = s.name,
                        ["active"] = s.gameObject.activeInHierarchy,
                        ["renderer"] = s.GetComponent<UnityEngine.Renderer>() != null && s.GetComponent<UnityEngine.Renderer>().enabled,
                        ["enable"] = s.ENABLE,
                        ["size"] = s.currentSize,
                    }).ToArray());
                // The reply gathers all the sections read above.
                j.Complete(result);
            },

            // --- Lagerfeuer eines Segments anzünden wie ein Spieler. ---
            ["segment.light"] = (p, j) =>
            {
                // Lights a segment's campfire the way a player would.
                RequireLevel();
                // SlotArg turns the request into a segment slot.
                var slot = SlotArg(p);
                // A segment without a campfire throws.
                var fire = LorviNex.Build.SegmentChain.FireOf(slot) ?? throw new System.InvalidOperationException($"Segment {slot} hat kein Lagerfeuer.");
                // relay is true when segment copies exist and this fire does not advance the
                // chain.
                var relay = LorviNex.Build.SegmentChain.HasCopies && !LorviNex.Build.SegmentChain.ShouldAdvance(fire);
                // The MapHandler singleton may be missing, in which case currentSegmentBefore is
                // null.
                var handler = Zorro.Core.Singleton<MapHandler>.Instance;
                // The current segment is captured before lighting so the caller can compare
                // afterwards.
                var before = handler is null ? (int?)null : handler.currentSegment;
                // The fire must be active in the hierarchy, which the message links to the segment
                // being current.
                if (!fire.gameObject.activeInHierarchy) throw new System.InvalidOperationException("Lagerfeuer ist nicht aktiv (Segment nicht das aktuelle?).");
                // DebugLight performs the actual lighting.
                fire.DebugLight();
                // isEnd and isNadir classify this fire against the loaded map.
                j.Complete(new JObject
                {
                    ["segment"] = slot,
                    ["name"] = LorviNex.Build.SegmentPlacer.Name(slot),
                    ["relay"] = relay,
                    ["isEnd"] = LorviNex.Build.EndingPlacer.IsEndCampfire(RequireMap(), fire),
                    ["isNadir"] = LorviNex.Build.EndingPlacer.IsNadirFire(RequireMap(), fire),
                    ["currentSegmentBefore"] = before,
                    ["hint"] = "Wie ein Spieler, der das Lagerfeuer anzündet: Rastplatz brennt nur, letzte Station schaltet weiter, End-Lagerfeuer beendet. Danach peak_state (segment) und peak_log.",
                });
            },
            ["segment.reset"] = (p, j) =>
            {
                // Puts a segment back at zero offset and zero yaw.
                var map = RequireMap();
                // The slot is resolved from the request.
                var slot = SlotArg(p);
                // Set receives Vector3.zero and 0 as the offset and yaw to restore.
                LorviNex.Build.SegmentPlacer.Set(map, slot, UnityEngine.Vector3.zero, 0f);
                // SettleSegments runs before the segment info is read.
                SettleSegments();
                // The reply describes the segment after resetting.
                j.Complete(SegmentInfo(map, slot));
            },

            // --- Streuen und Vorlagen ---
            ["build.scatter"] = BuildScatter,
            ["catalog.scatterPresets"] = (p, j) =>
            {
                // Without biome every preset is listed.
                var biome = p.Value<string>("biome");
                // The filter ignores case, and a preset with no biome is compared as "", so
                // biome:"" lists exactly those.
                var presets = Editor.ScatterPresets.Everything()
                    .Where(x => biome == null || string.Equals(x.Biome ?? "", biome, System.StringComparison.OrdinalIgnoreCase));
                // countPer60x60 carries each preset's Count.
                j.Complete(new JArray(presets.Select(x => new JObject
                {
                    ["id"] = x.Id,
                    ["label"] = x.Label,
                    ["hint"] = x.Hint,
                    ["biome"] = x.Biome ?? "",
                    ["category"] = x.Category ?? "",
                    ["prefabs"] = new JArray(x.Prefabs),
                    ["countPer60x60"] = x.Count,
                    ["surface"] = x.Surface,
                })));
            },

            // --- Themen ---
            ["theme.city"] = (p, j) => Theme(j, LorviNex.Build.Themes.CityBlock(Vec(p["pos"]), F(p, "yaw", 0f),
                p.Value<int?>("blocksX") ?? 3, p.Value<int?>("blocksZ") ?? 3, F(p, "blockSize", 28f), F(p, "streetWidth", 10f),
                p.Value<int?>("seed") ?? 1, p.Value<bool?>("climbable") ?? true, F(p, "thickness", 0.5f))),
            ["theme.basilica"] = (p, j) => Theme(j, LorviNex.Build.Themes.Cathedral(Vec(p["pos"]), F(p, "yaw", 0f),
                p.Value<int?>("naveSegments") ?? 3, p.Value<bool?>("bigTowers") ?? true, p.Value<int?>("seed") ?? 1)),
            ["theme.factory"] = (p, j) => Theme(j, LorviNex.Build.Themes.Factory(Vec(p["pos"]), F(p, "yaw", 0f),
                p.Value<int?>("halls") ?? 3, p.Value<int?>("seed") ?? 1, F(p, "thickness", 0.5f))),

            // --- Generatoren ---
            ["build.tower"] = (p, j) => Build(j, p, "Turm", Thick(p), LorviNex.Build.Generators.Tower(Vec(p["pos"]),
                F(p, "width", 4f), F(p, "depth", 4f), F(p, "height", 12f), F(p, "ledgeEvery", 3f), F(p, "ledgeDepth", 0.7f),
                p.Value<bool?>("roof") ?? true, p.Value<string>("material"), p.Value<bool?>("onGround") ?? true)),
            ["build.platform"] = (p, j) => Build(j, p, "Plattform", Thick(p), LorviNex.Build.Generators.Platform(Vec(p["pos"]),
                F(p, "width", 4f), F(p, "depth", 4f), F(p, "yaw", 0f), p.Value<string>("material"), p.Value<bool?>("onGround") ?? false)),
            ["build.route"] = (p, j) => Build(j, p, "Route", Thick(p), LorviNex.Build.Generators.Route(Vec(p["from"]), Vec(p["to"]),
                p.Value<int?>("stages") ?? 0, F(p, "platformSize", 3f), F(p, "jump", 3f), F(p, "climb", 2.5f), F(p, "zigzag", 1.5f),
                p.Value<string>("material"))),
            ["build.room"] = (p, j) => Build(j, p, "Raum", Thick(p), LorviNex.Build.Generators.Room(Vec(p["a"]), Vec(p["b"]),
                F(p, "height", 8f), p.Value<string>("material"), p.Value<bool?>("onGround") ?? true)),
            ["build.stairs"] = (p, j) => Build(j, p, "Treppe", Thick(p), LorviNex.Build.Generators.Stairs(Vec(p["from"]), F(p, "yaw", 0f),
                p.Value<int?>("steps") ?? 10, F(p, "rise", 0.5f), F(p, "run", 1f), F(p, "width", 3f), p.Value<string>("material"),
                p.Value<bool?>("onGround") ?? true)),

            ["log.tail"] = LogTail,

            // --- Szene lesen ---
            ["scene.roots"] = (p, j) => j.Complete(new JArray(Airport.ScenePath.Roots().Select(g => SceneNode(g.transform)))),
            ["scene.tree"] = SceneTree,
            ["scene.find"] = SceneFind,
            ["scene.object"] = SceneObject,

            // --- Flughafen-Layout ---
            ["airport.get"] = (p, j) => j.Complete(AirportInfo()),
            ["airport.list"] = (p, j) => j.Complete(AirportInfo()),
            ["airport.set"] = (p, j) =>
            {
                // Replaces the whole airport document with doc; a missing doc throws before
                // anything changes.
                Airport.AirportLayout.Doc = (p["doc"] as JObject ?? throw new System.ArgumentException("'doc' fehlt.")).ToObject<Airport.AirportDoc>();
                // AirportCommit follows each change to the document.
                AirportCommit();
                // The reply is the current airport info.
                j.Complete(AirportInfo());
            },
            ["airport.add"] = AirportAdd,
            ["airport.update"] = AirportUpdate,
            ["airport.remove"] = (p, j) =>
            {
                // Removes every piece with that id.
                var id = Req(p, "id");
                // Nothing removed means the id is unknown.
                if (Airport.AirportLayout.Doc.Pieces.RemoveAll(x => x.Id == id) == 0)
                    throw new System.ArgumentException("Bauteil '" + id + "' unbekannt.");
                // Commits only after a successful removal.
                AirportCommit();
                j.Complete(AirportInfo());
            },
            ["airport.hide"] = (p, j) =>
            {
                // Sets or clears the hidden flag for one scene path.
                var path = Req(p, "path");
                // hidden defaults to true.
                var hidden = p.Value<bool?>("hidden") ?? true;
                // Removing first prevents duplicates when hiding twice and is all that happens
                // when unhiding.
                Airport.AirportLayout.Doc.Hidden.Remove(path);
                if (hidden)
                {
                    // Only hiding checks that the path resolves, so a stale path can still be
                    // unhidden.
                    if (Airport.ScenePath.Resolve(path) == null) throw new System.ArgumentException("'" + path + "' nicht in der Scene.");
                    // The path is added back once, after the check.
                    Airport.AirportLayout.Doc.Hidden.Add(path);
                }
                // The change is committed after either branch.
                AirportCommit();
                j.Complete(AirportInfo());
            },
            ["airport.apply"] = (p, j) => { Airport.AirportLayout.Apply(); j.Complete(AirportInfo()); },
            ["airport.save"] = (p, j) => { Airport.AirportLayout.Save(); j.Complete(new JObject { ["file"] = Airport.AirportLayout.FilePath }); },
            ["map.thumbnail"] = MapThumbnail,
            ["scene.texture"] = SceneTexture,
            ["airport.fly"] = (p, j) =>
            {
                // StartFlight reports failure through err, which is thrown unchanged; mode
                // defaults to "play".
                if (!Airport.WorkshopPanel.StartFlight(p.Value<string>("map"), p.Value<string>("mode") ?? "play", out var err))
                    throw new System.InvalidOperationException(err);
                // The reply includes the launch mode that was set.
                j.Complete(new JObject { ["started"] = true, ["map"] = p.Value<string>("map"), ["mode"] = LorviNex.Launch.LaunchPlan.Mode,
                    ["hint"] = "Insel lädt; menu.state zeigt scene 'WilIsland' und character true, sobald man steht." });
            },

            // --- Workshop und Gegenstände ---
            ["workshop.list"] = WorkshopBridge.List,
            ["workshop.publish"] = WorkshopBridge.Publish,
            ["workshop.thumbnail"] = WorkshopBridge.Thumbnail,
            ["workshop.subscribe"] = WorkshopBridge.Subscribe,
            ["workshop.useInMap"] = WorkshopBridge.UseInMap,
            ["workshop.update"] = WorkshopBridge.Update,
            ["workshop.remove"] = WorkshopBridge.Remove,
            ["workshop.optimize"] = WorkshopBridge.Optimize,
            ["items.list"] = ItemsBridge.List,
            ["items.create"] = ItemsBridge.Create,
            ["items.update"] = ItemsBridge.Update,
            ["items.subscribe"] = ItemsBridge.Subscribe,
            ["items.useInMap"] = ItemsBridge.UseInMap,
            ["items.render"] = ItemsBridge.Render,
            ["items.fit"] = ItemsBridge.Fit,
            ["items.remove"] = ItemsBridge.Remove,
            ["items.give"] = ItemsBridge.Give,
            ["items.held"] = ItemsBridge.Held,
            ["items.use"] = ItemsBridge.Use,
            ["items.clear"] = ItemsBridge.Clear,
            ["items.probe"] = ItemsBridge.Probe,

            // --- Kartenseite fernsteuern ---
            ["airport.panel"] = (p, j) =>
            {
                // Needs an existing panel instance.
                var panel = Airport.WorkshopPanel.Instance ?? throw new System.InvalidOperationException("Keine Kartenseite.");
                // Language is switched first so everything below runs in it.
                if (p["lang"] != null) Loc.Set(p.Value<string>("lang"));
                // close wins over editor, and editor over every other option.
                if (p.Value<bool?>("close") == true) panel.Close();
                else if (p.Value<bool?>("editor") == true) panel.OpenFromEditor(p.Value<string>("asset"));
                else
                {
                    // The panel opens only when closed or when a mode is given, with "forge" as
                    // default.
                    if (!Airport.WorkshopPanel.IsOpen || p["mode"] != null) panel.Open(p.Value<string>("mode") ?? "forge");
                    // Show runs only when at least one of these keys is present.
                    if (p["tab"] != null || p["map"] != null || p["section"] != null || p["asset"] != null || p["item"] != null)
                        panel.Show(p.Value<string>("tab"), p.Value<string>("map"), p.Value<bool?>("plan") ?? false,
                            p.Value<string>("section"), p.Value<string>("asset"), p.Value<string>("item"));
                    // The remaining options run in this fixed order, each only when its key is
                    // present.
                    if (p.Value<bool?>("itemEdit") == true) panel.ItemEditorForBridge(p.Value<string>("item"));
                    // The wizard step is set directly by number.
                    if (p["wizardStep"] != null) panel.WizardStepForBridge(p.Value<int>("wizardStep"));
                    // source selects an upload source, optionally with a model.
                    if (p["source"] != null) panel.UploadSourceForBridge(p.Value<string>("source"), p.Value<string>("model"));
                    // Opens the asset textures only when textures:true.
                    if (p.Value<bool?>("textures") == true) panel.AssetTexturesForBridge();
                    // material applies to an optional slot.
                    if (p["material"] != null) panel.MaterialForBridge(p.Value<string>("material"), p.Value<string>("slot"));
                    // Scroll position is set directly.
                    if (p["scroll"] != null) panel.ScrollForBridge(p.Value<float>("scroll"));
                    // listPage picks a page of the list.
                    if (p["listPage"] != null) panel.ListPageForBridge(p.Value<int>("listPage"));
                    // The lobby picker takes a visibility flag, a search text and pickerShow,
                    // which defaults to false.
                    if (p["lobbyPicker"] != null)
                        panel.LobbyPickerForBridge(p.Value<bool>("lobbyPicker"), p.Value<string>("pickerSearch"), p.Value<bool?>("pickerShow") ?? false);
                    // lobbyTab chooses the lobby tab.
                    if (p["lobbyTab"] != null) panel.LobbyTabForBridge(p.Value<string>("lobbyTab"));
                    // xp must be an object to be passed on.
                    if (p["xp"] is JObject xp) panel.ExpeditionForBridge(xp);
                    // Any of the four confirm keys triggers the confirm step; confirmOk defaults
                    // to false.
                    if (p["confirm"] != null || p.Value<bool?>("confirmOk") == true || p["typed"] != null || p["option"] != null)
                        panel.ConfirmForBridge(p.Value<string>("confirm"), p.Value<string>("typed"), p.Value<bool?>("option"), p.Value<bool?>("confirmOk") ?? false);
                }
                // Every branch ends with the panel's state as the reply.
                j.Complete(panel.State());
            },

            // --- Menü ---
            ["menu.state"] = (p, j) => j.Complete(new JObject
            {
                ["scene"] = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                ["mainMenu"] = UnityEngine.Object.FindObjectsByType<MainMenu>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None).Length > 0,
                ["loading"] = LoadingScreenHandler.loading,
                ["offline"] = Photon.Pun.PhotonNetwork.OfflineMode,
                ["character"] = Character.localCharacter != null,
                ["segment"] = MapHandler.Instance != null ? MapHandler.Instance.currentSegment : -1,
            }),
            ["menu.solo"] = (p, j) =>
            {
                // Needs the main menu in the scene, meaning the game has not started yet.
                var mm = UnityEngine.Object.FindObjectsByType<MainMenu>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None).FirstOrDefault()
                         ?? throw new System.InvalidOperationException("Kein Hauptmenü in der Scene – schon im Spiel?");
                // StartSoloSession is non-public and is called through Harmony reflection; if the
                // method is not found nothing is invoked, yet the reply still says started.
                HarmonyLib.AccessTools.Method(typeof(MainMenu), "StartSoloSession")?.Invoke(mm, null);
                // The hint describes the expected follow-up state.
                j.Complete(new JObject { ["started"] = true,
                    ["hint"] = "Offline-Spiel gestartet – Flughafen lädt; menu.state zeigt scene 'Airport' und character true, sobald man steht." });
            },
            ["menu.host"] = (p, j) =>
            {
                // Refuses unless the main menu is present.
                if (UnityEngine.Object.FindObjectsByType<MainMenu>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None).Length == 0)
                    throw new System.InvalidOperationException("Kein Hauptmenü in der Scene – schon im Spiel?");
                // EnteringRoom is set before the lobby is created.
                Peak.Network.NetworkingUtilities.EnteringRoom = true;
                // The lobby is created as friends-only.
                Peak.Network.NetCode.Matchmaking.CreateLobby(LobbyTypeSetting.LobbyType.FriendsOnly);
                // The game is still offline when the reply goes out.
                j.Complete(new JObject { ["started"] = true,
                    ["hint"] = "Eigenes Spiel mit Photon-Raum gestartet (nur auf Einladung). menu.state zeigt offline=false, sobald der Flughafen steht." });
            },
            ["menu.forgeSolo"] = (p, j) =>
            {
                // A start failure is thrown with ForgeSession's reason.
                if (!ForgeSession.StartSolo(out var err)) throw new System.InvalidOperationException(err);
                // A given map is queued to fly once the session is ready, with mode defaulting to
                // "play".
                if (p["map"] != null) ForgeSession.FlyWhenReady(p.Value<string>("map"), p.Value<string>("mode") ?? "play");
                // flyAfter reports the queued flight.
                j.Complete(new JObject { ["started"] = true, ["forgeSession"] = true, ["flyAfter"] = ForgeSession.PendingFlight,
                    ["hint"] = "Forge-Einzelspieler gestartet – Flughafen lädt (mit Mod-Terminal). menu.state zeigt scene 'Airport' und character true, sobald man steht." });
            },
            // menu.direct: Kartenstart ohne Flughafen.
            ["menu.direct"] = (p, j) =>
            {
                // map is mandatory for a direct start.
                var map = p.Value<string>("map") ?? throw new System.InvalidOperationException("map fehlt.");
                // The mode defaults to "play"; failure throws err.
                if (!ForgeSession.StartDirect(map, p.Value<string>("mode") ?? "play", out var err))
                    throw new System.InvalidOperationException(err);
                // The reply only confirms the start; loading continues afterwards.
                j.Complete(new JObject { ["started"] = true, ["map"] = map,
                    ["hint"] = "Direktstart ohne Flughafen – state zeigt level/player bzw. editorActive, sobald die Insel steht." });
            },
            ["menu.forgeHost"] = (p, j) =>
            {
                // Defaults are visibility "pub", an empty name and 8 players.
                if (!ForgeSession.StartHost(new LobbySettings { Visibility = p.Value<string>("visibility") ?? "pub",
                        Name = p.Value<string>("name") ?? "", MaxPlayers = p.Value<int?>("maxPlayers") ?? 8 },
                    out var err)) throw new System.InvalidOperationException(err);
                // The reply only confirms the start.
                j.Complete(new JObject { ["started"] = true, ["forgeSession"] = true,
                    ["hint"] = "Forge-Mehrspieler (Host) gestartet – Photon-Raum mit pmf.*. menu.state zeigt offline=false, sobald der Flughafen steht." });
            },

            ["app.quit"] = (p, j) => { j.Complete(new JObject { ["quitting"] = true }); UnityEngine.Application.Quit(); },

            // Zurück ins Hauptmenü, ohne das Spiel neu zu starten.
            ["app.mainMenu"] = (p, j) => { MapResolver.LeaveRoomNow("Brücke app.mainMenu: zurück ins Hauptmenü."); j.Complete(new JObject { ["leaving"] = true }); },
        };

        /// <summary>
        /// A plain object with no data, usable only as the monitor of lock statements.
        /// </summary>
        private static readonly object HandlersLock = new object();

        /// <summary>
        /// Merge settings for sky.set patches: arrays are replaced instead of concatenated, and
        /// nulls in the patch overwrite existing values. The handlers read this field when they
        /// run, so its position after Handlers does not matter.
        /// </summary>
        private static readonly JsonMergeSettings PatchMerge = new JsonMergeSettings
        {
            MergeArrayHandling = MergeArrayHandling.Replace,
            MergeNullValueHandling = MergeNullValueHandling.Merge,
        };

        /// <summary>
        /// Runs after this file's static field initialisers, so Handlers and PatchMerge already
        /// exist when CollectAttributed is called.
        /// </summary>
        static BridgeMethods()
        {
            // Failure is caught so the built-in table stays usable.
            try
            {
                // CollectAttributed runs once, when the type is first used.
                CollectAttributed();
            }
            catch (System.Exception e)
            {
                // The null-conditional means nothing is logged while Plugin.Log is null; the
                // exception text is appended to the message.
                Plugin.Log?.LogError("[Forge] Brücke: Suche nach [BridgeMethod] fehlgeschlagen – nur die eingebauten Methoden sind da: " + e);
            }
        }
    }
}
