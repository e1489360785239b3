/*
 * Keeps upgraded item data consistent and connects the upgrade features to the game through
 * Harmony patches. RebindWeapons runs once per Player instance from Player.Update and points saved
 * copies of specific weapons at the shared data of the registered prefabs. Normalize clamps
 * quality and durability whenever a supported item enters an inventory or loads from the world.
 * Other patches route loot tables through IdolLoot, drop an idol a default container could not
 * hold, localise item names in upgrade messages, extend the recipe list, and send crafting of
 * Adamantine alternatives to AdamantineForge.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.Upgrades
{
    internal static class UpgradeItemState
    {
        private static readonly string[] WeaponPrefabs =
            { "valrator_he_berserker_axe", "Bone_crushers", "BowHelOath", "CrossbowSilentHunt" };

        /// <summary>
        /// Matches inventory items to the listed prefabs by shared name key, then replaces
        /// m_dropPrefab and m_shared with the registered prefab's objects. The first matching name
        /// wins, and the remaining names are not checked for that item.
        /// </summary>
        internal static void RebindWeapons(Player player)
        {
            if (player == null || ObjectDB.instance == null) return;
            var items = player.GetInventory()?.GetAllItems();
            if (items == null) return;
            foreach (var item in items)
            {
                if (item?.m_shared == null) continue;
                foreach (var name in WeaponPrefabs)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(name);
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop?.m_itemData?.m_shared == null ||
                        item.m_shared.m_name != drop.m_itemData.m_shared.m_name) continue;
                    item.m_dropPrefab = prefab;
                    item.m_shared = drop.m_itemData.m_shared;
                    item.m_quality = Math.Max(1, item.m_quality);
                    Normalize(item);
                    break;
                }
            }
        }

        /// <summary>
        /// Skips unsupported items and BrisingamenRing. Otherwise it raises quality to at least 1
        /// and clamps durability into 0..max for that quality, turning NaN into 0; a durability of
        /// 350 with a max of 300 becomes 300. If the computed max is NaN, infinite or not positive,
        /// durability is left unchanged.
        /// </summary>
        internal static void Normalize(ItemDrop.ItemData item)
        {
            if (!UpgradeRecipes.IsSupported(item) || item.m_dropPrefab.name == "BrisingamenRing") return;
            var prefabItem = item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData;
            if (prefabItem == null) return;
            item.m_quality = Math.Max(1, item.m_quality);
            var max = prefabItem.GetMaxDurability(item.m_quality);
            if (float.IsNaN(max) || float.IsInfinity(max) || max <= 0f) return;
            item.m_durability = float.IsNaN(item.m_durability) ? 0f
                : Math.Max(0f, Math.Min(item.m_durability, max));
        }
    }

    // Saved weapons are pointed at the registered items' data once per player instance.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class UpgradeWeaponRebindPatch
    {
        /// <summary>
        /// Keyed by Unity instance ID, so a different Player object is rebound again.
        /// </summary>
        private static readonly HashSet<int> ProcessedPlayers = new HashSet<int>();

        private static void Postfix(Player __instance)
        {
            if (__instance == null || ObjectDB.instance == null) return;
            int id = __instance.GetInstanceID();
            if (ProcessedPlayers.Contains(id)) return;
            // The ID is recorded only after rebinding, so if RebindWeapons throws, the player
            // stays unprocessed and is retried on the next update.
            UpgradeItemState.RebindWeapons(__instance);
            ProcessedPlayers.Add(id);
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
    internal static class UpgradeInventoryItemStatePatch
    {
        // Runs before AddItem, so the item is clamped before stacking or slot placement uses its
        // values.
        private static void Prefix(ItemDrop.ItemData __0) => UpgradeItemState.Normalize(__0);
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", new[]
        { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
    internal static class UpgradeInventorySlotStatePatch
    {
        private static void Prefix(ItemDrop.ItemData __0) => UpgradeItemState.Normalize(__0);
    }

    [HarmonyPatch(typeof(ItemDrop), "LoadFromZDO", new[]
        { typeof(ItemDrop.ItemData), typeof(ZDO), typeof(int) })]
    internal static class UpgradeWorldItemStatePatch
    {
        private static void Postfix(ItemDrop.ItemData __0) => UpgradeItemState.Normalize(__0);
    }

    [HarmonyPatch(typeof(DropTable), "GetDropListItems")]
    internal static class IdolItemLootPatch
    {
        private static void Postfix(DropTable __instance, ref List<ItemDrop.ItemData> __result)
        {
            // Replaces the result with IdolLoot's version; IdolRegistration's loot test reads idol
            // drops through this patch.
            __result = IdolLoot.AppendItems(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[0])]
    internal static class IdolObjectLootPatch
    {
        private static void Postfix(DropTable __instance, ref List<GameObject> __result)
        {
            __result = IdolLoot.AppendObjects(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class IdolCharacterLootPatch
    {
        private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            __result = IdolLoot.AppendCharacter(__instance, __result);
        }
    }

    // Only the vanilla default-container loop sets this scope.
    [HarmonyPatch(typeof(Container), "AddDefaultItems")]
    internal static class IdolContainerScopePatch
    {
        /// <summary>
        /// ThreadStatic and restored from __state in the Finalizer, so nested calls unwind
        /// correctly and the scope is reset even if AddDefaultItems throws.
        /// </summary>
        [ThreadStatic] internal static Container Current;
        private static void Prefix(Container __instance, out Container __state)
        { __state = Current; Current = __instance; }
        private static void Finalizer(Container __state) { Current = __state; }
    }

    // If stacking rejects the last roll, drop only the item this Container itself
    // received during its vanilla generation pass; never touch an unrelated add.
    [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
    internal static class IdolContainerOverflowPatch
    {
        private static void Postfix(Inventory __instance, ItemDrop.ItemData __0, bool __result)
        {
            var container = IdolContainerScopePatch.Current;
            // Acts only when the add failed during a default-item pass, the target is that
            // container's own inventory, and the item is one of the two idols. The whole stack is
            // then dropped one unit above the container.
            if (__result || container == null || !ReferenceEquals(__instance, container.GetInventory())
                || (!ReferenceEquals(__0?.m_dropPrefab, IdolRegistration.Prefab)
                    && !ReferenceEquals(__0?.m_dropPrefab, AdamantineIdolRegistration.Prefab))) return;
            ItemDrop.DropItem(__0, __0.m_stack, container.transform.position + Vector3.up,
                Quaternion.identity);
        }
    }

    [HarmonyPatch(typeof(Localization), "Localize", new[] { typeof(string), typeof(string[]) })]
    internal static class UpgradeOutcomeItemNamePatch
    {
        // For the three upgrade outcome messages, localizes the first argument when it is a
        // supported item name key. It works on a cloned array so the caller's array is not
        // changed. A key that localizes to itself or to an empty string is left as it is.
        private static void Prefix(string text, ref string[] words)
        {
            if (text != "$msg_upgrader_success" && text != "$msg_upgrader_broke" && text != "$msg_upgrader_failed") return;
            if (words == null || words.Length < 2 || !UpgradeRecipes.IsSupportedItemName(words[0]) ||
                Localization.instance == null) return;
            var localized = Localization.instance.Localize(words[0]);
            if (string.IsNullOrEmpty(localized) || localized == words[0]) return;
            var copy = (string[])words.Clone();
            copy[0] = localized;
            words = copy;
        }
    }

    [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
    internal static class UpgradeAvailableRecipesPatch
    {
        private static void Postfix(Player __instance, List<Recipe> __0)
        {
            // Both appenders work on the same list, and AdamantineRefinement scans it only after
            // UpgradeRecipes has added its entries.
            UpgradeRecipes.AppendAvailable(__instance, __0);
            AdamantineRefinement.AppendAvailable(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class UpgradeCraftingGuardPatch
    {
        /// <summary>
        /// Returning false skips the game's DoCrafting. That always happens for Adamantine
        /// alternatives, which AdamantineForge handles, and for supported items when
        /// UpgradeRecipes.CanRefine refuses. Any other recipe goes on to the normal crafting step.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, Player __0, Recipe ___m_craftRecipe,
            ItemDrop.ItemData ___m_craftUpgradeItem)
        {
            if (AdamantineRefinement.IsAlternative(___m_craftRecipe))
            {
                AdamantineForge.Craft(__instance, __0, ___m_craftRecipe, ___m_craftUpgradeItem);
                return false;
            }
            if (___m_craftRecipe == null || !UpgradeRecipes.IsSupported(___m_craftRecipe.m_item?.m_itemData))
                return true;
            return UpgradeRecipes.CanRefine(__0, ___m_craftRecipe, ___m_craftUpgradeItem);
        }
    }
}
