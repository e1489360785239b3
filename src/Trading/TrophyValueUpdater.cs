/*
 * Writes the sell table of trading.yml into the item prefabs: each listed prefab's shared value
 * becomes its configured price, which is what Haldor pays for one item (0 = he does not buy it).
 * Items that share the prefab's shared data follow at once. Nothing happens without a database or
 * a loaded table.
 */
using HaldorExpansion.Configuration;
using UnityEngine;

namespace HaldorExpansion.Trading
{
    internal static class TrophyValueUpdater
    {
        internal static void ApplyTrophyValues(ObjectDB database)
        {
            if (database == null || TradingCatalog.Current == null) return;
            foreach (TradeSetting setting in TradingCatalog.Current.Sell.Values)
            {
                GameObject prefab = database.GetItemPrefab(setting.Id);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null) drop.m_itemData.m_shared.m_value = setting.Price;
            }
        }
    }
}
