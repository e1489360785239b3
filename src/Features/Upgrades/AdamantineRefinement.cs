/*
 * Adds a second, idol-fuelled upgrade option at upgrader stations and carries it out outside the
 * normal crafting path. AppendAvailable clones each eligible upgrade recipe into a disabled,
 * upgrade-only alternative whose single requirement is one AdamantineIdolRegistration item. It
 * caches each pair in two dictionaries that are rebuilt whenever ObjectDB.instance changes. When
 * such an alternative is crafted, AdamantineForge.Craft draws a random roll and calls TryRefine,
 * which checks everything again, moves the item's quality up or down by one and consumes one idol.
 * AdamantineRecipeLabelPatch puts a coloured forge label in front of each alternative's row in the
 * recipe list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;
using HaldorExpansion.Configuration;

namespace HaldorExpansion.Features.Upgrades
{
    internal static class AdamantineRefinement
    {
        /// <summary>
        /// Maps an original recipe to its cloned alternative, so each original is instantiated only
        /// once per ObjectDB. Originals is the reverse map, and its keys are what IsAlternative
        /// tests against.
        /// </summary>
        private static readonly Dictionary<Recipe, Recipe> Alternatives = new Dictionary<Recipe, Recipe>();
        private static readonly Dictionary<Recipe, Recipe> Originals = new Dictionary<Recipe, Recipe>();
        /// <summary>
        /// The ObjectDB the cached clones were built against. When ObjectDB.instance differs from
        /// it, the clones are destroyed and both maps are emptied.
        /// </summary>
        private static ObjectDB database;
        /// <summary>
        /// True only while TryRefine changes quality, so a nested call made during that time
        /// returns false instead of refining a second time.
        /// </summary>
        private static bool refining;

        internal static bool IsAlternative(Recipe recipe)
        {
            return recipe != null && Originals.ContainsKey(recipe);
        }

        /// <summary>
        /// Accepts a recipe only if its item can gain quality (max quality above 1) and the recipe
        /// is registered in the current ObjectDB. At least one of its upgrader resources must also
        /// be the registered idol item or a prefab recorded as a native idol.
        /// </summary>
        private static bool Eligible(Recipe recipe)
        {
            if (recipe?.m_item?.m_itemData?.m_shared == null ||
                recipe.m_item.m_itemData.m_shared.m_maxQuality <= 1 || recipe.m_resources == null ||
                ObjectDB.instance == null || !ObjectDB.instance.m_recipes.Contains(recipe)) return false;
            // A disabled recipe is only eligible when its item is a supported refinement item.
            if (!recipe.m_enabled && !UpgradeRecipes.IsSupported(recipe.m_item.m_itemData)) return false;
            foreach (var req in recipe.m_resources)
            {
                var item = req?.m_resItem;
                if (item == null || !req.m_upgraderResource) continue;
                var isLiveItem = ReferenceEquals(item, IdolRegistration.ItemDrop);
                var isPersistedNative = IdolRegistration.IsNativeIdol(item.gameObject);
                if (isLiveItem || isPersistedNative) return true;
            }
            return false;
        }

        internal static void AppendAvailable(Player player, List<Recipe> available)
        {
            if (player == null || available == null) return;
            var station = player.GetCurrentCraftingStation();
            if (station?.m_upgrader != true || AdamantineIdolRegistration.ItemDrop == null) return;
            // A different ObjectDB means the cached clones belong to an old database, so they are
            // destroyed and rebuilt lazily in the loop below.
            if (!ReferenceEquals(database, ObjectDB.instance))
            {
                foreach (var old in Originals.Keys) UnityEngine.Object.Destroy(old);
                Originals.Clear();
                Alternatives.Clear();
                database = ObjectDB.instance;
            }

            // The count is captured before the loop, so alternatives appended during iteration are
            // not themselves examined.
            var count = available.Count;
            for (int i = 0; i < count; i++)
            {
                var original = available[i];
                if (!Eligible(original)) continue;
                if (!Alternatives.TryGetValue(original, out var alternative))
                {
                    // The clone is disabled and marked upgrade-only, so it is never offered as a
                    // fresh craft. Its requirements become one idol per upgrade with
                    // amountPerLevel 0, so every level costs exactly one idol and nothing is
                    // recovered.
                    alternative = UnityEngine.Object.Instantiate(original);
                    alternative.name = original.name + "_he_adamantine";
                    alternative.m_enabled = false;
                    alternative.m_noCraftOnlyUpgrade = true;
                    alternative.m_amount = 1;
                    alternative.m_requireOnlyOneIngredient = false;
                    alternative.m_resources = new[]
                    {
                        new Piece.Requirement
                        {
                            m_resItem = AdamantineIdolRegistration.ItemDrop,
                            m_amount = 1,
                            m_amountPerLevel = 0,
                            m_upgraderResource = true,
                            m_recover = false
                        }
                    };
                    Alternatives.Add(original, alternative);
                    Originals.Add(alternative, original);
                }
                // The Contains check keeps the same alternative from being added twice to one
                // list.
                if (!available.Contains(alternative)) available.Add(alternative);
            }
        }

        /// <summary>
        /// Returns false without touching the item when any precondition fails, and true once the
        /// idol is consumed; success then says whether quality rose. With an upgrade chance of 0.6,
        /// a roll of 0.4 succeeds and quality 3 becomes 4, while a roll of 0.7 fails and quality 3
        /// drops to 2.
        /// </summary>
        internal static bool TryRefine(Player player, Recipe recipe, ItemDrop.ItemData item,
            float roll, out bool success)
        {
            success = false;
            // Every condition is checked again because the recipe list may be stale. The station
            // must still be an upgrader and the original recipe still eligible. The item must be
            // an instance of that recipe's prefab held in the player's inventory, and int.MaxValue
            // is refused so quality + 1 cannot overflow.
            if (refining || player == null || item == null || !IsAlternative(recipe) ||
                player.GetCurrentCraftingStation()?.m_upgrader != true ||
                !Eligible(Originals[recipe]) ||
                !ReferenceEquals(item.m_dropPrefab, Originals[recipe].m_item.gameObject) ||
                item.m_quality < 1 || item.m_quality == int.MaxValue ||
                !player.GetInventory().ContainsItem(item) || !player.HaveRequirements(recipe, false,
                    item.m_quality + 1, 1)) return false;

            ItemDrop.ItemData material = null;
            // Takes the first idol stack whose world level is at least the current one; idols from
            // a lower world level are passed over.
            foreach (var candidate in player.GetInventory().GetAllItems())
            {
                if (ReferenceEquals(candidate?.m_dropPrefab, AdamantineIdolRegistration.Prefab) &&
                    candidate.m_stack > 0 && candidate.m_worldLevel >= Game.m_worldLevel)
                { material = candidate; break; }
            }
            // Refusing when the material is the item itself stops an idol from paying for its own
            // upgrade.
            if (material == null || ReferenceEquals(material, item)) return false;
            var originalQuality = item.m_quality;
            refining = true;
            try
            {
                success = AdamantineIdolRegistration.ItemDrop.m_itemData.m_shared.m_upgradeChance >= roll;
                // A failure lowers quality by one but never below 1, so a quality-1 item only
                // loses the idol.
                item.m_quality = success ? originalQuality + 1 : Math.Max(1, originalQuality - 1);
                // If the idol cannot be removed, the quality change is rolled back, so the item
                // never changes without the cost being paid.
                if (!player.GetInventory().RemoveItem(material, 1))
                {
                    item.m_quality = originalQuality;
                    success = false;
                    return false;
                }
                return true;
            }
            finally { refining = false; }
        }
    }

    internal static class AdamantineForge
    {
        /// <summary>
        /// UpdateCraftingPanel is not public, so it is fetched once by reflection. It is invoked
        /// with false after every attempt to refresh the panel.
        /// </summary>
        private static readonly MethodInfo Refresh = AccessTools.Method(
            typeof(InventoryGui), "UpdateCraftingPanel");

        internal static void Craft(InventoryGui gui, Player player, Recipe recipe, ItemDrop.ItemData item)
        {
            // Treat the complete bridge as atomic so a fault cannot resume vanilla DoCrafting.
            try
            {
                bool success;
                // Random.Range(0f, 1f) supplies the roll that TryRefine compares against the
                // idol's upgrade chance.
                if (!AdamantineRefinement.TryRefine(player, recipe, item, Random.Range(0f, 1f),
                    out success))
                {
                    if (player != null)
                        player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement", 0, null, false);
                    Refresh.Invoke(gui, new object[] { false });
                    return;
                }
                // Uses the game's own upgrade message keys, with the localized item name and the
                // new quality as arguments, so UpgradeOutcomeItemNamePatch also handles this
                // message.
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(
                    success ? "$msg_upgrader_success" : "$msg_upgrader_failed",
                    Localization.instance.Localize(item.m_shared.m_name), item.m_quality.ToString()),
                    0, null, true);
                var station = player.GetCurrentCraftingStation();
                // Plays the station's normal craft-done or craft-failed effect at the player's
                // position to match the outcome.
                var effect = success ? station.m_craftItemDoneEffects : station.m_craftItemDoneFailEffects;
                effect.Create(player.transform.position, Quaternion.identity, null, 1f);
                Refresh.Invoke(gui, new object[] { false });
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed. The calling prefix has already returned
                // false, so the normal crafting step does not run even after a fault.
                HaldorExpansionPlugin.Log?.LogError(
                    $"[Adamantine Idol] Upgrade interrupted. Vanilla fallback suppressed: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
    internal static class AdamantineRecipeLabelPatch
    {
        /// <summary>
        /// Runs after each row is added, so the newest row is the last child of the list root. For
        /// alternatives, that row's name text gets the coloured forge label prepended.
        /// </summary>
        private static void Postfix(Recipe recipe, RectTransform ___m_recipeListRoot)
        {
            if (!AdamantineRefinement.IsAlternative(recipe) || ___m_recipeListRoot.childCount == 0) return;
            var row = ___m_recipeListRoot.GetChild(___m_recipeListRoot.childCount - 1);
            var text = row.Find("name")?.GetComponent<TMPro.TMP_Text>();
            if (text != null)
                text.text = "<color=#30D8E6>" + Localization.instance.Localize(AdamantineIdolRegistration.ForgeLabelKey) +
                            "</color> " + text.text;
        }
    }
}
