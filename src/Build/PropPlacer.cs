using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Editor;
using LorviNex.Generation;
using UnityEngine;

namespace LorviNex.Build;

internal static class PropPlacer
{
    /// <summary><paramref name="index"/> ist der Platz in <c>map.Props</c> –
    /// er bindet das Objekt an seinen Editor-Spiegel.</summary>
    internal static GameObject? Place(PeakMap map,
        int index, PropSpec spec, Transform parent, BuildReport report,
        Pose? ground = null, bool settleLater = false)
    {
        if (!PrefabCatalog.TryGet(spec.Prefab, out GameObject? prefab))
        {
            var hints = PrefabCatalog.Suggest(spec.Prefab, 5);
            report.Warn($"prop '{spec.Prefab}' unbekannt." +
                (hints.Count > 0 ? " Ähnlich: " + string.Join(", ", hints) : ""));
            report.PropsFailed++;
            return null;
        }

        Vector3 position = TerrainBuilder.Vec(spec.Pos);
        Quaternion rotation = Quaternion.Euler(TerrainBuilder.Vec(spec.Rot));

        // Eine vorab berechnete Bodenlage (z. B. aus der Editor-Vorschau) hat Vorrang.
        if (ground.HasValue)
        {
            position = ground.Value.position;
            rotation = ground.Value.rotation;
        }
        else if (spec.SnapToGround)
        {
            bool found;
            RaycastHit hit;
            bool disjoint;
            // Den Boden für die Suche kurz sichtbar schalten.
            using (Sichtbarkeit.BodenZeigen(position))
                found = GroundSnap.Find(map, position, index, null,
                    out hit, out disjoint, null);
            // Ohne späteres Nachsetzen gleich melden: abgelöster Boden wird
            // nachverfolgt, fehlender Boden gewarnt.
            if (!settleLater)
            {
                // A disjoint hit is only traced here. The prop still snaps to it below, just like
                // a normal hit.
                if (found && disjoint) GroundSnap.TraceLong(spec, position, hit);
                else if (!found) GroundSnap.WarnNoGround(spec, position, report);
            }
            // With no ground found, the prop keeps its spec position and rotation.
            if (found)
            {
                Pose pose = GroundSnap.PoseOf(hit, rotation);
                position = pose.position;
                rotation = pose.rotation;
            }
        }

        // Gegenstände brauchen eine Netz-Identität: im Raum erzeugt sie der Gastgeber
        // über Photon, alle anderen sehen sie über das Netz erscheinen.
        prefab = ItemCatalog.ResolveReal(prefab);
        var base_ = prefab.GetComponent<Item>();
        if (base_ != null && PhotonNetwork.InRoom)
        {
            // Only the master client creates networked items in a room. A non-host returns null
            // and does not count the prop as placed or failed.
            if (!PhotonNetwork.IsMasterClient)
            {
                report.Info($"prop '{spec.Prefab}': Gegenstand – erzeugt der Gastgeber, kommt über das Netz.");
                return null;
            }
            // While spawning is deferred, the item is queued and counted as placed now, even
            // though no object exists yet and null is returned.
            if (NetSpawnQueue.Deferring)
            {
                NetSpawnQueue.Queue(spec, prefab, position, rotation, parent);
                report.Info($"prop '{spec.Prefab}': Gegenstand – entsteht nach dem Aufbau über Photon"
                          + $"{(PhotonNetwork.OfflineMode ? " (offline)" : "")}.");
                report.PropsPlaced++;
                return null;
            }
            return SpawnNetworkItem(spec, prefab, position, rotation, parent, report);
        }

        GameObject instance;
        // Prefabs that need preparation are cloned inactive and prepared before activation, so
        // their components don't wake up with the prefab's network state.
        if (NetViews.NeedsPrepare(prefab))
        {
            instance = NetViews.InstantiateInactive(prefab, position, rotation, parent);
            NetViews.PrepareClone(instance);
        }
        else instance = UnityEngine.Object.Instantiate(prefab, position, rotation, parent);
        // Activation happens only after preparation; scale, layer and colliders are then set on
        // the live object.
        if (!instance.activeSelf) instance.SetActive(true);
        instance.transform.localScale = ScaleOf(prefab, spec.Scale);
        // Ungleichmäßig skalierte Formen bekommen einen Collider aus ihrem Mesh.
        if (Primitives.IsPrimitive(spec.Prefab))
            Primitives.FitCollider(instance);

        if (!string.IsNullOrWhiteSpace(spec.Layer))
        {
            int layer = LayerMask.NameToLayer(spec.Layer);
            if (layer >= 0) SetLayerRecursive(instance, layer);
            else report.Warn($"prop '{spec.Prefab}': Layer '{spec.Layer}' unbekannt.");
        }

        // Gruppe und Ebene am Prop merken; ohne Gruppe keine Markierung.
        if (!string.IsNullOrEmpty(spec.Group))
        {
            // An existing marker is reused, so placing the same object again doesn't add a second
            // component.
            var tag = instance.GetComponent<ForgeScatterLayer>()
                      ?? instance.AddComponent<ForgeScatterLayer>();
            tag.Group = spec.Group;
            tag.Layer = spec.Ebene;
        }

        // Pilzzombie-Spawner nicht zufällig ausdünnen lassen.
        foreach (var spawner in instance.GetComponentsInChildren<MushroomZombieSpawner>(true))
            spawner.cullRandomly = false;

        // Eingebaute Generierungsschritte entfernen, sofern der Prop keine
        // verschachtelte Generierung verlangt.
        if (!spec.NestedGeneration)
            DisableNestedGeneration(instance, report, spec.Prefab);

        // Spawn-Bedingungen des Prefabs prüfen, damit „passt nicht“ schon beim Bau auffällt.
        RunSpawnConditions(instance, position, rotation, report, spec.Prefab);

        try
        {
            if (Primitives.IsPrimitive(spec.Prefab))
            {
                // Formen bekommen ihr gewähltes Material.
                Primitives.ApplyGameMaterial(instance, spec.Material, report, spec.Prefab);
            }
            else
            {
                Material? rock = RockLook.Resolve(spec, position,
                    RuntimeGenerator.ActiveMap, instance!.transform);
                // Ein explizit gewähltes Material gilt aufs ganze Objekt; sonst bekommen
                // nur Felsen ihr Gestein, eigene Felsen bleiben unberührt.
                bool wanted = !string.IsNullOrWhiteSpace(spec.Material);
                // "original" asks for the prefab's own look, so a null result for it gets no
                // warning.
                if (wanted && rock == null && !string.Equals(spec.Material, "original", StringComparison.OrdinalIgnoreCase))
                    report.Warn($"prop '{spec.Prefab}': Material '{spec.Material}' nicht gefunden – bleibt wie das Prefab.");
                // Return value is the number of renderers changed; 0 means nothing was reported as
                // painted.
                int n = wanted
                    ? SurfaceMaterials.Apply(instance, rock, null)
                    : (CustomRocks.IsCustom(spec.Prefab) ? 0 : RockLook.Apply(instance, rock));
                // A positive count from either branch implies a resolved rock material here.
                if (n > 0) report.Info($"prop '{spec.Prefab}': Fels-Material '{rock!.name}' ({n} Renderer).");

                // Rinde setzen; ein negativer Wert heißt, sie ist nicht geladen.
                int bark = BarkLook.Apply(instance, spec.Bark);
                if (bark < 0)
                    report.Warn($"prop '{spec.Prefab}': Rinde '{spec.Bark}' nicht im Spiel geladen.");
            }
        }
        catch (Exception ex) { report.Warn($"prop '{spec.Prefab}': Fels-Material: {ex.Message}"); }

        TerrainBuilder.ApplySurface(instance, spec.Surface, report, spec.Prefab);

        // Außerhalb eines Bauvorgangs: PhotonViews vergeben und neue Spawner befüllen.
        if (!RuntimeGenerator.InBuild)
        {
            NetViews.AssignLive(instance);
            ForgeSpawnerFill.FillNew(instance.transform);
        }

        // Fester Inhalt – nur Koffer und Spawner tragen das.
        if (spec.Items != null && spec.Items.Length > 0)
        {
            var box = instance!.GetComponentInChildren<Spawner>(true);
            if (box != null)
            {
                var loot = box.gameObject.GetComponent<ForgeLoot>() ?? box.gameObject.AddComponent<ForgeLoot>();
                // The list is cloned so later edits to the spec don't change the loot already
                // placed.
                loot.Prefabs = (string[])spec.Items.Clone();
                report.Info($"prop '{spec.Prefab}': fester Inhalt ({spec.Items.Length} Gegenstände).");
            }
            else report.Warn($"prop '{spec.Prefab}': 'items' gesetzt, aber der Baustein ist kein Koffer/Spawner.");
            // Fester Inhalt schlägt den Beutepool, wenn beides gesetzt ist.
            if (spec.Loot != null)
                report.Warn($"prop '{spec.Prefab}': 'items' und 'loot' gesetzt – es gelten die festen 'items'.");
        }
        else if (spec.Loot != null && spec.Loot.IsSet)
        {
            var box = instance!.GetComponentInChildren<Spawner>(true);
            if (box != null)
            {
                var loot = box.gameObject.GetComponent<ForgeLoot>() ?? box.gameObject.AddComponent<ForgeLoot>();
                // Clears any fixed contents a previous placement left on the same component, so
                // the pool alone decides.
                loot.Prefabs = Array.Empty<string>();   // der Beutepool ersetzt den festen Inhalt
                loot.Pool = spec.Loot;
                report.Info(spec.Loot.IsRef
                    ? $"prop '{spec.Prefab}': gemeinsamer Beutepool '{spec.Loot.Ref}'."
                    : $"prop '{spec.Prefab}': Beutepool ({spec.Loot.Pool!.Count} Einträge).");
            }
            else report.Warn($"prop '{spec.Prefab}': 'loot' gesetzt, aber der Baustein ist kein Koffer/Spawner.");
        }
        // Tags the object with its index in map.Props; this must match the editor's mirror of that
        // entry.
        ForgePropRef.Mark(instance!, index, spec.Prefab);

        report.PropsPlaced++;
        return instance;
    }

