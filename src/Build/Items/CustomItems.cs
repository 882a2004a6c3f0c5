using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Build.Models;
using LorviNex.Format;
using Newtonsoft.Json;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace LorviNex.Build.Items;

/// <summary>
/// The registry of player-made items (peakitem/1). An item lives in a folder with its item.json,
/// its model and its sounds. Loading one builds a game item from it: a clone of a game prefab
/// (the template, see <see cref="TemplateFor"/>) with the item's model as "ForgeVisual" and the
/// parts that do what the item says (weapon, consumable, light, abilities, sounds), registered in
/// the game's item database as "item:&lt;id&gt;" under an item id derived from its id, so every
/// player who loads the same items gets the same ids.
/// </summary>
internal static class CustomItems
{
    internal const string Prefix = "item:";
    internal const string FileName = "item.json";
    /// <summary>Item ids of player-made items lie in [<see cref="FirstId"/>, <see cref="FirstId"/> + <see cref="IdRange"/>).</summary>
    internal const ushort FirstId = 40000;
    internal const int IdRange = 25000;

    /// <summary>One loaded (or failed) item.</summary>
    internal sealed class Entry
    {
        /// <summary>"item:&lt;id&gt;", the prefab name.</summary>
        internal string Name;
        /// <summary>The game's item id.</summary>
        internal ushort Id;
        internal ItemDef Def;
        /// <summary>Null when building failed (see <see cref="Error"/>).</summary>
        internal Item Prefab;
        internal string Dir;
        /// <summary>Where it came from: "Karte" (the map's items folder) or "Workshop".</summary>
        internal string Source;
        internal string Error;
        internal readonly List<string> Warnings = new();
        /// <summary>A model projectile's look, kept inactive below the holder.</summary>
        internal GameObject ProjectileTemplate;
        internal DateTime Stamp;
    }

    /// <summary>An item a map wants, read but not built yet.</summary>
    internal sealed class Planned
    {
        internal ItemDef Def;
        internal string Dir;
        internal string Source;
    }

    private static readonly Dictionary<string, Entry> ByName = new(StringComparer.OrdinalIgnoreCase);
    private static Transform _holder;

    internal static IEnumerable<Entry> All => ByName.Values;

    internal static bool IsCustom(string name) => name != null && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The entry for an item id ("abc") or prefab name ("item:abc"), or null.</summary>
    internal static Entry Find(string idOrName)
    {
        if (string.IsNullOrWhiteSpace(idOrName)) return null;
        string name = IsCustom(idOrName) ? idOrName.Trim() : Prefix + idOrName.Trim();
        return ByName.TryGetValue(name, out var e) ? e : null;
    }

    internal static Entry FindById(ushort itemId) => ByName.Values.FirstOrDefault(e => e.Prefab != null && e.Id == itemId);

    /// <summary>The item.json of <paramref name="dir"/>, normalised; null when there is none or it cannot be read.</summary>
    internal static ItemDef Read(string dir)
    {
        string file = Path.Combine(dir ?? "", FileName);
        if (!File.Exists(file)) return null;
        try
        {
            var def = JsonConvert.DeserializeObject<ItemDef>(File.ReadAllText(file),
                new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            return def?.Normalize();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Forge] Item '" + file + "': " + e.Message);
            return null;
        }
    }

    /// <summary>Reads and builds the item in <paramref name="dir"/> (replacing one with the same id) and makes it
    /// known to the catalogues. Null when the folder holds no readable item.</summary>
    internal static Entry LoadOne(string dir, string source)
    {
        var def = Read(dir);
        if (def == null) return null;
        var entry = Build(def, dir, source);
        Changed();
        return entry;
    }

