/*
 * Implements the Berserker helmet's Wrath-scaled effects: extra body armor, reduced incoming
 * damage and stagger for the local player, and life steal from melee axe hits. WrathStage is zero
 * unless the helmet is equipped, which switches every effect off. Life steal measures the enemy's
 * actual health loss around ApplyDamage and sends it as an RPC on the attacker's network view. The
 * view's owner then heals the local player. The life steal patch also wraps every ApplyDamage call
 * with AwakenedCombat.Observe and Complete.
 */
using System.Reflection;
using HaldorExpansion.Features.DelayedDoom;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerHelmetRuntime
    {
        /// <summary>
        /// Armor added per Wrath stage, indexed by the clamped stage; stage 0 adds nothing.
        /// </summary>
        private static readonly int[] ArmorByWrathStage = { 0, 10, 15, 19, 22, 25 };
        internal const float MaxStaggerReduction = 0.75f;
        internal const float MaxDamageReduction = 0.05f;
        internal const float MaxLifeStealFraction = 0.05f;

        internal static bool IsHelmet(ItemDrop.ItemData item) => item?.m_shared != null && (item.m_shared.m_name == "$item_valrator_he_berserker_helmet" || (item.m_dropPrefab != null && item.m_dropPrefab.name == "valrator_he_berserker_helmet"));
        internal static bool HasEquipped(Player player)
        {
            if (player == null) return false;
            var inventory = player.GetInventory(); if (inventory == null) return false;
            var items = inventory.GetAllItems(); if (items == null) return false;
            foreach (ItemDrop.ItemData item in items) if (item != null && item.m_equipped && IsHelmet(item)) return true;
            return false;
        }

        /// <summary>
        /// Effective Wrath stage clamped to 0..MaxWrathStage, or 0 without the helmet, so every
        /// bonus below is neutral when it is not worn.
        /// </summary>
        internal static int WrathStage(Player player) => HasEquipped(player) ? Mathf.Clamp(BerserkerRuntime.EffectiveWrathStage(player), 0, BerserkerState.MaxWrathStage) : 0;
        internal static float ApplyLifeSteal(Player player, float actualEnemyHealthLost)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead() || float.IsNaN(actualEnemyHealthLost) || float.IsInfinity(actualEnemyHealthLost) || actualEnemyHealthLost <= 0f) return 0f;
            int stage = WrathStage(player); if (stage <= 0) return 0f;
            float max = Mathf.Max(0f, player.GetMaxHealth());
            float missing = Mathf.Max(0f, max - Mathf.Max(0f, player.GetHealth()));
            // Heals health lost × stage progress fraction × 0.05, capped at missing health. At a
            // fraction of 1, 200 damage heals 10, or only 4 if 4 health is missing.
            float heal = Mathf.Min(actualEnemyHealthLost * BerserkerConfiguration.WrathProgressFraction(stage) * MaxLifeStealFraction, missing);
            if (heal <= 0f) return 0f;
            player.Heal(heal, true);
            return heal;
        }
        internal static float ArmorBonus(Player player) => ArmorByWrathStage[WrathStage(player)];
        /// <summary>
        /// With a progress fraction of 1 this is 0.95, a 5% reduction; with 0 it is 1.
        /// </summary>
        internal static float IncomingDamageMultiplier(Player player) { return Mathf.Clamp(1f-BerserkerConfiguration.WrathProgressFraction(WrathStage(player))*MaxDamageReduction,0f,1f); }
        /// <summary>
        /// Same formula with 0.75, so a progress fraction of 1 leaves 25% of the stagger.
        /// </summary>
        internal static float IncomingStaggerMultiplier(Player player) { return Mathf.Clamp(1f-BerserkerConfiguration.WrathProgressFraction(WrathStage(player))*MaxStaggerReduction,0f,1f); }
    }

    [HarmonyPatch(typeof(Player), "GetBodyArmor")]
    internal static class BerserkerHelmetDynamicArmorPatch
    {
        /// <summary>
        /// Adds the stage armor after the game computes body armor, only while the player is alive
        /// with the helmet equipped.
        /// </summary>
        static void Postfix(Player __instance, ref float __result) { if (__instance == null || __instance.IsDead() || !BerserkerHelmetRuntime.HasEquipped(__instance)) return; __result += BerserkerHelmetRuntime.ArmorBonus(__instance); }
    }

    /// <summary>
    /// Priority.First is set on the class. The prefix skips non-local players and Delayed Doom's
    /// internal damage, and does nothing at Wrath stage 0.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage"), HarmonyPriority(Priority.First)]
    internal static class BerserkerHelmetDamagePatch
    {
        static void Prefix(Character __instance, HitData __0)
        {
            if (__instance is not Player player || __0 is not { } hit || player != Player.m_localPlayer || DelayedDoomRuntime.IsDelayedDoomInternalDamage(player)) return;
            int stage = BerserkerHelmetRuntime.WrathStage(player); if (stage <= 0) return;
            float before = Combat.HitDamageMath.GetHitTotalDamage(hit); if (before <= 0f) return;
            float multiplier = BerserkerHelmetRuntime.IncomingDamageMultiplier(player);
            hit.m_damage.Modify(multiplier);
            if (HaldorExpansionPlugin.DebugLogging) HaldorExpansionPlugin.DebugLog($"[Berserker] Helmet damage reduction Wrath {stage}: {before:0.##} -> " + $"{Combat.HitDamageMath.GetHitTotalDamage(hit):0.##} (x{multiplier:0.###})");
        }
    }
    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    internal static class BerserkerHelmetStaggerPatch
    {
        /// <summary>
        /// Scales stagger before the game adds it; non-positive amounts pass through unchanged.
        /// </summary>
        static void Prefix(Character __instance, ref float __0) { if (__instance is not Player player || player != Player.m_localPlayer || __0 <= 0f) return; int stage=BerserkerHelmetRuntime.WrathStage(player); if (stage <= 0) return; float multiplier=BerserkerHelmetRuntime.IncomingStaggerMultiplier(player); __0*=multiplier; }
    }

    internal static class BerserkerHelmetLifeStealNetwork
    {
        /// <summary>
        /// The attacker's view is read from Character's private m_nview field.
        /// </summary>
        private const string Rpc = "valrator_he_berserker_helmet_lifesteal_v1"; private static readonly FieldInfo CharacterView = AccessTools.Field(typeof(Character), "m_nview");
        internal static void Register(Player player, ZNetView view)
        {
            if (player == null || view == null || !view.IsValid()) return;
            // The handler ignores calls on a non-owner view. ApplyLifeSteal further requires the
            // local, living player at a Wrath stage above 0.
            view.Register<float>(Rpc, delegate(long sender, float actualEnemyHealthLost){ if (!view.IsOwner()) return; BerserkerHelmetRuntime.ApplyLifeSteal(player, actualEnemyHealthLost); });
        }
        internal static void NotifyDamage(Player attacker, float actualEnemyHealthLost)
        {
            if (attacker == null || actualEnemyHealthLost <= 0f || float.IsNaN(actualEnemyHealthLost) || float.IsInfinity(actualEnemyHealthLost)) return;
            ZNetView view = CharacterView?.GetValue(attacker) as ZNetView; if (view == null || !view.IsValid()) return;
            // Sent on the attacker's own view, where Register attached the handler for that
            // player.
            view.InvokeRPC(Rpc, actualEnemyHealthLost);
        }
    }
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class BerserkerHelmetLifeStealDamagePatch
    {
        /// <summary>
        /// Carries attacker, pre-hit health and the Awakened token from Prefix to Postfix through
        /// Harmony's __state.
        /// </summary>
        private struct Observation { internal Player Attacker; internal object Awakened; internal float BeforeHp;
        }
        /// <summary>
        /// Priority.Last records health after the other prefixes have run.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Prefix(Character __instance, HitData __0, out Observation __state)
        {
            __state = default;
            // Observe runs before any filter, so the Postfix always hands Complete its token, even
            // for hits that yield no life steal.
            __state.Awakened = HaldorExpansion.Features.Awakened.AwakenedCombat.Observe(__instance,__0);
            // Only melee axe hits on a living non-player count toward life steal.
            if (__instance == null || __0 == null || __instance.IsPlayer() || __instance.IsDead() || __0.m_ranged || __0.m_skill != Skills.SkillType.Axes) return;
            Player attacker = __0.GetAttacker() as Player; if (attacker == null || attacker.IsDead() || !BaseAI.IsEnemy(attacker, __instance)) return;
            float before=__instance.GetHealth(); if (before <= 0f || float.IsNaN(before) || float.IsInfinity(before)) return;
            __state.Attacker = attacker; __state.BeforeHp = before;
        }
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Character __instance, Observation __state)
        {
            HaldorExpansion.Features.Awakened.AwakenedCombat.Complete(__instance,__state.Awakened);
            if (__state.Attacker == null || __instance == null) return;
            // Post-hit health is floored at 0, so overkill counts only the health the target had:
            // a 30 HP enemy hit for 100 gives 30.
            float actual = __state.BeforeHp - Mathf.Max(0f, __instance.GetHealth());
            // Hits that caused no loss, or healed the target, send no RPC.
            if (actual <= 0f) return;
            BerserkerHelmetLifeStealNetwork.NotifyDamage(__state.Attacker, actual);
        }
    }
}
