/*
 * Adds an extra roll of the mod's idol to drop results whose source already lists a native idol,
 * for item lists, prefab lists and character drops. Each Append method returns the original list
 * untouched when the source is not eligible. Otherwise it returns a copy that gets the extra idol
 * only when re-sampling the native table actually produced an idol. The thread-static sampling
 * flag stops that re-sampling from re-entering these hooks. A failure is logged only the first
 * time, and the loot gathered before it is kept.
 */
using System;
using System.Collections.Generic;
using HaldorExpansion.Configuration;
using UnityEngine;

namespace HaldorExpansion.Features.Upgrades;

internal static class IdolLootAmount
{
    /// <summary>
    /// Rolls in [1,maximum], scaled by Valheim's resource rate; a positive fraction becomes the chance of one extra.
    /// </summary>
    internal static int Roll(int maximum)
    {
        // Random.Range on ints excludes the upper bound, so maximum + 1 gives 1..maximum. Example:
        // a roll of 3 at rate 0.5 gives 1.5, which is 1 plus a 50% chance of a second.
        double scaled = (double)UnityEngine.Random.Range(1, maximum + 1) * Game.m_resourceRate;
        // The negated comparison also catches NaN, so a zero, negative, NaN or infinite result
        // gives no drop.
        if (!(scaled > 0.0) || double.IsInfinity(scaled))
            return 0;
        int whole = (int)Math.Min(scaled, int.MaxValue);
        double remainder = scaled - whole;
        if (whole < int.MaxValue && remainder > 0.0 && UnityEngine.Random.value < remainder)
            whole++;
        return whole;
    }
}

/// <summary>
/// Adds one extra idol roll to loot whose table already contains a native idol row.
/// </summary>
internal static class IdolLoot
{
    [System.ThreadStatic]
    private static bool sampling;

    private static bool failureLogged;

    /// <summary>
    /// Returns false while a sample is running, before the idol prefab is registered, or when the
    /// table has no drops. It returns true if any row is a native idol.
    /// </summary>
    private static bool Eligible(DropTable? table)
    {
        if (sampling || IdolRegistration.Prefab == null || table?.m_drops == null)
        {
            return false;
        }

        foreach (DropTable.DropData drop in table.m_drops)
        {
            if (IdolRegistration.IsNativeIdol(drop.m_item))
            {
                return true;
            }
        }

        return false;
    }

    internal static List<ItemDrop.ItemData> AppendItems(
        DropTable? table,
        List<ItemDrop.ItemData> original)
    {
        if (!Eligible(table))
        {
            return original;
        }

        List<ItemDrop.ItemData> loot = new(original);
        try
        {
            sampling = true;
            // The native table is re-rolled, and only its first idol entry is considered. The mod
            // idol is added with a fresh stack of 1 to 3 only if that entry has a positive stack.
            foreach (ItemDrop.ItemData entry in table!.GetDropListItems())
            {
                if (entry.m_stack <= 0 || !IdolRegistration.IsNativeIdol(entry.m_dropPrefab))
                    continue;
                ItemDrop.ItemData drop = IdolRegistration.ItemDrop!.m_itemData.Clone();
                drop.m_dropPrefab = IdolRegistration.Prefab;
                drop.m_stack = IdolLootAmount.Roll(3);
                drop.m_worldLevel = (byte)Game.m_worldLevel;
                if (drop.m_stack <= 0)
                    break;
                loot.Add(drop);
                break;
            }
        }
        catch (Exception exception)
        {
            LogFailure(exception);
        }
        finally
        {
            sampling = false;
        }

        // Adamantine loot is appended for every eligible table, even when no idol was added or the
        // roll failed.
        AdamantineLoot.AppendItems(table, loot);
        return loot;
    }

    internal static List<UnityEngine.GameObject> AppendObjects(
        DropTable? table,
        List<UnityEngine.GameObject> original)
    {
        if (!Eligible(table))
        {
            return original;
        }

        List<UnityEngine.GameObject> loot = new(original);
        try
        {
            sampling = true;
            foreach (UnityEngine.GameObject prefab in table!.GetDropList())
            {
                if (!IdolRegistration.IsNativeIdol(prefab))
                    continue;
                // Prefab lists hold one entry per unit, so the prefab is added once per rolled
                // count.
                int amount = IdolLootAmount.Roll(3);
                for (int index = 0; index < amount; index++)
                    loot.Add(IdolRegistration.Prefab!);
                break;
            }
        }
        catch (Exception exception)
        {
            LogFailure(exception);
        }
        finally
        {
            sampling = false;
        }

        return loot;
    }

    internal static List<KeyValuePair<UnityEngine.GameObject, int>> AppendCharacter(
        CharacterDrop source,
        List<KeyValuePair<UnityEngine.GameObject, int>> original)
    {
        // Character drops are checked here because they do not use a DropTable.
        if (sampling || IdolRegistration.Prefab == null || source?.m_drops == null)
        {
            return original;
        }

        List<CharacterDrop.Drop> idolDrops = new();
        foreach (CharacterDrop.Drop? row in source.m_drops)
        {
            if (row != null && IdolRegistration.IsNativeIdol(row.m_prefab))
            {
                idolDrops.Add(row);
            }
        }

        if (idolDrops.Count == 0)
        {
            return original;
        }

        // The sandbox rows copy each native idol row's chance, amounts and scaling flags but use
        // the mod idol prefab. The sample therefore succeeds as often as the native idol would.
        List<CharacterDrop.Drop> sandbox = new(idolDrops.Count);
        foreach (CharacterDrop.Drop row in idolDrops)
        {
            sandbox.Add(new CharacterDrop.Drop
            {
                m_prefab = IdolRegistration.Prefab,
                m_amountMin = row.m_amountMin,
                m_amountMax = row.m_amountMax,
                m_chance = row.m_chance,
                m_onePerPlayer = row.m_onePerPlayer,
                m_levelMultiplier = row.m_levelMultiplier,
                m_dontScale = row.m_dontScale
            });
        }

        List<CharacterDrop.Drop>? restore = source.m_drops;
        List<KeyValuePair<UnityEngine.GameObject, int>> tableLoot = new(original);
        try
        {
            sampling = true;
            // The drop list is swapped only for the sample and restored in finally, even if
            // generation throws.
            source.m_drops = sandbox;
            foreach (KeyValuePair<UnityEngine.GameObject, int> entry in source.GenerateDropList())
            {
                if (entry.Value <= 0 || entry.Key != IdolRegistration.Prefab)
                    continue;
                // The count is a fresh 1 to 3 roll, not the amount the sample generated.
                int amount = IdolLootAmount.Roll(3);
                if (amount <= 0)
                    break;
                tableLoot.Add(new(IdolRegistration.Prefab, amount));
                break;
            }
        }
        catch (Exception exception)
        {
            LogFailure(exception);
        }
        finally
        {
            source.m_drops = restore;
            sampling = false;
        }

        return tableLoot;
    }

    private static void LogFailure(Exception exception)
    {
        // Only the first failure is logged.
        if (failureLogged)
            return;
        failureLogged = true;
        HaldorExpansionPlugin.Log?.LogWarning($"[Upgrades] Independent idol roll failed; original loot retained: {exception}");
    }
}
