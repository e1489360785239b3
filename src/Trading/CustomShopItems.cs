/*
 * Keeps configured extra items in the Haldor trader's shop list and rebuilds them on every
 * refresh, leaving entries from the game or other mods alone. Apply copies the configuration.
 * Refresh strips every entry this class added, then adds one entry for each enabled setting that
 * passes the built-in, existing-entry and prefab checks. A weak table marks the added entries, and
 * removal, reuse and category lookup all recognise them through it. RemoveOwnedForRefresh parks
 * the removed entries per trader, so the next Refresh for that trader can update the same
 * TradeItem objects instead of creating new ones.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HaldorExpansion.Configuration;
using UnityEngine;

namespace HaldorExpansion.Trading
{
    internal static class CustomShopItems
    {
        /// <summary>
        /// Marks a TradeItem as added here and holds the setting id it came from and its configured
        /// category string.
        /// </summary>
        private sealed class OwnedEntry
        {
            internal string Id;
            internal string Category;
        }

        /// <summary>
        /// Keyed by TradeItem instance rather than by prefab, so marks never keep a discarded item
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Trader.TradeItem, OwnedEntry> Owned =
            new ConditionalWeakTable<Trader.TradeItem, OwnedEntry>();

        /// <summary>
        /// Holds the removed items that RemoveOwnedForRefresh parks for a trader until that
        /// trader's next Refresh takes them through TakeBuffers.
        /// </summary>
        private static readonly ConditionalWeakTable<Trader, RefreshBuffers> Pending =
            new ConditionalWeakTable<Trader, RefreshBuffers>();

        private static readonly List<CustomTradeSetting> Settings = new List<CustomTradeSetting>();
        /// <summary>
        /// Setting ids already warned about; Apply clears it, and so does Refresh whenever
        /// ObjectDB.instance is a different object, so each problem is logged once per
        /// configuration and database.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// One cleared buffer set kept for reuse, so most refreshes allocate nothing; any other set
        /// released at the same time is left to the garbage collector.
        /// </summary>
        private static RefreshBuffers spareBuffers;
        private static ObjectDB warningDatabase;
        /// <summary>
        /// When false, Refresh still removes earlier entries but adds none.
        /// </summary>
        private static bool enabled = true;

        internal static void SetEnabled(bool value) { enabled = value; }

        /// <summary>
        /// Replaces all settings; a null document leaves none, so the next Refresh only removes. A
        /// null RequiredKey becomes empty and a null Category becomes Auto, which TryGetCategory
        /// does not map to a category.
        /// </summary>
        internal static void Apply(CustomTradingDocument document)
        {
            Settings.Clear();
            Warned.Clear();
            if (document == null) return;
            foreach (CustomTradeSetting setting in document.Sells.Values)
            {
                if (setting == null || string.IsNullOrEmpty(setting.Id)) continue;
                Settings.Add(new CustomTradeSetting
                {
                    Id = setting.Id,
                    Price = setting.Price,
                    Amount = setting.Amount,
                    Enabled = setting.Enabled,
                    RequiredKey = setting.RequiredKey ?? string.Empty,
                    Category = setting.Category ?? "Auto"
                });
            }
        }

        /// <summary>
        /// Removes the same entries Refresh would, but keeps them: the buffers are parked for this
        /// trader only when at least one owned item was found, otherwise they return to the spare
        /// slot.
        /// </summary>
        internal static void RemoveOwnedForRefresh(Trader trader)
        {
            if (trader == null) return;
            // Taking the buffers first also pulls any earlier parked set out of Pending, so its
            // items carry over and the RemoveOwned call below cannot release the set in use.
            RefreshBuffers buffers = TakeBuffers(trader);
            try
            {
                CollectReusable(trader, buffers);
                RemoveOwned(trader);
                if (buffers.Reusable.Count != 0)
                {
                    // TakeBuffers already removed this trader's entry, so Add meets no existing
                    // key; setting the local to null keeps the finally block from releasing the
                    // parked set.
                    Pending.Add(trader, buffers);
                    buffers = null;
                }
            }
            finally
            {
                if (buffers != null) ReleaseBuffers(buffers);
            }
        }

        /// <summary>
        /// Prefers this trader's parked set, which still holds its Reusable items, then the spare,
        /// then a new set.
        /// </summary>
        private static RefreshBuffers TakeBuffers(Trader trader)
        {
            RefreshBuffers pending;
            if (Pending.TryGetValue(trader, out pending))
            {
                Pending.Remove(trader);
                return pending;
            }
            RefreshBuffers buffers = spareBuffers;
            spareBuffers = null;
            return buffers ?? new RefreshBuffers();
        }

        private static void ReleaseBuffers(RefreshBuffers buffers)
        {
            buffers.Reusable.Clear();
            buffers.ExistingIds.Clear();
            buffers.ExistingPrefabs.Clear();
            if (spareBuffers == null) spareBuffers = buffers;
        }

        /// <summary>
        /// Indexes owned items by setting id; when two owned items share an id, the later one in
        /// the list wins.
        /// </summary>
        private static void CollectReusable(Trader trader, RefreshBuffers buffers)
        {
            if (trader.m_items == null) return;
            foreach (Trader.TradeItem item in trader.m_items)
            {
                OwnedEntry owner;
                if (item != null && Owned.TryGetValue(item, out owner) && !string.IsNullOrEmpty(owner.Id))
                {
                    buffers.Reusable[owner.Id] = new ReusableEntry { Item = item, Owner = owner };
                }
            }
        }

        /// <summary>
        /// Drops this class's items and their marks while keeping every other item in its order. It
        /// also releases any set parked for the trader, so calling it on its own gives up reuse.
        /// </summary>
        internal static void RemoveOwned(Trader trader)
        {
            if (trader == null) return;
            RefreshBuffers pending;
            if (Pending.TryGetValue(trader, out pending))
            {
                Pending.Remove(trader);
                ReleaseBuffers(pending);
            }
            if (trader.m_items == null) return;
            // Compacts from the back: kept items shift toward the end and the freed prefix is cut
            // once. For [A, o1, B, o2] with o owned, B moves to index 3, A moves to index 2, write
            // ends at 2, and removing the first two leaves [A, B].
            int write = trader.m_items.Count;
            for (int read = write - 1; read >= 0; read--)
            {
                Trader.TradeItem item = trader.m_items[read];
                OwnedEntry owner;
                if (item != null && Owned.TryGetValue(item, out owner))
                {
                    Owned.Remove(item);
                    continue;
                }
                write--;
                if (write != read) trader.m_items[write] = item;
            }
            if (write != 0) trader.m_items.RemoveRange(0, write);
        }

        /// <summary>
        /// Removing the old entries first lets setting changes take effect and stops duplicates
        /// from building up. A removed item is reused when its setting id still resolves to the
        /// same prefab.
        /// </summary>
        internal static void Refresh(Trader trader)
        {
            if (!HaldorShopUpdater.IsHaldor(trader) || trader.m_items == null) return;
            RefreshBuffers buffers = TakeBuffers(trader);
            try
            {
                CollectReusable(trader, buffers);
                RemoveOwned(trader);
                // Returning here still runs the finally block, so with the feature off or nothing
                // configured the removed items are discarded.
                if (!enabled || Settings.Count == 0) return;
                ObjectDB objectDatabase = ObjectDB.instance;
                if (objectDatabase == null) return;
                // A new ObjectDB instance resets the warnings, so each problem is reported again
                // against that database.
                if (!ReferenceEquals(warningDatabase, objectDatabase))
                {
                    warningDatabase = objectDatabase;
                    Warned.Clear();
                }
                HashSet<string> existingIds = buffers.ExistingIds;
                HashSet<ItemDrop> existingPrefabs = buffers.ExistingPrefabs;
                // Only items left after removal are recorded here, which are the ones from the
                // game or other mods; they decide which settings are skipped.
                foreach (Trader.TradeItem existing in trader.m_items)
                {
                    if (existing == null || existing.m_prefab == null) continue;
                    existingIds.Add(existing.m_prefab.name);
                    existingPrefabs.Add(existing.m_prefab);
                }

                foreach (CustomTradeSetting setting in Settings)
                {
                    if (!setting.Enabled) continue;
                    // Ids in the default shop table or the idol catalog are never added here,
                    // whatever the setting says.
                    if (IsBuiltIn(setting.Id))
                    {
                        WarnBuiltIn(setting.Id);
                        continue;
                    }
                    if (existingIds.Contains(setting.Id))
                    {
                        WarnExisting(setting.Id);
                        continue;
                    }
                    // The setting id is used as an ObjectDB prefab name; a failed lookup is warned
                    // once and the setting is skipped for this refresh.
                    GameObject found = objectDatabase.GetItemPrefab(setting.Id);
                    if (found == null) { Warn(setting.Id, "Prefab not found; custom shop entry skipped: " + setting.Id); continue; }
                    ItemDrop drop = found.GetComponent<ItemDrop>();
                    if (drop == null) { Warn(setting.Id, "ItemDrop missing on prefab; custom shop entry skipped: " + setting.Id); continue; }
                    // Checked again against the resolved prefab's own name and instance, which
                    // catches a match the raw id check missed.
                    if (IsBuiltIn(drop.name)) { WarnBuiltIn(setting.Id); continue; }
                    if (existingIds.Contains(drop.name) || existingPrefabs.Contains(drop))
                    {
                        WarnExisting(setting.Id);
                        continue;
                    }
                    ItemDrop.ItemData.SharedData shared = drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                    if (shared == null) { Warn(setting.Id, "ItemDrop has missing item data or shared data; custom shop entry skipped: " + setting.Id); continue; }
                    // A stack size of zero or less counts as 1, so the clamp below always has an
                    // upper bound of at least 1.
                    int maxStack = Math.Max(1, shared.m_maxStackSize);
                    Trader.TradeItem trade;
                    OwnedEntry owner;
                    ReusableEntry reusable;
                    // Reuse needs both the same setting id and the same prefab object; otherwise a
                    // new TradeItem is built, and the old one is dropped along with the buffers.
                    if (buffers.Reusable.TryGetValue(setting.Id, out reusable) && ReferenceEquals(reusable.Item.m_prefab, drop))
                    {
                        trade = reusable.Item;
                        owner = reusable.Owner;
                        owner.Category = setting.Category;
                        trade.m_price = setting.Price;
                        // Amount is clamped to the range 1..maxStack: Amount 50 with a stack limit
                        // of 20 gives 20, and Amount 0 gives 1.
                        trade.m_stack = Math.Max(1, Math.Min(setting.Amount, maxStack));
                        trade.m_requiredGlobalKey = setting.RequiredKey;
                        trade.m_name = shared.m_name ?? string.Empty;
                        trade.m_tooltip = ShopLoreCatalog.DescriptionFor(shared);
                    }
                    else
                    {
                    owner = new OwnedEntry { Id = setting.Id, Category = setting.Category };
                    trade = new Trader.TradeItem
                    {
                        m_prefab = drop,
                        m_price = setting.Price,
                        m_stack = Math.Max(1, Math.Min(setting.Amount, maxStack)),
                        m_requiredGlobalKey = setting.RequiredKey,
                        m_levelUpEffect = false,
                        m_buyPlayerEffects = new EffectList(),
                        m_icon = null,
                        m_name = shared.m_name ?? string.Empty,
                        m_tooltip = ShopLoreCatalog.DescriptionFor(shared),
                        m_buyKey = string.Empty,
                        m_incrementKey = string.Empty,
                        m_incrementAmount = 0
                    };
                    }
                    // Recording the prefab makes a later setting that resolves to the same item
                    // count as existing, so it is not added twice.
                    trader.m_items.Add(trade);
                    existingIds.Add(drop.name);
                    existingPrefabs.Add(drop);
                    // A reused item lost its mark in RemoveOwned, so this Add meets no existing
                    // key.
                    Owned.Add(trade, owner);
                }
            }
            finally { ReleaseBuffers(buffers); }
        }

        /// <summary>
        /// Reports a category only for items this class added. Auto, an unknown string or a
        /// differently cased name returns false and leaves the category at All.
        /// </summary>
        internal static bool TryGetCategory(Trader.TradeItem item, out ShopCategory category)
        {
            category = ShopCategory.All;
            OwnedEntry owner;
            if (item == null || !Owned.TryGetValue(item, out owner)) return false;
            switch (owner.Category)
            {
                case "Equipment": category = ShopCategory.Equipment; return true;
                case "Wood": category = ShopCategory.Wood; return true;
                case "Metals": category = ShopCategory.Metals; return true;
                case "Resources": category = ShopCategory.Resources; return true;
                case "Idols": category = ShopCategory.Other; return true;
                case "Other": category = ShopCategory.Other; return true;
                default: return false;
            }
        }

        private static bool IsBuiltIn(string id)
        {
            return id != null && (TradingCatalog.Defaults.Shop.ContainsKey(id) || HaldorIdolCatalog.IsIdol(id));
        }

        private static void WarnBuiltIn(string id)
        {
            Warn(id, "Custom shop entry conflicts with a built-in item: " + id + ". Configure it in trading.yml instead.");
        }

        private static void WarnExisting(string id)
        {
            Warn(id, "Custom shop entry already belongs to Haldor or another mod; existing entry preserved: " + id);
        }

        /// <summary>
        /// Logs at most once per id until Warned is cleared; nothing is logged while the plugin log
        /// is null.
        /// </summary>
        private static void Warn(string id, string message)
        {
            if (Warned.Add(id)) HaldorExpansionPlugin.Log?.LogWarning("[HaldorExpansion] " + message);
        }
        private struct ReusableEntry
        {
            internal Trader.TradeItem Item;
            internal OwnedEntry Owner;
        }
        /// <summary>
        /// Scratch collections for one refresh, grouped so a single set can move between Pending,
        /// the spare slot and a running refresh.
        /// </summary>
        private sealed class RefreshBuffers
        {
            internal readonly Dictionary<string, ReusableEntry> Reusable = new Dictionary<string, ReusableEntry>(StringComparer.Ordinal);
            internal readonly HashSet<string> ExistingIds = new HashSet<string>(StringComparer.Ordinal);
            internal readonly HashSet<ItemDrop> ExistingPrefabs = new HashSet<ItemDrop>();
        }
    }
}