    /// <summary>The items in the map's items folder, only those in <paramref name="needs"/> when it is given.</summary>
    internal static List<Planned> Plan(string mapDir, IEnumerable<string> needs)
    {
        var list = new List<Planned>();
        string root = Path.Combine(mapDir ?? "", "items");
        if (string.IsNullOrEmpty(mapDir) || !Directory.Exists(root)) return list;
        var want = needs != null ? new HashSet<string>(needs, StringComparer.OrdinalIgnoreCase) : null;
        foreach (string dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
        {
            var def = Read(dir);
            if (def == null || string.IsNullOrEmpty(def.Id)) continue;
            if (want != null && !want.Contains(def.Id)) continue;
            list.Add(new Planned { Def = def, Dir = dir, Source = "Karte" });
        }
        return list;
    }

    /// <summary>Builds a planned item unless the same file is already built; true when something changed
    /// (then <see cref="Changed"/> is due).</summary>
    internal static bool LoadPlanned(Planned p)
    {
        if (p?.Def == null) return false;
        var had = Find(p.Def.Id);
        if (had?.Prefab != null && string.Equals(had.Dir, p.Dir, StringComparison.OrdinalIgnoreCase) && had.Stamp == StampOf(p.Dir))
            return false;
        Build(p.Def, p.Dir, p.Source);
        return true;
    }

    /// <summary>Loads every item the map needs from its items folder.</summary>
    internal static void LoadAll(string mapDir, IEnumerable<string> needs)
    {
        bool changed = false;
        foreach (var p in Plan(mapDir, needs)) changed |= LoadPlanned(p);
        if (changed) Changed();
    }

    /// <summary>Takes an item out of the game (its prefab is destroyed).</summary>
    internal static void Remove(string id)
    {
        var e = Find(id);
        if (e == null) return;
        ByName.Remove(e.Name);
        Unregister(e);
        Changed();
    }

    /// <summary>After items came or went: the catalogues list them anew.</summary>
    internal static void Changed()
    {
        ItemCatalog.Invalidate();
        PrefabCatalog.RegisterAssets();
        ReinjectTexts();
    }

    /// <summary>The game prefab an item is built on: the placed cannon, a worn pack, a borrowed hold pose, the
    /// food or drink it resembles, else a plain hand-held item.</summary>
    internal static string TemplateFor(ItemDef def)
    {
        if (def.PlaceCannon) return "ScoutCannonItem";
        if (def.Wear != ItemDef.WearNone) return "Backpack";
        if (def.HoldFromGame) return def.HoldGamePrefab;
        if (def.UseKind == ItemDef.Consume)
        {
            switch (def.ConsumeCfg?.Anim)
            {
                case "drink": return "Energy Drink";
                case "heal": return "Bandages";
                default: return "Marshmallow";
            }
        }
        return "Compass";
    }

    /// <summary>The bounds of <paramref name="go"/>'s renderers in <paramref name="space"/>'s local coordinates
    /// (empty at the origin when it shows nothing).</summary>
    internal static Bounds BoundsIn(Transform space, GameObject go)
    {
        var b = new Bounds();
        bool first = true;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            Bounds mesh;
            if (r is SkinnedMeshRenderer sk && sk.sharedMesh != null) mesh = sk.sharedMesh.bounds;
            else if (r.GetComponent<MeshFilter>() is { } mf && mf.sharedMesh != null) mesh = mf.sharedMesh.bounds;
            else continue;
            foreach (var c in ModelLibrary.Corners(mesh))
            {
                var p = space.InverseTransformPoint(r.transform.TransformPoint(c));
                if (first) { b = new Bounds(p, Vector3.zero); first = false; }
                else b.Encapsulate(p);
            }
        }
        return b;
    }

