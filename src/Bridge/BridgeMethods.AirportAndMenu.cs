/*
 * Bridge protocol handlers that each read arguments from the JSON object p and report their result
 * through j.Complete, or throw InvalidOperationException or ArgumentException instead. They cover
 * several areas: read-only scene diagnostics, triggering a campfire, clearing segment slots, and
 * listing scatter presets. Theme and generator calls build geometry through the shared Theme and
 * Build helpers. Airport edits all change the shared Airport.AirportLayout.Doc in place, then call
 * AirportCommit and reply with AirportInfo. The last group drives the workshop panel and starts
 * offline, hosted, Forge or direct game sessions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Bridge;

/// <summary>Die Methoden des Editor-Bridge-Protokolls (siehe EditorBridge.cs).</summary>
internal static partial class BridgeMethods
{
    /// <summary>
    /// Builds a read-only snapshot of lighting and fog state. Each section is null when its object
    /// or texture is missing. FindObjectsByType includes inactive objects, and with
    /// FindObjectsSortMode.None the result is unsorted, so if there are several LightVolumes, which
    /// one is reported is not defined.
    /// </summary>
    public static void DebugState(JObject p, EditorBridge.Job j)
    {
        LightVolume lv = UnityEngine.Object.FindObjectsByType<LightVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();
        // The shader globals _LightMap, _GridOffset and _GridRes are reported next to the volume's
        // own gridOffset and gridRes, so the two can be compared in one reply.
        UnityEngine.Texture lm = UnityEngine.Shader.GetGlobalTexture("_LightMap");
        OrbFogHandler fog = UnityEngine.Object.FindObjectsByType<OrbFogHandler>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();
        j.Complete(new JObject
        {
            ["lightVolume"] = lv == null ? null : new JObject
            {
                ["gridRes"] = new JArray((int)lv.gridRes.x, (int)lv.gridRes.y, (int)lv.gridRes.z),
                ["gridOffset"] = Vec(lv.gridOffset),
                ["raySpacing"] = lv.raySpacing,
                ["hasCompressed"] = lv.lightMapData.HasCompressedData,
                ["uncompressed"] = lv.lightMapData.Uncompressed != null
            },
            ["lightMapGlobal"] = lm == null ? null : new JObject
            {
                ["name"] = lm.name,
                ["width"] = lm.width,
                ["height"] = lm.height,
                // Texture3D.depth / RenderTexture.volumeDepth — Texture selbst hat kein .depth
                ["depth"] = lm is UnityEngine.Texture3D t3 ? t3.depth : (lm is UnityEngine.RenderTexture rtz ? rtz.volumeDepth : 0)
            },
            ["shaderGridOffset"] = Vec((UnityEngine.Vector3)UnityEngine.Shader.GetGlobalVector("_GridOffset")),
            ["shaderGridRes"] = Vec((UnityEngine.Vector3)UnityEngine.Shader.GetGlobalVector("_GridRes")),
            ["fog"] = fog == null ? null : new JObject
            {
                ["currentID"] = fog.currentID,
                ["currentSize"] = fog.currentSize,
                ["hasArrived"] = fog.hasArrived,
                ["isMoving"] = fog.isMoving,
                ["closeFog"] = fog.currentCloseFog
            },
            ["fogQuads"] = new JArray(UnityEngine.Object.FindObjectsByType<FogSphere>(FindObjectsInactive.Include, FindObjectsSortMode.None).Select(s => (JObject)new JObject
            {
                // One entry per FogSphere, inactive ones included; "renderer" is true only when a
                // Renderer component exists and is enabled, so a missing renderer and a disabled
                // one both report false.
                ["name"] = s.name,
                ["active"] = s.gameObject.activeInHierarchy,
                ["renderer"] = s.GetComponent<UnityEngine.Renderer>() != null && s.GetComponent<UnityEngine.Renderer>().enabled,
                ["enable"] = s.ENABLE,
                ["size"] = s.currentSize
            }).ToArray())
        });
    }

    // --- Lagerfeuer / Segment-Relay ---

    public static void DebugLight(JObject p, EditorBridge.Job j)
    {
        // Requires a loaded level before the segment argument is resolved.
        RequireLevel();
        // SlotArg turns the request's segment argument into an index. SegmentChain.FireOf then
        // maps that index to its campfire, and a null result becomes an exception.
        int segment = SlotArg(p);
        Campfire cf = SegmentChain.FireOf(segment) ?? throw new InvalidOperationException($"Segment {segment} hat kein Lagerfeuer.");
        // Relay is true only when segment copies exist and the chain would not advance from this
        // fire. It is computed before cf.DebugLight runs.
        bool relay = SegmentChain.HasCopies && !SegmentChain.ShouldAdvance(cf);
        // mh may be null; the reply then sends null for currentSegmentBefore through the ?.
        // access. Note that this value is read while the reply is built, after DebugLight has run.
        MapHandler mh = Singleton<MapHandler>.Instance;
        // An inactive campfire is rejected before anything is lit, so a failed call leaves the
        // scene unchanged.
        if (!cf.gameObject.activeInHierarchy)
        {
            throw new InvalidOperationException("Lagerfeuer ist nicht aktiv (Segment nicht das aktuelle?).");
        }

        cf.DebugLight();
        j.Complete(new JObject
        {
            ["segment"] = segment,
            ["name"] = SegmentPlacer.Name(segment),
            ["relay"] = relay,
            ["isEnd"] = EndingPlacer.IsEndCampfire(RequireMap(), cf),
            ["isNadir"] = EndingPlacer.IsNadirFire(RequireMap(), cf),
            ["currentSegmentBefore"] = mh?.currentSegment,
            ["hint"] = "Wie ein Spieler, der das Lagerfeuer anzündet: Rastplatz brennt nur, letzte Station schaltet weiter, End-Lagerfeuer beendet. Danach peak_state (segment) und peak_log."
        });
    }

    // --- Editor / Werkzeuge ---

    public static void SegmentClear(JObject p, EditorBridge.Job j)
    {
        // Resolves the map before the slot, so a missing map fails first.
        PeakMap map = RequireMap();
        int slot = SlotArg(p);
        // Writes a zero position and a zero angle into the slot. SettleSegments then runs before
        // SegmentInfo reads the slot back, so the reply describes the settled state.
        SegmentPlacer.Set(map, slot, UnityEngine.Vector3.zero, 0f);
        SettleSegments();
        j.Complete(SegmentInfo(map, slot));
    }

    public static void BiomePresets(JObject p, EditorBridge.Job j)
    {
        // A missing "biome" gives null, and null keeps every preset.
        string biome = p.Value<string>("biome");
        // Matching ignores case, so "alpine" matches "Alpine". A preset with a null Biome is
        // compared as "", so it matches only an empty filter string and never a named biome.
        IEnumerable<ScatterPreset> all = ScatterPresets.Everything().Where(x => biome == null || string.Equals(x.Biome ?? "", biome, StringComparison.OrdinalIgnoreCase));
        j.Complete(new JArray(all.Select(x => (JObject)new JObject
        {
            // Count is exported under the key countPer60x60, and a null Biome or Category is sent
            // as "".
            ["id"] = x.Id,
            ["label"] = x.Label,
            ["hint"] = x.Hint,
            ["biome"] = x.Biome ?? "",
            ["category"] = x.Category ?? "",
            ["prefabs"] = new JArray((object[])x.Prefabs),
            ["countPer60x60"] = x.Count,
            ["surface"] = x.Surface
        })));
    }


    // --- Themen ---

    public static void ThemeCityblock(JObject p, EditorBridge.Job j)
    {
        // Defaults when a key is missing: 3×3 blocks, block size 28, street width 10, seed 1,
        // climbable true, thickness 0.5. Yaw goes through F with no explicit default.
        Theme(j, Themes.CityBlock(Vec(p["pos"]), F(p, "yaw"),
            p.Value<int?>("blocksX") ?? 3, p.Value<int?>("blocksZ") ?? 3, F(p, "blockSize", 28f),
            F(p, "streetWidth", 10f), p.Value<int?>("seed") ?? 1, p.Value<bool?>("climbable") ?? true,
            F(p, "thickness", 0.5f)));
    }

    /// <summary>
    /// Defaults: 3 nave segments, big towers on, seed 1.
    /// </summary>
    public static void ThemeCathedral(JObject p, EditorBridge.Job j)
    {
        Theme(j, Themes.Cathedral(Vec(p["pos"]), F(p, "yaw"), p.Value<int?>("naveSegments") ?? 3,
            p.Value<bool?>("bigTowers") ?? true, p.Value<int?>("seed") ?? 1));
    }

    /// <summary>
    /// Defaults: 3 halls, seed 1, thickness 0.5.
    /// </summary>
    public static void ThemeFactory(JObject p, EditorBridge.Job j)
    {
        Theme(j, Themes.Factory(Vec(p["pos"]), F(p, "yaw"), p.Value<int?>("halls") ?? 3,
            p.Value<int?>("seed") ?? 1, F(p, "thickness", 0.5f)));
    }

    // --- Generatoren: bauen + registrieren ---

    public static void BuildTower(JObject p, EditorBridge.Job j)
    {
        // Build receives a label, the thickness from Thick(p) and the generated geometry. Tower
        // defaults: 4×4 footprint, height 12, a ledge every 3 with depth 0.7, roof on, and placed
        // on the ground.
        Build(j, p, "Turm", Thick(p), Generators.Tower(Vec(p["pos"]), F(p, "width", 4), F(p, "depth", 4), F(p, "height", 12),
            F(p, "ledgeEvery", 3), F(p, "ledgeDepth", 0.7f), p.Value<bool?>("roof") ?? true, p.Value<string>("material"), p.Value<bool?>("onGround") ?? true));
    }

    /// <summary>
    /// Unlike the other generators, a platform defaults to onGround false, so it stays at the given
    /// height unless the request asks for grounding.
    /// </summary>
    public static void BuildPlatform(JObject p, EditorBridge.Job j)
    {
        Build(j, p, "Plattform", Thick(p), Generators.Platform(Vec(p["pos"]), F(p, "width", 4), F(p, "depth", 4), F(p, "yaw"),
            p.Value<string>("material"), p.Value<bool?>("onGround") ?? false));
    }

    /// <summary>
    /// Route runs from "from" to "to". "stages" defaults to 0, and that value is passed through to
    /// Generators.Route unchanged.
    /// </summary>
    public static void BuildRoute(JObject p, EditorBridge.Job j)
    {
        Build(j, p, "Route", Thick(p), Generators.Route(Vec(p["from"]), Vec(p["to"]), p.Value<int?>("stages") ?? 0,
            F(p, "platformSize", 3), F(p, "jump", 3), F(p, "climb", 2.5f), F(p, "zigzag", 1.5f), p.Value<string>("material")));
    }

    /// <summary>
    /// Room spans the corner points "a" and "b" with height 8 by default.
    /// </summary>
    public static void BuildRoom(JObject p, EditorBridge.Job j)
    {
        Build(j, p, "Raum", Thick(p), Generators.Room(Vec(p["a"]), Vec(p["b"]), F(p, "height", 8),
            p.Value<string>("material"), p.Value<bool?>("onGround") ?? true));
    }

    /// <summary>
    /// Stairs defaults: 10 steps, rise 0.5, run 1, width 3, on the ground.
    /// </summary>
    public static void BuildStairs(JObject p, EditorBridge.Job j)
    {
        Build(j, p, "Treppe", Thick(p), Generators.Stairs(Vec(p["from"]), F(p, "yaw"), p.Value<int?>("steps") ?? 10,
            F(p, "rise", 0.5f), F(p, "run", 1), F(p, "width", 3), p.Value<string>("material"), p.Value<bool?>("onGround") ?? true));
    }

    // --- Flughafen ---

    public static void AirportScene(JObject p, EditorBridge.Job j)
    {
        // Returns one SceneNode tree per root object that Airport.ScenePath.Roots yields.
        j.Complete(new JArray(Airport.ScenePath.Roots().Select(g => SceneNode(g.transform))));
    }

    public static void AirportState(JObject p, EditorBridge.Job j) => j.Complete(AirportInfo());

    /// <summary>
    /// Returns exactly the same AirportInfo reply as AirportState.
    /// </summary>
    public static void Inventory(JObject p, EditorBridge.Job j) => j.Complete(AirportInfo());

    public static void AirportLayout(JObject p, EditorBridge.Job j)
    {
        // Replaces the whole document with the deserialized "doc" object rather than merging it. A
        // missing or non-object "doc" throws before anything is changed.
        Airport.AirportLayout.Doc = (p["doc"] as JObject ?? throw new ArgumentException("'doc' fehlt.")).ToObject<Airport.AirportDoc>();
        AirportCommit();
        j.Complete(AirportInfo());
    }

    public static void AirportRemove(JObject p, EditorBridge.Job j)
    {
        string id = Req(p, "id");
        // RemoveAll deletes every piece with that id, duplicates included. If nothing matched, the
        // method throws and AirportCommit is not called.
        if (Airport.AirportLayout.Doc.Pieces.RemoveAll(x => x.Id == id) == 0) throw new ArgumentException("Bauteil '" + id + "' unbekannt.");
        AirportCommit();
        j.Complete(AirportInfo());
    }

    public static void AirportHide(JObject p, EditorBridge.Job j)
    {
        // A missing "hidden" flag means hide.
        string path = Req(p, "path");
        bool hide = p.Value<bool?>("hidden") ?? true;
        // The path is removed first, so after a hide it is listed at most once, and an unhide
        // needs no further step.
        Airport.AirportLayout.Doc.Hidden.Remove(path);
        if (hide)
        {
            // Existence in the scene is checked only when hiding, so a path that no longer
            // resolves can still be unhidden.
            if (Airport.ScenePath.Resolve(path) == null) throw new ArgumentException("'" + path + "' nicht in der Scene.");
            Airport.AirportLayout.Doc.Hidden.Add(path);
        }
        AirportCommit();
        j.Complete(AirportInfo());
    }

    public static void AirportApply(JObject p, EditorBridge.Job j)
    {
        // Calls Airport.AirportLayout.Apply directly, without going through AirportCommit.
        Airport.AirportLayout.Apply();
        j.Complete(AirportInfo());
    }

    public static void AirportSave(JObject p, EditorBridge.Job j)
    {
        // The reply carries only the path of the saved file.
        Airport.AirportLayout.Save();
        j.Complete(new JObject { ["file"] = Airport.AirportLayout.FilePath });
    }

    // --- Flug in die Karte ---

    public static void AirportPlay(JObject p, EditorBridge.Job j)
    {
        // The mode defaults to "play". A refused start throws with the error text from
        // StartFlight. The reply reports LaunchPlan.Mode, not the requested string.
        if (!Airport.WorkshopPanel.StartFlight(p.Value<string>("map"), p.Value<string>("mode") ?? "play", out string error))
            throw new InvalidOperationException(error);
        j.Complete(new JObject
        {
            ["started"] = true, ["map"] = p.Value<string>("map"), ["mode"] = LorviNex.Launch.LaunchPlan.Mode,
            ["hint"] = "Insel lädt; menu.state zeigt scene 'WilIsland' und character true, sobald man steht."
        });
    }

    public static void WorkshopOpen(JObject p, EditorBridge.Job j)
    {
        // Fails when no panel instance exists. A "lang" value is applied before any panel action.
        Airport.WorkshopPanel panel = Airport.WorkshopPanel.Instance ?? throw new InvalidOperationException("Keine Kartenseite.");
        if (p["lang"] != null) Loc.Set(p.Value<string>("lang"));
        // "close" takes precedence over "editor", and both take precedence over the remaining
        // flags. The remaining flags are independent and run in the order written.
        if (p.Value<bool?>("close") == true) panel.Close();
        else if (p.Value<bool?>("editor") == true) panel.OpenFromEditor(p.Value<string>("asset"));
        else
        {
            // The panel is opened only when it is closed or a mode is given explicitly, with
            // "forge" as the default. A request that carries only a tab therefore does not reset
            // an open panel.
            if (!Airport.WorkshopPanel.IsOpen || p["mode"] != null) panel.Open(p.Value<string>("mode") ?? "forge");
            // Show runs if any of these keys is present; "plan" counts only when it is true.
            if (p["tab"] != null || p["map"] != null || p["section"] != null || p["asset"] != null || p["item"] != null)
                panel.Show(p.Value<string>("tab"), p.Value<string>("map"), p.Value<bool?>("plan") == true, p.Value<string>("section"), p.Value<string>("asset"), p.Value<string>("item"));
            if (p.Value<bool?>("itemEdit") == true) panel.ItemEditorForBridge(p.Value<string>("item"));
            if (p["wizardStep"] != null) panel.WizardStepForBridge(p.Value<int>("wizardStep"));
            if (p["source"] != null) panel.UploadSourceForBridge(p.Value<string>("source"), p.Value<string>("model"));
            if (p.Value<bool?>("textures") == true) panel.AssetTexturesForBridge();
            if (p["material"] != null) panel.MaterialForBridge(p.Value<string>("material"), p.Value<string>("slot"));
            if (p["scroll"] != null) panel.ScrollForBridge(p.Value<float>("scroll"));
            if (p["listPage"] != null) panel.ListPageForBridge(p.Value<int>("listPage"));
            if (p["lobbyPicker"] != null) panel.LobbyPickerForBridge(p.Value<bool>("lobbyPicker"), p.Value<string>("pickerSearch"), p.Value<bool?>("pickerShow") == true);
            if (p["lobbyTab"] != null) panel.LobbyTabForBridge(p.Value<string>("lobbyTab"));
            // Expedition parameters are passed on only when "xp" is a JSON object.
            if (p["xp"] is JObject xpParams) panel.ExpeditionForBridge(xpParams);
            // Confirmation handling comes last, after every other view change.
            if (p["confirm"] != null || (p.Value<bool?>("confirmOk") == true) || p["typed"] != null || p["option"] != null)
                panel.ConfirmForBridge(p.Value<string>("confirm"), p.Value<string>("typed"), p.Value<bool?>("option"), p.Value<bool?>("confirmOk") == true);
        }
        // The reply is the panel's state after all requested actions have run.
        j.Complete(panel.State());
    }

    public static void MenuState(JObject p, EditorBridge.Job j)
    {
        // "mainMenu" is true if any MainMenu exists, inactive ones included. "segment" is -1 when
        // there is no MapHandler.
        j.Complete(new JObject
        {
            ["scene"] = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
            ["mainMenu"] = UnityEngine.Object.FindObjectsByType<MainMenu>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length != 0,
            ["loading"] = LoadingScreenHandler.loading,
            ["offline"] = PhotonNetwork.OfflineMode,
            ["character"] = Character.localCharacter != null,
            ["segment"] = Singleton<MapHandler>.Instance != null ? Singleton<MapHandler>.Instance.currentSegment : -1
        });
    }

    // --- Offline-Spiel starten ---

    public static void GameOffline(JObject p, EditorBridge.Job j)
    {
        // A MainMenu must be present, which means the game is still at the menu.
        MainMenu menu = UnityEngine.Object.FindObjectsByType<MainMenu>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault()
            ?? throw new InvalidOperationException("Kein Hauptmenü in der Scene – schon im Spiel?");
        // AccessTools looks up StartSoloSession by name, non-public methods included. Invoke then
        // calls it on the found menu with no arguments.
        AccessTools.Method(typeof(MainMenu), "StartSoloSession")?.Invoke(menu, null);
        j.Complete(new JObject { ["started"] = true, ["hint"] = "Offline-Spiel gestartet – Flughafen lädt; menu.state zeigt scene 'Airport' und character true, sobald man steht." });
    }

    // Online — eigenes Spiel hosten (nur auf Einladung).
    public static void GameHost(JObject p, EditorBridge.Job j)
    {
        // Same menu check as GameOffline, but no menu instance is used afterwards.
        if (UnityEngine.Object.FindObjectsByType<MainMenu>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length == 0)
            throw new InvalidOperationException("Kein Hauptmenü in der Scene – schon im Spiel?");
        // The entering-room flag is set before the friends-only lobby is requested.
        Peak.Network.NetworkingUtilities.EnteringRoom = true;
        Peak.Network.NetCode.Matchmaking.CreateLobby(LobbyTypeSetting.LobbyType.FriendsOnly);
        j.Complete(new JObject { ["started"] = true, ["hint"] = "Eigenes Spiel mit Photon-Raum gestartet (nur auf Einladung). menu.state zeigt offline=false, sobald der Flughafen steht." });
    }

    // Forge-eigener Einzelspieler: Flughafen mit Mod-Terminal laden, optional danach in die Karte fliegen.
    public static void GameForge(JObject p, EditorBridge.Job j)
    {
        // The solo start must succeed before any flight is queued; on failure nothing is queued.
        if (!LorviNex.Net.ForgeSession.StartSolo(out string error))
            throw new InvalidOperationException(error);
        // A flight is queued only when "map" is given, with the mode defaulting to "play".
        // PendingFlight in the reply shows whether one is waiting.
        if (p["map"] != null)
            LorviNex.Net.ForgeSession.FlyWhenReady(p.Value<string>("map"), p.Value<string>("mode") ?? "play");
        j.Complete(new JObject
        {
            ["started"] = true, ["forgeSession"] = true, ["flyAfter"] = LorviNex.Net.ForgeSession.PendingFlight,
            ["hint"] = "Forge-Einzelspieler gestartet – Flughafen lädt (mit Mod-Terminal). menu.state zeigt scene 'Airport' und character true, sobald man steht."
        });
    }

    // Direktstart — ohne Flughafen.
    public static void MapLoad(JObject p, EditorBridge.Job j)
    {
        // "map" is required here. The mode defaults to "play", and a refused direct start throws
        // with its error text.
        string name = p.Value<string>("map") ?? throw new InvalidOperationException("map fehlt.");
        if (!LorviNex.Net.ForgeSession.StartDirect(name, p.Value<string>("mode") ?? "play", out string error))
            throw new InvalidOperationException(error);
        j.Complete(new JObject
        {
            ["started"] = true, ["map"] = name,
            ["hint"] = "Direktstart ohne Flughafen – state zeigt level/player bzw. editorActive, sobald die Insel steht."
        });
    }
}
