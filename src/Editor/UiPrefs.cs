/*
 * Binds the editor's settings to a BepInEx config file and exposes them as static properties.
 * Until Bind has run, every getter returns its built-in default and every setter does nothing.
 * ScaleSetting and Scale provide a manual interface scale with an automatic fallback based on
 * screen height. The view-key helpers read four configurable Input System keys for the 3D, top,
 * front and right camera views.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Editor;

/// <summary>BepInEx-Einstellungen des Editors: Werte überleben einen Neustart in der Konfigurationsdatei.</summary>
internal static class UiPrefs
{
    static ConfigEntry<float> _scale;
    static ConfigEntry<bool> _hints;
    static ConfigEntry<bool> _grid, _listFollows, _byBiome;
    static ConfigEntry<bool> _camGravity;
    static ConfigEntry<Key>[] _viewKeys;
    /// <summary>
    /// Same keys, in the same order, as the ViewKey entries in Bind. They are used while Bind has
    /// not run yet.
    /// </summary>
    static readonly Key[] DefaultViewKeys = { Key.F1, Key.F2, Key.F3, Key.F4 };

    internal static void Bind(ConfigFile config)
    {
        _scale = config.Bind("Editor", "UiScale", 0f, "Größe der Editor-Oberfläche / UI scale. 0 = automatisch nach Bildschirmhöhe / automatic (1080p = 1).");
        _hints = config.Bind("Editor", "ShowHints", true, "Erklärtexte unter den Einstellungen zeigen / show explanatory hints under settings.");
        _grid = config.Bind("Editor", "PaletteGrid", true, "Bausteine als Kacheln statt als Liste / show blocks as tiles instead of a list.");
        _listFollows = config.Bind("Editor", "ListFollowsSelection", true, "Szene-Liste springt zu dem, was in der Welt angeklickt wird / scene list jumps to what you click in the world.");
        _byBiome = config.Bind("Editor", "OutlineByBiome", false, "Szene-Liste nach Biom gliedern statt nach Gebiet / group the scene list by biome instead of area group.");
        _camGravity = config.Bind("Editor", "CameraFollowsGravity", true, "Editor-Kamera richtet sich in Planeten-Schwerkraftfeldern nach deren Oben aus / editor camera aligns to the up of planet gravity fields.");
        _viewKeys = new ConfigEntry<Key>[]
        {
            config.Bind("Editor", "ViewKey3D", Key.F1, "Editor-Ansicht: freie 3D-Ansicht / editor view: free 3D. Tastenname aus Unitys Input System (z. B. F1, F5, Numpad1, Digit1 …), None = keine Taste / key name from Unity's Input System (e.g. F1, F5, Numpad1 …), None = no key."),
            config.Bind("Editor", "ViewKeyTop", Key.F2, "Editor-Ansicht: von oben / editor view: top. Tastenname aus Unitys Input System (z. B. F1, F5, Numpad1, Digit1 …), None = keine Taste / key name from Unity's Input System (e.g. F1, F5, Numpad1 …), None = no key."),
            config.Bind("Editor", "ViewKeyFront", Key.F3, "Editor-Ansicht: von vorne / editor view: front. Tastenname aus Unitys Input System (z. B. F1, F5, Numpad1, Digit1 …), None = keine Taste / key name from Unity's Input System (e.g. F1, F5, Numpad1 …), None = no key."),
            config.Bind("Editor", "ViewKeyRight", Key.F4, "Editor-Ansicht: von rechts / editor view: right. Tastenname aus Unitys Input System (z. B. F1, F5, Numpad1, Digit1 …), None = keine Taste / key name from Unity's Input System (e.g. F1, F5, Numpad1 …), None = no key."),
        };
    }

    /// <summary>
    /// Falls back to DefaultViewKeys when Bind has not run yet.
    /// </summary>
    internal static Key ViewKey(int i) => _viewKeys != null && i >= 0 && i < _viewKeys.Length ? _viewKeys[i].Value : DefaultViewKeys[i];

    /// <summary>
    /// Key.None is shown as a dash.
    /// </summary>
    internal static string ViewKeyName(int i) { var k = ViewKey(i); return k == Key.None ? "–" : k.ToString(); }

    internal static bool ViewKeyPressed(Keyboard keyboard, int i)
    {
        Key k = ViewKey(i);
        if (k == Key.None || keyboard == null) return false;
        // A key that the keyboard cannot resolve is caught here and counted as not pressed.
        try { return keyboard[k].wasPressedThisFrame; } catch { return false; }
    }

    /// <summary>0 = automatisch nach Bildschirmhöhe.</summary>
    internal static float ScaleSetting { get => _scale?.Value ?? 0f; set { if (_scale != null) _scale.Value = value <= 0f ? 0f : Mathf.Clamp(value, 0.6f, 2.5f); } }

    /// <summary>Skalierung, mit der das Fenster gerade zeichnet – holt der Automatik bei jeder Änderung der Bildschirmhöhe nach.</summary>
    internal static float Scale
    {
        get
        {
            float s = ScaleSetting;
            if (s > 0f) return s;
            // Rounds to steps of 0.05. Example: 1440 px gives 1440/1080 × 20 = 26.67, which rounds
            // to 27, and 27/20 = 1.35. The result is kept between 0.8 and 2.2.
            return Mathf.Clamp(Mathf.Round(Screen.height / 1080f * 20f) / 20f, 0.8f, 2.2f);
        }
    }

    /// <summary>
    /// Like the toggles below, returns its bound default until Bind has run, and writes are ignored
    /// until then.
    /// </summary>
    internal static bool Hints { get => _hints?.Value ?? true; set { if (_hints != null) _hints.Value = value; } }
    internal static bool ListFollows { get => _listFollows?.Value ?? true; set { if (_listFollows != null) _listFollows.Value = value; } }
    internal static bool ByBiome { get => _byBiome?.Value ?? false; set { if (_byBiome != null) _byBiome.Value = value; } }
    internal static bool CameraGravity { get => _camGravity?.Value ?? true; set { if (_camGravity != null) _camGravity.Value = value; } }
    internal static bool PaletteGrid { get => _grid?.Value ?? true; set { if (_grid != null) _grid.Value = value; } }
}
