/*
 * A postfix on Player.Update rebinds stamina cape items in each player's inventory once per player
 * object, tracked by Unity instance ID. It waits for ObjectDB to exist, and then does no work on
 * later frames.
 */
using System.Collections.Generic;
using HaldorExpansion.Features.StaminaCape;
using HarmonyLib;

namespace HaldorExpansion
{
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class StaminaCapeInventoryFixPatch
    {
        private static readonly HashSet<int> ProcessedPlayers = new HashSet<int>();

        private static void Postfix(Player __instance)
        {
            if (__instance == null || ObjectDB.instance == null)
                return;

            // Rebind inventory items once per player instance.
            int id = __instance.GetInstanceID();
            if (ProcessedPlayers.Contains(id))
                return;

            StaminaCapeInventoryRebind.FixItemsInInventory(__instance);
            ProcessedPlayers.Add(id);
        }
    }
}
