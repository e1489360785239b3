/*
 * Keeps Haldor's stock in line with trading.yml. Rows of disabled shop entries are removed; every
 * enabled shop entry whose item exists is added, or its row updated, with the configured price,
 * stack and required global key; the expansion's own items are readied through their registration
 * first. Rows added here are marked in a weak table (IsOwned), as CustomShopItems marks its rows,
 * and RestoreOrder keeps them after the trader's own rows, in catalog order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HaldorExpansion.Configuration;
using HaldorExpansion.Features.Berserker;
using HaldorExpansion.Features.Brisingamen;
using HaldorExpansion.Features.Cestus;
using HaldorExpansion.Features.DelayedDoom;
using HaldorExpansion.Features.HelOath;
using HaldorExpansion.Features.NornThread;
using HaldorExpansion.Features.PeltOfHelheim;
using HaldorExpansion.Features.PitKing;
using HaldorExpansion.Features.ShadowCrossbow;
using HaldorExpansion.Features.StaminaCape;
using HaldorExpansion.Features.WoundedBeast;
using UnityEngine;

namespace HaldorExpansion.Trading
{
    internal static class HaldorShopUpdater
    {
        private static readonly ConditionalWeakTable<Trader.TradeItem, object> Owned =
            new ConditionalWeakTable<Trader.TradeItem, object>();
        private static readonly object Mark = new object();

        /// <summary>
        /// Haldor is recognised by his prefab name, which a spawned copy keeps before "(Clone)".
        /// </summary>
        internal static bool IsHaldor(Trader trader)
        {
            return trader != null && Utils.GetPrefabName(trader.gameObject) == "Haldor";
        }

        internal static bool IsOwned(Trader.TradeItem item)
        {
            return item != null && Owned.TryGetValue(item, out _);
        }

        /// <summary>
        /// Ids missing from the catalog count as enabled, so rows the catalog does not name stay.
        /// </summary>
        internal static void RemoveDisabledItems(Trader trader)
        {
            trader.m_items.RemoveAll(item => item?.m_prefab != null && !TradingCatalog.Enabled(item.m_prefab.name));
        }

        internal static void TryAddConfiguredItems(Trader trader)
        {
            if (TradingCatalog.Current == null || ObjectDB.instance == null) return;
            foreach (TradeSetting setting in TradingCatalog.Current.Shop.Values)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(setting.Id);
                if (prefab != null) AddOrUpdate(trader, prefab.GetComponent<ItemDrop>());
            }
        }

        internal static void TryAddRing(Trader trader) { BrisingamenItemRegistration.EnsureRingReady(); AddOrUpdate(trader, BrisingamenItemRegistration.RingItemDrop); }
        internal static void TryAddNornThread(Trader trader) { NornThreadItemRegistration.EnsureReady(); AddOrUpdate(trader, NornThreadItemRegistration.NornThreadItemDrop); }
        internal static void TryAddStaminaCape(Trader trader) { StaminaCapeItemRegistration.EnsureReady(); AddOrUpdate(trader, StaminaCapeItemRegistration.ItemDrop); }
        internal static void TryAddWoundedBeastCape(Trader trader) { WoundedBeastItemRegistration.EnsureWoundedBeastCapeReady(); AddOrUpdate(trader, WoundedBeastItemRegistration.ItemDrop); }
        internal static void TryAddPeltOfHelheim(Trader trader) { PeltOfHelheimItemRegistration.EnsureReady(); AddOrUpdate(trader, PeltOfHelheimItemRegistration.ItemDrop); }
        internal static void TryAddBerserkerCloak(Trader trader) { BerserkerCloakItemRegistration.EnsureReady(); AddOrUpdate(trader, BerserkerCloakItemRegistration.ItemDrop); }
        internal static void TryAddBerserkerHelmet(Trader trader) { BerserkerHelmetItemRegistration.EnsureReady(); AddOrUpdate(trader, BerserkerHelmetItemRegistration.ItemDrop); }
        internal static void TryAddDelayedDoomChest(Trader trader) { DelayedDoomItemRegistration.EnsureDelayedDoomChestReady(); AddOrUpdate(trader, DelayedDoomItemRegistration.DelayedDoomChestItemDrop); }
        internal static void TryAddPitKingChest(Trader trader) { PitKingItemRegistration.EnsurePitKingChestReady(); AddOrUpdate(trader, PitKingItemRegistration.PitKingChestItemDrop); }
        internal static void TryAddBerserkerAxe(Trader trader) { BerserkerItemRegistration.EnsureReady(); AddOrUpdate(trader, BerserkerItemRegistration.ItemDrop); }
        internal static void TryAddCestus(Trader trader) { CestusItemRegistration.EnsureCestusReady(); AddOrUpdate(trader, CestusItemRegistration.GritCestusItemDrop); }
        internal static void TryAddShadowCrossbow(Trader trader) { ShadowCrossbowItemRegistration.EnsureShadowCrossbowReady(); AddOrUpdate(trader, ShadowCrossbowItemRegistration.ShadowCrossbowItemDrop); }
        internal static void TryAddHelOath(Trader trader) { HelOathItemRegistration.EnsureHelOathReady(); AddOrUpdate(trader, HelOathItemRegistration.HelOathItemDrop); }

        /// <summary>
        /// Rows not added here keep their relative order and come first; added rows follow in the
        /// order of the catalog's shop table.
        /// </summary>
        internal static void RestoreOrder(Trader trader)
        {
            if (TradingCatalog.Current == null) return;
            var catalog = new List<string>(TradingCatalog.Current.Shop.Keys);
            List<Trader.TradeItem> ordered = trader.m_items
                .Select((item, index) => new { item, index, rank = IsOwned(item) ? catalog.IndexOf(item.m_prefab.name) : -1 })
                .OrderBy(row => row.rank).ThenBy(row => row.index)
                .Select(row => row.item).ToList();
            trader.m_items.Clear();
            trader.m_items.AddRange(ordered);
        }


        /// <summary>
        /// The catalog id is the prefab name. An existing row for the same prefab, the trader's own
        /// or one added earlier, is updated in place, so no item is listed twice.
        /// </summary>
        private static void AddOrUpdate(Trader trader, ItemDrop drop)
        {
            if (drop == null || TradingCatalog.Current == null ||
                !TradingCatalog.Current.Shop.TryGetValue(drop.name, out TradeSetting setting) || !setting.Enabled) return;
            Trader.TradeItem row = trader.m_items.Find(item => item?.m_prefab != null && item.m_prefab.name == drop.name);
            if (row == null)
            {
                row = new Trader.TradeItem();
                trader.m_items.Add(row);
                Owned.Add(row, Mark);
            }
            row.m_prefab = drop;
            row.m_price = setting.Price;
            row.m_stack = TradingCatalog.Stack(setting.Id, setting.Stack, drop.m_itemData.m_shared.m_maxStackSize);
            row.m_requiredGlobalKey = setting.RequiredKey;
        }
    }
}
