/*
 * Applies the Berserker cloak's runtime effects to the local player. While the cloak is equipped,
 * incoming damage is scaled up by a configured fraction and run speed gains a Wrath-stage bonus,
 * and DebtMultiplier exposes a Blood Debt gain multiplier for other code. Equipped state comes
 * from scanning the inventory for an equipped item that matches the cloak by drop prefab name or
 * name token. Once per player instance, inventory items carrying the cloak's name token are
 * rebound to the registered prefab's shared data.
 */
using HaldorExpansion.Features.DelayedDoom;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerCloakRuntime
    {
        /// <summary>
        /// With a configured fraction of 0.25 this is 1.25, so a 40-damage hit becomes 50.
        /// </summary>
        internal static float IncomingDamageMultiplier => 1f + BerserkerConfiguration.CloakIncomingDamageBonusFraction;
        internal static float DebtGenerationMultiplier => 1f + BerserkerConfiguration.CloakBloodDebtGainBonusFraction;
        internal static bool HasEquipped(Player player)
        {
            if (player == null) return false;
            Inventory inventory = player.GetInventory(); if (inventory == null) return false;
            var items = inventory.GetAllItems(); if (items == null) return false;
            // Either identifier is enough, so an item whose drop prefab is unset still matches by
            // its name token.
            foreach (ItemDrop.ItemData item in items) if (item != null && item.m_equipped && item.m_shared != null && ((item.m_dropPrefab != null ? item.m_dropPrefab.name : null) == "valrator_he_berserker_cloak" || item.m_shared.m_name == "$item_valrator_he_berserker_cloak")) return true;
            return false;
        }
        /// <summary>
        /// Zero unless the effective Wrath stage is above zero and the cloak is equipped.
        /// </summary>
        internal static float RunSpeedBonusFraction(Player player) { int stage = BerserkerRuntime.EffectiveWrathStage(player); return stage > 0 && HasEquipped(player) ? BerserkerConfiguration.WrathCloakRunSpeedBonusFraction(stage) : 0f; }
        internal static float DebtMultiplier(Player player) => HasEquipped(player) ? DebtGenerationMultiplier : 1f;
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class BerserkerCloakDamagePatch
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(Character __instance, HitData __0)
        {
            // Limited to the local player, excludes Delayed Doom's own internal damage, and
            // requires the cloak to be equipped. Priority.First runs this before other ApplyDamage
            // prefixes.
            if (__instance is not Player player || __0 is not { } hit || player != Player.m_localPlayer || DelayedDoomRuntime.IsDelayedDoomInternalDamage(player) || !BerserkerCloakRuntime.HasEquipped(player)) return;
            float before = Combat.HitDamageMath.GetHitTotalDamage(hit); if (before <= 0f) return;
            hit.m_damage.Modify(BerserkerCloakRuntime.IncomingDamageMultiplier);
            if (HaldorExpansionPlugin.DebugLogging) HaldorExpansionPlugin.DebugLog($"[Berserker] Cloak incoming damage: {before:0.##} -> " + $"{Combat.HitDamageMath.GetHitTotalDamage(hit):0.##} (x{BerserkerCloakRuntime.IncomingDamageMultiplier:0.##})");
        }
    }

    internal static class BerserkerCloakInventoryRebind
    {
        internal static bool FixItemsInInventory(Player player)
        {
            try
            {
                if (player == null || ObjectDB.instance == null) return false; GameObject prefab = ObjectDB.instance.GetItemPrefab("valrator_he_berserker_cloak"); ItemDrop dropPrefab = prefab != null ? prefab.GetComponent<ItemDrop>() : null; if (dropPrefab == null) return false;
                var items = player.GetInventory()?.GetAllItems(); if (items == null) return false; bool fixedAny = false;
                // Keeps quality (at least 1), variant, crafter and equipped state while swapping
                // in the registered shared data, then clamps durability to the new maximum. At
                // quality 2 the maximum is 1000 + 120 = 1120, so a stored 1500 becomes 1120.
                foreach (ItemDrop.ItemData item in items) { if (item?.m_shared == null || item.m_shared.m_name != "$item_valrator_he_berserker_cloak") continue; fixedAny = true; int q = Mathf.Max(1,item.m_quality); float d=item.m_durability; bool e=item.m_equipped; int v=item.m_variant; long c=item.m_crafterID; string n=item.m_crafterName; item.m_dropPrefab=prefab; item.m_shared=dropPrefab.m_itemData.m_shared; item.m_quality=q; item.m_variant=v; item.m_crafterID=c; item.m_crafterName=n; item.m_equipped=e; float max=item.m_shared.m_maxDurability+item.m_shared.m_durabilityPerLevel*(item.m_quality-1); item.m_durability=Mathf.Clamp(d,0f,Mathf.Max(1f,max)); }
                return fixedAny;
            }
            catch (System.Exception ex) { HaldorExpansionPlugin.Log?.LogError($"[Berserker] Cloak inventory rebind error: {ex}"); return false; }
        }
    }

    [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
    internal static class BerserkerCloakRunSpeedPatch
    {
        /// <summary>
        /// Multiplies the game's run speed factor; a zero bonus leaves the result unchanged.
        /// </summary>
        static void Postfix(Player __instance, ref float __result) { if (__instance != null && __instance == Player.m_localPlayer) __result *= 1f + BerserkerCloakRuntime.RunSpeedBonusFraction(__instance); }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class BerserkerCloakPlayerPatch
    {
        /// <summary>
        /// Instance IDs already handled. An ID is recorded after the first pass whatever
        /// FixItemsInInventory returned, so each instance is rebound at most once.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> ProcessedPlayers = new System.Collections.Generic.HashSet<int>();
        static void Postfix(Player __instance) { if (__instance == null || ObjectDB.instance == null) return; int id=__instance.GetInstanceID(); if (ProcessedPlayers.Contains(id)) return; BerserkerCloakInventoryRebind.FixItemsInInventory(__instance); ProcessedPlayers.Add(id); }
    }
}
