using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Build.Items;

/// <summary>
/// Firearm handling of the local player: aiming through a scope with the right mouse button
/// (narrows the view by the weapon's zoom and the spread to a tenth) and reloading with a key.
/// </summary>
internal sealed class ForgeGunplay : MonoBehaviour
{
    internal const Key ReloadKey = Key.R;

    /// <summary>The reload key as shown to players.</summary>
    internal static string KeyName => GuiText.KeyName(ReloadKey);

    /// <summary>Until this time every zoomable weapon counts as aimed (for tests through the bridge).</summary>
    internal static float ForceScopeUntil = -1f;

    private static ForgeGunplay _host;
    private static float _baseFov = -1f;

    /// <summary>Whether the local player aims with <paramref name="weapon"/> right now: it is held by them, can
    /// zoom, and the right mouse button is down.</summary>
    internal static bool Scoped(ForgeWeapon weapon)
    {
        Ensure();
        if (weapon == null || weapon.Zoom <= 0f) return false;
        var holder = weapon.HeldItem != null ? weapon.HeldItem.holderCharacter : null;
        if (holder == null || !holder.IsLocal) return false;
        if (Time.time < ForceScopeUntil) return true;
        var mouse = Mouse.current;
        return mouse != null && mouse.rightButton.isPressed && !Editor.EditorMode.Active;
    }

    internal static bool ReloadPressed()
    {
        Ensure();
        var kb = Keyboard.current;
        return kb != null && kb[ReloadKey].wasPressedThisFrame;
    }

    /// <summary>Ends aiming and gives the camera its own view back (when the island is left).</summary>
    internal static void Reset()
    {
        ForceScopeUntil = -1f;
        var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
        if (cam != null && _baseFov > 0f) cam.fieldOfView = _baseFov;
        _baseFov = -1f;
    }

    private static void Ensure()
    {
        if (_host != null) return;
        var go = new GameObject("LorviNex_Gunplay");
        go.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(go);
        _host = go.AddComponent<ForgeGunplay>();
    }

    private void LateUpdate()
    {
        var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
        if (cam == null) return;
        var me = Character.localCharacter;
        var held = me != null && me.data != null ? me.data.currentItem : null;
        var weapon = held != null ? held.GetComponent<ForgeWeapon>() : null;
        if (weapon != null && Scoped(weapon))
        {
            if (_baseFov <= 0f) _baseFov = cam.fieldOfView;
            cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, _baseFov / weapon.Zoom, 0.35f);
        }
        else if (_baseFov > 0f)
        {
            cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, _baseFov, 0.35f);
            if (Mathf.Abs(cam.fieldOfView - _baseFov) < 0.05f) { cam.fieldOfView = _baseFov; _baseFov = -1f; }
        }
    }
}
