using System;
using LorviNex.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace LorviNex.Airport;

/// <summary>
/// The Workshop sign on the title screen. It only shows in the Title scene,
/// with the main menu page open, the Workshop browser shut, no lobby entry in
/// flight and no credits board up.
/// </summary>
internal static class MenuSign
{
    internal const string TitleScene = "Title";

    private static MonoBehaviour _creditsPage;
    private static GameObject _credits;

    [PmfBoot(BootStage.MenuSign)]
    internal static void Boot(BootContext ctx)
    {
        // Idempotent: one watcher per host.
        if (ctx?.Host == null || ctx.Host.GetComponent<MenuSignWatcher>() != null)
            return;
        ctx.Host.AddComponent<MenuSignWatcher>();
    }

    /// <summary>
    /// Whether the title screen should show the sign: the Title scene, its
    /// menu page active, the Workshop browser shut, no lobby entry in flight
    /// and no credits board up.
    /// </summary>
    internal static bool Wanted()
    {
        if (SceneManager.GetActiveScene().name != TitleScene)
            return false;
        var page = MainMenuLobby.Page;
        if (page == null || !page.isActiveAndEnabled)
            return false;
        if (WorkshopPanel.IsOpen)
            return false;
        if (MainMenuLobby.Entering)
            return false;
        return !CreditsOpen(page);
    }

    private static bool CreditsOpen(MonoBehaviour page)
    {
        // The cached page is compared by reference, so a new menu page instance triggers a fresh
        // search; without the reset below a stale board from the old page could answer.
        if (_creditsPage != page)
        {
            // Look the board up once per page instance, including inactive children.
            _creditsPage = page;
            _credits = null;
            foreach (var t in page.GetComponentsInChildren<Transform>(true))
                if (t.name == "Credits" && t.GetComponent<CanvasGroup>() != null)
                {
                    _credits = t.gameObject;
                    break;
                }
        }
        // A page with no matching child counts as no credits showing, so the sign is not blocked.
        return _credits != null && _credits.activeInHierarchy;
    }
}

/// <summary>
/// Where the title sign hangs — centre of the sign, 0..1 of the screen,
/// persisted in the config — and the key that moves it.
/// </summary>
internal static class MenuSignPrefs
{
    internal const float DefaultX = 0.49f;
    internal const float DefaultY = 0.385f;
    internal const float MinX = 0.06f, MaxX = 0.94f;
    internal const float MinY = 0.08f, MaxY = 0.86f;

    private static BepInEx.Configuration.ConfigEntry<float> _x, _y;
    private static BepInEx.Configuration.ConfigEntry<UnityEngine.InputSystem.Key> _key;

    internal static void Bind(BepInEx.Configuration.ConfigFile config)
    {
        _x = config.Bind("Menu", "SignX", DefaultX,
            "Workshop-Schild im Hauptmenü: Mitte waagerecht (0 = links, 1 = rechts). Im Spiel: Strg halten und ziehen / workshop sign in the main menu: horizontal centre (0 = left, 1 = right). In game: hold Ctrl and drag.");
        _y = config.Bind("Menu", "SignY", DefaultY,
            "Workshop-Schild im Hauptmenü: Mitte senkrecht (0 = unten, 1 = oben); die Ketten passen ihre Länge an / vertical centre (0 = bottom, 1 = top); the chains adjust their length.");
        _key = config.Bind("Menu", "SignMoveKey", UnityEngine.InputSystem.Key.LeftCtrl,
            "Taste zum Verschieben des Schilds (halten + ziehen, + Rechtsklick = zurücksetzen). LeftCtrl gilt auch für RightCtrl. None = Schild fest / key to move the sign (hold + drag, + right click = reset). LeftCtrl also accepts RightCtrl. None = fixed.");
    }

    /// <summary>
    /// A value edited out of range in the config is clamped on read, and before Bind runs the
    /// default is used.
    /// </summary>
    internal static float X => Mathf.Clamp(_x?.Value ?? DefaultX, MinX, MaxX);
    internal static float Y => Mathf.Clamp(_y?.Value ?? DefaultY, MinY, MaxY);

    internal static UnityEngine.InputSystem.Key MoveKey =>
        _key?.Value ?? UnityEngine.InputSystem.Key.LeftCtrl;

    /// <summary>
    /// Both Ctrl keys share one localised label because either one moves the sign.
    /// </summary>
    internal static string MoveKeyName =>
        MoveKey is UnityEngine.InputSystem.Key.LeftCtrl or UnityEngine.InputSystem.Key.RightCtrl
            ? Loc.Tr("Strg", "Ctrl")
            : MoveKey.ToString();

    /// <summary>One step of the drag: store the clamped, rounded position.</summary>
    internal static void Set(float x, float y)
    {
        // Rounding to three decimals keeps the stored value short while dragging, e.g. 0.48734
        // becomes 0.487; clamping first means a drag past the edge stores the bound, such as 0.94.
        if (_x != null) _x.Value = Mathf.Round(Mathf.Clamp(x, MinX, MaxX) * 1000f) / 1000f;
        if (_y != null) _y.Value = Mathf.Round(Mathf.Clamp(y, MinY, MaxY) * 1000f) / 1000f;
    }

    /// <summary>
    /// Whether the move key is held down. LeftCtrl also answers for
    /// RightCtrl, LeftAlt for RightAlt, LeftShift for RightShift.
    /// </summary>
    internal static bool KeyHeld()
    {
        var kb = UnityEngine.InputSystem.Keyboard.current;
        var key = MoveKey;
        // Key.None means the sign is fixed, so it never counts as held.
        if (kb == null || key == UnityEngine.InputSystem.Key.None)
            return false;
        // Any exception from the keyboard lookup is swallowed and reported as not held.
        try
        {
            if (kb[key].isPressed)
                return true;
            // Only the left-hand keys pair with their right-hand twin; choosing a right-hand key
            // matches that key alone.
            if (key == UnityEngine.InputSystem.Key.LeftCtrl)
                return kb[UnityEngine.InputSystem.Key.RightCtrl].isPressed;
            if (key == UnityEngine.InputSystem.Key.LeftAlt)
                return kb[UnityEngine.InputSystem.Key.RightAlt].isPressed;
            if (key == UnityEngine.InputSystem.Key.LeftShift)
                return kb[UnityEngine.InputSystem.Key.RightShift].isPressed;
        }
        catch { }
        return false;
    }
}

/// <summary>Persistent watcher — raises the sign rig once the menu is
/// ready. Checks four times a second.</summary>
internal sealed class MenuSignWatcher : MonoBehaviour
{
    private float _next;
    private MenuSignRig _rig;

    private void Update()
    {
        // Unscaled time keeps the four-per-second check running even when the time scale is zero.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.25f;
        try
        {
            // Once a rig exists the watcher stops raising new ones; it resumes only after the rig
            // is destroyed and Unity's null check reports it gone.
            if (_rig != null) return; // Already raised
            if (!MenuSign.Wanted()) return;
            var cam = Camera.main;
            if (cam == null) return;
            var go = new GameObject("PMF_MenuSign");
            // Parenting to the main camera with worldPositionStays false places the sign in
            // camera-local space.
            go.transform.SetParent(cam.transform, false);
            _rig = go.AddComponent<MenuSignRig>();
            _rig.Init(cam);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Forge/Menü] Schild: {e.Message}");
            // After a failure the next attempt waits 30 seconds instead of a quarter second, so
            // the log is not flooded.
            _next = Time.unscaledTime + 30f; // Back off after a failure
        }
    }
}
