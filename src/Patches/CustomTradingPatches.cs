/*
 * Harmony patches for the store screen. They refresh custom stock before the item list is built
 * and remove it again whenever Haldor's store is shown or hidden. While the sell button is updated
 * or an item is sold, they swap priced clones into matching inventory items and restore them in a
 * finalizer.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace HaldorExpansion.Patches
{
    // ── FillList patch ────────────────────────────────────────────────────────
    [HarmonyPatch(typeof(StoreGui), "FillList")]
    internal static class CustomTradingFillPatch
    {
        /// <summary>
        /// Reflected private field; if the lookup fails it stays null and every GetTrader call
        /// returns null instead of throwing.
        /// </summary>
        private static readonly FieldInfo TraderField = AccessTools.Field(typeof(StoreGui), "m_trader");

        internal static Trader GetTrader(StoreGui gui)
        {
            // Null comes back for a null gui, a missing field, or a field value that is not a
            // Trader, so callers must accept a null trader.
            return gui != null && TraderField != null ? TraderField.GetValue(gui) as Trader : null;
        }

        // Custom stock is refreshed before vanilla builds the list.
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(StoreGui __instance)
        {
            // Priority.Last puts this prefix after other prefixes on FillList; it still runs
            // before the vanilla body, and the trader passed may be null.
            Trading.CustomShopItems.Refresh(GetTrader(__instance));
        }
    }

    // Opening the store: the previous custom stock is removed before the new
    // stock is added.
    [HarmonyPatch(typeof(StoreGui), "Show")]
    internal static class CustomTradingShowPatch
    {
        /// <summary>
        /// Priority.First makes the old stock leave before any other Show prefix runs; __0 is the
        /// trader argument Show was called with.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Trader __0)
        {
            if (Trading.HaldorShopUpdater.IsHaldor(__0))
            {
                Trading.CustomShopItems.RemoveOwnedForRefresh(__0);
            }
        }
    }

    // Closing the store (player walks away or presses Esc): remove the custom
    // stock immediately.
    [HarmonyPatch(typeof(StoreGui), "Hide")]
    internal static class CustomTradingHidePatch
    {
        private static void Prefix(StoreGui __instance)
        {
            var trader = CustomTradingFillPatch.GetTrader(__instance);
            if (Trading.HaldorShopUpdater.IsHaldor(trader))
            {
                Trading.CustomShopItems.RemoveOwnedForRefresh(trader);
            }
        }
    }

    // ── Screen-local paid sale ──────────────────────────────────────────────
    // While the sell button is updated or an item is sold at Haldor, every
    // inventory item with a custom buy offer temporarily gets a SharedData
    // clone carrying the custom price. The originals are restored afterwards.
    internal static class CustomTradingSellScope
    {
        /// <summary>
        /// Nesting counter for Begin/End pairs: only the outermost Begin swaps shared data, and
        /// only the End that brings it back to 0 restores it.
        /// </summary>
        private static int depth;
        /// <summary>
        /// Static, so the fallback warning is logged at most once for the life of the process.
        /// </summary>
        private static bool warned;
        /// <summary>
        /// Each swapped item mapped to its real shared data, which End writes back.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, ItemDrop.ItemData.SharedData> Originals =
            new Dictionary<ItemDrop.ItemData, ItemDrop.ItemData.SharedData>();
        private sealed class CloneHolder
        {
            /// <summary>
            /// Keyed by price, so items with the same original shared data and the same price share
            /// one clone, while a different price gets its own clone.
            /// </summary>
            internal readonly Dictionary<int, ItemDrop.ItemData.SharedData> ByPrice =
                new Dictionary<int, ItemDrop.ItemData.SharedData>();
        }
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, CloneHolder> Clones =
            new Dictionary<ItemDrop.ItemData.SharedData, CloneHolder>();
        /// <summary>
        /// MemberwiseClone is protected, so it is called through reflection; the copy is shallow
        /// and any reference fields inside it still point at the original's objects.
        /// </summary>
        private static readonly MethodInfo CloneShared =
            typeof(object).GetMethod("MemberwiseClone",
                BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void SafeBegin(StoreGui gui)
        {
            // Begin has already raised depth when it throws, so End here brings depth back down
            // and restores any items swapped so far. The finalizer's later End then finds depth 0
            // and does nothing.
            try { Begin(gui); }
            catch (Exception e)
            {
                End();
                if (!warned)
                {
                    warned = true;
                    HaldorExpansionPlugin.Log?.LogWarning(
                        "[Custom trading] Sell preview fallback: " + e.Message);
                }
            }
        }

        // One clone per (original shared data, price).
        private static ItemDrop.ItemData.SharedData PricedClone(
            ItemDrop.ItemData.SharedData original, int price)
        {
            // Null only when the reflection lookup failed; Begin then skips the item, and it keeps
            // its normal value.
            if (CloneShared == null) return null;
            if (!Clones.TryGetValue(original, out var holder))
            {
                holder = new CloneHolder();
                Clones.Add(original, holder);
            }
            if (!holder.ByPrice.TryGetValue(price, out var clone))
            {
                clone = (ItemDrop.ItemData.SharedData)CloneShared.Invoke(original, null);
                // Only the clone's value changes, so other items that still point at the original
                // shared data keep their normal price.
                clone.m_value = price;
                holder.ByPrice.Add(price, clone);
            }
            return clone;
        }

        internal static void Begin(StoreGui gui)
        {
            // Post-increment: a depth of 0 becomes 1 and the swap goes ahead, while any nested
            // call just counts and returns.
            if (depth++ != 0) return;
            // Clearing here drops anything left over, so each scope starts from an empty state.
            Originals.Clear();
            Clones.Clear();

            Trader trader = CustomTradingFillPatch.GetTrader(gui);
            // These early returns still leave depth raised, so the matching End keeps the count
            // balanced.
            if (!Trading.CustomBuyItems.HasOffers
                || !Trading.HaldorShopUpdater.IsHaldor(trader)
                || Player.m_localPlayer == null)
            {
                return;
            }
            Inventory inv = Player.m_localPlayer.GetInventory();
            if (inv == null) return;

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null || item.m_shared == null || item.m_dropPrefab == null) continue;
                // The stack size is passed along with the prefab name, so the price may depend on
                // how many items are in the stack; items without an offer keep their shared data.
                if (!Trading.CustomBuyItems.TryGetPrice(
                        item.m_dropPrefab.name, item.m_stack, out int price)) continue;

                ItemDrop.ItemData.SharedData clone = PricedClone(item.m_shared, price);
                if (clone == null) continue;
                Originals.Add(item, item.m_shared);
                // Swapped only after the original is recorded, so End can always put it back.
                item.m_shared = clone;
            }
        }

        internal static void End()
        {
            // A call with depth already 0 is ignored instead of going negative, and a nested End
            // only decrements.
            if (depth == 0 || --depth != 0) return;
            foreach (KeyValuePair<ItemDrop.ItemData, ItemDrop.ItemData.SharedData> pair in Originals)
            {
                pair.Key.m_shared = pair.Value;
            }
            Originals.Clear();
            // Clones are thrown away with the scope, so the next Begin builds fresh ones at the
            // current prices.
            Clones.Clear();
        }
    }

    [HarmonyPatch(typeof(StoreGui), "UpdateSellButton")]
    internal static class CustomTradingPreviewPatch
    {
        private static void Prefix(StoreGui __instance) => CustomTradingSellScope.SafeBegin(__instance);
        /// <summary>
        /// A finalizer runs whether or not UpdateSellButton throws, so priced clones never outlive
        /// the call; returning __exception rethrows it unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            CustomTradingSellScope.End();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(StoreGui), "SellItem")]
    internal static class CustomTradingSellPatch
    {
        private static void Prefix(StoreGui __instance) => CustomTradingSellScope.SafeBegin(__instance);
        /// <summary>
        /// Same scope around SellItem, so the sale runs while matching items carry the custom
        /// price.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            CustomTradingSellScope.End();
            return __exception;
        }
    }
}
