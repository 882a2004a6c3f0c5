/*
 * Sorts game effects into Harm, Help or Neutral: status changes, afflictions, item actions and
 * whole consumable items. When several effects meet, Worse combines them and the more harmful
 * result wins. OfFeed is the entry point for items and caches each item's classification in a weak
 * table. It classifies again when the item's local cook count changes. Random-mushroom actions are
 * stored rather than classified, and each OfFeed call resolves them against the MushroomManager's
 * current effect table. Any exception during classification is logged through
 * TeamScope.WarnLimited, and the effect then counts as Neutral.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak;
using Peak.Afflictions;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Teams
{
    // Die Einstufung kommt aus dem VANILLA-Werkzeug (Affliction /
    // ItemAction), nicht aus einer zusätzlichen Tabelle.
    //
    // Einordnung, bewusst gröber als die Wirkung: ob ein Effekt SCHADET oder NÜTZT.
    // Treffen mehrere Effekte zusammen, gewinnt der ungünstigere.
    internal static class TeamEffects
    {
        /// <summary>
        /// Keyed by the Item instance. A ConditionalWeakTable does not keep its keys alive, so
        /// entries go away with their items and need no manual cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Item, FeedInfo> FeedCache = new ConditionalWeakTable<Item, FeedInfo>();

        // ----------------------------------------------------------------------
        // Statusänderungen
        internal static Effect OfStatus(CharacterAfflictions.STATUSTYPE type, float amount)
        {
            // This is a nonzero test written as two comparisons. A NaN amount fails both and ends
            // up Neutral.
            if (amount > 0f || amount < 0f)
            {
                // Weight changes are Neutral whatever their sign. For any other status, a rise is
                // Harm and a drop is Help: for example, +0.2 gives Harm and -0.2 gives Help.
                if (type != CharacterAfflictions.STATUSTYPE.Weight)
                    return amount > 0f ? Effect.Harm : Effect.Help;
            }
            return Effect.Neutral;
        }

        internal static Effect OfAffliction(Affliction affliction)
        {
            if (affliction == null)
                return Effect.Neutral;
            try
            {
                // These concrete checks run before the type switch, so for the matched types only
                // the sign of the field decides the result.
                if (affliction is Affliction_AdjustStatus adjust)
                    return OfStatus(adjust.statusType, adjust.statusAmount);
                if (affliction is Affliction_AdjustColdOverTime cold)
                    return BySign(cold.statusPerSecond);
                if (affliction is Affliction_AdjustDrowsyOverTime drowsy)
                    return BySign(drowsy.statusPerSecond);
                if (affliction is Affliction_AdjustStatusOverTime overTime)
                    return BySign(overTime.statusPerSecond);
                // Unlike BySign, a negative or zero poison rate is Neutral, never Help.
                if (affliction is Affliction_PoisonOverTime poison)
                    return poison.statusPerSecond > 0f ? Effect.Harm : Effect.Neutral;
                // A bonus of exactly zero counts as Help here.
                if (affliction is Affliction_AddBonusStamina bonus)
                    return bonus.staminaAmount < 0f ? Effect.Harm : Effect.Help;

                // Fallback for afflictions not matched above. Any type not listed below is
                // Neutral.
                switch (affliction.GetAfflictionType())
                {
                    case Affliction.AfflictionType.PoisonOverTime:
                    case Affliction.AfflictionType.Exhaustion:
                    case Affliction.AfflictionType.Chaos:
                    case Affliction.AfflictionType.Thorns:
                    case Affliction.AfflictionType.PreventPoisonHealing:
                    case Affliction.AfflictionType.Numb:
                    case Affliction.AfflictionType.Blind:
                        return Effect.Harm;
                    case Affliction.AfflictionType.InfiniteStamina:
                    case Affliction.AfflictionType.FasterBoi:
                    case Affliction.AfflictionType.ClearAllStatus:
                    case Affliction.AfflictionType.BingBongShield:
                    case Affliction.AfflictionType.Invisibility:
                    case Affliction.AfflictionType.LowGravity:
                    case Affliction.AfflictionType.Sunscreen:
                    case Affliction.AfflictionType.Invincibility:
                    case Affliction.AfflictionType.NoFallDamage:
                    case Affliction.AfflictionType.SpeedBoost:
                    case Affliction.AfflictionType.ColdResistance:
                    case Affliction.AfflictionType.HeatResistance:
                    case Affliction.AfflictionType.Regeneration:
                        return Effect.Help;
                    default:
                        return Effect.Neutral;
                }
            }
            catch (Exception ex)
            {
                // Logs the concrete affliction type name, and the caller gets Neutral instead of
                // an exception.
                TeamScope.WarnLimited("affliction", "Affliction nicht einstufbar (" + affliction.GetType().Name + "): " + ex.Message + " – gilt als neutral.");
                return Effect.Neutral;
            }
        }

        // ----------------------------------------------------------------------
        // Futter: Einstufung je Gegenstand zwischengespeichert, nach dem Kochen neu
        internal static Effect OfFeed(Item item)
        {
            if (item == null)
                return Effect.Neutral;
            try
            {
                // The stamp is read on every call so that cooking an item after it was cached
                // triggers a new classification.
                int stamp = CookStamp(item);
                if (!FeedCache.TryGetValue(item, out FeedInfo info))
                {
                    info = Classify(item, stamp);
                    // Reached only after TryGetValue missed, so Add does not meet an existing key
                    // here.
                    FeedCache.Add(item, info);
                }
                else if (info.Stamp != stamp)
                {
                    // Copies the new values into the cached FeedInfo instead of replacing the
                    // table entry, so the object already in the table stays current.
                    FeedInfo fresh = Classify(item, stamp);
                    info.Stamp = fresh.Stamp;
                    info.Effect = fresh.Effect;
                    info.Mushrooms = fresh.Mushrooms;
                }

                // Mushroom results are left out of the cache and folded in on every call, so a
                // change in the manager's effect table shows up without recooking.
                Effect result = info.Effect;
                if (info.Mushrooms != null)
                {
                    for (int i = 0; i < info.Mushrooms.Length; i++)
                        result = Worse(result, OfMushroom(info.Mushrooms[i]));
                }
                return result;
            }
            catch (Exception ex)
            {
                TeamScope.WarnLimited("feed", "Futter nicht einstufbar (" + item.name + "): " + ex.GetType().Name + ": " + ex.Message + " – gilt als neutral.");
                return Effect.Neutral;
            }
        }

        /// <summary>
        /// Ranks Harm above Help above Neutral. For example, Worse(Help, Harm) is Harm,
        /// Worse(Neutral, Help) is Help, and Neutral wins only when both inputs are Neutral.
        /// </summary>
        internal static Effect Worse(Effect a, Effect b)
        {
            if (a == Effect.Harm || b == Effect.Harm)
                return Effect.Harm;
            if (a == Effect.Help || b == Effect.Help)
                return Effect.Help;
            return Effect.Neutral;
        }

        private static int CookStamp(Item item)
        {
            ItemCooking cooking = item.cooking;
            // An item without a cooking component always has stamp 0, so its cached entry is never
            // refreshed.
            return cooking != null ? cooking.timesCookedLocal : 0;
        }

        private static FeedInfo Classify(Item item, int stamp)
        {
            FeedInfo info = new FeedInfo { Stamp = stamp, Effect = Effect.Neutral };
            // Collects every ItemAction component on the item's GameObject. Several actions are
            // combined through Worse, starting from Neutral.
            ItemAction[] actions = item.GetComponents<ItemAction>();
            List<Mushroom> mushrooms = null;
            for (int i = 0; i < actions.Length; i++)
            {
                ItemAction action = actions[i];
                if (action == null)
                    continue;
                // Only actions that fire when a cast finishes or when the item is consumed count;
                // other actions are ignored.
                if (!action.OnCastFinished && !action.OnConsumed)
                    continue;

                // Mushroom actions only record their settings here, because their outcome depends
                // on the run-wide table read later in OfMushroom.
                if (action is Action_RandomMushroomEffect mushroom)
                {
                    if (mushrooms == null)
                        mushrooms = new List<Mushroom>();
                    mushrooms.Add(new Mushroom
                    {
                        Index = mushroom.mushroomTypeIndex,
                        UseDebug = mushroom.useDebugEffect,
                        DebugEffect = mushroom.debugEffect
                    });
                }
                else
                {
                    info.Effect = Worse(info.Effect, OfAction(action));
                }
            }
            // Mushrooms stays null when the item has none, and OfFeed checks for that.
            if (mushrooms != null)
                info.Mushrooms = mushrooms.ToArray();
            return info;
        }

        private static Effect OfAction(ItemAction action)
        {
            // Must come before the Action_ApplyAffliction check, because the amulet is also
            // accepted by OfApply. Otherwise the petrify cost would never be counted. Any positive
            // petrifyPerUse makes the result Harm.
            if (action is Action_SuperJumpAmulet amulet)
                return Worse(OfApply(amulet), amulet.petrifyPerUse > 0f ? Effect.Harm : Effect.Neutral);
            if (action is Action_ApplyAffliction apply)
                return OfApply(apply);
            if (action is Action_ModifyStatus modify)
                return OfStatus(modify.statusType, modify.changeAmount);
            if (action is Action_InflictPoison poison)
                return poison.poisonPerSecond > 0f ? Effect.Harm : Effect.Neutral;
            // These action types count as Harm without looking at any of their fields.
            if (action is Action_Die || action is Action_SacrificeFriend || action is Action_Numb || action is Action_CallScoutmaster)
                return Effect.Harm;
            if (action is Action_AddOrRemoveThorns thorns)
            {
                // Adding thorns is Harm, removing them is Help, and a count of zero is Neutral.
                if (thorns.thornCount > 0)
                    return Effect.Harm;
                return thorns.thornCount < 0 ? Effect.Help : Effect.Neutral;
            }
            if (action is Action_RestoreHunger hunger)
                return hunger.restorationAmount > 0f ? Effect.Help : Effect.Neutral;
            if (action is Action_GiveExtraStamina stamina)
            {
                if (stamina.amount > 0f)
                    return Effect.Help;
                return stamina.amount < 0f ? Effect.Harm : Effect.Neutral;
            }
            // These action types count as Help without looking at any of their fields.
            if (action is Action_ClearAllStatus || action is Action_ApplyInfiniteStamina || action is Action_HealingGem || action is Action_MoraleBoost)
                return Effect.Help;
            return Effect.Neutral;
        }

        private static Effect OfApply(Action_ApplyAffliction action)
        {
            // OfAffliction returns Neutral for null, so a missing main affliction does not hide
            // the extra ones.
            Effect result = OfAffliction(action.affliction);
            Affliction[] extra = action.extraAfflictions;
            if (extra != null)
            {
                for (int i = 0; i < extra.Length; i++)
                    result = Worse(result, OfAffliction(extra[i]));
            }
            return result;
        }

        // Pilzwirkung: je Lauf vom MushroomManager zugeteilt
        private static Effect OfMushroom(Mushroom mushroom)
        {
            int effect;
            // With the debug flag set, the stored debug effect is used directly and the manager is
            // not consulted.
            if (mushroom.UseDebug)
            {
                effect = mushroom.DebugEffect;
            }
            else
            {
                MushroomManager manager = MushroomManager.instance;
                // Without a manager or its effect table the outcome cannot be known, so it counts
                // as Neutral.
                if (manager == null)
                    return Effect.Neutral;
                int[] effects = manager.mushroomEffects;
                if (effects == null || effects.Length == 0)
                    return Effect.Neutral;
                int count = effects.Length;
                // Wraps any index into range, negatives included. With count 4, index -1 gives (-1
                // + 4) % 4 = 3, and index 5 gives (1 + 4) % 4 = 1.
                effect = effects[(mushroom.Index % count + count) % count];
            }

            // The bad list is checked first, so an effect listed as both bad and good counts as
            // Harm.
            if (Contains(Action_RandomMushroomEffect.BadEffects, effect))
                return Effect.Harm;
            if (Contains(Action_RandomMushroomEffect.GoodEffects, effect))
                return Effect.Help;
            return Effect.Neutral;
        }

        private static bool Contains(int[] list, int value)
        {
            // A null list matches nothing.
            if (list == null)
                return false;
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == value)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A rising status per second is Harm and a falling one is Help. Zero, like NaN, is
        /// Neutral.
        /// </summary>
        private static Effect BySign(float perSecond)
        {
            if (perSecond > 0f)
                return Effect.Harm;
            return perSecond < 0f ? Effect.Help : Effect.Neutral;
        }

        /// <summary>
        /// This is a class rather than a struct so that OfFeed can update the cached object in
        /// place and the weak table sees the change.
        /// </summary>
        private sealed class FeedInfo
        {
            /// <summary>
            /// The cook count at classification time, compared against CookStamp on each lookup.
            /// </summary>
            internal int Stamp;
            internal Effect Effect;
            /// <summary>
            /// Null when the item has no mushroom actions.
            /// </summary>
            internal Mushroom[] Mushrooms;
        }

        /// <summary>
        /// Copies the fields of one mushroom action at classification time.
        /// </summary>
        private struct Mushroom
        {
            internal int Index;
            internal bool UseDebug;
            internal int DebugEffect;
        }
    }
}
