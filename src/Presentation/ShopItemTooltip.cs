/*
 * Replaces the tooltip text of owned items in Haldor's open store. Prepare finds the tooltip's row
 * in the store's private row list and reads the item at the same index from
 * HaldorTabsController.GetVisibleItems, so both lists must share their order. Non-Haldor stores,
 * unknown rows and items that are not owned or have no shared data keep the native tooltip. The
 * preparing flag blocks re-entry while tooltip.Set runs, and any exception is logged instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HaldorExpansion.Trading;
using UnityEngine;

namespace HaldorExpansion.Presentation;

// The native trading tooltip recomputes the icon/selectable list from Trader, which omits
// the owned items. Rebuild only this already-displayed cell from the same owned-only data
// as the price label and the list shifted by tabs.
internal static class ShopItemTooltip
{
    private static readonly FieldInfo TraderField = AccessTools.Field(typeof(StoreGui), "m_trader");
    private static readonly FieldInfo RowsField = AccessTools.Field(typeof(StoreGui), "m_itemList");

    /// <summary>
    /// Set only inside the try block and always cleared in finally.
    /// </summary>
    private static bool preparing;

    internal static void Prepare(UITooltip tooltip)
    {
        StoreGui gui = StoreGui.instance;
        if (preparing || tooltip == null || gui == null || !gui.m_rootPanel.activeSelf ||
            !tooltip.transform.IsChildOf(gui.m_listRoot))
        {
            return;
        }

        Trader trader = TraderField.GetValue(gui) as Trader;
        if (!HaldorShopUpdater.IsHaldor(trader))
        {
            return;
        }

        List<GameObject> rows = RowsField.GetValue(gui) as List<GameObject>;
        // The index is valid only because rows are built in the same order as the visible items.
        int index = rows == null ? -1 : rows.IndexOf(tooltip.gameObject);
        if (index < 0)
        {
            return;
        }

        var items = HaldorTabsController.GetVisibleItems(trader);
        if (index >= items.Count)
        {
            return;
        }

        Trader.TradeItem trade = items[index];
        if (!HaldorShopUpdater.IsOwned(trade) || trade.m_prefab == null)
        {
            return;
        }

        var data = trade.m_prefab.m_itemData;
        if (data?.m_shared == null)
        {
            return;
        }

        try
        {
            preparing = true;
            string lore = ShopLoreCatalog.ForItem(data.m_shared.m_name);
            // Localized lore is used when the catalog has an entry and localization exists;
            // otherwise the item's own tooltip for the trade's stack size is used.
            string text = lore != null && Localization.instance != null
                ? Localization.instance.Localize(lore)
                : data.GetTooltip(trade.m_stack);
            // The Brisingamen lore gets its effect line appended, formatted with the carry weight
            // for the item's quality in invariant culture.
            if (lore != null && Localization.instance != null && data.m_shared.m_name == Features.Brisingamen.BrisingamenIds.ItemKey)
            {
                text += "\n\n" + string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    Localization.instance.Localize(Features.Brisingamen.BrisingamenIds.EffectDescriptionKey),
                    Features.Upgrades.ItemUpgradeBalance.CarryWeight(data.m_quality));
            }

            tooltip.Set(data.m_shared.m_name, text, gui.m_tooltipAnchor, Vector2.zero);
        }
        catch (Exception error)
        {
            HaldorExpansionPlugin.Log?.LogWarning(
                "[HaldorExpansion] Full shop tooltip unavailable: " + error.Message);
        }
        finally
        {
            preparing = false;
        }
    }
}
