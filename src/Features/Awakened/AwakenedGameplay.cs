/*
 * Applies the awakened bonuses by postfixing game methods that compute food totals, skill levels,
 * armor damage modifiers, fall damage and stamina regeneration. Each patch passes the value by ref
 * to the matching AwakenedStats method, which checks AwakenedEquipment.Has and adjusts the value
 * in place. Patches on SEMan recover the owning player through the reflected m_character field. If
 * that field is missing or the owner is not a Player, the player is null, Has returns false and no
 * bonus applies.
 */
using System.Reflection;
using HarmonyLib;
using System.Collections.Generic;

namespace HaldorExpansion.Features.Awakened
{
    internal static class AwakenedStats
    {
        private static readonly FieldInfo CharacterField =
            AccessTools.Field(typeof(SEMan), "m_character");

        internal static Player Owner(SEMan manager)
        {
            return manager != null
                ? CharacterField?.GetValue(manager) as Player
                : null;
        }

        /// <summary>
        /// Adds flat amounts to the food totals, e.g. 100 hp becomes 130 with the cloak.
        /// AwakenedStatRefresh re-reads these totals to update maximum health and stamina.
        /// </summary>
        internal static void Food(
            Player player, ref float hp, ref float stamina)
        {
            if (AwakenedEquipment.Has(player, Artifact.WoundedBeastCloak))
            {
                hp += AwakenedBalance.WoundedBeastCloak.Health;
            }
            if (AwakenedEquipment.Has(player, Artifact.HelheimPelt))
            {
                stamina += AwakenedBalance.HelheimPelt.Stamina;
            }
        }

        internal static void Skill(
            Player player, Skills.SkillType skill, ref float level)
        {
            // Bonuses accumulate first and are capped once. E.g. Unarmed at 85 with the cloak
            // becomes min(100, 115) = 100, and a skill with no bonus is left untouched.
            float bonus = 0f;
            if (skill == Skills.SkillType.Unarmed
                && AwakenedEquipment.Has(player, Artifact.WoundedBeastCloak))
            {
                bonus = AwakenedBalance.WoundedBeastCloak.Unarmed;
            }
            if (AwakenedEquipment.Has(player, Artifact.ShadowCrossbow))
            {
                if (skill == Skills.SkillType.Sneak)
                {
                    bonus += AwakenedBalance.ShadowCrossbow.Sneak;
                }
                if (skill == Skills.SkillType.Crossbows)
                {
                    bonus += AwakenedBalance.ShadowCrossbow.Crossbows;
                }
            }
            if (bonus > 0f)
            {
                level = UnityEngine.Mathf.Min(
                    AwakenedBalance.SkillCap, level + bonus);
            }
        }

        /// <summary>
        /// A shared one-entry list, reused on every call instead of being rebuilt per hit.
        /// </summary>
        private static readonly List<HitData.DamageModPair> SlashResistance =
            new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair
                {
                    m_type = HitData.DamageType.Slash,
                    m_modifier = AwakenedBalance.ScorchedEnduranceCloak.SlashResistance
                }
            };

        internal static void Armor(Player player,
            ref HitData.DamageModifiers mods)
        {
            if (AwakenedEquipment.Has(
                    player, Artifact.ScorchedEnduranceCloak))
            {
                mods.Apply(SlashResistance);
            }
        }

        internal static void Fall(Player player, ref float damage)
        {
            if (AwakenedEquipment.Has(player, Artifact.HelheimPelt))
            {
                // Keeps 20% of the incoming damage, e.g. 50 becomes 10.
                damage *= 1f - AwakenedBalance.HelheimPelt.FallDamageReduction;
            }
        }

        internal static void StaminaRegen(
            Player player, ref float multiplier)
        {
            if (AwakenedEquipment.Has(player, Artifact.Brisingamen))
            {
                // Multiplies rather than adds, so the bonus compounds with earlier modifiers, e.g.
                // 1.2 becomes 1.68.
                multiplier *= 1.4f;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class AwakenedFoodPatch
    {
        private static void Postfix(
            Player __instance, ref float hp, ref float stamina)
        {
            AwakenedStats.Food(__instance, ref hp, ref stamina);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySkillLevel))]
    internal static class AwakenedSkillPatch
    {
        /// <summary>
        /// Priority.Last makes this postfix run after higher-priority postfixes, so the cap applies
        /// to the level they have already produced.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(
            SEMan __instance, Skills.SkillType skill, ref float level)
        {
            AwakenedStats.Skill(AwakenedStats.Owner(__instance), skill, ref level);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ApplyArmorDamageMods))]
    internal static class AwakenedArmorPatch
    {
        private static void Postfix(
            Player __instance, ref HitData.DamageModifiers mods)
        {
            AwakenedStats.Armor(__instance, ref mods);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
    internal static class AwakenedFallPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(SEMan __instance, ref float damage)
        {
            AwakenedStats.Fall(AwakenedStats.Owner(__instance), ref damage);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
    internal static class AwakenedStaminaRegenPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(SEMan __instance, ref float staminaMultiplier)
        {
            AwakenedStats.StaminaRegen(
                AwakenedStats.Owner(__instance), ref staminaMultiplier);
        }
    }
}
