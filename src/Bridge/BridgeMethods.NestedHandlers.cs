/*
 * Bridge handlers that answer JSON requests about asset libraries (textures, models, palette), the
 * map's sky, motion-preview counters, and editor mode, selection, grouping and alignment. Each
 * handler reads its parameters from the JObject and ends by calling Complete on the job with a
 * JSON result. Bad input is reported by throwing ArgumentException or InvalidOperationException
 * with a German message. Handlers that need a loaded map or level call RequireMap or RequireLevel
 * first. SelectItem, GroupSelection and AlignSelection may rebuild EditorSession.Selection from
 * parameters, and then act on whatever that shared selection holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Build.Models;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Bridge
{
    internal static partial class BridgeMethods
    {
        private sealed partial class Handlers
        {
            /// <summary>
            /// Result keys: textures (name and source from each tuple), the map's texture folder,
            /// the library folder, patterns and primitive shape names.
            /// </summary>
            internal void ListTextures(JObject p, EditorBridge.Job j)
            {
                var b = j;
                JObject c = new JObject();
                c["textures"] = new JArray(LookApplier.ListTextures().Select(t => new JObject { ["name"] = t.Item1, ["source"] = t.Item2 }));
                // Yields null when no map directory is set, so the caller can tell there is no map
                // folder; otherwise the "textures" subfolder of MapDir.
                c["mapFolder"] = string.IsNullOrEmpty(EditorSession.MapDir) ? null : Path.Combine(EditorSession.MapDir, "textures");
                c["libraryFolder"] = LookApplier.LibraryTextures;
                JObject j0 = c;
                string t1 = "patterns";
                object[] j1 = LookApplier.Patterns;
                // Typed as object[] so the JArray params constructor adds each pattern as its own
                // element.
                j0[t1] = new JArray(j1);
                c["shapes"] = new JArray(Primitives.Names);
                b.Complete(c);
            }
            /// <summary>
            /// Lists library models sorted by name, each with a "model:"-prefixed prefab string,
            /// file, source, vertex and material counts, size, error, warnings and animation data.
            /// </summary>
            internal void ListModels(JObject p, EditorBridge.Job j)
            {
                var b = j;
                JObject c = new JObject();
                c["models"] = new JArray(ModelLibrary.All.OrderBy(e => e.Name).Select(e =>
                {
                    JObject f = new JObject();
                    f["prefab"] = "model:" + e.Name;
                    f["file"] = e.File;
                    f["source"] = e.Source;
                    f["vertices"] = e.Vertices;
                    f["materials"] = e.Materials;
                    f["size"] = Vec(e.Size);
                    f["error"] = e.Error;
                    f["warnings"] = new JArray(e.Warnings);
                    f["animated"] = e.Animated;
                    JObject g = f;
                    string h = "clips";
                    JArray i = null;
                    // Clips stay null unless the model is animated, has a template and an
                    // Animation component is found under it.
                    if (e.Animated && e.Template != null)
                    {
                        // Passing true also searches inactive children.
                        UnityEngine.Animation d = e.Template.GetComponentInChildren<UnityEngine.Animation>(true);
                        if (d != null)
                        {
                            // Animation enumerates its AnimationState entries only through
                            // non-generic IEnumerable, hence the cast; lengths are rounded to two
                            // decimals, e.g. 1.2345 becomes 1.23.
                            i = new JArray(((System.Collections.IEnumerable)d).Cast<AnimationState>().Select(s => new JObject { ["name"] = s.name, ["length"] = Math.Round((double)s.length, 2) }));
                        }
                    }
                    g[h] = i;
                    // Looks up the component again; the null-conditionals give null when the
                    // component or its default clip is missing.
                    f["defaultClip"] = e.Animated && e.Template != null ? e.Template.GetComponentInChildren<UnityEngine.Animation>(true)?.clip?.name : null;
                    return f;
                }));
                c["mapFolder"] = string.IsNullOrEmpty(EditorSession.MapDir) ? null : Path.Combine(EditorSession.MapDir, "models");
                c["libraryFolder"] = ModelLibrary.LibraryDir;
                JObject j0 = c;
                string t1 = "formats";
                object[] j1 = ModelLibrary.Extensions;
                j0[t1] = new JArray(j1);
                b.Complete(c);
            }
            /// <summary>
            /// Reloads the asset library, then reports the model count and each name, with the
            /// error appended for failed models, e.g. "model:x (Fehler: …)".
            /// </summary>
            internal void ReloadAssets(JObject p, EditorBridge.Job j)
            {
                AssetLibrary.Reload();
                j.Complete(new JObject
                {
                    ["models"] = ModelLibrary.Count,
                    ["names"] = new JArray(ModelLibrary.All.Select(e => "model:" + e.Name + (e.Error != null ? " (Fehler: " + e.Error + ")" : "")))
                });
            }
            /// <summary>
            /// The sky is null when the map has none; timeOfDay is only reported, rounded to two
            /// decimals, while a DayNightManager instance exists, otherwise it is null.
            /// </summary>
            internal void GetSky(JObject p, EditorBridge.Job j)
            {
                PeakMap a = RequireMap();
                j.Complete(new JObject
                {
                    ["sky"] = a.Base.Sky == null ? null : JObject.FromObject(a.Base.Sky),
                    ["presets"] = new JArray(ForgeSky.Presets.Select(x => new JObject
                        { ["name"] = x.Item1, ["label"] = x.Item2, ["sky"] = x.Item3 == null ? null : JObject.FromObject(x.Item3) })),
                    ["timeOfDay"] = DayNightManager.instance != null ? Math.Round(DayNightManager.instance.timeOfDay, 2) : default(JToken)
                });
            }
            /// <summary>
            /// Order matters: a preset replaces the sky first, a "sky" patch is then merged onto
            /// that result, and "clear": true wins over both, so preset plus clear leaves no sky.
            /// </summary>
            internal void SetSky(JObject p, EditorBridge.Job j)
            {
                PeakMap a = RequireMap();
                ForgeSky.Ensure();
                string b = p.Value<string>("preset");
                if (b != null) a.Base.Sky = ForgeSky.PresetCopy(b);
                if (p["sky"] is JObject o)
                {
                    // Merging into a JSON copy of the current sky (or an empty object) and
                    // converting back means fields absent from the patch keep their current
                    // values.
                    JObject cur = a.Base.Sky != null ? JObject.FromObject(a.Base.Sky) : new JObject();
                    cur.Merge(o, BridgeMethods.PatchMerge);
                    a.Base.Sky = cur.ToObject<SkySpec>();
                }
                if (p.Value<bool?>("clear") == true) a.Base.Sky = null;
                // Commit runs on every call, even when no parameter changed the sky.
                EditorSession.Commit();
                j.Complete(new JObject
                {
                    ["sky"] = a.Base.Sky == null ? null : JObject.FromObject(a.Base.Sky),
                    ["hint"] = "Wirkt sofort; peak_map_save speichert."
                });
            }
            /// <summary>
            /// Returns a bare array of palette entries with colours converted to hex text, not an
            /// object.
            /// </summary>
            internal void ListPalette(JObject p, EditorBridge.Job j)
            {
                j.Complete(new JArray(LookApplier.Palette.Select(c => new JObject
                    { ["name"] = c.Item1, ["label"] = c.Item2, ["hex"] = LookApplier.ToHex(c.Item3) })));
            }
            /// <summary>
            /// Writes PreviewInEditor only when "on" is present; without it the call just reads the
            /// state. The carry block exposes ForgeMotion's counters as they stand.
            /// </summary>
            internal void MotionPreview(JObject p, EditorBridge.Job j)
            {
                if (p["on"] != null) ForgeMotion.PreviewInEditor = p.Value<bool>("on");
                j.Complete(new JObject
                {
                    ["preview"] = ForgeMotion.PreviewInEditor,
                    ["editor"] = EditorMode.Active,
                    ["moving"] = !ForgeMotion.Paused,
                    ["time"] = Math.Round(ForgeMotion.Now, 2),
                    ["carry"] = new JObject
                    {
                        ["steps"] = ForgeMotion.StatSteps,
                        ["applied"] = ForgeMotion.StatApplied,
                        ["noCharacter"] = ForgeMotion.StatNoCharacter,
                        ["noHit"] = ForgeMotion.StatNoHit,
                        ["otherGround"] = ForgeMotion.StatOther,
                        ["otherName"] = ForgeMotion.StatOtherName,
                        ["inField"] = ForgeMotion.StatInField,
                    },
                });
            }
            /// <summary>
            /// Requires a loaded level, then activates the editor and returns the current state.
            /// </summary>
            internal void EnterEditor(JObject p, EditorBridge.Job j)
            {
                RequireLevel();
                EditorMode.Instance.SetActive(true);
                j.Complete(State());
            }
            /// <summary>
            /// The null-conditional lets this run when no editor instance exists; no level is
            /// required.
            /// </summary>
            internal void ExitEditor(JObject p, EditorBridge.Job j)
            {
                EditorMode.Instance?.SetActive(false);
                j.Complete(State());
            }
            internal void FocusSegment(JObject p, EditorBridge.Job j)
            {
                RequireLevel();
                // A missing segment parameter passes -1.
                SegmentFocus.Set(p.Value<int?>("segment") ?? -1);
                j.Complete(State());
            }
            /// <summary>
            /// Selects one item by kind and index (index defaults to 0). With "unit": true and a
            /// unit found for it, the selection becomes all unit members with the picked item
            /// first, so Selection[0] still describes what was picked.
            /// </summary>
            internal void SelectItem(JObject p, EditorBridge.Job j)
            {
                PeakMap a = RequireMap();
                EditorSession.Select(Kind(Req(p, "kind")), p.Value<int?>("index") ?? 0, false);
                if (p.Value<bool?>("unit") == true && EditorSession.Selection.Count > 0)
                {
                    Sel f = EditorSession.Selection[0];
                    string b = EditorSession.UnitOf(f);
                    if (b != null)
                    {
                        List<Sel> c = EditorSession.MembersOf(b);
                        // Remove then Insert(0) moves the picked item to the front without listing
                        // it twice.
                        c.Remove(f);
                        c.Insert(0, f);
                        EditorSession.Selection.Clear();
                        EditorSession.Selection.AddRange(c);
                    }
                }
                // Selected names the first entry and count the whole selection; bounds and pivot
                // are added only when the session provides them.
                JObject d = new JObject { ["selected"] = EditorSession.DescribeDe(EditorSession.Selection[0]), ["count"] = EditorSession.Selection.Count };
                Bounds? e = EditorSession.SelectedBounds();
                if (e.HasValue)
                    d["bounds"] = new JObject { ["center"] = Vec(e.Value.center), ["size"] = Vec(e.Value.size) };
                GameObject g = EditorSession.SelectedObject();
                if (g != null)
                    d["pivot"] = new JObject { ["pos"] = Vec(g.transform.position), ["rot"] = Vec(g.transform.rotation.eulerAngles) };
                // Framing needs both bounds and an active editor camera; the camera's new position
                // and forward direction are returned.
                if (p.Value<bool?>("frame") == true && e.HasValue)
                {
                    EditorCamera h = (EditorMode.Instance)?.CameraRig;
                    if (h == null) throw new InvalidOperationException("Editor nicht aktiv – editor.enter zuerst.");
                    h.Frame(e.Value, 1.2f);
                    d["camera"] = new JObject { ["pos"] = Vec(h.transform.position), ["forward"] = Vec(h.transform.forward) };
                }
                j.Complete(d);
            }
            /// <summary>
            /// Optionally reselects by kind and index, then duplicates the selection. The scatter
            /// count is read before and after, so "dazu" is the number of scatters added, and "neu"
            /// describes the selection after duplicating.
            /// </summary>
            internal void DuplicateSelection(JObject p, EditorBridge.Job j)
            {
                PeakMap a = RequireMap();
                if (p["kind"] != null) EditorSession.Select(Kind(Req(p, "kind")), p.Value<int?>("index") ?? 0, false);
                int b = EditorSession.Map.Scatters.Count;
                EditorSession.DuplicateSelected();
                JArray c = new JArray(EditorSession.Selection.Select(sel => EditorSession.DescribeDe(sel)));
                j.Complete(new JObject
                {
                    ["neu"] = c,
                    ["scatters"] = EditorSession.Map.Scatters.Count,
                    ["dazu"] = EditorSession.Map.Scatters.Count - b
                });
            }
            /// <summary>
            /// Explicit props and terrain index lists replace the selection before grouping. Each
            /// index is checked against the map list, e.g. with 5 props index 5 fails, naming the
            /// range 0–4. Distinct drops repeated entries.
            /// </summary>
            internal void GroupSelection(JObject p, EditorBridge.Job j)
            {
                PeakMap a = RequireMap();
                JArray a0 = p["props"] as JArray;
                JArray a1 = p["terrain"] as JArray;
                if (a0 != null || a1 != null)
                {
                    List<Sel> a2 = new List<Sel>();
                    foreach (JToken a3 in a0 ?? new JArray())
                    {
                        int a4 = a3.Value<int>();
                        if (a4 < 0 || a4 >= EditorSession.Map.Props.Count) throw new System.ArgumentException($"props: Index {a4} gibt es nicht (0–{EditorSession.Map.Props.Count - 1}).");
                        a2.Add(new Sel(ForgeTag.Kind.Prop, a4));
                    }
                    foreach (JToken a5 in a1 ?? new JArray())
                    {
                        int a4 = a5.Value<int>();
                        if (a4 < 0 || a4 >= EditorSession.Map.Terrain.Count) throw new System.ArgumentException($"terrain: Index {a4} gibt es nicht (0–{EditorSession.Map.Terrain.Count - 1}).");
                        a2.Add(new Sel(ForgeTag.Kind.Terrain, a4));
                    }
                    EditorSession.ClearSelection();
                    EditorSession.Selection.AddRange(a2.Distinct());
                }
                // Only the grouping call is timed and reported as ms.
                Stopwatch a6 = Stopwatch.StartNew();
                // A null unit name is turned into an error asking for at least two parts.
                string a7 = EditorSession.GroupSelection() ?? throw new System.ArgumentException("Mindestens zwei Geländestücke/Objekte angeben (props, terrain) oder vorher wählen.");
                a6.Stop();
                j.Complete(new JObject { ["unit"] = a7, ["parts"] = EditorSession.Selection.Count, ["ms"] = a6.ElapsedMilliseconds });
            }
            /// <summary>
            /// The unit name comes from "name", else from "unit" only when that is a string, else
            /// from the unit of the first selected item.
            /// </summary>
            internal void UngroupUnit(JObject p, EditorBridge.Job j)
            {
                PeakMap a = RequireMap();
                string a0 = p.Value<string>("name") ?? (p["unit"]?.Type == JTokenType.String ? p.Value<string>("unit") : null);
                string b = a0;
                if (string.IsNullOrEmpty(b) && EditorSession.HasSelection) b = EditorSession.UnitOf(EditorSession.Selection[0]);
                if (string.IsNullOrEmpty(b)) throw new System.ArgumentException("name (Verbund) angeben oder ein Teil des Verbunds wählen.");
                Stopwatch c = Stopwatch.StartNew();
                // A false result is reported as the unit having no parts.
                if (!EditorSession.UngroupUnit(b))
                {
                    throw new System.ArgumentException("Verbund \u201e" + b + "\u201c hat keine Teile.");
                }
                c.Stop();
                j.Complete(new JObject { ["unit"] = b, ["ms"] = c.ElapsedMilliseconds });
            }
            /// <summary>
            /// Requires an active editor because alignment runs through its tools. Items ({kind,
            /// index}) and props indexes can replace the selection first; only props indexes are
            /// range-checked here.
            /// </summary>
            internal void AlignSelection(JObject p, EditorBridge.Job j)
            {
                PeakMap a = RequireMap();
                EditorTools a0 = EditorMode.Instance?.Tools;
                if (a0 == null) throw new System.InvalidOperationException("Editor nicht aktiv – editor.enter zuerst.");
                EditorTools a1 = a0;
                if (p["items"] != null || p["props"] != null)
                {
                    List<Sel> a2 = new List<Sel>();
                    foreach (JToken bk in p["items"] as JArray ?? new JArray())
                    {
                        if (!(bk is JObject a3)) throw new System.ArgumentException("items: Liste aus {kind, index}.");
                        a2.Add(new Sel(Kind(Req(a3, "kind")), a3.Value<int?>("index") ?? 0));
                    }
                    foreach (JToken bk in p["props"] as JArray ?? new JArray())
                    {
                        int a4 = bk.Value<int>();
                        if (a4 < 0 || a4 >= EditorSession.Map.Props.Count)
                            throw new System.ArgumentException($"props: Index {a4} gibt es nicht (0–{EditorSession.Map.Props.Count - 1}).");
                        a2.Add(new Sel(ForgeTag.Kind.Prop, a4));
                    }
                    EditorSession.ClearSelection();
                    EditorSession.Selection.AddRange(a2.Distinct());
                }
                // IndexOf alone is not enough: "" and "xy" both return 0, so the length check
                // below rejects them; "y" gives 1.
                int a5 = "xyz".IndexOf((Req(p, "axis") ?? "").Trim().ToLowerInvariant());
                if (a5 < 0 || Req(p, "axis").Trim().Length != 1) throw new System.ArgumentException("axis: x, y (Höhe) oder z.");
                string a6 = (p.Value<string>("to") ?? "center").Trim().ToLowerInvariant();
                // Aliases map to 0 (min), 1 (center) or 2 (max); a missing "to" means center.
                int a7 = a6 == "min" || a6 == "bottom" || a6 == "unten" ? 0
                    : a6 == "center" || a6 == "mid" || a6 == "mitte" ? 1
                    : a6 == "max" || a6 == "top" || a6 == "oben" ? 2
                    : throw new System.ArgumentException("to: min, center oder max (bei y auch bottom/top).");
                // An optional key item must already be in the selection, whether chosen earlier or
                // set through items above.
                Sel? a8 = null;
                if (p["key"] is JObject a9)
                {
                    a8 = new Sel(Kind(Req(a9, "kind")), a9.Value<int?>("index") ?? 0);
                    if (!EditorSession.Selection.Contains(a8.Value)) throw new System.ArgumentException("key gehört nicht zur Auswahl – erst wählen (items) oder key weglassen.");
                }
                // Returns the moved count; c receives the count reported as "unsnapped".
                int b = a1.AlignApply(a5, a7, a8, out int c, false);
                List<EditorTools.AlignItem> d = a1.AlignItems();
                // The at-least-two check reads AlignItems after AlignApply has run.
                if (d.Count < 2) throw new System.ArgumentException("Mindestens zwei ausrichtbare Einträge wählen (Objekte, Gelände, Gefahren, Felsmassen, Marker, Insel-Objekte – keine Flächen/Biome).");
                EditorTools.AlignItem e0 = a8.HasValue ? a1.AlignKeyItemOf(a8.Value) : null;
                // The reported value is the chosen edge of the key item's box when a key resolves,
                // otherwise of AlignFrame, rounded to three decimals.
                Bounds e = e0?.Box ?? a1.AlignFrame();
                // The hint depends on the moved count: with nothing moved it says everything was
                // already aligned.
                j.Complete(new JObject
                {
                    ["moved"] = b,
                    ["unsnapped"] = c,
                    ["aligned"] = EditorTools.AlignNameDe(a5, a7),
                    ["value"] = Math.Round(EditorTools.AlignEdge(e, a5, a7), 3),
                    ["items"] = new JArray(d.Select(it => new JObject
                    {
                        ["parts"] = new JArray(it.Parts.Select(EditorSession.DescribeDe)),
                        ["unit"] = it.Unit,
                        ["min"] = Vec(it.Box.min),
                        ["max"] = Vec(it.Box.max),
                    })),
                    ["hint"] = b > 0 ? "Ein Schritt im Verlauf (Strg+Z). peak_map_save speichert." : "Schon ausgerichtet – nichts bewegt.",
                });
            }
        }
    }
}