    /// <summary>Gives the item <paramref name="name"/> (a game prefab or "item:&lt;id&gt;") into the local player's hand.</summary>
    internal static bool GiveToLocal(string name, out string error)
    {
        error = null;
        var me = Character.localCharacter;
        if (me == null || me.player == null) { error = Loc.Tr("Keine eigene Figur im Spiel.", "No own character in the game."); return false; }
        if (IsCustom(name) && Find(name)?.Prefab == null)
        {
            var e = Find(name);
            error = e?.Error ?? Loc.Tr("Item „" + name + "“ ist nicht geladen.", "Item “" + name + "” is not loaded.");
            return false;
        }
        if (!ItemCatalog.TryGet(name, out var prefab) || prefab == null || prefab.GetComponent<Item>() is not { } item)
        {
            error = Loc.Tr("Unbekanntes Item: " + name, "Unknown item: " + name);
            return false;
        }
        if (!me.player.AddItem(item.itemID, null, out var slot))
        {
            error = Loc.Tr("Kein Platz frei.", "No free slot.");
            return false;
        }
        if (slot != me.player.backpackSlot) me.refs.items?.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
        return true;
    }

    /// <summary>Copies every item the map uses from elsewhere (workshop) into its items folder, so the map
    /// works on its own; the notes say what was copied or is missing.</summary>
    internal static string SyncMap(PeakMap map, string mapDir)
    {
        if (map == null || string.IsNullOrEmpty(mapDir)) return null;
        var notes = new List<string>();
        foreach (string id in MapNeeds.Of(map).Items)
        {
            var e = Find(id);
            if (e == null) { notes.Add(Loc.Tr("Item „" + id + "“ fehlt.", "Item “" + id + "” is missing.")); continue; }
            if (e.Source == "Karte" || string.IsNullOrEmpty(e.Dir)) continue;
            try
            {
                CopyItemFolder(e.Dir, Path.Combine(mapDir, "items", e.Def.Id));
                notes.Add(Loc.Tr("Item „" + e.Def.Title + "“ in den Kartenordner kopiert.", "Copied item “" + e.Def.Title + "” into the map folder."));
            }
            catch (Exception ex) { notes.Add("„" + id + "“: " + ex.Message); }
        }
        return notes.Count > 0 ? string.Join(" ", notes) : null;
    }

    /// <summary>Copies an item folder with everything in it, replacing older copies of its files.</summary>
    internal static void CopyItemFolder(string from, string to)
    {
        if (string.Equals(Path.GetFullPath(from).TrimEnd('\\', '/'), Path.GetFullPath(to).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return;
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string rel = file.Substring(from.Length).TrimStart('\\', '/');
            string dest = Path.Combine(to, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest) ?? to);
            File.Copy(file, dest, true);
        }
    }

    /// <summary>The item names the game shows: after the game (re)loads its texts, each item gets its title again.</summary>
    internal static void ReinjectTexts()
    {
        foreach (var e in ByName.Values)
            if (e.Prefab != null && e.Def != null) e.Prefab.UIData.itemName = string.IsNullOrWhiteSpace(e.Def.Title) ? e.Def.Id : e.Def.Title;
    }

    // ---------------------------------------------------------------- building

