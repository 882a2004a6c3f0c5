using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace LorviNex.Build.Items;

/// <summary>
/// Sounds of items, props and zones. A sound source is written as "game:&lt;name&gt;" (one of the
/// game's own sound effects), "file:&lt;path&gt;" (an audio file anywhere) or a bare file name
/// beside the item or map (its folder is passed along); "" is silence. Audio files load in the
/// background through <see cref="ItemSoundLoader"/>: a sound asked for while its file still loads
/// plays as soon as it is there.
/// </summary>
internal static class ItemSounds
{
    /// <summary>Every event an item can sound on.</summary>
    internal static readonly string[] Events = { "use", "swing", "hit", "draw", "shoot", "reload", "impact", "ability" };

    internal static readonly string[] AudioExtensions = { ".wav", ".ogg", ".mp3" };

    /// <summary>The ready-made choices offered in the item editor, in groups.</summary>
    internal static readonly (string Key, string Label, string Group)[] Presets =
    {
        ("game:SFXI Climb Rope Grab 1", "Zupacken", "swing"),
        ("game:SFXI ScoutMaster Climb 2", "Schwung", "swing"),
        ("game:SFXI Bonk 2", "Bonk", "hit"),
        ("game:SFXI Impact Coconut 1", "Kokosnuss", "hit"),
        ("game:SFXI RescueHook Hit 1", "Haken", "hit"),
        ("game:SFXI Impact Basketball", "Ball", "hit"),
        ("game:SFXI Piton Break 1", "Sehne", "bow"),
        ("game:SFXI Piton Break 2", "Sehne 2", "bow"),
        ("game:SFXI Bridge Break 1", "Knall", "gun"),
        ("game:SFXI Airhorn", "Signalhorn", "gun"),
        ("game:SFXI Bridge Break 5", "Bersten", "boom"),
        ("game:SFXI Dmg Fire 1", "Feuer", "boom"),
        ("game:SFXI Impact Balloon 1", "Ballon", "throw"),
        ("game:SFXI snow_impact", "Schnee", "throw"),
        ("game:SFXI Break Coconut 2", "Splittern", "throw"),
        ("game:SFXI Footstep Vulcano Rock 1", "Stein", "throw"),
        ("game:SFXI Equip Torch 3", "Fackel", "use"),
        ("game:SFXI UI Button Click 1", "Klick", "use"),
        ("game:SFXI Boarding Pass 1", "Stempel", "use"),
        ("game:SFXI GateTeleport", "Teleport", "magic"),
        ("game:SFXI Jingle", "Glöckchen", "magic"),
        ("game:SFXI UI BadgePopup 3", "Abzeichen", "magic"),
        ("game:SFXI BounceShroom", "Federpilz", "magic"),
    };

    /// <summary>The events that sound for an item of this kind, in the editor's order; none for an item
    /// that is only held.</summary>
    internal static string[] EventsFor(ItemDef d)
    {
        var list = new List<string>();
        switch (d?.UseKind)
        {
            case ItemDef.Consume: list.Add("use"); break;
            case ItemDef.Melee: list.Add("swing"); list.Add("hit"); break;
            case ItemDef.Ranged:
                if ((d.RangedCfg?.Charge ?? 0f) > 0f) list.Add("draw");
                list.Add("shoot");
                if ((d.RangedCfg?.Magazine ?? 0) > 0) list.Add("reload");
                list.Add("hit");
                break;
            case ItemDef.Throw: list.Add("hit"); list.Add("impact"); break;
        }
        if (d?.Abilities != null && d.Abilities.Count > 0) list.Add("ability");
        return list.ToArray();
    }

