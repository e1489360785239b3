/*
 * A postfix on Player.Update rebinds Wounded Beast cape items in a player's inventory the first
 * time each player object is seen. After that, it runs the cape regeneration update on every
 * frame. Both steps wait until ObjectDB exists.
 */
using System.Collections.Generic;
using HaldorExpansion.Features.WoundedBeast;
using HarmonyLib;

namespace HaldorExpansion
{
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class WoundedBeastCapePlayerUpdatePatch
    {
        private static readonly HashSet<int> ProcessedPlayers = new HashSet<int>();

        private static void Postfix(Player __instance)
        {
            if (__instance == null || ObjectDB.instance == null)
                return;

            // Rebind inventory items once per player instance, then tick regen every frame.
            int id = __instance.GetInstanceID();
            if (!ProcessedPlayers.Contains(id))
            {
                WoundedBeastInventoryRebind.FixWoundedBeastCapeItemsInInventory(__instance);
                // The id is recorded after the rebind, so if the rebind throws, the id stays
                // unrecorded and the rebind runs again on the next frame.
                ProcessedPlayers.Add(id);
            }

            WoundedBeastRuntime.UpdateWoundedBeastCapeRegen(__instance);
        }
    }
}
