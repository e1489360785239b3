/*
 * A cheat console command that sets the quality of one Forge-supported item in the local player's
 * inventory. Run validates the number, picks a single target (by name filter or from the current
 * weapon and equipped items), writes m_quality, and then calls Inventory.Changed through
 * reflection. If that write or call throws, the old quality is restored.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Reflection;

namespace HaldorExpansion.Features.Upgrades;

internal sealed class QualityTestCommand : ConsoleCommand
{
    private const int MaxTestQuality = 1000;
    /// <summary>
    /// Resolved by reflection to the (bool, bool) overload. Run refuses to change anything when
    /// this lookup is null.
    /// </summary>
    private static readonly MethodInfo InventoryChanged = AccessTools.Method(
        typeof(Inventory), nameof(Inventory.Changed), new[] { typeof(bool), typeof(bool) });

    public override string Name => "he_setquality";
    public override string Help =>
        "[HE TEST] he_setquality <1..1000> [unique prefab/item name]; " +
        "sets one Forge-supported inventory item's quality.";
    public override bool IsCheat => true;

    internal static void Register()
    {
        CommandManager.Instance.AddConsoleCommand(new QualityTestCommand());
    }

    public override void Run(string[] args, Terminal terminal)
    {
        // Missing, non-numeric or out-of-range input prints the help text instead: "0" and "1001"
        // are rejected, while "1" and "1000" are accepted.
        if (args == null || args.Length < 1 || !int.TryParse(args[0], out int desired) ||
            desired < 1 || desired > MaxTestQuality)
        {
            terminal?.AddString(Help);
            return;
        }

        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            terminal?.AddString("[HE Test] Enter a world with a living character first.");
            return;
        }

        Inventory inventory = player.GetInventory();
        if (inventory == null || InventoryChanged == null)
        {
            terminal?.AddString("[HE Test] Inventory update is unavailable; no item was changed.");
            return;
        }

        // All words after the number are joined with single spaces and trimmed, so a two-word name
        // typed as two arguments can still match. A null filter means no name was given.
        string filter = args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1).Trim() : null;
        ItemDrop.ItemData target = null;
        int matches = 0;
        var items = inventory.GetAllItems();
        if (items == null)
        {
            return;
        }

        // Exact matching on the prefab, shared or display name runs first. The substring pass runs
        // only when nothing matched exactly, so a unique full name wins even if it is part of
        // other names.
        if (!string.IsNullOrEmpty(filter))
        {
            foreach (var item in items)
            {
                if (UpgradeRecipes.IsSupported(item) && Matches(item, filter, true))
                {
                    target = item;
                    matches++;
                }
            }

            if (matches == 0)
            {
                foreach (var item in items)
                {
                    if (UpgradeRecipes.IsSupported(item) && Matches(item, filter, false))
                    {
                        target = item;
                        matches++;
                    }
                }
            }
        }
        else
        {
            // With no filter, the current weapon wins when it is in the inventory and supported.
            // Otherwise equipped supported items are counted, and then, if none are equipped,
            // every supported item.
            var currentWeapon = player.GetCurrentWeapon();
            if (inventory.ContainsItem(currentWeapon) && UpgradeRecipes.IsSupported(currentWeapon))
            {
                target = currentWeapon;
                matches = 1;
            }
            else
            {
                foreach (var item in items)
                {
                    if (UpgradeRecipes.IsSupported(item) && item.m_equipped)
                    {
                        target = item;
                        matches++;
                    }
                }

                if (matches == 0)
                {
                    foreach (var item in items)
                    {
                        if (UpgradeRecipes.IsSupported(item))
                        {
                            target = item;
                            matches++;
                        }
                    }
                }
            }
        }

        // Exactly one candidate is required. target holds the last match seen, so with two or more
        // matches nothing is changed.
        if (matches != 1 || target == null)
        {
            terminal?.AddString(matches == 0
                ? "[HE Test] No matching Forge-supported artifact in your inventory."
                : "[HE Test] Multiple artifacts match; specify a unique prefab or item name.");
            terminal?.AddString("[HE Test] Example: he_setquality 10 BrisingamenRing");
            return;
        }

        int original = target.m_quality;
        // Asking for the quality the item already has only reports it and skips the Changed call.
        if (original == desired)
        {
            terminal?.AddString($"[HE Test] {DisplayName(target)} is already quality {desired}.");
            return;
        }

        try
        {
            target.m_quality = desired;
            InventoryChanged.Invoke(inventory, new object[] { false, false });
            terminal?.AddString($"[HE Test] {DisplayName(target)}: quality {original} -> {desired}.");
        }
        catch (Exception ex)
        {
            // Any exception from the write or the Changed call puts the old quality back before
            // the failure is reported.
            target.m_quality = original;
            terminal?.AddString("[HE Test] Could not update quality; original value restored.");
            HaldorExpansionPlugin.Log?.LogWarning("[HE Test] he_setquality: " + ex);
        }
    }

    /// <summary>
    /// A missing prefab or shared data counts as an empty string. The filter is trimmed and
    /// non-empty by this point, so an empty name never matches in either mode.
    /// </summary>
    private static bool Matches(ItemDrop.ItemData item, string filter, bool exact)
    {
        string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        string shared = item.m_shared != null ? item.m_shared.m_name : "";
        string display = DisplayName(item);
        if (exact)
        {
            return string.Equals(prefab, filter, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(shared, filter, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(display, filter, StringComparison.OrdinalIgnoreCase);
        }

        return prefab.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
               shared.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
               display.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string DisplayName(ItemDrop.ItemData item)
    {
        string raw = item.m_shared != null ? item.m_shared.m_name : "";
        // Falls back to the raw shared name when no localization instance exists, for example
        // "he_setquality 10 BrisingamenRing" before localization loads.
        return Localization.instance == null ? raw : Localization.instance.Localize(raw);
    }
}
