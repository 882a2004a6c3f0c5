/*
 * Serves the item workshop's bridge requests. Each method reads its parameters from a JObject,
 * works on WorkshopItems, WorkshopAssets, CustomItems or the local character, and hands a JSON
 * result to job.Complete. Missing or bad input is reported by throwing ArgumentException, and
 * failed operations by throwing InvalidOperationException. Create, Update and Subscribe all answer
 * with the shape built by Info, so callers get the same fields after each. Require resolves an
 * item id and reloads the workshop list once if it is still empty. Give, Probe, Clear, Held and
 * Use act on the local character instead of workshop files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using LorviNex.Airport;
using LorviNex.Build.Items;
using LorviNex.Editor;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Bridge
{
    /// <summary>
    /// Bridge-Endpunkte für die Item-Werkstatt: <c>items.list/create/update/
    /// subscribe/useInMap/render/fit/remove/give/probe/clear/held/use</c>.
    /// </summary>
    internal static class ItemsBridge
    {
        /// <summary>
        /// One serializer is used both to write an ItemDef to JSON and to read it back. With
        /// ObjectCreationHandling.Replace, Newtonsoft builds fresh collections and child objects
        /// from the JSON instead of filling in those the ItemDef constructor already created.
        /// Without it, lists read from JSON would be appended to default entries.
        /// </summary>
        private static readonly JsonSerializer Json = JsonSerializer.Create(
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });

        /// <summary><c>items.list</c> – eigene Items (+Suche); Kategorien, Verwendung, geladen, Vanilla.</summary>
        internal static void List(JObject p, EditorBridge.Job job)
        { WorkshopItems.Reload();
            // The workshop list is reloaded just before this on every call. An empty search
            // matches everything. Null strings count as empty, so they match only when there is no
            // search. For example, "wood" matches the title "FireWood" because the comparison
            // ignores case.
            string search = p.Value<string>("search") ?? "";
            bool Hit(string s) => search.Length == 0
                || (s ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
            // Custom items pass when the title, id or any tag matches. Vanilla items are checked
            // against label, prefab and category. The vanilla list is left out only when 'vanilla'
            // is explicitly false; a missing value or true includes it.
            job.Complete(new JObject
            {
                ["folder"] = WorkshopItems.Root,
                ["categories"] = new JArray(ItemCategories.All),
                ["uses"] = new JArray(ItemDef.Uses),
                ["items"] = new JArray(WorkshopItems.Items
                    .Where(i => Hit(i.Title) || Hit(i.Id) || i.Tags.Any(Hit)).Select(Info)),
                ["loaded"] = new JArray(CustomItems.All.Select(e => new JObject
                {
                    ["prefab"] = e.Name, ["itemId"] = e.Id, ["source"] = e.Source,
                    ["error"] = e.Error, ["warnings"] = new JArray(e.Warnings),
                })),
                ["vanilla"] = p.Value<bool?>("vanilla") == false ? null : new JArray(
                    WorkshopItems.VanillaItems()
                        .Where(v => Hit(v.Label) || Hit(v.Prefab) || Hit(v.Category))
                        .Select(v => new JObject
                        {
                            ["prefab"] = v.Prefab, ["label"] = v.Label,
                            ["category"] = v.Category, ["summary"] = v.Summary, ["itemId"] = v.Id,
                        })),
                ["hint"] = "Eigene Items heißen als Baustein item:<id> – in props[].prefab " +
                           "(hinlegen) und props[].items (Kofferinhalt). Abonniert bzw. " +
                           "im Kartenordner items/ werden sie beim Kartenaufbau gebaut.",
            });
        }

        /// <summary>Ein Item als JSON – für Liste, create, update, subscribe.</summary>
        internal static JObject Info(WorkshopItems.Entry e)
        {
            // Find returns null when the item has not been built into CustomItems, and the
            // "loaded" field is then null as well.
            var loaded = CustomItems.Find(e.Id);
            // "thumbnail" and "icon" are true when an image is in memory or its stamp is non-zero.
            // "def" is written with the shared serializer, so Update can read the same shape back.
            return new JObject
            {
                ["id"] = e.Id,
                ["title"] = e.Title,
                ["prefab"] = e.Prefab,
                ["category"] = e.Category,
                ["use"] = e.Def.UseKind,
                ["summary"] = e.Def.Summary(),
                ["author"] = e.Author,
                ["creator"] = e.Creator,
                ["subscribed"] = e.Subscribed,
                ["mine"] = e.Mine,
                ["usedIn"] = new JArray(e.UsedIn),
                ["origin"] = e.Def.Origin?.ToJson(e.Title),
                ["originComplete"] = e.OriginOk,
                ["model"] = e.ModelFile,
                ["thumbnail"] = (e.Thumb != null || e.ThumbStamp != 0),
                ["icon"] = (e.Icon != null || e.IconStamp != 0),
                ["votes"] = e.VoteCount,
                ["average"] = Math.Round(e.Average, 2),
                ["revision"] = e.Def.Revision,
                ["error"] = e.LoadError,
                ["loaded"] = loaded == null ? null : new JObject
                {
                    ["itemId"] = loaded.Id,
                    ["error"] = loaded.Error,
                    ["warnings"] = new JArray(loaded.Warnings),
                },
                ["def"] = JObject.FromObject(e.Def, Json),
            };
        }

        /// <summary>
        /// Throws ArgumentException when 'id' is missing or not found. The reload happens only
        /// while the list is empty, so later calls look up the already loaded list.
        /// </summary>
        private static WorkshopItems.Entry Require(JObject p)
        {
            string id = p.Value<string>("id") ?? throw new ArgumentException("Parameter 'id' fehlt.");
            // Ein eben angelegtes Item taucht erst nach dem Einlesen der
            // Liste auf – lazy lesen (einmal, wenn noch gar nichts da ist).
            if (WorkshopItems.Items.Count == 0) WorkshopItems.Reload();
            return WorkshopItems.Find(id)
                ?? throw new ArgumentException($"Item '{id}' unbekannt – items.list zeigt alle.");
        }

        /// <summary>items.create { def, asset?, game?, projectileAsset?, subscribe? }.</summary>
        internal static void Create(JObject p, EditorBridge.Job job)
        { if (WorkshopAssets.Items.Count == 0) WorkshopAssets.Reload();
            // Both lists are read lazily, only when empty. If both 'game' and 'asset' are given,
            // 'game' wins and the asset is never looked up.
            if (WorkshopItems.Items.Count == 0) WorkshopItems.Reload();
            string gameId = p.Value<string>("game");
            string assetId = p.Value<string>("asset");
            if (gameId == null && assetId == null)
                throw new ArgumentException("Parameter 'asset' (Id eines 3D-Assets aus workshop.list) " +
                                            "oder 'game' (Spiel-Item, z. B. FireWood) fehlt.");
            WorkshopAssets.Item asset = null;
            if (gameId != null)
            {
                // The name is first normalized through GameModels.Prefab, so the existence check
                // and the error message both use the normalized form.
                gameId = GameModels.Prefab(gameId);
                if (!GameModels.Exists(gameId))
                    throw new ArgumentException($"Spiel-Item '{gameId}' unbekannt (Namen: peak_catalog_items).");
            }
            else
                asset = WorkshopAssets.Find(assetId)
                        ?? throw new ArgumentException($"3D-Asset '{assetId}' unbekannt.");

            // 'def' is used only when it is a JSON object; anything else gives a default ItemDef.
            var def = ((JToken)p["def"] as JObject)?.ToObject<ItemDef>(Json) ?? new ItemDef();
            if (gameId != null)
            {
                // Game items get their model key from the prefab. Auto-centering is turned off
                // unless the caller set look.autoCenter explicitly, in which case the caller's
                // value stays.
                def.Model = GameModels.Key(gameId);
                // Das Spielmesh ist schon am Angelpunkt gemittelt.
                if (p["def"]?["look"]?["autoCenter"] == null) def.Look.AutoCenter = false;
            }
            // The title falls back in this order: the def's title, then the 'title' parameter,
            // then the asset's title, then the game id. On the game path the asset is null, so
            // that step yields null and the game id is used.
            if (string.IsNullOrWhiteSpace(def.Title))
                def.Title = p.Value<string>("title") ?? asset?.Title ?? gameId;
            // On the asset path, asset is non-null here because an unknown asset already threw.
            // The origin comes from the explicit 'origin' parameter, else the def's own origin,
            // else a clone of the asset's origin. The clone keeps later changes to the item from
            // touching the asset's object.
            var origin = gameId != null
                ? AssetOrigin.ForGame()   // das Spiel selbst
                : AssetOrigin.FromJson(p["origin"]) ?? def.Origin ?? asset.Origin?.Clone();
            def.Origin = origin;
            // Creation stops here unless the origin passes CheckOrigin. The message from
            // CheckOrigin is passed on with a hint about where to supply the origin.
            if (!WorkshopAssets.CheckOrigin(origin, out string why))
                throw new ArgumentException(why + " – 'origin' mitschicken oder beim 3D-Asset nachtragen (workshop.update).");
            WorkshopAssets.Item projectile = null;
            // A projectile asset is optional. If the key is present but the id is unknown, the
            // call throws instead of silently creating the item without one.
            if (p["projectileAsset"] != null)
                projectile = WorkshopAssets.Find(p.Value<string>("projectileAsset"))
                             ?? throw new ArgumentException("projectileAsset unbekannt.");

            // The def is normalized before it is stored. A null entry means creation failed, and
            // the error text from Create is rethrown.
            WorkshopItems.Entry e = WorkshopItems.Create(
                def.Normalize(), asset, projectile, out string error);
            if (e == null) throw new InvalidOperationException(error);
            // 'subscribe' defaults to true; only an explicit false leaves the new item
            // unsubscribed.
            if (p.Value<bool?>("subscribe") ?? true)
                WorkshopItems.SetSubscribed(e, true);   // eigene Items sind sofort wirksam
            // Images are rendered only when a workshop panel exists; without one this step is
            // skipped and the item is still returned.
            WorkshopPanel.Instance?.RenderItemImagesForBridge(e);
            job.Complete(Info(e));
        }

        /// <summary>items.update { id, def, origin?, projectileAsset?, render? }.</summary>
        internal static void Update(JObject p, EditorBridge.Job job)
        { WorkshopItems.Entry e = Require(p);
            // def ist ein Teil-Def (wird mit dem bestehenden zusammengeführt),
            // origin ebenso.
            var baseObj = JObject.FromObject(e.Def, Json);
            // The patch is merged into the current def serialized as JSON. Arrays in the patch
            // replace the whole array, so {"tags":["a"]} leaves exactly one tag rather than
            // appending. Null values are merged too, so sending null clears a field. The listed
            // keys are removed from the patch first, so the caller cannot overwrite them.
            if (p["def"] is JObject patch)
            {
                // Identität, Autor und Zeiten setzt die Werkstatt, nicht der Aufrufer.
                foreach (string own in new[] { "id", "model", "author", "authorId",
                                               "created", "revision", "format" })
                    patch.Remove(own);
                baseObj.Merge(patch, new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Replace,
                    MergeNullValueHandling = MergeNullValueHandling.Merge,
                });
            }
            // The merged JSON is read back into a fresh ItemDef. The stored def is replaced only
            // after every check below has passed.
            ItemDef def = baseObj.ToObject<ItemDef>(Json);
            // Origin is a partial patch as well. It is merged onto a clone of the current origin,
            // or onto a new one if there is none, so a single field can be changed on its own.
            if (p["origin"] is JObject op)
            {
                AssetOrigin origin = def.Origin?.Clone() ?? new AssetOrigin();
                origin.Merge(op);
                def.Origin = origin;
            }
            // The origin is checked only when one exists; an item without an origin can still be
            // updated.
            if (def.Origin != null && !WorkshopAssets.CheckOrigin(def.Origin, out string why))
                throw new ArgumentException(why);
            WorkshopAssets.Item projectile = null;
            if (p["projectileAsset"] != null)
                projectile = WorkshopAssets.Find(p.Value<string>("projectileAsset"))
                             ?? throw new ArgumentException("projectileAsset unbekannt.");
            // Normalize runs before Save, so the stored def and the def that Info reports are the
            // normalized one.
            e.Def = def.Normalize();
            WorkshopItems.Save(e, projectile);
            // Neue Form, Farbe oder Modell sollen sichtbar werden – daher die
            // Bilder neu rendern (mit {"render":false} abschaltbar).
            if (p.Value<bool?>("render") ?? true)
                WorkshopPanel.Instance?.RenderItemImagesForBridge(e);
            job.Complete(Info(e));
        }

        /// <summary>items.subscribe { id, on? }.</summary>
        internal static void Subscribe(JObject p, EditorBridge.Job job)
        { WorkshopItems.Entry e = Require(p);
            // 'on' defaults to true; only an explicit false unsubscribes.
            WorkshopItems.SetSubscribed(e, p.Value<bool?>("on") ?? true);
            job.Complete(Info(e));
        }

        /// <summary><c>items.useInMap { id, map }</c> – in die Karte kopieren.</summary>
        internal static void UseInMap(JObject p, EditorBridge.Job job)
        { WorkshopItems.Entry e = Require(p);
            // The reported "copiedTo" path is built here from MapsRoot, the map id, "items" and
            // the item id, rather than returned by UseInMap.
            string mapId = p.Value<string>("map") ?? throw new ArgumentException("Parameter 'map' fehlt (Karten-Id).");
            if (!WorkshopItems.UseInMap(e, mapId, out string error))
                throw new InvalidOperationException(error);
            job.Complete(new JObject
            {
                ["id"] = e.Id, ["map"] = mapId, ["prefab"] = e.Prefab,
                ["copiedTo"] = Path.Combine(EditorSession.MapsRoot(), mapId, "items", e.Id),
            });
        }

        /// <summary>items.render { id } – Bild und Symbol neu erzeugen.</summary>
        internal static void Render(JObject p, EditorBridge.Job job)
        { WorkshopItems.Entry e = Require(p);
            // Rendering needs both the workshop panel and an active 3D viewer. The reply is only a
            // hint, because the images are produced in later frames.
            WorkshopPanel w = WorkshopPanel.Instance
                ?? throw new InvalidOperationException("Kein Workshop.");
            if (AssetViewer.Instance == null)
                throw new InvalidOperationException(
                    "Kein 3D-Betrachter aktiv (erst den Workshop einmal öffnen).");
            w.RenderItemImagesForBridge(e);
            job.Complete(new JObject
            {
                ["id"] = e.Id,
                ["hint"] = "Bild und Symbol entstehen in den nächsten Frames " +
                           "(thumb.png, icon.png im Item-Ordner).",
            });
        }

        /// <summary><c>items.fit</c> – Bild und Symbol anpassen.</summary>
        internal static void Fit(JObject p, EditorBridge.Job job)
        { WorkshopItems.Entry e = Require(p);
            WorkshopPanel w = WorkshopPanel.Instance
                ?? throw new InvalidOperationException("Kein Workshop.");
            // The two flags default to false and true, and whatever FitForBridge returns is passed
            // on unchanged as the result.
            job.Complete(w.FitForBridge(e,
                p.Value<bool?>("fix") ?? false,
                p.Value<bool?>("push") ?? true));
        }

        /// <summary><c>items.remove { id }</c> – Item löschen (Papierkorb).</summary>
        internal static void Remove(JObject p, EditorBridge.Job job)
        { WorkshopItems.Entry e = Require(p);
            // After the item is removed, the panel is told that the assets changed so it can
            // refresh. The reply names the trash folder the item was moved to.
            if (!WorkshopItems.Remove(e, out string error))
                throw new InvalidOperationException(error);
            WorkshopPanel.Instance?.OnAssetsChanged();
            job.Complete(new JObject { ["id"] = e.Id,
                ["movedTo"] = WorkshopItems.TrashDir });
        }

        /// <summary>
        /// items.give { prefab | id } – das Item in die eigene Hand legen.
        /// Tests (und der Mensch) brauchen das ohne blind im Menü zu suchen.
        /// Ein eigenes, noch nicht geladenes Item wird vorher abonniert.
        /// </summary>
        internal static void Give(JObject p, EditorBridge.Job job)
        { string prefab = p.Value<string>("prefab");
            // 'prefab' takes priority. An 'id' alone is turned into "item:<id>", for example id
            // "lamp" becomes "item:lamp".
            if (prefab == null)
            { if (p["id"] == null)
                    throw new ArgumentException("Parameter 'prefab' oder 'id' fehlt.");
                prefab = "item:" + p.Value<string>("id"); }
            // A custom prefab that is not loaded yet is looked up in the workshop by the id after
            // the "item:" prefix and subscribed, so it can be built. If no workshop entry exists,
            // nothing is subscribed and GiveToLocal reports the failure.
            if (CustomItems.IsCustom(prefab) && CustomItems.Find(prefab) == null)
            { WorkshopItems.Entry e = WorkshopItems.Find(prefab.Substring("item:".Length));
                if (e != null) WorkshopItems.SetSubscribed(e, true); }
            if (!CustomItems.GiveToLocal(prefab, out string error))
                throw new InvalidOperationException(error);
            // Success here only means the request went out. The item appears in the hand later,
            // which is why the hint points to items.held.
            job.Complete(new JObject { ["prefab"] = prefab,
                ["hint"] = "Der Gastgeber erzeugt das Item und legt es in die Hand – " +
                           "einen Moment später zeigt items.held es." });
        }

        /// <summary>
        /// <c>items.probe { sounds? }</c> – Körperteile des eigenen Spielers
        /// (Lage zum Kopf, in Blickrichtung gedreht, Größe, Collider);
        /// mit sounds:true zusätzlich alle geladenen Klänge.
        /// </summary>
        internal static void Probe(JObject p, EditorBridge.Job job)
        { var result = new JObject();
            // Without a local character the result has no "parts", "pitch" or camera fields. It
            // can still contain "sounds".
            Character ch = Character.localCharacter;
            if (ch != null)
            {
                Vector3 head = ch.GetBodypart(BodypartType.Head).transform.position;
                // The inverse yaw rotation turns world offsets into the character's facing frame.
                // For example, at yaw 90 a world offset of (1,0,0) becomes (0,0,1), straight
                // ahead.
                Quaternion toLocal = Quaternion.Inverse(Quaternion.Euler(0f, ch.data.lookValues.x, 0f));
                var parts = new JArray();
                foreach (Bodypart part in ch.refs.ragdoll.partList)
                {
                    Collider[] colliders = part.GetComponentsInChildren<Collider>();
                    // The bounds start at the first collider, or at a zero-size box at the part's
                    // position when it has none, and then take in every collider. The first
                    // collider is included twice, which does not change the result.
                    Bounds bounds = colliders.Length != 0
                        ? colliders[0].bounds
                        : new Bounds(part.transform.position, Vector3.zero);
                    foreach (Collider c in colliders) bounds.Encapsulate(c.bounds);
                    // Each position is the part's offset from the head, in the same yaw-free frame
                    // as the look and camera offsets below.
                    Vector3 rel = toLocal * (part.transform.position - head);
                    parts.Add(new JObject
                    {
                        ["part"] = part.partType.ToString(),
                        ["pos"] = string.Format("{0:0.###},{1:0.###},{2:0.###}", rel.x, rel.y, rel.z),
                        ["size"] = string.Format("{0:0.###},{1:0.###},{2:0.###}",
                            bounds.size.x, bounds.size.y, bounds.size.z),
                        ["colliders"] = new JArray(colliders.Select(DescribeCollider)),
                    });
                }
                // lookValues.y is reported unchanged as the pitch, while lookValues.x was used
                // above as the yaw.
                result["pitch"] = ch.data.lookValues.y;
                result["parts"] = parts;
                Transform look = ch.refs.animationLookTransform;
                if (look != null)
                    result["lookFromHead"] = (toLocal * (look.position - head)).ToString("0.###");
                if (MainCamera.instance != null)
                    result["cameraFromHead"] =
                        (toLocal * (MainCamera.instance.transform.position - head)).ToString("0.###");
            }
            // Sounds are gathered with Resources.FindObjectsOfTypeAll and sorted by name. Each
            // entry reads like "name [clip:1.2s,clip2:0.4s] v0.8"; a null clip array counts as
            // empty.
            if (p.Value<bool?>("sounds") ?? false)
                result["sounds"] = new JArray(Resources.FindObjectsOfTypeAll<SFX_Instance>()
                    .Where(s => s != null)
                    .OrderBy(s => s.name)
                    .Select(s => string.Format("{0} [{1}] v{2:0.##}", s.name,
                        string.Join(",", (s.clips ?? new AudioClip[0])
                            .Where(c => c != null)
                            .Select(c => string.Format("{0}:{1:0.0}s", c.name, c.length))),
                        s.settings?.volume)));
            job.Complete(result);
        }

        /// <summary>
        /// Capsules and spheres report only the x component of lossyScale. Boxes report the full
        /// size and scale vectors, and any other collider type gives just its type name.
        /// </summary>
        private static string DescribeCollider(Collider c)
        {
            if (c is CapsuleCollider capsule)
                return string.Format("capsule r{0:0.###} h{1:0.###} dir{2} scale{3:0.##}",
                    capsule.radius, capsule.height, capsule.direction, capsule.transform.lossyScale.x);
            if (c is SphereCollider sphere)
                return string.Format("sphere r{0:0.###} scale{1:0.##}",
                    sphere.radius, sphere.transform.lossyScale.x);
            if (c is BoxCollider box)
                return string.Format("box {0} scale{1}", box.size, box.transform.lossyScale);
            return c.GetType().Name;
        }

        /// <summary><c>items.clear { back? }</c> – Hände und Taschen leeren, mit back:true auch den Rucksack.</summary>
        internal static void Clear(JObject p, EditorBridge.Job job)
        { Character ch = Character.localCharacter ?? throw new InvalidOperationException("Kein Spieler.");
            // The held slot is unequipped before the slots are emptied, so nothing stays in the
            // hand.
            Player player = ch.player ?? throw new InvalidOperationException("Kein Spieler-Inventar.");
            ch.refs.items.EquipSlot(Optionable<byte>.None);
            // Slots 0, 1, 2 and 250 are always emptied; slot 3 is emptied only when 'back' is
            // true.
            foreach (byte slot in new byte[] { 0, 1, 2, 250 })
                player.EmptySlot(Optionable<byte>.Some(slot), true);
            // p may be null here, and that counts as back:false.
            bool back = p != null && (p.Value<bool?>("back") ?? false);
            if (back)
                player.EmptySlot(Optionable<byte>.Some(3), true);
            job.Complete(new JObject { ["cleared"] = true, ["back"] = back });
        }

        /// <summary>
        /// <c>items.held</c> – was der eigene Spieler in der Hand hält, dazu
        /// Inventarplätze, Zustände und Getragenes.
        /// </summary>
        internal static void Held(JObject p, EditorBridge.Job job)
        { Character ch = Character.localCharacter;
            var status = new JObject();
            // Only statuses above 0.0005 are listed, rounded to three places. A status type whose
            // lookup throws is skipped instead of failing the whole call.
            if (ch?.refs?.afflictions != null)
            {
                foreach (CharacterAfflictions.STATUSTYPE type in Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
                {
                    float value;
                    try { value = ch.refs.afflictions.GetCurrentStatus(type); }
                    catch { continue; }
                    if (value > 0.0005f) status[type.ToString()] = Math.Round(value, 3);
                }
            }
            // Each inventory slot yields one entry: the prefab name without "(Clone)", or null
            // when empty. If reading throws, the list keeps what it had so far.
            var slots = new JArray();
            try
            {
                Player player = Player.localPlayer;
                if (player != null)
                    foreach (ItemSlot slot in player.itemSlots)
                    {
                        string name = slot == null || slot.IsEmpty() || slot.prefab == null
                            ? null
                            : slot.prefab.name.Replace("(Clone)", "").Trim();
                        slots.Add(name);
                    }
            }
            catch { }

            // Both lookups use null-conditional access, so a missing character gives null instead
            // of an exception.
            Item held = ch?.data?.currentItem;
            BackpackSlot backpack = ch?.player?.backpackSlot;
            // The "wear" fields fall back to null or zero when the character, its refs or the
            // backpack are missing. The backpack name is given only for a filled slot with a
            // prefab.
            var wear = new JObject
            {
                ["backpack"] = backpack != null && !backpack.IsEmpty() && backpack.prefab != null
                    ? backpack.prefab.gameObject.name : null,
                ["type"] = backpack?.backpackType.ToString(),
                ["wornFuel"] = ch != null ? ForgeWear.WornFuel(ch) : default(float?),
                ["tiedBalloons"] = ch?.refs?.balloons != null ? ch.refs.balloons.tiedBalloons.Count : 0,
                ["tiedForge"] = ch != null ? ForgeTie.CountFor(ch) : 0,
                ["floatMultiplier"] = ch?.refs?.movement != null
                    ? Math.Round(ch.refs.movement.balloonFloatMultiplier, 3) : default(double?),
            };
            PackDef pack = ForgeWear.Worn(ch)?.Def?.Pack;
            wear["pack"] = pack == null ? null : new JObject
            {
                ["slots"] = pack.Slots, ["carry"] = pack.Carry, ["show"] = pack.Show,
            };
            // "contents" stays null unless the backpack holds an item with BackpackData; otherwise
            // it is the count of filled slots.
            int? contents = null;
            if (backpack != null && !backpack.IsEmpty()
                && backpack.data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData packData))
                contents = packData.FilledSlotCount();
            wear["contents"] = contents;
            wear["weight"] = ch?.refs?.afflictions != null
                ? Math.Round(ch.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight), 3)
                : default(double?);

            // With nothing in hand, a shorter result with slots, status, invincibility and wear is
            // returned.
            if (held == null)
            {
                job.Complete(new JObject
                {
                    ["held"] = null, ["slots"] = slots, ["status"] = status,
                    ["invincible"] = ch?.data?.isInvincible, ["wear"] = wear,
                });
                return;
            }

            // "uses" is null when the item has no ItemUses data or that data has no value.
            OptionableIntItemData uses = held.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            ForgeWeapon weapon = held.GetComponent<ForgeWeapon>();
            var result = new JObject
            {
                ["held"] = held.name.Replace("(Clone)", ""),
                ["slots"] = slots,
                ["itemId"] = held.itemID,
                ["label"] = held.GetName(),
                ["uses"] = uses != null && uses.HasData ? uses.Value : default(int?),
                ["defaultPos"] = held.defaultPos.ToString(),
                ["weapon"] = weapon != null ? new JObject
                {
                    ["mode"] = weapon.Mode, ["damage"] = weapon.Damage, ["knockback"] = weapon.Knockback,
                } : null,
                ["actions"] = new JArray(held.GetComponents<ItemActionBase>().Select(action => action.GetType().Name)),
                ["injury"] = Character.localCharacter.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury),
                ["hunger"] = Character.localCharacter.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger),
                ["status"] = status,
                ["invincible"] = ch.data.isInvincible,
            };
            // Light, abilities and parachute fields are added only when the held item has those
            // parts; otherwise they are null.
            ForgeLight light = held.GetComponent<ForgeLight>();
            result["light"] = light is null ? null : new JObject
            {
                ["on"] = light.On, ["fuel"] = light.Fuel, ["beam"] = light.BeamInfo(),
            };
            result["abilities"] = held.GetComponent<ForgeAbilities>()?.StateJson();
            result["parachute"] = held.CompareTag("Parachute") ? true : default(bool?);
            // Stamina is the character's total stamina, rounded to three places.
            result["stamina"] = Math.Round(ch.GetTotalStamina(), 3);
            result["wear"] = wear;
            result["gliderHold"] = held.gliderHold;
            result["climbingSpikes"] = ch.data.climbingSpikeCount;
            job.Complete(result);
        }

        /// <summary>
        /// <c>items.use { phase, seconds?, k?, head? }</c> – das gehaltene Item
        /// auslösen wie mit Maus oder Taste.
        /// </summary>
        internal static void Use(JObject p, EditorBridge.Job job)
        { Character ch = Character.localCharacter ?? throw new InvalidOperationException("Kein Spieler.");
            Item item = ch.data?.currentItem ?? throw new InvalidOperationException("Nichts in der Hand (items.give).");
            // The phase defaults to "press".
            string phase = p.Value<string>("phase") ?? "press";
            ForgeWeapon weapon = item.GetComponent<ForgeWeapon>();
            // NextUse is recorded before triggering; comparing it afterwards shows whether the
            // weapon actually fired.
            float nextUseBefore = weapon != null ? weapon.NextUse : 0f;
            switch (phase)
            {
                // The press, finish, secondary and held phases invoke the item's matching event.
                // If no handler is attached, they do nothing.
                case "press":
                    item.OnPrimaryStarted?.Invoke();
                    break;
                case "finish":
                    item.OnPrimaryFinishedCast?.Invoke();
                    break;
                case "secondary":
                    item.OnSecondaryFinishedCast?.Invoke();
                    break;
                case "held":
                    item.OnPrimaryHeld?.Invoke();
                    break;
                case "scope":
                    // Forces scoping for 'seconds' from now, 3 by default, with no clamping.
                    ForgeGunplay.ForceScopeUntil = Time.time + (p.Value<float?>("seconds") ?? 3f);
                    break;
                case "reload":
                    // Reload needs a weapon with a magazine. When TryReload refuses, the message
                    // shows magazine, spare rounds and reloading state.
                    if (weapon == null || weapon.Magazine <= 0)
                        throw new InvalidOperationException("Das gehaltene Item hat kein Magazin (ranged.magazine).");
                    if (!weapon.TryReload())
                        throw new InvalidOperationException(
                            $"Nachladen nicht möglich (Magazin {weapon.Mag}/{weapon.Magazine}, " +
                            $"Vorrat {weapon.Spare}, lädt schon: {weapon.Reloading}).");
                    break;
                case "hold":
                    // The duration is clamped to 0.1–30 seconds with a default of 2; a request of
                    // 60 gives 30.
                    ForgeAbilities.ForceHoldUntil = Time.time
                        + Mathf.Clamp(p.Value<float?>("seconds") ?? 2f, 0.1f, 30f);
                    break;
                // Jump also sets a press flag besides the time window; the duration is clamped to
                // 0.3–30 seconds with a default of 1.5.
                case "jump":
                    ForgeAbilities.ForceJumpUntil = Time.time
                        + Mathf.Clamp(p.Value<float?>("seconds") ?? 1.5f, 0.3f, 30f);
                    ForgeAbilities.ForceJumpPress = true;
                    break;
                case "charge":
                {
                    ForgeAbilities abilities = item.GetComponent<ForgeAbilities>()
                        ?? throw new InvalidOperationException("Das gehaltene Item hat keine Fähigkeiten.");
                    // k defaults to 1. The call throws when FireCharge reports that no charge
                    // ability is ready.
                    if (!abilities.FireCharge(p.Value<float?>("k") ?? 1f))
                        throw new InvalidOperationException("Keine Auflade-Fähigkeit bereit (Abklingzeit, Ladungen, Ausdauer?).");
                    break;
                }
                case "throw":
                {
                    // Throwing needs a selected slot. The force k is clamped to 0–1, so k 2
                    // becomes 1.
                    CharacterItems items = ch.refs.items;
                    if (!items.currentSelectedSlot.IsSome)
                        throw new InvalidOperationException("Kein Inventarplatz gewählt.");
                    byte slot = items.currentSelectedSlot.Value;
                    ItemSlot itemSlot = ch.player.GetItemSlot(slot)
                        ?? throw new InvalidOperationException("Inventarplatz fehlt.");
                    float force = Mathf.Clamp01(p.Value<float?>("k") ?? 1f);
                    // DropItemRpc is sent to all clients with the item's current position,
                    // velocity (zero without a rigidbody), rotation and slot data. The hand is
                    // then unequipped.
                    items.photonView.RPC("DropItemRpc", RpcTarget.All, force, slot,
                        item.transform.position,
                        item.rig != null ? item.rig.linearVelocity : Vector3.zero,
                        item.transform.rotation, itemSlot.data, false);
                    items.EquipSlot(Optionable<byte>.None);
                    break;
                }
                case "hammer":
                {
                    CharacterItems items = ch.refs.items;
                    // Hammering needs at least one climbing spike and a wall found by
                    // RaycastClimbingSpikeStart; the hit from that raycast is then used.
                    if (ch.data.climbingSpikeCount <= 0)
                        throw new InvalidOperationException("Kein Kletterhaken im Inventar (ClimbingSpikeComponent fehlt?).");
                    if (!items.RaycastClimbingSpikeStart())
                        throw new InvalidOperationException("Keine Wand im Blick in Reichweite (2,5 m am Boden, 1 m beim Klettern).");
                    items.HammerClimbingSpike(items.climbingSpikeHit);
                    break;
                }
                case "self":
                {
                    ForgeWeapon selfWeapon = item.GetComponent<ForgeWeapon>()
                        ?? throw new InvalidOperationException("Das gehaltene Item ist keine Waffe.");
                    // Invincibility is switched off so the self-hit takes effect, and the finally
                    // block restores it even if SendHit throws.
                    bool wasInvincible = ch.data.isInvincible;
                    ch.data.isInvincible = false;
                    try
                    {
                        // The hit comes from opposite the look direction, or from Vector3.back
                        // when the look vector is near zero. head:true uses the weapon's headshot
                        // multiplier instead of 1.
                        selfWeapon.SendHit(ch,
                            ch.data.lookDirection.sqrMagnitude > 0.01f ? -ch.data.lookDirection : Vector3.back,
                            ch.Center,
                            (p.Value<bool?>("head") ?? false) ? selfWeapon.Headshot : 1f);
                    }
                    finally { ch.data.isInvincible = wasInvincible; }
                    break;
                }
                default:
                    throw new ArgumentException("phase: press | held | finish | reload | self (head:true = Kopftreffer) | " +
                                                "secondary | hold {seconds} | jump {seconds} | charge {k} | throw {k} | hammer");
            }

            // The result always names the item and phase, and adds the ability state when the item
            // has abilities.
            var result = new JObject { ["item"] = item.name.Replace("(Clone)", ""), ["phase"] = phase };
            if (item.GetComponent<ForgeAbilities>() is ForgeAbilities state)
                result["abilities"] = state.StateJson();
            // A press on a weapon with positive Charge is reported as needing charge, rounded to
            // three places; for example, 0.12345 becomes 0.123.
            if (weapon != null && phase == "press" && weapon.Charge > 0f)
            {
                result["chargeNeeded"] = true;
                result["charge"] = Mathf.Round(weapon.Charge * 1000f) / 1000f;
            }
            else if (weapon != null && (phase == "press" || phase == "finish" || phase == "held"))
            {
                // "fired" is true when NextUse changed. If it did not, "cooldownLeft" comes from
                // the NextUse recorded before the call, never below zero.
                bool fired = !Mathf.Approximately(weapon.NextUse, nextUseBefore);
                result["fired"] = fired;
                result["cooldown"] = Mathf.Round(weapon.Cooldown * 1000f) / 1000f;
                if (!fired)
                    result["cooldownLeft"] = Mathf.Round(Mathf.Max(0f, nextUseBefore - Time.time) * 1000f) / 1000f;
            }
            // Magazine fields appear only for weapons with a magazine size above zero.
            if (weapon != null && weapon.Magazine > 0)
            {
                result["mag"] = weapon.Mag;
                result["magazine"] = weapon.Magazine;
                result["spare"] = weapon.Spare;
                result["reloading"] = weapon.Reloading;
            }
            job.Complete(result);
        }
    }
}
