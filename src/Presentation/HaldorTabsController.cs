/*
 * Shows category tabs over the native store while it is open on Haldor and the trading UI is
 * enabled, and narrows Haldor's item list to the selected category. Sync, run directly or through
 * the per-frame Tick, creates or tears down the single view and falls back to the vanilla shop if
 * creation throws. Select and gamepad cycling change Category and refill the list through Refresh,
 * which clears the selected trade, invokes the store's FillList and resets the scroll now and
 * again on a later frame. GetVisibleItems supplies the filtered rows that ClampSelection and
 * ShopItemTooltip index into. Reset clears all of this static state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HaldorExpansion.Configuration;
using HaldorExpansion.Presentation;
using HaldorExpansion.Trading;
using UnityEngine;
using System.Reflection;
using UnityEngine.UI;

namespace HaldorExpansion.Presentation
{
// Coordinates pure filters, non-owning native category buttons, and the shared single-column list.
internal static class HaldorTabsController
{
    /// <summary>
    /// Private StoreGui members reached through Harmony reflection: the current trader, the
    /// selected trade and the list-building method.
    /// </summary>
    private static readonly FieldInfo TraderField = AccessTools.Field(typeof(StoreGui), "m_trader");
    private static readonly FieldInfo SelectedField = AccessTools.Field(typeof(StoreGui), "m_selectedItem");
    private static readonly MethodInfo FillList = AccessTools.Method(typeof(StoreGui), "FillList");
    /// <summary>
    /// The only tab view; its Gui property identifies the store it is bound to, and the other
    /// methods compare against it.
    /// </summary>
    private static HaldorTabsView view;
    /// <summary>
    /// Store whose view creation threw; Sync does not retry for it until Reset clears this.
    /// </summary>
    private static StoreGui failedGui;
    /// <summary>
    /// Last seen configuration state, compared on every Sync to detect configuration changes.
    /// </summary>
    private static int lastState = -1;
    /// <summary>
    /// A second scroll reset waits here until Tick runs on a frame later than pendingScrollFrame.
    /// </summary>
    private static StoreGui pendingScrollGui;
    private static int pendingScrollFrame;
    /// <summary>
    /// Cached ScrollRect driven by the list scrollbar, valid only while scrollRectGui matches the
    /// store.
    /// </summary>
    private static StoreGui scrollRectGui;
    private static ScrollRect linkedScrollRect;

    internal static ShopCategory Category { get; private set; }

    /// <summary>
    /// Requires the view to be bound to this exact store, the panel to be open and the trader to be
    /// Haldor; unlike Sync it does not check TradingUiConfiguration.Enabled.
    /// </summary>
    internal static bool Applies(StoreGui gui)
    {
        return view != null && view.Gui == gui && gui != null && gui.m_rootPanel.activeSelf &&
               HaldorShopUpdater.IsHaldor(TraderField.GetValue(gui) as Trader);
    }

    // A hidden selected definition produces a disabled/empty shop rather than falling back
    // to its first visible member, preventing unintended Haldor purchases.
    internal static void Sync(StoreGui gui, bool listAlreadyFilled = false)
    {
        int state = TradingUiConfiguration.State;
        bool tradingStateChanged = state != lastState;
        lastState = state;
        // A category that configuration has since disabled falls back to All.
        if (!TradingUiConfiguration.IsCategoryEnabled(Category))
        {
            Category = ShopCategory.All;
        }

        bool shouldShow = TradingUiConfiguration.Enabled && gui != null &&
            gui.m_rootPanel.activeSelf && HaldorShopUpdater.IsHaldor(TraderField.GetValue(gui) as Trader);
        // A view that should no longer show, or that belongs to another store, is torn down, and a
        // still-open panel is refilled so it stops showing the old filter.
        if (view != null && (!shouldShow || view.Gui != gui))
        {
            Reset();
            if (gui != null && gui.m_rootPanel.activeSelf)
            {
                Refresh(gui);
            }
        }

        // Nothing more is built when tabs should not show, a view already exists, or creation
        // already failed for this store.
        if (!shouldShow || view != null || failedGui == gui)
        {
            // Even without building a view, a configuration change refills an open Haldor store;
            // view may be null here, hence the null-conditional call.
            if (tradingStateChanged && IsHaldorGui(gui))
            {
                // Reconcile selected tab against the effective model (e.g. hidden tools/armor).
                view?.Select(Category);
                Refresh(gui);
            }

            return;
        }

        try
        {
            view = HaldorTabsView.Create(gui);
            Category = ShopCategory.All;
            view.Select(Category);
            // Callers that have just filled the list skip the extra FillList and only reset the
            // scroll.
            if (listAlreadyFilled)
            {
                ResetScrollAfterRefresh(gui);
            }
            else
            {
                Refresh(gui);
            }
        }
        catch (Exception error)
        {
            // Reset runs before failedGui is set, because Reset also clears failedGui.
            Reset();
            failedGui = gui;
            HaldorExpansionPlugin.Log?.LogWarning(
                "[HaldorExpansion] Haldor tabs unavailable; using original shop. " + error);
        }
    }

    internal static void Tick(StoreGui gui)
    {
        // Sync runs first so the checks below see the current view.
        Sync(gui);
        if (!Applies(gui))
        {
            return;
        }

        // Deferred scroll reset: a list filled on frame 100 gets its second reset on the first
        // Tick at frame 101 or later.
        if (pendingScrollGui == gui && Time.frameCount > pendingScrollFrame)
        {
            pendingScrollGui = null;
            ResetListScroll(gui);
        }

        view.UpdateLayout();

        // Gamepad tab buttons move one category back or forward.
        if (ZInput.GetButtonDown("JoyTabLeft"))
        {
            view.Cycle(Category, -1);
        }
        else if (ZInput.GetButtonDown("JoyTabRight"))
        {
            view.Cycle(Category, 1);
        }
    }

    internal static void Select(ShopCategory category)
    {
        // Ignored with no view, for the category already shown, or for a disabled category, so
        // nothing is refilled needlessly.
        if (view == null || Category == category || !TradingUiConfiguration.IsCategoryEnabled(category))
        {
            return;
        }

        Category = category;
        view.Select(category);
        Refresh(view.Gui);
    }

    private static void Refresh(StoreGui gui)
    {
        // The selected trade is rebuilt too; keeping its old object can select the wrong
        // item or crash when vanilla lays out the status effect tooltip. Reset its scroll too,
        // because the populated list's scroll rectangle is a separate sibling.
        SelectedField.SetValue(gui, null);
        FillList.Invoke(gui, null);
        ResetScrollAfterRefresh(gui);
    }

    private static void ResetScrollAfterRefresh(StoreGui gui)
    {
        // Resets immediately, then schedules one more reset for Tick only when the view is bound
        // to this store.
        ResetListScroll(gui);
        if (view != null && view.Gui == gui)
        {
            pendingScrollGui = gui;
            pendingScrollFrame = Time.frameCount;
        }
    }

    private static void ResetListScroll(StoreGui gui)
    {
        if (gui == null || gui.m_listScroll == null)
        {
            return;
        }

        // The scrollbar is reset even without a view; the ScrollRect search below needs a bound
        // view.
        gui.m_listScroll.value = 1f;
        if (view == null || view.Gui != gui)
        {
            return;
        }

        // The search runs once per store and includes inactive children; a null result is cached
        // too, so it is not repeated until the store changes or Reset runs.
        if (scrollRectGui != gui)
        {
            scrollRectGui = gui;
            linkedScrollRect = null;
            ScrollRect[] rects = gui.GetComponentsInChildren<ScrollRect>(true);
            for (int i = 0; i < rects.Length; i++)
            {
                if (rects[i] != null && rects[i].verticalScrollbar == gui.m_listScroll &&
                    rects[i].vertical)
                {
                    linkedScrollRect = rects[i];
                    break;
                }
            }
        }

        if (linkedScrollRect == null)
        {
            return;
        }

        // StopMovement drops leftover inertia so it cannot carry the list away from position 1,
        // the top of a ScrollRect.
        linkedScrollRect.StopMovement();
        linkedScrollRect.verticalNormalizedPosition = 1f;
    }

    internal static List<Trader.TradeItem> GetVisibleItems(Trader trader)
    {
        // Non-Haldor traders get their available items unfiltered.
        var items = trader.GetAvailableItems();
        if (!HaldorShopUpdater.IsHaldor(trader))
        {
            return items;
        }

        // For Haldor, even this render's private source/count is ignored outside an
        // already-open native Store. Owned/deleted rows therefore cannot leak into any
        // hover, selection, buy, or sell index handling as if they were vanilla offers.
        bool native = Applies(StoreGui.instance) &&
            (Trader)TraderField.GetValue(StoreGui.instance) == trader;
        // When HideItems is on, disabled categories are passed as a predicate; otherwise null is
        // passed.
        return ShopCategoryFilter.Filter(items, native ? Category : ShopCategory.All, Classify,
            TradingUiConfiguration.HideItems ? (Func<ShopCategory, bool>)TradingUiConfiguration.IsCategoryEnabled : null);
    }

    /// <summary>
    /// A configured custom category wins; otherwise classification uses the item type name, prefab
    /// name and shared name, passing nulls when the item, prefab or data is missing.
    /// </summary>
    private static ShopCategory Classify(Trader.TradeItem item)
    {
        if (CustomShopItems.TryGetCategory(item, out ShopCategory configured)) return configured;
        ItemDrop.ItemData.SharedData data = item != null && item.m_prefab != null ?
            item.m_prefab.m_itemData?.m_shared : null;
        return ShopCategoryFilter.Classify(data?.m_itemType.ToString(),
            item != null && item.m_prefab != null ? item.m_prefab.name : null,
            data?.m_name);
    }

    private static bool IsHaldorGui(StoreGui gui)
    {
        return gui != null && gui.m_rootPanel.activeSelf &&
               HaldorShopUpdater.IsHaldor(TraderField.GetValue(gui) as Trader);
    }

    /// <summary>
    /// Keeps the native selection index within the count of rows GetVisibleItems returns for this
    /// trader, so it never points past the filtered list.
    /// </summary>
    internal static void ClampSelection(StoreGui gui, ref int index)
    {
        if (!IsHaldorGui(gui))
        {
            return;
        }

        Trader trader = TraderField.GetValue(gui) as Trader;
        index = ShopCategoryFilter.ClampSelection(index, GetVisibleItems(trader).Count);
    }

    // Stale native rows must not outlive sold/hidden state or tool/tier/armor response.
    internal static void Reset()
    {
        // Clears all static state, failedGui included, so a later Sync may build a view again; the
        // view is detached from the field before Dispose runs.
        pendingScrollGui = null;
        scrollRectGui = null;
        linkedScrollRect = null;
        HaldorTabsView instance = view;
        view = null;
        Category = ShopCategory.All;
        failedGui = null;
        instance?.Dispose();
    }
}
}
