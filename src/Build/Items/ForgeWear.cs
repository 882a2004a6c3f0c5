using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LorviNex.Build.Items;

/// <summary>
/// Player-made items worn on the back (backpack, fanny pack, jetpack, rocket pack): which one a
/// character wears, its model on the back, and its back abilities in place of the game's own
/// jetpack, rocket and glider. Worn abilities answer to the jump key, since the hands may hold
/// something else: "hold" and "jump" while it is held in the air, "toggle" switches with a jump
/// in the air, "air" whenever airborne, "held" always.
/// </summary>
internal static class ForgeWear
{
    private sealed class State
    {
        internal CustomItems.Entry Entry;
        internal float Fuel = -1f;
        internal bool Toggled;
    }

    private static readonly Dictionary<Character, State> States = new();

    /// <summary>The player-made item on <paramref name="ch"/>'s back, or null.</summary>
    internal static CustomItems.Entry Worn(Character ch)
    {
        var slot = ch != null && ch.player != null ? ch.player.backpackSlot : null;
        if (slot == null || slot.IsEmpty() || slot.prefab == null) return null;
        string name = slot.prefab.gameObject.name.Replace("(Clone)", "");
        return CustomItems.IsCustom(name) ? CustomItems.Find(name) : null;
    }

    /// <summary>The worn item's first ability of kind <paramref name="kind"/> ("thrust", "float", "glide",
    /// "rocket"), or null.</summary>
    internal static AbilityDef WornAbility(Character ch, string kind) =>
        Worn(ch)?.Def?.Abilities?.FirstOrDefault(a => a.Do == kind);

    private static State StateOf(Character ch)
    {
        var entry = Worn(ch);
        if (!States.TryGetValue(ch, out var st) || st.Entry != entry)
            States[ch] = st = new State { Entry = entry, Fuel = entry?.Def?.Abilities?.FirstOrDefault(a => a.Continuous && a.Fuel > 0f)?.Fuel ?? -1f };
        return st;
    }

    /// <summary>Seconds of fuel left on the worn item, or null when it has no fuel budget.</summary>
    internal static float? WornFuel(Character ch)
    {
        if (Worn(ch) == null) return null;
        var st = StateOf(ch);
        return st.Fuel >= 0f ? st.Fuel : null;
    }

    /// <summary>Whether the worn ability <paramref name="ab"/> works on <paramref name="ch"/> right now.</summary>
    internal static bool Active(Character ch, AbilityDef ab)
    {
        if (ch == null || ch.data == null || ab == null || ch.data.dead) return false;
        var st = StateOf(ch);
        if (ab.Continuous && ab.Fuel > 0f && st.Fuel <= 0f) return false;
        bool air = !ch.data.isGrounded && !ch.data.isClimbingAnything;
        bool jump = ch.input != null && ch.input.jumpIsPressed;
        switch (ab.On)
        {
            case AbilityDef.OnHeld:
            case AbilityDef.OnTie: return true;
            case AbilityDef.OnAir: return air;
            case AbilityDef.OnToggle: return st.Toggled;
            default: return air && jump;
        }
    }

    /// <summary>A worn rocket of the local player that is not burning yet.</summary>
    internal static bool CanIgnite(Character me, out AbilityDef rocket)
    {
        rocket = WornAbility(me, AbilityDef.Rocket);
        if (rocket == null || me.refs?.backpackHandler == null || me.refs.movement == null) return false;
        return !me.refs.backpackHandler.rocketLit && !me.refs.movement.rocketActive;
    }

    /// <summary>In place of the game's jetpack: thrusts while the ability is active and has fuel, and tells
    /// every client (the thrust itself comes in <see cref="ApplyThrust"/>).</summary>
    internal static bool TryThrust(Character ch, AbilityDef ab)
    {
        if (!Active(ch, ab)) return false;
        var st = StateOf(ch);
        float fuel = st.Fuel >= 0f ? Mathf.Max(0f, st.Fuel - Time.fixedDeltaTime) : -1f;
        ch.refs.movement.photonView.RPC("JetpackRPC", Photon.Pun.RpcTarget.All, fuel);
        return true;
    }

    /// <summary>One physics step of thrust along the ability's direction; the fuel left comes from the wearer.</summary>
    internal static void ApplyThrust(Character ch, AbilityDef ab, float fuel)
    {
        if (ch == null || ab == null) return;
        StateOf(ch).Fuel = fuel;
        ch.AddForce(ForgeAbilities.Direction(ch, ab) * ab.Force);
        if (ab.MaxRise > 0f) ForgeAbilities.CapRise(ch, ForgeUp.GravityAt(ch.Center), ab.MaxRise);
    }

    /// <summary>Each physics step: the toggle follows jumps in the air, a worn glider brakes the fall.</summary>
    internal static void Glide(Character ch)
    {
        if (ch == null || ch.data == null || Worn(ch) == null) return;
        var st = StateOf(ch);
        bool air = !ch.data.isGrounded && !ch.data.isClimbingAnything;
        if (!air) st.Toggled = false;
        else if (ch.input != null && ch.input.jumpWasPressed && ch.data.sinceJump > 0.25f) st.Toggled = !st.Toggled;
        var ab = WornAbility(ch, AbilityDef.Glide);
        if (ab == null || !Active(ch, ab)) return;
        if (ab.Continuous && ab.Fuel > 0f) st.Fuel = Mathf.Max(0f, st.Fuel - Time.fixedDeltaTime);
        ch.refs.movement.ApplyParasolDrag(ab.Brake, ab.SideBrake, true);
        if (ab.Forward > 0f) ch.AddForce(ch.data.lookDirection_Flat * ab.Forward);
    }

    /// <summary>Shows the worn item's own model on the back in place of the game's pack, and the game's
    /// pack again once it is taken off.</summary>
    internal static void UpdateBack(CharacterBackpackHandler handler)
    {
        var visuals = handler != null ? handler.activeBackpackVisuals : null;
        if (visuals == null) return;
        var entry = Worn(handler.character);
        var shown = visuals.transform.Find("ForgeBackModel");
        if (entry?.Prefab == null)
        {
            if (shown == null) return;
            Object.Destroy(shown.gameObject);
            foreach (var r in visuals.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            return;
        }
        if (shown != null) return;
        var src = entry.Prefab.transform.Find("ForgeVisual");
        if (src == null) return;
        foreach (var r in visuals.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        var clone = Object.Instantiate(src.gameObject, visuals.transform, false);
        clone.name = "ForgeBackModel";
        foreach (var c in clone.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
        foreach (var t in clone.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = visuals.gameObject.layer;
    }

    /// <summary>Hides the items the game shows sticking out of a pack; a player-made pack keeps them inside.</summary>
    internal static void HideContents(BackpackVisuals visuals)
    {
        if (visuals == null || visuals.backpackSlots == null) return;
        foreach (var slot in visuals.backpackSlots)
            if (slot != null)
                foreach (var r in slot.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
    }
}
