// Stand-in for the game's afflictions (Peak.Afflictions): timed effects on a character such as
// poison over time, faster movement, infinite stamina, low gravity. Each keeps its values and does
// the plain effect on its character's status bars or data.
using System;
using UnityEngine;

namespace Peak.Afflictions
{
    [Serializable]
    public abstract class Affliction
    {
        public enum AfflictionType
        {
            PoisonOverTime, InfiniteStamina, FasterBoi, AddBonusStamina, AdjustStatus, ClearAllStatus, DrowsyOverTime,
            ColdOverTime, Chaos, AdjustStatusOverTime, Exhaustion, Invincibility, LowGravity, Sunscreen, PreventPoisonHealing,
            Numb, Blind, Thorns, BingBongShield, ColdResistance, HeatResistance, NoFallDamage, Invisibility, Regeneration,
            SpeedBoost,
        }

        public float totalTime;
        public float timeElapsed;

        [NonSerialized] public Character character;

        public abstract AfflictionType GetAfflictionType();

        public virtual void OnApplied() { }

        public virtual void UpdateEffect() { }

        public virtual void OnRemoved() { }
    }

    [Serializable]
    public class Affliction_PoisonOverTime : Affliction
    {
        public float delayBeforeEffect;
        public float statusPerSecond;

        public override AfflictionType GetAfflictionType() => AfflictionType.PoisonOverTime;

        public override void UpdateEffect()
        {
            if (timeElapsed >= delayBeforeEffect && character != null)
                character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, statusPerSecond * Time.deltaTime);
        }
    }

    [Serializable]
    public class Affliction_InfiniteStamina : Affliction
    {
        public float climbDelay;

        public override AfflictionType GetAfflictionType() => AfflictionType.InfiniteStamina;

        public override void UpdateEffect() { if (character != null) character.data.currentStamina = character.GetMaxStamina(); }
    }

    [Serializable]
    public class Affliction_FasterBoi : Affliction
    {
        public float moveSpeedMod = 1.5f;
        public float climbSpeedMod = 1.5f;
        public float drowsyOnEnd;

        public override AfflictionType GetAfflictionType() => AfflictionType.FasterBoi;
    }

    [Serializable]
    public class Affliction_Invincibility : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Invincibility;

        public override void OnApplied() { if (character != null) character.data.isInvincible = true; }

        public override void OnRemoved() { if (character != null) character.data.isInvincible = false; }
    }

    [Serializable]
    public class Affliction_LowGravity : Affliction
    {
        public int lowGravAmount = 1;

        public override AfflictionType GetAfflictionType() => AfflictionType.LowGravity;

        public override void OnApplied() { if (character != null) character.data.lowGravAmount = lowGravAmount; }

        public override void OnRemoved() { if (character != null) character.data.lowGravAmount = 0; }
    }

    [Serializable]
    public class Affliction_AddBonusStamina : Affliction
    {
        public float staminaAmount;

        public override AfflictionType GetAfflictionType() => AfflictionType.AddBonusStamina;

        public override void OnApplied() { if (character != null) character.AddExtraStamina(staminaAmount); }
    }

    [Serializable]
    public class Affliction_AdjustStatus : Affliction
    {
        public CharacterAfflictions.STATUSTYPE statusType;
        public float statusAmount;

        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustStatus;

        public override void OnApplied() { if (character != null) character.refs.afflictions.AdjustStatus(statusType, statusAmount); }
    }

    [Serializable]
    public class Affliction_AdjustStatusOverTime : Affliction
    {
        public CharacterAfflictions.STATUSTYPE statusType;
        public float statusPerSecond;

        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustStatusOverTime;

        public override void UpdateEffect()
        {
            if (character != null) character.refs.afflictions.AdjustStatus(statusType, statusPerSecond * Time.deltaTime);
        }
    }

    /// <summary>The character's status bars are hidden from it (nothing is drawn here, so only its timer runs).</summary>
    [Serializable]
    public class Affliction_Numb : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Numb;
    }

    /// <summary>The character's view goes dark (nothing is drawn here, so only its timer runs).</summary>
    [Serializable]
    public class Affliction_Blind : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Blind;
    }

    [Serializable]
    public class Affliction_AdjustColdOverTime : Affliction
    {
        public float statusPerSecond;

        public override AfflictionType GetAfflictionType() => AfflictionType.ColdOverTime;

        public override void UpdateEffect()
        {
            if (character != null) character.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Cold, statusPerSecond * Time.deltaTime);
        }
    }

    [Serializable]
    public class Affliction_AdjustDrowsyOverTime : Affliction
    {
        public float statusPerSecond;

        public override AfflictionType GetAfflictionType() => AfflictionType.DrowsyOverTime;

        public override void UpdateEffect()
        {
            if (character != null) character.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Drowsy, statusPerSecond * Time.deltaTime);
        }
    }
}