    /// <summary>What an event sounds like when the item keeps no sound of its own; "" is silence (a
    /// consumable then keeps the eating or drinking sound of the game item it is built on).</summary>
    internal static string DefaultFor(ItemDef d, string evt)
    {
        switch (evt)
        {
            case "swing": return "game:SFXI ScoutMaster Climb 2";
            case "hit": return d?.UseKind == ItemDef.Throw ? "game:SFXI Impact Coconut 1" : "game:SFXI Bonk 2";
            case "draw": return "game:SFXI Piton Break 2";
            case "shoot":
                var p = d?.RangedCfg?.Projectile;
                return p == RangedDef.Bullet ? "game:SFXI Bridge Break 1"
                    : p == RangedDef.Spell ? "game:SFXI GateTeleport" : "game:SFXI Piton Break 1";
            case "reload": return "game:SFXI UI Button Click 1";
            case "impact": return d?.ThrowCfg?.Explode == true ? "game:SFXI Bridge Break 5" : "game:SFXI Impact Coconut 1";
            case "ability": return "game:SFXI BounceShroom";
            default: return "";
        }
    }

    internal static string EventName(string evt)
    {
        switch (evt)
        {
            case "use": return Loc.Tr("Benutzen", "Use");
            case "swing": return Loc.Tr("Ausholen", "Swing");
            case "hit": return Loc.Tr("Treffer", "Hit");
            case "draw": return Loc.Tr("Spannen", "Draw");
            case "shoot": return Loc.Tr("Schuss", "Shot");
            case "reload": return Loc.Tr("Nachladen", "Reload");
            case "impact": return Loc.Tr("Aufprall", "Impact");
            case "ability": return Loc.Tr("Fähigkeit", "Ability");
            default: return evt;
        }
    }

    internal static string GroupName(string group)
    {
        switch (group)
        {
            case "swing": return Loc.Tr("SCHWUNG", "SWING");
            case "hit": return Loc.Tr("TREFFER", "HIT");
            case "bow": return Loc.Tr("BOGEN", "BOW");
            case "gun": return Loc.Tr("SCHUSS", "GUN");
            case "boom": return Loc.Tr("KNALL", "BOOM");
            case "throw": return Loc.Tr("WURF", "THROW");
            case "use": return Loc.Tr("BENUTZEN", "USE");
            case "magic": return Loc.Tr("MAGIE", "MAGIC");
            default: return group.ToUpperInvariant();
        }
    }

    /// <summary>How a source reads for players: a preset's label, a file's name, a game sound's name.</summary>
    internal static string Label(string source)
    {
        if (string.IsNullOrEmpty(source)) return Loc.Tr("Kein Sound", "No sound");
        foreach (var p in Presets) if (p.Key == source) return p.Label;
        if (source.StartsWith("game:", StringComparison.Ordinal)) return source.Substring(5).Replace("SFXI ", "");
        if (source.StartsWith("file:", StringComparison.Ordinal)) source = source.Substring(5);
        return Path.GetFileName(source);
    }

    internal static bool IsAudioFile(string path) =>
        AudioExtensions.Contains(Path.GetExtension(path ?? "").ToLowerInvariant());

    // ---------------------------------------------------------------- playing

    /// <summary>Plays <paramref name="source"/> at <paramref name="pos"/>; a file that is still loading plays
    /// once it is loaded.</summary>
    internal static void Play(string source, string dir, Vector3 pos, float volume)
    {
        if (string.IsNullOrEmpty(source) || volume <= 0f) return;
        var sfx = Resolve(source, dir, s => Emit(s, pos, volume));
        if (sfx != null) Emit(sfx, pos, volume);
    }

    /// <summary>Plays <paramref name="source"/> where the listener is, so a choice in a menu is heard as it is.</summary>
    internal static void Preview(string source, string dir, float volume)
    {
        var cam = Camera.main;
        Play(source, dir, cam != null ? cam.transform.position : Vector3.zero, volume);
    }

    /// <summary>The sound effect for <paramref name="source"/>, or null while a file still loads (its loading is
    /// then started) and for anything that does not exist.</summary>
    internal static SFX_Instance Resolve(string source, string dir) => Resolve(source, dir, null);

