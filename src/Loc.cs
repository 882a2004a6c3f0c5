using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx.Configuration;

namespace LorviNex;

/// <summary>
/// The editor's interface language.
///
/// Standard is "auto": the editor shows whatever language Peak itself is in. The plugin's own
/// setting ([Editor] Language) can pick a fixed language instead and is saved across sessions.
///
/// Every getter and Tr() reads the current language, and Version bumps whenever a getter result
/// may have changed, so open panels can refresh their texts. Peak's language is checked on each
/// read while on "auto", because the game exposes no change event.
/// </summary>
internal static class Loc
{
    // Setting ([Editor] Language)
    private const int Auto = 0;     // follow the game
    private const int German = 1;   // de
    private const int English = 2;  // en (also for unsupported game languages)
    private const int Chinese = 3;  // zh (Simplified)

    private static ConfigEntry<string>? _entry;

    private static int _mode;
    /// <summary>
    /// English until the first successful read of Peak's language.
    /// </summary>
    private static int _gameLang = English;
    private static CultureInfo? _german;
    private static bool _germanMissing;

    /// <summary>Changes with every value a getter may return now (after a switch or a poll that hit).</summary>
    internal static int Version { get; private set; }

    /// <summary>Fired right after Version changed, so sticky texts of open panels can be re-resolved.</summary>
    internal static event Action? Changed;

    internal static void Bind(ConfigFile config)
    {
        _entry = config.Bind("Editor", "Language", "auto",
            "Sprache der Editor-Oberfläche / editor language: auto (wie das Spiel / follow the game), de, en, zh (简体中文).");
        // Anything unrecognised, including an empty value, means auto.
        _mode = Parse(_entry.Value);
        // Bumps only when the resolved language changes; e.g. auto → de while Peak is German does
        // not bump.
        _entry.SettingChanged += (_, _) =>
        {
            var m = Parse(_entry.Value);
            if (m == _mode)
                return;
            // Read before _mode changes. On auto this read can itself bump.
            var before = Lang;
            _mode = m;
            if (Lang != before)
                Bump();
        };
    }

    private static int Parse(string value)
    {
        var v = (value ?? "auto").Trim().ToLowerInvariant();
        return v switch
        {
            "de" => German,
            "en" => English,
            "zh" => Chinese,
            _ => Auto
        };
    }

    private static void Bump()
    {
        Version++;
        Changed?.Invoke();
    }

    /// <summary>Resolved language for right now: the setting, or the game's own while it is on "Auto".</summary>
    private static int Lang
    {
        get
        {
            if (_mode != Auto)
                return _mode;
            int now;
            try
            {
                // Traditional Chinese is shown as Simplified (zh).
                now = LocalizedText.CURRENT_LANGUAGE switch
                {
                    LocalizedText.Language.English => English,
                    LocalizedText.Language.German => German,
                    LocalizedText.Language.SimplifiedChinese or LocalizedText.Language.TraditionalChinese => Chinese,
                    _ => English
                };
            }
            catch
            {
                now = _gameLang; // game singleton not ready: keep the last known
            }
            // Every read of Lang can bump Version and fire Changed, including reads inside Set, Tr
            // and the getters.
            if (now != _gameLang)
            {
                _gameLang = now;
                Bump();
            }
            return now;
        }
    }

    /// <summary>Anything that is not German counts as English here (Chinese also formats numbers the English way).</summary>
    internal static bool En => Lang != German;
    internal static bool Zh => Lang == Chinese;

    /// <summary>Short code of the current language: en, de, zh.</summary>
    internal static string Code => Lang == Chinese ? "zh" : Lang == German ? "de" : "en";

    /// <summary>What the setting says: en, de, zh or auto.</summary>
    internal static string Setting => _mode == German ? "de" : _mode == English ? "en" : _mode == Chinese ? "zh" : "auto";

    // ---- Text lookup --------------------------------------------------------
    // Mod UI strings are resolved here: every English string is both the key and the built-in
    // fallback. Chinese entries: LocZh. Missing Chinese entries fall back to English.

    /// <summary>
    /// The German string ("de") or the English one ("en") for the current language; Chinese comes
    /// from LocZh by the English key (the English string stays the fallback). Call at render time.
    /// </summary>
    internal static string Tr(string de, string en) => Lang switch
    {
        German => de,
        Chinese when LocZh.TryGet(en, out var zh) => zh,
        _ => en
    };

    /// <summary>Change the language (en, de, zh or auto); the cfg entry is saved too.</summary>
    internal static void Set(string code)
    {
        code = (code ?? "").Trim().ToLowerInvariant();
        // Unknown codes are ignored: no mode change, no save, no bump.
        if (code != "de" && code != "en" && code != "zh" && code != "auto")
            return;
        var before = Lang;
        _mode = Parse(code);
        // Before Bind the choice is kept in memory only.
        if (_entry != null)
            _entry.Value = code; // wie beim Sprach-Umschalter im Panel: die cfg speichert sich sofort
        // Choosing auto always bumps, even when the resolved language stays, so views showing
        // Setting refresh.
        if (Lang != before || code == "auto")
            Bump();
    }

    /// <summary>The one-click switch: English → 中文 → Deutsch → English.</summary>
    internal static void Toggle() => Set(Lang switch { English => "zh", German => "en", _ => "de" });

    // ---- Numbers (results / time displays) ----------------------------------
    /// <summary>Culture for number and time formatting: InvariantCulture in English, de-DE in German (null if unavailable).</summary>
    internal static CultureInfo? Numbers
    {
        get
        {
            // Chinese counts as En, so it formats numbers with InvariantCulture too.
            if (En)
                return CultureInfo.InvariantCulture;
            // A failed lookup is remembered so it is not retried on every OnGUI frame.
            if (_german == null && !_germanMissing)
            {
                try { _german = CultureInfo.GetCultureInfo("de-DE"); }
                catch { _germanMissing = true; } // no culture data on this platform
            }
            return _german;
        }
    }

    /// <summary>
    /// Bracket around OnGUI calls whose text formats numbers: switches the thread culture to
    /// Numbers until disposed. No-op while both cultures use the same decimal separator.
    /// </summary>
    internal static UiNumberScope UiNumbers()
    {
        var thread = Thread.CurrentThread;
        var before = thread.CurrentCulture;
        var target = Numbers;
        // Only the decimal separator is compared. E.g. German "," against a thread culture using
        // "." switches, while the English target "." over "." does not. The default scope does
        // nothing on Dispose.
        if (target == null || target.NumberFormat.NumberDecimalSeparator == before.NumberFormat.NumberDecimalSeparator)
            return default;
        thread.CurrentCulture = target;
        return new UiNumberScope(before);
    }

    internal readonly struct UiNumberScope : IDisposable
    {
        private readonly CultureInfo? _before;
        internal UiNumberScope(CultureInfo before) => _before = before;
        public void Dispose()
        {
            // Null for the default no-op scope.
            if (_before != null)
                Thread.CurrentThread.CurrentCulture = _before;
        }
    }
}