    /// <summary>
    /// Gegenstand über Photon im Raum erzeugen und seine Physik starten.
    /// Aufruf ist dem Gastgeber vorbehalten.
    /// </summary>
    internal static GameObject? SpawnNetworkItem(PropSpec spec, GameObject prefab,
        Vector3 position, Quaternion rotation, Transform? parent, BuildReport report)
    {
        // The room id range is reserved before the Photon instantiate so the new item's view id
        // comes from that reserved range.
        NetViews.ReserveRoomRange();
        // Gegenstände ohne Fall bleiben an Ort und Stelle (kinematisch),
        // alle anderen starten etwas höher.
        var item0 = prefab.GetComponent<Item>();
        bool noDrop = (item0 != null && item0.CarryWeight < 0)
                      || prefab.GetComponent<ShelfShroom>() != null
                      || prefab.GetComponent<CloudFungus>() != null;
        // Items that fall start a quarter unit above the requested point along the rotated up
        // axis, so with no rotation (0, 5, 0) becomes (0, 5.25, 0). Items that don't fall keep the
        // exact point.
        if (!noDrop) position += rotation * Vector3.up * 0.25f;
        var go = PhotonNetwork.InstantiateItemRoom(prefab.name, position, rotation, true);
        if (go == null)
        {
            report.Warn($"prop '{spec.Prefab}': Gegenstand ließ sich nicht über Photon erzeugen " +
                        $"(Resources/0_Items/{prefab.name} fehlt?).");
            report.PropsFailed++;
            return null;
        }
        go.transform.SetParent(parent, worldPositionStays: true);
        var item = go.GetComponent<Item>();
        var view = go.GetComponent<PhotonView>();
        try
        {
            // Keeps the item's state syncing for the next frames, so clients pick up the pose set
            // by the RPC after it.
            item.ForceSyncForFrames(10);
            // Buffered to all, so players who join later also get the kinematic state and the
            // final pose. The pose sent includes the lift from above.
            view.RPC("SetKinematicRPC", RpcTarget.AllBuffered, noDrop, position, rotation);
        }
        catch (Exception ex) { report.Warn($"prop '{spec.Prefab}': Physik-Start: {ex.Message}"); }
        report.PropsPlaced++;
        return go;
    }