    private static SFX_Instance Resolve(string source, string dir, Action<SFX_Instance> whenLoaded)
    {
        if (string.IsNullOrEmpty(source)) return null;
        if (source.StartsWith("game:", StringComparison.Ordinal)) return GameSound(source.Substring(5));
        string path = FilePath(source, dir);
        if (path == null) return null;
        if (Loaded.TryGetValue(path, out var done)) return done;
        var loader = Loader;
        if (whenLoaded != null) loader.Callbacks.Add((path, whenLoaded));
        if (!loader.Pending.Any(p => p.Path == path))
        {
            var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, TypeOf(path));
            request.SendWebRequest();
            loader.Pending.Add((request, path));
        }
        return null;
    }

    /// <summary>Called by the loader once per loaded file; a failed file is remembered as silent.</summary>
    internal static void Finished(string path, AudioClip clip)
    {
        SFX_Instance sfx = null;
        if (clip != null)
        {
            sfx = ScriptableObject.CreateInstance<SFX_Instance>();
            sfx.hideFlags = HideFlags.HideAndDontSave;
            sfx.name = "Forge " + clip.name;
            sfx.clips = new[] { clip };
        }
        Loaded[path] = sfx;
        var loader = Loader;
        for (int i = 0; i < loader.Callbacks.Count; i++)
        {
            if (loader.Callbacks[i].Name != path) continue;
            var cb = loader.Callbacks[i].Callback;
            loader.Callbacks.RemoveAt(i--);
            if (sfx != null) try { cb(sfx); } catch (Exception e) { Plugin.Log.LogWarning("[Forge] Sound: " + e.Message); }
        }
    }

    /// <summary>Drops the loaded sounds of the files in <paramref name="dir"/> (after they changed or went away).</summary>
    internal static void Forget(string dir)
    {
        if (string.IsNullOrEmpty(dir)) return;
        string root = Path.GetFullPath(dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        foreach (var key in Loaded.Keys.Where(k => k.StartsWith(root, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            var sfx = Loaded[key];
            Loaded.Remove(key);
            if (sfx != null) UnityEngine.Object.Destroy(sfx);
        }
    }

    private static readonly Dictionary<string, SFX_Instance> Loaded = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, SFX_Instance> Game = new(StringComparer.Ordinal);
    private static ItemSoundLoader _loader;

    private static ItemSoundLoader Loader
    {
        get
        {
            if (_loader != null) return _loader;
            var go = new GameObject("LorviNex_ItemSounds");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            _loader = go.AddComponent<ItemSoundLoader>();
            return _loader;
        }
    }

    private static SFX_Instance GameSound(string name)
    {
        if (Game.TryGetValue(name, out var sfx) && sfx != null) return sfx;
        sfx = Resources.FindObjectsOfTypeAll<SFX_Instance>().FirstOrDefault(s => s != null && s.name == name);
        if (sfx != null) Game[name] = sfx;
        return sfx;
    }

    /// <summary>The full path of a file source, or null when there is no such file.</summary>
    private static string FilePath(string source, string dir)
    {
        string path = source.StartsWith("file:", StringComparison.Ordinal) ? source.Substring(5)
            : Path.IsPathRooted(source) || string.IsNullOrEmpty(dir) ? source : Path.Combine(dir, source);
        try { path = Path.GetFullPath(path); } catch { return null; }
        return File.Exists(path) && IsAudioFile(path) ? path : null;
    }

    private static AudioType TypeOf(string path)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".ogg": return AudioType.OGGVORBIS;
            case ".mp3": return AudioType.MPEG;
            default: return AudioType.WAV;
        }
    }

    private static void Emit(SFX_Instance sfx, Vector3 pos, float volume)
    {
        var clip = sfx != null ? sfx.GetClip() : null;
        if (clip == null) return;
        AudioSource.PlayClipAtPoint(clip, pos, Mathf.Clamp(volume * (sfx.settings?.volume ?? 1f), 0f, 3f));
    }
}
