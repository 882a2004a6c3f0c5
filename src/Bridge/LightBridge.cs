/*
 * Exposes the map's light bake to the editor bridge through two handlers, one that starts a bake
 * and one that reports its state. Both replies are built by StateOf, which gathers the bake
 * service status, the backend choice from BackendOf, the grid key and the light file header.
 * light.state can add a lamp list (LampsOf, which also writes lampCounts into the same reply
 * object) and probe samples (ProbeOf). ProbeOf loads the light file and reads baked sight, planet
 * light and lamp colour per grid cell, the last through LampAt. Bake needs a loaded map, while
 * state works without one but then leaves out every map-dependent field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Editor;
using Unity.Mathematics;
using UnityEngine;

namespace LorviNex.Bridge;

/// <summary>
/// Der Light Bake der Karte über die Brücke.
///
/// light.bake   – den Bake starten (backend, reset, sections).
/// light.state  – Bake-Zustand, Backend, Kopf der Lichtdatei, auf Wunsch Lampen und Probepunkte.
/// </summary>
internal static class LightBridge
{
    /// <summary>
    /// Steps run in order: check the map, check the backend name, optionally reset the ladder, set
    /// the test cut, start, then reply.
    /// </summary>
    [BridgeMethod("light.bake")]
    private static void Bake(JObject? p, EditorBridge.Job job)
    {
        if (!EditorSession.HasMap)
        {
            throw new InvalidOperationException("Editor mit Karte nötig (peak_editor action enter).");
        }
        string? want = p?.Value<string>("backend");
        // Normalize returns null for an unknown name. An absent or empty backend is passed to
        // Start as null, meaning no explicit backend.
        if (!string.IsNullOrEmpty(want) && LightBakeCompute.Normalize(want!) == null)
        {
            throw new ArgumentException("backend: auto, hardware oder compute");
        }
        // The reset runs only when reset is exactly true, and it runs before Start, so the bake
        // started here already sees the reset ladder.
        if (p != null && p.Value<bool?>("reset") == true)
        {
            LightBakeCompute.ResetLadder();
        }
        // Der Testschnitt, zwischen 0 und 32 Abschnitten.
        LightBakeCompute.TestSections = Math.Max(0, Math.Min(32, p?.Value<int?>("sections") ?? 0));
        // The sections value above is clamped first, so 50 becomes 32, -3 becomes 0 and a missing
        // value becomes 0.
        bool started = LightBakeService.Start(
            EditorSession.Map!, EditorSession.MapDir!, "Brücke", string.IsNullOrEmpty(want) ? null : want);
        // If the bake did not start, the test cut is set back to 0 so it does not linger for a
        // later start.
        if (!started)
        {
            LightBakeCompute.TestSections = 0;
        }
        // The reply is the full state plus started, so a refused start still returns normally with
        // started false.
        JObject state = StateOf();
        state["started"] = started;
        job.Complete(state);
    }

    [BridgeMethod("light.state")]
    private static void State(JObject? p, EditorBridge.Job job)
    {
        JObject o = StateOf();
        // Lamps are listed only when lamps is exactly true. The reply object is passed in because
        // LampsOf also adds lampCounts to it.
        if (p != null && p.Value<bool?>("lamps") == true)
        {
            o["lamps"] = LampsOf(o);
        }
        // Probepunkte, jeder als [x,y,z]. Ein einzelner Punkt als bloße drei Zahlen genügt.
        if (p?["probe"] is JArray probe)
        {
            o["probe"] = ProbeOf(probe);
        }
        job.Complete(o);
    }

    /// <summary>
    /// Die Probepunkte als Licht am Ort. Je Punkt: das Himmelsfeld, das gebackene Sichtlicht aus der
    /// Lichtdatei, das Planetenlicht und das Farblicht der Lampen-Schicht.
    /// </summary>
    private static JArray ProbeOf(JArray probe)
    {
        var points = new List<Vector3>();
        // A bare triple is three entries whose first is not an array, e.g. [1,2,3] gives one
        // point. [[1,2,3],[4,5,6],[7,8,9]] also has three entries but takes the list path, and
        // list entries that are not three-element arrays are silently skipped.
        if (probe.Count == 3 && probe[0].Type != JTokenType.Array)
        {
            points.Add(new Vector3(probe[0].Value<float>(), probe[1].Value<float>(), probe[2].Value<float>()));
        }
        else
        {
            foreach (JToken t in probe)
            {
                if (t is JArray xyz && xyz.Count == 3)
                {
                    points.Add(new Vector3(xyz[0].Value<float>(), xyz[1].Value<float>(), xyz[2].Value<float>()));
                }
            }
        }

        // The light file is loaded once per call and only when a map is open and the file exists.
        // Without it, each point reports only pos and field.
        LightStore.Data? data = null;
        string? path = EditorSession.HasMap ? LightStore.PathOf(EditorSession.MapDir!) : null;
        if (path != null && File.Exists(path))
        {
            data = LightStore.Load(path, out _);
        }
        var arr = new JArray();
        foreach (Vector3 pos in points)
        {
            // field is null where the sky field yields no value. Otherwise it is rounded to three
            // places.
            var item = new JObject
            {
                ["pos"] = new JArray(pos.x, pos.y, pos.z),
                ["field"] = ForgeSkyField.TryGet(pos, out float f) ? Math.Round(f, 3) : (JToken)JValue.CreateNull(),
            };
            // The positive spacing check guards the division below.
            if (data?.Sight != null && data.Spacing > 0f)
            {
                // World position to grid cell. With origin (0,0,0) and spacing 2, pos (5,3,-1)
                // gives (2.5,1.5,-0.5) and floors to (2,1,-1). Floor rather than truncation sends
                // -0.5 to -1, so that point is outside and gets no baked, planet or lamp keys.
                Vector3 gp = (pos - data.Origin) / data.Spacing;
                int gx = Mathf.FloorToInt(gp.x), gy = Mathf.FloorToInt(gp.y), gz = Mathf.FloorToInt(gp.z);
                if (gx >= 0 && gy >= 0 && gz >= 0 && gx < data.Res.x && gy < data.Res.y && gz < data.Res.z)
                {
                    // Cells are laid out x fastest, then y, then z. With Res (10,4,…), cell
                    // (2,1,3) is (3*4+1)*10+2 = 132. The long keeps large grids from overflowing
                    // int.
                    long idx = ((long)gz * data.Res.y + gy) * data.Res.x + gx;
                    // The stored sight byte is scaled to 0..1, so 255 reads as 1.
                    item["baked"] = Math.Round(data.Sight[idx] / 255.0, 3);
                    // planet is null when PlanetSightAt reports no value for this cell.
                    item["planet"] = LightVolumeExtender.PlanetSightAt(data, idx, out byte ps)
                        ? (JToken)Math.Round(ps / 255.0, 3) : JValue.CreateNull();
                    item["lamp"] = LampAt(data, gx, gy, gz);
                }
            }
            arr.Add(item);
        }
        return arr;
    }

    /// <summary>Das Farblicht am Gitterpunkt je Farbkanal, aus der Lampen-Schicht.</summary>
    private static JArray LampAt(LightStore.Data data, int x, int y, int z)
    {
        // Without a lamp layer every cell reads as black.
        if (!data.HasLampLayer)
        {
            return new JArray(0, 0, 0);
        }
        const int b = 8;
        // The grid is split into 8×8×8 bricks, with brick counts rounded up, so Res.x 20 gives bx
        // 3.
        int bx = (data.Res.x + b - 1) / b, by = (data.Res.y + b - 1) / b;
        // Bricks are numbered x fastest. Cell (17,3,9) with bx 3 and by 1 is brick 2 + 3*(0 + 1*1)
        // = 5.
        int brick = (x / b) + bx * ((y / b) + by * (z / b));
        // The binary search requires LampBricks to be sorted ascending. The found index is the
        // brick's slot in LampRgb, and a brick that is not stored means no lamp light there.
        int si = Array.BinarySearch(data.LampBricks, brick);
        if (si < 0)
        {
            return new JArray(0, 0, 0);
        }
        // Each stored brick holds 512 cells of three half floats, cells x fastest. Cell (17,3,9)
        // is local (1,3,1), so 1+8*(3+8*1) = 89, giving index si*1536 + 267.
        int idx = si * (b * b * b * 3) + ((x % b) + b * ((y % b) + b * (z % b))) * 3;
        return new JArray(
            Math.Round((double)math.f16tof32(data.LampRgb[idx]), 3),
            Math.Round((double)math.f16tof32(data.LampRgb[idx + 1]), 3),
            Math.Round((double)math.f16tof32(data.LampRgb[idx + 2]), 3));
    }

    /// <summary>
    /// Returns an empty list without a map, a light volume instance or an own grid, and in those
    /// cases lampCounts is not set on the reply.
    /// </summary>
    private static JArray LampsOf(JObject state)
    {
        var list = new JArray();
        if (!EditorSession.HasMap || !LightVolume.TryGetInstance(out LightVolume lv) || lv == null)
        {
            return list;
        }
        if (!LightVolumeExtender.OwnGrid(EditorSession.Map!, out int3 res, out Vector3 origin, out float spacing))
        {
            return list;
        }
        var counts = new JObject();
        foreach (LightBakeGpu.LampInfo l in LightBakeGpu.FindLamps(lv, res, origin, spacing, true))
        {
            Transform tr = l.Light.transform;
            Color c = l.Light.color;
            list.Add(new JObject
            {
                ["path"] = MarkerOverrides.PathOf(tr),
                ["pos"] = new JArray(Math.Round(tr.position.x, 2), Math.Round(tr.position.y, 2), Math.Round(tr.position.z, 2)),
                ["radius"] = l.Light.radius,
                ["color"] = new JArray(Math.Round((double)c.r, 3), Math.Round((double)c.g, 3), Math.Round((double)c.b, 3)),
                ["intensity"] = l.Light.intensity,
                ["mode"] = l.Light.mode.ToString(),
                ["status"] = l.Status,
            });
            // Tallies lamps per status string, starting each new status at 0.
            counts[l.Status] = (counts.Value<int?>(l.Status) ?? 0) + 1;
        }
        state["lampCounts"] = counts;
        return list;
    }

    /// <summary>
    /// Der Backend-Zustand samt Grund, warum ein Backend nicht geht. Der letzte Bake steht mit dabei,
    /// wenn es einen gibt.
    /// </summary>
    private static JObject BackendOf()
    {
        // Choose is asked with no requested backend. The reply places that choice beside the
        // setting, each backend's ladder level and dead flag, the kernel check and the raw device
        // capabilities.
        LightBakeCompute.Choice c = LightBakeCompute.Choose(null);
        bool kernels = LightBakeCompute.KernelsReady(out string? kernelsWhy);
        var o = new JObject
        {
            ["setting"] = LightBakeCompute.Setting,
            ["chosen"] = c.Kind == LightBakeCompute.Kind.None ? "none" : LightBakeCompute.Name(c.Kind),
            ["careful"] = c.Careful,
            ["note"] = c.NoteDe,
            ["level"] = c.Level,
            ["why"] = c.WhyNot,
            ["dxr"] = SystemInfo.supportsRayTracing,
            ["computeShaders"] = SystemInfo.supportsComputeShaders,
            ["kernels"] = kernels,
            ["kernelsWhy"] = kernelsWhy,
            ["gpu"] = new JObject
            {
                ["name"] = SystemInfo.graphicsDeviceName,
                ["vendor"] = SystemInfo.graphicsDeviceVendor,
                ["vendorId"] = SystemInfo.graphicsDeviceVendorID,
                ["vramMb"] = SystemInfo.graphicsMemorySize,
                ["api"] = SystemInfo.graphicsDeviceType.ToString(),
            },
            ["ladder"] = new JObject
            {
                ["hardware"] = new JObject
                {
                    ["level"] = LightBakeCompute.LevelOf(LightBakeCompute.Kind.Hardware),
                    ["dead"] = LightBakeCompute.DeadOf(LightBakeCompute.Kind.Hardware),
                },
                ["compute"] = new JObject
                {
                    ["level"] = LightBakeCompute.LevelOf(LightBakeCompute.Kind.Compute),
                    ["dead"] = LightBakeCompute.DeadOf(LightBakeCompute.Kind.Compute),
                },
                ["note"] = LightBakeCompute.CrashNoteDe,
            },
        };
        // last appears only when a previous bake has been recorded.
        if (LightBakeCompute.Last is LightBakeCompute.LastBake b)
        {
            o["last"] = new JObject
            {
                ["backend"] = b.Kind,
                ["sections"] = b.Sections,
                ["level"] = b.Level,
                ["rays"] = b.Rays,
                ["dispatches"] = b.Dispatches,
                ["seconds"] = Math.Round(b.Seconds, 2),
                ["slowestDispatch"] = Math.Round(b.Slowest, 3),
                ["plan"] = b.PlanDe,
                ["at"] = b.When,
            };
        }
        return o;
    }

    /// <summary>
    /// The service fields are always present. The map-dependent fields follow only when a map is
    /// open.
    /// </summary>
    private static JObject StateOf()
    {
        var o = new JObject
        {
            ["running"] = LightBakeService.Running,
            ["progress"] = Math.Round(LightBakeService.Progress, 3),
            ["status"] = LightBakeService.Status,
            ["error"] = LightBakeService.LastError,
            ["bakeOnSave"] = LightBakeService.BakeOnSave,
            ["rays"] = LightBakeService.Rays,
            ["backend"] = BackendOf(),
        };
        if (!EditorSession.HasMap)
        {
            return o;
        }
        string dir = EditorSession.MapDir!;
        // StateText also reports through stale whether the stored result is out of date.
        o["state"] = LightBakeService.StateText(EditorSession.Map!, dir, out bool stale);
        o["stale"] = stale;
        o["canBake"] = LightBakeService.CanBakeHere(dir, out string? why);
        o["why"] = why;
        LightStore.SceneInfo sc = LightStore.Scene();
        o["scene"] = new JObject { ["game"] = sc.Game, ["biomes"] = new JArray(sc.Biomes ?? Array.Empty<string>()) };
        // GridAndKey fills this dictionary, and vanilla is true when it contains a game entry.
        var biomeHash = new Dictionary<string, string>();
        // key and grid are written only when GridAndKey succeeds.
        if (LightBakeService.GridAndKey(EditorSession.Map!, out int3 res, out Vector3 origin, out float spacing,
                out string key, biomeHash, sc))
        {
            o["key"] = key;
            o["vanilla"] = biomeHash.ContainsKey("game");
            o["grid"] = new JObject { ["res"] = new JArray(res.x, res.y, res.z), ["origin"] = new JArray(origin.x, origin.y, origin.z), ["spacing"] = spacing };
        }
        // The file object appears only when Head returns data for this map directory.
        LightStore.Data? head = LightStore.Head(dir);
        if (head != null)
        {
            o["file"] = new JObject
            {
                ["path"] = LightStore.PathOf(dir),
                ["key"] = head.Key,
                ["res"] = new JArray(head.Res.x, head.Res.y, head.Res.z),
                ["origin"] = new JArray(head.Origin.x, head.Origin.y, head.Origin.z),
                ["spacing"] = head.Spacing,
                ["rays"] = head.Rays,
                ["how"] = head.How,
                ["created"] = head.Created,
                ["mod"] = head.Mod,
                ["ms"] = head.Ms,
                ["renderers"] = head.Renderers,
                ["bytes"] = head.FileBytes,
                ["format"] = head.Format,
                ["lamps"] = head.Lamps,
                ["lampBricks"] = head.LampBrickCount,
                ["lampMax"] = Math.Round(head.LampMax, 3),
                ["game"] = head.Game,
            };
        }
        return o;
    }
}
