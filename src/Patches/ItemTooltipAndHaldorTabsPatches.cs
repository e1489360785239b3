/*
 * Extends item tooltips and the trader's store window. The GetTooltip postfix moves an item's lore
 * text to the end and inserts awakened text before it. The UITooltip patches drive
 * ItemTooltipController through hover, text update, late update and hide. The controller's current
 * view then decides whether screen clamping is skipped for its panel and whether mouse-wheel input
 * scrolls it. For the store, a transpiler swaps Trader.GetAvailableItems for
 * HaldorTabsController.GetVisibleItems in three StoreGui methods. The remaining patches keep the
 * tab controller synced, ticked, clamped and reset alongside the window.
 */
using HarmonyLib;
using HaldorExpansion.Features.Awakened;
using HaldorExpansion.Presentation;
using HaldorExpansion.Trading;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HaldorExpansion.Patches;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[]
{
    typeof(ItemDrop.ItemData),
    typeof(int),
    typeof(bool),
    typeof(float),
    typeof(int),
    typeof(bool)
})]
internal static class ItemTooltipLorePatch
{
    // When the sixth argument is true, or the item data or localization is missing, the game's
    // tooltip is returned unchanged.
    private static void Postfix(ItemDrop.ItemData __0, int __1, bool __5, ref string __result)
    {
        if (__5 || __0?.m_shared == null || Localization.instance == null)
        {
            return;
        }

        string raw = ShopLoreCatalog.ForItem(__0.m_shared.m_name);
        string lore = raw == null ? null : Localization.instance.Localize(raw);
        string description = __0.m_shared.m_description;
        // Lore is only moved when the item has a description; both the raw key and its localized
        // form are passed to MoveToEnd.
        if (lore != null && !string.IsNullOrEmpty(description))
        {
            __result = ItemLoreTooltip.MoveToEnd(
                __result, description, Localization.instance.Localize(description), lore);
        }

        // This insertion runs even when lore is null, so awakened text is added to items that have
        // no lore entry.
        __result = AwakenedDescriptions.InsertBeforeLore(
            __result, AwakenedDescriptions.ForItem(__0, __1), lore);
    }
}

[HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
internal static class ItemTooltipHoverPatch
{
    private static void Prefix(UITooltip __instance)
    {
        // Clearing the controller before each hover keeps a view from the previous tooltip from
        // being reused.
        ItemTooltipController.Reset();
        ShopItemTooltip.Prepare(__instance);
    }

    private static void Postfix(
        UITooltip __instance, UITooltip ___m_current, GameObject ___m_tooltip)
    {
        // Only the tooltip the game marks as current gets a view attached; other UITooltip
        // instances are ignored.
        if (__instance == ___m_current)
        {
            ItemTooltipController.Attach(__instance, ___m_tooltip);
        }
    }
}

[HarmonyPatch(typeof(UITooltip), "UpdateTextElements")]
internal static class ItemTooltipTextPatch
{
    private static void Postfix(
        UITooltip __instance, UITooltip ___m_current, GameObject ___m_tooltip)
    {
        if (__instance == ___m_current)
        {
            ItemTooltipController.Refresh(__instance, ___m_tooltip);
        }
    }
}

[HarmonyPatch(typeof(UITooltip), nameof(UITooltip.LateUpdate))]
internal static class ItemTooltipUpdatePatch
{
    private static void Postfix(
        UITooltip __instance, UITooltip ___m_current, GameObject ___m_tooltip)
    {
        if (__instance == ___m_current)
        {
            ItemTooltipController.Tick(__instance, ___m_tooltip);
        }
    }
}

[HarmonyPatch(typeof(UITooltip), nameof(UITooltip.HideTooltip))]
internal static class ItemTooltipHidePatch
{
    private static void Prefix()
    {
        ItemTooltipController.Reset();
    }
}

[HarmonyPatch(typeof(Utils), nameof(Utils.ClampUIToScreen))]
internal static class ItemTooltipClampPatch
{
    /// <summary>
    /// Returning false skips the game's clamp, but only for the panel owned by the live
    /// long-tooltip view while the feature is enabled. Every other rect is clamped as usual.
    /// </summary>
    private static bool Prefix(RectTransform transform)
    {
        LongItemTooltipView view = ItemTooltipController.Current;
        return !ItemTooltipController.Enabled ||
               view == null ||
               !view.Alive ||
               view.OriginalPanel != transform;
    }
}

[HarmonyPatch(typeof(ScrollRect), nameof(ScrollRect.OnScroll))]
internal static class ItemTooltipScrollPatch
{
    /// <summary>
    /// Wheel input over the view's owner, inside a scroll rect that contains it, is sent to the
    /// view and consumed. Any other scroll falls through to ScrollRect.OnScroll.
    /// </summary>
    private static bool Prefix(ScrollRect __instance, PointerEventData __0)
    {
        LongItemTooltipView view = ItemTooltipController.Current;
        if (!ItemTooltipController.Enabled ||
            view == null ||
            !view.HasScroll ||
            __0 == null ||
            !view.Owner.transform.IsChildOf(__instance.transform) ||
            !view.PointerOnOwner(__0.position))
        {
            return true;
        }

        view.Wheel(__0.scrollDelta.y);
        __0.Use();
        return false;
    }
}

[HarmonyPatch]
internal static class HaldorTabsListPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(StoreGui), nameof(StoreGui.FillList));
        yield return AccessTools.Method(typeof(StoreGui), nameof(StoreGui.SelectItem));
        yield return AccessTools.Method(typeof(StoreGui), nameof(StoreGui.GetSelectedItemIndex));
    }

    /// <summary>
    /// Each target method must contain exactly one call to GetAvailableItems. Zero or several
    /// matches throw, so the patch fails instead of leaving the tab list partly rewired.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo original = AccessTools.Method(typeof(Trader), nameof(Trader.GetAvailableItems));
        MethodInfo replacement = AccessTools.Method(
            typeof(HaldorTabsController), nameof(HaldorTabsController.GetVisibleItems));
        int replaced = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(original))
            {
                // Call replaces a possible callvirt because the replacement is static; the trader
                // reference already on the stack becomes its first argument.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replaced++;
            }

            yield return instruction;
        }

        if (replaced != 1)
        {
            throw new InvalidOperationException(
                "Unexpected StoreGui item-list contract for Haldor tabs.");
        }
    }
}

[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
internal static class HaldorTabsShowPatch
{
    private static void Postfix(StoreGui __instance)
    {
        // Tabs are synced once the store window has been shown.
        HaldorTabsController.Sync(__instance, true);
    }
}

[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Update))]
internal static class HaldorTabsUpdatePatch
{
    private static void Prefix(StoreGui __instance)
    {
        HaldorTabsController.Tick(__instance);
    }
}

[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.SelectItem))]
internal static class HaldorTabsSelectionPatch
{
    /// <summary>
    /// The requested index is clamped by reference before SelectItem reads it, since indexes now
    /// refer to the tab-filtered list.
    /// </summary>
    private static void Prefix(StoreGui __instance, ref int __0)
    {
        HaldorTabsController.ClampSelection(__instance, ref __0);
    }
}

[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Hide))]
internal static class HaldorTabsHidePatch
{
    private static void Postfix()
    {
        // Reset runs on hide and again on destroy, so tab state never outlives the window.
        HaldorTabsController.Reset();
    }
}

[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.OnDestroy))]
internal static class HaldorTabsDestroyPatch
{
    private static void Prefix()
    {
        HaldorTabsController.Reset();
    }
}