    /// <summary>Entfernt alle eingebauten LevelGenSteps des Props, damit sie
    /// nicht selbst weitere Bausteine erzeugen.</summary>
    private static void DisableNestedGeneration(GameObject instance, BuildReport report, string name)
    {
        // Includes inactive children, so dormant steps are removed too.
        var steps = instance.GetComponentsInChildren<LevelGenStep>(true);
        if (steps.Length == 0) return;
        foreach (var s in steps) UnityEngine.Object.DestroyImmediate(s);
        report.Info($"prop '{name}': {steps.Length} eingebaute Generierungsschritte entfernt " +
                    "(nestedGeneration=false).");
    }

    /// <summary>Führt die Spawn-Bedingungen eines Prefabs nach dem Einbau aus und
    /// meldet „passt nicht“ / Fehler.</summary>
    private static void RunSpawnConditions(GameObject instance, Vector3 position,
        Quaternion rotation, BuildReport report, string name)
    {
        var conditions = instance.GetComponents<CustomSpawnCondition>();
        if (conditions.Length == 0) return;

        // Der Lauf fragt die Welt per Raycast: frisch eingebaute Kollider antworten
        // erst nach einem Physik-Sync.
        Physics.SyncTransforms();

        // The prop's own up axis is the spawn normal until a ground hit below replaces it.
        var normal = rotation * Vector3.up;
        var data = new PropSpawner.SpawnData
        {
            spawnerTransform = instance.transform.parent,
            pos = position,
            normal = normal,
            rayDir = -normal,
            placement = Vector2.zero,
            spawnCount = 1
        };
        // Boden unter dem neuen Prop, falls eine Bedingung danach fragt.
        if (Physics.Raycast(position + normal * 2f, -normal,
                out var hit, 60f, ForgeMasks.TerrainMap, QueryTriggerInteraction.Ignore))
        {
            data.hit = hit;
            data.normal = hit.normal;
        }

        // Counts only the conditions that passed; failed or throwing ones are just warned.
        int ran = 0;
        foreach (var c in conditions)
        {
            try
            {
                if (c.CheckCondition(data)) ran++;
                else report.Warn($"prop '{name}': Spawn-Bedingung {c.GetType().Name} meldet „passt nicht“" +
                    $" – im Spiel würde der Spawner hier nichts setzen.");
            }
            catch (Exception ex)
            {
                report.Warn($"prop '{name}': Spawn-Bedingung {c.GetType().Name} fehlgeschlagen: {ex.Message}");
            }
        }
        if (ran > 0)
            report.Info($"prop '{name}': {ran} Spawn-Bedingung(en) ausgeführt " +
                        $"({string.Join(", ", conditions.Select(c => c.GetType().Name))}).");
    }

    internal static Vector3 ScaleOf(GameObject? prefab, float[]? scale)
    {
        // Die Prefabs behalten ihre eigene Größe, sofern nicht skaliert wird.
        var baseScale = prefab != null ? prefab.transform.localScale : Vector3.one;
        // Fewer than three values means no scaling. A base scale of (2,2,2) with [1,3,1] gives
        // (2,6,2).
        if (scale == null || scale.Length < 3) return baseScale;
        return Vector3.Scale(baseScale, TerrainBuilder.Vec(scale));
    }

    /// <summary>
    /// Applies to the whole child hierarchy, including inactive children.
    /// </summary>
    private static void SetLayerRecursive(GameObject go, int layer)
    {
        go.layer = layer;
        foreach (Transform child in go.transform)
            SetLayerRecursive(child.gameObject, layer);
    }
}
