using System;
using System.Collections.Generic;
using System.Linq;
using Peak.Afflictions;
using UnityEngine;

namespace LorviNex.Build.Items;

/// <summary>
/// Status bars and timed effects that items, hits and zones give a character, through the game's
/// own afflictions so they show and end as the game's do. Effect names are those of
/// <see cref="EffectDef.Types"/>, status names those of the game's status bars.
/// </summary>
internal static class ForgeEffects
{
    /// <summary>The status bar called <paramref name="name"/> (any case), or null for an unknown name.</summary>
    internal static CharacterAfflictions.STATUSTYPE? Status(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        return Enum.TryParse(name.Trim(), true, out CharacterAfflictions.STATUSTYPE t) ? t : null;
    }

    /// <summary>Raises (positive) or lowers (negative) a status bar by <paramref name="amount"/>; -1 or less
    /// empties it.</summary>
    internal static void ChangeStatus(Character c, CharacterAfflictions.STATUSTYPE type, float amount)
    {
        var a = c != null ? c.refs?.afflictions : null;
        if (a == null || amount == 0f) return;
        if (amount > 0f) a.AddStatus(type, amount);
        else a.SubtractStatus(type, amount <= -1f ? a.GetCurrentStatus(type) : -amount);
    }

    /// <summary>
    /// Status changes by name, value for value. Drowsiness waits <paramref name="drowsyDelay"/> seconds
    /// (a speed boost drives it away until it ends). With <paramref name="skipInjury"/> an Injury entry is
    /// left out, because the hit's damage already counted it.
    /// </summary>
    internal static void ApplyStatuses(Character c, string[] keys, float[] values, float drowsyDelay, bool skipInjury)
    {
        if (c == null || keys == null || values == null) return;
        for (int i = 0; i < keys.Length && i < values.Length; i++)
        {
            var t = Status(keys[i]);
            if (t == null || values[i] == 0f) continue;
            if (skipInjury && t == CharacterAfflictions.STATUSTYPE.Injury) continue;
            var type = t.Value;
            float v = values[i];
            if (type == CharacterAfflictions.STATUSTYPE.Drowsy && v > 0f && drowsyDelay > 0f)
                ForgeRunner.After(drowsyDelay, () => { if (c != null && !c.data.dead) ChangeStatus(c, type, v); });
            else
                ChangeStatus(c, type, v);
        }
    }

    /// <summary>Gives <paramref name="c"/> the timed effects, the arrays read in parallel; a missing seconds or
    /// amount value takes the effect's default.</summary>
    internal static void Apply(Character c, string[] types, float[] seconds, float[] amounts)
    {
        var a = c != null ? c.refs?.afflictions : null;
        if (a == null || types == null) return;
        for (int i = 0; i < types.Length; i++)
        {
            var aff = Create(types[i], At(seconds, i, 10f), At(amounts, i, 0.5f));
            if (aff != null) a.AddAffliction(aff, false);
        }
    }

    /// <summary>The game's affliction for an effect type, or null for an unknown type. Amounts mean what
    /// <see cref="EffectDef.Clamped"/> allows: speed as extra share (-0.9..3), low gravity as multiplier,
    /// the over-time ailments as status per second, bonus stamina as share of the bar.</summary>
    internal static Affliction Create(string type, float seconds, float amount)
    {
        Affliction a;
        switch (type)
        {
            case "speed": a = new Affliction_FasterBoi { moveSpeedMod = 1f + amount, climbSpeedMod = 1f + amount }; break;
            case "infiniteStamina": a = new Affliction_InfiniteStamina(); break;
            case "lowGravity": a = new Affliction_LowGravity { lowGravAmount = Mathf.RoundToInt(amount) }; break;
            case "invincible": a = new Affliction_Invincibility(); break;
            case "bonusStamina": a = new Affliction_AddBonusStamina { staminaAmount = amount }; break;
            case "poison": a = new Affliction_PoisonOverTime { statusPerSecond = amount }; break;
            case "cold": a = new Affliction_AdjustColdOverTime { statusPerSecond = amount }; break;
            case "drowsy": a = new Affliction_AdjustDrowsyOverTime { statusPerSecond = amount }; break;
            case "numb": a = new Affliction_Numb(); break;
            case "blind": a = new Affliction_Blind(); break;
            default: return null;
        }
        a.totalTime = seconds;
        return a;
    }

    /// <summary>Entry <paramref name="i"/> of an optional parallel array, or <paramref name="fallback"/>.</summary>
    internal static float At(float[] values, int i, float fallback) =>
        values != null && i >= 0 && i < values.Length ? values[i] : fallback;

    /// <summary>Seconds until drowsiness may set in: the longest speed boost among the effects (0 when none).</summary>
    internal static float DrowsyDelay(List<EffectDef> effects) =>
        effects == null ? 0f : effects.Where(e => e != null && e.Type == "speed" && e.Amount > 0f)
            .Select(e => e.Seconds).DefaultIfEmpty(0f).Max();
}
