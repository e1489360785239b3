/*
 * After each player update, runs the Pelt of Helheim runtime for that player. The first time a
 * player instance is seen, it also rebinds the pelt items already in that player's inventory.
 */
using HarmonyLib;
using HaldorExpansion.Features.PeltOfHelheim;
using System.Collections.Generic;
using UnityEngine;

namespace HaldorExpansion.Patches;

[HarmonyPatch(typeof(Player), nameof(Player.Update))]
internal static class PeltOfHelheimPlayerUpdatePatch
{
    /// <summary>
    /// Keyed by Unity instance ID. Entries are never removed, so each player instance is rebound at
    /// most once per process.
    /// </summary>
    private static readonly HashSet<int> ProcessedPlayers = new();

    private static void Postfix(Player __instance)
    {
        if (__instance == null || ObjectDB.instance == null)
        {
            return;
        }

        int instanceId = __instance.GetInstanceID();
        if (!ProcessedPlayers.Contains(instanceId))
        {
            PeltOfHelheimInventoryRebind.FixItemsInInventory(__instance);
            ProcessedPlayers.Add(instanceId);
        }

        PeltOfHelheimRuntime.Update(__instance);
    }
}