    private static Transform Holder
    {
        get
        {
            if (_holder != null) return _holder;
            var go = new GameObject("LorviNex_Items");
            go.SetActive(false);
            go.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);
            _holder = go.transform;
            return _holder;
        }
    }

    private static DateTime StampOf(string dir)
    {
        try { return File.GetLastWriteTimeUtc(Path.Combine(dir, FileName)); } catch { return default; }
    }

    private static Entry Build(ItemDef def, string dir, string source)
    {
        var old = Find(def.Id);
        if (old != null) Unregister(old);
        var e = new Entry { Name = Prefix + def.Id, Def = def, Dir = dir, Source = source, Stamp = StampOf(dir) };
        ByName[e.Name] = e;
        try
        {
            string tpl = TemplateFor(def);
            if (!ItemCatalog.TryGet(tpl, out var template) || template == null || template.GetComponent<Item>() == null)
            {
                e.Error = Loc.Tr("Vorlage „" + tpl + "“ fehlt im Spiel.", "Template “" + tpl + "” is missing in the game.");
                return e;
            }
            var go = Object.Instantiate(template, Holder, false);
            go.name = e.Name;
            var item = go.GetComponent<Item>();
            item.itemID = e.Id = FreeId(def.Id);
            item.UIData.itemName = string.IsNullOrWhiteSpace(def.Title) ? def.Id : def.Title;
            item.carryWeight = def.Weight;
            StripBehaviour(go, def);
            Dress(e, go, def);
            AddParts(e, go, item, def);
            e.Prefab = item;
            ItemDatabase.Instance.Add(item);
            foreach (var w in e.Warnings) Plugin.Log.LogWarning("[Forge] Item '" + def.Id + "': " + w);
        }
        catch (Exception ex)
        {
            e.Error = ex.Message;
            Plugin.Log.LogError("[Forge] Item '" + def.Id + "': " + ex);
        }
        return e;
    }

    /// <summary>A free item id from the item's own id, the same for every player with the same items.</summary>
    private static ushort FreeId(string id)
    {
        uint h = 2166136261;
        foreach (char c in id.ToLowerInvariant()) { h ^= c; h *= 16777619; }
        var db = SingletonAsset<ItemDatabase>.Instance;
        for (int i = 0; i < IdRange; i++)
        {
            ushort candidate = (ushort)(FirstId + (h + i) % IdRange);
            if (!db.itemLookup.ContainsKey(candidate)) return candidate;
        }
        throw new InvalidOperationException("Keine freie Item-Nummer.");
    }

    private static void Unregister(Entry e)
    {
        if (e.Prefab == null) return;
        var db = SingletonAsset<ItemDatabase>.Instance;
        if (db.itemLookup.TryGetValue(e.Prefab.itemID, out var had) && had == e.Prefab) db.itemLookup.Remove(e.Prefab.itemID);
        db.Objects.Remove(e.Prefab);
        if (e.ProjectileTemplate != null) Object.Destroy(e.ProjectileTemplate);
        Object.Destroy(e.Prefab.gameObject);
        e.Prefab = null;
    }

    /// <summary>The template keeps what makes it an item (and a pack or a placeable cannon); its own uses go.</summary>
    private static void StripBehaviour(GameObject go, ItemDef def)
    {
        foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (b is Item || b is Photon.Pun.PhotonView || b is BackpackVisuals) continue;
            if (b is Constructable && def.PlaceCannon) continue;
            if (b is ItemActionBase || b is ItemComponent) Object.DestroyImmediate(b);
        }
    }

    /// <summary>Puts the item's model in place of the template's look, scaled, turned and centred as its look says.</summary>
    private static void Dress(Entry e, GameObject go, ItemDef def)
    {
        if (string.IsNullOrWhiteSpace(def.Model)) return;
        var visual = new GameObject("ForgeVisual");
        visual.transform.SetParent(go.transform, false);
        GameObject model;
        if (GameModels.Is(def.Model)) model = GameModels.Clone(GameModels.Prefab(def.Model), visual.transform);
        else
        {
            string file = Path.Combine(e.Dir ?? "", def.Model);
            model = File.Exists(file) ? ModelImport.Load(file, visual.transform, e.Warnings) : null;
        }
        if (model == null)
        {
            e.Warnings.Add(Loc.Tr("Modell „" + def.Model + "“ nicht gefunden – das Item behält das Aussehen der Vorlage.",
                "Model “" + def.Model + "” not found – the item keeps its template's look."));
            Object.DestroyImmediate(visual);
            return;
        }
        // The template's own look goes; its colliders stay the item's grip on the world.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            if (!r.transform.IsChildOf(visual.transform)) r.enabled = false;
        foreach (var c in model.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
        var look = def.Look ?? new ItemLook();
        model.transform.localScale *= look.Scale;
        if (look.AutoCenter)
        {
            var b = BoundsIn(visual.transform, model);
            model.transform.localPosition -= b.center;
        }
        visual.transform.localPosition = new Vector3(look.Offset[0], look.Offset[1], look.Offset[2]);
        visual.transform.localRotation = Quaternion.Euler(look.Rotation[0], look.Rotation[1], look.Rotation[2]);
        foreach (var t in visual.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = go.layer;
    }

    /// <summary>The parts that make the item do what its file says.</summary>
    private static void AddParts(Entry e, GameObject go, Item item, ItemDef def)
    {
        var core = go.AddComponent<ForgeItemCore>();
        var events = ItemSounds.EventsFor(def);
        core.SoundKeys = events;
        core.SoundSources = events.Select(def.SoundFor).ToArray();
        core.SoundDir = e.Dir ?? "";
        core.SoundVolume = def.SoundVolume;

        switch (def.UseKind)
        {
            case ItemDef.Consume: AddConsume(go, item, def.ConsumeCfg ?? new ConsumeDef()); break;
            case ItemDef.Melee: AddWeapon(e, go, def, ForgeWeapon.ModeMelee); break;
            case ItemDef.Ranged: AddWeapon(e, go, def, ForgeWeapon.ModeRanged); break;
            case ItemDef.Throw: AddWeapon(e, go, def, ForgeWeapon.ModeThrow); break;
        }
        if (def.LightCfg != null) AddLight(go, core, def.LightCfg);
        if (def.Abilities != null && def.Abilities.Count > 0)
        {
            var ab = go.AddComponent<ForgeAbilities>();
            ab.Json = JsonConvert.SerializeObject(def.Abilities);
            var rd = def.RangedCfg;
            if (rd?.MuzzlePos != null) ab.Nozzle = new Vector3(rd.MuzzlePos[0], rd.MuzzlePos[1], rd.MuzzlePos[2]);
        }
        if (def.HasPockets && def.Pack != null && !def.Pack.Show) go.AddComponent<ForgePackLook>();
    }

    private static void AddConsume(GameObject go, Item item, ConsumeDef c)
    {
        item.usingTimePrimary = c.Time;
        item.totalUses = c.Portions;
        foreach (var kv in c.Status)
        {
            var type = ForgeEffects.Status(kv.Key);
            if (type == null) continue;
            var a = go.AddComponent<Action_ModifyStatus>();
            a.statusType = type.Value;
            a.changeAmount = kv.Value;
        }
        if (c.ExtraStamina > 0f) go.AddComponent<Action_GiveExtraStamina>().amount = c.ExtraStamina;
        if (c.Effects.Count > 0)
        {
            var fx = go.AddComponent<ForgeEffectsAction>();
            fx.Types = c.Effects.Select(x => x.Type).ToArray();
            fx.Seconds = c.Effects.Select(x => x.Seconds).ToArray();
            fx.Amounts = c.Effects.Select(x => x.Amount).ToArray();
        }
        go.AddComponent<Action_ReduceUses>();
    }

    private static void AddWeapon(Entry e, GameObject go, ItemDef def, int mode)
    {
        var w = go.AddComponent<ForgeWeapon>();
        w.Mode = mode;
        Dictionary<string, float> status;
        List<EffectDef> effects;
        switch (mode)
        {
            case ForgeWeapon.ModeMelee:
            {
                var m = def.MeleeCfg ?? new MeleeDef();
                w.Damage = m.Damage; w.Knockback = m.Knockback; w.FallSeconds = m.Fall; w.Range = m.Range; w.Cooldown = m.Cooldown;
                w.Motion = m.Motion == MeleeDef.Stab ? ForgeWeapon.MotionStab : m.Motion == MeleeDef.Swing ? ForgeWeapon.MotionSwing : ForgeWeapon.MotionSlash;
                status = m.Status; effects = m.Effects;
                break;
            }
            case ForgeWeapon.ModeRanged:
            {
                var r = def.RangedCfg ?? new RangedDef();
                w.Damage = r.Damage; w.Knockback = r.Knockback; w.FallSeconds = r.Fall; w.Cooldown = r.Cooldown;
                w.Projectile = Array.IndexOf(new[] { RangedDef.Arrow, RangedDef.Bullet, RangedDef.Bolt, RangedDef.Stone, RangedDef.Model, RangedDef.Spell }, r.Projectile) is var pi && pi >= 0 ? pi : ForgeWeapon.ProjArrow;
                w.ProjectileScale = r.ProjectileScale; w.Speed = r.Speed; w.Gravity = r.Gravity;
                w.Element = r.Element ?? ""; w.ColorHex = r.Color ?? "";
                w.MuzzleKind = r.EffectiveMuzzle; w.ImpactKind = r.EffectiveImpact;
                if (r.MuzzlePos != null) w.MuzzlePoint = new Vector3(r.MuzzlePos[0], r.MuzzlePos[1], r.MuzzlePos[2]);
                w.Spread = r.Spread; w.Recoil = r.Recoil; w.Charge = r.Charge; w.Headshot = r.Headshot;
                w.Reserve = r.Reserve; w.Pellets = r.Pellets; w.Automatic = r.Automatic; w.Magazine = r.Magazine;
                w.ReloadTime = r.Reload; w.Zoom = r.Zoom; w.MoveSpread = r.MoveSpread; w.Kick = r.Kick;
                var item = go.GetComponent<Item>();
                // The uses bar counts the magazine when there is one, else the shots.
                item.totalUses = r.Magazine > 0 ? r.Magazine : r.Shots;
                if (item.totalUses > 0) go.AddComponent<Action_ReduceUses>();
                if (r.Projectile == RangedDef.Model) e.ProjectileTemplate = ProjectileModel(e, r.ProjectileModel);
                w.ProjectileTemplate = e.ProjectileTemplate;
                status = r.Status; effects = r.Effects;
                break;
            }
            default:
            {
                var t = def.ThrowCfg ?? new ThrowDef();
                w.Damage = t.Damage; w.Knockback = t.Knockback; w.FallSeconds = t.Fall;
                w.BreakOnHit = t.BreakOnHit; w.Explode = t.Explode;
                status = t.Status; effects = t.Effects;
                break;
            }
        }
        w.StatusKeys = status.Keys.ToArray();
        w.StatusValues = status.Values.ToArray();
        w.EffectTypes = effects.Select(x => x.Type).ToArray();
        w.EffectSeconds = effects.Select(x => x.Seconds).ToArray();
        w.EffectAmounts = effects.Select(x => x.Amount).ToArray();
        w.DrowsyDelay = ForgeEffects.DrowsyDelay(effects);
    }

    /// <summary>A model projectile's look from a model file in the item folder, kept inactive.</summary>
    private static GameObject ProjectileModel(Entry e, string file)
    {
        string path = Path.Combine(e.Dir ?? "", file ?? "");
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(path))
        {
            e.Warnings.Add(Loc.Tr("Geschoss-Modell „" + file + "“ fehlt – es fliegt ein Pfeil.", "Projectile model “" + file + "” is missing – an arrow flies."));
            return null;
        }
        var model = ModelImport.Load(path, Holder, e.Warnings);
        model.name = "ForgeProjectileModel_" + e.Def.Id;
        return model;
    }

    private static void AddLight(GameObject go, ForgeItemCore core, LightDef l)
    {
        var light = go.AddComponent<ForgeLight>();
        light.Core = core;
        light.Spot = l.Type == LightDef.Spot;
        light.Toggle = l.Mode == LightDef.Toggle;
        light.StartOn = l.StartOn || l.Mode == LightDef.Always;
        light.Shadows = l.Shadows;
        light.Range = l.Range;
        light.Angle = l.Angle;
        light.Intensity = l.Intensity;
        light.Battery = l.Battery;
        light.Flicker = l.Flicker;
        light.Dust = l.Dust;
        light.Beam = l.Beam;
        light.Color = ForgeVfx.Parse(l.Color) ?? Color.white;
        if (l.Pos != null && l.Pos.Length >= 3) light.Point = new Vector3(l.Pos[0], l.Pos[1], l.Pos[2]);
    }
}
